/*
 * Defines a toggle button that reports usage, hides itself from two visibility flags, and holds
 * extra icon, content and brush values for its checked state. The static constructor registers all
 * the dependency properties, and three change callbacks keep HasIcon, HasToggledIcon and
 * HasToggledContent true exactly when Icon, ToggledIcon or ToggledContent is non-null. OnToggle
 * runs the base toggle and, when interception is enabled and UsageTrackingName is non-empty, times
 * it and reports a name with an _ON or _OFF suffix. IsFavorite and IsVisibleInContext each set
 * Visibility from both flags, but only once the control is loaded.
 */
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKToggleButton : ToggleButton
    {
        /// <summary>
        /// Each field below is assigned only in the static constructor, so none of them is null
        /// once the type is initialized.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty;
        public static readonly DependencyProperty IsVisibleInContextProperty;
        public static readonly DependencyProperty FadeIconAndContentWhenDisabledProperty;
        public static readonly DependencyProperty HasIconProperty;
        public static readonly DependencyProperty HasToggledIconProperty;
        public static readonly DependencyProperty HasToggledContentProperty;
        public static readonly DependencyProperty IconProperty;
        public static readonly DependencyProperty IconPlacementProperty;
        public static readonly DependencyProperty IsDefaultProperty;
        public static readonly DependencyProperty IsInvertedProperty;
        public static readonly DependencyProperty ToggleIconOnlyProperty;
        public static readonly DependencyProperty ToggledBackgroundProperty;
        public static readonly DependencyProperty ToggledBorderBrushProperty;
        public static readonly DependencyProperty ToggledForegroundProperty;
        public static readonly DependencyProperty ToggledContentProperty;
        public static readonly DependencyProperty ToggledContentTemplateProperty;
        public static readonly DependencyProperty ToggledContentTemplateSelectorProperty;
        public static readonly DependencyProperty ToggledContentStringFormatProperty;
        public static readonly DependencyProperty ToggledIconProperty;

        /// <summary>
        /// Backing store for UsageTrackingName, a plain CLR property rather than a dependency
        /// property, so it cannot be the target of a binding or a style setter.
        /// </summary>
        string m_usageTrackingName = string.Empty;

        public BKToggleButton()
        {
        }

        /// <summary>
        /// Registers every property and then points DefaultStyleKey at this type, so the themed
        /// style for BKToggleButton is applied instead of the plain ToggleButton style.
        /// </summary>
        static BKToggleButton()
        {
            // Defaults to true with two-way binding, so a new control counts as favorited, and a
            // bound source hears the change when the control's own value changes.
            IsFavoriteProperty = DependencyProperty.Register(
                "IsFavorite", 
                typeof(bool), 
                typeof(BKToggleButton),
                new FrameworkPropertyMetadata(
                    true,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(OnIsFavoritePropertyChanged)));

            // Defaults to true, so together with IsFavorite the control stays visible until either
            // flag is cleared.
            IsVisibleInContextProperty = DependencyProperty.Register(
                "IsVisibleInContext",
                typeof(bool),
                typeof(BKToggleButton),
                new FrameworkPropertyMetadata(
                    true,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    new PropertyChangedCallback(IsVisibleInContextPropertyChanged)));

            FadeIconAndContentWhenDisabledProperty=DependencyProperty.Register(
                "FadeIconAndContentWhenDisabled",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(true));

            HasIconProperty = DependencyProperty.Register(
                "HasIcon",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(false));

            HasToggledIconProperty = DependencyProperty.Register(
                "HasToggledIcon",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(false));

            HasToggledContentProperty = DependencyProperty.Register(
                "HasToggledContent",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(false));

            // The change callback mirrors the null state of the icon into HasIcon.
            IconProperty = DependencyProperty.Register(
                "Icon",
                typeof(ImageSource),
                typeof(BKToggleButton),
                new PropertyMetadata(null, new PropertyChangedCallback(OnIconPropertyChanged)));

            IconPlacementProperty = DependencyProperty.Register(
                "IconPlacement",
                typeof(Dock),
                typeof(BKToggleButton),
                new PropertyMetadata(Dock.Left));

            IsDefaultProperty = DependencyProperty.Register(
                "IsDefault",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(false));

            // Shares BKToolBar's IsInverted property rather than registering a new one; the
            // Inherits option lets an ancestor that sets IsInverted pass its value down to this
            // button.
            IsInvertedProperty = BKToolBar.IsInvertedProperty.AddOwner(typeof(BKToggleButton), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

            ToggleIconOnlyProperty = DependencyProperty.Register(
                "ToggleIconOnly",
                typeof(bool),
                typeof(BKToggleButton),
                new PropertyMetadata(false));

            ToggledBackgroundProperty = DependencyProperty.Register(
                "ToggledBackground",
                typeof(Brush),
                typeof(BKToggleButton),
                new PropertyMetadata(null));

            ToggledBorderBrushProperty = DependencyProperty.Register(
                "ToggledBorderBrush",
                typeof(Brush),
                typeof(BKToggleButton),
                new PropertyMetadata(null));

            ToggledForegroundProperty = DependencyProperty.Register(
                "ToggledForeground",
                typeof(Brush),
                typeof(BKToggleButton),
                new PropertyMetadata(null));

            // The change callback mirrors the null state of the content into HasToggledContent.
            ToggledContentProperty = DependencyProperty.Register(
                "ToggledContent",
                typeof(object),
                typeof(BKToggleButton),
                new PropertyMetadata(null, new PropertyChangedCallback(OnToggledContentPropertyChanged)));

            ToggledContentTemplateProperty
                = DependencyProperty.Register(
                  "ToggledContentTemplate",
                  typeof(DataTemplate),
                  typeof(BKToggleButton),
                  new PropertyMetadata(null));

            ToggledContentTemplateSelectorProperty
                = DependencyProperty.Register(
                  "ToggledContentTemplateSelector",
                  typeof(DataTemplateSelector),
                  typeof(BKToggleButton),
                  new PropertyMetadata((PropertyChangedCallback)null));

            // Defaults to "{0}", which formats the toggled content as its plain string form.
            ToggledContentStringFormatProperty
                = DependencyProperty.Register(
                  "ToggledContentStringFormat",
                  typeof(string),
                  typeof(BKToggleButton),
                  new PropertyMetadata("{0}"));

            // The change callback mirrors the null state of the icon into HasToggledIcon.
            ToggledIconProperty= DependencyProperty.Register(
                "ToggledIcon",
                typeof(ImageSource),
                typeof(BKToggleButton),
                new PropertyMetadata(null, new PropertyChangedCallback(OnToggledIconPropertyChanged)));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKToggleButton), new FrameworkPropertyMetadata(typeof(BKToggleButton)));
        }



        /// <summary>
        /// Wraps the base toggle with usage reporting; in every branch base.OnToggle runs exactly
        /// once.
        /// </summary>
        protected override void OnToggle()
        {
            // Reporting happens only when the shared notifier does not disable interception and a
            // tracking name is set; otherwise the else branch just toggles.
            if (EventNotifierFactory.GetEventNotifierInstance().DisableBKButtonIntercept == false && this.UsageTrackingName != null && this.UsageTrackingName != string.Empty)
            {
                // The start time is taken in UTC right before the base toggle, so elapsedTime
                // measures only base.OnToggle.
                DateTimeOffset startTime = DateTimeOffset.UtcNow;
                // Passed to TrackRequest as the exception argument and is still null at that call.
                Exception e = null;
                base.OnToggle();
                System.TimeSpan elapsedTime = DateTimeOffset.UtcNow - startTime;
                String sCheck = String.Empty;
                // IsChecked is read after base.OnToggle, so the suffix reflects the new state; a
                // null (indeterminate) state adds no suffix.
                if (this.IsChecked == true)
                    sCheck = "_ON";
                else if (this.IsChecked == false)
                    sCheck = "_OFF";
                // Example: name "Bold" after turning on gives "Bold_ON", then "BTN_Bold_ON"; a
                // name already starting "BTN_Save" stays "BTN_Save_ON" with no second prefix.
                var sNewName = UsageTrackingName + sCheck;
                if(!sNewName.StartsWith("BTN_")) sNewName = "BTN_" + sNewName;
                // Reports the derived name, the start time and the duration to the notifier
                // instance returned by the factory.
                EventNotifierFactory.GetEventNotifierInstance().TrackRequest(sNewName, startTime, elapsedTime, e);
            }
            else
            {
                base.OnToggle();
            }
        }

        public String UsageTrackingName
        {
            get { return m_usageTrackingName; }
            set { m_usageTrackingName = value; }
        }
        /// <summary>
        /// Before the control is loaded, the change is skipped and Visibility is not touched. Once
        /// it is loaded, Visibility is set as a local value, which takes precedence over a
        /// Visibility set by a style.
        /// </summary>
        private static void OnIsFavoritePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool value = (bool)e.NewValue;
            var currentControl = d as BKToggleButton;
            // Example: setting IsFavorite to true while IsVisibleInContext is false still gives
            // Collapsed; only true and true gives Visible.
            if (currentControl != null && currentControl.IsLoaded)
                currentControl.Visibility = value && currentControl.IsVisibleInContext ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public bool IsFavorite
        {
            get { return (bool)GetValue(IsFavoriteProperty); }
            set { SetValue(IsFavoriteProperty, value); }
        }

        /// <summary>
        /// Mirror of the IsFavorite callback: uses the new IsVisibleInContext value together with
        /// the current IsFavorite, under the same IsLoaded guard.
        /// </summary>
        private static void IsVisibleInContextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            bool value = (bool)e.NewValue;
            var currentControl = d as BKToggleButton;
            if (currentControl!=null && currentControl.IsLoaded)
                currentControl.Visibility = value && currentControl.IsFavorite ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public bool IsVisibleInContext
        {
            get { return (bool)GetValue(IsVisibleInContextProperty); }
            set { SetValue(IsVisibleInContextProperty, value); }
        }

        /// <summary>
        /// Defaults to true; this class only stores the value and has no logic of its own that
        /// reads it.
        /// </summary>
        public bool FadeIconAndContentWhenDisabled
        {
            get { return (bool)GetValue(FadeIconAndContentWhenDisabledProperty); }
            set { SetValue(FadeIconAndContentWhenDisabledProperty, value); }
        }

        /// <summary>
        /// Kept in step with Icon by OnIconPropertyChanged, so a value set here directly is
        /// replaced the next time Icon changes.
        /// </summary>
        public bool HasIcon
        {
            get { return (bool)this.GetValue(HasIconProperty); }
            set { this.SetValue(HasIconProperty, value); }
        }

        public bool HasToggledIcon
        {
            get { return (bool)GetValue(HasToggledIconProperty); }
            set { SetValue(HasToggledIconProperty, value); }
        }

        public bool HasToggledContent
        {
            get { return (bool)GetValue(HasToggledContentProperty); }
            set { SetValue(HasToggledContentProperty, value); }
        }

        public ImageSource Icon
        {
            get { return (ImageSource)this.GetValue(IconProperty); }
            set { this.SetValue(IconProperty, value); }
        }

        /// <summary>
        /// Sets HasIcon to true for any non-null ImageSource and back to false when Icon is cleared
        /// to null.
        /// </summary>
        private static void OnIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var currentControl = d as BKToggleButton;
            if (currentControl != null)
                currentControl.HasIcon = e.NewValue != null;
        }

        public Dock IconPlacement
        {
            get { return (Dock)this.GetValue(IconPlacementProperty); }
            set { this.SetValue(IconPlacementProperty, value); }
        }

        /// <summary>
        /// This is a property registered by this class; the class reads or writes it nowhere else.
        /// </summary>
        public bool IsDefault
        {
            get { return (bool)this.GetValue(IsDefaultProperty); }
            set { this.SetValue(IsDefaultProperty, value); }
        }

        /// <summary>
        /// Gets and sets the shared property, so a value set here overrides the value inherited
        /// from an ancestor.
        /// </summary>
        public bool IsInverted
        {
            get { return (bool)GetValue(IsInvertedProperty); }
            set { this.SetValue(IsInvertedProperty, value); }
        }

        /// <summary>
        /// Defaults to false; this class only stores the value.
        /// </summary>
        public bool ToggleIconOnly
        {
            get { return (bool)this.GetValue(ToggleIconOnlyProperty); }
            set { this.SetValue(ToggleIconOnlyProperty, value); }
        }

        /// <summary>
        /// The three Toggled brushes default to null; this class only stores them.
        /// </summary>
        public Brush ToggledBackground
        {
            get { return (Brush)this.GetValue(ToggledBackgroundProperty); }
            set { this.SetValue(ToggledBackgroundProperty, value); }
        }


        public Brush ToggledBorderBrush
        {
            get { return (Brush)this.GetValue(ToggledBorderBrushProperty); }
            set { this.SetValue(ToggledBorderBrushProperty, value); }
        }

        public Brush ToggledForeground
        {
            get { return (Brush)this.GetValue(ToggledForegroundProperty); }
            set { this.SetValue(ToggledForegroundProperty, value); }
        }

        /// <summary>
        /// Only null counts as no content, so an empty string still sets HasToggledContent to true.
        /// </summary>
        private static void OnToggledContentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var currentControl = d as BKToggleButton;
            if (currentControl != null)
                currentControl.HasToggledContent = e.NewValue != null;
        }

        /// <summary>
        /// Typed as object so any content can be set; HasToggledContent follows whether it is null.
        /// </summary>
        public object ToggledContent
        {
            get { return GetValue(ToggledContentProperty); }
            set { SetValue(ToggledContentProperty, value); }
        }
        public DataTemplate ToggledContentTemplate
        {
            get { return (DataTemplate) this.GetValue(ToggledContentTemplateProperty); }
            set { this.SetValue(ToggledContentTemplateProperty, value); }
        }
        
        public DataTemplateSelector ToggledContentTemplateSelector
        {
            get { return (DataTemplateSelector) this.GetValue(ToggledContentTemplateSelectorProperty); }
            set { this.SetValue(ToggledContentTemplateSelectorProperty, value); }
        }
        
        public string ToggledContentStringFormat
        {
            get { return (string)this.GetValue(ToggledContentStringFormatProperty); }
            set { this.SetValue(ToggledContentStringFormatProperty, value); }
        }

        /// <summary>
        /// Same pattern as the Icon callback, setting HasToggledIcon from whether the new
        /// ToggledIcon is non-null.
        /// </summary>
        private static void OnToggledIconPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var currentControl = d as BKToggleButton;
            if (currentControl != null)
                currentControl.HasToggledIcon = e.NewValue != null;
        }

        /// <summary>
        /// Setting this runs OnToggledIconPropertyChanged, which updates HasToggledIcon.
        /// </summary>
        public ImageSource ToggledIcon
        {
            get { return (ImageSource)GetValue(ToggledIconProperty); }
            set { SetValue(ToggledIconProperty, value); }
        }
    }
}
