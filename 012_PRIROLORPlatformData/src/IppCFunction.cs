/*
 * Delegate taking an input segment, a constant, an output segment and a length.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppCFunction<TIn, TConst, TOut>(System.ArraySegment<TIn> input1, TConst constant, System.ArraySegment<TOut> output, int length);
}
