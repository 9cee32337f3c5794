/*
 * Sets up the main window's view model and keeps it in step with settings, the project and the
 * window. The constructor wires settings, project, messenger and window events, builds the room
 * and partition tree and seeds project defaults. Handlers here react to changes of report format,
 * theme, units and language, and dim or restore the report web view as the window loses or regains
 * focus. Dragging a partition node packs its data into one delimited string under a custom data
 * format. Drop either imports such a string or treats dropped files as a project image before
 * passing the event on. During a drag, partition nodes are marked as drop targets.
 */
#nullable enable
using PRIROLOR.Platform.Presentation.WPFStyles;
using PRIROLOR.BuildingAcoustics.WPF.Helpers;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Serilog;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Ba.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.Annotation;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Text.Json;
using System.Xml.Serialization;
using InvalidOperationException = System.InvalidOperationException;

namespace PRIROLOR.BuildingAcoustics.WPF.ViewModels
{
  internal partial class MainWindowViewModel : MvxViewModel
  {
    /// <summary>
    /// Used as the item source of the Airborne subnode of the partition tree built in the
    /// constructor; ImpactPartitions and FacadePartitions back the Impact and Facade subnodes in
    /// the same way.
    /// </summary>
    public MvxObservableCollection<Partition> AirbornePartitions { get; } = new MvxObservableCollection<Partition>();

    public MvxObservableCollection<Partition> ImpactPartitions { get; } = new MvxObservableCollection<Partition>();

    public MvxObservableCollection<Partition> FacadePartitions { get; } = new MvxObservableCollection<Partition>();

    public MvxObservableCollection<Partition> RoomBckPartitions { get; } = new MvxObservableCollection<Partition>();

    public MvxObservableCollection<Partition> SPCPartitions { get; } = new MvxObservableCollection<Partition>();

    private ObservableCollection<string> _tabTasks = new MvxObservableCollection<string>();
    private bool _isPreventingActive = false;
    private string? _selectedTabTask = null;
    private bool _showEmptyDataView = true;
    private CancellationTokenSource _reportcancel = new CancellationTokenSource();
    private CollectionViewSource _measCollectionViewSource = new CollectionViewSource();

    private string CurrentRoomId { get; set; } = string.Empty;

    private bool _showGallery = false;
    private Brush _taskProgressBackground = Brushes.Transparent;
    private ObservableCollection<MeasurementListEntry> _measurements = new ObservableCollection<MeasurementListEntry>();
    private ObservableCollection<TaskListEntry> _tasks = new ObservableCollection<TaskListEntry>();

    /// <summary>
    /// ViewModel constructor.
    /// </summary>
    public MainWindowViewModel(
      IMvxMessenger messenger,
      IProgramSettings programSettings,
      IMvxTextProvider textProvider,
      ISaveAndLoad saveAndLoad,
      IBaProjectService projectService,
      ICopyPasteService copyPasteService,
      IVisibleParametersService visibleparametersservice,
      IPlotService plotService,
      IHelpService helpService,
      IUnattachedAnnotationService unattachedAnnotationService,
      IAppDetails appDetails,
      IProgressService progressService)
    {

      _programSettings = programSettings;
      // Removing before adding keeps at most one subscription of this handler for this instance,
      // even if the line runs twice.
      _programSettings.LanguageChanged -= _programSettings_LanguageChanged;
      _programSettings.LanguageChanged += _programSettings_LanguageChanged;
      // Lambda subscription: it has no name to remove it by, so it stays attached to the settings
      // service for as long as that service raises the event.
      _programSettings.LanguageChanged += (s, e) => RaisePropertyChanged("TransferTooltipText");
      ItPolicies.DataSharingChanged += OnDataSharingChanged;
      _programSettings.UseImperialUnitsChanged += ProgramSettings_UseImperialUnitsChanged;
      _programSettings.ReportFormatChanged += _programSettings_ReportFormatChanged;
      _programSettings.ThemeModeChanged += _programSettings_ThemeModeChanged;
      // Seeds the theme from current settings so the first rendered state matches before any
      // ThemeModeChanged event arrives.
      ThemeMode = _programSettings.CurrentThemeMode;
      _textProvider = textProvider;
      _saveAndLoad = saveAndLoad;
      _copyPasteService = copyPasteService;
      _projectService = projectService;
      _projectService.PropertyChanged += _projectService_PropertyChanged;
      _visibleParametersService = visibleparametersservice;
      _visibleParametersService.PropertyChanged += _visibleParametersService_PropertyChanged;
      _plotService = plotService;
      _helpService = helpService;
      _unattachedAnnotationService = unattachedAnnotationService;
      _appDetails = appDetails;
      _progressService = progressService;
      _messenger = messenger; 
      if (_messenger != null)
      {
        // Strong references keep these subscriptions alive even if nothing else holds the view
        // model; the messenger null check above guards all four.
        messenger.Subscribe<SelectedMeasurementMessage>(SelectedMeasurementRequested, MvxReference.Strong);
        messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Strong);
        messenger.Subscribe<DragAndDropMessage>(OnDragAndDropMessage, MvxReference.Strong);
        messenger.Subscribe<ParameterChangedMessage>(OnParameterChanged, MvxReference.Strong);
      }

