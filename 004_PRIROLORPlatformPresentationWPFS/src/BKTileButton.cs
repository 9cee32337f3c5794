namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;

    /// <summary>
    /// Class for creating a TileButton.
    /// </summary>
    public class BKTileButton : BKButton
    {
        /// <summary>
        /// The tile spacing property
        /// </summary>
        public static readonly DependencyProperty TileSpacingProperty = DependencyProperty.Register("TileSpacing", typeof(BKTileSpacing), typeof(BKTileButton), new PropertyMetadata(BKTileSpacing.Spaced));

        /// <summary>
        /// The tile style property
        /// </summary>
        public static readonly DependencyProperty TileStyleProperty = DependencyProperty.Register("TileStyle", typeof(BKTileStyle), typeof(BKTileButton), new PropertyMetadata(BKTileStyle.NeutralMetro));

        /// <summary>
        /// The tile mode property
        /// </summary>
        public static readonly DependencyProperty TileModeProperty = DependencyProperty.Register("TileMode", typeof(BKTileMode), typeof(BKTileButton), new PropertyMetadata(BKTileMode.Neutral));

        /// <summary>
        /// The tile icon size property
        /// </summary>
        public static readonly DependencyProperty TileIconSizeProperty = DependencyProperty.Register("TileIconSize", typeof(BKTileIconSize), typeof(BKTileButton), new PropertyMetadata(BKTileIconSize.Auto));

        /// <summary>
        /// Initializes static members of the <see cref="BKTileButton" /> class
        /// </summary>
        static BKTileButton()
        {
            // The tile look comes from a theme style keyed on this type, while click tracking and
            // favourite/context visibility are inherited from BKButton.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKTileButton), new FrameworkPropertyMetadata(typeof(BKTileButton)));
        }

        /// <summary>
        /// Gets or sets the spacing of the colored tile tile buttons
        /// </summary>
        public BKTileSpacing TileSpacing
        {
            // The default is Spaced.
            get { return (BKTileSpacing)this.GetValue(TileSpacingProperty); }
            set { this.SetValue(TileSpacingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tile style.
        /// </summary>
        /// <value>The tile style.</value>
        public BKTileStyle TileStyle
        {
            // The default is NeutralMetro.
            get { return (BKTileStyle)this.GetValue(TileStyleProperty); }
            set { this.SetValue(TileStyleProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tile mode.
        /// </summary>
        /// <value>The tile mode.</value>
        public BKTileMode TileMode
        {
            // The default is Neutral.
            get { return (BKTileMode)this.GetValue(TileModeProperty); }
            set { this.SetValue(TileModeProperty, value); }
        }

        /// <summary>
        /// Gets or sets the tile icon size.
        /// </summary>
        public BKTileIconSize TileIconSize
        {
            // The default is Auto.
            get { return (BKTileIconSize)this.GetValue(TileIconSizeProperty); }
            set { this.SetValue(TileIconSizeProperty, value); }
        }
    }
}
