/*
 * Numbers the actions for a device application. Values 1 to 6 match DeviceApplicationCommand, and
 * the Do-prefixed values continue the numbering from 7 to 14.
 */
namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Actions of a device application.
    /// </summary>
    public enum DeviceApplicationAction
    {
        None = 0,
        Activate = 1,
        Deactivate = 2,
        Start = 3,
        Stop = 4,
        Pause = 5,
        Continue = 6,
        DoNone = 7,
        DoActivated = 8,
        DoDeactivated = 9,
        DoRunning = 10,
        DoPaused = 11,
        DoStarting = 12,
        DoActivating = 13,
        DoTransition = 14
    }
}
