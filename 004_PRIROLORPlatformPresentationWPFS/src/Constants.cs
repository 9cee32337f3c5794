namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// SHAppBarMessage uEgde values.
    /// </summary>
    [System.CLSCompliant(false)]
    public enum ABE : uint
    {
        /// <summary>
        /// These numbers are the native edge codes 0 to 3, so reordering the members changes what
        /// is sent.
        /// </summary>
        Left = 0,
        Top,
        Right,
        Bottom,
    }

    /// <summary>
    /// SHAppBarMessage uMsg enums.
    /// </summary>
    [System.CLSCompliant(false)]
    public enum ABM : uint
    {
        /// <summary>
        /// Each member's position is its native message code, New 0 through SetState 10. Insert or
        /// reorder nothing.
        /// </summary>
        New = 0,
        Remove,
        QueryPos,
        SetPos,
        GetState,
        GetTaskbarPos,
        Activate,
        GetAutoHideBar,
        SetAutoHideBar,
        WindowPosChanged,
        SetState,
    }

    /// <summary>
    /// SHAppBarMessage flag for ABM_GETSTATE.
    /// </summary>
    public static class ABS
    {
        /// <summary>
        /// These are bit flags. The ABM.GetState result can hold both, so test each with a bitwise
        /// AND.
        /// </summary>
        public const int Autohide = 0x0000001;
        public const int AlwaysOnTop = 0x0000002;
    }
}
