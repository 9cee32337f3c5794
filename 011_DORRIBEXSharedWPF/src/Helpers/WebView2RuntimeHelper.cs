using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using MvvmCross;
using MvvmCross.Localization;

namespace DORRIBEX.Shared.WPF.Helpers;

public static class WebView2RuntimeHelper
{
    private const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Static flag, so the missing-runtime dialog appears at most once per process.
    /// </summary>
    private static bool _hasWarningBeenShown = false;

    /// <summary>
    /// Prüft, ob die WebView2 Runtime auf dem System verfügbar ist.
    /// </summary>
    public static bool IsRuntimeInstalled()
    {
        try
        {
            // GetAvailableBrowserVersionString kann einen leeren String oder einen
            // WebView2RuntimeNotFoundException zurückgeben, wenn die Runtime fehlt.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();

            // A null or empty version string also counts as a missing runtime.
            return !string.IsNullOrEmpty(version);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
        catch (Exception)
        {
            // Fängt auch andere theoretische Laufzeitfehler ab.
            Debug.WriteLine("[WebView2Helper] Error during Runtime check.");
            // Any other failure is also reported as "not installed" rather than thrown to the
            // caller.
            return false;
        }
    }

    /// <summary>
    /// Prüft auf die Runtime und zeigt bei Bedarf einen Dialog an.
    /// </summary>
    /// <param name="owner">Optionaler Owner-Dialog für die MessageBox.</param>
    public static bool EnsureRuntimeAvailable(Window owner = null)
    {
        if (IsRuntimeInstalled())
        {
            return true; // Alles gut.
        }

        // After the first warning, later calls return false without showing a dialog.
        if (_hasWarningBeenShown)
        {
            return false;
        }

        // The flag is set before the dialog is shown, so a call made while the modal dialog is
        // open does not show a second one.
        _hasWarningBeenShown = true;

        // The text provider must already be registered in the MvvmCross container, or Resolve
        // throws.
        string message = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "NoWebView2");

        // Zeige eine MessageBox an.
        MessageBoxResult result;
        if (owner != null)
        {
            result = EnvMessageBox.Show(
            owner,
            message,
            Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "WebView2RuntimeRequired"),
            MessageBoxButton.YesNo);
        }
        else
        {
            result = EnvMessageBox.Show(
            message,
            Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "WebView2RuntimeRequired"),
            MessageBoxButton.YesNo);
        }

        if (result == MessageBoxResult.Yes)
        {
            OpenDownloadPage();
        }

        // This still returns false when the user chooses to download, because the runtime is not
        // installed yet.
        return false; // Die Ausführung kann fortgesetzt werden, die WebView muss jedoch evtl. deaktiviert werden.
    }

    public static string UserDataFolder { get => GetUserDataFolder(); }

    /// <summary>
    /// Gibt den standardmäßigen, beschreibbaren Benutzerdatenordner für die WebView2-Umgebung zurück. Benutzerdateien wie caches oder localStorage Dateien und pv_settings.json liegen hier.
    /// </summary>
    public static string GetUserDataFolder()
    {
        // Falls back to "DORRIBEX.exe" when ProcessPath is null. For example, App.exe gives the folder
        // App.exe.WebView2 under LocalApplicationData.
        var exeName = Path.GetFileName(Environment.ProcessPath ?? "DORRIBEX.exe");
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            $"{exeName}.WebView2");
    }

    /// <summary>
    /// Öffnet die Microsoft-Downloadseite für die Runtime im Standardbrowser.
    /// </summary>
    private static void OpenDownloadPage()
    {
        try
        {
            // On .NET Core and later, a URL opens in the default browser only when UseShellExecute
            // is true.
            Process.Start(new ProcessStartInfo(DownloadUrl)
            {
                UseShellExecute = true // Wichtig: Öffnet die URL mit dem Standardbrowser des Systems
            });
        }
        catch (Exception)
        {
            // Falls das Öffnen des Browsers aus irgendeinem Grund fehlschlägt.
        }
    }

    public static void DisableExternalDragAndDrop(WebView2 webView)
    {
        // A null control is ignored.
        if (webView is null) return;
        webView.AllowExternalDrop = false;
    }
}
