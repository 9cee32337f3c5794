/*
 * A BKToggleButton subclass with its own default style key that re-declares UsageTrackingName as a
 * pass-through to the base property.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToolBarToggleButton : BKToggleButton
    {
        #region Constructors

        public BKToolBarToggleButton()
        {
            
        }

        static BKToolBarToggleButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarToggleButton), new FrameworkPropertyMetadata(typeof(BKToolBarToggleButton)));
        }

        #endregion

        /// <summary>
        /// Declared with new, so it hides the base member, but get and set both forward to
        /// base.UsageTrackingName.
        /// </summary>
        public new string UsageTrackingName
        {
            get { return base.UsageTrackingName; }
            set { base.UsageTrackingName = value; }
        }
    }
}
