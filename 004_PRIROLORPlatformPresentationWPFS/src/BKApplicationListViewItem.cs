namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using PRIROLOR.Platform.Presentation.WPFStyles.PixelShaders;
    using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;

    /// <summary>
    /// Represents an item in the BKApplicationListView.
    /// </summary>
    public class BKApplicationListViewItem : ListViewItem
    {
        /// <summary>
        /// Identifies the <c>Description</c> dependency property.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty;

        /// <summary>
        /// Identifies the DescriptionImage dependency property.
        /// </summary>
        public static readonly DependencyProperty DescriptionImageProperty;

        /// <summary>
        /// Represents the attached property for the ListViewItem double click command.
        /// </summary>
        public static readonly DependencyProperty DoubleClickCommandProperty;

        /// <summary>
        /// Identifies the IconBackground dependency property.
        /// </summary>
        public static readonly DependencyProperty IconBackgroundProperty;

        /// <summary>
        /// Identifies the IconColor dependency property.
        /// </summary>
        public static readonly DependencyProperty IconColorProperty;

        /// <summary>
        /// Identifies the Label dependency property.
        /// </summary>
        public static readonly DependencyProperty LabelProperty;

        /// <summary>
        /// Identifies the ListMode dependency property.
        /// </summary>
        public new static readonly DependencyProperty ListModeProperty;

        /// <summary>
        /// Identifies the TintColor dependency property.
        /// </summary>
        public new static readonly DependencyProperty TintColorProperty;

        /// <summary>
        /// Identifies the ThemeMode dependency property.
        /// </summary>
        public new static readonly DependencyProperty ThemeModeProperty;

        /// <summary>
        /// Identifies the ThemeColor dependency property.
        /// </summary>
        public new static readonly DependencyProperty ThemeColorProperty;

        /// <summary>
        /// Identifies the TileMode dependency property.
        /// </summary>
        public static readonly DependencyProperty TileModeProperty;

        /// <summary>
        /// Identifies the UsageTrackingName dependency property.
        /// </summary>
        public static readonly DependencyProperty UsageTrackingNameProperty;
        /// <summary>
        /// Stays null until a template with a tint effect is applied.
        /// </summary>
        private TintEffect? partEffect;

        /// <summary>
        /// Initializes static members of the <see cref="BKApplicationListViewItem"/> class.
        /// </summary>
        static BKApplicationListViewItem()
        {
            DescriptionProperty = DependencyProperty.Register("Description", typeof(string), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(null));
            DescriptionImageProperty = DependencyProperty.Register("DescriptionImage", typeof(ImageSource), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(null));
            DoubleClickCommandProperty = DependencyProperty.RegisterAttached("DoubleClickCommand", typeof(ICommand), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(null));
            // Every item shares the same default brush instance unless it sets its own.
            IconBackgroundProperty = DependencyProperty.Register("IconBackground", typeof(SolidColorBrush), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKThemeColorBrushes.Green));
            IconColorProperty = DependencyProperty.Register("IconColor", typeof(Color), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKColors.White));
            LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(null));
            // AddOwner shares the list's property, so the item inherits the mode set on the list.
            ListModeProperty = BKApplicationListView.ListModeProperty.AddOwner(typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKListViewMode.Tiles, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            // The change callback forwards the color to the template's effect; the default is
            // Bottle.
            TintColorProperty = DependencyProperty.Register("TintColor", typeof(Color), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKColors.Bottle, OnTintColorPropertyChanged));
            // Theme mode and color are shared with the window base class and inherit down the
            // tree.
            ThemeModeProperty = BKWindowBase.ThemeModeProperty.AddOwner(typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKThemeMode.Auto, FrameworkPropertyMetadataOptions.Inherits));
            ThemeColorProperty = BKWindowBase.ThemeColorProperty.AddOwner(typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKThemeColor.NoThemeUsed, FrameworkPropertyMetadataOptions.Inherits));
            TileModeProperty = DependencyProperty.Register("TileMode", typeof(BKApplicationTileMode), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(BKApplicationTileMode.ApplicationLarge));
            UsageTrackingNameProperty = DependencyProperty.Register("UsageTrackingName", typeof(string), typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(null));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKApplicationListViewItem), new FrameworkPropertyMetadata(typeof(BKApplicationListViewItem)));
        }

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see
        /// cref="M:System.Windows.Controls.Control.ApplyTemplate" />. In simplest terms, this means the method is called just before a UI element displays in an application. For
        /// more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // The effect is looked up on each template application, because a new template creates
            // a new effect instance.
            this.partEffect = this.Template.FindName("PART_Tint", this) as TintEffect;

            if (this.partEffect != null)
            {
                // The tint may have been set before the template existed, so the current value is
                // pushed now; later changes go through the callback.
                this.partEffect.TintColor = this.TintColor;
            }

            base.OnApplyTemplate();
        }

        /// <summary>
        /// Gets or sets the text to show in the list item.
        /// </summary>
        public string Description
        {
            get
            {
                return (string)this.GetValue(DescriptionProperty);
            }

            set
            {
                this.SetValue(DescriptionProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets a description image that can be shown along with the text description.
        /// </summary>
        public ImageSource DescriptionImage
        {
            get
            {
                return (ImageSource)this.GetValue(DescriptionImageProperty);
            }

            set
            {
                this.SetValue(DescriptionImageProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the double click command.
        /// </summary>
        public ICommand DoubleClickCommand
        {
            get
            {
                return (ICommand)this.GetValue(DoubleClickCommandProperty);
            }

            set
            {
                this.SetValue(DoubleClickCommandProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the background brush for the icon area.
        /// </summary>
        public SolidColorBrush? IconBackground
        {
            get
            {
                return (SolidColorBrush?)this.GetValue(IconBackgroundProperty);
            }

            set
            {
                this.SetValue(IconBackgroundProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the icon color used for the tile. Default is white.
        /// </summary>
        public Color IconColor
        {
            get
            {
                return (Color)this.GetValue(IconColorProperty);
            }

            set
            {
                this.SetValue(IconColorProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the label for the item.
        /// </summary>
        public string Label
        {
            get
            {
                return (string)this.GetValue(LabelProperty);
            }

            set
            {
                this.SetValue(LabelProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the list mode.
        /// </summary>
        public new BKListViewMode ListMode
        {
            get
            {
                return (BKListViewMode)this.GetValue(ListModeProperty);
            }

            set
            {
                this.SetValue(ListModeProperty, value);
            }
        }

        /// <summary>
        /// Called when the tint color property changes.
        /// </summary>
        /// <param name="dependencyObject">The dependency object.</param>
        /// <param name="e">The event.</param>
        private static void OnTintColorPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            // Runs before a template is applied as well, so the null effect check below is
            // required.
            var color = (Color)e.NewValue;
            var owner = dependencyObject as BKApplicationListViewItem;

            if (owner != null && owner.partEffect != null)
            {
                owner.partEffect.TintColor = color;
            }
        }

        /// <summary>
        /// Gets or sets the tint color.
        /// </summary>
        public Color TintColor
        {
            get
            {
                return (Color)this.GetValue(TintColorProperty);
            }

            set
            {
                this.SetValue(TintColorProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the mode of the theme.
        /// </summary>
        public new BKThemeMode ThemeMode
        {
            get
            {
                return (BKThemeMode)this.GetValue(ThemeModeProperty);
            }

            set
            {
                this.SetValue(ThemeModeProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the theme color.
        /// </summary>
        public new BKThemeColor ThemeColor
        {
            get
            {
                return (BKThemeColor)this.GetValue(ThemeColorProperty);
            }

            set
            {
                this.SetValue(ThemeColorProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the tile mode.
        /// </summary>
        public BKApplicationTileMode TileMode
        {
            get
            {
                return (BKApplicationTileMode)this.GetValue(TileModeProperty);
            }

            set
            {
                this.SetValue(TileModeProperty, value);
            }
        }

        #region Internals

        /// <summary>
        /// This member supports the WPF infrastructure and is not intended to be used directly from your code.
        /// </summary>
        /// <param name="e">The event data for the event.</param>
        protected override void OnPreviewMouseDoubleClick(MouseButtonEventArgs e)
        {
            // The start time is taken before the command runs, so the tracked duration covers
            // execution.
            DateTimeOffset startTime = DateTimeOffset.UtcNow;
            // Never assigned here, so requests are always tracked with a null exception.
            Exception? executionException = null;
            base.OnPreviewMouseDoubleClick(e);

            // The command gets a null parameter for both CanExecute and Execute.
            if (this.DoubleClickCommand != null && this.DoubleClickCommand.CanExecute(null))
            {
                this.DoubleClickCommand.Execute(null);

                // Marking the event handled only happens when a command ran, so other double-click
                // handlers still see clicks that ran nothing.
                e.Handled = true;
            }

            // Tracking happens whether or not a command ran, and only with a non-empty name.
            if (!EventNotifierFactory.GetEventNotifierInstance().DisableBKButtonIntercept
                && !string.IsNullOrEmpty(this.UsageTrackingName))
            {
                string requestName = this.UsageTrackingName;
                TimeSpan duration = DateTimeOffset.UtcNow - startTime;

                // The prefix is added once: "Open" is sent as "BTN_Open", while "BTN_Open" is sent
                // unchanged.
                if (!requestName.StartsWith("BTN_"))
                    requestName = $"BTN_{this.UsageTrackingName}";

                EventNotifierFactory.GetEventNotifierInstance().TrackRequest(requestName, startTime, duration, executionException);
            }
        }

        /// <summary>
        /// Gets or sets the name used when tracking button clicks.
        /// </summary>
        public string UsageTrackingName
        {
            get
            {
                return (string)this.GetValue(UsageTrackingNameProperty);
            }

            set
            {
                this.SetValue(UsageTrackingNameProperty, value);
            }
        }

        #endregion Internals
    }
}
