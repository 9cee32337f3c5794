/*
 * Same shapes as Ipp_IFunction, with IVector arguments instead of array segments.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void Ipp_IVectorFunction<TInOut>(IVector<TInOut> inputOutput, int length);
	public delegate void Ipp_IVectorFunction<TIn2, TInOut>(IVector<TIn2> input2, IVector<TInOut> inputOutput, int length);
}
