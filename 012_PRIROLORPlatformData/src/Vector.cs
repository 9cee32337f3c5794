/*
 * Wraps a T array as a fixed-length vector view defined by an offset, a count and a stride, so
 * element i lives at array[ArrayOffset + i*Stride]. Constructors, slices and shallow copies share
 * the caller's array without copying it, so a write through any view reaches every other view of
 * that array. DeepCopy and DeepenThisCopy end that sharing by copying into a fresh contiguous
 * array. Apply overloads write into a new or supplied result vector, while Transform overloads
 * overwrite this vector and return it. The Ipp-delegate overloads need contiguous ArraySegments,
 * so strided inputs and outputs are staged through temporary arrays and copied back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;

namespace PRIROLOR.Platform.Data
{
    public class Vector<T> : VectorBase, IVector, IVector<T>
    {
        /// <summary>
        /// Backing store, possibly shared with other vectors built over the same array; the element
        /// at index i is m_dataArray[ArrayOffset + i*Stride].
        /// </summary>
        internal T[] m_dataArray;
        /// <summary>
        /// True only when stride is 1 and offset is 0, which lets the accessors index m_dataArray
        /// directly. It must be recomputed whenever Stride or ArrayOffset change, as the DataBlock
        /// setter and DeepenThisCopyProtected do.
        /// </summary>
        bool m_simpleUse;

        /// <summary>
        /// Allocates a new zero-initialised array of the given length, contiguous from index 0.
        /// </summary>
        public Vector(int count)
            : this(new T[count])
        {
        }

        /// <summary>
        /// Wraps the caller's array without copying it and covers all of its elements.
        /// </summary>
        public Vector(T[] data) : this(data, data.Length, 0, 1) { }
        public Vector(T[] data, int count, int offset) : this(data, count, offset, 1) { }
        public Vector(ArraySegment<T> data) : this(data.Array, data.Count, data.Offset, 1) { }
        public Vector(ArraySegment<T> data, int count) : this(data.Array, count, data.Offset, 1) { }
        /// <summary>
        /// The argument order here is count, stride, offset, unlike the T[] overload below, which
        /// takes offset before stride; the segment's own Offset is added to the given offset.
        /// </summary>
        public Vector(ArraySegment<T> data, int count, int stride, int offset)
            : this(data.Array, count, offset + data.Offset, stride)
        { }

        /// <summary>
        /// Stores the arguments as given. The caller must keep offset + (count - 1) * stride inside
        /// data, because nothing is checked here.
        /// </summary>
        public Vector(T[] data, int count, int offset, int stride)
        {
            m_dataArray = data;
            Count = count;
            Stride = stride;
            ArrayOffset = offset;
            m_simpleUse = (stride == 1) && (offset == 0);
        }

        /// <summary>
        /// The getter returns a typed view over the same array, so writing through it changes this
        /// vector. The setter copies value's elements into the sliced positions.
        /// </summary>
        public new IVector<T> this[Slice slice]
        {
            get
            {
                return GetSliceProtected(slice) as IVector<T>;
            }
            set
            {
                SetSliceProtected(slice, value);
            }
        }

        public new IVector<T> ShallowCopy()
        {
            return ShallowCopyProtected() as IVector<T>;
        }

        /// <summary>
        /// Goes through the base class's DeepCopyProtected, which shallow-copies and then deepens,
        /// giving a contiguous copy of only the Count viewed elements.
        /// </summary>
        public IVector<T> DeepCopy()
        {
            return DeepCopyProtected() as IVector<T>;
        }

        public new IVector<T> DeepCopy(IList<int> indices)
        {
            return DeepCopyProtected(indices) as IVector<T>;
        }

        /// <summary>
        /// Replaces this vector's own backing array with a contiguous copy and returns this same
        /// instance, not a new one.
        /// </summary>
        public new IVector<T> DeepenThisCopy()
        {
            return DeepenThisCopyProtected() as IVector<T>;
        }

        /// <summary>
        /// When result is null a new vector of Count elements is created. A supplied result may be
        /// longer than this vector, and only its first Count elements are written. A
        /// Vector&lt;TOut&gt; result is filled through SetValueNoCheck, and any other
        /// IVector&lt;TOut&gt; through its indexer.
        /// </summary>
        virtual public IVector<TOut> Apply<TOut>(ElementFunction<T, TOut> unaryFunction, IVector<TOut> result)
        {
            Vector<TOut> r = result as Vector<TOut>;

            if (result == null)
                r = new Vector<TOut>(Count);
            else if (Count > result.Count)
                throw new ArgumentException(string.Format("Count of result vector ({0}) must be equal to or larger than Count of this vector ({1})", result.Count, Count), "result");

            if (r != null)
            {
                for (int i = 0; i < Count; i++) 
                { 
                    TOut val = unaryFunction.Invoke(GetValueNoCheck(i));
                    r.SetValueNoCheck(i, val);
                }

                return r;
            }
            else
            {
                for (int i = 0; i < Count; i++)
                    result[i] = unaryFunction.Invoke(GetValueNoCheck(i));

                return result;
            }
        }

        /// <summary>
        /// Result handling is the same as in the unary overload, and operand2 must hold at least
        /// Count elements. The unchecked fast path runs only when both result and operand2 are
        /// Vector instances; otherwise both go through their indexers.
        /// </summary>
        virtual public IVector<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, IVector<T2> operand2, IVector<TOut> result)
        {
            Vector<TOut> r = result as Vector<TOut>;
            if (result == null)
                result = r = new Vector<TOut>(Count);
            else if (Count > result.Count)
                throw new ArgumentException(string.Format("Count of result vector ({0}) must be equal to or larger than Count of this vector ({1})", result.Count, Count), "result");

            if (Count > operand2.Count)
                throw new ArgumentException(string.Format("Count of operand2 vector ({0}) must be equal to or larger than Count of this vector ({1})", operand2.Count, Count), "operand2");

            Vector<T2> op2 = operand2 as Vector<T2>;

            if (r != null && op2 != null)
            {
                for (int i = 0; i < Count; i++)
                {
                    TOut val = binaryFunction(GetValueNoCheck(i), op2.GetValueNoCheck(i));
                    r.SetValueNoCheck(i, val);
                }
                return r;
            }
            else
            {
                for (int i = 0; i < Count; i++)
                    result[i] = binaryFunction(GetValueNoCheck(i), operand2[i]);
                return result;
            }
        }

        virtual public IVector<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, T2 operand2, IVector<TOut> result)
        {
            Vector<TOut> r = result as Vector<TOut>;
            // A null result gets a new vector here, but r stays null, so that case runs the
            // indexer loop below and returns the new vector.
            if (result == null)
                result = new Vector<TOut>(Count);
            else if (Count > result.Count)
                throw new ArgumentException(string.Format("Count of result vector ({0}) must be equal to or larger than Count of this vector ({1})", result.Count, Count), "result");

            if (r != null)
            {
                for (int i = 0; i < Count; i++)
                    r.SetValueNoCheck(i, binaryFunction(GetValueNoCheck(i), operand2));
                return r;
            }
            else
            {
                for (int i = 0; i < Count; i++)
                    result[i] = binaryFunction(this[i], operand2);
                return result;
            }
        }

        /// <summary>
        /// Passes a null result, so the output is a newly allocated vector and this one is left
        /// untouched.
        /// </summary>
        virtual public IVector<T> Apply(ElementFunction<T, T> unaryFunction)
        {
            return Apply(unaryFunction, null);
        }

        virtual public IVector<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, IVector<T2> operand2)
        {
            return Apply(binaryFunction, operand2, null);
        }

        virtual public IVector<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2)
        {
            return Apply(binaryFunction, operand2, null);
        }

        /// <summary>
        /// The delegate receives contiguous source and destination segments plus the element count.
        /// A null, non-Vector or strided result gets a temporary output array, which is copied
        /// element by element into result afterwards.
        /// </summary>
        virtual public IVector<TOut> Apply<TOut>(IppFunction<T, TOut> unaryFunction, IVector<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not have enough elements", "result");

            Vector<T> source = this;
            // DeepCopy yields a stride-1 array starting at offset 0, so the segment below covers
            // exactly the Count viewed elements. A stride-1 view with a non-zero ArrayOffset needs
            // no copy, because the segment starts at ArrayOffset.
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);
            TOut[] tempRes = null;
            ArraySegment<TOut> dst;
            Vector<TOut> _result = result as Vector<TOut>;
            if (_result == null || _result.Stride != 1)
            {
                tempRes = new TOut[Count];
                dst = new ArraySegment<TOut>(tempRes);
            }
            else
            {
                dst = new ArraySegment<TOut>(_result.m_dataArray, _result.ArrayOffset, Count);
            }
            
            unaryFunction(src, dst, Count);
            
            // With no result supplied, the new vector wraps the temporary array directly instead
            // of copying it again.
            if (result == null)
                return new Vector<TOut>(dst);
            else
            {
                if (_result == null || _result.Stride != 1)
                {
                    for (int i = 0; i < Count; i++)
                        result[i] = tempRes[i];
                }
                return result;
            }
        }

        /// <summary>
        /// Uses the same staging as the unary Ipp overload, applied to two inputs. input2 may be
        /// longer than this vector, but a supplied result must have exactly Count elements. A
        /// non-Vector or strided input2 is copied in full into a temporary array through its
        /// CopyTo.
        /// </summary>
        virtual public IVector<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> binaryFunction, IVector<T2> input2, IVector<TOut> result)
        {
            if (input2 == null)
                throw new ArgumentNullException("input2");
            if (Count > input2.Count)
                throw new ArgumentException("Must contain at least the same number of elements", "input2");
            if (result != null && 
                Count != result.Count)
                throw new ArgumentException("Must contain at least the same number of elements", "result");

            Vector<T> source = this;
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);

            T2[] tempInput2 = null;
            ArraySegment<T2> src2;
            Vector<T2> _input2 = input2 as Vector<T2>;
            if (_input2 == null || _input2.Stride != 1)
            {
                tempInput2 = new T2[input2.Count];
                input2.CopyTo(tempInput2, 0);
                src2 = new ArraySegment<T2>(tempInput2);
            }
            else
            {
                src2 = new ArraySegment<T2>(_input2.m_dataArray, _input2.ArrayOffset, Count);
            }

            TOut[] tempRes = null;
            ArraySegment<TOut> dst;
            Vector<TOut> _result = result as Vector<TOut>;
            if (_result == null || _result.Stride != 1)
            {
                tempRes = new TOut[Count];
                dst = new ArraySegment<TOut>(tempRes);
            }
            else
            {
                dst = new ArraySegment<TOut>(_result.m_dataArray, _result.ArrayOffset, Count);
            }

            binaryFunction(src, src2, dst, Count);

            if (result == null)
                return new Vector<TOut>(dst);
            else
            {
                if (_result == null || _result.Stride != 1)
                {
                    for (int i = 0; i < Count; i++)
                        result[i] = tempRes[i];
                }
                return result;
            }

        }

        /// <summary>
        /// The constant goes straight to the delegate. A supplied result must have exactly Count
        /// elements, and the strided-source and temporary-output handling matches the other Ipp
        /// Apply overloads.
        /// </summary>
        virtual public IVector<TOut> Apply<T2, TOut>(IppCFunction<T, T2, TOut> constantFunction, T2 constant, IVector<TOut> result)
        {
            if (result != null && 
                Count != result.Count)
                throw new ArgumentException("Must contain the same number of elements", "result");

            Vector<T> source = this;
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);
            TOut[] tempRes = null;
            ArraySegment<TOut> dst;
            Vector<TOut> _result = result as Vector<TOut>;
            if (_result == null || _result.Stride != 1)
            {
                tempRes = new TOut[Count];
                dst = new ArraySegment<TOut>(tempRes);
            }
            else
            {
                dst = new ArraySegment<TOut>(_result.m_dataArray, _result.ArrayOffset, Count);
            }

            constantFunction(src, constant, dst, Count);

            if (result == null)
                return new Vector<TOut>(dst);
            else
            {
                if (_result == null || _result.Stride != 1)
                {
                    for (int i = 0; i < Count; i++)
                        result[i] = tempRes[i];
                }
                return result;
            }

        }

        virtual public IVector<T> Apply(IppFunction<T, T> unaryFunction)
        {
            return Apply(unaryFunction, null);
        }

        virtual public IVector<T> Apply<T2>(IppFunction<T, T2, T> binaryFunction, IVector<T2> input2)
        {
            return Apply(binaryFunction, input2, null);
        }

        virtual public IVector<T> Apply<T2>(IppCFunction<T, T2, T> constantFunction, T2 constant)
        {
            return Apply(constantFunction, constant, null);
        }

        /// <summary>
        /// Reduces the vector to one value. The delegate gets a contiguous segment and the count,
        /// and writes its outcome through the ref argument, which starts as default(TOut). A
        /// strided vector is first copied to a temporary array.
        /// </summary>
        virtual public TOut Apply<TOut>(ScalarFunction<T, TOut> scalarFunction)
        {
            ArraySegment<T> src;

            if (Stride != 1)
            {
                T[] tempSrc = new T[Count];
                this.CopyTo(tempSrc, 0);

                src = new ArraySegment<T>(tempSrc);
            }
            else
            {
                src = new ArraySegment<T>(this.m_dataArray, this.ArrayOffset, Count);
            }

            TOut dst = default(TOut);

            scalarFunction(src, Count, ref dst);

            return dst;
        }

        /// <summary>
        /// Fills the elements with successive calls of the parameterless function, in index order
        /// from 0.
        /// </summary>
        virtual public IVector<T> Transform(ElementFunction<T> function)
        {
            for (int i = 0; i < Count; i++)
                SetValueNoCheck(i, function());
            return this;
        }

        virtual public IVector<T> Transform(ElementFunction<T, T> unaryFunction)
        {
            for (int i = 0; i < Count; i++)
                SetValueNoCheck(i, unaryFunction(GetValueNoCheck(i)));
            return this;
        }

        /// <summary>
        /// Overwrites each element i with binaryFunction(this[i], operand2[i]). operand2 may be
        /// longer, and its extra elements are ignored.
        /// </summary>
        virtual public IVector<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, IVector<T2> operand2)
        {
            if (Count > operand2.Count)
                throw new ArgumentException("Must contain at least the same number of elements", "operand2");

            Vector<T2> _op2 = operand2 as Vector<T2>;
            if (_op2 != null)
            {
                for (int i = 0; i < Count; i++)
                {
                    SetValueNoCheck(i, binaryFunction(GetValueNoCheck(i), _op2.GetValueNoCheck(i)));
                }
            }
            else
            {
                for (int i = 0; i < Count; i++)
                    SetValueNoCheck(i, binaryFunction(GetValueNoCheck(i), operand2[i]));
            }

            return this;
        }

        virtual public IVector<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2)
        {
            for (int i = 0; i < Count; i++)
            {
                SetValueNoCheck(i, binaryFunction(GetValueNoCheck(i), operand2));
            }
            return this;
        }

        /// <summary>
        /// The delegate works in place on a contiguous segment. For a strided vector it works on a
        /// deep copy, so the results are written back element by element afterwards; a stride-1
        /// vector is changed directly through its own array.
        /// </summary>
        virtual public IVector<T> Transform(Ipp_IFunction<T> unaryFunction)
        {
            Vector<T> source = this;
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);

            unaryFunction(src, Count);

            if (Stride != 1)
            {
                for (int i = 0; i < Count; i++)
                    this[i] = source[i];
            }

            return this;
        }

        /// <summary>
        /// The delegate receives input2's segment first and this vector's segment second, and
        /// writes its results into the second. A contiguous Vector input2 is passed with its own
        /// full Count, which may exceed this vector's.
        /// </summary>
        virtual public IVector<T> Transform<T2>(Ipp_IFunction<T2, T> binaryFunction, IVector<T2> input2)
        {
            if (Count > input2.Count)
                throw new ArgumentException("Does not have enough elements", "input2");

            Vector<T> source = this;
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);

            ArraySegment<T2> src2;
            Vector<T2> _input2 = input2 as Vector<T2>;
            if (_input2 == null || _input2.Stride != 1)
            {
                T2[] tempInput2 = new T2[input2.Count];
                input2.CopyTo(tempInput2, 0);
                src2 = new ArraySegment<T2>(tempInput2);
            }
            else
            {
                src2 = new ArraySegment<T2>(_input2.m_dataArray, _input2.ArrayOffset, _input2.Count);
            }

            binaryFunction(src2, src, Count);

            if (Stride != 1)
            {
                for (int i = 0; i < Count; i++)
                    this[i] = source[i];
            }

            return this;
        }

        /// <summary>
        /// Works like the in-place unary overload, with the constant passed as the delegate's first
        /// argument.
        /// </summary>
        virtual public IVector<T> Transform<T2>(IppC_IFunction<T2, T> constantFunction, T2 constant)
        {
            Vector<T> source = this;
            if (Stride != 1)
                source = DeepCopy() as Vector<T>;

            ArraySegment<T> src = new ArraySegment<T>(source.m_dataArray, source.ArrayOffset, Count);

            constantFunction(constant, src, Count);

            if (Stride != 1)
            {
                for (int i = 0; i < Count; i++)
                    this[i] = source[i];
            }

            return this;
        }

        /// <summary>
        /// Checks the index against Count, then reads the array directly when m_simpleUse holds and
        /// maps the index otherwise. Example: ArrayOffset 4, Stride 2 and index 3 read
        /// m_dataArray[10].
        /// </summary>
        public new virtual T this[int index]
        {
            get
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException();
                else if (m_simpleUse)
                    return m_dataArray[index];
                else
                    return GetValueNotSimple(index);
            }
            set
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException();
                else if (m_simpleUse)
                    m_dataArray[index] = value;
                else
                    SetValueNotSimple(index, value);
            }
        }

        /// <summary>
        /// Needs room for Count elements from arrayIndex onward. A stride-1 view, even with a
        /// non-zero ArrayOffset, is copied as one block; other strides are copied element by
        /// element.
        /// </summary>
        public virtual void CopyTo(T[] array, int arrayIndex)
        {
            if (array.Length - arrayIndex < Count)
                throw new ArgumentException("Array is too small to receive all elements", "array");

            if (Stride == 1)
                System.Array.Copy(m_dataArray, ArrayOffset, array, arrayIndex, Count);
            else
            {
                for (int i = 0; i < Count; i++)
                    array[arrayIndex + i] = GetValueNoCheck(i);
            }
        }

        /// <summary>
        /// A linear search that returns the first matching index, or -1 when no element matches or
        /// the vector is empty.
        /// </summary>
        int IList<T>.IndexOf(T item)
        {
            for (int i = 0; i < Count; i++)
            {
                // Uses the static object.Equals, so a null element of a reference type compares
                // without calling a method on it.
                if (object.Equals(this[i], item))
                    return i;
            }

            return -1;
        }

        void IList<T>.Insert(int index, T item)
        {
            throw new NotSupportedException();
        }

        void IList<T>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// False because elements can be overwritten through the indexer, even though Insert, Add,
        /// Remove and Clear throw.
        /// </summary>
        bool ICollection<T>.IsReadOnly
        {
            get { return false; }
        }

        void ICollection<T>.Add(T item)
        {
            throw new NotSupportedException();
        }

        void ICollection<T>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<T>.Contains(T item)
        {
            return (this as IList<T>).IndexOf(item) >= 0;
        }

        bool ICollection<T>.Remove(T item)
        {
            throw new NotSupportedException();
        }

        virtual public new IEnumerator<T> GetEnumerator()
        {
            return new VectorEnumerator<T>(this);
        }

        /// <summary>
        /// The getter's segment spans Count consecutive array slots from ArrayOffset, so it matches
        /// the viewed elements only when Stride is 1. The setter replaces the array, count and
        /// offset but keeps the current Stride, then recomputes m_simpleUse.
        /// </summary>
        protected internal ArraySegment<T> DataBlock 
        {
            get
            {
                return new ArraySegment<T>(m_dataArray, this.ArrayOffset, Count);
            }
            protected set
            {
                this.m_dataArray = value.Array;
		        this.Count = value.Count;
		        this.ArrayOffset = value.Offset;
                this.m_simpleUse = ((Stride == 1) && (ArrayOffset == 0));
            }
        }

        /// <summary>
        /// Boxed access used by VectorBase's non-generic indexer. It always applies the
        /// offset-and-stride formula, whether or not m_simpleUse holds.
        /// </summary>
        protected override object GetValue(int index)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException();
            return m_dataArray[ArrayOffset + index*Stride];
        }

        protected override void SetValue(int index, object value)
        {
            if (index < 0 || index >= Count)
                throw new ArgumentOutOfRangeException();
            // A null value fails the is-test and is rejected with ArgumentException, even when T
            // is a reference type.
            if (value is T)
                m_dataArray[ArrayOffset + index*Stride] = (T)value;
            else
                throw new ArgumentException("Wrong type", "value");
        }

        /// <summary>
        /// Accepts only an array whose runtime type is T[]; any other array type is rejected, not
        /// converted.
        /// </summary>
        protected override void CopyTo(Array array, int index)
        {
            if (array is T[])
                CopyTo((T[])array, index);
            else
                throw new ArgumentException("Wrong type", "array");
        }

        public override Type ElementType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Exposes the whole backing array, including elements outside this view. Writes to it are
        /// visible through every vector that shares the array.
        /// </summary>
        public T[] Array
        {
            get {
                return m_dataArray;
            }
        }

        /// <summary>
        /// Skips the bounds check. The loops in this class pass only indices from 0 to Count-1, so
        /// the index is already in range.
        /// </summary>
        protected internal T GetValueNoCheck(int index)
        {
            if (m_simpleUse)
                return m_dataArray[index];
            else
                return GetValueNotSimple(index);
        }

        T GetValueNotSimple(int index)
        {
            return m_dataArray[ArrayOffset + index * Stride];
        }


        protected internal void SetValueNoCheck(int index, T val)
        {
            if (m_simpleUse)
                m_dataArray[index] = val;
            else
                SetValueNotSimple(index, val);
        }

        void SetValueNotSimple(int index, T val)
        {
            m_dataArray[ArrayOffset + index * Stride] = val;
        }

        protected override System.Collections.IEnumerator GetEnumeratorProtected() { return GetEnumerator(); }
        /// <summary>
        /// The copy shares m_dataArray, so an element write through either vector is seen by both.
        /// </summary>
        protected override IVector ShallowCopyProtected()
        {
            return new Vector<T>(m_dataArray, Count, ArrayOffset, Stride);
        }
        /// <summary>
        /// Builds a new contiguous vector whose element i is this[indices[i]]; duplicate indices
        /// are allowed and repeated. Indices at or above Count throw here, and negative ones are
        /// rejected by the indexer. Example: indices {2, 0, 2} on {a, b, c} give {c, a, c}.
        /// </summary>
        protected override IVector DeepCopyProtected(IList<int> indices)
        {
            if (indices == null)
                throw new ArgumentNullException("indices");

            IVector<T> retVec = new Vector<T>(indices.Count);
            
            for (int i = 0; i < indices.Count; i++)
            {
                if (indices[i] >= this.Count)
                    throw new ArgumentOutOfRangeException("A vector index exceeds the size of the vector", "indices");
                
                retVec[i] = this[indices[i]];
            }

            return retVec;
        }

        /// <summary>
        /// Copies the viewed elements into a new array, then points this vector at it with offset 0
        /// and stride 1, which is exactly the m_simpleUse case. Other vectors that shared the old
        /// array keep using it.
        /// </summary>
        protected override IVector DeepenThisCopyProtected()
        {
            T[] copyArray = new T[Count];
            this.CopyTo(copyArray, 0);
            this.m_dataArray = copyArray;
            this.ArrayOffset = 0;
            this.Stride = 1;
            this.m_simpleUse = true;

            return this;
        }
        /// <summary>
        /// Composes the slice with this view. Example: a view with ArrayOffset 2 and Stride 3,
        /// sliced from element 1 with stride 2, gets offset 2 + 3*1 = 5 and stride 6. Its element i
        /// is then array[5 + 6i] = array[2 + 3*(1 + 2i)], the same as this[1 + 2i].
        /// </summary>
        protected override IVector GetSliceProtected(Slice slice)
        {
            return new Vector<T>(m_dataArray, slice.Length(Count), ArrayOffset + (Stride * slice.First(Count)), Stride * slice.Stride);
        }
        /// <summary>
        /// Copies element by element into the sliced positions, using indices in this vector's own
        /// index space. value may be longer than the slice, and only its first slice-length
        /// elements are read.
        /// </summary>
        protected override void SetSliceProtected(Slice slice, IVector value)
        {
            IVector<T> _value = value as IVector<T>;

            if (value.Count < slice.Length(Count))
                throw new ArgumentException("Value vector is too small to fill all specified elements in target vector", "value");

            for (int i = 0, j = slice.First(Count); i < slice.Length(Count); i++, j += slice.Stride)
                this[j] = _value[i];
        }
        protected override Array ArrayProtected
        {
            get { return this.Array; }
        }
    }
}
