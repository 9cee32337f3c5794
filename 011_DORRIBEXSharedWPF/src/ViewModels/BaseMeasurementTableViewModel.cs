/*
 * Keeps a table of measurement rows in step with the tree node the user has selected, rebuilding
 * it when the selection, visibility, decimal places, language or the project's measurements
 * change. UpdateView reads SelectedNode on the UI thread and collects the partitions or rooms it
 * stands for. Matching measurements are taken from the current project, sorted by start time and
 * turned into MeasurementListItem rows, while ProjectService.SelectedMeasurements is refilled with
 * the same measurements. Nothing is rebuilt while IsVisible is false, and becoming visible
 * triggers a rebuild. Derived classes hook in through the empty virtual methods such as
 * SelectedRowChanged, UpdateReUsedInPartitionIDs and LazyLoadMeasurementProperties.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using DevExpress.Mvvm;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.Core.Models;
using MeasurementListItem = DORRIBEX.Shared.WPF.Models.MeasurementListItem;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Ba.Models;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using SuppTask = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppTask;

namespace DORRIBEX.Shared.WPF.ViewModels;

public class BaseMeasurementTableViewModel : MvxNotifyPropertyChanged
{
  /// <summary>
  /// Project service and program settings are dereferenced here and must not be null; markerService
  /// may be null, in which case MarkerServicePropertyChanged is never wired to it.
  /// </summary>
  public BaseMeasurementTableViewModel(IMvxTextProvider textProvider,
    IBaProjectService projectService,
    IPlotService plotService,
    IProgramSettings programSettings,
    IMarkerService markerService,
    ICopyPasteService copyPasteService)
  {
    _textProvider = textProvider;
    ProjectService = projectService;
    ProjectService.PropertyChanged += ProjectServicePropertyChanged;
    PlotService = plotService;
    ProgramSettings = programSettings;
    ProgramSettings.DecimalPlacesChanged += ProgramSettingsDecimalPlacesChanged;
    ProgramSettings.LanguageChanged += ProgramSettingsLanguageChanged;
    if (markerService != null)
      markerService.PropertyChanged += MarkerServicePropertyChanged;
    _copyPasteService = copyPasteService;
  }

  protected virtual void MarkerServicePropertyChanged(object sender, PropertyChangedEventArgs e)
  { }

  /// <summary>
  /// Besides real property names, the project service signals the string events
  /// "MeasurementsCollectionChanged" and "EverythingLoaded" through PropertyChanged.
  /// </summary>
  private void ProjectServicePropertyChanged(object sender, PropertyChangedEventArgs e)
  {
    switch (e.PropertyName)
    {
      case nameof(ProjectService.DefaultProjectAppSetup):
      case "MeasurementsCollectionChanged":
        // Reuse IDs are refreshed before the rebuild because each row's ReUsed text is built from
        // ReUsedInPartitionIDs.
        UpdateReUsedInPartitionIDs();
        UpdateView();
        break;
      case "EverythingLoaded":
        LazyLoadMeasurementProperties();
        break;
    }
  }
  /// <summary>
  /// Public so it can be attached to outside property-changed events; it ignores the arguments and
  /// only rebuilds the table.
  /// </summary>
  public void GeometryOrStandardSettingsChanged(object sender, PropertyChangedEventArgs e)
  {
    UpdateView();
  }

  private void ProgramSettingsDecimalPlacesChanged(object sender, EventArgs e)
  {
    UpdateView();
  }

  private void ProgramSettingsLanguageChanged(object sender, EventArgs e)
  {
    UpdateView();
    // Rows are rebuilt because the Partition and ReUsed texts pass through GetText; raising all
    // properties lets other bound texts pick up the new language.
    RaiseAllPropertiesChanged();
  }

  protected virtual void LazyLoadMeasurementProperties()
  { }

  /// <summary>
  /// Node cases are tried in order: a partition, the Partitions folder, a test-type node, a room,
  /// then the Rooms folder. Any other node leaves the current rows unchanged. The wait cursor is
  /// cleared in finally, so every early return also resets it.
  /// </summary>
  protected void UpdateView()
  {
    if (IsVisible)
    {
      InvokeOnMainThread(() =>
      {
        try
        {
          Mouse.OverrideCursor = Cursors.Wait;
          List<Room> rooms = new();
          List<Partition> partitions = new();
          if (SelectedNode?.NodeObject is Partition p)
          {
            partitions.Add(p);
            UpdateView(partitions);
            return;
          }
          if (SelectedNode?.Type == NodeType.Partitions)
          {
            // Each child of the Partitions folder is treated as a test-type node whose own
            // children hold the partitions.
            foreach (var node in SelectedNode.Subnodes)
            {
              var testPartitions = GetPartitionsFromTestType(node);
              partitions.AddRange(testPartitions);
            }
            UpdateView(partitions);
            return;
          }
          // Update view when testtype is selected
          if (SelectedNode?.Type == NodeType.Airborne ||
              SelectedNode?.Type == NodeType.Impact ||
              SelectedNode?.Type == NodeType.Facade ||
              SelectedNode?.Type == NodeType.RoomBackground ||
              SelectedNode?.Type == NodeType.SPC)
          {
            var testPartitions = GetPartitionsFromTestType(SelectedNode);
            partitions.AddRange(testPartitions);
            UpdateView(partitions);
            return;
          }
          // Update view when a Room has been selected
          if (SelectedNode?.NodeObject is
            Room room)
          {
            rooms.Add(room);
            UpdateView(rooms);
            return;
          }
          if (SelectedNode?.Type == NodeType.Rooms)
          {
            foreach (var node in SelectedNode.Subnodes)
            {
              // A child whose NodeObject is null adds a null room, which GetMeasurements(Room)
              // turns into no rows; any non-Room object makes this cast throw.
              rooms.Add((Room)node.NodeObject);
            }
            UpdateView(rooms);
            return;
          }
        }
        finally
        {
          Mouse.OverrideCursor = null;
        }
      });
    }
  }

  protected virtual void UpdateTotalLevels()
  { }

  private static List<Partition> GetPartitionsFromTestType(TreeViewNode treeViewNode)
  {
    // Skips null children and children that don't hold a Partition, keeping the tree order.
    return treeViewNode.Subnodes.Aggregate(new List<Partition>(), (nodeList, s) =>
    {
      if (s?.NodeObject is Partition partition)
        nodeList.Add(partition);
      return nodeList;
    });
  }

  /// <summary>
  /// An empty or null list only clears the rows and leaves SelectedMeasurements and SelectedItem as
  /// they were. Otherwise rows are grouped room by room, sorted by start time within each room, and
  /// the first row is selected, which also calls SelectedRowChanged.
  /// </summary>
  protected virtual void UpdateView(List<Room> rooms)
  {
    if (rooms == null || rooms.Count == 0)
    {
      MeasurementCollection = new MvxObservableCollection<MeasurementListItem>();
    }
    else
    {
      List<MeasurementListItem> list = new();
      // A fresh collection is assigned here and then filled by GetMeasurements(IOrderedEnumerable)
      // for each room.
      ProjectService.SelectedMeasurements = new MvxObservableCollection<Measurement>();
      foreach (var r in rooms)
      {
        var measurements = GetMeasurements(r).OrderBy(m => m.StartDateTimeOffset.DateTime);
        list.AddRange(GetMeasurements(measurements));
      }

      MeasurementCollection = new MvxObservableCollection<MeasurementListItem>(list);
      if (MeasurementCollection.Count > 0)
      {
        SelectedItem = MeasurementCollection[0];
      }
    }
  }

  /// <summary>
  /// Only null clears the rows; an empty list still resets SelectedMeasurements and yields an empty
  /// table.
  /// </summary>
  protected virtual void UpdateView(List<Partition> partitions)
  {
    if (partitions == null)
    {
      MeasurementCollection = new MvxObservableCollection<MeasurementListItem>();
    }
    else
    {
      List<MeasurementListItem> list = new();
      ProjectService.SelectedMeasurements = new MvxObservableCollection<Measurement>();
      foreach (var p in partitions)
      {
        var measurements = GetMeasurements(p).OrderBy(m => m.StartDateTimeOffset.DateTime);
        list.AddRange(GetMeasurements(measurements));
      }

      MeasurementCollection = new MvxObservableCollection<MeasurementListItem>(list);
      if (MeasurementCollection.Count > 0)
      {
        SelectedItem = MeasurementCollection[0];
      }
    }
  }

  /// <summary>
  /// The ordered query is enumerated twice, once for the rows and once for AddRange, so rows and
  /// SelectedMeasurements end up in the same order.
  /// </summary>
  private List<MeasurementListItem> GetMeasurements(IOrderedEnumerable<Measurement> measurements)
  {
    List<MeasurementListItem> list = new();
    foreach (var measurement in measurements)
      list.Add(GetMeasurementListItemFromMeasurement(measurement));
    ProjectService.SelectedMeasurements.AddRange(measurements);
    return list;
  }

  /// <summary>
  /// Tapping, TappingTransferSum, MaxLevelTapping, T1 and T1NR measurements belong to their source
  /// room; all others belong to their receiver room. Measurements with an UnexpectedException are
  /// left out. -1 stands for a missing room, so a measurement without the relevant room never
  /// matches.
  /// </summary>
  private IEnumerable<Measurement> GetMeasurements(Room room)
  {
    if (room == null || room.RoomID == -1)
      return new List<Measurement>();
    return ProjectService.CurrentProject.Measurements.Where(m =>
      m.UnexpectedException == null &&
      ((m.Function is SuppFunc.Tapping or SuppFunc.TappingTransferSum or SuppFunc.MaxLevelTapping or SuppFunc.T1
          or SuppFunc.T1NR && (m.SourceRoom?.RoomID ?? -1) == room.RoomID) ||
      (m.Function is not (SuppFunc.Tapping or SuppFunc.TappingTransferSum or SuppFunc.MaxLevelTapping or SuppFunc.T1
          or SuppFunc.T1NR) && (m.ReceiverRoom?.RoomID ?? -1) == room.RoomID)));
  }

  /// <summary>
  /// Facade partitions match on receiver room only, ImpactNw on source room only, and other test
  /// types on both. In the default case a missing source room on both sides counts as equal, so a
  /// partition without a source room gets the measurements that also have none.
  /// </summary>
  private IEnumerable<Measurement> GetMeasurements(Partition partition)
  {
    return partition.TestType switch
    {
      SuppTask.Facade => ProjectService.CurrentProject.Measurements
        .Where(m => m.UnexpectedException == null && m.ReceiverRoom?.RoomID == partition.ReceiverRoom?.RoomID &&
                    m.TestType == partition.TestType),
      SuppTask.ImpactNw => ProjectService.CurrentProject.Measurements
        .Where(m => m.UnexpectedException == null && m.SourceRoom?.RoomID == partition.SourceRoom?.RoomID &&
                    m.TestType == partition.TestType),
      _ => ProjectService.CurrentProject.Measurements.Where(m =>
        m.UnexpectedException == null && m.TestType == partition.TestType &&
        m.ReceiverRoom?.RoomID == partition.ReceiverRoom?.RoomID &&
        (m.SourceRoom?.RoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1))
    };
  }

  private MeasurementListItem GetMeasurementListItemFromMeasurement(Measurement meas)
  {
    var measListItem = new MeasurementListItem
    {
      SerialNumber = meas.SerialNumber,
      ID = meas.MeasurementNumber,
      StartDateTime = meas.StartDateTimeOffset.DateTime,
      EndDateTime = meas.EndDateTimeOffset.DateTime,
      ElapsedTime = TimeSpan.FromSeconds(meas.ElapsedTime),
      Room = meas.Function is (SuppFunc.Tapping or SuppFunc.TappingTransferSum or SuppFunc.MaxLevelTapping or SuppFunc.T1 or SuppFunc.T1NR)
        ? meas.SourceRoom?.Name ?? string.Empty 
        : meas.ReceiverRoom?.Name ?? string.Empty,
      Partition = (meas.SourceRoom != null ? meas.SourceRoom.Name + " | " : "") +
                  (meas.ReceiverRoom != null ? meas.ReceiverRoom.Name : $"{meas.ReceiverRoom?.Name ?? ""}") +
                  " - " + GetText(meas.TestType.ToString()),
      InstrumentType = meas.InstrumentType,
      InstrumentDescription = meas.InstrumentDescription,
      InstrumentVersion = meas.InstrumentVersion,
      InstrumentSoftwareType = meas.InstrumentSoftwareType,
      InstrumentSoftwareDescription = meas.InstrumentSoftwareDescription,
      InstrumentSoftwareVersion = meas.InstrumentSoftwareVersion,
      TransducerType = meas.TransducerType,
      TransducerSerialNumber = meas.TransducerSerialNumber,
      SoundField = meas.SoundField,
      CalibrationDate = meas.CalibrationDate,
      CalibrationSensitivity = meas.CalibrationSensitivity,
      HighpassFilter = meas.HighpassFilter,
      Windscreen = meas.Windscreen
    };
    // Lists every project partition whose ID is in the measurement's reuse list, joined with the
    // culture's list separator plus a space. With separator "," two partitions give "A|B -
    // Airborne, C - Facade", and TrimEnd removes the trailing separator characters.
    var partitions = ProjectService.CurrentProject.Partitions.Where(x => meas.ReUsedInPartitionIDs.Contains(x.PartitionID));
    if (partitions.Any())
    {
      var delimiter = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ";
      var s = partitions.Aggregate(string.Empty,
        (current, s) => $"{current}{(s.SourceRoom != null ? s.SourceRoom.Name + "|" + s.ReceiverRoom?.Name : s.ReceiverRoom?.Name ?? "")} - {GetText(s.TestType.ToString())}{delimiter}");
      measListItem.ReUsed = s.TrimEnd(delimiter.ToCharArray());
    }
    measListItem.MeasurementType = LocalFunctionName(meas.Function);
    // A null position text is shown as an empty string.
    measListItem.Position = PositionHelper.PositionText(ProjectService.CurrentProject, meas.Function, meas.SourceNumber, meas.Position, meas.DecayNumber, false, false) ?? "";
    measListItem.SerialBand = ProjectService.CurrentProject.AppSetup.GetSerialBandName(meas.SerialBand);
    return measListItem;
  }

  /// <summary>
  /// Only T2 and the transfer-sum functions listed get a localized name; every other function shows
  /// its enum name.
  /// </summary>
  protected static string LocalFunctionName(SuppFunc function)
  {
    return function switch
    {
      SuppFunc.T2 or
      SuppFunc.TappingTransferSum or
      SuppFunc.L1TransferSum or
      SuppFunc.L2TransferSum or
      SuppFunc.B2TransferSum or
      SuppFunc.T2TransferSum => GeneralHelper.GetLocalFunctionName(function),
      _ => function.ToString()
    };
  }

  protected virtual void SelectedRowChanged(MeasurementListItem selectedRow)
  { }

  protected virtual void UpdateReUsedInPartitionIDs()
  { }

  protected virtual void ViewDisappeared()
  { }
  /// <summary>
  /// Called from the IsVisible setter after the flag is already true, so the UpdateView check
  /// passes.
  /// </summary>
  protected virtual void ViewAppeared()
  {
    UpdateReUsedInPartitionIDs();
    UpdateView();
  }

  private readonly IMvxTextProvider _textProvider;
  /// <summary>
  /// The injected service must be a CopyPasteService, or reading this property throws
  /// InvalidCastException.
  /// </summary>
  public CopyPasteService CPService => (CopyPasteService)_copyPasteService;
  protected readonly IBaProjectService ProjectService;
  protected readonly IPlotService PlotService;
  protected readonly IProgramSettings ProgramSettings;
  private readonly ICopyPasteService _copyPasteService;

  private TreeViewNode _selectedNode;
  public TreeViewNode SelectedNode
  {
    get => _selectedNode;
    set
    {
      // Assigning the node that is already selected does not trigger another rebuild.
      if (_selectedNode == value)
        return;
      _selectedNode = value;
      UpdateView();
    }
  }

  /// <summary>
  /// Starts as an empty collection so bindings never see null before the first rebuild.
  /// </summary>
  private MvxObservableCollection<MeasurementListItem> _measurementCollection = [];
  public MvxObservableCollection<MeasurementListItem> MeasurementCollection
  {
    get => _measurementCollection;
    // Each rebuild assigns a new collection instead of changing this one in place, giving bindings
    // a single change notification.
    private set => SetProperty(ref _measurementCollection, value, nameof(MeasurementCollection));
  }

  private string _totalHeader;
  public string TotalHeader
  {
    get => _totalHeader;
    set => SetProperty(ref _totalHeader, value, nameof(TotalHeader));
  }

  private string _cursorHeader;
  public string CursorHeader
  {
    get => _cursorHeader;
    set => SetProperty(ref _cursorHeader, value, nameof(CursorHeader));
  }

  private MeasurementListItem _selectedItem;
  public MeasurementListItem SelectedItem
  {
    get => _selectedItem;
    set
    {
      SetProperty(ref _selectedItem, value, nameof(SelectedItem));
      // The hook runs on every assignment, including the automatic first-row selection after a
      // rebuild.
      SelectedRowChanged(_selectedItem);
    }
  }

  private bool _isVisible;
  public bool IsVisible
  {
    get => _isVisible;
    set
    {
      // Only real transitions reach ViewAppeared or ViewDisappeared.
      if (_isVisible == value) return;
      _isVisible = value;
      if (IsVisible)
        ViewAppeared();
      else
        ViewDisappeared();
    }
  }

  public BKDataGrid DataGrid { get; set; }

  private string _localizableString;

  public string LocalizableString
  {
    get => _localizableString;
    set => SetProperty(ref _localizableString, value, nameof(LocalizableString));
  }
  protected string GetText(string text)
  {
    // The text itself is the lookup key, with empty namespace and type keys.
    return _textProvider.GetText("", "", text);
  }
  
}
