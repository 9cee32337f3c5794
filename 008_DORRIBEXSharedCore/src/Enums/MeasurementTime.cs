namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Zero is Preset, so a default value means preset duration.
    /// </summary>
    public enum MeasurementTime
    {
        Preset = 0,
        Free = 1
    }
}
