/*
 * Opens a URL through the Windows shell, which starts the program registered for it, usually the
 * default browser.
 */
using System.Diagnostics;

namespace MvvmCross.Plugin.WebBrowser.Platforms.Wpf
{
    public class MvxWebBrowserTask : IMvxWebBrowserTask
    {
        public void ShowWebPage(string url)
        {
            var process = new Process();
            process.StartInfo = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            process.Start();
        }
    }
}
