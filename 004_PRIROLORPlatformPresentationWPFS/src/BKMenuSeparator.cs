/*
 * A Separator with no added behaviour whose static constructor keys its default style to
 * BKMenuSeparator, so the theme style for that key replaces the standard Separator style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMenuSeparator : Separator
    {
        #region public constructor methods
        public BKMenuSeparator()
        {
        }
        #endregion

        static BKMenuSeparator()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMenuSeparator), new FrameworkPropertyMetadata(typeof(BKMenuSeparator)));
        }
    }
}
