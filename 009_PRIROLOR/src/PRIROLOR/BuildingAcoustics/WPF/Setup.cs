/*
 * Configures the MvvmCross startup for the WPF application. It creates the app and loads the
 * plugins, routes Microsoft logging to Serilog, builds the navigation service from the registered
 * view presenter, and fills the IoC container in two phases. InitializePrimary registers factory
 * singletons, which are built on their first resolve. InitializeLastChance builds several
 * instances eagerly and shares them between registrations: one ResxTextProvider, one
 * BaProgramSettings and one BaProjectService. It also resolves IAppDetails and IDeviceInfo, which
 * are registered in InitializePrimary, so that phase must have run first.
 */
namespace PRIROLOR.BuildingAcoustics.WPF;

using MvvmCross;
using MvvmCross.IoC;
using MvvmCross.Platforms.Wpf.Presenters;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Plugin;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using Serilog;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using System.Windows.Controls;
using System.Windows.Threading;

public class Setup<TApplication> : MvxWpfSetup<TApplication> where TApplication : class, IMvxApplication, new()
{
    /// <summary>
    /// The returned app is always an App over MainWindowViewModel, whatever TApplication is.
    /// </summary>
    protected override IMvxApplication CreateApp(IMvxIoCProvider iocProvider)
    {
        return new App<ViewModels.MainWindowViewModel>();
    }

    protected override IMvxWpfViewPresenter CreateViewPresenter(ContentControl root)
    {
        return base.CreateViewPresenter(root);
    }

    /// <summary>
    /// The Messenger plugin loaded here supplies the IMvxMessenger that MainMenu resolves to
    /// publish its command messages.
    /// </summary>
    public override void LoadPlugins(IMvxPluginManager pluginManager)
    {
        pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Messenger.Plugin>();
        pluginManager.EnsurePluginLoaded<MvvmCross.Plugin.Json.Plugin>();
        base.LoadPlugins(pluginManager);
    }

    /// <summary>
    /// Only the Settings plugin gets a configuration; every other plugin gets null and keeps its
    /// defaults.
    /// </summary>
    protected override IMvxPluginConfiguration GetPluginConfiguration(Type plugin)
    {
        // The settings store keeps its values in Documents\Building Acoustics Partner\UserPrefs.xml.
        return plugin == typeof(Cheesebaron.MvxPlugins.Settings.Plugin) ? new Cheesebaron.MvxPlugins.Settings.WpfCheeseSettingsConfiguration { SettingsFileName = "UserPrefs" } : null;
    }

    protected override Microsoft.Extensions.Logging.ILoggerProvider CreateLogProvider()
    {
        // Built without a logger argument, so it writes through the static Serilog.Log.Logger that
        // CreateLogFactory assigns.
        return new Serilog.Extensions.Logging.SerilogLoggerProvider();
    }

    protected override Microsoft.Extensions.Logging.ILoggerFactory CreateLogFactory()
    {
        // Events below Debug level are dropped before they reach Serilog.
        var _loggerConfiguration = new Serilog.LoggerConfiguration()
                 .MinimumLevel.Debug();

        Serilog.Log.Logger = _loggerConfiguration.CreateLogger();
        // The factory is built without a logger argument, so it also uses the global Log.Logger
        // assigned on the line above.
        return new Serilog.Extensions.Logging.SerilogLoggerFactory();
    }

    protected override MvvmCross.Navigation.IMvxNavigationService CreateNavigationService(IMvxIoCProvider iocProvider)
    {
        // The presenter is resolved from the container, so it must already be registered when
        // MvvmCross calls this method.
        return new DORRIBEX.Shared.Core.ViewModels.BKNavigationService(iocProvider.Resolve<MvvmCross.Views.IMvxViewPresenter>());
    }

