/*
 * A TabItem subclass with no added behavior or style key, so TabItem's default style applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarTabItem

    public class BKToolBarTabItem : TabItem
    {
        #region Constructors

        public BKToolBarTabItem()
        {

        }

        #endregion
    }

    #endregion
}
