using System;
using System.Net.Sockets;

namespace zalvano
{
	public class ConnectedSocket : BaseSocket
	{
		//***********************************************
		// Definition
		//***********************************************
		public const int CONNECT_STATE_UNCONNECTED = 0;
		public const int CONNECT_STATE_CONNECTED = 1;
		public const int CONNECT_STATE_DISCONNECT = 2;
		public const int CONNECT_STATE_ERROR = 3;


		private delegate SocketReturnCode notifyDelegate();
		//***********************************************
		// Static Variables
		//***********************************************
		public static uint DEFAULT_BUF_SIZE = 4096u;

		//***********************************************
		// Variables
		//***********************************************
		protected DataBuffer m_pRecvBuf;
		protected DataBuffer m_pSendBuf;
		protected DataBuffer m_pPostBuf;
		private bool m_bConnected;
		private notifyDelegate m_fnNotify;
		protected int m_ConnectState;
		protected int m_ConnectErrorCode;


		//***********************************************
		// Function
		//***********************************************
		public ConnectedSocket( uint i_uiRecvBufSize, uint i_uiSendBufSize )
		{
			m_sd = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
			m_sd.Blocking = true;

			m_pRecvBuf		= new DataBuffer( i_uiRecvBufSize );
			m_pSendBuf		= new DataBuffer( i_uiSendBufSize );
			m_pPostBuf		= new DataBuffer( i_uiSendBufSize );
			m_bConnected	= false;
			m_fnNotify		= FuncDisconnected;

            m_ConnectState = CONNECT_STATE_UNCONNECTED;
			m_ConnectErrorCode = 0;
		}

		//-----------------------------------------------
		// Function : Connect
		// Content	: Connect
		//-----------------------------------------------
		public int Connect( string strAddr, int iPort )
		{
			const int RESULT_OK = 0;
			const int RESULT_ERROR = -1;

			int iResult = RESULT_OK;
			bool bIsRetryConnect = false;
			do
			{
				bIsRetryConnect = false;
				m_ConnectState = CONNECT_STATE_UNCONNECTED;
				m_ConnectErrorCode = 0;
				try
				{
					if(!IsNonBlocking())
					{
						// BLOCK
						m_sd.Connect(strAddr, iPort);
						FuncConnected();
						Utility.ZALVANO_TRACE_LOG(@"ブロック");
					}
					else
					{
						// NONBLOCK
						m_sd.BeginConnect(strAddr, iPort, new AsyncCallback(FuncConnectedCallback), this);
						Utility.ZALVANO_TRACE_LOG(@"非ブロック");
					}
				}
				catch (SocketException se)
				{
					switch (se.ErrorCode)
					{
						case 10004: // サーバからの明示的な切断(ソケットを無理やり落とされた)
							bIsRetryConnect = true;
							break;
						case 10035: // WSAEWOULDBLOCK:ブロック指定されたソケットを操作するためブロックが生じた。
							break;
						case 10036: // WSAEINPROGRESS:以前の処理が完了していない状態で，WS IO処理を実行して。
							break;
						case 10048: // WSAEADDRINUSE:必要なアドレスが使用中で利用できません。ポートが取れなかった等
							break;
						default:
							iResult = RESULT_ERROR;
							m_ConnectState = CONNECT_STATE_ERROR;
							m_ConnectErrorCode = se.ErrorCode;
							break;
					}
				}
				catch (Exception e)
				{
					System.Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
					iResult = RESULT_ERROR;
					bIsRetryConnect = false;
				}
			} while(bIsRetryConnect);

			return iResult;
		}

