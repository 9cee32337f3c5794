// Stand-in for the MvvmCross.Platforms.Wpf package, written from this repository's callers:
// the WPF Application base the apps' App.xaml derives from. It runs the registered setup once a
// main window exists and starts the app's first view model (if the app registered one) once.
using System.Windows;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.ViewModels;

namespace MvvmCross.Platforms.Wpf.Views
{
    public abstract class MvxApplication : Application
    {
        protected MvxApplication() => RegisterSetup();

        /// <summary>The app registers its setup type here (this.RegisterSetupType&lt;Setup&gt;()).</summary>
        protected virtual void RegisterSetup() { }

        /// <summary>Runs the setup with the main window as root; skipped while there is no main window.</summary>
        public virtual void ApplicationInitialized()
        {
            if (MainWindow == null)
                return;
            MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow).EnsureInitialized();
            RunAppStart();
        }

        protected override void OnActivated(EventArgs e)
        {
            RunAppStart(e);
            base.OnActivated(e);
        }

        /// <summary>Starts the registered IMvxAppStart, once; nothing happens before setup has registered it.</summary>
        protected virtual void RunAppStart(object hint = null)
        {
            if (Mvx.IoCProvider.TryResolve<IMvxAppStart>(out var startup) && !startup.IsStarted)
                _ = startup.StartAsync(hint);
        }
    }
}
