// Members as another version wrote them, left out of the build (MainWindowViewModel.* hold this version's):
// - OpenProject (from MainWindowViewModel.ProjectTree.cs): staging service, LoadProject, theme and microphone calls that are not in
//   the tree; MainWindowViewModel.OpenProject.cs holds the OpenProject this build uses.
// - ClickCreateNewCommand body (from MainWindowViewModel.FileCommands.cs): IProject.CanClose(MyProjectsMessageType), SelectItemsDialog,
//   IBaProjectService.CreateNew; the command now runs ClickCreateNew (MainWindowViewModel.ImportCreateNewAndTransfer.cs), the new-project wizard.
// - UpdateNode, GetNodeType and InitializeImportProjects (from MainWindowViewModel.OpenProject.cs): nothing calls them (ImportCreateNewAndTransfer's ClickImport
//   wires the import); they need DefaultNode, IProject.TreeView, TreeViewNode.ChildNodes and import events that exist nowhere.
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm.Native;
using Microsoft.Win32;
using MvvmCross.Commands;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    internal void OpenProject(string folder, bool recover = false, bool demoData = false)
    {

        BusyIndicationText = _textProvider.GetText("", "", "Loading");
        _projectService.IsBusy = true;
        var error = string.Empty;
        // Staging and deserializing run off the UI thread; the continuation then decides between a
        // clean reset and showing the project, and it clears IsBusy on both paths.
        Task.Run(() =>
        {
            var cleanCopy = _fileService.StageProjectFiles(folder, recover, demoData);
			error = cleanCopy.Error;
            if (string.IsNullOrWhiteSpace(cleanCopy.Project))
            {
                return;
            }

            _projectService.CurrentProject = _saveAndLoad.LoadProject<Project>(cleanCopy.Project);		// deserialize it
			if (_projectService.CurrentProject != null)
            {
                // The change handlers are attached only to a project that actually loaded, so
                // AppSetup and UserSetup edits reach this view model.
                _projectService.CurrentProject.AppSetup.PropertyChanged += AppSetup_PropertyChanged;
                _projectService.CurrentProject.UserSetup.PropertyChanged += UserSetup_PropertyChanged;
                // FilePath is set to the zip from staging, not to the staged project file, so
                // later saves go back to the archive the user opened.
                _projectService.CurrentProject.FilePath = cleanCopy.Zip;
            }
        }).ContinueWith(task =>
        {
            // A null project covers both a staging result with no project path and a load that
            // returned nothing. The staging error text is kept in OpenException rather than
            // thrown, and the window falls back to an empty project.
            if (_projectService.CurrentProject == null)
            {
                OpenException = new Exception(error);           // keep exceptions silent
                _projectService.IsBusy = false;
                // ClearProject touches UI-bound collections, so it is marshalled to the
                // dispatcher. TaskRunner.TryRun wraps the call so that a missing application or
                // dispatcher during shutdown is logged instead of escaping the continuation.
                TaskRunner.TryRun(() => Application.Current?.Dispatcher?.Invoke(() => ClearProject()), _logger);
            }
            else
            {
                SetThemeFromProject();
                Task.Run(UpdateMics);
                IsEmpty = false;
                // In demo mode the current selection is kept; otherwise it is reset before
                // recalculating.
                if (!_demoDataManager.IsMode)
                    SelectedNode = null;
                Recalculate(true);
                _projectService.IsBusy = false;
                // Plot scaling is restored last, after Recalculate and after IsBusy is cleared.
                TryUpdatePlots();
            }
        });
	}

        public ICommand ClickCreateNewCommand => _clickCreateNewCommand ??= new CommandHandler(async () =>
        {
            if (IsBusy) return;

            // With no open project a new one is created at once; otherwise the current project
            // must agree to close first.
            if (_projectService.CurrentProject == default || await _projectService.CurrentProject.CanClose(MyProjectsMessageType.New))
            {
                // Collapses the item selection dialog, if one is open, before the new project
                // replaces the current one.
                if (SelectItemsDialog.Handle != default)
                {
                    SelectItemsDialog.Handle.IsExpanded = false;
                }
                _projectService.CreateNew();
            }
        }, true);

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
}
