/*
 * Client-side socket connector that registers with a remote node, negotiates a session key, and
 * then exchanges framed packets with it. Setup opens the socket and sends a registration request.
 * The reply sets the client id and triggers KeyRequest, which sends the RSA modulus; a reply
 * carrying an RSA-encrypted key then sets m_CryptFlag and creates the BlowFish cipher. From then
 * on, Post wraps each outgoing MessageMeta in an outer packet that is plain, encrypted, or
 * compressed and encrypted according to m_CryptFlag, and ProcMessage unwraps incoming packets the
 * same way and forwards their inner packets to the ProcessUnit. m_bDirect selects a second set of
 * packet type numbers at each step, and the per-instance state is reset when the socket is
 * deregistered.
 */
using System;
using System.Security.Cryptography;
using BlowFishCS;
using LZ4s;

namespace zalvano
{
    public class RelayConnector : SocketConnector
    {
        /// <summary>
        /// Marks that no client id has been assigned yet; IsEndSetup and Setup both test against
        /// it.
        /// </summary>
        private static ulong INVALID_CLIENT_ID = 0xffffffffffffffff;

        // 接続状態
        public const Int32 CONNECT_STATE_UNCONNECTED = 0;  // 未接続
        public const Int32 CONNECT_STATE_CONNECTED = 1;  // 接続中
        public const Int32 CONNECT_STATE_DISCONNECT = 2;  // 正常切断
        public const Int32 CONNECT_STATE_ERROR = 3;  // 異常切断

        protected ProcessUnit m_ProcessUnit;
        /// <summary>
        /// Id of the socket made by CreateSocket; 0 means none, and deregistration resets it to 0.
        /// </summary>
        protected UInt32 m_uiSocketId;
        protected Int32 m_iPort;
        protected String m_pAddress;
        /// <summary>
        /// Selects between two sets of packet type numbers for registration, data and encrypted
        /// packets; SetDirectMode must be called before Setup for the request to use the matching
        /// type.
        /// </summary>
        protected Boolean m_bDirect;
        /// <summary>
        /// Makes KeyRequest use type 0x308 instead of 0x307.
        /// </summary>
        protected Boolean m_bCompress;

        protected ulong m_uiClientId;
        /// <summary>
        /// Destination used when notifying the ProcessUnit of a disconnection; it is set to the
        /// client id on registration in relay mode, or from an inner 0x318 packet.
        /// </summary>
        protected ulong m_SendPUUID;

        protected RSACryptoServiceProvider m_pRSA;

        /// <summary>
        /// Bit 0 set means outgoing packets are encrypted, and bit 1 means they may also be
        /// compressed; it is 0 until a key packet arrives, and Setup resets it to 0.
        /// </summary>
        protected UInt32 m_CryptFlag;
        protected Byte[] m_CryptCommonKey;
        private BlowFish m_Blowfish;

        public RelayConnector(Boolean bCompress)
        {
            // Any exception during setup leaves m_pRSA null, which later makes Post return the
            // error code and KeyRequest send nothing.
            try
            {
                m_uiSocketId = 0;
                m_bDirect = false;
                m_bCompress = bCompress;
                m_iPort = 0;
                m_pAddress = "0.0.0.0";
                m_uiClientId = INVALID_CLIENT_ID;
                m_SendPUUID = ProcessUnitManager.INVALID_PUUID;
                m_ProcessUnit = null;
                InitializeCryptoRSA();
            }
            catch (Exception e)
            {
                Utility.ZALVANO_TRACE_LOG(e.GetType().FullName + "の例外が発生しました。" + e.ToString());
                m_pRSA = null;
            }
        }

