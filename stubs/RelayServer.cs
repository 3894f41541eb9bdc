// Stand-in for the game's relay server, which is not rebuilt here: a plain server that speaks what
// RelayConnector expects, on a loopback address and port its caller gives. A packet is a 22-byte
// little-endian header (uint type, ulong dadr, ulong sadr, ushort size) and size payload bytes.
// It registers clients, hands each a Blowfish key through RSA, and forwards inner packets to the
// client (or process unit id) named by their dadr, in that client's mode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using BlowFishCS;
using LZ4s;

namespace RelayServerStandIn
{
	public class RelayServer
	{
		private const int HEADER_SIZE = 22;

		private class Client
		{
			public Socket Socket;
			public bool Direct;
			public bool Compress;
			public BlowFish Key;
		}

		private readonly TcpListener m_Listener;
		private readonly List<Client> m_Clients = new List<Client>();
		private readonly Dictionary<ulong, Client> m_Routes = new Dictionary<ulong, Client>();
		private ulong m_NextId = 1;

		public RelayServer(string address, int port)
		{
			m_Listener = new TcpListener(IPAddress.Parse(address), port);
		}

		public int Port { get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; } }

		public void Start()
		{
			m_Listener.Start();
			new Thread(AcceptLoop) { IsBackground = true }.Start();
		}

