namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
  
    /// <summary>
    /// A custom control extended off of a toggle button for use in Gems
    /// </summary>
    public class BKRadioButton : RadioButton
    {
        /// <summary>
        /// Is Favorite Property
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKRadioButton), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsFavoritePropertyChanged)));

        /// <summary>
        /// Is Visible In Context Property
        /// </summary>
        public static readonly DependencyProperty IsVisibleInContextProperty = DependencyProperty.Register("IsVisibleInContext", typeof(bool), typeof(BKRadioButton), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(IsVisibleInContextPropertyChanged)));

        /// <summary>
        /// The Text Wrapping Property
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(BKRadioButton), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// Initializes a new instance of the <see cref="BKRadioButton"/> class.
        /// Default constructor
        /// </summary>
        public BKRadioButton()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKRadioButton"/> class.
        /// Initialize properties
        /// </summary>
        static BKRadioButton()
        {
            // Without this override the plain RadioButton style would be used.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKRadioButton), new FrameworkPropertyMetadata(typeof(BKRadioButton)));
        }

        /// <summary>
        /// Sets the visibility of the radio button to Visible when this property is reset to True if the radio button supports this functionality.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Visible only when both IsFavorite and IsVisibleInContext are true; otherwise
            // Collapsed.
            bool isFavorite = (bool)e.NewValue;
            BKRadioButton control = d as BKRadioButton;

            // Changes made before Loaded do not touch Visibility.
            if (control != null && control.IsLoaded)
            {
                if (!control.IsVisibleInContext || !isFavorite)
                {
                    control.Visibility = Visibility.Collapsed;
                }
                else
                {
                    control.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the radio button should be favorited by the user. By default assumes every radio button is favorited, but allows user to choose individual controls. This sets the Visibility of the radio button to Collapsed if the button is not favorited in the Control Template.
        /// </summary>
        public bool IsFavorite
        {
            // The default is true and binds two-way by default.
            get
            {
                return (bool)this.GetValue(IsFavoriteProperty);
            }

            set
            {
                this.SetValue(IsFavoriteProperty, value);
            }
        }

        /// <summary>
        /// Sets the visibility of the radio button to Visible when this property is reset to True if the radio button supports this functionality and is Favorited.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void IsVisibleInContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This mirrors the IsFavorite callback using the current IsFavorite.
            bool isVisibleInContext = (bool)e.NewValue;
            BKRadioButton control = d as BKRadioButton;

            // Visibility is left unchanged until the control is loaded.
            if (control != null && control.IsLoaded)
            {
                if (!control.IsFavorite || !isVisibleInContext)
                {
                    control.Visibility = Visibility.Collapsed;
                }
                else
                {
                    control.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this control should be visible. The value is set automatically when control enters a new context. The IsFavorite property has to be true, in order to make the control visible. By default the property is true, as controls should appear in every context in a default situation. This sets the Visibility of the control to Collapsed if the control is not favorited in the Control Template.
        /// </summary>
        public bool IsVisibleInContext
        {
            get
            {
                // The default is true and binds two-way by default.
                return (bool)this.GetValue(IsVisibleInContextProperty);
            }

            set
            {
                this.SetValue(IsVisibleInContextProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the TextWrapping property. The property value determines how text is treated once it reaches the end of a line.
        /// </summary>
        public TextWrapping TextWrapping
        {
            // The default is NoWrap.
            get { return (TextWrapping)this.GetValue(TextWrappingProperty); }
            set { this.SetValue(TextWrappingProperty, value); }
        }
    }
}
