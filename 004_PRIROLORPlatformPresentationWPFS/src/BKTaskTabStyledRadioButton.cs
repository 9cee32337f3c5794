/*
 * Radio button variant for task tabs that adds only its own default style key, so a dedicated
 * theme style applies.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTaskTabStyledRadioButton : BKToolBarRadioButton
    {
        #region Constructors
        static BKTaskTabStyledRadioButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTaskTabStyledRadioButton), new FrameworkPropertyMetadata(typeof(BKTaskTabStyledRadioButton)));
        }
        public BKTaskTabStyledRadioButton()
        {
        }
        #endregion Constructors
    }
}