        private void InitializeCryptoRSA()
        {
            Logger.MLNLOG_DEBUG("CRYPTO");
            m_CryptFlag = 0;
            m_CryptCommonKey = new Byte[16];
            // The key generated here is replaced by the ImportParameters call below, so every
            // instance ends up holding the same key pair.
            m_pRSA = new RSACryptoServiceProvider(1024);
            RSAParameters param;
            {
                param = new RSAParameters();
                Byte[] exp = new Byte[3];
                exp[0] = 0x01;
                exp[2] = 0x01;
                param.Exponent = exp;

                param.Modulus = new Byte[] {
                    0xaa, 0x4d, 0x75, 0x66, 0x90, 0x43, 0xd9, 0x4c, 0xfb, 0x24, 0xb8, 0x92, 0x4d, 0x10, 0x80, 0x5a,
                    0xbb, 0xc1, 0xfc, 0x0a, 0x7b, 0x99, 0xff, 0x6a, 0xc8, 0xc5, 0x03, 0xba, 0xaf, 0xfd, 0x02, 0x68,
                    0xc6, 0xbc, 0xa0, 0x7c, 0x95, 0x1a, 0xd9, 0x07, 0x14, 0xd2, 0xa1, 0xc8, 0x50, 0x8d, 0x31, 0xf9,
                    0xa2, 0x79, 0x15, 0xee, 0xfc, 0xad, 0xc2, 0x9d, 0x12, 0x19, 0x08, 0xa5, 0x59, 0x15, 0xc3, 0xae,
                    0xab, 0xd4, 0x0a, 0xee, 0xc9, 0xfe, 0x2d, 0x98, 0xe4, 0xfb, 0x57, 0x60, 0xe0, 0x74, 0x25, 0x70,
                    0xa9, 0x66, 0x42, 0x56, 0xd8, 0x4f, 0x69, 0x3d, 0xfd, 0x73, 0x87, 0x58, 0x80, 0x6b, 0x48, 0x73,
                    0x9e, 0xf3, 0x99, 0x79, 0x7c, 0x84, 0x33, 0x1d, 0x2b, 0x36, 0xbc, 0x2b, 0x74, 0x24, 0x84, 0x11,
                    0xfe, 0x26, 0x0e, 0x06, 0xcc, 0x9c, 0xe2, 0x3b, 0xf7, 0xb1, 0xcb, 0xcb, 0x4e, 0xce, 0xe5, 0x09,
                };
                param.D = new Byte[] {
                    0x8d, 0x8c, 0xa4, 0x30, 0x03, 0x68, 0xe1, 0x8c, 0xa2, 0x91, 0xfa, 0xf7, 0x5f, 0x26, 0x80, 0x08,
                    0xea, 0x56, 0x69, 0xef, 0x2c, 0x9c, 0xeb, 0x37, 0x0e, 0x78, 0xf2, 0x88, 0x91, 0x0e, 0x72, 0x9a,
                    0x33, 0xd5, 0x44, 0x6f, 0x48, 0x5f, 0x70, 0x53, 0xfa, 0x72, 0xb8, 0x15, 0x8f, 0x1e, 0x4c, 0x93,
                    0x78, 0xff, 0xbb, 0xc3, 0x50, 0x31, 0xfc, 0xb8, 0x20, 0xfa, 0xbd, 0xbc, 0xf1, 0x36, 0xad, 0xd5,
                    0x7d, 0xbb, 0x92, 0x37, 0xec, 0x34, 0x67, 0xec, 0x86, 0xfc, 0xc2, 0xa0, 0xff, 0x40, 0x75, 0xcb,
                    0x08, 0x00, 0x11, 0xd1, 0x71, 0x55, 0x3d, 0xc3, 0x9e, 0xb0, 0x71, 0x63, 0xf1, 0x63, 0x4b, 0x89,
                    0xbb, 0x98, 0x6b, 0xec, 0x07, 0x02, 0xb2, 0x53, 0x80, 0x55, 0x72, 0x5e, 0x51, 0x3b, 0xb4, 0x84,
                    0x30, 0x70, 0x53, 0x79, 0x87, 0x6c, 0x6c, 0x01, 0xd1, 0xe9, 0xd7, 0xdf, 0xca, 0xcf, 0xc3, 0xa1,
                };
                param.DP = new Byte[] {
                    0x48, 0x9c, 0xaf, 0x57, 0x24, 0x22, 0x77, 0xac, 0xb7, 0xaa, 0x32, 0x15, 0xe9, 0x21, 0x49, 0x54,
                    0x1d, 0xfc, 0x64, 0x97, 0x3e, 0xf8, 0xcf, 0xe1, 0x8b, 0xc5, 0x9a, 0x86, 0x33, 0xaf, 0x64, 0x0f,
                    0xbf, 0xd0, 0x39, 0xa2, 0xda, 0xc2, 0xee, 0x48, 0xf2, 0xca, 0x16, 0x9e, 0x74, 0xc9, 0xf6, 0xf6,
                    0xc3, 0xdf, 0x85, 0x04, 0x3a, 0x94, 0x1d, 0x48, 0xc2, 0x42, 0xac, 0xe2, 0x35, 0x4a, 0xeb, 0x0b,
                };
                param.DQ = new Byte[] {
                    0xc9, 0x24, 0x58, 0x11, 0xbb, 0xbd, 0xb1, 0x89, 0x3b, 0x9e, 0x84, 0xff, 0x39, 0xa2, 0x92, 0xe7,
                    0x05, 0xae, 0x40, 0xca, 0xcd, 0x65, 0xea, 0x95, 0xa9, 0xe0, 0x3b, 0x00, 0xe9, 0x57, 0xd4, 0xe8,
                    0x12, 0x04, 0x4e, 0x4e, 0x0f, 0x71, 0x7b, 0x93, 0xa4, 0xe8, 0x97, 0x4e, 0x67, 0x98, 0x78, 0x00,
                    0xd5, 0xff, 0xd2, 0xe7, 0x7c, 0x7b, 0xee, 0x78, 0x9d, 0xaf, 0xe2, 0xfc, 0xd2, 0xa7, 0x80, 0xf9,
                };
                param.InverseQ = new Byte[] {
                    0x60, 0x8b, 0x7a, 0x85, 0xb6, 0xd0, 0x30, 0x5d, 0x5c, 0x92, 0xe3, 0x04, 0x9b, 0x7f, 0x4c, 0x20,
                    0x12, 0xcb, 0xf2, 0x4d, 0x26, 0xf1, 0x6a, 0x72, 0xd8, 0xc1, 0x65, 0x2f, 0x23, 0x06, 0xa0, 0x18,
                    0xa4, 0x69, 0x7f, 0x10, 0x86, 0x03, 0x28, 0xdc, 0xb5, 0xf5, 0x54, 0x9d, 0x6a, 0x20, 0x1d, 0x44,
                    0x8f, 0x68, 0xc5, 0xd6, 0xe4, 0x60, 0x15, 0x23, 0x73, 0x61, 0x7b, 0x9e, 0x0a, 0x12, 0x6e, 0x83,
                };
                param.P = new Byte[] {
                    0xd5, 0xa3, 0x35, 0x15, 0x32, 0xb0, 0x98, 0x3e, 0xf8, 0xf1, 0x46, 0x64, 0xdf, 0xbb, 0x12, 0x70,
                    0x5e, 0x27, 0x73, 0x18, 0x64, 0xdc, 0x53, 0x30, 0x35, 0x39, 0x74, 0x97, 0x5c, 0x80, 0x06, 0x9c,
                    0x23, 0x71, 0x76, 0x0d, 0xd1, 0x9c, 0xec, 0x03, 0x46, 0xb9, 0xfd, 0xbb, 0x0f, 0x58, 0xfc, 0x34,
                    0x4d, 0x2a, 0x50, 0x9b, 0x60, 0x70, 0x71, 0x6b, 0x88, 0x31, 0x8b, 0xf4, 0xf2, 0x2f, 0xed, 0xaf,
                };
                param.Q = new Byte[] {
                    0xcc, 0x12, 0x74, 0xfb, 0x9f, 0xbd, 0xfa, 0xdc, 0x0d, 0x28, 0x0f, 0xb7, 0x74, 0x40, 0xa9, 0xf9,
                    0xb9, 0x8a, 0x8f, 0x3f, 0x09, 0xa8, 0x2d, 0x82, 0xb0, 0x55, 0x5e, 0x57, 0x8d, 0xd5, 0x8a, 0x57,
                    0xe1, 0x9c, 0xcc, 0x0f, 0xa7, 0x39, 0x92, 0x6a, 0xc0, 0x76, 0xf0, 0xf3, 0xbd, 0xe4, 0x21, 0x43,
                    0x71, 0xa5, 0xf6, 0x4b, 0xad, 0x43, 0x9f, 0x41, 0x4f, 0xfa, 0x2b, 0x43, 0x91, 0xbf, 0x7e, 0xc7,
                };

                m_pRSA.ImportParameters(param);
            }
        }

