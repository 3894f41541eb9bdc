// The library's one short example: two RPC process units, each with its own RelayConnector, talk
// through the relay server stand-in on 127.0.0.1. Usage: dotnet run --project examples/Relay [port]
using System;
using System.Diagnostics;
using System.Threading;
using RelayServerStandIn;
using zalvano;

// Stands for the library's caller: the RPC hooks RPCBasePU leaves to its subclass.
class ExampleRpcPU : RPCBasePU
{
	/// <summary>
	/// The only interface RPC_CheckInterface accepts, and the one Main connects on.
	/// </summary>
	public const uint INTERFACE_ID = 7;
	/// <summary>
	/// Inner type of an application call; Send uses 0 and 1 for the connect request and its answer.
	/// </summary>
	public const uint RPC_CALL = 2;

	public string Name;
	/// <summary>
	/// Filled in by the callbacks below and polled by Main's Step conditions; each keeps its
	/// default until its callback runs.
	/// </summary>
	public ulong AcceptedId;
	public string Received;
	public ulong DisconnectedClientId;

	public override bool RPC_CheckInterface(uint intf)
	{
		return intf == INTERFACE_ID;
	}

	// Connect sends the type 0 request; Accept answers with type 1.
	public override uint RPC_ConnectRequestBase(ulong rpcid, uint intf_id, ulong any_key, bool bReturn)
	{
		// Only the answering side keeps the id, since B never calls Connect and learns its rpc id
		// only here.
		if (bReturn)
			AcceptedId = rpcid;
		Console.WriteLine("{0}: {1} 0x{2:x} on interface {3}", Name, bReturn ? "accepts" : "connects", rpcid, intf_id);
		Send(rpcid, bReturn ? 1u : 0u, new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE));
		return 0;
	}

	public void Send(ulong rpcid, uint type, EndianStream body)
	{
		ulong dst = 0, src = 0, conid = 0;
		ResolveSendID(rpcid);
		GetSendID(ref dst, ref src, ref conid);

		EndianStream es = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		// combine appends the body right behind the header, whose size is the body's byte count;
		// dadr carries the rpc's interface id.
		new PACKET_HEADER { type = type, dadr = GetInterfaceID(rpcid), size = (ushort)body.size() }.put(es);
		es.combine(body);
		RPCSendPUBase(es, dst, src);
	}

	public override uint RPC_RecvBase(EndianStream es, uint type, uint intf, ushort sz, ulong conid)
	{
		if (type == RPC_CALL)
		{
			// Reads back the string Main wrote with cRPC_ID.SetStringToStream; the Step in Main
			// ends once Received equals the sent text.
			cRPC_ID.GetStringFromStream(out Received, es, out uint length);
			Console.WriteLine("{0}: call from 0x{1:x} on 0x{2:x}: \"{3}\"", Name, GetDestPUUID(conid), conid, Received);
		}
		else
		{
			Console.WriteLine("{0}: RPC type {1} on interface {2}, connection 0x{3:x}", Name, type, intf, conid);
		}
		return 0;
	}

	protected override void ProcEvent(EVENT i_pEvent)
	{
		if (i_pEvent.type == (uint)PU_EVENT.PU_EVENT_NOTIFY_DISCONNECTED_SOCKET)
		{
			PACKET_CLC_CONDISCONNECTED packet = new PACKET_CLC_CONDISCONNECTED();
			// param holds the message data; wrapped whole in a stream that reads from position 0,
			// it lets get fill the packet's fields.
			packet.get(new EndianStream(i_pEvent.param, (uint)i_pEvent.param.Length, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE));
			DisconnectedClientId = packet.clientId;
			Console.WriteLine("{0}: PU_EVENT_NOTIFY_DISCONNECTED_SOCKET, client id {1}", Name, packet.clientId);
		}
	}
}

class ExampleRpcPUFactory : ProcessUnitFactory
{
	/// <summary>
	/// Given to the bank by NewUnit, whose cast needs the unit built here to be an ExampleRpcPU.
	/// </summary>
	public override ProcessUnit CreateProcessUnit()
	{
		return new ExampleRpcPU();
	}
}

class Program
{
	static SocketManager sockets = new SocketManager();
	static ProcessUnitBank bank = new ProcessUnitBank();

	static int Main(string[] args)
	{
		// Port 0 lets the listener bind a free port, which server.Port reads back after Start.
		RelayServer server = new RelayServer("127.0.0.1", args.Length > 0 ? int.Parse(args[0]) : 0);
		server.Start();
		Console.WriteLine("relay server stand-in on 127.0.0.1:{0}", server.Port);
		sockets.Initialize();

		RelayConnector connA, connB;
		ExampleRpcPU a = NewUnit("A", server.Port, out connA);
		ExampleRpcPU b = NewUnit("B", server.Port, out connB);

		Step("A and B registered and keyed with compression", () =>
			connA.IsEndSetup() && connB.IsEndSetup() && connA.CryptFlag == 3 && connB.CryptFlag == 3);
		Console.WriteLine("A: client id {0}, CryptFlag {1}; B: client id {2}, CryptFlag {3}",
			connA.ClientID, connA.CryptFlag, connB.ClientID, connB.CryptFlag);

		ulong rpcA = a.Connect(ExampleRpcPU.INTERFACE_ID, connB.SendPUUID, connA.SendPUUID, 1);
		Step("RPC confirmed on both sides", () => a.IsConfirmedRPC(rpcA) && b.AcceptedId != 0 && b.IsConfirmedRPC(b.AcceptedId));
		Console.WriteLine("A: IsConfirmedRPC(0x{0:x}) = {1}; B: IsConfirmedRPC(0x{2:x}) = {3}",
			rpcA, a.IsConfirmedRPC(rpcA), b.AcceptedId, b.IsConfirmedRPC(b.AcceptedId));

		string text = "hello from A";
		EndianStream body = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		cRPC_ID.SetStringToStream(text, body, cRPC_ID.GetStringByteLength(text));
		a.Send(rpcA, ExampleRpcPU.RPC_CALL, body);
		Step("B got the call", () => b.Received == text);

		// Taken before Stop, so the condition below compares each unit's disconnect with the id
		// its connector held while connected.
		ulong clientA = connA.ClientID, clientB = connB.ClientID;
		server.Stop();
		Step("the stand-in stopped: both units told of the disconnect", () =>
			a.DisconnectedClientId == clientA && b.DisconnectedClientId == clientB);
		Console.WriteLine("done");
		return 0;
	}

	static ExampleRpcPU NewUnit(string name, int port, out RelayConnector connector)
	{
		ExampleRpcPU unit = (ExampleRpcPU)bank.GetProcessUnitFromId(
			bank.CreateProcessUnit(new ExampleRpcPUFactory(), false, 0, 0, 0, 0));
		unit.Name = name;
		connector = new RelayConnector(true);
		connector.SetSocketManager(sockets);
		connector.SetProcessUnit(unit);
		unit.SetRelayConnector(connector);
		// Unit and connector are linked both ways before Setup is given the port and address.
		connector.Setup(port, "127.0.0.1");
		return unit;
	}

	// Runs the loop the game runs each frame until the step happens; a few seconds without it end
	// the run with exit code 1.
	static void Step(string step, Func<bool> happened)
	{
		Stopwatch watch = Stopwatch.StartNew();
		while (!happened())
		{
			if (watch.Elapsed > TimeSpan.FromSeconds(5))
			{
				Console.WriteLine("step did not happen: " + step);
				Environment.Exit(1);
			}
			sockets.Update();
			bank.Update();
			Thread.Sleep(1);
		}
		Console.WriteLine("step: " + step);
	}
}
