using System;

namespace PRIROLOR.Platform.Data
{
    public class Slice
    {
        private int m_stride;
        private int m_first;
        private int m_last;
        private SlicePosition m_firstPosition;
        private SlicePosition m_lastPosition;

        /// <summary>
        /// Represents a slice over the whole collection, starting with the first
        /// element for a positive stride and with the last element for a negative one
        /// </summary>
        public Slice(int stride)
            : this(0, stride > 0 ? SlicePosition.AfterStart : SlicePosition.BeforeEnd,
            0, stride > 0 ? SlicePosition.BeforeEnd : SlicePosition.AfterStart,
            stride)
        {
        }

        /// <summary>
        /// Represents a slice that contains elements starting with
        /// index [first] and doesn't exceed [maxLength] elements
        /// </summary>
        public Slice(int first, int maxLength)
            : this(first, maxLength, 1)
        {
        }

        /// <summary>
        /// Represents a slice that contains elements starting with
        /// index [first] and doesn't exceed [maxLength] elements
        /// </summary>
        public Slice(int first, int maxLength, int stride)
            : this(first, SlicePosition.AfterStart,
            first + stride * (maxLength - 1), SlicePosition.AfterStart, stride)
        {
        }

        /// <summary>
        /// Represents a slice from [first] to [last], each counted from the start
        /// or from the end of the collection as given by its position
        /// </summary>
        public Slice(int first, SlicePosition firstPosition, int last, SlicePosition lastPosition,
            int stride)
        {
            // first and last must not be negative. Their direction comes from the position enums,
            // not from the sign.
            if (first < 0)
                throw new ArgumentOutOfRangeException("first", "Index cannot be negative");
            if (last < 0)
                throw new ArgumentOutOfRangeException("last", "Index cannot be negative");
            if (stride == 0)
                throw new ArgumentOutOfRangeException("stride", "Stride cannot be 0");
            // When both ends are counted from the same side, the stride must move from first
            // toward last. first == last is allowed with any stride.
            if (firstPosition == SlicePosition.AfterStart && lastPosition == SlicePosition.AfterStart
                && Math.Sign(last - first) != Math.Sign(stride) && first != last)
                throw new ArgumentException("The sign of 'stride' does not match 'first' and 'last'");
            if (firstPosition == SlicePosition.BeforeEnd && lastPosition == SlicePosition.BeforeEnd
                && Math.Sign(first - last) != Math.Sign(stride) && first != last)
                throw new ArgumentException("The sign of 'stride' does not match 'first' and 'last'");

            m_firstPosition = firstPosition;
            m_lastPosition = lastPosition;
            m_first = first;
            m_last = last;
            m_stride = stride;
        }

        /// <summary>
        /// Represents a slice containing every element starting from the first
        /// element, taking every element along the way
        /// </summary>
        public static Slice All
        {
            get
            {
                return new Slice(1);
            }
        }
        /// <summary>
        /// Represents a slice containing every element starting from the last
        /// element, taking every element along the way
        /// </summary>
        public static Slice ReverseAll
        {
            get
            {
                return new Slice(-1);
            }
        }

        /// <summary>
        /// Returns the index of the first element in the slice.
        /// [elements] is assumed to be the number of elements in the collection
        /// Will return -1 if no elements are found.
        /// </summary>
        public int First(int elements)
        {
            // An empty collection has no first element, which makes Length return 0.
            if (elements == 0)
                return -1;
            else if (elements < 0)
                throw new ArgumentOutOfRangeException("elements", "Cannot be negative");

            //Get the absolute index
            int index = AbsoluteIndex(elements, m_first, m_firstPosition);
            int last = AbsoluteIndex(elements, m_last, m_lastPosition);

            if (index < elements && index >= 0 && !(index > last && m_stride > 0) &&
                !(index < last && m_stride < 0))
                return index;

            // This steps an out-of-range start back into range along the stride. The result may
            // still lie beyond last, so it is checked again below.
            while ((index < 0 && m_stride > 0) || (index >= elements && m_stride < 0))
                index += m_stride;

            // Make sure that it doesn't fall outside of the "last" boundary
            // A start that stepped past last means the slice is empty.
            if (index < 0 || index >= elements || index > last && m_stride > 0 ||
                index < last && m_stride < 0)
                return -1;

            return index;
        }

        /// <summary>
        /// Returns the index of the last element in the slice.
        /// [elements] is assumed to be the number of elements in the collection
        /// Will return -1 if no elements are found.
        /// </summary>
        public int Last(int elements)
        {
            if (elements == 0)
                return -1;
            else if (elements < 0)
                throw new ArgumentOutOfRangeException("elements", "Cannot be negative");

            int last = AbsoluteIndex(elements, m_last, m_lastPosition);

            // Simple out of bounds check
            if ((last < 0 && m_stride > 0) || (last >= elements && m_stride < 0))
                return -1;

            int first = First(elements);
            if (first == -1 || (last < first && m_stride > 0) || (last > first && m_stride < 0))
                return -1;

            // Round up/down to nearest stride
            if (m_stride > 0)
            {
                // A last beyond the collection is clamped before rounding, so the result is a
                // reachable stride step.
                if (last >= elements)
                    last = elements - 1;

                // This rounds down to a multiple of the stride from first. For example, first 1,
                // last 8, stride 3 gives 7.
                return first + ((last - first) / m_stride) * m_stride;
            }
            else
            {
                if (last < 0)
                    last = 0;

                // This is the mirror case for a negative stride. For example, first 9, last 2,
                // stride -3 gives 3.
                return first - ((first - last) / (-m_stride)) * (-m_stride);
            }
        }

        /// <summary>
        /// Returns the number of elements in the slice.
        /// [elements] is assumed to be the number of elements in the collection
        /// </summary>
        public int Length(int elements)
        {
            if (elements < 0)
                throw new ArgumentOutOfRangeException("elements", "Cannot be negative");

            int first = First(elements);
            int last = Last(elements);

            if (first == -1 || last == -1)
                return 0;

            // For example, first 1, last 7, stride 3 gives (6 / 3) + 1 = 3 elements. For a
            // negative stride, both the difference and the stride are negative, so the result is
            // still positive.
            return ((last - first) / m_stride) + 1;

        }

        public int Stride
        {
            get
            {
                return m_stride;
            }
        }

        private static int AbsoluteIndex(int elements, int relativeIndex, SlicePosition position)
        {
            int index = relativeIndex;
            // BeforeEnd counts back from the last element, so 0 means elements - 1.
            if (position == SlicePosition.BeforeEnd)
                index = elements - relativeIndex - 1;

            return index;
        }
    }
}
