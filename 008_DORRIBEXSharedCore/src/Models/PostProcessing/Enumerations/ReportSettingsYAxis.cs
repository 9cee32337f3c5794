/*
 * Report y-axis scaling; Fixed is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    public enum ReportSettingsYAxis
    {
        Fixed,
        ScaledToFit
    }
}
