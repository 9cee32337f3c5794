/*
 * Numbers metadata value types 0 to 13. Unlike ContentDatatype it has no Byte, so from Int16
 * onward the numbers of the two enums differ.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
  public enum MetadataType
  {
    Single = 0,
    Double = 1,

    ComplexSingle = 2,
    Complex = 3,

    Boolean = 4,

    Int16 = 5,
    Int32 = 6,
    Int64 = 7,

    BKTimeSpan = 8,

    DateTime = 9,

    DataQuality = 10,

    Rotation = 11,

    MinMax = 12,

    String = 13
  }
}
