namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// Decay range used for reverberation time calculation.
    /// </summary>
    public enum CalculateUsing
    {
        T20,
        T30,
        // Names the WPF settings and views use.
        DecayAverageData,
        Spectrum
    }
}
