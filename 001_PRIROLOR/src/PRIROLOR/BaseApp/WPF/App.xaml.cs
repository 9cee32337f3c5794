/*
 * Runs startup for the WPF application. It loads program settings and hooks installer lifecycle
 * callbacks that add or remove per-user file association keys in the registry. It reads a
 * --project file argument, shows the splash screen and ends leftover helper processes before
 * handing off to MvvmCross. CheckForUpdates, ApplyUpdates and RestartAfterUpdate share a cached
 * update manager and pending update in static fields, so calling them in that order checks the
 * server only once.
 */
using PRIROLOR.BaseApp.WPF.ViewModels;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Win32;
using MvvmCross.Core;
using MvvmCross.Localization;
using MvvmCross.Platforms.Wpf.Core;
using MvvmCross.Platforms.Wpf.Views;
using Serilog;
using Serilog.Extensions.Logging;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.WPF.Services;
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
using Velopack;
using Velopack.Locators;

namespace PRIROLOR.BaseApp.WPF
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    [SupportedOSPlatform("windows")]
    public partial class App : MvxApplication
    {
        /// <summary>
        /// Assigned in the constructor, so it points at the single running application object.
        /// </summary>
        public static App TheApp = null;
        private IMvxTextProvider _resxTextProvider = null;
        /// <summary>
        /// Static because the static installer callbacks, such as OnAppUninstall, write to it.
        /// </summary>
        private static ProgramSettings _programSettings = null;

        /// <summary>
        /// All three paths are opened under Registry.CurrentUser, so associations are made per user
        /// and need no machine-wide rights.
        /// </summary>
        internal const string RootKey = @"SOFTWARE\Classes";
        internal const string FileExtStr = @"SOFTWARE\Classes\.np";
        internal const string AppExtStr = @"SOFTWARE\Classes\BKNoisePartner";

        /// <summary>
        /// Compared with COMException.ErrorCode in the dispatcher handler; unchecked is needed
        /// because the hex literal is larger than int.MaxValue.
        /// </summary>
        private const int ClipboardCantOpen = unchecked((int)0x800401D0);

        private static UpdateManager _updateManager;
        // Kept so ApplyUpdates doesn't check for updates again.
        private static UpdateInfo _pendingUpdate;

		/// <summary>
		/// Set to true as soon as ApplyUpdates starts, whether or not the download then succeeds.
		/// </summary>
		public static bool Updated { get; private set; }

		public App()
        {
            TheApp = this;
        }

        protected override void RegisterSetup()
        {
            this.RegisterSetupType<Setup<DORRIBEX.Shared.Core.App<MainWindowViewModel>>>();
        }

        /// <summary>
        /// Does nothing until MainWindow is set, which is why MainWindow's constructor assigns it
        /// before calling BypassInit.
        /// </summary>
        public override void ApplicationInitialized()
        {
            if (MainWindow != null)
                MvxWpfSetupSingleton.EnsureSingletonAvailable(Dispatcher, MainWindow).EnsureInitialized();
        }

        /// <summary>
        /// Called from MainWindow's constructor so MvvmCross setup is complete before the view
        /// model is constructed from IoC.
        /// </summary>
        public void BypassInit()
        {
            RegisterSetup();
            ApplicationInitialized();
        }

        protected override void OnStartup(StartupEventArgs e)
        { 
            _resxTextProvider = new ResxTextProvider();
            _programSettings = new ProgramSettings(_resxTextProvider, "Noise Partner");
            // Runs after _programSettings is assigned, because the uninstall callback writes to
            // it.
            ConfigureVelopack();
            
            // For example, arguments of --project "C:\x.np" set Argument to C:\x.np, the same form
            // AddFileAssociations writes into the shell command. A --project with no second
            // argument throws inside the try and is dropped.
            try
            {
                // file with app go to argument 1
                if (e.Args.Length != 0 && e.Args[0].Contains("--project"))
                {
                    // file to open is to argument 2
                    if (e.Args[1].Length > 0)
                    {
                        Argument = e.Args[1];
                    }
                }
            }
            catch (Exception exc)
            { 
            }
            DORRIBEX.Shared.Core.Models.OxyPlot.ThreadHelper.Initialize(Environment.CurrentManagedThreadId);
            // Called directly with null event args, which Application_Startup doesn't read.
            Application_Startup(this, null);
            Storage.DefaultCreator = StorageCreator.FileStreamCreate;
            DisposeOldWordProcesses();
            base.OnStartup(e);    
        }
      
        /// <summary>
        /// The stored map pairs an app process id with a helper process id, both as strings. For
        /// example, {"1200":"3400"} with no running app process 1200 makes the code look up helper
        /// 3400, end it only if it has no main window, and then remove key "1200" whether or not it
        /// was found. Entries whose app process is still running are kept, and the settings are
        /// saved afterwards.
        /// </summary>
        private void DisposeOldWordProcesses()
        {
            var old = _programSettings.WinWordProcessRunning;
            if (old != null && old.Count() != 0)
            {
                // Process names here are looked up without the .exe extension.
                var npProcs = Process.GetProcessesByName("Noise Partner");
                var winWordProcs = Process.GetProcessesByName("WinWord");
                var procsToDispose = new List<(Process, string)>();
                foreach (var npApp in old.Keys)
                {
                    try
                    {
                        if (!npProcs.Any(c => c.Id.ToString() == npApp))
                            procsToDispose.Add((winWordProcs.FirstOrDefault(c => c.Id.ToString() == old[npApp]), npApp));
                    }
                    catch (Exception)
                    { }
                }
                foreach (var disposeProcess in procsToDispose)
                {
                    try
                    {
                        // Only kill a WinWord that has no main window.
                        if (disposeProcess.Item1 != null && disposeProcess.Item1.MainWindowHandle == IntPtr.Zero)
                            disposeProcess.Item1.Kill();
                    }
                    catch (Exception)
                    {
                        // WinWord may have already exited between the query above
                        // and here. Harmless -- the goal is "it's gone".
                    }
                    finally
                    {
                        // Clear the entry no matter what, or it'll be rewritten to
                        // disk at shutdown and re-read next launch.
                        _programSettings.WinWordProcessRunning.Remove(disposeProcess.Item2);
                    }
                }
                _programSettings.Save();
            }
        }

        private static void ConfigureVelopack()
        {
            try
            {
                // Callbacks must be registered before Run, and any exception from Run or from the
                // migration below is ignored.
                VelopackApp.Build()
                    .OnAfterInstallFastCallback(OnInitialInstall)
                    .OnAfterUpdateFastCallback(OnAppUpdate)
                    .OnBeforeUninstallFastCallback(OnAppUninstall)
                    .OnFirstRun(_ => OnFirstRun())
                    .Run();
                MigrateLegacySquirrelInstall();
            }
            catch (Exception)
            {
                // Ignore if launched unpackaged.
            }
        }

        // One-time migration from a legacy Squirrel.Windows install, which kept the app
        // in an "app-{version}" folder: restart through Update.exe and exit.
        private static void MigrateLegacySquirrelInstall()
        {
            // For example, an exe in ...\App\app-1.2.3 gives ...\App as the root. The migration
            // runs only when that root has Update.exe and no "current" folder, so once "current"
            // exists it is skipped.
            var dir = new DirectoryInfo(AppExeDirectory);
            if (!dir.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase) || dir.Parent == null)
                return;

            var rootAppDir = dir.Parent.FullName;
            var updateExe = Path.Combine(rootAppDir, "Update.exe");
            if (!File.Exists(updateExe) || Directory.Exists(Path.Combine(rootAppDir, "current")))
                return;

            // Passes this process's id with --waitPid, and the Exit call below lets that wait
            // finish.
            Process.Start(new ProcessStartInfo
            {
                FileName = updateExe,
                WorkingDirectory = rootAppDir,
                UseShellExecute = false,
                ArgumentList = { "start", "--waitPid", Environment.ProcessId.ToString() }
            });
            Environment.Exit(0);
        }

        // Directory that contains the running executable.
        private static string AppExeDirectory
        {
            // Environment.ProcessPath can be null, in which case the app base directory is used
            // instead.
            get => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        }

        /// <summary>
        /// Removes the old keys first because AddFileAssociations returns early while the extension
        /// key exists, so the command would keep pointing at the old install folder.
        /// </summary>
        private static void OnAppUpdate(SemanticVersion version)
        {
            RemoveFileAssociations();
            AddFileAssociations(AppExeDirectory);
        }

        private static void OnAppUninstall(SemanticVersion version)
        {
            _programSettings.EulaAccepted = false;
            RemoveFileAssociations();
        }

        private static void OnFirstRun()
        {
            var rootAppDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lorvinia_and_Drabera_Noise_Partner");
            // Re-registers only when the exe runs from under the per-user install folder in
            // LocalApplicationData.
            if (AppExeDirectory.StartsWith(rootAppDirectory))
            {
                RemoveFileAssociations();
                AddFileAssociations(AppExeDirectory);
            }
        }

        private static void OnInitialInstall(SemanticVersion version)
        {
            AddFileAssociations(AppExeDirectory);
        }

        private static void RemoveFileAssociations()
        {
            // The extension key is deleted as a single key, while the ProgID key is deleted with
            // its whole tree, including its shell and icon subkeys.
            if (Registry.CurrentUser.OpenSubKey(FileExtStr) != null)
                Registry.CurrentUser.DeleteSubKey(FileExtStr);

            if (Registry.CurrentUser.OpenSubKey(AppExtStr) != null)
                Registry.CurrentUser.DeleteSubKeyTree(AppExtStr);
        }

        private static void AddFileAssociations(string rootAppDirectory)
        {
            // An existing extension key is never overwritten, so callers that need to refresh the
            // keys must call RemoveFileAssociations first.
            if (Registry.CurrentUser.OpenSubKey(FileExtStr) != null)
                return;

            // association for file extensions
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(FileExtStr);
            // The extension's default value names the ProgID key created just below, which is how
            // the shell finds the open command and the icon.
            regKey?.SetValue("", "BKNoisePartner");
            regKey?.Close();

            regKey = Registry.CurrentUser.CreateSubKey(AppExtStr);
            // association for executable
            var regKeyApp = regKey?.CreateSubKey(@"shell\open\command");
            if (regKeyApp != null)
            {
                // For example, a folder C:\App and an assembly named Foo give: C:\App\Foo.exe
                // --project "%1". OnStartup parses this form.
                regKeyApp.SetValue("", rootAppDirectory + Path.DirectorySeparatorChar + Assembly.GetExecutingAssembly().GetName().Name + ".exe --project \"%1\"");
            }
            
            regKeyApp = regKey?.CreateSubKey("DefaultIcon");
            regKeyApp?.SetValue("", System.IO.Path.GetDirectoryName(Assembly.GetCallingAssembly().Location) + Path.DirectorySeparatorChar + "Resources" + Path.DirectorySeparatorChar + "NoisePartnerDocument.ico");
        }

        /// <summary>
        /// Returns null when the app isn't installed, when no update is found, or when the check
        /// fails. A found update is cached for ApplyUpdates and RestartAfterUpdate.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdates(string updateUrl)
        {
            try
            {
                _updateManager = new UpdateManager(updateUrl);
                if (!_updateManager.IsInstalled)
                    return null;

                _pendingUpdate = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
                return _pendingUpdate;
            }
            catch (Exception)
            {
                // No network / update server unreachable - silently skip this update attempt.
            }

            return null;
        }

        /// <summary>
        /// Reuses the cached manager and update from CheckForUpdates when both exist, and otherwise
        /// checks again. A true result only means the download finished; RestartAfterUpdate applies
        /// it.
        /// </summary>
        public async Task<bool> ApplyUpdates(string updateUrl)
        {
            try
            {
                Updated = true;
                if (_updateManager == null || _pendingUpdate == null)
                {
                    _updateManager = new UpdateManager(updateUrl);
                    _pendingUpdate = await _updateManager.CheckForUpdatesAsync().ConfigureAwait(false);
                    if (_pendingUpdate == null)
                        return false;
                }

                await _updateManager.DownloadUpdatesAsync(_pendingUpdate).ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                // No network / download failed - silently skip this update attempt.
            }

            return false;
        }

        public void RestartAfterUpdate()
        {
            // Does nothing unless an update was found and cached by one of the two methods above.
            if (_updateManager == null || _pendingUpdate == null)
                return;

            // The updater waits for this process to exit before applying the update, so Shutdown
            // must follow.
            _updateManager.WaitExitThenApplyUpdates(_pendingUpdate.TargetFullRelease, false, true);
            Shutdown();
        }

		/// <summary>
		/// Marks only the clipboard COM error as handled; any other exception, COM or not, stays
		/// unhandled.
		/// </summary>
		private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			var error = e.Exception as System.Runtime.InteropServices.COMException;
			if (error != null)
			{
				switch (error.ErrorCode)
				{
					case ClipboardCantOpen:
						e.Handled = true;
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Set only from the --project argument in OnStartup, and null otherwise.
		/// </summary>
		public string Argument { get; private set; }

		private void Application_Startup(object sender, StartupEventArgs e)
		{
			//***load splash screen
			var uri = new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Resources/NoisePartnerSplashScreen.png", UriKind.Absolute);
			var image = new System.Windows.Media.Imaging.BitmapImage(uri);
            // The splash screen opened here stays up until MainWindow_Loaded closes it.
            BKSplashScreen.Show(image, true, "NOISE PARTNER", Assembly.GetExecutingAssembly().GetName().Version.ToString(), _resxTextProvider.GetText("","", "Loading"), true, null, System.Windows.Media.Color.FromRgb(32, 46, 45));
			BKSplashScreen.Progress = 100;
			BKApp.Logo = BKLogoBrand.BELROFEN;       
        }
    }
}
