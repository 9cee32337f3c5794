/*
 * Derives from BKTextBlock and only sends the default style lookup to a style keyed on this type.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainMenuGroupHeader : BKTextBlock
    {

        static BKMainMenuGroupHeader()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainMenuGroupHeader), new FrameworkPropertyMetadata(typeof(BKMainMenuGroupHeader)));
        }
    }
}
