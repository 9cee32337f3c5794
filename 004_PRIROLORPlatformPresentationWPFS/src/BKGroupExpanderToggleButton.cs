/*
 * A ToggleButton with no added behaviour; overriding DefaultStyleKey in the static constructor
 * makes WPF take its look from a theme style keyed by BKGroupExpanderToggleButton instead of the
 * ToggleButton style.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKGroupExpanderToggleButton : ToggleButton
    {
        #region public constructor methods
        public BKGroupExpanderToggleButton()
        {
        }
        #endregion


        static BKGroupExpanderToggleButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKGroupExpanderToggleButton), new FrameworkPropertyMetadata(typeof(BKGroupExpanderToggleButton)));
        }
    }
}
