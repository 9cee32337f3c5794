using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Represents a binary file with explictly recorded time stamps for each time sample using blocks with a block factor
	/// </summary>
	public class ExplicitFile : DataFileBase
	{
		/// <summary>
		/// Gets the block offsets based on sequence number for fast access.
		/// </summary>
		protected List<int> BlockOffsets { get; } = new List<int>();
		/// <summary>
		/// Gets the sequence numbers indexed based on sequence id for fast access.
		/// </summary>
		protected Dictionary<int, int> SequenceIds { get; } = new Dictionary<int, int>(); // Zero based indexing

		/// <summary>
		/// Gets or sets a value indicating whether the current block is loaded.
		/// </summary>
		protected bool IsBlockLoaded { get; set; } = false;
		/// <summary>
		/// Gets or sets a value indicating whether the current block is dirty and should be written on change of block.
		/// </summary>
		protected bool IsBlockDirty { get; set; } = false;
		/// <summary>
		/// The header is written lazily before the first Write, or on Flush and Close.
		/// </summary>
		internal bool IsHeaderSaved { get; set; } = false;

		private ExplicitFileHeader m_header;
		private List<ExplicitFileSequenceHeader> m_sequenceHeaders = new List<ExplicitFileSequenceHeader>();
		private byte[] m_blockBuffer;
		/// <summary>
		/// These are the sequences whose columns in the block buffer are currently valid after a
		/// partial read; the list is empty when the whole block was read.
		/// </summary>
		private List<Sequence> m_sequencesLoaded = new List<Sequence>();

		/// <summary>
		/// Initializes a new instance of the <see cref="ExplicitFile"/> class.
		/// </summary>
		/// <param name="sequences">The sequences data stored in the file.</param>
		/// <param name="stream">The underlying stream</param>
		/// <param name="startPosition">The start position of the file in the stream</param>
		/// <param name="size">The actual size of the saved file data. A value of 0 indicates no file data.</param>
		/// <param name="capacity">The capacity of the file data. The total length of the capacity can be infinite</param>
		/// <param name="firstIndex">The first index in the sequences</param>
		public ExplicitFile(IEnumerable<Sequence> sequences, Stream stream, long startPosition = 0, long size = 0, long capacity = Int64.MaxValue, long firstIndex = 0) : base(sequences, stream, startPosition, size, capacity)
		{
			FirstIndex = firstIndex;
			ActualIndex = firstIndex;
		}

		/// <summary>
		/// Always true for an ExplicitFile instance
		/// </summary>
		///@inheritdoc
		public override bool IsExplicit
		{
			get { return true; }
		}

		/// <summary>
		/// Always false for an ExplicitFile instance
		/// </summary>
		///@inheritdoc
		public override bool IsImplicit
		{
			get { return false; }
		}

		/// <summary>
		/// Gets or sets the block factor for all the sequences. Each block holds BlockFactor time values for each sequence. This value is controlled automatically based on the sequences defined for this file.
		/// </summary>
		/// <value>The block factor for this explicit time file</value>
		public int BlockFactor { get; protected set; }

		/// <summary>
		/// Gets or sets the size of each block in bytes. The block size is controlled automatically based on the size of the sequences defined for this file.
		/// </summary>
		/// <value>The block size</value>
		protected int BlockSize { get; set; }

		/// <summary>
		/// Gets or sets the number of fully or partially filled block entries for each sequence.
		/// </summary>
		/// <value>The number of valid entries in the block for each sequence.</value>
		protected int BlockEntries { get; set; }

		/// <summary>
		/// Gets the block buffer used for storing header and contents of each block. The buffer will contains at most BlockFactor values for each sequence the last time.
		/// </summary>
		/// <value>The block buffer.</value>
		protected byte[] BlockBuffer
		{
			get
			{
				byte[] buf;
				if (m_blockBuffer != null)
					buf = m_blockBuffer;
				else
					buf = m_blockBuffer = new byte[BlockSize];
				return buf;
			}
		}

		/// <summary>
		/// Gets the size in bytes of one time stamp entry across all sequences.
		/// </summary>
		public int ElementSize
		{
			// Example: BlockFactor 1000 and sequences of 8 and 4 bytes give BlockSize 12000, so
			// ElementSize is 12.
			get { return BlockSize / BlockFactor; }
		}

		/// <summary>
		/// Gets or sets the first index of the file. It should match the minimum of the per sequence block headers.
		/// </summary>
		/// <value>The first index of the file.</value>
		public long FirstIndex { get; set; }

		/// <summary>
		/// Gets or sets the index of the frame within the buffer.
		/// </summary>
		/// <value>The actual index.</value>
		protected long ActualIndex { get; set; }

		///@inheritdoc
		public override long Length
		{
			get
			{
				// The in-memory block may hold entries not yet written, so the larger of that and
				// the on-disk count is used. Example: FirstIndex 0, factor 100, ActualIndex 250
				// with 60 entries gives 260.
				return Math.Max(GetBlockStartIndex(ActualIndex) + BlockEntries, SavedLength);
			}
		}

		// The intersection with record saved entries is needed to make sure the last values are actually read when the number of buffers are not exactly BlockSize for last block. Read checks block valid entry count not exceeding the data, this setting reintroduce the information again. By demand using properties to avoid constant updates and make sure the data is always correct.
		/// <summary>
		/// Calculated length of overall data precisely matching the number of entries saved in all blocks (can be less than value returned by <see cref="Length"/>).
		/// </summary>
		/// <value>The saved length.</value>
		protected virtual long SavedLength
		{
			// DataSize is the byte count after the header; dividing by ElementSize turns it into
			// whole time stamps.
			get { return DataSize != 0 ? DataSize/ElementSize : 0; }
		}

		/// <summary>
		/// Gets the position from index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The byte position of the block holding the index.</returns>
		protected virtual long GetBlockPosition(long index)
		{
			// Blocks are laid out one after another with no gaps. Example: FirstIndex 0, factor
			// 100, BlockSize 1200: index 250 is in block 2 at byte 2400.
			return ((index - FirstIndex) / BlockFactor) * BlockSize;
		}

		/// <summary>
		/// Gets the block start index from index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The start index of the block holding the index.</returns>
		protected long GetBlockStartIndex(long index)
		{
			// The result is relative to FirstIndex, not an absolute index. Example: FirstIndex 10,
			// factor 100, index 260 gives 200.
			return ((index - FirstIndex) / BlockFactor) * BlockFactor;
		}

		/// <summary>
		/// Gets the local index of a time value within a block
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns>The local index of a time value within a block</returns>
		protected int GetBlockLocalIndex(long index)
		{
			return (int) ((index - FirstIndex) % BlockFactor);
		}

		/// <summary>
		/// This moves to a new index. A dirty block is written before leaving it, and the
		/// unfinished tail block is filled before the file is extended past its end.
		/// </summary>
		private void SetIndex(long index, IEnumerable<Sequence> sequences)
		{
			if (index == ActualIndex)
				return;
			long newBlockStartIndex = GetBlockStartIndex(index);
			long actualBlockStartIndex = GetBlockStartIndex(ActualIndex);

			if (newBlockStartIndex == actualBlockStartIndex)
			{
				// we are still in the same block - just update count (if possible) and position
				int offsetFrames = (int) (index - newBlockStartIndex);
				// Moving forward past the valid entries of the same block needs the existing
				// values, so they are read first; any gap left afterwards is marked dirty so it is
				// written out.
				if (offsetFrames > BlockEntries)
				{
					// we need to read the block to get the values
					if (!IsBlockLoaded || (sequences != null && m_sequencesLoaded.Count > 0 && sequences.Except(m_sequencesLoaded).Any()))
						BlockEntries = ReadBlock(sequences);
					if (offsetFrames > BlockEntries)
					{
						BlockEntries = offsetFrames;
						IsBlockDirty = true;
					}
				}
			}
			else
			{
				// we are working on a new block - store old one if any
				if (IsBlockDirty)
				{
					// When moving forward, the whole old block is written. When moving backward,
					// only the valid entries are written, so no tail data is invented.
					if (BlockEntries < BlockFactor)
					{
						if (newBlockStartIndex > actualBlockStartIndex)
							BlockEntries = BlockFactor; // fill up Block with previously loaded data (but only for gap not for tail where there should be no data)
					}
					WriteBlock();
					IsBlockDirty = false;
					IsBlockLoaded = false;
					m_sequencesLoaded.Clear();
				}
				// Compares a relative block start with Length; the two agree only while FirstIndex
				// is 0.
				if (newBlockStartIndex < Length)
				{
					ActualIndex = index;
					m_sequencesLoaded.Clear();
					BlockEntries = ReadBlock(sequences); // read new block, if any
				}
				else
				{
					// we need to append to file until we reach the desired point in the tail
					if (Length % BlockFactor > 0) // there is an unfinished block entry
					{
						// An unfinished last block is padded to a full block before a later block
						// is appended, so the block positions stay fixed.
						ActualIndex = GetBlockStartIndex(Length);
						ReadBlock(null); // read the unfinished block into memory
						BlockEntries = BlockFactor; // write out the entire read block, assuming it was really complete
						WriteBlock();
						Array.Clear(BlockBuffer, 0, BlockBuffer.Length); // the new tail block starts empty
					}
					// The byte position comes from ElementSize, which equals block number times
					// BlockSize only because newBlockStartIndex is a multiple of BlockFactor.
					Position = (newBlockStartIndex*ElementSize); // position to start of a new block
					BlockEntries = (int) (index - newBlockStartIndex); // reset BlockEntries for appending up until new index
					IsBlockDirty = BlockEntries > 0;
				}
			}
			ActualIndex = index;
		}

		/// <summary>
		/// Method for reading a set of time stamp values from the file.
		/// </summary>
		/// <param name="data">A mapping between sequence id and a buffer to hold the read values</param>
		/// <param name="offset">The start offset in the buffers</param>
		/// <param name="count">The number of time stamps to read from each sequence</param>
		/// <param name="startIndex">The index in the file at which to start reading from</param>
		/// <returns>The number of time stamps read</returns>
		public override int Read(DataBufferSet data, int offset, int count, long startIndex)
		{
			lock (Lock)
			{
				// Only sequences that are both in this file and in the buffer set are read; the
				// others are left as they are.
				List<Sequence> toReadSequences = Sequences.Intersect(data.ExplicitSequences).ToList();
				// The clamp uses the length from before SetIndex, because moving may pad a block
				// and raise Length.
				long oldLen = Length;
				SetIndex(startIndex, toReadSequences);
				if (ActualIndex + count > Length)
				{
					// If startIndex is beyond the end, the count becomes zero or negative and the
					// loop reads nothing.
					count = (int) (oldLen - ActualIndex);
				}
				int readCount = 0;
				while (count > 0)
				{
					int indexInBlock = GetBlockLocalIndex(ActualIndex);
					// Each pass stays within one block. Example: factor 100, local index 70, count
					// 50 reads 30 now and 20 from the next block.
					int timeValues = Math.Min(count, BlockFactor - indexInBlock);
					// Reloads when no block is loaded, or when only some columns are loaded and a
					// requested sequence is missing.
					if (!IsBlockLoaded || (m_sequencesLoaded.Count > 0 && toReadSequences.Except(m_sequencesLoaded).Any()))
						BlockEntries = ReadBlock(toReadSequences);
					foreach (var sequence in toReadSequences)
						sequence.CopyFromByteBuffer(data, offset, timeValues, BlockBuffer, BlockOffsets[SequenceIds[sequence.Id]] + indexInBlock * sequence.EntrySize);
					count -= timeValues;
					offset += timeValues;
					readCount += timeValues;
					// After the last entry of a block, the state is cleared so that the next pass
					// loads the following block.
					if (indexInBlock + timeValues >= BlockFactor)
					{
						// we reached the end of this block, so reset all flags corresponding to a missing read
						IsBlockLoaded = false;
						BlockEntries = 0;
						m_sequencesLoaded.Clear();
					}
					ActualIndex += timeValues;
				}
				return readCount;
			}
		}

		/// <summary>
		/// Method for setting a set of time stamp values to consecutively write to the file.
		/// </summary>
		/// <param name="data">A mapping between sequence id and a buffer with the values to write.</param>
		/// <param name="offset">The start offset in the buffers</param>
		/// <param name="count">The number of time stamps to write in each sequence</param>
		/// <param name="startIndex">The index in the file at which to start writing the first value from</param>
		/// <exception cref="PeltavelStructureException">The capacity for the explicit file is not big enough</exception>
		public override void Write(DataBufferSet data, int offset, int count, long startIndex)
		{
			lock (Lock)
			{
				if (!IsHeaderSaved)
					SaveHeader();
				List<Sequence> toWriteSequences = Sequences.Intersect(data.ExplicitSequences).ToList();
				// When every sequence is written and whole blocks are covered, the read before
				// writing can be skipped.
				bool writesAll = Sequences.Count() == toWriteSequences.Count();
				// Passing null means no partial column loading while moving to the index.
				SetIndex(startIndex, null);
				while (count > 0)
				{
					int indexInBlock = GetBlockLocalIndex(ActualIndex);
					int timeValues = Math.Min(count, (BlockFactor - indexInBlock));
					// Reads the full block before writing over part of it, so that existing values
					// of other sequences or entries are kept. A partial column load
					// (m_sequencesLoaded not empty) is always replaced by a full read.
					if ((!IsBlockLoaded && (indexInBlock > 0 || (count < BlockFactor && ActualIndex + count < Length) || !writesAll)) || m_sequencesLoaded.Count > 0)
						BlockEntries = ReadBlock(null); // we need to read the entire block first since parts of it might not be filled with any sequences that we don't write
					foreach (var sequence in toWriteSequences)
						sequence.CopyToByteBuffer(data, offset, timeValues, BlockBuffer, BlockOffsets[SequenceIds[sequence.Id]] + indexInBlock * sequence.EntrySize);
					count -= timeValues;
					offset += timeValues;
					IsBlockDirty = true;
					IsBlockLoaded = true;
					// BlockEntries only grows, so writing inside a block never shortens its valid
					// range.
					BlockEntries = Math.Max(BlockEntries, indexInBlock + timeValues);
					// A full block is written at once, so at most one block is kept in memory.
					if (indexInBlock + timeValues >= BlockFactor)
					{
						// we reached the end of this block, so write the entire block and reset all flags corresponding to a missing read/save
						WriteBlock();
						IsBlockLoaded = false;
						BlockEntries = 0;
						m_sequencesLoaded.Clear();
					}
					ActualIndex += timeValues;
				}
			}
		}

		/// <summary>
		/// Method to read the current block with valid entries into the block buffer from the underlying file
		/// </summary>
		/// <param name="sequences">If null or covering many of the sequences, reads the whole block, otherwise reads only the requested sequences not already loaded</param>
		/// <returns>The number of entries in block buffer (can be less than BlockFactor)</returns>
		protected virtual int ReadBlock(IEnumerable<Sequence> sequences)
		{
			long blockPos = GetBlockPosition(ActualIndex);
			// A block near the end of the data may be short. Example: DataSize 2500, block at
			// 2400, BlockSize 1200 reads 100 bytes.
			int readCount = (int) Math.Min(DataSize - blockPos, BlockSize);
			// Example: factor 100, 100 bytes read, BlockSize 1200 gives 8 entries; a remainder
			// that does not fill an entry is dropped.
			int blockEntries = (int) ((long)BlockFactor*readCount/BlockSize);
			IsBlockLoaded = true;
			IsBlockDirty = false;
			if (readCount == 0)
				return 0; // File is correct - new range of block

			// For backwards compatibility, the entries might be fewer than there is room for in the block
			if (sequences != null && sequences.Count()*4 <= Sequences.Count)
			{
				// we read only the requested sequences that are not already loaded
				IEnumerable<Sequence> missingRead = sequences.Except(m_sequencesLoaded);
				foreach (Sequence sequence in missingRead)
				{
					int seqOffset = BlockOffsets[SequenceIds[sequence.Id]];
					// On disk a short block stores each sequence's entries next to each other, so
					// the column starts at offset times entries divided by factor.
					Read(BlockBuffer, seqOffset, blockEntries*sequence.EntrySize, blockPos + (int) ((long)seqOffset*blockEntries/BlockFactor));
				}
				m_sequencesLoaded = m_sequencesLoaded.Union(sequences).ToList(); // add in the new sequences to the already loaded ones
			}
			else
			{
				// just read the old data
				Read(BlockBuffer, 0, readCount, blockPos);
				if (readCount < BlockSize)
				{
					// The columns of a short block are moved from their packed positions to their
					// full-block offsets. Going from the last column to the first keeps later data
					// from being overwritten before it is moved. Column 0 is already in place.
					for (int index = Sequences.Count - 1; index > 0; index--)
					{
						int seqOffset = BlockOffsets[index];
						int newOffset = (int) (((long) seqOffset*blockEntries)/BlockFactor);
						int valueCount = blockEntries*m_sequenceHeaders[index].ValueSize* m_sequenceHeaders[index].VectorLength;
						Array.Copy(BlockBuffer, newOffset, BlockBuffer, seqOffset, valueCount);
					}
				}
				m_sequencesLoaded.Clear(); // we can't assume any singular sequences is read properly because a previous read request might be mixed with just a few new sequences
			}
			return blockEntries;
		}

		/// <summary>
		/// Method to write the current block buffer data to the underlying file
		/// </summary>
		/// <remarks>If the block is not full, only the used part of each sequence is written in an interleaved fashion.</remarks>
		protected virtual void WriteBlock()
		{
			long blockPosition = GetBlockPosition(ActualIndex);
			// A full block is written in one call. A partial block is written column by column and
			// packed, which mirrors the layout ReadBlock expects.
			int numberOfBytes = BlockEntries*ElementSize;
			if (numberOfBytes == BlockSize)
			{
				if (!Write(BlockBuffer, 0, BlockSize, blockPosition))
					throw new PeltavelStructureException(String.Format("Not enough space to write Block to explicit file - The total file capacity is limited to {0} bytes", Capacity));
			}
			else
			{
				// only write the used part of the block in an interleaved fashion
				for (int seqIndex = 0; seqIndex < Sequences.Count; seqIndex++)
				{
					numberOfBytes = BlockEntries*m_sequenceHeaders[seqIndex].ValueSize*m_sequenceHeaders[seqIndex].VectorLength;
					if (!Write(BlockBuffer, BlockOffsets[seqIndex], numberOfBytes, blockPosition))
						throw new PeltavelStructureException(String.Format("Not enough space to write Block to explicit file - The total file capacity is limited to {0} bytes", Capacity));
					blockPosition += numberOfBytes;
				}
			}
			IsBlockDirty = false;
		}

		/// <summary>
		/// A helper method to calculate the size needed to store a certain number of elements based on the provided sequences
		/// </summary>
		/// <param name="sequences">List of sequences</param>
		/// <param name="elements">The element count</param>
		/// <returns>The bytes size of the underlying file</returns>
		public static long CalculateSize(IEnumerable<Sequence> sequences, long elements)
		{
			// Example: two sequences of 8 and 4 bytes and 10 elements give 32 + 2*20 + 10*12 = 192
			// bytes.
			long size = Marshal.SizeOf(typeof(ExplicitFileHeader)) + sequences.Count()*Marshal.SizeOf(typeof(ExplicitFileSequenceHeader));
			size += elements*sequences.Sum(s => s.EntrySize);
			return size;
		}

		///@inheritdoc
		public override void LoadHeader()
		{
			long pos = 0;
			// At the moment just assume all headers have been read and the length of the ChannelConfigurationPayload part doesn't matter.
			byte[] buffer = new byte[Marshal.SizeOf(typeof(ExplicitFileHeader))];
			int len = Read(buffer, 0, buffer.Length, pos);
			if (len != buffer.Length)
				throw new PeltavelFormatException(string.Format("The explicit file was too small to hold the header, could only read {0} bytes, where {1} was expected", len, buffer.Length));
			pos += len;

			m_sequenceHeaders.Clear();
			SequenceIds.Clear();
			BlockOffsets.Clear();
			BlockSize = 0;
			// Header fields are taken straight from the raw bytes using the fixed 32-byte layout.
			m_header = buffer.ToStruct<ExplicitFileHeader>(0);
			if (!m_header.Validate())
				throw new PeltavelFormatException("Explicit file header validation failed - Magic number or version is not valid, or one of the numbers is negative");
			BlockFactor = m_header.BlockFactor;
			if (BlockFactor <= 0)
				throw new PeltavelFormatException("Explicit file header validation failed - BlockFactor must be greater than 0");

			buffer = new byte[Marshal.SizeOf(typeof(ExplicitFileSequenceHeader))];
			for (int i = 0; i < m_header.NumberOfSequences; i++)
			{
				len = Read(buffer, 0, buffer.Length, pos);
				if (len != buffer.Length)
					throw new PeltavelFormatException(string.Format("Explicit file sequence header was too short, could only read {0}, where {1} was expected", len, buffer.Length));
				pos += len;
				var seqheader = buffer.ToStruct<ExplicitFileSequenceHeader>(0);
				if (!seqheader.Validate())
					throw new PeltavelFormatException("Explicit file sequence header validation failed - ValueSize or VectorLength is 0 or negative");
				long entrySize = (long)seqheader.ValueSize*seqheader.VectorLength;
				// This check runs before BlockSize grows, so BlockSize stays within int range.
				if (entrySize > (int.MaxValue - BlockSize)/BlockFactor)
					throw new PeltavelFormatException("Explicit file sequence header validation failed - the resulting block size is too large");
				// A duplicate sequence id points to the later header, but both headers still take
				// space in the block.
				SequenceIds[seqheader.SequenceId] = m_sequenceHeaders.Count();
				m_sequenceHeaders.Add(seqheader);
				BlockOffsets.Add(BlockSize); // next sequence is added at the back
				BlockSize += BlockFactor*seqheader.ValueSize*seqheader.VectorLength;
				var sequence = Sequences.Where(s => s.Id == seqheader.SequenceId).FirstOrDefault();
				if (sequence != null)
				{
					// A sequence with no data size yet takes it from the file; a different size or
					// vector length after that is a format error.
					if (sequence.DataSize == 0)
						sequence.DataSize = seqheader.ValueSize;
					if (seqheader.ValueSize != sequence.DataSize || seqheader.VectorLength != sequence.VectorLength)
						throw new PeltavelFormatException("Content of explicit file header does not match expected sequences from XML description");
				}
			}
			HeaderSize = (int) pos;
			if (m_header.Length > 0)
			{
				int elementSize = ElementSize;
				// Guards the multiply below against long overflow.
				if (elementSize > 0 && m_header.Length > long.MaxValue/elementSize)
					throw new PeltavelFormatException("Explicit file header validation failed - Length is too large");
				DataSize = m_header.Length*elementSize;
			}
			// Extra sequences in the file are allowed; fewer than the description expects is an
			// error.
			if (m_sequenceHeaders.Count() < Sequences.Count())
				throw new PeltavelFormatException(string.Format("Explicit file header sequence count ({0}) is smaller than the expected number from XML description ({1})", m_sequenceHeaders.Count(), Sequences.Count()));
			IsHeaderSaved = true;
		}

		///@inheritdoc
		public override void WriteHeader()
		{
			// Must run before any block access: it sets BlockSize, which sizes the block buffer.
			BlockFactor = CreateBlockFactor(Sequences);
			m_header = new ExplicitFileHeader(FirstIndex, BlockFactor, Sequences.Count());
			BlockSize = 0;
			m_sequenceHeaders.Clear();
			SequenceIds.Clear();
			BlockOffsets.Clear();
			foreach (var sequence in Sequences)
			{
				var sequenceHeader = new ExplicitFileSequenceHeader(sequence.Id, sequence.DataSize, sequence.VectorLength, MonotonicType.Unknown);
				SequenceIds[sequenceHeader.SequenceId] = m_sequenceHeaders.Count();
				m_sequenceHeaders.Add(sequenceHeader);
				BlockOffsets.Add(BlockSize); // next sequence is added at the back
				BlockSize += BlockFactor*sequenceHeader.ValueSize*sequenceHeader.VectorLength;
			}
		}

		private void SaveHeader()
		{
			long pos = 0;
			// ElementSize divides by BlockFactor, so BlockFactor is tested to avoid dividing by zero
			// before a layout exists.
			long length = BlockFactor > 0 ? SavedLength : 0;
			// HeaderSize is reset to 0 so the writes below land at the physical start of the part
			// and not after an earlier header.
			HeaderSize = 0;
			m_header.Length = length;
			byte[] buffer = m_header.ToByteArray();
			if (!Write(buffer, 0, buffer.Length, pos))
				throw new PeltavelStructureException(String.Format("Not enough space to write explicit file header - The total file capacity is limited to {0} bytes", Capacity));
			pos += buffer.Length;
			foreach (var seqheader in m_sequenceHeaders)
			{
				buffer = seqheader.ToByteArray();
				if (!Write(buffer, 0, buffer.Length, pos))
					throw new PeltavelStructureException(String.Format("Not enough space to write explicit file header - The total file capacity is limited to {0} bytes", Capacity));
				pos += buffer.Length;
			}
			HeaderSize = (int)pos;
			IsHeaderSaved = true;
		}

		/// <summary>
		/// Gets or sets value indicating whether to use low block factors (intended for testing only)
		/// </summary>
		/// <value>true if using low block factor; otherwise, false.</value>
		public static bool BlockFactorLow { get; set; } = false;

		private int CreateBlockFactor(IEnumerable<Sequence> sequences)
		{
			int totalSize = 0;
			foreach (var s in sequences)
				totalSize += s.EntrySize;
			// About 16384 entries per sequence, capped at 4 MiB. Example: 2 sequences of 8 bytes
			// give a target of 32768 and a factor of 2048.
			int targetBlockSize = sequences.Count()*(BlockFactorLow ? 16 : 16384);
			if (targetBlockSize > 4*1024*1024) // 4mb should be enough to avoid overhead
				targetBlockSize = 4*1024*1024;
			// An empty sequence list gives a total size of 0, and this division then throws.
			int blockFactor = (targetBlockSize / totalSize);
			// At least one entry per block, even when a single entry is larger than the target
			// size.
			if (blockFactor == 0)
				blockFactor = 1;
			return blockFactor;
		}

		///@inheritdoc
		public override void Flush()
		{
			lock (Lock)
			{
				if (IsBlockDirty)
					WriteBlock();
				// The header is rewritten only when the stored length is out of date, and only on
				// seekable, writable streams.
				if (Stream.CanWrite && Stream.CanSeek && (m_header.Length != SavedLength || !IsHeaderSaved))
					SaveHeader();
				base.Flush();
			}
		}

		///@inheritdoc
		public override void Close()
		{
			// The last dirty block is written before the header, so SavedLength includes it.
			if (IsBlockDirty)
				WriteBlock();
			if (Stream.CanWrite && Stream.CanSeek && (m_header.Length != SavedLength || !IsHeaderSaved))
				SaveHeader();
			SetSizeAndClose();
		}
	}

	/// <summary>
	/// The on-disk layout is fixed at 32 bytes; changing offsets or sizes breaks existing files.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 32)]
	internal struct ExplicitFileHeader
	{
		[FieldOffset(0)]
		public int Magic;
		[FieldOffset(4)]
		public int Version;
		[FieldOffset(8)]
		public long FirstIndex;
		[FieldOffset(16)]
		public long Length;
		[FieldOffset(24)]
		public int BlockFactor;
		[FieldOffset(28)]
		public int NumberOfSequences;

		public static readonly int MagicNumber = 0x1A2B3C4D;
		public static readonly int latestVersion = 1;

		public ExplicitFileHeader(long firstIndex, int blockFactor, int numberOfSequences)
		{
			Magic = MagicNumber;
			Version = latestVersion;
			Length = 0;
			FirstIndex = firstIndex;
			BlockFactor = blockFactor;
			NumberOfSequences = numberOfSequences;
			if (!Validate())
				throw new ArgumentException("firstIndex, blockFactor and numberOfSequences must all be >= 0");
		}

		/// <summary>
		/// Validates this instance.
		/// </summary>
		/// <returns>true if validated, else false.</returns>
		public bool Validate()
		{
			// BlockFactor may be 0 here; LoadHeader rejects it separately.
			return Magic == MagicNumber && Version >= 0 && Version <= latestVersion && FirstIndex >= 0 && Length >= 0 && BlockFactor >= 0 && NumberOfSequences >= 0;
		}
	}

	/// <summary>
	/// Sequence header records are 20 bytes each and follow the file header in sequence order.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 20)]
	internal struct ExplicitFileSequenceHeader
	{
		[FieldOffset(0)]
		public int SequenceId;
		[FieldOffset(4)]
		public MonotonicType Monotonic;
		[FieldOffset(8)]
		public int NumberOfDecimations; // Always 0 in version 1.0 of the format, but remains persistent on disc for possible use in the future
		[FieldOffset(12)]
		public int ValueSize;
		[FieldOffset(16)]
		public int VectorLength;

		public ExplicitFileSequenceHeader(int sequenceId, int valueSize, int vectorLength, MonotonicType monotonic = MonotonicType.Unknown)
		{
			SequenceId = sequenceId;
			Monotonic = monotonic;
			ValueSize = valueSize;
			VectorLength = vectorLength;
			NumberOfDecimations = 0;
			if (!Validate())
				throw new ArgumentException("valueSize and vectorSize must be > 0");
		}

		/// <summary>
		/// Validates this instance.
		/// </summary>
		/// <returns>true if validated, else false.</returns>
		public bool Validate()
		{
			return ValueSize > 0 && VectorLength > 0;
		}
	}
}
