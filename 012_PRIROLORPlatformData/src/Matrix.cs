using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// A rectangular collection of values, arranged according to the shape and given layout.
    /// </summary>
    /// <remarks>
    /// This class uses reference semantics, so it's possible to have multiple matrix instances with
    /// where the same data block is shared.  For example, the shallow copied instance of a matrix
    /// will share the same data block.  When in doubt, use one of the deep copy methods.
    /// </remarks>
    /// <typeparam name="T">The matrix element data type</typeparam>
    public class Matrix<T> : MatrixBase, IMatrix<T>
    {
        #region Constructor(s)

        /// <summary>
        /// Create a row major dense matrix with the given dimensions.
        /// </summary>
        /// <param name="data">The data</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="data"/> is null</exception>
        public Matrix(T[,] data) : this(data, MatrixLayout.RowMajor) { }

        /// <summary>
        /// Create a dense matrix with the given dimensions.
        /// </summary>
        /// <param name="data">The data</param>
        /// <param name="layout">The layout</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="data"/> is null</exception>
        public Matrix(T[,] data, MatrixLayout layout)
        : this(data.GetLength(0), data.GetLength(1), layout)
        {
            // Elements are copied one by one through the indexer, so the source array is always
            // row-by-row while the flat block follows the chosen layout. For a 2x3 array in
            // column-major layout, element [1,2] lands at index 1 + 2*2 = 5.
            for (int row = 0; row < RowCount; row++)
            {
                for (int column = 0; column < ColumnCount; column++)
                {
                    this[row, column] = data[row, column];
                }
            }
        }

        /// <summary>
        /// Create a row major dense matrix with the given dimensions.
        /// </summary>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        public Matrix(int rowCount, int columnCount) : this(new T[rowCount * columnCount], rowCount, columnCount, MatrixLayout.RowMajor) {}

        /// <summary>
        /// Create a dense matrix with the given dimensions.
        /// </summary>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        /// <param name="layout">The layout</param>
        public Matrix(int rowCount, int columnCount, MatrixLayout layout) : this(new T[rowCount * columnCount], rowCount, columnCount, layout) {}

        /// <summary>
        /// Create a new row major matrix with the given dimensions, and using the given data block.
        /// </summary>
        /// <param name="dataBlock">The data block.  See remarks.</param>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        /// <remarks>
        /// The <paramref name="dataBlock"/> must have at least <c>rowCount * columnCount</c>
        /// values in the block.  If more are provided, only the first <c>rowCount * columnCount</c>
        /// values will be used.  This instance will assign itself to the <paramref name="dataBlock"/>.
        /// </remarks>
        public Matrix(T[] dataBlock, int rowCount, int columnCount) : this(dataBlock, rowCount, columnCount, MatrixLayout.RowMajor) { }

        /// <summary>
        /// Create a new matrix with the given dimensions, and using the given data block.
        /// </summary>
        /// <param name="dataBlock">The data block.  See remarks.</param>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        /// <param name="layout">The layout</param>
        /// <remarks>
        /// The <paramref name="dataBlock"/> must have at least <c>rowCount * columnCount</c>
        /// values in the block.  If more are provided, only the first <c>rowCount * columnCount</c>
        /// values will be used.  This instance will assign itself to the <paramref name="dataBlock"/>.
        /// </remarks>
        public Matrix(T[] dataBlock, int rowCount, int columnCount, MatrixLayout layout)
        : this(new ArraySegment<T>(dataBlock, 0, dataBlock.Length), rowCount, columnCount, layout) { }

        /// <summary>
        /// Create a new row major matrix with the given dimensions, and using the given data block.
        /// </summary>
        /// <param name="dataBlock">The array segment, which defines the data array, offset, and count.argument.</param>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        /// <remarks>
        /// The <paramref name="dataBlock"/> must have at least <c>rowCount * columnCount</c>
        /// values in the block.  If more are provided, only the first <c>rowCount * columnCount</c>
        /// values will be used.  This instance will assign itself to the <paramref name="dataBlock"/>.
        /// </remarks>
        public Matrix(ArraySegment<T> dataBlock, int rowCount, int columnCount) : this(dataBlock, rowCount, columnCount, MatrixLayout.RowMajor) { }

        /// <summary>
        /// Create a new matrix with the given dimensions, and using the given data block.
        /// </summary>
        /// <param name="dataBlock">The array segment, which defines the data array, offset, and count.</param>
        /// <param name="rowCount">The number of rows the matrix will have.</param>
        /// <param name="columnCount">The number of columns the matrix will have.</param>
        /// <param name="layout">The layout</param>
        /// <remarks>
        /// The <paramref name="dataBlock"/> must have at least <c>rowCount * columnCount</c>
        /// values in the block.  If more are provided, only the first <c>rowCount * columnCount</c>
        /// values will be used.  This instance will assign itself to the <paramref name="dataBlock"/>.
        /// </remarks>
        public Matrix(ArraySegment<T> dataBlock, int rowCount, int columnCount, MatrixLayout layout)
        : this(new Vector<T>(dataBlock, (rowCount * columnCount)), rowCount, columnCount, layout) { }

        /// <summary>
        /// Create a new row major matrix from the given vector.
        /// </summary>
        /// <param name="vector">The vector</param>
        /// <param name="rowCount">The number of rows</param>
        /// <param name="columnCount">The number of columns</param>
        /// <exception cref="ArgumentOutOfRangeException">Throw if <paramref name="rowCount"/> less than one</exception>
        /// <exception cref="ArgumentOutOfRangeException">Throw if <paramref name="columnCount"/> less than one</exception>
        /// <exception cref="ArgumentException">If number of elements in vector is less than <c>rowCount * columnCount</c></exception>
        public Matrix(IVector<T> vector, int rowCount, int columnCount) : this(vector, rowCount, columnCount, MatrixLayout.RowMajor) { }

        /// <summary>
        /// Create a new matrix from the given vector.
        /// </summary>
        /// <param name="vector">The vector</param>
        /// <param name="rowCount">The number of rows</param>
        /// <param name="columnCount">The number of columns</param>
        /// <param name="layout">The layout</param>
        /// <exception cref="ArgumentOutOfRangeException">Throw if <paramref name="rowCount"/> less than one</exception>
        /// <exception cref="ArgumentOutOfRangeException">Throw if <paramref name="columnCount"/> less than one</exception>
        /// <exception cref="ArgumentException">If number of elements in vector is less than <c>rowCount * columnCount</c></exception>
        public Matrix(IVector<T> vector, int rowCount, int columnCount, MatrixLayout layout)
        {
            // Zero rows or columns are rejected here, so every matrix built through this
            // constructor has at least one element.
            if (rowCount <= 0)
                throw new ArgumentOutOfRangeException("rowCount", "Must be a positive integer");

            if (columnCount <= 0)
                throw new ArgumentOutOfRangeException("columnCount", "Must be a positive integer");

            // The product rowCount * columnCount is plain int arithmetic and is not checked for
            // overflow, so very large dimensions can wrap before this comparison.
            if (vector.Count < (rowCount * columnCount))
                throw new ArgumentException($"The data block is too small ({vector.Count}) for a matrix with {rowCount} rows and {columnCount} columns");

            // A longer vector is cut down to its first rowCount * columnCount elements through a
            // slice, so that AsVector.Count always equals the element count of the matrix.
            if (vector.Count > (rowCount * columnCount))
                this.AsVector = vector[new Slice(0, (rowCount * columnCount))];
            else
                this.AsVector = vector;

            // The shape and layout are set only after the data checks pass, so a failed
            // construction never leaves a partly set shape behind.
            this.RowCount = rowCount;
            this.ColumnCount = columnCount;
            this.Layout = layout;

        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Get the matrix as a vector.
        /// </summary>
        public IVector<T> AsVector
        {
            // The cached Vector is used when it is available, and otherwise the general vector
            // stored in AsVectorProtected is returned.
            get => this.Vector ?? this.AsVectorProtected as IVector<T>;
            protected set
            {
                // Both views are updated together. Vector is kept only for a Vector<T> with stride
                // 1, because the fast paths index m_dataArray as one contiguous run starting at
                // ArrayOffset.
                this.AsVectorProtected = value;
                this.Vector = value as Vector<T>;
                // A strided vector, such as a transposed or sliced view, must go through the
                // general IVector indexer so that its stride is applied.
                if (value.Stride != 1)
                    this.Vector = null;
            }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Gets or sets the element in the desired row and column.
        /// </summary>
        /// <param name="row"> The row</param>
        /// <param name="column"> The column</param>
        /// <value>The desired element</value>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="row" /> or <paramref name="column" /> is less than 0 or greater than or equal to RowCount or ColumnCount, respectively.</exception>
        public virtual T this[int row, int column]
        {
            get
            {
                if (row < 0 || row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row");
                if (column < 0 || column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column");
                // The fast path repeats the VectorIndexNoCheck formula inline against the raw
                // array plus ArrayOffset. If the index mapping changes, it must change here as
                // well. In a 3x4 row-major matrix, [2,1] maps to 2*4 + 1 = 9.
                return this.Vector != null
                    ? this.Vector.m_dataArray[this.Vector.ArrayOffset + (this.Layout == MatrixLayout.RowMajor ? row * this.ColumnCount + column : row + column * this.RowCount)]:
                    this.AsVector[VectorIndexNoCheck(row, column)];
            }
            set
            {
                if (row < 0 || row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row");
                if (column < 0 || column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column");
                // The same inline formula as in the getter is used here, so any change to the
                // mapping must be made in both places.
                if (this.Vector != null)
                    this.Vector.m_dataArray[this.Vector.ArrayOffset + (this.Layout == MatrixLayout.RowMajor ? row * this.ColumnCount + column : row + column * this.RowCount)] = value;
                else
                    this.AsVector[VectorIndexNoCheck(row, column)] = value;
            }
        }

        /// <summary>
        /// Gets or sets the vector of the row and column slice.
        /// </summary>
        /// <param name="rowSlice"> The slice of rows</param>
        /// <param name="column"> The column</param>
        /// <value>The desired vector (can be empty)</value>
        /// <exception cref="ArgumentNullException">If <paramref name="rowSlice" /> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="column" /> is less than 0 or greater than or equal to rowCount.</exception>
        public IVector<T> this[Slice rowSlice, int column]
        {
            get
            {
                // Only the upper bound of column is checked here. A negative column is passed
                // through to VectorIndexNoCheck and then to the vector slice.
                if (column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column");

                // Moving down one row skips a whole row in row-major storage. For example, with 4
                // columns and a row slice stride of 2, the effective stride is 8.
                int effectiveStride = rowSlice.Stride;
                if (this.Layout == MatrixLayout.RowMajor)
                {
                    effectiveStride = this.ColumnCount * effectiveStride;
                }

                // The slice is resolved against RowCount to find its first row and length, and the
                // result is a view over the shared data rather than a copy.
                int effectiveIndex = VectorIndexNoCheck(rowSlice.First(this.RowCount), column);
                return this.AsVector[new Slice(effectiveIndex, rowSlice.Length(this.RowCount), effectiveStride)];
            }
            set
            {
                if (column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column");

                // Extra elements in value beyond the slice length are ignored. Only a value that
                // is too short is rejected.
                int length = rowSlice.Length(this.RowCount);
                if (length > value.Count)
                    throw new ArgumentException("The vector is too small", "value");

                int effectiveStride = rowSlice.Stride;
                if (this.Layout == MatrixLayout.RowMajor)
                {
                    effectiveStride = this.ColumnCount * effectiveStride;
                }

                int effectiveIndex = VectorIndexNoCheck(rowSlice.First(this.RowCount), column);
                // The elements are written one at a time using the same stride arithmetic as the
                // getter.
                for (int i = 0, j = effectiveIndex; i < length; i++, j += effectiveStride)
                {
                    this.AsVector[j] = value[i];
                }
            }
        }

        /// <summary>
        /// Gets or sets the vector of the row and column slice.
        /// </summary>
        /// <param name="row"> The row</param>
        /// <param name="columnSlice"> The slice of columns</param>
        /// <value>The desired vector</value>
        /// <exception cref="ArgumentNullException">if <paramref name="columnSlice" /> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">if <paramref name="row" /> is less than 0 or greater than or equal to rowCount</exception>
        public IVector<T> this[int row, Slice columnSlice]
        {
            get
            {
                // Only the upper bound of row is checked, in the same way as the row-slice indexer
                // checks only the upper bound of column.
                if (row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row");

                // Moving across one column skips a whole column in column-major storage. For
                // example, with 3 rows and a column slice stride of 1, the effective stride is 3.
                int effectiveStride = columnSlice.Stride;
                if (this.Layout == MatrixLayout.ColumnMajor)
                {
                    effectiveStride = this.RowCount * effectiveStride;
                }

                int effectiveIndex = VectorIndexNoCheck(row, columnSlice.First(this.ColumnCount));
                return this.AsVector[new Slice(effectiveIndex, columnSlice.Length(this.ColumnCount), effectiveStride)];
            }
            set
            {
                if (row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row");

                int length = columnSlice.Length(this.ColumnCount);
                if (length > value.Count)
                    throw new ArgumentException("The vector is too small", "value");

                int effectiveStride = columnSlice.Stride;
                if (this.Layout == MatrixLayout.ColumnMajor)
                {
                    effectiveStride = this.RowCount * effectiveStride;
                }

                int effectiveIndex = VectorIndexNoCheck(row, columnSlice.First(this.ColumnCount));
                for (int i = 0, j = effectiveIndex; i < length; i++, j += effectiveStride)
                {
                    this.AsVector[j] = value[i];
                }
            }
        }

        /// <summary>
        /// Gets or sets the submatrix of the row and column slice.
        /// </summary>
        /// <param name="rowSlice"> The slice of rows</param>
        /// <param name="columnSlice"> The slice of columns</param>
        /// <value> The subMatrix</value>
        /// <exception cref="ArgumentNullException">Throw if <paramref name="rowSlice"/> is null</exception>
        /// <exception cref="ArgumentNullException">Throw if <paramref name="columnSlice"/> is null</exception>
        public IMatrix<T> this[Slice rowSlice, Slice columnSlice]
        {
            get
            {
                // Unlike the single-row and single-column indexers, this returns a new row-major
                // copy, so writing to it does not change this matrix.
                IMatrix<T> subMatrix = new Matrix<T>(rowSlice.Length(this.RowCount), columnSlice.Length(this.ColumnCount));
                for (int rowIndex = 0, row = rowSlice.First(this.RowCount); rowIndex < rowSlice.Length(this.RowCount); rowIndex++, row += rowSlice.Stride)
                {
                    for (int colIndex = 0, column = columnSlice.First(this.ColumnCount);
                         colIndex < columnSlice.Length(this.ColumnCount);
                         colIndex++, column += columnSlice.Stride)
                    {
                        subMatrix[rowIndex, colIndex] = this[row, column];
                    }
                }
                return subMatrix;
            }
            set
            {
                int numRows = rowSlice.Length(this.RowCount);
                // The value may be larger than the slice. Only its top-left numRows by numCols
                // block is copied in.
                if (numRows > value.RowCount)
                    throw new ArgumentException("The matrix row count is too small", "value");

                int numCols = columnSlice.Length(this.ColumnCount);
                if (numCols > value.ColumnCount)
                    throw new ArgumentException("The matrix column count is too small", "value");

                for (int rowIndex = 0, row = rowSlice.First(this.RowCount); rowIndex < numRows;
                     rowIndex++, row += rowSlice.Stride)
                {
                    for (int colIndex = 0, column = columnSlice.First(this.ColumnCount); colIndex < numCols;
                         colIndex++, column += columnSlice.Stride)
                    {
                        this[row, column] = value[rowIndex, colIndex];
                    }
                }
            }
        }

        /// <summary>
        /// Gets the vector at the desired <paramref name="row" />.
        /// </summary>
        /// <param name="row"> The desired row</param>
        /// <returns>The row vector</returns>
        /// <exception cref="ArgumentOutOfRangeException">If <paramref name="row" /> is less than 0 or greater than or equal to rowCount</exception>
        public IVector<T> GetRow(int row)
        {
            // In row-major layout a row is contiguous, starting at offset + row * ColumnCount. In
            // column-major layout a row is strided by RowCount. Either way the returned vector
            // shares the same data array.
            return this.Vector != null
                ? (this.Layout == MatrixLayout.RowMajor
                    ? new Vector<T>(this.Vector.m_dataArray, this.ColumnCount, this.Vector.ArrayOffset + (row * this.ColumnCount))
                    : new Vector<T>(this.Vector.m_dataArray, this.ColumnCount, this.Vector.ArrayOffset + row, this.RowCount))
                : this[row, Slice.All];
        }

        /// <summary>
        /// Sets the given <paramref name="row" /> with the given <paramref name="vector" />.
        /// </summary>
        /// <param name="row">The desired row</param>
        /// <param name="vector">The given vector</param>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="vector" /> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="row" /> is less than 0 or greater than or equal to rowCount</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="vector" />'s count is less than ColumnCount</exception>
        public void SetRow(int row, IVector<T> vector)
        {
            if (row < 0 || row >= this.RowCount)
                throw new ArgumentOutOfRangeException("row");
            if (vector == null)
                throw new ArgumentNullException("vector");
            if (vector.Count < this.ColumnCount)
                throw new ArgumentOutOfRangeException("vector", "The vector is too small to fill a row in this matrix");

            for (int i = 0; i < this.ColumnCount; i++)
            {
                this[row, i] = vector[i];
            }
        }

        /// <summary>
        /// Gets the desired <paramref name="column" />.
        /// </summary>
        /// <param name="column">The desired column</param>
        /// <returns>A vector of the desired column</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="column" /> is less than 0 or greater than or equal to ColumnCount</exception>
        public IVector<T> GetColumn(int column)
        {
            // This mirrors GetRow. In row-major layout a column has stride ColumnCount, and in
            // column-major layout it is a contiguous run starting at offset + column * RowCount.
            return this.Vector != null
                ? (this.Layout == MatrixLayout.RowMajor
                    ? new Vector<T>(this.Vector.m_dataArray, this.RowCount, this.Vector.ArrayOffset + column, this.ColumnCount)
                    : new Vector<T>(this.Vector.m_dataArray, this.RowCount, this.Vector.ArrayOffset + column * this.RowCount))
                : this[Slice.All, column];
        }

        /// <summary>
        /// Sets the given <paramref name="column" /> with the given <paramref name="vector" />.
        /// </summary>
        /// <param name="column">The desired column</param>
        /// <param name="vector">The given vector</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="column" /> is less than 0 or greater than or equal to ColumnCount</exception>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="vector" /> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="vector" /> is less than RowCount</exception>
        public void SetColumn(int column, IVector<T> vector)
        {
            if (column < 0 || column >= this.ColumnCount)
                throw new ArgumentOutOfRangeException("column");
            if (vector == null)
                throw new ArgumentNullException("vector");
            if (vector.Count < this.RowCount)
                throw new ArgumentOutOfRangeException("vector", "The vector is too small to fill a column in this matrix");

            for (int i = 0; i < this.RowCount; i++)
            {
                this[i, column] = vector[i];
            }
        }

        /// <summary>
        /// Gets the vector populated with the diagonal of this matrix.
        /// </summary>
        public IVector<T> Diagonal()
        {
            // Moving one step down the diagonal moves one row and one column, which is the leading
            // dimension plus 1. In a 3x3 row-major matrix this gives indices 0, 4 and 8. The slice
            // is a view over the shared data.
            int stride = (this.Layout == MatrixLayout.RowMajor) ? (this.ColumnCount + 1) : (this.RowCount + 1);
            return this.AsVector[new Slice(0, Math.Min(this.RowCount, this.ColumnCount), stride)];
        }

        /// <summary>
        /// Calculates a matrix resulting from applying the given element function to each
        /// pair of elements in this matrix. Stores the results in the optional result matrix.
        /// </summary>
        /// <typeparam name="TOut">Type of the result matrix.</typeparam>
        /// <param name="unaryFunction">The element function to apply.</param>
        /// <param name="result">The matrix to store the results in.</param>
        ///
        /// <returns name="Matrix">The result of the calculation</returns>
        public IMatrix<TOut> Apply<TOut>(ElementFunction<T, TOut> unaryFunction, IMatrix<TOut> result)
        {
            // A result created here copies this matrix's layout, so the fast vector path below is
            // always taken for it.
            if (result == null)
                result = new Matrix<TOut>(this.RowCount, this.ColumnCount, this.Layout);
            else if (result.RowCount != this.RowCount || result.ColumnCount != this.ColumnCount)
                throw new InvalidOperationException("Result must have same dimensions as this matrix");

            // Matching layouts put corresponding elements at the same flat index, so the whole
            // operation can run over the flat vectors.
            if (this.Layout == result.Layout) // Can do vector operations
                this.AsVector.Apply(unaryFunction, result.AsVector);
            else // Have to do every element individually.
            {
                for (int row = 0; row < this.RowCount; row++)
                {
                    for (int column = 0; column < this.ColumnCount; column++)
                        result[row, column] = unaryFunction(this[row, column]);
                }
            }

            return result;
        }

        /// <summary>
        /// Calculates a matrix resulting from applying the given element function to each
        /// pair of elements in this matrix. Stores the results in the optional result matrix.
        /// </summary>
        /// <typeparam name="T2">Type of the second operand matrix.</typeparam>
        /// <typeparam name="TOut">Type of the result matrix.</typeparam>
        /// <param name="binaryFunction">The element function to apply.</param>
        /// <param name="operand2">The second operand matrix.</param>
        /// <param name="result">The matrix to store the results in.</param>
        ///
        /// <returns name="Matrix">The result of the calculation</returns>
        public IMatrix<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, IMatrix<T2> operand2, IMatrix<TOut> result)
        {
            // operand2 must be present and have exactly the same shape as this matrix. A result
            // matrix, if one is given, must have the same shape as well.
            if (operand2 == null || operand2.RowCount != this.RowCount || operand2.ColumnCount != this.ColumnCount)
                throw new ArgumentException("Must exist and have the same dimensions", "operand2");
            if (result != null && (result.RowCount != this.RowCount || result.ColumnCount != this.ColumnCount))
                throw new InvalidOperationException("Result must have same dimensions as this matrix");

            // A result created here is always row-major, whatever the layout of this matrix. A
            // column-major input therefore takes the element-by-element path.
            if (result == null)
                result = new Matrix<TOut>(this.RowCount, this.ColumnCount);

            // The flat path is used only when all three layouts agree. Otherwise flat index i
            // would refer to different cells in different matrices.
            if (this.Layout == operand2.Layout && this.Layout == result.Layout) // Can do vector operations
                this.AsVector.Apply(binaryFunction, operand2.AsVector, result.AsVector);
            else // Have to do every element individually.
            {
                for (int row = 0; row < this.RowCount; row++)
                    for (int column = 0; column < this.ColumnCount; column++)
                        result[row, column] = binaryFunction(this[row, column], operand2[row, column]);
            }

            return result;
        }

        /// <summary>
        /// Calculates a matrix resulting from applying the given element function to a matrix
        /// and a second operand value. Stores the results in the optional result matrix.
        /// </summary>
        /// <typeparam name="T2">Type of the second operand.</typeparam>
        /// <typeparam name="TOut">Type of the result matrix.</typeparam>
        /// <param name="binaryFunction">The element function to apply.</param>
        /// <param name="operand2">The second operand value.</param>
        /// <param name="result">The matrix to store the results in.</param>
        ///
        /// <returns name="Matrix">The result of the calculation</returns>
        public IMatrix<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, T2 operand2, IMatrix<TOut> result)
        {
            if (result != null && (result.RowCount != this.RowCount || result.ColumnCount != this.ColumnCount))
                throw new InvalidOperationException("Result must have same dimensions as this matrix");

            // As in the matrix-operand overload, a result created here is always row-major.
            if (result == null)
                result = new Matrix<TOut>(this.RowCount, this.ColumnCount);

            if (this.Layout == result.Layout) // Can do vector operations
                this.AsVector.Apply(binaryFunction, operand2, result.AsVector);
            else // Have to do every element individually.
            {
                for (int row = 0; row < this.RowCount; row++)
                    for (int column = 0; column < this.ColumnCount; column++)
                        result[row, column] = binaryFunction(this[row, column], operand2);
            }

            return result;
        }

        /// <summary>
        /// Shortcut method to Apply(function, null) when the primary operand and the result
        /// are the same type.
        /// </summary>
        public IMatrix<T> Apply(ElementFunction<T, T> unaryFunction)
        {
            return this.Apply(unaryFunction, null);
        }

        /// <summary>
        /// Shortcut method to Apply(function, operand2,null) when the primary operand and the result
        /// are the same type.
        /// </summary>
        public IMatrix<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, IMatrix<T2> operand2)
        {
            return this.Apply(binaryFunction, operand2, null);
        }

        /// <summary>
        /// Shortcut method to Apply(function, operand2,null) when the primary operand and the result
        /// are the same type.
        /// </summary>
        public IMatrix<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2)
        {
            return this.Apply(binaryFunction, operand2, null);
        }

        /// <summary>
        /// Applies the given ElementFunction to each element in the matrix.
        /// </summary>
        /// <param name="function">The function to apply</param>
        /// <returns>This instance.</returns>
        public IMatrix<T> Transform(ElementFunction<T> function)
        {
            // The function works over the flat vector, so element order follows the layout rather
            // than row and column order.
            this.AsVector.Transform(function);
            return this;
        }

        /// <summary>
        /// Applies the given ElementFunction to each element in the matrix.
        /// </summary>
        /// <param name="unaryFunction">The function to apply</param>
        /// <returns>This instance.</returns>
        public IMatrix<T> Transform(ElementFunction<T, T> unaryFunction)
        {
            this.AsVector.Transform(unaryFunction);
            return this;
        }

        /// <summary>
        /// Applies the given ElementFunction to each element in the matrix.
        /// </summary>
        /// <param name="binaryFunction">The function to apply</param>
        /// <param name="operand2">The second operand matrix</param>
        /// <returns>This instance.</returns>
        public IMatrix<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, IMatrix<T2> operand2)
        {
            // operand2 is not checked for null or shape here. Its shape is left to the vector
            // operation or to the indexer checks.
            if (this.Layout == operand2.Layout)
                this.AsVector.Transform(binaryFunction, operand2.AsVector);
            else
            {
                // Have to do every element individually.
                for (int row = 0; row < this.RowCount; row++)
                    for (int column = 0; column < this.ColumnCount; column++)
                        this[row, column] = binaryFunction(this[row, column], operand2[row, column]);
            }
            return this;
        }

        /// <summary>
        /// Applies the given ElementFunction to each element in the matrix along with the given
        /// operand.
        /// </summary>
        /// <param name="binaryFunction">The function to apply</param>
        /// <param name="operand2">The second operand value</param>
        /// <returns>This instance.</returns>
        public IMatrix<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2)
        {
            this.AsVector.Transform(binaryFunction, operand2);
            return this;
        }

        /// <summary>
        /// Calculates a vector of results by applying a column function to each column in this matrix.
        /// Stores the results in the optional results vector.
        /// </summary>
        /// <typeparam name="TOut">Type of the result matrix.</typeparam>
        /// <param name="columnFunction">The column function to apply.</param>
        /// <param name="result">The vector to store the results in.</param>
        ///
        /// <returns name="Vector">A Vector containing the results</returns>
        public IVector<TOut> ApplyColumns<TOut>(ScalarFunction<T, TOut> columnFunction, IVector<TOut> result)
        {
            // A result vector longer than ColumnCount is allowed, and its extra elements are left
            // unchanged.
            if (result != null && this.ColumnCount > result.Count)
                throw new ArgumentException("Vector too small", "result");

            if (result == null)
                result = new Vector<TOut>(this.ColumnCount);

            // GetColumn returns views, so columnFunction sees the live data and may also change
            // it.
            for (int column = 0; column < this.ColumnCount; column++)
                result[column] = this.GetColumn(column).Apply(columnFunction);

            return result;
        }

        /// <summary>
        /// Shortcut method to ApplyColumns(function, null) when the function's result type is the same
        /// as this matrix's type.
        /// </summary>
        public IVector<T> ApplyColumns(ScalarFunction<T, T> columnFunction)
        {
            return this.ApplyColumns(columnFunction, null);
        }

        /// <summary>
        /// Calculates a vector of results by applying a row function to each row in this matrix.
        /// Stores the results in the optional results vector.
        /// </summary>
        /// <typeparam name="TOut">Type of the result matrix.</typeparam>
        /// <param name="rowFunction">The row function to apply.</param>
        /// <param name="result">The vector to store the results in.</param>
        ///
        /// <returns name="Vector">A Vector containing the results</returns>
        public IVector<TOut> ApplyRows<TOut>(ScalarFunction<T, TOut> rowFunction, IVector<TOut> result)
        {
            if (result != null && this.RowCount > result.Count)
                throw new ArgumentException("Vector too small", "result");

            if (result == null)
                result = new Vector<TOut>(this.RowCount);

            // The loop variable named column counts rows, and the result vector is indexed by row.
            for (int column = 0; column < this.RowCount; column++)
                result[column] = this.GetRow(column).Apply(rowFunction);

            return result;
        }

        /// <summary>
        /// Shortcut method to ApplyRows(function, null) when the function's result type is the same
        /// as this matrix's type.
        /// </summary>
        public IVector<T> ApplyRows(ScalarFunction<T, T> rowFunction)
        {
            return this.ApplyRows(rowFunction, null);
        }

        /// <summary>
        /// Creates a shallow copy of this matrix, e.g. a new matrix that shares the same data store.
        /// </summary>
        public new IMatrix<T> ShallowCopy()
        {
            return this.ShallowCopyProtected() as IMatrix<T>;
        }

        /// <summary>
        /// Creates a deep copy of this matrix with the same dimensions and layout.
        /// </summary>
        /// <returns>The deep copy</returns>
        public new IMatrix<T> DeepCopy()
        {
            return this.DeepCopyProtected() as IMatrix<T>;
        }

        /// <summary>
        /// Creates a deep copy of this matrix with the same dimensions and a given layout.
        /// </summary>
        /// <returns> The deep copy</returns>
        public new IMatrix<T> DeepCopy(MatrixLayout layout)
        {
            return this.DeepCopyProtected(layout) as IMatrix<T>;
        }

        /// <summary>
        /// Creates a deep copy from this matrix with the given dimensions and
        /// layout.
        /// </summary>
        /// <param name="rowSlice">The slice of rows to copy</param>
        /// <param name="columnSlice">The slice of columns to copy.</param>
        /// <returns>The copied matrix</returns>
        public new IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice)
        {
            return this.DeepCopyProtected(rowSlice, columnSlice) as IMatrix<T>;
        }

        /// <summary>
        /// Creates a deep copy of the given rows and columns of this matrix.
        /// </summary>
        /// <param name="rowIndices">The row indices</param>
        /// <param name="columnIndices">The column indices</param>
        /// <returns>The copied matrix</returns>
        public new IMatrix<T> DeepCopy(IList<int> rowIndices, IList<int> columnIndices)
        {
            return this.DeepCopyProtected(rowIndices, columnIndices) as IMatrix<T>;
        }

        /// <summary>
        /// Makes a deep copy of this matrix and assigns itself to the deep copy, so the new instance
        /// is the same object.
        /// </summary>
        /// <returns>This instance, with new memory allocated (if necessary) </returns>
        public new IMatrix<T> DeepenThisCopy()
        {
            return this.DeepenThisCopyProtected() as IMatrix<T>;
        }

        /// <summary>
        /// Creates a matrix with the new shape that shares this matrix's data and layout.
        /// </summary>
        /// <param name="rowCount">The row count to use</param>
        /// <param name="columnCount">The column count to use</param>
        /// <returns>The reorganized matrix</returns>
        public new IMatrix<T> Reorganize(int rowCount, int columnCount)
        {
            return this.ReorganizeProtected(rowCount, columnCount) as IMatrix<T>;
        }

        /// <summary>
        /// Transpose of this matrix.
        /// The transposed matrix shares this matrix's data and has the opposite layout.
        /// </summary>
        /// <returns>The transposed </returns>
        public new IMatrix<T> Transpose()
        {
            return this.TransposeProtected() as IMatrix<T>;
        }

        #endregion

        #region Protected methods
        /// <inheritdoc/>
        protected override IMatrix ShallowCopyProtected()
        {
            // The new matrix wraps the same AsVector instance, so writes through either matrix are
            // visible through both.
            return new Matrix<T>(this.AsVector, this.RowCount, this.ColumnCount, this.Layout);
        }

        /// <inheritdoc/>
        protected override IMatrix DeepCopyProtected()
        {
            // The cast to Vector<T> gives null if DeepCopy returns some other IVector<T> type, and
            // the constructor would then fail when it reads Count.
            return new Matrix<T>(this.AsVector.DeepCopy() as Vector<T>, this.RowCount, this.ColumnCount, this.Layout);
        }

        /// <inheritdoc/>
        protected override IMatrix DeepCopyProtected(MatrixLayout layout)
        {
            if (layout == this.Layout)
                return this.DeepCopyProtected();

            // The copy below changes the layout by reading the source in its own storage order and
            // scattering the values into the target order.
            T[] dataCopy = new T[this.RowCount * this.ColumnCount];
            if (this.Vector != null)
            {
                // When the Vector fast path is available, the raw array is read from ArrayOffset
                // onward in storage order.
                int index = this.Vector.ArrayOffset;
                if (this.Layout == MatrixLayout.RowMajor)
                {
                    for (int row = 0; row < this.RowCount; row++)
                    {
                        // In row-major order the source walks along each row, and newIndex moves
                        // down a column-major column by steps of RowCount. In a 2x3 matrix, row 0
                        // fills positions 0, 2 and 4.
                        for (int column = 0, newIndex = row; column < this.ColumnCount; column++, newIndex += this.RowCount)
                            dataCopy[newIndex] = this.Vector.m_dataArray[index++];
                    }
                }
                else
                {
                    for (int column = 0; column < this.ColumnCount; column++)
                    {
                        // In column-major order the source walks down each column, and newIndex
                        // moves along a row-major row by steps of ColumnCount.
                        for (int row = 0, newIndex = column; row < this.RowCount; row++, newIndex += this.ColumnCount)
                            dataCopy[newIndex] = this.Vector.m_dataArray[index++];
                    }
                }
            }
            else
            {
                // Without the fast path, the general vector indexer is used so that any stride the
                // vector has is applied.
                int index = 0;
                if (this.Layout == MatrixLayout.RowMajor)
                {
                    for (int row = 0; row < this.RowCount; row++)
                    {
                        for (int column = 0, newIndex = row; column < this.ColumnCount; column++, newIndex += this.RowCount)
                            dataCopy[newIndex] = this.AsVector[index++];
                    }
                }
                else
                {
                    for (int column = 0; column < this.ColumnCount; column++)
                    {
                        for (int row = 0, newIndex = column; row < this.RowCount; row++, newIndex += this.ColumnCount)
                            dataCopy[newIndex] = this.AsVector[index++];
                    }
                }
            }

            return new Matrix<T>(dataCopy, this.RowCount, this.ColumnCount, layout);
        }

        /// <inheritdoc/>
        protected override IMatrix DeepCopyProtected(Slice rowSlice, Slice columnSlice)
        {
            // The submatrix keeps this matrix's layout. The slice indexer getter, in contrast,
            // always produces a row-major result.
            IMatrix<T> subMatrix = new Matrix<T>(rowSlice.Length(this.RowCount), columnSlice.Length(this.ColumnCount), this.Layout);
            for (int rowIndex = 0, row = rowSlice.First(this.RowCount); rowIndex < subMatrix.RowCount;
                 rowIndex++, row += rowSlice.Stride)
            {
                for (int colIndex = 0, column = columnSlice.First(this.ColumnCount);
                     colIndex < subMatrix.ColumnCount;
                     colIndex++, column += columnSlice.Stride)
                {
                    subMatrix[rowIndex, colIndex] = this[row, column];
                }
            }
            return subMatrix;
        }

        /// <inheritdoc/>
        protected override IMatrix DeepCopyProtected(IList<int> rowIndices, IList<int> columnIndices)
        {
            if (rowIndices == null)
                throw new ArgumentNullException("rowIndices");
            if (columnIndices == null)
                throw new ArgumentNullException("columnIndices");

            // Indices may repeat or appear in any order, and each one is checked by the indexer.
            // Empty lists produce a matrix with zero rows or columns, because this constructor
            // does not reject zero.
            IMatrix<T> subMatrix = new Matrix<T>(rowIndices.Count, columnIndices.Count, this.Layout);
            for (int rowIndex = 0; rowIndex < rowIndices.Count; rowIndex++)
            {
                for (int colIndex = 0; colIndex < columnIndices.Count; colIndex++)
                {
                    subMatrix[rowIndex, colIndex] = this[rowIndices[rowIndex], columnIndices[colIndex]];
                }
            }
            return subMatrix;
        }

        /// <inheritdoc/>
        protected override IMatrix DeepenThisCopyProtected()
        {
            // The new vector is assigned through the AsVector setter, which rebuilds the Vector
            // cache, so the fast paths never keep pointing at the old array.
            this.AsVector = this.AsVector.DeepCopy();
            return this;
        }

        /// <inheritdoc/>
        protected override IMatrix ReorganizeProtected(int rowCount, int columnCount)
        {
            // The matrix constructor requires at least rowCount * columnCount elements. A smaller
            // shape uses only the front of the data, and the data is shared rather than copied.
            return new Matrix<T>(this.AsVector, rowCount, columnCount, this.Layout);
        }

        /// <inheritdoc/>
        protected override IMatrix TransposeProtected()
        {
            // Transposition swaps the row and column counts and flips the layout, so no data
            // moves. In the row-major source, element [r,c] is at r*C + c, and the column-major
            // transpose reads its [c,r] at the same index.
            return (this.Layout == MatrixLayout.ColumnMajor)
                ? new Matrix<T>(this.AsVector, this.ColumnCount, this.RowCount, MatrixLayout.RowMajor)
                : new Matrix<T>(this.AsVector, this.ColumnCount, this.RowCount, MatrixLayout.ColumnMajor);
        }
        #endregion Protected Methods

        #region Internal properties and methods

        /// <summary>
        /// This is null whenever the data is not a contiguous Vector&lt;T&gt;, and every fast path
        /// checks for that first.
        /// </summary>
        internal protected Vector<T> Vector { get; set; }

        /// <summary>
        /// Get the value at the given row and column within the matrix, but don't do any checking for
        /// valid row or column indices.
        /// You should only call this if you already know that the row and column are valid for this matrix,
        /// like inside a For loop.
        /// </summary>
        internal protected T GetValueNoCheck(int row, int column)
        {
            // This is the same index formula as the indexers, with no range checks. Indices that
            // are out of range can read another element or throw from the array.
            return this.Vector != null
                ? this.Vector.m_dataArray[this.Vector.ArrayOffset + (this.Layout == MatrixLayout.RowMajor ? row * this.ColumnCount + column : row + column * this.RowCount)]:
                this.AsVector[VectorIndexNoCheck(row, column)];
        }

        /// <summary>
        /// Set the value at the given row and column within the matrix, but don't do any checking for
        /// valid row or column indices.
        /// You should only call this if you already know that the row and column are valid for this matrix,
        /// like inside a For loop.
        /// </summary>
        internal protected void SetValueNoCheck(int row, int column, T val)
        {
            if (this.Vector != null)
                this.Vector.m_dataArray[this.Vector.ArrayOffset + (this.Layout == MatrixLayout.RowMajor ? row * this.ColumnCount + column : row + column * this.RowCount)] = val;
            else
                this.AsVector[VectorIndexNoCheck(row, column)] = val;
        }

        #endregion
    }
}
