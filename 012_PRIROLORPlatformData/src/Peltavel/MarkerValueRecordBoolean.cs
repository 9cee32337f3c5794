using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// A simple boolean marker type
    /// Holds a boolean value, a part number and an annotation text
    /// </summary>
    public struct MarkerValueRecordBoolean : IByteConverter<MarkerValueRecordBoolean>, IEquatable<MarkerValueRecordBoolean>, IComparable, IComparable<MarkerValueRecordBoolean>
    {
        /// <summary>
        /// Maximum number of characters to be stored
        /// </summary>
        public static int MaxAnnotationTextLength = 80;
        /// <summary>
        /// The 10 bytes are a 1-byte bool, a 4-byte int and a 2-byte short, with the annotation
        /// starting right after them.
        /// </summary>
        private const int m_sizeWithoutAnnotationText = 10; // Marshalled size of Value + Part Number + AnnotationText length

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="value">Value</param>
        /// <param name="annotationText">Annotation Text</param>
        public MarkerValueRecordBoolean(bool value, string annotationText = "")
        {
            Value = value;
            AnnotationText = annotationText;
            // New markers get part number -1 until it is set; CreateFromBytes overwrites it with
            // the value it reads.
            PartNumber = -1;
        }


        /// <summary>
        /// Marker value
        /// </summary>
        public bool Value
        {
            get;
        }

        /// <summary>
        /// Annotation Text
        /// </summary>
        public string AnnotationText
        {
            get;
        }
        /// <summary>
        /// Part number. -1 for records created by MX 2.1. For newer records will correspond to the index of the concatenated record 
        /// </summary>
        public int PartNumber
        {
            get;
            set;
        }

        #region Implementation of IByteConverter
        /// <summary>
        /// Create a MarkerValueRecordBoolean from a byte array
        /// </summary>
        /// <param name="bytes">Bytes</param>
        /// <param name="offset"></param>
        /// <param name="byteCount"></param>
        /// <returns>new MarkerValueRecordBoolean</returns>
        public MarkerValueRecordBoolean CreateFromBytes(byte[] bytes, int offset, int byteCount)
        {
            // The fields are read back to back at offsets 0, 1 and 5 with no padding, matching
            // what ToBytes writes.
            var value = bytes.ToStruct<bool>(offset);
            var partNumber = bytes.ToStruct<int>(offset + Marshal.SizeOf<bool>());
            var annotationLength = bytes.ToStruct<short>(offset + Marshal.SizeOf<bool>() + Marshal.SizeOf<int>());
            
            string annotationText = null;
            // A negative length, which ToBytes writes for a null annotation, gives back a null
            // AnnotationText; 0 gives an empty string.
            if(annotationLength>=0) {
                byte[] annotationBytes = new byte[annotationLength];
                Array.Copy(bytes, offset + m_sizeWithoutAnnotationText, annotationBytes, 0, annotationLength);
                annotationText = new string(Encoding.UTF8.GetChars(annotationBytes));
            }
            return new MarkerValueRecordBoolean(value, annotationText ){ PartNumber=partNumber};
        }

        /// <summary>
        /// Convert this struct to a byte array
        /// </summary>
        /// <param name="bytes">Byte array to be populated</param>
        /// <param name="offset">Offset in the byte array for the serialized data</param>
        /// <param name="recordSize">Record size - total bytes of serialized data that are allowed to be used</param>
        /// <returns>How many bytes have been populated</returns>
        public int ToBytes(MarkerValueRecordBoolean value, byte[] bytes, int offset, int recordSize)
		{
			// For example, a record size of 90 leaves 80 bytes for the UTF-8 annotation text.
			int availableAnnotationBytes = recordSize - m_sizeWithoutAnnotationText; // we can use recordSize-m_sizeWithoutAnnotationText bytes to save the annotation
			if(availableAnnotationBytes <= 0)
                throw new ArgumentException(string.Format("The record size '{0}' is too small to store any Annotation Text",recordSize));
            // The length is written as -1 for a null annotation and as 0 for an empty one, so the
            // two can be told apart when reading back.
            int sourceBytes = (AnnotationText == null) ? -1 : 0;
            int sourceChars = 0;

            char[] source = null;
            if (!String.IsNullOrEmpty(AnnotationText))
            {
                source = AnnotationText.ToCharArray();
                sourceChars = source.Length;
                // Characters are dropped from the end until the UTF-8 encoding fits, so a long
                // text is truncated by character, never in the middle of a multi-byte sequence
                // within a char.
                while (sourceChars > 0 && Encoding.UTF8.GetByteCount(source, 0, sourceChars) > availableAnnotationBytes)
                    sourceChars--;
                sourceBytes = Encoding.UTF8.GetByteCount(source, 0, sourceChars);
            }
            // The byte count fits in a short only while the available annotation space is at most
            // 32767 bytes.
            short sourceBytesShort = (short)sourceBytes;

            // The bool written here comes from the value parameter, while PartNumber and the
            // annotation come from this instance; ConvertToByteArray passes the same element as
            // both.
            value.ToByteArray(bytes, offset);
            PartNumber.ToByteArray(bytes, offset + Marshal.SizeOf<bool>());
            sourceBytesShort.ToByteArray(bytes, offset + Marshal.SizeOf<bool>() + Marshal.SizeOf<int>());

			if(sourceBytes>0)
			{
				var srcBytes = Encoding.UTF8.GetBytes(source, 0, sourceChars); // Note: we do this in two steps to avoid allocating more bytes than we actually need
				Array.Copy(srcBytes, 0, bytes, offset + m_sizeWithoutAnnotationText, sourceBytes);
			}

		    // The full record size is reported as used, even when the annotation is shorter; the
		    // remaining bytes are left as they were.
		    return recordSize;
        }

        /// <summary>
        /// Convert an array of bytes to an array of this struct
        /// </summary>
        /// <param name="structSize">Struct size to use (if different from sizeof() MarkerValueRecordBoolean</param>
        /// <param name="source">Source</param>
        /// <param name="sourceOffset">Source offset</param>
        /// <param name="byteCount">Byte count</param>
        /// <param name="destination">Destination</param>
        /// <param name="destinationOffset">Destination offset</param>
        /// <returns>How many elements of type <see cref="MarkerValueRecordBoolean"/> were copied into the destination array</returns>
        public int ConvertToStructArray(int structSize, byte[] source, int sourceOffset, int byteCount, MarkerValueRecordBoolean[] destination, int destinationOffset = 0)
        {
            // Any remainder shorter than structSize at the end of the range is ignored.
            int count = byteCount / structSize;
            for(int i = 0; i < count; i++)
                destination[destinationOffset + i] = new MarkerValueRecordBoolean().CreateFromBytes(source, sourceOffset + i * structSize, structSize);
            return count;
        }
        /// <summary>
        /// Convert an array of structs of type <see cref="MarkerValueRecordBoolean"/> to an array of bytes
        /// </summary>
        /// <param name="structSize">Struct size to use (if different from sizeof() MarkerValueRecordBoolean</param>
        /// <param name="source">Source</param>
        /// <param name="sourceOffset">Source offset</param>
        /// <param name="count">Count</param>
        /// <param name="destination">Destination</param>
        /// <param name="destinationOffset">Destination offset</param>
        /// <returns></returns>
        public int ConvertToByteArray(int structSize, MarkerValueRecordBoolean[] source, int sourceOffset, int count, byte[] destination, int destinationOffset = 0)
        {
            for(int i = 0; i < count; i++)
                source[sourceOffset + i].ToBytes(source[sourceOffset + i], destination, destinationOffset + i * structSize, structSize);
            return count;
        }
        #endregion

        #region Implementation of IEquatable<MarkerValueRecordBoolean> and IComparable

        public bool Equals(MarkerValueRecordBoolean other)
        {
            if(!Value.Equals(other.Value))
                return false;
            // The annotation is compared with the culture-sensitive string.Compare, which treats
            // null as less than any other string.
            if(string.Compare(AnnotationText, other.AnnotationText) != 0)
                return false;
            if(PartNumber != other.PartNumber)
                return false;
            return true;
        }

        /// <summary>
        /// Compare to another object
        /// </summary>
        /// <param name="obj">Object to be compared to</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            if(obj==null || !(obj is MarkerValueRecordBoolean))
                throw new ArgumentException("Object is not a MarkerValueRecordBoolean", nameof(obj));
            return CompareTo((MarkerValueRecordBoolean)obj);
        }
        /// <summary>
        /// Compare to another <see cref="MarkerValueRecordBoolean"/>
        /// </summary>
        /// <param name="other">Object to be compared to</param>
        /// <returns></returns>
        public int CompareTo(MarkerValueRecordBoolean other)
        {
            // Ordering is by value first, then part number, then annotation text.
            int result = Value.CompareTo(other.Value);
            if(result != 0)
                return result;
            result = PartNumber.CompareTo(other.PartNumber);
            if(result != 0)
                return result;
            result = string.Compare(AnnotationText, other.AnnotationText);
            return result;
        }
        #endregion
    }
}
