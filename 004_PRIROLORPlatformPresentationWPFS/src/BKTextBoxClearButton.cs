/*
 * Defines a Button whose static constructor points the default style key at this type, so its look
 * comes from a style keyed by it.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTextBoxClearButton : Button
    {
        static BKTextBoxClearButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTextBoxClearButton), new FrameworkPropertyMetadata(typeof(BKTextBoxClearButton)));
        }
    }
}
