/*
 * Label variant that adds nothing to its base label but its own default style key, so a separate
 * theme style can target it.
 */
using System.Windows;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKInlineLabel : BKLabel
    {
        #region Constructors
        public BKInlineLabel()
        {
        }

        static BKInlineLabel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKInlineLabel), new FrameworkPropertyMetadata(typeof(BKInlineLabel)));
        }
        #endregion Constructors
    }
}