      // Sorting by StartTime descending puts the newest measurement first in the bound list.
      MeasCollectionViewSource.Source = Measurements;
      MeasCollectionViewSource.SortDescriptions.Add(new SortDescription(nameof(MeasurementListEntry.StartTime), ListSortDirection.Descending));


      SetProcessID();

      // Open project from console
      if (!string.IsNullOrEmpty(App.TheApp.Argument))
      {
        // A path passed on the command line is opened before ProjectName is read below, so the
        // title reflects the opened project rather than the default one.
        _suppressCrashHandling = true;
        OpenProject(App.TheApp.Argument);
      }

      ProjectName = _projectService.CurrentProject.Name;

      PersistLayout(false);
      MainWindow.TheMainWindow.Closing += TheMainWindow_Closing;
      MainWindow.TheMainWindow.Closed += TheMainWindow_Closed;
      MainWindow.TheMainWindow.Loaded += TheMainWindowOnLoaded;
      MainWindow.TheMainWindow.ContentRendered += TheMainWindow_ContentRendered;
      MainWindow.TheMainWindow.SourceInitialized += TheMainWindowSourceInitialized;
      _copyPasteService.PastedMeasurementToProject += PastedMeasurementToProject;
      ((SaveAndLoadSLM)_saveAndLoad).PropertyChanged += SaveAndLoad_PropertyChanged;
      MainWindow.TheMainWindow.StateChanged += TheMainWindow_StateChanged;
      MainWindow.TheMainWindow.Deactivated += TheMainWindow_Deactivated;
      MainWindow.TheMainWindow.Activated += TheMainWindow_Activated;

      Rooms = new MvxObservableCollection<Room>();

      TreeViewItemSource = new MvxObservableCollection<TreeViewNode>();

      // The rooms root reuses the partitions right-click handler.
      _roomsNode = new TreeViewNode(Rooms, GetText("Rooms"), NodeType.Rooms, null);
      _roomsNode.RightClickEvent += PartitionsNodeRightClickEvent;
      TreeViewItemSource.Add(_roomsNode);

      // The partitions root carries no collection itself; its subnodes are added in the fixed
      // order Airborne, Impact, Facade, which the language handler relies on when it retitles
      // Subnodes[0], [1] and [2].
      _partitionsNode = new TreeViewNode(null, GetText("Partitions"), NodeType.Partitions, null);
      _partitionsNode.Subnodes.Add(new TreeViewNode(AirbornePartitions, GetText("Airborne"), NodeType.Airborne, _partitionsNode));
      _partitionsNode.Subnodes.Add(new TreeViewNode(ImpactPartitions, GetText("Impact"), NodeType.Impact, _partitionsNode));
      _partitionsNode.Subnodes.Add(new TreeViewNode(FacadePartitions, GetText("Facade"), NodeType.Facade, _partitionsNode));
      _partitionsNode.RightClickEvent += PartitionsNodeRightClickEvent;
      TreeViewItemSource.Add(_partitionsNode);

      SelectedSubtaskIndex = 1;

      AllowDisplayFrequencies = IsRoomSelected = false;
      ShowCalculationSettings = true;

      SelectedTabTask = null;

      _previewDocumentHelper = new PreviewDocumentHelper();

      // Cleared after the constructor's setup so the startup state is not flagged as unsaved; the
      // default sampling interval below is applied only when no project path was given on the
      // command line.
      _projectService.CurrentProject.IsDirty = false;
      // set the projecct sampling interval to the default value in case the program is opened for the first time
      if (string.IsNullOrEmpty(App.TheApp.Argument))
        _projectService.CurrentProject.AppSetup.SetSetup("SamplingInterval", ProjectAppSetup.Default2255SamplingInterval);

