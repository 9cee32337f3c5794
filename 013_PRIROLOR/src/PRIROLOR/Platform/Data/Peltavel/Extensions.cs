using System;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// Provides a number of Helper methods to convert Enumeration types
    /// </summary>
    public static class ContentDatatypeHelpers
    {
        /// <summary>
        /// Converts a ContentDatatype typed variable into the actual .NET datatype.
        /// </summary>
        /// <param name="typeEnum">The contentdataype variable.</param>
        /// <returns>The correct .NET type.</returns>
        public static Type ToType(this ContentDatatype typeEnum)
        {
            // This mapping and ToContentDatatype must cover the same pairs, or a type will not
            // convert back. Int24 and the record types have their own codes here.
            switch(typeEnum)
            {
                case ContentDatatype.BKTimeSpan: return typeof(BKTimeSpan);
                case ContentDatatype.Complex: return typeof(Complex);
                case ContentDatatype.ComplexSingle: return typeof(ComplexSingle);
                case ContentDatatype.DataQuality: return typeof(DataQuality);
                case ContentDatatype.Double: return typeof(Double);
                case ContentDatatype.Byte: return typeof(Byte);
                case ContentDatatype.Int16: return typeof(Int16);
                case ContentDatatype.Int32: return typeof(Int32);
                case ContentDatatype.Int64: return typeof(Int64);
                case ContentDatatype.MinMax: return typeof(MinMax);
                case ContentDatatype.Rotation: return typeof(Rotation);
                case ContentDatatype.Single: return typeof(Single);
                case ContentDatatype.MarkerValueRecordBoolean: return typeof(MarkerValueRecordBoolean);
                case ContentDatatype.RawCanMessage: return typeof(RawCanMessage);
                case ContentDatatype.Int24: return typeof(Int24);
                case ContentDatatype.Boolean: return typeof(Boolean);
                case ContentDatatype.ToleranceCurveCheckResult: return typeof(ToleranceCurveCheckResult);
                // A code not listed above, including an undefined cast integer, throws instead of
                // returning a type.
                default: throw new ArgumentException("Unknown type", "typeEnum");
            }
        }

        /// <summary>
        /// Converts a .NET system type into a ContentDatatype variable.
        /// </summary>
        /// <param name="dataType">The .NET datatype to convert into ContentDatatype.</param>
        /// <returns>The corresponding content datatype of ContentDatatype.</returns>
        public static ContentDatatype ToContentDatatype(this Type dataType)
        {
          // Types are matched exactly, so a derived or nullable type is rejected with
          // ArgumentException.
          if(dataType == typeof(BKTimeSpan)) return ContentDatatype.BKTimeSpan;
          else if(dataType == typeof(Complex)) return ContentDatatype.Complex;
          else if(dataType == typeof(ComplexSingle)) return ContentDatatype.ComplexSingle;
          else if(dataType == typeof(DataQuality)) return ContentDatatype.DataQuality;
          else if(dataType == typeof(Double)) return ContentDatatype.Double;
          else if(dataType == typeof(Byte)) return ContentDatatype.Byte;
          else if(dataType == typeof(Int16)) return ContentDatatype.Int16;
          else if(dataType == typeof(Int32)) return ContentDatatype.Int32;
          else if(dataType == typeof(Int64)) return ContentDatatype.Int64;
          else if(dataType == typeof(MinMax)) return ContentDatatype.MinMax;
          else if(dataType == typeof(Rotation)) return ContentDatatype.Rotation;
          else if(dataType == typeof(RawCanMessage)) return ContentDatatype.RawCanMessage;
          else if(dataType == typeof(Single)) return ContentDatatype.Single;
          else if(dataType == typeof(MarkerValueRecordBoolean)) return ContentDatatype.MarkerValueRecordBoolean;
          else if(dataType == typeof(Int24)) return ContentDatatype.Int24;
          else if(dataType == typeof(Boolean)) return ContentDatatype.Boolean;
          else if(dataType == typeof(ToleranceCurveCheckResult)) return ContentDatatype.ToleranceCurveCheckResult;
          else throw new ArgumentException($"Type: {dataType.Name} is not a valid content datatype", "dataType");
        }
    }

  /// <summary>
  /// Extension methods to use together with StreamMode enum.
  /// </summary>
  public static class StreamModeExtensions
  {
    /// <summary>
    /// Checks if the streammode contains any of the flags indicating a file is opened for read access.
    /// </summary>
    /// <param name="streamMode">The streammode to verify.</param>
    /// <returns>True if the streammode contains read access.</returns>
    public static bool ForReading(this StreamMode streamMode)
    {
      // RandomModify counts as both reading and writing. The test uses equality, not flag bits, so
      // a combined value matches neither helper.
      return streamMode == StreamMode.SequentialRead || streamMode == StreamMode.RandomRead || streamMode == StreamMode.RandomModify;
    }

    /// <summary>
    /// Checks if the streammode contains any of the flags indicating a file is opened for write access.
    /// </summary>
    /// <param name="streamMode">The streammode to verify.</param>
    /// <returns>True if the streammode contains write access.</returns>
    public static bool ForWriting(this StreamMode streamMode)
    {
      // This uses the same exact-match rule as ForReading, with RandomModify as the shared mode.
      return streamMode == StreamMode.SequentialWrite || streamMode == StreamMode.RandomWrite || streamMode == StreamMode.RandomModify;
    }
  }

    /// <summary>
    /// Provides a number of Helper methods to convert Enumeration types
    /// </summary>
    public static class MetadataTypeHelpers
    {
        /// <summary>
        /// Converts a MetadataDatatype typed variable into the actual .NET datatype.
        /// </summary>
        /// <param name="typeEnum">The metadatatype type.</param>
        /// <returns>The corresponding .NET datatype.</returns>
        public static Type ToType(this MetadataType typeEnum)
        {
            // Metadata accepts DateTime and String but not Byte or Int24. This mapping differs
            // from the content mapping above.
            switch(typeEnum)
            {
                case MetadataType.BKTimeSpan: return typeof(BKTimeSpan);
                case MetadataType.Complex: return typeof(Complex);
                case MetadataType.ComplexSingle: return typeof(ComplexSingle);
                case MetadataType.DataQuality: return typeof(DataQuality);
                case MetadataType.DateTime: return typeof(DateTime);
                case MetadataType.Double: return typeof(Double);
                case MetadataType.Int16: return typeof(Int16);
                case MetadataType.Int32: return typeof(Int32);
                case MetadataType.Int64: return typeof(Int64);
                case MetadataType.MinMax: return typeof(MinMax);
                case MetadataType.Rotation: return typeof(Rotation);
                case MetadataType.Single: return typeof(Single);
                case MetadataType.String: return typeof(String);
                case MetadataType.Boolean: return typeof(Boolean);
                default: throw new ArgumentException("Unknown type", "typeEnum");
            }
        }

        /// <summary>
        /// Converts a .NET system type into a MetadataType variable.
        /// </summary>
        /// <param name="metadataType">The system datatype to convert into a Metadatatype variable.</param>
        /// <returns>The corresponding metadatatype.</returns>
        public static MetadataType ToMetadataType(this Type metadataType)
        {
            // This must stay the exact inverse of ToType above.
            if(metadataType == typeof(BKTimeSpan)) return MetadataType.BKTimeSpan;
            else if(metadataType == typeof(Complex)) return MetadataType.Complex;
            else if(metadataType == typeof(ComplexSingle)) return MetadataType.ComplexSingle;
            else if(metadataType == typeof(DataQuality)) return MetadataType.DataQuality;
            else if(metadataType == typeof(DateTime)) return MetadataType.DateTime;
            else if(metadataType == typeof(Double)) return MetadataType.Double;
            else if(metadataType == typeof(Int16)) return MetadataType.Int16;
            else if(metadataType == typeof(Int32)) return MetadataType.Int32;
            else if(metadataType == typeof(Int64)) return MetadataType.Int64;
            else if(metadataType == typeof(MinMax)) return MetadataType.MinMax;
            else if(metadataType == typeof(Rotation)) return MetadataType.Rotation;
            else if(metadataType == typeof(Single)) return MetadataType.Single;
            else if(metadataType == typeof(String)) return MetadataType.String;
            else if(metadataType == typeof(Boolean)) return MetadataType.Boolean;
            else throw new ArgumentException($"Type: {metadataType.Name} is not a valid metadata type", "metadataType");
        }
    }

    /// <summary>
    /// The texts of a Dof direction and sense in the Signal XML, read back by Signal's parser
    /// (e.g. "RX" and "+").
    /// </summary>
    /// <summary>
    /// Provides typed look-up of metadata values
    /// </summary>
    public static class MetadataCollectionExtensions
    {
        /// <summary>
        /// Gets the value of the item with the given name, or the default of T when there is no such item or its value is not a T.
        /// </summary>
        public static T GetValueByKey<T>(this IMetadataCollection metadata, string key)
        {
            return metadata.Contains(key) && metadata[key].Value is T value ? value : default;
        }
    }

    public static class DofExtensions
    {
        public static string ToText(this DofDirection direction)
        {
            return direction >= DofDirection.Scalar && direction < DofDirection.Last ? direction.ToString() : string.Empty;
        }

        public static string ToText(this DofSense sense)
        {
            return sense == DofSense.Plus ? "+" : sense == DofSense.Minus ? "-" : string.Empty;
        }
    }
}
