/*
 * Three delegates share one name and differ by type parameter count, taking one, two or four input
 * vectors, then an output vector and a length.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppVectorFunction<TIn, TOut>(IVector<TIn> input, IVector<TOut> output, int length);
	public delegate void IppVectorFunction<TIn1, TIn2, TOut>(IVector<TIn1> input1, IVector<TIn2> input2, IVector<TOut> output, int length);
	public delegate void IppVectorFunction<TIn1, TIn2, TIn3, TIn4, TOut>(IVector<TIn1> input1, IVector<TIn2> input2, IVector<TIn3> input3, IVector<TIn4> input4, IVector<TOut> output, int length);
}
