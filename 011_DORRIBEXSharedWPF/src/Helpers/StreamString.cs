/*
 * Reads and writes strings over a stream as length-prefixed messages: two bytes of byte count,
 * high byte first, then the text encoded as UTF-16 little-endian. Both ends of a connection must
 * use this same framing. Each call handles exactly one message.
 */
using System;
using System.IO;
using System.Text;

namespace DORRIBEX.Shared.WPF.Helpers
{
    public class StreamString
    {
        private readonly Stream _ioStream;

        public StreamString(Stream ioStream)
        {
            this._ioStream = ioStream;
        }

        public string ReadString()
        {
            int len;

            // High byte first: prefix bytes 0x01 and 0x02 give 1*256+2 = 258 bytes, which is 129
            // UTF-16 characters.
            len = this._ioStream.ReadByte() * 256;
            len += this._ioStream.ReadByte();
            var inBuffer = new byte[len];

            var totalBytesRead = 0;
            // Read may return fewer bytes than asked, so this loops until the whole message has
            // arrived; a zero-byte read means the stream ended mid-message.
            while (totalBytesRead < len)
            {
                var bytesRead = this._ioStream.Read(inBuffer, totalBytesRead, len - totalBytesRead);
                if (bytesRead == 0)
                {
                    throw new EndOfStreamException("Unable to read the required number of bytes from the stream.");
                }

                totalBytesRead += bytesRead;
            }

            return Encoding.Unicode.GetString(inBuffer);
        }

        public int WriteString(string? outString)
        {
            outString ??= "";
            var outBuffer = Encoding.Unicode.GetBytes(outString);
            var len = outBuffer.Length;
            // The prefix can hold at most 65535, so longer encodings are cut to that many bytes.
            if (len > UInt16.MaxValue)
            {
                len = (int)UInt16.MaxValue;
            }

            this._ioStream.WriteByte((byte)(len / 256));
            this._ioStream.WriteByte((byte)(len & 255));
            this._ioStream.Write(outBuffer, 0, len);
            this._ioStream.Flush();

            // Returns the full encoded length plus the two prefix bytes, even when the written
            // text was cut.
            return outBuffer.Length + 2;
        }
    }
}
