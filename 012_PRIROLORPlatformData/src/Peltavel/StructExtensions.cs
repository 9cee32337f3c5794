using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// See http://stackoverflow.com/questions/4865104/convert-any-struct-to-byte
    /// </summary>
    public static class StructExtensions
    {
        #region Convert between structs and byte arrays (generic types)
        /// <summary>
        /// Converts (unmarshal) a byte array in unmanaged memory to a struct.
        /// Don't forget that the used struct data types must match the types of the contained data
        /// </summary>
        /// <typeparam name="T">New structure instance</typeparam>
        /// <param name="rawData"></param>
        /// <param name="offset"></param>
        /// <returns></returns>
        public static T ToStruct<T>(this byte[] rawData, int offset = 0) where T : struct
        {
            // Enum types are checked against the size of the enum as given by StructSize, then
            // decoded through their underlying integer type instead of being marshalled directly.
            Type t = typeof(T);
            if(rawData.Length < offset + t.StructSize())
                throw new ArgumentException("byte array is too small", nameof(rawData));
            if(t.IsEnum)
                return ToEnum<T>(rawData, offset);

            T result = default(T);
            // The array is pinned so the GC cannot move it while PtrToStructure reads from the raw
            // address; the handle is always freed in the finally block, even when marshalling
            // throws.
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            try
            {
                var structPtr = handle.AddrOfPinnedObject();
                // The offset is added in bytes to the pinned base address, so offset counts bytes,
                // not structs.
                result = (T)Marshal.PtrToStructure(structPtr + offset, typeof(T));
            }
            finally
            {
                handle.Free();
            }
            return result;
        }

        /// <summary>
        /// Converts a struct to a byte array in unmanaged memory
        /// </summary>
        /// <typeparam name="T">Type to convert</typeparam>
        /// <param name="data">Data to store</param>
        /// <returns>New byte array holding the data</returns>
        public static byte[] ToByteArray<T>(this T data) where T : struct
        {
            // The buffer is sized exactly to one marshalled struct, so the returned array holds
            // nothing but the struct's bytes.
            var destination = new byte[typeof(T).StructSize()];
            data.ToByteArray(destination, 0);
            return destination;
        }


        /// <summary>
        /// Converts a struct to a byte array in unmanaged memory
        /// </summary>
        /// <typeparam name="T">Type to convert</typeparam>
        /// <param name="destination">Destination byte array</param>
        /// <param name="destinationOffset">Offset in destination to start writing. If destination is not large enough, an exception is thrown.</param>
        /// <param name="data">Data to store</param>
        /// <returns>How many bytes were written in the destination byte array</returns>
        public static int ToByteArray<T>(this T data, byte[] destination, int destinationOffset = 0) where T : struct
        {
            Type t = typeof(T);
            int structSize = t.StructSize();
            if(destination == null)
                throw new ArgumentNullException(nameof(destination));
            // The bounds check runs before any pinning, so a too-small destination throws without
            // touching the array.
            if(structSize + destinationOffset > destination.Length)
                throw new ArgumentException("destination byte array is too small", nameof(destination));
            if(t.IsEnum)
                return FromEnum(data, destination, destinationOffset);

            // Only the destination is pinned; StructureToPtr writes the marshalled form of data
            // straight into it at the byte offset.
            GCHandle dataHandle = GCHandle.Alloc(destination, GCHandleType.Pinned);
            try
            {
                var dataPtr = dataHandle.AddrOfPinnedObject() ;
                dataPtr = dataPtr + destinationOffset;
                // Passing false means no previous contents at the target are freed before writing,
                // which relies on the bytes not holding unmanaged references.
                Marshal.StructureToPtr(data, dataPtr, false);
            }
            finally
            {
                dataHandle.Free();
            }
            return structSize;
        }


        /// <summary>
        /// Converts an array of structs to an array of bytes
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="source"></param>
        /// <returns></returns>
        public static byte[] ToByteArray<T>(this T[] source) where T : struct
        {
            return source.ToByteArray(source.Length);
        }
        public static byte[] ToByteArray<T>(this T[] source, int count) where T : struct
        {
            return source.ToByteArray(0, count);
        }
        public static byte[] ToByteArray<T>(this T[] source, int sourceOffset, int count) where T : struct
        {
            // The result is count times the struct size, for example 4 Int24 values give 12 bytes.
            var destination = new byte[count * typeof(T).StructSize()];
            source.ToByteArray(sourceOffset, count, destination, 0);
            return destination;
        }
        public static int ToByteArray<T>(this T[] source, byte[] destination,int destinationOffset = 0) where T : struct
        {
            return source.ToByteArray(source.Length, destination, destinationOffset);
        }
        public static int ToByteArray<T>(this T[] source, int count, byte[] destination, int destinationOffset = 0) where T : struct
        {
            return source.ToByteArray(0, count, destination, destinationOffset);
        }
        public static int ToByteArray<T>(this T[] source, int sourceOffset, int count, byte[] destination, int destinationOffset = 0) where T : struct
        {
            if(source == null)
                throw new ArgumentNullException(nameof(source));
            if(destination == null)
                throw new ArgumentNullException(nameof(destination));
            // The source range is checked in elements: sourceOffset and count both count structs,
            // not bytes.
            if(source.Length < count + sourceOffset)
                throw new ArgumentException(string.Format("source length too small, is {0}, must be at least {1} + {2}", source.Length, sourceOffset, count));
            Type t = typeof(T);

            // Enums go through a copy into an array of the underlying type, because the enum array
            // itself is not copied byte for byte here.
            if(t.IsEnum)
                return FromEnum(source, sourceOffset, count, destination, destinationOffset);

            GCHandle sourceHandle = GCHandle.Alloc(source, GCHandleType.Pinned);
            try
            {
                // This path copies the pinned managed array memory directly, so it assumes the
                // in-memory layout of T matches StructSize with no gaps between elements.
                int structSize = typeof(T).StructSize();
                int newArrayLength = count * structSize;
                // This throws inside the try block, so the finally still frees the pinned handle.
                if(destination.Length < newArrayLength + destinationOffset)
                    throw new ArgumentException(string.Format("destination length too small, is {0}, must be at least {1} + {2}", destination.Length, destinationOffset, newArrayLength));
                // The source is advanced by sourceOffset times the struct size, turning an element
                // offset into a byte offset.
                var srcAdrPlusOffset = IntPtr.Add(sourceHandle.AddrOfPinnedObject() , sourceOffset * structSize);
                Marshal.Copy(srcAdrPlusOffset, destination, destinationOffset, newArrayLength);
                return newArrayLength;
            }
            finally
            {
                if(sourceHandle.IsAllocated)
                    sourceHandle.Free();
            }
        }
        #endregion

        #region Convert byte arrays to struct arrays (generic types)
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <returns></returns>
        public static T[] ToStructArray<T>(this byte[] source) where T : struct
        {
            return source.ToStructArray<T>(source.Length);
        }
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <param name="byteCount">How many bytes to convert</param>
        /// <returns></returns>
        public static T[] ToStructArray<T>(this byte[] source, int byteCount) where T : struct
        {
            return source.ToStructArray<T>(0, byteCount);
        }
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <param name="byteCount">How many bytes to convert</param>
        /// <returns></returns>
        public static T[] ToStructArray<T>(this byte[] source, int sourceOffset, int byteCount) where T : struct
        {
            int structSize = typeof(T).StructSize();
            // A byte count that is not a whole multiple of the struct size throws; for example 7
            // bytes of Int24 is rejected while 6 gives 2 values.
            if(byteCount % structSize != 0)
                throw new ArgumentException("byteCount does not correspond to a whole number of structs", nameof(byteCount));
            // With the single-argument overload, byteCount is the whole source length, so the
            // whole array must divide evenly.
            var destination = new T[byteCount / structSize];
            source.ToStructArray(sourceOffset, byteCount, destination, 0);
            return destination;
        }
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <param name="destination">Destination array of structs</param>
        /// <returns>How many structs were copied into the destination array</returns>
        public static int ToStructArray<T>(this byte[] source, T[] destination, int destinationOffset = 0) where T : struct
        {
            return source.ToStructArray(source.Length, destination, destinationOffset);
        }
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <param name="byteCount">How many bytes to convert</param>
        /// <param name="destination">Destination array of structs</param>
        /// <returns>How many structs were copied into the destination array</returns>
        public static int ToStructArray<T>(this byte[] source, int byteCount, T[] destination, int destinationOffset = 0) where T : struct
        {
            return source.ToStructArray(0, byteCount, destination, destinationOffset);
        }
        /// <summary>
        /// Converts a byte array in unmanaged memory to an array of structs
        /// </summary>
        /// <typeparam name="T">Type of struct</typeparam>
        /// <param name="source">Source bytes</param>
        /// <param name="byteCount">How many bytes to convert</param>
        /// <param name="destination">Destination array of structs</param>
        /// <returns>How many structs were copied into the destination array</returns>
        public static int ToStructArray<T>(this byte[] source, int sourceOffset, int byteCount, T[] destination, int destinationOffset = 0) where T : struct
        {
            if(source == null)
                throw new ArgumentNullException(nameof(source));
            if(destination == null)
                throw new ArgumentNullException(nameof(destination));
            // Here sourceOffset and byteCount are in bytes, unlike the destination offset, which
            // counts structs.
            if(source.Length < byteCount + sourceOffset)
                throw new ArgumentException(string.Format("source length too small, is {0}, must be at least {1} + {2}", source.Length, sourceOffset, byteCount));

            Type t = typeof(T);

            if(t.IsEnum)
                return ToEnumArray(source, sourceOffset, byteCount, destination, destinationOffset);

            GCHandle destinationHandle = GCHandle.Alloc(destination, GCHandleType.Pinned);
            try
            {
                int structSize = t.StructSize();
                int newArrayLength = byteCount / structSize;
                // The divisibility check comes before the copy, so a partial trailing struct is
                // never written.
                if(byteCount % structSize != 0)
                    throw new ArgumentException("byteCount does not correspond to a whole number of structs", nameof(byteCount));
                if(destination.Length < newArrayLength + destinationOffset)
                    throw new ArgumentException(string.Format("destination length too small, is {0}, must be at least {1} + {2}", destination.Length, destinationOffset, newArrayLength));
                // The destination offset counts structs and is scaled by the struct size to give
                // the byte address.
                var destAdrPlusOffset = IntPtr.Add(destinationHandle.AddrOfPinnedObject() , destinationOffset * structSize);
                // This is a raw byte copy into the pinned struct array; no per-field marshalling
                // happens on this path.
                Marshal.Copy(source, sourceOffset, destAdrPlusOffset, byteCount);
                return newArrayLength;
            }
            finally
            {
                if(destinationHandle.IsAllocated)
                    destinationHandle.Free();
            }
        }
        #endregion

        #region Convert enums to byte arrays and vice versa
        /// <summary>
        /// Converts a byte array in unmanaged memory to an enum
        /// </summary>
        private static T ToEnum<T>(this byte[] rawData, int offset = 0) where T : struct
        {
            // Each branch reads the underlying integer with the normal struct path and wraps it
            // with Enum.ToObject, so values not named in the enum are still kept.
            Type t = Enum.GetUnderlyingType(typeof(T));
            if(t == typeof(int))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<int>(offset));
            if(t == typeof(short))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<short>(offset));
            if(t == typeof(sbyte))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<sbyte>(offset));
            if(t == typeof(long))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<long>(offset));
            if(t == typeof(uint))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<uint>(offset));
            if(t == typeof(ushort))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<ushort>(offset));
            if(t == typeof(byte))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<byte>(offset));
            if(t == typeof(ulong))
                return (T)Enum.ToObject(typeof(T), rawData.ToStruct<ulong>(offset));
            throw new InvalidOperationException("Cannot use datatype " + t.Name + " as underlying type for an Enum");
        }
        /// <summary>
        /// Converts an enum to a byte array in unmanaged memory
        /// </summary>
        /// <typeparam name="T">Type to convert (must be an Enum type)</typeparam>
        /// <param name="destination">Destination byte array</param>
        /// <param name="destinationOffset">Offset in destination to start writing. If destination is not large enough, an exception is thrown.</param>
        /// <param name="data">Enum data to store</param>
        /// <returns>How many bytes were written in the destination byte array</returns>
        public static int FromEnum<T>(this T data, byte[] destination, int destinationOffset = 0) where T : struct
        {
            Type t = Enum.GetUnderlyingType(typeof(T));
            // Convert.ChangeType turns the enum into its underlying integer, and that integer's
            // bytes are what gets written.
            if(t == typeof(int))
                return ((int)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(short))
                return ((short)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(sbyte))
                return ((sbyte)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(long))
                return ((long)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(uint))
                return ((uint)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(ushort))
                return ((ushort)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(byte))
                return ((byte)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            if(t == typeof(ulong))
                return ((ulong)Convert.ChangeType(data, t)).ToByteArray(destination, destinationOffset);
            // Only the eight integral types listed above are handled; any other underlying type
            // throws.
            throw new InvalidOperationException("Cannot use datatype " + t.Name + " as underlying type for an Enum");
        }


        private static int ToEnumArray<T>(this byte[] source, int sourceOffset, int byteCount, T[] destination, int destinationOffset = 0) where T : struct
        {
            // The values are first decoded into a new array of T, then copied into the destination
            // at destinationOffset.
            Array intermediateArray = null;
            Type t = Enum.GetUnderlyingType(typeof(T));
            if(t == typeof(int))
                intermediateArray = (source.ToStructArray<int>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(short))
                intermediateArray = (source.ToStructArray<short>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(sbyte))
                intermediateArray = (source.ToStructArray<sbyte>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(long))
                intermediateArray = (source.ToStructArray<long>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(uint))
                intermediateArray = (source.ToStructArray<uint>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(ushort))
                intermediateArray = (source.ToStructArray<ushort>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(byte))
                intermediateArray = (source.ToStructArray<byte>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else if(t == typeof(ulong))
                intermediateArray = (source.ToStructArray<ulong>(sourceOffset, byteCount).Select(i => (T)(object)i)).ToArray();
            else
                throw new InvalidOperationException("Cannot use datatype " + t.Name + " as underlying type for an Enum");
        
            // Array.Copy throws when the destination is too short for the decoded values at
            // destinationOffset.
            Array.Copy(intermediateArray, 0, destination, destinationOffset, intermediateArray.Length);
            // The return value is the number of enum values decoded, not a byte count.
            return intermediateArray.Length;
        }

        private static int FromEnum<T>(this T[] source, int sourceOffset, int count, byte[] destination, int destinationOffset = 0) where T : struct
        {
            Type t = Enum.GetUnderlyingType(typeof(T));
            // The enum values are copied into an array of the underlying integer type so the
            // integer overloads can write their raw bytes.
            Array intermediateArray = Array.CreateInstance(t, count);
            Array.Copy(source, sourceOffset, intermediateArray, 0, count);
            if(t == typeof(int))
                return ((int[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(short))
                return ((short[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(sbyte))
                return ((sbyte[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(long))
                return ((long[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(uint))
                return ((uint[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(ushort))
                return ((ushort[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(byte))
                return ((byte[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            if(t == typeof(ulong))
                return ((long[])intermediateArray).ToByteArray(count, destination, destinationOffset);
            throw new InvalidOperationException("Cannot use datatype " + t.Name + " as underlying type for an Enum");
        }
        #endregion
    }

}
