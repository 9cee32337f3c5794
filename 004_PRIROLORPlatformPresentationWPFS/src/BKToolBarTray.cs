using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Used to present a unified style of toolbars.
    /// </summary>
    public class BKToolBarTray : ToolBarTray
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public BKToolBarTray()
        {
        }

        /// <summary>
        /// Static constructor
        /// </summary>
        static BKToolBarTray()
        {
            // This OverrideMetadata call tells the system that this element wants to provide a style that is different than its base class.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToolBarTray), new FrameworkPropertyMetadata(typeof(BKToolBarTray)));
        }

        #endregion

        #region Overrides

        #region MeasureOverride

        /// <summary>
        /// Calculates what width is needed for the ToolBarTray to render
        /// </summary>
        /// <param name="constraint"></param>
        /// <returns></returns>
        protected override Size MeasureOverride(Size constraint)
        {
            // If measuring fails, the original constraint is the starting point, and only its
            // width is then zeroed.
            Size result = constraint;

            // make sure that constraint has both a width and a height,
            // as there appears to be an issue in the base MeasureOverride method
            // that gives an exception when these are not set (e.g. when the 
            // menubar is the toolbar tray and the menubar is in an auto-width window)
            if (constraint.Width < 0)
            {
                // An infinite width is kept as it is; only negative widths are clamped.
                constraint.Width = 0;
            }

            // ArgumentException from the base measure is swallowed, so the tray reports a width of
            // 0 and keeps the layout alive. Other exceptions still propagate.
            try
            {
                result = base.MeasureOverride(constraint);
            }
            catch (ArgumentException e)
            {
				Trace.WriteLine("BKToolBarTray::MeasureOverride: Error " + e.Message);
                // just set the result width to 0 for some reason
                result.Width = 0;
            }

            return result;
        }

        #endregion

        #endregion
    }
}