		// Stops listening and closes every client connection.
		public void Stop()
		{
			m_Listener.Stop();
			lock (m_Clients)
			{
				foreach (Client client in m_Clients)
				{
					try { client.Socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
					client.Socket.Close();
				}
				m_Clients.Clear();
			}
		}

		private void AcceptLoop()
		{
			while (true)
			{
				Client client;
				try
				{
					client = new Client { Socket = m_Listener.AcceptSocket() };
				}
				catch (Exception)
				{
					return;
				}
				lock (m_Clients)
					m_Clients.Add(client);
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private void Serve(Client client)
		{
			byte[] header = new byte[HEADER_SIZE];
			try
			{
				while (ReadFully(client.Socket, header))
				{
					uint type = BitConverterLE.ToUInt32(header, 0);
					byte[] payload = new byte[BitConverterLE.ToUInt16(header, 20)];
					if (!ReadFully(client.Socket, payload))
						break;
					Handle(client, type, payload);
				}
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
			{
			}
		}

		private void Handle(Client client, uint type, byte[] payload)
		{
			switch (type)
			{
				case 0x301:
				case 0x30d:
					client.Direct = type == 0x30d;
					Send(client, type + 1, BitConverterLE.GetBytes(NewRoute(client)));
					break;
				case 0x307:
				case 0x308:
					byte[] key = new byte[16];
					byte[] encryptedKey;
					using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
						rng.GetBytes(key);
					using (RSA rsa = RSA.Create())
					{
						rsa.ImportParameters(new RSAParameters { Modulus = payload, Exponent = new byte[] { 1, 0, 1 } });
						encryptedKey = rsa.Encrypt(key, RSAEncryptionPadding.Pkcs1);
					}
					lock (client)
					{
						Send(client, type == 0x308 ? 0x30au : 0x309u, encryptedKey);
						client.Key = new BlowFish(key);
						client.Compress = type == 0x308;
					}
					break;
				case 0x306:
				case 0x310:
					Forward(payload);
					break;
				case 0x30b:
				case 0x30c:
				case 0x311:
				case 0x312:
					ushort origSize = BitConverterLE.ToUInt16(payload, 0);
					byte[] data = new byte[payload.Length - 2];
					Array.Copy(payload, 2, data, 0, data.Length);
					data = client.Key.Decrypt_CBC(data);
					byte[] inner = data;
					int innerSize = origSize;
					if (type == 0x30c || type == 0x312)
					{
						inner = new byte[65536];
						innerSize = LZ4Codec.Decode32(data, 0, origSize, inner, 0, inner.Length, false);
					}
					if (innerSize > 0)
						Forward(Slice(inner, innerSize));
					break;
				case 0x317:
					// A process unit id that routes to this connection, as an inner 0x318 packet
					// carrying a PACKET_PNW_PUID (ulong id, uint connId, attr and three cat bytes).
					byte[] puid = new byte[16];
					Array.Copy(BitConverterLE.GetBytes(NewRoute(client)), puid, 8);
					SendInner(client, Packet(0x318, 0, puid));
					break;
			}
		}

		private ulong NewRoute(Client client)
		{
			lock (m_Routes)
			{
				ulong id = m_NextId++;
				m_Routes[id] = client;
				return id;
			}
		}

		private void Forward(byte[] inner)
		{
			Client destination;
			lock (m_Routes)
				m_Routes.TryGetValue(BitConverterLE.ToUInt64(inner, 4), out destination);
			if (destination != null)
				SendInner(destination, inner);
		}

		// Plain before the client's key exchange, Blowfish-CBC (zero IV) after, LZ4 first when the
		// client asked for compression and that shrinks the data.
		private void SendInner(Client client, byte[] inner)
		{
			lock (client)
			{
				if (client.Key == null)
				{
					Send(client, client.Direct ? 0x310u : 0x306u, inner);
					return;
				}
				byte[] data = inner;
				uint type = client.Direct ? 0x311u : 0x30bu;
				if (client.Compress)
				{
					byte[] compressed = new byte[LZ4Codec.MaximumOutputLength(inner.Length)];
					int size = LZ4Codec.Encode32(inner, 0, inner.Length, compressed, 0, compressed.Length);
					if (0 < size && size < inner.Length)
					{
						data = Slice(compressed, size);
						type = client.Direct ? 0x312u : 0x30cu;
					}
				}
				byte[] encrypted = client.Key.Encrypt_CBC(data);
				byte[] payload = new byte[2 + encrypted.Length];
				Array.Copy(BitConverterLE.GetBytes((ushort)data.Length), payload, 2);
				Array.Copy(encrypted, 0, payload, 2, encrypted.Length);
				Send(client, type, payload);
			}
		}

		private static void Send(Client client, uint type, byte[] payload)
		{
			try
			{
				lock (client)
					client.Socket.Send(Packet(type, 0, payload));
			}
			catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
			{
			}
		}

		private static byte[] Packet(uint type, ulong dadr, byte[] payload)
		{
			MemoryStream packet = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(packet);
			writer.Write(type);
			writer.Write(dadr);
			writer.Write(0UL);
			writer.Write((ushort)payload.Length);
			writer.Write(payload);
			return packet.ToArray();
		}

		private static byte[] Slice(byte[] data, int size)
		{
			byte[] result = new byte[size];
			Array.Copy(data, result, size);
			return result;
		}

		private static bool ReadFully(Socket socket, byte[] buffer)
		{
			for (int read = 0; read < buffer.Length; )
			{
				int n = socket.Receive(buffer, read, buffer.Length - read, SocketFlags.None);
				if (n == 0)
					return false;
				read += n;
			}
			return true;
		}

		private static class BitConverterLE
		{
			public static ushort ToUInt16(byte[] b, int at) { return (ushort)(b[at] | b[at + 1] << 8); }
			public static uint ToUInt32(byte[] b, int at) { return ToUInt16(b, at) | (uint)ToUInt16(b, at + 2) << 16; }
			public static ulong ToUInt64(byte[] b, int at) { return ToUInt32(b, at) | (ulong)ToUInt32(b, at + 4) << 32; }
			public static byte[] GetBytes(ulong v) { return Bytes(v, 8); }
			public static byte[] GetBytes(ushort v) { return Bytes(v, 2); }

			private static byte[] Bytes(ulong v, int n)
			{
				byte[] b = new byte[n];
				for (int i = 0; i < n; i++)
					b[i] = (byte)(v >> (8 * i));
				return b;
			}
		}
	}
}
