/*
 * Delegate taking a constant, one inputOutput segment and a length.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void IppC_IFunction<TConst, TInOut>(TConst constant, System.ArraySegment<TInOut> inputOutput, int length);
}
