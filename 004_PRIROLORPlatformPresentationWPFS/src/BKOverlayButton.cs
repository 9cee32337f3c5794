namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// A custom control extended off of a button for use in Gems
    /// </summary>
    public class BKOverlayButton : Button
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BKOverlayButton"/> class.
        /// Default constructor
        /// </summary>
        public BKOverlayButton() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BKOverlayButton"/> class.
        /// </summary>
        /// <param name="icon">Icon to use.</param>
        public BKOverlayButton(ImageSource icon)
        {
            // This constructor does not chain to the parameterless one, which is empty, so nothing
            // is skipped.
            this.Icon = icon;
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKOverlayButton" /> class
        /// </summary>
        static BKOverlayButton()
        {
            // The default style is keyed on this type so the theme can draw the overlay look.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKOverlayButton), new FrameworkPropertyMetadata(typeof(BKOverlayButton)));
        }

        /// <summary>
        /// The Icon Property
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(System.Windows.Media.ImageSource), typeof(BKOverlayButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Gets or sets the value for the icon.
        /// </summary>
        /// <value>icon value.</value>
        public System.Windows.Media.ImageSource Icon
        {
            // Icon has no change callback and no HasIcon companion, unlike BKButton.
            get { return (System.Windows.Media.ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }
    }
}
