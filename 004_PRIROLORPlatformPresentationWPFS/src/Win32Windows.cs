using System;
using System.Windows;
using System.Windows.Interop;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Helper class to represent a Win32 window
    /// </summary>
    class Win32WindowForms : System.Windows.Forms.IWin32Window
    {
        private readonly IntPtr m_hwnd;

        /// <summary>
        /// Lets Windows Forms APIs that take an IWin32Window, such as an owner argument, accept a
        /// raw window handle.
        /// </summary>
        public Win32WindowForms(IntPtr handle)
        {
            m_hwnd = handle;
        }

        public IntPtr Handle { get { return m_hwnd; } }
    }

    /// <summary>
    /// Helper class to wrap WPF windows as Win32 windows
    /// </summary>
    class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public WindowWrapper(Window window)
        {
            // The handle is read once. It is IntPtr.Zero if the window's handle has not been
            // created yet, and later creation does not update it.
            _hwnd = new WindowInteropHelper(window).Handle;
        }

        #region IWin32Window Members

        public IntPtr Handle
        {
            get { return _hwnd; }
        }

        #endregion

        private IntPtr _hwnd;
    }
}
