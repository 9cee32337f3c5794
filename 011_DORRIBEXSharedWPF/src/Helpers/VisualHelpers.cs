/*
 * Provides visual-tree helpers and a bridge to Windows Forms. GetVisualChild searches depth first
 * for the first descendant of type T. GetIWin32Window wraps the window handle behind a visual in
 * OldWindow, so WPF content can be passed where an IWin32Window owner is expected.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace DORRIBEX.Shared.WPF.Helpers
{
    public static class VisualHelpers
    {
        public static T GetVisualChild<T>(Visual parent)
            where T : Visual
        {
            T child = null;
            var numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < numVisuals; i++)
            {
                var v = (Visual)VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    // Each child's subtree is searched before the next child, so a deep match
                    // under the first child wins over a direct match in the second.
                    child = GetVisualChild<T>(v);
                }

                if (child != null)
                {
                    break;
                }
            }

            return child;
        }

        public static IWin32Window GetIWin32Window(this Visual visual)
        {
            var source = PresentationSource.FromVisual(visual) as HwndSource;
            // The visual must be shown in an HwndSource; otherwise source is null and reading
            // Handle throws.
            return new OldWindow(source.Handle);
        }
    }

    /// <summary>
    /// Holds a raw window handle; Handle is implemented explicitly, so it is reachable only through
    /// the IWin32Window interface.
    /// </summary>
    public class OldWindow : IWin32Window
    {
        private readonly nint _handle;

        public OldWindow(nint handle)
        {
            this._handle = handle;
        }

        #region IWin32Window Members

        nint IWin32Window.Handle
        {
            get { return this._handle; }
        }

        #endregion
    }
}
