using System;
using System.IO;

namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Class AssociatedFile for interfacing with an arbitrary underlying stream as if it was a DataFile
	/// </summary>
	public class AssociatedFile : DataFileBase
	{
		private string m_partName;
		/// <summary>
		/// Initializes a new instance of the <see cref="AssociatedFile"/> class.
		/// </summary>
		/// <param name="partname">The part name.</param>
		/// <param name="stream">The stream.</param>
		/// <param name="startPosition">The start position.</param>
		/// <param name="size">The size.</param>
		/// <param name="capacity">The capacity.</param>
		public AssociatedFile(string partname, Stream stream, long startPosition = 0, long size = 0, long capacity = Int64.MaxValue) : base(null, stream, startPosition, size, capacity)
		{
			// Only one leading dot is removed, so ".data" is stored as "data".
			if (partname.StartsWith("."))
				m_partName = partname.Substring(1);
			else
				m_partName = partname;
		}

		/// <summary>
		/// Always false for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override bool IsExplicit
		{
			get { return false; }
		}

		/// <summary>
		/// Always false for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override bool IsImplicit
		{
			get { return false; }
		}

		/// <summary>
		/// Always 0 for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override long Length
		{
			get
			{
				// With a length of 0, callers that read by time stamp index find nothing; raw data
				// is reached through Export and Import instead.
				return 0;
			}
		}

		/// <summary>
		/// Always does nothing (no header) for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override void LoadHeader()
		{
		}


		/// <summary>
		/// Always returns 0 for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override int Read(DataBufferSet data, int offset, int count, long index)
		{
			return 0;
		}

		/// <summary>
		/// Always throws NotSupportedException.
		/// </summary>
		///@inheritdoc
		public override void Write(DataBufferSet data, int offset, int count, long index)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Always does nothing (no header) for an AssociatedFile.
		/// </summary>
		///@inheritdoc
		public override void WriteHeader()
		{
		}
	}
}
