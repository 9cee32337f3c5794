/*
 * Lets an external automation client drive the running WPF application over a named pipe whose
 * name ends with the process id. The constructor starts a background loop that waits for one
 * client, exchanges a fixed greeting, then reads text commands of the form Name*arg*arg and writes
 * one reply string for each, either "OK" or an error text. UI work is passed to the main window's
 * dispatcher, and the pipe thread blocks on a semaphore until the dispatched lambda or a
 * PropertyChanged event from the main window view model releases it. The shared _waitingFor string
 * tells the event handler which completion event the current command expects, and the handler
 * writes the outcome back into it. Close or Shutdown ends the loop, and a failure disposes the
 * pipe so the next pass can wait for a new client.
 */
using PRIROLOR.BuildingAcoustics.WPF.ViewModels;
using MvvmCross;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.Core.Models;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MvvmCross.Localization;
using System.Windows;
using System.Diagnostics;

namespace PRIROLOR.BuildingAcoustics.WPF.Services
{
    /// <summary>
    /// Owns the single pipe server, the background loop that serves it, and the semaphore and
    /// _waitingFor pair that connects that loop to the view model's completion events.
    /// </summary>
    public class OfficeServiceFacade
    {
        /// <summary>
        /// Except for Shutdown, which must match exactly, commands are matched with StartsWith, and
        /// arguments follow split on '*'. For example, "SwitchTask*X" splits into ["SwitchTask",
        /// "X"].
        /// </summary>
        public const string ShutdownID = @"Shutdown";
        public const string OpenProjectID = @"OpenProject";
        public const string CloseProjectID = @"CloseProject";
        public const string Import2250XMLID = @"Import2250XML";
        public const string ExportID = @"Export";
        public const string ReportID = @"Report";
        public const string SwitchTaskID = @"SwitchTask";
        public const string SwitchSubTaskID = @"SwitchSubTask";
        public const string SelectNodeID = @"SelectNode";
        public const string SetLanguageID = @"SetLanguage";
        public const string GetTableDataID = @"GetTableData";
        public const string ToggleRightSideMenuID = @"ToggleRightSideMenu";
        public const string SwitchRightSideSubMenuID = @"SwitchRightSideSubMenu";
        public const string ToggleTableExpandersID = @"ToggleTableExpanders";

        /// <summary>
        /// Null when Application.Current is not an App. It is used only by the Shutdown command.
        /// </summary>
        private App TheApp { get; } = Application.Current as App;
        /// <summary>
        /// Holds the process id, so several running instances each get their own pipe, and a client
        /// has to know which process to connect to.
        /// </summary>
        private readonly string _pipeName;
        /// <summary>
        /// Null before the first pass. After a failure the catch sets it back to null, so the next
        /// pass builds a new server.
        /// </summary>
        private NamedPipeServerStream? _pipeServer;
        /// <summary>
        /// Checked at the top of each pass of the server loop. It is set by Shutdown, by Close, and
        /// by a failure that happens while no pipe exists.
        /// </summary>
        private bool _close = false;
        /// <summary>
        /// Static, so all instances share it. It turns true after an accepted greeting and turns
        /// false on any failure or on Close.
        /// </summary>
        public static bool ClientConnected { get; set; }
        /// <summary>
        /// Starts at count 0, so each Wait blocks until a Release. Every command that waits pairs
        /// it with a Release, either from its dispatched lambda or from
        /// MainWindowViewModel_PropertyChanged.
        /// </summary>
        private SemaphoreSlim _waitForDone = new SemaphoreSlim(0);
        /// <summary>
        /// Names the event the current command waits for. The handler compares incoming property
        /// names with it and can rewrite it to "TaskFailed" or "OpenError", which the pipe thread
        /// reads after Wait returns to pick the reply.
        /// </summary>
        private string _waitingFor = string.Empty;
        /// <summary>
        /// Its token goes only to WaitForConnectionAsync, so cancelling it ends a wait for a client
        /// but not a command already being read.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        public OfficeServiceFacade()
        {
            // For example, process id 4321 gives the pipe name "BAPAutomation4321".
            _pipeName = $@"BAPAutomation{Process.GetCurrentProcess().Id}";

            // Runs the server loop on a pool thread so the constructor returns at once. Inside the
            // loop, UI objects are reached through the main window's dispatcher or its view model.
            Task.Run(() =>
            {
                ServerThread();
            });
        }