		//-----------------------------------------------
		// Function : Post
		// Content	: Post
		//-----------------------------------------------
		public uint Post(byte[] pSend, uint i_uiSize)
		{
			if(i_uiSize == 0)
			{
				return 0;
			}

			bool empty = false;
			uint uiCopySize = 0;

			empty = (m_pPostBuf.GetPos() == 0);
			uiCopySize = m_pPostBuf.CopyBuf(pSend, i_uiSize);
			if(IsConnected() && empty)
			{
				if(uiCopySize > 0 && null != m_refSocketManager)
				{
					m_refSocketManager.SetOutPolling(this);
				}
			}

			return uiCopySize;
		}

		//-----------------------------------------------
		// Function : Send
		// Content	: Send
		//-----------------------------------------------
		public virtual SocketReturnCode Send()
		{
			SocketReturnCode res = SocketReturnCode.OK;

			try
			{
				if(!m_bDestroy && m_bConnected)
				{
					uint size = 0;
					DataBuffer pSend = m_pSendBuf;

					if(pSend.GetPos() > 0)
					{
						// 送信
						res = Send(pSend.GetBuf(), pSend.GetPos(), ref size);
						// バッファクリア
						if(size > 0)
						{
							pSend.ClearBuf(size);
						}
					}

#if true
					if(pSend.GetPos() <= 0)
					{
						m_pSendBuf = m_pPostBuf;
						m_pPostBuf = pSend;
                    
						pSend = m_pSendBuf;
						size = 0;

						if(pSend.GetPos() > 0)
						{
							// 送信
							res = Send(pSend.GetBuf(), pSend.GetPos(), ref size);

							// バッファクリア
							if(size > 0)
							{
								pSend.ClearBuf(size);
							}
						}
					}
#endif
				}
			}
			catch(Exception e)
			{
				System.Console.WriteLine(e.ToString());
			}

			return res;
		}

		//-----------------------------------------------
		// Function : Send
		// Content	: Send
		//-----------------------------------------------
		protected SocketReturnCode Send(byte[] pSend, uint i_uiSize, ref uint o_uiSize)
		{
			SocketReturnCode res = SocketReturnCode.OK;

			o_uiSize = 0;
			if(m_bDestroy)
			{
				return res;
			}

			if(!m_bConnected)
			{
				return res;
			}

			if(pSend == null)
			{
				return res;
			}

			if(i_uiSize == 0)
			{
				return res;
			}

			try
			{
				int bytesSent = 0;

				bytesSent = m_sd.Send(pSend);
				if(bytesSent < (int)i_uiSize)
				{
                    // 送信APIがブロックしました
					res = SocketReturnCode.AGAIN;
					System.Console.WriteLine("Check"); // サーバにテストしたいので
				}

				o_uiSize = (uint) bytesSent;
			}
			catch(Exception e)
			{
				System.Console.WriteLine(e.ToString());
				// 送信失敗
				res = SocketReturnCode.ERROR;
			}

			return res;
		}

		//-----------------------------------------------
		// Function : Recv
		// Content	: Recv
		//-----------------------------------------------
		public SocketReturnCode Recv()
		{
			SocketReturnCode res = SocketReturnCode.OK;

			if(m_bDestroy)
			{
				return res;
			}

			if(!m_bConnected)
			{
				return res;
			}

			bool bRetryFlag;
			do
			{
				bRetryFlag = false;

				uint uiAvailable = m_pRecvBuf.Available();
				if(uiAvailable == 0)
				{
					// バッファが不足している　倍に拡張
					uint uiSize = m_pRecvBuf.GetBufSize();
					uiSize *= 2;
					m_pRecvBuf.Resize(uiSize);
					uiAvailable = m_pRecvBuf.Available();

					Utility.ZALVANO_TRACE_LOG("Recv buffer is insufficient, resize buffer");
				}

				try
				{
					byte[] pRecv = new byte[uiAvailable];
					uint uiSize = 0;

					// 受信
					res = Recv(pRecv, uiAvailable, ref uiSize);
					if(res == SocketReturnCode.OK || res == SocketReturnCode.AGAIN)
					{
						if((res == SocketReturnCode.AGAIN || m_pRecvBuf.Available() == 0) && m_sd.Available > 0)
						{
							// 再度受信必要。ソケットは実際にはブロックするので、受信待ちのデータがあるうちだけループする。
							bRetryFlag = true;
						}
					}
				}
				catch(Exception e)
				{
					Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::Recv " + e.ToString());
					res = SocketReturnCode.ERROR;
					break;
				}

			} while(bRetryFlag);

			return res;
		}

