using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Class <see cref="BKScreen"/> defines which screen is currently used for an application.
    /// </summary>
    public class BKScreen
    {
        private string taskbarProblem;
        private readonly System.Windows.Forms.Screen screen;

        /// <summary>
        /// Gets the allocated screens.
        /// </summary>
        public static IEnumerable<BKScreen> AllScreens()
        {
            foreach (Forms.Screen screen in Forms.Screen.AllScreens)
            {
                yield return new BKScreen(screen);
            }
        }

        /// <summary>
        /// Gets the <see cref="BKScreen"/> for a specific <see cref="Window"/>.
        /// </summary>
        /// <param name="window">Window to evaluate.</param>
        public static BKScreen GetScreenFrom(Window window)
        {
            var windowInteropHelper = new WindowInteropHelper(window);
            // Screen.FromHandle uses the window handle. This relies on WindowInteropHelper
            // returning a handle for this window.
            var screen = Forms.Screen.FromHandle(windowInteropHelper.Handle);
            return new BKScreen(screen);
        }

        /// <summary>
        /// Gets the <see cref="BKScreen"/> for a specific <see cref="System.Drawing.Point"/>.
        /// </summary>
        /// <param name="point">Point to check screen for.</param>
        public static BKScreen GetScreenFrom(System.Drawing.Point point)
        {
            // Point already holds integers, so rounding leaves the coordinates unchanged.
            int x = (int)System.Math.Round((double)point.X);
            int y = (int)System.Math.Round((double)point.Y);
            var position = new System.Drawing.Point(x, y);

            var screen = Forms.Screen.FromPoint(position);
            return new BKScreen(screen);
        }

        /// <summary>
        /// Gets the primary <see cref="BKScreen"/>.
        /// </summary>
        public static BKScreen Primary
        {
            get { return new BKScreen(Forms.Screen.PrimaryScreen); }
        }

        /// <summary>
        /// Only the factory members create instances. Each call wraps a fresh Forms.Screen.
        /// </summary>
        internal BKScreen(System.Windows.Forms.Screen screen)
        {
            this.screen = screen;
        }

        /// <summary>
        /// Gets a <see cref="Rect"/> that contains the device bounds of the <see cref="BKScreen"/>dimensions.
        /// </summary>
        public Rect DeviceBounds
        {
            get { return this.GetRect(this.screen.Bounds); }
        }

        /// <summary>
        /// Gets a <see cref="Rect"/> that contains the working area of the <see cref="BKScreen"/>dimensions.
        /// </summary>
        /// <remarks>When the <see cref="BKScreen"/> has the Taskbar up, then the Taskbar is subtracted from the area to return the correct workable space.</remarks>
        public Rect WorkingArea
        {
            get { return this.GetRect(this.screen.WorkingArea); }
        }

        private Rect GetRect(Rectangle workingArea)
        {
            // Both factors are 1, so the Rect is in device pixels and is not scaled to WPF units.
            double dpiX = 1, dpiY = 1;

            Taskbar taskbar = null;
            try
            {
                // A new Taskbar is built on every GetRect, so each DeviceBounds or WorkingArea
                // read queries the shell again.
                taskbar = new Taskbar();
            }
            catch (InvalidOperationException ex)
            {
                // The message is kept instead of rethrown. The rectangle is then returned without
                // a taskbar adjustment.
                this.taskbarProblem = ex.Message;
            }

            // Only consider the taskbar if it is at least if we have checked it and it is set to "hide automatically".
            if (taskbar != null && taskbar.Initialized && taskbar.AutoHide)
            {
                // One pixel is left free on the taskbar's edge, so the mouse can still reach the
                // hidden taskbar and reveal it.
                switch (taskbar.Position)
                {
                    case TaskbarPosition.Left:
                        workingArea.X += 1;
                        workingArea.Width -= 1;
                        break;

                    case TaskbarPosition.Top:
                        workingArea.Y += 1;
                        workingArea.Height -= 1;
                        break;

                    case TaskbarPosition.Right:
                        // For the right and bottom edges, the origin stays and only the size
                        // shrinks. For left and top, the origin also moves by one.
                        workingArea.Width -= 1;
                        break;

                    case TaskbarPosition.Bottom:
                        workingArea.Height -= 1;
                        break;
                }
            }

            return new Rect
            {
                X = workingArea.X * dpiX,
                Y = workingArea.Y * dpiY,
                Width = workingArea.Width * dpiX,
                Height = workingArea.Height * dpiY
            };
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="BKScreen"/> is set to the Primary screen or not.
        /// </summary>
        public bool IsPrimary
        {
            get { return this.screen.Primary; }
        }

        /// <summary>
        /// Gets a value indicating the name of the <see cref="BKScreen"/>.
        /// </summary>
        public string DeviceName
        {
            get { return this.screen.DeviceName; }
        }
    }
}
