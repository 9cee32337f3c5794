/*
 * Stores a signed 24-bit integer as three bytes in little-endian order, and the explicit layout
 * makes the struct marshal as exactly 3 bytes. Values enter through the range-checked constructor
 * or the explicit cast, or through the Int32Value setter, which keeps only the low 24 bits. Reads
 * go through Int32Value, which sign-extends to int. Equality and ordering compare that int. The
 * array helpers hand the raw bytes to the StructExtensions copy routines.
 */
using System;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data.Peltavel
{
    [StructLayout(LayoutKind.Explicit, Size = 3, Pack = 1)]
    public struct Int24 : IEquatable<Int24>, IComparable<Int24>, IComparable
    {
        [FieldOffset(0)]
        public byte LowByte;
        [FieldOffset(1)]
        public byte MidByte;
        [FieldOffset(2)]
        public byte HighByte;

        public Int24(int value)
        {
            // Accepted range is -2^23 to 2^23-1. Anything wider would lose its high bits.
            if(value > 8388607 || value < -8388608)
                throw new ArgumentOutOfRangeException(nameof(value));
            LowByte = (byte)(value & 0xFF);
            // Negative values keep their two's-complement bytes: -1 (0xFFFFFFFF) is stored as FF
            // FF FF.
            MidByte = (byte)((value & 0x00FF00) >> 8);
            HighByte = (byte)((value & 0xFF0000) >> 16);
        }

        public Int24(byte lowByte, byte midByte, byte highByte)
        {
            LowByte = lowByte;
            MidByte = midByte;
            HighByte = highByte;
        }


        public int Int32Value
        {
            get
            {
                // Placing the three bytes in the top of an int and shifting right arithmetically
                // sign-extends. For example, FF FF FF gives 0xFFFFFF00 >> 8 = -1, and 7F FF FF
                // gives 8388607.
                return (HighByte << 24 | MidByte << 16 | LowByte << 8) >> 8;
            }
            set
            {
                LowByte = (byte)(value & 0xFF);
                MidByte = (byte)((value & 0x00FF00) >> 8);
                HighByte = (byte)((value & 0xFF0000) >> 16);
            }
        }
        public static implicit operator int(Int24 value)
        {
            return value.Int32Value;
        }
        public static explicit operator Int24(int value)
        {
            return new Int24(value);
        }
        public static void ConvertToBytes(Int24[] values, int offset, int count, byte[] bytes, int bytesOffset = 0)
        {
            values.ToByteArray(offset, count, bytes, bytesOffset);
        }
        public static void ConvertFromBytes(byte[] bytes, int byteOffset, int byteCount, Int24[] values, int destinationOffset = 0)
        {
            bytes.ToStructArray(byteOffset, byteCount, values, destinationOffset);
        }

        #region Implementation of IEquatable<Int24> and IComparable

        public bool Equals(Int24 other)
        {
            return Int32Value.Equals(other.Int32Value);
        }
        public int CompareTo(Int24 other)
        {
            return Int32Value.CompareTo(other.Int32Value);
        }
        public int CompareTo(object obj)
        {
            // Any non-Int24 argument, null included, throws instead of ordering before or after.
            if(obj == null || !(obj is Int24))
                throw new ArgumentException("Object must be of type Int24", nameof(obj));
            return CompareTo((Int24)obj);
        }
        #endregion
    }
}