      EnvMessageBox.TitlebarColor = MainWindow.TheMainWindow.ApplicationBrush;

      // Runs the report-format handler off the UI thread with this instance as sender, so a PDF
      // format can start Word early while the sender check in the handler skips UpdatePreview.
      Task.Run(() =>
      {
        _programSettings_ReportFormatChanged(this, EventArgs.Empty);
      });

      Task.Run(ExportViewModel.StartExcel);
    }

    /// <summary>
    /// For PDF reports, starts Word through the preview helper and records the returned process
    /// name in settings, keyed by this application's process id. For example, process id 4242
    /// stores WinWordProcessRunning["4242"] = name before the settings are saved. An empty name
    /// records nothing.
    /// </summary>
    private void _programSettings_ReportFormatChanged(object? sender, EventArgs e)
    {
      if (_programSettings.ReportFormat == ReportViewModel.Format.PDF)
      {
        var processName =  PreviewDocumentHelper.StartWord();
        if (!string.IsNullOrEmpty(processName))
        {
          var process = Process.GetCurrentProcess();
          // Creates the dictionary on first use so the indexed write below always has a target.
          _programSettings.WinWordProcessRunning ??= [];
          _programSettings.WinWordProcessRunning[process.Id.ToString()] = processName;
          _programSettings.Save();
        }
      }

      // Startup calls pass this instance as sender and skip the preview; real settings events
      // refresh it.
      if (sender is not MainWindowViewModel)
        UpdatePreview();
    }

    /// <summary>
    /// Copies the new theme into the property, notifies bindings and then redraws the report
    /// preview.
    /// </summary>
    private void _programSettings_ThemeModeChanged(object? sender, EventArgs e)
    {
      ThemeMode = _programSettings.CurrentThemeMode;
      RaisePropertyChanged(() => ThemeMode);
      UpdatePreview();
    }

    private async void ProgramSettings_UseImperialUnitsChanged(object? sender, EventArgs e)
    {
      await UpdatePreview();
    }

    /// <summary>
    /// Re-enables the window and clears the report's greyed-out flag. The page itself is restored
    /// only while the Report tab is selected, a web view exists and IsPreventingActive is false:
    /// full opacity with a grey background under Word interop, white otherwise.
    /// </summary>
    private void TheMainWindow_Activated(object? sender, EventArgs e)
    {
      MainWindow.TheMainWindow.IsEnabled = true;
      if (_reportViewModel != null)
      {
        _reportViewModel.IsGreyedOut = false;
      }
      if (SelectedTabTask == GetText("ReportTab") && _reportViewModel != null && _reportViewModel.WebView != null && !IsPreventingActive)
      {
        InvokeOnMainThread(async () =>
        {
          if (_reportViewModel.UseWordInterop)
            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#E6E6E6';");
          else
            await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = '#FFFFFF';");
          await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '1';");
        },
      true);
      }
    }

    /// <summary>
    /// Dims the report page only when focus is lost to something modal-like, meaning the window is
    /// disabled or owns at least one other window. Opacity drops to 0.5, and under Word interop the
    /// background turns black, or grey when the report is blank.
    /// </summary>
    private void TheMainWindow_Deactivated(object? sender, EventArgs e)
    {
      if (SelectedTabTask == GetText("ReportTab") && _reportViewModel != null && _reportViewModel.WebView != null
        && (!MainWindow.TheMainWindow.IsEnabled || MainWindow.TheMainWindow.OwnedWindows.Count >= 1))
      {
        InvokeOnMainThread(async () =>
        {
          _reportViewModel.IsGreyedOut = true;
          await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.opacity = '0.5';");
          if (_reportViewModel.UseWordInterop)
          {
            if (!_reportViewModel.IsBlank)
              await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Black';");
            else
              await _reportViewModel.WebView.ExecuteScriptAsync("document.body.style.backgroundColor = 'Grey';");
          }
        },
      true);
      }

    }

