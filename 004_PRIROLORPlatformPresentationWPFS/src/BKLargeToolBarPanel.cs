/*
 * Derives a panel from BKPanel whose static constructor redirects the default style key to this
 * type, so a style keyed by BKLargeToolBarPanel defines its appearance.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;

#endregion Using Directives

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLargeToolBarPanel : BKPanel
    {
        #region Constructors

        public BKLargeToolBarPanel()
        {
        }

        static BKLargeToolBarPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLargeToolBarPanel), new FrameworkPropertyMetadata(typeof(BKLargeToolBarPanel)));
        }
        #endregion Constructors
    }
}
