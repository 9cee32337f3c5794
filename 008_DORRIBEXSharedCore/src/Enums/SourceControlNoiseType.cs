namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Noise spectrum the controlled source plays.
    /// </summary>
    public enum SourceControlNoiseType
    {
        Pink,
        White,
        InBandFilteredPinkNoise,
        // Names the WPF settings and views use.
        BandLimitedNoise,
        IxvolioNoise
    }
}
