/*
 * Reads structs, struct arrays, vectors and UTF-8 strings one after another from a single byte
 * array, moving one shared offset forward after each successful read. Each read first checks that
 * the requested bytes fit before the end of the buffer. If they do not, it returns false, leaves
 * the offset where it was and hands back a default, null or empty value, so a caller can stop
 * parsing a truncated message without an exception.
 */
using System;
using System.Text;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Buffer reader.
    /// </summary>
    internal class BufferReader
    {
        private readonly byte[] m_buffer;
        private readonly int m_bufferLength;
        private int m_currentOffset;

        public BufferReader(byte[] buffer)
        {
            m_buffer = buffer;
            m_bufferLength = buffer.Length;
            m_currentOffset = 0;
        }

        public bool Read<T>(out T value) where T : struct
        {
            var structSize = typeof(T).StructSize();

            // Example: with a 10-byte buffer, offset 8 and a 4-byte struct, 8 + 4 = 12 exceeds 10,
            // so nothing is read.
            if (m_currentOffset + structSize > m_bufferLength)
            {
                value = default(T);
                return false;
            }

            value = m_buffer.ToStruct<T>(m_currentOffset);
            m_currentOffset += structSize;

            return true;
        }

        public bool ReadArray<T>(int byteLength, out T[] values) where T : struct
        {
            // byteLength counts bytes, not elements, and the offset advances by exactly that many
            // bytes.
            if (m_currentOffset + byteLength > m_bufferLength)
            {
                values = null;
                return false;
            }
            
            values = m_buffer.ToStructArray<T>(m_currentOffset, byteLength);
            m_currentOffset += byteLength;

            return true;
        }

        public bool ReadVector<T>(int byteLength, out IVector<T> vector) where T : struct
        {
            if (!ReadArray(byteLength, out T[] values))
            {
                vector = new Vector<T>(values);
                return false;
            }

            vector = new Vector<T>(values);
            return true;
        }
        
        public bool ReadString(int byteLength, out string str)
        {
            if (m_currentOffset + byteLength > m_bufferLength)
            {
                str = string.Empty;
                return false;
            }

            str = Encoding.UTF8.GetString(m_buffer, m_currentOffset, byteLength);
            m_currentOffset += byteLength;
            
            return true;
        }
    }
}
