namespace DORRIBEX.Shared.Core.Enums
{
    /// <summary>
    /// Zero is Preset, so a default value means preset duration.
    /// </summary>
    public enum MeasurementTime
    {
        Preset = 0,
        Free = 1,
        // Names the WPF settings and views use.
        Manual = 2,
        L1L2PresetTime = 3,
        Shortest = 4
    }
}
