/*
 * State numbers are explicit: 0 to 12 run in order, then WaitingForTrigger is 40 and Unknown is
 * -1; casting any other integer yields an unnamed value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum WebXiState
    {
        Initial = 0,
        Error = 1,
        Deactivated = 2,
        Activated = 3,
        Running = 4,
        RampingDown = 5,
        Paused = 6,
        Stopping = 7,
        ResultMeasured = 8,
        ResultLoaded = 9,
        Busy = 10,
        Activating = 11,
        Starting = 12,
        WaitingForTrigger = 40,
        Unknown = -1
    }
}
