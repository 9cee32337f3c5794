/*
 * Commands numbered from zero; Start is the default and None is five, so zero does not read as
 * None.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public enum CommandType
{
    Start,
    Stop,
    Continue,
    Reset,
    BackErase,
    None,
    ResetLogging,
    Compute,
    AxisDescriptor,
    ResetPeriodReport,
    ResetTotalPeriod,
    ResetTotalPeriodEarlyWarning,
    BufferOverrun
}
