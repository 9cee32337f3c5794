/*
 * Declares a ToolBar subclass that adds no behaviour of its own except pointing its default style
 * key at its own type, so a theme style keyed by that type supplies its look.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;

#endregion Using Directives

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBar : ToolBar
    {
        #region Constructors

        static BKLargeToolBar()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBar), new FrameworkPropertyMetadata(typeof(BKLargeToolBar)));
        }

        public BKLargeToolBar()
        {
        }
        #endregion Constructors
    }
}
