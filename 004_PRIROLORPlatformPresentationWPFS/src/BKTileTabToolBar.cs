/*
 * Toolbar for tile tabs that adds only its own default style key, so a dedicated theme style
 * supplies its template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKTileTabToolBar : ToolBar
    {
        #region Constructors
        static BKTileTabToolBar()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTileTabToolBar), new FrameworkPropertyMetadata(typeof(BKTileTabToolBar)));
        }
        #endregion Constructors
    }
}
