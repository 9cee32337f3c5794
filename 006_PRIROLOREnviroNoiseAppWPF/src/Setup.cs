using System.Windows.Controls;
using MvvmCross.Plugin;
using MvvmCross.Plugin.Messenger;
using MvvmCross.Plugin.WebBrowser;
using MvvmCross.ViewModels;
using MvvmCross.Views;
using PRIROLOR.EnviroNoiseApp.WPF.Services;
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewPresenters;
using Microsoft.Extensions.Logging;
using Serilog;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.IoC;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using PRIROLOR.EnviroNoiseApp.WPF.Contracts;
using MvvmCross.Plugin.Json;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Microsoft.Extensions.Logging.Abstractions;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Factories;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Factories;
using DORRIBEX.Shared.Core.Decorators;

namespace PRIROLOR.EnviroNoiseApp.WPF
{
    public class Setup<TApplication> : MvxWpfSetup<TApplication>
        where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider)
        {
            // Create and return the app
            return new App<MainWindowViewModel>();
        }

        protected override IMvxWpfViewPresenter CreateViewPresenter(ContentControl root)
        {
            return base.CreateViewPresenter(root);
        }

        public override void LoadPlugins(IMvxPluginManager pluginManager)
        {
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Messenger.Plugin>();
            // The Json plugin is loaded here alongside the Messenger before base plugin loading
            // runs.
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Json.Plugin>();
            base.LoadPlugins(pluginManager);
        }

        protected override ILoggerProvider CreateLogProvider()
        {
            // Logging is routed to Serilog for MvvmCross and Microsoft.Extensions.Logging
            // consumers.
            return new Serilog.Extensions.Logging.SerilogLoggerProvider();
        }

        protected override ILoggerFactory CreateLogFactory()
        {
            // The global Serilog logger is replaced here with Debug as the minimum level and no
            // sinks configured, so events are created but not written anywhere.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().CreateLogger();
            // The factory is created without a logger argument and therefore uses the global
            // Log.Logger set above, which is why that assignment comes first.
            return new Serilog.Extensions.Logging.SerilogLoggerFactory();
        }
    }
}