    /// <summary>
    /// Retitles every fixed tree node from the text provider. When tab tasks exist, it rebuilds
    /// them for the selected node's type, then notifies LocalizableString so bound texts refresh.
    /// </summary>
    private void _programSettings_LanguageChanged(object? sender, EventArgs e)
    {
      _roomsNode.Title = GetText("Rooms");
      _partitionsNode.Title = GetText("Partitions");
      _partitionsNode.Subnodes[0].Title = GetText("Airborne");
      _partitionsNode.Subnodes[1].Title = GetText("Impact");
      _partitionsNode.Subnodes[2].Title = GetText("Facade");
      _roomBackgroundNode.Title = GetText("RoomBckMeasurement");

      // Rebuilds the tab list for the selected node only when tab tasks already exist.
      if (TabTasks.Count != 0 && TabTasks != null)
        InitializeTabTask(SelectedNode.Type, true);

      RaisePropertyChanged(() => LocalizableString);
    }

    /// <summary>
    /// Starts a copy drag only from a BKTreeViewItem. The payload is built from SelectedNode rather
    /// than from the item, and nothing is dragged when the selected node produces an empty string.
    /// </summary>
    public void DoDragDrop(object? sender, MouseEventArgs e)
    {
      if (sender is not BKTreeViewItem item)
        return;
      var node = SelectedNode;
      if (node == null)
        return;
      var measurementsString = GetMeasurementsString(node);
      if (string.IsNullOrEmpty(measurementsString))
        return;
      try
      {
        DragDrop.DoDragDrop(item, CreateDataObject(measurementsString), DragDropEffects.Copy);
      }
      catch (Exception)
      {
        //Ignore if it is already dragging
      }
    }

    /// <summary>
    /// Builds the drag payload for a partition node that has measurements. The parts are joined by
    /// CopyPasteHelper.Delimiter in the order partition JSON, source room JSON, receiver room JSON
    /// and project setup JSON, then one file path and metadata JSON pair per measurement. Two
    /// measurements give P, S, R, Setup, path1, meta1, path2, meta2. Any other node type, or a
    /// partition with no measurements, yields an empty string.
    /// </summary>
    private string GetMeasurementsString(TreeViewNode treeViewNode)
    {
      Room? sourceRoom = null;
      Room? receiverRoom = null;
      Partition? partitionWithMeasurement = null;
      var projectSetup = _projectService.CurrentProject.AppSetup.ToJsonString();
      if (treeViewNode.Type == NodeType.Partition && treeViewNode.NodeObject is Partition selectedPartition)
      {
        var measurements = GetMeasurements(selectedPartition);
        if (!measurements.Any())
          return string.Empty;
        partitionWithMeasurement = selectedPartition;
        sourceRoom = partitionWithMeasurement.SourceRoom;
        receiverRoom = partitionWithMeasurement.ReceiverRoom;
        var projectPart = partitionWithMeasurement.ToJson() + CopyPasteHelper.Delimiter + sourceRoom.ToJson() + CopyPasteHelper.Delimiter + receiverRoom.ToJson() + CopyPasteHelper.Delimiter + projectSetup;
        // The seed is empty, so the first pair gets no leading delimiter and every later pair is
        // prefixed with one; a null measurement contributes an empty path but still keeps its
        // metadata slot.
        var fileMetadataPart = measurements.Aggregate(string.Empty, (string current, (Measurement, MeasurementMetadata) s) => !string.IsNullOrEmpty(current) ? current + CopyPasteHelper.Delimiter + (s.Item1?.MeasurementFilesPath ?? string.Empty) + CopyPasteHelper.Delimiter + s.Item2.ToJson() : (s.Item1?.MeasurementFilesPath ?? string.Empty) + CopyPasteHelper.Delimiter + s.Item2.ToJson());
        return projectPart + CopyPasteHelper.Delimiter + fileMetadataPart;
      }

      return string.Empty;
    }

    private DataObject CreateDataObject(string measurements)
    {
      DataObject dataObject = new();
      dataObject.SetData(CopyPasteHelper.BaseMeasurementsFileCopyFormat, measurements);
      return dataObject;
    }

    /// <summary>
    /// Created lazily on first access and reused afterwards.
    /// </summary>
    public ICommand DropCommand => _dropCommand ??= new MvxCommand<DragEventArgs>(Drop);

