/*
 * Bottom connector of the chain, the one that talks to sockets. It keeps a table of
 * ConnectedSocket objects keyed by socket id, and each socket registered here points back to it.
 * When a socket reports received data, NotifyReceive repeatedly asks the overridable ParseMessage
 * for the next complete message in the buffer, hands it to ProcMessage, and finally drops the
 * consumed bytes. Outgoing bytes go through PostMessage to a socket's Post, and because the base
 * ParseMessage and ProcMessage accept nothing, a subclass must supply the framing and handling.
 */
using System;
using System.Collections;
using ConnectorRetCode = zalvano.Connector.CONNECTOR_RET_CODE;
using SocketId = System.UInt32;
using ConnectedSocketList = System.Collections.Hashtable;
using MSGMETA_RET_CODE = zalvano.MessageMeta.MSGMETA_RET_CODE;

namespace zalvano
{
    public class SocketConnector : Connector
    {
        /// <summary>
        /// Hashtable keyed by the boxed SocketId; looking up an id that is not present yields null.
        /// </summary>
        protected ConnectedSocketList m_mapSocket;
        protected SocketManager m_pSocketManager;

        public SocketConnector()
            : base()
        {
            m_mapSocket = new ConnectedSocketList();
        }

        public void SetSocketManager(SocketManager i_pSocketManager)
        {
            m_pSocketManager = i_pSocketManager;
        }

        public ConnectedSocket GetSocketFromId(SocketId i_uiSocketId)
        {
            return (ConnectedSocket)m_mapSocket[i_uiSocketId];
        }

        public override MSGMETA_RET_CODE ReceiveUpStream(MessageMeta i_pMeta)
        {
            return MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
        }

        public override MSGMETA_RET_CODE ReceiveDownStream(MessageMeta i_pMeta)
        {
            MSGMETA_RET_CODE result = MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR;
            UInt32 size = i_pMeta.size();
            Byte[] bytes = new Byte[size];
            i_pMeta.OutputData(size, bytes);

            // Downstream messages are sent on the socket registered under id 0; if there is none,
            // PostMessage gets null and the result stays the error code.
            ConnectedSocket socket = GetSocketFromId(0);
            if (PostMessage(socket, bytes, size) == ConnectorRetCode.OK)
            {
                result = MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED;
            }
            return result;
        }

        public void RegisterSocket(ConnectedSocket i_pSocket)
        {
            // Registering a socket again under the same id replaces the earlier entry.
            m_mapSocket[i_pSocket.GetId()] = i_pSocket;
            i_pSocket.SetConnector(this);
        }

        public virtual void DeregisterSocket(ConnectedSocket i_pSocket)
        {
            if (i_pSocket != null)
            {
                m_mapSocket.Remove(i_pSocket.GetId());
                i_pSocket.SetConnector(null);
            }
        }

        /// <summary>
        /// 受信を知らせる
        /// </summary>
        public ConnectorRetCode NotifyReceive(ConnectedSocket i_pSocket, DataBuffer i_pBuffer)
        {
            ConnectorRetCode result = ConnectorRetCode.OK;
            UInt32 readIndex = 0;
            UInt32 msgSize = 0;
            Byte[] msg = null;
            // readIndex advances by each message's size, so every ParseMessage call starts right
            // after the previous message; the loop ends once less than a full message remains.
            while ((msg = ParseMessage(i_pBuffer, readIndex, ref msgSize)) != null)
            {
                ConnectorRetCode procRet = ProcMessage(i_pSocket, msg, msgSize);
                if (procRet != ConnectorRetCode.ERROR)
                {
                    readIndex += msgSize;
                    continue;
                }
                else
                {
                    // Returns before ClearBuf, so the buffer keeps all its bytes, including
                    // messages already processed during this call.
                    return ConnectorRetCode.ERROR;
                }
            }
            // Moves the unconsumed tail to the front: 70 bytes holding messages of 30 and 32 bytes
            // leave 8 bytes, now at offset 0.
            i_pBuffer.ClearBuf(readIndex);
            return result;
        }

        public virtual void NotifyDestroySocket(int sockId)
        {
        }

        protected ConnectorRetCode PostMessage(ConnectedSocket i_pSocket, Byte[] i_pBytes, UInt32 i_uiSize)
        {
            ConnectorRetCode result = ConnectorRetCode.ERROR;
            if (i_pSocket != null)
            {
                UInt32 post = i_pSocket.Post(i_pBytes, i_uiSize);
                // Success requires the socket to accept at least the full size; a partial post
                // returns the error code.
                if (i_uiSize <= post)
                {
                    result = ConnectorRetCode.OK;
                }
            }
            return result;
        }

        public override ConnectorRetCode SetDownStream(Connector i_pConnector)
        {
            // Sockets sit at the bottom of the chain, so nothing may be linked below this
            // connector.
            return ConnectorRetCode.ERROR;
        }

        /// <summary>
        /// メッセージの切り出し
        /// </summary>
        protected virtual byte[] ParseMessage(DataBuffer i_pBuffer, UInt32 i_uiOffset, ref UInt32 o_uiSize)
        {
            return null;
        }

        /// <summary>
        /// メッセージの処理
        /// </summary>
        protected virtual ConnectorRetCode ProcMessage(ConnectedSocket i_pSocket, Byte[] i_pBytes, UInt32 i_uiSize)
        {
            return ConnectorRetCode.ERROR;
        }
    }
}
