/*
 * Derives from BKDialog and only re-keys the default style to its own type, so it can receive a
 * separate theme style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDialogWithTabs : BKDialog
    {
        public BKDialogWithTabs() : base() { }

        static BKDialogWithTabs()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDialogWithTabs), new FrameworkPropertyMetadata(typeof(BKDialogWithTabs)));
        }
    }
}
