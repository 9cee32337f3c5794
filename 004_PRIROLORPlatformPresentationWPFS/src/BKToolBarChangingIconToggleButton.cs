/*
 * A BKToolBarToggleButton that only registers its own default style key, so a style keyed to this
 * type replaces the inherited one. It adds no members or behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarChangingIconToggleButton : BKToolBarToggleButton
    {
        public BKToolBarChangingIconToggleButton()
        {
        }

        static BKToolBarChangingIconToggleButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarChangingIconToggleButton), new FrameworkPropertyMetadata(typeof(BKToolBarChangingIconToggleButton)));
        }
    }
}
