/*
 * Toggle button variant for task tabs that adds only its own default style key, so a dedicated
 * theme style applies to it.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTaskTabToggleButton : BKToggleButton
    {
        #region Constructors
        static BKTaskTabToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabToggleButton), new FrameworkPropertyMetadata(typeof(BKTaskTabToggleButton)));
        }
        public BKTaskTabToggleButton()
        {
        }
        #endregion Constructors
    }
}