        /// <summary>
        /// Each pass creates the pipe if needed, waits for a client, checks the greeting, then
        /// serves commands until ReadString returns null. Any exception sends the pass into the
        /// catch, which resets the pipe before the next pass.
        /// </summary>
        private async void ServerThread()
        {
            //If the app shuts down the loop will exit
            while (!_close)
            {
                try
                {
                    // A pipe left from the previous pass is reused. Only the catch clears it.
                    if (_pipeServer == null)
                    {
                        // One allowed server instance means only one client at a time.
                        // Asynchronous mode lets the connection wait below complete asynchronously
                        // and be cancelled by Close.
                        _pipeServer = new NamedPipeServerStream(_pipeName,
                            PipeDirection.InOut,
                            1,
                            PipeTransmissionMode.Byte,
                            PipeOptions.Asynchronous);
                    }
                    // After Close cancels the token this throws. The catch then disposes the pipe,
                    // and _close ends the loop.
                    await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                    // The subscription is made per connection, after MainWindow exists. The one from
                    // an earlier client is removed first, so each event releases the wait once.
                    // Completion events for Open, Export, Import and menu toggles reach the waiting
                    // command through it.
                    MainWindow.TheMainWindow.MainWindowViewModel.PropertyChanged -= MainWindowViewModel_PropertyChanged;
                    MainWindow.TheMainWindow.MainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
                    // All replies and command reads for this connection go through this wrapper.
                    StreamString ss = new StreamString(_pipeServer);
                    // The server speaks first, and the client must answer with the exact expected
                    // string.
                    ss.WriteString(@"DORRIBEX Office Service v1");
                    string clientName = ss.ReadString();
                    // Any other answer gets "Unknown version", and the exception drops into the
                    // catch, which disposes this pipe so the next pass can accept a different
                    // client.
                    if (clientName != @"DORRIBEX Office v1")
                    {
                        ss.WriteString(@"Unknown version");
                        throw new Exception(@"unknown client");
                    }
                    else
                    {
                        ss.WriteString(@"Connection accepted");
                        // Set only after a successful greeting. Close and the catch clear it.
                        ClientConnected = true;
                    }

                    // Holds the raw command line, name plus '*'-separated arguments.
                    string command;
                    // Reads one command per pass and answers it before reading the next, so a
                    // client has to wait for each reply before sending again.
                    while ((command = ss.ReadString()) != null)
                    {
                        // Raise event and invoke method
                        // wait for result from method to the raiser of event through event
                        // write result to Office and wait for new command
                        ThreadHelpers.ExecutingScript = true;
                        // The reply is written inside the dispatcher call before Shutdown, so the
                        // client still receives "OK". Setting _close stops the outer loop.
                        if (command == ShutdownID)
                        {
                            MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                            {
                                MainWindow.TheMainWindow.MainWindowViewModel.ClearProject();
                                ss.WriteString("OK");
                                _close = true;
                                TheApp.Shutdown();
                            });

                        }
                        else if (command.StartsWith(OpenProjectID))
                        {
                            // Needs at least one '*'. A bare "OpenProject" yields one element and
                            // gets the error reply, and so does a path that File.Exists does not
                            // find.
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1 && File.Exists(arguments[1]))
                            {
                                // Called directly from the pipe thread. The wait below ends only
                                // when the view model raises both OpenCompleted and
                                // EverythingLoaded, in either order, or raises OpenError first.
                                MainWindow.TheMainWindow.MainWindowViewModel.OpenProject(arguments[1]);
                                // The combined value makes the handler wait for two events. The
                                // first event changes _waitingFor to the other name, and the
                                // second one releases the semaphore.
                                _waitingFor = "OpenCompleted&&EverythingLoaded";
                                _waitForDone.Wait();
                                // On "OpenError" the exception message is the only reply.
                                if (_waitingFor == "OpenError") ss.WriteString($"Unexpected exception during project open: {MainWindow.TheMainWindow.MainWindowViewModel.OpenException}: {MainWindow.TheMainWindow.MainWindowViewModel.OpenException?.Message ?? "Unknown error opening project"}");
                                // Skips the measurement check and the "OK" reply, because the
                                // exception message above was already sent.
                                if (_waitingFor == "OpenError") continue;
                                // Reports only the first measurement whose UnexpectedException is
                                // set. The null-conditional chain gives null when no project or
                                // measurement list exists, which leads to "OK".
                                var measurement = MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject?.Measurements?.FirstOrDefault(m => m.UnexpectedException != null);
                                if (measurement != null)
                                    ss.WriteString($"Unexpected exception during measurement load: {measurement.UnexpectedException.Message}");
                                else
                                    ss.WriteString("OK");
                            }
                            else
                            {
                                ss.WriteString("Error: No valid project specified");
                            }
                        }
                        else if (command.StartsWith(CloseProjectID))
                        {
                            // Runs synchronously on the UI thread. The reply is written from there
                            // before Invoke returns.
                            MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                            {
                                MainWindow.TheMainWindow.MainWindowViewModel.ClearProject();
                                ss.WriteString("OK");
                            });
                        }
                        else if (command.StartsWith(ExportID))
                        {
                            // The text after the first '*' is passed to Export as the output
                            // target.
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                string exceptionMessage = string.Empty;
                                // Without a loaded project the reply is an error, and no export or
                                // wait takes place.
                                if (MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject != null)
                                {
                                    // Set before the export runs, so a TaskFailed that it raises at
                                    // once (no partition selected) is not missed.
                                    _waitingFor = @"TaskOK";
                                    // Invoke returns only after the lambda has run. Any exception
                                    // thrown by Export is caught inside it and carried out through
                                    // exceptionMessage.
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        try
                                        {
                                            MainWindow.TheMainWindow.MainWindowViewModel.Export(arguments[1]);
                                        }
                                        catch (Exception ex)
                                        {
                                            // ToString keeps the exception type and stack trace in
                                            // the text sent to the client.
                                            exceptionMessage = ex.ToString();
                                        }
                                    });
                                    // When Export threw, no completion event is expected, so the
                                    // reply goes out at once without waiting.
                                    if (!string.IsNullOrEmpty(exceptionMessage)) ss.WriteString($"Export failed with exception: {exceptionMessage}");
                                    else
                                    {
                                        // Released by the handler on TaskOK, or on TaskFailed,
                                        // which also changes _waitingFor to "TaskFailed".
                                        _waitForDone.Wait();
                                        if (_waitingFor == "TaskOK")
                                            ss.WriteString("OK");
                                        else
                                            ss.WriteString("Export failed");
                                    }

                                }
                                else
                                {
                                    ss.WriteString("Error: No project loaded");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No output file specified");
                            }
                        }
                        else if (command.StartsWith(ReportID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                if (MainWindow.TheMainWindow.MainWindowViewModel.ProjectService.CurrentProject != null)
                                {
                                    // Because Invoke is synchronous, the Release below already
                                    // counts when Wait is reached, so Wait returns at once.
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.Report(arguments[1]);
                                        _waitForDone.Release();
                                    });
                                    // The handler has no case for this value, so completion events
                                    // cannot release this wait a second time.
                                    _waitingFor = ReportID;
                                    _waitForDone.Wait();
                                    // "OK" is sent once Report has returned on the UI thread,
                                    // whatever the report outcome.
                                    ss.WriteString("OK");
                                }
                                else
                                {
                                    ss.WriteString("Error: No project loaded");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No output file specified");
                            }
                        }
                        else if (command.StartsWith(SwitchTaskID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                // The name must equal an entry of TabTasks. Otherwise nothing is
                                // dispatched and the error is the reply.
                                if (MainWindow.TheMainWindow.MainWindowViewModel.TabTasks.Contains(arguments[1]))
                                {
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.SelectedTabTask = arguments[1];
                                        _waitForDone.Release();
                                    });
                                    // Consumes the Release made inside the dispatched lambda.
                                    _waitForDone.Wait();
                                    ss.WriteString("OK");
                                }
                                else
                                {
                                    ss.WriteString($"Error: The task '{arguments[1]}' does not exist.");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No task specified");
                            }
                        }
                        else if (command.StartsWith(SwitchSubTaskID))
                        {
                            var arguments = command.Split('*');
                            // Resolved before the argument check, and used to compare the argument
                            // with the localized header texts.
                            var localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                            if (arguments.Count() > 1)
                            {
                                // Both sides are lowercased, so case is ignored. The client still
                                // has to send the header text that the text provider currently
                                // returns.
                                var textToFind = arguments[1].ToLower();
                                int subtask = -1;
                                if (localization.GetText("", "", "SubtaskHeaderReverberation").ToLower() == textToFind)
                                {
                                    // The indexes are the main window's sub-task indexes (0 to 2
                                    // here, the list is 6). GetTableData and ToggleTableExpanders
                                    // rely on the same indexes.
                                    subtask = 0;
                                }
                                else if (localization.GetText("", "", "SubtaskHeaderLevels").ToLower() == textToFind)
                                {
                                    subtask = 1;
                                }
                                else if (localization.GetText("", "", "SubtaskHeaderResult").ToLower() == textToFind)
                                {
                                    subtask = 2;
                                }
                                else if (localization.GetText("", "", "SubtaskHeaderList").ToLower() == textToFind)
                                {
                                    subtask = 6;
                                }
                                else
                                {
                                    // No match: the error is the only reply.
                                    ss.WriteString($"Error: The sub task '{arguments[1]}' does not exist.");
                                    continue;
                                }
                                // Sets the index on the UI thread. GetTableData and
                                // ToggleTableExpanders later read it to pick their table.
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.SelectedSubtaskIndex = subtask;
                                    _waitForDone.Release();
                                });
                                _waitForDone.Wait();
                                // "OK" means only that the index was set, not that the view
                                // changed.
                                ss.WriteString("OK");
                            }
                            else
                            {
                                ss.WriteString("Error: No sub task specified");
                            }
                        }
                        else if (command.StartsWith(SelectNodeID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                // Written inside the dispatched lambda and read here after Invoke
                                // returns.
                                bool error = false;
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    // A false result from SelectNode for arguments[1] marks the
                                    // node as missing.
                                    if (!MainWindow.TheMainWindow.MainWindowViewModel.SelectNode(MainWindow.TheMainWindow.MainWindowViewModel.TreeViewItemSource, arguments[1])) error = true;
                                    _waitForDone.Release();
                                });

                                // The handler has no case for this value, so only the Release
                                // inside the lambda frees the wait.
                                _waitingFor = @"SelectedNodeSet";
                                _waitForDone.Wait();
                                if (!error)
                                    ss.WriteString("OK");
                                else
                                    ss.WriteString($"Error: The node '{arguments[1]}' does not exist.");
                            }
                            else
                            {
                                ss.WriteString("Error: No node specified");
                            }
                        }
                        else if (command.StartsWith(SetLanguageID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                // The name must equal the Name of one entry in
                                // MainMenuViewModel.Languages. Otherwise the setting is left as it
                                // is.
                                if (MainMenuViewModel.Languages.Any(l => l.Name == arguments[1]))
                                {
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.ProgramSettings.CurrentLanguage = arguments[1];
                                        _waitForDone.Release();
                                    });
                                    // Consumes the Release from the dispatched lambda.
                                    _waitForDone.Wait();
                                    ss.WriteString("OK");
                                }
                                else
                                {
                                    ss.WriteString($"Error: language {arguments[1]} is not supported");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No language specified");
                            }
                        }
                        else if (command.StartsWith(Import2250XMLID))
                        {
                            // Needs a '*' followed by the file argument. There is no check for a
                            // loaded project or for the file existing.
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                // Set before the import starts, so a TaskOK or TaskFailed that its
                                // background task raises early is not missed.
                                _waitingFor = @"TaskOK";
                                // An exception from Import2250Data comes back out of Invoke into
                                // the outer catch. That disposes the pipe and drops the connection
                                // without a reply.
                                MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                {
                                    MainWindow.TheMainWindow.MainWindowViewModel.Import2250Data(arguments[1]);
                                });

                                // Released by the handler on TaskOK or TaskFailed. TaskFailed also
                                // switches _waitingFor, which picks the "Import failed" reply.
                                _waitForDone.Wait();
                                if (_waitingFor == "TaskOK")
                                    ss.WriteString("OK");
                                else
                                    ss.WriteString("Import failed");

                            }
                            else
                            {
                                ss.WriteString("Error: No project specified");
                            }
                        }
                        else if (command.StartsWith(GetTableDataID))
                        {
                            // Filled from the view model of the current sub task. A null view
                            // model leaves it null through the null-conditional call.
                            var tableValues = "";
                            // Only sub tasks 0, 1 and 2 have a table. For any other index the
                            // default branch writes its message as the only reply.
                            switch (MainWindow.TheMainWindow.MainWindowViewModel.SelectedSubtaskIndex)
                            {
                                case 0:
                                    tableValues = MainWindow.TheMainWindow.MainWindowViewModel.ReverberationViewModel?.GetTableValuesStringBuilder();
                                    break;
                                case 1:
                                    tableValues = MainWindow.TheMainWindow.MainWindowViewModel.LevelsViewModel?.GetTableValuesStringBuilder();
                                    break;
                                case 2:
                                    tableValues = MainWindow.TheMainWindow.MainWindowViewModel.ResultViewModel?.GetTableValuesStringBuilder();
                                    break;
                                default:
                                    ss.WriteString($"Failed: View does not contain a table that allow export.");
                                    continue;
                            }

                            // Both a null and an empty result give "Failed". Otherwise the table
                            // text is sent as it is.
                            if (!string.IsNullOrEmpty(tableValues))
                            {
                                ss.WriteString($"{tableValues}");
                            }
                            else
                            {
                                ss.WriteString("Failed");
                            }
                        }
                        else if (command.StartsWith(ToggleTableExpandersID))
                        {
                            // Needs three elements. For example, "ToggleTableExpanders*true*Name"
                            // gives ["ToggleTableExpanders", "true", "Name"], and arguments[2]
                            // goes to TestToggleSubRowsOnTable.
                            var arguments = command.Split('*');
                            if (arguments.Count() > 2)
                            {
                                // bool.TryParse accepts "true" or "false" in any letter case. Any
                                // other text takes the else branch.
                                if (bool.TryParse(arguments[1], out bool toggleTableExpander))
                                {
                                    var expandable = true;
                                    // The sub task index is read on the UI thread. Indexes other
                                    // than 0 to 2 only clear expandable, so the reply reports that
                                    // no expandable table exists.
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        switch (MainWindow.TheMainWindow.MainWindowViewModel.SelectedSubtaskIndex)
                                        {
                                            case 0:
                                                MainWindow.TheMainWindow.MainWindowViewModel.ReverberationViewModel.TestToggleSubRowsOnTable(toggleTableExpander, arguments[2]);
                                                break;
                                            case 1:
                                                MainWindow.TheMainWindow.MainWindowViewModel.LevelsViewModel.TestToggleSubRowsOnTable(toggleTableExpander, arguments[2]);
                                                break;
                                            case 2:
                                                MainWindow.TheMainWindow.MainWindowViewModel.ResultViewModel.TestToggleSubRowsOnTable(toggleTableExpander, arguments[2]);
                                                break;
                                            default:
                                                expandable = false;
                                                break;
                                        }
                                        // Released in every branch, including the default one, so
                                        // the Wait below never blocks after Invoke.
                                        _waitForDone.Release();
                                    });
                                    _waitForDone.Wait();

                                    ss.WriteString(expandable ? "OK" : "Failed: View does not contain a table that allows expanding.");
                                }
                                else
                                {
                                    ss.WriteString($"Didn't recive a boolean recived: {toggleTableExpander}");
                                }
                            }
                            else
                            {
                                // ElementAtOrDefault gives null for a missing element, which
                                // appears as empty text. For example, "ToggleTableExpanders*true"
                                // gives "arg 1: true arg 2: ".
                                ss.WriteString("Error: No boolean or string provided - arg 1: " + arguments.ElementAtOrDefault(1) + " arg 2: " + arguments.ElementAtOrDefault(2));
                            }
                        }
                        else if (command.StartsWith(ToggleRightSideMenuID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 1)
                            {
                                if (bool.TryParse(arguments[1], out bool toggleRightSide))
                                {
                                    // IsTasksExpanded takes the parsed value, so false collapses
                                    // the menu and true expands it.
                                    MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                    {
                                        MainWindow.TheMainWindow.MainWindowViewModel.IsTasksExpanded = toggleRightSide;
                                        _waitForDone.Release();
                                    });

                                    // Set after Invoke, so the Wait consumes the lambda's Release.
                                    // The reply differs from "OK" only if a TaskFailed event
                                    // changed _waitingFor in the meantime.
                                    _waitingFor = @"TaskOK";
                                    _waitForDone.Wait();
                                    if (_waitingFor == "TaskOK")
                                        ss.WriteString("OK");
                                    else
                                        ss.WriteString("Open right side menu failed");
                                }
                                else
                                {
                                    ss.WriteString($"Didn't recive a boolean recived: {toggleRightSide}");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No boolean provided");
                            }
                        }
                        else if (command.StartsWith(SwitchRightSideSubMenuID))
                        {
                            var arguments = command.Split('*');
                            if (arguments.Count() > 2)
                            {
                                if (bool.TryParse(arguments[1], out bool toggleRightSideSubMenu))
                                {
                                    // "SwitchRightSideSubMenu*true*" splits into three elements
                                    // with an empty third one, and that case is rejected here.
                                    if (arguments[2] != "")
                                    {
                                        var gotMatch = true;
                                        var localization = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
                                        var textToFind = arguments[2].ToLower();
                                        // Compares against the localized section names on the UI
                                        // thread. The first match gets IsExpanded set to the
                                        // parsed bool, and no match clears gotMatch.
                                        MainWindow.TheMainWindow.Dispatcher.Invoke(() =>
                                        {
                                            if (localization.GetText("", "", "GeometrySettings").ToLower() == textToFind)
                                            {
                                                MainWindow.TheMainWindow.MainWindowViewModel.GeometrySettingsViewModel.IsExpanded = toggleRightSideSubMenu;
                                            }
                                            else if (localization.GetText("", "", "ReportSettings").ToLower() == textToFind)
                                            {
                                                MainWindow.TheMainWindow.MainWindowViewModel.ReportSettingsViewModel.IsExpanded = toggleRightSideSubMenu;
                                            }
                                            else if (localization.GetText("", "", "CalculationSettings").ToLower() == textToFind)
                                            {
                                                MainWindow.TheMainWindow.MainWindowViewModel.CalculationSettingsViewModel.IsExpanded = toggleRightSideSubMenu;
                                            }
                                            else if (localization.GetText("", "", "RoomSettings").ToLower() == textToFind)
                                            {
                                                MainWindow.TheMainWindow.MainWindowViewModel.RoomSettingsViewModel.IsExpanded = toggleRightSideSubMenu;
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
                                            else
                                            {
                                                gotMatch = false;
                                            }
                                            // Released whether or not a section matched, so the
                                            // Wait below returns right after Invoke.
                                            _waitForDone.Release();
                                        });

                                        // The reply comes from this value, which is set after the
                                        // dispatched work. A match gives "OK" unless a TaskFailed
                                        // event rewrites it before the check.
                                        if (gotMatch)
                                        {
                                            _waitingFor = @"TaskOK";
                                        }
                                        else
                                        {
                                            _waitingFor = @"TaskFailed";
                                        };
                                        _waitForDone.Wait();
                                        if (_waitingFor == "TaskOK")
                                            ss.WriteString("OK");
                                        else
                                            ss.WriteString($"Failed to open right side submenus: {textToFind}");
                                    }
                                    else
                                    {
                                        ss.WriteString($"Didn't recive a text to look for");
                                    }
                                }
                                else
                                {
                                    ss.WriteString($"Didn't recive a boolean recived: {toggleRightSideSubMenu}");
                                }
                            }
                            else
                            {
                                ss.WriteString("Error: No project specified");
                            }
                        }

                        else
                            ss.WriteString($"Error: Illegal command specified: {command}");
                    }
                    // Reached when ReadString returns null and the command loop ends without an
                    // exception.
                    ThreadHelpers.ExecutingScript = false;
                }
                catch
                {
                    //Connection broke off and a complete reset of the pipe is needed
                    if (_pipeServer != null)
                    {
                        // Disposing and nulling the pipe makes the next pass create a new server
                        // and wait for a new connection.
                        _pipeServer.Dispose();
                        _pipeServer = null;
                    }
                    else
                    {
                        // A failure with no pipe at all means creating the server failed, so the
                        // loop stops instead of retrying.
                        _close = true;
                    }
                    // Cleared on every failure, including the cancellation caused by Close.
                    ClientConnected = false;
                }
                finally
                {
                    //Make sure auto save will work again in case of an error
                    ThreadHelpers.ExecutingScript = false;
                }
            }
        }

        /// <summary>
        /// Runs on whichever thread raises the view model's PropertyChanged. It releases the
        /// semaphore only when the event matches _waitingFor, so completion events meant for no
        /// current command are ignored.
        /// </summary>
        private void MainWindowViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // On the first of the two events the combined value is narrowed to the other name.
                // For example, OpenCompleted turns it into "EverythingLoaded", and only the later
                // EverythingLoaded event then matches and releases.
                case "OpenCompleted":
                case "EverythingLoaded":
                    if (_waitingFor == "OpenCompleted&&EverythingLoaded")
                        _waitingFor = e.PropertyName == "OpenCompleted" ? "EverythingLoaded" : "OpenCompleted";
                    if (_waitingFor == e.PropertyName)
                        _waitForDone.Release();
                    break;
                case "OpenError":
                    // Matches the combined value and "OpenCompleted" but not "EverythingLoaded".
                    // An OpenError that arrives after OpenCompleted is therefore ignored, and the
                    // wait continues for EverythingLoaded.
                    if (_waitingFor.Contains("Open"))
                    {
                        _waitingFor = "OpenError";
                        _waitForDone.Release();
                    }
                    break;
                // Releases only when the command set _waitingFor to "TaskOK". The value stays
                // unchanged, so the command replies with success.
                case "TaskOK":
                    if (_waitingFor == e.PropertyName)
                        _waitForDone.Release();
                    break;
                // Switches _waitingFor to "TaskFailed" before releasing, and the waiting command
                // reads this to send its failure reply.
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
        /// Can be called from any thread. The loop stops at its next check of _close.
        /// </summary>
        public void Close()
        {
            _close = true;
            // Ends a pending WaitForConnectionAsync, whose exception the catch handles. A
            // connection already serving commands keeps reading until ReadString returns null.
            _cancellationTokenSource.Cancel();
            ClientConnected = false;
        }
    }
}
