/*
 * A BKToggleButton with no behaviour of its own. It only registers a default style key for this
 * type, so its look comes from a style keyed to it.
 */
using System.Windows.Controls;
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarLockToggleButton : BKToggleButton
    {
        public BKToolBarLockToggleButton()
        {
        }
 
        static BKToolBarLockToggleButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarLockToggleButton), new FrameworkPropertyMetadata(typeof(BKToolBarLockToggleButton)));
        }
    }
}
