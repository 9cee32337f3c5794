using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Class representing a number of sequence values of multiple sequences that can be passed between both the offline and online readers.
  /// </summary>
  /// <remarks>
  /// The data provider should use each Sequence and the corresponding DataBufferSet to prepare the buffer of a certain size (Count)
  /// using the function Sequence.CreateBuffer. Before reading the data, the provider should pass the index the buffer should start reading. Then the reader will read up the
  /// number of items that the buffers can contain. The provider should then check the Count property to see how many items where
  /// actually read when the buffer reached the end of stream. The C# indexer property, can be used to access the values.
  /// </remarks>
  public class DataBufferSet
  {
    /// <summary>
    /// Default maximum buffer size, which is about 10M.
    /// </summary>
    public const int MaxDefaultSize = 10485760; //10M

    /// <summary>
    /// The maximum size of all buffers in the set, in bytes. This value is used in the constructor to possibly limit the number of 
    /// entries per buffer (read from data files) in the set to avoid excessive memory usage.
    /// </summary>
    public int MaxSizeInBytes { get; } = MaxDefaultSize;

    /// <summary>
    /// Index of last entry in the buffer.
    /// </summary>    
    public long Index { get; set; } = 0;

    private Dictionary<Sequence, IMatrix> m_matrixList = new Dictionary<Sequence, IMatrix>();
    private Dictionary<Sequence, IDeviationList> m_deviationLists = new Dictionary<Sequence, IDeviationList>();
    private List<Sequence> m_sequences = new List<Sequence>();

    /// <summary>
    /// Constructor taking in number of entries contained in a buffer and optionally a number of sequences to include in the DataBufferSet.
    /// </summary>
    /// <param name="entries">Maximum number of entries in a DataFileBuffer.</param>
    /// <param name="sequences">Sequences to associate with this buffer set.</param>
    /// <param name="maxSizeInBytes">The maximum allowed size of the buffers in this set, in bytes. This value is used to control the combination of 
    /// Entries and the size of the <paramref name="sequences"/>, limiting the Entries values as needed to avoid
    /// exceeding the maximum buffer size. If the value is specified as zero or less, no limits will be enforced.</param>
    /// <returns>An instance of a DataBufferSet.</returns>
    /// <remarks>If the combined values of <paramref name="entries"/> and the size of <paramref name="sequences"/> exceeds the <paramref name="maxSizeInBytes"/>,
    /// <paramref name="entries"/> will be capped at an acceptable value to avoid exceeding the maximum buffer size, instead. The <paramref name="maxSizeInBytes"/>
    /// value defaults to 10MB.</remarks>
    public DataBufferSet(int entries, IEnumerable<Sequence> sequences = null, int maxSizeInBytes = MaxDefaultSize)
    {
      // Only the first sequence fixes the table here; every sequence added later is checked
      // against it in AddSequence, so a set never mixes tables. An empty non-null enumerable makes
      // First throw before anything is stored.
      Table = sequences?.First().Table; //use the Table of the first sequence in the set to initialize the buffer
      MaxSizeInBytes = maxSizeInBytes;
      // The requested entry count is only ever lowered, never raised. With sequences of 8 bytes
      // each and a 10485760-byte limit, a request of 5000000 entries is capped to 1310720.
      if(sequences != null && maxSizeInBytes > 0) entries = Math.Min(entries, MaxEntries(sequences, maxSizeInBytes));
      Entries = entries;
      // Entries must be fixed before sequences are added, because CreateBuffer sizes each matrix
      // from it.
      if(sequences != null)
        AddSequences(sequences);
    }

    /// <summary>
    /// Returns the number of entries in each buffer in the set.
    /// </summary>
    public int Entries { get; }

    /// <summary>
    /// Returns the table the buffer is associated with (the table of the first sequence added).
    /// </summary>
    public Table Table { get; private set; }

    /// <summary>
    /// Returns the size of the buffer in memory in bytes.
    /// </summary>
    public int SizeInBytes => (int)GetSizeInBytes(ExplicitSequences, Entries);

    /// <summary>
    /// Calculate the maximum number of entries in an explicit data file buffer so that the full buffer set size does not exceed "maxSizeInBytes". Can't be less than 1.
    /// </summary>
    /// <param name="sequences">The sequences of which the buffer need to be the size of.</param>
    /// <param name="maxSizeInBytes">The maximum allowed buffer size.</param>
    /// <returns>Maximum number of entries in the buffers that can be read from data file.</returns>
    public static int MaxEntries(IEnumerable<Sequence> sequences, int maxSizeInBytes = MaxDefaultSize)
    {
      //Calculate the buffer size needed extra by the sequences
      int extraSize;
      // Explicit sequences take priority: when at least one exists, implicit sequences play no
      // part in the per-entry size.
      var explicitSequences = sequences.Where(s => s.IsExplicit);
      if(explicitSequences.Any())
        extraSize = (int)GetSizeInBytes(explicitSequences, 1);
      else
      {
        // With only implicit sequences, the per-entry cost is estimated from the first sequence's
        // data size plus 4 bytes. A second 4 bytes is added when more than one implicit sequence
        // shares the set.
        var implicitSequences = sequences.Where(s => !s.IsExplicit);
        // When no sequences are given at all, the size of 1 byte keeps the division below from
        // being by zero.
        int impCount = implicitSequences.Count();
        if(impCount == 0)
          extraSize = 1;
        else
        {
          // For example, one implicit sequence with DataSize 8 costs 12 bytes per entry, and two
          // or more cost 16.
          extraSize = 4 + implicitSequences.First().DataSize; //for one sequence
          // The result is a ceiling division, so it is always at least 1. For example, (10485760 -
          // 1) / 12 + 1 gives 873814.
          if(impCount > 1)
            extraSize += 4; //for more implicit sequences we need the index as well
        }
      }
      //Determine the maximum number of entries, so the buffers don't get more than the max size
      return (maxSizeInBytes - 1) / extraSize + 1;
    }

    /// <summary>
    /// Add a sequence to the set. Sequences that are explicit will have a buffer. Sequences that are implicit will have a deviation list.
    /// </summary>
    /// <param name="sequence">The sequence to add.</param>
    public void AddSequence(Sequence sequence)
    {
      // Passing null for both containers lets AddSequence create a buffer or deviation list that
      // matches the sequence's kind.
      AddSequence(sequence, null, null);
    }

    /// <summary>
    /// Add an explicit sequence to the set and associate it with a matrix buffer.
    /// </summary>
    /// <param name="sequence">The sequence to add.</param>
    /// <param name="matrix">The buffer to associate the sequence with.</param>
    public void AddExplicitSequence(Sequence sequence, IMatrix matrix)
    {
      if(!sequence.IsExplicit) throw new ArgumentException("Sequence must have explicit index mapping", "sequence");
      // A supplied matrix may have more rows than Entries, never fewer, so reads of Entries rows
      // always fit.
      if(matrix != null && matrix.RowCount < Entries) throw new ArgumentException($"Matrix row count is {matrix.RowCount}, should at least be able to contain {Entries} entries", "matrix");
      AddSequence(sequence, matrix, null);
    }

    /// <summary>
    /// Add an implicit sequence to the set and associate it with a deviation list.
    /// </summary>
    /// <param name="sequence">The sequence to add.</param>
    /// <param name="deviationList">The deviation list to associate with the sequence.</param>
    public void AddImplicitSequence(Sequence sequence, IDeviationList deviationList)
    {
      if(sequence.IsExplicit) throw new ArgumentException("Sequence must have implicit index mapping", "sequence");
      AddSequence(sequence, null, deviationList);
    }

    /// <summary>
    /// Internal method for adding a sequence to this set.
    /// </summary>
    /// <param name="sequence">The sequence to add.</param>
    /// <param name="matrix">May be set to null. If so and the sequence is explicit, a buffer will be created and associated with the sequence.</param>
    /// <param name="deviations">May be set to null. If so and the sequence is implicit, a deviation list will be created and associated with the sequence.</param>
    private void AddSequence(Sequence sequence, IMatrix matrix, IDeviationList deviations)
    {
      // The first sequence added to an empty set adopts its table. After that, every sequence must
      // share that same, non-null table.
      if(Table == null) Table = sequence.Table;
      if(sequence.Table != Table || sequence.Table == null) 
        throw new ArgumentException("All sequences in DataBufferSet must belong to the same table", "sequence");
      // Each sequence is appended to m_sequences on every call, while the dictionaries overwrite
      // by key. Adding the same sequence twice therefore lists it twice but keeps only one buffer.
      m_sequences.Add(sequence);
      if(sequence.IsExplicit)
      {
        // A null matrix means the set owns its buffer, and that buffer is sized to exactly Entries
        // rows.
        if(matrix == null)
          matrix = sequence.CreateBuffer(Entries);
        m_matrixList[sequence] = matrix;
      }
      else
      {
        // Implicit sequences never get a matrix; they hold only the deviation list that is created
        // or supplied here.
        if(deviations == null)
           deviations = sequence.CreateDeviationList();
        m_deviationLists[sequence] = deviations;
      }
    }

    /// <summary>
    /// Add a number of sequences to the set.
    /// </summary>
    /// <param name="sequences">The sequences to add.</param>
    public void AddSequences(IEnumerable<Sequence> sequences)
    {
      // Each sequence goes through the same table check, so the first mismatching sequence throws
      // and leaves the earlier ones already added.
      foreach(Sequence s in sequences)
        AddSequence(s);
    }

    /// <summary>
    /// Returns a list of sequences for which a buffer exists.
    /// </summary>
    public IEnumerable<Sequence> ExplicitSequences => m_matrixList.Keys;

    /// <summary>
    /// Returns a list of sequences for which a deviation list exists.
    /// </summary>
    public IEnumerable<Sequence> ImplicitSequences => m_deviationLists.Keys;

    /// <summary>
    /// Returns the mapping of sequences the buffers they are associated with.
    /// </summary>
    public IReadOnlyDictionary<Sequence, IMatrix> Buffers => m_matrixList;

    /// <summary>
    /// Returns the mapping of sequences the deviation lists they are associated with.
    /// </summary>
    public IReadOnlyDictionary<Sequence, IDeviationList> DeviationLists => m_deviationLists;

    /// <summary>
    /// Read data into sequence buffers and deviation list, sets value to NaN where there is no data.
    /// </summary>
    /// <param name="offset">Offset in buffers where reading should start.</param>
    /// <param name="count">Amount of data requested, starting from offset.</param>
    /// <param name="index">start index of data request, -1 means count from current.</param>
    /// <remarks>
    /// The buffer set is restricted to contain sequences from one Table only. If for some reason you need to read sequences
    /// from multiple tables, you can use one DataBufferSet per Table.
    /// Returned buffers can however be smaller, if not enough data is available in the data files. 
    /// If count becomes 0 or negative, no data has been read, e.g. in an EOF condition.
    /// The Count now reports the amount of items that were read, when offset reaches Count, count will return 0.</remarks>
    public int Read(int offset, int count, long index = -1)
    {
      // The result is the number of entries the caller may use, which can be fewer than requested
      // near the end of the table.
      int result = 0; //how many entries can be returned.
      // A set with no sequences has no table and therefore no lock, so it returns 0 at once.
      if(Table == null) return 0; //don't read empty sequence sets
      // The read lock is held for the whole pass, so every data file sees the same table state.
      Table.Lock.EnterReadLock();
      try
      {
        // A negative index continues from where the previous Read or Write stopped.
        if(index < 0)
          index = Index;
        //Special case for implicit sequences
        var implicitsequences = m_sequences.Where(s => s.DataFile == null);
        foreach(var s in implicitsequences)
        {
          // Lists are cleared on every Read, so each call holds only the deviations of the
          // requested range.
          m_deviationLists[s].Clear();
          // Only a read that starts at the table origin installs the default start deviation,
          // because later ranges take their start from earlier data.
          if(index == 0)
          { //always add the default start deviation at index 0
            var defaultStartDeviation = s.CreateDefaultDeviation(0);
            m_deviationLists[s].StartValue = s.CalculateDeviationFromDeviation(defaultStartDeviation, index);
          }
        }
        //Read all data files
        var dataFiles = m_sequences.Where(s => s.DataFile != null).Select(s => s.DataFile).Distinct(); //get unique data files from sequences.
        // The count starts at the requested amount and only shrinks, so the result is bounded by
        // the shortest explicit file.
        int minCount = count; //return the lowest count of all explicit data files
        foreach(var df in dataFiles)
        {
          // Explicit files are clipped to the room left in the buffer after offset. Implicit files
          // always fill their lists from item 0 and do not affect the count.
          if(df.IsExplicit)
            minCount = Math.Min(minCount, df.Read(this, offset, Math.Min(count, Entries - offset), index));
          else
            df.Read(this, 0, count, index); //even if the matrix contains no entries, the implicit data file will return deviations if they are in that range.
        }
        // This caps the result by the table length. For example, a table of length 100 read at
        // index 95 with count 20 returns 5. If index is past the end, remain is negative and so is
        // the result.
        long remain = m_sequences.First().Table.Length - index;
        if(remain < minCount)
          minCount = (int)remain;
        // Index moves forward by the number of entries actually read, not by the number requested.
        Index = index + minCount;
        result = minCount;
      }
      finally
      {
        // The lock is released in finally, so a data file that throws does not leave the table
        // locked.
        Table.Lock.ExitReadLock();
      }
      return result; 
    }

    /// <summary>
    /// Write data in buffers to sequence data files.
    /// </summary>
    /// <param name="offset">Offset in buffers where data to be written starts.</param>
    /// <param name="count">Amount of data, starting from offset.</param>
    /// <param name="index">start index of data, -1 is use current index.</param>
    /// <remarks>This function does apparently nothing, if no Sequences have been added or if no DataFiles are opened or have been created.
    /// The function does apparently not check either for equal amounts of item counts in sequences</remarks>
    public void Write(int offset, int count, long index = -1)
    {
      // A set with no sequences has no table to lock, so writing does nothing.
      if(Table == null) return; //do not try and write from empty sequence sets
      // The write lock excludes concurrent Reads, which hold the read lock on the same table.
      Table.Lock.EnterWriteLock();
      try
      {
        if(index < 0)
          index = Index;
        // A MaximumLength of 0 means no limit. Otherwise the last written entry, index + count - 1,
        // must lie below it.
        if(Table.MaximumLength != 0)
          if(index + count > Table.MaximumLength) throw new PeltavelStructureException($"Trying to write '{count}' elements starting at index '{index}'. This is beyond Table.MaximumLength '{Table.MaximumLength}'");
        var dataFiles = m_sequences.Where(s => s.DataFile != null).Select(s => s.DataFile).Distinct();
        foreach(var df in dataFiles)
          df.Write(this, offset, count, index);

        // The capacity check runs after the data files have been written, so an overflow throws
        // only once the data is already in the files. Index is then left unchanged.
        foreach(var h in m_deviationLists.Keys)
        {
          // A capacity of 0 or less disables this check.
          if(h.Capacity > 0)
            if(h.NumberOfDeviations > h.Capacity)
              throw new PeltavelStructureException($"Exceeding deviations capacity for sequence Id '{h.Id}'. Capacity is '{h.Capacity}'");
        }

        // Unlike Read, Index always moves by the full requested count.
        Index = index + count;
      }
      finally
      {
        Table.Lock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Calculates the size of the data in the buffer in bytes.
    /// </summary>
    /// <param name="sequences">The sequences.</param>
    /// <param name="entries">The entries.</param>
    /// <returns>The size in bytes.</returns>
    private static long GetSizeInBytes(IEnumerable<Sequence> sequences, int entries)
    {
      // The total is summed as a long so that large products do not overflow before the caller
      // narrows it. For example, two sequences of 8 bytes with a vector length of 3, times 1000
      // entries, gives 48000.
      long res = 0;
      foreach(var s in sequences)
        res += s.DataSize * s.VectorLength;
      return res * entries;
    }
  }
}
