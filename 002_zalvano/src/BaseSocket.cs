/*
 * Wraps a .NET Socket so that a SocketManager can poll it. SetId attaches the id and the manager.
 * Each Poll makes zero-timeout readiness checks for the directions selected by the event flag.
 * When a direction is ready, Poll calls the OnNotify hook and passes its result to PollResult; a
 * false return makes the manager destroy the socket. Subclasses supply the behavior by overriding
 * OnNotify, PollResult, OnConnected and OnClosed, whose base versions do nothing and report
 * success.
 */
using System;
using System.Net.Sockets;

namespace zalvano
{
	public class BaseSocket
	{
		/// <summary>
		/// Bit flags that select which directions Poll checks; READ_WRITE (3) enables both
		/// branches.
		/// </summary>
		public enum EventFlag : int
		{
			NONE	= 0,
			READ	= 1,
			WRITE	= 2,
			READ_WRITE	= READ | WRITE,
		};

		public enum SocketReturnCode : int
		{
			ERROR		= -1,	// error
			OK			= 0,	// success
			DISCONNECT	= 1,	// disconnect
			AGAIN		= 2	// try again
		};

		protected Socket	m_sd;				//!< socket descriptor
		protected SocketConnector m_Connector;			//!< 接続ソケットを管理するクラス
		
		/// <summary>
		/// Stays uint.MaxValue until SetId assigns an id.
		/// </summary>
		protected uint m_uiId;						//!< socket id
		protected EventFlag			m_EventFlag;				//!< 発生したイベントフラグ
		/// <summary>
		/// Set only by Destroy; nothing in this class closes or releases the socket because of it.
		/// </summary>
		protected bool			m_bDestroy;				//!< 死んでるか（非統合モード用）

		private bool			m_bNonBlocking;			//!< ノンブロッキングでおｋか
		/// <summary>
		/// When true, a readable socket is still polled but OnNotify(true) and its liveness check
		/// are skipped; write checks are unaffected.
		/// </summary>
		private bool			m_bStopReadNotify;		//!< read通知を止めるかどうか.trueは停止
		private int				m_BlockTimeout;			//!< ブロックモードする時のタイムアウト時間（ミリ秒）

		protected SocketManager m_refSocketManager;	//!< このSocketを管理しているSocketManager

		public BaseSocket()
		{
			this.m_uiId	=	uint.MaxValue;
			this.m_sd = null;
			this.m_bNonBlocking = false;
			this.m_bStopReadNotify = false;
			m_EventFlag	=	0;

			this.m_BlockTimeout = 0;
			this.m_bDestroy = false;
            m_refSocketManager = null;
            // Replaces the zero assigned above, so a new socket starts with read polling enabled.
            SetEvent(EventFlag.READ);
		}

		/**
		 * @brief ソケットを閉じる
		 */
		public int Close ()
		{
			if(m_sd != null)
			{
				// m_sd is set to null afterwards, so a second Close or a later Poll does nothing;
				// the return value is 0 in every case.
				m_sd.Close();
			}
			m_sd = null;
			return 0;
		}

		/**
		 * @brief ソケットが正常に接続されたらOnConnectedが呼ばれる
		 */
		public virtual void OnConnected ()
		{
		}

		/**
		 * @brief ソケットが切断された時にonClosedが呼ばれる
		 */
		public virtual void OnClosed ()
		{
		}

		/**
		 * @brief ソケットが通知を受けた時にOnNotifyが呼ばれる
		 * @param　bRead	Readフラグ
		 */
		protected virtual SocketReturnCode OnNotify (bool bRead)
		{
			return SocketReturnCode.OK;
		}

		//	
		//	getter&setter
		//

		public bool IsDestroy()
		{
			return this.m_bDestroy;
		}


		/**
		 * @brief 破壊の通知。自分では破棄しないように
		 */
		public void Destroy()
		{
			this.m_bDestroy	=	true;
		}

