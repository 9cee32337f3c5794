/*
 * Declares the P/Invoke entry to the shell's SHAppBarMessage, which takes an ABM message and an
 * APPBARDATA block and returns a message-specific result.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// DLL Import to call Shell32.dll SHAppBarMessage(...).
    /// http://msdn.microsoft.com/library/en-us/shellcc/platform/shell/reference/functions/shappbarmessage.asp
    /// </summary>
    [System.CLSCompliant(false)]
    public static class Shell32
    {
        /// <summary>
        /// SetLastError lets callers read the failure code with Marshal.GetLastWin32Error right
        /// after the call.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHAppBarMessage", SetLastError = true)]
        public static extern nint SHAppBarMessage(ABM dwMessage, [In] ref APPBARDATA pData);
    }
}
