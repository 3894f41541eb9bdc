/*
 * Adds RPC connection handling to a ProcessUnit. MESSAGE_RPC messages are unpacked into a header
 * and stream, and RPCDispatch resolves or auto-accepts the connection id through the cRPC_ID table
 * in mID. The RPC_* virtual hooks do the protocol-specific work. RPCSendPUBase wraps outgoing data
 * in a MessageMeta. RPC_Update, called repeatedly, drives a round-robin health check: it issues
 * queries for the due block, reports unanswered connections as timeouts and disconnects everything
 * after a long stall. EndHealthCheck must be called when a health reply arrives, or the connection
 * is dropped on its block's next round.
 */
using System.Collections.Generic;

namespace zalvano
{
	public class RPCBasePU : ProcessUnit
	{
		/// <summary>
		/// Reason passed to OnDisconnectedRPC; only the RPC and RPC_TIMEOUT values make the base
		/// class delete connections.
		/// </summary>
		public enum DISCONNECT_STATE : int
		{
			DISCONNECT_STATE_SOCKET	= 0,
			DISCONNECT_STATE_RPC	= 1,
			DISCONNECT_STATE_RPC_TIMEOUT	= 2,
		};

		protected cRPC_ID	mID;		//!< RPC用のID管理クラスの実体

		/// <summary>
		/// Millisecond time of the previous RPC_Update call, 0 before the first; used to detect
		/// long gaps between calls.
		/// </summary>
		protected ulong mUpdateTime;

		public RPCBasePU()
		{
			mID = new cRPC_ID();
			mUpdateTime = 0;
		}

		/// 
		/// virtual関数
		/// RPCの接続処理部分を受け持ちます
		/// 
		/// @param	rpcid				帰ってきたReturnのヘッダに付与されるConnectionID
		/// @param	intf_id				RPCのInterfaceID
		///	@param	any_key				生成したRPCと、この関数を通して作ったRPCと同じものかを判断する鍵
		///	@param	bReturn				呼ばれる関数が、Accept(受身) or Connect(呼びかけ) を判断する値
		/// 
		public virtual uint RPC_ConnectRequestBase(ulong rpcid, uint intf_id, ulong any_key, bool bReturn)
		{
			return 0;
		}

		public virtual uint RPC_RecvBase(
				EndianStream	es,
				uint		type,
				uint		intf,
				ushort		sz,
				ulong		conid)
		{
			return 0;
		}

		public virtual bool RPC_CheckInterface(
				uint		intf)
		{
			return false;
		}

		public virtual void RPC_QueryHealthCheck(ulong rpcId)
		{
		}

		public virtual void RPC_QueryDisconnect(ulong rpcId)
		{
		}

		///
		/// RPC ConnectionIDを作成します。
		/// この関数はRPC_ConnectRequestBaseを呼びます。
		/// 	
		/// @param	intf_id		RPC interface ID
		/// @param	addr_dst	送信先PUUID
		/// @param	addr_src	送信元PUUID
		/// @param	any_key		この関数を通して作ったRPCと同じものかを判断する鍵
		/// 
		/// @return Rpcの接続に使用するId
		/// 
		public ulong Connect(uint intf_id, ulong addr_dst, ulong addr_src, ulong any_key)
		{
			// Reuses an existing id for the same interface, destination and source, so repeated
			// Connect calls return the same id; a new id is numbered only when the lookup returns
			// 0.
			ulong	con_id	=	mID.GetConnectID(intf_id, addr_dst, addr_src);
			if (con_id == 0)
			{
				con_id	=	mID.NewConnectID(intf_id, addr_dst, addr_src);
			}

			RPC_ConnectRequestBase(con_id, intf_id, any_key, false);

			return con_id;
		}

