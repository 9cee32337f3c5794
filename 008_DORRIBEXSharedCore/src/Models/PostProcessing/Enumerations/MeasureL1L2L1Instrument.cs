/*
 * Primary or secondary instrument choice; Primary is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations
{
    public enum MeasureL1L2L1Instrument
    {
        Primary,
        Secondary
    }
}
