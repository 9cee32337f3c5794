/*
 * Rich text box that only registers its own default style key, so a theme style keyed by this type
 * supplies its look.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKRichTextBox : RichTextBox
    {
        #region Constructors
        static BKRichTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKRichTextBox), new FrameworkPropertyMetadata(typeof(BKRichTextBox)));
        }
        #endregion Constructors
    }
}
