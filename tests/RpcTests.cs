/*
 * Tests RPCBasePU through TestRpcPU, which accepts only interface 7 and records what its
 * overridden hooks receive. Connections come from Connect and Accept, or from calling RPCDispatch
 * as a received message would: type 0 makes the unit accept and type 1 confirms a Connect. Health
 * checks run only when a test calls RPC_Update through Pass, so the test controls their timing.
 * xUnit creates an RpcTests instance per test, so each test has a fresh bank and unit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using zalvano;
using Xunit;

// A test's own RPC unit, standing for the library's caller: it accepts interface 7 and records
// what the hooks are handed.
public class TestRpcPU : RPCBasePU
{
	public ulong LastAccepted;
	public bool AnswerHealthChecks;
	public readonly List<(uint type, uint intf, ulong conid)> Received = new List<(uint, uint, ulong)>();
	public readonly List<ulong> Queried = new List<ulong>();
	public readonly List<(ulong id, DISCONNECT_STATE state)> Disconnected = new List<(ulong, DISCONNECT_STATE)>();

	/// <summary>
	/// HealthCheckGoesRoundTheBlocks sets this to 1.
	/// </summary>
	public int BlockUnitNum { set { mID.HEALTH_CHECK_BLOCK_UNIT_NUM = value; } }

	public override bool RPC_CheckInterface(uint intf) { return intf == 7; }

	public override uint RPC_ConnectRequestBase(ulong rpcid, uint intf_id, ulong any_key, bool bReturn)
	{
		// Only the bReturn call records the id, so a rejected request leaves LastAccepted
		// unchanged.
		if (bReturn)
			LastAccepted = rpcid;
		return 0;
	}

	public override uint RPC_RecvBase(EndianStream es, uint type, uint intf, ushort sz, ulong conid)
	{
		Received.Add((type, intf, conid));
		return 0;
	}

	public override void RPC_QueryHealthCheck(ulong rpcId)
	{
		Queried.Add(rpcId);
		// When false the check goes unanswered, and a later pass times the connection out.
		if (AnswerHealthChecks)
			EndHealthCheck(rpcId);
	}

	protected override void OnDisconnectedRPC(ulong id, DISCONNECT_STATE state)
	{
		Disconnected.Add((id, state));
		base.OnDisconnectedRPC(id, state);
	}

	// A type 0 request from peer, as RPCDispatch gets it; returns the accepted connection.
	public ulong AcceptFrom(ulong peer)
	{
		// The arguments are type 0, interface 7, size 0, this unit's address 0x100 and peer as the
		// sender.
		RPCDispatch(Stream(), 0, 7, 0, 0x100, peer);
		return LastAccepted;
	}

	public static EndianStream Stream()
	{
		return new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
	}
}

public class RpcTests
{
	readonly ProcessUnitBank bank = new ProcessUnitBank();
	readonly TestRpcPU unit = new TestRpcPU();

	[Fact]
	public void ConnectAndAcceptGiveConnectionIds()
	{
		ulong id = unit.Connect(7, 0x20, 0x10, 1);
		// The same interface, destination and source give back the existing id; a new destination
		// gets a new one.
		Assert.Equal(id, unit.Connect(7, 0x20, 0x10, 1));
		Assert.NotEqual(id, unit.Connect(7, 0x30, 0x10, 1));
		Assert.Equal(7u, unit.GetInterfaceID(id));
		Assert.False(unit.IsConfirmedRPC(id));

		// Interface 8 fails RPC_CheckInterface, so Accept returns 0 and LastAccepted stays 0.
		Assert.Equal(0UL, unit.Accept(8, 0x20, 0x10));
		Assert.Equal(0UL, unit.LastAccepted);

		ulong dst = 0, src = 0, conid = 0;
		// Connect(7, 0x20, 0x10, …) takes destination first, then source.
		unit.ResolveSendID(id);
		unit.GetSendID(ref dst, ref src, ref conid);
		Assert.Equal((0x20UL, 0x10UL, id), (dst, src, conid));
	}

	[Fact]
	public void RpcMessageIsAutoAcceptedConfirmedAndDispatched()
	{
		TestRpcPU b = Factory<TestRpcPU>.Create(bank);
		EndianStream es = TestRpcPU.Stream();
		new PACKET_HEADER { type = 0, dadr = 7, size = 0 }.put(es);
		MessageMeta meta = new MessageMeta(0x2001, PU_MessageType.MESSAGE_RPC, 0x20, 0x10);
		meta.SetData(es.size(), es.getBuffer());
		b.ReceiveMessage(meta);
		bank.Update();
		bank.Update();

		Assert.NotEqual(0UL, b.LastAccepted);
		Assert.True(b.IsConfirmedRPC(b.LastAccepted));
		// The accepted connection's destination is the message's source, 0x10.
		Assert.Equal(0x10UL, b.GetDestPUUID(b.LastAccepted));
		Assert.Equal(new[] { (0u, 7u, b.LastAccepted) }, b.Received);

		// An answer (type 1) confirms the connection Connect made; a temporary address is the id.
		ulong id = b.Connect(7, 0x30, 0x20, 1);
		// The order here is local 0x20 and then remote 0x30, the reverse of Connect's arguments.
		b.RPCDispatch(TestRpcPU.Stream(), 1, 7, 0, 0x20, 0x30);
		Assert.True(b.IsConfirmedRPC(id));
		// An address carrying the temp mask serves as its own connection id and its own
		// destination.
		ulong temp = ProcessUnitManager.PUUIDMASK_TEMPADDR | 5;
		b.RPCDispatch(TestRpcPU.Stream(), 2, 7, 0, 0x20, temp);
		Assert.Equal((2u, 7u, temp), b.Received[^1]);
		Assert.Equal(temp, b.GetDestPUUID(temp));
	}

	[Fact]
	public void StringsRoundTripThroughTheStream()
	{
		string text = "héllo, 世界";
		EndianStream es = TestRpcPU.Stream();
		uint length = cRPC_ID.GetStringByteLength(text);
		// The stream form is a 4-byte length followed by the string's bytes.
		Assert.Equal(4 + length, cRPC_ID.SetStringToStream(text, es, length));

		EndianStream back = new EndianStream(es.getBuffer(), es.size(), EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		Assert.Equal(4 + length, cRPC_ID.GetStringFromStream(out string read, back, out uint readLength));
		Assert.Equal((text, length), (read, readLength));

		EndianStream tooLong = TestRpcPU.Stream();
		// A length of 100 with no bytes behind it: the read takes only the 4-byte length and
		// yields an empty string.
		tooLong.put(100u);
		Assert.Equal(4u, cRPC_ID.GetStringFromStream(out read, tooLong, out readLength));
		Assert.Equal(("", 0u), (read, readLength));
	}

	// One health-check pass, as the game's loop runs it, past the 1 ms interval.
	void Pass()
	{
		Thread.Sleep(5);
		unit.RPC_Update();
	}

	[Fact]
	public void HealthCheckDisconnectsWhatDoesNotAnswer()
	{
		unit.SetHealthCheckUpdateTime(1);
		ulong silent = unit.AcceptFrom(0x10);
		// The first pass queries the connection. The second finds no answer and disconnects it as
		// RPC timeout, reported under the peer address 0x10 and not the connection id.
		Pass();
		Assert.Equal(new[] { silent }, unit.Queried);
		Pass();
		Assert.Equal(new[] { (0x10UL, RPCBasePU.DISCONNECT_STATE.DISCONNECT_STATE_RPC_TIMEOUT) }, unit.Disconnected);
		Assert.False(unit.IsConfirmedRPC(silent));
		Assert.Equal(ProcessUnitManager.INVALID_PUUID, unit.GetDestPUUID(silent));

		unit.AnswerHealthChecks = true;
		ulong answering = unit.AcceptFrom(0x11);
		Pass();
		Pass();
		// silent was queried once before being dropped; answering was queried on both passes and
		// stays confirmed.
		Assert.Equal(new[] { silent, answering, answering }, unit.Queried);
		Assert.True(unit.IsConfirmedRPC(answering));
	}

	[Fact]
	public void HealthCheckGoesRoundTheBlocks()
	{
		unit.SetHealthCheckUpdateTime(1);
		unit.BlockUnitNum = 1;
		ulong first = unit.AcceptFrom(0x10);
		ulong second = unit.AcceptFrom(0x11);
		Pass();
		Pass();
		// Sorted so that the assert does not depend on which block is checked first.
		Assert.Equal(new[] { first, second }, unit.Queried.OrderBy(id => id));
		// Nothing answered, yet after two passes each connection has been queried only once, so
		// nothing is dropped.
		Assert.Empty(unit.Disconnected);
	}

	[Fact]
	public void DisconnectRemovesTheDestinationsConnections()
	{
		ulong toA = unit.AcceptFrom(0x10);
		// This has the same destination 0x10 under another interface, and disconnecting toA
		// removes it too.
		ulong alsoToA = unit.Connect(8, 0x10, 0x100, 0);
		ulong toB = unit.AcceptFrom(0x11);
		unit.Disconnect(toA);
		Assert.Equal(ProcessUnitManager.INVALID_PUUID, unit.GetDestPUUID(alsoToA));
		Assert.Equal(0x11UL, unit.GetDestPUUID(toB));

		unit.AcceptFrom(0x12);
		unit.DisconnectAll();
		var list = new List<cRPC_ID.RpcConnectedInfo>();
		unit.GetRpcConnectedInfoList(ref list);
		Assert.Empty(list);
		Assert.Equal(ProcessUnitManager.INVALID_PUUID, unit.GetDestPUUID(toB));
	}
}
