/*
 * ThirdOctaves is zero and Octaves one, the same numbers as Models.BandwidthCpb.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;
public enum BandwidthCpb
{
    ThirdOctaves,
    Octaves
}
