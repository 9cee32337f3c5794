namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
  
    /// <summary>
    /// A custom control extended off of a button for use in Gems
    /// </summary>
    public class BKColorBox : Button
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BKColorBox"/> class.
        /// Default constructor
        /// </summary>
        public BKColorBox()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKColorBox" /> class
        /// </summary>
        static BKColorBox()
        {
            // The theme must define a style keyed on BKColorBox, or the plain Button style is
            // used.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKColorBox), new FrameworkPropertyMetadata(typeof(BKColorBox)));
        }

        /// <summary>
        /// The Color Property
        /// </summary>
        public static readonly DependencyProperty ColorProperty = DependencyProperty.Register("Color", typeof(Color), typeof(BKColorBox), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Gets or sets the color value of BKColorBox to be displayed.
        /// </summary>
        public Color Color
        {
            // There is no change callback; the template reads the colour directly. The default is
            // the all-zero Color.
            get { return (Color)this.GetValue(ColorProperty); }
            set { this.SetValue(ColorProperty, value); }
        }
    }
}
