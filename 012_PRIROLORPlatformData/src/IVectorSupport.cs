/*
 * Adds to IVector an untyped element type, System.Array, offset and stride.
 */
namespace PRIROLOR.Platform.Data
{
	public interface IVectorSupport : IVector, System.Collections.IEnumerable
	{
		System.Type ElementType { get; }
		int Stride { get; }
		System.Array Array { get; }
		int ArrayOffset { get; }
	}
}
