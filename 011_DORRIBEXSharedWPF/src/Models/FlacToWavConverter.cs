/*
 * Decodes a FLAC file into a PCM WAV file, then appends a custom "bkdk" chunk of null-terminated
 * ASCII metadata to that WAV. ConvertFile copies decoded bytes from FlacReader into WaveFileWriter
 * and disposes both. Only after that does it call AddBkDkChunk, which reopens the finished file.
 * AddBkDkChunk builds the chunk in a MemoryStream, patches the chunk's own size field, appends the
 * chunk to the file and adds its length to the RIFF size at offset 4. StreamWriter<T> turns each
 * value into the raw bytes written to the chunk.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO;

using System.Globalization;

using NAudio.Flac;
using NAudio.Wave;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Models
{
    public static class FlacToWavConverter
    {
        /// <summary>
        /// Returns false if the input is missing or anything throws, including exceptions from
        /// AddBkDkChunk. Any existing output file is deleted first, so the writer starts from an
        /// empty file.
        /// </summary>
        public static bool ConvertFile(string inputFile, string outputFile, IBkdkDescriptor bkdkChunkData)
        {
            try
            {
                if (!File.Exists(inputFile)) return false;
                if (File.Exists(outputFile)) File.Delete(outputFile);

                using (FlacReader flacReader = new NAudio.Flac.FlacReader(inputFile))
                using (WaveFileWriter pcmWriter = new WaveFileWriter(outputFile, flacReader.WaveFormat))
                {
                    int flacBytesRead = 0, totalBytesRead = 0;
                    // The buffer holds as many bytes as the sample rate, for example 44100 bytes
                    // at 44.1 kHz. It only sets the read size and is not one second of audio.
                    byte[] flacBuffer = new byte[flacReader.WaveFormat.SampleRate];

                    while ((flacBytesRead = flacReader.Read(flacBuffer, 0, flacBuffer.Length)) > 0)
                    {
                        pcmWriter.Write(flacBuffer, 0, flacBytesRead);
                        totalBytesRead += flacBytesRead;
                    }

                    // word align
                    if (totalBytesRead % 2 != 0)
                        pcmWriter.WriteByte(0);

                    pcmWriter.Flush();
                }

                // This runs after the using block, so WaveFileWriter has already been disposed and
                // has written its final header sizes before the file is reopened and extended.
                if (File.Exists(outputFile))
                    AddBkDkChunk(outputFile, bkdkChunkData);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void AddBkDkChunk(string outputFile, IBkdkDescriptor bkdkChunkData)
        {
            using (MemoryStream tStream = new MemoryStream())
            {

                StreamWriter<string>.WriteBytes(tStream, "bkdk");       // tag
                // 2000 is only a placeholder. The real size is written over it once the content
                // length is known.
                StreamWriter<uint>.WriteBytes(tStream, 2000);           // placeholder for the chunk size in bytes;
                // The stored size counts only the bytes after this position, so the tag and the
                // size field are not included.
                long xBkdkcontentStartPos = tStream.Position;           // Start of actual TAGGED Data
                StreamWriter<string>.WriteBytes(tStream, "02.10");      // Image version
                StreamWriter<string>.WriteBytes(tStream, "\0");
                // The invariant format gives a fixed 17-character timestamp, which is written as
                // 18 bytes with its terminator.
                var start = $"{bkdkChunkData.CreateTime.ToString("yyyyMMdd HH:mm:ss", DateTimeFormatInfo.InvariantInfo)}\0";
                StreamWriter<string>.WriteBytes(tStream, start);
                // repeat for each channel
                int channels = 0;
                // Each channel adds eleven fields in this fixed order. A null property writes just
                // the terminator, because concatenating null with "\0" yields "\0".
                foreach (var m in bkdkChunkData.ChannelData)
                {
                    StreamWriter<string>.WriteBytes(tStream, m.Transducer + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.TransducerSens + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.CondAmp + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.CondAmpGain + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.Dat + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.DatGain + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.Correction + "\0");
                    // InvariantCulture keeps the decimal separator as '.' whatever the machine's
                    // locale.
                    StreamWriter<string>.WriteBytes(tStream, m.CalibrationFactor.ToString(CultureInfo.InvariantCulture) + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.NormalisationFactor.ToString(CultureInfo.InvariantCulture) + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.MaxLevel + "\0");
                    StreamWriter<string>.WriteBytes(tStream, m.Mode + "\0");
                    channels++;
                }

                StreamWriter<string>.WriteBytes(tStream, bkdkChunkData.RecordEquipment + "\0");
                StreamWriter<string>.WriteBytes(tStream, bkdkChunkData.Comment + "\0");
                

                long tagEndPosition = tStream.Position;
                // For example, 101 content bytes is odd, so one padding null is written and the
                // stored size becomes 102, keeping the chunk at an even length.
                uint chunkSizeInBytes = (uint)(tagEndPosition - xBkdkcontentStartPos);
                if (chunkSizeInBytes % 2 != 0)
                {
                    // We have to align the chunk to start at a DWORD md address and we therefore need a last null as 
                    // in the start time string
                    StreamWriter<string>.WriteBytes(tStream, "\0");
                    chunkSizeInBytes++;
                }

                // Steps back over the 4-byte placeholder and overwrites it with the real size.
                tStream.Position = xBkdkcontentStartPos - 4;
                StreamWriter<uint>.WriteBytes(tStream, chunkSizeInBytes);

                // Now there is two things left: 
                //      Fix the RIFF chunk size found at the offset 4 and containing the size of the entire file
                //      Copy the data from the stream to the end of the existing file

                // Copy content of tStream to the end of the file
                tStream.Position = 0;
                byte[] buffer = new byte[1024];
                try
                {
                    using (var fileStream = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite))
                    {
                        // Positions at the end so the chunk goes after everything WaveFileWriter
                        // produced.
                        fileStream.Seek(0, SeekOrigin.End);

                        int bytesRead;
                        var aggregatedBytesRead = 0;
                        // Both wrappers share fileStream, so disposing the writer also closes the
                        // file.
                        using (var fileWriter = new BinaryWriter(fileStream))
                        using (var fileReader = new BinaryReader(fileStream))
                        {
                            while ((bytesRead = tStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileWriter.Write(buffer, 0, bytesRead);
                                aggregatedBytesRead += bytesRead;
                            }

                            // do the BJKDK Chunk size fix;
                            // the RIFF Chunk always has a value at the offset 4 in a BJKDK capable file
                            var originalChunkSizeAsBytes = new byte[4];
                            // The RIFF size at offset 4 covers the whole file except its first 8
                            // bytes. Adding the appended byte count keeps it matching, for example
                            // 1000 + 118 = 1118.
                            fileStream.Seek(4, SeekOrigin.Begin);
                            fileReader.Read(originalChunkSizeAsBytes, 0, 4);
                            int originalChunkSizeAsInt = BitConverter.ToInt32(originalChunkSizeAsBytes, 0);
                            originalChunkSizeAsInt += aggregatedBytesRead;

                            // If the sum is negative, Convert.ToUInt32 throws, and the exception
                            // reaches the caller through the rethrow below.
                            buffer = BitConverter.GetBytes(Convert.ToUInt32(originalChunkSizeAsInt, System.Globalization.CultureInfo.InvariantCulture));
                            fileStream.Seek(4, SeekOrigin.Begin);

                            fileWriter.Write(buffer, 0, 4);
                        }


                    }
                }
                catch (Exception)
                {
                    throw;
                }

            }

        }

        /// <summary>
        /// Turns a ushort, uint, short, int or string into bytes. Integers use BitConverter's
        /// machine byte order. Strings become ASCII with no terminator, so callers append "\0"
        /// themselves, and non-ASCII characters become '?'. Any other T throws
        /// NotSupportedException.
        /// </summary>
        internal static class StreamWriter<T>
        {
            public static void WriteBytes(Stream stream, T data)
            {
                byte[] buffer;

                if (typeof(T) == typeof(ushort))
                    buffer = BitConverter.GetBytes(Convert.ToUInt16(data, System.Globalization.CultureInfo.InvariantCulture));
                else if (typeof(T) == typeof(uint))
                    buffer = BitConverter.GetBytes(Convert.ToUInt32(data, System.Globalization.CultureInfo.InvariantCulture));
                else if (typeof(T) == typeof(short))
                    buffer = BitConverter.GetBytes(Convert.ToInt16(data, System.Globalization.CultureInfo.InvariantCulture));
                else if (typeof(T) == typeof(int))
                    buffer = BitConverter.GetBytes(Convert.ToInt32(data, System.Globalization.CultureInfo.InvariantCulture));
                else if (typeof(T) == typeof(string))
                    buffer = Encoding.ASCII.GetBytes(Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture));
                else
                    throw new NotSupportedException($"{typeof(T)} is not supported for writing...");

                // Writes at the stream's current position and moves it forward. AddBkDkChunk
                // relies on this to record positions and later seek back to them.
                stream.Write(buffer, 0, buffer.Length);
            }
        }
    }
}