        public Boolean IsEndSetup()
        {
            // Setup counts as finished once a registration response has stored a client id, even
            // if key exchange is still pending.
            if (m_uiClientId == INVALID_CLIENT_ID)
            {
                return false;
            }

            return true;
        }

        public Boolean IsAliveSocket()
        {
            // Checks, in order, that an id was assigned, that the id is still in the socket table,
            // and that the socket is neither destroyed nor disconnected.
            if (m_uiSocketId == 0)
            {
                return false;
            }
            ConnectedSocket socket = GetSocketFromId(m_uiSocketId);
            if (socket == null)
            {
                return false;
            }
            if (socket.IsDestroy() || (socket.IsConnected() == false))
            {
                return false;
            }
            return true;
        }

        public CONNECTOR_RET_CODE Setup(Int32 i_iPort, String i_pAddress)
        {
            CONNECTOR_RET_CODE result = CONNECTOR_RET_CODE.OK;
            ConnectorThreadLock();
            // A connector that already has a client id does nothing here and still reports OK.
            if (m_uiClientId == INVALID_CLIENT_ID)
            {
                m_CryptFlag = 0;
                // The socket is created and registered before the request is built, so replies on
                // it reach ProcMessage of this connector.
                ConnectedSocket pSocket = CreateSocket(i_pAddress, i_iPort);
                m_iPort = i_iPort;
                m_pAddress = i_pAddress;

                PACKET_CLC_REGCONNECTION_REQ req;
                req = new PACKET_CLC_REGCONNECTION_REQ();
                // The body is serialized first because the header's size field needs its length.
                req.clientIdGlobal = 0;
                EndianStream pDataStream =
                    new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                req.put(pDataStream);

                PACKET_HEADER work;
                work = new PACKET_HEADER();
                // Type 0x30d in direct mode, 0x301 otherwise; ProcMessage handles both 0x302 and
                // 0x30e as registration responses.
                work.type = m_bDirect ? 0x30du : 0x301u;
                work.dadr = 0;
                work.sadr = 0;
                work.size = (UInt16)pDataStream.size();

                EndianStream pPktStream =
                    new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                work.put(pPktStream);
                pPktStream.combine(pDataStream);

                // The outer packet is the header followed by the body, posted as one buffer.
                PostMessage(pSocket, pPktStream.getBuffer(), pPktStream.size());
                result = CONNECTOR_RET_CODE.OK;
            }
            ConnectorThreadUnlock();
            return result;
        }

