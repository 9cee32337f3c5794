/*
 * A matrix of rowCount by columnCount cells, each cell an ArraySegment<T>, kept as one flat
 * ISegmentVector<T> in row-major or column-major order. Cell indexers map (row, column) to a
 * vector position through the base class. Row, column and diagonal accessors turn that mapping
 * into strided slices of the same vector, and Transpose and Reorganize reuse the vector under a
 * new shape or layout. Deep copies allocate a fresh array for each cell, while AlmostShallowCopy
 * narrows existing segments. The Apply methods write per-cell function results into a second
 * matrix, and the Transform methods overwrite cells in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PRIROLOR.Platform.Data
{
    public class SegmentMatrix<T> : MatrixBase, ISegmentMatrix<T>
    {
        /// <summary>
        /// Every convenience constructor builds a vector of exactly rowCount * columnCount cells
        /// and passes it to the main constructor; the layout-less overloads default to row-major.
        /// </summary>
        public SegmentMatrix(int rowCount, int columnCount) : this(new SegmentVector<T>(rowCount * columnCount), rowCount, columnCount, MatrixLayout.RowMajor) { }

        public SegmentMatrix(int rowCount, int columnCount, MatrixLayout layout) : this(new SegmentVector<T>(rowCount*columnCount), rowCount, columnCount, layout) { }

        public SegmentMatrix(int rowCount, int columnCount, int segmentLength) : this(new SegmentVector<T>(rowCount*columnCount, segmentLength), rowCount, columnCount, MatrixLayout.RowMajor) { }

        public SegmentMatrix(ArraySegment<T>[] segments, int rowCount, int columnCount) : this(new SegmentVector<T>(segments), rowCount, columnCount, MatrixLayout.RowMajor) { }

        public SegmentMatrix(ISegmentVector<T> vector, int rowCount, int columnCount, MatrixLayout layout)
        {
            // The slice keeps only the first rowCount * columnCount cells, so a longer vector can
            // back a smaller matrix. ShallowCopy, Transpose and Reorganize all pass the existing
            // AsVector back through this constructor.
            Slice fullSlice = new Slice(0, rowCount * columnCount);
            // set this.AsVector to a new SegmentVector containing only the segments referred to by vector and slice.
            this.AsVector = vector[fullSlice];
            this.RowCount = rowCount;
            this.ColumnCount = columnCount;
            this.Layout = layout;
        }

        public ArraySegment<T> this[int row, int column]
        {
            get
            {
                if(row < 0 || row >= this.RowCount) throw new ArgumentOutOfRangeException(nameof(row), "Must be >= 0 and < RowCount");
                if(column < 0 || column >= this.ColumnCount) throw new ArgumentOutOfRangeException(nameof(column), "Must be >= 0 and < ColumnCount");
                // The getter returns the segment stored for the cell, and the setter replaces that
                // stored segment as a whole rather than writing into its array.
                return this.AsVector[this.VectorIndexNoCheck(row, column)];
            }
            set
            {
                if(row < 0 || row >= this.RowCount) throw new ArgumentOutOfRangeException(nameof(row), "Must be >= 0 and < RowCount");
                if(column < 0 || column >= this.ColumnCount) throw new ArgumentOutOfRangeException(nameof(column), "Must be >= 0 and < ColumnCount");
                this.AsVector[this.VectorIndexNoCheck(row, column)] = value;
            }
        }

        public new ISegmentVector<T> AsVector
        {
            // The `as` cast yields null if the stored vector is not an ISegmentVector<T>.
            get { return this.AsVectorProtected as ISegmentVector<T>; }
            protected set { this.AsVectorProtected = value; }
        }

        public new ISegmentMatrix<T> ShallowCopy()
        {
            // Each public copy or reshape method here calls the matching protected override and
            // casts the result to ISegmentMatrix<T>.
            return this.ShallowCopyProtected() as ISegmentMatrix<T>;
        }

        public new ISegmentMatrix<T> DeepenThisCopy()
        {
            return this.DeepenThisCopyProtected() as ISegmentMatrix<T>;
        }

        public new ISegmentMatrix<T> DeepCopy()
        {
            return this.DeepCopyProtected() as ISegmentMatrix<T>;
        }

        public new ISegmentMatrix<T> DeepCopy(MatrixLayout layout)
        {
            return this.DeepCopyProtected(layout) as ISegmentMatrix<T>;
        }
        public new ISegmentMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice)
        {
            return this.DeepCopyProtected(rowSlice, columnSlice) as ISegmentMatrix<T>;
        }

        public new ISegmentMatrix<T> DeepCopy(IList<int> rowIndices, IList<int> columnIndices)
        {
            return this.DeepCopyProtected(rowIndices, columnIndices) as ISegmentMatrix<T>;
        }

        public new ISegmentMatrix<T> Transpose()
        {
            return this.TransposeProtected() as ISegmentMatrix<T>;
        }
        public new ISegmentMatrix<T> Reorganize(int rowCount, int columnCount)
        {
            return this.ReorganizeProtected(rowCount, columnCount) as ISegmentMatrix<T>;
        }

        public IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, int segmentIndex)
        {
            return this.DeepCopy(rowSlice, columnSlice, segmentIndex, this.Layout);
        }

        public IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, int segmentIndex, MatrixLayout layout)
        {
            // Takes one element, at segmentIndex, from each selected cell and builds a plain
            // Matrix<T>. For a cell whose segment has Offset 10 and Count 5, segmentIndex 2 reads
            // Array[12].
            int rowCount = rowSlice.Length(this.RowCount), columnCount = columnSlice.Length(this.ColumnCount);
            IMatrix<T> result = new Matrix<T>(rowCount, columnCount, layout);
            for(int i = rowSlice.First(this.RowCount), r = 0; r < rowCount; i += rowSlice.Stride, r++)
            {
                for(int j = columnSlice.First(this.ColumnCount), c = 0; c < columnCount; j += columnSlice.Stride, c++)
                {
                    ArraySegment<T> segment = this[i, j];
                    // A cell with no array, or with a segment too short to hold segmentIndex,
                    // stops the whole copy.
                    if(segment.Array == null || segmentIndex >= segment.Count) throw new InvalidOperationException($"ArraySegment at position [{i},{j}] did not have data at index {segmentIndex}");
                    result[r, c] = segment.Array[segment.Offset + segmentIndex];
                }
            }
            return result;
        }

        public ISegmentMatrix<T> SetSegment(IMatrix<T> source, Slice rowSlice, Slice columnSlice, int segmentIndex)
        {
            int rowCount = rowSlice.Length(this.RowCount), columnCount = columnSlice.Length(this.ColumnCount);
            // The source may be larger than the selection; only its top-left rowCount by
            // columnCount block is read.
            if(source.RowCount < rowCount || source.ColumnCount < columnCount) throw new ArgumentException("Matrix does not have enough rows or columns", nameof(source));
            for(int i = rowSlice.First(this.RowCount), r = 0; r < rowCount; i += rowSlice.Stride, r++)
            {
                for(int j = columnSlice.First(this.ColumnCount), c = 0; c < columnCount; j += columnSlice.Stride, c++)
                {
                    ArraySegment<T> segment = this[i, j];
                    if(segment.Array == null || segmentIndex >= segment.Count) throw new InvalidOperationException($"ArraySegment at position [{i},{j}] did not have data at index {segmentIndex}");
                    // Writes go into the cell's existing array, so every segment that shares that
                    // array sees the new value. Returning this allows call chaining.
                    segment.Array[segment.Offset + segmentIndex] = source[r, c];
                }
            }
            return this;
        }

        public ISegmentMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Slice segmentSlice)
        {
            int rowCount = rowSlice.Length(this.RowCount), columnCount = columnSlice.Length(this.ColumnCount);
            // The result keeps this matrix's layout, and each of its cells gets a newly allocated
            // array.
            ISegmentMatrix<T> result = new SegmentMatrix<T>(new SegmentVector<T>(rowCount * columnCount), rowCount, columnCount, this.Layout);
            for(int i = rowSlice.First(this.RowCount), r = 0; r < rowCount; i += rowSlice.Stride, r++)
            {
                for(int j = columnSlice.First(this.ColumnCount), c = 0; c < columnCount; j += columnSlice.Stride, c++)
                {
                    ArraySegment<T> segment = this[i, j];
                    // Cells with no array are skipped and keep the result's default segment.
                    if(segment.Array != null)
                    {
                        int segmentLength = segmentSlice.Length(segment.Count);
                        T[] newSegment = new T[segmentLength];
                        // With stride 1 the selected elements are contiguous, so one Array.Copy
                        // moves them. Otherwise the loop steps through the source, for example
                        // taking Offset+1, Offset+3, Offset+5 for a slice starting at 1 with
                        // stride 2.
                        if(segmentSlice.Stride == 1) Array.Copy(segment.Array, (segment.Offset + segmentSlice.First(segment.Count)), newSegment, 0, segmentLength);
                        else for(int k = 0, segmentIdx = segmentSlice.First(segment.Count); k < segmentLength; k++, segmentIdx += segmentSlice.Stride) newSegment[k] = segment.Array[segment.Offset + segmentIdx];
                        result[r, c] = new ArraySegment<T>(newSegment);
                    }
                }
            }
            return result;
        }

        public ISegmentMatrix<T> DeepCopy(IList<int> rowIndices, IList<int> columnIndices, Slice segmentSlice)
        {
            if(rowIndices == null) throw new ArgumentNullException(nameof(rowIndices));
            if(columnIndices == null) throw new ArgumentNullException(nameof(columnIndices));
            // This two-argument constructor makes the result row-major whatever this matrix's
            // layout is. Result cell [i, j] comes from source cell [rowIndices[i],
            // columnIndices[j]], so indices may repeat or appear in any order.
            ISegmentMatrix<T> result = new SegmentMatrix<T>(rowIndices.Count, columnIndices.Count);
            for(int i = 0; i < rowIndices.Count; i++)
            {
                if(rowIndices[i] > this.RowCount) throw new ArgumentOutOfRangeException(nameof(rowIndices));
                for(int j = 0; j < columnIndices.Count; j++)
                {
                    if(columnIndices[j] > this.ColumnCount) throw new ArgumentOutOfRangeException(nameof(columnIndices));
                    ArraySegment<T> segment = this[rowIndices[i], columnIndices[j]];
                    if(segment.Array != null)
                    {
                        int segmentLength = segmentSlice.Length(segment.Count);
                        T[] newSegment = new T[segmentLength];
                        // The element selection works the same way as in the slice-based overload
                        // above: Array.Copy for stride 1, a stepping loop otherwise.
                        if(segmentSlice.Stride == 1) Array.Copy(segment.Array, segment.Offset + segmentSlice.First(segment.Count), newSegment, 0, segmentLength);
                        else for(int k = 0, segmentIdx = segmentSlice.First(segment.Count); k < segmentLength; k++, segmentIdx += segmentSlice.Stride) newSegment[k] = segment.Array[segment.Offset + segmentIdx];
                        result[i, j] = new ArraySegment<T>(newSegment);
                    }
                }
            }
            return result;
        }

        public ISegmentMatrix<T> AlmostShallowCopy(Slice rowSlice, Slice columnSlice, Range segmentRange)
        {
            // Produces a row-major matrix whose cells point into the same arrays as this matrix,
            // each narrowed to segmentRange. Writes to elements show in both matrices, but
            // replacing a whole cell in one does not affect the other.
            SegmentMatrix<T> result = new SegmentMatrix<T>(rowSlice.Length(this.RowCount), columnSlice.Length(this.ColumnCount));
            for(int i = 0, ridx = rowSlice.First(this.RowCount); i < result.RowCount; ++i, ridx += rowSlice.Stride)
            {
                for(int j = 0, cidx = columnSlice.First(this.ColumnCount); j < result.ColumnCount; ++j, cidx += columnSlice.Stride)
                {
                    ArraySegment<T> segment = this[ridx, cidx];
                    // The new offset adds the range start to the existing offset. A cell with
                    // Offset 4 and Count 10, under a range starting at 2, begins at array position
                    // 6.
                    result[i, j] = new ArraySegment<T>(segment.Array, segment.Offset + segmentRange.First(segment.Count), segmentRange.Length(segment.Count));
                }
            }
            return result;
        }

        public ISegmentVector<T> this[Slice rowSlice, int column]
        {
            get
            {
                // In row-major order, moving down one row moves ColumnCount positions in the
                // vector. For a 3x4 row-major matrix, Slice.All over column 2 starts at
                // VectorIndex(0, 2) with stride 4 and length 3. In column-major order a column's
                // cells are adjacent, so the row stride is used unchanged.
                int segmentStride = rowSlice.Stride;
                if(this.Layout == MatrixLayout.RowMajor) segmentStride *= this.ColumnCount;
                int segmentIndex = this.VectorIndex(rowSlice.First(this.RowCount), column);
                return this.AsVector[new Slice(segmentIndex, rowSlice.Length(this.RowCount), segmentStride)];
            }
        }
        public ISegmentVector<T> this[int row, Slice columnSlice]
        {
            get
            {
                // Mirror of the column accessor: column-major needs the stride scaled by RowCount,
                // while row-major cells of one row are adjacent.
                int segmentStride = columnSlice.Stride;
                if(this.Layout == MatrixLayout.ColumnMajor) segmentStride *= this.RowCount;
                int segmentIndex = this.VectorIndex(row, columnSlice.First(this.ColumnCount));
                return this.AsVector[new Slice(segmentIndex, columnSlice.Length(this.ColumnCount), segmentStride)];
            }
        }

        public T this[int row, int column, int segmentIndex]
        {
            get
            {
                ArraySegment<T> segment = this[row, column];
                // Reads or writes one element inside a cell's segment, after the cell indexer has
                // checked row and column. The element index is relative to the segment, so it is
                // shifted by Offset.
                if(segmentIndex < 0 || segmentIndex >= segment.Count) throw new ArgumentOutOfRangeException(nameof(segmentIndex), "The segment index must be non-negative and less than the number of elements in the ArraySegment");
                return segment.Array[segment.Offset + segmentIndex];
            }
            set
            {
                ArraySegment<T> segment = this[row, column];
                if(segmentIndex < 0 || segmentIndex >= segment.Count) throw new ArgumentOutOfRangeException(nameof(segmentIndex), "The segment index must be non-negative and less than the number of elements in the ArraySegment");
                segment.Array[segment.Offset + segmentIndex] = value;
            }
        }

        public new ISegmentVector<T> GetRow(int row)
        {
            // GetRow and GetColumn use Slice.All through the strided accessors above, so they
            // return vectors of cell segments, not element values.
            return this[row, Slice.All];
        }

        public new ISegmentVector<T> GetColumn(int column)
        {
            return this[Slice.All, column];
        }

        public new ISegmentVector<T> Diagonal()
        {
            // The diagonal steps one row and one column at a time. In a 3x4 row-major matrix the
            // stride is 5, giving positions 0, 5 and 10, which are cells (0,0), (1,1) and (2,2).
            // In column-major order the stride is RowCount + 1, which is 4, giving 0, 4 and 8. The
            // length is the smaller dimension, and the start is always vector position 0.
            int dStride = (this.Layout == MatrixLayout.RowMajor ? this.ColumnCount + 1 : this.RowCount + 1);
            return this.AsVector[new Slice(0, Math.Min(this.RowCount, this.ColumnCount), dStride)];
        }

        #region standard arithmetic methods

        public ISegmentMatrix<TOut> Apply<TOut>(IppFunction<T, TOut> function, ISegmentMatrix<TOut> result)
        {
            // When no result is given, a row-major matrix of the same size is created. A larger
            // result is accepted, and only its top-left block is written.
            if(result == null) result = new SegmentMatrix<TOut>(this.RowCount, this.ColumnCount);
            else if(result.RowCount < this.RowCount || result.ColumnCount < this.ColumnCount)
                throw new InvalidOperationException("result does not contain enough rows and/or columns");
            for(int i = 0; i < this.RowCount; i++)
            {
                for(int j = 0; j < this.ColumnCount; j++)
                {
                    ArraySegment<T> inSegment = this[i, j];
                    ArraySegment<TOut> resSegment = result[i, j];
                    // Result cells that have no array get one sized to the input segment, so a
                    // freshly created result is filled lazily here.
                    if(resSegment.Array == null)
                    {
                        resSegment = new ArraySegment<TOut>(new TOut[inSegment.Count]);
                        result[i, j] = resSegment;
                    }
                    // The element count passed to the function is the input segment's Count, taken
                    // per cell.
                    function.Invoke(inSegment, resSegment, inSegment.Count);
                }
            }
            return result;
        }

        public ISegmentMatrix<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> function, ISegmentMatrix<T2> input2, ISegmentMatrix<TOut> result)
        {
            if(input2 == null) throw new ArgumentNullException(nameof(input2));
            // input2 must cover at least this matrix's rows and columns; cell [i, j] of input2 is
            // paired with cell [i, j] of this matrix.
            if(input2.RowCount < this.RowCount || input2.ColumnCount < this.ColumnCount) throw new InvalidOperationException("input2 does not contain enough rows and/or columns");
            if(result == null) result = new SegmentMatrix<TOut>(this.RowCount, this.ColumnCount);
            else if(result.RowCount < this.RowCount || result.ColumnCount < this.ColumnCount) throw new InvalidOperationException("result does not contain enough rows and/or columns");
            for(int i = 0; i < this.RowCount; i++)
            {
                for(int j = 0; j < this.ColumnCount; j++)
                {
                    ArraySegment<T> inSegment = this[i, j];
                    ArraySegment<TOut> resSegment = result[i, j];
                    if(resSegment.Array == null)
                    {
                        resSegment = new ArraySegment<TOut>(new TOut[inSegment.Count]);
                        result[i, j] = resSegment;
                    }
                    // Like the one-input overload, the count comes from this matrix's segment, and
                    // result arrays are allocated on demand.
                    function.Invoke(inSegment, input2[i, j], resSegment, inSegment.Count);
                }
            }
            return result;
        }

        public ISegmentMatrix<TOut> Apply<T2, TOut>(IppCFunction<T, T2, TOut> function, T2 input2, ISegmentMatrix<TOut> result)
        {
            if(result == null) result = new SegmentMatrix<TOut>(this.RowCount, this.ColumnCount);
            else if(result.RowCount < this.RowCount || result.ColumnCount < this.ColumnCount) throw new InvalidOperationException("result does not contain enough rows and/or columns");
            for(int i = 0; i < this.RowCount; i++)
            {
                for(int j = 0; j < this.ColumnCount; j++)
                {
                    ArraySegment<T> inSegment = this[i, j];
                    ArraySegment<TOut> resSegment = result[i, j];
                    if(resSegment.Array == null)
                    {
                        resSegment = new ArraySegment<TOut>(new TOut[inSegment.Count]);
                        result[i, j] = resSegment;
                    }
                    // input2 is a single value passed unchanged to every cell's call.
                    function.Invoke(inSegment, input2, resSegment, inSegment.Count);
                }
            }
            return result;
        }

        public ISegmentMatrix<T> Apply(IppFunction<T, T> function)
        {
            // Passing null as the result makes Apply allocate a new matrix, so these shortcut
            // overloads never modify this matrix.
            return this.Apply<T>(function, null);
        }

        public ISegmentMatrix<T> Apply<T2>(IppFunction<T, T2, T> function, ISegmentMatrix<T2> input2)
        {
            return this.Apply<T2, T>(function, input2, null);
        }

        public ISegmentMatrix<T> Apply<T2>(IppCFunction<T, T2, T> function, T2 input2)
        {
            return this.Apply<T2, T>(function, input2, null);
        }

        #endregion

        #region destructive arithmetic methods

        public ISegmentMatrix<T> Transform(Ipp_IFunction<T> function)
        {
            // Works on the whole backing vector in one call and returns this, so the matrix is
            // changed in place.
            this.AsVector.Transform(function);
            return this;
        }

        public ISegmentMatrix<T> Transform<T2>(Ipp_IFunction<T2, T> function, ISegmentMatrix<T2> input2)
        {
            if(input2 == null) throw new ArgumentNullException(nameof(input2));
            if(input2.RowCount < this.RowCount || input2.ColumnCount < this.ColumnCount) throw new InvalidOperationException("input2 does not contain enough rows and/or columns");

            for(int i = 0; i < this.RowCount; i++)
            {
                for(int j = 0; j < this.ColumnCount; j++)
                {
                    ArraySegment<T> resSegment = this[i, j];
                    // Each call reads input2's cell and overwrites this matrix's cell. The count
                    // is this matrix's segment length, so input2's segments must hold at least
                    // that many elements.
                    function.Invoke(input2[i, j], resSegment, resSegment.Count);
                }
            }
            return this;
        }

        public ISegmentMatrix<T> Transform<T2>(IppC_IFunction<T2, T> function, T2 input2)
        {
            // The constant input2 is applied to every cell through the vector's own Transform.
            this.AsVector.Transform(function, input2);
            return this;
        }

        #endregion

        protected override IMatrix ShallowCopyProtected()
        {
            // The copy shares the same backing vector, so it shares both the cell segments and
            // their arrays with this matrix.
            return new SegmentMatrix<T>(this.AsVector, this.RowCount, this.ColumnCount, this.Layout);
        }

        protected override IMatrix DeepenThisCopyProtected()
        {
            // Deepens the backing vector in place and returns this same instance rather than a new
            // matrix.
            this.AsVector.DeepenThisCopy();
            return this;
        }

        protected override IMatrix DeepCopyProtected()
        {
            return new SegmentMatrix<T>(this.AsVector.DeepCopy(), this.RowCount, this.ColumnCount, this.Layout);
        }

        protected override IMatrix DeepCopyProtected(MatrixLayout layout)
        {
            // With the same layout the flat vector can be deep-copied directly. A different layout
            // changes the order of cells in the vector, so cells are copied one by one into a
            // matrix built with the target layout.
            if(layout == this.Layout) return this.DeepCopyProtected();
            else
            {
                SegmentMatrix<T> result = new SegmentMatrix<T>(this.RowCount, this.ColumnCount, layout);
                for(int i = 0; i < this.RowCount; i++)
                {
                    for(int j = 0; j < this.ColumnCount; j++)
                    {
                        ArraySegment<T> segment = this[i, j];
                        T[] newSegment = new T[segment.Count];
                        // Each cell's elements, from Offset through Count, are copied into a new
                        // zero-based array, so the copy shares no storage with this matrix.
                        Array.Copy(segment.Array, segment.Offset, newSegment, 0, segment.Count);
                        result[i, j] = new ArraySegment<T>(newSegment);
                    }
                }
                return result;
            }
        }

        protected override IMatrix DeepCopyProtected(Slice rowSlice, Slice columnSlice)
        {
            // The result is row-major whatever this matrix's layout is. Row i and column j step by
            // the slice strides while r and c count positions in the result.
            SegmentMatrix<T> result = new SegmentMatrix<T>(rowSlice.Length(this.RowCount), columnSlice.Length(this.ColumnCount));
            for(int i = rowSlice.First(this.RowCount), r = 0; r < result.RowCount; i += rowSlice.Stride, r++)
            {
                for(int j = columnSlice.First(this.ColumnCount), c = 0; c < result.ColumnCount; j += columnSlice.Stride, c++)
                {
                    ArraySegment<T> segment = this[i, j];
                    T[] newSegment = new T[segment.Count];
                    Array.Copy(segment.Array, segment.Offset, newSegment, 0, segment.Count);
                    result[r, c] = new ArraySegment<T>(newSegment);
                }
            }
            return result;
        }

        protected override IMatrix DeepCopyProtected(IList<int> rowIndices, IList<int> columnIndices)
        {
            if(rowIndices == null) throw new ArgumentNullException(nameof(rowIndices));
            if(columnIndices == null) throw new ArgumentNullException(nameof(columnIndices));
            // Same cell mapping as the index-list copy with a segment slice, but each cell is
            // copied in full.
            ISegmentMatrix<T> result = new SegmentMatrix<T>(rowIndices.Count, columnIndices.Count);
            for(int i = 0; i < rowIndices.Count; i++)
            {
                if(rowIndices[i] > this.RowCount) throw new ArgumentOutOfRangeException(nameof(rowIndices));
                for(int j = 0; j < columnIndices.Count; j++)
                {
                    if(columnIndices[j] > this.ColumnCount) throw new ArgumentOutOfRangeException(nameof(columnIndices));
                    ArraySegment<T> segment = this[rowIndices[i], columnIndices[j]];
                    T[] newSegment = new T[segment.Count];
                    Array.Copy(segment.Array, segment.Offset, newSegment, 0, segment.Count);
                    result[i, j] = new ArraySegment<T>(newSegment);
                }
            }
            return result;
        }

        /// <summary>
        /// Should be used when performing an operation may change the dimension
        /// of the matrix such as Delete 
        /// </summary>
        public ISegmentMatrix<T> DeepCopyProtected(ISegmentMatrix<T> segmentMatrix,int[] rowindices,int[] columnIndices)
        {
         
            // Drops the listed rows and columns from segmentMatrix, not from this, and deep-copies
            // the remaining cells. The size subtracts the list lengths, so the lists must hold
            // distinct indices inside the matrix. For a 4x5 matrix with rows {1} and columns {0,
            // 3} removed, the result is 3x3, and source cell (2, 1) lands at (1, 0).
            ISegmentMatrix<T> result = new SegmentMatrix<T>(segmentMatrix.RowCount - rowindices.Length, segmentMatrix.ColumnCount - columnIndices.Length);
            int r = 0;
            int c = 0;
            for (int i = 0; i < segmentMatrix.RowCount; i++)
            {
                if (rowindices.Contains(i))
                {
                    continue;
                }

                // c restarts for each kept row, while r advances only past rows that are kept.
                c = 0;
                for (int j = 0; j < segmentMatrix.ColumnCount; j++)
                {

                    if (columnIndices.Contains(j))
                    {
                        continue;
                    }
                    ArraySegment<T> segment = segmentMatrix[i, j];
                    T[] newSegment = new T[segment.Count];
                    Array.Copy(segment.Array, segment.Offset, newSegment, 0, segment.Count);
                    result[r, c++] = new ArraySegment<T>(newSegment);
                }
                r++;
            }
            return result;
        }
        protected override IMatrix TransposeProtected()
        {
            // No data moves: the same vector is read with rows and columns swapped and the layout
            // flipped. Cell (i, j) of the result is cell (j, i) of this matrix, and the two share
            // storage.
            if(this.Layout == MatrixLayout.RowMajor)
                return new SegmentMatrix<T>(this.AsVector, this.ColumnCount, this.RowCount, MatrixLayout.ColumnMajor);
            return new SegmentMatrix<T>(this.AsVector, this.ColumnCount, this.RowCount, MatrixLayout.RowMajor);
        }

        protected override IMatrix ReorganizeProtected(int rowCount, int columnCount)
        {
            // Reinterprets the same flat cell order under a new shape with the same layout. A 2x6
            // row-major matrix reorganized to 3x4 puts old cell (0, 4) at new cell (1, 0).
            return new SegmentMatrix<T>(this.AsVector, rowCount, columnCount, this.Layout);
        }

    }
}
