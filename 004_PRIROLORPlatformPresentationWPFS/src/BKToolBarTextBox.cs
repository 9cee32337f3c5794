/*
 * A BKTextBox subclass that adds nothing but its own default style key, so a theme style keyed to
 * BKToolBarTextBox replaces the inherited default style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarTextBox

    public class BKToolBarTextBox : BKTextBox
    {
        #region Constructors

        public BKToolBarTextBox()
        {
            
        }

        static BKToolBarTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarTextBox), new FrameworkPropertyMetadata(typeof(BKToolBarTextBox)));
        }

        #endregion
    }

    #endregion
}