		//-----------------------------------------------
		// Function : Recv
		// Content	: Recv
		//-----------------------------------------------
		protected SocketReturnCode Recv(byte[] pRecv, uint i_uiSize, ref uint o_uiSize)
		{
			SocketReturnCode res = SocketReturnCode.OK;

			try
			{
				int received = m_sd.Receive(pRecv, pRecv.Length, SocketFlags.None);
				if(received > 0)
				{
					m_pRecvBuf.CopyBuf(pRecv, (uint)received);

					if(received == (int)i_uiSize)
					{
						res = SocketReturnCode.AGAIN;
					}
				}
				else if(received == 0)
				{
					// 受信0はソケットクローズ（相手から切断）
					res = SocketReturnCode.DISCONNECT;

					// 受信失敗
					m_ConnectState = ConnectedSocket.CONNECT_STATE_DISCONNECT;
				}

				o_uiSize = (uint)received;
			}
			catch(SocketException se)
			{
                res = SocketReturnCode.DISCONNECT;

                // 受信失敗
				m_ConnectState = ConnectedSocket.CONNECT_STATE_DISCONNECT;
				m_ConnectErrorCode = se.ErrorCode;

                switch (se.ErrorCode)
                {
					// WSAECONNABORTED:	接続がソフトウェアにより中止されました。
					// WSAECONNRESET	: 接続が相手からリセットされました。
                    case 10053:
                    case 10054:
                        break;
                    default:
                        Logger.MLNLOG_DEBUG("SocketException : ConnectedSocket::Recv ErrorCode="+se.ErrorCode+" "+se.ToString());
                        break;
                }
            }
			catch(Exception e)
			{
				Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::Recv " + e.ToString());
			}

			return res;
		}

		//-----------------------------------------------
		// Function : OnNotify
		// Content	: OnNotify
		//-----------------------------------------------
		protected override SocketReturnCode OnNotify( bool bRead )
		{
			if ( m_sd == null)
			{
				return SocketReturnCode.OK;
			}
			
			SocketReturnCode res = SocketReturnCode.OK;

			if( m_bConnected )
			{
				if (bRead)
				{
					res = m_fnNotify();
				}
				else
				{
					res = Send();
				}
			}
			return res;
		}

		public override void OnClosed()
		{
			if(m_Connector != null)
			{
				m_Connector.DeregisterSocket(this);
			}
		}

		//-----------------------------------------------
		// Function : OnConnected
		// Content	: OnConnected
		//-----------------------------------------------
		public override void OnConnected()
		{
			FuncConnected();
		}

		//-----------------------------------------------
		// Function : PollResult
		// Content	: PollResult
		//-----------------------------------------------
		protected override bool PollResult( bool bRead, SocketReturnCode code )
		{
			bool bResult = true;
			if (!bRead)
			{
				// write
				switch(code)
				{
					case SocketReturnCode.AGAIN:
						break;
					case SocketReturnCode.OK:
						if (IsConnected())
						{
							m_EventFlag &= ~EventFlag.WRITE;
						}
						break;
					case SocketReturnCode.ERROR:
					case SocketReturnCode.DISCONNECT:
					default:
						bResult = false;
						break;
				}
			}
			else
			{
				// read
				switch(code)
				{
					case SocketReturnCode.OK:
						break;
					case SocketReturnCode.AGAIN:
						break;
					case SocketReturnCode.ERROR:
					case SocketReturnCode.DISCONNECT:
					default:
						bResult = false;
						break;
				}
			}

			return bResult;
		}

