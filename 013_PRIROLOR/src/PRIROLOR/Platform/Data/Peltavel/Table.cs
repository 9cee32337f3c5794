using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// A data container for time series data
  /// </summary>
  /// <remarks>The tables contains a main sequence that the other sequences in the table can by synchronized to.
  /// Sequences can be linked to any other sequences within the same storage.</remarks>
  public class Table : TableDescription
  {
    /// <summary>
    /// Get the ClockSource object for this table
    /// </summary>
    public ClockSource ClockSource { get; internal set; }

    /// <summary>
    /// Get the Storage object in which the current table is stored
    /// </summary>
    public Storage Storage => ClockSource?.Storage;

    /// <summary>
    /// Get the description of this table (start time, time family and sequence descriptions)
    /// </summary>
    public TableDescription Description => this;

    /// <summary>
    /// The time family used by this table
    /// </summary>
    public override TimeFamily TimeFamily
    {
      get
      {
        // Null when the table has no ClockSource; the time family lives on the clock source, not
        // on the table.
        return ClockSource?.TimeFamily;
      }
      set
      {
        if (ClockSource == null)
          throw new InvalidOperationException("Table TimeFamily can only be set when the table has a ClockSource");
        ClockSource.TimeFamily = value;
      }
    }

    /// <summary>
    /// Upper limit for the index set through SetIndex, or 0 for no limit
    /// </summary>
    public long MaximumLength { get; set; } = 0;

    /// <summary>
    /// Xml representation of the table
    /// </summary>
    public XElement Xml
    {
      // Reading this property has a side effect. A missing StartTime is set to the current time
      // and stays on the table. Without a ClockSource the start ticks are written unconverted.
      get
      {
        var xml = new XElement("Table");
        // start time
        if (StartTime == null)
          StartTime = new StartTime(DateTimeOffset.Now, new BKTimeSpan());
        var startTime = StartTime.GetXml(ClockSource?.TimeFamily);
        xml.Add(startTime);
        // primary sequence
        if (PrimarySequence != null)
          xml.Add(new XElement("PrimarySequenceId", PrimarySequence.Id));
        // sequences
        foreach (var sequence in Sequences)
          xml.Add(sequence.Xml);
        return xml;
      }
    }

    /// <summary>
    /// Parsing problems are recorded on the table and do not stop the parse, so a table is always
    /// returned. Callers must inspect the recorded problems, including Fatal ones.
    /// </summary>
    internal static Table Create(ClockSource clockSource, XElement value)
    {
      var id = clockSource.Storage.CreateTableId();
      var table = new Table(clockSource.Storage, clockSource, id);
      var startTimeElement = value.Element("StartTime");
      // Older XML has no StartTime element, so the clock source's value is used as a fallback.
      if (startTimeElement == null) // for backwards compatibility
        table.StartTime = clockSource.StartTimeForBackwardsCompatibility;
      // -1 means no PrimarySequenceId element has been seen yet. Parsed ids are never negative, so
      // -1 cannot clash with a real id.
      var primarySequenceId = -1;
      foreach (var el in value.Elements())
      {
        if (el.Name == "StartTime")
        {
          if (table.StartTime != null)
            table.AddParsingInformation(el, "StartTime", "A table con only have one StartTime element", ParsingProblem.OnlyOneAllowed);
          table.StartTime = StartTime.CreateStartTime(startTimeElement, clockSource.TimeFamily);
          if (table.StartTime == null)
            table.AddParsingInformation(el, "StartTime", "No valid StartTime element was found in the Table XML", ParsingProblem.MissingElement);
        }
        else if (el.Name == "PrimarySequenceId")
        {
          if (primarySequenceId != -1)
            table.AddParsingInformation(el, "PrimarySequenceId", "A table can only have one PrimarySequencyId element", ParsingProblem.OnlyOneAllowed);
          else
          {
            var v = el.Value;
            // Parsed with the invariant culture so the result does not depend on the machine
            // locale. Empty, non-numeric and negative values are all rejected as Fatal.
            if (string.IsNullOrEmpty(v) || !int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out primarySequenceId) || primarySequenceId < 0)
              table.AddParsingInformation(el, "PrimarySequenceId", "PrimarySequencyId did not have a valid id. Was: " + v, ParsingProblem.IllegalValue);
          }
        }
        else if (el.Name == "Sequence")
        {
          try
          {
            var sequence = Sequence.Create(table, el);
            if (sequence != null)
            {
              // The sequence is added before its id is resolved.
              table.m_sequences.Add(sequence);
              if (sequence.ParsingProblemsCount > 0)
                table.AddParsingInformation(sequence.ParsingProblems);
              table.ResolveSequenceId(sequence);
            }
          }
          catch (Exception ex)
          {
            // A failing Sequence element is recorded and skipped, so the remaining sequences still
            // load.
            table.AddParsingInformation(el, el.Name.LocalName, "Could not load Sequence element, received exception: " + ex.GetType().Name + " with message: " + ex.Message, ParsingProblem.ParsingError);
          }
        }
        else
          table.AddParsingInformation(el, "Table", $"Unknown Table XML element with name: {el.Name} was found", ParsingProblem.UnknownElement);
      }
      if (table.StartTime == null)
        table.AddParsingInformation(value, "Table", "No StartTime was defined for Table", ParsingProblem.MissingElement);
      // The primary sequence is looked up only after every element is read, so PrimarySequenceId
      // may come before or after its Sequence in the XML.
      if (primarySequenceId >= 0)
      {
        var seq = table.GetSequence(primarySequenceId);
        if (seq == null)
          table.AddParsingInformation(value, "Table", $"Could not find primary sequence with Id '{primarySequenceId}' in this table", ParsingProblem.IllegalValue);
        else
          table.PrimarySequence = seq;
      }
      return table;
    }

    /// <summary>
    /// The lock is non-recursive, so a thread that already holds it must not enter it again.
    /// </summary>
    internal ReaderWriterLockSlim Lock { get; } = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    private readonly List<Sequence> m_sequences = new List<Sequence>();

    /// <summary>
    /// Create a table with a given ClockId
    /// </summary>
    public Table(Guid clockId, int id = -1) : base(clockId, id)
    {
    }

    /// <summary>
    /// Create
    /// </summary>
    internal Table(TableCollection tables, ClockSource clockSource, int id = -1) : base(tables, clockSource.ClockId, id)
    {
      ClockSource = clockSource;
    }

    /// <summary>
    /// Version on schema of current object
    /// </summary>
    public new int Version
    {
      get
      {
        // The result starts at 1 and becomes the highest VersionAttribute value among set
        // properties and all sequences.
        var version = 1;
        // update check for all properties in this class
        foreach (var propInfo in GetType().GetProperties())
        {
          var attr = propInfo.GetCustomAttributes<VersionAttribute>().FirstOrDefault();
          // Only properties that currently have a non-null value raise the version; an unset newer
          // property leaves it unchanged.
          if (attr != null && propInfo.GetValue(this) != null
                         && attr.Version > version)
            version = attr.Version;
        }
        // update check for all sequences
        foreach (var sequence in Sequences)
        {
          var seqVersion = sequence.Version;
          if (seqVersion > version)
            version = seqVersion;
        }
        return version;
      }
    }

    /// <summary>
    /// Get a list with the sequences in this table
    /// </summary>
    public IReadOnlyList<Sequence> Sequences => m_sequences;

    /// <summary>
    /// Get a list of all sequences, including internal sequences like the Monitoring/Saturation Sequence
    /// </summary>
    protected override IReadOnlyList<SequenceDescription> GetSequences() => m_sequences;

    /// <summary>
    /// Get the primary sequence, or null
    /// </summary>
    public new Sequence PrimarySequence
    {
      get { return base.PrimarySequence as Sequence; }
      private set => base.PrimarySequence = value;
    }

    /// <summary>
    /// Get a sequence from an Id
    /// </summary>
    public new Sequence GetSequence(int id) => base.GetSequence(id) as Sequence;

    /// <summary>
    /// Create a sequence in this table
    /// </summary>
    /// <typeparam name="T">The value type, must implement IComparable</typeparam>
    /// <param name="functionType">The function type of the resulting sequence</param>
    /// <param name="name">The name of the resulting sequence</param>
    /// <param name="indexMappingType">The Index Mapping Type of the resulting sequence</param>
    /// <param name="isPrimarySequence">Set whether the resulting sequence is the primary sequence or not</param>
    /// <param name="id">Specify an id to use for the sequence, Id's must be unique within the Table and can not by 0, -1 or -2. Use -1 to auto-assign id when it is first saved</param>
    public Sequence<T> AddSequence<T>(FunctionType functionType, string name, IndexMappingType indexMappingType = IndexMappingType.Explicit, bool isPrimarySequence = false, int id = -1)
    where T : struct, IComparable
    {
      var sequence = new Sequence<T>(this, functionType, name, id);
      // The id is resolved before the sequence joins the list, so it is checked only against
      // sequences already in the table.
      ResolveSequenceId(sequence);
      SetSequenceProperties(sequence, indexMappingType, isPrimarySequence);
      m_sequences.Add(sequence);
      return sequence;
    }

    /// <summary>
    /// Create a sequence in this table
    /// </summary>
    /// <param name="functionType">The function type of the resulting sequence</param>
    /// <param name="name">The name of the resulting sequence</param>
    /// <param name="datatype">The type model of the resulting sequence</param>
    /// <param name="indexMappingType">The Index Mapping Type of the resulting sequence</param>
    /// <param name="isPrimarySequence">Set whether the resulting sequence is the primary sequence or not</param>
    /// <param name="id">Specify an id to use for the sequence, Id's must be unique within the Table and can not by 0, -1 or -2. Use -1 to auto-assign id when it is first saved</param>
    public Sequence AddSequence(FunctionType functionType, string name, Type datatype, IndexMappingType indexMappingType = IndexMappingType.Explicit, bool isPrimarySequence = false, int id = -1)
    {
      return base.AddSequence(functionType, name, datatype, indexMappingType, isPrimarySequence, id) as Sequence;
    }

    /// <summary>
    /// Add a new predefined SequenceDescription to this Table
    /// </summary>
    /// <param name="sequenceDescription">The sequence to add, created from the <see cref="Table.AddSequence(FunctionType, string, Type, IndexMappingType, bool, int)"/> or a clone of one of them</param>
    /// <param name="isPrimarySequence">True if this sequence should be the primary sequence</param>
    public override void AddSequence(SequenceDescription sequenceDescription, bool isPrimarySequence = false)
    {
      // This pattern test also rejects null, so null input gets an ArgumentException as well.
      if (!(sequenceDescription is Sequence sequence))
        throw new ArgumentException("Must be a Sequence type that is not null", nameof(sequenceDescription));
      AddSequence(sequence, isPrimarySequence);
    }

    /// <summary>
    /// Add a new predefined SequenceDescription to this Table
    /// </summary>
    /// <param name="sequence">The sequence to add, created from the <see cref="Table.AddSequence(FunctionType, string, Type, IndexMappingType, bool, int)"/> or a clone of one of them</param>
    /// <param name="isPrimarySequence">True if this sequence should be the primary sequence</param>
    public void AddSequence(Sequence sequence, bool isPrimarySequence = false)
    {
      ResolveSequenceId(sequence);
      m_sequences.Add(sequence);
      // The sequence is attached to this table only after it is in the list.
      sequence.SetTable(this);
      if (isPrimarySequence)
        PrimarySequence = sequence;
    }

    /// <summary>
    /// Create a sequence
    /// </summary>
    protected override SequenceDescription AddSequenceImplementation(FunctionType functionType, string name, Type dataType,
                                               IndexMappingType indexMappingType, bool isPrimarySequence, int id)
    {
      var sequence = Sequence.Create(this, functionType, name, dataType, id);
      ResolveSequenceId(sequence);
      SetSequenceProperties(sequence, indexMappingType, isPrimarySequence);
      m_sequences.Add(sequence);
      return sequence;
    }


    /// <summary>
    /// Create a new sequence that will hold Flac compressed data 
    /// </summary>
    public Sequence<T> AddFlacSequence<T>(string name, int id = -1) where T : struct, IComparable
    {
      var seq = AddSequence<T>(FunctionType.None, name, IndexMappingType.Explicit, false, id);
      seq.Interpretation.DataFormat = DataFormat.Flac;
      return seq;
    }

    /// <summary>
    /// Create a new sequence with data buffers in compressed Mp3 format
    /// </summary>
    public Sequence<byte> AddMp3Sequence(string name, int id = -1)
    {
      var seq = AddSequence<byte>(FunctionType.None, name, IndexMappingType.Explicit, false, id);
      seq.Interpretation.DataFormat = DataFormat.Mp3;
      return seq;
    }

    internal void SetId(int id)
    {
      Id = id;
    }

    /// <summary>
    /// DataBuffers on the tables primary index
    /// </summary>
    public DataBufferSet DataBuffers { get; private set; }

    /// <summary>
    /// Create a DataBufferSet for this Table
    /// </summary>
    /// <param name="entries">Number of entries in each buffer</param>
    /// <param name="makeDefaultBuffers">Set this buffer set as the default one to use for <see cref="DataFile"/> objects created using the default overloaded methods</param>
    /// <param name="maxSizeInBytes">Total maximum size in bytes of all buffers. Default value is 10485760 bytes (10 MiB)</param>
    public DataBufferSet CreateDataBuffers(int entries, bool makeDefaultBuffers = true, int maxSizeInBytes = DataBufferSet.MaxDefaultSize)
    {
      var buf = new DataBufferSet(entries, m_sequences, maxSizeInBytes);
      if (makeDefaultBuffers)
        DataBuffers = buf;
      return buf;
    }

    /// <summary>
    /// Get the length of the arbitrary index
    /// </summary>
    public long Length
    {
      get
      {
        // A sequence with an explicit index decides the length, even if other data files are
        // longer.
        var seq = m_sequences.Where(s => s.DataFile != null && s.IsExplicit).FirstOrDefault();
        if (seq != null)
          return seq.DataFile.Length;
        var lengths = m_sequences.Where(s => s.DataFile != null).Select(s => s.DataFile.Length);
        // With no data files the length is 0.
        if (!lengths.Any())
          return 0;
        // Otherwise the longest data file decides. For example, files of 100 and 250 give 250.
        return lengths.Max();
      }
    }

    /// <summary>
    /// The index currently being read from or written to
    /// </summary>
    public long Index { get; private set; }

    /// <summary>
    /// Set the read/write pointer to a specific position
    /// </summary>
    public void SetIndex(long index)
    {
      // This clamps only from above. With MaximumLength 1000, SetIndex(1500) gives 1000. Negative
      // values and a MaximumLength of 0 pass through unchanged.
      if (MaximumLength > 0 && index > MaximumLength)
        index = MaximumLength;
      Index = index;
    }

    /// <summary>
    /// Read data
    /// </summary>
    /// <param name="offset">The position in the buffers to begin inserting the read data</param>
    /// <param name="count">maximum number of values to read for each sequence</param>
    /// <param name="index">the index to read from, or -1 to read from the current value of the Index property</param>
    /// <returns>the actual number of values read. The actual value will be the smallest number read from any file.</returns>
    public int Read(int offset, int count, long index = -1)
    {
      // Without DataBuffers nothing is read and Index is left unchanged.
      if (DataBuffers == null)
        return 0;
      if (index == -1)
        index = Index;
      var read = DataBuffers.Read(offset, count, index);
      // Index advances by the count actually read, not the count requested. Reading 100 at index
      // 50 with 40 returned leaves Index at 90.
      Index = index + read;
      return read;
    }

    /// <summary>
    /// Write data to all sequences using the current DataBuffers
    /// </summary>
    /// <param name="offset">The position in the DataBuffers to begin writing from</param>
    /// <param name="count">The number of values to write for each sequence</param>
    /// <param name="index">The index to write to, or -1 to write to a position indicated by the <seealso cref="Index"/> property value.</param>
    public void Write(int offset, int count, long index = -1)
    {
      // Without DataBuffers this does nothing; no error is raised.
      if (DataBuffers != null)
      {
        if (index == -1)
          index = Index;
        DataBuffers.Write(offset, count, index);
        // Index advances by the requested count, and MaximumLength is not applied here.
        Index = index + count;
      }
    }
  }
}
