/*
 * Keeps one process unit's RPC connection table and its health-check schedule. A connection id
 * packs the interface id in the high 32 bits and a running counter in the low 32, and lookups scan
 * m_IDarray linearly. Confirming a connection places it in a block of at most
 * HEALTH_CHECK_BLOCK_UNIT_NUM entries. IsHealthCheck picks the next block round-robin, and
 * StartHealthCheck then queries or drops that block's connections. Deletion by PUUID removes both
 * the table entry and its health entry. Emptied blocks are kept for reuse, and a send context set
 * by ResolveSendID is held here too.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace zalvano
{


	public class cRPC_ID
	{
		/// <summary>
		/// A value type, so list entries must be copied out, changed and written back, as
		/// ConfirmedConnect does.
		/// </summary>
		public struct Connect_Bank
		{
			public ulong mConnect;
			public ulong mPUUID_Dest;
			public ulong mPUUID_Src;
			public uint    mFlag;
		};
		public enum FLAGS : int
		{
			FLAG_CONFIRMED	=	(1 << 0),
		};
		public class HealthCheckInfo
		{
			public ulong rpc_id;			// RPCのconnectionID(PUUID+固有ID) rpc > rpc_id
			public uint interface_id;		// RPCのinterfaceID
		}
		public class HealthCheckConnectionInfo
		{
			public ulong rpcId;			// RPCのconnectionID(PUUID+固有ID) rpc_id
			public ulong srcPuUid;
			public ulong dstPuUid;
			/// <summary>
			/// True from the moment a query is issued until EndHealthCheck clears it; if it is
			/// still true at the block's next round, no reply came and the destination is dropped.
			/// </summary>
			public bool isHealthChecked;		// health_checked
			public ushort blockId;			// ヘルスチェック間隔ブロックのシリアル番号
		}
		public class HealthCheckBlockInfo
		{
			public ushort blockId;			// ここでもブロックの番号を保持，ラウンドロビンでブロック取得に使用する
			/// <summary>
			/// Millisecond deadline; it is 0 for a new or reused block, so that block is due at its
			/// first selection.
			/// </summary>
			public ulong updateTime;		// BLOCKを更新すべき時間を保持するシステム時刻
			public Dictionary<ulong, HealthCheckConnectionInfo> connectionInfoMap;	// RPCのconnectionIDをkeyにした辞書

			public HealthCheckBlockInfo()
			{
				connectionInfoMap = new Dictionary<ulong, HealthCheckConnectionInfo>();
			}
		}

		/// <summary>
		/// Interval in milliseconds; this class only stores it for RPCBasePU to read.
		/// </summary>
		protected ulong m_HealthCheckUpdateTime;

		public void SetHealthCheckUpdateTime(ulong updateTime)
		{
			this.m_HealthCheckUpdateTime = updateTime;
		}

		public ulong GetHealthCheckUpdateTime()
		{
			return this.m_HealthCheckUpdateTime;
		}

		/// <summary>
		/// Public field, so each instance can change the block capacity; AddHealthCheck compares
		/// against it only when placing new entries.
		/// </summary>
		public int HEALTH_CHECK_BLOCK_UNIT_NUM = 100; // ヘルスチェック間隔ブロックに入ることのできるRPCの数

		private List<Connect_Bank>	m_IDarray;

		private ulong				mResolveDestPUUID;
		private ulong				mResolveSrcPUUID;
		private ulong				mConnectID;

		/// <summary>
		/// Source of the low 32 bits of new ids; it is never reset, and unchecked uint arithmetic
		/// wraps it to 0 after uint.MaxValue.
		/// </summary>
		private uint				mAssignID;

		private Dictionary<ushort, HealthCheckBlockInfo> mHealthCheckBlockInfoMap;		// ヘルスチェック間隔のブロックの辞書
		private Dictionary<ushort, HealthCheckBlockInfo> mEmptyHealthCheckBlockInfoMap;		// 空のヘルスチェック間隔ブロックの辞書

		/// <summary>
		/// Advanced only when no emptied block can be reused.
		/// </summary>
		private ushort mNextBlockId;
		/// <summary>
		/// The block chosen by the last IsHealthCheck, which StartHealthCheck reads.
		/// </summary>
		private ushort mRoundRobinBlockId;

		public cRPC_ID()
		{
			mResolveDestPUUID	=	ProcessUnitManager.INVALID_PUUID;
			mResolveSrcPUUID	=	ProcessUnitManager.INVALID_PUUID;
			mConnectID  =   0;
			mAssignID   =   0;

			m_IDarray	=	new List<Connect_Bank>();

			mHealthCheckBlockInfoMap = new Dictionary<ushort, HealthCheckBlockInfo>();
			mEmptyHealthCheckBlockInfoMap = new Dictionary<ushort, HealthCheckBlockInfo>();

			mNextBlockId = 0;
			mRoundRobinBlockId = 0;
		}

		///
		/// 指定した送信元・送信先から、ConnectIDを求める
		/// 
		/// @param	PUUID	dst	送信先PUUID
		/// @param	PUUID	src	送信元PUUID
		/// 
		/// @return	ECCNET_CONNECTION_ID	発見したConnectionID
		///										なかったら0
		/// 
		public ulong GetConnectID(uint intf_id, ulong destID, ulong srcID)
		{
			foreach (var iter in m_IDarray)
			{
				// An intf_id of 0 matches any interface; otherwise the high 32 bits of the stored
				// id must equal it. The first match in insertion order wins.
				if(intf_id == 0 || (iter.mConnect >> 32 & 0xffffffff) == intf_id)
				{
					if (iter.mPUUID_Dest == destID && iter.mPUUID_Src == srcID)
					{
						return iter.mConnect;
					}
				}
			}

			return 0;
		}
		///
		/// 指定したConnectIDから、送信先PUUIDを求める
		/// 
		/// @param	ECCNET_CONNECTION_ID	conID	ConnectID
		/// 
		/// @return	PUUID	発見したPUUID
		/// 
		public ulong GetDestPUUID(ulong conID)
		{
			// An id with the temporary-address bit set is a PUUID used directly, so it is returned
			// unchanged.
			if((conID & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
			{
				return conID;
			}

			foreach (var iter in m_IDarray)
			{
				if (iter.mConnect == conID)
				{
					return iter.mPUUID_Dest;
				}
			}

			return ProcessUnitManager.INVALID_PUUID;
		}

		/// 
		/// 指定したConnectIDから、送信元PUUIDを求める
		/// 
		/// @param	ECCNET_CONNECTION_ID	conID	ConnectID
		/// 
		/// @return	PUUID	発見したPUUID
		/// 
		public ulong GetSrcPUUID(ulong conID)
		{
			if((conID & ProcessUnitManager.PUUIDMASK_TEMPADDR) != 0)
			{
				return conID;
			}

			foreach (var iter in m_IDarray)
			{
				if (iter.mConnect == conID)
				{
					return iter.mPUUID_Src;
				}
			}

			return ProcessUnitManager.INVALID_PUUID;
		}

		/// 
		/// 指定したConnectionIDから、InterfaceIDを取得する
		/// 
		/// @param	ECCNET_CONNECTION_ID	conID	ConnectID
		/// 
		/// @return	uint	InterfaceID
		/// 
		public uint GetInterfaceID(ulong conID)
		{
			// Example: id 0x0000000300000007 gives interface 3.
			return (uint)(conID >> 32);
		}


		///
		/// 新しい接続IDを採番する
		///
		public ulong NewConnectID(uint intf_id, ulong destID, ulong srcID)
		{
			uint	assign	=	mAssignID++;

			Connect_Bank bank = new Connect_Bank();

			bank.mPUUID_Dest	=	destID;
			bank.mPUUID_Src		=	srcID;
			// Example: interface 3 with counter 7 gives 0x0000000300000007. No check is made for
			// an existing entry with the same interface and PUUIDs; RPCBasePU looks one up first.
			bank.mConnect		=	((ulong)intf_id << 32) | ((ulong)assign);
			bank.mFlag		=	0;

			m_IDarray.Add(bank);

			return bank.mConnect;
		}

		///
		/// 確認済みフラグを立てる
		/// @param	ECCNET_CONNECTION_ID	conID	確認済みフラグを立てるConnectID
		///
		public void ConfirmedConnect(ulong conID)
		{
			for (int i=0;i<m_IDarray.Count;++i)
			{
				if (m_IDarray[i].mConnect == conID)
				{
					// Copy, change and write back, because changing only the struct copy would
					// leave the list entry unchanged.
					Connect_Bank	cb	=	m_IDarray[i];

					cb.mFlag |= (uint)(FLAGS.FLAG_CONFIRMED);
					m_IDarray[i] = cb;

					HealthCheckConnectionInfo info = new HealthCheckConnectionInfo();
					info.rpcId = m_IDarray[i].mConnect;
					info.srcPuUid = m_IDarray[i].mPUUID_Src;
					info.dstPuUid = m_IDarray[i].mPUUID_Dest;

					// Only the first matching entry is confirmed; AddHealthCheck returns early for
					// an id already registered.
					AddHealthCheck(ref info);

					break;
				}
			}
		}

		///
		/// 確認済みフラグを取得する
		/// @param	ECCNET_CONNECTION_ID	conID	確認済みを取得したいConnectID
		/// 
		public bool IsConfirmedConnect(ulong conID)
		{
			foreach (var iter in m_IDarray)
			{
				if (iter.mConnect == conID)
				{
					return (0 != (iter.mFlag & (uint)(FLAGS.FLAG_CONFIRMED)));
				}
			}

			return false;
		}

		///
		/// 指定した送信先が含まれるコネクションを削除
		/// 
		/// @param	PUUID	dstID	送信先
		///
		public void DeleteConnectionByDestPUUID(ulong destID)
		{
			// Walks backwards so a removal does not shift entries still to be visited; the health
			// entry is removed first, while the id is still readable.
			for (int i=m_IDarray.Count-1; i >= 0; --i)
			{
				if (m_IDarray[i].mPUUID_Dest == destID)
				{
					RemoveHealthCheck(m_IDarray[i].mConnect);
					m_IDarray.Remove(m_IDarray[i]);
				}
			}
		}

		///
		/// 指定した送信元が含まれるコネクションを削除
		/// 
		/// @param	PUUID	srcID	送信元
		///
		public void DeleteConnectionBySrcPUUID(ulong srcID)
		{
			for (int i=m_IDarray.Count-1; i >= 0; --i)
			{
				if (m_IDarray[i].mPUUID_Src == srcID)
				{
					RemoveHealthCheck(m_IDarray[i].mConnect);
					m_IDarray.Remove(m_IDarray[i]);
				}
			}
		}
		
		///
		/// 送信用ConnectIDを指定する
		/// @param	ECCNET_CONNECTION_ID	conid	送信用ConnectID
		///
		public void ResolveSendID(ulong conid)
		{
			mResolveDestPUUID	=	GetDestPUUID(conid);
			mResolveSrcPUUID	=	GetSrcPUUID(conid);

			mConnectID      =   conid;
		}
		
		///
		/// 送信用ConnectIDを取得する
		///
		public void GetSendID(ref ulong dstID, ref ulong srcID, ref ulong conid)
		{
			dstID = mResolveDestPUUID;
			srcID = mResolveSrcPUUID;
			conid = mConnectID;
		}

		///
		/// 送信用ConnectIDをクリアする
		///
		public void ClearSendID()
		{
			mResolveDestPUUID	=	ProcessUnitManager.INVALID_PUUID;
			mResolveSrcPUUID	=	ProcessUnitManager.INVALID_PUUID;
			mConnectID      =   0;
		}

		public struct RpcConnectedInfo
		{
			public ulong	rpc_id;
		};

		///
		/// 接続済みのRPC一覧を取得する
		///
		public void GetRpcConnectedInfoList(ref List<RpcConnectedInfo> list)
		{
			int sizeMax = this.m_IDarray.Count;
			for(int i = 0; i < sizeMax; i++)
			{
				Connect_Bank bank = this.m_IDarray[i];
				// Only confirmed entries are appended; the caller's list is not cleared.
				if((uint)(FLAGS.FLAG_CONFIRMED) == ((uint)(FLAGS.FLAG_CONFIRMED) & bank.mFlag))
				{
					RpcConnectedInfo info;
					info.rpc_id	= bank.mConnect;
					list.Add(info);
				}
			}
		}

		///
		/// ヘルスチェックをするべきかチェック
		/// @param checkTime 呼び出し時の現在時刻
		/// @return true=すべき,false=すべきではない
		///
		public bool IsHealthCheck(ulong checkTime)
		{
			var healthCheckCount = this.mHealthCheckBlockInfoMap.Count;
			// With no blocks there is nothing to check; true means not due, so RPC_Update skips
			// StartHealthCheck.
			if (healthCheckCount == 0)
			{
				return true;
			}

			var enumerator = this.mHealthCheckBlockInfoMap.GetEnumerator();

			var healthCheckInfo =  this.mHealthCheckBlockInfoMap.First().Value;

			// Picks the block after the round-robin id in the map's order, and the first block after
			// the last one or when the id is not in the map.
			if (this.mHealthCheckBlockInfoMap.ContainsKey(this.mRoundRobinBlockId) && healthCheckCount > 1)
			{
				while (enumerator.MoveNext() && enumerator.Current.Key != this.mRoundRobinBlockId)
				{
				}
				if (enumerator.MoveNext())
				{
					healthCheckInfo = enumerator.Current.Value;
				}
			}

			// Stored so StartHealthCheck works on the same block. Example: blocks 0, 1, 2 with
			// stored id 1 select 2; stored id 2 finds no successor and falls back to 0.
			this.mRoundRobinBlockId = healthCheckInfo.blockId;

			return checkTime < healthCheckInfo.updateTime;
		}

		///
		/// ヘルスチェック開始
		/// @param waitTime  ヘルスチェックの最大待ち時間(ミリ秒)
		/// @param healthCheckInfoList 対象のhealthCheckInfoMapの情報
		/// @param disconnectedPUUIDList 切断対象 PUUID
		///
		public void StartHealthCheck(ulong waitTime,
			ref List<HealthCheckInfo> healthCheckInfoList,
			ref List<ulong> disconnectedPUUIDList)
		{
			// The chosen block may have been emptied and moved out since IsHealthCheck; this round
			// then does nothing.
			if (!mHealthCheckBlockInfoMap.ContainsKey(this.mRoundRobinBlockId))
			{
				return;
			}

			var healthCheckInfo = mHealthCheckBlockInfoMap[this.mRoundRobinBlockId];

			// waitTime is the block's next deadline, a point in time rather than a duration.
			healthCheckInfo.updateTime = waitTime;

			foreach (var item in healthCheckInfo.connectionInfoMap)
			{
				var connectionInfo = item.Value;

				var rpcInfo = new HealthCheckInfo();
				rpcInfo.rpc_id = connectionInfo.rpcId;
				rpcInfo.interface_id = this.GetInterfaceID(connectionInfo.rpcId);

				if (connectionInfo.isHealthChecked)
				{
					disconnectedPUUIDList.Add(connectionInfo.dstPuUid);
				}
				else
				{
					connectionInfo.isHealthChecked = true;
					healthCheckInfoList.Add(rpcInfo);
				}
			}

			// Deletion waits until the loop ends because it removes entries from this block's map,
			// which would break the enumeration; PUUIDs the caller had already placed in the list
			// are deleted too.
			foreach (var item in disconnectedPUUIDList)
			{
				this.DeleteConnectionByDestPUUID(item);
			}
		}

		///
		/// ヘルスチェック終了
		///
		public void EndHealthCheck(ulong rpcId)
		{
			HealthCheckConnectionInfo info = new HealthCheckConnectionInfo();
			// The stored entry is a class instance handed back by reference, so clearing the flag
			// changes the entry that the next round reads.
			if (!this.GetHealthCheckConnectionInfo(rpcId, ref info))
			{
				return;
			}

			info.isHealthChecked = false;
		}

		///
		/// struct stringに文字列をセットする
		/// @return struct stringのsizeof
		///
		public static uint SetStringToStream(string inputstr, EndianStream rStream, uint strLength)
		{
			rStream.put(strLength);
			rStream.write(Encoding.UTF8.GetBytes(inputstr), strLength);

			// Returns 4 + strLength, the bytes this field occupies in the stream.
			return sizeof(uint) + strLength;
		}
						
		///
		/// struct stringから文字列を取得する
		/// @return struct stringのsizeof
		///
		public static uint GetStringFromStream(out string inputstr, EndianStream rStream, out uint strLength)
		{
			uint length = 0;
			inputstr = "";

			rStream.get(out length);

			// A length larger than rStream.size() yields an empty string, strLength 0 and a return
			// of 4, with no bytes read after the prefix.
			if (length > rStream.size())
			{
				strLength = 0;
				return sizeof(uint);
			}

			byte[] rStrs = new byte[length];

			rStream.read(rStrs, length);

			inputstr = Encoding.UTF8.GetString(rStrs);
			strLength = length;

			return sizeof(uint) + length;
		}

		///
		/// struct stringのsizeofを取得する
		/// @return struct stringのsizeof
		///
		public static uint GetStringByteLength(string chkStr)
		{

			byte[] chkStrArray = Encoding.UTF8.GetBytes(chkStr);

			// Counts UTF-8 bytes without the 4-byte length prefix; "aé" gives 3.
			return (uint)chkStrArray.Length;
		}

		///
		/// ヘルスチェック対象追加
		/// @param connectionInfo HealthCheckのconnectionの情報(rpcId)
		///
		public void AddHealthCheck(ref HealthCheckConnectionInfo connectionInfo)
		{
			var checkConnectionInfo = new HealthCheckConnectionInfo();
			if (this.GetHealthCheckConnectionInfo(connectionInfo.rpcId, ref checkConnectionInfo))
			{
				return;
			}

			connectionInfo.isHealthChecked = false;
			connectionInfo.blockId = 0;

			bool isSetConnectionInfo = false;

			var healthCheckInfo = new HealthCheckBlockInfo();

			// Takes the first block in map order that has room, so earlier blocks fill before
			// later ones.
			foreach (var item in this.mHealthCheckBlockInfoMap)
			{
				var hcInfo = item.Value;
				if (this.HEALTH_CHECK_BLOCK_UNIT_NUM > hcInfo.connectionInfoMap.Count)
				{
					isSetConnectionInfo = true;
					healthCheckInfo = hcInfo;

					break;
				}
			}

			if (!isSetConnectionInfo)
			{
				// When every block is full, an emptied block is reused before a new block id is
				// numbered.
				if (this.mEmptyHealthCheckBlockInfoMap.Count == 0)
				{
					var newHealthCheckInfo = new HealthCheckBlockInfo();

					connectionInfo.blockId = newHealthCheckInfo.blockId = this.mNextBlockId++;
					newHealthCheckInfo.updateTime = 0;

					newHealthCheckInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
					this.mHealthCheckBlockInfoMap.Add(newHealthCheckInfo.blockId, newHealthCheckInfo);

				} else
				{
					var healthCheckBlockInfo  = this.mEmptyHealthCheckBlockInfoMap.First().Value;
					connectionInfo.blockId = healthCheckBlockInfo.blockId;

					healthCheckBlockInfo.updateTime = 0;

					healthCheckBlockInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
					this.mHealthCheckBlockInfoMap.Add(healthCheckBlockInfo.blockId, healthCheckBlockInfo);
					this.mEmptyHealthCheckBlockInfoMap.Remove(healthCheckBlockInfo.blockId);
				}
			} else
			{
				connectionInfo.blockId = healthCheckInfo.blockId;
				healthCheckInfo.connectionInfoMap.Add(connectionInfo.rpcId, connectionInfo);
			}
		}

		///
		/// ヘルスチェック対象削除
		/// @param id   HealthCheckの削除対象情報(rpcId)
		///
		public void RemoveHealthCheck(ulong rpcId)
		{
			foreach (var item in this.mHealthCheckBlockInfoMap)
			{
				var healthCheckInfo = item.Value;
				if (healthCheckInfo.connectionInfoMap.ContainsKey(rpcId))
				{
					healthCheckInfo.connectionInfoMap.Remove(rpcId);

					// A block is kept while it still has entries and moves to the empty map once
					// it has none; breaking right after the change ends the enumeration, which
					// would fail after the dictionary is modified.
					if (healthCheckInfo.connectionInfoMap.Count != 0)
					{
						break;
					}

					this.mEmptyHealthCheckBlockInfoMap.Add(healthCheckInfo.blockId, healthCheckInfo);
					this.mHealthCheckBlockInfoMap.Remove(item.Key);

					break;
				}
			}
		}

		///
		/// ヘルスチェック対象情報取得
		/// @param id						HealthCheckの対象の情報(rpcId)
		/// @param healthCheckConnectionInfo HealthCheckの対象情報
		///
		public bool GetHealthCheckConnectionInfo(ulong rpcId, ref HealthCheckConnectionInfo connectionInfo)
		{
			// Searches every block in turn; connectionInfo is replaced only when the id is found.
			foreach (var item in this.mHealthCheckBlockInfoMap)
			{
				var healthCheckInfo = item.Value;
				if (healthCheckInfo.connectionInfoMap.ContainsKey(rpcId))
				{
					connectionInfo = healthCheckInfo.connectionInfoMap[rpcId];
					return true;
				}
			}

			return false;
		}
	}


}
