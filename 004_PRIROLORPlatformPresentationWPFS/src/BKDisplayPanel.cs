/*
 * A BKPanel subclass with no added behaviour; the static constructor keys its default style to its
 * own type, so a theme can style it separately.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKDisplayPanel : BKPanel
    {
        #region public constructor methods
        public BKDisplayPanel()
        {
        }
        #endregion

        static BKDisplayPanel()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDisplayPanel), new FrameworkPropertyMetadata(typeof(BKDisplayPanel)));
        }
    }
}
