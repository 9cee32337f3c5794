/*
 * ThirdOctaves is zero, the default, and Octaves is one.
 */
namespace DORRIBEX.Shared.Core.Models
{
	public enum BandwidthCpb
	{
        ThirdOctaves,
		Octaves
	}
}
