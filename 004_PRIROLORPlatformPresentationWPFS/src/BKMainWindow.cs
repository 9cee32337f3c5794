/*
 * Gives the main application window bindable titles, menus, toolbars, search state, and two
 * colour/brush pairs. Setting ApplicationColor or SecondaryApplicationColor replaces the matching
 * brush with a solid brush of that colour. Construction and each theme-mode change reload both
 * brushes from application resources, so whichever happened last wins. A search raised by a
 * BKSearchTextBox inside the window is caught even if already handled, its text is copied into
 * SearchString, and the window raises its own bubbling Search event. IsMainMenuOpen is an
 * inherited attached property, so descendants can read the menu state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKMainWindow : BKWindow
    {
        public static readonly DependencyProperty ApplicationColorProperty;
        public static readonly DependencyProperty ApplicationBrushProperty;
        public static readonly DependencyProperty AppNameProperty;
        public static readonly DependencyProperty CustomProjectTitleProperty;
        public static readonly DependencyProperty HasApplicationColorThemeProperty;
        public static readonly DependencyProperty MainMenuProperty;
        public static readonly DependencyProperty ProjectTitleProperty;
        public static readonly DependencyProperty SearchStringProperty;
        public static readonly DependencyProperty SecondaryApplicationColorProperty;
        public static readonly DependencyProperty SecondaryApplicationBrushProperty;
        public static readonly DependencyProperty ShowSearchFieldProperty;
        public static readonly DependencyProperty StatusBarBackgroundProperty;
        public static readonly DependencyProperty TitleBarBackgroundProperty;
        public static readonly DependencyProperty ContentVisibilityWhileMainMenuIsOpenProperty;
        public static readonly DependencyProperty IsTabHostProperty;
        public static readonly DependencyProperty LeftQuickAccessToolBarProperty;
        public static readonly DependencyProperty RightQuickAccessToolBarProperty;
        public static readonly DependencyProperty IsMainMenuOpenProperty;

        /// <summary>
        /// Bubbles from the window upward. The window re-raises every search it receives under this
        /// event.
        /// </summary>
        public static readonly RoutedEvent SearchEvent = EventManager.RegisterRoutedEvent("Search", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKMainWindow));


        public BKMainWindow() : base()
        {
            // handledEventsToo is true, so the window still sees a search that the text box or a
            // nearer element has already marked handled.
            this.AddHandler(BKSearchTextBox.SearchEvent, new RoutedEventHandler(this.OnSearchTriggered), true);
            // TryFindResource returns null for a missing key instead of throwing, and casting null
            // to Brush succeeds, so a missing resource leaves the brush null.
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
            // From here on, each theme-mode change reloads the brushes from resources.
            ThemeModeChangedEvent += BKMainWindow_ThemeModeChangedEvent;
        }

        /// <summary>
        /// Runs after a theme switch and overwrites any brush that an earlier colour change set.
        /// ThemeHeaderBackground and ApplicationBrush read the same WindowHeaderBackground key, so
        /// they match after each switch.
        /// </summary>
        private void BKMainWindow_ThemeModeChangedEvent(object sender, BKThemeChangedEventArgs e)
        {
            ApplicationBrush = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            SecondaryApplicationBrush = (Brush)Application.Current.TryFindResource("OpenMenuBackground");
            ThemeHeaderBackground = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            ThemeBackground = (Brush)Application.Current.TryFindResource("WindowBackground");
            ThemeBorder = (Brush)Application.Current.TryFindResource("WindowBorder");
        }

        static BKMainWindow()
        {
            // The colour has a fixed default, but the change callback fires only when the value
            // changes. At start, ApplicationBrush therefore comes from resources, not from this
            // colour.
            ApplicationColorProperty = DependencyProperty.Register("ApplicationColor", typeof(Color), typeof(BKMainWindow), new PropertyMetadata(Color.FromArgb(255, 135, 150, 61), OnApplicationColorPropertyChanged));
            // Application.Current is null when no Application object exists. The null-conditional
            // then makes the default null instead of throwing inside the static constructor. The
            // default is looked up once, when the type is first used, and every instance shares
            // it.
            ApplicationBrushProperty = DependencyProperty.Register("ApplicationBrush", typeof(Brush), typeof(BKMainWindow), new PropertyMetadata((Brush)Application.Current?.TryFindResource("WindowHeaderBackground")));
            AppNameProperty = DependencyProperty.Register("AppName", typeof(string), typeof(BKMainWindow), new PropertyMetadata("No Name"));
            CustomProjectTitleProperty = DependencyProperty.Register("CustomProjectTitle", typeof(object), typeof(BKMainWindow), new PropertyMetadata(null));
            HasApplicationColorThemeProperty = DependencyProperty.Register("HasApplicationColorTheme", typeof(bool), typeof(BKMainWindow), new PropertyMetadata(false));
            MainMenuProperty = DependencyProperty.Register("MainMenu", typeof(object), typeof(BKMainWindow), new PropertyMetadata(null));
            ProjectTitleProperty = DependencyProperty.Register("ProjectTitle", typeof(string), typeof(BKMainWindow), new PropertyMetadata(""));
            // BindsTwoWayByDefault lets a binding carry typed text back to its source without
            // Mode=TwoWay.
            SearchStringProperty = DependencyProperty.Register("SearchString", typeof(string), typeof(BKMainWindow), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            // As with ApplicationColor, the default BKColors.BottleDark does not produce a brush
            // until the colour is actually changed.
            SecondaryApplicationColorProperty = DependencyProperty.Register("SecondaryApplicationColor", typeof(Color), typeof(BKMainWindow), new PropertyMetadata(BKColors.BottleDark, OnSecondaryApplicationColorPropertyChanged));
            SecondaryApplicationBrushProperty = DependencyProperty.Register("SecondaryApplicationBrush", typeof(Brush), typeof(BKMainWindow), new PropertyMetadata((Brush)Application.Current?.TryFindResource("OpenMenuBackground")));
            ShowSearchFieldProperty = DependencyProperty.Register("ShowSearchField", typeof(bool), typeof(BKMainWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            StatusBarBackgroundProperty = DependencyProperty.Register("StatusBarBackground", typeof(Brush), typeof(BKMainWindow), new PropertyMetadata(null));
            TitleBarBackgroundProperty = DependencyProperty.Register("TitleBarBackground", typeof(Brush), typeof(BKMainWindow), new PropertyMetadata(null));
            ContentVisibilityWhileMainMenuIsOpenProperty = DependencyProperty.Register("ContentVisibilityWhileMainMenuIsOpen", typeof(Visibility), typeof(BKMainWindow), new FrameworkPropertyMetadata(Visibility.Hidden, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            IsTabHostProperty = DependencyProperty.Register("IsTabHost", typeof(bool), typeof(BKMainWindow), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
            LeftQuickAccessToolBarProperty = DependencyProperty.Register("LeftQuickAccessToolBar", typeof(object), typeof(BKMainWindow), new PropertyMetadata(null));
            RightQuickAccessToolBarProperty = DependencyProperty.Register("RightQuickAccessToolBar", typeof(object), typeof(BKMainWindow), new PropertyMetadata(null));
            // Registered as attached with Inherits, so a value set on the window flows down the
            // element tree, and any descendant can read it through GetIsMainMenuOpen.
            IsMainMenuOpenProperty = DependencyProperty.RegisterAttached("IsMainMenuOpen", typeof(bool), typeof(BKMainWindow), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

            // Re-keys the default style so the theme's BKMainWindow template, which presumably
            // uses these properties, replaces BKWindow's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKMainWindow), new FrameworkPropertyMetadata(typeof(BKMainWindow)));
        }

        /// <summary>
        /// Example: setting ApplicationColor to opaque red replaces ApplicationBrush with a new red
        /// SolidColorBrush. The next theme change replaces that brush with the resource brush
        /// again.
        /// </summary>
        private static void OnApplicationColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMainWindow projWindow = (BKMainWindow)d;
            Color color = (Color)e.NewValue;
            if (projWindow != null)
            {
                projWindow.ApplicationBrush = new SolidColorBrush(color);
            }
        }

        public Color ApplicationColor
        {
            get { return (Color)GetValue(ApplicationColorProperty); }
            set { SetValue(ApplicationColorProperty, value); }
        }

        public Brush ApplicationBrush
        {
            get { return (Brush)GetValue(ApplicationBrushProperty); }
            set { SetValue(ApplicationBrushProperty, value); }
        }

        public string AppName
        {
            get { return (string)GetValue(AppNameProperty); }
            set { SetValue(AppNameProperty, value); }
        }

        public object CustomProjectTitle
        {
            get { return GetValue(CustomProjectTitleProperty); }
            set { SetValue(CustomProjectTitleProperty, value); }
        }

        public bool HasApplicationColorTheme
        {
            get { return (bool)GetValue(HasApplicationColorThemeProperty); }
            set { SetValue(HasApplicationColorThemeProperty, value); }
        }

        public object MainMenu
        {
            get { return GetValue(MainMenuProperty); }
            set { SetValue(MainMenuProperty, value); }
        }

        public string ProjectTitle
        {
            get { return (string)GetValue(ProjectTitleProperty); }
            set { SetValue(ProjectTitleProperty, value); }
        }

        /// <summary>
        /// The CLR setter is internal, so outside this assembly the value changes through bindings,
        /// SetValue, or searches caught by the window.
        /// </summary>
        public string SearchString
        {
            get { return (string)GetValue(SearchStringProperty); }
            internal set { SetValue(SearchStringProperty, value); }
        }

        /// <summary>
        /// Mirrors the primary colour callback for SecondaryApplicationBrush, with the same
        /// overwrite-on-theme-change behaviour.
        /// </summary>
        private static void OnSecondaryApplicationColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKMainWindow projWindow = (BKMainWindow)d;
            Color color = (Color)e.NewValue;
            if (projWindow != null)
            {
                projWindow.SecondaryApplicationBrush = new SolidColorBrush(color);
            }
        }

        public Color SecondaryApplicationColor
        {
            get { return (Color)GetValue(SecondaryApplicationColorProperty); }
            set { SetValue(SecondaryApplicationColorProperty, value); }
        }

        public Brush SecondaryApplicationBrush
        {
            get { return (Brush)GetValue(SecondaryApplicationBrushProperty); }
            set { SetValue(SecondaryApplicationBrushProperty, value); }
        }

        public bool ShowSearchField
        {
            get { return (bool)GetValue(ShowSearchFieldProperty); }
            set { SetValue(ShowSearchFieldProperty, value); }
        }

        public Brush StatusBarBackground
        {
            get { return (Brush)GetValue(StatusBarBackgroundProperty); }
            set { SetValue(StatusBarBackgroundProperty, value); }
        }

        public Brush TitleBarBackground
        {
            get { return (Brush)GetValue(TitleBarBackgroundProperty); }
            set { SetValue(TitleBarBackgroundProperty, value); }
        }

        public Visibility ContentVisibilityWhileMainMenuIsOpen
        {
            get { return (Visibility)GetValue(ContentVisibilityWhileMainMenuIsOpenProperty); }
            set { SetValue(ContentVisibilityWhileMainMenuIsOpenProperty, value); }
        }

        public bool IsTabHost
        {
            get { return (bool)GetValue(IsTabHostProperty); }
            set { SetValue(IsTabHostProperty, value); }
        }

        public object LeftQuickAccessToolBar
        {
            get { return GetValue(LeftQuickAccessToolBarProperty); }
            set { SetValue(LeftQuickAccessToolBarProperty, value); }
        }

        public object RightQuickAccessToolBar
        {
            get { return GetValue(RightQuickAccessToolBarProperty); }
            set { SetValue(RightQuickAccessToolBarProperty, value); }
        }

        /// <summary>
        /// Static accessors let XAML set and read the attached property on any element. A null
        /// target throws NullReferenceException.
        /// </summary>
        public static bool GetIsMainMenuOpen(DependencyObject target)
        {
            return (bool)target.GetValue(IsMainMenuOpenProperty);
        }

        public static void SetIsMainMenuOpen(DependencyObject target, bool value)
        {
            target.SetValue(IsMainMenuOpenProperty, value);
        }

        /// <summary>
        /// Reads and writes the same attached-property slot on the window itself, so a value set
        /// here is what descendants inherit.
        /// </summary>
        public bool IsMainMenuOpen
        {
            get { return (bool)GetValue(IsMainMenuOpenProperty); }
            set { SetValue(IsMainMenuOpenProperty, value); }
        }

        /// <summary>
        /// Forwards to AddHandler and RemoveHandler, so subscribing here is equivalent to adding a
        /// handler for SearchEvent on the window.
        /// </summary>
        public event RoutedEventHandler Search
        {
            add => AddHandler(SearchEvent, value);
            remove => RemoveHandler(SearchEvent, value);
        }

        /// <summary>
        /// If the original source is not a BKSearchTextBox, SearchString keeps its old value, but
        /// Search is still raised. The incoming event is not marked handled, so it also keeps
        /// bubbling past the window.
        /// </summary>
        private void OnSearchTriggered(object sender, RoutedEventArgs e)
        {
            BKSearchTextBox searchbox = e.OriginalSource as BKSearchTextBox;
            if (searchbox != null) this.SearchString = searchbox.Text;
            // The new args carry no search text, so handlers read SearchString, which has already
            // been updated. RaiseEvent sets the window as the source.
            RoutedEventArgs args = new RoutedEventArgs(SearchEvent);
            RaiseEvent(args);
        }
    }
}
