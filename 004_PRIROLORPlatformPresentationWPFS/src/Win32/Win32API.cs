namespace PRIROLOR.Platform.Presentation.WPFStyles.Win32
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// user32.dll calls and structures used by BKWindow for per-monitor DPI and maximizing.
    /// </summary>
    public static class Win32API
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The lParam of WM_GETMINMAXINFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [DllImport("user32.dll")]
        public static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsZoomed(IntPtr hWnd);
    }
}
