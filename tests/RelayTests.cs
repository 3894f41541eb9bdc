/*
 * Exercises the relay client over loopback TCP: each test builds Peers that wire a SocketManager,
 * a RecordingUnit from the shared bank and a RelayConnector, then drives them with Pump until a
 * condition holds. Pump is the only code here that calls SocketManager.Update and
 * ProcessUnitBank.Update, so sends, receives and key exchange progress only inside Pump. The
 * server starts in the constructor and stops in Dispose, and xUnit builds a new instance per test,
 * so each test gets its own server. Some tests use no server and call ConnectedSocket, Post or
 * NotifyReceive directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using RelayServerStandIn;
using zalvano;
using Xunit;

// Through real sockets on 127.0.0.1 to the relay server stand-in.
public class RelayTests : IDisposable
{
	/// <summary>
	/// Created with port 0; peers connect to whatever server.Port reports after Start.
	/// </summary>
	readonly RelayServer server = new RelayServer("127.0.0.1", 0);
	/// <summary>
	/// Units made through Factory with this bank record their messages only once bank.Update runs.
	/// </summary>
	readonly ProcessUnitBank bank = new ProcessUnitBank();

	public RelayTests()
	{
		server.Start();
	}

	public void Dispose()
	{
		server.Stop();
	}

	// One client as the game wires it: its own SocketManager, a unit and a RelayConnector.
	class Peer
	{
		public readonly SocketManager Sockets = new SocketManager();
		public readonly RelayConnector Connector;
		public readonly RecordingUnit Unit;

		/// <summary>
		/// Setup comes last, after the connector knows its socket manager, unit and mode; the
		/// connection then completes during later Pump calls.
		/// </summary>
		public Peer(RelayTests test, bool compress, bool direct = false)
		{
			Sockets.Initialize();
			Unit = Factory<RecordingUnit>.Create(test.bank);
			Connector = new RelayConnector(compress);
			Connector.SetSocketManager(Sockets);
			Connector.SetProcessUnit(Unit);
			Connector.SetDirectMode(direct);
			Unit.SetRelayConnector(Connector);
			Connector.Setup(test.server.Port, "127.0.0.1");
		}

		public MessageMeta.MSGMETA_RET_CODE Send(Peer to, uint id, byte[] data)
		{
			// The destination is the other peer's SendPUUID, which outside direct mode equals its
			// ClientID once setup ends, so both peers must be set up first.
			MessageMeta meta = new MessageMeta(0x2001, id, to.Connector.SendPUUID, Connector.SendPUUID);
			meta.SetData((uint)data.Length, data);
			return Unit.SendMessageToPu(meta);
		}
	}

	// Runs the game's loop for the peers until the condition holds; a hang in Update fails too.
	void Pump(Func<bool> done, params Peer[] peers)
	{
		// The loop has its own 5 s limit and the outer Wait allows 10 s. A loop that gives up
		// returns false, and one stuck inside Update never finishes the Wait, so both fail the
		// assert.
		Task<bool> loop = Task.Run(() =>
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done())
			{
				if (watch.Elapsed > TimeSpan.FromSeconds(5))
					return false;
				foreach (Peer peer in peers)
					peer.Sockets.Update();
				bank.Update();
				Thread.Sleep(1);
			}
			return true;
		});
		Assert.True(loop.Wait(TimeSpan.FromSeconds(10)) && loop.Result, "the loop did not get there");
	}

	[Fact]
	public void SetupRegistersWithTheRelay()
	{
		Peer peer = new Peer(this, true);
		// The method group is re-evaluated on every turn of the loop.
		Pump(peer.Connector.IsEndSetup, peer);

		Assert.NotEqual(0UL, peer.Connector.ClientID);
		Assert.Equal(peer.Connector.ClientID, peer.Connector.SendPUUID);
		peer.Connector.GetConnectStateErrorCode(out int state, out int error);
		Assert.Equal(RelayConnector.CONNECT_STATE_CONNECTED, state);
		Assert.Equal(0, error);
	}

	[Fact]
	public void BlockingConnectToAClosedPortFails()
	{
		// Stopping the listener right after binding leaves a loopback port that nothing listens
		// on, so the connect is refused.
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		int port = ((IPEndPoint)closed.LocalEndpoint).Port;
		closed.Stop();

		ConnectedSocket socket = new ConnectedSocket(4096, 4096);
		// Connect blocks: state and error are known when it returns, with no Update.
		Assert.Equal(-1, socket.Connect("127.0.0.1", port));
		Assert.Equal(ConnectedSocket.CONNECT_STATE_ERROR, socket.GetConnectState());
		Assert.NotEqual(0, socket.GetConnectErrorCode());
	}

	[Fact]
	public void KeyExchangeSetsTheCryptFlag()
	{
		Peer compressed = new Peer(this, true), plain = new Peer(this, false);
		Pump(() => compressed.Connector.CryptFlag != 0 && plain.Connector.CryptFlag != 0, compressed, plain);

		// The test expects 3 for a compressing connector and 1 for a plain one.
		Assert.Equal(3u, compressed.Connector.CryptFlag);
		Assert.Equal(1u, plain.Connector.CryptFlag);
		Assert.Equal(16, plain.Connector.CryptCommonKey.Length);
	}

	[Fact]
	public void MessagesArriveIntactPlainEncryptedAndCompressed()
	{
		// A sends as soon as it is registered, before its key exchange: a plain 0x306.
		Peer b = new Peer(this, true);
		Pump(b.Connector.IsEndSetup, b);
		Peer a = new Peer(this, true);
		Pump(a.Connector.IsEndSetup, a);
		// Still 0 right after setup because the key exchange has not finished, so this first send
		// goes unencrypted.
		Assert.Equal(0u, a.Connector.CryptFlag);
		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_SUCCEEDED, a.Send(b, 0x1234, new byte[] { 1, 2, 3 }));
		Pump(() => b.Unit.Seen.Count == 1, a, b);
		Assert.Equal(0x1234u, b.Unit.Seen[0].id);
		Assert.Equal(a.Connector.SendPUUID, b.Unit.Seen[0].sadr);
		Assert.Equal(new byte[] { 1, 2, 3 }, b.Unit.Seen[0].data());

		// Keyed: an incompressible payload whose packet fills B's 4096-byte receive buffer exactly
		// (22 + 2 + 22 + 4050 rounded up to Blowfish blocks), all on B's socket before B reads.
		Pump(() => a.Connector.CryptFlag == 3 && b.Connector.CryptFlag == 3, a, b);
		// 22 + 4050 = 4072 is 509 eight-byte Blowfish blocks, so no padding is added, and the
		// outer 22 + 2 bytes bring the packet to 4096.
		byte[] fill = new byte[4050];
		// Seed 1 gives the same payload on every run.
		new Random(1).NextBytes(fill);
		a.Send(b, 0x1235, fill);
		Stopwatch sending = Stopwatch.StartNew();
		// Only A is pumped for 200 ms, so B reads nothing and the whole packet waits on its
		// socket. B is then pumped alone and reads it into one full buffer.
		Pump(() => sending.ElapsedMilliseconds > 200, a);
		Pump(() => b.Unit.Seen.Count == 2, b);
		Assert.Equal(fill, b.Unit.Seen[1].data());

		// The loop goes on, and a compressible payload goes through LZ4.
		byte[] text = Enumerable.Repeat((byte)'z', 3000).ToArray();
		// 3000 repeated bytes compress well, so this checks the compressed path after the buffer
		// was filled and drained.
		a.Send(b, 0x1236, text);
		Pump(() => b.Unit.Seen.Count == 3, a, b);
		Assert.Equal(text, b.Unit.Seen[2].data());
	}

	[Fact]
	public void RelayClosingTheConnectionNotifiesTheUnit()
	{
		Peer peer = new Peer(this, false);
		// Waiting for flag 1 puts the connection past key exchange before the server goes away.
		Pump(() => peer.Connector.CryptFlag == 1, peer);
		ulong clientId = peer.Connector.ClientID;

		server.Stop();
		Pump(() => peer.Unit.Events.Count == 1, peer);

		EVENT notice = peer.Unit.Events[0];
		Assert.Equal((uint)ProcessUnit.PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET, notice.type);
		// BitConverter gives the id in machine byte order.
		Assert.Equal(BitConverter.GetBytes(clientId), notice.param);
		Assert.False(peer.Connector.IsAliveSocket());
		Assert.False(peer.Connector.IsEndSetup());
	}

	[Fact]
	public void DirectModeTakesTheSendIdFromTheRegistReply()
	{
		Peer peer = new Peer(this, true, direct: true);
		// In direct mode SendPUUID stays unset after setup; only the regist request and its reply
		// set it.
		Pump(() => peer.Connector.CryptFlag == 3, peer);
		Assert.Equal(ProcessUnitManager.INVALID_PUUID, peer.Connector.SendPUUID);

		peer.Connector.RegistRequestProcessUnit();
		Pump(() => peer.Connector.SendPUUID != ProcessUnitManager.INVALID_PUUID, peer);
		Assert.NotEqual(peer.Connector.ClientID, peer.Connector.SendPUUID);
	}

	[Fact]
	public void SendingWithoutSocketOrConnectorFails()
	{
		MessageMeta meta = new MessageMeta(0x2001, 0x1234, 1, 2);
		// A connector with no socket manager and no Setup returns ERROR from Post, and a unit
		// using it reports MSGMETA_RET_ERROR.
		Assert.Equal(Connector.CONNECTOR_RET_CODE.ERROR, new RelayConnector(false).Post(meta));

		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		unit.SetRelayConnector(new RelayConnector(false));
		Assert.Equal(MessageMeta.MSGMETA_RET_CODE.MSGMETA_RET_ERROR, unit.SendMessageToPu(meta));
	}

	[Fact]
	public void ReceivedBytesAreCutIntoWholePackets()
	{
		RecordingUnit unit = Factory<RecordingUnit>.Create(bank);
		RelayConnector connector = new RelayConnector(false);
		// There is no socket manager or Setup: the test feeds NotifyReceive a DataBuffer directly,
		// with null as its first argument.
		connector.SetProcessUnit(unit);

		// Two plain 0x306 packets, each carrying an inner packet with two data bytes.
		EndianStream es = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		for (byte n = 1; n <= 2; n++)
		{
			// Outer size 24 counts the inner 22-byte header plus its 2 data bytes, so each packet
			// is 22 + 24 = 46 bytes and wire holds 92.
			new PACKET_HEADER { type = 0x306, size = 24 }.put(es);
			new PACKET_HEADER { type = 0x1230u + n, dadr = 5, sadr = 6, size = 2 }.put(es);
			es.write(new byte[] { n, n }, 2);
		}
		byte[] wire = es.getBuffer();
		DataBuffer received = new DataBuffer(256);

		// 30 bytes is less than one 46-byte packet, so nothing is consumed and the position stays
		// 30.
		received.CopyBuf(wire, 30);
		connector.NotifyReceive(null, received);
		Assert.Equal(30u, received.GetPos());

		// The remaining 62 bytes make 92, two whole packets; both are taken and the buffer
		// empties.
		received.CopyBuf(wire[30..], (uint)wire.Length - 30);
		connector.NotifyReceive(null, received);
		Assert.Equal(0u, received.GetPos());

		bank.Update();
		bank.Update();
		// Each inner header becomes a message: its type is the id and its sadr the source.
		Assert.Equal(new uint[] { 0x1231, 0x1232 }, unit.Seen.Select(m => m.id));
		Assert.Equal(new byte[] { 2, 2 }, unit.Seen[1].data());
		Assert.Equal(6UL, unit.Seen[1].sadr);
	}
}
