/*
 * Label that registers its own default style key and adds a Placement value, which styles can read
 * to decide where the label sits relative to its target.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKLabel : System.Windows.Controls.Label
    {
        /// <summary>
        /// Defaults to PlacementMode.Left, so a label with no Placement set reports Left.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register("Placement", typeof(PlacementMode), typeof(BKLabel), new PropertyMetadata(PlacementMode.Left));

        #region Constructors
        static BKLabel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKLabel), new FrameworkPropertyMetadata(typeof(BKLabel)));
        }
        #endregion Constructors

        #region Public methods
        public PlacementMode Placement
        {
            get { return (PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }
        #endregion Public methods
    }
}
