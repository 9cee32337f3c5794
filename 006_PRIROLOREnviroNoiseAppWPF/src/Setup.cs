/*
 * MvvmCross setup for the WPF app. It creates App<MainWindowViewModel>, loads the Messenger and
 * Json plugins, names the settings file, routes logging through Serilog and installs
 * BKNavigationService. Services are registered in two passes. InitializePrimary adds platform
 * services with factories that run on first resolve. InitializeLastChance builds the text
 * provider, program settings, save/load and project services as concrete instances and hands them
 * directly to the services that depend on them.
 */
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
using Microsoft.Extensions.Logging;
using Serilog;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.IoC;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Plugin.Json;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Microsoft.Extensions.Logging.Abstractions;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Factories;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Factories;
using DORRIBEX.Shared.Core.ViewModels;
using MvvmCross.Navigation;

namespace PRIROLOR.EnviroNoiseApp.WPF
{
    public class Setup<TApplication> : MvxWpfSetup<TApplication>
        where TApplication : class, IMvxApplication, new()
    {
        /// <summary>
        /// Returns App&lt;MainWindowViewModel&gt; whatever TApplication is.
        /// </summary>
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
            // The Messenger and Json plugins are requested before the base class loads the
            // remaining plugins.
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Messenger.Plugin>();
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Json.Plugin>();
            base.LoadPlugins(pluginManager);
        }

        /// <summary>
        /// Only the settings plugin gets a configuration; every other plugin receives null.
        /// </summary>
        protected override IMvxPluginConfiguration GetPluginConfiguration(Type plugin)
        {
            // The settings store keeps its values in Documents\Building Acoustics Partner\EnviroNoisePartner.xml.
            return plugin == typeof(Cheesebaron.MvxPlugins.Settings.Plugin) ? new Cheesebaron.MvxPlugins.Settings.WpfCheeseSettingsConfiguration { SettingsFileName = "EnviroNoisePartner" } : null;
        }

        protected override ILoggerProvider CreateLogProvider()
        {
            return new Serilog.Extensions.Logging.SerilogLoggerProvider();
        }

        protected override ILoggerFactory CreateLogFactory()
        {
            // Debug becomes the minimum level for the global Serilog logger. A
            // SerilogLoggerFactory built without a logger argument writes through the static
            // Log.Logger, so this assignment has to come first.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().CreateLogger();
            return new Serilog.Extensions.Logging.SerilogLoggerFactory();
        }

        protected override IMvxNavigationService CreateNavigationService(IMvxIoCProvider iocProvider)
        {
            // The presenter passed in is the one already registered in the container.
            return new BKNavigationService(iocProvider.Resolve<IMvxViewPresenter>());
        }

        /// <summary>
        /// The platform services the view models resolve (the core's own ones are registered by App&lt;T&gt;.Initialize).
        /// </summary>
        protected override void InitializePrimary()
        {
            // RegisterSingleton with a factory delays construction until the first resolve and
            // reuses that instance afterwards. The logger gets the category name
            // EnviroNoisePartner.
            Mvx.IoCProvider.RegisterSingleton<Microsoft.Extensions.Logging.ILogger>(() => Mvx.IoCProvider.Resolve<ILoggerProvider>().CreateLogger("EnviroNoisePartner"));
            // The tree names no licence, known firmware or supported versions for this app: none, none, and 009's 1.3.
            Mvx.IoCProvider.RegisterSingleton<IAppDetails>(() => new AppDetails("EnviroNoisePartner", BkApplication.Enviro, BkEnvironment.Office, [], [], new Version("1.3"), new Version("1.3")));
            Mvx.IoCProvider.RegisterSingleton<IDeviceInfo>(() => new DeviceInfo());
            Mvx.IoCProvider.RegisterSingleton<IPlatformHelperService>(() => new PlatformHelperService());
            Mvx.IoCProvider.RegisterSingleton<IHttpClientHandlerFactory>(() => new HttpClientHandlerFactory());
            Mvx.IoCProvider.RegisterSingleton<IMultiWebXiService>(() => Mvx.IoCProvider.IoCConstruct<MultiWebXiService>());
            // Dependencies are resolved inside the factories, so the order of these lines only
            // needs each dependency registered before its first resolve.
            Mvx.IoCProvider.RegisterSingleton<IMeasurementService>(() => new WebXiMeasurementService(Mvx.IoCProvider.Resolve<IMultiWebXiService>()));
            Mvx.IoCProvider.RegisterSingleton<IMeasurementStorageService>(() => new PELTAVELStorageService());
            Mvx.IoCProvider.RegisterSingleton<IPlotService>(() => new PlotService(Mvx.IoCProvider.Resolve<IMeasurementStorageService>()));
            Mvx.IoCProvider.RegisterSingleton<IDiscoveryService>(() => new DiscoveryService());
            Mvx.IoCProvider.RegisterSingleton<IBKUserDialogs>(() => new BKUserDialogs());
            Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IPermissionService>(() => new PermissionService());
        }

