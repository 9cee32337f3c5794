/*
 * Like IppCFunction, but with IVector input and output instead of segments.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppCVectorFunction<TIn, TConst, TOut>(IVector<TIn> input1, TConst constant, IVector<TOut> output, int length);
}
