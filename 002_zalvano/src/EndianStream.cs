using System.Collections.Generic;

namespace zalvano
{
	/// <summary>
	/// Byte stream for packets: put appends values, get and read take them from the read position.
	/// Values are laid out little-endian.
	/// </summary>
	public class EndianStream
	{
		public enum STREAM_ENDIAN
		{
			STREAM_ENDIAN_LITTLE,
		};

		private List<byte> m_Data;
		private int m_ReadPos;

		public EndianStream(STREAM_ENDIAN endian)
		{
			m_Data = new List<byte>();
			m_ReadPos = 0;
		}

		/// <summary>
		/// Holds the first size bytes of buf to read.
		/// </summary>
		public EndianStream(byte[] buf, uint size, STREAM_ENDIAN endian)
			: this(endian)
		{
			write(buf, size);
		}

		public void put(uint value)		{ putValue(value, sizeof(uint)); }
		public void put(ulong value)	{ putValue(value, sizeof(ulong)); }
		public void put(ushort value)	{ putValue(value, sizeof(ushort)); }
		public void put(byte value)		{ putValue(value, sizeof(byte)); }

		public void get(out uint value)		{ value = (uint)getValue(sizeof(uint)); }
		public void get(out ulong value)	{ value = getValue(sizeof(ulong)); }
		public void get(out ushort value)	{ value = (ushort)getValue(sizeof(ushort)); }
		public void get(out byte value)		{ value = (byte)getValue(sizeof(byte)); }

		/// <summary>
		/// All bytes the stream holds.
		/// </summary>
		public uint size()
		{
			return (uint)m_Data.Count;
		}

		public byte[] getBuffer()
		{
			return m_Data.ToArray();
		}

		public void combine(EndianStream other)
		{
			m_Data.AddRange(other.m_Data);
		}

		public void write(byte[] buf, uint n)
		{
			for (uint i = 0; i < n; i++)
			{
				m_Data.Add(buf[i]);
			}
		}

		public void read(byte[] buf, uint n)
		{
			m_Data.CopyTo(m_ReadPos, buf, 0, (int)n);
			m_ReadPos += (int)n;
		}

		/// <summary>
		/// The bytes from the read position to the end; the read position stays.
		/// </summary>
		public byte[] readRest()
		{
			return m_Data.GetRange(m_ReadPos, m_Data.Count - m_ReadPos).ToArray();
		}

		public void addReadPos(uint n)
		{
			m_ReadPos += (int)n;
		}

		private void putValue(ulong value, int bytes)
		{
			for (int i = 0; i < bytes; i++)
			{
				m_Data.Add((byte)(value >> (8 * i)));
			}
		}

		private ulong getValue(int bytes)
		{
			ulong value = 0;
			for (int i = 0; i < bytes; i++)
			{
				value |= (ulong)m_Data[m_ReadPos + i] << (8 * i);
			}
			m_ReadPos += bytes;
			return value;
		}
	}
}
