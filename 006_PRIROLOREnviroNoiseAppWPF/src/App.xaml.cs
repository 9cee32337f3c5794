using System.Windows;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Views;
using PRIROLOR.EnviroNoiseApp.WPF.Services;
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using Velopack;

namespace PRIROLOR.EnviroNoiseApp.WPF
{
    /// <summary>
    /// The application: MvvmCross setup, the start-up arguments ("--project FILE"), the scripting pipe and the Velopack updates.
    /// </summary>
    public partial class App : MvxApplication
    {
        public static App TheApp;
        private ScriptingServiceFacade _facade;
        private static UpdateManager? _updateManager;
        private static UpdateInfo? _pendingUpdate;

        /// <summary>
        /// The project file to open, given as "--project FILE".
        /// </summary>
        public string? Argument { get; private set; }

        public App()
        {
            TheApp = this;
        }

        protected override void RegisterSetup()
        {
            this.RegisterSetupType<Setup<DORRIBEX.Shared.Core.App<MainWindowViewModel>>>();
        }

        public override void ApplicationInitialized()
        {
            if (MainWindow == null)
                return;
            MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow).EnsureInitialized();
        }

        /// <summary>
        /// Called from the MainWindow constructor so MvvmCross is set up before the view model is resolved.
        /// </summary>
        public void BypassInit()
        {
            RegisterSetup();
            ApplicationInitialized();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Velopack first: when started by the installer with a hook argument it may exit the process.
            VelopackApp.Build().Run();
            if (e.Args.Length > 1 && e.Args[0].Contains("--project") && e.Args[1].Length > 0)
                Argument = e.Args[1];
            DORRIBEX.Shared.Core.Models.OxyPlot.ThreadHelper.Initialize(Environment.CurrentManagedThreadId);
            _facade = new();
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _facade.Close();
            base.OnExit(e);
        }

        public async Task<UpdateInfo?> CheckForUpdates(string updateUrl)
        {
            try
            {
                _updateManager = new UpdateManager(updateUrl);
                // Only an installed app can update.
                if (!_updateManager.IsInstalled)
                    return null;
                _pendingUpdate = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
                return _pendingUpdate;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the update found by CheckForUpdates (checks again if there was none).
        /// </summary>
        public async Task<bool> ApplyUpdates(string updateUrl)
        {
            try
            {
                if (_updateManager is null || _pendingUpdate is null)
                {
                    _updateManager = new UpdateManager(updateUrl);
                    _pendingUpdate = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
                    if (_pendingUpdate is null)
                        return false;
                }
                await _updateManager.DownloadUpdatesAsync(_pendingUpdate).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the downloaded update once this process has exited, and restarts the app.
        /// </summary>
        public void RestartAfterUpdate()
        {
            if (_updateManager is null || _pendingUpdate is null)
                return;
            _updateManager.WaitExitThenApplyUpdates(_pendingUpdate.TargetFullRelease);
            Shutdown();
        }
    }
}
