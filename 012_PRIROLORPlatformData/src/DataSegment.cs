/*
 * Provides a typed, fixed-size list view over a window of an array, backed by an ArraySegment,
 * plus a factory that builds such a view when the element type is only known at run time. Every
 * index taken by the view's members is relative to the window's start and is shifted by Offset
 * before the underlying array is touched, so reads and writes go straight to the shared array and
 * are visible to every view over it. The factory boxes a default view and fills it once through
 * the internal SetArraySegment, which refuses a second call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace PRIROLOR.Platform.Data
{
    public static class DataSegment
    {
        /// <summary>
        /// Builds the view by reflection: closes DataSegment&lt;&gt; over the array's element type,
        /// creates a default, empty instance that is already boxed as IDataSegment, then fills that
        /// box through SetArraySegment. Invoking on the box is what makes the assignment stick;
        /// invoking on an unboxed copy would leave the returned value empty.
        /// </summary>
        public static IDataSegment Create(Array array, int offset, int count)
        {
            if (array == null)
                throw new ArgumentNullException("array");

            Type elementType = array.GetType().GetElementType();

            if (elementType == null)
                throw new ArgumentException("Must be an array type", "array");

            // Fails with ArgumentException when the element type does not implement IEquatable of
            // itself, because that is the struct's generic constraint.
            Type memType = typeof (DataSegment<>).MakeGenericType(new Type[] {elementType});

            IDataSegment returnValue = (IDataSegment) Activator.CreateInstance(memType);

            MethodInfo minfo = memType.GetMethod("SetArraySegment",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // Exceptions thrown inside SetArraySegment, such as an ArraySegment rejecting an
            // offset and count that run past the array, reach the caller wrapped in
            // TargetInvocationException.
            minfo.Invoke(returnValue, new object[] {array, offset, count});

            return returnValue;
        }

        /// <summary>
        /// Allocates a fresh array of default values and wraps a window of it; for example
        /// Create(typeof(float), 10, 2, 5) views indices 2 through 6 of a new ten-element float
        /// array.
        /// </summary>
        public static IDataSegment Create(Type elementType, int arraySize, int offset, int count)
        {
            Array arr = Array.CreateInstance(elementType, arraySize);

            return Create(arr, offset, count);
        }
    }

    /// <summary>
    /// A struct that presents a ArraySegment in an accessible way, 
    /// giving access to its underliyng array and giving the opportunity
    /// to get and set values on the underlying array directly
    /// </summary>
    public struct DataSegment<T> : IDataSegment,
                                   ICollection,
                                   IList<T>,
                                   ICollection<T>,
                                   IEnumerable<T>,
                                   IEquatable<DataSegment<T>>,
                                   IList
        where T : IEquatable<T>
    {
        /// <summary>
        /// The only state: a struct copy of the view shares the same array reference, so writes
        /// through one copy show in all of them.
        /// </summary>
        private ArraySegment<T> m_segment;



        /// <summary>
        /// Walks absolute array indices from Offset up to Offset plus Count, reading the live array
        /// at each step rather than a copy of its contents.
        /// </summary>
        internal class Enumerator: IEnumerator<T>
        {
            private DataSegment<T> accessor;
            private int startIndex;
            private int endIndex;

            private int currentIndex;



            internal Enumerator(DataSegment<T> arrayAccessor)
            {

                accessor = arrayAccessor;

                startIndex = arrayAccessor.Offset;
                endIndex = arrayAccessor.Offset + arrayAccessor.Count;

                // Starts one before the window so the first MoveNext lands on its first element;
                // with Offset 3 and Count 2 the index goes 2, then 3 and 4 (true), then 5 (false).
                currentIndex = startIndex - 1;
            }

            #region IEnumerator<T> Members

            public T Current
            {
                get
                {
                    // Throws before the first MoveNext and after the last one, and always for an
                    // empty window, where both bounds are equal.
                    if (currentIndex < startIndex || currentIndex >= endIndex)
                        throw new InvalidOperationException("Enumerator is out of range");

                    return accessor.Array[currentIndex];
                }
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

            #endregion

            #region IEnumerator Members

            object IEnumerator.Current
            {
                get { return this.Current; }
            }

            bool IEnumerator.MoveNext()
            {
                // Stops incrementing at endIndex, so calls after the end keep returning false
                // without moving further.
                if (currentIndex < endIndex)
                {
                    currentIndex++;
                    return currentIndex < endIndex;
                }
                else
                    return false;
            }

            void IEnumerator.Reset()
            {
                currentIndex = startIndex - 1;
            }

            #endregion
        }

        #region Constructors

        /// <summary>
        /// Constructs a new DataSegment
        /// </summary>
        /// <param name="array">array that this DataSegment gives access to</param>
        /// <param name="offset">the offset within the array</param>
        /// <param name="length">the length of this DataSegment</param>
        public DataSegment(T[] array, int offset, int length)
            : this(new ArraySegment<T>(array, offset, length))
        {
        }

        /// <summary>
        /// Constructs a new DataSegment wrapping an ArraySegment
        /// </summary>
        /// <param name="segment">the ArraySegment to wrap</param>
        public DataSegment(ArraySegment<T> segment)
        {
            m_segment = segment;
        }

        /// <summary>
        /// Constructs a new DataSegment
        /// </summary>
        /// <param name="segment">the original ArraySegment to use as basis</param>
        /// <param name="offset">the offset relative to the original ArraySegments offset</param>
        /// <param name="length">the length of this DataSegment</param>
        public DataSegment(ArraySegment<T> segment, int offset, int length)
            : this(new ArraySegment<T>(segment.Array, segment.Offset + offset, length))
        {
        }
        #endregion

        #region Casting from/to ArraySegment
        /// <summary>
        /// Implicit casting from DataSegment to ArraySegment
        /// </summary>
        /// <param name="dataSegment">a DataSegment</param>
        /// <returns>an ArraySegment</returns>
        public static implicit operator ArraySegment<T>(DataSegment<T> dataSegment)
        {
            return dataSegment.m_segment;
        }

        /// <summary>
        /// Implicit casting from ArraySegment to DataSegment
        /// </summary>
        /// <param name="arraySegment">an ArraySegment</param>
        /// <returns>a DataSegment</returns>
        public static implicit operator DataSegment<T>(ArraySegment<T> arraySegment)
        {
            return new DataSegment<T>(arraySegment);
        }
        #endregion

        #region Comparing
        /// <summary>
        /// Compares the wrapped ArraySegments, meaning the same array reference, offset and count;
        /// two views with equal element values over different arrays are not equal.
        /// </summary>
        public static bool operator ==(DataSegment<T> operand1, DataSegment<T> operand2)
        {
            return operand1.m_segment == operand2.m_segment;
        }

        public static bool operator !=(DataSegment<T> operand1, DataSegment<T> operand2)
        {
            return operand1.m_segment != operand2.m_segment;
        }

        public override bool Equals(object obj)
        {
            if (obj is DataSegment<T>)
                return Equals((DataSegment<T>)obj);
            else
                return false;
        }

        public override int GetHashCode()
        {
            return m_segment.GetHashCode();
        }
        #endregion
        #region DataSegment Members

        /// <summary>
        /// Returns the original array which this accessor is accessing
        /// </summary>
        public T[] Array
        {
            // Returns the whole underlying array, including elements outside this window.
            get { return m_segment.Array; }
        }

        /// <summary>
        /// Returns to offset of this accessor's segment  
        /// </summary>
        public int Offset
        {
            get { return m_segment.Offset; }
        }

        /// <summary>
        /// Returns the value on the given index of the underlying array
        /// </summary>
        /// <param name="index">an index that are within 
        /// the range of the offset and length of this accessor</param>
        /// <returns>a value</returns>
        public T GetValue(int index)
        {
            // Index 0 maps to Array[Offset]; with Offset 4 and Count 3, GetValue(2) reads Array[6]
            // and GetValue(3) throws.
            if (index < 0 || index >= m_segment.Count)
                throw new ArgumentOutOfRangeException("index");

            return m_segment.Array[index + m_segment.Offset];
        }

        /// <summary>
        /// Sets the value of the given index of the underlying array
        /// </summary>
        /// <param name="index">an index that are within 
        /// the range of the offset and length of this accessor</param>
        public void SetValue(int index, T value)
        {
            if (index < 0 || index >= m_segment.Count)
                throw new ArgumentOutOfRangeException("index");

            // Writes into the shared array, so every view or array reference that covers this slot
            // sees the new value.
            m_segment.Array[index + m_segment.Offset] = value;
        }

        /// <summary>
        /// Performs an efficient copy of the contents defined by
        /// this accessor into another instance of a DataSegment
        /// </summary>
        /// <param name="destination">instance to copy to</param>
        /// <param name="destinationIndex">offset within the underlying array
        /// of the destination</param>
        public void CopyTo(DataSegment<T> destination, int destinationIndex)
        {
            // destinationIndex is relative to the destination window; copying 4 elements into a
            // destination of Count 10 at index 7 throws because only 3 slots remain.
            if (this.m_segment.Count > (destination.Count) - destinationIndex)
                throw new ArgumentException("Not enough space in destination");

            Copy(this, 0, destination, destinationIndex, this.m_segment.Count);
        }

        #endregion

        #region IDataSegment Members


        Type IDataSegment.ElementType
        {
            get
            {
                return typeof (T);
            }
        }

        Array IDataSegment.Array
        {
            get
            {
                return this.Array;
            }
        }

        object IDataSegment.GetValue(int index)
        {
            return this.GetValue(index);
        }

        void IDataSegment.SetValue(int index, object value)
        {
            // A value that does not cast to T throws before anything is written.
            this.SetValue(index, (T)value);
        }

        void IDataSegment.CopyTo(IDataSegment destination, int destinationIndex)
        {
            

            if (destination == null)
                throw new ArgumentNullException("destination");

            // Requires the destination's element type to equal T exactly; a base or derived
            // element type is rejected.
            if (destination.ElementType != typeof (T))
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Destination array type is {0}, must be {1}", destination.ElementType, typeof(T)));

            if (this.m_segment.Count > destination.Count - destinationIndex)
                throw new ArgumentException("Not enough space in destination");

            // Works on the raw arrays because the destination is only known through IDataSegment;
            // its Offset shifts destinationIndex into absolute array coordinates.
            System.Array.Copy(this.m_segment.Array, this.m_segment.Offset, destination.Array, destination.Offset + destinationIndex, this.m_segment.Count);
        }
        #endregion

        #region IList<T> Members

        /// <summary>
        /// Returns the position within the window, not within the array, using item.Equals from the
        /// IEquatable constraint; for a window {5, 7, 9} starting at array index 2, IndexOf(9) is
        /// 2.
        /// </summary>
        public int IndexOf(T item)
        {
            for (int i = 0; i < this.m_segment.Count; i++)
                if (item.Equals(this.m_segment.Array[i + this.m_segment.Offset]))
                    return i;
            return -1;
        }

        /// <summary>
        /// Insert, RemoveAt, Add, Clear and Remove all throw NotSupportedException, because the
        /// window's length is fixed by the ArraySegment it wraps.
        /// </summary>
        void IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        void IList<T>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Bounds checking and the Offset shift come from GetValue and SetValue.
        /// </summary>
        public T this[int index]
        {
            get
            {
                return this.GetValue(index);
            }
            set
            {
                this.SetValue(index, value);
            }
        }

        #endregion

        #region ICollection<T> Members

        void ICollection<T>.Add(T item)
        {
            throw new NotSupportedException();
        }

        void ICollection<T>.Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(T item)
        {
            return this.IndexOf(item) >= 0;
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Copies the whole window into array starting at arrayIndex; range checks on the
            // destination are left to Array.Copy.
            System.Array.Copy(this.m_segment.Array, this.m_segment.Offset, array, arrayIndex, this.m_segment.Count);
        }

        public int Count
        {
            get { return this.m_segment.Count; }
        }

        /// <summary>
        /// Elements can be overwritten even though the size is fixed, so the collection does not
        /// report itself read-only.
        /// </summary>
        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            // Each call returns a new class-based enumerator, so every enumeration allocates.
            return new Enumerator(this);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

        #endregion

        #region IList Members

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            // Casts value to T first, so an object of another type throws instead of returning
            // false.
            return this.IndexOf((T)value) >= 0;
        }

        int IList.IndexOf(object value)
        {
            return this.IndexOf((T)value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        bool IList.IsFixedSize
        {
            get { return true; }
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        object IList.this[int index]
        {
            get
            {
                return this.GetValue(index);
            }
            set
            {
                this.SetValue(index, (T)value);
            }
        }

        #endregion

        #region ICollection Members

        void ICollection.CopyTo(Array array, int index)
        {
            System.Array.Copy(this.m_segment.Array, this.m_segment.Offset, array, index, this.m_segment.Count);
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return this; }
        }

        #endregion
        #region IEquatable<DataSegment<T>> Members

        public bool Equals(DataSegment<T> other)
        {
            // Same rule as ==: the same array reference with equal offset and count.
            return this.m_segment.Equals(other.m_segment);
        }

        #endregion

        #region Static Methods

        public static void Copy(DataSegment<T> source, DataSegment<T> destination, int length)
        {
            Copy(source, 0, destination, 0, length);
        }

        public static void Copy(DataSegment<T> source, int sourceIndex, DataSegment<T> destination, int destinationIndex, int length)
        {
            // Both indices are relative to their windows; for example source Count 5 with
            // sourceIndex 2 leaves 3 elements, so length 4 throws. Overlapping windows on one
            // array are handled by Array.Copy.
            if (length > source.Count - sourceIndex || length > destination.Count - destinationIndex)
                throw new ArgumentException("length is larger than number of elements in source or destination");

            System.Array.Copy(source.Array, source.Offset + sourceIndex, destination.Array, destination.Offset + destinationIndex, length);
        }

        /// <summary>
        /// Casts a DataSegment to an ArraySegment
        /// </summary>
        /// <param name="dataSegment">a data segment to cast</param>
        /// <returns>an ArraySegment</returns>
        public static ArraySegment<T> ToArraySegment(DataSegment<T> dataSegment)
        {
            return dataSegment;
        }

        #endregion

        /// <summary>
        /// Only a default view, whose ArraySegment has a null array, can be filled;
        /// DataSegment.Create calls this by reflection on a boxed instance. The cast throws if the
        /// array cannot be cast to T[].
        /// </summary>
        internal void SetArraySegment(Array array, int offset, int length)
        {
            if (m_segment.Array != null)
                throw new InvalidOperationException("Array can only be set once, the struct is immutable");


            T[] asType = (T[])array;

            this.m_segment = new ArraySegment<T>(asType, offset, length);
        }
    }
}