		//**********************************************************
		// Function of Callback
		//**********************************************************

		private static void FuncConnectedCallback( IAsyncResult ri_Result )
		{
			ConnectedSocket pSocket = (ConnectedSocket) ri_Result.AsyncState;
			
            try
            {
			    pSocket.m_sd.EndConnect(ri_Result);
                System.Console.WriteLine("Socket connected to {0}", pSocket.m_sd.RemoteEndPoint.ToString());

			    pSocket.FuncConnected();

			    // 先に送りたいデータがあるならアウトポーリング
			    if (pSocket.m_pPostBuf.GetPos() > 0)
			    {
				    pSocket.m_refSocketManager.SetOutPolling(pSocket);
			    }

			    // 接続成功
			    pSocket.m_ConnectState = CONNECT_STATE_CONNECTED;
			}
			catch(SocketException se)
			{
				// 失敗
				pSocket.m_ConnectState = CONNECT_STATE_ERROR;
				pSocket.m_ConnectErrorCode = se.ErrorCode;
			}
			catch(Exception e)
			{
				Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::FuncConnectedCallback " + e.ToString());
			}
		}

		private static void FuncCallbackSend( IAsyncResult ri_Result )
		{
			ConnectedSocket pSocket = (ConnectedSocket) ri_Result.AsyncState;

            try
            {
			    pSocket.m_sd.EndSend(ri_Result);
			}
			catch(Exception e)
			{
				Utility.ZALVANO_TRACE_LOG("Error : ConnectedSocket::FuncCallbackSend " + e.ToString());
			}
		}

		private static void FuncCallbackRecv( IAsyncResult ri_Result )
		{
		}

		//**********************************************************
		// Function of Event
		//**********************************************************

		protected SocketReturnCode FuncConnecting()
		{
			SocketReturnCode res = SocketReturnCode.ERROR;

			object so = m_sd.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);

			return res; 
		}
		
		protected SocketReturnCode FuncConnected()
		{
			SocketReturnCode res = SocketReturnCode.ERROR;

			try
			{
				m_fnNotify = FuncReceive;
				m_bConnected = true;

				res = SocketReturnCode.OK;
			}
			catch(Exception e)
			{
				System.Console.WriteLine(e.ToString());
			}

			return res;
		}

		//-----------------------------------------------
		// Function : FuncReceive
		// Content	: FuncReceive
		//-----------------------------------------------
		protected SocketReturnCode FuncReceive()
		{
			SocketReturnCode res = SocketReturnCode.ERROR;

			SocketReturnCode retSocket;
			retSocket = Recv();
			if(retSocket == SocketReturnCode.ERROR ||
				retSocket == SocketReturnCode.DISCONNECT)
			{
				res = retSocket;
			}
			else if(m_Connector == null ||
					(m_Connector.NotifyReceive(this, m_pRecvBuf)) == Connector.CONNECTOR_RET_CODE.OK)
			{
				res = SocketReturnCode.OK;
			}

			return res;
		}

		//-----------------------------------------------
		// Function : FuncDisconnected
		// Content	: FuncDisconnected
		//-----------------------------------------------
		protected SocketReturnCode FuncDisconnected()
		{
			m_ConnectState = CONNECT_STATE_DISCONNECT;
			return SocketReturnCode.OK;
		}

		//-----------------------------------------------
		// Function : IsConnected
		// Content	: IsConnected
		//-----------------------------------------------
		public bool IsConnected()
		{
			return m_bConnected;
		}

		//-----------------------------------------------
		// Function : GetConnectState
		// Content	: GetConnectState
		//-----------------------------------------------
		public int GetConnectState()
		{
			return m_ConnectState;
		}

		//-----------------------------------------------
		// Function : GetConnectErrorCode
		// Content	: GetConnectErrorCode
		//-----------------------------------------------
		public int GetConnectErrorCode()
		{
			return m_ConnectErrorCode;
		}
	}
}
