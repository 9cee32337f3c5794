using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Comparer class for Deviation, does not only compare the Index of the deviation but in case of doubles also the
  /// sequenceId, this prevents inserting duplicate Indices dubbing them to the same sequence.
  /// </summary>
  public class DeviationComparer : Comparer<Deviation>
  {    
    /// <summary>
    /// Compare 2 deviations with a special treatment for SequenceId if both deviations have the same value for x.Index.
    /// This prevents the insertion of two deviations with the same index but different sequenceId. This should always
    /// result in the insertion of a duplicate deviation error.
    /// </summary>
    /// <param name="x">First deviation to compare.</param>
    /// <param name="y">Second deviation to compare.</param>
    /// <returns>If x.Index less than y.Index returns -1, 0 if they are equal and 1 if the first is greater.
    /// If both deviations have the same Index, the result of SequenceId.CompareTo(SequenceId) is returned.
    /// If one of the deviations does not have a sequence ID, 0 is returned.</returns>
    public override int Compare(Deviation x, Deviation y)
    {
      // Items are ordered by Index first. A SequenceId of -1 marks a probe or default-start
      // deviation and matches any sequence at the same Index, which lets a search by index alone
      // find an entry.
      if(x.Index != y.Index) return x.Index.CompareTo(y.Index);
      else if(x.SequenceId == -1 || y.SequenceId == -1) return 0; //defaultstart does not have a Sequence
      else return x.SequenceId.CompareTo(y.SequenceId);
    }
  }

    /// <summary>
    /// Class representing a deviation within a color continuous sequence.
    /// </summary>
    /// <remarks>
    /// For performance reasons, this class cannot be derived from Deviation<T> because virtual functions can not be used to return
    /// statically typed values.
    /// </remarks>          
  public class Deviation
  {
    /// <summary>
    /// Default deviation constructor.
    /// </summary>
    public Deviation() { }

    /// <summary>
    /// Deviation constructor initializing Index property but setting both SequenceId and Value to null.
    /// This constructor is used to make searching an existing deviation possible because comparing on 
    /// the "index" property will always suffice because all deviations must have different "Index" values
    /// </summary>
    /// <param name="index">The index the deviation should return on.</param>
    public Deviation(long index)
    {
      Index = index;
      // A SequenceId of -1 makes the comparer treat this instance as equal to any stored deviation
      // with the same Index.
      SequenceId = -1;
      Value = default(object);
    }

    /// <summary>
    /// Create a deviation using runtime data types
    /// </summary>
    /// <param name="index">Deviation index.</param>
    /// <param name="value">Deviation value.</param>
    /// <param name="sequenceId">Sequence Id.</param>
    public Deviation(long index, object value, int sequenceId)
    {
      Index = index;
      SequenceId = sequenceId;
      Value = value;
    }

    /// <summary>
    /// The index of the deviation is the location in the continuous sequence it starts.
    /// The first element of a continuous sequence always has the deviation with index 0.
    /// </summary>     
    public long Index { get; set; }

    /// <summary>
    /// The Id of the sequence will always be 0 for sequence data and be unique for all sequences in continuous sequence data.
    /// </summary>   
    internal int SequenceId { get; set; }

    /// <summary>
    /// Value of the deviation.
    /// </summary> 
    public object Value { get; set; }

    /// <summary>
    /// The base type writes nothing and returns 0 bytes. Only Deviation&lt;T&gt; serializes itself.
    /// </summary>
    internal virtual int ToBytes(Sequence sequence, byte[] data, int offset, int byteCount, int idSize) { return 0; }

    /// <summary>
    /// The layout is an 8-byte Index followed by a sequence id of 2 or 4 bytes. Any other idSize
    /// means the data has no id, and -1 is returned.
    /// </summary>
    internal static int GetSequenceId(byte[] data, int offset, int idSize)
    {
      if(idSize == sizeof(Int16))
        return BitConverter.ToInt16(data, 8 + offset);
      else if(idSize == sizeof(Int32))
        return BitConverter.ToInt32(data, 8 + offset);
      else
        return -1;
    }
  }

  /// <summary>
  /// Generic class representing a deviation.
  /// </summary>
  /// <remarks>
  /// The difference between the Deviation and DeviationMarker classes is that the 
  /// Value types Int8, Int16, Int32, Int64 and Int128 are converted into Int72, Int136, Int264, Int520
  /// and Int1032 respectively so that these type of values carry the corresponding overflow rollover 
  /// count. Due to this conversion it is can not be known what the exact Datatype of the Value property
  /// is when using the base Deviation class generically. At development time this is not an issue because 
  /// the Value property has a static type. This complication can currently only arise when client code
  /// stores marker values that use Int8-64 but then uses non complient code under the assumption that is is
  /// dealing with the original sequence. Conversions aside, this situation will only arise if the static Datatype
  /// that comes out of the Sequence property DataType differs from the static Datatype of Value. In short, you 
  /// just have have to make sure the type you send in gets out the same way or conversions need to be considered
  /// As an example, if you once upon a time wrote it like this:
  /// 
  /// Deviation<Int16> wrongDev = sequence[1];
  /// 
  /// Then you need to become smarter because the sequence[n] notation points to an Int32 type. Do it like this:
  /// 
  /// Deviation<Int32> rightDev1 = sequence[1];
  /// or
  /// Deviation<Int16> rightDev2 = (Deviation<Int16>)sequence[1].Sequence;
  /// 
  /// The second example uses a type conversion but will then return an exception if you really meant to use and
  /// got forwared an Int32 value becasue it was bigger than the original sequence datatype.
  /// 
  /// Same holds for DeviationMarker<Int8>, DeviationMarker<Int16>, DeviationMarker<Int32>, DeviationMarker<Int64> and DeviationMarker<Int128>.
  /// 
  /// Note that the main reason to call this class generic is the Value.
  /// </remarks>
  public class Deviation<T> : Deviation where T : struct
  {
    /// <summary>
    /// The converter is resolved once for each closed type T, because a static field is per generic
    /// instantiation.
    /// </summary>
    private static IByteConverter<T> m_converter = null;

    static Deviation()
    {
      // A default T is boxed only to test whether the type converts itself. If it does, that boxed
      // instance serves as the shared converter.
      var v = new T();
      if(v is IByteConverter<T>)
        m_converter = v as IByteConverter<T>;
    }

    /// <summary>
    /// Construct a default new deviation, meant to define the default startposition etcetera.
    /// </summary>
    public Deviation(long index, T value) : base(index, value, -1) { }

    internal Deviation(long index, T value, int sequenceId) : base(index, value, sequenceId) { }

    /// <summary>
    /// Construct a Deviation from a byte array.
    /// </summary>
    /// <param name="sequence">Sequence the dave originates from, so that Index and value size can be known.</param>
    /// <param name="data">The byte array containing a deviation.</param>
    /// <param name="offset">The start position of the deviation in the buffer.</param>
    /// <param name="byteCount">The number of bytes in the deviation list, including sequenceId size.</param>
    /// <param name="idSize">Size of the Sequence Id in the Deviation data.</param>
    internal Deviation(Sequence sequence, byte[] data, int offset, int byteCount, int idSize)
    {
      // Index always takes the first 8 bytes. The id and value offsets below depend on idSize.
      Index = BitConverter.ToInt64(data, offset);
      // For an idSize other than 2 or 4, SequenceId stays at its default of 0 and the value starts
      // right after the Index.
      if(idSize == sizeof(Int16))
        SequenceId = BitConverter.ToInt16(data, offset + 8);
      else if(idSize == sizeof(Int32))
        SequenceId = BitConverter.ToInt32(data, offset + 8);

      // The value is decoded by the first rule that applies, in this order: a self-converting T,
      // then BKTimeSpan through the clock's time family, then a raw struct copy.
      if(m_converter != null)
        Value = m_converter.CreateFromBytes(data, offset + 8 + idSize, byteCount); //+8 for Index, idSize for seq, depending on size
      else if(sequence.Table.ClockSource.TimeFamily != null && typeof(T) == typeof(BKTimeSpan))
        Value = (T)(object)sequence.Table.ClockSource.TimeFamily.CreateFromBytes(data, offset + 8 + idSize, byteCount);
      else
        Value = StructExtensions.ToStruct<T>(data, offset + 8 + idSize);
    }

    /// <summary>
    /// The deviation value accessor as it will be generic type T.
    /// </summary>
    public new T Value
    {
      get
      {
        // This cast throws if base.Value was set, through the base class, to an object that is not
        // a T.
        return (T)base.Value;
      }
      set
      {
        base.Value = value;
      }
    }

    /// <summary>
    /// This must mirror the byte constructor field by field, with the same id widths and the same
    /// three value paths. Otherwise written deviations read back wrongly.
    /// </summary>
    internal override int ToBytes(Sequence sequence, byte[] data, int offset, int byteCount, int idSize)
    {
      int size = StructExtensions.ToByteArray(Index, data, offset);
      if(idSize == sizeof(Int16))
        size += StructExtensions.ToByteArray((short)SequenceId, data, offset + size);
      else if(idSize == sizeof(Int32))
        size += StructExtensions.ToByteArray(SequenceId, data, offset + size);
      if(m_converter != null)
        size += ((IByteConverter<T>)Value).ToBytes(Value, data, offset + size, byteCount);
      else
      {
        if(sequence.Table.ClockSource.TimeFamily != null && typeof(T) == typeof(BKTimeSpan))
        {
          // A time span is stored as ticks from the table's time family rather than as raw struct
          // bytes.
          var duration = sequence.Table.ClockSource.TimeFamily.ConvertToTicks((BKTimeSpan)(object)Value);
          size += StructExtensions.ToByteArray(duration, data, offset + size);
        }
        else
          size += StructExtensions.ToByteArray(Value, data, offset + size);
      }
      // The size returned is the number of bytes written, which is 8 + idSize + the value size, so
      // a caller can step to the next record.
      return size;
    }
  }
}