        public ConnectedSocket CreateSocket(String i_pAddress, Int32 i_iPort)
        {
            ConnectedSocket pSocket = m_pSocketManager.CreateConnectedSocket(
                ConnectedSocket.DEFAULT_BUF_SIZE, ConnectedSocket.DEFAULT_BUF_SIZE);
            // The id is read after Connect; RegisterSocket then makes this connector the target of
            // the socket's received data.
            pSocket.Connect(i_pAddress, i_iPort);
            m_uiSocketId = pSocket.GetId();
            RegisterSocket(pSocket);
            Utility.ZALVANO_TRACE_LOG("RelayConnector::Create Socket " + m_uiSocketId.ToString());
            return pSocket;
        }

        public override void DeregisterSocket(ConnectedSocket i_pSocket)
        {
            if (m_ProcessUnit != null)
            {
                // Before the base removes the socket, the ProcessUnit is told of the
                // disconnection, with the client id as payload and m_SendPUUID as source. This
                // must come before the resets below, which clear both values.
                MessageMeta meta = new MessageMeta(
                    (UInt32)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
                    (UInt32)PACKET_TYPE_LIB.PKTTYPE_CLC_CONDISCONNECTED,
                    0,
                    m_SendPUUID
                );

                EndianStream pStream =
                    new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                PACKET_CLC_CONDISCONNECTED packet;
                packet.clientId = m_uiClientId;
                packet.put(pStream);
                meta.SetData(pStream.size(), pStream.getBuffer());

                m_ProcessUnit.ReceiveMessage(meta);
            }

            base.DeregisterSocket(i_pSocket);
            // After these resets IsEndSetup is false again, so a later Setup registers anew.
            m_uiSocketId = 0;
            m_uiClientId = INVALID_CLIENT_ID;
            m_SendPUUID = ProcessUnitManager.INVALID_PUUID;
        }

