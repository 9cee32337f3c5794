/*
 * Declares a Separator subclass that only redirects its default style key to its own type, so a
 * style keyed by BKLargeToolBarSeparator supplies its appearance.
 */
using System.Windows.Controls;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarSeparator : Separator
    {
        #region Constructors

        public BKLargeToolBarSeparator()
        {
        }

        static BKLargeToolBarSeparator()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarSeparator), new FrameworkPropertyMetadata(typeof(BKLargeToolBarSeparator)));
        }
        #endregion Constructors
    }
}
