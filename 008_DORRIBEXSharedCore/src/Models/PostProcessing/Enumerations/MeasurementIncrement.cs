namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    /// <summary>
    /// Which position advances first between measurements.
    /// </summary>
    public enum MeasurementIncrement
    {
        MicPositionFirst,
        SourcePositionFirst,
        // Names the WPF settings and views use.
        Standard,
        Premium,
        Full,
        Half
    }
}
