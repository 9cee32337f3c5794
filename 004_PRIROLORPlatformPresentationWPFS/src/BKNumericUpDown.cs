/*
 * Slider that only registers its own default style key, so its template and look come entirely
 * from the theme style keyed by this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKNumericUpDown : Slider
    {
        #region Constructors
        static BKNumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKNumericUpDown), new FrameworkPropertyMetadata(typeof(BKNumericUpDown)));
        }
        #endregion Constructors
    }
}
