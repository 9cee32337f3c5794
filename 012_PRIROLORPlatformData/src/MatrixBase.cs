using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Defines a base class to implement common matrix members.
    /// </summary>
    public abstract class MatrixBase : IMatrix
    {
        /// <inheritdoc/>
        public IMatrix ShallowCopy()
        {
            return this.ShallowCopyProtected();
        }

        /// <inheritdoc/>
        public IMatrix DeepenThisCopy()
        {
            return this.DeepenThisCopyProtected();
        }

        /// <inheritdoc/>
        public IMatrix DeepCopy()
        {
            return this.DeepCopyProtected();
        }

        /// <inheritdoc/>
        public IMatrix DeepCopy(MatrixLayout layout)
        {
            return this.DeepCopyProtected(layout);
        }

        /// <inheritdoc/>
        public IMatrix DeepCopy(Slice rowSlice, Slice columnSlice)
        {
            return this.DeepCopyProtected(rowSlice, columnSlice);
        }

        /// <inheritdoc/>
        public IMatrix DeepCopy(IList<int> rowIndices, IList<int> columnIndices)
        {
            return this.DeepCopyProtected(rowIndices, columnIndices);
        }

        /// <inheritdoc/>
        public IMatrix Transpose()
        {
            return this.TransposeProtected();
        }

        /// <inheritdoc/>
        public IMatrix Reorganize(int rowCount, int columnCount)
        {
            return this.ReorganizeProtected(rowCount, columnCount);
        }
        #region Public Methods

        /// <summary>
        /// Maps a row and column index to the corresponding index into the matrix's underlying data array.
        /// </summary>
        public virtual int VectorIndex(int row, int column)
        {
            if (row < 0 || row >= this.RowCount)
                throw new ArgumentOutOfRangeException("row");
            if (column < 0 || column >= this.ColumnCount)
                throw new ArgumentOutOfRangeException("column");

            return (this.Layout == MatrixLayout.RowMajor)
                ? row * this.ColumnCount + column
                : row + column * this.RowCount;
        }

        /// <summary>
        /// Maps a vector (array) index into its corresponding row index into this matrix.
        /// </summary>
        public virtual int RowIndex(int vectorIndex)
        {
            // Valid vector indices run from 0 up to but not including RowCount * ColumnCount,
            // which is one slot for every element whatever the layout.
            if (vectorIndex < 0 || vectorIndex >= this.RowCount * this.ColumnCount)
                throw new ArgumentOutOfRangeException("vectorIndex");

            // This is the inverse of VectorIndex. In a 3x4 row-major matrix, index 9 gives row 9 /
            // 4 = 2 and column 9 % 4 = 1.
            return (this.Layout == MatrixLayout.RowMajor)
                ? vectorIndex / this.ColumnCount
                : vectorIndex % this.RowCount;
        }

        /// <summary>
        /// Maps a vector (array) index into its column index of this matrix.
        /// </summary>
        public virtual int ColumnIndex(int vectorIndex)
        {
            if (vectorIndex < 0 || vectorIndex >= this.RowCount * this.ColumnCount)
                throw new ArgumentOutOfRangeException("vectorIndex");

            return (this.Layout == MatrixLayout.RowMajor)
                ? vectorIndex % this.ColumnCount
                : vectorIndex / this.RowCount;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the element in the given row and column of the matrix.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Thrown if <paramref name="row" /> or <paramref name="column" /> is less than 0 or greater than or equal to RowCount or ColumnCount, respectively.</exception>
        public object this[int row, int column]
        {
            get
            {
                if (row < 0 || row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row", "Must be >= 0 and < RowCount");
                if (column < 0 || column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column", "Must be >= 0 and < ColumnCount");
                // This untyped indexer ignores the Vector fast path and always goes through the
                // general IVector.
                return this.AsVector[VectorIndexNoCheck(row, column)];
            }
            set
            {
                if (row < 0 || row >= this.RowCount)
                    throw new ArgumentOutOfRangeException("row", "Must be >= 0 and < RowCount");
                if (column < 0 || column >= this.ColumnCount)
                    throw new ArgumentOutOfRangeException("column", "Must be >= 0 and < ColumnCount");
                this.AsVector[VectorIndexNoCheck(row, column)] = value;
            }
        }

        /// <summary>
        /// Gets a the vector that represents this matrix.
        /// </summary>
        public IVector AsVector => this.AsVectorProtected;

        /// <summary>
        /// Gets the number of rows of this matrix.
        /// Returns the number of rows.
        /// </summary>
        public int RowCount { get; protected set; }

        /// <summary>
        /// Gets the number of columns of this matrix.
        /// </summary>
        public int ColumnCount { get; protected set; }

        /// <summary>
        /// Gets the layout of this matrix.  This determines how the data is
        /// organized within the matrix's one-dimensional data store.
        /// </summary>
        public MatrixLayout Layout { get; protected set; }

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets or sets the vector representation of this matrix.
        /// </summary>
        protected IVector AsVectorProtected { get; set; }

        #endregion

        #region Protected members

        /// <summary>
        /// An error-checkless form of Vector index.  For internal use only when you already know
        /// the row and column indices are valid.
        /// </summary>
        protected int VectorIndexNoCheck(int row, int column)
        {
            // Row-major storage puts whole rows next to each other, and column-major storage puts
            // whole columns next to each other. In a 3x4 column-major matrix, [2,1] maps to 2 +
            // 1*3 = 5.
            return this.Layout == MatrixLayout.RowMajor
                ? row * this.ColumnCount + column
                : row + column * this.RowCount;
        }
        #endregion

        /// <summary>
        /// Refer to ShallowCopy()
        /// </summary>
        protected abstract IMatrix ShallowCopyProtected();

        /// <summary>
        /// See DeepCopy()
        /// </summary>
        protected virtual IMatrix DeepCopyProtected()
        {
            // The default deep copy makes a shallow copy first and then gives that copy its own
            // data, so the original matrix is never changed.
            return this.ShallowCopyProtected().DeepenThisCopy();
        }

        /// <summary>
        /// Refer to DeepCopy(MatrixLayout layout)
        /// </summary>
        protected abstract IMatrix DeepCopyProtected(MatrixLayout layout);

        /// <summary>
        /// Refer to DeepenThisCopy()
        /// </summary>
        protected abstract IMatrix DeepenThisCopyProtected();

        /// <summary>
        /// Refer to DeepCopy(Slice rowSlice,Slice columnSlice)
        /// </summary>
        protected abstract IMatrix DeepCopyProtected(Slice rowSlice, Slice columnSlice);

        /// <summary>
        /// Refer to DeepCopy(IList&lt;int&gt; rowIndices, IList&lt;int&gt; columnIndices)
        /// </summary>
        protected abstract IMatrix DeepCopyProtected(IList<int> rowIndices, IList<int> columnIndices);


        /// <summary>
        /// See Transpose
        /// </summary>
        protected abstract IMatrix TransposeProtected();

        /// <summary>
        /// Refer to Reorganize(int rowCount, int columnCount)
        /// </summary>
        protected abstract IMatrix ReorganizeProtected(int rowCount, int columnCount);
    }
}
