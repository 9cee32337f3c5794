/*
 * Starts the WPF application. OnStartup builds the text provider and program settings, runs the
 * Velopack install hooks, reads a --project file argument, shows the splash screen and ends
 * WinWord processes left by earlier runs, then hands over to MvvmCross. MvvmCross setup is driven
 * from MainWindow's constructor through BypassInit. Static helpers keep the per-user .ba file
 * association in the registry in step with install, update, first run and uninstall, and copy or
 * remove a launcher in the install root. CheckForUpdates, ApplyUpdates and RestartAfterUpdate
 * share a static update manager and pending update, so each reuses what the previous one found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PRIROLOR.BuildingAcoustics.WPF.Services;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;

using Microsoft.Win32;

using MvvmCross.Core;
using MvvmCross.Localization;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Views;

using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.WPF.Services;

using Velopack;

namespace PRIROLOR.BuildingAcoustics.WPF
{
    [SupportedOSPlatform("windows")]
    public partial class App : MvxApplication
    {
        /// <summary>
        /// Set in the constructor so other code can reach the running instance.
        /// </summary>
        public static App TheApp;
        private IMvxTextProvider _resxTextProvider;
        public static bool Updated { get; private set; }

        /// <summary>
        /// Static so the static Velopack callbacks can use it. It is assigned in OnStartup before
        /// ConfigureVelopack runs, which OnAppUninstall relies on.
        /// </summary>
        private static ProgramSettings _programSettings;
        // Registry key names used by the installer, necessary for removing during the uninstall process
        internal const string RootKey = "SOFTWARE\\Classes";
        /// <summary>
        /// Both keys live under HKEY_CURRENT_USER. The .ba extension key names the application key,
        /// and AddFileAssociations writes that key's shell\open\command and DefaultIcon subkeys.
        /// </summary>
        internal const string FileExtStr = @"SOFTWARE\Classes\.ba";
        internal const string AppExtStr = @"SOFTWARE\Classes\BKBuildingAcousticsPartner";

        private OfficeServiceFacade _facade;
        /// <summary>
        /// Shared by the update methods below: CheckForUpdates fills both fields, ApplyUpdates
        /// reuses or refills them, and RestartAfterUpdate needs both to be set.
        /// </summary>
        private static UpdateManager? _updateManager;
        private static UpdateInfo? _pendingUpdate;
        private const string VelopackTitle = "Building Acoustics Partner";
        public App()
        {
            TheApp = this;
        }

        protected override void RegisterSetup()
        {
            this.RegisterSetupType<Setup<DORRIBEX.Shared.Core.App<PRIROLOR.BuildingAcoustics.WPF.ViewModels.MainWindowViewModel>>>();
        }

        public override void ApplicationInitialized()
        {
            // MvvmCross setup needs the main window. MainWindow's constructor sets itself as
            // MainWindow before calling BypassInit, so the window exists by the time this runs.
            if (MainWindow == null)
                return;
            MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow).EnsureInitialized();
        }

        public void BypassInit()
        {
            RegisterSetup();
            ApplicationInitialized();
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            // The text provider comes first because BaProgramSettings and the splash text in
            // Application_Startup both use it.
            _resxTextProvider = new ResxTextProvider();
            _programSettings = new BaProgramSettings(_resxTextProvider, VelopackTitle);
            ConfigureVelopack();

            try
            {
                if ((e.Args.Length > 0) && (e.Args[0].Contains("--project") && e.Args[1].Length > 0))
                    this.Argument = e.Args[1];
            }
            catch (Exception) { }

            DORRIBEX.Shared.Core.Models.OxyPlot.ThreadHelper.Initialize(Environment.CurrentManagedThreadId);
            // Passes null for the event arguments; Application_Startup only shows the splash
            // screen, which MainWindow_Loaded later closes.
            this.Application_Startup(this, null);

            Storage.DefaultCreator = StorageCreator.FileStreamCreate;

            _facade = new();
            DisposeOldWordProcesses();
            base.OnStartup(e);
        }

        private void DisposeOldWordProcesses()
        {
            // check if we have an already running WinWord process left-over from earlier runs
            Dictionary<string, string>? oldWinWordProcesses = _programSettings.WinWordProcessRunning;
            // The stored map goes from the process id of a former app instance to a WinWord
            // process id, both as strings. Only entries whose app id no longer matches a running
            // app process are collected for disposal.
            if (oldWinWordProcesses is not null && oldWinWordProcesses.Count() is not 0)
            {
                var allProcesses = System.Diagnostics.Process.GetProcessesByName("BuildingAcoustics");
                var allWordProcesses = System.Diagnostics.Process.GetProcessesByName("WinWord");
                var winwordProcessesToDispose = new List<(System.Diagnostics.Process process, string baApp)>();

                // Collect the process objects while we're enumerating it
                foreach (string baApp in oldWinWordProcesses.Keys)
                {
                    try
                    {
                        bool processExists = allProcesses.Any(c => c.Id.ToString() == baApp); // check if the app is still running first
                        if (!processExists)
                            winwordProcessesToDispose.Add((allWordProcesses.FirstOrDefault(c => c.Id.ToString() == oldWinWordProcesses[baApp])!, baApp));
                    }
                    catch (Exception) { }
                }

                // Entries are removed in this second loop because changing the dictionary while
                // its Keys are being enumerated above would throw.
                foreach ((System.Diagnostics.Process? process, string baApp) winProcess in winwordProcessesToDispose)
                {
                    try
                    {
                        // A WinWord process is killed only when it has no main window; one showing
                        // a window keeps running. Either way, the finally block removes the entry,
                        // and the settings are saved once after the loop.
                        if (winProcess.process is not null && winProcess.process.MainWindowHandle == IntPtr.Zero) winProcess.process.Kill();
                    }
                    catch (Exception)
                    { }
                    finally
                    {
                        // Remove registry value if app not found
                        _programSettings.WinWordProcessRunning.Remove(winProcess.baApp);
                    }
                }
                _programSettings.Save();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _facade.Close();
            base.OnExit(e);
        }

        #region VelopackHandlers
        private static void ConfigureVelopack()
        {
            try
            {
                // Registers the install, update, uninstall and first-run hooks and lets Velopack
                // run them. Any failure here, including one in the migration step, is swallowed so
                // startup continues.
                VelopackApp.Build()
                    .OnAfterInstallFastCallback(OnInitialInstall)
                    .OnAfterUpdateFastCallback(OnAppUpdate)
                    .OnBeforeUninstallFastCallback(OnAppUninstall)
                    .OnFirstRun(_ => OnFirstRun()).Run();
                MigrateLegacySquirrelInstall();
            }
            catch (Exception) { }
        }

        private static void MigrateLegacySquirrelInstall()
        {
            var exeDir = new DirectoryInfo(AppExeDirectory);
            // This applies only when the exe sits in an app-* folder under an install root. That
            // root must also hold Update.exe and must not yet have a current folder.
            if (!exeDir.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) || exeDir.Parent is null)
                return;

            var rootAppDir = exeDir.Parent.FullName;
            var squirrelUpdateExe = Path.Combine(rootAppDir, "Update.exe");
            var velopackCurrentDir = Path.Combine(rootAppDir, "current");

            if (!File.Exists(squirrelUpdateExe) || Directory.Exists(velopackCurrentDir))
                return;

            // Fire-and-forget: Velopack handles first-install relocalization + launch
            // of the new version. We exit quickly so the window/taskbar never flash,
            // and so Velopack doesn't see our process as still alive when it deletes app-*/.
            var psi = new ProcessStartInfo
            {
                FileName = squirrelUpdateExe,
                WorkingDirectory = rootAppDir,
                UseShellExecute = false,
                ArgumentList = { "start", "--waitPid", Environment.ProcessId.ToString() }
            };
            Process.Start(psi);
            Environment.Exit(0);
        }

        /// <summary>
        /// Folder of the running executable, falling back to the app base directory when
        /// ProcessPath yields no directory.
        /// </summary>
        private static string AppExeDirectory =>
            Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

        /// <summary>
        /// Copies the launcher with the fixed legacy name in the install root to a file named after
        /// the current exe, overwriting it, unless both paths are the same. Any failure is ignored.
        /// </summary>
        private static void CreateLegacyRootLauncher()
        {
            try
            {
                var rootAppDir = new DirectoryInfo(AppExeDirectory).Parent?.FullName;
                var exeName = Path.GetFileName(Environment.ProcessPath);
                if (rootAppDir is null || string.IsNullOrEmpty(exeName))
                    return;

                var legacyPath = Path.Combine(rootAppDir, "Building Acoustics Partner.exe");
                var currentPath = Path.Combine(rootAppDir, exeName);
                if (File.Exists(legacyPath) && !string.Equals(legacyPath, currentPath, StringComparison.OrdinalIgnoreCase))
                    File.Copy(legacyPath, currentPath, overwrite: true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Undoes CreateLegacyRootLauncher at uninstall by deleting the copy named after the
        /// current exe in the install root; the legacy-named file itself is kept.
        /// </summary>
        private static void RemoveLegacyRootLauncher()
        {
            try
            {
                var rootAppDir = new DirectoryInfo(AppExeDirectory).Parent?.FullName;
                var exeName = Path.GetFileName(Environment.ProcessPath);
                if (rootAppDir is null || string.IsNullOrEmpty(exeName))
                    return;

                var legacyPath = Path.Combine(rootAppDir, "Building Acoustics Partner.exe");
                var currentPath = Path.Combine(rootAppDir, exeName);
                if (File.Exists(currentPath) && !string.Equals(legacyPath, currentPath, StringComparison.OrdinalIgnoreCase))
                    File.Delete(currentPath);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The association is removed and written again because AddFileAssociations leaves an
        /// existing .ba key alone; rewriting it makes the open command point at the current exe
        /// directory.
        /// </summary>
        private static void OnAppUpdate(SemanticVersion version)
        {
            CreateLegacyRootLauncher();
            RemoveFileAssociations();
            AddFileAssociations(AppExeDirectory);
        }

        private static void OnAppUninstall(SemanticVersion version)
        {
            // Restore the per-user EULA marker so the next install shows the EULA again.
            _programSettings.EulaAccepted = false;
            RemoveFileAssociations();
            RemoveLegacyRootLauncher();
        }

        /// <summary>
        /// Rewrites the association only when the exe runs from inside a fixed folder under
        /// LocalApplicationData; any other location keeps whatever is registered.
        /// </summary>
        private static void OnFirstRun()
        {
            var localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lorvinia_and_Drabera_BuildingAcoustics_Partner");

            // make sure, that this folder runs as app
            if (AppExeDirectory.StartsWith(localFolder))
            {
                RemoveFileAssociations();
                AddFileAssociations(AppExeDirectory);
            }
        }

        private static void OnInitialInstall(SemanticVersion version)
        {
            CreateLegacyRootLauncher();
            AddFileAssociations(AppExeDirectory);
        }
        #endregion
        #region FileAssociations
        /// <summary>
        /// Each key is opened first because deleting a missing key throws. The application key goes
        /// with its whole subtree.
        /// </summary>
        private static void RemoveFileAssociations()
        {
            if (Registry.CurrentUser.OpenSubKey(FileExtStr) is not null)
                Registry.CurrentUser.DeleteSubKey(FileExtStr);

            if (Registry.CurrentUser.OpenSubKey(AppExtStr) is not null)
                Registry.CurrentUser.DeleteSubKeyTree(AppExtStr);
        }

        /// <summary>
        /// Adds the file associations to the registry for the .ba file ending
        /// </summary>
        /// <param name="rootAppDirectory">The directory of the executable</param>
        private static void AddFileAssociations(string rootAppDirectory)
        {
            // Get subkey with '.ba'
            RegistryKey? regExt = Registry.CurrentUser.OpenSubKey(FileExtStr);

            // If RegSubKey '.ba' exist already, don't overwrite anything! Just leave here.
            if (regExt != null)
            {
                return;
            }

            // Create subkey with '.ba'
            regExt = Registry.CurrentUser.CreateSubKey(FileExtStr);
            // The default value of the .ba key names the application key, which is how the shell
            // finds the open command and icon.
            regExt?.SetValue("", "BKBuildingAcousticsPartner");
            regExt?.Close();

            // Create registry key BKBuildingAcousticsPartner
            RegistryKey? regApp = Registry.CurrentUser.CreateSubKey(AppExtStr);

            // shell\open\command
            RegistryKey? regKey = regApp?.CreateSubKey(@"shell\open\command");
            // For exe directory C:\App and assembly name X, this writes "C:\App\X.exe" --project
            // "%1", the form OnStartup parses; the shell replaces %1 with the opened file's path.
            regKey?.SetValue("", $"\"{rootAppDirectory}{System.IO.Path.DirectorySeparatorChar}{Assembly.GetExecutingAssembly().GetName().Name}.exe\" --project \"%1\"");

            // DefaultIcon
            regKey = regApp?.CreateSubKey("DefaultIcon");
            // The icon path comes from the calling assembly's location rather than from
            // rootAppDirectory, pointing at Resources\BuildingAcoustics.ico beside it.
            regKey?.SetValue("", Path.GetDirectoryName(Assembly.GetCallingAssembly().Location)
                                + System.IO.Path.DirectorySeparatorChar.ToString() + "Resources"
                                + System.IO.Path.DirectorySeparatorChar.ToString() + "BuildingAcoustics.ico");
        }
        #endregion

        #region Velopack-Updates
        public async Task<UpdateInfo?> CheckForUpdates(string updateUrl)
        {
            try
            {
                // Each call replaces the shared manager. When the app is not installed, or
                // anything throws, the result is null and any earlier pending update is kept.
                _updateManager = new UpdateManager(updateUrl);
                // Only works when the app is properly installed (e.g. via Velopack setup)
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
        /// Downloads and applies the update
        /// </summary>
        public async Task<bool> ApplyUpdates(string updateUrl)
        {
            try
            {
                // Updated turns true as soon as this runs, whether or not the download succeeds.
                // Without a prior check it checks for itself and returns false when no update is
                // found; download errors also give false.
                Updated = true;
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
        /// Applies the downloaded update and restarts the application
        /// </summary>
        public void RestartAfterUpdate()
        {
            if (_updateManager is null || _pendingUpdate is null)
                return;
            // The update is applied only after this process exits, so Shutdown has to follow.
            // Without both shared fields set, the method does nothing.
            _updateManager.WaitExitThenApplyUpdates(_pendingUpdate.TargetFullRelease);
            this.Shutdown();
        }
        #endregion

        #region Additional COM helpers
        /// <summary>
        /// Marks one specific COMException error code as handled so the dispatcher does not treat
        /// it as unhandled; every other exception is left as it is.
        /// </summary>
        private void Application_DispatcherUnhandledException(
            object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception is COMException comException)
            {
                int ignoredErrorCode = -2147221040;
                if (comException.ErrorCode == ignoredErrorCode)
                    e.Handled = true;
            }
        }
        #endregion
        #region InitializeComponent
        /// <summary>
        /// Holds the (optional) project filename to load when the user opens a .ba file
        /// </summary>
        public string? Argument { get; private set; }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var splashImage = new BitmapImage(new Uri(
                $"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Resources/BuildingAcousticNoisePartner.png",
                UriKind.Absolute));

            BKSplashScreen.Show(
                splashImage,
                true,
                "BUILDING ACOUSTICS PARTNER",
                Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
                _resxTextProvider.GetText("", "", "Loading"),
                true,
                null,
                System.Windows.Media.Color.FromRgb(28, 80, 115));

          
                // Progress jumps straight to 100 right after showing; the splash stays up until
                // MainWindow_Loaded closes it.
                BKSplashScreen.Progress = 100;

                BKApp.Logo = BKLogoBrand.CyriRia;
        }
        #endregion

    }
}
