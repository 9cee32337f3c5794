/*
 * An Expander with no added behaviour whose static constructor overrides the default style key, so
 * WPF applies a theme style keyed by BKGroupExpander instead of the standard Expander style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKGroupExpander : Expander
    {
        #region public constructor methods
        public BKGroupExpander()
        {
        }
        #endregion


        static BKGroupExpander()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKGroupExpander), new FrameworkPropertyMetadata(typeof(BKGroupExpander)));
        }
    }
}
