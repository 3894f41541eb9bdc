/*
 * Owns a table of sockets keyed by IDs it hands out from 1 upward, and drives them from a polling
 * loop. Initialize moves it from INVALID to READY; each Update switches to RUNNING, polls every
 * socket, turns queued write requests into READ_WRITE events, and closes sockets queued by
 * DestroySocket. Both queues are emptied by Update, so closing waits for the next Update. A failed
 * Update, including one after Terminate, leaves the manager FINISHED, where Update does nothing
 * until Destroy returns it to INVALID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

namespace zalvano
{
	public class SocketManager
	{
		/**************************************************
		*	Socket Manager クラス定義
		***************************************************/
		private enum SM_STATE
		{
			SM_STATE_INVALID = 0,	// 無効値
			SM_STATE_READY = 1,	// 初期化完了
			SM_STATE_RUNNING = 2,	// 動作中
			SM_STATE_FINISHED = 3,	// 完了
		}

		public enum SOCKETMANAGER_RET_CODE
		{
			ERROR = -1,
			OK = 0,
		}

		private SM_STATE m_State;
		private bool m_bTerminate;

		Hashtable m_mapSocketList;	// 誰かが保持しているソケット
		// 送信できるイベントが起きたソケットのリスト
		Hashtable m_mapOutPollingRequestSocketList;
		// 破棄されたソケット
		Hashtable m_mapDestroyedSocket;

		/// <summary>
		/// Starts at 1 so that 0 can mean a failed registration; only AppendSocket advances it, and
		/// only after a successful Add.
		/// </summary>
		private uint m_uiNextSocketId;		// 次に割り当てるソケットID

		private int m_SocketListMutex;
		private int m_SetOutPollingRequestSocketListMutex;
		private int m_DestroyedSocketListMutex;

		public SocketManager()
		{
			m_State = SM_STATE.SM_STATE_INVALID;
			m_bTerminate = false;
			m_uiNextSocketId = 1;	// Socket 管理ID が１からスタートする

			m_mapSocketList = new Hashtable();
			m_mapOutPollingRequestSocketList = new Hashtable();
			m_mapDestroyedSocket = new Hashtable();

			m_SocketListMutex = 0;
			m_SetOutPollingRequestSocketListMutex = 0;
			m_DestroyedSocketListMutex = 0;
		}

		/// <summary>
		/// ソケット管理初期化
		/// </summary>
		public SOCKETMANAGER_RET_CODE Initialize()
		{
			SOCKETMANAGER_RET_CODE res = SOCKETMANAGER_RET_CODE.OK;

			// Initialize succeeds only from INVALID, that is on a fresh manager or after Destroy;
			// a call while READY or RUNNING returns ERROR.
			if (m_State != SM_STATE.SM_STATE_INVALID)
			{
                return SOCKETMANAGER_RET_CODE.ERROR;
			}

			m_uiNextSocketId = 1;
            m_mapSocketList.Clear();
			m_mapDestroyedSocket.Clear();
            m_mapOutPollingRequestSocketList.Clear();

            m_State = SM_STATE.SM_STATE_READY;

			return res;
		}

		/// <summary>
		/// ソケット管理解放
		/// </summary>
		public void Destroy()
		{
			// Set finish
			if (m_State != SM_STATE.SM_STATE_INVALID && m_State != SM_STATE.SM_STATE_FINISHED)
			{
				SetFinish();
			}

			// まだ未初期化なら終了
			if (m_State == SM_STATE.SM_STATE_INVALID)
			{
				return;
			}

			//Destroy request socket
			Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);
			m_mapOutPollingRequestSocketList.Clear();
			Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);

			//Destroy buffer
			Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);
			m_mapDestroyedSocket.Clear();
			Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);

			//Destroy socket
			Utility.THREAD_SAFE_LOCK(m_SocketListMutex);
			BaseSocket pSocket;

            // Sockets are copied out first because DeleteSocket removes entries from
            // m_mapSocketList, and changing a Hashtable while a foreach walks it throws
            // InvalidOperationException.
            List<BaseSocket> deleteSocketList = new List<BaseSocket>();
            foreach (DictionaryEntry m in m_mapSocketList)
			{
				pSocket = m.Value as BaseSocket;
                deleteSocketList.Add(pSocket);
			}
            for (int i=deleteSocketList.Count-1; i>=0; i--)
            {
                DeleteSocket(deleteSocketList[i]);
            }
            m_mapSocketList.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);


            // Returning to INVALID lets Initialize run again, and the terminate flag is reset for
            // the next run.
            m_State = SM_STATE.SM_STATE_INVALID;
			m_bTerminate = false;
		}

		/// <summary>
		/// ネットワークマネージャ終了
		/// </summary>
		public void SetFinish()
		{
			m_State = SM_STATE.SM_STATE_FINISHED;
		}

		/// <summary>
		/// 終了中かどうか
		/// </summary>
		public bool IsTerminate()
		{
			return m_bTerminate;
		}

		/// <summary>
		/// ネットワークマネージャ停止
		/// </summary>
		public void Terminate()
		{
			if (m_State == SM_STATE.SM_STATE_RUNNING)
			{
				// Only a running manager takes the flag; the next Update then skips polling,
				// fails, and marks the manager FINISHED.
				m_bTerminate = true;
			}
		}

		/// <summary>
		/// ネットワークマネージャからソケット破棄
		/// </summary>
		public void DestroySocket(BaseSocket i_pSocket)
		{
			if (i_pSocket != null)
			{
				Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);

				// The socket's own Destroy runs at once, but closing waits until CheckAll in the
				// next Update. Hashtable.Add throws if the same ID is already queued, so
				// destroying a socket twice before that Update only prints the exception.
				i_pSocket.Destroy();
                try
                {
                    m_mapDestroyedSocket.Add(i_pSocket.GetId(), i_pSocket);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                }

				Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);

			}
		}

		/// <summary>
		/// ネットワークマネージャからソケット消去
		/// </summary>
		public void DeleteSocket(BaseSocket i_pSocket)
		{
			if (i_pSocket != null)
			{
				// Order is deregister, close, then OnClosed; for a ConnectedSocket, OnClosed
				// deregisters it from its Connector.
				Deregister(i_pSocket);
				i_pSocket.Close();
				i_pSocket.OnClosed();

			}
		}

		/// <summary>
		/// 接続完了ソケット生成
		/// </summary>
		public ConnectedSocket CreateConnectedSocket(uint i_uiRecvBufSize, uint i_uiSendBufSize)
		{
			ConnectedSocket pNewSocket = new ConnectedSocket(i_uiRecvBufSize, i_uiSendBufSize);
			pNewSocket.EnableNonBlocking(true);
			// If registration fails the new socket is closed and null returned, so callers must
			// check for null.
			if (Register(pNewSocket) == SOCKETMANAGER_RET_CODE.ERROR)
			{
				pNewSocket.Close();
				pNewSocket = null;
			}

			return pNewSocket;
		}

		/// <summary>
		/// ネットワークマネージャ登録
		/// </summary>
		private SOCKETMANAGER_RET_CODE Register(ConnectedSocket i_pSocket)
		{
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.ERROR;
			Utility.THREAD_SAFE_LOCK(m_SocketListMutex);

			// AppendSocket returns 0 when its Add fails; otherwise the socket learns its ID and
			// this manager through SetId.
			uint uiSocketId = AppendSocket(i_pSocket);
			if (uiSocketId > 0)
			{
				i_pSocket.SetId(uiSocketId, this);
				retCode = SOCKETMANAGER_RET_CODE.OK;
			}

			Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);
			return retCode;
		}

		/// <summary>
		/// ネットワークマネージャ登録解除
		/// </summary>
		public SOCKETMANAGER_RET_CODE Deregister(BaseSocket i_pSocket)
		{
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.ERROR;
			Utility.THREAD_SAFE_LOCK(m_SocketListMutex);

			// A socket not in the table, or already removed, gives ERROR; otherwise its event
			// flags are reset to NONE before removal.
			if (i_pSocket != null && m_mapSocketList.ContainsKey(i_pSocket.GetId()))
			{
				i_pSocket.SetEvent(BaseSocket.EventFlag.NONE);
				EraseSocket(i_pSocket.GetId());
				retCode = SOCKETMANAGER_RET_CODE.OK;
			}

			Utility.THREAD_SAFE_UNLOCK(m_SocketListMutex);
			return retCode;
		}

		/// <summary>
		/// ソケット捜索
		/// </summary>
		public BaseSocket GetSocketFromID( uint id )
		{
			// Scans every entry comparing GetId rather than looking up the key; returns null when
			// no socket matches.
			foreach ( DictionaryEntry m in m_mapSocketList )
			{
				BaseSocket pSock;
				pSock = (BaseSocket)m.Value;
				if (id == pSock.GetId())
				{
					return pSock;
				}
			}

			return null;
		}

		private uint AppendSocket(BaseSocket i_pSocket)
		{
			uint uiId = m_uiNextSocketId;

            try
            {
                m_mapSocketList.Add(uiId, i_pSocket);
                m_uiNextSocketId++;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                uiId = 0;
            }

            return uiId;
		}

		private void EraseSocket( uint i_uiId )
		{
			if (m_mapSocketList.ContainsKey(i_uiId))
            {
				m_mapSocketList.Remove(i_uiId);
			}
		}

		/// <summary>
		/// OutPolling
		/// </summary>
		internal SOCKETMANAGER_RET_CODE SetOutPolling(ConnectedSocket refSocket)
		{
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.ERROR;

			if(refSocket == null || refSocket.GetId() == 0)
			{
				return retCode;
			}

			Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);

			retCode = SOCKETMANAGER_RET_CODE.OK;
            try
            {
                // The queue is keyed by ID, so a second request for a socket already queued makes
                // Add throw and returns ERROR while the first request stays queued.
                m_mapOutPollingRequestSocketList.Add(refSocket.GetId(), refSocket);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
                retCode = SOCKETMANAGER_RET_CODE.ERROR;
            }
			Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);

			return retCode;
		}

		/// <summary>
		/// ネットワークマネージャ更新処理
		/// </summary>
		public SOCKETMANAGER_RET_CODE Update()
		{
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.ERROR;

			// Only READY or RUNNING managers do work; INVALID or FINISHED returns OK without
			// polling, so a finished manager stays idle without reporting it.
			if (m_State != SM_STATE.SM_STATE_RUNNING && m_State != SM_STATE.SM_STATE_READY)
			{
				return SOCKETMANAGER_RET_CODE.OK;
			}

			// The first Update after Initialize moves READY to RUNNING, which Terminate requires.
			m_State = SM_STATE.SM_STATE_RUNNING;

			if (IsTerminate() == false)
			{
				// Polling
				if (Poll(0) != SOCKETMANAGER_RET_CODE.ERROR)
				{
					if (CheckAll() != SOCKETMANAGER_RET_CODE.ERROR)
					{
						retCode = SOCKETMANAGER_RET_CODE.OK;	// 削除対象リスト完全処理成功
					}
				}
			}
			// Any failure sets FINISHED, so every later Update returns OK and does nothing until
			// Destroy and Initialize.
			if (retCode != SOCKETMANAGER_RET_CODE.OK)
			{
				SetFinish();
			}

			return retCode; 
		}

		/// <summary>
		/// 全ソケットチェック
		/// </summary>
		public SOCKETMANAGER_RET_CODE CheckAll()
		{
			//Polling
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.OK;
			Utility.THREAD_SAFE_LOCK(m_DestroyedSocketListMutex);
			BaseSocket pSocket;
			// Each socket queued by DestroySocket is closed here and the queue cleared afterwards,
			// so a socket is closed at most one Update after it was destroyed.
			foreach (DictionaryEntry m in m_mapDestroyedSocket)
			{
				// 処理可能
				pSocket = (BaseSocket)m.Value;
				DeleteSocket(pSocket);
			}
			m_mapDestroyedSocket.Clear();
            Utility.THREAD_SAFE_UNLOCK(m_DestroyedSocketListMutex);

            return retCode;
		}

		/// <summary>
		/// 全ソケットポーリング
		/// </summary>
		public SOCKETMANAGER_RET_CODE Poll(int i_iTimeout)
		{
			//Polling
			SOCKETMANAGER_RET_CODE retCode = SOCKETMANAGER_RET_CODE.OK;
			BaseSocket pSock;

			// parameter積まない
			foreach (DictionaryEntry m in m_mapSocketList)
			{
				pSock = (BaseSocket)m.Value;
				pSock.Poll();
			}

			Utility.THREAD_SAFE_LOCK(m_SetOutPollingRequestSocketListMutex);
			foreach (DictionaryEntry m in m_mapOutPollingRequestSocketList)
			{
				BaseSocket pSocket;
				pSocket = (BaseSocket)m.Value;
				// READ_WRITE asks the socket to also watch for writability;
				// ConnectedSocket.PollResult clears WRITE again once a send returns OK while
				// connected.
				pSocket.SetEvent(BaseSocket.EventFlag.READ_WRITE);
			}
			// Cleared after the loop because removing during the foreach would throw; a socket
			// must call SetOutPolling again to be requeued.
			m_mapOutPollingRequestSocketList.Clear();
			Utility.THREAD_SAFE_UNLOCK(m_SetOutPollingRequestSocketListMutex);

			return retCode;
		}

		/// <summary>
		/// ネットワークマネージャ終了処理
		/// </summary>
		protected void Finish()
		{
			m_State = SM_STATE.SM_STATE_FINISHED;
		}
	}
}
