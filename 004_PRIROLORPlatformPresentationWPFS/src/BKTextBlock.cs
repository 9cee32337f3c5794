/*
 * Adds Placement and TextType dependency properties to TextBlock, defaulting to Top and Normal,
 * and gives BKTextBlock and BKTextBlockHeader their own default style keys. Neither class reads
 * these properties itself; they are values for styles and templates to bind to. BKTextBlockHeader
 * inherits both properties, but through its own key it picks up a style keyed by its own type
 * rather than BKTextBlock's.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Extends the original TextBlock class with added control properties
    /// </summary>
    public class BKTextBlock : TextBlock
    {

        #region Public Properties
        
        public PlacementMode Placement
        {
            get { return (PlacementMode)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public BKTextType TextType
        {
            get { return (BKTextType)GetValue(TextTypeProperty); }
            set { SetValue(TextTypeProperty, value); }
        }

        #endregion


        #region Dependency Properties

        /// <summary>
        /// Uses the popup PlacementMode enumeration from Controls.Primitives. Registering it here
        /// positions nothing by itself, since only bindings in a style or template consume it.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register("Placement", typeof(System.Windows.Controls.Primitives.PlacementMode), typeof(BKTextBlock),
                                                                                            new PropertyMetadata(PlacementMode.Top));

        public static readonly DependencyProperty TextTypeProperty = DependencyProperty.Register("TextType", typeof(BKTextType), typeof(BKTextBlock),
                                                                                        new PropertyMetadata(BKTextType.Normal));

        #endregion Dependency Properties

        #region Constructors

        public BKTextBlock()
        {
        }

        static BKTextBlock()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTextBlock), new FrameworkPropertyMetadata(typeof(BKTextBlock)));
        }

        #endregion Constructors
    }

    /// <summary>
    /// Overrides the style key again, so a header does not reuse the BKTextBlock style unless its
    /// own style is based on it.
    /// </summary>
    public class BKTextBlockHeader : BKTextBlock
    {
        #region Constructors

        public BKTextBlockHeader() { }

        static BKTextBlockHeader()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTextBlockHeader), new FrameworkPropertyMetadata(typeof(BKTextBlockHeader)));
        }

        #endregion Constructors
    }
}
