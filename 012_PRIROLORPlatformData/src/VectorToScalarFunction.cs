/*
 * Like ScalarFunction, but it takes an IVector<T> instead of a segment.
 */
namespace PRIROLOR.Platform.Data
{
	public delegate void VectorToScalarFunction<T, TOut>(IVector<T> input, int length, ref TOut result);
}
