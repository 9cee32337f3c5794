/*
 * Reacts to main window lifecycle events, project service property changes, messenger messages and
 * program settings changes, and keeps the main view model's selection, tabs, report preview and
 * layout in step with them. Window load runs the selection setup, the recovery scan for projects
 * left behind by processes that are no longer running, and the update check. Closing first asks
 * about unsaved changes, then persists window bounds, panel widths and sidebar expander states
 * through the program settings and broadcasts a shutdown message. The taskbar index drives which
 * side panels, preview refreshes and map updates happen, and the shared program settings object
 * carries state between sessions and between running instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Views;
using MvvmCross.ViewModels;
using PRIROLOR.EnviroNoiseApp.WPF.Services;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.WPF.ViewModels;
using Color = System.Drawing.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.ComponentModel;
using DevExpress.Mvvm;
using System.Resources;
using DORRIBEX.Shared.WPF.Messages;
using OxyPlot.Axes;
using DORRIBEX.Shared.WPF.Services;
using System.Data;
using Velopack;
using Velopack.Sources;
using PRIROLOR.EnviroNoiseApp.WPF.Views;
using DORRIBEX.Shared.WPF.Enums;
using Microsoft.Extensions.Logging;
using DORRIBEX.Shared.WPF.Models;
using System.IO;
using System.Diagnostics;
using System.Windows;
using Acr.UserDialogs;
using Microsoft.Web.WebView2.Wpf;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Views;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using DORRIBEX.Shared.WPF.Converters;

namespace PRIROLOR.EnviroNoiseApp.WPF.ViewModels
{
    internal partial class MainWindowViewModel : MvxViewModel
    {
        private void _programSettings_ReportFormatChanged(object sender, EventArgs e)
        {
            // For PDF, Word is started through the helper, and any non-empty string it returns is
            // stored under this process's id. Keying by process id lets several running instances
            // each keep their own entry in the shared settings, which are saved straight away.
            if (_programSettings.ReportFormat == ReportViewModel.Format.PDF)
            {
                var proc = PreviewDocumentHelper.StartWord();
                if (!string.IsNullOrEmpty(proc))
                {
                    var currentProcess = Process.GetCurrentProcess();
                    if (_programSettings.WinWordProcessRunning == null)
                        _programSettings.WinWordProcessRunning = new();
                    _programSettings.WinWordProcessRunning[currentProcess.Id.ToString()] = proc;
                    _programSettings.Save();
                }

                UpdatePreview();
            }
            else if (_programSettings.ReportFormat == ReportViewModel.Format.HTML)
            {
                UpdatePreview();
            }

            // When the change comes from anywhere other than this view model, the preview is
            // refreshed again whatever the format. So a PDF or HTML switch from outside refreshes
            // it twice, and any other format from outside refreshes it once.
            if (sender is not MainWindowViewModel)
                UpdatePreview();
        }

        private void _programSettings_LanguageChanged(object sender, EventArgs e)
        {
            // This flag is held for the whole refresh and cleared at the end, so code that reads
            // it can tell that selection changes come from this rebuild.
            _settingSelectedCalculation = true;
            RaisePropertyChanged("LocalizableString");
            CheckMultiInstrumentProject(false);
            // Selected rows are first mapped back to their measurement entries, because
            // UpdateTable rebuilds the table. The selection is then restored by looking the same
            // entries up in the new rows rather than by keeping the old row views.
            var measurementData = new List<MeasurementListEntry>();
            if (SelectedMeasurements != null)
            {
                foreach (var meas in SelectedMeasurements)
                {
                    measurementData.Add(_rowObjects.FirstOrDefault(x => x.Key == (meas as DataRowView)?.Row).Value);
                }
            }

            UpdateTable();
            if (measurementData.Count > 0)
            {
                var newRowViews = new List<DataRowView>();
                foreach (var meas in measurementData)
                {
                    var curMeas = _rowObjects.FirstOrDefault(x => x.Value == meas);
                    if (curMeas.Key != null)
                    {
                        var curViewData = FindRowView(curMeas.Key);
                        if (curViewData != null)
                            newRowViews?.Add(curViewData);
                    }
                }

                SelectedMeasurements = newRowViews;
                PopulateMeasurements();
            }

            // Index 3 is the tab where the report preview is shown. The preview is only
            // regenerated when that tab is visible, it has a web view and preventing mode is off.
            if (TaskbarSelectedIndex == 3 && _reportViewModel != null && _reportViewModel.WebView != null
                && !IsPreventingActive)
                UpdatePreview();

            // Column headers are fetched again so that they appear in the newly chosen language.
            NameHeader = _textProvider.GetText("", "", "Name");
            ColorHeader = _textProvider.GetText("", "", "Marker");
            IDHeader = _textProvider.GetText("", "", "ID");
            // Update TabTasks when language changes
            if (TabTasks.Any() && TabTasks != null)
                InitializeTabTask(
                    SelectedCalculation != null ? MainViewModes.Calculations :
                    SelectedAssessment != null ? MainViewModes.Assessments :
                    MainViewModes.Measurements,
                    switchLanguage: true);

            _settingSelectedCalculation = false;
        }
        
        private void TheMainWindow_Activated(object sender, EventArgs e)
        {
            // This undoes the disabled, greyed-out state that the Deactivated handler and modal
            // dialogs leave behind.
            MainWindow.TheMainWindow.IsEnabled = true;
            if (_reportViewModel != null)
                _reportViewModel.IsGreyedOut = false;
            if (TaskbarSelectedIndex == 3 && _reportViewModel != null && _reportViewModel.WebView != null
                && !IsPreventingActive)
            {
                // The scripts run on the UI thread because the web view may only be used there.
                // The background is light grey with Word interop and white otherwise, and opacity
                // goes back to full.
                InvokeOnMainThread(async () =>
                {
                    if (_reportViewModel.UseWordInterop)
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#E6E6E6';");
                    else
                        await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#FFFFFF';");

                    await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '1';");
                });
            }
        }

        private void TheMainWindow_Deactivated(object sender, EventArgs e)
        {
            // The preview is dimmed only when the window is disabled or owns at least one window,
            // such as a dialog. Simply switching to another application leaves the preview
            // unchanged.
            if (TaskbarSelectedIndex == 3 && _reportViewModel != null && _reportViewModel.WebView != null
                && (!MainWindow.TheMainWindow.IsEnabled || MainWindow.TheMainWindow.OwnedWindows.Count >= 1))
            {
                InvokeOnMainThread(async () =>
                {
                    // With Word interop the background also darkens: black when the document has
                    // content and grey when it is blank. Without interop, only the opacity drops
                    // to half.
                    _reportViewModel.IsGreyedOut = true;
                    await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '0.5';");
                    
                    if (_reportViewModel.UseWordInterop)
                    {
                        if (!_reportViewModel.IsBlank)
                            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Black';");
                        else
                            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Grey';");
                    }
                });
            }
        }

        /// <summary>
        /// This is a shorthand for the text provider lookup, with its first two arguments left
        /// empty.
        /// </summary>
        private string GetText(string text) => _textProvider.GetText("", "", text);

        private void TheMainWindow_StateChanged(object sender, EventArgs e)
        {
            // Normal maps to Restored by default, so only the maximized and minimized states need
            // explicit checks.
            WindowStateChangedTypes newState = WindowStateChangedTypes.Restored;
            if (MainWindow.TheMainWindow.WindowState == WindowState.Maximized)
                newState = WindowStateChangedTypes.Maximized;
            else if (MainWindow.TheMainWindow.WindowState == WindowState.Minimized)
                newState = WindowStateChangedTypes.Minimized;
            _messenger?.Publish(new WindowStateChangedMessage(this, newState));
        }

        private void TheMainWindow_ContentRendered(object sender, EventArgs e)
        {
            // Until the licence agreement has been accepted, it is shown modally over the main
            // window every time content is first rendered.
            if (!_programSettings.EulaAccepted)
            {
                var view = new EULA(Mvx.IoCProvider.IoCConstruct<EULAViewModel>())
                {
                    Owner = MainWindow.TheMainWindow,
                };
                view.ShowDialog();
            }

            // Make sure that map ui element is not expanded if window is resized
            MapsViewModel.IsExpanded = false;
            ShowMaps = false;

            // The graph colour settings are initialised first and only then loaded from storage.
            _graphColorSettings.InitilizeNewGraphSettings();
            _graphColorSettings.LoadSettings();
        }

        private void ShowAnnotationChanged(ShowAnnotationMessage message)
        {
            // Only map and chart annotations react here, and only on a double click, which
            // switches to the second tab task. TabTasks must therefore hold at least two entries.
            var annotationType = message.Annotation.Item1;
            if (annotationType != AnnotationType.Map && annotationType != AnnotationType.Chart)
                return;

            if (!message.Doubleclicked)
                return;

            SelectedTabTask = TabTasks[1];
        }
        
        private void CommandExecuter(CommandMessage commandMessage)
        {
            // Messages are dispatched first by sender type. Tone table and measurement senders
            // update the sidebar state, spectrum senders trigger the click-space command, and only
            // other senders reach the command name switch.
            if (commandMessage.Sender is ToneTableViewModel toneTableViewModel)
            {
                AreTonesActive = toneTableViewModel.Active;
                RefreshSidebarVisibility();
            }
            else if (commandMessage.Sender is MeasurementViewModel measurementViewModel)
            {
                AreFFTActive = measurementViewModel.SpectrumType == SpectrumTypes.FFT;
                RefreshSidebarVisibility();
            }
            else if (commandMessage.Sender is SpectrumViewModel)
            {
                ClickSpaceCommand.Execute(commandMessage.Sender);
            }
            else
            {
                // The main menu is closed before any command runs. A command name not listed below
                // does nothing beyond closing the menu.
                MainWindow.TheMainWindow.IsMainMenuOpen = false;
                switch (commandMessage?.Command?.Name)
                    {
                        case "Help":
                            // Both parameters must be boxed bools, or the casts throw. The first
                            // parameter selects project browser help, the second selects report
                            // preview help, and if neither is set the general help opens.
                            if ((bool)commandMessage.Parameter) _helpService.ShowHelp(HelpIdEnums.ENP_project_browser); else if ((bool)commandMessage.Parameter2) _helpService.ShowHelp(HelpIdEnums.ENP_report_preview); else _helpService.ShowHelp();
                            break;
                        case "New":
                            ClickCreateNewCommand.Execute(null);
                            break;
                        case "Open":
                            // A string parameter is a project path that is opened directly, but
                            // only after the unsaved-changes prompt allows it. The current
                            // project's temp folder is deleted first. A second parameter equal to
                            // "DemoData" marks the project as demo data.
                            if (commandMessage.Parameter is string openProjectFile)
                            {
                                if (HandleUnsavedChanges())
                                {
                                    DeleteTempProjectData();
                                    OpenProject(openProjectFile, false, false, (commandMessage.Parameter2 is string projectType && projectType == "DemoData"));
                                }
                            }
                            else
                                ClickOpenCommand.Execute(null);

                            break;
                        case "Save":
                            ClickSaveCommand.Execute(null);
                            break;
                        case "SaveAs":
                            ClickSaveAsCommand.Execute(null);
                            break;
                        case "Close":
                            MainWindow.TheMainWindow.Close();
                            break;
                    }
            }
        }

        private void SelectedMeasurementRequested(SelectedMeasurementMessage selectedMeasurementMessage)
        {
            // The selection is made to match the message exactly. The row of the named measurement
            // is added if it is missing, and every other row is removed. Items without a row view
            // are skipped. SelectedMeasurements must not be null here.
            foreach (var item in Measurements)
            {
                // Continue this is likely just a Calculation or a temporary layout of a meassurement
                var rowView = FindRowView(item);
                if (rowView == null)
                    continue;

                if (selectedMeasurementMessage.Measurement == item.Measurement && !SelectedMeasurements.Contains(rowView))
                    SelectedMeasurements.Add(rowView);
                else if (selectedMeasurementMessage.Measurement != item.Measurement && SelectedMeasurements.Contains(rowView))
                    SelectedMeasurements.Remove(rowView);
            }
        }

        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each recognised property name maps to one reaction, and names that are not
            // recognised are ignored. A "Loaded" change with a loaded project refreshes both the
            // calculations and the assessments.
            if (e.PropertyName == "MeasurementsCollectionChanged")
                IsEmpty = !_projectService.CurrentProject.Measurements.Any();

            if (e.PropertyName == "Calculations_CollectionChanged"
                || (e.PropertyName == "Loaded" && _projectService.CurrentProject.Loaded))
            {
                RaisePropertyChanged("Calculations");
                RaisePropertyChanged("VisibleCalculations");
                ReselectCalculation();
            }
            
            if (e.PropertyName == "Assessments_CollectionChanged"
                || (e.PropertyName == "Loaded" && _projectService.CurrentProject.Loaded))
            {
                RaisePropertyChanged("Assessments");
                ReselectAssessment();
            }

            if (e.PropertyName == "SelectedCalculation")
                RaisePropertyChanged("SelectedCalculation");

            if (e.PropertyName == "IsBusy")
                IsBusy = _projectService.IsBusy;

            if (e.PropertyName == "CurrentProject")
                SetProcessID();

            if (e.PropertyName == "Compressing")
                BusyIndicationText = GetText("Compressing");

            if (e.PropertyName == "Cancelling")
            {
                // The busy state follows the project's Cancelling flag. When it is set, the busy
                // text reads "Cancelling". When it is cleared, both the text and the busy flag are
                // reset.
                if (_projectService.CurrentProject.Cancelling)
                {
                    BusyIndicationText = GetText("Cancelling");
                    IsBusy = true;
                }
                else
                {
                    BusyIndicationText = string.Empty;
                    IsBusy = false;
                }
            }
        }

        public bool IsEmpty
        {
            get => _isEmpty;
            set
            {
                // The follow-up runs even if the value did not change. Becoming empty clears the
                // tab (-1). Becoming non-empty while at -1 moves to the first tab (0), and any
                // other tab is kept.
                SetProperty(ref _isEmpty, value);
                if (IsEmpty) //project is empty
                    TaskbarSelectedIndex = -1;
                else if (TaskbarSelectedIndex == -1) //open measurement after empty project
                {
                    TaskbarSelectedIndex = 0;
                }
            }
        }

        public int TaskbarSelectedIndex
        {
            get => _taskbarSelectedIndex;
            set
            {
                // Every assignment refreshes the sidebar, even one that repeats the current value.
                SetProperty(ref _taskbarSelectedIndex, value);

                ///Refresh sidebar
                RefreshSidebarVisibility();

                ///Update preview if selected
                if (value == 3 && !_hasUpdatedPreview)
                {
                    UpdatePreview();
                    _hasUpdatedPreview = true;
                }

                if (value != 3)
                    _hasUpdatedPreview = false;

                if (value == -1) //Project is empty
                    SelectedTabTask = null;

                ///Update map size after showing the map - when the own ui element is not expanded
                MapsViewModel.IsBigMapSelected = value == 2;

                // Map data is reloaded on the first tab (0) and the map tab (2), or on any tab
                // while the side map is shown.
                if (value == 2 || value == 0 || ShowMaps)
                    MapsViewModel.UpdateMapData();
            }
        }

        public bool IsTasksExpanded { get => _isTasksExpanded; set => SetProperty(ref _isTasksExpanded, value); }

        /// <summary>
        /// These widths have no change notification. They are read from the settings when the
        /// layout is restored and written back when it is saved.
        /// </summary>
        public double LeftSidePanelWidth { get; set; }
        public double RightSidePanelWidth { get; set; }

        /// <summary>
        /// Saving writes the bounds, maximized flag, panel widths and expander states, then
        /// persists the settings. Loading restores only the bounds and widths, and
        /// RestoreSidebarExpanderStates is responsible for the expanders.
        /// </summary>
        private void PersistLayout(bool save)
        {
            PersistwindowSize(save);
            if (save)
            {
                _programSettings.RightSidePanelWidth = RightSidePanelWidth;
                _programSettings.LeftSidePanelWidth = LeftSidePanelWidth;

                SaveSidebarExpanderStates();
                _programSettings.Save();
            }
            else
            {
                RightSidePanelWidth = _programSettings.RightSidePanelWidth;
                LeftSidePanelWidth = _programSettings.LeftSidePanelWidth;
            }
        }

        /// <summary>
        /// Saving and restoring share this one table of key, getter and setter, so their keys
        /// always match. A new panel needs one line here. Renaming a key orphans its stored value,
        /// and the panel then falls back to its default.
        /// </summary>
        private IEnumerable<(string Key, Func<bool> Get, Action<bool> Set)> GetSidebarExpanders()
        {
            yield return ("PropertiesPanel", () => IsTasksExpanded, v => IsTasksExpanded = v);
            yield return ("SidebarSearchViewModel", () => SidebarSearchViewModel.IsExpanded, v => SidebarSearchViewModel.IsExpanded = v);
            yield return ("ReportSettingsViewModel", () => ReportSettingsViewModel.IsExpanded, v => ReportSettingsViewModel.IsExpanded = v);
            yield return ("ToneAssessmentSettingsViewModel", () => ToneAssessmentSettingsViewModel.IsExpanded, v => ToneAssessmentSettingsViewModel.IsExpanded = v);
            yield return ("FFTSettingsViewModel", () => FFTSettingsViewModel.IsExpanded, v => FFTSettingsViewModel.IsExpanded = v);
            yield return ("MapsViewModel", () => MapsViewModel.IsExpanded, v => MapsViewModel.IsExpanded = v);
            yield return ("GalleryViewModel", () => GalleryViewModel.IsExpanded, v => GalleryViewModel.IsExpanded = v);
            yield return ("VoiceMemosViewModel", () => VoiceMemosViewModel.IsExpanded, v => VoiceMemosViewModel.IsExpanded = v);
            yield return ("NotesViewModel", () => NotesViewModel.IsExpanded, v => NotesViewModel.IsExpanded = v);
            yield return ("ResidualSettingsViewModel", () => ResidualSettingsViewModel.IsExpanded, v => ResidualSettingsViewModel.IsExpanded = v);
            yield return ("BackgroundSoundSettingsViewModel", () => BackgroundSoundSettingsViewModel.IsExpanded, v => BackgroundSoundSettingsViewModel.IsExpanded = v);
            yield return ("MarkerSettingsViewModel", () => MarkerSettingsViewModel.IsExpanded, v => MarkerSettingsViewModel.IsExpanded = v);
            yield return ("PostProcessingSettingsViewModel", () => PostProcessingSettingsViewModel.IsExpanded, v => PostProcessingSettingsViewModel.IsExpanded = v);
            yield return ("CollectedAnnotationViewModel", () => CollectedAnnotationViewModel.IsExpanded, v => CollectedAnnotationViewModel.IsExpanded = v);
            yield return ("AssessmentSettingsViewModel", () => AssessmentSettingsViewModel.IsExpanded, v => AssessmentSettingsViewModel.IsExpanded = v);
        }

        private void SaveSidebarExpanderStates()
        {
            // The existing dictionary is updated in place, so stored keys that are no longer in
            // the table are kept.
            var states = _programSettings.SidebarExpandedStates ?? new Dictionary<string, bool>();
            foreach (var (key, get, _) in GetSidebarExpanders())
                states[key] = get();
            _programSettings.SidebarExpandedStates = states;
        }

        private void RestoreSidebarExpanderStates()
        {
            var states = _programSettings.SidebarExpandedStates;
            // With nothing stored, every panel keeps its default. Otherwise only panels whose key
            // is found are set.
            if (states == null || states.Count == 0) return;
            foreach (var (expander, found, isExpanded) in GetSidebarExpanders()
                .Select(expander => (expander, found: states.TryGetValue(expander.Key, out var v), isExpanded: v))
                .Where(x => x.found))
            {
                expander.Set(isExpanded);
            }
        }

        //Persists layout
        private void PersistwindowSize(bool save)
        {
            if (save)
            {
                // RestoreBounds holds the normal-state rectangle even while the window is
                // maximized. That is why the maximized flag is stored separately and applied in
                // the SourceInitialized handler.
                _programSettings.RestoreBounds = MainWindow.TheMainWindow.RestoreBounds; //(Top, Left, Height, Width)
                _programSettings.Maximized = MainWindow.TheMainWindow.WindowState == WindowState.Maximized;
            }
            else
            {
                // Restoring assigns the saved rectangle directly, without checking that it is
                // still on a connected screen.
                MainWindow.TheMainWindow.Top = _programSettings.RestoreBounds.Top;
                MainWindow.TheMainWindow.Left = _programSettings.RestoreBounds.Left;
                MainWindow.TheMainWindow.Height = _programSettings.RestoreBounds.Height;
                MainWindow.TheMainWindow.Width = _programSettings.RestoreBounds.Width;
            }
        }

        private void TheMainWindowSourceInitialized(object sender, EventArgs e)
        {
            // Maximizing after the bounds have been set means that un-maximizing returns the
            // window to the saved rectangle.
            if (_programSettings.Maximized)
                MainWindow.TheMainWindow.WindowState = WindowState.Maximized;
        }
        
        private async void TheMainWindowOnLoaded(object o, RoutedEventArgs routedEventArgs)
        {
            // Any exception from these steps, including those from crash handling, is caught and
            // logged under the update-check message. As a result nothing escapes this async void
            // handler.
            try
            {
                _progressService.MainWindow = MainWindow.TheMainWindow;
                InitSelectedMeasurementsFix();
                if (!_suppressCrashHandling)
                    await HandleCrashedProjects();
                await CheckForUpdates();
            }
            catch (Exception ex)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError($"Check for Updates: Failed to check for updates: {ex}");
            }
        }

        private async Task HandleCrashedProjects()
        {
            // The zero-length wait lets the Loaded handler return before the folder scan and
            // dialog begin.
            await Task.Delay(1); //Need to get out of the OnLoad in some temporary way to make mainwindow
            var activeProcesses = Process.GetProcesses();
            // Every sibling of the app data folder is scanned, so projects from other instances
            // are found as well.
            var appFolders = Directory.GetDirectories(Directory.GetParent(_saveAndLoad.AppDataBaseFolder).FullName);
            List<string> crashedProjects = new();
            foreach (var appFolder in appFolders)
            {
                // A sibling folder without a "Projects" subfolder is skipped.
                if (!Directory.Exists(Path.Combine(appFolder, "Projects"))) continue;
                var projects = Directory.GetDirectories(Path.Combine(appFolder, "Projects"));
                foreach (var project in projects)
                {
                    var files = Directory.GetFiles(project);
                    // A file such as ProcessID1234.dat yields the id 1234. If a running process
                    // has that id, the project belongs to a live instance and is skipped. A
                    // project folder with no such file counts as crashed whenever it holds a
                    // project.dat.
                    var projectProcessID = files.FirstOrDefault(f => f.Contains("ProcessID"));
                    if (!string.IsNullOrEmpty(projectProcessID))
                    {
                        var id = Path.GetFileName(projectProcessID).Replace("ProcessID", "").Replace(".dat", "");
                        if (activeProcesses.Any(p => p.Id.ToString() == id))
                        {
                            continue;
                        }
                    }

                    var projectFile = files.FirstOrDefault(f => f.EndsWith("project.dat"));
                    if (!string.IsNullOrEmpty(projectFile))
                        crashedProjects.Add(projectFile);
                }
            }

            if (crashedProjects.Any())
            {
                var viewModel = new HandleCrashedProjectsViewModel(_textProvider, crashedProjects);
                // The dialog view model may count fewer projects than the list holds. If its count
                // is zero, no dialog is shown.
                if(viewModel.NumberOfCrashedProjects == 0)
                    return;

                _handleCrashedProjectsView = new HandleCrashedProjectsView(viewModel)
                {
                    Owner = MainWindow.TheMainWindow,
                    ShowInTaskbar = false
                };

                if (!_suppressCrashHandling)
                {
                    var result = _handleCrashedProjectsView.ShowDialog();
                    if (result.HasValue && !string.IsNullOrEmpty(viewModel.ProjectToRecover))
                    {
                        // Three parent steps lead from project.dat to its project folder, then to
                        // Projects, then to the app folder. The app folder becomes the new base,
                        // so the recovered project is opened from where it was left.
                        _saveAndLoad.AppDataBaseFolder =
                            Directory.GetParent(Directory.GetParent(Directory.GetParent(viewModel.ProjectToRecover)
                                .FullName).FullName)
                                .FullName;
                        OpenProject(viewModel.ProjectToRecover, true);
                    }

                    _handleCrashedProjectsView = null;
                }
            }
        }

        private void InitSelectedMeasurementsFix()
        {
            // This runs only while no selection list exists yet. In that case every measurement
            // that has a row is selected, and the table is then updated.
            if (SelectedMeasurements != null) return;

            SelectedMeasurements = new List<DataRowView>();
            if (Measurements.Count > 0)
            {
                foreach (var meas in Measurements)
                {
                    var curMeas = _rowObjects.FirstOrDefault(x => x.Value == meas);
                    if (curMeas.Key != null)
                    {
                        var curViewData = FindRowView(curMeas.Key);
                        if (curViewData != null)
                            SelectedMeasurements?.Add(curViewData);
                    }
                }
            }

            UpdateTable();
        }

        private void TheMainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Prompt unsaved changes..
            if (HandleUnsavedChanges())
            {
                // The layout is saved before the shutdown message is published and before the
                // gallery and voice memo resources are released.
                PersistLayout(true);
                _messenger.Publish(new CloseDownMessage(sender));

                // Properly unsubscribe all clipboard watchers for memory release
                _copyPasteService.UnsubscribeAllWatchers();
                
                GalleryViewModel.ReleaseResources();
                VoiceMemosViewModel.ReleaseResources();
            }
            else e.Cancel = true;
        }
        
        private void TheMainWindow_Closed(object sender, EventArgs e)
        {
            // Only the SLM variant removes its app data folder. The removal is started without
            // being awaited, because the window is already closed.
            if (_saveAndLoad is SaveAndLoadSLM)
                _ = (_saveAndLoad as SaveAndLoadSLM)?.RemoveAppDataBaseFolderAsync();
        }

        private void DeleteTempProjectData()
        {
            // This deletes the folder that contains the current project's settings file, and is
            // used before another project is opened over it.
            if (!string.IsNullOrEmpty(_projectService?.CurrentProject?.SettingsFile))
                (_saveAndLoad as SaveAndLoadSLM)?.RemoveFolder(
                    Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
        }

        /// <summary>
        /// When data sharing is not allowed, a second line noting that the feature is disabled is
        /// added. The text is built on every read and raises no change notification.
        /// </summary>
        public string TransferTooltipText => ItPolicies.IsDataSharingAllowed ? GetText("TooltipTextTransfer") :

                GetText("TooltipTextTransfer") + Environment.NewLine + GetText("FeatureDisabled");
    }
}