		///
		/// RPC ConnectionIDを作成します。
		/// この関数はRPC_ConnectRequestBaseを呼びます。
		/// 	
		/// @param	addr_dst	送信先PUUID
		/// @param	addr_src	送信元PUUID
		/// 
		/// @return Rpcの接続に使用するId
		/// 
		public ulong Accept(uint intf_id, ulong addr_dst, ulong addr_src)
		{
			bool	is_valid	=	RPC_CheckInterface(intf_id);

			ulong	con_id	=	0;

			if (is_valid == true)
			{
				con_id	=	mID.GetConnectID(intf_id, addr_dst, addr_src);
				if (con_id == 0)
				{
					con_id	=	mID.NewConnectID(intf_id, addr_dst, addr_src);
				}
			}
			// Runs even when RPC_CheckInterface rejected the interface, in which case the hook
			// receives id 0 and no table entry exists.
			RPC_ConnectRequestBase(con_id, intf_id, 0, true);

			return con_id;
		}


		///
		/// 確認済みフラグを取得する
		/// @param ECCNET_CONNECTION_ID conID	確認済みを取得したいConnectID
		/// 
		public bool IsConfirmedRPC(ulong conID)
		{
			return mID.IsConfirmedConnect(conID);
		}

		///
		/// 指定した送信先PUUIDを含むConnectionを削除
		/// @param PUUID dstID	送信先
		///
		public void DeleteConnectionByDestPUUID(ulong destID)
		{
			mID.DeleteConnectionByDestPUUID(destID);
		}

		///
		/// 指定した送信元PUUIDを含むConnectionを削除
		/// 
		/// @param PUUID srcID	送信元
		///
		public void DeleteConnectionBySrcPUUID(ulong srcID)
		{
			mID.DeleteConnectionBySrcPUUID(srcID);
		}


		public void RPCSendPUBase(
				EndianStream	rStream,
				ulong		destID,
				ulong		srcID)
		{
			//	Create MessageMeta
			MessageMeta	ptMeta	=	new MessageMeta(
					(uint)MSGMETA_TYPE_LIB.MSGMETA_TYPE_LIB_PU_TOGLOBAL,
					PU_MessageType.MESSAGE_RPC,
					destID,
					srcID
			);
			ptMeta.SetData(rStream.size(), rStream.getBuffer());

			//	Send Message
			SendMessageToPu(ptMeta);
		}


