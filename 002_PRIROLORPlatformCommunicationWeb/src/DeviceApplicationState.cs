/*
 * Numbers the states a device application can report, from 0 for Initial to 12 for Starting, with
 * Unknown set to -1 outside that range.
 */
namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// States of a device application.
    /// </summary>
    public enum DeviceApplicationState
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
        Unknown = -1
    }
}