        protected override Byte[] ParseMessage(DataBuffer i_pBuffer, UInt32 i_uiOffset, ref UInt32 o_uiSize)
        {
            Byte[] result = null;
            o_uiSize = 0;

            if (i_pBuffer.GetPos() > i_uiOffset)
            {
                UInt32 size = i_pBuffer.GetPos() - i_uiOffset;
                // 22 bytes is the length of the header read below; with fewer bytes the size field
                // is not complete yet.
                if (size >= 22)
                {
                    // The returned array holds every byte from the offset up to the fill level,
                    // which can include later messages; o_uiSize tells the caller where this
                    // message ends.
                    result = i_pBuffer.GetBuf(i_uiOffset);
                    EndianStream es = new EndianStream(result, 22,
                        EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                    PACKET_HEADER pkt_h = new PACKET_HEADER();
                    pkt_h.get(es);

                    // Example: with 60 bytes after the offset and a header size of 30, the message
                    // is 52 bytes long. A header size of 40 would need 62 bytes, so nothing is
                    // returned until more data arrives.
                    if ((size >= pkt_h.size + 22))
                    {
                        o_uiSize = (UInt32)(pkt_h.size + 22);
                    }
                }
            }

            if (o_uiSize > 0)
            {
                return result;
            }
            o_uiSize = 0;
            return null;
        }

        protected override CONNECTOR_RET_CODE ProcMessage(ConnectedSocket i_pSocket, Byte[] i_pBytes, UInt32 i_uiSize)
        {
            CONNECTOR_RET_CODE result = CONNECTOR_RET_CODE.OK;
            // The counter is held for the whole handling, and the catch below makes sure the
            // matching unlock is reached.
            ConnectorThreadLock();
            try
            {
                EndianStream es = new EndianStream(i_pBytes, i_uiSize,
                    EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                PACKET_HEADER pkt_h = new PACKET_HEADER();
                pkt_h.get(es);

                // The outer header decides how the rest of the packet is read. The result stays OK
                // in every case, because exceptions, including the ones thrown below, are caught
                // and written to the console.
                switch (pkt_h.type)
                {
                    case 0x302:
                    case 0x30e:
                        {
                            PACKET_CLC_REGCONNECTION_RES pkt_res = new PACKET_CLC_REGCONNECTION_RES();
                            pkt_res.get(es);
                            // Storing this id makes IsEndSetup return true.
                            m_uiClientId = pkt_res.clientId;

                            if (!m_bDirect)
                            {
                                m_SendPUUID = m_uiClientId;
                            }

                            // Key exchange starts right after registration, on the same socket.
                            KeyRequest();    // 鍵交換による暗号化設定
                            break;
                        }
                    case 0x306:
                    case 0x310:
                        {
                            // Plain data packet: an inner header follows the outer one in the same
                            // stream.
                            PACKET_HEADER pkt_h2 = new PACKET_HEADER();
                            pkt_h2.get(es);
                            // Inner type 0x318 carries the unique id to use as m_SendPUUID and is
                            // not forwarded.
                            if (pkt_h2.type == 0x318)
                            {
                                PACKET_PNW_PUID tmpPuid = new PACKET_PNW_PUID();
                                tmpPuid.get(es);
                                m_SendPUUID = tmpPuid.puUniqueId;
                            }
                            else
                            {
                                // プロセスユニットへ転送
                                MessageMeta meta = new MessageMeta(
                                    (UInt32)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
                                    pkt_h2.type,
                                    pkt_h2.dadr,
                                    pkt_h2.sadr
                                );
                                // The meta's data buffer is sized from the inner header's size and
                                // then filled from the stream.
                                Byte[] data = meta.GetDataBuffer(pkt_h2.size);
                                es.read(data, meta.size());
                                m_ProcessUnit.ReceiveMessage(meta);
                            }
                            break;
                        }
                    case 0x309:
                    case 0x30a:
                        {
                            // The packet is ignored when RSA setup failed or the body is empty.
                            if (m_pRSA != null && pkt_h.size > 0)
                            {
                                Byte[] work = new Byte[pkt_h.size];
                                if (work != null)
                                {
                                    es.read(work, pkt_h.size);
                                    // The body is decrypted with the imported private key, using
                                    // PKCS#1 v1.5 padding because fOAEP is false, to obtain the
                                    // BlowFish key.
                                    m_CryptCommonKey = m_pRSA.Decrypt(work, false);
                                    // 0x30a turns on encryption plus compression (3), and 0x309
                                    // encryption only (1); Post tests these bits.
                                    m_CryptFlag = (0x30a == pkt_h.type) ? 3u : 1u;
                                    m_Blowfish = new BlowFish(m_CryptCommonKey);
                                }
                            }
                            break;
                        }
                    case 0x30b:
                    case 0x30c:
                    case 0x311:
                    case 0x312:
                        {
                            UInt16 origSize;
                            // Body layout: a UInt16 length of the data before padding, then the
                            // encrypted bytes, so the ciphertext length is the header size minus
                            // 2.
                            es.get(out origSize);
                            UInt16 dataSize = (UInt16)(pkt_h.size - 2);
                            Byte[] encData = new Byte[dataSize];

                            Byte[] work = es.readRest();
                            // readRest returns the remaining bytes, and the read position is then
                            // moved past the ciphertext.
                            es.addReadPos(dataSize);

                            Byte[] decData = null;
                            Byte[] decomp = null;
                            UInt16 decSize = 0;

                            // DecryptData fails when the ciphertext length is not a multiple of 8;
                            // decomp then stays null, and the check below throws.
                            if (DecryptData(work, dataSize, ref encData))
                            {
                                if ((0x30c == pkt_h.type) || (0x312 == pkt_h.type))
                                {
                                    // Decompressed output may take up to 65536 bytes, and a result
                                    // of 0 or less is treated as failure.
                                    Int32 decompSize = 65536;
                                    decData = new Byte[decompSize];
                                    // Here origSize is the compressed length, because Post writes
                                    // the length taken after compression.
                                    Int32 tmpSize = LZ4Codec.Decode32(
                                        encData, 0, origSize,
                                        decData, 0, decompSize, false);
                                    if (tmpSize <= 0)
                                    {
                                        throw new Exception("Decompress Error");
                                    }

                                    decomp = decData;
                                    decSize = (UInt16)tmpSize;
                                }
                                else
                                {
                                    decomp = encData;
                                    // For uncompressed packets, origSize is the length before
                                    // padding, so the block padding is left out of the inner
                                    // stream.
                                    decSize = origSize;
                                }
                            }

                            if (decomp == null)
                            {
                                throw new Exception("Decrypt Error");
                            }

                            {
                                PACKET_HEADER pkt_h2 = new PACKET_HEADER();
                                // The decoded bytes hold a complete inner packet, read the same
                                // way as in the plain 0x306 and 0x310 case.
                                EndianStream es2 = new EndianStream(decomp, decSize,
                                    EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
                                pkt_h2.get(es2);

                                if (pkt_h2.type == 0x318)
                                {
                                    PACKET_PNW_PUID tmpPuid = new PACKET_PNW_PUID();
                                    tmpPuid.get(es2);
                                    m_SendPUUID = tmpPuid.puUniqueId;
                                }
                                else
                                {
                                    // プロセスユニットへ転送
                                    MessageMeta meta = new MessageMeta(
                                        (UInt32)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
                                        pkt_h2.type,
                                        pkt_h2.dadr,
                                        pkt_h2.sadr
                                    );
                                    Byte[] data = meta.GetDataBuffer(pkt_h2.size);
                                    es2.read(data, meta.size());
                                    m_ProcessUnit.ReceiveMessage(meta);
                                }
                            }
                            break;
                        }
                    // Type 0x313 is forwarded as it is, using the outer header's own type and
                    // addresses.
                    case 0x313:
                        {
                            // プロセスユニットへ転送
                            MessageMeta meta = new MessageMeta(
                                (UInt32)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
                                pkt_h.type,
                                pkt_h.dadr,
                                pkt_h.sadr
                            );
                            Byte[] data = meta.GetDataBuffer(pkt_h.size);
                            es.read(data, meta.size());
                            m_ProcessUnit.ReceiveMessage(meta);
                            break;
                        }
                    default:
                        {
                            Utility.DNALOG_DNA_DEBUG_RT(
                                    "recv unknown type node packet (pkttype=0x%08x, dst=0x%016llx, src=0x%016llx)",
                                    pkt_h.type, pkt_h.dadr, pkt_h.sadr);

                            String err = String.Format("Parse Error : Unknown PacketID {0:d} ln.RelayConnector", pkt_h.type);
                            // Unknown types end handling by throwing; the catch logs the
                            // exception, and the message still counts as consumed.
                            throw new Exception(err);
                        }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            ConnectorThreadUnlock();
            return result;
        }

        public CONNECTOR_RET_CODE Post(MessageMeta i_pMeta)
        {
            // Without RSA no key exchange can have happened, so nothing is sent.
            if (m_pRSA == null)
            {
                return CONNECTOR_RET_CODE.ERROR;
            }

            ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
            if (pSocket == null)
            {
                Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
                return CONNECTOR_RET_CODE.ERROR;
            }

            // The inner packet is a header built from the meta's id, addresses and data size,
            // followed by the data.
            PACKET_HEADER pkt_h;
            pkt_h.type = i_pMeta.id;
            pkt_h.dadr = i_pMeta.dadr;
            pkt_h.sadr = i_pMeta.sadr;
            pkt_h.size = (UInt16)i_pMeta.size();

            EndianStream pData =
                new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
            pkt_h.put(pData);
            pData.write(i_pMeta.data(), i_pMeta.size());

            PACKET_HEADER pktSend = new PACKET_HEADER();
            // Type 0 means not chosen yet; compression below may set it, and otherwise it is
            // chosen after encryption.
            pktSend.type = 0;
            EndianStream pPktOut =
                new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
            // With bit 0 clear, the inner packet is sent unencrypted inside an outer packet of
            // type 0x310 in direct mode or 0x306 otherwise.
            if ((m_CryptFlag & 1u) == 0)
            {
                pktSend.type = m_bDirect ? 0x310u : 0x306u;
                pktSend.dadr = 0;
                pktSend.sadr = 0;
                pktSend.size = (UInt16)pData.size();

                pktSend.put(pPktOut);
                pPktOut.combine(pData);
            }
            else
            {
                Byte[] pTmpData = null;
                Byte[] pDataBlow = null;
                Byte[] tmpData = pData.getBuffer();
                UInt16 tmpSize = (UInt16)pData.size();
                // With bit 1 set, the data is LZ4-compressed, but the result is kept only when it
                // is non-empty and smaller than the input. Otherwise the data is sent
                // uncompressed, and the type is left for the step below.
                if ((m_CryptFlag & 2u) != 0)
                {
                    Int32 compSize = LZ4Codec.MaximumOutputLength(tmpSize);
                    pTmpData = new Byte[compSize];
                    Int32 cSize = LZ4Codec.Encode32(
                        tmpData, 0, tmpSize,
                        pTmpData, 0, compSize);
                    // Example: 500 bytes that compress to 180 are sent in compressed form as type
                    // 0x30c, or 0x312 in direct mode.
                    if (0 < cSize && cSize < tmpSize)
                    {
                        tmpSize = (UInt16)cSize;
                        tmpData = pTmpData;
                        pktSend.type = m_bDirect ? 0x312u : 0x30cu;
                    }
                }

                // Padded length for 8-byte cipher blocks. Values of 0xfffe and above are refused
                // because the outer size field, cryptSize plus 2, must fit in a UInt16.
                UInt32 cryptSize = GetEncryptDataSize(tmpSize);
                if (0xfffe <= cryptSize)
                {
                    String msg = String.Format("Failed to encrypt. size = 0x{0:X}, pkttype=0x{1:X}, dst=0x{2:X}, src=0x{3:X}",
                        cryptSize, i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
                    Utility.ZALVANO_TRACE_LOG(msg);
                    return CONNECTOR_RET_CODE.ERROR;
                }

                if (EncryptData(tmpData, tmpSize, ref pDataBlow) == false)
                {
                    String msg = String.Format("Failed to encrypt. pkttype=0x{0:X}, dst=0x{1:X}, src=0x{2:X}",
                        i_pMeta.id, i_pMeta.dadr, i_pMeta.sadr);
                    Utility.ZALVANO_TRACE_LOG(msg);
                }

                // Encrypted without compression: type 0x311 in direct mode, 0x30b otherwise.
                if (pktSend.type == 0)
                {
                    pktSend.type = m_bDirect ? 0x311u : 0x30bu;
                }

                pktSend.dadr = 0;
                pktSend.sadr = 0;
                pktSend.size = (UInt16)(cryptSize + 2);

                pktSend.put(pPktOut);
                // The length before padding is written first, which is the compressed length if
                // compression was used, so that ProcMessage can read it back.
                pPktOut.put(tmpSize);
                pPktOut.write(pDataBlow, cryptSize);
            }

            return PostMessage(pSocket, pPktOut.getBuffer(), pPktOut.size());
        }

        public void RegistRequestProcessUnit()
        {
            // Only direct mode sends this request.
            if (!m_bDirect)
            {
                return;
            }

            ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
            if (pSocket == null)
            {
                Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
                return;
            }

            PACKET_HEADER pkt_h;
            pkt_h = new PACKET_HEADER();
            pkt_h.type = 0x317;
            pkt_h.dadr = 0;
            // The request has no body; the client id is carried in the source address.
            pkt_h.sadr = m_uiClientId;
            pkt_h.size = 0;
            EndianStream pStream =
                new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
            pkt_h.put(pStream);
            PostMessage(pSocket, pStream.getBuffer(), pStream.size());
        }

        protected void KeyRequest()
        {
            ConnectedSocket pSocket = GetSocketFromId(m_uiSocketId);
            if (pSocket == null)
            {
                Utility.DNALOG_DNA_DEBUG_RT("RelayConnector::Packet Not Found (pkt=0x%x)", m_uiSocketId);
                return;
            }

            if (m_pRSA == null)
                return;

            // Only the public modulus is sent; the exponent is not included.
            Byte[] tmpKey = m_pRSA.ExportParameters(false).Modulus;
            Int32 keyLen = tmpKey.Length;

            EndianStream pData =
                new EndianStream(tmpKey, (UInt32)keyLen, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);

            PACKET_HEADER pkt_h;
            pkt_h.type = m_bCompress ? 0x308u : 0x307u;
            pkt_h.dadr = 0;
            pkt_h.sadr = 0;
            pkt_h.size = (UInt16)pData.size();

            EndianStream pPktStream =
                new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
            pkt_h.put(pPktStream);
            pPktStream.combine(pData);

            PostMessage(pSocket, pPktStream.getBuffer(), pPktStream.size());
        }

        public void SetProcessUnit(ProcessUnit rUnit)
        {
            m_ProcessUnit = rUnit;
        }

        public void SetDirectMode(Boolean bDirect)
        {
            m_bDirect = bDirect;
        }

        public UInt32 GetEncryptDataSize(UInt32 i_uiOrigDataSize)
        {
            // Rounds up to a multiple of 8 by adding 7 and clearing the low three bits: 13 gives
            // 16, 16 stays 16, and 0 stays 0.
            Int64 calc = (i_uiOrigDataSize + 7L) & -8L;
            if (calc < 0)
            {
                calc = 0;
            }
            return (UInt32)calc;
        }

        private Boolean DecryptData(byte[] i_pEncData, UInt32 i_uiEncDataSize, ref byte[] o_pDecData)
        {
            if ((i_uiEncDataSize & 7u) == 0)   // BLOWFISHブロック単位の暗号化のため
            {
                // A fresh 8-byte IV is set on every call, so no chaining state carries over
                // between packets.
                Byte[] iv = new Byte[8];
                m_Blowfish.IV = iv;
                o_pDecData = m_Blowfish.Decrypt_CBC(i_pEncData);
                return true;
            }
            return false;
        }

        private Boolean EncryptData(Byte[] i_pOrigData, UInt32 i_uiOrigDataSize, ref Byte[] o_pEncData)
        {
            // Empty input is refused, and o_pEncData is left unchanged.
            if (i_uiOrigDataSize > 0)
            {
                Byte[] iv = new Byte[8];
                m_Blowfish.SetRandomIV();
                m_Blowfish.IV = iv;
                o_pEncData = m_Blowfish.Encrypt_CBC(i_pOrigData);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unique id that is set on registration or from a 0x318 packet, and reset to INVALID_PUUID
        /// on deregistration.
        /// </summary>
        public ulong SendPUUID
        {
            get
            {
                return m_SendPUUID;
            }
        }

        public ulong ClientID
        {
            get
            {
                return m_uiClientId;
            }
        }

        public UInt32 SocketID
        {
            get
            {
                return m_uiSocketId;
            }
        }

        public UInt32 CryptFlag
        {
            get
            {
                return m_CryptFlag;
            }
        }
        public Byte[] CryptCommonKey
        {
            get
            {
                return m_CryptCommonKey;
            }
        }
        /// <summary>
        /// A socket id that is not in the table, including 0, reports the unconnected state with
        /// error code 0.
        /// </summary>
        public void GetConnectStateErrorCode(out Int32 state, out Int32 errorCode)
        {
            ConnectedSocket socket = GetSocketFromId(m_uiSocketId);
            if (socket == null)
            {
                state = CONNECT_STATE_UNCONNECTED;
                errorCode = 0;
                return;
            }
            state = socket.GetConnectState();
            errorCode = socket.GetConnectErrorCode();
        }
    }
}
