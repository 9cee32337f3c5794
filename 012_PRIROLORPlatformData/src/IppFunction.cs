/*
 * Two delegates share one name, told apart by type parameter count: one or two input segments,
 * then an output and a length.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppFunction<TIn, TOut>(System.ArraySegment<TIn> input, System.ArraySegment<TOut> output, int length);
	public delegate void IppFunction<TIn1, TIn2, TOut>(System.ArraySegment<TIn1> input1, System.ArraySegment<TIn2> input2, System.ArraySegment<TOut> output, int length);
}
