using System;
using System.Collections.Generic;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Data
{
	/// <summary>
	/// Provides a generic MxN matrix composed of vector elements, where each element is of type IVector
	/// </summary>
	/// <typeparam name="T">Type of the vectors to be placed in each element</typeparam>
	public class MatrixOfVectors<T> : Matrix<IVector<T>>, IMatrixOfVectors<T>
	{
		/// <summary>
		/// Initializes a matrix that stores the elements as actual vector objects
		/// </summary>
		/// <param name="rowCount">Number of rows in the matrix</param>
		/// <param name="columnCount">Number of columns in the matrix</param>
		public MatrixOfVectors(int rowCount, int columnCount) :
			this(new VectorOfVectors<T>(rowCount * columnCount), rowCount, columnCount, MatrixLayout.RowMajor)
		{ }
		/// <summary>
		/// Initializes a new matrix of vector elements
		/// </summary>
		/// <param name="rowCount">Number of rows in the matrix</param>
		/// <param name="columnCount">Number of columns in the matrix</param>
		/// <param name="vectorLength">Number of elements per vector in the matrix</param>
		public MatrixOfVectors(int rowCount, int columnCount, int vectorLength) :
			this(new VectorOfVectors<T>(rowCount * columnCount, vectorLength), rowCount, columnCount, MatrixLayout.RowMajor)
		{ }
		/// <summary>
		/// Initializes a new matrix of vector elements with a specified set of vector objects (attaches to the specified reference, not a copy)
		/// </summary>
		/// <param name="vectors">Array of vector objects (the array is of size rowCount * columnCount)</param>
		/// <param name="rowCount">Number of rows in the matrix</param>
		/// <param name="columnCount">Number of columns in the matrix</param>
		public MatrixOfVectors(IVector<T>[] vectors, int rowCount, int columnCount) :
			this(new VectorOfVectors<T>(vectors), rowCount, columnCount, MatrixLayout.RowMajor)
		{ }
		/// <summary>
		/// Initializes a new matrix of vector elements with a specified set of vector objects (matrix shares the actual vectors object - no copy)
		/// </summary>
		/// <param name="rowCount">Number of rows in the matrix</param>
		/// <param name="columnCount">Number of columns in the matrix</param>
		/// <param name="layout">Layout of the matrix (row or column major)</param>
		public MatrixOfVectors(IVectorOfVectors<T> vectors, int rowCount, int columnCount, MatrixLayout layout)
			: base((IVector<IVector<T>>)vectors, rowCount, columnCount, layout)
		{ }

		/// <summary>
		/// Gets the vector at the given index
		/// </summary>
		/// <param name="row">Index of the row</param>
		/// <param name="column">Index of the column</param>
		/// <returns>Returns the vector at the given index</returns>
		public new IVector<T> this[int row, int column] {
			// Both branches compute the same flat position; when the backing vector is present it
			// is indexed directly with its array offset added, bypassing the per-access checks of
			// the flattened view.
			get
			{
				// Bounds are checked here because the later reads use NoCheck accessors that do
				// not validate the index.
				if (row < 0 || row >= RowCount)
					throw new ArgumentOutOfRangeException("row", "Must be >= 0 and < RowCount");
				if (column < 0 || column >= ColumnCount)
					throw new ArgumentOutOfRangeException("column", "Must be >= 0 and < ColumnCount");
				if (Vector != null)
				{
					int index;
					// Row-major example: in a 3x4 matrix, cell (1,2) sits at offset + 1*4 + 2 =
					// offset + 6; column-major puts it at offset + 1 + 2*3 = offset + 7.
					if (Layout == MatrixLayout.RowMajor)
						index = Vector.ArrayOffset + row * ColumnCount + column;
					else
						index = Vector.ArrayOffset + row + column * RowCount;

					return Vector.GetValueNoCheck(index);
				}
				else
				{
					// Without a concrete backing vector, indexing goes through the flattened view,
					// which maps (row, column) using the base class's own rules.
					return AsVector[VectorIndexNoCheck(row, column)];
				}
			}
			set
			{
				// The setter mirrors the getter's bounds checks, since the write below also skips
				// validation.
				if (row < 0 || row >= RowCount)
					throw new ArgumentOutOfRangeException("row", "Must be >= 0 and < RowCount");
				if (column < 0 || column >= ColumnCount)
					throw new ArgumentOutOfRangeException("column", "Must be >= 0 and < ColumnCount");
				if (Vector != null)
				{
					int index;
					if (Layout == MatrixLayout.RowMajor)
						index = Vector.ArrayOffset + row * ColumnCount + column;
					else
						index = Vector.ArrayOffset + row + column * RowCount;

					// This replaces the vector object stored in the cell; it does not copy values
					// into the vector already there.
					Vector.SetValueNoCheck(index, value);
				}
				else
				{
					AsVector[VectorIndexNoCheck(row, column)] = value;
				}
			}
		}
		/// <summary>
		/// Gets the matrix as a flattened IVectorOfVectors object -- allows flattened indexing of the vector-matrix as a whole
		/// </summary>
		public new IVectorOfVectors<T> AsVector
		{
			get
			{
				// The concrete backing vector is preferred; the protected base value is used only
				// when there is none. Either cast yields null if the stored object is not a vector
				// of vectors.
				if (this.Vector != null)
					return this.Vector as IVectorOfVectors<T>;
				else
					return AsVectorProtected as IVectorOfVectors<T>;
			}
			// Setting through this property stores the value as the base type, so a later read
			// goes back through the same cast.
			protected set { base.AsVector = value as IVector<IVector<T>>; }
		}

		/// <summary>
		/// Copies the matrix (shallow copy -- makes a new matrix based on the same data as the original)
		/// </summary>
		/// <returns>Returns a new matrix that is a shallow copy of the original</returns>
		public new IMatrixOfVectors<T> ShallowCopy()
		{
			return ShallowCopyProtected() as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Deepens a shallow copy matrix (makes a new matrix with a new vector object that contains the original data)
		/// This is the reciprocal to a shallow copy
		/// </summary>
		/// <returns>Returns this, but allows the this object to no longer appear to be a shallow copy</returns>
		public new IMatrixOfVectors<T> DeepenThisCopy()
		{
			return DeepenThisCopyProtected() as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Copies the matrix (deep copy -- makes new vectors in each element with the same data as the original)
		/// </summary>
		/// <returns>Returns a new matrix that is a deep copy of the original</returns>
		public new IMatrixOfVectors<T> DeepCopy()
		{
			return DeepCopyProtected() as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Copies a portion of the matrix per row and column slices (deep copy -- makes new vectors in each element with the same data as the original)
		/// </summary>
		/// <param name="rowSlice">Defines the row slice to copy</param>
		/// <param name="columnSlice">Defines the column slice to copy</param>
		/// <returns>Returns a new matrix that is a deep copy of the specified part of the original</returns>
		public new IMatrixOfVectors<T> DeepCopy(Slice rowSlice, Slice columnSlice)
		{
			return DeepCopyProtected(rowSlice, columnSlice) as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Copies a portion of the matrix per explicit row and column indices (deep copy -- makes new vectors in each element with the same data as the original)
		/// </summary>
		/// <param name="rowIndices">Defines the row indices to copy</param>
		/// <param name="columnIndices">Defines the column indices to copy</param>
		/// <returns>Returns a new matrix that is a deep copy of the specified part of the original</returns>
		public new IMatrixOfVectors<T> DeepCopy(IList<int> rowIndices, IList<int> columnIndices)
		{
			return DeepCopyProtected(rowIndices, columnIndices) as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Returns a new matrix that is the transpose of the original
		/// </summary>
		/// <returns>Returns a new matrix that shares the elements of the original, like other shallow copying methods</returns>
		public new IMatrixOfVectors<T> Transpose()
		{
			return TransposeProtected() as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Returns a new matrix with the elements copied and potentially reorganized into the given number of rows and columns without modifying the original
		/// </summary>
		/// <param name="rowCount">Number of rows for the new matrix</param>
		/// <param name="columnCount">Number of columns for the new matrix</param>
		/// <returns>Returns a new matrix that is the result of the reorganization.  Specifying dimensions as same as original will be a shallow copy of the current matrix. Specifying different dimensions must be a total of the same number of elements (AsVector length must be the same)</returns>
		public new IMatrixOfVectors<T> Reorganize(int rowCount, int columnCount)
		{
			return ReorganizeProtected(rowCount, columnCount) as IMatrixOfVectors<T>;
		}
		/// <summary>
		/// Deep copy a matrix created by copying a single vector from a vector-matrix into a new matrix per element
		/// </summary>
		/// <param name="vectorIndex">Index of the vector to copy from each element to the output</param>
		/// <returns>Returns a new matrix of the specified vector per element, matching the vector-matrix's row-column layout</returns>
		public IMatrix<T> DeepCopy(int vectorIndex)
		{
			// The output takes this matrix's layout, so a flat position means the same cell in
			// both matrices and the flat copy below lines up.
			Matrix<T> output = new Matrix<T>(RowCount, ColumnCount, Layout);
			if (Vector != null)
			{
				// Every cell must hold a vector at least vectorIndex + 1 long; a null cell or a
				// shorter vector fails on indexing.
				for (int i = 0; i < Vector.Count; i++)
				{
					output.Vector.SetValueNoCheck(i, Vector.GetValueNoCheck(i)[vectorIndex]);
				}
			}
			else
			{
				// The flattened view's order is assumed to match the output's flat order for this
				// layout.
				for (int r = 0; r < AsVector.Count; r++)
				{
					output.Vector.SetValueNoCheck(r, AsVector[r][vectorIndex]);
				}
			}
			return output;
		}
		/// <summary>
		/// Deep copy a matrix created by copying a single vector from a vector-matrix into a new matrix per element
		/// </summary>
		/// <param name="vectorIndex">Index of the vector to copy from each element to the output</param>
		/// <param name="layout">Memory layout to be used by the resulting matrix - RowMajor is most effective for the CPU</param>
		/// <returns>Returns a new matrix of the specified vector per element, matching the vector-matrix's row-column layout</returns>
		public IMatrix<T> DeepCopy(int vectorIndex, MatrixLayout layout)
		{
			// Copying cell by cell lets the output's layout differ from this matrix's layout.
			Matrix<T> output = new Matrix<T>(RowCount, ColumnCount, layout);
			for (int r = 0; r < RowCount; r++)
			{
				for (int c = 0; c < ColumnCount; c++)
				{
					output.SetValueNoCheck(r, c, GetValueNoCheck(r, c)[vectorIndex]);
				}
			}
			return output;
		}
		/// <summary>
		/// Deep copy a sub-matrix created by a slice of row indices, column indices, and copying a single vector from each element of vector-matrix into a new matrix per element
		/// </summary>
		/// <param name="rowSlice">Defines the row indices to copy</param>
		/// <param name="columnSlice">Defines the column indices to copy</param>
		/// <param name="vectorIndex">Index of the vector to copy from each element to the output</param>
		/// <returns>Returns a new matrix of the specified submatrix and vector per element, matching the vector-matrix's row-column layout</returns>
		public IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, int vectorIndex)
		{
			// Keeps this matrix's layout for the result.
			return DeepCopy(rowSlice, columnSlice, vectorIndex, Layout);
		}
		/// <summary>
		/// Deep copy a sub-matrix created by a slice of row indices, column indices, and copying a single vector from each element of vector-matrix into a new matrix per element
		/// </summary>
		/// <param name="rowSlice">Defines the row indices to copy</param>
		/// <param name="columnSlice">Defines the column indices to copy</param>
		/// <param name="vectorIndex">Index of the vector to copy from each element to the output</param>
		/// <param name="layout">Memory layout to be used by the resulting matrix - RowMajor is most effective for the CPU</param>
		/// <returns>Returns a new matrix of the specified submatrix and vector per element, matching the vector-matrix's row-column layout</returns>
		public IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, int vectorIndex, MatrixLayout layout)
		{
			// Slice lengths are resolved against the current dimensions, so All-style slices adapt
			// to any size.
			int outputRowCount = rowSlice.Length(RowCount);
			int outputColumnCount = columnSlice.Length(ColumnCount);
			Matrix<T> output = new Matrix<T>(outputRowCount, outputColumnCount, layout);
			// Output indices count up from zero while source indices step by the slice stride.
			// With First = 1, Stride = 2 and Length = 3, source rows 1, 3 and 5 become output rows
			// 0, 1 and 2.
			for (int r = rowSlice.First(RowCount), outputRow = 0; outputRow < outputRowCount; r += rowSlice.Stride, outputRow++)
			{
				for (int c = columnSlice.First(ColumnCount), outputColumn = 0; outputColumn < outputColumnCount; c += columnSlice.Stride, outputColumn++)
				{
					output.SetValueNoCheck(outputRow, outputColumn, GetValueNoCheck(r, c)[vectorIndex]);
				}
			}

			return output;
		}
		/// <summary>
		/// Assignment of elements in the vector-matrix from a matrix
		/// </summary>
		/// <param name="source">Other matrix to supply values from</param>
		/// <param name="vectorIndex">Element index in the vectors to affect</param>
		/// <returns>Returns the vector-matrix after setting the element in each vector at the given index</returns>
		public IMatrixOfVectors<T> SetSegment(IMatrix<T> source, int vectorIndex)
		{
			// The source may be larger than this matrix; only its top-left RowCount x ColumnCount
			// cells are read.
			if (source.RowCount < RowCount || source.ColumnCount < ColumnCount)
				throw new ArgumentException("Matrix does not have enough rows or columns", "source");
			Matrix<T> concreteSource = source as Matrix<T>;
			// The flat fast path applies only when both matrices have the same layout, have
			// concrete backing vectors and have exactly the same shape, so equal flat positions
			// refer to equal cells.
			if (concreteSource != null && this.Layout == concreteSource.Layout && this.Vector != null
				&& concreteSource.Vector != null && source.RowCount == RowCount && source.ColumnCount == ColumnCount)
			{
				for (int i = 0; i < this.Vector.Count; i++)
				{
					// This writes into each existing cell vector in place; every cell must already
					// hold a vector long enough for vectorIndex.
					this.Vector.GetValueNoCheck(i)[vectorIndex] = concreteSource.Vector.GetValueNoCheck(i);
				}
			}
			else
			{
				// The general path works by (row, column), so mismatched layouts or a larger
				// source are handled correctly.
				for (int r = 0; r < RowCount; r++)
				{
					for (int c = 0; c < ColumnCount; c++)
					{
						GetValueNoCheck(r, c)[vectorIndex] = source[r, c];
					}
				}
			}
			return this;
		}
		/// <summary>
		/// Assignment of elements in the vector-matrix from a matrix
		/// </summary>
		/// <param name="source">Other matrix to supply values from</param>
		/// <param name="rowSlice">The element row indices to modify</param>
		/// <param name="columnSlice">The element column indices to modify</param>
		/// <param name="vectorIndex">Element index in the vectors to modify</param>
		/// <returns>Returns the vector-matrix after setting the element in each vector at the given index per row, column slices of the vector-matrix</returns>
		public IMatrixOfVectors<T> SetSegment(IMatrix<T> source, Slice rowSlice, Slice columnSlice, int vectorIndex)
		{
			int outputRowCount = rowSlice.Length(RowCount);
			int outputColumnCount = columnSlice.Length(ColumnCount);
			// The source is read from its own origin (sr, sc starting at 0), so it only needs to
			// be as large as the slice.
			if (source.RowCount < outputRowCount || source.ColumnCount < outputColumnCount)
				throw new ArgumentException("Matrix does not have enough rows or columns", "source");
			Matrix<T> concreteSource = source as Matrix<T>;
			// A concrete source is read through its unchecked accessor; any other source goes
			// through its indexer.
			if (concreteSource != null)
			{
				for (int r = rowSlice.First(RowCount), sr = 0; sr < outputRowCount; r += rowSlice.Stride, sr++)
				{
					for (int c = columnSlice.First(ColumnCount), sc = 0; sc < outputColumnCount; c += columnSlice.Stride, sc++)
					{
						GetValueNoCheck(r, c)[vectorIndex] = concreteSource.GetValueNoCheck(sr, sc);
					}
				}
			}
			else
			{
				for (int r = rowSlice.First(RowCount), sr = 0; sr < outputRowCount; r += rowSlice.Stride, sr++)
				{
					for (int c = columnSlice.First(ColumnCount), sc = 0; sc < outputColumnCount; c += columnSlice.Stride, sc++)
					{
						GetValueNoCheck(r, c)[vectorIndex] = source[sr, sc];
					}
				}
			}
			return this;
		}

		/// <summary>
		/// Returns a new vector-matrix that is a deep copy of this, and includes each element's vector slice and row, column slice
		/// </summary>
		/// <param name="rowSlice">Slice of the rows to include in the output matrix</param>
		/// <param name="columnSlice">Slice of the columns to include in the output matrix</param>
		/// <param name="vectorSlice">Slice of the vector size to include in the output matrix elements</param>
		/// <returns>Returns a new <see cref="IMatrixOfVectors"/> sized appropriately</returns>
		public IMatrixOfVectors<T> DeepCopy(Slice rowSlice, Slice columnSlice, Slice vectorSlice)
		{
			int outputRowCount = rowSlice.Length(RowCount);
			int outputColumnCount = columnSlice.Length(ColumnCount);
			// Cells are created empty, so an output cell stays null wherever the source cell is
			// null.
			MatrixOfVectors<T> output = new MatrixOfVectors<T>(new VectorOfVectors<T>(outputRowCount * outputColumnCount), outputRowCount, outputColumnCount, Layout);
			for (int r = rowSlice.First(RowCount), outputRow = 0; outputRow < outputRowCount; r += rowSlice.Stride, outputRow++)
			{
				for (int c = columnSlice.First(ColumnCount), outputColumn = 0; outputColumn < outputColumnCount; c += columnSlice.Stride, outputColumn++)
				{
					IVector<T> el = GetValueNoCheck(r, c);
					// A null source cell is skipped rather than copied, so the output keeps a null
					// there.
					if (el != null)
						output.SetValueNoCheck(outputRow, outputColumn, el[vectorSlice].DeepCopy());
				}
			}
			return output;
		}
		/// <summary>
		/// Constructs a new matrix-vector with the elements created with the subslices of the vectors contained within
		/// </summary>
		/// <param name="rowSlice">Slice of the rows to include in the output matrix</param>
		/// <param name="columnSlice">Slice of the columns to include in the output matrix</param>
		/// <param name="vectorSlice">Defines the slice of the elements in each
		/// vector held by this to copy to the same indices of the vector in the output</param>
		/// <returns>Returns a <see cref="IMatrixOfVectors"/> with same row and
		/// column dimensions as <paramref name="rowSlice"/>
		/// and <paramref name="columnSlice"/></returns>
		public IMatrixOfVectors<T> AlmostShallowCopy(Slice rowSlice, Slice columnSlice, Slice vectorSlice)
		{
			// The output is always row-major, whatever this matrix's layout is.
			MatrixOfVectors<T> output = new MatrixOfVectors<T>(rowSlice.Length(RowCount), columnSlice.Length(ColumnCount));
			for (int r = 0, mr = rowSlice.First(RowCount); r < output.RowCount; r++, mr += rowSlice.Stride)
			{
				for (int c = 0, mc = columnSlice.First(ColumnCount); c < output.ColumnCount; c++, mc += columnSlice.Stride)
				{
					// The output cells receive el[vectorSlice] directly without DeepCopy, unlike
					// the deep-copy overload above, so whether they share storage depends on the
					// vector's slice indexer.
					IVector<T> el = GetValueNoCheck(mr, mc);
					if (el != null)
						output.SetValueNoCheck(r, c, el[vectorSlice]);
				}
			}
			return output;
		}

		/// <summary>
		/// Gets a vector-matrix as defined by the row and column slices applied to this matrix
		/// </summary>
		/// <param name="rowSlice">Slice of rows to get</param>
		/// <param name="column">Index of the column to get</param>
		/// <returns>Returns a new IMatrix of the defined size and slice</returns>
		public new IVectorOfVectors<T> this[Slice rowSlice, int column] {
			get {
				// The result is null if the base indexer does not return a vector of vectors.
				return base[rowSlice, column] as IVectorOfVectors<T>;
			}
		}
		/// <summary>
		/// Gets a vector-matrix as defined by the row and column slices applied to this matrix
		/// </summary>
		/// <param name="row">Index of the row to get</param>
		/// <param name="columnSlice">Slice of columns to get</param>
		/// <returns>Returns a new IMatrix of the defined size and slice</returns>
		public new IVectorOfVectors<T> this[int row, Slice columnSlice] {
			get {
				return base[row, columnSlice] as IVectorOfVectors<T>;
			}
		}

		/// <summary>
		/// Gets a specific element inside of the vector in row, column index
		/// </summary>
		/// <param name="row">Index of the row in the matrix</param>
		/// <param name="column">Index of the column in the matrix</param>
		/// <param name="vectorIndex">Index of the element in the vector itself</param>
		/// <returns>Returns the value at the given vector index</returns>
		public T this[int row, int column, int vectorIndex] {
			get {
				// Row and column are checked by the two-index indexer. A null cell vector fails at
				// vec.Count before the range check.
				IVector<T> vec = this[row, column];
				if (vectorIndex < 0 || vectorIndex >= vec.Count)
					throw new ArgumentOutOfRangeException("vectorIndex", "The vector index must be non-negative and less than the number of elements in the vector");
				return vec[vectorIndex];
			}
			set {
				IVector<T> vec = this[row, column];
				if (vectorIndex < 0 || vectorIndex >= vec.Count)
					throw new ArgumentOutOfRangeException("vectorIndex", "The vector index must be non-negative and less than the number of elements in the vector");
				vec[vectorIndex] = value;
			}
		}

		/// <summary>
		/// Gets the entire row as a vector-matrix
		/// </summary>
		/// <param name="row">Index of the row to get</param>
		/// <returns>Returns a vector-matrix of size 1xColumnCount</returns>
		public IVectorOfVectors<T> GetRow(int row)
		{
			// Slice.All covers every column, so the result holds ColumnCount cell vectors.
			return this[row, Slice.All];
		}
		/// <summary>
		/// Gets the entire column as a vector-matrix
		/// </summary>
		/// <param name="column">Index of the column to get</param>
		/// <returns>Returns a vector-matrix of size RowCountx1</returns>
		public IVectorOfVectors<T> GetColumn(int column)
		{
			return this[Slice.All, column];
		}

		/// <summary>
		/// Gets the diagonal of this matrix as a vector-matrix
		/// </summary>
		/// <returns>Returns a vector-matrix of size RowCountx1</returns>
		public new IVectorOfVectors<T> Diagonal()
		{
			// The result is null if the base diagonal is not a vector of vectors.
			return base.Diagonal() as IVectorOfVectors<T>;
		}

		/// <summary>
		/// Core method of vector-matrix data processing -- applies a generic function over each element to produce an output matrix-vector -- uses generic IVector methods for Apply
		/// </summary>
		/// <typeparam name="TOut">Type of the output vector elements</typeparam>
		/// <param name="function">Function to apply (typically a lambda expression over a given element)</param>
		/// <param name="result">Output matrix to be affected -- can be null, in which case a new matrix will be created and returned, otherwise must be large enough (rows and columns) to contain the result.  Result element vectors will be created as A-type vectors if null (but not as A-type vector-matrices or as V-type vector-matrices).</param>
		/// <returns>Returns a result matrix with the resulting type</returns>
		public IMatrixOfVectors<TOut> Apply<TOut>(IppVectorFunction<T, TOut> function, IMatrixOfVectors<TOut> result)
		{
			// A missing result is created as row-major with empty cells; each cell is filled
			// lazily below.
			if(result == null)
				result = new MatrixOfVectors<TOut>(RowCount, ColumnCount);
			else if(result.RowCount < RowCount || result.ColumnCount < ColumnCount)
				throw new InvalidOperationException("result does not contain enough rows and/or columns");

			// Only this matrix's RowCount x ColumnCount cells are processed; any extra cells in a
			// larger result are left untouched.
			for(int r = 0; r < RowCount; r++)
			{
				for(int c = 0; c < ColumnCount; c++)
				{
					IVector<T> vec = this[r, c];
					IVector<TOut> outVec = result[r, c];
					// An empty output cell gets a vector the length of the input vector. An
					// existing output vector is reused as it is, and its length is not checked
					// against vec.Count.
					if(outVec == null)
					{
						outVec = new Vector<TOut>(vec.Count);
						result[r, c] = outVec;
					}
					// The element count always comes from the input vector, so the function must
					// not write beyond the output vector's length.
					function(vec, outVec, vec.Count);
				}
			}

			return result;
		}
		/// <summary>
		/// Drives some modular behavior in the vector-matrix
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <typeparam name="TOut">Output vector type</typeparam>
		/// <param name="function">A function that has signature of parameters (IVector&lt;T&gt; vector1, IVector&lt;T2&gt; vector2, IVector&lt;TOut&gt; output, int numElements)</param>
		/// <param name="input2">Second input vector-matrix -- must be at least as large as this vector-matrix (rows and columns)</param>
		/// <param name="result">Output matrix -- can be null, in which case a new matrix is created, otherwise must be at least as large as this vector-matrix (rows and columns)</param>
		/// <returns>Returns result</returns>
		/// <remarks>
		/// The function has access to this vector-matrix as the first input (f(input1, input2, outPut, numElements)).
		/// </remarks>
		public IMatrixOfVectors<TOut> Apply<T2, TOut>(IppVectorFunction<T, T2, TOut> function,
			IMatrixOfVectors<T2> input2, IMatrixOfVectors<TOut> result)
		{
			// input2 may be larger than this matrix; only the matching top-left cells are passed
			// to the function.
			if (input2 == null)
				throw new ArgumentNullException("input2");
			if (input2.RowCount < RowCount || input2.ColumnCount < ColumnCount)
				throw new InvalidOperationException("input2 does not contain enough rows and/or columns");
			if (result == null)
				result = new MatrixOfVectors<TOut>(RowCount, ColumnCount);
			else if (result.RowCount < RowCount || result.ColumnCount < ColumnCount)
				throw new InvalidOperationException("result does not contain enough rows and/or columns");

			for (int r = 0; r < RowCount; r++)
			{
				for (int c = 0; c < ColumnCount; c++)
				{
					IVector<T> vec = this[r, c];
					IVector<TOut> outVec = result[r, c];
					if (outVec == null)
					{
						outVec = new Vector<TOut>(vec.Count);
						result[r, c] = outVec;
					}
					// input2's cell vector is passed as it is; its length is not compared with
					// vec.Count.
					function(vec, input2[r, c], outVec, vec.Count);
				}
			}

			return result;
		}
		/// <summary>
		/// Drives some modular behavior in the vector-matrix using a constant as the second input
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <typeparam name="TOut">Output vector type</typeparam>
		/// <param name="function">A function that has signature of parameters (IVector&lt;T&gt; vector1, T2 input2, IVector&lt;TOut&gt; output, int numElements)</param>
		/// <param name="input2">Constant to be used in the second parameter of the function for every call</param>
		/// <param name="result">Output matrix -- must be at least as large as this vector-matrix (rows and columns)</param>
		/// <returns>Returns result</returns>
		/// <remarks>
		/// The function has access to this vector-matrix as the first input (f(input1, input2, outPut, numElements)).
		/// </remarks>
		public IMatrixOfVectors<TOut> Apply<T2, TOut>(IppCVectorFunction<T, T2, TOut> function,
			T2 input2, IMatrixOfVectors<TOut> result)
		{
			// There is no second matrix to size-check; the same constant is passed into every
			// cell's call.
			if (result == null)
				result = new MatrixOfVectors<TOut>(RowCount, ColumnCount);
			else if (result.RowCount < RowCount || result.ColumnCount < ColumnCount)
				throw new InvalidOperationException("result does not contain enough rows and/or columns");

			for (int r = 0; r < RowCount; r++)
			{
				for (int c = 0; c < ColumnCount; c++)
				{
					IVector<T> vec = this[r, c];
					IVector<TOut> outVec = result[r, c];
					if (outVec == null)
					{
						outVec = new Vector<TOut>(vec.Count);
						result[r, c] = outVec;
					}
					function(vec, input2, outVec, vec.Count);
				}
			}

			return result;
		}
		/// <summary>
		/// Core method of vector-matrix data processing -- applies a generic function over each element to produce a new output matrix-vector
		/// </summary>
		/// <param name="function">Function to apply (typically a lambda expression over a given element)</param>
		/// <returns>Returns a new matrix holding the results</returns>
		public IMatrixOfVectors<T> Apply(IppVectorFunction<T, T> function)
		{
			// A null result makes the callee allocate a new matrix, so this matrix is never
			// written to.
			return Apply<T>(function, null);
		}
		/// <summary>
		/// Drives some modular behavior in the vector-matrix
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <param name="function">A function that has signature of parameters (IVector&lt;T&gt; vector1, IVector&lt;T2&gt; vector2, IVector&lt;TOut&gt; output, int numElements)</param>
		/// <param name="input2">Second input vector-matrix</param>
		/// <returns>Returns a new matrix holding the results</returns>
		/// <remarks>
		/// The function has access to this vector-matrix as the first input (f(input1, input2, outPut, numElements)).
		/// </remarks>
		public IMatrixOfVectors<T> Apply<T2>(IppVectorFunction<T, T2, T> function,
			IMatrixOfVectors<T2> input2)
		{
			return Apply<T2, T>(function, input2, null);
		}
		/// <summary>
		/// Drives some modular behavior in the vector-matrix using a constant as the second input
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <param name="function">A function that has signature of parameters (IVector&lt;T&gt; vector1, T2 input2, IVector&lt;TOut&gt; output, int numElements)</param>
		/// <param name="input2">Constant to be used in the second parameter of the function for every call</param>
		/// <returns>Returns a new matrix holding the results</returns>
		/// <remarks>
		/// The function has access to this vector-matrix as the first input (f(input1, input2, outPut, numElements)).
		/// </remarks>
		public IMatrixOfVectors<T> Apply<T2>(IppCVectorFunction<T, T2, T> function, T2 input2)
		{
			return Apply<T2, T>(function, input2, null);
		}

		/// <summary>
		/// Flat application of a single-input function onto this modifiable object
		/// </summary>
		/// <param name="function">Function to affect (in-place)</param>
		/// <returns>Returns this that has been modified with the function</returns>
		public IMatrixOfVectors<T> Transform(Ipp_IVectorFunction<T> function)
		{
			// The function runs across the flattened view, so every cell is visited regardless of
			// layout.
			AsVector.Transform(function);
			return this;
		}
		/// <summary>
		/// Flat application of a two-input function with column-size(input1) = column-size(input2)
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <param name="function">Function to proces with</param>
		/// <param name="input2">Second input matrix</param>
		/// <returns>Returns this with modified values after method execution</returns>
		public IMatrixOfVectors<T> Transform<T2>(Ipp_IVectorFunction<T2, T> function, IMatrixOfVectors<T2> input2)
		{
			if (input2 == null)
				throw new ArgumentNullException("input2");
			// This matrix's cell vectors are modified in place; input2's cell vector is passed
			// first and acts only as a source.
			if (input2.RowCount < RowCount || input2.ColumnCount < ColumnCount)
				throw new InvalidOperationException("input2 does not contain enough rows and/or columns");

			for (int r = 0; r < RowCount; r++)
			{
				for (int c = 0; c < ColumnCount; c++)
				{
					IVector<T> vec = this[r, c];
					// The element count comes from this cell's vector, so input2's vector must be
					// at least that long.
					function(input2[r, c], vec, vec.Count);
				}
			}
			return this;
		}
		/// <summary>
		/// Flat application of a two-input function with a fixed constant second input
		/// </summary>
		/// <typeparam name="T2">Type of the second input vector</typeparam>
		/// <param name="function">Function to proces with</param>
		/// <param name="input2">Second fixed input matrix</param>
		/// <returns>Returns this with modified values after method execution</returns>
		public IMatrixOfVectors<T> Transform<T2>(IppC_IVectorFunction<T2, T> function, T2 input2)
		{
			// The same constant is applied across the flattened view.
			AsVector.Transform<T2>(function, input2);
			return this;
		}

		#region Protected Overrides

		/// <summary>
		/// Copies the matrix (shallow copy -- makes a new matrix/vector based on the same data as the original) - protected
		/// </summary>
		/// <returns>Returns a new matrix that is a shallow copy of the original</returns>
		protected override IMatrix ShallowCopyProtected()
		{
			// The new matrix shares the same flattened storage, so writes through either matrix
			// are visible in both.
			return new MatrixOfVectors<T>(AsVector, RowCount, ColumnCount, Layout);
		}
		/// <summary>
		/// Deepens a shallow copy matrix (makes a new matrix with a new vector object that contains the original data)
		/// This is the reciprocal to a shallow copy - protected
		/// </summary>
		/// <returns>Returns this, but allows the this object to no longer appear to be a shallow copy</returns>
		protected override IMatrix DeepenThisCopyProtected()
		{
			// Only this matrix gets new storage, and other shallow copies keep the old storage.
			// Whether the cell vectors themselves are copied depends on the flattened vector's
			// DeepCopy.
			AsVector = AsVector.DeepCopy();
			return this;
		}
		/// <summary>
		/// Copies the matrix (deep copy -- makes new vectors in each element with the same data as the original) - protected
		/// </summary>
		/// <returns>Returns a new matrix that is a deep copy of the original</returns>
		protected override IMatrix DeepCopyProtected()
		{
			// Unlike ShallowCopy, the new matrix is built on a deep copy of the flattened storage.
			return new MatrixOfVectors<T>(AsVector.DeepCopy(), RowCount, ColumnCount, Layout);
		}
		/// <summary>
		/// Copies a portion of the matrix per row and column slices (deep copy -- makes new vectors in each element with the same data as the original) - protected
		/// </summary>
		/// <param name="rowSlice">Defines the row slice to copy</param>
		/// <param name="columnSlice">Defines the column slice to copy</param>
		/// <returns>Returns a new matrix that is a deep copy of the specified part of the original</returns>
		protected override IMatrix DeepCopyProtected(Slice rowSlice, Slice columnSlice)
		{
			// The output is always row-major and empty at first. A null source cell throws at
			// DeepCopy in this overload, unlike the index-list overload, which skips null cells.
			IMatrixOfVectors<T> newMat = new MatrixOfVectors<T>(rowSlice.Length(RowCount), columnSlice.Length(ColumnCount));
			for (int r = rowSlice.First(RowCount), outputRow = 0; outputRow < newMat.RowCount; r += rowSlice.Stride, outputRow++)
			{
				for (int c = columnSlice.First(ColumnCount), outputColumn = 0; outputColumn < newMat.ColumnCount; c += columnSlice.Stride, outputColumn++)
					newMat[outputRow, outputColumn] = this[r, c].DeepCopy();
			}
			return newMat;
		}
		/// <summary>
		/// Copies a portion of the matrix per explicit row and column indices (deep copy -- makes new vectors in each element with the same data as the original) - protected
		/// </summary>
		/// <param name="rowIndices">Defines the row indices to copy</param>
		/// <param name="columnIndices">Defines the column indices to copy</param>
		/// <returns>Returns a new matrix that is a deep copy of the specified part of the original</returns>
		protected override IMatrix DeepCopyProtected(IList<int> rowIndices, IList<int> columnIndices)
		{
			// Index lists may repeat or reorder indices; each listed entry produces its own output
			// row or column.
			if (rowIndices == null)
				throw new ArgumentNullException("rowIndices");
			if (columnIndices == null)
				throw new ArgumentNullException("columnIndices");
			IMatrixOfVectors<T> mat = new MatrixOfVectors<T>(rowIndices.Count, columnIndices.Count);
			for (int r = 0; r < rowIndices.Count; r++)
			{
				// Only the upper bound is checked here; a negative index is caught by the cell
				// indexer's own check.
				if (rowIndices[r] >= RowCount)
					throw new ArgumentOutOfRangeException("rowIndices");
				for (int c = 0; c < columnIndices.Count; c++)
				{
					if (columnIndices[c] >= ColumnCount)
						throw new ArgumentOutOfRangeException("columnIndices");
					// A null cell is skipped, so the matching output cell stays null.
					if (this[rowIndices[r], columnIndices[c]] != null)
						mat[r, c] = this[rowIndices[r], columnIndices[c]].DeepCopy();
				}
			}
			return mat;
		}
		/// <summary>
		/// Returns a new matrix that is the transpose of the original - protected
		/// </summary>
		/// <returns>Returns a new matrix that shares the elements of the original, like other shallow copying methods</returns>
		protected override IMatrix TransposeProtected()
		{
			// No data moves: reading the same storage with swapped dimensions and the opposite
			// layout yields the transpose. A 2x3 row-major matrix becomes a 3x2 column-major
			// matrix over the same six cells.
			if (this.Layout == MatrixLayout.RowMajor)
				return new MatrixOfVectors<T>(AsVector, ColumnCount, RowCount, MatrixLayout.ColumnMajor);
			else
				return new MatrixOfVectors<T>(AsVector, ColumnCount, RowCount, MatrixLayout.RowMajor);
		}
		/// <summary>
		/// Returns a new matrix with the elements copied and potentially reorganized into the given number of rows and columns without modifying the original - protected
		/// </summary>
		/// <param name="rowCount">Number of rows for the new matrix</param>
		/// <param name="columnCount">Number of columns for the new matrix</param>
		/// <returns>Returns a new matrix that is the result of the reorganization.  Specifying dimensions as same as original will be a shallow copy of the current matrix. Specifying different dimensions must be a total of the same number of elements (AsVector length must be the same)</returns>
		protected override IMatrix ReorganizeProtected(int rowCount, int columnCount)
		{
			// The storage is shared and keeps the current layout. The row count times the column
			// count must equal the flattened length; that is not checked here.
			return new MatrixOfVectors<T>(AsVector, rowCount, columnCount, Layout);
		}
		#endregion
	}
}
