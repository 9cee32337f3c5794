/*
 * Declares a vector whose elements are ArraySegment<T> values. It joins IVector with IList of
 * segments and redeclares the copy methods and indexers so they return ISegmentVector<T>.
 * DeepCopy(Slice, int) yields an IVector<T>, and SetSegment takes one as its source; both are
 * addressed by an index Slice plus a segmentIndex. Apply overloads either fill a result vector the
 * caller passes or return ISegmentVector<T>. Transform overloads take delegates with an
 * inputOutput segment, and some Apply and Transform forms also accept a list of delegates.
 */
namespace PRIROLOR.Platform.Data
{
	public interface ISegmentVector<T> : IVector, System.Collections.Generic.IList<System.ArraySegment<T>>, System.Collections.Generic.ICollection<System.ArraySegment<T>>, System.Collections.Generic.IEnumerable<System.ArraySegment<T>>, System.Collections.IEnumerable
	{
		System.ArraySegment<T> this[int index] { get; set; }
		ISegmentVector<T> this[Slice slice] { get; set; }
		new ISegmentVector<T> DeepCopy();
		new ISegmentVector<T> DeepCopy(System.Collections.Generic.IList<int> indices);
		new ISegmentVector<T> DeepenThisCopy();
		new ISegmentVector<T> ShallowCopy();
		int Count { get; }
		/// <summary>
		/// The one-integer indexer yields a whole ArraySegment&lt;T&gt;; this one yields a single T
		/// from an index and a segmentIndex.
		/// </summary>
		T this[int index, int segmentIndex] { get; set; }
		IVector<T> DeepCopy(Slice indexSlice, int segmentIndex);
		ISegmentVector<T> SetSegment(IVector<T> source, Slice indexSlice, int segmentIndex);
		ISegmentVector<T> DeepCopy(Slice indexSlice, Slice segmentSlice);
		/// <summary>
		/// Takes a Range for the segment part, where the two-argument DeepCopy above takes a Slice
		/// for both.
		/// </summary>
		ISegmentVector<T> AlmostShallowCopy(Slice indexSlice, Range segmentRange);
		ISegmentVector<TOut> Apply<TOut>(IppFunction<T, TOut> function, ISegmentVector<TOut> result);
		ISegmentVector<TOut> Apply<TOut>(System.Collections.Generic.IList<IppFunction<T, TOut>> functions, ISegmentVector<TOut> result);
		ISegmentVector<TOut> Apply<T2, TOut>(IppFunction<T, T2, TOut> function, ISegmentVector<T2> input2, ISegmentVector<TOut> result);
		ISegmentVector<TOut> Apply<T2, TOut>(System.Collections.Generic.IList<IppFunction<T, T2, TOut>> functions, ISegmentVector<T2> input2, ISegmentVector<TOut> result);
		ISegmentVector<TOut> Apply<T2, TOut>(IppCFunction<T, T2, TOut> function, T2 input2, ISegmentVector<TOut> result);
		ISegmentVector<T> Apply(IppFunction<T, T> function);
		ISegmentVector<T> Apply<T2>(IppFunction<T, T2, T> function, ISegmentVector<T2> input2);
		ISegmentVector<T> Apply<T2>(IppCFunction<T, T2, T> function, T2 input2);
		ISegmentVector<T> Transform(Ipp_IFunction<T> function);
		ISegmentVector<T> Transform<T2>(Ipp_IFunction<T2, T> function, ISegmentVector<T2> input2);
		ISegmentVector<T> Transform<T2>(IppC_IFunction<T2, T> function, T2 input2);
		ISegmentVector<T> Transform(System.Collections.Generic.IList<Ipp_IFunction<T>> functions);
		ISegmentVector<T> Transform<T2>(System.Collections.Generic.IList<Ipp_IFunction<T2, T>> functions, ISegmentVector<T2> input2);
	}
}