		public override MSGPROC_RET_CODE ProcProcessUnitMessage(MessageMeta	i_pMeta)
		{
			MSGPROC_RET_CODE	rc = MSGPROC_RET_CODE.MSGPROC_OK;

			switch(i_pMeta.id)
			{
				case PU_MessageType.MESSAGE_RPC :
				{
					//	Create Stream
					EndianStream	es	=	new EndianStream(i_pMeta.data(), i_pMeta.size(), EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
				
					//	HEADER
					PACKET_HEADER h = new PACKET_HEADER();
					h.get( es );

					//	Call RPC Dispatch
					RPCDispatch( es, h.type, (uint)(h.dadr & 0xffffffff), h.size, i_pMeta.dadr, i_pMeta.sadr);
				}
				break;

				default:
					rc	=	base.ProcProcessUnitMessage(i_pMeta);
					break;
			}

			return	rc;		
		}

		///
		/// RPC受信時の通信処理
		/// 
		/// @param	EndianStream es	受信データ
		/// @param	int type		メッセージタイプ
		/// @param	int intf		RPCのINTERFACE_ID
		/// @param	ECCNET_CONNECTION_ID sadr	送信元RPCのID
		/// @param	ECCNET_CONNECTION_ID dadr	送信先RPCのID
		/// 
		public int RPCDispatch(EndianStream es, uint type, uint intf, ushort sz, ulong dadr, ulong sadr)
		{
			ulong	conid	=	0;

			//	Please warning : Connect time
			//	Reply ConnectionID check
			if((sadr & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
			{
				conid	=	sadr;
			}
			else
			{
				conid	=	mID.GetConnectID(intf, sadr, dadr);

				//	Auto Accept
				if(type == 0u)
				{
					// Type 0 replaces the lookup result with Accept, which stores the sender as
					// destination, so GetDestPUUID on the returned id gives the sender.
					conid	=	Accept(intf, sadr, dadr);
				}

				//	Connectionの確認が取れたと実装者が判断したらConfirm
				if(type == 0u ||
					type == 1u)
				{
					// Types 0 and 1 mark the connection confirmed, which also registers it for
					// health checks; confirming an already registered id adds no second health
					// entry.
					mID.ConfirmedConnect(conid);
				}
			}

			//	Call RPC Deserialize
			RPC_RecvBase(es, type, intf, sz, conid);

			return	0;
		}

		///
		/// 指定したConnectionIDから、InterfaceIDを取得する
		/// 
		/// @param	ECCNET_CONNECTION_ID	conID	ConnectID
		/// 
		/// @return	InterfaceID
		/// 
		public uint GetInterfaceID(ulong conID)
		{
			return mID.GetInterfaceID(conID);
		}

		///
		/// 接続済みのRPC一覧を取得する
		///
		public void GetRpcConnectedInfoList(ref List<cRPC_ID.RpcConnectedInfo> list)
		{
			this.mID.GetRpcConnectedInfoList(ref list);
		}

		///
		/// ヘルスチェックをするべきかチェック
		/// @param checkTime 呼び出し時の現在時刻
		/// @return true=すべき,false=すべきではない
		///
		public bool IsHealthCheck(ulong checkTime)
		{
			return this.mID.IsHealthCheck(checkTime);
		}

		///
		/// ヘルスチェック開始
		/// @param waitTime  ヘルスチェックの最大待ち時間(ミリ秒)
		///
		public void StartHealthCheck(ulong waitTime,
			ref List<cRPC_ID.HealthCheckInfo> healthCheckInfoList,
			ref List<ulong> disconnectedPUUIDList)
		{
			this.mID.StartHealthCheck(waitTime, ref healthCheckInfoList, ref disconnectedPUUIDList);

			// The list holds connections newly marked in this round plus anything the caller
			// passed in; each gets a query, while connections still marked from the previous round
			// were placed in disconnectedPUUIDList instead.
			foreach (var info in healthCheckInfoList)
			{
				RPC_QueryHealthCheck(info.rpc_id);
			}
		}

		/// ヘルスチェック開始(参照渡しマテリアライズなし用)
		/// @param	waitTime	ヘルスチェックの最大待ち時間(ミリ秒)
		/// @param	disconnectedPUUIDList	切断対象 PUUID
		///
		public void StartHealthCheck(ulong waitTime, ref List<ulong> disconnectedPUUIDList)
		{
			List<cRPC_ID.HealthCheckInfo> healthCheckInfoList = new List<cRPC_ID.HealthCheckInfo>();

			this.StartHealthCheck(waitTime, ref healthCheckInfoList, ref disconnectedPUUIDList);
		}

		/// ヘルスチェック開始(参照渡しマテリアライズあり用)
		/// @param	waitTime	ヘルスチェックの最大待ち時間(ミリ秒)
		///
		public void StartHealthCheck(ulong waitTime)
		{
			List<ulong> disconnectedPUUIDList = new List<ulong>();

			// The disconnected list is discarded here; those connections are still deleted inside
			// cRPC_ID, but OnDisconnectedRPC is not called for them.
			this.StartHealthCheck(waitTime, ref disconnectedPUUIDList);
		}

		///
		/// ヘルスチェック終了
		///
		public void EndHealthCheck(ulong rpcId)
		{
			this.mID.EndHealthCheck(rpcId);
		}

		///
		/// RPCを切断
		/// @param rpcId 切断RPCのID
		///
		public void Disconnect(ulong rpcId)
		{
			this.RPC_QueryDisconnect(rpcId);

			// OnDisconnectedRPC removes every connection to the destination PUUID, not only rpcId;
			// for an id with the temporary-address bit, the id itself is the PUUID.
			this.OnDisconnectedRPC(mID.GetDestPUUID(rpcId), DISCONNECT_STATE.DISCONNECT_STATE_RPC);
		}

		///
		/// 全RPCを切断
		///
		public void DisconnectAll()
		{
			List<cRPC_ID.RpcConnectedInfo> list = new List<cRPC_ID.RpcConnectedInfo>();

			this.GetRpcConnectedInfoList(ref list);

			// The list is a copy, so deletions made by Disconnect do not disturb this loop; an id
			// whose destination an earlier iteration already removed resolves to INVALID_PUUID.
			foreach (var info in list)
			{
				this.Disconnect(info.rpc_id);
			}
		}

		///
		/// RPC更新処理(内マテリアライズ向け)
		///
		public void RPC_Update()
		{
			// Microseconds converted to milliseconds, matching the deadlines stored in the
			// health-check blocks.
			var updateTime = Utility.GetMicroSecond() / 1000;
			var rpcUpdateTime = this.mID.GetHealthCheckUpdateTime();
			// An interval of 0 turns health checking off; mUpdateTime is still refreshed below.
			if (rpcUpdateTime != 0)
			{
				// IsHealthCheck returns true while the chosen block's deadline is ahead, so its
				// negation means the block is due; it also selects the block StartHealthCheck
				// works on, so this order must stay.
				if (!this.IsHealthCheck(updateTime))
				{
					List<ulong> disconnectPuuidList = new List<ulong>();
					// The block's next deadline is now plus the interval.
					this.StartHealthCheck(updateTime + rpcUpdateTime, ref disconnectPuuidList);

					var count = disconnectPuuidList.Count;
					for (var i = 0; i < count; i++)
					{
						this.OnDisconnectedRPC(disconnectPuuidList[i], DISCONNECT_STATE.DISCONNECT_STATE_RPC_TIMEOUT);
					}
					//=======異常検出=====

					//ヘルスチェック更新の時間をオーバーする場合に原因を確認する。
					if (this.mUpdateTime > 0)
					{
						// The subtraction is done in ulong and then cast, so a gap shorter than
						// the interval wraps to a negative long. Example: interval 5000, previous
						// call 10000, now 16500 gives 1500 and disconnects all confirmed RPCs; now
						// 12000 gives -3000.
						long diffTime = (long)(updateTime - this.mUpdateTime - rpcUpdateTime);
						if (diffTime >= 1000) //１秒以上の差ができる場合(※遅延も考慮する必要あり)
						{
							//ネットワーク等による一時的な問題が発生している場合、まとめて切断処理を行わないと
							//再接続処理を行わないといけない為、RPC切断は、まとめて行う。
							Logger.MLNLOG_WARNING($"HealthCheck DisconnectAll diffTime={diffTime}");
							DisconnectAll();
						}
					}
				}
			}

			this.mUpdateTime = updateTime;
		}

		///
		/// RPCが切断時の処理
		/// @param id    切断RPCのPUUID
		/// @param state 切断時の状態
		///
		protected virtual void OnDisconnectedRPC(ulong id, DISCONNECT_STATE state)
		{
			// An override replaces this deletion unless it calls the base method; the SOCKET state
			// changes nothing here.
			switch (state)
			{
				case DISCONNECT_STATE.DISCONNECT_STATE_SOCKET:
					{
						break;
					}
				case DISCONNECT_STATE.DISCONNECT_STATE_RPC:
				case DISCONNECT_STATE.DISCONNECT_STATE_RPC_TIMEOUT:
					{
						mID.DeleteConnectionByDestPUUID(id);

						break;
					}
			}
		}

		///
		/// 送信用ConnectIDを指定する
		/// @param ECCNET_CONNECTION_ID conid	送信用ConnectID
		///
		public void ResolveSendID(ulong conid)
		{
			// Caches the destination and source PUUIDs of conid in mID; GetSendID returns them
			// until ClearSendID or the next ResolveSendID.
			mID.ResolveSendID(conid);
		}

		///
		/// 送信用ConnectIDを取得する
		///
		public void GetSendID(ref ulong dstID, ref ulong srcID, ref ulong conid)
		{
			mID.GetSendID(ref dstID, ref srcID, ref conid);
		}

		///
		/// 送信用ConnectIDをクリアする
		///
		public void ClearSendID()
		{
			mID.ClearSendID();
		}

		public ulong GetDestPUUID(ulong conid)
		{
			return mID.GetDestPUUID(conid);
		}

		///
		/// RPCのステータス更新タイムアウト時間設定 0 の場合は更新をしない
		/// @param updateTime タイムアウト時間
		/// 
		public void SetHealthCheckUpdateTime(ulong updateTime)
		{
            // Milliseconds added to the current time to form block deadlines; 0 disables the
            // checks in RPC_Update.
            mID.SetHealthCheckUpdateTime(updateTime);
		}

		///
		/// RPCのステータス更新タイムアウト時間取得
		///
		public ulong GetHealthCheckUpdateTime()
		{
            return mID.GetHealthCheckUpdateTime();
		}

	};


}
