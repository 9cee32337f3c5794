using System;
using System.Windows;
using System.Windows.Media;
using PRIROLOR.Platform.Presentation.WPFStyles.Views;

namespace PRIROLOR.Platform.Presentation.WPFStyles {
  /// <summary>
  /// Holds at most one splash dialog at a time; every member checks for null first, so calls made
  /// before Show or after Close do nothing (Progress then reads as 0).
  /// </summary>
  public static class BKSplashScreen {
    internal static SplashScreenDialog dlg;

    /// <summary>
    /// Shows a splash screen window that has no animation or progress bar.
    /// </summary>
    /// <param name="image">An ImageSource that represents the background image of your splash screen.</param>
    public static void Show(ImageSource image) {
      BKSplashScreen.Show(image, false, "", "", "", false, null);
    }

    /// <summary>
    /// Shows a splash screen window that is either static or includes a progress bar.
    /// </summary>
    /// <param name="image">An ImageSource that represents the background image of your splash screen.</param>
    /// <param name="showProgressBar">Flag indicating if a progress bar should be displayed.</param>
    public static void Show(ImageSource image, bool showProgressBar) {
      BKSplashScreen.Show(image, showProgressBar, "", "", "", false, null);
    }

    /// <summary>
    /// Shows a splash screen window that is either static or includes a progress bar.
    /// </summary>
    /// <param name="image">An ImageSource that represents the background image of your splash screen.</param>
    /// <param name="showProgressBar">Flag indicating if a progress bar should be displayed.</param>
    /// <param name="title">A string indicating the title that is shown in the Title Bar</param>
    /// <param name="subtitle">A string indicating the subtitle text that is shown underneath the main title</param>
    /// <param name="initialProgressInfo">A string indicating any progress information that should be displayed underneath the progress bar</param>
    public static void Show(ImageSource image, bool showProgressBar, string title, string subtitle, string initialProgressInfo) {
      Show(image, showProgressBar, title, subtitle, initialProgressInfo, true, null);
    }

    /// <summary>
    /// Shows a splash screen window that is either static or includes a progress bar.
    /// </summary>
    /// <param name="image">An ImageSource that represents the background image of your splash screen.</param>
    /// <param name="showProgressBar">Flag indicating if a progress bar should be displayed.</param>
    /// <param name="title">A string indicating the title that is shown in the Title Bar</param>
    /// <param name="subtitle">A string indicating the subtitle text that is shown underneath the main title</param>
    /// <param name="initialProgressInfo">A string indicating any progress information that should be displayed underneath the progress bar</param>
    /// <param name="showCopyRight">A bool indicating whether or not copyright should be shown in the splashscreen</param>
    /// <param name="owner">An owner Window that is to be used for placing this splash screen when running into a multi screen scenario</param>
    public static void Show(ImageSource image, bool showProgressBar, string title, string subtitle, string initialProgressInfo, bool showCopyRight, Window owner) {
      // Showing again replaces the current dialog: the old window is closed first so it is not
      // left open without a reference.
      if (dlg != null) Close();
      dlg = new SplashScreenDialog();
      dlg.Owner = owner;
      dlg.Title = title;
      dlg.Subtitle = subtitle;
      dlg.ProgressInfo = initialProgressInfo;
      dlg.Image = image;
      dlg.ShowProgressBar = showProgressBar;
      if (showCopyRight && BKApp.Logo == BKLogoBrand.SytaLin) {
        dlg.ShowCopyrightText = false;
        dlg.ShowCopyrightTextSytaLin = true;
      } else if (showCopyRight) {
        dlg.ShowCopyrightText = true;
        dlg.ShowCopyrightTextSytaLin = false;
      } else {
        dlg.ShowCopyrightText = false;
        dlg.ShowCopyrightTextSytaLin = false;
      }
      dlg.Show();
    }