        /// <summary>
        /// Registered last, when the plugins (ISettings) are loaded: one instance each, shared by its interfaces.
        /// </summary>
        protected override void InitializeLastChance()
        {
            // A single ResxTextProvider is registered both as IMvxTextProvider and under its own
            // type. It is also passed directly to the settings, progress, project and graph colour
            // services, so they all share one instance.
            var textProvider = new DORRIBEX.LanguageResources.ResxTextProvider();
            Mvx.IoCProvider.RegisterSingleton<MvvmCross.Localization.IMvxTextProvider>(textProvider);
            Mvx.IoCProvider.RegisterSingleton(textProvider);
            // Program settings, save/load and the project service are built at once in dependency
            // order: the settings feed SaveAndLoadSLM, which in turn feeds EnvProjectService.
            var programSettings = new EnviroNoiseProgramSettings(textProvider);
            Mvx.IoCProvider.RegisterSingleton<IProgramSettings>(programSettings);
            Mvx.IoCProvider.RegisterSingleton<IProgressService>(() => new ProgressService(textProvider));
            var saveAndLoad = new SaveAndLoadSLM(programSettings, "Enviro Noise Partner");
            Mvx.IoCProvider.RegisterSingleton<ISaveAndLoad>(saveAndLoad);
            // ISettings and IDeviceInfo are resolved right away here, so both must already be
            // registered; IDeviceInfo comes from InitializePrimary.
            var projectService = new DORRIBEX.Shared.Core.EnviroNoise.Services.EnvProjectService(saveAndLoad, textProvider, Mvx.IoCProvider.Resolve<ISettings>(), Mvx.IoCProvider.Resolve<IDeviceInfo>());
            Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.EnviroNoise.Services.IEnvProjectService>(projectService);
            // The same project service object is returned for both IEnvProjectService and
            // IProjectService.
            Mvx.IoCProvider.RegisterSingleton<IProjectService>(projectService);
            // LazyConstructAndRegisterSingleton builds CopyPasteService through the container,
            // with its constructor dependencies, on first resolve.
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<ICopyPasteService, CopyPasteService>();
            Mvx.IoCProvider.RegisterSingleton<IGraphColorSettings>(() => new GraphColorSettings(textProvider, projectService, "Enviro Noise Partner"));
            Mvx.IoCProvider.RegisterSingleton<IHelpService>(() => new HelpService(programSettings));
            // The licence list is read from the embedded resource OpenSourceLicences.json the
            // first time IOpenSourceRepository is resolved.
            Mvx.IoCProvider.RegisterSingleton<IOpenSourceRepository>(() => new OpenSourceRepository(new System.IO.StreamReader(GetType().Assembly.GetManifestResourceStream("OpenSourceLicences.json")).ReadToEnd()));
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IDialogMessageService, DialogMessageService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IInstrumentLogService, InstrumentLogService>();
            Mvx.IoCProvider.LazyConstructAndRegisterSingleton<IAudioPlayerService, AudioPlayerService>();
            // Created at once and also stored in the static AnalyticsHelper.AnalyticsService, so
            // code using the helper and code resolving IAnalyticsService share one instance.
            var analyticsService = new AnalyticsService(string.Empty, Mvx.IoCProvider.Resolve<ISettings>(), Mvx.IoCProvider.Resolve<IAppDetails>());
            Mvx.IoCProvider.RegisterSingleton<IAnalyticsService>(analyticsService);
            DORRIBEX.Shared.Core.Helpers.AnalyticsHelper.AnalyticsService = analyticsService;
        }
    }
}
