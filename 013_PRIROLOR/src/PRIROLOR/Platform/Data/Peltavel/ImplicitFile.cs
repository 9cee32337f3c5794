/*
 * Keeps implicit sequences as per-sequence lists of indexed deviations, held in memory and stored
 * in a compact file. LoadHeader reads the file header and one sequence header per sequence, checks
 * them against the sequences passed in, and has ReadFromFile load every record into m_records.
 * Read and Write only copy ranges of deviations between those lists and a DataBufferSet, under
 * Lock. Changes set dirty flags, and Flush or Close then call WriteHeader. WriteHeader writes the
 * headers and, when deviations changed, rewrites every record in index order through WriteToFile.
 */
using PRIROLOR.Platform.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ImplicitFile : DataFileBase
    {
        /// <summary>
        /// Size of one stored value, shared by all sequences; the constructor leaves it at the last
        /// sequence's DataSize, and LoadHeader replaces it with the header's ValueSize.
        /// </summary>
        int m_valueSize;
        long m_length;
        List<ImplicitFileSequenceHeader> m_sequenceHeaders = new List<ImplicitFileSequenceHeader>();
        Dictionary<int, Sequence> m_sequenceMap = new Dictionary<int, Sequence>(); // key is sequence id
        Dictionary<int, DeviationList> m_records = new Dictionary<int, DeviationList>(); // key is sequence id
        bool m_isDirty = false;
        bool m_isHeaderDirty = false;
        /// <summary>
        /// Header version that picks the id width in each record: version 0 stores 2-byte ids and
        /// other versions store 4-byte ids. WriteHeader and LoadHeader set it before any record is
        /// written or read.
        /// </summary>
        int m_version = 1;

        public ImplicitFile(IEnumerable<Sequence> sequences, Stream stream, long startPosition = 0, long size = 0,
            long capacity = long.MaxValue, long firstIndex = 0)
            : base(sequences, stream, startPosition, size, capacity)
        {
            FirstIndex = firstIndex;
            m_length = 0;
            foreach (var sequence in Sequences)
            {
                m_valueSize = sequence.DataSize;
                m_records[sequence.Id] = new DeviationList();
                MonotonicType type = MonotonicType.Unknown;
                // Only a streamed-time sequence with a linear index mapping is marked Increasing
                // in its sequence header; every other sequence is Unknown.
                if (sequence.FunctionType == FunctionType.StreamedTime && sequence.IndexMapping.Type == IndexMappingType.Linear)
                    type = MonotonicType.Increasing;
                var ssh = new ImplicitFileSequenceHeader(sequence.Id, type);
                m_sequenceHeaders.Add(ssh);
                m_sequenceMap[sequence.Id] = sequence;
                // A writable file with version-1 storage starts dirty, so its start records get
                // written even if no data ever arrives.
                if (sequence.Storage.VersionMajor == 1)
                    m_isDirty = stream.CanWrite;
            }
            m_isHeaderDirty = stream.CanWrite;
        }

        public override bool IsExplicit { get { return false; } }

        public override bool IsImplicit { get { return true; } }

        public long FirstIndex { get; private set; }

        private int IdSize
        {
            // A single sequence needs no id in its records. For example, three sequences under
            // version 0 use 2-byte ids, so with 4-byte values RecordSize is 8 + 2 + 4 = 14.
            get { return m_sequenceHeaders.Count() <= 1 ? 0 : m_version == 0 ? 2 : 4; }
        }

        private int RecordSize
        {
            get { return 8 + IdSize + m_valueSize; }
        }

        public override long Length
        {
            get { return m_length; }
        }

        public void SetLength(long length)
        {
            // Setting the same length leaves the header clean.
            if (m_length == length) return;
            m_length = length;
            m_isHeaderDirty = true;
        }

        public override void Write(DataBufferSet data, int offset, int count, long startIndex)
        {
            if (count == 0) return;
            lock (Lock)
            {
                // Only sequences that are both in this file and in the buffer's implicit sequences
                // are touched.
                var sequences = Sequences.Intersect(data.ImplicitSequences);
                foreach (var sequence in sequences)
                {
                    var deviations = m_records[sequence.Id];
                    // Stored deviations inside startIndex to startIndex + count - 1 are removed
                    // first, so the buffer's deviations replace them rather than merging with
                    // them; for example, startIndex 100 and count 50 clear indexes 100 to 149.
                    int startPosition = deviations.FindItemAtOrAfter(startIndex);
                    int endPosition = deviations.FindItemAtOrBefore(startIndex + count - 1, startPosition);
                    if (endPosition >= startPosition) // we need to delete some stuff
                    {
                        deviations.RemoveRange(startPosition, endPosition - startPosition + 1);
                        m_isDirty = true;
                    }

                    var deviationsSource = sequence.GetDeviationList(data);
                    startPosition = deviationsSource.FindItemAtOrAfter(startIndex);
                    endPosition = deviationsSource.FindItemAtOrBefore(startIndex + count - 1, startPosition);
                    var newDeviations = deviationsSource.Skip(startPosition).Take(endPosition - startPosition + 1);
                    if (newDeviations.Any())
                    {
                        deviations.InsertRange(newDeviations);
                        m_isDirty = true;
                    }

                }
                // Length grows to cover the written range and never shrinks here.
                SetLength(Math.Max(Length, startIndex + count));
            }
        }

        public override int Read(DataBufferSet data, int offset, int count, long startIndex)
        {
            if (count == 0 ) return 0;
            lock (Lock)
            {
                var sequences = Sequences.Intersect(data.ImplicitSequences);
                foreach (var sequence in sequences)
                {
                    var deviations = sequence.GetDeviationList(data);
                    int startPosition = deviations.FindItemAtOrAfter(startIndex);
                    int endPosition = deviations.FindItemAtOrBefore(startIndex + count - 1, startPosition);
                    // Reading works the other way round: the buffer's deviations in the range are
                    // dropped and replaced by the file's.
                    deviations.RemoveRange(startPosition, endPosition - startPosition + 1);
                    var fileDeviations = m_records[sequence.Id];
                    startPosition = fileDeviations.FindItemAtOrAfter(startIndex);
                    endPosition = fileDeviations.FindItemAtOrBefore(startIndex + count - 1, startPosition);
                    var insertDeviations = fileDeviations.Skip(startPosition).Take(endPosition - startPosition + 1);
                    deviations.InsertRange(insertDeviations);

                    // The buffer also needs the value in force at startIndex. A file deviation
                    // exactly at startIndex is used as it is; otherwise the value is computed from
                    // the last deviation before the range, or from the list's start value or a
                    // default when none comes before.
                    Deviation first = insertDeviations.FirstOrDefault();
                    if (first != null && first.Index == startIndex) deviations.StartValue = first;
                    else
                    {
                        if (startPosition == 0) first = fileDeviations.StartValue ?? sequence.CreateDefaultDeviation(0, false);
                        else first = fileDeviations[startPosition - 1];
                        deviations.StartValue = sequence.CalculateDeviationFromDeviation(first, startIndex);
                    }
                }
                // The count is clipped to Length; for example, Length 150, startIndex 100 and
                // count 100 return 50.
                return (int)Math.Min(Length - startIndex, count);
            }
        }

        public Deviation ReadNextDeviation(Sequence sequence, long index)
        {
            lock (Lock)
            {
                var deviations = m_records[sequence.Id];
                int position = deviations.FindItemAtOrAfter(index);
                // A negative position is the bitwise complement of the insertion point, so
                // ~position gives the first deviation after index.
                if (position < 0) position = ~position; // if not found use index of next element
                if (position == deviations.Count) return null; // index is beyond last deviation in the list, so no next
                Deviation next = deviations[position];
                return next;
            }
        }

        public Deviation ReadPreviousDeviation(Sequence sequence, long index)
        {
            lock (Lock)
            {
                var deviations = m_records[sequence.Id];
                Deviation previous;
                int position = deviations.FindItemAtOrBefore(index);
                // With no deviation at or before index, the list's start value is returned, or a
                // default deviation at 0 when the start value is null.
                if (position < 0) previous = deviations.StartValue ?? sequence.CreateDefaultDeviation(0, false);
                else previous = deviations[position];
                return previous;
            }
        }

        
        /// <summary>
        /// Computes the required size for a file with the given sequences and number of elements (timestamps) after first sample and index 0.
        /// Does not compute the full header size, so should be used for .skd files only.
        /// </summary>
        /// <param name="sequences"></param>
        /// <param name="elements"></param>
        /// <returns></returns>
        public static long CalculateSize(IEnumerable<Sequence> sequences, long elements)
        {
            // The size uses 4-byte ids whenever there is more than one sequence and takes the
            // value size from the first sequence. For example, two sequences with 4-byte values
            // give 40 + 2 * 8 = 56 header bytes plus 16 bytes per element, so 100 elements need
            // 1656 bytes.
            var idSize = sequences.Count() == 1 ? 0 : 4;

            var recordSize = 8 + idSize + sequences.First().DataSize;
            long size = Marshal.SizeOf(typeof(ImplicitFileHeader)) + sequences.Count() * Marshal.SizeOf(typeof(ImplicitFileSequenceHeader));
            size += elements * recordSize;
            return size;
        }

        /// <summary>
        /// Calculates the number of whole elements that can be stored in the supplied number of bytes.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public long CalculateElements(long bytes)
        {
            // Only whole elements count: the remainder after division by RecordSize is dropped,
            // and a byte count smaller than the headers gives zero or less.
            bytes -= Marshal.SizeOf(typeof(ImplicitFileHeader)) + Sequences.Count() * Marshal.SizeOf(typeof(ImplicitFileSequenceHeader));
            return bytes / RecordSize;
        }

        public long NumberOfDeviations(Sequence sequence)
        {
            return m_records[sequence.Id].Count;
        }

        public override void WriteHeader()
        {
            // Write file header
            HeaderSize = 0;
            long position = 0;
            // The header is rebuilt from the current state on every call and carries the current
            // m_length.
            var fileHeader = new ImplicitFileHeader(FirstIndex, m_valueSize, Sequences);
            fileHeader.Length = m_length;
            // The new header picks version 0 when all ids are below 65536; m_version must take
            // that value before WriteToFile uses IdSize and RecordSize.
            m_version = fileHeader.Version;
            var headerData = fileHeader.ToByteArray();
            if (!Write(headerData, 0, headerData.Length, position))
                throw new PeltavelStructureException(string.Format("Could not write {0} in position {1} to implicit file header - The total file capacity is limited to {2} bytes", headerData.Length, position, Capacity));
            position += headerData.Length;
            foreach (var ssh in m_sequenceHeaders)
            {
                headerData = ssh.ToByteArray();
                if (!Write(headerData, 0, headerData.Length, position))
                    throw new PeltavelStructureException(string.Format("Could not write {0} in position {1} to implicit file header - The total file capacity is limited to {2} bytes", headerData.Length, position, Capacity));
                position += headerData.Length;
            }
            // HeaderSize stays zero while the headers are written and is set to their total only
            // afterwards, before WriteToFile writes the records.
            HeaderSize = (int)position;
            m_isHeaderDirty = false;
            // Records are rewritten only when deviations changed; a change to the length alone
            // rewrites just the headers.
            if (m_isDirty) WriteToFile();
        }

        public override void LoadHeader()
        {
            // Read actual file header
            HeaderSize = 0;
            long position = 0;
            byte[] fileHeader = new byte[Marshal.SizeOf(typeof(ImplicitFileHeader))];
            int read = Read(fileHeader, 0, fileHeader.Length, position);
            if (read != fileHeader.Length)
                throw new PeltavelFormatException(string.Format("The implicit file was too small to hold the header, could only read {0} bytes, where {1} was expected", read, fileHeader.Length));
            position += read;
            m_sequenceHeaders.Clear();
            var fih = fileHeader.ToStruct<ImplicitFileHeader>();
            if (!fih.Validate())
                throw new PeltavelFormatException("Implicit file header validation failed - Magic number or version is not valid, or one of the numbers is not correct");
            // The stored version and value size replace what the constructor set, so records are
            // read with the file's id width and value size.
            m_version = fih.Version;
            m_valueSize = fih.ValueSize;
            m_length = fih.Length;
            fileHeader = new byte[Marshal.SizeOf(typeof(ImplicitFileSequenceHeader))];
            for (int i = 0; i < fih.NumberOfSequences; i++)
            {
                read = Read(fileHeader, 0, fileHeader.Length, position);
                if (read != fileHeader.Length)
                    throw new PeltavelFormatException(string.Format("Implicit file sequence header was too short, could only read {0}, where {1} was expected", read, fileHeader.Length));
                position += read;
                var ssh = fileHeader.ToStruct<ImplicitFileSequenceHeader>();
                m_sequenceHeaders.Add(ssh);
                Sequence sequence;
                // Each sequence header must name one of the sequences passed in. A sequence with
                // DataSize 0 takes the file's value size, and any other DataSize must match it.
                if (!m_sequenceMap.TryGetValue(ssh.SequenceId, out sequence))
                    throw new PeltavelFormatException("Content of implicit file header does not match expected sequences from XML description");
                if (sequence.DataSize == 0)
                    sequence.DataSize = m_valueSize;
                else if (sequence.DataSize != m_valueSize)
                    throw new PeltavelFormatException(string.Format("ValueSize '{0}' in implicit file header is different from DataSize '{1}' in XML description", m_valueSize, sequence.DataSize));
            }
            HeaderSize = (int)position;
            // Having fewer or more sequence headers than expected sequences fails here.
            if (m_sequenceHeaders.Count() != Sequences.Count())
                throw new PeltavelFormatException(string.Format("Implicit file header sequence count ({0}) is different from expected number from XML description ({1})", m_sequenceHeaders.Count(), Sequences.Count()));
            ReadFromFile();
        }
        
        /// <summary>
        /// Writes all cached deviations to disk
        /// </summary>
        private void WriteToFile()
        {
            var writeFirst = Sequences[0].Storage.VersionMajor == 1; // V1 needs a start record, v3 uses the header
            // Write the deviations
            long position = 0;
            byte[] data = new byte[RecordSize];
            foreach (var pair in m_records)
            {
                var sequence = m_sequenceMap[pair.Key];
                var firstDeviation = pair.Value.FirstOrDefault();
                // Version-1 storage needs a record at FirstIndex for each sequence, so a default
                // one is written first when a list is empty or starts later.
                if (writeFirst && (firstDeviation == null || firstDeviation.Index > FirstIndex))
                {
                    var startValue = sequence.CreateDefaultDeviation(FirstIndex, false);
                    startValue.SequenceId = sequence.Id;
                    startValue.ToBytes(sequence, data, 0, RecordSize, IdSize);
                    if (!Write(data, 0, RecordSize, position))
                        throw new PeltavelStructureException(string.Format("Not enough space to write deviation to implicit file - The total file capacity is limited to {0} bytes", Capacity));
                    position += RecordSize;
                }
                // Every deviation is tagged with its sequence id so that its encoded record
                // carries that id.
                foreach (var deviation in pair.Value) deviation.SequenceId = sequence.Id;
            }

            // The deviations of all sequences are written interleaved in ascending index order;
            // OrderBy is stable, so ties keep the order in which they come out of m_records.
            var deviations = m_records.Values.SelectMany(d => d).OrderBy(d => d.Index);
            foreach (var d in deviations)
            {
                // Every record is encoded through the first sequence, with the same RecordSize and
                // IdSize for all records.
                d.ToBytes(Sequences[0], data, 0, RecordSize, IdSize);
                if (!Write(data, 0, RecordSize, position))
                    throw new PeltavelStructureException(string.Format("Not enough space to write deviation to implicit file - The total file capacity is limited to {0} bytes", Capacity));
                position += RecordSize;
            }
            m_isDirty = false;
        }

        private bool ReadFromFile()
        {
            // Read the deviations to cache
            foreach (var pair in m_records)
            {
                var sequence = m_sequenceMap[pair.Key];
                var deviations = pair.Value;
                deviations.Clear();
                // Each list starts from a default start value at FirstIndex before any record is
                // added to it.
                deviations.StartValue = sequence.CreateDefaultDeviation(FirstIndex, sequence.Storage.VersionMajor == 1);
            }
            var cursorSequence = Sequences[0];
            Deviation lastDev = null;
            long lastIndex = 0;
            long position = 0;
            byte[] data = new byte[RecordSize];
            // Records are read one at a time until DataSize bytes are consumed; a short read stops
            // loading and returns false, keeping the records read so far.
            while (position < DataSize)
            {
                int read = Read(data, 0, RecordSize, position);
                position += read;
                if (read != RecordSize)
                    return false; // This might happen if an XML has reference in it
                lastDev = cursorSequence.CreateDeviation(data, 0, RecordSize, IdSize);
                // Records without ids all belong to the first sequence.
                if (IdSize == 0) lastDev.SequenceId = cursorSequence.Id;

                // Loading stops at the first record that has an unknown sequence id or an index
                // lower than the previous one, because records are kept in ascending index order.
                if (!m_sequenceMap.Keys.Contains(lastDev.SequenceId) || lastDev.Index < lastIndex)
                {
                    break; //this might happen if the size of the file is not a multiple of the record size, and the XML does not map all sequences in the file
                }
                lastIndex = lastDev.Index;

                m_records[lastDev.SequenceId].Add(lastDev);
            }
            // A zero length in the header is replaced by the index of the last record loaded.
            if (Length == 0 && lastDev != null) m_length = lastDev.Index;
            m_isDirty = false;
            m_isHeaderDirty = false;
            return true;
        }

        public override void Flush()
        {
            lock (Lock)
            {
                // Pending headers and records are written under Lock before the base flush.
                if (m_isHeaderDirty || m_isDirty) WriteHeader();
                base.Flush();
            }
        }

        public override void Close()
        {
            // Close writes pending headers and records in the same way, then SetSizeAndClose
            // finishes.
            if (m_isHeaderDirty || m_isDirty) WriteHeader();
            SetSizeAndClose();
        }
    }
}
