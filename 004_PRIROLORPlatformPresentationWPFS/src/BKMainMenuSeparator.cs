/*
 * A Separator whose only addition is that WPF looks for its default style under this type.
 */
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainMenuSeparator : Separator
    {
        static BKMainMenuSeparator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainMenuSeparator), new System.Windows.FrameworkPropertyMetadata(typeof(BKMainMenuSeparator)));
        }
    }
}
