/*
 * Every member has an explicit value, so ThirdOctaves at zero is the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
	public enum CpbBandwidth
	{
        MaxNoOfBands = 45,
        ThirdOctaves = 0,
        Octaves = 1,
        NotSet=36
	}
}
