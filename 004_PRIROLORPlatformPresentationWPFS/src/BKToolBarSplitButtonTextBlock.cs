/*
 * A BKTextBlock subclass whose only change is its own default style key, so a theme style keyed to
 * this type is used instead.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarSplitButtonTextBlock

    public class BKToolBarSplitButtonTextBlock : BKTextBlock
    {
        static BKToolBarSplitButtonTextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarSplitButtonTextBlock), new FrameworkPropertyMetadata(typeof(BKToolBarSplitButtonTextBlock)));
        }
    }

    #endregion
}
