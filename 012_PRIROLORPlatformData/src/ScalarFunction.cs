/*
 * Delegate receiving a segment and a length, and writing result by reference.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void ScalarFunction<T, TOut>(System.ArraySegment<T> input, int length, ref TOut result);
}
