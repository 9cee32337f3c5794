using System;
using System.Collections;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Untyped view of a run of elements inside a larger Array, starting at Offset. As an
    /// ICollection it also carries Count and CopyTo(Array, int) beside the segment-to-segment
    /// CopyTo below.
    /// </summary>
    public interface IDataSegment : ICollection
    {
        /// <summary>
        /// Gets the data type of the elements
        /// </summary>
        Type ElementType
        {
            get;
        }
        /// <summary>
        /// Gets the array containing the data segment
        /// </summary>
        Array Array
        {
            get;
        }
        /// <summary>
        /// Gets the offset into the Array to where the DataSegment starts
        /// </summary>
        Int32 Offset
        {
            get;
        }
        /// <summary>
        /// Gets the value
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        object GetValue(Int32 index);
        /// <summary>
        /// Sets the value
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        void SetValue(Int32 index, object value);

        /// <summary>
        /// Copies the contents of this DataSegment into the given DataSegment
        /// </summary>
        /// <param name="destination"></param>
        /// <param name="destinationIndex"></param>
        void CopyTo(IDataSegment destination, Int32 destinationIndex);
    }
}
