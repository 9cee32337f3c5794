/*
 * An Image subclass that only redirects its default style key to its own type, so its own style
 * applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKComboBoxIcon : Image
    {
        static BKComboBoxIcon()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKComboBoxIcon), new FrameworkPropertyMetadata(typeof(BKComboBoxIcon)));
        }
        
        public BKComboBoxIcon() { }
    }
}
