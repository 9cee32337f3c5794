/*
 * A ComboBoxItem subclass that only redirects its default style key to its own type, so its own
 * style applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKComboBoxItem : ComboBoxItem
    {
        static BKComboBoxItem()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKComboBoxItem), new FrameworkPropertyMetadata(typeof(BKComboBoxItem)));
        }

        public BKComboBoxItem() { }
    }
}
