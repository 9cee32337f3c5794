/*
 * Defines the fixed binary layouts of the implicit file: a 40-byte file header with explicit field
 * offsets, followed by one 8-byte sequence header per sequence. ImplicitFile turns these into
 * bytes in WriteHeader, and in LoadHeader reads them back and checks the file header with
 * Validate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;


namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// File format definition for the .skd file
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    internal struct ImplicitFileHeader
    {
        public static readonly int MagicNumber = 439041118;
        /// <summary>
        /// Version 1 is the newest version accepted; it means 4-byte sequence ids in records, while
        /// version 0 means 2-byte ids.
        /// </summary>
        public static readonly int latestVersion = 1;

        [FieldOffset(0)]
        public int Magic;
        [FieldOffset(4)]
        public int Version;
        [FieldOffset(8)]
        public int ValueSize;
        [FieldOffset(12)]
        public int VectorLength;
        [FieldOffset(16)]
        public long FirstIndex;
        [FieldOffset(24)]
        public long Length;
        /// <summary>
        /// NumberOfSequences ends at byte 36, so bytes 36 to 39 of the 40-byte struct are not used
        /// by any field.
        /// </summary>
        [FieldOffset(32)]
        public int NumberOfSequences;

        public ImplicitFileHeader(long firstIndex, int valueSize, IEnumerable<Sequence> sequences)
        {
            Magic = MagicNumber;
            var maxId = sequences.Select(s => s.Id).DefaultIfEmpty().Max();
            // Ids below 65536 fit in two bytes, so version 0 is chosen; an empty sequence list
            // gives a maximum id of 0 and so also gets version 0.
            Version = maxId < 65536 ? 0 : latestVersion;
            Length = 0L; 
            FirstIndex = firstIndex;
            ValueSize = valueSize;
            VectorLength = 1;
            NumberOfSequences = sequences.Count();
            // Throws whenever Validate fails, for example on a negative firstIndex or a value size
            // of zero.
            if (!Validate())
                throw new ArgumentException("firstIndex must be >= 0");
        }

        public bool Validate()
        {
            // Validate changes the struct: a zero VectorLength read from an older file becomes 1
            // before the checks run.
            if (VectorLength == 0) VectorLength = 1; // for previous version
            return Magic == MagicNumber
                && Version >= 0 && Version <= latestVersion
                && ValueSize > 0
                && (VectorLength == 1)
                && FirstIndex >= 0
                && Length >= 0
                && NumberOfSequences >= 0;
        }
    }

    /// <summary>
    /// File format definition for a sequence in an .skd file
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    internal struct ImplicitFileSequenceHeader 
    {
        [FieldOffset(0)]
        public int SequenceId;
        /// <summary>
        /// The monotonic type sits at byte 4 and fills the rest of the 8 bytes.
        /// </summary>
        [FieldOffset(4)]
        public MonotonicType Monotonic;

        public ImplicitFileSequenceHeader(int sequenceId, MonotonicType monotonic = MonotonicType.Unknown)
        {
            SequenceId = sequenceId;
            Monotonic = monotonic;
        }
    }
}
