/*
 * Writes one value of a fixed primitive type, or a string, to a stream as raw bytes with no length
 * prefix or separator.
 */
using System;
using System.IO;
using System.Text;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class StreamWriter<T>
    {
        public static void WriteBytes(Stream stream, T data)
        {
            byte[] buffer;
            // Numbers use BitConverter, so they follow host byte order. Strings are written as
            // ASCII. Any other T throws before anything is written.
            if(typeof(T) == typeof(ushort))    buffer =BitConverter.GetBytes((ushort)Convert.ChangeType(data, typeof(ushort)));
            else if(typeof(T) == typeof(uint)) buffer = BitConverter.GetBytes((uint)Convert.ChangeType(data, typeof(uint)));
            else if (typeof(T) == typeof(short)) buffer = BitConverter.GetBytes((short)Convert.ChangeType(data, typeof(short)));
            else if (typeof(T) == typeof(int)) buffer = BitConverter.GetBytes((int)Convert.ChangeType(data, typeof(int)));
            else if (typeof(T) == typeof(string)) buffer = Encoding.ASCII.GetBytes((string)Convert.ChangeType(data, typeof(string)));
            else throw new NotSupportedException(typeof(T) + " is not supported for writing...");
            stream.Write(buffer, 0, buffer.Length);
        }

    }
}
