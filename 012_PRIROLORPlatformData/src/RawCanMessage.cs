/*
 * Holds one CAN message in a fixed 16-byte layout: status and info bytes, a byte count, a reserved
 * byte, a 32-bit id and up to eight payload bytes kept as one long. SetData and GetData convert
 * between byte arrays and that long and keep the count in step. Ordering and equality compare id,
 * size, status, info and then payload, and ignore the reserved byte.
 */
using System;
using System.Runtime.InteropServices;
using PRIROLOR.Platform.Data.Peltavel;

namespace PRIROLOR.Platform.Data
{
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct RawCanMessage : IComparable<RawCanMessage>, IEquatable<RawCanMessage>, IComparable
    {
        [FieldOffset(0)] public byte Status;
        [FieldOffset(1)] public byte MessageInfo;
        [FieldOffset(2)] private byte m_dataSize;
        [FieldOffset(3)] private byte m_reserved;
        [FieldOffset(4)] public int MessageId;
        /// <summary>
        /// Covers bytes 8 to 15; all eight are stored, but only the first DataSize of them are
        /// payload.
        /// </summary>
        [FieldOffset(8)] private long m_dataAsLong;

        public int DataSize => m_dataSize;

        /// <summary>
        /// The getter allocates a new array of DataSize bytes on every call. The setter passes the
        /// whole array, so more than eight bytes throws.
        /// </summary>
        public byte[] Data
        {
            get
            {
                var data = new byte[DataSize];
                GetData(data);
                return data;
            }
            set
            {
                SetData(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Gets the data of the CAN-message in <paramref name="data"/>.
        /// </summary>
        /// <param name="data">Array where the data is returned.</param>
        /// <param name="offset">Where to start to fill in data.</param>
        /// <returns>Number of bytes with valid data in <paramref name="data"/>.</returns>
        public int GetData(byte[] data, int offset = 0)
        {
            // Only DataSize bytes are copied; for example, DataSize 3 at offset 5 needs an array
            // of at least 8.
            if (data.Length < DataSize + offset)
                throw new ArgumentOutOfRangeException(nameof(data),
                    $"Byte array length is {data.Length}, but must at least be {offset + DataSize} bytes");
            byte[] toCopyFrom = m_dataAsLong.ToByteArray();
            Array.Copy(toCopyFrom, 0, data, offset, DataSize);
            return DataSize;
        }

        /// <summary>
        /// Set data of CAN-message.
        /// </summary>
        /// <param name="data">Byte-array with data.</param>
        /// <param name="offset">Offset in array where to start copy.</param>
        /// <param name="dataSize">Number of bytes to copy.</param>
        public void SetData(byte[] data, int offset, int dataSize)
        {
            if (dataSize < 0 || dataSize > 8)
                throw new ArgumentOutOfRangeException(nameof(dataSize),
                    $"Was {dataSize} but must be in the range 0-8");
            if (data.Length < offset + dataSize)
                throw new ArgumentOutOfRangeException(nameof(data),
                    $"Byte array length is {data.Length}, but must at least be {offset + dataSize} bytes");
            // A fresh zeroed buffer means bytes beyond dataSize become zero, so nothing from an
            // earlier, longer payload stays in the long.
            var toCopyFrom = new byte[8];
            Array.Copy(data, offset, toCopyFrom, 0, dataSize);
            m_dataAsLong = toCopyFrom.ToStruct<long>(0);
            m_dataSize = (byte)dataSize;
        }

        public int CompareTo(RawCanMessage other)
        {
            int cmp = MessageId.CompareTo(other.MessageId);
            if (cmp != 0)
                return cmp;
            cmp = DataSize.CompareTo(other.DataSize);
            if (cmp != 0)
                return cmp;
            cmp = Status.CompareTo(other.Status);
            if (cmp != 0)
                return cmp;
            cmp = MessageInfo.CompareTo(other.MessageInfo);
            if (cmp != 0)
                return cmp;
            // The payload is compared as a signed long, and only when every header field is equal.
            return m_dataAsLong.CompareTo(other.m_dataAsLong);
        }

        public int CompareTo(object obj)
        {
            if (obj == null || !(obj is RawCanMessage))
                throw new ArgumentException("Object is not a RawCanMessage", nameof(obj));
            return CompareTo((RawCanMessage) obj);
        }

        public bool Equals(RawCanMessage other)
        {
            // Equality is derived from CompareTo, so two messages that differ only in the reserved
            // byte are equal.
            return CompareTo(other) == 0;
        }
    }
}
