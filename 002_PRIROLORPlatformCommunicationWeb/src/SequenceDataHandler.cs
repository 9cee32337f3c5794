/*
 * Decodes sequence-data messages into SequenceDataEventArgs on the streaming events. A 4-byte
 * header gives the block count and one message format that applies to every block. A raw block
 * names one sequence, and that sequence's type in the client's sequence tables decides how its
 * bytes are read as a typed vector. Blocks in other formats list several sequence ids and carry
 * one byte frame. Unique ids come from the base class's sequence-id map, with Guid.Empty where an
 * id has no entry.
 */
using System;
using System.Diagnostics;
using PRIROLOR.Platform.Data;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Communication.WebXi {
    internal class SequenceDataHandler : HandlerBase {
        /// <summary>
        /// Bytes 0-1 hold the block count, byte 2 the message format and byte 3 is unused; explicit
        /// offsets with Pack = 1 keep the read at exactly 4 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
        private struct Header1 {
            [FieldOffset(0)]
            public ushort NumberOfBlocks;
            [FieldOffset(2)]
            public byte MessageFormat;
            [FieldOffset(3)]
            public byte Reserved;
        }
        

        /// <summary>
        /// A non-raw block is a short count, that many short sequence ids, an int frame length and
        /// a frame of that many bytes, sent as one byte-typed event for all the listed sequences.
        /// </summary>
        private void ReadOtherBlock(BufferReader reader, WebXiMessageFormat format) {
            if(!reader.Read(out short numberOfSequences)) {
                throw new DataFormatException(string.Format("Could not read numberOfSequences. MessageFormat is '{0}'", format));
            }
            var sequenceIds = new int[numberOfSequences];
            var sequenceUniqueIds = new Guid[numberOfSequences];
            for(int i = 0; i < numberOfSequences; i++) {
                if(!reader.Read(out short sequenceId))
                    throw new DataFormatException(String.Format("Could not read the sequenceId. Number of sequences to read{0}. Number of sequences read {1}",
                                                                numberOfSequences, i));

                // An id missing from the map leaves its slot at the default Guid.Empty, so
                // sequenceUniqueIds[i] always pairs with sequenceIds[i].
                if(m_sequenceIdMappedToUniqueId.ContainsKey(sequenceId)) {
                    sequenceUniqueIds[i] = m_sequenceIdMappedToUniqueId[sequenceId];
                }
                // else not found and should be handled by higher level
                sequenceIds[i] = sequenceId;
            }
            if(!reader.Read(out int frameLength))
                throw new DataFormatException("Could not read the frameLength");
            if(!reader.ReadVector(frameLength, out IVector<byte> data))
                throw new DataFormatException("Could not read the vector");
            var args = new SequenceDataEventArgs<byte>(m_time, m_client.DeviceId, sequenceUniqueIds, sequenceIds, format, data);
            m_streamingEvents.SendData(this, args);
        }

        public SequenceDataHandler(WebXiClient client, StreamingEvents streamingEvents, System.Collections.Generic.IReadOnlyList<WebXiSequence> sequences)
            : base(client, streamingEvents, sequences) {

        }

        /// <summary>
        /// m_time is set before any block is read because the block readers stamp their events with
        /// it instead of taking the time as an argument.
        /// </summary>
        public override void Process(ulong time, BufferReader reader, int contentLength) {
            m_time = time;
            if(!reader.Read(out Header1 header1)) {
                throw new DataFormatException("Could not read Header1");
            }
            for(int i = 0; i < header1.NumberOfBlocks; i++) {
                // The format comes from the header, so a single message never mixes raw and other
                // blocks.
                if(header1.MessageFormat == (byte)WebXiMessageFormat.Raw)
                    ReadRawBlock(reader);
                else
                    ReadOtherBlock(reader, (WebXiMessageFormat)header1.MessageFormat);
            }
        }
        /// <summary>
        /// A raw block is a ushort sequence id and a uint byte count, followed by that many bytes.
        /// </summary>
        private void ReadRawBlock(BufferReader reader) {
            if(!reader.Read(out ushort sequenceId))
                throw new DataFormatException("Could not read sequenceId from raw block");
            if(!reader.Read(out uint numberOfBytesUnsigned))
                throw new DataFormatException("Could not read numberOfBytesUnsigned from raw block");
            var numberOfBytes = (int)numberOfBytesUnsigned;
            var sequence = m_client.SequenceTables.GetSequence(sequenceId);
            // A sequence the client does not know is skipped after reading past its bytes, so the
            // blocks after it in this message are read from the right place.
            if(sequence == null) {
                if(!reader.ReadVector(numberOfBytes, out IVector<byte> _))
                    throw new DataFormatException($"Could not skip data for unknown sequence {sequenceId}.");
                return;
            }
            // A DataSize of zero is treated as an unsupported data type and stops the rest of the
            // message with NotSupportedException.
            int dataSize = sequence.DataSize;
            if(dataSize == 0)
                throw new NotSupportedException("ReadSequenceData: non supported datatype: " + sequence.DataType?.ToString());
            if(sequence.DataType == null)
                return;
            ReadRawData(reader, sequenceId, sequence.DataType, numberOfBytes);
        }

        /// <summary>
        /// Picks the vector element type from the sequence's type. BKTimeSpan is read and sent as
        /// ulong, so subscribers see UInt64 values for both. Any type not listed throws
        /// NotSupportedException.
        /// </summary>
        private void ReadRawData(BufferReader reader, int sequenceId, Type type, int numberOfBytes) {
            if(type == typeof(Complex)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<Complex> d))
                    throw new DataFormatException($"Could not read complex data for sequence {sequenceId}.");
                SendRawData<Complex>(sequenceId, d);
            } else if(type == typeof(ComplexSingle)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<ComplexSingle> d))
                    throw new DataFormatException($"Could not read complex single data for sequence {sequenceId}.");
                SendRawData<ComplexSingle>(sequenceId, d);
            } else if(type == typeof(float)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<float> d))
                    throw new DataFormatException($"Could not read single data for sequence {sequenceId}.");
                SendRawData<float>(sequenceId, d);
            } else if(type == typeof(double)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<double> d))
                    throw new DataFormatException($"Could not read double data for sequence {sequenceId}.");
                SendRawData<double>(sequenceId, d);
            } else if(type == typeof(short)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<short> d))
                    throw new DataFormatException($"Could not read Int16 data for sequence {sequenceId}.");
                SendRawData<short>(sequenceId, d);
            } else if(type == typeof(byte)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<byte> d))
                    throw new DataFormatException($"Could not read Byte data for sequence {sequenceId}.");
                SendRawData<byte>(sequenceId, d);
            } else if(type == typeof(int)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<int> d))
                    throw new DataFormatException($"Could not read Int32 data for sequence {sequenceId}.");
                SendRawData<int>(sequenceId, d);
            } else if(type == typeof(long)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<long> d))
                    throw new DataFormatException($"Could not read Int64 data for sequence {sequenceId}.");
                SendRawData<long>(sequenceId, d);
            } else if(type == typeof(ulong) || type == typeof(BKTimeSpan)) {
                if(!reader.ReadVector(numberOfBytes, out IVector<ulong> d))
                    throw new DataFormatException($"Could not read UInt64/BKTimeSpan data for sequence {sequenceId}.");
                SendRawData<ulong>(sequenceId, d);
            } else
                throw new NotSupportedException("The received type " + type + " is not supported");
        }

        /// <summary>
        /// Data is sent only when both the streaming events and the client exist; an id without a
        /// map entry is sent with Guid.Empty.
        /// </summary>
        private void SendRawData<T>(int sequenceId, IVector data) {
            if(m_streamingEvents != null && m_client != null) {
                if(!m_sequenceIdMappedToUniqueId.TryGetValue(sequenceId, out var uniqueId)) {
                    uniqueId = Guid.Empty;
                }

                m_streamingEvents.SendData(this, new SequenceDataEventArgs<T>(m_time, m_client.DeviceId, uniqueId, sequenceId, WebXiMessageFormat.Raw, data));
            }
        }
    }
}
