/*
 * Report graph colouring; Blackandwhite is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    public enum ReportSettingsGraphColor
    {
        Blackandwhite,
        AsDisplayed
    }
}
