/*
 * Subclasses BKWindow only to re-key the default style lookup, so a theme style targeting BKDialog
 * is applied.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDialog : BKWindow
    {
        public BKDialog() : base() { }

        static BKDialog()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDialog), new FrameworkPropertyMetadata(typeof(BKDialog)));
        }
    }
}