    protected override void InitializePrimary()
    {
        // Each lambda registered below runs once, on the first resolve, and its result is reused
        // afterwards.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IBKUserDialogs>(() => new DORRIBEX.Shared.WPF.Services.BKUserDialogs());
        // The logger comes from whichever ILoggerProvider the container holds, so it shares the
        // Serilog pipeline set up above.
        Mvx.IoCProvider.RegisterSingleton<Microsoft.Extensions.Logging.ILogger>(() => Mvx.IoCProvider.Resolve<Microsoft.Extensions.Logging.ILoggerProvider>().CreateLogger("BkApplication.BuildingAcoustics.ToString()"));

        // No known firmware list is given here, so instruments and files report an unknown firmware.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IAppDetails>(
                    () => new DORRIBEX.Shared.Core.Services.AppDetails(
                        "BuildingAcousticsPartner",
                        DORRIBEX.Shared.Core.Services.BkApplication.BuildingAcoustic,
                        DORRIBEX.Shared.Core.Services.BkEnvironment.Office,
                        ["BZ-7350"],
                        [],
                        new Version("1.3"), new Version("1.3")
));
        Mvx.IoCProvider.RegisterSingleton<Cheesebaron.MvxPlugins.DeviceInfo.IDeviceInfo>(() => new DORRIBEX.Shared.WPF.Services.DeviceInfo());
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IPlatformHelperService>(
            () => new DORRIBEX.Shared.WPF.Services.PlatformHelperService());
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Factories.IHttpClientHandlerFactory>(() => new DORRIBEX.Shared.WPF.Factories.HttpClientHandlerFactory());
        // IoCConstruct fills the constructor parameters of MultiWebXiService from the container.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.WebXi.IMultiWebXiService>(()
            => Mvx.IoCProvider.IoCConstruct<DORRIBEX.Shared.Core.Services.WebXi.MultiWebXiService>());

        // IWebXiService is not a separate instance; it resolves to the Master of the shared
        // multi-service singleton.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.WebXi.IWebXiService>(
            () => Mvx.IoCProvider.Resolve<DORRIBEX.Shared.Core.Services.WebXi.IMultiWebXiService>().Master);

        // The measurement service gets the same multi-service singleton that IWebXiService is
        // taken from.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementService>(
            () => new DORRIBEX.Shared.Core.Services.Measuring.WebXiMeasurementService(
                Mvx.IoCProvider.Resolve<DORRIBEX.Shared.Core.Services.WebXi.IMultiWebXiService>()));

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementStorageService>(
        () =>
        {
            return new DORRIBEX.Shared.Core.Services.Measuring.PELTAVELStorageService();
        });

        // PlotService is built with the storage service registered just above, so both use one
        // storage instance.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IPlotService>(
            () => new DORRIBEX.Shared.Core.Services.PlotService(
                Mvx.IoCProvider.Resolve<DORRIBEX.Shared.Core.Services.Measuring.IMeasurementStorageService>()));

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IDiscoveryService>(
            () => new DORRIBEX.Shared.WPF.Services.DiscoveryService());
    }

    protected override void InitializeLastChance()
    {
        // A single text provider instance is registered under both IMvxTextProvider and
        // ResxTextProvider, and it is passed to the services built below.
        var _resxTextProvider = new ResxTextProvider();
        Mvx.IoCProvider.RegisterSingleton<MvvmCross.Localization.IMvxTextProvider>(() => _resxTextProvider);
        // ISettings and IAppDetails must be resolvable at this point; the service is built now
        // rather than on first resolve.
        var analyticsService = new DORRIBEX.Shared.WPF.Services.AnalyticsService(string.Empty, Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.Settings.ISettings>(), Mvx.IoCProvider.Resolve<DORRIBEX.Shared.Core.Services.IAppDetails>());
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IAnalyticsService>(() => analyticsService);
        // The static helper holds the same instance as the container, so code outside the IoC
        // reaches the same analytics service.
        DORRIBEX.Shared.Core.Helpers.AnalyticsHelper.AnalyticsService = analyticsService;

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.LanguageResources.ResxTextProvider>(() => _resxTextProvider);
        // SaveAndLoadSLM keeps its paths in the program settings, so the settings come first.
        var _programSettings = new PRIROLOR.BuildingAcoustics.WPF.Services.BaProgramSettings(_resxTextProvider);

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.WPF.Services.IProgramSettings>(() => _programSettings);

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IProgressService>(() => new DORRIBEX.Shared.WPF.Services.ProgressService(_resxTextProvider));
        // The same settings instance goes to IProgramSettings, SaveAndLoadSLM and HelpService, so
        // they all see the same state.
        var _saveAndLoad = new DORRIBEX.Shared.WPF.Services.SaveAndLoadSLM(_programSettings, "Building Acoustics Partner");

        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.ISaveAndLoad>(() => _saveAndLoad);

        var openSourceJson = DORRIBEX.BuildingAcoustics.Shared.Resources.OpenSourceLicences.OpenSourceLicences.OpenSourceLicencesJson;
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IOpenSourceRepository>(() => new DORRIBEX.Shared.WPF.Services.OpenSourceRepository(openSourceJson));

        // The project service is built eagerly from the save-and-load instance above and from
        // resolved settings and device info.
        var projService = new DORRIBEX.Shared.Core.Ba.Services.BaProjectService(_saveAndLoad, _resxTextProvider, Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.Settings.ISettings>(), Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.DeviceInfo.IDeviceInfo>());
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Ba.Services.IBaProjectService>(() => projService);
        // IBaProjectService and IProjectService resolve to the same object.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IProjectService>(() => projService);
        // GraphColorSettings receives the concrete project service instance rather than resolving
        // it.
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.WPF.Services.IGraphColorSettings>(() => new DORRIBEX.Shared.WPF.Services.GraphColorSettings(_resxTextProvider, projService, "Building Acoustics Partner"));
        // The LazyConstruct registrations build their type on the first resolve and inject its
        // constructor parameters from the container.
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DORRIBEX.Shared.WPF.Services.ICopyPasteService, DORRIBEX.Shared.WPF.Services.CopyPasteService>();
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DORRIBEX.Shared.Core.Services.IAudioPlayerService, DORRIBEX.Shared.WPF.Services.AudioPlayerService>();
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.WPF.Services.IHelpService>(() => new DORRIBEX.Shared.WPF.Services.HelpService(_programSettings));
        Mvx.IoCProvider.RegisterSingleton<DORRIBEX.Shared.Core.Services.IPermissionService>(() => new DORRIBEX.Shared.WPF.Services.PermissionService());
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DORRIBEX.Shared.Core.Services.IDialogMessageService, DORRIBEX.Shared.Core.Services.DialogMessageService>();
        Mvx.IoCProvider.LazyConstructAndRegisterSingleton<DORRIBEX.Shared.Core.Services.IInstrumentLogService, DORRIBEX.Shared.WPF.Services.InstrumentLogService>();
    }

}
