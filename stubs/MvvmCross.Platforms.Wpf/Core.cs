// Stand-in for the MvvmCross.Platforms.Wpf package, written from this repository's callers:
// the WPF setup (UI-thread dispatcher and view presenter registered in IoC before the core setup
// loads plugins, creates the app and navigation), the process-wide setup singleton and the
// RegisterSetupType call that the apps' App classes make.
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Threading;
using MvvmCross.Base;
using MvvmCross.Core;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using MvvmCross.Views;

namespace MvvmCross.Platforms.Wpf.Core
{
    public interface IMvxWpfSetup : IMvxSetup
    {
        void PlatformInitialize(Dispatcher uiThreadDispatcher, ContentControl root);
    }

    public abstract class MvxWpfSetup : MvxSetup, IMvxWpfSetup
    {
        private Dispatcher _uiThreadDispatcher;
        private ContentControl _root;
        private IMvxWpfViewPresenter _presenter;

        /// <summary>The first call wins: later calls (a second BypassInit) keep the first dispatcher and root.</summary>
        public virtual void PlatformInitialize(Dispatcher uiThreadDispatcher, ContentControl root)
        {
            _uiThreadDispatcher ??= uiThreadDispatcher;
            _root ??= root;
        }

        protected IMvxWpfViewPresenter Presenter => _presenter ??= CreateViewPresenter(_root);

        protected virtual IMvxWpfViewPresenter CreateViewPresenter(ContentControl root) => new MvxWpfViewPresenter(root);

        protected override void InitializeFirstChance(IMvxIoCProvider iocProvider)
        {
            var dispatcher = new MvxWpfUIThreadDispatcher(_uiThreadDispatcher ?? Dispatcher.CurrentDispatcher);
            iocProvider.RegisterSingleton<IMvxMainThreadAsyncDispatcher>(dispatcher);
            iocProvider.RegisterSingleton<IMvxMainThreadDispatcher>(dispatcher);
            iocProvider.RegisterSingleton(Presenter);
            iocProvider.RegisterSingleton<IMvxViewPresenter>(Presenter);
            base.InitializeFirstChance(iocProvider);
        }
    }

    public abstract class MvxWpfSetup<TApplication> : MvxWpfSetup where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider) => iocProvider.IoCConstruct<TApplication>();
    }

    public class MvxWpfSetupSingleton : MvxSetupSingleton
    {
        /// <summary>Creates the registered setup once and hands it the UI dispatcher and the root content control.</summary>
        public static MvxWpfSetupSingleton EnsureSingletonAvailable(Dispatcher uiThreadDispatcher, ContentControl root)
        {
            var instance = EnsureSingletonAvailable<MvxWpfSetupSingleton>();
            (instance.Setup as IMvxWpfSetup)?.PlatformInitialize(uiThreadDispatcher, root);
            return instance;
        }
    }

    public static class MvxWpfSetupExtensions
    {
        /// <summary>Called as this.RegisterSetupType&lt;Setup&gt;() by the application.</summary>
        public static void RegisterSetupType<TMvxSetup>(this object platformApplication, params Assembly[] assemblies)
            where TMvxSetup : MvxSetup, new()
            => MvxSetup.RegisterSetupType<TMvxSetup>(assemblies);
    }

    /// <summary>Runs actions on the WPF UI thread.</summary>
    public class MvxWpfUIThreadDispatcher : MvxMainThreadAsyncDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public MvxWpfUIThreadDispatcher(Dispatcher dispatcher) => _dispatcher = dispatcher;

        public override bool IsOnMainThread => _dispatcher.CheckAccess();

        public override bool RequestMainThreadAction(Action action, bool maskExceptions = true)
        {
            void Run()
            {
                try { action(); }
                catch (Exception) when (maskExceptions) { }
            }

            if (IsOnMainThread)
                Run();
            else
                _dispatcher.Invoke(Run);
            return true;
        }
    }
}
