/*
 * Undefined is zero, so an unset state reads as Undefined.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public enum MeasurementState
    {
        Undefined,
        Running,
        Paused,
        ResultMeasured,
        Reset,
        ResultLoaded
    }
}
