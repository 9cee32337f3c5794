namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    /// <summary>
    /// A custom control extended off of a Toggle button for use in Gems
    /// </summary>
    public class BKColorToggleBox : ToggleButton
    {
        /// <summary>
        /// The Color Property
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(BKColorToggleBox), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// The Show Hex Value Property
        /// </summary>
        public static readonly DependencyProperty ShowHexValueProperty = DependencyProperty.Register("ShowHexValue", typeof(bool), typeof(BKColorToggleBox), new PropertyMetadata(true));

        /// <summary>
        /// Initializes a new instance of the <see cref="BKColorToggleBox"/> class.
        /// Default constructor
        /// </summary>
        public BKColorToggleBox()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKColorToggleBox" /> class
        /// </summary>
        static BKColorToggleBox()
        {
            // Without a theme style keyed on this type the plain ToggleButton look applies.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKColorToggleBox), new FrameworkPropertyMetadata(typeof(BKColorToggleBox)));
        }

        /// <summary>
        /// Gets or sets the color value of BKColorBox to be displayed.
        /// </summary>
        public Color Color
        {
            // There is no change callback, so the value is consumed only by the template.
            get { return (Color)this.GetValue(ColorProperty); }
            set { this.SetValue(ColorProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the hex value for the displayed value should show.
        /// </summary>
        /// <value>A boolean value indicating whether the hex value for the displayed value should show.</value>
        public bool ShowHexValue
        {
            get
            {
                // The default is true, so the hex text is shown unless turned off.
                return (bool)this.GetValue(ShowHexValueProperty);
            }

            set
            {
                this.SetValue(ShowHexValueProperty, value);
            }
        }
    }
}
