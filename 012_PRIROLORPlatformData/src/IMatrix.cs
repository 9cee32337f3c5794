using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Defines methods to create shallow and deep copies.
    /// Defines methods to transpose or reorganize (i.e. column major to row major).
    /// </summary>
    public interface IMatrix
    {
        /// <summary>
        /// Constructs another matrix by copying only the reference 
        /// (memory address).  Thereby the same data structure will be referenced by 
        /// both objects.
        /// </summary>
        /// <returns>A shallow copy of the matrix.</returns>
        IMatrix ShallowCopy();

        /// <summary>
        /// Returns a complete copy of this matrix (it deepens the current copy)
        /// </summary>
        IMatrix DeepenThisCopy();

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the Matrix (memory allocation).  Thereby the two objects reference 
        /// different memory heaps.
        /// </summary>
        /// <returns>A deep copy of the matrix.</returns>
        IMatrix DeepCopy();

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the Matrix (memory allocation).  Thereby the two objects reference 
        /// different memory heaps. It is an easy way to get a Column-major
        /// or a Row-Major Matrix from data acquired in the opposite case.
        /// </summary>
        /// <param name="layout">The new matrix layout</param>
        /// <returns>A deep copy of the matrix with the specified layout.</returns>
        IMatrix DeepCopy(MatrixLayout layout);

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the source Matrix (memory allocation).  Thereby the two objects 
        /// reference different memory heaps.
        /// </summary>
        /// <param name="rowSlice">The slice definition for the row dimension</param>
        /// <param name="columnSlice">The slice definition for the column dimension</param>
        /// <returns></returns>
        IMatrix DeepCopy(Slice rowSlice, Slice columnSlice);

        /// <summary>
        /// Builds a deep copy comprised of only the elements in the specified 
        /// rows and columns, irrespective of their order.
        /// https://www.mathworks.com/help/matlab/ref/horzcat.html#bu0s1qz-8
        /// </summary>
        /// <param name="rowIndices">The indices of the rows to be included in the copy, arranged according to desired output matrix.</param>
        /// <param name="columnIndices">The indices of the columns to be included in the copy, arranged according to desired output matrix.</param>
        /// <returns>A new matrix of the specified rows and columns.</returns>
        IMatrix DeepCopy(IList<int> rowIndices, IList<int> columnIndices);

        /// <summary>
        /// Transposes the matrix.
        /// </summary>
        /// <returns>A transposed copy of the matrix</returns>
        /// <remarks>
        /// This call DOES create a deep copy.
        /// </remarks>
        IMatrix Transpose();

        /// <summary>
        /// Reorganizes the matrix according to the specified dimensions.
        /// </summary>
        /// <param name="rowCount">The row count of the destination matrix.</param>
        /// <param name="columnCount">The column count of the destination matrix.</param>
        /// <returns>A copy of the matrix, reorganized according to the input dimensions.</returns>
        IMatrix Reorganize(Int32 rowCount, Int32 columnCount);

        /// <summary>
        /// Gets the row count
        /// </summary>
        Int32 RowCount 
        {
            // No setter exists. Reorganize and Transpose return a new matrix with the new shape
            // instead of reshaping this one.
            get;
        }

        /// <summary>
        /// Gets the column count
        /// </summary>
        Int32 ColumnCount 
        {
            // With RowCount this bounds every index. Rows run 0 to RowCount - 1 and columns 0 to
            // ColumnCount - 1, zero-based as the Transpose remarks state. For example, a 3 by 4
            // matrix has 12 positions, vector indices 0 to 11.
            get;
        }

        /// <summary>
        /// Gets the matrix as a vector, meaning only one index element
        /// traverses both dimensions of the matrix.  
        /// </summary>
        IVector AsVector 
        {
            // This single index is the one VectorIndex produces and RowIndex and ColumnIndex split
            // back apart. Which element sits at a given vector index therefore depends on Layout,
            // and code that walks AsVector must not assume row order.
            get;
        }

        /// <summary>
        /// Gets the layout of the matrix, i.e. row major/column major
        /// </summary>
        MatrixLayout Layout 
        {
            // Layout is read-only. To switch between row major and column major, use
            // DeepCopy(MatrixLayout), which allocates a new matrix in the requested ordering.
            get;
        }

        /// <summary>
        /// Gets the row dimension index, given a one dimensional vector index.
        /// </summary>
        /// <param name="vectorIndex">desired index of the vector</param>
        /// <returns>The row index</returns>
        Int32 RowIndex(Int32 vectorIndex);

        /// <summary>
        /// Gets the column dimension index, given a one dimensional vector index.
        /// </summary>
        /// <param name="vectorIndex">desired index of the vector</param>
        /// <returns>The column index</returns>
        Int32 ColumnIndex(Int32 vectorIndex);

        /// <summary>
        /// Computes the vector index using the row and column indices
        /// </summary>
        /// <param name="rowIndex">Index value in the Row dimension</param>
        /// <param name="columnIndex">Index value in the Column dimension</param>
        /// <returns>The vector index</returns>
        Int32 VectorIndex(Int32 rowIndex, Int32 columnIndex);

        /// <summary>
        /// Gets the value at the specified row and column
        /// </summary>
        /// <param name="row">The row</param>
        /// <param name="column">The column</param>
        /// <returns></returns>
        Object this[Int32 row, Int32 column] { get; set; }

    }

    /// <summary>
    /// Matrix whose every cell holds a whole vector, so a single value needs a row, a column and an
    /// index into that cell's vector. Members marked new hide the IMatrix members of the same name
    /// with narrower types. A caller holding only an IMatrix reference still binds to the base
    /// members, so an implementation has to satisfy both sets.
    /// </summary>
    public interface IMatrixOfVectors<T> :IMatrix
    {
        #region Indexer
        /// <summary>
        /// Gets / Sets the entire matrix
        /// </summary>
        new IVector<T> this[Int32 row, Int32 column] { get; set; }

        /// <summary>
        /// Gets the matrix as a vector
        /// </summary>
        new IVectorOfVectors<T> AsVector
        {
            // Hides IMatrix.AsVector with a typed result. The same object seen through an IMatrix
            // reference binds to the base property instead.
            get;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The copy shares the cell vectors with this matrix. Apply or Transform calls that write
        /// into either one are therefore also seen through the other.
        /// </summary>
        new IMatrixOfVectors<T> ShallowCopy();
        /// <summary>
        /// Per the IMatrix description this deepens the current copy, ending the sharing left by
        /// ShallowCopy. The result type is narrowed to this interface.
        /// </summary>
        new IMatrixOfVectors<T> DeepenThisCopy();
        /// <summary>
        /// Copies the underlying contents. Take one before an in-place Apply or Transform when the
        /// original values must survive.
        /// </summary>
        new IMatrixOfVectors<T> DeepCopy();

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the source Matrix (memory allocation).  Thereby the two objects 
        /// reference different memory heaps.
        /// </summary>
        /// <param name="rowSlice">The slice definition for the row dimension</param>
        /// <param name="columnSlice">The slice definition for the column dimension</param>
        /// <returns></returns>
        new IMatrixOfVectors<T> DeepCopy(Slice rowSlice, Slice columnSlice);

        /// <summary>
        /// Builds a deep copy comprised of only the elements in the specified 
        /// rows and columns, irrespective of their order.
        /// https://www.mathworks.com/help/matlab/ref/horzcat.html#bu0s1qz-8
        /// </summary>
        /// <param name="rowIndices">The indices of the rows to be included in the copy, arranged according to desired output matrix.</param>
        /// <param name="columnIndices">The indices of the columns to be included in the copy, arranged according to desired output matrix.</param>
        /// <returns>A new matrix of the specified rows and columns.</returns>
        new IMatrixOfVectors<T> DeepCopy(IList<Int32> rowIndices, IList<Int32> columnIndices);

        /// <summary>
        /// A deep copy per the IMatrix remarks. The result has ColumnCount rows and RowCount
        /// columns.
        /// </summary>
        new IMatrixOfVectors<T> Transpose();
        /// <summary>
        /// Returns a copy with rowCount rows and columnCount columns; this matrix keeps its own
        /// shape.
        /// </summary>
        new IMatrixOfVectors<T> Reorganize(Int32 rowCount, Int32 columnCount);

        /// <summary>
        /// Return another matrix of the vectors only sharing the data up to the Range.Length
        /// </summary>
        /// <param name="segmentLength"></param>
        /// <returns></returns>
        IMatrixOfVectors<T> AlmostShallowCopy(Slice rowSlice, Slice columnSlice, Slice vectorSlice);

        #region DeepCopy Access
        /// <summary>
        /// Returns a new matrix containing a single vector of the specified type.
        /// Useful for type casting a vector of a multiple data type, i.e double[].
        /// </summary>
        /// <typeparam name="T2">The element type of the output matrix.</typeparam>
        /// <param name="vectorIndex">The vector to return.</param>
        /// <returns>A new Matrix of the specified type.</returns>
        IMatrix<T> DeepCopy(Int32 vectorIndex);

        /// <summary>
        /// Returns a new matrix containing a single vector of the specified type, in the desired layout.
        /// Useful for changing between ColumnMajor/RowMajor in a single call. 
        /// </summary>
        /// <param name="vectorIndex">The vector to return.</param>
        /// <param name="layout">The layout of the output matrix.</param>
        /// <returns>A matrix containing a vector of the specified type and layout.</returns>
       IMatrix<T> DeepCopy(Int32 vectorIndex, MatrixLayout layout);

        /// <summary>
        /// Returns a new matrix containing values from a single vector of the specified type.
        /// Useful for type casting a vector of a multiple data type, i.e double[].
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="rowSlice"></param>
        /// <param name="columnSlice"></param>
        /// <param name="vectorIndex"></param>
        /// <returns></returns>
        IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Int32 vectorIndex);

        /// <summary>
        /// Returns a new matrix containing values from a single vector of the specified type.
        /// Useful for changing between ColumnMajor/RowMajor in a single call. 
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="rowSlice"></param>
        /// <param name="columnSlice"></param>
        /// <param name="vectorIndex"></param>
        /// <param name="layout"></param>
        /// <returns></returns>
        IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Int32 vectorIndex, MatrixLayout layout);

        #endregion

        #region SetSegments
        /// <summary>
        /// Sets a single segment of the vectors of this matrix as a deep copy of the 
        /// source using the data type conversion available from 
        /// the source.
        /// </summary>
        /// <typeparam name="T2">The source element type.</typeparam>
        /// <param name="source">The source data</param>
        /// <param name="vectorIndex">The vector index to modify.</param>
        /// <returns>Returns the modify matrix with new segment.</returns>
        IMatrixOfVectors<T> SetSegment(IMatrix<T> source, Int32 vectorIndex);

        /// <summary>
        /// Sets a single segment of the vectors of this matrix as a deep copy of the 
        /// source using the data type conversion available from 
        /// the source.
        /// </summary>
        /// <typeparam name="T2">The source element type.</typeparam>
        /// <param name="rowSlice">The row dimension indices to be written to</param>
        /// <param name="columnSlice">The column dimension indices to be written to</param>
        /// <param name="source">The source data</param>
        /// <param name="vectorIndex">The vector index to modify.</param>
        /// <returns>Returns the modify matrix with new segment.</returns>
        IMatrixOfVectors<T> SetSegment(IMatrix<T> source, Slice rowSlice, Slice columnSlice, Int32 vectorIndex);

        /// <summary>
        /// Here the third slice trims inside every cell vector, so the result stays a matrix of
        /// vectors. The overloads taking a single vectorIndex instead pick one element per cell and
        /// return a plain IMatrix&lt;T&gt;.
        /// </summary>
        IMatrixOfVectors<T> DeepCopy(Slice rowSlice, Slice columnSlice, Slice vectorSlice);
        #endregion
        #endregion

        /// <summary>
        /// Read-only, unlike the settable slice indexers of IMatrix&lt;T&gt;. It gathers the cell
        /// vectors of the rows in rowSlice within one column.
        /// </summary>
        IVectorOfVectors<T> this[Slice rowSlice, Int32 column] { get; }
        /// <summary>
        /// Read-only counterpart for one row across the columns in columnSlice.
        /// </summary>
        IVectorOfVectors<T> this[Int32 row, Slice columnSlice] { get; }

        /// <summary>
        /// Gets / Sets a single value
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        T this[Int32 row, Int32 column, Int32 vectorIndex] { get; set; }

        /// <summary>
        /// Gets a row from the matrix (only from vectors)
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
         IVectorOfVectors<T> GetRow(Int32 row);

        /// <summary>
        /// Gets a column from the matrix (only from vectors)
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
         IVectorOfVectors<T> GetColumn(Int32 column);

        /// <summary>
        /// Gets the diagonal of the matrix as a vector (of vectors)
        /// </summary>
        /// <returns></returns>
         IVectorOfVectors<T> Diagonal();

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vector of this matrix and puts the results in the destination;
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        IMatrixOfVectors<TOut> Apply<TOut>(IppVectorFunction<T, TOut> function, IMatrixOfVectors<TOut> result);

        /// <summary>
        /// Appliesa a 2-1 element-wise function to corresponding vectors of this matrix and the source matrix 
        /// puts the results in the result.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        IMatrixOfVectors<TOut> Apply<T2, TOut>(IppVectorFunction<T, T2, TOut> function, IMatrixOfVectors<T2> input2, IMatrixOfVectors<TOut> result);

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vectors of this matrix and a constant 
        /// and puts the results in the result.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        IMatrixOfVectors<TOut> Apply<T2, TOut>(IppCVectorFunction<T, T2, TOut> function, T2 input2, IMatrixOfVectors<TOut> result);

        /// <summary>
        /// Applies a 1-1 element-wise function to each corresponding vector of this matrix and puts the results into this matrix
        /// </summary>
        /// <param name="function"></param>
        IMatrixOfVectors<T> Apply(IppVectorFunction<T, T> function);

        /// <summary>
        /// Appliesa a 2-1 element-wise function to corresponding vectors of this matrix and the source matrix 
        /// puts the results into this matrix.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        IMatrixOfVectors<T> Apply<T2>(IppVectorFunction<T, T2, T> function, IMatrixOfVectors<T2> input2);

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vectors of this vector and a constant
        /// and puts the results into this vector
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        IMatrixOfVectors<T> Apply<T2>(IppCVectorFunction<T, T2, T> function, T2 input2);

        /// <summary>
        /// Applies a 1-0 element-wise function to each corresponding vector of this matrix
        /// </summary>
        /// <param name="function"></param>
        IMatrixOfVectors<T> Transform(Ipp_IVectorFunction<T> function);

        /// <summary>
        ///Applies a 2-0 element-wise function to corresponding vectors of this matrix and the source matrix
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        IMatrixOfVectors<T> Transform<T2>(Ipp_IVectorFunction<T2, T> function, IMatrixOfVectors<T2> input2);

        /// <summary>
        /// Applies a 2-0 element-wise function to corresponding vectors of this matrix and a constants
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        IMatrixOfVectors<T> Transform<T2>(IppC_IVectorFunction<T2, T> function, T2 input2);
    }

    /// <summary>
    /// A matrix class.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IMatrix<T> : IMatrix
    {
        #region Indexer
        /// <summary>
        /// Gets / Sets the entire matrix
        /// </summary>
        new IVector<T> AsVector
        {
            // Typed view across all RowCount times ColumnCount elements, in the order set by
            // Layout.
            get;
        }
        #endregion

        #region Methods
        #region Shallow Our Deep Copying
        /// <summary>
        /// Hides IMatrix.ShallowCopy with a typed result. The copy shares element storage, so the
        /// in-place Apply and Transform overloads below change what both matrices see.
        /// </summary>
        new IMatrix<T> ShallowCopy();
        /// <summary>
        /// Typed counterpart of IMatrix.DeepenThisCopy. After it, this instance no longer shares
        /// storage with the matrix it was shallow-copied from.
        /// </summary>
        new IMatrix<T> DeepenThisCopy();
        /// <summary>
        /// Typed deep copy. Use it before an in-place Apply or Transform when the source values
        /// must stay unchanged.
        /// </summary>
        new IMatrix<T> DeepCopy();

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the source Matrix (memory allocation).  Thereby the two objects 
        /// reference different memory heaps.
        /// </summary>
        /// <param name="rowSlice">The slice definition for the row dimension</param>
        /// <param name="columnSlice">The slice definition for the column dimension</param>
        /// <returns></returns>
        new IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice);

        /// <summary>
        /// Builds a deep copy comprised of only the elements in the specified 
        /// rows and columns, irrespective of their order.
        /// https://www.mathworks.com/help/matlab/ref/horzcat.html#bu0s1qz-8
        /// </summary>
        /// <param name="rowIndices">The indices of the rows to be included in the copy, arranged according to desired output matrix.</param>
        /// <param name="columnIndices">The indices of the columns to be included in the copy, arranged according to desired output matrix.</param>
        /// <returns>A new matrix of the specified rows and columns.</returns>
        new IMatrix<T> DeepCopy(IList<Int32> rowIndices, IList<Int32> columnIndices);
        #endregion

        #region Transpose / Reorder layout
        /// <summary>
        /// Copy all the elements swapping from a Column Members to a Row Member or vice versa.
        /// It is an easy way to get a Column-major or a Row-Major Matrix from data taken in the opposite case.
        /// 
        /// Assumes all indices are zero-based (first index starts at 0).
        /// </summary>
        new IMatrix<T> Transpose();

        /// <summary>
        /// Reshapes into a copy. Nothing in this interface changes RowCount or ColumnCount of an
        /// existing instance.
        /// </summary>
        new IMatrix<T> Reorganize(Int32 rowCount, Int32 columnCount);
        #endregion

        #region Indexers
        /// <summary>
        /// Gets / sets a single value located at the given row and column
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        new T this[Int32 row, Int32 column] { get; set; }

        /// <summary>
        /// Gets / Sets a matrix slice out of the existing matrix.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        new IVector<T> this[Slice rowSlice, Int32 column] { get; set; }

        /// <summary>
        /// Gets / Sets a matrix slice out of the existing matrix.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        new IVector<T> this[Int32 row, Slice columnSlice] { get; set; }

        /// <summary>
        /// Gets / Sets a matrix slice out of the existing matrix.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        new IMatrix<T> this[Slice rowSlice, Slice columnSlice] { get; set; }

        /// <summary>
        /// Gets a row from the matrix
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        new IVector<T> GetRow(Int32 row);

        /// <summary>
        /// Set the values of a row for the matrix
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        void SetRow(Int32 row, IVector<T> vector);

        /// <summary>
        /// Gets a column from the matrix
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        new IVector<T> GetColumn(Int32 column);

        /// <summary>
        /// Set the values of a column for the matrix
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        void SetColumn(Int32 column, IVector<T> vector);

        /// <summary>
        /// Gets the diagonal of the matrix as a vector
        /// </summary>
        /// <returns></returns>
        new IVector<T> Diagonal();
        #endregion

        #endregion

        #region Functional groups
        /// <summary>
        /// Applies the unary element by element function to the entire set of this 
        /// matrix and placing the results in this matrix.
        /// </summary>
        /// <param name="unaryFunction"></param>
        IMatrix<TOut> Apply<TOut>(ElementFunction<T, TOut> unaryFunction, IMatrix<TOut> result);

        /// <summary>
        /// Applies the binary element by element function to the entire set of this 
        /// matrix and every index of the second matrix 
        /// placing the results in this matrix.
        /// </summary>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="binaryFunction"></param>
        /// <param name="operand2"></param>
        IMatrix<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, IMatrix<T2> operand2, IMatrix<TOut> result);

        /// <summary>
        /// Applies the binary element by element function to the entire set of this 
        /// matrix and every index of the operand2 object
        /// placing the results in this matrix.
        /// </summary>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="binaryFunction"></param>
        /// <param name="operand2"></param>
        IMatrix<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, T2 operand2, IMatrix<TOut> result);


        /// <summary>
        /// Applies the unary element by element function to the entire set of this 
        /// matrix placing the results in this matrix
        /// </summary>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="binaryFunction"></param>
        /// <param name="operand2"></param>
        IMatrix<T> Apply(ElementFunction<T, T> unaryFunction);

        /// <summary>
        /// Applies the binary element by element function to the entire set of this 
        /// matrix and every index in the second matrix 
        /// placing the results in this matrix.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="binaryFunction"></param>
        /// <param name="operand2"></param>
        IMatrix<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, IMatrix<T2> operand2);

        /// <summary>
        /// Applies the binary element by element function to the entire set of this 
        /// matrix and every index of the 2nd object
        /// placing the results in this matrix.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="binaryFunction"></param>
        /// <param name="operand2"></param>
        IMatrix<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2);

        /// <summary>
        /// Applies an 1-0 element-wise function to each position in this matrix in place
        /// </summary>
        /// <param name="function"></param>
        IMatrix<T> Transform(ElementFunction<T> function);

        /// <summary>
        /// Applies an 1-0 element-wise function to each position in this matrix in place
        /// </summary>
        /// <param name="function"></param>
        IMatrix<T> Transform(ElementFunction<T, T> unaryFunction);

        /// <summary>
        /// Applies an 1-0 element-wise function to each position in this matrix in place
        /// </summary>
        /// <param name="function"></param>
        IMatrix<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, IMatrix<T2> operand2);

        /// <summary>
        /// Applies an 1-0 element-wise function to each position in this matrix in place
        /// </summary>
        /// <param name="function"></param>
        IMatrix<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2);

        /// <summary>
        /// Applies the column function to each column of this matrix placing the results
        /// in the destination results.
        /// </summary>
        ///<typeparam name="TOut"/>
        ///<typeparam name="TSum"/> is the intermediate results accumulator 
        /// <param name="columnFunction"></param>
        /// <param name="results"></param>
        IVector<TOut> ApplyColumns<TOut>(ScalarFunction<T, TOut> columnFunction, IVector<TOut> result);

        /// <summary>
        /// Applies the column function to each column of this matrix placing the results in this matrix.
        /// </summary>
        /// <param name="function">The funciton to apply to the data.</param>
        /// <returns>The results.</returns>
        IVector<T> ApplyColumns(ScalarFunction<T, T> columnFunction);

        /// <summary>
        /// Applies the row function to each row of this matrix placing the results in the 
        /// destination results.
        /// </summary>
        ///<typeparam name="TOut"/>
        ///<typeparam name="TSum"/> is the intermediate results accumulator 
        /// <param name="columnFunction"></param>
        /// <param name="results"></param>
        IVector<TOut> ApplyRows<TOut>(ScalarFunction<T, TOut> rowFunction, IVector<TOut> result);

        /// <summary>
        /// Applies the row function to each row of this matrix placing the results in this matrix.
        /// </summary>
        /// <param name="function">The funciton to apply to the data.</param>
        /// <returns>The results.</returns>
        IVector<T> ApplyRows(ScalarFunction<T, T> rowFunction);
        #endregion
    }

    /// <summary>
    /// Matrix whose cells are ArraySegment&lt;T&gt; windows into arrays, so several cells may share
    /// one backing array. A single element is addressed by row, column and segmentIndex within that
    /// cell's window, and writing it writes the backing array. Members marked new hide the IMatrix
    /// ones, so an implementation must also serve callers holding only an IMatrix reference.
    /// </summary>
    public interface ISegmentMatrix<T> : IMatrix
    {
        #region Indexer
        /// <summary>
        /// Gets / Sets the entire matrix
        /// </summary>
        new ArraySegment<T> this[Int32 row, Int32 column] { get; set; }

        /// <summary>
        /// Hides IMatrix.AsVector. An IMatrix reference to the same object still binds to the base
        /// property.
        /// </summary>
        new ISegmentVector<T> AsVector
        {
            get;
        }
        #endregion
        #region Methods
        /// <summary>
        /// ArraySegment&lt;T&gt; is a struct holding an array reference, an offset and a count.
        /// Copying cells copies those windows, not the elements, so both matrices keep writing the
        /// same arrays.
        /// </summary>
        new ISegmentMatrix<T> ShallowCopy();
        /// <summary>
        /// Per the IMatrix description this gives this instance storage of its own, ending the
        /// sharing that ShallowCopy leaves.
        /// </summary>
        new ISegmentMatrix<T> DeepenThisCopy();
        /// <summary>
        /// Copies the elements rather than the segment windows, so the result writes to arrays of
        /// its own.
        /// </summary>
        new ISegmentMatrix<T> DeepCopy();

        /// <summary>
        /// Constructs another matrix by copying the the underlying contents of 
        /// the source Matrix (memory allocation).  Thereby the two objects 
        /// reference different memory heaps.
        /// </summary>
        /// <param name="rowSlice">The slice definition for the row dimension</param>
        /// <param name="columnSlice">The slice definition for the column dimension</param>
        /// <returns></returns>
        new ISegmentMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice);

        /// <summary>
        /// Builds a deep copy comprised of only the elements in the specified 
        /// rows and columns, irrespective of their order.
        /// https://www.mathworks.com/help/matlab/ref/horzcat.html#bu0s1qz-8
        /// </summary>
        /// <param name="rowIndices">The indices of the rows to be included in the copy, arranged according to desired output matrix.</param>
        /// <param name="columnIndices">The indices of the columns to be included in the copy, arranged according to desired output matrix.</param>
        /// <returns>A new matrix of the specified rows and columns.</returns>
        new ISegmentMatrix<T> DeepCopy(IList<Int32> rowIndices, IList<Int32> columnIndices);

        /// <summary>
        /// A deep copy per the IMatrix remarks. Writes to the transposed result do not reach this
        /// matrix.
        /// </summary>
        new ISegmentMatrix<T> Transpose();
        new ISegmentMatrix<T> Reorganize(Int32 rowCount, Int32 columnCount);

        /// <summary>
        /// Return another matrix of the vectors only sharing the data up to the Range.Length
        /// </summary>
        /// <param name="segmentLength"></param>
        /// <returns></returns>
        ISegmentMatrix<T> AlmostShallowCopy(Slice rowSlice, Slice columnSlice, Range segmentRange);

        #region DeepCopy Access
        /// <summary>
        /// Returns a new matrix containing a single segment.
        /// </summary>
        /// <typeparam name="T2">The element type of the output matrix.</typeparam>
        /// <param name="segmentIndex">The segment to return.</param>
        /// <returns>A new Matrix of the specified type.</returns>
        IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Int32 segmentIndex);
        #endregion

        #region SetSegments

        /// <summary>
        /// Write counterpart of DeepCopy(rowSlice, columnSlice, segmentIndex). It copies source
        /// into element segmentIndex of each selected cell and returns this matrix.
        /// </summary>
        ISegmentMatrix<T> SetSegment(IMatrix<T> source, Slice rowSlice, Slice columnSlice, Int32 segmentIndex);
        /// <summary>
        /// Same selection as the overload without layout, but the result is produced in the given
        /// layout. This avoids a second copy when switching between column major and row major.
        /// </summary>
        IMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Int32 segmentIndex, MatrixLayout layout);
        /// <summary>
        /// The segment slice trims inside every cell, so the result remains a segment matrix. The
        /// Int32 overloads instead take one element per cell and flatten to IMatrix&lt;T&gt;.
        /// </summary>
        ISegmentMatrix<T> DeepCopy(Slice rowSlice, Slice columnSlice, Slice segmentSlice);
        /// <summary>
        /// Index-list form. Rows and columns come out in the order given by the lists rather than
        /// in source order, and the segment slice trims each cell as in the overload above.
        /// </summary>
        ISegmentMatrix<T> DeepCopy(IList<Int32> rowIndices, IList<Int32> columnIndices, Slice segmentSlice);
        #endregion

        #endregion

        #region Operations
        /// <summary>
        /// Returns a vector result of all the elements in the row.
        /// </summary>
        /// <param name="rowSlice"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        ISegmentVector<T> this[Slice rowSlice, Int32 column] { get; }
        
        /// <summary>
        /// Returns a vector result of all the elements in the column.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="columnSlice"></param>
        /// <returns></returns>
        ISegmentVector<T> this[Int32 row, Slice columnSlice] { get; }
        
        /// <summary>
        /// Gets / Sets a single value
        /// </summary>
        /// <param name="row"></param>
        /// <param name="column"></param>
        /// <param name="order"></param>
        /// <returns></returns>
        new T this[Int32 row, Int32 column, Int32 segmentIndex] { get; set; }
  
        /// <summary>
        /// Gets a row from the matrix.
        /// </summary>
        /// <param name="row"></param>
        /// <returns></returns>
        new ISegmentVector<T> GetRow(Int32 row);
    
        /// <summary>
        /// Gets a column from the matrix
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        new ISegmentVector<T> GetColumn(Int32 column);
        
        /// <summary>
        /// Gets the diagonal of the matrix as a vector
        /// </summary>
        /// <returns></returns>
        new ISegmentVector<T> Diagonal();

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vector of this matrix and puts the results in the destination;
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        ISegmentMatrix<TOut> Apply<TOut>(IppFunction<T, TOut> function, ISegmentMatrix<TOut> result);

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vectors of this matrix and the source matrix 
        /// puts the results in the result.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        ISegmentMatrix<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> function, ISegmentMatrix<T2> input2, ISegmentMatrix<TOut> result);

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vectors of this matrix and a constant 
        /// and puts the results in the result.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <typeparam name="TOut"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        ISegmentMatrix<TOut> Apply<T2, TOut>(IppCFunction<T, T2, TOut> function, T2 input2, ISegmentMatrix<TOut> result);

        /// <summary>
        /// Applies a 1-1 element-wise function to each corresponding vector of this matrix and puts the results into this matrix
        /// </summary>
        /// <param name="function"></param>
        new ISegmentMatrix<T> Apply(IppFunction<T, T> function);

        /// <summary>
        /// Appliesa a 2-1 element-wise function to corresponding vectors of this matrix and the source matrix 
        /// puts the results into this matrix.
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        new ISegmentMatrix<T> Apply<T2>(IppFunction<T, T2, T> function, ISegmentMatrix<T2> input2);

        /// <summary>
        /// Applies a 2-1 element-wise function to corresponding vectors of this vector and a constant
        /// and puts the results into this vector
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        new ISegmentMatrix<T> Apply<T2>(IppCFunction<T, T2, T> function, T2 input2);

        /// <summary>
        /// Applies a 1-0 element-wise function to each corresponding vector of this matrix
        /// </summary>
        /// <param name="function"></param>
        new ISegmentMatrix<T> Transform(Ipp_IFunction<T> function);

        /// <summary>
        ///Applies a 2-0 element-wise function to corresponding vectors of this matrix and the source matrix
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        new ISegmentMatrix<T> Transform<T2>(Ipp_IFunction<T2, T> function, ISegmentMatrix<T2> input2);

        /// <summary>
        /// Applies a 2-0 element-wise function to corresponding vectors of this matrix and a constants
        /// </summary>
        /// <typeparam name="T2"></typeparam>
        /// <param name="function"></param>
        /// <param name="input2"></param>
        new ISegmentMatrix<T> Transform<T2>(IppC_IFunction<T2, T> function, T2 input2);

        /// <summary>
        /// As an interface member this is public despite its name. It takes the source matrix as an
        /// argument together with row and column index arrays.
        /// </summary>
        ISegmentMatrix<T> DeepCopyProtected(ISegmentMatrix<T> segmentMatrix, Int32[] rowindices, Int32[] columnIndices);

        #endregion
    }
}
