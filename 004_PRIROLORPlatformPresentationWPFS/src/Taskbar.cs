using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Provides methods and properties to manipulate the Windows system TaskBar. This TaskBar is considered the location where the Start button resides.
    /// </summary>
    public sealed class Taskbar
    {
        /// <summary>
        /// Constant used for determining the window handle of the Taskbar.
        /// </summary>
        private const string ClassName = "Shell_TrayWnd";

        /// <summary>
        /// Private constant <see cref="SW_HIDE"/>: Constant to indicate whether the encapsulated WinApi function should hide the window.
        /// </summary>
        private const int SW_HIDE = 0;

        /// <summary>
        /// Private constant <see cref="SW_SHOW"/>: Constant to indicate whether the encapsulated WinApi function should show the window.
        /// </summary>
        private const int SW_SHOW = 1;

        /// <summary>
        /// Encapsulation of the WinApi FindWindow function.
        /// </summary>
        /// <param name="className">Class name option for what should be searched for.</param>
        /// <param name="windowText">Extended window name option for what should be searched for.</param>
        /// <returns>Window handle of the queried item.</returns>
        /// <seealso cref="https://msdn.microsoft.com/en-us/library/windows/desktop/ms633499(v=vs.85).aspx" />
        [DllImport("user32.dll")]
        private static extern int FindWindow(string className, string windowText);

        /// <summary>
        /// Encapsulation of the WinApi ShowWindow function.
        /// </summary>
        /// <param name="hwnd">Window handle of the queried window.</param>
        /// <param name="command">Command to execute on the window.</param>
        /// <returns>|TRUE| when the command succeeds, |FALSE| otherwise.</returns>
        [DllImport("user32.dll")]
        private static extern int ShowWindow(int hwnd, int command);

        /// <summary>
        /// Boundaries of the Taskbar.
        /// </summary>
        public Rectangle Bounds { get; private set; }

        /// <summary>
        /// Gets the position of the Taskbar on the screen.
        /// </summary>
        [CLSCompliant(false)]
        public TaskbarPosition Position { get; private set; }

        /// <summary>
        /// Gets the location of the Taskbar on the screen.
        /// </summary>
        public Point Location
        {
            get { return this.Bounds.Location; }
        }

        /// <summary>
        /// Gets the size of the Taskbar on the screen.
        /// </summary>
        public Size Size
        {
            get { return this.Bounds.Size; }
        }

        /// <summary>
        /// Gets whether the Taskbar is always on top.
        /// </summary>
        public bool AlwaysOnTop { get; private set; }

        /// <summary>
        /// Gets whether the Taskbar should autohide.
        /// </summary>
        public bool AutoHide { get; private set; }

        /// <summary>
        ///   Shows the Taskbar.
        /// </summary>
        public void Show()
        {
            // Only the taskbar on the primary screen is found by this class name.
            var findWindow = FindWindow(ClassName, String.Empty);
            ShowWindow(findWindow, SW_SHOW);
        }

        /// <summary>
        /// Gets whether the Taskbar information could be read.
        /// </summary>
        public bool Initialized { get; private set; }

        public Taskbar()
        {
            // The null window text matches any title. The handle is filled into APPBARDATA, but
            // the query is about the taskbar itself.
            var windowHandle = FindWindow(ClassName, null);
            APPBARDATA abd;

            abd = new APPBARDATA();
            // SHAppBarMessage needs cbSize set to the structure size before the call.
            abd.cbSize = (uint)Marshal.SizeOf(typeof(APPBARDATA));
            abd.hWnd = windowHandle;

            var returnValue = Shell32.SHAppBarMessage(ABM.GetTaskbarPos, ref abd);
            // A zero result leaves Initialized, AutoHide and AlwaysOnTop false, and Position stays
            // at its default.
            if (returnValue == IntPtr.Zero)
                return;

            // This cast relies on TaskbarPosition following the shell's edge order: left, top,
            // right, bottom.
            this.Position = (TaskbarPosition)abd.uEdge;
            this.Bounds = Rectangle.FromLTRB(abd.rc.left, abd.rc.top, abd.rc.right, abd.rc.bottom);

            // cbSize is set again before the second query, which reuses the same structure.
            abd.cbSize = (uint)Marshal.SizeOf(typeof(APPBARDATA));
            returnValue = Shell32.SHAppBarMessage(ABM.GetState, ref abd);

            // GetState has no failure value: zero means neither auto-hide nor always on top.
            var state = returnValue.ToInt32();
            // The state bits are 1 for auto-hide and 2 for always on top.
            this.AlwaysOnTop = (state & 2) == 2;
            this.AutoHide = (state & 1) == 1;
            // This is set last, so Initialized is true only when the position query succeeds.
            this.Initialized = true;
        }
    }
}
