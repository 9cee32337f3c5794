/*
 * Base WPF window that keeps theme, header, blocking-overlay and placement state in dependency
 * properties and turns changes to them into notifications. Callbacks for the Persisted* properties
 * apply a stored size, screen-relative offset, screen and state to the real window, then raise a
 * matching internal event. Theme callbacks refresh the shared brushes through BKThemeBrushes and
 * copy the window's color back to BKApp. The constructor attaches its handlers before it assigns
 * the theme values, so those first assignments already run through the callbacks. Closing cascades
 * to owned windows of the same type. CheckSnapping labels the snap position by comparing the
 * window's size with the current screen's working area and the wmWidth/wmHeight fields, which this
 * class only reads.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    #region Start CLASS FOR THE WINDOW

    /// <summary>
    /// Inheriting windows get every property, event and snapping check below. Most state lives in
    /// dependency properties, so XAML bindings and styles can drive it, and changes reach the logic
    /// through the static callbacks further down.
    /// </summary>
    public class BKWindowBase : Window
    {
        // [Delegates / Events]
        // ====================
        #region EVENT PERSISTEDHEIGHT CHANGED BASE COMPONENTS

        internal delegate void PersistedHeightChangedEventHandler(object sender);

        /// <summary>
        /// Raised only by OnPersistedHeightPropertyChanged, and only after a stored height has
        /// actually been applied to Height. A rejected value raises nothing.
        /// </summary>
        internal event PersistedHeightChangedEventHandler PersistedHeightChangedEvent;
        /// <summary>
        /// Virtual so a subclass can run its own logic around the notification. An override that
        /// skips the base call stops the event from reaching subscribers.
        /// </summary>
        protected virtual void RaisePersistedHeightChangedEvent()
        {
            PersistedHeightChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT PERSISTEDLEFT CHANGED BASE COMPONENTS

        /// <summary>
        /// The left, top, screen, state and width events below follow the same pattern as the
        /// height event: the sender is the window and there is no payload. Subscribers read the
        /// current Persisted* value from the sender.
        /// </summary>
        internal delegate void PersistedLeftChangedEventHandler(object sender);

        /// <summary>
        /// Raised by OnPersistedLeftPropertyChanged whenever an accepted value arrives, even if
        /// Left already sat at that position.
        /// </summary>
        internal event PersistedLeftChangedEventHandler PersistedLeftChangedEvent;
        protected virtual void RaisePersistedLeftChangedEvent()
        {
            PersistedLeftChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT PERSISTEDTOP CHANGED BASE COMPONENTS

        internal delegate void PersistedTopChangedEventHandler(object sender);

        /// <summary>
        /// Raised by OnPersistedTopPropertyChanged whenever an accepted value arrives, even if Top
        /// was already at that position.
        /// </summary>
        internal event PersistedTopChangedEventHandler PersistedTopChangedEvent;
        protected virtual void RaisePersistedTopChangedEvent()
        {
            PersistedTopChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT PERSISTEDSCREEN CHANGED BASE COMPONENTS

        internal delegate void PersistedScreenChangedEventHandler(object sender);

        /// <summary>
        /// Raised after MoveWindowToNewScreen has run for a non-null PersistedScreen.
        /// </summary>
        internal event PersistedScreenChangedEventHandler PersistedScreenChangedEvent;
        protected virtual void RaisePersistedScreenChangedEvent()
        {
            PersistedScreenChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT PERSISTEDSTATE CHANGED BASE COMPONENTS

        internal delegate void PersistedStateChangedEventHandler(object sender);

        /// <summary>
        /// Raised after PersistedState has been copied to WindowState. No value is filtered out
        /// first.
        /// </summary>
        internal event PersistedStateChangedEventHandler PersistedStateChangedEvent;
        protected virtual void RaisePersistedStateChangedEvent()
        {
            PersistedStateChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT PERSISTEDWIDTH CHANGED BASE COMPONENTS

        internal delegate void PersistedWidthChangedEventHandler(object sender);

        /// <summary>
        /// Raised only after a stored width has been applied to Width, under the same rules as the
        /// height event.
        /// </summary>
        internal event PersistedWidthChangedEventHandler PersistedWidthChangedEvent;
        protected virtual void RaisePersistedWidthChangedEvent()
        {
            PersistedWidthChangedEvent?.Invoke(this);
        }

        #endregion
        #region EVENT BLOCKED / UNBLOCKED BASE COMPONENTS

        /// <summary>
        /// Public counterpart of the events above. It carries the new on/off value in its event
        /// args.
        /// </summary>
        public delegate void OverlayToggledEventHandler(object sender, BKOverlayChangedEventArgs e);

        /// <summary>
        /// Fired from two places: a change to HasModalOwnedWindow and a change to IsBlocked. A
        /// subscriber can't tell which one flipped, and the args just echo that property's new
        /// value.
        /// </summary>
        public event OverlayToggledEventHandler OverlayToggledEvent;
        protected virtual void RaiseOverlayToggledEvent(bool value)
        {
            OverlayToggledEvent?.Invoke(this, new BKOverlayChangedEventArgs(value));
        }

        #endregion
        #region EVENT THEMEBACKGROUND CHANGED BASE COMPONENTS

        internal delegate void ThemeBackgroundChangedEventHandler(object sender, BKBrushChangedEventArgs e);

        internal event ThemeBackgroundChangedEventHandler ThemeBackgroundChangedEvent;
        protected virtual void RaiseThemeBackgroundChangedEvent()
        {
            // The brush is read back through the attached-property getter at raise time.
            // Subscribers therefore get the value now in effect on this window, which may be
            // inherited.
            ThemeBackgroundChangedEvent?.Invoke(this, new BKBrushChangedEventArgs(GetThemeBackground(this)));
        }

        #endregion
        #region EVENT THEMEMODE CHANGED BASE COMPONENTS

        internal delegate void ThemeModeChangedEventHandler(object sender, BKThemeChangedEventArgs e);

        internal event ThemeModeChangedEventHandler ThemeModeChangedEvent;
        protected virtual void RaiseThemeModeChangedEvent()
        {
            // Raised for changes to ThemeMode and also to IsUsingDarkMode, since both properties
            // are registered with OnThemeModePropertyChanged.
            ThemeModeChangedEvent?.Invoke(this, new BKThemeChangedEventArgs(GetThemeMode(this)));
        }

        #endregion
        #region EVENT THEMECOLOR CHANGED BASE COMPONENTS

        /// <summary>
        /// Uses the mode handler type, so both events pass a BKThemeChangedEventArgs. Here the args
        /// are built from GetThemeColor instead of GetThemeMode.
        /// </summary>
        internal event ThemeModeChangedEventHandler ThemeColorChangedEvent;
        protected virtual void RaiseThemeColorChangedEvent()
        {
            ThemeColorChangedEvent?.Invoke(this, new BKThemeChangedEventArgs(GetThemeColor(this)));
        }

        #endregion

        // [Other Locals]
        // ==============
        internal bool IsMovingWindowToScreen { get; set; } = false;
        /// <summary>
        /// IsMaximizing, IsMaximized, IsMinimized and IsMinMaxed are set outside the code here.
        /// CheckSnapping reads three of them and only clears IsMaximizing and IsMaximized.
        /// </summary>
        internal bool IsMaximizing { get; set; } = false;
        internal bool IsMaximized { get; set; } = false;
        internal bool IsMinimized { get; set; } = false;
        internal bool IsMinMaxed { get; set; } = false;
        /// <summary>
        /// wmWidth and wmHeight hold the window size that CheckSnapping tests against RestoreBounds
        /// and the working area. While both stay at 0.0, any real restore size differs from them.
        /// </summary>
        internal double wmWidth { get; set; } = 0.0d;
        internal double wmHeight { get; set; } = 0.0d;

        // [Constructors / Finalizers / Constructs]
        // ========================================
        #region CONSTRUCTORS / FINALIZERS / CONSTRUCTS

        public BKWindowBase()
        {
            // Main window event handlers.
            Activated += BKApp.CheckModality;
            // CheckModality is subscribed to Activated and is also called once on Loaded, so it
            // runs before the first activation too. OnClosed removes the Activated subscription
            // again.
            Loaded += BKWindowBase_Loaded;
            // These two handlers must be attached before ThemeColor and ThemeMode are assigned
            // below. Otherwise the first assignments would change the properties without
            // refreshing the brushes or syncing BKApp.
            ThemeModeChangedEvent += BKWindowBase_ThemeModeChangedEvent;
            ThemeColorChangedEvent += BKWindowBase_ThemeColorChangedEvent;
            // A dependency-property callback fires only when the value differs from the current
            // one. Copying NoThemeUsed or Auto from BKApp therefore raises nothing, and the
            // explicit UpdateThemeBrushes call below covers that case.
            ThemeColor = BKApp.ThemeColor;
            ThemeMode = BKApp.ThemeMode;
            IsUsingDarkMode = BKApp.IsInDarkMode;
            // The three window brushes are looked up after this refresh, so any resources it
            // replaces are picked up. TryFindResource yields null for a missing key, and the cast
            // then stores null.
            BKThemeBrushes.UpdateThemeBrushes();
            ThemeHeaderBackground = (Brush)Application.Current.TryFindResource("WindowHeaderBackground");
            ThemeBackground = (Brush)Application.Current.TryFindResource("WindowBackground");
            ThemeBorder = (Brush)Application.Current.TryFindResource("WindowBorder");
            Logo = BKApp.Logo;
        }

        private void BKWindowBase_Loaded(object sender, RoutedEventArgs e)
        {
            // Same check Activated triggers later, called by hand here so modality is evaluated as
            // soon as the window is loaded. It is followed by copying the app-wide text direction,
            // which inherits to child elements.
            BKApp.CheckModality(this, new EventArgs());
            VerticalTextRunDirection = BKApp.VerticalTextRunDirection;
        }
        /// <summary>
        /// The base call runs first so that Closing handlers, including ones in subclasses, have
        /// already decided on e.Cancel. IsClosing then records the outcome.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // IsClosing is an inheriting attached property, so every element inside the window
            // sees the same flag while the close is in progress.
            IsClosing = !e.Cancel;
            if (IsClosing)
            {
                // Close any unclosed windows.
                foreach (Window window in OwnedWindows)
                {
                    // Owned windows that are not BKWindowBase are left alone. The IsClosing test
                    // keeps a window that is already closing from getting a second Close call.
                    if (window is BKWindowBase bkWindow && !bkWindow.IsClosing)
                        bkWindow.Close();
                }
            }
        }
        protected override void OnClosed(EventArgs e)
        {
            // IsClosing is cleared before the base call, so elements reacting to Closed no longer
            // see the window as mid-close.
            try
            {
                IsClosing = false;
                base.OnClosed(e);
                Activated -= BKApp.CheckModality;
            }
            catch (Exception ex)
            {
                // Debug.Fail shows an assertion in debug builds. Capture().Throw() then rethrows
                // the same exception with its original stack trace intact, which a plain "throw
                // ex" would reset.
                Debug.Fail(ex.Message);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        private void BKWindowBase_ThemeModeChangedEvent(object sender, BKThemeChangedEventArgs e)
        {
            // Any change to the mode, or to IsUsingDarkMode, rebuilds the shared theme brushes.
            BKThemeBrushes.UpdateThemeBrushes();
        }
        private void BKWindowBase_ThemeColorChangedEvent(object sender, BKThemeChangedEventArgs e)
        {
            // Writes the color back to BKApp only when it differs, so the constructor's copy from
            // BKApp never writes back. A color set on one window becomes the app-wide color.
            if (BKApp.ThemeColor != ThemeColor)
                BKApp.ThemeColor = ThemeColor;
            BKThemeBrushes.UpdateThemeBrushes();
        }

        #endregion
        #region DEPENDENCY PROPERTY CHANGED HANDLERS

        /// <summary>
        /// The callback only runs on a change away from the default of true. Until
        /// AdaptHeaderBackground is toggled, HeaderBackground therefore keeps its registered
        /// default brush rather than BKApp.HeaderBackground.
        /// </summary>
        private static void OnAdaptHeaderBackgroundPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            bool newValue = (bool)e.NewValue;
            BKWindowBase thisBKWindowBase = (BKWindowBase)dependencyObject;
            if (thisBKWindowBase is not null)
            {
                // When true, the header uses the app's header brush and its inversion setting.
                // When false, it falls back to the dialog background with inversion off.
                if (newValue)
                {
                    thisBKWindowBase.HeaderBackground = BKApp.HeaderBackground;
                    thisBKWindowBase.InvertHeaderElements = BKApp.ShowWindowHeaderElementsInverted;
                }
                else
                {
                    thisBKWindowBase.HeaderBackground = BKThemeBrushes.DialogBackground;
                    thisBKWindowBase.InvertHeaderElements = false;
                }
            }
        }
        private static void OnHasModalOwnedWindowPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            bool newValue = (bool)e.NewValue;
            BKWindowBase thisBKWindowBase = (BKWindowBase)dependencyObject;
            if (thisBKWindowBase is not null)
            {
                // Forwards the new value unchanged, so the overlay event fires on both true and
                // false.
                thisBKWindowBase.RaiseOverlayToggledEvent(newValue);
            }
        }
        private static void OnIsBlockedPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool b && dependencyObject is BKWindowBase bkWindow)
            {
                // IsBlockedWithMessage is computed only here, when IsBlocked changes. Set
                // BlockMessage or BlockIllustration before setting IsBlocked, because later
                // changes to them are not re-evaluated.
                bool hasMessage = !string.IsNullOrEmpty(bkWindow.BlockMessage);
                bool hasIllustration = bkWindow.BlockIllustration != null;
                // Worked example: IsBlocked true with BlockMessage "" and BlockIllustration null
                // gives false, a plain overlay. The same call with a non-empty message gives true.
                // Unblocking always gives false.
                bkWindow.IsBlockedWithMessage = b && (hasMessage || hasIllustration);
                bkWindow.RaiseOverlayToggledEvent(b);
            }
        }
        private static void OnPersistedHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Skips the value while a screen move is in progress. NaN and non-positive heights are
            // rejected because NaN > 0 is false. A maximized or minimized window is also skipped,
            // so a restored size never overwrites the maximized one.
            if (d is BKWindowBase window && !window.IsMovingWindowToScreen && e.NewValue is double height && height > 0 && window.WindowState == WindowState.Normal && window.Height != height)
            {
                window.Height = height;
                window.RaisePersistedHeightChangedEvent();
            }
        }
        private static void OnPersistedLeftPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // PersistedLeft is an offset from the left edge of PersistedScreen, not a desktop
            // coordinate. It is ignored when no screen is set, during a screen move, or when NaN
            // or negative.
            if (d is BKWindowBase window && !window.IsMovingWindowToScreen && e.NewValue is double left && left >= 0 && window.PersistedScreen != null)
            {
                // Example: a screen whose DeviceBounds.Left is 1920 and a PersistedLeft of 100
                // give Left 2020. The comparison avoids reassigning an identical position, but the
                // event below still fires.
                if (window.Left != window.PersistedScreen.DeviceBounds.Left + left)
                window.Left = window.PersistedScreen.DeviceBounds.Left + left;
                window.RaisePersistedLeftChangedEvent();
            }
        }
        private static void OnPersistedTopPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Same rules as PersistedLeft, measured from the screen's top edge. A PersistedTop of
            // 40 on a screen at Top -1080 gives Top -1040.
            if (d is BKWindowBase window && !window.IsMovingWindowToScreen && e.NewValue is double top && top >= 0 && window.PersistedScreen != null)
            {
                if (window.Top != window.PersistedScreen.DeviceBounds.Top + top)
                window.Top = window.PersistedScreen.DeviceBounds.Top + top;
                window.RaisePersistedTopChangedEvent();
            }
        }
        private static void OnPersistedScreenPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A null screen is ignored. Any other value moves the window first, so the screen
            // event only fires after Left, Top and CurrentScreen have been updated.
            if (d is BKWindowBase window && e.NewValue is BKScreen screen)
            {
                window.MoveWindowToNewScreen(screen);
                window.RaisePersistedScreenChangedEvent();
            }
        }
        private static void OnPersistedStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKWindowBase window && e.NewValue is WindowState windowState)
            {
                // Applied without filtering. A stored Minimized value restores the window
                // minimized. Because the height and width callbacks require Normal, applying a
                // non-Normal state first makes later size values be skipped.
                window.WindowState = windowState;
                window.RaisePersistedStateChangedEvent();
            }
        }
        private static void OnPersistedWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Mirrors the height rule: positive, not NaN, Normal state, not mid-move, and
            // different from the current Width.
            if (d is BKWindowBase window && !window.IsMovingWindowToScreen && e.NewValue is double width && width > 0 && window.WindowState == WindowState.Normal && window.Width != width)
            {
                window.Width = width;
                window.RaisePersistedWidthChangedEvent();
            }
        }
        private static void OnThemeBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKWindowBase thisBKWindowBase)
            {
                // Only BKWindowBase instances raise the event. Elements that carry the attached
                // property by inheritance or explicit setting do not.
                thisBKWindowBase.RaiseThemeBackgroundChangedEvent();
            }
        }
        private static void OnThemeBorderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        private static void OnThemeHeaderBackgroundPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
        internal delegate void ThemeColorChangedEventHandler(object sender, BKThemeChangedEventArgs e);
        private static void OnThemeModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKWindowBase thisBKWindowBase)
            {
                thisBKWindowBase.RaiseThemeModeChangedEvent();
            }
        }
        private static void OnThemeColorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BKWindowBase thisBKWindowBase)
            {
                // Leads to BKWindowBase_ThemeColorChangedEvent, which pushes the color to BKApp
                // and refreshes the brushes.
                thisBKWindowBase.RaiseThemeColorChangedEvent();
            }

        }

        #endregion

        // [Attached Properties]
        // =====================
        // IsClosing
        public static bool GetIsClosing(DependencyObject target)
        {
            // The attached getters and setters let any element read or set these inherited values
            // in XAML or code. A value set on an inner element overrides the one inherited from
            // the window for that subtree.
            return (bool)target.GetValue(IsClosingProperty);
        }
        /// <summary>
        /// Internal, so only this assembly can mark an element as closing.
        /// </summary>
        internal static void SetIsClosing(DependencyObject target, bool value)
        {
            target.SetValue(IsClosingProperty, value);
        }

        // IsContentAccessible
        public static bool GetIsContentAccessible(DependencyObject target)
        {
            return (bool)target.GetValue(IsContentAccessibleProperty);
        }
        public static void SetIsContentAccessible(DependencyObject target, bool value)
        {
            target.SetValue(IsContentAccessibleProperty, value);
        }

        // ThemeBackground
        public static Brush GetThemeBackground(DependencyObject target)
        {
            return (Brush)target.GetValue(ThemeBackgroundProperty);
        }
        public static void SetThemeBackground(DependencyObject target, Brush value)
        {
            target.SetValue(ThemeBackgroundProperty, value);
        }

        // ThemeBorder
        public static Brush GetThemeBorder(DependencyObject target)
        {
            return (Brush)target.GetValue(ThemeBorderProperty);
        }
        public static void SetThemeBorder(DependencyObject target, Brush value)
        {
            target.SetValue(ThemeBorderProperty, value);
        }

        // ThemeHeaderBackground
        public static Brush GetThemeHeaderBackground(DependencyObject target)
        {
            return (Brush)target.GetValue(ThemeHeaderBackgroundProperty);
        }
        public static void SetThemeHeaderBackground(DependencyObject target, Brush value)
        {
            target.SetValue(ThemeHeaderBackgroundProperty, value);
        }

        // ThemeMode
        public static BKThemeMode GetThemeMode(DependencyObject target)
        {
            return (BKThemeMode)target.GetValue(ThemeModeProperty);
        }
        public static void SetThemeMode(DependencyObject target, BKThemeMode value)
        {
            target.SetValue(ThemeModeProperty, value);
        }

        // ThemeColor
        public static BKThemeColor GetThemeColor(DependencyObject target)
        {
            return (BKThemeColor)target.GetValue(ThemeColorProperty);
        }
        public static void SetThemeColor(DependencyObject target, BKThemeColor value)
        {
            target.SetValue(ThemeColorProperty, value);
        }

        // VerticalTextRunDirection
        public static BKVerticalTextRunDirection GetVerticalTextRunDirection(DependencyObject target)
        {
            return (BKVerticalTextRunDirection)target.GetValue(VerticalTextRunDirectionProperty);
        }
        public static void SetVerticalTextRunDirection(DependencyObject target, BKVerticalTextRunDirection value)
        {
            target.SetValue(VerticalTextRunDirectionProperty, value);
        }

        // [Public Class Properties]
        // =========================

        #region DEPENDENCY PROPERTY DEFINITIONS

        // [Dependency Properties]
        // AdaptHeaderBackground
        public static readonly DependencyProperty AdaptHeaderBackgroundProperty = DependencyProperty.Register("AdaptHeaderBackground", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(true, OnAdaptHeaderBackgroundPropertyChanged));
        /// <summary>
        /// Defaults to true, which means "follow the app header color". See
        /// OnAdaptHeaderBackgroundPropertyChanged for what each value applies.
        /// </summary>
        public bool AdaptHeaderBackground
        {
            get { return (bool)GetValue(AdaptHeaderBackgroundProperty); }
            set { SetValue(AdaptHeaderBackgroundProperty, value); }
        }

        // AeroSnapState
        public static readonly DependencyProperty AeroSnapStateProperty = DependencyProperty.Register("AeroSnapState", typeof(BKAeroSnapState), typeof(BKWindowBase), new PropertyMetadata(BKAeroSnapState.None));
        /// <summary>
        /// Written only by CheckSnapping within the code here. The internal setter keeps outside
        /// code from overriding the computed state.
        /// </summary>
        public BKAeroSnapState AeroSnapState
        {
            get { return (BKAeroSnapState)GetValue(AeroSnapStateProperty); }
            internal set { SetValue(AeroSnapStateProperty, value); }
        }

        // BlockMessage
        public static readonly DependencyProperty BlockMessageProperty = DependencyProperty.Register("BlockMessage", typeof(string), typeof(BKWindowBase), new PropertyMetadata(""));
        /// <summary>
        /// Read only when IsBlocked changes. See OnIsBlockedPropertyChanged.
        /// </summary>
        public string BlockMessage
        {
            get { return (string)GetValue(BlockMessageProperty); }
            set { SetValue(BlockMessageProperty, value); }
        }

        // BlockIllustration
        public static readonly DependencyProperty BlockIllustrationProperty = DependencyProperty.Register("BlockIllustration", typeof(ImageSource), typeof(BKWindowBase), new PropertyMetadata(null));
        public ImageSource BlockIllustration
        {
            get { return (ImageSource)GetValue(BlockIllustrationProperty); }
            set { SetValue(BlockIllustrationProperty, value); }
        }

        // CanBeBlocked
        public static readonly DependencyProperty CanBeBlockedProperty = DependencyProperty.Register("CanBeBlocked", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(true));
        public bool CanBeBlocked
        {
            get { return (bool)GetValue(CanBeBlockedProperty); }
            set { SetValue(CanBeBlockedProperty, value); }
        }

        // CanMaximize
        public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register("CanMaximize", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(true));
        public bool CanMaximize
        {
            get { return (bool)GetValue(CanMaximizeProperty); }
            set { SetValue(CanMaximizeProperty, value); }
        }

        // CanMinimize
        public static readonly DependencyProperty CanMinimizeProperty = DependencyProperty.Register("CanMinimize", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(true));
        public bool CanMinimize
        {
            get { return (bool)GetValue(CanMinimizeProperty); }
            set { SetValue(CanMinimizeProperty, value); }
        }

        // CanResize
        public static readonly DependencyProperty CanResizeProperty = DependencyProperty.Register("CanResize", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(true));
        /// <summary>
        /// Publicly read-only, unlike CanMaximize and CanMinimize, which callers may set.
        /// </summary>
        public bool CanResize
        {
            get { return (bool)GetValue(CanResizeProperty); }
            internal set { SetValue(CanResizeProperty, value); }
        }


        // CornerRadius
        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(BKWindowBase), new PropertyMetadata(new CornerRadius(0.0d)));
        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        // CurrentScreen
        public static readonly DependencyProperty CurrentScreenProperty = DependencyProperty.Register("CurrentScreen", typeof(BKScreen), typeof(BKWindowBase), new PropertyMetadata(null));
        /// <summary>
        /// Updated by MoveWindowToNewScreen and CheckSnapping. It stays null until one of them
        /// runs.
        /// </summary>
        public BKScreen CurrentScreen
        {
            get { return (BKScreen)GetValue(CurrentScreenProperty); }
            internal set { SetValue(CurrentScreenProperty, value); }
        }

        // HasExtendedHeader
        public static readonly DependencyProperty HasExtendedHeaderProperty = DependencyProperty.Register("HasExtendedHeader", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false));
        public bool HasExtendedHeader
        {
            get { return (bool)GetValue(HasExtendedHeaderProperty); }
            set { SetValue(HasExtendedHeaderProperty, value); }
        }

        // HasModalOwnedWindow
        public static readonly DependencyProperty HasModalOwnedWindowProperty = DependencyProperty.Register("HasModalOwnedWindow", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false, OnHasModalOwnedWindowPropertyChanged));
        /// <summary>
        /// Each change raises OverlayToggledEvent with the new value.
        /// </summary>
        public bool HasModalOwnedWindow
        {
            get { return (bool)GetValue(HasModalOwnedWindowProperty); }
            internal set { SetValue(HasModalOwnedWindowProperty, value); }
        }

        // HeaderBackground
        public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(BKWindowBase), new PropertyMetadata(BKThemeColorBrushes.DarkTeal));
        /// <summary>
        /// Changes to this default brush affect only windows whose AdaptHeaderBackground has never
        /// been toggled.
        /// </summary>
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        // IntendedOwner
        internal static readonly DependencyProperty IntendedOwnerProperty = DependencyProperty.Register("IntendedOwner", typeof(Window), typeof(BKWindowBase), new PropertyMetadata(null));
        internal Window IntendedOwner
        {
            get { return (Window)GetValue(IntendedOwnerProperty); }
            set { SetValue(IntendedOwnerProperty, value); }
        }

        // InvertHeaderElements
        public static readonly DependencyProperty InvertHeaderElementsProperty = DependencyProperty.Register("InvertHeaderElements", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false));
        /// <summary>
        /// Set by OnAdaptHeaderBackgroundPropertyChanged from
        /// BKApp.ShowWindowHeaderElementsInverted, or reset to false.
        /// </summary>
        public bool InvertHeaderElements
        {
            get { return (bool)GetValue(InvertHeaderElementsProperty); }
            internal set { SetValue(InvertHeaderElementsProperty, value); }
        }

        // IsBlocked
        public static readonly DependencyProperty IsBlockedProperty = DependencyProperty.Register("IsBlocked", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false, OnIsBlockedPropertyChanged));
        /// <summary>
        /// Turning this on or off recomputes IsBlockedWithMessage and raises OverlayToggledEvent.
        /// </summary>
        public bool IsBlocked
        {
            get { return (bool)GetValue(IsBlockedProperty); }
            set { SetValue(IsBlockedProperty, value); }
        }

        // IsBlockedWithMessage
        public static readonly DependencyProperty IsBlockedWithMessageProperty = DependencyProperty.Register("IsBlockedWithMessage", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false));
        /// <summary>
        /// Publicly settable, but OnIsBlockedPropertyChanged overwrites it on every IsBlocked
        /// change.
        /// </summary>
        public bool IsBlockedWithMessage
        {
            get { return (bool)GetValue(IsBlockedWithMessageProperty); }
            set { SetValue(IsBlockedWithMessageProperty, value); }
        }

        // IsDialog
        internal static readonly DependencyProperty IsDialogProperty = DependencyProperty.Register("IsDialog", typeof(bool), typeof(BKWindowBase), new PropertyMetadata(false));
        internal bool IsDialog
        {
            get { return (bool)GetValue(IsDialogProperty); }
            set { SetValue(IsDialogProperty, value); }
        }

        // Logo
        internal static readonly DependencyProperty LogoProperty = DependencyProperty.Register("Logo", typeof(BKLogoBrand), typeof(BKWindowBase), new PropertyMetadata(BKLogoBrand.BELROFEN));
        internal BKLogoBrand Logo
        {
            get { return (BKLogoBrand)GetValue(LogoProperty); }
            set { SetValue(LogoProperty, value); }
        }

        // MainToolBarHeight
        public static readonly DependencyProperty MainToolBarHeightProperty = DependencyProperty.Register("MainToolBarHeight", typeof(BKMainToolBarHeight), typeof(BKWindowBase), new PropertyMetadata(BKMainToolBarHeight.Regular));
        public BKMainToolBarHeight MainToolBarHeight
        {
            get { return (BKMainToolBarHeight)GetValue(MainToolBarHeightProperty); }
            set { SetValue(MainToolBarHeightProperty, value); }
        }

        // PersistedHeight
        public static readonly DependencyProperty PersistedHeightProperty = DependencyProperty.Register("PersistedHeight", typeof(double), typeof(BKWindowBase), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedHeightPropertyChanged)));
        /// <summary>
        /// NaN is the "nothing stored yet" default and is rejected by the callback. Two-way binding
        /// by default lets a settings source both feed and receive the value.
        /// </summary>
        public double PersistedHeight
        {
            get { return (double)GetValue(PersistedHeightProperty); }
            set { SetValue(PersistedHeightProperty, value); }
        }

        // PersistedLeft
        public static readonly DependencyProperty PersistedLeftProperty = DependencyProperty.Register("PersistedLeft", typeof(double), typeof(BKWindowBase), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedLeftPropertyChanged)));
        /// <summary>
        /// Offset within PersistedScreen, not a desktop coordinate. NaN by default.
        /// </summary>
        public double PersistedLeft
        {
            get { return (double)GetValue(PersistedLeftProperty); }
            set { SetValue(PersistedLeftProperty, value); }
        }

        // PersistedScreen
        public static readonly DependencyProperty PersistedScreenProperty = DependencyProperty.Register("PersistedScreen", typeof(BKScreen), typeof(BKWindowBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedScreenPropertyChanged)));
        /// <summary>
        /// Setting it triggers MoveWindowToNewScreen, which also reads PersistedLeft and
        /// PersistedTop. Assign those offsets before the screen so the move uses them.
        /// </summary>
        public BKScreen PersistedScreen
        {
            get { return (BKScreen)GetValue(PersistedScreenProperty); }
            set { SetValue(PersistedScreenProperty, value); }
        }

        // PersistedState
        public static readonly DependencyProperty PersistedStateProperty = DependencyProperty.Register("PersistedState", typeof(WindowState), typeof(BKWindowBase), new FrameworkPropertyMetadata(WindowState.Normal, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedStatePropertyChanged)));
        /// <summary>
        /// The default Normal never triggers the callback. Only a stored non-Normal value, or a
        /// change back to Normal, reaches WindowState.
        /// </summary>
        public WindowState PersistedState
        {
            get { return (WindowState)GetValue(PersistedStateProperty); }
            set { SetValue(PersistedStateProperty, value); }
        }

        // PersistedTop
        public static readonly DependencyProperty PersistedTopProperty = DependencyProperty.Register("PersistedTop", typeof(double), typeof(BKWindowBase), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedTopPropertyChanged)));
        public double PersistedTop
        {
            get { return (double)GetValue(PersistedTopProperty); }
            set { SetValue(PersistedTopProperty, value); }
        }

        // PersistedWidth
        public static readonly DependencyProperty PersistedWidthProperty = DependencyProperty.Register("PersistedWidth", typeof(double), typeof(BKWindowBase), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnPersistedWidthPropertyChanged)));
        public double PersistedWidth
        {
            get { return (double)GetValue(PersistedWidthProperty); }
            set { SetValue(PersistedWidthProperty, value); }
        }

        // SizeInfo
        public static readonly DependencyProperty SizeInfoProperty = DependencyProperty.Register("SizeInfo", typeof(string), typeof(BKWindowBase), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Binds two-way by default and has no callback. Nothing in this class reads or writes it.
        /// </summary>
        public string SizeInfo
        {
            get { return (string)GetValue(SizeInfoProperty); }
            set { SetValue(SizeInfoProperty, value); }
        }

        // Attached Properties
        // IsClosing
        public static readonly DependencyProperty IsClosingProperty = DependencyProperty.RegisterAttached("IsClosing", typeof(bool), typeof(BKWindowBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
        /// <summary>
        /// Inherits to all descendants of the window. It is true from an uncancelled Closing until
        /// OnClosed.
        /// </summary>
        public bool IsClosing
        {
            get { return (bool)GetValue(IsClosingProperty); }
            internal set { SetValue(IsClosingProperty, value); }
        }

        // IsContentAccessible
        public static readonly DependencyProperty IsContentAccessibleProperty = DependencyProperty.RegisterAttached("IsContentAccessible", typeof(bool), typeof(BKWindowBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
        public bool IsContentAccessible
        {
            get { return (bool)GetValue(IsContentAccessibleProperty); }
            set { SetValue(IsContentAccessibleProperty, value); }
        }

        // ThemeBackground
        public static readonly DependencyProperty ThemeBackgroundProperty = DependencyProperty.RegisterAttached("ThemeBackground", typeof(Brush), typeof(BKWindowBase), new FrameworkPropertyMetadata((Brush)Application.Current?.TryFindResource("WindowBackground"), FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeBackgroundPropertyChanged)));
        /// <summary>
        /// The default is looked up once, when the class is first initialized. If there is no
        /// Application or no such resource at that point, the default stays null.
        /// </summary>
        public Brush ThemeBackground
        {
            get { return (Brush)GetValue(ThemeBackgroundProperty); }
            set { SetValue(ThemeBackgroundProperty, value); }
        }

        // ThemeBorder
        public static readonly DependencyProperty ThemeBorderProperty = DependencyProperty.RegisterAttached("ThemeBorder", typeof(Brush), typeof(BKWindowBase), new FrameworkPropertyMetadata((Brush)Application.Current?.TryFindResource("WindowBorder"), FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeBorderPropertyChanged)));
        public Brush ThemeBorder
        {
            get { return (Brush)GetValue(ThemeBorderProperty); }
            set { SetValue(ThemeBorderProperty, value); }
        }

        // ThemeHeaderBackground
        public static readonly DependencyProperty ThemeHeaderBackgroundProperty = DependencyProperty.RegisterAttached("ThemeHeaderBackground", typeof(Brush), typeof(BKWindowBase), new FrameworkPropertyMetadata((Brush)Application.Current?.TryFindResource("WindowHeaderBackground"), FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeHeaderBackgroundPropertyChanged)));
        public Brush ThemeHeaderBackground
        {
            get { return (Brush)GetValue(ThemeHeaderBackgroundProperty); }
            set { SetValue(ThemeHeaderBackgroundProperty, value); }
        }

        // ThemeMode
        public static readonly DependencyProperty ThemeModeProperty = DependencyProperty.RegisterAttached("ThemeMode", typeof(BKThemeMode), typeof(BKWindowBase), new FrameworkPropertyMetadata(BKThemeMode.Auto, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeModePropertyChanged)));
        /// <summary>
        /// Inherits, so child elements see the window's mode. Only the window's own changes raise
        /// ThemeModeChangedEvent.
        /// </summary>
        public BKThemeMode ThemeMode
        {
            get { return (BKThemeMode)GetValue(ThemeModeProperty); }
            set { SetValue(ThemeModeProperty, value); }
        }

        // ThemeColor
        public static readonly DependencyProperty ThemeColorProperty = DependencyProperty.RegisterAttached("ThemeColor", typeof(BKThemeColor), typeof(BKWindowBase), new FrameworkPropertyMetadata(BKThemeColor.NoThemeUsed, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeColorPropertyChanged)));
        public BKThemeColor ThemeColor
        {
            get { return (BKThemeColor)GetValue(ThemeColorProperty); }
            set { SetValue(ThemeColorProperty, value); }
        }

        // VerticalTextRunDirection
        public static readonly DependencyProperty VerticalTextRunDirectionProperty = DependencyProperty.RegisterAttached("VerticalTextRunDirection", typeof(BKVerticalTextRunDirection), typeof(BKWindowBase), new FrameworkPropertyMetadata(BKVerticalTextRunDirection.TopToBottom, FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        /// <summary>
        /// Inherits and binds two-way by default. The Loaded handler copies the app-wide direction
        /// into it.
        /// </summary>
        public BKVerticalTextRunDirection VerticalTextRunDirection
        {
            get { return (BKVerticalTextRunDirection)GetValue(VerticalTextRunDirectionProperty); }
            set { SetValue(VerticalTextRunDirectionProperty, value); }
        }

        // IsUsingDarkMode
        public static readonly DependencyProperty IsUsingDarkModeProperty = DependencyProperty.RegisterAttached("IsUsingDarkMode", typeof(bool), typeof(BKWindowBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits, new PropertyChangedCallback(OnThemeModePropertyChanged)));
        /// <summary>
        /// Shares OnThemeModePropertyChanged, so flipping dark mode raises ThemeModeChangedEvent
        /// and rebuilds the brushes just like a mode change.
        /// </summary>
        public bool IsUsingDarkMode
        {
            get { return (bool)GetValue(IsUsingDarkModeProperty); }
            set { SetValue(IsUsingDarkModeProperty, value); }
        }
        #endregion

        #region ROUTED EVENT REGISTRATION (EVENTS)

        /// <summary>
        /// Bubbling routed event. The CLR event wrapper forwards to AddHandler and RemoveHandler,
        /// so handlers can also be attached by ancestors through the routed event field.
        /// </summary>
        public static readonly RoutedEvent CloseButtonClickEvent = EventManager.RegisterRoutedEvent("CloseButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(BKWindowBase));
        public event RoutedEventHandler CloseButtonClick
        {
            add { AddHandler(CloseButtonClickEvent, value); }
            remove { RemoveHandler(CloseButtonClickEvent, value); }
        }

        #endregion

        // [Other Class Methods]
        // =====================
        internal void MoveWindowToNewScreen(BKScreen newScreen)
        {
            // The flag makes the left, top, height and width callbacks ignore incoming values
            // while the window is being placed. It is cleared only on the two paths that position
            // the window.
            IsMovingWindowToScreen = true;
            if (PersistedLeft == double.NaN || PersistedTop == double.NaN)
                return;
            foreach (BKScreen screen in BKScreen.AllScreens())
            {
                // A screen counts as the same one only if both its device name and its pixel size
                // match, so a monitor whose resolution changed falls through to the primary-screen
                // search.
                if (screen.DeviceName == newScreen.DeviceName && screen.DeviceBounds.Width == newScreen.DeviceBounds.Width && screen.DeviceBounds.Height == newScreen.DeviceBounds.Height)
                {
                    CurrentScreen = newScreen;
                    // Position = screen origin + stored offset. For a screen at DeviceBounds.Left
                    // -1280 and PersistedLeft 50, Left becomes -1230.
                    Left = newScreen.DeviceBounds.Left + PersistedLeft;
                    Top = newScreen.DeviceBounds.Top + PersistedTop;
                    IsMovingWindowToScreen = false;
                    // A maximized window whose size doesn't match the new working area is queued
                    // to restore and re-maximize at Render priority. This runs after the current
                    // placement completes, so the maximize is redone on the new monitor.
                    if (WindowState == WindowState.Maximized && (Width != newScreen.WorkingArea.Width || Height != newScreen.WorkingArea.Height))
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            WindowState = WindowState.Normal;
                            WindowState = WindowState.Maximized;
                        }), DispatcherPriority.Render);
                    return;
                }
            }
            // Backup for old screen not being found.
            foreach (BKScreen newPrimary in BKScreen.AllScreens())
            {
                // Uses the first primary screen found and applies the same stored offsets to its
                // origin.
                if (newPrimary.IsPrimary)
                {
                    CurrentScreen = newPrimary;
                    Left = newPrimary.DeviceBounds.Left + PersistedLeft;
                    Top = newPrimary.DeviceBounds.Top + PersistedTop;
                    IsMovingWindowToScreen = false;
                    if (WindowState == WindowState.Maximized && (Width != newScreen.WorkingArea.Width || Height != newScreen.WorkingArea.Height))
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            WindowState = WindowState.Normal;
                            WindowState = WindowState.Maximized;
                        }), DispatcherPriority.Render);
                    return;
                }
            }
        }

        /// <summary>
        /// Recomputes AeroSnapState from the window's geometry. A window that isn't loaded or
        /// visible is always reported as None.
        /// </summary>
        internal void CheckSnapping()
        {
            if (!IsLoaded || !IsVisible)
            {
                if (AeroSnapState != BKAeroSnapState.None)
                    AeroSnapState = BKAeroSnapState.None;
                return;
            }
            // A restore size or position that differs from wmWidth/wmHeight and the current
            // Left/Top means the window sits in a docked or maximized layout rather than its
            // normal one. Equal values go to the else branch.
            if (RestoreBounds.Width != wmWidth || RestoreBounds.Height != wmHeight || RestoreBounds.Left != Left ||
                RestoreBounds.Top != Top)
            {
                if (WindowState == WindowState.Minimized)
                {
                    AeroSnapState = BKAeroSnapState.None;
                    return;
                }
                // A window back in Normal state that still has IsMaximized set, with no min/max or
                // maximize in progress, has left maximized, so the flag is cleared.
                if (WindowState == WindowState.Normal && !IsMinMaxed && !IsMaximizing && IsMaximized)
                {
                    IsMaximized = false;
                }
                CurrentScreen = BKScreen.GetScreenFrom(this);
                Rect workingArea = CurrentScreen.WorkingArea;
                // The tests run in order and the first match wins. Example with a 1920x1040
                // working area at (0,0): height 1040 at Left 0 gives Left, and width 960 at Left
                // 960 gives Right. Width 960, height 520 at (0,0) gives TopLeft.
                if (workingArea.Height == wmHeight && workingArea.Left == Left)
                    AeroSnapState = BKAeroSnapState.Left;
                else if (workingArea.Height == wmHeight && workingArea.Right == Left + wmWidth)
                    AeroSnapState = BKAeroSnapState.Right;
                else if (workingArea.Width / 2d == wmWidth && workingArea.Height / 2d == wmHeight && workingArea.Left == Left && workingArea.Top == Top)
                    AeroSnapState = BKAeroSnapState.TopLeft;
                else if (workingArea.Width / 2d == wmWidth && workingArea.Height / 2d == wmHeight && workingArea.Left == Left && workingArea.Bottom == Top + wmHeight )
                    AeroSnapState = BKAeroSnapState.BottomLeft;
                else if (workingArea.Width / 2d == this.Width && workingArea.Height / 2d == wmHeight && workingArea.Right == Left + this.Width && workingArea.Top == Top)
                    AeroSnapState = BKAeroSnapState.TopRight;
                else if (workingArea.Width / 2d == wmWidth && workingArea.Height / 2d == wmHeight && workingArea.Right == Left + wmWidth && workingArea.Bottom == Top + wmHeight)
                    AeroSnapState = BKAeroSnapState.BottomRight;
                else if (workingArea.Width < wmWidth && workingArea.Height < wmHeight)
                    AeroSnapState = BKAeroSnapState.Maximized;
                else if (workingArea.Width != wmWidth && workingArea.Height == wmHeight)
                    AeroSnapState = BKAeroSnapState.Height;
            }
            else
            {
                // Restore bounds matching the current geometry while maximized only ends the
                // maximizing phase and keeps the current snap state. Otherwise the window is
                // unsnapped and the state is reset to None.
                if (WindowState == WindowState.Maximized)
                {
                    IsMaximizing = false;
                    return;
                }
                if (AeroSnapState != BKAeroSnapState.None)
                    AeroSnapState = BKAeroSnapState.None;
            }
        }
    }
    #endregion
}
