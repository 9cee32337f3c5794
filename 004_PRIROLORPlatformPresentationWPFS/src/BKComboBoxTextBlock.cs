/*
 * A BKTextBlock subclass whose static constructor only redirects its default style key to its own
 * type for styling.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKComboBoxTextBlock : BKTextBlock
    {
        static BKComboBoxTextBlock()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKComboBoxTextBlock), new FrameworkPropertyMetadata(typeof(BKComboBoxTextBlock)));
        }

        public BKComboBoxTextBlock() { }
    }
}
