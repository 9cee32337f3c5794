/*
 * Keeps a small window docked beside a UI element of another window, with a pointer image aimed at
 * that element, and lets it be detached into an ordinary window. Setting PlacementTarget walks up
 * the visual tree to find the owning Window. It then subscribes to the owner's moves and closing
 * and to the target's layout and visibility, so each of those events re-runs PlaceAttachedWindow.
 * PlaceAttachedWindow converts the target's screen position to WPF units, sets Left and Top from
 * Placement and the alignments, and may flip them to stay on screen. A Win32 message hook turns
 * system move, maximize and Win-key snaps into undocking, and records the position per screen
 * while undocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Controls;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public class BKAttachedWindow : BKWindowBase
    {
        public BKAttachedWindow()
        {
            // SystemCommands.CloseWindowCommand raised inside this window is handled by
            // OnSystemCommandCloseWindow. Loaded is subscribed through the weak event manager
            // because PlaceAttachedWindow does nothing until IsLoaded is true, so the first real
            // placement happens there. The theme values are copied from BKApp once, at
            // construction.
            CommandBinding c = new CommandBinding(SystemCommands.CloseWindowCommand, OnSystemCommandCloseWindow);
            this.CommandBindings.Add(c);
            WeakEventManager<Window, RoutedEventArgs>.AddHandler(this, "Loaded", BKAttachedWindow_IsLoaded);
            this.ThemeMode = BKApp.ThemeMode;
            this.ThemeColor = BKApp.ThemeColor;
            this.IsUsingDarkMode = BKApp.IsInDarkMode;
        }
        static BKAttachedWindow()
        {
            // These overrides apply to every instance: a 480 by 240 size, the Normal state, Left
            // and Top alignment and NoResize. The callbacks feed size and state persistence,
            // undocking, resize edges and re-placement. The DefaultStyleKey override makes WPF
            // look up the style keyed by this type, which is where the PART_Placement images come
            // from.
            WidthProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(480d, new PropertyChangedCallback(OnWidthPropertyChanged)));
            HeightProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(240d, new PropertyChangedCallback(OnHeightPropertyChanged)));
            WindowStateProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(WindowState.Normal, new PropertyChangedCallback(OnWindowStatePropertyChanged)));
            HorizontalAlignmentProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(HorizontalAlignment.Left, new PropertyChangedCallback(OnHorizontalAlignmentPropertyChanged)));
            VerticalAlignmentProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(VerticalAlignment.Top, new PropertyChangedCallback(OnVerticalAlignmentPropertyChanged)));
            ResizeModeProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(ResizeMode.NoResize, new PropertyChangedCallback(OnResizeModePropertyChanged)));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(typeof(BKAttachedWindow)));
        }
        ~BKAttachedWindow()
        {
            // Unsubscribe only acts while handlers are still attached, so this call does nothing
            // once the window has already been detached.
            Unsubscribe();
        }
        #region [ Constants]
        /// <summary>
        /// These are pointer geometry values in WPF units. With Left alignment, the window's left
        /// edge sits offsetHorizontally (48) left of the target's center, and the pointer image
        /// gets a 40 margin from that edge. The vertical pair (40 and 32) does the same for Left
        /// and Right placement. pointerHeight pulls the pointer 7 units outward through a negative
        /// margin.
        /// </summary>
        private const double marginHorizontally = 40;
        private const double marginVertically = 32;
        private const double pointerHeight = 7;
        private const double offsetHorizontally = 48;
        private const double offsetVertically = 40;
        #endregion
        #region [ Fields ]
        private Image part_PointerLeft = null;
        private Image part_PointerTop = null;
        private Image part_PointerRight = null;
        private Image part_PointerBottom = null;
        /// <summary>
        /// True while handlers are attached to Owner and PlacementTarget. Both Unsubscribe and the
        /// PlacementTarget callback check it before detaching.
        /// </summary>
        private bool subscribedToOwnerMove = false;
        /// <summary>
        /// Set when a Win-key snap undocks the window. OnIsDockedChanged clears it.
        /// </summary>
        private bool aeroWinKeyUndock = false;
        /// <summary>
        /// True only while OnIsDockedChanged restores the pre-snap size. PlaceAttachedWindow
        /// returns early while it is set.
        /// </summary>
        private bool aeroRestoring = false;
        /// <summary>
        /// True only during the undocking branch of OnIsDockedChanged. WM_WINDOWPOSCHANGING skips
        /// recording the position while it is set.
        /// </summary>
        private bool isUndocking = false;
        /// <summary>
        /// Set just before PlaceAttachedWindow changes Placement or an alignment to stay on screen.
        /// The next placement pass clears it instead of checking again, and OnLocationChanged does
        /// not re-place while it is set.
        /// </summary>
        private bool isSwappingPlaces = false;
        /// <summary>
        /// True while an owner move is being followed, so the Left and Top changes it causes do not
        /// start a second placement from OnLocationChanged.
        /// </summary>
        private bool ownerMoved = false;
        /// <summary>
        /// Created on load only when ShowDuration is positive.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer AutoCloseTimer = null;
        /// <summary>
        /// This is the default fade used by auto-close: opacity goes to 0 over one second.
        /// </summary>
        private DoubleAnimation FadeOutAnimation = new DoubleAnimation(0d, TimeSpan.FromSeconds(1));
        /// <summary>
        /// These flags track the Win-key sequence. One of the keys goes down, then
        /// WM_WINDOWPOSCHANGING, then WM_WINDOWPOSCHANGED, then WM_MOVE arrive. That sequence marks
        /// a keyboard snap. All flags reset once both Win keys are up.
        /// </summary>
        private bool aeroLWinKey = false;
        private bool aeroRWinKey = false;
        private bool aeroPosChanging = false;
        private bool aeroPosChanged = false;
        private bool aeroMove = false;
        #endregion

        #region [ Dependency Properties ]
        /// <summary>
        /// When true (the default), PlaceAttachedWindow may change Placement or an alignment if the
        /// window would cross the screen edge.
        /// </summary>
        public static readonly DependencyProperty AutoSwapPlacementProperty
            = DependencyProperty.Register("AutoSwapPlacement", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(true));
        public bool AutoSwapPlacement
        {
            get { return (bool)(GetValue(AutoSwapPlacementProperty)); }
            set { SetValue(AutoSwapPlacementProperty, value); }
        }

        public static readonly DependencyProperty EmphasizeTitleProperty
            = DependencyProperty.Register("EmphasizeTitle", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(false));
        public bool EmphasizeTitle
        {
            get { return (bool)(GetValue(EmphasizeTitleProperty)); }
            set { SetValue(EmphasizeTitleProperty, value); }
        }

        public static readonly DependencyProperty HideCloseButtonProperty
            = DependencyProperty.Register("HideCloseButton", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(false));
        public bool HideCloseButton
        {
            get { return (bool)(GetValue(HideCloseButtonProperty)); }
            set { SetValue(HideCloseButtonProperty, value); }
        }

        /// <summary>
        /// The window starts docked. A change recomputes the resize edges and handles leaving a
        /// maximized or snapped state.
        /// </summary>
        public static readonly DependencyProperty IsDockedProperty
            = DependencyProperty.Register("IsDocked", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(true, new PropertyChangedCallback(OnIsDockedChanged)));
        private static void OnIsDockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            if (self != null)
            {
                // Resize edges depend on IsDocked, so they are refreshed before any window state
                // changes below.
                self.UpdateResizeBorderThickness();
                if (e.NewValue is bool)
                {
                    bool docking = (bool)e.NewValue;
                    // Docking a maximized window only returns it to Normal.
                    if (docking && (self.WindowState == WindowState.Maximized))
                        self.WindowState = WindowState.Normal;
                    else if (docking && self.AeroSnapState != BKAeroSnapState.None)
                    {
                        // When leaving a snapped state, AeroSnapState is cleared before Height and
                        // Width are set. That way their change callbacks do not see a snapped,
                        // docked window and undock it again. aeroRestoring makes any placement
                        // during the resize return early. Left and Top are set after the flag is
                        // cleared, so OnLocationChanged re-places the docked window beside its
                        // target.
                        self.WindowState = WindowState.Normal;
                        self.aeroRestoring = true;
                        self.AeroSnapState = BKAeroSnapState.None;
                        self.Height = self.RestoreBounds.Height;
                        self.Width = self.RestoreBounds.Width;
                        self.aeroRestoring = false;
                        self.Left = self.RestoreBounds.Left;
                        self.Top = self.RestoreBounds.Top;
                    }
                    else if (!docking)
                    {
                        // isUndocking is only true for the rest of this callback, while the
                        // opacity animation starts.
                        self.isUndocking = true;
                        if (self.aeroWinKeyUndock)
                        {
                            self.aeroWinKeyUndock = false;
                        }
                        // Fades opacity from its current value up to 1 over a quarter second, so a
                        // partly faded window becomes fully opaque once undocked.
                        self.FadeOutAnimation = new DoubleAnimation(self.Opacity, 1, TimeSpan.FromSeconds(0.25));
                        self.BeginAnimation(OpacityProperty, self.FadeOutAnimation);
                        self.isUndocking = false;
                    }
                }
            }
        }
        public bool IsDocked
        {
            get { return (bool)(GetValue(IsDockedProperty)); }
            set { SetValue(IsDockedProperty, value); }
        }

        /// <summary>
        /// When false, system move commands are swallowed and Win-key snaps do not undock the
        /// window.
        /// </summary>
        public static readonly DependencyProperty IsDetachableProperty
            = DependencyProperty.Register("IsDetachable", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(false));
        public bool IsDetachable
        {
            get { return (bool)(GetValue(IsDetachableProperty)); }
            set { SetValue(IsDetachableProperty, value); }
        }

        public static readonly DependencyProperty IsTabHostProperty
            = DependencyProperty.Register("IsTabHost", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(false));
        public bool IsTabHost
        {
            get { return (bool)(GetValue(IsTabHostProperty)); }
            set { SetValue(IsTabHostProperty, value); }
        }

        /// <summary>
        /// Sets which side of the target the window sits on. Only Bottom, Top, Left and Right move
        /// the window in PlaceAttachedWindow or choose resize edges.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty
            = DependencyProperty.Register("Placement", typeof(PlacementMode), typeof(BKAttachedWindow),
                new PropertyMetadata(PlacementMode.Bottom, new PropertyChangedCallback(OnPlacementPropertyChanged)));
        private static void OnPlacementPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKAttachedWindow self = (BKAttachedWindow)d;
            if (self != null)
            {
                // Only the resize edges are refreshed here. A Placement change does not re-place
                // the window by itself; the next placement pass uses it.
                self.UpdateResizeBorderThickness();
            }
        }
        public PlacementMode Placement
        {
            get { return (PlacementMode)(GetValue(PlacementProperty)); }
            set { SetValue(PlacementProperty, value); }
        }

        public static readonly DependencyProperty PlacementTargetProperty
            = DependencyProperty.Register("PlacementTarget", typeof(UIElement), typeof(BKAttachedWindow),
                new PropertyMetadata(null, new PropertyChangedCallback(OnPlacementTargetPropertyChanged)));
        private static void OnPlacementTargetPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var newTarget = (UIElement)e.NewValue;
            var oldTarget = (UIElement)e.OldValue;
            var self = (BKAttachedWindow)d;
            // A null target detaches all handlers and clears Owner. Both happen only when
            // something was subscribed.
            if (newTarget == null)
            {
                if (self.subscribedToOwnerMove)
                {
                    // The handlers are removed from the old target taken from e.OldValue. The
                    // callback runs after the value changes, so PlacementTarget here already
                    // holds the new value.
                    self.Owner.Closing -= self.Owner_Closing;
                    self.Owner.LocationChanged -= self.Owner_LocationChanged;
                    oldTarget.LayoutUpdated -= self.Owner_LocationChanged;
                    oldTarget.IsVisibleChanged -= self.PlacementTarget_Disappearing;
                    self.Owner = null;
                    self.subscribedToOwnerMove = false;
                }
            }
            else
            {
                // Walks up the visual parents until a Window is found. A target that is not yet in
                // a window's visual tree yields null, and then nothing is subscribed or placed.
                var ancestor = VisualTreeHelper.GetParent(newTarget);
                while (!(ancestor is Window) && ancestor != null)
                    ancestor = VisualTreeHelper.GetParent(ancestor);
                // The target now lives in a different window. The subscriptions move to that
                // window, and it becomes the owner.
                if (ancestor != null && self.Owner != null && self.Owner != (Window)ancestor)
                {
                    if (self.subscribedToOwnerMove)
                    {
                        // Handlers are removed before they are added, so each stays attached only
                        // once when the target changes.
                        self.Owner.Closing -= self.Owner_Closing;
                        self.Owner.LocationChanged -= self.Owner_LocationChanged;
                        oldTarget.LayoutUpdated -= self.Owner_LocationChanged;
                        oldTarget.IsVisibleChanged -= self.PlacementTarget_Disappearing;
                    }
                    self.Owner = (Window)ancestor;
                    self.Owner.Closing += self.Owner_Closing;
                    self.Owner.LocationChanged += self.Owner_LocationChanged;
                    // The target's LayoutUpdated goes to the same handler as owner moves, so every
                    // layout pass of the target re-runs placement.
                    self.PlacementTarget.LayoutUpdated += self.Owner_LocationChanged;
                    self.PlacementTarget.IsVisibleChanged += self.PlacementTarget_Disappearing;
                    self.subscribedToOwnerMove = true;
                }
                else if (ancestor != null && self.Owner != null)
                {
                    // Same owner as before: handlers come off the old target and are attached to
                    // the new one.
                    if (self.subscribedToOwnerMove)
                    {
                        self.Owner.Closing -= self.Owner_Closing;
                        self.Owner.LocationChanged -= self.Owner_LocationChanged;
                        oldTarget.LayoutUpdated -= self.Owner_LocationChanged;
                        oldTarget.IsVisibleChanged -= self.PlacementTarget_Disappearing;
                    }
                    self.Owner.Closing += self.Owner_Closing;
                    self.Owner.LocationChanged += self.Owner_LocationChanged;
                    self.PlacementTarget.LayoutUpdated += self.Owner_LocationChanged;
                    self.PlacementTarget.IsVisibleChanged += self.PlacementTarget_Disappearing;
                    self.subscribedToOwnerMove = true;
                }
                else if (ancestor != null)
                {
                    // No owner yet, so the window found in the tree becomes the owner.
                    self.Owner = (Window)ancestor;
                    self.Owner.Closing += self.Owner_Closing;
                    self.Owner.LocationChanged += self.Owner_LocationChanged;
                    self.PlacementTarget.LayoutUpdated += self.Owner_LocationChanged;
                    self.PlacementTarget.IsVisibleChanged += self.PlacementTarget_Disappearing;
                    self.subscribedToOwnerMove = true;
                }

                if (ancestor != null)
                {
                    // Places at once. PlaceAttachedWindow itself returns early until the window is
                    // loaded and the target is visible.
                    self.PlaceAttachedWindow();
                }
            }
        }
        public UIElement PlacementTarget
        {
            get { return (UIElement)(GetValue(PlacementTargetProperty)); }
            set { SetValue(PlacementTargetProperty, value); }
        }

        public static readonly DependencyProperty PopupAnimationProperty
            = DependencyProperty.Register("PopupAnimation", typeof(PopupAnimation), typeof(BKAttachedWindow),
                new PropertyMetadata(PopupAnimation.Fade));
        public PopupAnimation PopupAnimation
        {
            get { return (PopupAnimation)(GetValue(PopupAnimationProperty)); }
            set { SetValue(PopupAnimationProperty, value); }
        }

        /// <summary>
        /// Internal and two-way by default. Only UpdateResizeBorderThickness sets it here.
        /// </summary>
        internal static readonly DependencyProperty ResizeEdgesProperty
            = DependencyProperty.Register("ResizeEdges", typeof(BKResizeEdges), typeof(BKAttachedWindow),
                new FrameworkPropertyMetadata(BKResizeEdges.None, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        internal BKResizeEdges ResizeEdges
        {
            get { return (BKResizeEdges)(GetValue(ResizeEdgesProperty)); }
            set { SetValue(ResizeEdgesProperty, value); }
        }

        /// <summary>
        /// The number of whole seconds before auto-close. Zero or a negative value starts no timer.
        /// </summary>
        public static readonly DependencyProperty ShowDurationProperty
            = DependencyProperty.Register("ShowDuration", typeof(int), typeof(BKAttachedWindow),
                new PropertyMetadata(0));
        public int ShowDuration
        {
            get { return (int)(GetValue(ShowDurationProperty)); }
            set { SetValue(ShowDurationProperty, value); }
        }

        public static readonly DependencyProperty SnapContentToEdgesProperty
            = DependencyProperty.Register("SnapContentToEdges", typeof(bool), typeof(BKAttachedWindow),
                new PropertyMetadata(true));
        public bool SnapContentToEdges
        {
            get { return (bool)(GetValue(SnapContentToEdgesProperty)); }
            set { SetValue(SnapContentToEdgesProperty, value); }
        }

        public static readonly DependencyProperty TitleAlignmentProperty
            = DependencyProperty.Register("TitleAlignment", typeof(HorizontalAlignment), typeof(BKAttachedWindow),
                new PropertyMetadata(HorizontalAlignment.Center));
        public HorizontalAlignment TitleAlignment
        {
            get { return (HorizontalAlignment)(GetValue(TitleAlignmentProperty)); }
            set { SetValue(TitleAlignmentProperty, value); }
        }

        #endregion
        #region [ PropertyChangedCallBack ]
        private void BKAttachedWindow_IsLoaded(object sender, RoutedEventArgs e)
        {
            // This is the first placement that can succeed, because PlaceAttachedWindow needs
            // IsLoaded. For example, with ShowDuration 5 the timer ticks after 5 s, the fade takes
            // 1 s, and the window then closes if it is still docked.
            PlaceAttachedWindow();
            if (ShowDuration > 0)
            {
                AutoCloseTimer = new System.Windows.Threading.DispatcherTimer();
                AutoCloseTimer.Tick += new EventHandler(AutoCloseTimer_Tick);
                AutoCloseTimer.Interval = new TimeSpan(0, 0, ShowDuration);
                AutoCloseTimer.Start();
            }
        }
        private void AutoCloseTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot: it is stopped and unhooked on the first tick.
            AutoCloseTimer.Stop();
            AutoCloseTimer.Tick -= AutoCloseTimer_Tick;
            // Closing waits for the fade's Completed event instead of happening at once.
            FadeOutAnimation.Completed += CloseAfterFade;
            BeginAnimation(OpacityProperty, FadeOutAnimation);
        }
        private void CloseAfterFade(object sender, EventArgs e)
        {
            FadeOutAnimation.Completed -= CloseAfterFade;
            // A window undocked by the user before the fade ends stays open.
            if (IsDocked)
            {
                Close();
            }
        }
        private void Unsubscribe()
        {
            // Handlers are removed while PlacementTarget still holds the target. Setting
            // PlacementTarget to null before the flag is cleared makes the target callback run its
            // removal branch as well, which also sets Owner to null. Removing a handler a second
            // time has no effect.
            if (subscribedToOwnerMove)
            {
                this.Owner.Closing -= Owner_Closing;
                this.Owner.LocationChanged -= Owner_LocationChanged;
                this.PlacementTarget.LayoutUpdated -= Owner_LocationChanged;
                this.PlacementTarget.IsVisibleChanged -= PlacementTarget_Disappearing;
                this.PlacementTarget = null;
                this.subscribedToOwnerMove = false;
                this.Loaded -= BKAttachedWindow_IsLoaded;
                while (this.CommandBindings.Count > 0) this.CommandBindings.Remove(this.CommandBindings[0]);
            }
        }

        public void OnSystemCommandCloseWindow(object sender, ExecutedRoutedEventArgs e)
        {
            // Goes through SystemCommands.CloseWindow, so the usual OnClosing and OnClosed
            // overrides run.
            SystemCommands.CloseWindow(this);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The pointer images are found by name. If the template has none, the fields stay
            // null, PlaceAttachedWindow throws when it sets a margin, and its catch detaches the
            // window from its target.
            this.part_PointerLeft = GetTemplateChild("PART_PlacementLeft") as Image;
            this.part_PointerTop = GetTemplateChild("PART_PlacementTop") as Image;
            this.part_PointerRight = GetTemplateChild("PART_PlacementRight") as Image;
            this.part_PointerBottom = GetTemplateChild("PART_PlacementBottom") as Image;
            // Re-placing after the template is applied gives the new pointer images the margins
            // for the current placement.
            PlaceAttachedWindow();
        }

        /// <summary>
        /// Hooked in OnSourceInitialized. It always returns zero and only sets handled to swallow a
        /// message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // While IsMovingWindowToScreen is true, every message passes through untouched.
            if (IsMovingWindowToScreen) return IntPtr.Zero;
            switch (msg)
            {
                case 0x0112: // WM_SYSCOMMAND
                    int wParamInt = wParam.ToInt32();
                    // The low four bits of a system command are masked off before comparing, and
                    // 0xF030 is SC_MAXIMIZE. When maximizing is allowed, the window is undocked
                    // first so it can leave its target.
                    if ((wParamInt & 0xFFF0) == 0xF030)
                    {
                        // Do default action for maximize
                        if (!CanMaximize)
                        {
                            handled = true;
                        }
                        else
                            if (IsDocked)
                            IsDocked = false;
                    }
                    else if ((wParamInt & 0xFFF0) == 0xF020)
                    {
                        // Do default action for minimize
                        if (!CanMinimize)
                        {
                            // This branch is SC_MINIMIZE. When minimizing is not allowed, a docked
                            // window closes instead, and the command is always swallowed.
                            if (IsDocked) Close();
                            handled = true;
                        }
                        else
                            switch (WindowState)
                            {
                                // From Normal, a minimize is always swallowed: a docked window
                                // closes, and an undocked one stays as it is. From Minimized or
                                // Maximized the default handling runs.
                                case WindowState.Minimized:
                                case WindowState.Maximized:
                                    break;
                                case WindowState.Normal:
                                    if (IsDocked) Close();
                                    handled = true;
                                    break;
                            }
                    }
                    else if ((wParamInt & 0xFFF0) == 0xF010)
                    {
                        // Do default action for move
                        if (!IsDetachable)
                        {
                            // This branch is SC_MOVE. A window that is not detachable cannot be
                            // dragged. A detachable one is undocked before the move goes on,
                            // because a docked window is pulled back to its target on every
                            // location change.
                            handled = true;
                        }
                        else
                            if (IsDocked)
                            IsDocked = false;
                    }
                    break;
                case 0x0046: // WM_WINDOWPOSCHANGING
                    // A Win key held down during a position change is the first step of the snap
                    // sequence.
                    if (aeroLWinKey || aeroRWinKey) aeroPosChanging = true;
                    // PersistedScreen is only replaced when both the device name and the bounds
                    // differ from the current screen. The position is recorded relative to that
                    // screen's device origin, and only while loaded, undocked and not undocking.
                    // For example, a screen at Left 1920 and a window at Left 2020 give
                    // PersistedLeft 100.
                    CurrentScreen = BKScreen.GetScreenFrom(this);
                    if (CurrentScreen != null)
                    {
                        if (PersistedScreen == null)
                            PersistedScreen = CurrentScreen;
                        else
                        if ((CurrentScreen.DeviceName != PersistedScreen.DeviceName) && (CurrentScreen.DeviceBounds != PersistedScreen.DeviceBounds))
                            PersistedScreen = CurrentScreen;

                        if (this.IsLoaded && (!IsDocked) && (!isUndocking) && (PersistedScreen != null) && (PersistedLeft != Left - PersistedScreen.DeviceBounds.Left))
                            PersistedLeft = Left - PersistedScreen.DeviceBounds.Left;
                        if (this.IsLoaded && (!IsDocked) && (!isUndocking) && (PersistedScreen != null) && (PersistedTop != Top - PersistedScreen.DeviceBounds.Top))
                            PersistedTop = Top - PersistedScreen.DeviceBounds.Top;
                        // PersistedScreen is non-null here because the code above set it from the
                        // non-null CurrentScreen. PersistedLeft resets to 0 when an undocked
                        // window is past the screen's right edge, or, whether docked or not, when
                        // its right edge is left of the screen. For example, with bounds Left 0
                        // and Width 1920, an undocked window at Left 2000 gets PersistedLeft 0.
                        if (((!IsDocked) && (!isUndocking) && (Left > PersistedScreen.DeviceBounds.Left + PersistedScreen.DeviceBounds.Width)) ||
                            (Left + this.Width < PersistedScreen.DeviceBounds.Left)
                            )
                            PersistedLeft = 0;
                        // This applies the same reset to the vertical axis, using Top, Height and
                        // the screen's top and height.
                        if (((!IsDocked) && (!isUndocking) && (Top > PersistedScreen.DeviceBounds.Top + PersistedScreen.DeviceBounds.Height)) ||
                            (Top + this.Height < PersistedScreen.DeviceBounds.Top)
                            )
                            PersistedTop = 0;
                    }
                    break;
                case 0x0047: // WM_WINDOWPOSCHANGED
                    // Counts as the second step only when the first step was seen.
                    if ((aeroLWinKey || aeroRWinKey) && aeroPosChanging) aeroPosChanged = true;
                    break;
                case 0x0003: // WM_MOVE
                    // A move that completes the Win-key sequence counts as a snap. A detachable,
                    // docked window is undocked, and aeroWinKeyUndock records why.
                    if ((aeroLWinKey || aeroRWinKey) && aeroPosChanged)
                    {
                        Debug.WriteLine("Aero move");
                        aeroMove = true;
                        if (IsDetachable && IsDocked)
                        {
                            aeroWinKeyUndock = true;
                            IsDocked = false;
                        }
                    }
                    break;
                case 0x0005: // WM_SIZE
                    // WM_SIZE carries the client width in the low 16 bits of lParam and the height
                    // in the high 16 bits. For example, 0x00F001E0 gives 480 by 240.
                    wmWidth = lParam.ToInt32() & 0xFFFF;
                    wmHeight = lParam.ToInt32() >> 16;
                    // Snapping is only checked for undocked windows or windows that are already
                    // snapped.
                    if (!IsDocked || (AeroSnapState != BKAeroSnapState.None))
                        CheckSnapping();
                    break;
                case 0x100: // WM_KEYDOWN
                    {
                        int key = wParam.ToInt32();
                        // 0x5B and 0x5C are the virtual-key codes of the left and right Windows
                        // keys.
                        if (key == 0x5B) aeroLWinKey = true;
                        else if (key == 0x5C) aeroRWinKey = true;
                    }
                    break;
                case 0x101: // -> WM_KEYUP
                    {
                        int key = wParam.ToInt32();
                        if (key == 0x5B) aeroLWinKey = false;
                        else if (key == 0x5C) aeroRWinKey = false;
                        // The sequence resets only when both keys are up, so holding one key keeps
                        // it alive.
                        if (!(aeroLWinKey || aeroRWinKey))
                        {
                            aeroPosChanging = false;
                            aeroPosChanged = false;
                            aeroMove = false;
                        }
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // An HwndSource exists only once the source is initialized, so the message hook is
            // added here and not in the constructor.
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source.AddHook(new System.Windows.Interop.HwndSourceHook(WndProc));
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The owner is activated before this window closes, so focus goes back to the window
            // it was attached to.
            if (Owner != null) Owner.Activate();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            this.CommandBindings.Clear();
            base.OnClosed(e);
        }

        private static void OnHorizontalAlignmentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            if (self != null)
            {
                // Alignment changes refresh the edges and re-place at once. This is how an
                // alignment swap inside PlaceAttachedWindow takes effect immediately;
                // isSwappingPlaces stops that nested pass from swapping again.
                self.UpdateResizeBorderThickness();
                self.PlaceAttachedWindow();
            }
        }
        private static void OnVerticalAlignmentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            if (self != null)
            {
                self.UpdateResizeBorderThickness();
                self.PlaceAttachedWindow();
            }
        }

        /// <summary>
        /// Occurs when the window has been relocated.
        /// </summary>
        /// <param name="e">Provided EventArgs.</param>
        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // A docked window is pulled back to its target whenever it moves. Owner-following
            // passes and swap passes are the exceptions, because they set Left and Top themselves.
            if (IsDocked && !isSwappingPlaces && !ownerMoved)
            {
                Debug.WriteLine("Location change ...");
                PlaceAttachedWindow();
            }
        }

        private static void OnHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            if (self != null)
            {
                // PersistedHeight follows RestoreBounds.Height, the normal-state height, not the
                // current Height.
                if (!(self.PersistedHeight == self.RestoreBounds.Height))
                    self.PersistedHeight = self.RestoreBounds.Height;
                // A resize while snapped and docked undocks the window.
                if ((self.AeroSnapState != BKAeroSnapState.None) && (self.IsDocked))
                    self.IsDocked = false;
            }
        }
        private static void OnResizeModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BKAttachedWindow self = (BKAttachedWindow)d;
            if (self != null) self.UpdateResizeBorderThickness();
        }
        private static void OnWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            if (self != null)
            {
                if (!(self.PersistedWidth == self.RestoreBounds.Width))
                    self.PersistedWidth = self.RestoreBounds.Width;
                if ((self.AeroSnapState != BKAeroSnapState.None) && (self.IsDocked))
                    self.IsDocked = false;
            }
        }
        private static void OnWindowStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            BKAttachedWindow self = (d as BKAttachedWindow);
            WindowState state;
            if (self != null)
            {
                // Snapping is checked before persisting. Minimized is never stored, so
                // PersistedState holds the last non-minimized state.
                self.CheckSnapping();
                if ((args.NewValue is WindowState) && ((state = (WindowState)(args.NewValue)) != WindowState.Minimized))
                    self.PersistedState = state;
                if ((self.AeroSnapState != BKAeroSnapState.None) && (self.IsDocked))
                    self.IsDocked = false;
            }
        }

        /// <summary>
        /// Occurs when the owner window has been relocated.
        /// </summary>
        /// <param name="sender">Object that sent the message.</param>
        /// <param name="e">Provided EventArgs.</param>
        private void Owner_LocationChanged(object sender, EventArgs e)
        {
            // Placement is skipped while the owner is minimized.
            if (Owner.WindowState != WindowState.Minimized)
            {
                // ownerMoved is set only around this one placement call, so OnLocationChanged does
                // not place the window a second time.
                ownerMoved = true;
                Debug.WriteLine("Owner location change ...");
                PlaceAttachedWindow();
                ownerMoved = false;
            }
        }
        /// <summary>
        /// Occurs when the owner window begins to close.
        /// </summary>
        /// <param name="sender">Object that sent the message.</param>
        /// <param name="e">Provided EventArgs.</param>
        private void Owner_Closing(object sender, EventArgs e)
        {
            // When the owner closes, this window detaches and closes with it.
            Unsubscribe();
            Close();
        }
        /// <summary>
        /// Occurs when the placement target has disappeared.
        /// </summary>
        /// <param name="sender">Object that sent the message.</param>
        /// <param name="e">Provided EventArgs.</param>
        private void PlacementTarget_Disappearing(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // This runs on every IsVisibleChanged, including when the target becomes visible, and
            // each time it hides this window.
            Hide();
        }

        private void PlaceAttachedWindow()
        {
            // r is the primary screen's work-area width in device pixels (Windows Forms) divided
            // by the same width in WPF units. For example, 1920 / 1280 = 1.5 at 150% scaling. Only
            // the primary screen is used to derive it.
            double r = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.WorkArea.Width;
            Debug.WriteLine("Attempt Left: " + Left.ToString() + ", Top: " + Top.ToString());
            // Returns unless the window is loaded, docked, has a visible target and an owner, and
            // is not snapped. It also always returns while aeroRestoring is set.
            if (!(this.IsLoaded && IsDocked && PlacementTarget != null && PlacementTarget.IsVisible && this.Owner != null && AeroSnapState == BKAeroSnapState.None) || aeroRestoring) return;

            Debug.WriteLine("Place at Left: " + Left.ToString() + ", Top: " + Top.ToString());

            try
            {
                // PointToScreen returns device pixels. Those are divided by r below, like the
                // screen bounds, so every value is in WPF units.
                Point p = PlacementTarget.PointToScreen(new Point(0, 0));
                System.Drawing.Point dp = new System.Drawing.Point((int)p.X, (int)p.Y);
                // Screen bounds come from Windows Forms in device pixels and are divided by r,
                // like the target's position, so the off-screen checks below use WPF units.
                System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromPoint(dp).Bounds;
                double W = bounds.Width / r;
                double H = bounds.Height / r;
                double thisOffsetLeft = bounds.Left / r;
                double thisOffsetTop = bounds.Top / r;

                double left = p.X / r;
                double top = p.Y / r;
                // The casts need a FrameworkElement target. Any other UIElement throws into the
                // catch below.
                double width = ((FrameworkElement)PlacementTarget).ActualWidth;
                double height = ((FrameworkElement)PlacementTarget).ActualHeight;
                double h2 = this.ActualHeight;
                double w2 = this.ActualWidth;
                switch (this.Placement)
                {
                    case System.Windows.Controls.Primitives.PlacementMode.Bottom:
                        switch (this.HorizontalAlignment)
                        {
                            case HorizontalAlignment.Left:
                                // For example, with a target at left 100 and width 200: Left = 100
                                // + 100 - 48 = 152, and the pointer sits 40 in from the window's
                                // left edge.
                                Left = left + width / 2 - offsetHorizontally;
                                part_PointerBottom.Margin = new Thickness(marginHorizontally, -pointerHeight, 0, 0);
                                break;
                            case HorizontalAlignment.Right:
                                // For example, with a target at left 1000 and width 200 and a
                                // window 480 wide: Left = 1000 + 100 - 480 + 48 = 668. The right
                                // edge lands at 1148, which is 48 past the target's center at
                                // 1100.
                                Left = left + width / 2 - w2 + offsetHorizontally;
                                part_PointerBottom.Margin = new Thickness(0, -pointerHeight, marginHorizontally, 0);
                                break;
                            case HorizontalAlignment.Center:
                                // Centers the window on the target's center. Stretch falls into
                                // the default branch and behaves the same way.
                                Left = left - w2 / 2 + width / 2;
                                part_PointerBottom.Margin = new Thickness(0, -pointerHeight, 0, 0);
                                break;
                            default:
                                Left = left - w2 / 2 + width / 2;
                                part_PointerBottom.Margin = new Thickness(0, -pointerHeight, 0, 0);
                                break;
                        }
                        // The window's top edge meets the target's bottom edge.
                        Top = top + height;
                        break;
                    case System.Windows.Controls.Primitives.PlacementMode.Top:
                        switch (this.HorizontalAlignment)
                        {
                            case HorizontalAlignment.Left:
                                Left = left + width / 2 - offsetHorizontally;
                                part_PointerTop.Margin = new Thickness(marginHorizontally, 0, 0, -pointerHeight);
                                break;
                            case HorizontalAlignment.Right:
                                Left = left + width / 2 - w2 + offsetHorizontally;
                                part_PointerTop.Margin = new Thickness(0, 0, marginHorizontally, -pointerHeight);
                                break;
                            case HorizontalAlignment.Center:
                                Left = left - w2 / 2 + width / 2;
                                part_PointerTop.Margin = new Thickness(0, 0, 0, -pointerHeight);
                                break;
                            default:
                                Left = left - w2 / 2 + width / 2;
                                part_PointerTop.Margin = new Thickness(0, 0, 0, -pointerHeight);
                                break;
                        }
                        // The window's bottom edge meets the target's top edge, using the window's
                        // ActualHeight.
                        Top = top - h2;
                        break;
                    case System.Windows.Controls.Primitives.PlacementMode.Left:
                        switch (this.VerticalAlignment)
                        {
                            case VerticalAlignment.Top:
                                // Left and Right placement mirror the horizontal cases, using
                                // offsetVertically 40 and marginVertically 32.
                                Top = top + height / 2 - offsetVertically;
                                part_PointerLeft.Margin = new Thickness(0, marginVertically, -pointerHeight, 0);
                                break;
                            case VerticalAlignment.Bottom:
                                Top = top + height / 2 - h2 + offsetVertically;
                                part_PointerLeft.Margin = new Thickness(0, 0, -pointerHeight, marginVertically);
                                break;
                            case VerticalAlignment.Center:
                                Top = top - h2 / 2 + height / 2;
                                part_PointerLeft.Margin = new Thickness(0, 0, -pointerHeight, 0);
                                break;
                            default:
                                Top = top - h2 / 2 + height / 2;
                                part_PointerLeft.Margin = new Thickness(0, 0, -pointerHeight, 0);
                                break;
                        }
                        // The window's right edge meets the target's left edge.
                        Left = left - w2;
                        break;
                    case System.Windows.Controls.Primitives.PlacementMode.Right:
                        switch (this.VerticalAlignment)
                        {
                            case VerticalAlignment.Top:
                                Top = top + height / 2 - offsetVertically;
                                part_PointerRight.Margin = new Thickness(-pointerHeight, marginVertically, 0, 0);
                                break;
                            case VerticalAlignment.Bottom:
                                Top = top + height / 2 - h2 + offsetVertically;
                                part_PointerRight.Margin = new Thickness(-pointerHeight, 0, 0, marginVertically);
                                break;
                            case VerticalAlignment.Center:
                                Top = top - h2 / 2 + height / 2;
                                part_PointerRight.Margin = new Thickness(-pointerHeight, 0, 0, 0);
                                break;
                            default:
                                Top = top - h2 / 2 + height / 2;
                                part_PointerRight.Margin = new Thickness(-pointerHeight, 0, 0, 0);
                                break;
                        }
                        // The window's left edge meets the target's right edge.
                        Left = left + width;
                        break;
                }
                // Offsets relative to the target's screen origin let the checks below compare
                // against 0, W and H.
                double currentOffsetLeft = Left - thisOffsetLeft;
                double currentOffsetTop = Top - thisOffsetTop;
                left = left - thisOffsetLeft;
                top = top - thisOffsetTop;

                // A pass that follows a swap only clears the flag. This keeps placement from
                // flipping back and forth within one chain of calls.
                if (isSwappingPlaces)
                    isSwappingPlaces = false;
                else
                {
                    if (AutoSwapPlacement)
                    {
                        // The window would start above the screen. For example, with H 1080, a
                        // target at top 20 and height 30, and a 240-high window placed on Top, the
                        // window's Top is -220. The space below is 1080 - 20 - 30 = 1030, which is
                        // more than 240, so Placement becomes Bottom. The alignment fallbacks move
                        // one step per pass: Bottom to Center, then Center to Top.
                        if (currentOffsetTop < 0)
                        {
                            if (this.Placement == PlacementMode.Top && H - top - height > h2)
                            {
                                isSwappingPlaces = true;
                                this.Placement = PlacementMode.Bottom;
                            }
                            else if (this.VerticalAlignment == VerticalAlignment.Bottom && H - top - height / 2 > h2 / 2)
                            {
                                isSwappingPlaces = true;
                                this.VerticalAlignment = VerticalAlignment.Center;
                            }
                            else if (this.VerticalAlignment == VerticalAlignment.Center && H - top > h2)
                            {
                                isSwappingPlaces = true;
                                this.VerticalAlignment = VerticalAlignment.Top;
                            }
                        }
                        else if (currentOffsetTop + this.Height > H)
                        {
                            // The window would end below the screen. It flips to Top only when the
                            // space above the target (top) is larger than the window's height. The
                            // alignment fallbacks move from Top to Center, then from Center to
                            // Bottom.
                            if (this.Placement == PlacementMode.Bottom && top > h2)
                            {
                                isSwappingPlaces = true;
                                this.Placement = PlacementMode.Top;
                            }
                            else if (this.VerticalAlignment == VerticalAlignment.Top && top + height / 2 > h2 / 2)
                            {
                                isSwappingPlaces = true;
                                this.VerticalAlignment = VerticalAlignment.Center;
                            }
                            else if (this.VerticalAlignment == VerticalAlignment.Center && top + height > h2)
                            {
                                isSwappingPlaces = true;
                                this.VerticalAlignment = VerticalAlignment.Bottom;
                            }
                        }
                        if (currentOffsetLeft < 0)
                        {
                            // The window would start left of the screen. It moves to the Right
                            // side if the space right of the target fits the window, or else
                            // shifts the horizontal alignment one step from Right toward Left.
                            if (this.Placement == PlacementMode.Left && W - left - width > w2)
                            {
                                isSwappingPlaces = true;
                                this.Placement = PlacementMode.Right;
                            }
                            else if (this.HorizontalAlignment == HorizontalAlignment.Right && W - left - width / 2 > w2 / 2)
                            {
                                isSwappingPlaces = true;
                                this.HorizontalAlignment = HorizontalAlignment.Center;
                            }
                            else if (this.HorizontalAlignment == HorizontalAlignment.Center && W - left > w2)
                            {
                                isSwappingPlaces = true;
                                this.HorizontalAlignment = HorizontalAlignment.Left;
                            }
                        }
                        else if (currentOffsetLeft + this.Width > W)
                        {
                            // The window would end past the right edge. This mirrors the left
                            // check, using the space left of the target (left).
                            if (this.Placement == PlacementMode.Right && left > w2)
                            {
                                isSwappingPlaces = true;
                                this.Placement = PlacementMode.Left;
                            }
                            else if (this.HorizontalAlignment == HorizontalAlignment.Left && left + width / 2 > w2 / 2)
                            {
                                isSwappingPlaces = true;
                                this.HorizontalAlignment = HorizontalAlignment.Center;
                            }
                            else if (this.HorizontalAlignment == HorizontalAlignment.Center && left + width > w2)
                            {
                                isSwappingPlaces = true;
                                this.HorizontalAlignment = HorizontalAlignment.Right;
                            }
                        }
                    }
                }

            }
            catch (Exception x)
            {
                // The exception message is kept in Tag and the window is detached. If Unsubscribe
                // already cleared the target, the second null assignment changes nothing and
                // raises no callback.
                this.Tag = x.Message;
                Unsubscribe();
                PlacementTarget = null;
            }
        }

        private void UpdateResizeBorderThickness()
        {
            // NoResize and CanMinimize expose no edges. When docked, only the edges away from the
            // target and the pointer resize: for example, Bottom placement with Left alignment
            // gives the right and bottom edges. When undocked, every edge resizes. Combinations
            // not listed, such as Stretch or other placement modes, leave ResizeEdges as it was.
            switch (this.ResizeMode)
            {
                case ResizeMode.NoResize:
                case ResizeMode.CanMinimize:
                    CanResize = false;
                    ResizeEdges = BKResizeEdges.None;
                    break;
                case ResizeMode.CanResize:
                case ResizeMode.CanResizeWithGrip:
                    CanResize = true;
                    if (IsDocked)
                    {
                        switch (this.Placement)
                        {
                            case PlacementMode.Bottom:
                                switch (this.HorizontalAlignment)
                                {
                                    case HorizontalAlignment.Left:
                                        ResizeEdges = BKResizeEdges.RightBottom;
                                        break;
                                    case HorizontalAlignment.Right:
                                        ResizeEdges = BKResizeEdges.LeftBottom;
                                        break;
                                    case HorizontalAlignment.Center:
                                        ResizeEdges = BKResizeEdges.LeftRightBottom;
                                        break;
                                }
                                break;
                            case PlacementMode.Left:
                                switch (this.VerticalAlignment)
                                {
                                    case VerticalAlignment.Top:
                                        ResizeEdges = BKResizeEdges.LeftBottom;
                                        break;
                                    case VerticalAlignment.Bottom:
                                        ResizeEdges = BKResizeEdges.LeftTop;
                                        break;
                                    case VerticalAlignment.Center:
                                        ResizeEdges = BKResizeEdges.LeftTopBottom;
                                        break;
                                }
                                break;
                            case PlacementMode.Right:
                                switch (this.VerticalAlignment)
                                {
                                    case VerticalAlignment.Top:
                                        ResizeEdges = BKResizeEdges.RightBottom;
                                        break;
                                    case VerticalAlignment.Bottom:
                                        ResizeEdges = BKResizeEdges.TopRight;
                                        break;
                                    case VerticalAlignment.Center:
                                        ResizeEdges = BKResizeEdges.TopRightBottom;
                                        break;
                                }
                                break;
                            case PlacementMode.Top:
                                switch (this.HorizontalAlignment)
                                {
                                    case HorizontalAlignment.Left:
                                        ResizeEdges = BKResizeEdges.TopRight;
                                        break;
                                    case HorizontalAlignment.Right:
                                        ResizeEdges = BKResizeEdges.LeftTop;
                                        break;
                                    case HorizontalAlignment.Center:
                                        ResizeEdges = BKResizeEdges.LeftTopRight;
                                        break;
                                }
                                break;
                        }
                    }
                    else
                    {
                        ResizeEdges = BKResizeEdges.All;
                    }
                    break;
            }
        }
        #endregion
    }
}
