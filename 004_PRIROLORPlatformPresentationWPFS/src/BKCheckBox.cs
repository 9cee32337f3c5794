namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
  
    /// <summary>
    /// A custom control extended off of a toggle button for use in Gems
    /// </summary>     
    public class BKCheckBox : CheckBox
    {
        /// <summary>
        /// Is Favorite Property
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKCheckBox), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsFavoritePropertyChanged)));

        /// <summary>
        /// Is Visible In Context Property
        /// </summary>
        public static readonly DependencyProperty IsVisibleInContextProperty = DependencyProperty.Register("IsVisibleInContext", typeof(bool), typeof(BKCheckBox), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(IsVisibleInContextPropertyChanged)));

        /// <summary>
        /// Has a validation error Property
        /// </summary>
        internal static readonly DependencyProperty HasValidationErrorHeaderProperty = DependencyProperty.Register("HasValidationErrorHeader", typeof(bool), typeof(BKCheckBox), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// The Text Wrapping Property
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty = DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(BKCheckBox), new PropertyMetadata(TextWrapping.NoWrap));

        /// <summary>
        /// The Validation Error Header Property
        /// </summary>
        public static readonly DependencyProperty ValidationErrorHeaderProperty = DependencyProperty.Register("ValidationErrorHeader", typeof(string), typeof(BKCheckBox), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnValidationErrorHeaderPropertyChanged)));

        /// <summary>
        /// Initializes a new instance of the <see cref="BKCheckBox"/> class.
        /// Default constructor
        /// </summary>
        public BKCheckBox()
            : base()
        {
        }

        /// <summary>
        /// Initializes static members of the <see cref="BKCheckBox"/> class.
        /// Initialize properties
        /// </summary>
        static BKCheckBox()
        {
            // Without this override the plain CheckBox style would be used instead of the theme's.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKCheckBox), new FrameworkPropertyMetadata(typeof(BKCheckBox)));
        }

        /// <summary>
        /// Sets the visibility of the checkbox to Visible when this property is reset to True if the checkbox supports this functionality.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Visible only when both IsFavorite and IsVisibleInContext are true; otherwise
            // Collapsed.
            bool isFavorite = (bool)e.NewValue;
            BKCheckBox control = d as BKCheckBox;

            // Before Loaded nothing is applied, so values set at creation do not change Visibility
            // here.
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
        /// Gets or sets a value indicating whether the control should be favorited by the user. By default assumes every control is favorited, but allows user to choose individual controls. This sets the Visibility of the control to Collapsed if the control is not favorited in the Control Template.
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
        /// Sets the visibility of the checkbox to Visible when this property is reset to True if the checkbox supports this functionality and is Favorited.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void IsVisibleInContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This mirrors the IsFavorite callback, pairing the new context value with the current
            // IsFavorite.
            bool isVisibleInContext = (bool)e.NewValue;
            BKCheckBox control = d as BKCheckBox;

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
        /// Gets or sets a value indicating whether the control should be visible. The value is set automatically when control enters a new context. The IsFavorite property has to be true, in order to make the control visible. By default the property is true, as controls should appear in every context in a default situation. This sets the Visibility of the control to Collapsed if the control is not favorited in the Control Template.
        /// </summary>
        public bool IsVisibleInContext
        {
            // The default is true and binds two-way by default.
            get
            {
                return (bool)this.GetValue(IsVisibleInContextProperty);
            }

            set
            {
                this.SetValue(IsVisibleInContextProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance has a validation error.
        /// </summary>
        internal bool HasValidationErrorHeader
        {
            // This is internal and kept in step with ValidationErrorHeader by its change callback.
            get { return (bool)this.GetValue(HasValidationErrorHeaderProperty); }
            set { this.SetValue(HasValidationErrorHeaderProperty, value); }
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

        /// <summary>
        /// Handle change to ValidationErrorHeader.
        /// </summary>
        /// <param name="d">Dependency object reference
        /// for custom control.</param>
        /// <param name="e">Provides event data for
        /// dependency property.</param>
        private static void OnValidationErrorHeaderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The flag is set again on every change of the header.
            BKCheckBox control = d as BKCheckBox;

            if (control != null)
            {
                // Null and empty both count as no error, so clearing the header hides the error
                // state.
                if (string.IsNullOrEmpty((string)e.NewValue))
                {
                    control.HasValidationErrorHeader = false;
                }
                else
                {
                    control.HasValidationErrorHeader = true;
                }
            }
        }

        /// <summary>
        /// Gets or sets the validation error header content of the check box.
        /// </summary>
        [System.ComponentModel.Bindable(false)]
        public string ValidationErrorHeader
        {
            // The property is marked not bindable for designers, but its change callback still
            // keeps HasValidationErrorHeader in step.
            get { return (string)this.GetValue(ValidationErrorHeaderProperty); }
            set { this.SetValue(ValidationErrorHeaderProperty, value); }
        }
    }
}
