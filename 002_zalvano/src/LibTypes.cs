namespace zalvano
{
	/// <summary>
	/// MessageMeta.type of the library's messages; 0x2000 is a local unit's ("lpu").
	/// </summary>
	public enum MSGMETA_TYPE_LIB
	{
		MSGMETA_TYPE_LIB_PU_BEGIN___		= 0x2000,
		MSGMETA_TYPE_LIB_PU_TOGLOBAL		= 0x2001,
		MSGMETA_TYPE_LIB_SERVER_TOLOCALPU	= 0x2002,
		MSGMETA_TYPE_LIB_CNCTR_GAME			= 0x2003,
	};

	/// <summary>
	/// MessageMeta.id of the library's notices to a process unit.
	/// </summary>
	public enum PACKET_TYPE_LIB
	{
		PKTTYPE_CLC_CONDISCONNECTED		= 0x304,
		PKTTYPE_PNW_NOTIFY_DEREG_GPU	= 0x319,
	};

	/// <summary>
	/// MessageMeta.id of messages between process units; travels as the inner packet type.
	/// </summary>
	public class PU_MessageType
	{
		public const uint MESSAGE_RPC = 0x1000;
	}
}