		///
		/// ノンブロッキングの有効無効
		/// 
		/// @param bool on			ノンブロッキングならtrue
		/// @param int milliSec		ブロッキングの時のタイムアウト（ミリ秒）
		/// 
		/// @return SocketReturnCode	ERROR == 失敗
		/// 
		public SocketReturnCode EnableNonBlocking(bool on, int milliSec = 0)
		{
			SocketReturnCode rc = SocketReturnCode.ERROR;

			if(this.m_sd == null)
			{
				return rc;
			}
			try
			{
				// Blocking is set to true whatever the value of on; on only decides m_bNonBlocking
				// and whether the timeouts below are applied.
				this.m_sd.Blocking = true;

				if(on == false)
				{
					// In blocking mode the same milliSec applies to sends and receives; for Socket
					// timeouts, 0 means no timeout.
					this.m_sd.SendTimeout	= milliSec;
					this.m_sd.ReceiveTimeout= milliSec;
				}
				this.m_BlockTimeout	=	milliSec;

				this.m_bNonBlocking = on;

				rc = SocketReturnCode.OK;
			}
			catch(Exception ex)
			{
				// An exception from the socket leaves rc at ERROR and the stored flags unchanged.
				System.Console.WriteLine( ex.GetType().FullName + "の例外が発生しました。" );
			}
			return rc;
		}

		///
		/// SocketIdをセットする
		/// 
		/// @param uint	id	Socket Id
		/// 
		internal void SetId(uint id, zalvano.SocketManager refManager)
		{
			this.m_uiId	=	id;
			// Poll calls DestroySocket on this reference, so SetId must run before any Poll whose
			// PollResult can return false.
			this.m_refSocketManager = refManager;
		}

		///
		/// イベントを設定する
		/// 
		/// @param int ev	発生したイベントフラグ
		/// 
		public void SetEvent(EventFlag ev)
		{
			m_EventFlag	=	ev;
		}

		///
		/// 発生イベントを取得する
		/// 
		public EventFlag GetEvent()
		{
			return	m_EventFlag;
		}

		///
		/// このSocketを管理しているSocketConnectorを設定する
		/// 
		/// @param SocketConnector i_pConnector	
		/// 
		public void SetConnector(SocketConnector i_pConnector)
		{
			m_Connector	= i_pConnector;
		}

		///
		/// このSocketを管理しているSocketConnectorを取得する
		/// 
		/// @return SocketConnector 設定されているもの
		/// 
		public SocketConnector GetConnector()
		{
			return m_Connector;
		}

		///
		/// SocketIdを取得する
		/// 
		/// @return SocketId
		/// 
		public uint GetId()
		{
			return m_uiId;
		}

		///
		/// ノンブロッキングかを問い合わせる
		/// 
		/// @return bool
		/// 
		public bool IsNonBlocking()
		{
			return this.m_bNonBlocking;
		}

		///
		/// ソケットの通知を問い合わせする
		/// 
		/// 
		internal void Poll()
		{
			if(this.m_sd == null)
			{
				return;
			}

			if((this.m_EventFlag & EventFlag.READ) != 0)
			{
				// A zero-microsecond timeout returns at once; SelectRead is also true when the
				// peer has closed the connection, so OnNotify(true) sees disconnects as well.
				bool rv = m_sd.Poll( 0, SelectMode.SelectRead);
				
				if(rv)
				{
					// 自ノードから指示かのチェック
					// あかんかったら切断する
					if(!this.m_bStopReadNotify)
					{
						SocketReturnCode rc = OnNotify(true);
						if(false == PollResult(true, rc))
						{
							this.m_refSocketManager.DestroySocket(this);
						}
					}
				}
			}
			
			if((this.m_EventFlag & EventFlag.WRITE) != 0)
			{
				SocketReturnCode rc = SocketReturnCode.OK;
				// SelectWrite is true whenever the connected socket can accept data, so with WRITE
				// set OnNotify(false) runs on each Poll where sending is possible.
				bool rv = this.m_sd.Poll( 0, SelectMode.SelectWrite );
				
				if(rv)
				{
					rc	=	OnNotify(false);
					
					if(false == PollResult(false, rc))
					{
						this.m_refSocketManager.DestroySocket(this);
					}
				}
			}
		}

		///
		/// Socket内でのpollの戻り値をみて、死活チェックを行うかどうかを負う仮想関数。
		/// @param bRead	Readフラグ
		/// @param code		OnNotifyの実行結果
		/// @return true		生きている
		/// 		false	死んでいる
		/// 
		protected virtual bool PollResult(bool bRead,  SocketReturnCode code)
		{
			// The base version treats every result as alive, so Poll destroys no socket unless a
			// subclass overrides this.
			return true;
		}
	};
}
