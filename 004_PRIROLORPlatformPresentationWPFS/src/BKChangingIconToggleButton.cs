namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;

    /// <summary>
    /// A custom control extended off of a toggle button for use in Gems
    /// </summary>
    public class BKChangingIconToggleButton : ToggleButton
    {
        /// <summary>
        /// The Icon Property
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(System.Windows.Media.ImageSource), typeof(BKChangingIconToggleButton), new PropertyMetadata((ImageSource)null, new PropertyChangedCallback(OnIconPropertyChanged)));

        /// <summary>
        /// The Toggled Icon Property
        /// </summary>
        public static readonly DependencyProperty ToggledIconProperty = DependencyProperty.Register("ToggledIcon", typeof(System.Windows.Media.ImageSource), typeof(BKChangingIconToggleButton), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// The Has Icon Property
        /// </summary>
        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKChangingIconToggleButton), new PropertyMetadata(false));

        /// <summary>
        /// The Icon Placement Property
        /// </summary>
        public static readonly DependencyProperty IconPlacementProperty = DependencyProperty.Register("IconPlacement", typeof(System.Windows.Controls.Dock), typeof(BKChangingIconToggleButton), new PropertyMetadata(Dock.Left));

        /// <summary>
        /// Initializes a new instance of the <see cref="BKChangingIconToggleButton"/> class.
        /// Default constructor
        /// </summary>
        public BKChangingIconToggleButton()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKChangingIconToggleButton"/> class.
        /// Initialize properties
        /// </summary>
        static BKChangingIconToggleButton()
        {
            // The default style is keyed on this type; the template is expected to swap between
            // Icon and ToggledIcon.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKChangingIconToggleButton), new FrameworkPropertyMetadata(typeof(BKChangingIconToggleButton)));
        }

        /// <summary>
        /// Template
        /// </summary>
        public override void OnApplyTemplate()
        {
            // No template parts are looked up; this only forwards to the base.
            base.OnApplyTemplate();
        }

        /// <summary>
        /// Handle change to the Icon property.
        /// </summary>
        /// <param name="d">Dependency object reference
        /// for custom control.</param>
        /// <param name="e">Provides event data for
        /// dependency property.</param>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only Icon drives HasIcon; setting ToggledIcon alone leaves HasIcon false.
            BKChangingIconToggleButton control = d as BKChangingIconToggleButton;

            if (control != null)
            {
                // A null icon clears HasIcon and any non-null image sets it.
                control.HasIcon = e.NewValue != null;
            }
        }

        /// <summary>
        /// Gets or sets the icon value.
        /// </summary>
        /// <value>The icon value.</value>
        public System.Windows.Media.ImageSource Icon
        {
            get { return (System.Windows.Media.ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the toggled icon Image Source.
        /// </summary>
        /// <value>The toggled icon value.</value>
        public System.Windows.Media.ImageSource ToggledIcon
        {
            // There is no change callback, so this value never affects HasIcon.
            get { return (System.Windows.Media.ImageSource)this.GetValue(ToggledIconProperty); }
            set { this.SetValue(ToggledIconProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an icon has been set or not.
        /// </summary>
        /// <value>If false the icon will not be displayed.</value>
        public bool HasIcon
        {
            // A direct set is replaced whenever Icon changes.
            get { return (bool)this.GetValue(HasIconProperty); }
            set { this.SetValue(HasIconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the placement of the Icon.
        /// </summary>
        /// <value>The placement of the icon.</value>
        public Dock IconPlacement
        {
            // The default placement is Dock.Left.
            get { return (Dock)this.GetValue(IconPlacementProperty); }
            set { this.SetValue(IconPlacementProperty, value); }
        }
    }
}
