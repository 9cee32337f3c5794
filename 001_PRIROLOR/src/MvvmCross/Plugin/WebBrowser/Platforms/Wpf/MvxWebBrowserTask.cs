/*
 * Opens a URL through the shell, so the system's default handler for it is started.
 */
using System.Diagnostics;
using MvvmCross.Plugin.WebBrowser;

namespace MvvmCross.Plugin.WebBrowser.Platforms.Wpf
{
    public class MvxWebBrowserTask
        : IMvxWebBrowserTask
    {
        public void ShowWebPage(string url)
        {
            var p = new Process();
            p.StartInfo = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            p.Start();
        }
    }
}
