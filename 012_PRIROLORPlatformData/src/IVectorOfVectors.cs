/*
 * Declares a vector whose elements are IVector<T>, joining IVector with IList of inner vectors and
 * redeclaring the copy methods and indexers to return IVectorOfVectors<T>. A single T is reached
 * with a vectorIndex and a dataIndex. DeepCopy, SetSegment and AlmostShallowCopy take a dataIndex
 * or dataSlice, some also with an indexSlice. Apply, ParallelApply and Transform use delegates
 * that receive whole IVector<T> arguments plus a length, not array segments. ParallelApply accepts
 * only lists of delegates.
 */
namespace PRIROLOR.Platform.Data
{
	public interface IVectorOfVectors<T> : IVector, System.Collections.Generic.IList<IVector<T>>, System.Collections.Generic.ICollection<IVector<T>>, System.Collections.Generic.IEnumerable<IVector<T>>, System.Collections.IEnumerable
	{
		IVector<T> this[int index] { get; set; }
		IVectorOfVectors<T> this[Slice slice] { get; set; }
		new IVectorOfVectors<T> DeepCopy();
		new IVectorOfVectors<T> DeepCopy(System.Collections.Generic.IList<int> indices);
		new IVectorOfVectors<T> DeepenThisCopy();
		new IVectorOfVectors<T> ShallowCopy();
		int Count { get; }
		T this[int vectorIndex, int dataIndex] { get; set; }
		/// <summary>
		/// Given only a dataIndex, DeepCopy returns one IVector&lt;T&gt;; given a dataSlice, it
		/// returns an IVectorOfVectors&lt;T&gt; instead.
		/// </summary>
		IVector<T> DeepCopy(int dataIndex);
		IVector<T> DeepCopy(Slice indexSlice, int dataIndex);
		/// <summary>
		/// SetSegment takes the source vector first and returns IVectorOfVectors&lt;T&gt;, with or
		/// without an indexSlice.
		/// </summary>
		IVectorOfVectors<T> SetSegment(IVector<T> source, int dataIndex);
		IVectorOfVectors<T> SetSegment(IVector<T> source, Slice indexSlice, int dataIndex);
		IVectorOfVectors<T> DeepCopy(Slice indexSlice, Slice dataSlice);
		IVectorOfVectors<T> DeepCopy(Slice dataSlice);
		IVectorOfVectors<T> AlmostShallowCopy(Slice dataSlice);
		IVectorOfVectors<T> AlmostShallowCopy(Slice indexSlice, Slice dataSlice);
		IVectorOfVectors<TOut> Apply<TOut>(IppVectorFunction<T, TOut> function, IVectorOfVectors<TOut> result);
		IVectorOfVectors<TOut> Apply<TOut>(System.Collections.Generic.IList<IppVectorFunction<T, TOut>> functions, IVectorOfVectors<TOut> result);
		IVectorOfVectors<TOut> Apply<T2, TOut>(IppVectorFunction<T, T2, TOut> function, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result);
		IVectorOfVectors<TOut> Apply<T2, TOut>(System.Collections.Generic.IList<IppVectorFunction<T, T2, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result);
		IVectorOfVectors<TOut> Apply<T2, TOut>(IppCVectorFunction<T, T2, TOut> function, T2 input2, IVectorOfVectors<TOut> result);
		IVectorOfVectors<T> Apply(IppVectorFunction<T, T> function);
		IVectorOfVectors<T> Apply<T2>(IppVectorFunction<T, T2, T> function, IVectorOfVectors<T2> input2);
		IVectorOfVectors<TOut> ParallelApply<TOut>(System.Collections.Generic.IList<IppVectorFunction<T, TOut>> functions, IVectorOfVectors<TOut> result);
		IVectorOfVectors<TOut> ParallelApply<T2, TOut>(System.Collections.Generic.IList<IppVectorFunction<T, T2, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<TOut> result);
		/// <summary>
		/// The four-input form exists only as ParallelApply; no Apply overload in this interface
		/// takes four inputs.
		/// </summary>
		IVectorOfVectors<TOut> ParallelApply<T2, T3, T4, TOut>(System.Collections.Generic.IList<IppVectorFunction<T, T2, T3, T4, TOut>> functions, IVectorOfVectors<T2> input2, IVectorOfVectors<T3> input3, IVectorOfVectors<T4> input4, IVectorOfVectors<TOut> result);
		IVectorOfVectors<T> Apply<T2>(IppCVectorFunction<T, T2, T> function, T2 input2);
		IVectorOfVectors<T> Transform(Ipp_IVectorFunction<T> function);
		IVectorOfVectors<T> Transform<T2>(Ipp_IVectorFunction<T2, T> function, IVectorOfVectors<T2> input2);
		IVectorOfVectors<T> Transform<T2>(IppC_IVectorFunction<T2, T> function, T2 input2);
		IVectorOfVectors<T> Transform(System.Collections.Generic.IList<Ipp_IVectorFunction<T>> functions);
		IVectorOfVectors<T> Transform<T2>(System.Collections.Generic.IList<Ipp_IVectorFunction<T2, T>> functions, IVectorOfVectors<T2> input2);
	}
}
