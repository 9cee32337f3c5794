namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;
    using System.Windows;
    using System.Windows.Automation.Peers;
    using System.Windows.Controls;
    using System.Windows.Media;
  
    /// <summary>
    /// A custom control extended off of a button for use in Gems
    /// </summary>
    public class BKButton : System.Windows.Controls.Button
    {
        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register("Appearance", typeof(BKControlAppearance), typeof(BKButton), new PropertyMetadata(BKControlAppearance.Default));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(BKButton), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register("Icon", typeof(System.Windows.Media.ImageSource), typeof(BKButton), new PropertyMetadata((ImageSource)null, new PropertyChangedCallback(OnIconPropertyChanged)));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register("IconHeight", typeof(double), typeof(BKButton), new PropertyMetadata(16.0));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register("IconWidth", typeof(double), typeof(BKButton), new PropertyMetadata(16.0));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty HasIconProperty = DependencyProperty.Register("HasIcon", typeof(bool), typeof(BKButton), new PropertyMetadata(false));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IconPaddingProperty = DependencyProperty.Register("IconPadding", typeof(Thickness), typeof(BKButton), new PropertyMetadata(new Thickness(0, 0, 0, 0)));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IconPlacementProperty = DependencyProperty.Register("IconPlacement", typeof(System.Windows.Controls.Dock), typeof(BKButton), new PropertyMetadata(Dock.Left));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsAdministrationTaskProperty = DependencyProperty.Register("IsAdministrationTask", typeof(bool), typeof(BKButton), new PropertyMetadata(false));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsCriticalProperty = DependencyProperty.Register("IsCritical", typeof(bool), typeof(BKButton), new PropertyMetadata(false));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsSuggestedActionProperty = DependencyProperty.Register("IsSuggestedAction", typeof(bool), typeof(BKButton), new PropertyMetadata(false));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsInvertedProperty = BKToolBar.IsInvertedProperty.AddOwner(typeof(BKButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty OuterCornerRadiusProperty = DependencyProperty.Register("OuterCornerRadius", typeof(CornerRadius), typeof(BKButton), new PropertyMetadata(new CornerRadius(0.0)));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty = DependencyProperty.Register("IsFavorite", typeof(bool), typeof(BKButton), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnIsFavoritePropertyChanged)));

        /// <summary>
        /// An occurence to use as a key to the <see cref="RoutedProperty" />
        /// </summary>
        public static readonly DependencyProperty IsVisibleInContextProperty = DependencyProperty.Register("IsVisibleInContext", typeof(bool), typeof(BKButton), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(IsVisibleInContextPropertyChanged)));

        /// <summary>
        /// Initializes static members of the <see cref="BKButton" /> class
        /// </summary>
        static BKButton()
        {
            // Without this override the control would fall back to the plain Button style; the
            // theme has to supply a style keyed on this type.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKButton), new FrameworkPropertyMetadata(typeof(BKButton)));

            ////Make sure that when the content is changed the command state gets re-evaluated.
            ContentControl.ContentProperty.OverrideMetadata(typeof(BKButton), new FrameworkPropertyMetadata(null, CoerceContentProperty));
        }

        /// <summary>
        /// Forces the Content to update.
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="baseValue">The base value</param>
        /// <returns>The Base Value</returns>
        private static object CoerceContentProperty(DependencyObject d, object baseValue)
        {
            //Does Nothing. Just makes sure that when setting a new content the command state gets reevaluted.
            return baseValue;
        }

        /// <summary>
        /// When a Click event is generated on Buttons, increment counter by 1 when usage tracking is enabled      
        /// </summary>      
        protected override void OnClick()
        {
            // Tracking runs only when the notifier does not disable interception and a tracking
            // name is set; an empty or null name always takes the untracked branch.
            if ((!EventNotifierFactory.GetEventNotifierInstance().DisableBKButtonIntercept) && (!string.IsNullOrEmpty(this.UsageTrackingName)))
            {
                // The start time is taken before the base click so the handler's run time falls
                // inside the measured span.
                DateTimeOffset eventBeginOffsetTime = DateTimeOffset.UtcNow;
                // Never assigned here, so every tracked request is reported with a null exception.
                Exception requestException = null;

                //Invoke base OnButtonClicks first
                base.OnClick();

                // The span covers the base click, including any Click handlers and command run
                // synchronously by it.
                TimeSpan requestTimeSpan = DateTimeOffset.UtcNow - eventBeginOffsetTime;

                // UsageTrackingName is known non-empty here because of the check above.
                string requestTitle = this.UsageTrackingName;

                //Adding counter for Number of Objects accessed from a Page/Screen
                if (!requestTitle.StartsWith("BTN_"))
                {
                    // The prefix is added only when missing, so "Save" and "BTN_Save" both report
                    // as "BTN_Save". The check is case-sensitive, so "btn_Save" becomes
                    // "BTN_btn_Save".
                    requestTitle = $"BTN_{requestTitle}";
                }

                // The notifier is fetched again from the factory rather than reused from the
                // condition check.
                EventNotifierFactory.GetEventNotifierInstance().TrackRequest(requestTitle, eventBeginOffsetTime, requestTimeSpan, requestException);
            }
            else
            {
                //Invoke base OnButtonClicks to process the event
                base.OnClick();
            }
        }

        /// <summary>
        /// private string for the button title in the event notifier 
        /// </summary>
        private string m_usageTrackingName = string.Empty;

        /// <summary>
        /// Gets or sets the value for BKButton Title
        /// </summary>
        public string UsageTrackingName
        {
            get
            {
                return this.m_usageTrackingName;
            }

            set
            {
                this.m_usageTrackingName = value;
            }
        }

        /// <summary>
        /// Called when this element's automation peer is created.
        /// </summary>
        /// <returns>The automation peer.</returns>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // UI Automation clients receive the custom peer, which always reports this button as a
            // control element.
            return new BKButtonAutomationPeer(this);
        }

        /// <summary>
        /// Gets or sets the appearance of the control in relation to other controls, such as whether it will be styled as a Neutral or Primary control
        /// </summary>
        public BKControlAppearance Appearance
        {
            // The default is BKControlAppearance.Default; the template decides how each value
            // looks.
            get { return (BKControlAppearance)this.GetValue(AppearanceProperty); }
            set { this.SetValue(AppearanceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the corner radius property.
        /// </summary>
        /// <value>Corner radius property.</value>
        public CornerRadius CornerRadius
        {
            // The default radius is 0, so corners are square unless a style or the caller sets
            // one.
            get { return (CornerRadius)this.GetValue(CornerRadiusProperty); }
            set { this.SetValue(CornerRadiusProperty, value); }
        }

        /// <summary>
        /// Updates HasIcon when the Icon property changes
        /// </summary>
        /// <param name="d">The dependency object</param>
        /// <param name="e">Dependency property change arguments</param>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is registered only on BKButton, but the cast guards against other
            // owners.
            BKButton thisInstance = d as BKButton;
            if (thisInstance != null)
            {
                // HasIcon is kept in step with Icon on every change: a null icon clears it and any
                // non-null image sets it.
                thisInstance.HasIcon = e.NewValue != null;
            }
        }

        /// <summary>
        /// Gets or sets the icon property.
        /// </summary>
        /// <value>Icon property.</value>
        public System.Windows.Media.ImageSource Icon
        {
            // Setting this raises OnIconPropertyChanged, which also updates HasIcon.
            get { return (System.Windows.Media.ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value for the icon height.
        /// </summary>
        /// <value>Icon height</value>
        public double IconHeight
        {
            // The default height is 16.
            get { return (double)this.GetValue(IconHeightProperty); }
            set { this.SetValue(IconHeightProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value for the icon width.
        /// </summary>
        /// <value>Icon width</value>
        public double IconWidth
        {
            // The default width is 16.
            get { return (double)this.GetValue(IconWidthProperty); }
            set { this.SetValue(IconWidthProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an icon has been set or not
        /// </summary>
        public bool HasIcon
        {
            // This is normally derived from Icon. A direct set is replaced the next time Icon
            // changes.
            get { return (bool)this.GetValue(HasIconProperty); }
            set { this.SetValue(HasIconProperty, value); }
        }

        /// <summary>
        /// Gets or sets the padding around the icon.
        /// </summary>
        /// <value>icon padding</value>
        public Thickness IconPadding
        {
            get { return (Thickness)this.GetValue(IconPaddingProperty); }
            set { this.SetValue(IconPaddingProperty, value); }
        }

        /// <summary>
        /// Gets or sets the placement of the icon relative to the text.
        /// </summary>
        /// <value>icon placement</value>
        public Dock IconPlacement
        {
            // The default placement is Dock.Left.
            get { return (Dock)this.GetValue(IconPlacementProperty); }
            set { this.SetValue(IconPlacementProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether element is used in administrative tasks.
        /// </summary>
        public bool IsAdministrationTask
        {
            get { return (bool)this.GetValue(IsAdministrationTaskProperty); }
            set { this.SetValue(IsAdministrationTaskProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether control is in critical path of workflow.
        /// </summary>
        public bool IsCritical
        {
            get { return (bool)this.GetValue(IsCriticalProperty); }
            set { this.SetValue(IsCriticalProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether action is the suggested action of workflow.
        /// </summary>
        public bool IsSuggestedAction
        {
            get { return (bool)this.GetValue(IsSuggestedActionProperty); }
            set { this.SetValue(IsSuggestedActionProperty, value); }
        }

        /// <summary>
        /// Gets or sets whether the item is inverted.
        /// </summary>
        /// <value>Whether or not to invert the item.</value>
        public bool IsInverted
        {
            // The property is shared with BKToolBar and inherits down the tree, so a button inside
            // an inverted toolbar is inverted unless it sets its own value.
            get { return (bool)this.GetValue(IsInvertedProperty); }
            set { this.SetValue(IsInvertedProperty, value); }
        }

        /// <summary>
        /// Gets or sets the outer corner radius property.
        /// </summary>
        /// <value>Outer corner radius property.</value>
        public CornerRadius OuterCornerRadius
        {
            // The default radius is 0.
            get { return (CornerRadius)this.GetValue(OuterCornerRadiusProperty); }
            set { this.SetValue(OuterCornerRadiusProperty, value); }
        }

        /// <summary>
        /// Sets the visibility of the button to Visible when this property is reset to True if the button supports this functionality.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The visibility rule is Visible only when IsFavorite and IsVisibleInContext are both
            // true; otherwise Collapsed.
            BKButton control = d as BKButton;
            var isFavorite = (bool)e.NewValue;

            // Before Loaded no change is made, so a value set in XAML or before loading does not
            // change Visibility here.
            if (control != null && control.IsLoaded)
            {
                if (isFavorite && control.IsVisibleInContext)
                {
                    control.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    control.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the button should be favorited by the user. By default assumes every button is favorited, but allows user to choose individual buttons. This sets the property Visibility to Collapsed if the button is not favorited in the Control Template.
        /// </summary>
        public bool IsFavorite
        {
            // The default is true and bindings are two-way by default.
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
        /// Sets the visibility of the button to Visible when this property is reset to True if the button supports this functionality and is Favorited.
        /// </summary>
        /// <param name="d">dependency object</param>
        /// <param name="e">event arguments.</param>
        private static void IsVisibleInContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This mirrors OnIsFavoritePropertyChanged, using the new context value with the
            // current IsFavorite.
            BKButton control = d as BKButton;
            var IsVisibleInContextVal = (bool)e.NewValue;

            // Changes made before the control is loaded leave Visibility untouched.
            if (control != null && control.IsLoaded)
            {
                if (IsVisibleInContextVal && control.IsFavorite)
                {
                    control.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    control.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this control should be visible. The value is set automatically when control enters a new context. The IsFavorite property has to be true, in order to make the control visible. By default the property is true, as controls should appear in every context in a default situation. This sets the property Visibility to Collapsed if the button is not visible in the Control Template.
        /// </summary>
        public bool IsVisibleInContext
        {
            // The default is true and bindings are two-way by default.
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
        /// Custom automation peer class for <see cref="BKButton"/>.
        /// </summary>
        private class BKButtonAutomationPeer : ButtonAutomationPeer
        {
            /// <summary>
            /// Initializes a new instance of  custom automation peer class for <see cref="BKButton"/>.
            /// </summary>
            /// <param name="button">Button control reference.</param>
            public BKButtonAutomationPeer(BKButton button)
                : base(button)
            {
            }

            /// <summary>
            /// Returns a value that indicates whether the element that is associated with this <see cref="AutomationPeer" /> 
            /// is understood by UI Automation as a control element, exclusive of content.
            /// </summary>
            /// <returns><see langword="true" /> if the element is a control; otherwise <see langword="false" />.</returns>
            protected override bool IsControlElementCore()
            {
                // This reports the element as a control regardless of content, so automation
                // clients list it in the control view.
                return true;
            }
        }
    }
}
