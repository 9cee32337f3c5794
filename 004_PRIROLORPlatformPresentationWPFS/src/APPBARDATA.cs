namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// http://msdn.microsoft.com/library/en-us/shellcc/platform/shell/reference/structures/appbardata.asp
    /// The APPBARDATA structure contains information that the system needs to manage the Windows appbar.
    /// APPBARDATA is used with the Shell32.dll SHAppBarMessage function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    [System.CLSCompliant(false)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "StyleCop.CSharp.NamingRules",
        "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter",
        Justification = "These are calling Windows API names that cannot be changed.")]
    public struct APPBARDATA
    {
        /// <summary>
        /// Set cbSize to Marshal.SizeOf(typeof(APPBARDATA)) before each SHAppBarMessage call,
        /// because the shell checks it against the expected structure size.
        /// </summary>
        public uint cbSize;
        /// <summary>
        /// nint keeps this field pointer-sized on both 32-bit and 64-bit processes, matching the
        /// native HWND.
        /// </summary>
        public nint hWnd;
        public uint uCallbackMessage;
        public ABE uEdge;
        public RECT rc;
        public nint lParam; // message specific
    }
}
