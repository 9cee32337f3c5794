/*
 * Delegate taking a constant, one inputOutput IVector and a length.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppC_IVectorFunction<TConst, TInOut>(TConst constant, IVector<TInOut> inputOutput, int length);
}
