/*
 * Checks byte-level helpers: PACKET_HEADER's 22-byte little-endian layout, reading a packet from a
 * stream cut to that packet's length, and DataBuffer's copy, shift and resize rules.
 */
using zalvano;
using Xunit;

public class StreamTests
{
	[Fact]
	public void PacketHeaderRoundTripsInLittleEndianFieldOrder()
	{
		var es = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		// The checks below find type at bytes 0–3, dadr at 4–11, sadr starting at 12 and size in
		// 20–21.
		var h = new PACKET_HEADER { type = 0x306, dadr = 0x0102030405060708, sadr = 0x11, size = 0x1234 };
		h.put(es);

		byte[] bytes = es.getBuffer();
		Assert.Equal(22u, es.size());
		Assert.Equal(new byte[] { 0x06, 0x03, 0, 0 }, bytes[0..4]);
		Assert.Equal(new byte[] { 8, 7, 6, 5, 4, 3, 2, 1 }, bytes[4..12]);
		Assert.Equal(0x11, bytes[12]);
		Assert.Equal(new byte[] { 0x34, 0x12 }, bytes[20..22]);

		var back = new PACKET_HEADER();
		back.get(new EndianStream(bytes, 22, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE));
		Assert.Equal(h, back);
	}

	[Fact]
	public void EncryptedPacketReadSeesOnlyItsOwnBytes()
	{
		// A packet as RelayConnector gets it: its own 22 + 2 + 8 bytes, then the next packet's.
		var es = new EndianStream(EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		new PACKET_HEADER { type = 0x30b, size = 10 }.put(es);
		es.put((ushort)5);
		es.write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8);
		es.write(new byte[] { 9, 9, 9 }, 3);
		byte[] wire = es.getBuffer();

		// Length 32 = 22 + 2 + 8 ends the stream before the trailing three bytes, so readRest
		// returns only the eight.
		var packet = new EndianStream(wire, 32, EndianStream.STREAM_ENDIAN.STREAM_ENDIAN_LITTLE);
		var h = new PACKET_HEADER();
		h.get(packet);
		packet.get(out ushort origSize);
		byte[] rest = packet.readRest();
		// size − 2 = 8 is the body after origSize; after this skip the stream has nothing left.
		packet.addReadPos((ushort)(h.size - 2));

		Assert.Equal(5, origSize);
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, rest);
		Assert.Empty(packet.readRest());
	}

	[Fact]
	public void DataBufferKeepsTheRightBytes()
	{
		var buf = new DataBuffer(4);
		Assert.Equal(3u, buf.CopyBuf(new byte[] { 1, 2, 3 }, 3));
		// With 3 of 4 bytes used, a 2-byte copy is refused whole: it returns 0 and copies no part
		// of it.
		Assert.Equal(0u, buf.CopyBuf(new byte[] { 4, 5 }, 2));

		// Drops the first byte and moves the rest to the front.
		buf.ClearBuf(1);
		Assert.Equal(new byte[] { 2, 3 }, buf.GetBuf());

		buf.Resize(8);
		buf.CopyBuf(new byte[] { 4, 5, 6 }, 3);
		Assert.Equal(new byte[] { 2, 3, 4, 5, 6 }, buf.GetBuf());
		// Reads from offset 3 to the end.
		Assert.Equal(new byte[] { 5, 6 }, buf.GetBuf(3));

		// Shrinking below the content keeps the first two bytes.
		buf.Resize(2);
		Assert.Equal(new byte[] { 2, 3 }, buf.GetBuf());
	}
}
