using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Concrete Vector class handling a vector of vectors
    /// </summary>
    public class VectorOfVectors<T> : Vector<IVector<T>>, IVectorOfVectors<T>
    {
        /// <summary>
        /// Create new VectorOfVectors containing specified number of empty vectors
        /// </summary>
        public VectorOfVectors(int count)
            : this(new IVector<T>[count])
        {
        }

        /// <summary>
        /// Create new VectorOfVectors containing vectors of a specified length
        /// </summary>
        public VectorOfVectors(int count, int length)
            : this(count)
        {
            // Each slot gets its own freshly allocated inner vector, so no two slots share
            // storage; with count 0 the loop is skipped and the container is empty.
            for (int i = 0; i < count; i++)
                this[i] = new Vector<T>(length);
        }

        /// <summary>
        /// Create VectorOfVectors where vector list is given explicitly
        /// </summary>
        public VectorOfVectors(IVector<T>[] data)
            : this(new ArraySegment<IVector<T>>(data))
        {
        }

        /// <summary>
        /// Create VectorOfVector where vector list is given explicitly and inherits the specified number of vectors from the original array, starting at the offset
        /// </summary>
        public VectorOfVectors(IVector<T>[] data, int count, int offset)
            : this(new ArraySegment<IVector<T>>(data, offset, count))
        {
        }

        /// <summary>
        /// Create VectorOfVectors using an ArraySegment for providing the list of inner vectors.
        /// </summary>
        VectorOfVectors(ArraySegment<IVector<T>> data)
            : this(data, data.Count, 1, 0)
        {
        }

        /// <summary>
        /// Create VectorOfVectors using an ArraySegment for providing the list of inner vectors, with an explicitly specified `count`.
        /// </summary>
        VectorOfVectors(ArraySegment<IVector<T>> data, int count)
            : this(data, count, 1, 0)
        {
        }

        /// <summary>
        /// Create VectorOfVectors using an ArraySegment for providing the list of inner vectors, with explicitly specified `count`, `stride` and `offset`.
        /// </summary>
        VectorOfVectors(ArraySegment<IVector<T>> data, int count, int stride, int offset)
            : base(data, count, stride, offset)
        {
        }

        /// <summary>
        /// Gets or sets a subset (slice) of the vectors in the <see cref="IVectorOfVectors{T}"/>. Setting values for the subset (get requires subset of the original value type) modifies original value.
        /// </summary>
        /// <param name="slice">Defines the desired subset to get.</param>
        public new IVectorOfVectors<T> this[Slice slice]
        {
            // The cast yields null if the base returns something other than an IVectorOfVectors;
            // the returned slice shares the outer array with this container, so setting through it
            // changes the original.
            get { return GetSliceProtected(slice) as IVectorOfVectors<T>; }
            set { SetSliceProtected(slice, value); }
        }

        /// <summary>
        /// Creates a true deep copy of all vectors in the <see cref="IVectorOfVectors{T}"/>
        /// </summary>
        /// <returns>A true deep copy.</returns>
        public new IVectorOfVectors<T> DeepCopy()
        {
            // The cast yields null rather than throwing if the protected copy is not an
            // IVectorOfVectors.
            return DeepCopyProtected() as IVectorOfVectors<T>;
        }

        /// <summary>
        /// Creates a true deep copy of the vectors in <see cref="IVectorOfVectors{T}"/> specified by the list of indices.
        /// </summary>
        /// <returns>A true deep copy.</returns>
        public new IVectorOfVectors<T> DeepCopy(IList<int> indices)
        {
            return DeepCopyProtected(indices) as IVectorOfVectors<T>;
        }

        /// <summary>
        /// Performs a deep copy of each vector if necessary to make sure no array or its subsets (e.g slices) are shared.
        /// </summary>
        /// <returns>`this` after modification</returns>
        public new IVectorOfVectors<T> DeepenThisCopy()
        {
            return DeepenThisCopyProtected() as IVectorOfVectors<T>;
        }

        /// <summary>
        /// Creates a shallow copy, i.e. a new object referencing the same arrays.
        /// </summary>
        /// <returns>A new <see cref="IVectorOfVectors{T}"/> referencing the same arrays.</returns>
        public IVectorOfVectors<T> ShallowCopy()
        {
            return ShallowCopyProtected() as IVectorOfVectors<T>;
        }

        /// <summary>
        /// Gets or sets the value of of the data element that is specified by vector index and data index
        /// </summary>
        /// <param name="vectorIndex">Vector index.</param>
        /// <param name="dataIndex">Data index.</param>
        public T this[int vectorIndex, int dataIndex]
        {
            get
            {
                return this[vectorIndex][dataIndex];
            }
            set
            {
                this[vectorIndex][dataIndex] = value;
            }
        }

        /// <summary>
        ///  Creates new vector over all vectors at a single data point (index), copies all data values, and returns the result allocated in a new data block.
        /// </summary>
        public IVector<T> DeepCopy(int dataIndex)
        {
            // Every inner vector is checked before anything is allocated, so a short vector fails
            // the whole call and no partial result is produced. A null inner vector throws here,
            // not ArgumentOutOfRangeException.
            for (int i = 0; i < Count; i++)
            {
                if (dataIndex >= GetValueNoCheck(i).Count)
                    throw new ArgumentOutOfRangeException("dataIndex");
            }
            Vector<T> vout = new Vector<T>(Count);
            for (int i = 0; i < vout.Count; i++)
            {
                vout.SetValueNoCheck(i, GetValueNoCheck(i)[dataIndex]);
            }
            return vout;
        }

        /// <summary>
        ///  Creates a new vector over all specified vectors at a single data index, copies corresponding data values, and returns the result allocated in a new data block.
        /// </summary>
        public IVector<T> DeepCopy(Slice indexSlice, int dataIndex)
        {
            // For example, a slice giving first 1, stride 2 and length 3 reads vectors 1, 3 and 5
            // at dataIndex. Indices are not range-checked here.
            var count = indexSlice.Length(Count);
            Vector<T> vout = new Vector<T>(count);

            for (int i = 0, index = indexSlice.First(Count); i < count; i++, index += indexSlice.Stride)
            {
                vout.SetValueNoCheck(i, GetValueNoCheck(index)[dataIndex]);
            }
            return vout;
        }

        /// <summary>
        /// Sets vector segment at <paramref name="dataIndex"/> with all vectors. This method copies the source vector then returns `this`.
        /// </summary>
        /// <param name="source">The source that is called Src1 in an IPP function</param>
        /// <param name="dataIndex">The index in all vectors where the data should be written</param>
        public IVectorOfVectors<T> SetSegment(IVector<T> source, int dataIndex)
        {
            // The source may be longer than Count; only its first Count elements are written.
            if (source.Count < Count)
                throw new ArgumentException("source vector is too small", "source");

            for (int i = 0; i < Count; i++)
            {
                GetValueNoCheck(i)[dataIndex] = source[i];
            }
            return this;
        }

        /// <summary>
        /// Sets vector segment at <paramref name="dataIndex"/> with all the vectors specified in <paramref name="indexSlice"/>. This method copies the source vector then returns `this`.
        /// </summary>
        /// <param name="source">The source that is called Src1 in an IPP function</param>
        /// <param name="indexSlice">Specifies which vectors to set the values for</param>
        /// <param name="dataIndex">The index in the vectors where the data should be written</param>
        public IVectorOfVectors<T> SetSegment(IVector<T> source, Slice indexSlice, int dataIndex)
        {
            // Writes go through the checked two-index indexer, unlike the reads in the slice
            // DeepCopy.
            var resultLength = indexSlice.Length(Count);
            if (source.Count < resultLength)
                throw new ArgumentException("Vector does not contain enough elements", "source");

            for (int i = indexSlice.First(Count), s = 0; s < resultLength; i += indexSlice.Stride, s++)
                this[i, dataIndex] = source[s];

            return this;
        }

        /// <summary>
        /// Creates new vector of vectors, by copying all data elements for each individual sub-vector given the data slice.
        /// </summary>
        /// <param name="dataSlice">Specifies the desired data sub-set in each vector</param>
        public IVectorOfVectors<T> DeepCopy(Slice dataSlice)
        {
            // Every inner vector is read without a null check, so a null slot throws; the slice
            // overload below skips null slots instead.
            var result = new VectorOfVectors<T>(Count);
            for (int i = 0; i < Count; i++)
                result.SetValueNoCheck(i, GetValueNoCheck(i)[dataSlice].DeepCopy());
            return result;
        }

        /// <summary>
        /// Creates new vector of vectors by copying all data elements in the data slice from each individual vector specified by the vector indices slice.
        /// </summary>
        /// <param name="indexSlice">Specifies the desired vector indexes, which defines the resulting vector of vectors.</param>
        /// <param name="dataSlice">Specifies the desired data sub-set in each vector.</param>
        public IVectorOfVectors<T> DeepCopy(Slice indexSlice, Slice dataSlice)
        {
            var result = new VectorOfVectors<T>(indexSlice.Length(Count));
            for (int i = 0, index = indexSlice.First(Count); i < result.Count; i++, index += indexSlice.Stride)
            {
                var v = GetValueNoCheck(index);
                // Null slots stay null in the result instead of throwing.
                if (v != null)
                    result.SetValueNoCheck(i, v[dataSlice].DeepCopy());
            }

            return result;
        }

        /// <summary>
        /// Creates new vector of vectors, by propagating all data elements for each individual sub-vector given the data slice. Used for optimized performance in some scenarios.
        /// </summary>
        /// <param name="dataSlice">Specifies the desired data sub-set in each vector</param>
        public IVectorOfVectors<T> AlmostShallowCopy(Slice dataSlice)
        {
            // Each result slot is a slice view over the source vector's data, so writing through
            // the result changes this container's data. Only the outer array is new.
            var result = new VectorOfVectors<T>(Count);
            for (int i = 0; i < Count; i++)
            {
                var v = GetValueNoCheck(i);
                if (v != null)
                    result.SetValueNoCheck(i, v[dataSlice]);
            }
            return result;
        }

        /// <summary>
        /// Creates new vector of vectors by propagating all data elements in the data slice from each individual vector specified by the vector indices slice. Used for optimized performance in some scenarios.
        /// </summary>
        /// <param name="indexSlice">Specifies the desired vector indexes, which defines the resulting vector of vectors.</param>
        /// <param name="dataSlice">Specifies the desired data sub-set in each vector.</param>
        public IVectorOfVectors<T> AlmostShallowCopy(Slice indexSlice, Slice dataSlice)
        {
            var result = new VectorOfVectors<T>(indexSlice.Length(Count));
            for (int i = 0, index = indexSlice.First(Count); i < result.Count; i++, index += indexSlice.Stride)
            {
                var v = GetValueNoCheck(index);
                if (v != null)
                    result.SetValueNoCheck(i, v[dataSlice]);
            }

            return result;
        }

        /// <summary>
        /// Applies the specified <see cref="IppVectorFunction{T,TOut}"/> on `this` and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.        
        /// </summary>
        /// <typeparam name="TOut">Type of elements in the result vector
        /// </typeparam>
        public new IVectorOfVectors<TOut> Apply<TOut>(IppVectorFunction<T, TOut> function, IVectorOfVectors<TOut> result)
        {
            // An existing result may have more slots than Count; the slots after Count are left
            // untouched.
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            for (int i = 0; i < Count; i++)
            {
                var vector1 = this[i];
                
                if (vector1 == null)
                    throw new InvalidOperationException($"Vector number {i} is null");

                // Existing result vectors are reused as they are. Their length is not checked
                // against vector1.Count, so a shorter result vector is passed to the function
                // unchanged.
                if (result[i] == null)
                    result[i] = new Vector<TOut>(vector1.Count);
                
                // Call the Ipp function!
                function(vector1, result[i], vector1.Count);
            }

            return result;
        }

        /// <summary>
        /// Applies the list of specified <see cref="IppVectorFunction{T,TOut}"/> on `this` and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        /// <typeparam name="TOut"> Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> Apply<TOut>(IList<IppVectorFunction<T, TOut>> functions, IVectorOfVectors<TOut> result)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            // The list may hold more functions than Count. Function i is applied only to vector i.
            if (Count > functions.Count)
                throw new ArgumentException("Does not contain enough elements", "functions");

            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            for (int i = 0; i < Count; i++)
            {
                var vector1 = this[i];

                if (vector1 == null)
                    throw new InvalidOperationException($"Vector number {i} is null");

                if (result[i] == null)
                    result[i] = new Vector<TOut>(new TOut[vector1.Count]);
                
                // Call the Ipp function!
                functions[i](vector1, result[i], vector1.Count);
            }

            return result;
        }

        /// <summary>
        /// Applies the specified function on `this` and `input2` and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        /// <typeparam name="T2"> Type of elements in the second input vector
        /// </typeparam>
        /// <typeparam name="TOut"> Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> Apply<T2, TOut>(IppVectorFunction<T, T2, TOut> function, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            for (int i = 0; i < Count; i++)
            {
                var vector1 = this[i];
                var vector2 = input2[i];
                var resultVector = result[i];

                if (vector1 == null || vector2 == null)
                    throw new InvalidOperationException($"One of the vectors at index {i} is null");

                // input2 may be longer per vector. Only vector1.Count elements are processed, and
                // that count is passed to the function.
                if (vector1.Count > vector2.Count)
                    throw new InvalidOperationException($"input2 vector at index {i} is too small");

                if (resultVector == null)
                {
                    resultVector = new Vector<TOut>(vector1.Count);
                    result[i] = resultVector;
                }

                // Call the Ipp function!
                function(vector1, vector2, resultVector, vector1.Count);
            }

            return result;
        }

        /// <summary>
        /// Applies the specified list of functions on `this` and `input2` with an output provided by `result` and returns the result.	
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        /// <typeparam name="TOut">Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> Apply<T2, TOut>(IList<IppVectorFunction<T, T2, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result)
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
               result = new VectorOfVectors<TOut>(Count);

            for (int i = 0; i < Count; i++)
            {
                var vector1 = this[i];
                var vector2 = input2[i];
                var resultVector = result[i];

                if (vector1 == null || vector2 == null)
                    throw new InvalidOperationException($"One of the vectors at index {i} is null");

                if (vector1.Count > vector2.Count)
                    throw new InvalidOperationException($"input2 vector at index {i} is too small");

                if (resultVector == null)
                {
                    resultVector = new Vector<TOut>(vector1.Count);
                    result[i] = resultVector;
                }

                // Call the Ipp function!
                functions[i](vector1, vector2, resultVector, vector1.Count);
            }

            return result;
        }

        /// <summary>
        /// Applies the specified function on `this` and `input2` and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.	
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        /// <typeparam name="TOut">Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> Apply<T2, TOut>(IppCVectorFunction<T, T2, TOut> function, T2 input2, IVectorOfVectors<TOut> result)
        {
            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            for (int i = 0; i < Count; i++)
            {
                var vector1 = this[i];
                var resultVector = result[i];

                if (vector1 == null)
                    throw new InvalidOperationException($"The vector at index {i} is null");

                if (resultVector == null)
                {
                    resultVector = new Vector<TOut>(vector1.Count);
                    result[i] = resultVector;
                }

                // Call the Ipp function!
                function(vector1, input2, resultVector, vector1.Count);
            }

            return result;
        }
        
        /// <summary>
        /// Applies the specified function on `this` and puts the results in a newly allocated vector. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Apply(IppVectorFunction<T, T> function)
        {
            // Passing a null result makes Apply allocate a new container, so the input is never
            // overwritten.
            return Apply(function, null);
        }

        /// <summary>
        /// Applies the specified function on `this` and `input2` and puts the results in a newly allocated vector.
        /// Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        public IVectorOfVectors<T> Apply<T2>(IppVectorFunction<T, T2, T> function, IVectorOfVectors<T2> input2)
        {
            return Apply(function, input2, null);
        }

        /// <summary>
        /// Applies the specified function on `this` and puts the results in a newly allocated vector. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.	
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        public IVectorOfVectors<T> Apply<T2>(IppCVectorFunction<T, T2, T> function, T2 input2)
        {
            return Apply(function, input2, null);
        }

        /// <summary>
        /// Applies the list of specified <see cref="IppVectorFunction{T,TOut}"/> on `this` in parallel and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// This function lets you use individual IPP functions for each vector. For example each vector could have been resampled to a different number of outputs.
        /// </summary>
        /// <typeparam name="TOut"> Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> ParallelApply<TOut>(IList<IppVectorFunction<T, TOut>> functions, IVectorOfVectors<TOut> result)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            if (Count > functions.Count)
                throw new ArgumentException("Does not contain enough elements", "functions");

            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            // Each iteration touches only index i of result and functions. Concurrent writes to
            // different slots of result are assumed not to interfere. An exception in any
            // iteration surfaces as an AggregateException from Parallel.For.
            Parallel.For(0, Count, i =>
                {
                    var vector1 = this[i];

                    if (vector1 == null)
                        throw new InvalidOperationException($"Vector number {i} is null");

                    if (result[i] == null)
                        result[i] = new Vector<TOut>(new TOut[vector1.Count]);

                    // Call the Ipp function!
                    functions[i](vector1, result[i], vector1.Count);
                });

            return result;
        }

        /// <summary>
        /// Applies the list of specified functions on `this` and `input2` in parallel and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// This function lets you use individual IPP functions for each vector. For example each vector could have been resampled to a different number of outputs.
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        /// <typeparam name="TOut">Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> ParallelApply<T2, TOut>(IList<IppVectorFunction<T, T2, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result)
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
               result = new VectorOfVectors<TOut>(Count);

            // The validation runs inside the parallel body, so other indices may already have been
            // written when one of them throws.
            Parallel.For(0, Count, i =>
                {
                    var vector1 = this[i];
                    var vector2 = input2[i];
                    var resultVector = result[i];

                    if (vector1 == null || vector2 == null)
                        throw new InvalidOperationException($"One of the vectors at index {i} is null");

                    if (vector1.Count > vector2.Count)
                        throw new InvalidOperationException($"input2 vector at index {i} is too small");
                    
                    if (resultVector == null)
                    {
                        resultVector = new Vector<TOut>(vector1.Count);
                        result[i] = resultVector;
                    }

                    // Call the Ipp function!
                    functions[i](vector1, vector2, resultVector, vector1.Count);
                });

            return result;
        }

        /// <summary>
        /// Applies the list of specified functions on `this`, `input2`, `input3` and `input4` in parallel and puts the results in the specified `result`. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// This function lets you use individual IPP functions for each vector. For example each vector could have been resampled to a different number of outputs.
        /// </summary>
        /// <typeparam name="T2">Type of elements in the second input vector
        /// </typeparam>
        /// <typeparam name="T3">Type of elements in the third input vector
        /// </typeparam>
        /// <typeparam name="T4">Type of elements in the forth input vector
        /// </typeparam>
        /// <typeparam name="TOut">Type of elements in the result vector
        /// </typeparam>
        public IVectorOfVectors<TOut> ParallelApply<T2, T3,T4, TOut>(IList<IppVectorFunction<T, T2, T3, T4, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<T3> input3, IVectorOfVectors<T4> input4, IVectorOfVectors<TOut> result)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            if (Count > functions.Count)
                throw new ArgumentException("Does not contain enough elements", "functions");

            if (result != null && Count > result.Count)
                throw new ArgumentException("Does not contain enough elements", "result");

            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            if (Count > input3.Count)
                throw new ArgumentException("Does not contain enough elements", "input3");

            if (Count > input4.Count)
                throw new ArgumentException("Does not contain enough elements", "input4");

            if (result == null)
               result = new VectorOfVectors<TOut>(Count);

            // Vector 1 sets the length. Inputs 2 to 4 must each be at least that long, and any
            // longer inputs are read only up to vector1.Count.
            Parallel.For(0, Count, i =>
                {
                    var vector1 = this[i];
                    var vector2 = input2[i];
                    var vector3 = input3[i];
                    var vector4 = input4[i];
                    var resultVector = result[i];

                    if (vector1 == null || vector2 == null || vector3 == null || vector4 == null)
                        throw new InvalidOperationException($"One of the vectors at index {i} is null");

                    if (vector1.Count > vector2.Count || vector1.Count > vector3.Count || vector1.Count > vector4.Count)
                        throw new InvalidOperationException($"One of the input vectors at index {i} is too small");

                    if (resultVector == null)
                    {
                        resultVector = new Vector<TOut>(vector1.Count);
                        result[i] = resultVector;
                    }
                    
                    // Call the Ipp function!
                    functions[i](vector1, vector2,vector3,vector4, resultVector, vector1.Count);
                });

            return result;
        }


        /// <summary>
        /// Applies the specified function on all internal vectors and overrides them with the result. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Transform(Ipp_IVectorFunction<T> function)
        {
            // Call the Ipp function!
            for (int i = 0; i < Count; i++)
            {
                var v = GetValueNoCheck(i);

                if (v == null)
                    throw new InvalidOperationException("A vector is null");

                // The function writes in place into the vector's own data, so any slice or shallow
                // copy sharing that data sees the change.
                function(v, v.Count);
            }

            return this;
        }

        /// <summary>
        /// Applies the specified function on all the internal vectors and overrides the internal vector results with the the operation results provided by 'input2'. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Transform<T2>(Ipp_IVectorFunction<T2,T> function, IVectorOfVectors<T2> input2)
        {
            if (Count > input2.Count)
                throw new ArgumentException("Does not contain enough elements", "input2");

            // Call the Ipp function!
            for (int i = 0; i < Count; i++)
            {
                var vector1 = GetValueNoCheck(i);
                var vector2 = input2[i];

                if (vector1 == null || vector2 == null)
                    throw new InvalidOperationException($"One of the vectors at index {i} is null");

                // input2 supplies the source and this container receives the output, which is the
                // reverse of the Apply argument order.
                if (vector2.Count < vector1.Count)
                    throw new InvalidOperationException($"The ArraySegment at index {i} in input2 is too small");

                function(vector2, vector1, vector1.Count);
            }

            return this;
        }

        /// <summary>
        /// Applies the specified function on all the internal vectors and overrides the result. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Transform<T2>(IppC_IVectorFunction<T2,T> function, T2 input2)
        {
            // Call the Ipp function!
            for (int i = 0; i < Count; i++)
            {
                var v = GetValueNoCheck(i);
                
                if (v == null)
                    throw new InvalidOperationException("A vector is null");

                // The constant input2 is passed first, followed by the vector to overwrite in
                // place.
                function(input2, v, v.Count);
            }

            return this;
        }

        /// <summary>
        /// Applies the specified function on all the internal vectors and overrides the internal vector results with the the operation results. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Transform(IList<Ipp_IVectorFunction<T>> functions)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            if (functions.Count < Count)
                throw new ArgumentException("List does not contain enough elements", "functions");

            // Call the Ipp function!
            for (int i = 0; i < Count; i++)
            {
                // This overload does not check for null slots, so a null vector throws
                // NullReferenceException when v.Count is read.
                var v = GetValueNoCheck(i);
                functions[i](v, v.Count);
            }

            return this;
        }

        /// <summary>
        /// Applies the specified function on all the internal vectors and overrides the internal vector results with the the operation results provided by 'input2'. Is meant to be used on `Operation` vectors, but because an operation vector is just a regular vector it's possible to call it on any kind of vector.
        /// </summary>
        public IVectorOfVectors<T> Transform<T2>(IList<Ipp_IVectorFunction<T2,T>> functions, IVectorOfVectors<T2> input2)
        {
            if (functions == null)
                throw new ArgumentNullException("functions");

            if (input2 == null)
                throw new ArgumentNullException("input2");

            if (functions.Count < Count)
                throw new ArgumentException("List does not contain enough elements", "functions");

            // Neither the input2 slots nor their lengths are checked before the function is
            // called.
            if (input2.Count < Count)
                throw new ArgumentException("Input2 does not contain enough elements", "input");

            // Call the Ipp function!
            for (int i = 0; i < Count; i++)
            {
                var v1 = GetValueNoCheck(i);
                functions[i](input2[i], v1, v1.Count);
            }
            return this;
        }

        protected override IVector ShallowCopyProtected()
        {
            // The new object shares DataBlock with this one, along with its stride and offset, so
            // slot assignments through either are visible in both.
            return new VectorOfVectors<T>(new ArraySegment<IVector<T>>(m_dataArray), Count, Stride, ArrayOffset);
        }

        protected override IVector DeepCopyProtected(IList<int> indices)
        {
            if (indices == null)
                throw new ArgumentNullException("indices");

            var result = new VectorOfVectors<T>(indices.Count);
            for (int i = 0; i < indices.Count; i++)
            {
                // Only the upper bound is checked; a negative index is caught by
                // ArgumentOutOfRangeException only if GetValueNoCheck throws it. A null slot at a
                // chosen index throws.
                if (indices[i] >= Count) throw new ArgumentOutOfRangeException("indices");
                result.SetValueNoCheck(i, GetValueNoCheck(indices[i]).DeepCopy());
            }

            return result;
        }

        protected override IVector DeepenThisCopyProtected()
        {
            // Compacts the strided view into a fresh contiguous array. After this, stride is 1 and
            // offset is 0, and this no longer shares slots with earlier slices or shallow copies.
            var newData = new IVector<T>[Count];

            for (int i = 0; i < Count; i++)
            {
                var v = GetValueNoCheck(i);
                if (v != null)
                    newData[i] = v.DeepCopy();
            }

            // DataBlock must be replaced before ArrayOffset and Stride are reset. The old offset
            // and stride describe the old array, not newData.
            DataBlock = new ArraySegment<IVector<T>>(newData);
            ArrayOffset = 0;
            Stride = 1;

            return this;
        }

        protected override IVector GetSliceProtected(Slice slice)
        {
            // Slices compose. For example, a view with stride 2 and offset 1, sliced with first 3
            // and stride 3, gives stride 6 and offset 1 + 2*3 = 7 in the shared block.
            return new VectorOfVectors<T>(new ArraySegment<IVector<T>>(m_dataArray), slice.Length(Count), Stride*slice.Stride, ArrayOffset + Stride * slice.First(Count));
        }

        protected override void SetSliceProtected(Slice slice, IVector value)
        {
            var v = value as IVectorOfVectors<T>;

            // value must be an IVectorOfVectors<T>; otherwise v is null and the loop throws
            // NullReferenceException.
            if (value.Count < slice.Length(Count)) throw new ArgumentException("Value vector is too small to fill all specified elements in target vector", "value");
            for (int i = slice.First(Count), count = 0; count < slice.Length(Count); count++, i += slice.Stride)
                this[i] = v[count];
        }
    }
}
