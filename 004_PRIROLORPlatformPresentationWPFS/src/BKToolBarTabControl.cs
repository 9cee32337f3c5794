/*
 * A TabControl subclass with no added behavior; it keeps TabControl's default style key and style.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region BKToolBarTabControl

    public class BKToolBarTabControl : TabControl
    {
        #region Constructors

        public BKToolBarTabControl()
        {
            
        }
        #endregion
    }
    #endregion
}
