/*
 * Two delegates sharing one name: an inputOutput segment and a length, optionally preceded by a
 * second input segment.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void Ipp_IFunction<TInOut>(System.ArraySegment<TInOut> inputOutput, int length);
	public delegate void Ipp_IFunction<TIn2, TInOut>(System.ArraySegment<TIn2> input2, System.ArraySegment<TInOut> inputOutput, int length);
}
