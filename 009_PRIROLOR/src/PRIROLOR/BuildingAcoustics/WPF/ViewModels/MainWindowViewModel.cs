/*
 * Holds the tree-view and tab state of the main window and reacts when a project tree node or a
 * tab is chosen. The SelectedNode setter is the central path: it passes the node to the child view
 * models, sets the project service's selected measurements and test type, and toggles the
 * HideSetup, ShowResultView and ShowCalculationSettings flags. The _isInSelectedNode flag keeps
 * that setter from re-entering and keeps UpdatePreview from running during it. Choosing the report
 * tab calls UpdatePreview, which cancels and removes any earlier ReportGeneration task and then
 * starts a new one. While IsBusy is true, both the tab and the node setters discard the new value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using MvvmCross.Commands;
using System.Collections;
using System.Text.Json;
using MvvmCross.Plugin.Json;
using System.Windows;
using PRIROLOR.BuildingAcoustics.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using DORRIBEX.Shared.WPF.Views;
using PreviewDocumentHelper = DORRIBEX.Shared.WPF.Helpers.PreviewDocumentHelper;
using MeasurementListViewModel = DORRIBEX.Shared.WPF.ViewModels.MeasurementListViewModel;
using RoomSettingsViewModel = DORRIBEX.Shared.WPF.ViewModels.RoomSettingsViewModel;
using MvvmCross.Plugin.Messenger;
using Microsoft.Win32;
using DORRIBEX.Shared.WPF.Messages;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using PRIROLOR.BuildingAcoustics.WPF.Helpers;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels;

internal partial class MainWindowViewModel : MvxViewModel
{
    private readonly IMvxMessenger _messenger;
    private readonly IUnattachedAnnotationService _unattachedAnnotationService;
    private readonly IProgressService _progressService;
    private bool _suppressCrashHandling = false;

    private PreviewDocumentHelper _previewDocumentHelper;

    #region TreeView
    private readonly IProgramSettings _programSettings;
    public MvxObservableCollection<TreeViewNode> TreeViewItemSource { get; }
    public MvxObservableCollection<Room> Rooms { get; }

    /// <summary>
    /// Get-only, so it can only be assigned in a constructor; it is passed to ReportGeneration as
    /// the partitions root.
    /// </summary>
    public TreeViewNode _roomsNode { get; }

    public TreeViewNode _partitionsNode { get; }

    /// <summary>
    /// Has a private setter; the SelectedNode setter clears its ResultView when the room background
    /// node is chosen, and it is passed to ReportGeneration.
    /// </summary>
    public TreeViewNode _roomBackgroundNode { get; private set; }

    public TreeViewNode _sPCPartitionNode { get; private set; }

    TreeViewNode _rightClickNode;


    private bool _allowDisplayFrequencies;

    MvxObservableCollection<MenuItemModel> _contextMenuItems;

    MvxObservableCollection<MenuItemModel> _activeContextMenuItems;
    private readonly IMvxTextProvider _textProvider;
    public MvxObservableCollection<MenuItemModel> ContextMenuItems
    {
        get => _contextMenuItems;
        // SetProperty stores the value and raises a change only when the new collection differs
        // from the current one.
        set => this.SetProperty(ref _contextMenuItems, value);
    }

    public MvxObservableCollection<MenuItemModel> ActiveMenuItems
    {
        get => _activeContextMenuItems;
        set => this.SetProperty(ref _activeContextMenuItems, value);
    }

    public ObservableCollection<string> TabTasks
    {
        get => _tabTasks;
        set => this.SetProperty(ref _tabTasks, value);
    }

    public bool IsPreventingActive
    {
        get => _isPreventingActive;
        set => this.SetProperty(ref _isPreventingActive, value);
    }

    /// <summary>
    /// Appends the multi-project text in parentheses when there is any, e.g. ProjectName "A" and
    /// MultiProjectText "B" give "A (B)"; a null or empty text gives just "A".
    /// </summary>
    public string ExtendedProjectName { get { return string.IsNullOrEmpty(MultiProjectText) ? ProjectName : $"{ProjectName} ({MultiProjectText})"; } }
    /// <summary>
    /// False when no project is loaded, because the null-conditional access yields null and falls
    /// back to false.
    /// </summary>
    public bool IsMultiProject { get { return _projectService.CurrentProject?.IsMultiInstrumentProject ?? false; } }
    private string _multiProjectText;
    /// <summary>
    /// The setter raises a change notification only for ExtendedProjectName, so bindings to the
    /// combined name refresh whenever this text is set.
    /// </summary>
    public string MultiProjectText { get { return _multiProjectText; } set { _multiProjectText = value; RaisePropertyChanged(nameof(ExtendedProjectName)); } }
    private string _multiProjectTooltip;
    public string MultiProjectTooltip { get { return _multiProjectTooltip; } set { SetProperty(ref _multiProjectTooltip, value); } }
    private readonly ISaveAndLoad _saveAndLoad;
    /// <summary>
    /// True while the SelectedNode setter runs; it makes nested sets of SelectedNode return at once
    /// and makes UpdatePreview skip report generation until the selection work has finished.
    /// </summary>
    private bool _isInSelectedNode;
    private TreeViewNode mSelectedNode;

    private readonly IBaProjectService _projectService;
    private readonly ICopyPasteService _copyPasteService;
    private readonly IVisibleParametersService _visibleParametersService;
    private readonly IPlotService _plotService;
    private readonly IHelpService _helpService;
    private readonly IAppDetails _appDetails;

    ICommand _clickOpenCommand;

    ICommand _clickSaveCommand;

    ICommand _clickSaveAsCommand;

    ICommand _clickCreateNewCommand;

    ICommand _clickImportCommand;

    ICommand _clickExportCommand;

    ICommand _clickTransferCommand;

    ICommand _clickReportCommand;

    ICommand _selectionChangedCommand;

    MvxCommand _newRoomCommand;

    MvxCommand _deleteRoomCommand;

    MvxCommand _deletePartitionCommand;

    private ICommand _pastePartitionCommand;

    private ICommand _copyMeasurementsCommand;

    MvxCommand _newPartitionCommandAirborne;
    MvxCommand _newPartitionCommandImpact;
    MvxCommand _newPartitionCommandFacade;
    private MvxCommand<DragEventArgs> _taskAreaDragOverCommand;

    ICommand _removeMeasurementCommand;

    ICommand _clickHelpCommand;

    ICommand _clickUploadProjectCommand;

    ICommand _sortingCommand;

    ICommand _sortedCommand;

    private bool _isTasksExpanded;
    private HandleCrashedProjectsView _handleCrashedProjectsView;
    private string _localizableString;
    private bool _isBusy;
    private bool _isRoomSelected;
    private bool _showCalculationSettings;
    private string _projectName;
    private string _title;
    private BKThemeMode _themeMode;
    private string _audioSource;
    private bool _anySpectra;
    private string _busyIndicationText;
    private BaSelectInstrumentView _selectInstrumentWindow;
    private ICommand _importHelpCommand;
    private bool _barMode;
    private int _overallProgress;
    private string _currentTaskTitle;
    private ImageSource _currentTaskStatusImage;
    private ICommand _currentTaskIconClicked;
    private bool _ignoreSelectionChanged;
    private UpdateDialog _updateDialog;
    private UpdateSuccessfulView _updateSuccessfulView;
    private ReportViewModel _reportViewModel;
    private SetupViewModel _setupViewModel;
    private LevelsViewModel _levelsViewModel;
    private ReverberationViewModel _reverberationViewModel;
    private MeasurementListViewModel _measurementListViewModel;
    private ResultViewModel _resultViewModel;
    private BckResultViewModel _bckResultViewModel;
    private PartitionResultViewModel _partitionResultViewModel;
    private SPCSpectrumViewModel _spcSpectrumViewModel;
    private SPCSpectrumResultViewModel _spcSpectrumResultViewModel;
    private GalleryViewModel _galleryViewModel;
    private CollectedAnnotationViewModel _collectedAnnotationViewModel;
    private NotesViewModel _notesViewModel;
    private VoiceMemosViewModel _voiceMemosViewModel;
    private CalculationSettingsViewModel _calculationSettingsViewModel;
    private FrequencySettingsViewModel _frequencySettingsViewModel;
    private ReportSettingsViewModel _reportSettingsViewModel;
    private GeometrySettingsViewModel _geometrySettingsViewModel;
    private RoomSettingsViewModel _roomSettingsViewModel;
    private UpdateViewModel _updateViewModel;

    /// <summary>
    /// Tabs are identified by their localized titles, so a value only matches a branch below when
    /// it equals the current GetText result for that key.
    /// </summary>
    public string SelectedTabTask
    {
        get => _selectedTabTask;
        set
        {
            // While busy, the new value is dropped and a change notification for the unchanged
            // property is raised on the main thread, which pushes the old tab back to the bound
            // control.
            if (IsBusy)
            {
                _ = Task.Run(() => InvokeOnMainThreadAsync(() => RaisePropertyChanged(nameof(SelectedTabTask)), true));
                return;
            }
            // The value is stored before the checks below, so UpdatePreview sees the report tab as
            // selected when it tests SelectedTabTask.
            SetProperty(ref _selectedTabTask, value);
            if (value == GetText("SetupTask")) SetupViewModel.RefreshTable();
            if (value == GetText("ReportTab"))
            {
                ReportViewModel.HideSelector = true;
                // Started without awaiting; UpdatePreview still returns without work unless a node
                // is selected, measurements exist and nothing is busy.
                _ = UpdatePreview();
            }
            // Assigning the index to itself invokes its setter again with the current value
            // whenever the measurements tab is chosen.
            if (value == GetText("MeasurementsTask")) { SelectedSubtaskIndex = SelectedSubtaskIndex; }
        }
    }


    public bool ShowEmptyDataView
    {
        set
        {
            // A true value clears the selected tab first; while IsBusy, that clear is refused by
            // the SelectedTabTask setter.
            if (value)
                SelectedTabTask = null;

            SetProperty(ref _showEmptyDataView, value);
        }
        get
        {
            return _showEmptyDataView;
        }
    }

    /// <summary>
    /// Regenerates the report preview only when all five conditions hold: not inside the
    /// SelectedNode setter, a node is selected, at least one measurement exists, the report tab is
    /// active and the view model is not busy.
    /// </summary>
    public async Task UpdatePreview()
    {
        if (!_isInSelectedNode && SelectedNode != null && Measurements.Count > 0 && 
            (SelectedTabTask == GetText("ReportTab")) && !IsBusy)
        {
            // Iterates a copy, because finished report tasks are removed from _tasks inside the
            // loop.
            foreach (var oldTask in _tasks.ToList())
            {
                var task = oldTask.OfficeTask;
                if (task is ReportGeneration reportTask) { 
                    // Cancels the current report token source and replaces it, so the wait below
                    // gets a new, uncancelled token.
                    _reportcancel.Cancel();
                    _reportcancel = new CancellationTokenSource();
                    try
                    {
                        // If the wait throws for any reason, this call stops and the old task
                        // stays in _tasks; a later UpdatePreview call cancels _reportcancel, which
                        // is the token this wait received.
                        await reportTask.WaitForCancel(_reportcancel.Token);
                    }
                    catch { return; };
                    _tasks.Remove(oldTask);
                }
            }
            // The new report reads the selected node, project service, tree nodes and result view
            // models at the time it runs.
            var newReportTask = new ReportGeneration(_textProvider, _programSettings, ReportViewModel, SelectedNode, ProjectService, _partitionsNode, _roomBackgroundNode, ResultViewModel,
                      PartitionResultViewModel, BckResultViewModel, _sPCPartitionNode);
            AddTask(newReportTask, true, true);
            // Runs synchronously while a script is executing, otherwise awaits the asynchronous
            // run.
            if (ThreadHelpers.ExecutingScript) newReportTask.Execute(null);
            else await newReportTask.ExecuteAsync(null);
        }
    }


    /// <summary>
    /// Dispatches on the kind of selected node: a Partition node object, the room background, a
    /// Room, a partition or partition summary node, or a report or report page node. Each branch
    /// hands the node to the child view models it needs and sets the setup and result visibility
    /// flags.
    /// </summary>
    public TreeViewNode SelectedNode
    {
        get => mSelectedNode;
        set
        {
            // A set made while an earlier set is still running is ignored, and mSelectedNode keeps
            // the earlier value.
            if (_isInSelectedNode) return;

            // While busy, the new node is not stored; only HideSetup is set to true, on a pool
            // thread, and the finally block below does not run.
            if (IsBusy)
            {
                _ = Task.Run(async () =>
                {
                    HideSetup = true;
                });
                return;
            }
            _isInSelectedNode = true;
            List<MeasurementListEntry> measurements = null;
            try
            {
                // The node is stored first, so every branch below and the finally block read the
                // new SelectedNode.
                SetProperty(ref mSelectedNode, value);

                // Only the room background and room branches set this back to true, and that
                // decides the setup mode chosen after the branches.
                IsRoomSelected = false;
                if (SelectedNode?.NodeObject is Partition partition)
                {
                    Task.Run(async () =>
                    {
                        PartitionResultViewModel.SelectedNode = SelectedNode;
                        // The Loading dialog below holds this setter until it is closed: it closes
                        // once the partition result view has the node.
                        if (Measurements.Count > 0) _progressService.Close();
                    });
                    if (Measurements.Count > 0) _progressService.ShowProgressDialog(ProgressDialogType.Load);
                    HideSetup = true;
                    // The result view is shown for every test type except ContinuousMeasurement
                    // and ContinuousMeasurementInProgress.
                    if (partition.TestType != SuppTask.ContinuousMeasurement && partition.TestType != SuppTask.ContinuousMeasurementInProgress) ShowResultView = true; // show result view if task result view
                    // Makes the partition's source room, receiver room and test type the current
                    // ones in the project.
                    _projectService.CurrentProject.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType);
                    _projectService.IsBusy = false;
                    // Only ContinuousMeasurement partitions skip measurement selection here, so
                    // ContinuousMeasurementInProgress partitions are still selected even though
                    // they did not switch to the result view above.
                    if (partition.TestType != SuppTask.ContinuousMeasurement) SetSelectedMeasurements([partition]);
                }
                else
                {
                    // Defaults for every node that is not a Partition object, including a null
                    // selection; the Report and ReportPage branches then turn calculation settings
                    // off again.
                    AllowDisplayFrequencies = false;
                    ShowCalculationSettings = true;
                    ShowResultView = false; // show not result view if no task result view
                    if (Measurements.Count > 0 && SelectedTabTask == GetText("SetupTask"))
                    {
                        // Nothing loads beside it here, so the Loading dialog closes as soon as it shows.
                        _progressService.Close();
                        _progressService.ShowProgressDialog(ProgressDialogType.Load);
                    }
                    // For the room background the setup stays visible, the room settings editor is
                    // disabled and the earlier partition selection is cleared.
                    if (SelectedNode?.Type == NodeType.RoomBackground)
                    {
                        _roomBackgroundNode.ResultView = null;
                        GalleryViewModel.SelectedNode = SelectedNode;
                        VoiceMemosViewModel.SelectedNode = SelectedNode;
                        NotesViewModel.SelectedNode = SelectedNode;
                        ReportSettingsViewModel.SelectedNode = SelectedNode;
                        FrequencySettingsViewModel.SelectedNode = SelectedNode;
                        ProjectService.SelectedMeasurements.Clear();
                        HideSetup = false;
                        ReportViewModel.ClearView();
                        IsRoomSelected = true;
                        RoomSettingsViewModel.SetIsEnabledToFalse();

                    }
                    else if (SelectedNode?.NodeObject is Room room)
                    {
                        GalleryViewModel.SelectedNode = SelectedNode;
                        VoiceMemosViewModel.SelectedNode = SelectedNode;
                        NotesViewModel.SelectedNode = SelectedNode;
                        ReportSettingsViewModel.SelectedNode = SelectedNode;
                        FrequencySettingsViewModel.SelectedNode = SelectedNode;
                        ProjectService.SelectedMeasurements.Clear();
                        HideSetup = true;
                        ReportViewModel.ClearView();
                        IsRoomSelected = true;
                        // Reset so that edits are tracked from the moment this room becomes
                        // current.
                        _projectService.IsRoomModified = false;
                        // Stores the room id as its string form.
                        CurrentRoomId = room.RoomID.ToString();
                        RoomSettingsViewModel.IsEnabled = true;
                        RoomSettingsViewModel.SetCurrentRoom(room);

                        // Selects the room's parameter entry in the setup view by its RoomID.
                        _setupViewModel.SelectParameter(room.RoomID);
                    }
                    else if (SelectedNode?.Type == NodeType.Partition || SelectedNode?.Type == NodeType.SPCPartition ||
                            SelectedNode?.Type == NodeType.PartitionSummary || SelectedNode?.Type == NodeType.SPCPartitionSummary)
                    {
                        ProjectService.SelectedMeasurements.Clear();
                        _projectService.IsBusy = true;

                        HideSetup = false;

                        _projectService.IsBusy = false;

                        var partitions = new List<Partition>();
                        // A summary node gathers partitions from each subnode in order, e.g. three
                        // subnodes with two partitions each give six partitions, while a single
                        // partition node contributes only its own.
                        if (SelectedNode?.Type is NodeType.PartitionSummary or NodeType.SPCPartitionSummary)
                        {
                            foreach (var summarySubNode in SelectedNode.Subnodes)
                            {
                                var selectedPartitions = GetPartitionsFromTestType(summarySubNode);
                                partitions.AddRange(selectedPartitions);
                            }
                        }
                        else
                        {
                            var selectedPartitions = GetPartitionsFromTestType(SelectedNode);
                            partitions.AddRange(selectedPartitions);
                        }
                        GalleryViewModel.SelectedNode = SelectedNode;
                        NotesViewModel.SelectedNode = SelectedNode;
                        VoiceMemosViewModel.SelectedNode = SelectedNode;
                        ReportSettingsViewModel.SelectedNode = SelectedNode;
                        FrequencySettingsViewModel.SelectedNode = SelectedNode;
                        SetSelectedMeasurements(partitions);
                        TriggerToolbarItemEnabling();
                    }
                    else if (SelectedNode?.Type is NodeType.Report)
                    {
                        ShowCalculationSettings = false;
                        GalleryViewModel.SelectedNode = SelectedNode;
                        VoiceMemosViewModel.SelectedNode = SelectedNode;
                        NotesViewModel.SelectedNode = SelectedNode;
                        ReportSettingsViewModel.SelectedNode = SelectedNode;
                        FrequencySettingsViewModel.SelectedNode = SelectedNode;
                        ProjectService.SelectedMeasurements.Clear();
                        HideSetup = true;
                    }
                    else if (SelectedNode?.Type is NodeType.ReportPage)
                    {
                        ShowCalculationSettings = false;
                        GalleryViewModel.SelectedNode = SelectedNode;
                        VoiceMemosViewModel.SelectedNode = SelectedNode;
                        NotesViewModel.SelectedNode = SelectedNode;
                        ReportSettingsViewModel.SelectedNode = SelectedNode;
                        FrequencySettingsViewModel.SelectedNode = SelectedNode;
                        ProjectService.SelectedMeasurements.Clear();
                        HideSetup = true;
                    }
                    // Every selection that reaches this branch, including a null selection, leaves
                    // the project's current test type set to ContinuousMeasurement.
                    _projectService.CurrentProject.CurrentTestType = SuppTask.ContinuousMeasurement;
                }

                // Mode 1 is used for the room and room background selections, and mode 2 for every
                // other node.
                if (IsRoomSelected)
                    SetupViewModel.SetSelectedSetup(1, SelectedNode);
                else
                    SetupViewModel.SetSelectedSetup(2, SelectedNode);
            }
            finally
            {

                // Runs even when a branch throws. It hides the six measurement and result
                // subviews, hands the node to the measurement list and partition result views, and
                // raises the Show* notifications so the bindings read the new flags.
                ReverberationViewModel.IsVisible = false;
                LevelsViewModel.IsVisible = false;
                ResultViewModel.IsVisible = false;
                BckResultViewModel.IsVisible = false;
                SPCSpectrumViewModel.IsVisible = false;
                SPCSpectrumResultViewModel.IsVisible = false;
                if (measurements != null && SelectedNode?.NodeObject is Partition)
                    ProjectService.SelectedMeasurements = new MvxObservableCollection<Measurement>(measurements.Select(x => x.Measurement));
                // The chained assignment sets the partition result view's node first and then
                // gives the same value to the measurement list.
                MeasurementListViewModel.SelectedNode = PartitionResultViewModel.SelectedNode = SelectedNode;
                RaisePropertyChanged(nameof(ShowLevelsSubTask));
                RaisePropertyChanged(nameof(ShowResultSubTask));
                RaisePropertyChanged(nameof(ShowReverberationSubTask));
                RaisePropertyChanged(nameof(ShowMeasurementListSubTask));
                RaisePropertyChanged(nameof(ShowResultView));
                RaisePropertyChanged(nameof(ShowBckResultSubTask));
                RaisePropertyChanged(nameof(ShowSPCLevelsSubTask));
                RaisePropertyChanged(nameof(ShowSPCResultSubTask));
                // The guard is cleared before InitializeTabTask runs, so that call and anything it
                // triggers can set SelectedNode again.
                _isInSelectedNode = false;
                // Only runs when a node is selected.
                if (SelectedNode != null) InitializeTabTask(SelectedNode.Type, false);
            }
        }
    }

    public bool ShowResultView
    {
        get => _showResultView;
        // The setter raises both notifications on every set, even when the value is unchanged,
        // keeping ShowPartitionResultView, its inverse, in step.
        set
        {
            _showResultView = value;
            RaisePropertyChanged(nameof(ShowResultView));
            RaisePropertyChanged(nameof(ShowPartitionResultView));
        }
    }

    bool _showResultView;
    private int _selectedSubtaskIndex;
    private IList _selectedMeasurements;
    private MvxCommand<DragEventArgs> _dropCommand;

    public bool ShowPartitionResultView => !ShowResultView;
    private bool _isEmpty;

    public bool HideSetup
    {
        get
        {
            return _hideSetup;
        }

        // Like ShowResultView, it notifies on every set and also refreshes ShowSetupContent, which
        // is always the opposite of this flag.
        set
        {
            _hideSetup = value;
            RaisePropertyChanged(nameof(HideSetup));
            RaisePropertyChanged(nameof(ShowSetupContent));
        }
    }

    bool _hideSetup;

    public bool ShowSetupContent
    {
        get
        {
            return !_hideSetup;
        }
    }
   
    #endregion
}
