/*
 * Names of the icons the views can request. Several come as dark and light variants, and None and
 * Empty are separate members.
 */
namespace DORRIBEX.Shared.WPF.Helpers;

public enum IconsTypes
{
    None,
    Spectrum,
    Peak,
    Midnight,
    MidnightLight,
    FFT,
    RedSmiley,
    YellowSmiley,
    TheFactoryDark,
    TheFactoryLight,
    NordhavnDark,
    NordhavnLight,
    NordhavnNPDark,
    NordhavnNPLight,
    Empty,
    Airborne,
    Facade,
    Impact,
    Link,
    Room,
    RoomBckMeasurement,
    SPC,
    WarningEvents,
    WarningEventsDark,
    /// <summary>
    /// The values are implicit, so inserting a member changes the number of every member after it.
    /// </summary>
    DataBackup16px_dark,
    DataBackup16px_light,
    IconMultiplePointReportTemplateDemo,
    IconMultiplePointReportTemplateDemoBlack,
    NodeLogDataAssessment,
    NodeLogDataAssessmentFillLight,
    NodeLogDataMarker,
    NodeLogDataMarkerFillLight
}
