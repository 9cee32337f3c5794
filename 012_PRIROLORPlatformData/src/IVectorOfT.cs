/*
 * Declares the typed vector contract, joining IVector with IList<T> and redeclaring the copy
 * methods, indexers and Count with T-typed results. Array, ArrayOffset and Stride expose a T[]
 * together with an offset and a stride into it. Element work comes through ElementFunction
 * delegates, Ipp delegates over array segments, and a ScalarFunction. Apply overloads either write
 * into a result vector the caller passes or return IVector<T>, while Transform overloads return
 * IVector<T> from in-place Ipp or ElementFunction delegates.
 */
namespace PRIROLOR.Platform.Data
{
	public interface IVector<T> : IVector, System.Collections.Generic.IList<T>, System.Collections.Generic.ICollection<T>, System.Collections.Generic.IEnumerable<T>, System.Collections.IEnumerable
	{
		new T this[int index] { get; set; }
		new IVector<T> this[Slice slice] { get; set; }
		new IVector<T> DeepCopy();
		new IVector<T> DeepCopy(System.Collections.Generic.IList<int> indices);
		new IVector<T> DeepenThisCopy();
		new IVector<T> ShallowCopy();
		new int Count { get; }
		T[] Array { get; }
		int ArrayOffset { get; }
		int Stride { get; }
		IVector<TOut> Apply<TOut>(ElementFunction<T, TOut> unaryFunction, IVector<TOut> result);
		IVector<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, IVector<T2> operand2, IVector<TOut> result);
		IVector<TOut> Apply<T2, TOut>(ElementFunction<T, T2, TOut> binaryFunction, T2 operand2, IVector<TOut> result);
		IVector<T> Apply(ElementFunction<T, T> unaryFunction);
		IVector<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, IVector<T2> operand2);
		IVector<T> Apply<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2);
		IVector<TOut> Apply<TOut>(IppFunction<T, TOut> unaryFunction, IVector<TOut> result);
		IVector<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> binaryFunction, IVector<T2> input2, IVector<TOut> result);
		IVector<TOut> Apply<T2, TOut>(IppCFunction<T, T2, TOut> constantFunction, T2 constant, IVector<TOut> result);
		IVector<T> Apply(IppFunction<T, T> unaryFunction);
		IVector<T> Apply<T2>(IppFunction<T, T2, T> binaryFunction, IVector<T2> input2);
		IVector<T> Apply<T2>(IppCFunction<T, T2, T> constantFunction, T2 constant);
		/// <summary>
		/// Unlike every other Apply overload here, returns a single TOut instead of a vector; the
		/// ScalarFunction hands it back through its ref parameter.
		/// </summary>
		TOut Apply<TOut>(ScalarFunction<T, TOut> scalarFunction);
		IVector<T> Transform(ElementFunction<T> function);
		IVector<T> Transform(ElementFunction<T, T> unaryFunction);
		IVector<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, IVector<T2> operand2);
		IVector<T> Transform<T2>(ElementFunction<T, T2, T> binaryFunction, T2 operand2);
		IVector<T> Transform(Ipp_IFunction<T> unaryFunction);
		IVector<T> Transform<T2>(Ipp_IFunction<T2, T> binaryFunction, IVector<T2> input2);
		IVector<T> Transform<T2>(IppC_IFunction<T2, T> constantFunction, T2 constant);
	}
}
