using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles.Win32;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Windows.Controls.Primitives;
using System.Runtime.ExceptionServices;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
  /// <summary>
  ///   Description of Window.
  /// </summary>
  public class BKWindow : BKWindowBase {
    /// <summary>
    /// This field is static, so it is shared by every BKWindow. Toggling full screen on one window
    /// affects what another window restores to.
    /// </summary>
    private static bool wasMaximized = false;

    #region DependencyProperties
    public static readonly DependencyProperty CanCloseProperty =
      DependencyProperty.Register("CanClose",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(true));
    public static readonly DependencyProperty HasStatusBarProperty =
      DependencyProperty.Register("HasStatusBar",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(false));
    public static readonly DependencyProperty HasTabsProperty =
      DependencyProperty.Register("HasTabs",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(false));
    public static readonly DependencyProperty HasTitleBarProperty =
      DependencyProperty.Register("HasTitleBar",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(true));
    public static readonly DependencyProperty InterceptCloseButtonActionProperty =
      DependencyProperty.Register("InterceptCloseButtonAction",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(false));
    public static readonly DependencyProperty IsFullScreenProperty =
      DependencyProperty.Register("IsFullScreen",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(false, OnIsFullScreenChanged));
    public static readonly DependencyProperty IsModalProperty =
      DependencyProperty.Register("IsModal",
        typeof(bool), typeof(BKWindow),
        new PropertyMetadata(false));
    public static readonly DependencyProperty LogoPlacementProperty =
      DependencyProperty.Register("LogoPlacement",
        typeof(BKLogoPlacement), typeof(BKWindow),
        new PropertyMetadata(BKLogoPlacement.Right));
    public static readonly DependencyProperty StatusBarProperty =
      DependencyProperty.Register("StatusBar",
        typeof(object), typeof(BKWindow),
        new PropertyMetadata(null));
    // Note that we need to override the Height and Width properties
    static BKWindow() {
      // The default size is 640 x 480. Width and height changes are hooked so the restore size is
      // persisted.
      FrameworkElement.WidthProperty.OverrideMetadata(typeof(BKWindow),
         new FrameworkPropertyMetadata(640.0, OnWidthPropertyChanged));
      FrameworkElement.HeightProperty.OverrideMetadata(typeof(BKWindow),
         new FrameworkPropertyMetadata(480.0, OnHeightPropertyChanged));
      // Adding Window state persist logic
      Window.WindowStateProperty.OverrideMetadata(typeof(BKWindow),
         new FrameworkPropertyMetadata(WindowState.Normal, OnWindowStatePropertyChanged));
      // Adding Window resize mode persist logic
      Window.ResizeModeProperty.OverrideMetadata(typeof(BKWindow),
         new FrameworkPropertyMetadata(ResizeMode.CanResize, OnResizeModePropertyChanged));

      // Points the default style at the BKWindow type, so the theme template for BKWindow is used
      // in place of the plain Window template.
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(BKWindow), new FrameworkPropertyMetadata(typeof(BKWindow)));
    }
    public bool CanClose {
      get { return (bool)GetValue(CanCloseProperty); }
      set { SetValue(CanCloseProperty, value); }
    }
    public bool HasStatusBar {
      get { return (bool)GetValue(HasStatusBarProperty); }
      set { SetValue(HasStatusBarProperty, value); }
    }
    public bool HasTabs {
      get { return (bool)GetValue(HasTabsProperty); }
      set { SetValue(HasTabsProperty, value); }
    }
    public bool HasTitleBar {
      get { return (bool)GetValue(HasTitleBarProperty); }
      set { SetValue(HasTitleBarProperty, value); }
    }
    public bool InterceptCloseButtonAction {
      get { return (bool)GetValue(InterceptCloseButtonActionProperty); }
      set { SetValue(InterceptCloseButtonActionProperty, value); }
    }
    private static void OnIsFullScreenChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
      if (obj != null) {
        var window = (BKWindow)obj;
        var isFullScreen = (bool)args.NewValue;
        // Entering full screen on a window that is already maximized records that fact. Leaving
        // full screen later then keeps it maximized instead of restoring it to Normal.
        if (isFullScreen && window.WindowState == WindowState.Maximized) {
          wasMaximized = true;
        } else if (isFullScreen) {
          wasMaximized = false;
          window.WindowState = WindowState.Maximized;
        } else if (!isFullScreen && wasMaximized == false) {
          window.WindowState = WindowState.Normal;
        }
      }
    }
    public bool IsFullScreen {
      get { return (bool)GetValue(IsFullScreenProperty); }
      set { SetValue(IsFullScreenProperty, value); }
    }
    public bool IsModal {
      internal set { SetValue(IsModalProperty, value); }
      get { return (bool)GetValue(IsModalProperty); }
    }
    public BKLogoPlacement LogoPlacement {
      get { return (BKLogoPlacement)GetValue(LogoPlacementProperty); }
      set { SetValue(LogoPlacementProperty, value); }
    }
    public object StatusBar {
      get { return GetValue(StatusBarProperty); }
      set { SetValue(StatusBarProperty, value); }
    }
    #endregion


    /// <remarks>
    /// Should only be used from within this class
    /// </remarks>
    readonly bool m_perMonitorEnabled = false;

    protected IntPtr Handle {
      get { return (m_source == null ? IntPtr.Zero : m_source.Handle); }
    }

    #region event handlers and snapping logic
    [CLSCompliant(false)]
    public void OnSystemCommandCloseWindow(object sender, ExecutedRoutedEventArgs e) {
      IsModal = false;
      RaiseEvent(new RoutedEventArgs(CloseButtonClickEvent, sender));
      // CloseButtonClickEvent is always raised. The window only closes by itself when
      // InterceptCloseButtonAction is false; otherwise the handler decides.
      if(!InterceptCloseButtonAction) SystemCommands.CloseWindow(this);
      e.Handled = false;
    }

    [CLSCompliant(false)]
    public void OnSystemCommandMaximizeWindow(object sender, ExecutedRoutedEventArgs e) {
      SystemCommands.MaximizeWindow(this);
    }
    [CLSCompliant(false)]
    public void OnSystemCommandMinimizeWindow(object sender, ExecutedRoutedEventArgs e) {
      SystemCommands.MinimizeWindow(this);
    }
    [CLSCompliant(false)]
    public void OnSystemCommandRestoreWindow(object sender, ExecutedRoutedEventArgs e) {
      SystemCommands.RestoreWindow(this);
    }
    [CLSCompliant(false)]
    public void OnSystemCommandShowSystemMenu(object sender, ExecutedRoutedEventArgs e) {
      var ncgap = SystemParameters.WindowNonClientFrameThickness;
      // The system menu opens just inside the non-client frame, not at the window's outer corner.
      SystemCommands.ShowSystemMenu(this, new Point(Left + ncgap.Left, Top + ncgap.Top));
    }

    private static void OnHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args) {
      var window = d as BKWindow;
      // Size changes made while moving to another screen are not persisted. The RestoreBounds size
      // is stored, so a maximized window keeps its normal size.
      if (window != null && !window.IsMovingWindowToScreen) {
        if (window.PersistedHeight != window.RestoreBounds.Height) window.PersistedHeight = window.RestoreBounds.Height;
      }
    }

    private static void OnResizeModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
      var myWindow = (BKWindow)d;

      if (myWindow != null) {
        // Only CanResize and CanResizeWithGrip allow resizing. NoResize and CanMinimize both turn
        // it off.
        switch ((ResizeMode)e.NewValue) {
          case ResizeMode.NoResize:
          case ResizeMode.CanMinimize: {
              myWindow.CanResize = false;
              break;
            }

          case ResizeMode.CanResize:
          case ResizeMode.CanResizeWithGrip: {
              myWindow.CanResize = true;
              break;
            }
        }
      }
    }

    private static void OnWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args) {
      var window = d as BKWindow;
      if (window != null && !window.IsMovingWindowToScreen) {
        if (window.PersistedWidth != window.RestoreBounds.Width) window.PersistedWidth = window.RestoreBounds.Width;
      }
    }

    private static void OnWindowStatePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs args) {
      var window = d as BKWindow;
      if (window != null) {
        window.CheckSnapping();
        if (args.NewValue is WindowState) {
          var state = (WindowState)args.NewValue;
          // The Minimized state is never persisted, so the window reopens either Normal or
          // Maximized.
          if (state != WindowState.Minimized) window.PersistedState = state;
        }
        // This marks the start of a maximize that WM_GETMINMAXINFO has not yet seen. It is skipped
        // after a minimize taken from the maximized state.
        if (!window.IsMaximizing && !window.IsMinMaxed &&
                (WindowState)args.NewValue == WindowState.Maximized) {
          window.IsMaximizing = true;
        }
      }
    }
    #endregion

    #region Override
    public override void OnApplyTemplate() {
      base.OnApplyTemplate();
    }
    #endregion

    #region WindowBase
    public BKWindow() {
      try {
        CommandBinding cb1 = new CommandBinding(SystemCommands.MinimizeWindowCommand, OnSystemCommandMinimizeWindow);
        CommandBinding cb2 = new CommandBinding(SystemCommands.MaximizeWindowCommand, OnSystemCommandMaximizeWindow);
        CommandBinding cb3 = new CommandBinding(SystemCommands.RestoreWindowCommand, OnSystemCommandRestoreWindow);
        CommandBinding cb4 = new CommandBinding(SystemCommands.CloseWindowCommand, OnSystemCommandCloseWindow);
        CommandBindings.Add(cb1);
        CommandBindings.Add(cb2);
        CommandBindings.Add(cb3);
        CommandBindings.Add(cb4);
        // ResizeMode may not raise its change callback when it keeps its default value, so
        // CanResize is set here from the starting value.
        switch (ResizeMode) {
          case ResizeMode.NoResize:
          case ResizeMode.CanMinimize: {
              CanResize = false;
              break;
            }

          case ResizeMode.CanResize:
          case ResizeMode.CanResizeWithGrip: {
              CanResize = true;
              break;
            }
        }
        ThemeMode = PRIROLOR.Platform.Presentation.WPFStyles.BKApp.ThemeMode;
        ThemeColor = PRIROLOR.Platform.Presentation.WPFStyles.BKApp.ThemeColor;
        IsUsingDarkMode = BKApp.IsInDarkMode;
      } catch (Exception ex) {
        Debug.Fail(ex.Message);
        ExceptionDispatchInfo.Capture(ex).Throw();
        throw;
      }
    }

    /// <summary>
    ///   When the target window (this one) is Disposed, clean up our stuff
    /// </summary>
    protected override void OnClosed(EventArgs e) {
      try {
        base.OnClosed(e);
        CommandBindings.Clear();
        if (m_source != null) {
          m_source.RemoveHook(WndProc);
          m_source.Dispose();
          m_source = null;
        }
      } catch (System.NullReferenceException ex) {
        // The tear-off null reference on shut down is only logged, so that closing the application
        // is not stopped. Any other exception is rethrown.
        Debug.WriteLine("Null reference on dispose for tear-off windows that are still open on shut down. Happens when windows have been part of a tear-off, where the main window has been touched/moved while the windows were floating. So there is some link to modal and owned window handling (it seems) but no clue yet why this happens.");
        Debug.WriteLine(ex.Message);
      } catch (Exception ex) {
        Debug.Fail(ex.Message);
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    }

    /// <summary>
    ///   When the target window (this one) is closing, activate the owner unless it is closing as well
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
      BKWindowBase bkow = Owner as BKWindowBase;
      // The owner is activated so focus goes back to it, but not when the owner is closing as
      // well.
      if (bkow != null && !bkow.IsClosing) Owner.Activate();
      base.OnClosing(e);
    }

    private double m_currentDPI;
    private double m_wpfDPI;
    private double m_scaleFactor;
    private HwndSource m_source;
    private int recentWMCommand = 0;
    public new bool? ShowDialog() {
      IsModal = true;
      // A modal dialog with no owner is given the main window as owner, but never itself, because
      // a window cannot own itself.
      if (Owner == null) {
        var w = Application.Current?.MainWindow;
        if (w != null && !ReferenceEquals(w, this)) {
          Owner = w;
        }
      }
      return base.ShowDialog();
    }
    private void UpdateLayoutTransform(double scaleFactor) {
      // For some reason the Layout Transform property does not track
      // the values of the content of the window. It just keeps the
      // scale factor. So we copy those values into a new class instance
      // For more information, look at: CFV 11.0 DXHelp "Using the FixedSizeFloatingWindowsHostDPIAware Property to sync WPF and Win32 dimensions"
      try {
        if (m_perMonitorEnabled) {
          Visual child = GetVisualChild(0);
          // This tests the stored field m_scaleFactor, not the scaleFactor parameter. A factor of
          // exactly 1 removes the transform.
          if (Math.Abs(m_scaleFactor - 1.0) >= Double.Epsilon) {
            ScaleTransform st = new ScaleTransform(scaleFactor, scaleFactor);
            child.SetValue(FrameworkElement.LayoutTransformProperty, st);
          } else {
            child.SetValue(FrameworkElement.LayoutTransformProperty, null);
          }
        }
      } catch (Exception ex) {
        Debug.Fail(ex.Message);
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    }
    protected override void OnSourceInitialized(EventArgs e) {
      try {
        base.OnSourceInitialized(e);
        m_source = (HwndSource)PresentationSource.FromVisual(this);
        m_source.AddHook(WndProc);
        if (m_perMonitorEnabled) {
          // The WPF DPI is 96 times the device scale. For example, a device scale of 1.5 gives
          // 144, and a window DPI of 192 then gives a factor of 192 / 144 ≈ 1.33.
          m_wpfDPI = 96.0 * m_source.CompositionTarget.TransformToDevice.M11;
          m_currentDPI = Win32API.GetDpiForWindow(m_source.Handle);
          m_scaleFactor = m_currentDPI / m_wpfDPI;
          Width = Width * m_scaleFactor;
          Height = Height * m_scaleFactor;
          UpdateLayoutTransform(m_scaleFactor);
        }

        // initial screen actions: determine which screen we're currently on and
        // check for normal placement. This is *before* DataContext is properly set
        // so we can't use placement info here (it gets handled in the view model
        // constructor)
        System.Drawing.Rectangle target = new System.Drawing.Rectangle((int)Left, (int)Top, (int)Width, (int)Height);
        // WM_GETMINMAXINFO is skipped while CurrentScreen is null, so it is resolved here once the
        // handle exists.
        if (CurrentScreen == null) CurrentScreen = BKScreen.GetScreenFrom(this);
        if (CurrentScreen != null && !IsMovingWindowToScreen) {
          // only make sure we're on the same screen when we've got a real screen
          // reference and we're not actively moving the window to a new screen
          if (CurrentScreen.WorkingArea.Width >= Width && CurrentScreen.WorkingArea.Height >= Height) {
            // if our target window fits on the current screen, verify that we
            // aren't overlapping outside of the boundaries and repair the
            // coordinates if need be. Don't check for full screenedness if we've
            // got more pixels available
            if (Left - CurrentScreen.WorkingArea.X < 0) Left = CurrentScreen.WorkingArea.X;
            else if ((Left + Width) - (CurrentScreen.WorkingArea.X + CurrentScreen.WorkingArea.Width) > 0) Left = CurrentScreen.WorkingArea.X + CurrentScreen.WorkingArea.Width - Width;
            if (Top - CurrentScreen.WorkingArea.Y < 0) Top = CurrentScreen.WorkingArea.Y;
            else if (Top + Height - (CurrentScreen.WorkingArea.Y + CurrentScreen.WorkingArea.Height) > 0) Top = CurrentScreen.WorkingArea.Y + CurrentScreen.WorkingArea.Height - Height;
          } else {
            // the target window does not fit on the current screen, resize it
            // to be 80% of the current screen size and position it near the
            // top-left corner of the current screen
            Left = CurrentScreen.WorkingArea.X + 0.1 * CurrentScreen.WorkingArea.Width;
            Top = CurrentScreen.WorkingArea.Y + 0.1 * CurrentScreen.WorkingArea.Height;
            Width = 0.8 * CurrentScreen.WorkingArea.Width;
            Height = 0.8 * CurrentScreen.WorkingArea.Height;
          }
        }
      } catch (Exception ex) {
        Debug.Fail(ex.Message);
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg,
        IntPtr wParam, IntPtr lParam, ref bool handled) {
      // While moving the window to another screen, every message is passed on untouched so the
      // move is not fought.
      if (IsMovingWindowToScreen) return IntPtr.Zero;
      try {
        switch (msg) {
          // Window is being maximized (WM_GETMINMAXINFO)
          case 0x0024: {
              if (CurrentScreen == null) {
                break;
              }
              CurrentScreen = PRIROLOR.Platform.Presentation.WPFStyles.BKScreen.GetScreenFrom(this);
              
              
              Win32API.MINMAXINFO info = (Win32API.MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(Win32API.MINMAXINFO));
              // we don't care about pt_MinTrackSize (this would just define our minimum size; we could
              // set those parameters as our minwidth / minheight but really it doesn't matter)
              // and PtReserved, which is unknown
              SizeInfo = "XPos " + info.ptMaxPosition.X.ToString() +
                ", YPos " + info.ptMaxPosition.Y.ToString() +
                "\nMxW " + info.ptMaxSize.X.ToString() +
                ", MxH " + info.ptMaxSize.Y.ToString() +
                "\nMnTX " + info.ptMinTrackSize.X.ToString() +
                ", MnTY " + info.ptMinTrackSize.Y.ToString() +
                "\nMxTX " + info.ptMaxTrackSize.X.ToString() +
                ", MxTY " + info.ptMaxTrackSize.Y.ToString();

              // we iterated a lot to eventually come up with these values. They might seem illogical but
              // since we're relying on the user32 defaults this approach works
              info.ptMaxPosition.X = (int)(CurrentScreen.WorkingArea.X - CurrentScreen.DeviceBounds.X);    // offset our left value with the screen it's on (== difference between our pixel space and the device space
              info.ptMaxPosition.Y = (int)(CurrentScreen.WorkingArea.Y - CurrentScreen.DeviceBounds.Y);    // offset our top value with the screen it's on (== difference between our pixel space and the device space
              info.ptMaxSize.X = (int)CurrentScreen.WorkingArea.Width;                                                 // give us the save way Width
              info.ptMaxSize.Y = (int)CurrentScreen.WorkingArea.Height;                                                 // give us the save way Height

              // The track size is only widened while a maximize is under way, or after a minimize
              // taken from the maximized state. Widening it at other times changes where Windows
              // places the window.
              if (Win32API.IsZoomed(hwnd) && (IsMaximizing || IsMinMaxed)) {
                // we're starting a maximize function, so temporarily allow to break the window boundaries
                // we can't do this outside of the IsMaximizing flags, because this would result Windows
                // placing our window at the position of the window pre-maximize.
                // this is likely a bug in windows since the docs claim ptMaxSize would be the only magic needed
                info.ptMaxTrackSize.X = (int)CurrentScreen.WorkingArea.Width;
                info.ptMaxTrackSize.Y = (int)CurrentScreen.WorkingArea.Height;
                SizeInfo = "XPos " + info.ptMaxPosition.X.ToString() +
                ", YPos " + info.ptMaxPosition.Y.ToString() +
                "\nMxW " + info.ptMaxSize.X.ToString() +
                ", MxH " + info.ptMaxSize.Y.ToString() +
                "\nMnTX " + info.ptMinTrackSize.X.ToString() +
                ", MnTY " + info.ptMinTrackSize.Y.ToString() +
                "\nMxTX " + info.ptMaxTrackSize.X.ToString() +
                ", MxTY " + info.ptMaxTrackSize.Y.ToString();

                //just make sure to clear the flags again afterwards; this flip-flop behaviour is necessary
                // since we need to unlock ismaximizing at the response to WM_SYSCOMMAND/SC_MAXIMIZE, if we
                // would unlock both flags, then minmaxed will be true and that would force untangling our
                // window again, because it starts to abide the minmax restriction again...
                IsMinMaxed = false;
              } else if (recentWMCommand == 0xF010) {
                // to make sure we can maximize windows if we've triggered the command via the window titlebar or other sources
                info.ptMaxTrackSize.X = (int)CurrentScreen.WorkingArea.Width;
                info.ptMaxTrackSize.Y = (int)CurrentScreen.WorkingArea.Height;
                SizeInfo = "XPos " + info.ptMaxPosition.X.ToString() +
                ", YPos " + info.ptMaxPosition.Y.ToString() +
                "\nMxW " + info.ptMaxSize.X.ToString() +
                ", MxH " + info.ptMaxSize.Y.ToString() +
                "\nMnTX " + info.ptMinTrackSize.X.ToString() +
                ", MnTY " + info.ptMinTrackSize.Y.ToString() +
                "\nMxTX " + info.ptMaxTrackSize.X.ToString() +
                ", MxTY " + info.ptMaxTrackSize.Y.ToString();
              }
              // business as usual: marshal back the data structure
              Marshal.StructureToPtr(info, lParam, true);
              break;
            }
          // WM_SYSCOMMAND
          case 0x0112: {
              // The low four bits of the SC_ value are used by the system, so they are masked off
              // before the command is compared.
              int command = wParam.ToInt32() & 0xFFF0;
              switch (command) {
                // SC_MAXIMIZE
                case 0xF030: {
                    // Setting handled stops the maximize from reaching the default window
                    // procedure, which is how CanMaximize is enforced.
                    if (!CanMaximize) {
                      handled = true;
                    } else {
                      IsMaximized = true;
                      IsMaximizing = true;
                    }
                    break;
                  }
                // SC_MINIMIZE
                case 0xF020: {
                    if (!CanMinimize) {
                      handled = true;
                    } else {
                      IsMinimized = true;
                      // This remembers that the minimize was taken from the maximized state, so
                      // that the next WM_GETMINMAXINFO allows the full size again.
                      if (IsMaximized) IsMinMaxed = true;
                    }
                    break;
                  }
                // SC_RESTORE
                case 0xF120: {
                    if (IsMinimized) {
                      IsMinimized = false;
                    } else if (IsMaximized) {
                      IsMaximized = false;
                    }
                    break;
                  }
                // SC_MOVE
                case 0xF010: {
                    recentWMCommand = 0xF010;
                    break;
                  }
                // SC_SIZE
                case 0xF000: {
                    recentWMCommand = 0xF000;
                    break;
                  }
                default: {
                    Debug.WriteLine(command.ToString());
                    break;
                  }
              }
              break;
            }
          // WM_WINDOWPOSCHANGING
          case 0x0046: {
              // Position persistence is skipped while the window is minimized from a maximized
              // state, because the coordinates then do not describe the restored window.
              if (!IsMinMaxed) {
                // if we're on a screen that's different from the one we know, roll back
                // to the implicit default value, we don't want attempt to 'restore' the previous coordinates
                // if we're no longer on that screen
                CurrentScreen = BKScreen.GetScreenFrom(this);
                if (CurrentScreen != null) {
                  // The && binds more tightly than the ||, so a new screen replaces
                  // PersistedScreen only when both its device name and its bounds differ, or when
                  // no screen is stored yet.
                  if (PersistedScreen == null || CurrentScreen.DeviceName != PersistedScreen.DeviceName && CurrentScreen.DeviceBounds != PersistedScreen.DeviceBounds) PersistedScreen = CurrentScreen;
                  // The position is stored relative to the screen origin. For example, Left = 2020
                  // on a screen at 1920 is stored as 100.
                  if (IsLoaded && PersistedScreen != null &&
                    PersistedLeft != (Left - PersistedScreen.DeviceBounds.Left)) {
                    PersistedLeft = Left - PersistedScreen.DeviceBounds.Left;
                  }
                  if (IsLoaded && PersistedScreen != null &&
                    PersistedTop != (Top - PersistedScreen.DeviceBounds.Top)) {
                    PersistedTop = Top - PersistedScreen.DeviceBounds.Top;
                  }
                  // A window that lies completely outside the stored screen has its persisted
                  // offset reset to 0, so it is not restored off-screen.
                  if (Left > (PersistedScreen.DeviceBounds.Left + PersistedScreen.DeviceBounds.Width) ||
                    (Left + Width) < PersistedScreen.DeviceBounds.Left) {
                    PersistedLeft = 0;
                  }
                  if (Top > (PersistedScreen.DeviceBounds.Top + PersistedScreen.DeviceBounds.Height) ||
                    (Top + Height) < PersistedScreen.DeviceBounds.Top) {
                    PersistedTop = 0;
                  }
                }
              }
              break;
            }
          // Window responds after being (un)maximized (WM_SIZE)
          case 0x0005: {
              // The client width is the low word and the height is the high word. For example,
              // 0x01E00280 gives 640 x 480.
              wmWidth = ((int)lParam & 0xFFFF); //loword
              wmHeight = ((int)lParam >> 16);   //hiword
              CheckSnapping();
              break;
            }
        }
        return IntPtr.Zero;
      } catch (Exception ex) {
        Debug.Fail(ex.Message);
        ExceptionDispatchInfo.Capture(ex).Throw();
        throw;
      }
    }
    #endregion
  }
}
