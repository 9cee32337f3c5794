/*
 * Three single-letter members numbered 0 to 2 in declaration order.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum FFTPostWeights
	{
        A,
		Z,
		C
	}
}
