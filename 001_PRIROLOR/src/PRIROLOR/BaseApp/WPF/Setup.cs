using PRIROLOR.BaseApp.Resources;
using PRIROLOR.BaseApp.Shared;
using PRIROLOR.BaseApp.WPF.ViewModels;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.IoC;
using MvvmCross.Localization;
using MvvmCross.Plugin;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using Microsoft.Extensions.Logging;

namespace PRIROLOR.BaseApp.WPF
{
    /// <summary>
    /// WPF bootstrap for the app; the TApplication type argument is not what gets started, since
    /// CreateApp builds its own application.
    /// </summary>
    public class Setup<TApplication> : MvxWpfSetup<TApplication>
        where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider)
        {
            // Always returns App<MainWindowViewModel>, whatever TApplication is, so the first view
            // model is fixed here.
            var app = new App<MainWindowViewModel>();
            return app;
        }

        protected override IMvxWpfViewPresenter CreateViewPresenter(System.Windows.Controls.ContentControl root)
        {
            return base.CreateViewPresenter(root);
        }

        public override void LoadPlugins(IMvxPluginManager pluginManager)
        {
            // Messenger and Json are loaded explicitly before the base plugins, so views that
            // resolve IMvxMessenger find it registered.
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Messenger.Plugin>();
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Json.Plugin>();
            base.LoadPlugins(pluginManager);
        }

        protected override ILoggerProvider CreateLogProvider()
        {
            return new Serilog.Extensions.Logging.SerilogLoggerProvider();
        }

        protected override ILoggerFactory CreateLogFactory()
        {
            // Sets the global Serilog logger at Debug level with no sinks configured here, so
            // events are filtered but not written anywhere by this setup.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Debug()
                .CreateLogger();

            return new Serilog.Extensions.Logging.SerilogLoggerFactory();
        }

        public Setup()
            : base()
        {
        }
    }
}
