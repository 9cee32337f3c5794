using PRIROLOR.Platform.Presentation.WPFStyles;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Models;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System.Windows;
using System.IO;
using Task = System.Threading.Tasks.Task;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    private void OpenProject(string folder, bool recover, bool demoData = false)
    {
        // Stays empty on success; any text set in the background task switches the main-thread
        // step to the error path.
        string error = string.Empty;

        (ClickOpenCommand as CommandHandler)?.SetCanExecute(false);

        Task.Run(() =>
        {
            try
            {
                // The previous project is marked inactive before the tree and temporary data are
                // cleared.
                if (_projectService?.CurrentProject != null)
                {
                    _projectService.CurrentProject.Active = false;
                }

                // Clear visuals:
                ClearTree();
                _unattachedAnnotationService?.Clear();
                string parent = Path.GetDirectoryName(folder);
                DeleteTempProjectData();

                if (!recover)
                {
                    // Only projects opened from the user's own folders update the remembered
                    // project folder.
                    if (!BrowserHelper.IsSharedProject(folder) && !demoData)
                    {
                        _programSettings.ProjectFolder = parent;
                    }
                    // New project framework, discard the old one
                    _projectService.CurrentProject = new Project(_saveAndLoad);
                    // The static archive path must be set before the archiver is created and
                    // before extraction starts, because the extraction and the later compression
                    // upgrade both read it.
                    ProjectArchiver.ProjectFolder = folder;
                    var projectArchiver = new ProjectArchiver();
                    // Do not await
                    Task.Run(() =>
                    {
                        // Runs beside the progress dialog: the dialog shown below blocks this
                        // thread until Close is called here once extraction has finished.
                        _projectService.IsBusy = projectArchiver.ExtractWithPassword(_textProvider, Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile), Path.GetFileName(folder));
                        _progressService.Close();
                    });

                    string name = BrowserHelper.IsSharedProject(folder) || demoData ? "" : Path.GetFileName(folder) ?? "";
                    // This call blocks until the dialog is closed, either by the extraction task
                    // or by the user cancelling.
                    _progressService.ShowProgressDialog(ProgressDialogType.ProgressWithCancel, name);

                    // IsBusy was set to the archiver's result by the background extraction, so a
                    // false value here is read as a user cancel and the open stops without loading
                    // or reporting an error.
                    if (!IsBusy)
                    {
                        // Cancelled by user, clean up:
                        return;
                    }
                    _projectService.CurrentProject.Active = true;
                    _projectService.CurrentProject.Load();

                    if (!demoData)
                    {
                        _projectService.AddToRecentList(folder);
                    }

                    SetProcessID();
                }
                else
                {
                    // A recovery opens the given folder directly instead of extracting an archive.
                    _projectService.CurrentProject = new Project(_saveAndLoad, folder);
                    _projectService.CurrentProject.Active = true;
                    _projectService.CurrentProject.Load();
                }

                // The checks are exclusive: an unknown version takes precedence over any load
                // exception.
                if (_projectService.CurrentProject.ProjectVersionIsUnknown)
                {
                    error = string.Format(GetText("UnknownProject"), GetText(Mvx.IoCProvider.Resolve<IAppDetails>().AppNameTag));
                }
                else if (_projectService.CurrentProject.UnexpectedException != null)
                {
                    OpenException = _projectService.CurrentProject.UnexpectedException;
                    error = string.Format(GetText("UnexpectedExceptionDuringLoad"), _projectService.CurrentProject.UnexpectedException.Message);
                }
                else
                {
                    if ((recover || BrowserHelper.IsSharedProject(folder)) || demoData)
                    {
                        // Recovered, shared and demo projects have no archive of their own, so the
                        // static path is cleared; otherwise a later save or the compression
                        // upgrade would target the previous archive.
                        ProjectArchiver.ProjectFolder = string.Empty;
                    }
                    else
                    {
                        _projectService.CurrentProject.Name = Path.GetFileNameWithoutExtension(folder);
                    }

                    // Load reused calculations
                    foreach (var partition in _projectService.CurrentProject.Partitions)
                    {
                        // Matching uses Contains on the file path, so partition 1 also matches a
                        // file named for partition 11; the first match in the list wins.
                        var calc = _projectService.CurrentProject.PartitionCalculationsFiles.FirstOrDefault(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                        if (calc != null)
                        {
                            PELTAVELStorageService.UpdateReusedCache(partition.PartitionID, calc, _projectService.CurrentProject);
                        }
                    }

                    // Reflect project name in GUI
                    ProjectName = _projectService.CurrentProject.Name;

                    _unattachedAnnotationService?.Load(Path.GetDirectoryName(_projectService.CurrentProject.SettingsFile));
                    // Projects that did not come from the user's own archive start dirty so that
                    // closing prompts for a save into a real location.
                    _projectService.CurrentProject.IsDirty = (recover || BrowserHelper.IsSharedProject(folder)) || demoData;
                    _projectService.DefaultProjectAppSetup = new ProjectAppSetup(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup, SuppTask.Airborne);
                }
            }
            catch (Exception ex)
            {
                OpenException = ex;
                error = string.Format(GetText("LoadFailed"), folder);
            }

            // All collection and view updates are marshalled to the UI thread because this code
            // runs on a pool thread.
            InvokeOnMainThread(() =>
            {
                // Re-enable load button
                (ClickOpenCommand as CommandHandler)?.SetCanExecute(true);
                Measurement measurement = null;

                if (!string.IsNullOrEmpty(error))
                {
                    ClearProject();
                    EnvMessageBox.Show(MainWindow.TheMainWindow, error, GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    _projectService.IsBusy = false;
                    RaisePropertyChanged("OpenError");
                }
                else
                {
                    TryUpdatePlots();

                    // Update measurement list
                    Measurements.Clear();

                    // Reset domain model list of current measurements
                    ClearTree();
                    SelectedMeasurements?.Clear();
                    foreach (var a in _projectService.CurrentProject.Measurements)
                    {
                        if (a is not Measurement m)
                        {
                            continue;
                        }

                        // Ends holding the last Measurement in the list, or null when the project
                        // has none.
                        measurement = m;
                        var measurementListEntry = new MeasurementListEntry
                        {
                            ElapsedTime = TimeSpan.FromSeconds(a.ElapsedTime),
                            MeasurementNumber = measurement.MeasurementNumber,
                            StartTime = a.StartDateTimeOffset.DateTime,
                            SerialNumber = a.SerialNumber,
                            Measurement = a,
                        };
                        Measurements.Add(measurementListEntry);
                        SelectedMeasurements?.Add(measurementListEntry);
                    }

                    _projectService.IsBusy = false;
                    // The upgrade save only runs for projects opened from a ".ba" archive; shared,
                    // demo and recovered projects cleared the archive path above and are never
                    // rewritten here.
                    if (Measurements.Any(m => m.Measurement.CompressionUpdated) &&
                        Path.GetExtension(ProjectArchiver.ProjectFolder) == ".ba")
                    {
                        // upgrading to new measurement compression
                        ((SaveAndLoadSLM)_saveAndLoad).Save(_projectService.CurrentProject,
                            GetText("BuildingAcousticsPartnerFilter"), "*.ba", true, _projectService, true, MainWindow.TheMainWindow);
                    }

                    ShowEmptyDataView = false;

                    // Open Measurements branch
                    SelectedSubtaskIndex = 1;
                    PopulateTree(true);
                    RaisePropertyChanged("OpenCompleted");
                    if (demoData)
                    {
                        // The demo file is a temporary copy, so it is deleted only after a
                        // successful load.
                        MainMenuViewModel.TryDeleteFile(folder);
                    }
                }
            });
        }).ContinueWith(task =>
        {
            // Catches anything thrown outside the inner try, for example in the main-thread block,
            // so IsBusy is not left set.
            if (task.IsFaulted)
            {
                Mvx.IoCProvider.Resolve<ILogger>().LogError("MainWindowViewModel: OpenProject failed with message ex: {0}",
                    task.Exception?.ToString());
                _projectService.IsBusy = false;
            }
        });
    }

    /// <summary>
    /// Both handlers capture the list and the task, so serial numbers gathered across several
    /// instruments survive between imports.
    /// </summary>
    private void InitializeImportProjects(MeasurementImportTask task)
    {
        // we need to do this so that the handlers for IsInitializationComplete are added before it is set to true
        System.Collections.Generic.List<string> alreadyConnectedList = new();
        string checkMultiInstrumentProject = string.Empty;

        // Raised when the import view model finishes initialising; the measurements are added to
        // the project here.
        void OnInitializeCompletedHandler(object sender, EventArgs args)
        {
            PopulateTree(false);
            BusyIndicationText = string.Empty;
            _projectService.IsBusy = true;

            // Import new measurements
            AddTask(task, false, false);

            // Clear additional added imported measurements and reset. This is needed for the change from query -> import from A to B.
            if (args is ImportEventArgs importEventArgs && importEventArgs.ImportType == ImportEnum.RoomToRoom)
            {
                // A room-to-room import replaces the query result, so the list is emptied and the
                // tree rebuilt before the import continues.
                Measurements.Clear();
                PopulateTree(false);
                _projectService.IsBusy = true;
            }

            if (!IsMultiProject)
            {
                // In a multi-instrument project the window stays open for the next device.
                _selectInstrumentWindow.Close();
            }
        }

        // Runs after each instrument's import completes and decides whether to move on to another
        // instrument.
        void OnImportCompletedHandler(object sender, EventArgs args)
        {
            _projectService.IsBusy = false;
            PopulateMeasurements(true);
            if (args is ImportEventArgs importEventArgs && importEventArgs.ImportType == ImportEnum.RoomToRoom)
            {
                ProjectName = ProjectService.CurrentProject.Name;
            }
            if (!string.IsNullOrEmpty(_selectInstrumentWindow.ImportViewmodel?.WebXiService?.Master?.DORRIBEXDeviceInformation?.SerialNumber))
            {
                // Records each imported instrument so CheckMultiInstrumentProject can pick one not
                // yet imported.
                alreadyConnectedList.Add(_selectInstrumentWindow.ImportViewmodel.WebXiService.Master.DORRIBEXDeviceInformation.SerialNumber);
            }

            // Check if it should be a multiproject, if not stop
            checkMultiInstrumentProject = CheckMultiInstrumentProject(_selectInstrumentWindow.IsVisible, alreadyConnectedList);

            // if it is multi project, then disconnect from last device to avoid power issues with user trying to change to next instrument
            // to improve the usability and remove user involvement this is done automatically for the user when they attempt to go to 
            // next instrument in the multi instrument project, not when they are done with all instruments
            if (IsMultiProject &&
                _selectInstrumentWindow?.ImportViewmodel?.WebXiService is WebXiServiceClient instrument)
            {
                // Not awaited; the disconnect proceeds while the window moves on.
                instrument.DisconnectAsync();
            }

            // A non-empty result names the next instrument; unless the user is dismissing, the
            // task is reset and the window kept open for that device.
            if (!string.IsNullOrEmpty(checkMultiInstrumentProject) &&
                _selectInstrumentWindow?.ImportViewmodel is not { IsDismissing: true })
            {
                task.Initialize();
                _selectInstrumentWindow.ImportViewmodel.InstrumentToConnectTo = checkMultiInstrumentProject;
                _selectInstrumentWindow.ViewModel.InstrumentToConnectTo = checkMultiInstrumentProject;
                return;
            }
            _ = RaisePropertyChanged(nameof(IsMultiProject));
            _selectInstrumentWindow.Close();
        }

        _selectInstrumentWindow.ImportViewmodel.OnInitializeComplete += OnInitializeCompletedHandler;
        _selectInstrumentWindow.OnInitViewmodelCompleteEvent += OnImportCompletedHandler;
    }

    /// <summary>
    /// async void: exceptions escape to the synchronisation context and callers cannot await
    /// completion.
    /// </summary>
    private async void UpdateNode(
        IEnumerable<MeasurementListEntry> measurements,
        Partition partition)
    {
        // The selection is reset first, so the room and test type are taken from the default
        // node's parent.
        SelectedNode = DefaultNode;

        await Task.Run(() => InvokeOnMainThreadAsync(() =>
        {
            // Impact-sound tests, under either standard, never show display frequencies or
            // calculation settings.
            AllowDisplayFrequencies = partition.TestType != SuppTask.Impact &&
                partition.FrequencyRange != null &&
                partition.FrequencyRange.AllowDisplayFrequencies &&
                partition.TestType != SuppTask.Impact;
            ShowCalculationSettings = partition.TestType != SuppTask.Impact &&
                partition.TestType != SuppTask.Impact;
            CurrentRoomId = string.Empty;

            _projectService.CurrentProject.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom,
                NodeSuppTaskType(SelectedNode.ParentNode), false);

            // With no measurements only the selection and frequency settings are reset, and no
            // progress dialog is touched.
            if (Measurements.Count > 0)
            {
                try
                {
                    GalleryViewModel.SelectedNode = SelectedNode;
                    VoiceMemosViewModel.SelectedNode = SelectedNode;
                    NotesViewModel.SelectedNode = SelectedNode;
                    ReportSettingsViewModel.SelectedNode = SelectedNode;
                    FrequencySettingsViewModel.SelectedNode = SelectedNode;
                    _projectService.IsBusy = true;

                    measurements = GetMeasurementMetadata(partition);

                    _progressService.Report(50);

                    _projectService.CurrentProject.CurrentSourceRoom = partition.SourceRoom;
                    _projectService.CurrentProject.CurrentReceiverRoom = partition.ReceiverRoom;

                    _projectService?.CurrentProject.Averages.Clear();
                }
                finally
                {
                    // Closes the progress dialog and clears IsBusy even when a child view model
                    // throws during selection.
                    _progressService.Close();
                    _projectService.IsBusy = false;
                }
            }
            else
            {
                _projectService.SelectedMeasurements.Clear();
                FrequencySettingsViewModel.SelectedNode = SelectedNode;
            }

            _setupViewModel.SelectParameter(partition.PartitionID);
        }));

        // Fire-and-forget so the SelectedNode notification is queued after the UI work above.
        _ = Task.Run(() => InvokeOnMainThreadAsync(() => RaisePropertyChanged(nameof(SelectedNode))));
    }
}

/// <summary>
/// Provides properties and methods for tree view handling
/// </summary>
internal partial class MainWindowViewModel
{
    /// <summary>
    /// Returns the types of the children of the first root child with the given type; the list is
    /// empty, never null, when there is no tree or no such node.
    /// </summary>
    public List<NodeType>? GetNodeType(NodeType type)
    {
        TreeViewNode? node = _projectService.CurrentProject.TreeView?.RootNode.ChildNodes.FirstOrDefault(x => x.Type == type);
        var returnList = new List<NodeType>();
        if (node != null)
        {
            var nodes = node.ChildNodes.Aggregate(returnList, (nodeList, s) =>
            {
                nodeList.Add(s.Type);
                return nodeList;
            });
        }
        return returnList;
    }
}
