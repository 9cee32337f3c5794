/*
 * An Image subclass that only overrides its default style key, so a theme style keyed to this type
 * replaces Image's; it adds no behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarSplitButtonIcon

    public class BKToolBarSplitButtonIcon : Image
    {
        static BKToolBarSplitButtonIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarSplitButtonIcon), new FrameworkPropertyMetadata(typeof(BKToolBarSplitButtonIcon)));
        }

        #region Constructors

        public BKToolBarSplitButtonIcon()
        {

        }

        #endregion
    }
    #endregion
}
