/*
 * A BKComboBox that only registers its own default style key, so a style keyed to this type is
 * used instead of BKComboBox's.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarComboBox : BKComboBox
    {
        public BKToolBarComboBox()
        {
        }

        static BKToolBarComboBox()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarComboBox), new FrameworkPropertyMetadata(typeof(BKToolBarComboBox)));
        }
    }
}
