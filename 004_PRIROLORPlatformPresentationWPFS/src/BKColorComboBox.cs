/*
 * A combo box subclass whose static constructor points its default style key at its own type, so
 * its own theme style applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKColorComboBox : ComboBox
    {
        public BKColorComboBox()
        {
        }

        static BKColorComboBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKColorComboBox), new FrameworkPropertyMetadata(typeof(BKColorComboBox)));
        }
    }
}
