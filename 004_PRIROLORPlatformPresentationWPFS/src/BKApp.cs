using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles.Utilities;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    /// <summary>
    /// Class handling the application behaviors and the splash screen display.
    /// </summary>
    public static class BKApp
    {
        #region Global constants.

        /// <summary>
        /// Constant value that defines the difference between the window base height and the (client) area under the title bar. When the Chrome
        /// title bar is showing, there are two pixels below it that contain borders and are considered part of it. They are also one pixel each
        /// on the left and right.
        /// </summary>
        internal const double winChromeHeight = 2;

        #endregion

        /// <summary>
        /// A bunch of fields.
        /// </summary>
        private static readonly FieldInfo menuDropAlignmentField;
        /// <summary>
        /// The logo default here is the one the splash screen receives only once the Logo setter
        /// runs.
        /// </summary>
        private static BKLogoBrand themeLogo = BKLogoBrand.CyriRia;
        private static BKThemeMode themeMode = BKThemeMode.Auto;
        private static BKThemeColor themeColor = BKThemeColor.NoThemeUsed;
        private static BKVerticalTextRunDirection runDirection = BKVerticalTextRunDirection.BottomToTop;

        /// <summary>
        /// Private variable <see cref="IsRunningDarkTheme"/>; boolean that determines if we're in Dark mode.
        /// </summary>
        private static bool IsRunningDarkTheme = false;

        /// <summary>
        /// Gets or sets a <see cref="BKAppSettings"/> instance to define application components.
        /// </summary>
        public static BKAppSettings AppSettings { get; set; } = new BKAppSettings();

        /// <summary>
        /// Gets or sets the <see cref="Brush"/> that forms the background of <see cref="BKScreenHeader"/>.
        /// </summary>
        public static Brush HeaderBackground { get; set; } = BKThemeColorBrushes.Default;

        /// <summary>
        /// Private variable <see cref="IsActive"/>; physical application status.
        /// </summary>
        internal static bool IsActive { get; set; } = true;

        /// <summary>
        /// Gets or sets a <see cref="bool"/> value to indicate the busy state.
        /// </summary>
        public static bool IsBusy { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether window header elements (<see cref="BKScreenHeader"/> for <see cref="BKWindow"/>, <see cref="BKDialogBackstage"/> for <see cref="BKDialog"/>)
        /// must use inverted colors.
        /// </summary>
        internal static bool ShowWindowHeaderElementsInverted { get; set; } = true;

        /// <summary>
        /// Gets or sets the <see cref="SplitterSize"/> that is defining the style used. 
        /// </summary>
        public static BKSplitterSize SplitterSize { get; set; } = BKSplitterSize.Thin;

        /// <summary>
        /// Initializes static members.
        /// </summary>
        static BKApp()
        {
            // Store the MenuDropAlignment field.
            menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
            // This fires only in debug builds. In release a missing field leaves
            // menuDropAlignmentField null, and EnsureStandardPopupAlignment then does nothing.
            Debug.Assert(menuDropAlignmentField != null);
            // This is applied once while the type initialises, so popups opened before any system
            // setting changes already drop left-aligned.
            EnsureStandardPopupAlignment();

            // Setup the `Activated` and `Deactivated` events to check modality.
            var app = System.Windows.Application.Current;
            // Application.Current is null when no WPF Application exists yet. In that case
            // activation changes never trigger CheckModality.
            if (app != null)
            {
                // These handlers are static and never removed, so they stay attached for the life
                // of the Application.
                app.Activated += Current_Activated;
                app.Deactivated += Current_Deactivated;
            }

            // Ensure that we're immune.
            SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;
        }

        /// <summary>
        /// Gets or sets a value that indicates the <see cref="BKVerticalTextRunDirection"/> for the application.
        /// </summary>
        public static BKVerticalTextRunDirection VerticalTextRunDirection
        {
            // This holds the last value set, which is not necessarily
            // AppSettings.VerticalTextRunDirection. The two are stored separately.
            get { return runDirection; }
            set 
            { 
                // Only windows open now receive the new direction. This needs Application.Current
                // and the UI thread, because it walks Application.Current.Windows.
                runDirection = value;
                foreach (var win in System.Windows.Application.Current.Windows)
                {
                    if (win is BKWindowBase window) window.VerticalTextRunDirection = runDirection;
                }
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="BKThemeMode"/> that is applied to controls and windows.
        /// </summary>
        public static BKThemeMode ThemeMode
        {
            get { return themeMode; }
            set
            {
                // The dark flag is recomputed whatever theme colour is in use, NoThemeUsed included.
                {
                    if (value == BKThemeMode.Auto)
                    {
                        try
                        {
                            // AppsUseLightTheme is 0 for dark and 1 for light. A missing value
                            // gives -1, which is treated as light. If the key itself is missing,
                            // GetValue returns null and the cast throws. The empty catch then
                            // leaves the dark flag unchanged.
                            var regvalue = (int)Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Themes\Personalize", @"AppsUseLightTheme", -1);
                            switch (regvalue)
                            {
                                case 0:
                                    IsRunningDarkTheme = true;
                                    break;
                                case 1:
                                    IsRunningDarkTheme = false;
                                    break;
                                default:
                                    IsRunningDarkTheme = false;
                                    break;
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        IsRunningDarkTheme = value == BKThemeMode.Dark ? true : false;
                    }
                }

                // Both the mode and the dark flag are settled before the windows are updated, so
                // every window receives a consistent pair.
                themeMode = value;
                foreach (var win in System.Windows.Application.Current.Windows)
                {
                    if (win is BKWindowBase)
                    {
                        // Comparing first means a window whose values already match is not
                        // assigned again.
                        if (((BKWindowBase)win).ThemeMode != value) ((BKWindowBase)win).ThemeMode = themeMode;
                        if (((BKWindowBase)win).IsUsingDarkMode != IsRunningDarkTheme) ((BKWindowBase)win).IsUsingDarkMode = IsRunningDarkTheme;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a the <see cref="BKThemeColor"/> that is applied to controls and windows.
        /// </summary>
        public static BKThemeColor ThemeColor
        {
            get { return themeColor; }
            // Setting the colour does not recompute dark mode.
            set { themeColor = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="BKLogoBrand"/> to use.
        /// </summary>
        public static BKLogoBrand Logo
        {
            get { return themeLogo; }
            set
            {
                themeLogo = value; 
                // The splash screen gets the logo as well, so a splash shown before any window
                // uses the same brand.
                BKSplashScreen.LogoBrand = value;
                foreach (var win in System.Windows.Application.Current.Windows)
                {
                    if (win is BKWindowBase)
                    {
                        ((BKWindowBase)win).Logo = themeLogo;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the application in running in Dark Mode.
        /// </summary>
        public static bool IsInDarkMode => IsRunningDarkTheme;

        /// <summary>
        /// Checks modality for all windows.
        /// </summary>
        /// <param name="sender">Source which triggered the call.</param>
        /// <param name="e">EventArgs that accompanies the event.</param>
        internal static void CheckModality(object sender, EventArgs e)
        {
            // Any sender that is not a BKWindow, including the Application itself, takes the outer
            // else branch.
            var win = sender is BKWindow ? sender as BKWindow : null;
            BKWindow modalWin;
            Window activeWin;
            bool hasModal;

            if (win != null)
            {
                // A modal window that triggers the check is itself the window to keep active.
                if (win.IsModal)
                {
                    hasModal = true;
                    activeWin = win;
                }
                else
                {
                    // A window that cannot be blocked stays active even when a modal window exists
                    // elsewhere.
                    if (!win.CanBeBlocked)
                    {
                        activeWin = win;
                        hasModal = CurrentModalWindow() == null ? false : true;
                    }
                    else
                    {
                        // A window that can be blocked gives focus to the current modal window, if
                        // there is one.
                        modalWin = CurrentModalWindow();
                        hasModal = modalWin == null ? false : true;
                        activeWin = hasModal ? modalWin : win;
                    }
                }
            }
            else
            {
                if (sender is Window anywin)
                {
                    activeWin = anywin;
                    hasModal = CurrentModalWindow() == null ? false : true;
                }
                else
                {
                    // This branch is taken for activation events from the Application. Focus goes
                    // to the modal window, or nowhere when none exists.
                    modalWin = CurrentModalWindow();
                    hasModal = modalWin == null ? false : true;
                    activeWin = hasModal ? modalWin : null;
                }
            }

            // The window is activated only while the application is active, so focus is not taken
            // back from another program. A window that is already active is skipped.
            if (activeWin != null && IsActive && !activeWin.IsActive)
            {
                activeWin.Activate();
            }

            // Every window that can be blocked is told whether a modal window is currently
            // blocking it.
            foreach (var window in System.Windows.Application.Current.Windows)
            {
                if (window is BKWindow win2)
                {
                    // Non-modal windows and modal windows that own other windows get the flag.
                    // Modal windows that own nothing reach only the BKAttachedWindow branch.
                    if (win2.CanBeBlocked)
                        if (!win2.IsModal || IsOwner(win2))
                            win2.HasModalOwnedWindow = hasModal;
                        else if (window is BKAttachedWindow win3 && win3.CanBeBlocked)
                            win3.HasModalOwnedWindow = hasModal;
                }
            }
        }

        /// <summary>
        /// Finds the <see cref="CurrentModalWindow"/> in the application.
        /// </summary>
        /// <returns><see cref="BKWindow"/> instance that is currently modal.</returns>
        private static BKWindow CurrentModalWindow()
        {
            foreach (var win in System.Windows.Application.Current.Windows)
            {
                // A modal window that owns no windows is the innermost dialog of a nested chain.
                // The first match in Application.Current.Windows order is the one returned.
                if (win is BKWindow win2 && win2.IsVisible && win2.IsModal && !win2.IsClosing && win2.OwnedWindows.Count == 0) return win2;
            }

            return null;
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="Window"/> contains child windows.
        /// </summary>
        /// <param name="win"><see cref="Window"/> to check.</param>
        /// <returns><see langword="true"/> if the Window contains child windows; otherwise <see langword="false"/>.</returns>
        private static bool IsOwner(Window win)
        {
            return win.OwnedWindows.Count > 0;
        }

        #region Event handlers

        /// <summary>
        /// Event handler that is fired when the application has activated.
        /// </summary>
        /// <param name="sender">Source which triggered the call.</param>
        /// <param name="e">EventArgs for this event.</param>
        private static void Current_Activated(object sender, EventArgs e)
        {
            IsActive = true;
            // Passing the Application as sender sends this through the last branch of
            // CheckModality.
            CheckModality(System.Windows.Application.Current, new EventArgs());
        }

        /// <summary>
        /// Event handler that is fired when the application has deactivated.
        /// </summary>
        /// <param name="sender">Source which triggered the call.</param>
        /// <param name="e">EventArgs for this event.</param>
        private static void Current_Deactivated(object sender, EventArgs e)
        {
            // IsActive is cleared before the check, so no window is activated while the
            // application is in the background.
            IsActive = false;
            CheckModality(System.Windows.Application.Current, new EventArgs());
        }

        /// <summary>
        /// Event handler that is fired when a static system property has changed.
        /// </summary>
        /// <param name="sender">Source which triggered the call.</param>
        /// <param name="e">EventArgs that accompanies the event.</param>
        private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any static system parameter change re-applies the override, because the system can
            // switch menus back to right-aligned at run time.
            EnsureStandardPopupAlignment();
        }

        /// <summary>
        /// Ensures that the standard alignment for popups takes place.
        /// </summary>
        private static void EnsureStandardPopupAlignment()
        {
            // Force left-aligned menu drops when the system is set to right-aligned ones.
            if (SystemParameters.MenuDropAlignment && menuDropAlignmentField != null)
                menuDropAlignmentField.SetValue(null, false);
        }

        #endregion
    }
}
