/*
 * A BKMenuItem subclass that only overrides the default style key, keeping the base class's
 * ancestor binding of UseMinimumItemWidth while taking a separate theme style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarFavoritesMenuItem : BKMenuItem
    {
        #region public constructor methods
        public BKToolBarFavoritesMenuItem()
        {
        }
        #endregion

        static BKToolBarFavoritesMenuItem()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarFavoritesMenuItem), new FrameworkPropertyMetadata(typeof(BKToolBarFavoritesMenuItem)));
        }
    }
}
