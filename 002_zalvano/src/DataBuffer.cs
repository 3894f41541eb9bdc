/*
 * Byte accumulator over a MemoryStream with its own size limit. m_uiPos is the fill level: CopyBuf
 * appends at it, and GetBuf copies out the bytes before it. ClearBuf(size) drops consumed bytes
 * from the front by moving the rest to offset 0. The limit m_uiBufSize is enforced by this class
 * rather than by the stream, and Resize changes it while keeping the content that fits under the
 * new limit.
 */
using System;
using System.IO;

namespace zalvano
{
    public class DataBuffer
    {
        /// <summary>
        /// Logical capacity; Available and SetPos are bounded by it, and only Resize changes it.
        /// </summary>
        private UInt32 m_uiBufSize;
        private UInt32 m_uiPos;

        private MemoryStream m_Buf;

        public DataBuffer(UInt32 i_uiBufSize)
        {
            m_uiBufSize = i_uiBufSize;
            m_uiPos = 0;
            m_Buf = new MemoryStream((int)i_uiBufSize);
        }

        /// <summary>
        /// buffer size.
        /// </summary>
        public UInt32 GetBufSize()
        {
            return m_uiBufSize;
        }

        /// <summary>
        /// buffer current position.
        /// </summary>
        public UInt32 GetPos()
        {
            return m_uiPos;
        }

        /// <summary>
        /// buffer current position.
        /// </summary>
        public void SetPos(UInt32 value)
        {
            // Clamps to the capacity, so SetPos(500) on a 256-byte buffer leaves the position at
            // 256.
            m_uiPos = (m_uiBufSize < value) ? m_uiBufSize : value;
        }

        /// <summary>
        /// non-usage buffer size
        /// </summary>
        public UInt32 Available()
        {
            return m_uiBufSize - m_uiPos;
        }

        /// <summary>
        /// copy to non-usage buffer.
        /// </summary>
        public UInt32 CopyBuf(Byte[] pBytes, UInt32 i_uiSize)
        {
            UInt32 result = 0;

            // All or nothing: a write that does not fit entirely stores no bytes and returns 0.
            if (i_uiSize <= Available())
            {
                m_Buf.Seek(m_uiPos, SeekOrigin.Begin);
                m_Buf.Write(pBytes, 0, (int)i_uiSize);
                m_uiPos += i_uiSize;
                result = i_uiSize;
            }
            return result;
        }

        /// <summary>
        /// get buffer.
        /// </summary>
        public Byte[] GetBuf(UInt32 i_uiIndex = 0)
        {
            // This also covers an empty buffer, where every index, including 0, returns null.
            if (i_uiIndex >= m_uiPos)
            {
                return null;
            }

            // Example: with 40 bytes stored and index 10, a 30-byte copy is returned; the stream's
            // position moves, but m_uiPos does not.
            UInt32 size = m_uiPos - i_uiIndex;
            Byte[] result = new Byte[size];
            m_Buf.Seek(i_uiIndex, SeekOrigin.Begin);
            m_Buf.Read(result, 0, (int)size);
            return result;
        }

        /// <summary>
        /// Clear buffer.
        /// </summary>
        public void ClearBuf()
        {
            m_uiPos = 0;
        }

        /// <summary>
        ///  move to head position.
        /// </summary>
        public void ClearBuf(UInt32 i_uiSize)
        {
            // Example: with 70 bytes stored and 62 consumed, the position becomes 8, and the 8
            // trailing bytes are read from offset 62 and rewritten at offset 0.
            m_uiPos -= i_uiSize;
            Byte[] work = new Byte[m_uiPos];

            m_Buf.Seek(i_uiSize, SeekOrigin.Begin);
            m_Buf.Read(work, 0, (int)m_uiPos);
            m_Buf.Seek(0, SeekOrigin.Begin);
            m_Buf.Write(work, 0, (int)m_uiPos);
        }

        public void Resize(UInt32 i_uiSize)
        {

            try
            {
                // Content up to m_uiPos is saved before the old stream is disposed, because the
                // replacement stream starts empty.
                Byte[] work = new Byte[m_uiPos];

                m_Buf.Seek(0, SeekOrigin.Begin);
                m_Buf.Read(work, 0, (int)m_uiPos);
                m_Buf.Dispose();

                m_Buf = new MemoryStream((int)i_uiSize);

                // Shrinking below the fill level truncates the content: with 100 bytes stored and
                // a new size of 64, only the first 64 bytes are kept.
                if (i_uiSize < m_uiPos)
                {
                    m_uiPos = i_uiSize;
                }

                m_Buf.Write(work, 0, (int)m_uiPos);
                m_uiBufSize = i_uiSize;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.GetType().FullName + "の例外が発生しました。");
            }
        }
    }
}
