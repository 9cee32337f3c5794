/*
 * Configures the app's MvvmCross WPF startup. It creates the app object, loads the messenger and
 * JSON plugins, and gives only the settings plugin its configuration. It sets Serilog as the
 * logging backend at Debug level and swaps in a custom navigation service. Services are registered
 * in two phases. InitializePrimary registers factory singletons, which are built on first resolve.
 * InitializeLastChance runs after plugins are loaded and builds the text provider, program
 * settings, save/load and project services up front, so later registrations share those exact
 * instances.
 */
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
    public class Setup<TApplication> : MvxWpfSetup<TApplication>
        where TApplication : class, IMvxApplication, new()
    {
        protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider)
        {
            // The type argument TApplication plays no part here; the app object is always an
            // App<MainWindowViewModel>.
            return new App<MainWindowViewModel>();
        }

        protected override IMvxWpfViewPresenter CreateViewPresenter(System.Windows.Controls.ContentControl root)
        {
            return base.CreateViewPresenter(root);
        }

        public override void LoadPlugins(IMvxPluginManager pluginManager)
        {
            // The messenger plugin must be loaded because views such as MainMenu resolve
            // IMvxMessenger. The base call then loads any remaining plugins.
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Messenger.Plugin>();
            pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Json.Plugin>();
            base.LoadPlugins(pluginManager);
        }

        protected override IMvxPluginConfiguration GetPluginConfiguration(Type plugin)
        {
            // The settings store keeps its values in Documents\Building Acoustics Partner\NoisePartner.xml.
            return plugin == typeof(Cheesebaron.MvxPlugins.Settings.Plugin) ? new Cheesebaron.MvxPlugins.Settings.WpfCheeseSettingsConfiguration { SettingsFileName = "NoisePartner" } : null;
        }

        protected override ILoggerProvider CreateLogProvider()
        {
            return new Serilog.Extensions.Logging.SerilogLoggerProvider();
        }

        protected override ILoggerFactory CreateLogFactory()
        {
            // The global Serilog logger is assigned first because the parameterless
            // SerilogLoggerFactory falls back to the static Serilog.Log.Logger.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.Debug()
                .CreateLogger();

            return new Serilog.Extensions.Logging.SerilogLoggerFactory();
        }

        public Setup()
            : base()
        {
        }

        protected override MvvmCross.Navigation.IMvxNavigationService CreateNavigationService(IMvxIoCProvider iocProvider)
        {
            // The navigation service takes the view presenter from the container, so the presenter
            // must already be registered when this runs.
            return new DORRIBEX.Shared.Core.ViewModels.BKNavigationService(iocProvider.Resolve<MvvmCross.Views.IMvxViewPresenter>());
        }

        /// <summary>
        /// The platform services the view models resolve (the core's own ones are registered by App&lt;T&gt;.Initialize).
        /// </summary>
        protected override void InitializePrimary()
        {
            var ioc = MvvmCross.Mvx.IoCProvider;
            // This is a factory registration, so the logger is created on its first resolve from
            // the ILoggerProvider returned by CreateLogProvider, with a fixed category name.
            ioc.RegisterSingleton<ILogger>(() => ioc.Resolve<ILoggerProvider>().CreateLogger("NoisePartner"));
            // The tree names no licence, known firmware or supported versions for this app: none, none, and 009's 1.3.
            ioc.RegisterSingleton<IAppDetails>(() => new AppDetails("NoisePartner", BkApplication.Noise, BkEnvironment.Office, [], [], new Version("1.3"), new Version("1.3")));
            ioc.RegisterSingleton<IDeviceInfo>(() => new DeviceInfo());
            ioc.RegisterSingleton<IPlatformHelperService>(() => new PlatformHelperService());
            ioc.RegisterSingleton<DORRIBEX.Shared.Core.Factories.IHttpClientHandlerFactory>(() => new DORRIBEX.Shared.WPF.Factories.HttpClientHandlerFactory());
            // IoCConstruct fills MultiWebXiService's constructor parameters from the container.
            ioc.RegisterSingleton<DORRIBEX.Shared.Core.Services.WebXi.IMultiWebXiService>(() => ioc.IoCConstruct<DORRIBEX.Shared.Core.Services.WebXi.MultiWebXiService>());
            // The measurement service resolves the same singleton multi-service that other
            // consumers of IMultiWebXiService get.
            ioc.RegisterSingleton<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementService>(() => new DORRIBEX.Shared.Core.Services.Measuring.WebXiMeasurementService(ioc.Resolve<DORRIBEX.Shared.Core.Services.WebXi.IMultiWebXiService>()));
            ioc.RegisterSingleton<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementStorageService>(() => new DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService());
            // The plot service and storage consumers share one IMeasurementStorageService
            // instance.
            ioc.RegisterSingleton<IPlotService>(() => new PlotService(ioc.Resolve<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementStorageService>()));
            ioc.RegisterSingleton<IDiscoveryService>(() => new DiscoveryService());
            ioc.RegisterSingleton<IBKUserDialogs>(() => new BKUserDialogs());
            ioc.RegisterSingleton<DORRIBEX.Shared.Core.Services.IPermissionService>(() => new PermissionService());
        }

        /// <summary>
        /// Registered last, when the plugins (ISettings) are loaded: one instance each, shared by its interfaces.
        /// </summary>
        protected override void InitializeLastChance()
        {
            var ioc = MvvmCross.Mvx.IoCProvider;
            var textProvider = new ResxTextProvider();
            // The same object is registered under both the interface and its concrete type. Later
            // constructors also capture the local directly.
            ioc.RegisterSingleton<IMvxTextProvider>(textProvider);
            ioc.RegisterSingleton(textProvider);
            var programSettings = new ProgramSettings(textProvider, "Noise Partner");
            ioc.RegisterSingleton<IProgramSettings>(programSettings);
            ioc.RegisterSingleton<IProgressService>(() => new ProgressService(textProvider));
            var saveAndLoad = new SaveAndLoadSLM(programSettings, "Noise Partner");
            ioc.RegisterSingleton<ISaveAndLoad>(saveAndLoad);
            // ISettings is resolved right away rather than lazily, so the settings plugin must
            // have registered it before this line.
            var projectService = new ProjectService(saveAndLoad, textProvider, ioc.Resolve<ISettings>());
            ioc.RegisterSingleton<IProjectService>(projectService);
            // LazyConstructAndRegisterSingleton builds CopyPasteService on first resolve,
            // injecting its constructor dependencies from the container.
            ioc.LazyConstructAndRegisterSingleton<ICopyPasteService, CopyPasteService>();
            ioc.RegisterSingleton<IGraphColorSettings>(() => new GraphColorSettings(textProvider, projectService, "Noise Partner"));
            ioc.RegisterSingleton<IHelpService>(() => new HelpService(programSettings));
            // On first resolve, the embedded OpenSourceLicences.json is read whole into a string.
            // If that resource name is absent, the stream is null and the StreamReader constructor
            // throws.
            ioc.RegisterSingleton<IOpenSourceRepository>(() => new OpenSourceRepository(new System.IO.StreamReader(GetType().Assembly.GetManifestResourceStream("OpenSourceLicences.json")).ReadToEnd()));
            ioc.LazyConstructAndRegisterSingleton<IDialogMessageService, DialogMessageService>();
            ioc.LazyConstructAndRegisterSingleton<IInstrumentLogService, InstrumentLogService>();
            ioc.LazyConstructAndRegisterSingleton<IAudioPlayerService, AudioPlayerService>();
            var analyticsService = new AnalyticsService(string.Empty, ioc.Resolve<ISettings>(), ioc.Resolve<IAppDetails>());
            ioc.RegisterSingleton<IAnalyticsService>(analyticsService);
            // The same analytics instance is also put in a static helper, so code without
            // container access reports through it.
            DORRIBEX.Shared.Core.Helpers.AnalyticsHelper.AnalyticsService = analyticsService;
        }
    }
}