    /// <summary>
    /// Shows a splash screen window that is either static or includes a progress bar.
    /// </summary>
    /// <param name="image">An ImageSource that represents the background image of your splash screen.</param>
    /// <param name="showProgressBar">Flag indicating if a progress bar should be displayed.</param>
    /// <param name="title">A string indicating the title that is shown in the Title Bar</param>
    /// <param name="subtitle">A string indicating the subtitle text that is shown underneath the main title</param>
    /// <param name="initialProgressInfo">A string indicating any progress information that should be displayed underneath the progress bar</param>
    /// <param name="showCopyRight">A bool indicating whether or not copyright should be shown in the splashscreen</param>
    /// <param name="owner">An owner Window that is to be used for placing this splash screen when running into a multi screen scenario</param>
    public static void Show(ImageSource image, bool showProgressBar, string title, string subtitle, string initialProgressInfo, bool showCopyRight, Window owner, Color themeColor) {
      // This overload matches the one above, except that it also applies themeColor to the dialog.
      if (dlg != null) Close();
      dlg = new SplashScreenDialog();
      dlg.Owner = owner;
      dlg.Title = title;
      dlg.Subtitle = subtitle;
      dlg.ProgressInfo = initialProgressInfo;
      dlg.Image = image;
      dlg.ThemeColor = themeColor;
      dlg.ShowProgressBar = showProgressBar;
      if (showCopyRight && BKApp.Logo == BKLogoBrand.SytaLin) {
        dlg.ShowCopyrightText = false;
        dlg.ShowCopyrightTextSytaLin = true;
      } else if (showCopyRight) {
        dlg.ShowCopyrightText = true;
        dlg.ShowCopyrightTextSytaLin = false;
      } else {
        dlg.ShowCopyrightText = false;
        dlg.ShowCopyrightTextSytaLin = false;
      }
      dlg.Show();
    }

    /// <summary>
    /// Closes a splash screen window if it is open.
    /// </summary>
    public static void Close() {
      // The field is cleared after closing, so calling Close twice, or Close with no Show, is
      // harmless.
      if (dlg != null) {
        dlg.Close();
        dlg = null;
      }
    }

    /// <summary>
    /// Sets the current progress value for the splash screen window's progress bar.
    /// </summary>
    /// <value>The amount the progress bar should be filled in where 0 = 0% and 1 = 100%.</value>
    public static double Progress {
      get {
        if (dlg != null) return dlg.Progress;
        return 0;
      }
      set {
        // The range runs from 0 (empty) to 1 (full). The value is passed to the dialog without
        // clamping.
        if (dlg != null) dlg.Progress = value;
      }
    }

    /// <summary>
    /// Sets the text that should be displayed below the progress bar of the splash screen window.
    /// </summary>
    /// <value>A string of text that should be shown underneath the progress bar.</value>
    public static string ProgressInfo {
      set {
        if (dlg != null) dlg.ProgressInfo = value;
      }
    }

    /// <summary>
    /// Internal helper to communicate a new logo brand to the dialog
    /// </summary>
    internal static BKLogoBrand LogoBrand {
      // The change is marshalled through the dialog's Dispatcher, so the brand can be set from a
      // thread other than the UI thread. The queued action works on the dialog captured here, so
      // a Close that runs in between does not leave it reading a null field.
      set {
        SplashScreenDialog d = dlg;
        if (d != null) {
          d.Dispatcher.BeginInvoke(new Action(() => {
            switch (value) {
              case BKLogoBrand.SytaLin: {
                d.ShowCopyrightText = false;
                d.ShowCopyrightTextSytaLin = true;
                break;
                }
              default: {
                d.ShowCopyrightText = true;
                d.ShowCopyrightTextSytaLin = false;
                break;
                }
            }
          }));
        }
      }
    }

    /// <summary>
    /// Forces the owner of the splashscreen - can be set to null to put the splashscreen on top of all windows
    /// </summary>
    public static Window Owner {
      set {
        if (dlg != null) {
          // Topmost is switched on and then off around the owner change, which lifts the splash
          // above other windows at that moment without leaving it permanently topmost.
          dlg.Topmost = true;
          dlg.Owner = value;
          dlg.Topmost = false;
        }
      }
    }
  }
}
