/*
 * Linear is zero and the default; the two exponential variants follow.
 */
namespace DORRIBEX.Shared.Core.Models
{
	public enum FFTAverages
	{
		Linear,
		ExponentialFast,
		ExponentialSlow
	}
}
