/*
 * A BKToolBar with no members of its own, so it uses BKToolBar's behaviour and inherited default
 * style key.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKQuickAccessToolBar: BKToolBar
        {
        public BKQuickAccessToolBar()
        {
        }

        }
}
