/*
 * Table variant of the clearable text box; it adds no behaviour and only registers its own default
 * style key, so a theme style keyed by this type applies instead of the base type's.
 */
using System.Windows;
using System.Windows.Controls;


namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKClearableTableTextBox : BKClearableTextBox
    {
        #region Constructors
        static BKClearableTableTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKClearableTableTextBox), new FrameworkPropertyMetadata(typeof(BKClearableTableTextBox)));
        }
        #endregion Constructors
    }
}
