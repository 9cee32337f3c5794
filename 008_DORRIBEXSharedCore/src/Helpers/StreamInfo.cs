/*
 * Writes a fixed 38-byte metadata block to a stream. It starts with a one-byte header and a 3-byte
 * length of 34, then adds block sizes, frame sizes, packed audio parameters and 16 signature
 * bytes. All multi-byte fields are big-endian through GetBytes.
 */
using System.IO;

namespace DORRIBEX.Shared.Core.Helpers
{
    public class StreamInfo
    {
        private readonly byte[] md5Signature;

        public ushort minimumBlockSize { get; set; }
        public ushort maximumBlockSize { get; set; }
        private readonly uint minimumFrameSize = 4096;
        private readonly uint maximumFrameSize =4096;
        private readonly uint sampleRate = 65536;
        private readonly short channels = 1;
        private readonly short bitsPerSample = 24;
        private readonly long samples = 4096;

        public StreamInfo()
        {
            md5Signature = new byte[16];
        }

        public void WriteBlockData(Stream targetStream)
        {
            WriteHeaderData(targetStream);

            targetStream.Write(GetBytesUShort(minimumBlockSize), 0, 2);
            targetStream.Write(GetBytesUShort(maximumBlockSize), 0, 2);

            targetStream.Write(GetBytes(minimumFrameSize, 3), 0, 3);
            targetStream.Write(GetBytes(maximumFrameSize, 3), 0, 3);


            // Packs sample rate into the top 20 bits, channels-1 into 3 bits at bit 41,
            // bitsPerSample-1 into 5 bits at bit 36, and the sample count into the low 36 bits.
            ulong var = ((ulong) sampleRate << 44);
            var += (ulong) (channels - 1) << 41;
            var += (ulong) (bitsPerSample - 1) << 36;
            var += (ulong) samples;
            targetStream.Write(GetBytes(var, 8), 0, 8);

            targetStream.Write(md5Signature, 0, 16);
        }

        private void WriteHeaderData(Stream targetStream)
        {
            byte header = 128;
            targetStream.WriteByte(header);

            // 34 = 2+2+3+3+8+16, the count of bytes that follow the header.
            uint size = 34;
            targetStream.Write(GetBytes(size, 3), 0, 3);
        }

        public static byte[] GetBytesUShort(ushort value)
        {
            return GetBytes(value, 2);
        }

        public static byte[] GetBytes(ulong value, int size)
        {
            byte[] bytes = new byte[size];
            // Fills from the last index backwards, so the result is big-endian; GetBytes(34, 3)
            // gives {0, 0, 34}, and any higher bits are dropped.
            for (int idx = size - 1; idx >= 0; idx--)
            {
                bytes[idx] = (byte) (value & 0xFF);
                value >>= 8;
            }

            return bytes;
        }
    }
}
