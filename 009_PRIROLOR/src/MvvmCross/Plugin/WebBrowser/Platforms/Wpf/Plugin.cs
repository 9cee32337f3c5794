using MvvmCross.IoC;

namespace MvvmCross.Plugin.WebBrowser.Platforms.Wpf
{
    /// <summary>
    /// The WPF web-browser plugin: registers MvxWebBrowserTask as IMvxWebBrowserTask (loaded by the setup's plugin scan).
    /// </summary>
    [MvxPlugin]
    [Preserve(AllMembers = true)]
    public class Plugin : IMvxPlugin
    {
        public void Load(IMvxIoCProvider provider)
        {
            provider.RegisterType<IMvxWebBrowserTask, MvxWebBrowserTask>();
        }
    }
}
