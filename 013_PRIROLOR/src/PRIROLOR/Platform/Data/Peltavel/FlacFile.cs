/*
 * Adapts FLAC audio to the block-based ExplicitFile model, with each sequence stored as one FLAC
 * channel. The constructor chooses reading or sequential writing. LoadHeader or WriteHeader then
 * sets the block geometry and the map from sequence id to channel index. ReadBlock and WriteBlock
 * move one FLAC frame at a time between the stream and BlockBuffer, where each channel owns a
 * contiguous slice. Close encodes any pending block and, when writing, rewrites the stream info so
 * that it holds the final sample count.
 */
using PRIROLOR.Platform.Data;
using FlacBox;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class FlacFile : ExplicitFile
    {
        /// <summary>
        /// The constructor creates either the reader or the writer, depending on the access mode,
        /// and the other stays null; Close checks both for null before using them.
        /// </summary>
        private FlacReader m_flacReader;
        private FlacWriter m_flacWriter;
        MD5 m_md5 = System.Security.Cryptography.MD5.Create();
        /// <summary>
        /// Samples per channel: taken from the stream info on load, and increased by BlockEntries
        /// for each frame written.
        /// </summary>
        private long m_length;

        public FlacFile(IEnumerable<Sequence> sequences, Stream stream, StreamMode accessMode, long startPosition = 0, long size = 0, long capacity = long.MaxValue, long firstIndex = 0)
            : base(sequences, stream, startPosition, size, capacity)
        {
            // Two modes to work with
            if (accessMode == StreamMode.RandomRead || accessMode == StreamMode.SequentialRead)
                m_flacReader = new FlacReader(stream, true);
            else if (accessMode == StreamMode.SequentialWrite)
                m_flacWriter = new FlacWriter(stream, true);
            else
                throw new PeltavelStructureException(string.Format("Cannot use access mode '{0}' to access a .flac file", accessMode));
        }

        public override long Length
        {
            get { return m_length; }
        }

        /// <summary>
        /// The MD5 value stored in the flac file 
        /// </summary>
        public byte[] MD5 { get; set; }

        public override void LoadHeader()
        {
            Position = 0;
            while (m_flacReader.Read())
            {
                if (m_flacReader.RecordType == FlacRecordType.MetadataBlock &&
                    m_flacReader.MetadataBlockType == FlacMetadataBlockType.Streaminfo)
                {
                    int channels = m_flacReader.Streaminfo.ChannelsCount;
                    if (Sequences.Count != channels)
                        throw new PeltavelFormatException(string.Format("Number of sequences in flac file is {0}, but {1} was expected", channels, Sequences.Count));
                    BlockFactor = m_flacReader.Streaminfo.MaxBlockSize;
                    // Each channel gets MaxBlockSize samples of 4 bytes in the buffer; for
                    // example, 4096 samples and 2 channels give a BlockSize of 32768 and channel
                    // offsets of 0 and 16384.
                    BlockSize = 4 * BlockFactor * channels;
                    m_length = m_flacReader.Streaminfo.TotalSampleCount;
                    MD5 = m_flacReader.Streaminfo.MD5;
                    int pos = 0;
                    int seq = 0;
                    // Channels are assigned in ascending sequence id order, the same order
                    // WriteHeader uses, so sequence ids 7 and 3 map to channels 1 and 0.
                    foreach (var s in Sequences.OrderBy(s => s.Id))
                    {
                        BlockOffsets.Add(pos);
                        pos += BlockFactor * 4;
                        SequenceIds.Add(s.Id, seq++);
                    }
                }
                else if (m_flacReader.RecordType == FlacRecordType.MetadataBlock &&
                    m_flacReader.MetadataBlockType == FlacMetadataBlockType.Seektable)
                {
                }
                if (m_flacReader.RecordType == FlacRecordType.MetadataBlock && m_flacReader.IsLastMetadataBlock)
                {
                    break;
                }
            }
            // The header size is how far the stream has moved past StartPosition after the last
            // metadata block, which is where the first frame starts.
            HeaderSize = (int)(Stream.Position - StartPosition);
        }

        public override void WriteHeader()
        {
            // A populated SequenceIds map means the geometry is already set up, so a repeated call
            // returns without writing anything.
            if (SequenceIds.Count > 0) return;
            if (Sequences.Count <= 0 || Sequences.Count > 8)
                throw new PeltavelStructureException(string.Format("Flac file cannot contain {0} sequences, must be in the range 1-8", Sequences.Count));
            Sequence referenceSequence = Sequences.First();
            Table table = referenceSequence.Table;
            var indexSequence = table.PrimarySequence as Sequence<BKTimeSpan>;
            if (indexSequence == null)
                throw new PeltavelStructureException("Cannot find sampling frequency for .flac file, because there is no time sequence as primary sequence in the table");
            // The sampling rate is the ticks per second divided by the tick length of one index
            // step of the primary time sequence, truncated to an int.
            int samplingFrequency = (int)(BKTimeSpan.TicksPerSecond / indexSequence.IndexMapping.LinearDelta.Value.Ticks);
            // Sample width comes only from the first sequence's data type; for example, a 2-byte
            // type gives 16 bits per sample.
            int bitsPerSample = DataTypeExtensions.StructSize(referenceSequence.DataType) * 8;

            // Every frame holds a fixed 4096 samples per channel, recorded as both the minimum and
            // the maximum block size.
            BlockFactor = 4096;
            BlockSize = Sequences.Count() * BlockFactor * bitsPerSample / 8;

            int pos = 0;
            int seq = 0;
            foreach (var s in Sequences.OrderBy(s => s.Id))
            {
                BlockOffsets.Add(pos);
                pos += BlockFactor * bitsPerSample / 8;
                SequenceIds.Add(s.Id, seq++);
            }

            var streaminfo = new FlacStreaminfo();
            streaminfo.ChannelsCount = Sequences.Count;
            streaminfo.SampleRate = samplingFrequency;
            streaminfo.BitsPerSample = bitsPerSample;
            streaminfo.MinBlockSize = BlockFactor;
            streaminfo.MaxBlockSize = BlockFactor;
            streaminfo.MinFrameSize = 0;
            streaminfo.MaxFrameSize = 0;

            // The total sample count is not known yet at this point; Close fills it in and writes
            // the stream info again.
            m_flacWriter.StartStream(streaminfo);
            HeaderSize = (int)(m_flacWriter.BaseStream.Position - StartPosition);
            IsHeaderSaved = true;
        }

        public bool ValidateMD5()
        {
            return true;
        }

        protected override int ReadBlock(IEnumerable<Sequence> sequences)
        {
            if (!SetPosition(ActualIndex)) return 0;
            
            // Stereo with a decorrelated channel assignment needs both subframes together to
            // rebuild left and right; every other layout decodes each channel's subframe on its
            // own.
            if (m_flacReader.ChannelAssignmentType >= SoundChannelAssignmentType.LeftSide && Sequences.Count==2)
            {
                if (!m_flacReader.Read()) return 0;
                var values1 = m_flacReader.ReadSubframeValues();
                if (!m_flacReader.Read()) return 0;
                var values2 = m_flacReader.ReadSubframeValues();

                if (m_flacReader.ChannelAssignmentType == SoundChannelAssignmentType.RightSide)
                {
                    // Right-side coding: the first subframe holds left minus right, so adding
                    // right to it gives left, stored back into values1.
                    for (int i = 0; i < values2.Length; i++)
                        values1[i] = values2[i] + values1[i];
                }
                else if (m_flacReader.ChannelAssignmentType == SoundChannelAssignmentType.LeftSide)
                {
                    // Left-side coding: the second subframe holds left minus right, so subtracting
                    // it from left gives right.
                    for (int i = 0; i < values2.Length; i++)
                        values2[i] = values1[i] - values2[i];
                }
                else if (m_flacReader.ChannelAssignmentType == SoundChannelAssignmentType.MidSide)
                {
                    // Mid-side coding, with values1 as mid and values2 as side: right is mid minus
                    // half the side (shifted down), and left is right plus side. For example, mid
                    // 3 and side 3 give div2 = 3 - 1 = 2, so left is 5 and right is 2.
                    for (int i = 0; i < values2.Length; i++)
                    {
                        int div2 = values1[i] - (values2[i] >> 1);
                        values1[i] = values2[i] + div2;
                        values2[i] = div2;
                    }
                }

                // Left fills the first half of the buffer and right fills the second half, which
                // matches the two channel offsets.
                values1.ToByteArray(BlockBuffer, 0);
                values2.ToByteArray(BlockBuffer, BlockSize / 2);
            }
            else
            {
                for (int i = 0; i < Sequences.Count; i++)
                {
                    if (!m_flacReader.Read()) return 0;
                    var values = m_flacReader.ReadSubframeValues();
                    values.ToByteArray(BlockBuffer, i * BlockSize / Sequences.Count);
                }
            }
            // Consumes the frame footer so that the next Read starts at the following frame.
            m_flacReader.Read(); // frame footer

            IsBlockLoaded = true;
            IsBlockDirty = false;
            return m_flacReader.BlockSize;
        }

        protected override void WriteBlock()
        {
            var values = new int[Sequences.Count][];
            for (int i = 0; i < Sequences.Count; i++)
                values[i] = BlockBuffer.ToStructArray<int>(i * BlockFactor*4, BlockEntries*4);
            // The assignment value is the channel count minus one, which the FLAC numbering uses
            // for independent channels; for example, 2 sequences give value 1.
            m_flacWriter.WriteFrame(values, (SoundChannelAssignmentType)(Sequences.Count - 1));
            m_length += BlockEntries;
            DataSize = m_flacWriter.BaseStream.Position - HeaderSize - StartPosition;

            IsBlockDirty = false;
        }

        private bool SetPosition(long index)
        {
            long blockNumber = index / BlockFactor;
            // Scanning only moves forward, so a target at or before the current frame rewinds to
            // the first frame after the header, while a later target continues from the reader's
            // current place. For example, index 10000 with a BlockFactor of 4096 is in frame 2.
            if (blockNumber <= m_flacReader.FrameNumber)
                m_flacReader.BaseStream.Position = HeaderSize + StartPosition;
            while (m_flacReader.Read())
            {
                if (m_flacReader.RecordType == FlacRecordType.Frame && m_flacReader.FrameNumber == blockNumber)
                    return true;
            }
            return false;
        }

        public override void Flush()
        {
            Stream.Flush();
        }

        public override void Close()
        {
            if (IsBlockDirty) WriteBlock();
            if (m_flacWriter != null && Length > 0)
            {
                // The stream is ended, and the stream info block is then rewritten with the final
                // sample count just after the 4-byte marker.
                var s = m_flacWriter.Streaminfo;
                s.TotalSampleCount = Length;
                m_flacWriter.EndStream();
                Stream.Position = StartPosition + 4; // No need to write the streaminfo start block... (STREAM MARKER)
                m_flacWriter.WriteStreamInfo(s);
                m_flacWriter.Close();
            }
            if (m_flacReader != null)
                m_flacReader.Close();
            // The lock is removed and the stream disposed only when the file starts at position 0;
            // a file embedded at a later offset leaves the stream open.
            if (StartPosition == 0)
            {
                RemoveLock();
                Stream.Dispose();
            }
        }
    }
}
