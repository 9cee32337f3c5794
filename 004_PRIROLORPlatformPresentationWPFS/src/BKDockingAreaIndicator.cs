/*
 * A Border used as a visual cue for docking. It carries the drop approach it stands for (Center by
 * default) and an optional icon, both as dependency properties so styles and templates can bind to
 * them.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Visual cues used by the docking system.
    /// </summary>
    internal class BKDockingAreaIndicator : Border
    {
        #region Constructors 

        internal BKDockingAreaIndicator()
        {
        }

        #endregion

        #region Static Constructor 

        static BKDockingAreaIndicator()
        {
            // Overriding DefaultStyleKey makes WPF look up a style keyed by this type instead of
            // Border's, so its appearance comes from that style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKDockingAreaIndicator), new FrameworkPropertyMetadata(typeof(BKDockingAreaIndicator)));            
        }

        #endregion

        #region Dependency properties 

        /// <summary>
        /// Registered with default BKDockApproachOnDrop.Center, so an indicator with no value set
        /// reports Center.
        /// </summary>
        internal static readonly DependencyProperty DockApproachOnDropProperty =
            DependencyProperty.Register("DockApproachOnDrop", typeof(BKDockApproachOnDrop), typeof(BKDockingAreaIndicator), new PropertyMetadata(BKDockApproachOnDrop.Center));

        internal static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(ImageSource), typeof(BKDockingAreaIndicator), new PropertyMetadata(null));


        #endregion

        #region Properties 

        internal BKDockApproachOnDrop DockApproachOnDrop
        {
            get { return (BKDockApproachOnDrop)GetValue(DockApproachOnDropProperty); }
            set { SetValue(DockApproachOnDropProperty, value); }
        }


        internal ImageSource Icon
        {
            get { return (ImageSource)GetValue(IconProperty); }
            set
            {
                SetValue(IconProperty, value);
            }
        }
        #endregion
    }
}
