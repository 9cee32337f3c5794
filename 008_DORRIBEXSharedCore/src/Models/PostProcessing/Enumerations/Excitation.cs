namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// How the room is excited for decay measurements.
    /// </summary>
    public enum Excitation
    {
        Impulsive,
        InterruptedNoise,
        // Names the WPF settings and views use.
        Continuous,
        Single
    }
}
