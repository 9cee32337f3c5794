/*
 * Stores a vector of ArraySegment<T> entries as a strided view over one shared outer array of
 * segments, with logical position i at m_data.Array[i * Stride + ArrayOffset]. Slicing and shallow
 * copies build new views over that same outer array, so writing an entry through one view is seen
 * by the others. Deep copies allocate new inner arrays, and DeepenThisCopy rebinds this instance
 * to such copies in place. Apply runs a delegate per segment into a result vector, creating the
 * result and any segment it lacks, while Transform writes into this vector's own segments. Slice
 * arguments are resolved against Count through First, Length and Stride.
 */
using System;
using System.Collections;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Each element is a whole ArraySegment&lt;T&gt;, a struct holding array, offset and count, so
    /// copying an element copies the window but not the data it points into.
    /// </summary>
    public class SegmentVector<T> : VectorBase, ISegmentVector<T>
    {
        /// <summary>
        /// Outer storage shared by every view built from it; ArrayOffset is absolute within
        /// m_data.Array, not relative to m_data.Offset.
        /// </summary>
        private ArraySegment<ArraySegment<T>> m_data;

        /// <summary>
        /// Creates count default segments whose Array is null; the element accessors and Apply
        /// reject such entries until a segment is assigned, and Apply fills missing result segments
        /// itself.
        /// </summary>
        public SegmentVector(int count)
            : this(new ArraySegment<ArraySegment<T>>(new ArraySegment<T>[count]), count, 1, 0)
        {
        }

        /// <summary>
        /// Gives every position its own zeroed inner array of segmentLength, so no two entries
        /// share data.
        /// </summary>
        public SegmentVector(int count, int segmentLength)
            : this(count)
        {
            for (int i = 0; i < count; i++)
                this[i] = new ArraySegment<T>(new T[segmentLength]);
        }

        /// <summary>
        /// Wraps the caller's array without copying it, so entry assignments through this vector
        /// show up in segmentArray.
        /// </summary>
        public SegmentVector(ArraySegment<T>[] segmentArray)
            : this(new ArraySegment<ArraySegment<T>>(segmentArray), segmentArray.Length, 1, 0)
        {
        }

        /// <summary>
        /// offset is relative to segments.Offset; callers that hold an absolute ArrayOffset
        /// subtract m_data.Offset before calling, as GetSliceProtected and ShallowCopyProtected do.
        /// </summary>
        public SegmentVector(
            ArraySegment<ArraySegment<T>> segments, int count, int stride, int offset)
        {
            m_data = segments;
            Count = count;
            Stride = stride;
            // Stored absolute so the indexer can add it directly; e.g. segments.Offset 2 and
            // offset 1 give ArrayOffset 3, and index 0 reads m_data.Array[3].
            ArrayOffset = offset + segments.Offset;
        }

        /// <summary>
        /// The getter returns a view sharing m_data, not a copy; the setter copies segment entries
        /// from value into the sliced positions.
        /// </summary>
        public new ISegmentVector<T> this[Slice slice]
        {
            get
            {
                return GetSliceProtected(slice) as ISegmentVector<T>;
            }
            set
            {
                SetSliceProtected(slice, value);
            }
        }

        /// <summary>
        /// Allocates new inner arrays for every entry, so element writes to the result never reach
        /// this vector.
        /// </summary>
        public new ISegmentVector<T> DeepCopy()
        {
            return DeepCopyProtected() as ISegmentVector<T>;
        }

        /// <summary>
        /// Copies only the listed positions, in list order; see DeepCopyProtected for the per-index
        /// rules.
        /// </summary>
        public new ISegmentVector<T> DeepCopy(System.Collections.Generic.IList<int> indices)
        {
            return DeepCopyProtected(indices) as ISegmentVector<T>;
        }

        /// <summary>
        /// Returns this instance after its storage is replaced, not a new vector.
        /// </summary>
        public new ISegmentVector<T> DeepenThisCopy()
        {
            return DeepenThisCopyProtected() as SegmentVector<T>;
        }

        /// <summary>
        /// Shares both the outer array and the inner arrays; only the view fields Count, Stride and
        /// ArrayOffset are independent.
        /// </summary>
        public new ISegmentVector<T> ShallowCopy()
        {
            return ShallowCopyProtected() as SegmentVector<T>;
        }

        /// <summary>
        /// Reads or writes one element inside a segment, checking both indices against the view's
        /// Count and the segment's own Count before touching the inner array.
        /// </summary>
        public T this[int index, int segmentIndex]
        {
            get
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException("index");

                ArraySegment<T> segment = this[index];
                // A default ArraySegment<T> has a null Array, which is what unassigned entries
                // from SegmentVector(int) hold.
                if (segment.Array == null)
                    throw new InvalidOperationException("Trying to access an array that is null");

                if (segmentIndex < 0 || segmentIndex >= segment.Count)
                    throw new ArgumentOutOfRangeException("segmentIndex");

                // segmentIndex is relative to the segment window, so Offset is added; e.g. Offset
                // 4 and segmentIndex 1 read Array[5].
                return segment.Array[segment.Offset + segmentIndex];
            }
            set
            {
                if (index < 0 || index >= Count)
                    throw new ArgumentOutOfRangeException("index");

                ArraySegment<T> segment = this[index];
                if (segment.Array == null)
                    throw new InvalidOperationException("Trying to access an array that is null");

                if (segmentIndex < 0 || segmentIndex >= segment.Count)
                    throw new ArgumentOutOfRangeException("segmentIndex");

                segment.Array[segment.Offset + segmentIndex] = value;
            }
        }

        /// <summary>
        /// Gathers element segmentIndex from each segment chosen by indexSlice into a new flat
        /// Vector&lt;T&gt;; e.g. Slice.All over three segments yields this[0][i], this[1][i],
        /// this[2][i].
        /// </summary>
        public IVector<T> DeepCopy(Slice indexSlice, int segmentIndex)
        {
            // An empty slice gives 0, so the loop never runs and the -1 from First is never used
            // as an index.
            int newCount = indexSlice.Length(Count);
            IVector<T> output = new Vector<T>(newCount);
            for (int outIndex = 0, inIndex = indexSlice.First(Count);
                outIndex < newCount;
                outIndex++, inIndex += indexSlice.Stride)
            {
                ArraySegment<T> segment = this[inIndex];
                // Only the outer index is walked by the slice stride; segmentIndex is applied
                // unchanged to every selected segment.
                output[outIndex] = segment.Array[segment.Offset + segmentIndex];
            }

            return output;
        }

        /// <summary>
        /// Inverse of the flat DeepCopy above: scatters source elements 0..n-1 into element
        /// segmentIndex of each segment chosen by indexSlice, writing into the existing inner
        /// arrays.
        /// </summary>
        public ISegmentVector<T> SetSegment(IVector<T> source, Slice indexSlice,
            int segmentIndex)
        {
            int newCount = indexSlice.Length(Count);
            // source may be longer than the slice; extra elements are ignored.
            if (source.Count < newCount)
                throw new ArgumentException("Vector does not contain enough elements", "source");

            for (int inIndex = indexSlice.First(Count), outIndex = 0;
                outIndex < newCount;
                inIndex += indexSlice.Stride, outIndex++)
            {
                ArraySegment<T> segment = this[inIndex];
                // Checks run per segment as the loop goes, so a failure partway leaves the earlier
                // segments already written.
                if (segment.Array == null || segmentIndex >= segment.Count)
                    throw new InvalidOperationException(string.Format(
                                    "ArraySegment at position [{0}] did not have data at index {1}", inIndex,
                                    segmentIndex));
                segment.Array[segment.Offset + segmentIndex] = source[outIndex];
            }

            return this;
        }

        /// <summary>
        /// Copies a sub-grid: indexSlice picks segments and segmentSlice picks elements inside
        /// each, with the inner slice resolved against each segment's own Count, so lengths can
        /// differ per output entry.
        /// </summary>
        public ISegmentVector<T> DeepCopy(Slice indexSlice, Slice segmentSlice)
        {
            var output = new SegmentVector<T>(indexSlice.Length(Count));
            for (int oSegmentIndex = 0, iSegmentIndex = indexSlice.First(Count);
                oSegmentIndex < output.Count;
                oSegmentIndex++, iSegmentIndex += indexSlice.Stride)
            {
                ArraySegment<T> segment = this[iSegmentIndex];
                // Null source segments are skipped, leaving the output entry as a default segment
                // with a null Array.
                if (segment.Array != null)
                {
                    int newCount = segmentSlice.Length(segment.Count);
                    var copy = new T[newCount];
                    // A unit stride is a contiguous run, so one Array.Copy replaces the element
                    // loop; e.g. segment Count 6 and Slice(1, 3) copy indices 1..3.
                    if (segmentSlice.Stride == 1)
                    {
                        Array.Copy(segment.Array, segment.Offset + segmentSlice.First(segment.Count),
                                   copy, 0, newCount);
                    }
                    else
                    {
                        for (int outIndex = 0, inIndex = segmentSlice.First(segment.Count);
                        outIndex < newCount;
                        outIndex++, inIndex += segmentSlice.Stride)
                            copy[outIndex] = segment.Array[segment.Offset + inIndex];
                    }

                    // The new entry wraps its own array from offset 0, so its window matches copy
                    // exactly.
                    output[oSegmentIndex] = new ArraySegment<T>(copy);
                }
            }

            return output;
        }

        /// <summary>
        /// Builds a new outer array but points each entry at the same inner array, narrowed by
        /// segmentRange evaluated against that segment's Count; element writes reach this vector,
        /// while reassigning an output entry does not.
        /// </summary>
        public ISegmentVector<T> AlmostShallowCopy(Slice indexSlice, Range segmentRange)
        {
            var output = new SegmentVector<T>(indexSlice.Length(Count));
            for (int oSegmentIndex = 0, iSegmentIndex = indexSlice.First(Count);
                oSegmentIndex < output.Count;
                oSegmentIndex++, iSegmentIndex += indexSlice.Stride)
            {
                ArraySegment<T> segment = this[iSegmentIndex];
                // Offsets add up, so a segment at Offset 10 with a range starting at 2 yields a
                // window starting at 10 + 2 = 12 in the shared array.
                output[oSegmentIndex] = new ArraySegment<T>(segment.Array, 
                    segment.Offset + segmentRange.First(segment.Count),
                    segmentRange.Length(segment.Count));
            }

            return output;
        }

        /// <summary>
        /// Runs function once per segment with the input segment, the matching result segment and
        /// the input segment's Count; result may be passed in for reuse or left null.
        /// </summary>
        public ISegmentVector<TOut> Apply<TOut>(IppFunction<T, TOut> function,
            ISegmentVector<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            // A new result holds only default segments, so each one is created by the per-segment
            // step below.
            if (result == null)
                result = new SegmentVector<TOut>(Count);

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                if (this[sIndex].Array == null)
                    throw new InvalidOperationException(string.Format("ArraySegment number {0} is null", sIndex));

                // A missing result segment is sized to the input segment, so inputs of lengths 3
                // and 5 give result segments of lengths 3 and 5.
                if (result[sIndex].Array == null)
                    result[sIndex] = new ArraySegment<TOut>(new TOut[this[sIndex].Count]);

                // The indexer recomputes the strided position on each call; the values passed are
                // the current entries of both vectors.
                function(this[sIndex], result[sIndex],
                    this[sIndex].Count);
            }

            return result;
        }

        /// <summary>
        /// Same as the single-delegate Apply, except segment i uses functions[i]; the list may be
        /// longer than Count, and extra entries are unused.
        /// </summary>
        public ISegmentVector<TOut> Apply<TOut>(
            System.Collections.Generic.IList<IppFunction<T, TOut>> functions, ISegmentVector<TOut> result)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");
            // Validation runs before result is allocated or touched.
            if (Count > functions.Count)
                throw new ArgumentException("Does not contain enough elements", "functions");
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
                result = new SegmentVector<TOut>(Count);

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                if (this[sIndex].Array == null)
                    throw new InvalidOperationException(string.Format("ArraySegment number {0} is null", sIndex));

                if (result[sIndex].Array == null)
                    result[sIndex] = new ArraySegment<TOut>(new TOut[this[sIndex].Count]);

                functions[sIndex](this[sIndex], result[sIndex],
                    this[sIndex].Count);
            }

            return result;
        }

        /// <summary>
        /// Element-wise binary form: segment i of this vector and of input2 go to function together
        /// with the matching result segment, and the length passed is this vector's segment Count.
        /// </summary>
        public ISegmentVector<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> function,
            ISegmentVector<T2> input2, ISegmentVector<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");
            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            if (result == null)
                result = new SegmentVector<TOut>(Count);

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                ArraySegment<T> input1Segment = this[sIndex];
                ArraySegment<T2> input2Segment = input2[sIndex];
                ArraySegment<TOut> resultSegment = result[sIndex];

                if (input1Segment.Array == null || input2Segment.Array == null)
                    throw new InvalidOperationException(
                        string.Format("One of the ArraySegments at index {0} is null", sIndex));

                // input2 segments may be longer than this vector's; only the first Count elements
                // are used.
                if (input1Segment.Count > input2Segment.Count)
                    throw new InvalidOperationException(
                        string.Format("input2 ArraySegment at index {0} is too small", sIndex));

                // The new segment is also stored back into result, since resultSegment is a struct
                // copy and assigning it alone would not change result.
                if (resultSegment.Array == null)
                {
                    resultSegment = new ArraySegment<TOut>(new TOut[input1Segment.Count]);
                    result[sIndex] = resultSegment;
                }

                function(input1Segment, input2Segment, resultSegment,
                    input1Segment.Count);
            }

            return result;
        }

        /// <summary>
        /// Binary form with one delegate per segment index, checked against Count like the other
        /// list overloads.
        /// </summary>
        public ISegmentVector<TOut> Apply<T2, TOut>(
            System.Collections.Generic.IList<IppFunction<T, T2, TOut>> functions, 
            ISegmentVector<T2> input2, ISegmentVector<TOut> result)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");
            if (Count > functions.Count)
                throw new ArgumentException("Does not contain enough elements", "functions");
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");
            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            if (result == null)
                result = new SegmentVector<TOut>(Count);

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                ArraySegment<T> input1Segment = this[sIndex];
                ArraySegment<T2> input2Segment = input2[sIndex];
                ArraySegment<TOut> resultSegment = result[sIndex];

                if (input1Segment.Array == null || input2Segment.Array == null)
                    throw new InvalidOperationException(
                        string.Format("One of the ArraySegments at index {0} is null", sIndex));

                if (input1Segment.Count > input2Segment.Count)
                    throw new InvalidOperationException(
                        string.Format("input2 ArraySegment at index {0} is too small", sIndex));

                if (resultSegment.Array == null)
                {
                    resultSegment = new ArraySegment<TOut>(new TOut[input1Segment.Count]);
                    result[sIndex] = resultSegment;
                }

                functions[sIndex](input1Segment, input2Segment, resultSegment,
                    input1Segment.Count);
            }

            return result;
        }

        /// <summary>
        /// Scalar form: the same input2 value is passed with every segment, so no per-segment size
        /// check against a second vector is needed.
        /// </summary>
        public ISegmentVector<TOut> Apply<T2, TOut>(
            IppCFunction<T, T2, TOut> function, T2 input2, ISegmentVector<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
                result = new SegmentVector<TOut>(Count);

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                ArraySegment<T> inputSegment = this[sIndex];
                ArraySegment<TOut> resultSegment = result[sIndex];

                if (inputSegment.Array == null)
                    throw new InvalidOperationException(
                        string.Format("The ArraySegment at index {0} is null", sIndex));

                if (resultSegment.Array == null)
                {
                    resultSegment = new ArraySegment<TOut>(new TOut[inputSegment.Count]);
                    result[sIndex] = resultSegment;
                }

                // The result segment, new or reused, receives the output; its length is not
                // compared against the input segment here.
                function(inputSegment, input2, resultSegment,
                    inputSegment.Count);
            }

            return result;
        }

        /// <summary>
        /// Passing null as result makes Apply allocate a fresh vector of the same element type,
        /// leaving this vector unchanged.
        /// </summary>
        public ISegmentVector<T> Apply(IppFunction<T, T> function)
        {
            return Apply<T>(function, null);
        }

        public ISegmentVector<T> Apply<T2>(IppFunction<T, T2, T> function, ISegmentVector<T2> input2)
        {
            return Apply<T2, T>(function, input2, null);
        }

        public ISegmentVector<T> Apply<T2>(IppCFunction<T, T2, T> function, T2 input2)
        {
            return Apply(function, input2, null);
        }

        /// <summary>
        /// In-place form: the delegate receives each segment and its Count and writes back into the
        /// same inner array, so every view sharing that array sees the change.
        /// </summary>
        public ISegmentVector<T> Transform(Ipp_IFunction<T> function)
        {
            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                if (this[sIndex].Array == null)
                    throw new InvalidOperationException(string.Format("ArraySegment number {0} is null", sIndex));

                function(this[sIndex], this[sIndex].Count);
            }

            return this;
        }

        /// <summary>
        /// input2 segment i is passed first as the source and this vector's segment second as the
        /// destination, with this vector's segment Count as the length.
        /// </summary>
        public ISegmentVector<T> Transform<T2>(Ipp_IFunction<T2, T> function, ISegmentVector<T2> input2)
        {
            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                ArraySegment<T> inputSegment = this[sIndex];
                ArraySegment<T2> input2Segment = input2[sIndex];

                if (inputSegment.Array == null || input2Segment.Array == null)
                    throw new InvalidOperationException(
                        string.Format("One of the ArraySegments at index {0} is null", sIndex));

                if (input2Segment.Count < inputSegment.Count)
                    throw new InvalidOperationException(
                        string.Format("The ArraySegment at index {0} in input2 is too small", sIndex));

                // Argument order differs from the binary Apply: the second vector comes first.
                function(input2Segment, inputSegment, inputSegment.Count);
            }

            return this;
        }

        /// <summary>
        /// The scalar is passed first and the segment second, matching the in-place binary form's
        /// source-then-destination order.
        /// </summary>
        public ISegmentVector<T> Transform<T2>(IppC_IFunction<T2, T> function, T2 input2)
        {
            for (int sIndex = 0; sIndex < Count; sIndex++)
            {
                if (this[sIndex].Array == null)
                    throw new InvalidOperationException(string.Format("ArraySegment number {0} is null", sIndex));

                function(input2, this[sIndex], this[sIndex].Count);
            }

            return this;
        }

        /// <summary>
        /// Applies functions[i] to segment i in place; unlike the single-delegate form, this loop
        /// does not check segments for a null Array.
        /// </summary>
        public ISegmentVector<T> Transform(
            System.Collections.Generic.IList<Ipp_IFunction<T>> functions)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");
            if (functions.Count < Count)
                throw new ArgumentException("List does not contain enough elements", "functions");

            for (int sIndex = 0; sIndex < Count; sIndex++)
                functions[sIndex](this[sIndex], this[sIndex].Count);

            return this;
        }

        /// <summary>
        /// Per-segment in-place form reading from input2; input2 segment lengths are not compared
        /// with this vector's here.
        /// </summary>
        public ISegmentVector<T> Transform<T2>(
            System.Collections.Generic.IList<Ipp_IFunction<T2, T>> functions, ISegmentVector<T2> input2)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");
            if (input2 == null)
                throw new ArgumentNullException("input2");
            if (functions.Count < Count)
                throw new ArgumentException("List does not contain enough elements", "functions");
            if (input2.Count < Count)
                throw new ArgumentException("Input2 does not contain enough elements", "input");

            for (int sIndex = 0; sIndex < Count; sIndex++)
                functions[sIndex](input2[sIndex], this[sIndex],
                    this[sIndex].Count);

            return this;
        }

        /// <summary>
        /// Composes the slice with the current view rather than copying, so slices of slices stay
        /// views over the same outer array.
        /// </summary>
        protected override IVector GetSliceProtected(Slice slice)
        {
            // Strides multiply and offsets add; e.g. Stride 1, ArrayOffset 2 with m_data.Offset 2,
            // and Slice(1, 5, 2) over Count 10 give Count 5, stride 2 and relative offset 1, which
            // the constructor turns back into ArrayOffset 3.
            return new SegmentVector<T>(m_data, slice.Length(Count), Stride * slice.Stride,
                ArrayOffset - m_data.Offset + slice.First(Count) * Stride);
        }

        /// <summary>
        /// Copies segment entries, not element data, so the target then shares inner arrays with
        /// value.
        /// </summary>
        protected override void SetSliceProtected(Slice slice, IVector value)
        {
            if (value.Count < slice.Length(Count))
                throw new ArgumentException("Value vector is too small to fill all specified elements in target vector", "value");

            // Positions are filled in slice order, so with a negative stride value[0] lands at the
            // slice's first position, the highest index.
            var segmentVector = value as ISegmentVector<T>;
            for (int vIndex = 0, index = slice.First(Count);
                vIndex < slice.Length(Count);
                vIndex++, index += slice.Stride)
                this[index] = segmentVector[vIndex];
        }

        /// <summary>
        /// Reads through the current strided view, so entries outside this view in the old outer
        /// array are not copied.
        /// </summary>
        protected override IVector DeepenThisCopyProtected()
        {
            var data = new ArraySegment<T>[Count];
            for (int index = 0; index < Count; index++)
            {
                ArraySegment<T> oldSegment = this[index];
                T[] newArray = new T[oldSegment.Count];
                Array.Copy(oldSegment.Array, oldSegment.Offset, newArray, 0, oldSegment.Count);
                data[index] = new ArraySegment<T>(newArray);
            }

            // This rebinds this instance to freshly copied segments laid out densely. Stride is
            // reset to 1 to match the dense layout. Any views created
            // earlier keep pointing at the old data.
            m_data = new ArraySegment<ArraySegment<T>>(data);
            // The indexer computes index * Stride + ArrayOffset, and the new outer array starts at
            // Offset 0, so the offset must drop to 0 as well.
            ArrayOffset = 0;
            Stride = 1;

            return this;
        }

        /// <summary>
        /// ArrayOffset is absolute, so m_data.Offset is subtracted before the constructor adds it
        /// back; e.g. ArrayOffset 5 with m_data.Offset 2 passes 3 and ends at 5 again.
        /// </summary>
        protected override IVector ShallowCopyProtected()
        {
            return new SegmentVector<T>(m_data, Count, Stride, ArrayOffset - m_data.Offset);
        }

        /// <summary>
        /// The result is dense and has indices.Count entries; each gets a new inner array holding a
        /// copy of the chosen segment's window.
        /// </summary>
        protected override IVector DeepCopyProtected(System.Collections.Generic.IList<int> indices)
        {
            if (indices == null)
                throw new ArgumentNullException("indices");

            ISegmentVector<T> copy = new SegmentVector<T>(indices.Count);
            for (int cIndex = 0; cIndex < indices.Count; cIndex++)
            {
                // Checked per index during the loop, so a bad index after good ones throws once
                // some entries are already copied.
                if (indices[cIndex] >= Count)
                    throw new ArgumentOutOfRangeException("A vector index exceeds the size of the vector", "indices");

                ArraySegment<T> segment = this[indices[cIndex]];
                var newArray = new T[segment.Count];
                // Duplicate indices are allowed and yield independent copies of the same source
                // segment.
                Array.Copy(segment.Array, segment.Offset, newArray, 0, segment.Count);
                copy[cIndex] = new ArraySegment<T>(newArray);
            }

            return copy;
        }

        #region IVector implementation

        /// <summary>
        /// Reports T, the element type inside the segments, not ArraySegment&lt;T&gt;, the type of
        /// the list entries.
        /// </summary>
        public override Type ElementType
        {
            get
            {
                return typeof(T);
            }
        }

        /// <summary>
        /// Returns the whole shared outer array, including entries outside this view's stride and
        /// offset.
        /// </summary>
        protected override Array ArrayProtected
        {
            get
            {
                return m_data.Array;
            }
        }

        /// <summary>
        /// ArraySegment&lt;T&gt; equality compares array reference, offset and count, so a segment
        /// with equal contents in another array does not match.
        /// </summary>
        int System.Collections.Generic.IList<ArraySegment<T>>.IndexOf(ArraySegment<T> item)
        {
            for (int index = 0; index < Count; index++)
                if (this[index].Equals(item))
                    return index;

            return -1;
        }

        /// <summary>
        /// Length is fixed because the outer array is shared by other views; only replacing entries
        /// is supported.
        /// </summary>
        void System.Collections.Generic.IList<ArraySegment<T>>.Insert(int index, ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        void System.Collections.Generic.IList<ArraySegment<T>>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// No bounds check is made here beyond the underlying array; e.g. Stride 2 and ArrayOffset
        /// 3 put index 2 at m_data.Array[7], and negative strides index downward from ArrayOffset.
        /// </summary>
        public new ArraySegment<T> this[int index]
        {
            get
            {
                return m_data.Array[index * Stride + ArrayOffset];
            }
            set
            {
                // Replaces the struct in the shared outer array, so every view mapping to the same
                // position sees the new segment.
                m_data.Array[index * Stride + ArrayOffset] = value;
            }
        }

        void System.Collections.Generic.ICollection<ArraySegment<T>>.Add(ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        void System.Collections.Generic.ICollection<ArraySegment<T>>.Clear()
        {
            throw new NotSupportedException();
        }

        bool System.Collections.Generic.ICollection<ArraySegment<T>>.Contains(ArraySegment<T> item)
        {
            // Linear scan through IndexOf, using the same array, offset and count equality.
            return ((System.Collections.Generic.IList<ArraySegment<T>>)this).IndexOf(item) >= 0;
        }

        /// <summary>
        /// Copies segment entries in logical order into array starting at arrayIndex; inner data is
        /// not copied.
        /// </summary>
        public void CopyTo(ArraySegment<T>[] array, int arrayIndex)
        {
            // Only a unit stride makes the entries contiguous from ArrayOffset; any other stride,
            // including negative ones, goes through the indexer.
            if (Stride == 1)
                Array.Copy(m_data.Array, ArrayOffset, array, arrayIndex, Count);
            else
            {
                for (int aIndex = 0; aIndex < Count; aIndex++)
                    array[aIndex + arrayIndex] = this[aIndex];
            }
        }

        /// <summary>
        /// False because entries can be replaced through the indexer even though Add, Insert and
        /// Remove are rejected.
        /// </summary>
        bool System.Collections.Generic.ICollection<ArraySegment<T>>.IsReadOnly
        {
            get
            {
                return false;
            }
        }

        bool System.Collections.Generic.ICollection<ArraySegment<T>>.Remove(ArraySegment<T> item)
        {
            throw new NotSupportedException();
        }

        public System.Collections.Generic.IEnumerator<ArraySegment<T>> GetEnumerator()
        {
            return new VectorEnumerator<ArraySegment<T>>(this);
        }

        /// <summary>
        /// Accepts only an ArraySegment&lt;T&gt;[]; other array types are rejected instead of
        /// converted.
        /// </summary>
        protected override void CopyTo(Array array, int index)
        {
            if (array is ArraySegment<T>[])
                CopyTo((ArraySegment<T>[])array, index);
            else
                throw new ArgumentException("Wrong type", "array");
        }

        /// <summary>
        /// Boxed access for the base class; the returned value is a copy of the segment struct, not
        /// a reference into storage.
        /// </summary>
        protected override object GetValue(int index)
        {
            return this[index];
        }

        /// <summary>
        /// Only a boxed ArraySegment&lt;T&gt; is accepted; a bare array or T value is rejected.
        /// </summary>
        protected override void SetValue(int index, object value)
        {
            if (value is ArraySegment<T>)
                this[index] = (ArraySegment<T>)value;
            else
                throw new ArgumentException("Wrong type", "value");
        }

        protected override IEnumerator GetEnumeratorProtected()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
