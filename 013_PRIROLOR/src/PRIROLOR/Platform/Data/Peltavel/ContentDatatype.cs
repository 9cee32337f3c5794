namespace PRIROLOR.Platform.Data.Peltavel
{
  /// <summary>
  /// Symbolic representation of a data type
  /// </summary>
  public enum ContentDatatype
  {
    /// <summary>
    /// 32 Bit floating point type
    /// </summary>
    Single,
    /// <summary>
    /// 64 Bit floating point type
    /// </summary>
    Double,
    /// <summary>
    /// 32 Bit complex floating point type
    /// </summary>
    ComplexSingle,
    /// <summary>
    /// 64 Bit complex floating point type
    /// </summary>
    Complex,
    /// <summary>
    /// A 4-byte boolean
    /// </summary>
    Boolean,
    /// <summary>
    /// An unsigned byte
    /// </summary>
    Byte,
    /// <summary>
    /// A signed 16-bit (2 byte) integer
    /// </summary>
    Int16,
    /// <summary>
    /// A signed 32-bit (4 byte) integer
    /// </summary>
    Int32,
    /// <summary>
    /// A signed 64-bit (8 byte) integer
    /// </summary>
    Int64,
    /// <summary>
    /// A BKTimeSpan value enclosed in a struct with an additional boolean value
    /// </summary>
    BKTimeSpan,
    /// <summary>
    /// PRIROLOR::Platform::Data::FrontEnd::DataQuality enum
    /// </summary>
    DataQuality,
    /// <summary>
    /// A rotation in quaternion format
    /// </summary>
    Rotation,
    /// <summary>
    /// A boolean value attached to a marker value
    /// </summary>
    MarkerValueRecordBoolean,
    /// <summary>
    /// Special type used by the CanMessages
    /// </summary>
    RawCanMessage,
    /// <summary>
    /// Min and max value. Used by Peak and RPM
    /// </summary>
    MinMax,
    /// <summary>
    /// Represents a check value which can contain undefined, okay, warning, or alarm
    /// </summary>
    [Version(20190101)]
    ToleranceCurveCheckResult,
    /// <summary>
    /// A signed 32-bit (4 byte) integer with only 24 bits used for the value
    /// </summary>
    [Version(20190101)]
    Int24
  }
}