    /// <summary>
    /// A measurement payload is imported unless SourceEqualsDestination matches it against this
    /// project's settings file, which turns a drop into the same project into a no-op. Other drops
    /// look for a file path, make an image file the project image and thumbnail, refresh the
    /// gallery's images, and are always forwarded to the selected view model's DropCommand.
    /// </summary>
    private void Drop(DragEventArgs e)
    {
      if (e == null)
        return;

      if (e.Data.GetDataPresent(CopyPasteHelper.BaseMeasurementsFileCopyFormat))
      {
        var measurements = e.Data.GetData(CopyPasteHelper.BaseMeasurementsFileCopyFormat) as string;
        if (CopyPasteHelper.SourceEqualsDestination(measurements, _projectService.CurrentProject.SettingsFile))
        {
          return;
        }
        CreateImportMeasurementsTask(measurements);
      }
      else
      {
        string[]? filePaths = null;

        if (e.Data.GetDataPresent(CopyPasteHelper.BaseAnnotationCopyFormat))
        {
          if (CopyPasteHelper.MeasurementFromString(e.Data.GetData(CopyPasteHelper.BaseAnnotationCopyFormat) as string) is { } measurement)
          {
            // Takes only the first file of the dropped annotation's measurement. An empty list
            // leaves a null entry, which File.Exists below rejects.
            filePaths = new[] {measurement.FilePaths.FirstOrDefault()!};
          }
        }

        // Checked after the annotation format, so when both are present the dropped files win.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
          filePaths = e.Data.GetData(DataFormats.FileDrop) as string[];
        }

        if (filePaths != null)
        {
          var sourcePath = filePaths.FirstOrDefault();
          // Only the first path is considered, and only when it exists and its extension maps to
          // an image annotation.
          if (File.Exists(sourcePath) && GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(sourcePath)) == AnnotationType.Image)
          {
            ImageHelper.PrepareProjectImages(sourcePath, _projectService.CurrentProject);

            ProjectService.CurrentProject.OriginalProjectImage = ProjectSetupViewModel.ProjectImageFileName;
            ProjectService.CurrentProject.ThumbnailProjectImage = ProjectSetupViewModel.ProjectThumbImageFileName;

            _galleryViewModel.UpdateAnnotations(AnnotationType.Image);

          }
        }
        SelectedViewModel.DropCommand.Execute(e);
      }
    }

    /// <summary>
    /// When the drag ends, CanDrop is cleared on every partition node under each category. While
    /// dragging, nodes are only ever set to true; a node that fails the checks keeps its current
    /// value. Senders that are neither OverviewPositionModel nor MeasurementMetadata change
    /// nothing.
    /// </summary>
    private void OnDragAndDropMessage(DragAndDropMessage obj)
    {
      if (!obj.IsDragging)
      {
        foreach (var root in _partitionsNode.Subnodes)
        {
          foreach (var subNode in root.Subnodes)
          {
            subNode.CanDrop = obj.IsDragging;
          }
        }

        return;
      }

      var currentProject = ProjectService.CurrentProject;

      if (obj.Sender is OverviewPositionModel overviewPositionModel)
      {
        foreach (var root in _partitionsNode.Subnodes)
        {
          foreach (var subNode in root.Subnodes)
          {
            // Because && binds tighter than ||, the node is skipped if it holds no partition, or
            // if the project is in DIRECT_FIELD mode and the partition differs from the current
            // receiver room or test type. That second case is excused when the position is linked
            // with a matching receiver room id, or when the partition is Impact and the
            // measurement is Channel0. A missing room compares as id -1.
            if (subNode?.NodeObject is not Partition partition
              || currentProject.CurrentTestType == SuppTask.DIRECT_FIELD
              && (partition.ReceiverRoom != currentProject.CurrentReceiverRoom
              || partition.TestType != currentProject.CurrentTestType)
              && !(overviewPositionModel.Linked
                   && overviewPositionModel.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)
                   || partition.TestType == SuppTask.Impact
                   && overviewPositionModel.Measurement.Function == SuppFunc.Channel0
              )
            )
            {
              continue;
            }

            // Outside DIRECT_FIELD, a partition must match the current source room, receiver room
            // and test type. Exceptions are a linked position whose source and receiver ids both
            // match the partition's rooms, and an Impact partition receiving a Channel0
            // measurement. A partition in the current rooms is therefore enabled directly.
            if(currentProject.CurrentTestType != SuppTask.DIRECT_FIELD
              && (partition.SourceRoom != currentProject.CurrentSourceRoom
              || partition.ReceiverRoom != currentProject.CurrentReceiverRoom
              || partition.TestType != currentProject.CurrentTestType)
              && !(overviewPositionModel.Linked
                   && (overviewPositionModel.Measurement.SourceRoomID == (partition.SourceRoom?.RoomID ?? -1)
                       && overviewPositionModel.Measurement.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)
                   )
              )
              && !(partition.TestType == SuppTask.Impact
                   && overviewPositionModel.Measurement.Function == SuppFunc.Channel0)
              )
            {
              continue;
            }

            subNode.CanDrop = obj.IsDragging;
          }
        }
      }
      else
      {
        if (obj.Sender is MeasurementMetadata measurementMetadata)
        {
          foreach (var root in _partitionsNode.Subnodes)
          {
            foreach (var subNode in root.Subnodes)
            {
              // Same DIRECT_FIELD rule as for overview positions, but metadata has no link, so the
              // Impact and Channel0 pairing is the only exception.
              if (subNode?.NodeObject is not Partition partition
                || currentProject.CurrentTestType == SuppTask.DIRECT_FIELD
                && (partition.ReceiverRoom != currentProject.CurrentReceiverRoom
                || partition.TestType != currentProject.CurrentTestType)
                && !(partition.TestType == SuppTask.Impact
                     && measurementMetadata.Function == SuppFunc.Channel0
                )
              )
              {
                continue;
              }

              // Outside DIRECT_FIELD, metadata may target only the current room pair and test
              // type, or an Impact partition when the measurement is Channel0.
              if(currentProject.CurrentTestType != SuppTask.DIRECT_FIELD
                && (partition.SourceRoom != currentProject.CurrentSourceRoom
                || partition.ReceiverRoom != currentProject.CurrentReceiverRoom
                || partition.TestType != currentProject.CurrentTestType)
                && !(partition.TestType == SuppTask.Impact
                     && measurementMetadata.Function == SuppFunc.Channel0)
                )
              {
                continue;
              }

              subNode.CanDrop = obj.IsDragging;
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs an import for a payload string. The copy-paste service's start event sets the busy flag
    /// with an empty busy text. Finishing clears the flag and reloads measurements, a task cancel
    /// does the same, and a service cancel clears only the flag. The task is added to the task list
    /// before it runs.
    /// </summary>
    private async void CreateImportMeasurementsTask(string? sourceString)
    {
      if (string.IsNullOrEmpty(sourceString))
        return;
      var importMeasurementsTask = new ImportMeasurementsTask(_copyPasteService, _textProvider);
      importMeasurementsTask.TaskCanceled += (sender, args) =>
      {
        ProjectService.IsBusy = false;
        PopulateMeasurements(true);
      };
      _copyPasteService.StartedImporting += (sender, args) =>
      {
        BusyIndicationText = string.Empty;
        ProjectService.IsBusy = true;
      };
      _copyPasteService.FinishedImporting += (sender, args) =>
      {
        ProjectService.IsBusy = false;
        PopulateMeasurements(true);
      };
      _copyPasteService.CanceledImporting += (sender, args) =>
      {
        ProjectService.IsBusy = false;
      };
      AddTask(importMeasurementsTask);
      // After ConfigureAwait(false), ClearNotifications runs on whatever thread completes the
      // import, not necessarily the UI thread.
      await importMeasurementsTask.ExecuteAsync(sourceString).ConfigureAwait(false);
      importMeasurementsTask.ClearNotifications();
    }


    /// <summary>
    /// Ignored when there is no current project. Adding a partition rebuilds the tree; a partition
    /// switch with an int parameter first reorders partitions and then rebuilds. Both are queued
    /// onto the main thread without awaiting the result, and other parameter types are ignored.
    /// </summary>
    private void OnParameterChanged(ParameterChangedMessage parameterChangedMessage)
    {
      var currentProject = _projectService.CurrentProject;
      if (currentProject != null)
      {
        switch (parameterChangedMessage.ParameterType)
        {
          case ParameterChanged.PartitionAdded:
            _ = Task.Run(() => InvokeOnMainThreadAsync(() =>
            {
              PopulateTree(false);
            }, true));
            break;
          case ParameterChanged.PartitionSwitch:
            if (parameterChangedMessage.Parameter is int)
            {
              _ = Task.Run(() => InvokeOnMainThreadAsync(() =>
            {
              ReorderPartitions();
              PopulateTree(false);
            }, true));
            }
            break;
        }
      }
    }
  }
}
