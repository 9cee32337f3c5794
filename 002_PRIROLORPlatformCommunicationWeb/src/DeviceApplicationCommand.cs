namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Commands for a device application.
    /// </summary>
    public enum DeviceApplicationCommand
    {
        None = 0,
        /// <summary>
        /// Values match the first seven members of DeviceApplicationAction.
        /// </summary>
        Activate = 1,
        Deactivate = 2,
        Start = 3,
        Stop = 4,
        Pause = 5,
        Continue = 6
    }
}
