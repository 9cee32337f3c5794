using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Helpers
{
    /// <summary>
    /// Metric is zero and is the default unit system.
    /// </summary>
    public enum VibrationUnitType
    {
        Metric,
        Imperial,
        // Names the WPF settings and views use.
        Rms,
        DeviceSettings
    }
}
