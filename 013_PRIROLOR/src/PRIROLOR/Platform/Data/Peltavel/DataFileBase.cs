using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Represents a binary file part holding time stamp data
	/// </summary>
	public abstract class DataFileBase : FilePart
	{
		/// <summary>
		/// Gets a value indicating whether this data file is an Explicit Time File
		/// </summary>
		/// <value>true if this instance is an Explicit Time File; otherwise, false.</value>
		public abstract bool IsExplicit { get; }

		/// <summary>
		/// Gets a value indicating whether this data file is an Implicit Time File
		/// </summary>
		/// <value>true if this instance is an Implicit Time File; otherwise, false.</value>
		public abstract bool IsImplicit { get; }

		/// <summary>
		/// The length (number of time stamps) of the file
		/// </summary>
		public abstract long Length { get; }

		/// <summary>
		/// When overridden, reads a consecutive set of time stamp values from all the specified sequences
		/// </summary>
		/// <param name="data">A mapping between sequence id and a buffer to hold the read values</param>
		/// <param name="offset">The start offset in the buffers</param>
		/// <param name="count">The number of time stamps to read from each sequence</param>
		/// <param name="index">The first time stamp index</param>
		/// <returns>The number of time stamps read</returns>
		public abstract int Read(DataBufferSet data, int offset, int count, long index);

		/// <summary>
		/// When overridden, parses all needed header data from the underlying stream.
		/// </summary>
		public abstract void LoadHeader();

		/// <summary>
		/// When overridden, writes all the needed header data to the underlying stream.
		/// </summary>
		public abstract void WriteHeader();

		/// <summary>
		/// When overridden, writes a set of time stamps to a specified index
		/// </summary>
		/// <param name="data">A mapping between sequence id and a buffer to hold the values to write</param>
		/// <param name="offset">The start offset in the buffers</param>
		/// <param name="count">The number of time stamps to write</param>
		/// <param name="index">The first time stamp index</param>
		public abstract void Write(DataBufferSet data, int offset, int count, long index);

		/// <summary>
		/// Initializes a new instance of the <see cref="DataFileBase"/> class.
		/// </summary>
		/// <param name="sequences">The sequences data stored in the file.</param>
		/// <param name="stream">The underlying stream</param>
		/// <param name="startPosition">The start position of the file in the stream</param>
		/// <param name="size">The actual size of the saved file data. A value of 0 indicates no file data.</param>
		/// <param name="capacity">The capacity of the file data. The total length of the capacity can be infinite</param>
		protected DataFileBase(IEnumerable<Sequence> sequences, Stream stream, long startPosition, long size, long capacity) : base(stream, startPosition, size, capacity)
		{
			// A null argument becomes an empty list; otherwise a copy is taken, so later changes
			// to the caller's collection are not seen.
			if (sequences == null)
				Sequences = new List<Sequence>();
			else
				Sequences = sequences.ToList();
		}

		/// <summary>
		/// Exports all data in this file to any writeable <see cref="Stream"/>, e.g. to a memory stream.
		/// </summary>
		/// <param name="destinationStream">The destination stream to export data to.</param>
		public virtual void Export(Stream destinationStream)
		{
			var buffer = new byte[65536];
			// The stream position is restored afterwards so that a shared stream is left where the
			// caller had it.
			long oldPosition = Stream.Position;
			Stream.Position = StartPosition;
			long left = Size;
			while (left > 0)
			{
				// The cast is safe because the value is at most 65536.
				int read = Stream.Read(buffer, 0, (int)Math.Min(left, 65536));
				// A stream shorter than Size ends the copy early without an error, so the
				// destination may get fewer than Size bytes.
				if (read == 0)
				{
					// Unexpected end of stream
					break;
				}
				destinationStream.Write(buffer, 0, read);
				left -= read;
			}
			Stream.Position = oldPosition;
		}

		/// <summary>
		/// Imports periodic data from any readable stream.
		/// </summary>
		/// <param name="sourceStream">The source stream.</param>
		/// <exception cref="PeltavelStructureException">An exception is thrown if the capacity of this file is exceeded.</exception>
		public virtual void Import(Stream sourceStream)
		{
			var buffer = new byte[65536];
			// The position is relative to the file part, not the source stream; data always goes
			// from offset 0, whatever was there before.
			long position = 0;
			while (true)
			{
				int read = sourceStream.Read(buffer, 0, 65536);
				if (read == 0)
					return;
				// This is the byte-level FilePart write, not the time stamp Write; it returns
				// false when position + read would go past Capacity.
				if (!Write(buffer, 0, read, position))
					throw new PeltavelStructureException(String.Format("Could not write {0} because capacity is limited to {1}", position + read, Capacity));
				position += read;
			}
		}

		/// <summary>
		/// Exports all data in this file to a new physical file, overwriting any existing files at the same path.
		/// </summary>
		/// <param name="directory">The directory where the file will be saved.</param>
		/// <param name="filename">Name of the file.</param>
		/// <returns>The full path to the file.</returns>
		public virtual string ExportToFile(string directory, string filename)
		{
			string fullPath = Path.Combine(directory, filename);
			// File.Create truncates any existing file at this path.
			using (Stream fileStream = File.Create(fullPath))
				Export(fileStream);
			return fullPath;
		}

		/// <summary>
		/// Imports all data from the specified physical file.
		/// </summary>
		/// <param name="fullPath">The full path to the file to import (existing file with data that will be imported).</param>
		/// <exception cref="PeltavelStructureException">An exception is thrown if the capacity of this file is exceeded.</exception>
		public virtual void ImportFromFile(string fullPath)
		{
			// FileMode.Open throws if the file does not exist.
			using (Stream fileStream = File.Open(fullPath, FileMode.Open))
				Import(fileStream);
		}

		/// <summary>
		/// List of time stamps sequences to read or write in this data file
		/// </summary>
		public List<Sequence> Sequences { get; }
	}
}
