/*
 * An Expander whose only addition is that WPF looks for its default style under this type.
 */
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainMenu : Expander
    {
        static BKMainMenu()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainMenu), new System.Windows.FrameworkPropertyMetadata(typeof(BKMainMenu)));
        }
    }
}
