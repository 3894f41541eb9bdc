/*
 * Defines the packet header and message bodies as structs that serialize through an EndianStream.
 * Each put writes the fields in declaration order and each get reads them back in that same order,
 * so a struct's put and get must change together and match the peer's layout. The header carries a
 * type, destination and source addresses and a size; the other structs carry client IDs or
 * process-unit data.
 */
namespace zalvano
{
	public struct PACKET_HEADER
	{
		public uint type;         // 種別
		public ulong dadr;        // 宛先アドレス
		public ulong sadr;        // 送信元アドレス
		public ushort size;       // パケットサイズ 

		public void put(EndianStream es)
		{
			es.put(type);         // 種別
			es.put(dadr);         // 宛先アドレス
			es.put(sadr);         // 送信元アドレス
			es.put(size);         // パケットサイズ 
		}

		/// <summary>
		/// Fields are read in exactly the order put writes them; reordering either side misaligns
		/// every following field.
		/// </summary>
		public void get(EndianStream es)
		{
			es.get(out type);     // 種別
			es.get(out dadr);     // 宛先アドレス
			es.get(out sadr);     // 送信元アドレス
			es.get(out size);     // パケットサイズ 
		}
	}

	public struct PACKET_CLC_REGCONNECTION_REQ
	{
		public ulong clientIdGlobal;

		public void put(EndianStream es)
		{
			es.put(clientIdGlobal);
		}

		public void get(EndianStream es)
		{
			es.get(out clientIdGlobal);
		}
	};

	public struct PACKET_CLC_REGCONNECTION_RES
	{
		public ulong clientId;

		public void put(EndianStream es)
		{
			es.put(clientId);
		}

		public void get(EndianStream es)
		{
			es.get(out clientId);
		}
	};

	public struct PACKET_PNW_PUID
	{
		public ulong puUniqueId;
		public uint connId;      // ProcessUnitをひとまとまりにするためのID
		public byte attr;
		public byte catHigh;     // 上位8ビット
		public byte catMiddle;   // 中位8ビット
		public byte catLow;      // 下位8ビット

		/// <summary>
		/// connId is written between the 64-bit ID and the four single-byte fields, and a reader
		/// must follow that order.
		/// </summary>
		public void put(EndianStream es)
		{
			es.put(puUniqueId);
			es.put(connId);
			es.put(attr);
			es.put(catHigh);
			es.put(catMiddle);
			es.put(catLow);
		}

		public void get(EndianStream es)
		{
			es.get(out puUniqueId);
			es.get(out connId);
			es.get(out attr);
			es.get(out catHigh);
			es.get(out catMiddle);
			es.get(out catLow);
		}
	};

	public struct PACKET_CLC_CONDISCONNECTED
	{
		public ulong clientId;

		public void put(EndianStream es)
		{
			es.put(clientId);
		}

		public void get(EndianStream es)
		{
			es.get(out clientId);
		}
	};

	public struct PACKET_CLC_CONNECTCLIENT
	{
		public ulong clientConnectorId;
		public ulong clientGlobalId;

		public void put(EndianStream es)
		{
			es.put(clientConnectorId);
			es.put(clientGlobalId);
		}

		public void get(EndianStream es)
		{
			es.get(out clientConnectorId);
			es.get(out clientGlobalId);
		}
	};

	public struct PACKET_PNW_GPUINFO
	{
		/// <summary>
		/// このプロセスユニットが処理をしているGPUのID
		/// </summary>
		public ulong gpuId;
		/// <summary>
		/// ProcessUnitをひとまとまりにするためのID
		/// </summary>
		public uint connId;

		/// <summary>
		/// Order is gpuId then connId, matching get below.
		/// </summary>
		public void put(EndianStream es)
		{
			es.put(gpuId);
			es.put(connId);
		}

		public void get(EndianStream es)
		{
			es.get(out gpuId);
			es.get(out connId);
		}
	}
}
