/*
 * Runs a named-pipe automation server through which one external client drives the running WPF
 * application with text commands. The constructor starts ServerThread in the background. It
 * accepts a connection, swaps version strings with the client, then reads commands one at a time,
 * runs each action on the UI thread through the dispatcher and writes a reply string. Commands
 * whose work finishes later block on the _waitForDone semaphore while _waitingFor names the
 * completion they expect; MainWindowViewModel_PropertyChanged watches the main view model and
 * releases the semaphore when that notification arrives. Close stops the outer loop and cancels a
 * pending connection wait.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using PRIROLOR.EnviroNoiseApp.WPF.ViewModels;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.Helpers;
using MvvmCross.Localization;
using MvvmCross;
using System.Windows;

namespace PRIROLOR.EnviroNoiseApp.WPF.Services
{
    /// <summary>
    /// Facade of scripting 
    /// </summary>
    public class ScriptingServiceFacade
    {
        /// <summary>
        /// Command names a client sends. ServerThread matches them by StartsWith, except Shutdown,
        /// which must match exactly. Arguments follow the name separated by '*', e.g.
        /// "OpenProject*site.enp".
        /// </summary>
        public const string ShutdownID = "Shutdown";
        public const string OpenProjectID = "OpenProject";
        public const string CloseProjectID = "CloseProject";

        /// <summary>
        /// Carries one argument after the '*', which is handed unchecked to Import2250Data.
        /// </summary>
        public const string Import2250XMLID = "Import2250XML";
        /// <summary>
        /// Matching is by prefix and tested in the order of the if chain, so any command beginning
        /// with "Export" lands in the Export branch. A new ID that starts with an existing one
        /// would be taken by the earlier branch.
        /// </summary>
        public const string ExportID = "Export";
        /// <summary>
        /// Set true once a client passes the handshake, and set false in the catch and in Close. It
        /// is static, so every instance shares it.
        /// </summary>
        public static bool ClientConnected { get; set; }

        /// <summary>
        /// Starts at count 0, so each Wait blocks until a Release comes either from the
        /// property-change handler or from the dispatcher lambda of the same command. Each command
        /// that waits consumes one Release.
        /// </summary>
        private SemaphoreSlim _waitForDone = new SemaphoreSlim(0);        
        /// <summary>
        /// Name of the notification the pipe thread is blocked on. The handler may replace it with
        /// a result (OpenFailed, TaskFailed) before releasing, and the pipe thread reads that value
        /// after Wait returns; after a success the handler empties it.
        /// </summary>
        private string _waitingFor = string.Empty;
        /// <summary>
        /// Its token is passed only to WaitForConnectionAsync; Close cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Used only by the Shutdown command to end the application.
        /// </summary>
        private App TheApp { get; } = Application.Current as App;

        /// <summary>
        /// Report gets its release from its own dispatcher lambda; the handler has no case for this
        /// name.
        /// </summary>
        public const string ReportID = "Report";

        /// <summary>
        /// The argument is a localized task caption that SwitchTask maps to TaskbarSelectedIndex 0
        /// to 3.
        /// </summary>
        public const string SwitchTaskID = "SwitchTask";
        /// <summary>
        /// The argument is compared against calculation names, assessment names and measurement
        /// table cells, in that order.
        /// </summary>
        public const string SelectNodeID = "SelectNode";
        /// <summary>
        /// The argument must equal a name in MainMenuViewModel.Languages.
        /// </summary>
        public const string SetLanguageID = "SetLanguage";
        /// <summary>
        /// Takes "true" or "false" for IsTasksExpanded.
        /// </summary>
        public const string ToggleRightSideMenuID = "ToggleRightSideMenu";
        /// <summary>
        /// Takes a flag and a localized panel caption for the right side panels.
        /// </summary>
        public const string SwitchRightSideSubMenuID = "SwitchRightSideSubMenu";
        public const string ToggleLeftSideMenuID = "ToggleLeftSideMenu";
        public const string SwitchLeftSideSubMenuID = "SwitchLeftSideSubMenu";
        /// <summary>
        /// Takes a flag and a caption; the flag is used only by the Search panel.
        /// </summary>
        public const string SubMenuPropertiesToggleID = "SubMenuPropertiesToggle";
        /// <summary>
        /// Takes one caption and runs the matching add command once.
        /// </summary>
        public const string SubMenuAddLineID = "SubMenuAddLine";
        /// <summary>
        /// Takes "true" or "false" for the desired all-selected state.
        /// </summary>
        public const string SelectAllID = "SelectAll";
        /// <summary>
        /// Clients send the value "ImpulsesExport", which differs from the field name; arguments
        /// are output file, minimum factor and maximum factor.
        /// </summary>
        public const string ExportImpulsesID = "ImpulsesExport";

        /// <summary>
        /// Clients send the value "ImportFromNasNAS"; arguments are a path and a project name.
        /// </summary>
        public const string ImportFromNasID = "ImportFromNasNAS";
        /// <summary>
        /// Clients send the value "ImportFromInstrumentNAS"; arguments are a source and a project
        /// name.
        /// </summary>
        public const string ImportFromInstrumentID = "ImportFromInstrumentNAS";
        /// <summary>
        /// The argument is the target file, whose directory must already exist.
        /// </summary>
        public const string SaveProjectID = "SaveProject";

        /// <summary>
        /// Arguments are a source and a measurement URL; this command passes true to
        /// ImportMeasurement.
        /// </summary>
        public const string ImportMeasurementFromInstrumentID = "ImportMeasurementFromInstrument";
        /// <summary>
        /// Same arguments as the instrument variant; this command passes false to
        /// ImportMeasurement.
        /// </summary>
        public const string ImportMeasurementFromNASID = "ImportMeasurementFromNAS";



        /// <summary>
        /// Main constructor
        /// </summary>
        public ScriptingServiceFacade()
        {
            // The fixed pipe name clients connect to.
            _pipeName = "ENPAutomation";
            // Starts the server loop on a thread-pool thread so the constructor returns at once.
            // The returned task is not kept.
            Task.Run(ServerThread);
        }
        /// <summary>
        /// A null _pipeServer means the next pass of the outer loop creates a new server stream.
        /// The catch disposes and nulls it after a failure.
        /// </summary>
        private readonly string _pipeName;
        private NamedPipeServerStream _pipeServer;
        /// <summary>
        /// Set by Close, by the Shutdown command, and by the catch when an exception occurs with no
        /// pipe. It is read only at the top of the outer loop, so it does not stop a session
        /// already in the inner loop.
        /// </summary>
        private bool _close;

        /// <summary>
        /// The main loop of the server
        /// </summary>
        private async void ServerThread()
        {
            // Each pass serves one client connection. After a session ends or fails, control
            // returns here to accept the next one.
            while (!_close)
            {
                try
                {
                    // Reuses the existing stream unless the catch disposed it. One instance is
                    // allowed, in byte mode, with asynchronous I/O so the connection wait can take
                    // a cancellation token.
                    if (_pipeServer == null)
                        _pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    // Blocks until a client connects. When Close cancels the token, this throws
                    // OperationCanceledException, which the catch below handles.
                    await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                    // Subscribes to the main view model's notifications so long-running commands
                    // can be released. This is done on each accepted connection, before the
                    // handshake.
                    MainWindow.TheMainWindow.MainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
                    // StreamString wraps the pipe for string messages. Its reads and writes below
                    // are called without await on this thread.
                    StreamString ss = new StreamString(_pipeServer);
                    // The server speaks first; the client must then answer with its identifier.
                    ss.WriteString("DORRIBEX Office Service v2");

                    string clientName = ss.ReadString();
                    // Only this exact client string is accepted. Anything else gets "Unknown
                    // version", and the exception moves control to the catch, which disposes the
                    // pipe so a fresh one waits for the next client.
                    if (clientName != "DORRIBEX Office v1")
                    {
                        ss.WriteString("Unknown version");
                        throw new Exception("unknown client");
                    }

                    // Confirms the handshake; every later message from the client is treated as a
                    // command.
                    ss.WriteString("Connection accepted");
                    ClientConnected = true;

                    // Command loop for this client. It leaves only when ReadString returns null or
                    // an exception reaches the catch.
                    while (true)
                    {
                        // Cleared while waiting for input, so ExecutingScript is true only while a
                        // command is being carried out.
                        ThreadHelpers.ExecutingScript = false;
                        string command = ss.ReadString();
                        // A null read ends the session. The outer loop then goes round again with
                        // the same pipe object.
                        if (command == null) break;

                        ThreadHelpers.ExecutingScript = true;
                        // Matched by exact equality, unlike the prefix tests below.
                        if (command == ShutdownID)
                        {
                            // Runs synchronously on the UI thread. The project is cleared and "OK"
                            // is written before Shutdown is called, so the client gets its reply
                            // first; _close ends the outer loop.
                            MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                            {
                                MainWindow.TheMainWindow.MainWindowViewModel.ClearProject();
                                ss.WriteString("OK");
                                _close = true;
                                TheApp.Shutdown();
                            });

                            continue;
                        }

                        // "OpenProject*site.enp" splits into ["OpenProject","site.enp"]. A missing
                        // argument or a file that does not exist gets the error reply without
                        // touching the UI.
                        if (command.StartsWith(OpenProjectID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1 && File.Exists(arguments[1]))
                            {
                                // Completion of the open is reported afterwards through
                                // PropertyChanged, so the pipe thread waits on the semaphore
                                // below.
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.OpenProject(arguments[1], false, false, false);
                                });
                                // The handler narrows this to "OpenCompleted" on the first
                                // OpenCompleted notification and then releases; an OpenFailed
                                // notification replaces it with "OpenFailed" and releases. The
                                // value is set after the dispatcher call has returned.
                                _waitingFor = "OpenCompleted&&EverythingLoaded";
                                _waitForDone.Wait();
                                
                                // After a successful open the handler has emptied _waitingFor, so
                                // only the OpenFailed result takes this branch.
                                if (_waitingFor == "OpenFailed") { ss.WriteString("Error: project could not be opened"); continue; }
                                // An open can succeed while a measurement failed to load. The
                                // first measurement carrying an UnexpectedException is reported,
                                // and the null-conditional access covers a missing project or
                                // measurement list.
                                Measurement measurement = MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject?.Measurements?.FirstOrDefault((m) => m.UnexpectedException != null);
                                if (measurement != null) ss.WriteString("Unexpected exception during measurement load: " + measurement.UnexpectedException.Message);
                                else ss.WriteString("OK");
                            }
                            else ss.WriteString("Error: No valid project specified");

                            continue;
                        }

                        // Takes no arguments. The reply is written from the UI thread after
                        // ClearProject returns.
                        if (command.StartsWith(CloseProjectID))
                        {
                            MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                            {
                                MainWindow.TheMainWindow.MainWindowViewModel.ClearProject();
                                ss.WriteString("OK");
                            });

                            continue;
                        }
                        
                        // The result arrives as a TaskOK or TaskFailed notification, which the
                        // handler turns into a release.
                        if (command.StartsWith(Import2250XMLID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1)
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.Import2250Data(arguments[1]);
                                });
                                // On failure the handler stores "TaskFailed"; on success it
                                // empties the field. Anything other than "TaskFailed" therefore
                                // counts as success.
                                _waitingFor = "TaskOK";
                                _waitForDone.Wait();
                                if (_waitingFor != "TaskFailed")
                                    ss.WriteString("OK");
                                else ss.WriteString("Import failed");




                            }
                            else ss.WriteString("Error: No project specified");
                            continue;
                        }
                        // Only checks that the target's directory exists. Path.GetDirectoryName of
                        // a bare file name such as "site.enp" is empty, and Path.Exists returns
                        // false for it, so such a name gets the error reply.
                        if (command.StartsWith(SaveProjectID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1 && Path.Exists(Path.GetDirectoryName(arguments[1])))
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.SaveAs(arguments[1]);
                                });
                                // No semaphore wait here: "OK" is sent as soon as SaveAs returns
                                // on the UI thread.
                                ss.WriteString("OK");
                            }
                            else ss.WriteString("Error: No valid project specified");

                            continue;
                        }
                        // Needs an output file argument and a loaded project. The CurrentProject
                        // check runs on the pipe thread, outside the dispatcher.
                        if (command.StartsWith(ExportID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1)
                            {
                                if (MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject != null)
                                {
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        // Passes -1 in the parameter that the ExportImpulses
                                        // command fills with a decimation factor.
                                        MainWindow.TheMainWindow.MainWindowViewModel.Export(arguments[1], -1);
                                    });
                                    // Waits for the TaskOK or TaskFailed notification that ends
                                    // the export.
                                    _waitingFor = "TaskOK";
                                    _waitForDone.Wait();
                                    if(_waitingFor != "TaskFailed")
                                        ss.WriteString("OK");
                                    else ss.WriteString("Export failed");
                                }
                                else ss.WriteString("Error: No project loaded");
                            }
                            else ss.WriteString("Error: No output file specified");
                            continue;
                        }
                        
                        // Same argument and project checks as Export, but with no completion
                        // notification.
                        if (command.StartsWith(ReportID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1)
                            {
                                if (MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject != null)
                                {
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        // The lambda releases the semaphore itself, so the Wait
                                        // below returns right after ExportReport has returned on
                                        // the UI thread.
                                        MainWindow.TheMainWindow.MainWindowViewModel.ExportReport(arguments[1]);
                                        _waitForDone.Release();
                                    });
                                    // Set after the release has already happened; no handler case
                                    // matches it, so it only remains until the next command
                                    // overwrites it.
                                    _waitingFor = ReportID;
                                    _waitForDone.Wait();
                                    ss.WriteString("OK");
                                }
                                else ss.WriteString("Error: No project loaded");
                            }
                            else ss.WriteString("Error: No output file specified");
                            continue;
                        }

                        // Maps a localized caption to a task index, e.g. a "Gallery" caption
                        // selects index 1.
                        if (command.StartsWith(SwitchTaskID))
                        {
                            string[] arguments = command.Split("*");

                            int switchTaskID = -1;

                            // Captions are looked up on the pipe thread. Both sides are
                            // lowercased, so matching ignores case: if the "Map" text is "Map",
                            // "SwitchTask*MAP" becomes "map" and selects index 2.
                            IMvxTextProvider localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();

                            if (arguments.Count() > 1)
                            {
                                string textToFind = arguments[1].ToLower();
                                // Either of two captions selects task 0.
                                if ((localization.GetText("", "", "Measurements").ToUpperInvariant().ToLower() == textToFind)
                                    || localization.GetText("", "", "MeasurementFull").ToUpperInvariant().ToLower() == textToFind)
                                {
                                    switchTaskID = 0;
                                }
                                else if (localization.GetText("", "", "Gallery").ToUpperInvariant().ToLower() == textToFind)
                                {
                                    switchTaskID = 1;
                                }
                                else if (localization.GetText("", "", "Map").ToUpperInvariant().ToLower() == textToFind)
                                {
                                    switchTaskID = 2;
                                }
                                else if (localization.GetText("", "", "ReportPreview").ToUpperInvariant().ToLower() == textToFind)
                                {
                                    switchTaskID = 3;
                                }

                                    // -1 means no caption matched; the index is changed only after
                                    // a match.
                                    if (switchTaskID != -1)
                                    {
                                        // The lambda releases the semaphore, so the Wait that
                                        // follows only confirms the UI thread has applied the
                                        // change.
                                        MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                        {

                                            MainWindow.TheMainWindow.MainWindowViewModel.TaskbarSelectedIndex = switchTaskID;

                                            _waitForDone.Release();
                                        });
                                        _waitForDone.Wait();
                                        ss.WriteString("OK");
                                    }
                                    else ss.WriteString("No task found with giving name");

                            }
                            else ss.WriteString("Error: No task specified");
                            continue;
                        }

                        // Takes one language name.
                        if (command.StartsWith(SetLanguageID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() > 1)
                            {
                                // The name must equal a Languages entry exactly, case included,
                                // and it is stored unchanged as CurrentLanguage.
                                if (MainMenuViewModel.Languages.Any((l) => l.Name == arguments[1]))
                                {
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.ProgramSettings.CurrentLanguage = arguments[1];

                                        _waitForDone.Release();
                                    });
                                    _waitForDone.Wait();
                                    ss.WriteString("OK");
                                }
                                else ss.WriteString("Error: language " + arguments[1] + " is not supported");
                            }
                            else ss.WriteString("Error: No language specified");
                            continue;
                        }

                        // bool.TryParse accepts "true" or "false" in any letter case.
                        if (command.StartsWith(ToggleRightSideMenuID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 1)
                            {
                                ss.WriteString("Error: No boolean provided");
                                continue;
                            }
                            if (bool.TryParse(arguments[1], out bool toggleRightSide))
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.IsTasksExpanded = toggleRightSide;

                                    _waitForDone.Release();
                                });
                                _waitForDone.Wait();
                                ss.WriteString("OK");
                            }
                            else
                            {
                                // After a failed parse TryParse leaves the out variable false, so
                                // this reply shows False rather than the text received.
                                ss.WriteString($"Didn't recive a boolean recived: {toggleRightSide}");
                                continue;
                            }

                            continue;
                        }

                        // Needs three parts, e.g. "SwitchRightSideSubMenu*true*Notes", meaning a
                        // flag and then a caption. With fewer parts the client gets the "No
                        // project specified" reply.
                        if (command.StartsWith(SwitchRightSideSubMenuID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 2)
                            {
                                ss.WriteString("Error: No project specified");
                                continue;
                            }
                            if (bool.TryParse(arguments[1], out bool toggleRightSideSubMenu))
                            {
                                // An empty caption after the second '*' is rejected before the UI
                                // thread is involved.
                                if (arguments[2] != "")
                                {
                                    bool gotMatch = true;
                                    IMvxTextProvider localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                                    string textToFind = arguments[2].ToLower();
                                    // Lookup and assignment both run on the UI thread. gotMatch is
                                    // written there and read below only after Wait, which follows
                                    // the lambda's Release.
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        // Captions are compared lowercased, and the first match
                                        // wins.
                                        if (localization.GetText("", "", "Search").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.SidebarSearchViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "Spectrum").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.SpectrumGroupViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "Map").ToLower() == textToFind)
                                        {
                                            // The Map caption sets MapIsExtended rather than an
                                            // IsExpanded flag.
                                            MainWindow.TheMainWindow.MainWindowViewModel.MapIsExtended = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "GalleryHeader").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.GalleryViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "VoiceAnnotations").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.VoiceMemosViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "Notes").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.NotesViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "MarkerSettings").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.MarkerSettingsViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else if (localization.GetText("", "", "PostProcessingParameters").ToLower() == textToFind)
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.PostProcessingSettingsViewModel.IsExpanded = toggleRightSideSubMenu;
                                        }
                                        else gotMatch = false;

                                        // Released on every path, matched or not, so the Wait
                                        // below does not block.
                                        _waitForDone.Release();
                                    });
                                    _waitForDone.Wait();
                                    if (gotMatch)
                                        ss.WriteString("OK");
                                    else  ss.WriteString("Failed to open right side submenus: " + textToFind);
                                }
                                else ss.WriteString("Didn't recive a text to look for");
                            }
                            else
                            {
                                ss.WriteString($"Didn't recive a boolean recived: {toggleRightSideSubMenu}");
                                continue;
                            }

                            continue;
                        }

                        // true shows the window's left panel and false collapses it, set directly
                        // on the view rather than through a view model.
                        if (command.StartsWith(ToggleLeftSideMenuID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 1)
                            {
                                ss.WriteString("Error: No boolean provided");
                                continue;
                            }
                            if (bool.TryParse(arguments[1], out bool toggleRightSide))
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // The left side holds the calculation and assessment lists.
                                    MainWindow.TheMainWindow.LeftSidePanel.Visibility = toggleRightSide ? Visibility.Visible : Visibility.Collapsed;
                                    _waitForDone.Release();
                                });
                                _waitForDone.Wait();
                                ss.WriteString("OK");
                            }
                            else
                            {
                                ss.WriteString($"Didn't recive a boolean recived: {toggleRightSide}");
                                continue;
                            }

                            continue;
                        }
                        // Takes a flag and a caption. Unlike the right side, an empty caption is
                        // not rejected up front.
                        if (command.StartsWith(SwitchLeftSideSubMenuID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 2)
                            {
                                ss.WriteString("Error: No project specified");
                                continue;
                            }
                            if (bool.TryParse(arguments[1], out bool toggleRightSideSubMenu))
                            {
                                IMvxTextProvider localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                                string textToFind = arguments[2].ToLower();
                                bool gotMatch = true;
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // Only the Calculations and Assessments captions match; each
                                    // expands or collapses the window's own expander.
                                    if (localization.GetText("", "", "Calculations").ToLower() == textToFind)
                                        MainWindow.TheMainWindow.CalculationsExpander.IsExpanded = toggleRightSideSubMenu;
                                    else if (localization.GetText("", "", "Assessments").ToLower() == textToFind)
                                        MainWindow.TheMainWindow.AssessmentsExpander.IsExpanded = toggleRightSideSubMenu;
                                    else gotMatch = false;

                                    _waitForDone.Release();
                                });
                                _waitForDone.Wait();
                                if (gotMatch)
                                    ss.WriteString("OK");
                                else ss.WriteString("Failed to open left side submenus: " + textToFind);
                            }
                            else
                            {
                                ss.WriteString($"Didn't recive a boolean recived: {toggleRightSideSubMenu}");
                                continue;
                            }

                            continue;
                        }
                        // The flag is used only for Search, where it sets ShowProperties.
                        if (command.StartsWith(SubMenuPropertiesToggleID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 2)
                            {
                                ss.WriteString("Error: No project specified");
                                continue;
                            }
                            if (bool.TryParse(arguments[1], out bool toggleProperties))
                            {
                                IMvxTextProvider localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                                string textToFind = arguments[2].ToLower();
                                bool gotMatch = true;


                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // The MarkerSettings and PostProcessingParameters captions run
                                    // their add commands whatever the flag says. Other captions
                                    // produce the "Failed" reply.
                                    if (localization.GetText("", "", "Search").ToLower() == textToFind)
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.SidebarSearchViewModel.ShowProperties = toggleProperties;
                                    }
                                    else if (localization.GetText("", "", "Spectrum").ToLower() == textToFind)
                                    {
                                        // Spectrum and map have no properties to toggle: the one reply is "Failed".
                                        gotMatch = false;
                                    }
                                    else if (localization.GetText("", "", "Map").ToLower() == textToFind)
                                    {
                                        gotMatch = false;
                                    }
                                    else if (localization.GetText("", "", "MarkerSettings").ToLower() == textToFind)
                                    {
                                        // Executes the add command with a new object as its
                                        // parameter.
                                        MainWindow.TheMainWindow.MainWindowViewModel.MarkerSettingsViewModel.AddMarkerCommand.Execute(new object());
                                    }
                                    else if (localization.GetText("", "", "PostProcessingParameters").ToLower() == textToFind)
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.PostProcessingSettingsViewModel.AddParameterCommand.Execute(new object());
                                    }
                                    else gotMatch = false;

                                    _waitForDone.Release();
                                });
                                _waitForDone.Wait();
                                if (gotMatch)
                                    ss.WriteString("OK");
                                else ss.WriteString("Failed to open right side submenus: " + textToFind);
                            }
                            else
                            {
                                ss.WriteString($"Didn't recive a boolean recived: {toggleProperties}");
                                continue;
                            }

                            continue;
                        }

                        // Takes one caption.
                        if (command.StartsWith(SubMenuAddLineID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() <= 1)
                            {
                                ss.WriteString("Error: No text was provided");
                                continue;
                            }

                            IMvxTextProvider localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                            string textToFind = arguments[1].ToLower();
                            bool gotMatch = true;

                            MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                            {
                                // Only the MarkerSettings or PostProcessingParameters caption
                                // matches, each running its add command once.
                                if (localization.GetText("", "", "MarkerSettings").ToLower() == textToFind)
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.MarkerSettingsViewModel.AddMarkerCommand.Execute(new object());
                                }
                                else if (localization.GetText("", "", "PostProcessingParameters").ToLower() == textToFind)
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.PostProcessingSettingsViewModel.AddParameterCommand.Execute(new object());
                                }
                                else gotMatch = false;

                                _waitForDone.Release();
                            });
                            _waitForDone.Wait();
                            if (gotMatch)
                                ss.WriteString("OK");
                            else ss.WriteString("Failed to open right side submenus: " + textToFind);

                            continue;
                        }

                        // No semaphore is used: the reply follows the synchronous dispatcher call,
                        // and found is read after it returns.
                        if (command.StartsWith(SelectNodeID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 1)
                            {
                                bool found = true;
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // A node is a calculation, an assessment or a measurement (a table row), found by its name.
                                    var viewModel = MainWindow.TheMainWindow.MainWindowViewModel;
                                    // All three lookups run before choosing. A calculation name
                                    // wins over an assessment name, which wins over a table row.
                                    var calculation = viewModel.VisibleCalculations.FirstOrDefault(c => c.Name == arguments[1]);
                                    var assessment = viewModel.Assessments.FirstOrDefault(a => a.Name == arguments[1]);
                                    // A row matches when any cell equals the argument under object
                                    // equality. A string cell with the same text matches, while a
                                    // numeric cell showing the same digits does not.
                                    var row = viewModel.MeasurementData.Cast<System.Data.DataRowView>().FirstOrDefault(r => r.Row.ItemArray.Contains(arguments[1]));
                                    if (calculation != null) viewModel.SelectedVisibleCalculation = calculation;
                                    else if (assessment != null) viewModel.SelectedAssessment = assessment;
                                    else if (row != null) MainWindow.TheMainWindow.MeasurementTable.SelectedItem = row;
                                    else found = false;
                                });
                                ss.WriteString(found ? "OK" : "Error: No node found with the given name: " + arguments[1]);
                            }
                            else ss.WriteString("Error: No node specified");
                            continue;
                        }

                        // Expects "true" or "false". bool.Parse throws on any other text inside
                        // the dispatcher call; Invoke rethrows that exception here, and the outer
                        // catch ends the session.
                        if (command.StartsWith(SelectAllID))
                        {
                            string[] arguments = command.Split("*");

                            if (arguments.Count() > 1)
                            {
                                // Example: requesting true while AllSelected is false gives true,
                                // so SelectUnselectAll runs. Requesting true while all are already
                                // selected gives false, and nothing changes.
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // Exor is here a bool xor !!!!
                                    if (bool.Parse(arguments[1]) ^ MainWindow.TheMainWindow.MainWindowViewModel.AllSelected)
                                    {
                                        // Set before SelectUnselectAll, so a SelectionCompleted
                                        // notification raised during or after that call is matched
                                        // by the handler.
                                        _waitingFor = "SelectionCompleted";
                                        MainWindow.TheMainWindow.MainWindowViewModel.SelectUnselectAll();
                                    }
                                    else
                                    {
                                        // The state already matches, so the lambda releases
                                        // directly and the Wait below returns.
                                        _waitForDone.Release();
                                    }
                                });
                                // Waits for either the handler's release after SelectionCompleted
                                // or the direct release above.
                                _waitForDone.Wait();
                                ss.WriteString("OK");
                            }

                            else ss.WriteString("Error: No language specified");
                            continue;
                        }

                        // "ImpulsesExport*out.wav*2*4" writes one export for each factor from 2 to
                        // 4.
                        if (command.StartsWith(ExportImpulsesID))
                        {
                            string[] arguments = command.Split("*");
                            // Needs four parts, with both factors parseable as integers; otherwise
                            // the combined error reply is sent.
                            if (arguments.Count() > 3 && int.TryParse(arguments[2], out int minDecimationFactor) && int.TryParse(arguments[3], out int maxDecimationFactor))
                            {
                                if (MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject != null)
                                {
                                    // A minimum below 1 becomes 1, and a maximum below the minimum
                                    // is raised to it, so at least one export runs. For example,
                                    // min 0 and max -3 give exactly one file with factor 1.
                                    if (minDecimationFactor < 1) minDecimationFactor = 1;
                                    if (maxDecimationFactor < minDecimationFactor) maxDecimationFactor = minDecimationFactor;
                                    bool anyFailed = false;
                                    // Exports run one after another. A failure is recorded, but
                                    // the loop continues with the next factor.
                                    for (int i = minDecimationFactor; i <= maxDecimationFactor; i++)
                                    {
                                        // The lambda reads the loop variable i; Invoke is
                                        // synchronous, so it sees the current iteration's value.
                                        MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                        {
                                            string outfile = arguments[1];
                                            string extension = Path.GetExtension(outfile);
                                            string outfilebasename = outfile.Substring(0, outfile.Length - extension.Length);
                                            // "out.wav" with factor 3 becomes "out (decimate =
                                            // 3).wav". A name without an extension gets the suffix
                                            // at its end.
                                            string newFileName = $"{outfilebasename} (decimate = {i}){extension}";
                                            MainWindow.TheMainWindow.MainWindowViewModel.Export(newFileName, i);
                                        });
                                        // Each export waits for its own TaskOK or TaskFailed
                                        // before the next starts.
                                        _waitingFor = "TaskOK";
                                        _waitForDone.Wait();
                                        if (_waitingFor == "TaskFailed") anyFailed = true;
                                    }

                                    // A single failed factor makes the whole command report
                                    // failure.
                                    if (!anyFailed)
                                        ss.WriteString("OK");
                                    else ss.WriteString("Export impulses failed");
                                }
                                else ss.WriteString("Error: No project loaded");
                            }
                            else ss.WriteString("Error: No output file or min/max decimation rate specified");
                            continue;
                        }

                        // Needs a path and a project name; this command passes false as Import's
                        // third argument.
                        if (command.StartsWith(ImportFromNasID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 2)
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    string path = arguments[1];
                                    string projectname = arguments[2];
                                    MainWindow.TheMainWindow.MainWindowViewModel.Import(path, projectname, false);
                                });
                                _waitingFor = "TaskOK";
                                _waitForDone.Wait();
                                if (_waitingFor != "TaskFailed")
                                    ss.WriteString("OK");
                                else ss.WriteString("Import from NAS failed");
                            }
                            else ss.WriteString("Error: No NAS path or project name specified");
                            continue;
                        }

                        // Needs a source and a project name; this command passes true as Import's
                        // third argument.
                        if (command.StartsWith(ImportFromInstrumentID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 2)
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    string ip = arguments[1];
                                    string projectname = arguments[2];
                                    MainWindow.TheMainWindow.MainWindowViewModel.Import(ip, projectname, true);
                                });
                                _waitingFor = "TaskOK";
                                _waitForDone.Wait();
                                if (_waitingFor != "TaskFailed")
                                    ss.WriteString("OK");
                                else ss.WriteString("Import from Instrument failed");
                            }
                            else ss.WriteString("Error: No Instrument IP or project name specified");
                            continue;
                        }

                        // Needs a source and a measurement URL. It waits for TaskOK or TaskFailed
                        // like the other imports.
                        if (command.StartsWith(ImportMeasurementFromInstrumentID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 2)
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    string path = arguments[1];
                                    string measurementURL = arguments[2];
                                    MainWindow.TheMainWindow.MainWindowViewModel.ImportMeasurement(path, measurementURL, true);
                                });
                                _waitingFor = "TaskOK";
                                _waitForDone.Wait();
                                if (_waitingFor != "TaskFailed")
                                    ss.WriteString("OK");
                                else ss.WriteString("Import measurement from Instrument failed");
                            }
                            else ss.WriteString("Error: No Instrument IP or measurement URL specified");
                            continue;
                        }

                        // The NAS counterpart of the branch above; it passes false to
                        // ImportMeasurement.
                        if (command.StartsWith(ImportMeasurementFromNASID))
                        {
                            string[] arguments = command.Split("*");
                            if (arguments.Count() > 2)
                            {
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    string path = arguments[1];
                                    string measurementURL = arguments[2];
                                    MainWindow.TheMainWindow.MainWindowViewModel.ImportMeasurement(path, measurementURL, false);
                                });
                                _waitingFor = "TaskOK";
                                _waitForDone.Wait();
                                if (_waitingFor != "TaskFailed")
                                    ss.WriteString("OK");
                                else ss.WriteString("Import measurement from Instrument failed");
                            }
                            else ss.WriteString("Error: No Instrument IP or measurement URL specified");
                            continue;
                        }

                        // A command matching none of the prefixes gets this error, and the loop
                        // then reads the next command.
                        ss.WriteString("Error: Illegal command specified: " + command);
                    }
                }
                catch
                {
                    // Any exception lands here: a rejected handshake, a cancelled connection wait,
                    // a pipe error, or one rethrown from a dispatcher call. If a pipe exists, it
                    // is disposed and nulled so the next pass creates a fresh server; if creating
                    // it failed, the outer loop stops.
                    if (_pipeServer != null)
                    {
                        _pipeServer.Dispose();
                        _pipeServer = null;
                    }
                    else _close = true;
                    ClientConnected = false;
                }
                finally
                {
                    // Runs after every pass of the try, so ExecutingScript is not left true after
                    // an error.
                    ThreadHelpers.ExecutingScript = false;
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread raises PropertyChanged on the main view model. It acts only when
        /// the notification matches what the pipe thread awaits, so unawaited notifications change
        /// nothing.
        /// </summary>
        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "OpenCompleted":
                    // OpenProject waits on "OpenCompleted&&EverythingLoaded". This narrows it to
                    // "OpenCompleted", so the next test matches and releases within the same call.
                    if (_waitingFor == "OpenCompleted&&EverythingLoaded") _waitingFor = "OpenCompleted";
                    if (_waitingFor == e.PropertyName)
                    {
                        _waitForDone.Release();
                        _waitingFor = string.Empty;
                    }
                    break;

                case "OpenFailed":
                    // Any open wait ends on OpenFailed, and the result stays in _waitingFor for
                    // the pipe thread to read.
                    if (_waitingFor.StartsWith("OpenCompleted"))
                    {
                        _waitingFor = e.PropertyName;
                        _waitForDone.Release();
                    }
                    break;

                // Awaited only by the SelectAll command.
                case "SelectionCompleted":
                    if (_waitingFor == e.PropertyName)
                    {
                        _waitForDone.Release();
                        _waitingFor = string.Empty;
                    }
                    break;

                // Releases the pipe thread and then empties _waitingFor, which the pipe thread
                // reads as success.
                case "TaskOK":
                    if (_waitingFor == e.PropertyName)
                    {
                        _waitForDone.Release();
                        _waitingFor = string.Empty;
                    }
                    break;

                // Applies only while TaskOK is awaited. Storing "TaskFailed" before the release
                // tells the pipe thread that the task failed.
                case "TaskFailed":
                    if (_waitingFor == "TaskOK")
                    {
                        _waitingFor = "TaskFailed";
                        _waitForDone.Release();
                    }
                    break;
            }
        }

        /// <summary>
        /// Stops the scripting server
        /// </summary>
        public void Close()
        {
            // _close takes effect the next time the outer loop tests it.
            _close = true;
            // Makes a pending WaitForConnectionAsync throw so the loop reaches that test. A
            // session blocked reading a command does not use this token.
            _cancellationTokenSource.Cancel();
            // Reset here as well, so callers see the client as gone at once.
            ClientConnected = false;
        }
    }





}
