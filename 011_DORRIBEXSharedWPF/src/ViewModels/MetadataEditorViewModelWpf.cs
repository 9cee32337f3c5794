/*
 * Drives a metadata editor dialog in which each measurement is one editable row that can be marked
 * for import. MetadataEditorViewModelWpf owns a single shared MetadataEditorViewModel that acts as
 * a cursor. SetMeasurement must point it at a measurement before that measurement's Measurement,
 * TextValues, BandWidth, Level or Warning are read or changed. Each MeasurementContext row copies
 * its display values and option lists from that shared editor. Edits flow back through
 * ParameterChanged and SetValue, which write into the editor and then refresh the rows not yet
 * imported. Imported rows are kept in DefinedMeasurements, whose count decides OKEnabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using PRIROLOR.Platform.Presentation.WPFStyles;
using SuppTask = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppTask;
using SuppFunc = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppFunc;

namespace DORRIBEX.Shared.WPF.ViewModels;

/// <summary>
/// One grid row: a snapshot of one measurement's metadata plus the choices for each editable
/// column, all read from the parent's shared editor while it points at that measurement.
/// </summary>
public class MeasurementContext : MvxViewModel
{
  public Measurement Measurement { get; set; }
  /// <summary>
  /// Set and cleared within one Import assignment, so it only marks that assignment as ignored.
  /// </summary>
  private bool _skipNextEvent;
  public string ID { get; set; }
  public float Level { get; set; }
  public DateTime Date { get; set; }
  public string Elapsed { get; set; }
  public string BandWidth { get; set; }
  public string Project { get; set; }
  private Room _sourceRoom;
  private Room _receiverRoom;
  private string _testType;
  private string _measurementType;
  private string _source;
  private string _position;
  private string _decayNumber;
  private string _serialBand;
  private bool _import;

  /// <summary>
  /// When true, the next assignment to Import is dropped entirely and this flag is cleared, so
  /// exactly one incoming Import change is ignored.
  /// </summary>
  public bool DoubleEventComing { get; set; }

  public bool Import
  {
    get => _import;
    set
    {
      if (DoubleEventComing)
      {
        _skipNextEvent = true;
        DoubleEventComing = false;
      }

      if (_skipNextEvent)
        _skipNextEvent = false;
      else
      {
        if (value)
        {
          // The shared editor is pointed at this row's measurement so the consistency check that
          // follows concerns this row.
          Parent.MetadataEditorViewModel.SetMeasurement(Measurement, false);
          var (ok, warning) = Parent.MetadataEditorViewModel.CheckForConsistency();
          // A non-empty warning is shown whether or not the check passed; the box is titled
          // Warning when it passed and Error when it failed.
          if (!string.IsNullOrEmpty(warning)) EnvMessageBox.Show(Parent.MetadataWindow, warning, ok ? this["Warning"] : this["Error"]);
          if (ok)
            SetProperty(ref _import, value);
          else
          {
            // On failure the field stays false, and raising the change anyway makes the bound
            // check box read back false and drop the user's tick.
            RaisePropertyChanged("Import");
          }
        }
        else
          SetProperty(ref _import, value);

        // Keeps DefinedMeasurements in step with the flag without adding duplicates, so a
        // measurement is in the list exactly while its row is imported.
        if (_import && !Parent.DefinedMeasurements.Contains(Measurement))
          Parent.DefinedMeasurements.Add(Measurement);
        else if (!_import && Parent.DefinedMeasurements.Contains(Measurement))
          Parent.DefinedMeasurements.Remove(Measurement);
        // Refreshes the rows not yet imported and recomputes OKEnabled, so OK is enabled only
        // while at least one row is imported.
        Parent.UpdateMeasurementProperties();
      }
    }
  }

  public Room SourceRoom
  {
    get => _sourceRoom;
    set
    {
      SetProperty(ref _sourceRoom, value);
    }
  }

  public Room ReceiverRoom
  {
    get => _receiverRoom;
    set => SetProperty(ref _receiverRoom, value);
  }

  public string TestType
  {
    get => _testType;
    set => SetProperty(ref _testType, value);
  }

  public string MeasurementType
  {
    get => _measurementType;
    set => SetProperty(ref _measurementType, value);
  }

  public string Source
  {
    get => _source;
    set => SetProperty(ref _source, value);
  }

  public string Position
  {
    get => _position;
    set => SetProperty(ref _position, value);
  }

  public string DecayNumber
  {
    get => _decayNumber;
    set => SetProperty(ref _decayNumber, value);
  }

  public string SerialBand
  {
    get => _serialBand;
    set => SetProperty(ref _serialBand, value);
  }
  public ObservableCollection<string> TestTypes { get; set; } = new();
  public ObservableCollection<string> MeasurementTypes { get; set; } = new();
  public ObservableCollection<string> Sources { get; set; } = new();
  public ObservableCollection<string> Positions { get; set; } = new();
  public ObservableCollection<string> DecayNumbers { get; set; } = new();
  public ObservableCollection<string> SerialBands { get; set; } = new();

  public MetadataEditorViewModelWpf Parent { get; set; }

  public MeasurementContext(MetadataEditorViewModelWpf parent)
  {
    Parent = parent;
    SetContextProperties();
  }

  /// <summary>
  /// Everything comes from Parent.MetadataEditorViewModel, so SetMeasurement must first be called
  /// on it for this row's measurement; the parent constructor and UpdateMeasurementProperties both
  /// do so. Each TextValues lookup uses First on a localized name and throws if that entry is
  /// absent.
  /// </summary>
  public void SetContextProperties()
  {
    Measurement = Parent.MetadataEditorViewModel.Measurement;
    ID = Measurement.MeasurementNumber.ToString();
    Date = Measurement.StartDateTimeOffset.DateTime;
    // Example: 3725 seconds gives "1:02:05".
    Elapsed = TimeSpan.FromSeconds(Measurement.ElapsedTime).ToString(@"h\:mm\:ss");
    // BandWidth 0 shows "---", 1 shows the full-octave label, and any other value shows the
    // third-octave label.
    BandWidth = Parent.MetadataEditorViewModel.BandWidth == 0 ? "---" : Parent.MetadataEditorViewModel.BandWidth == 1 ? this["FullOctavesContextMenu"] : this["ThirdOctavesContextMenu"];
    Level = Parent.MetadataEditorViewModel.Level;
    Project = Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["Project"]).Value;

    SourceRoom = Measurement.SourceRoom;
    ReceiverRoom = Measurement.ReceiverRoom;

    TestTypes.Clear();
    TestTypes.AddRange(ResultCalculations.TestTypeList);
    // The switch-over test type is offered only when the bandwidth is 1.
    if (Parent.MetadataEditorViewModel.BandWidth == 1)
      TestTypes.Add(this[SuppTask.SWITCHOVER.ToString()]);
    TestType = this[Measurement.TestType.ToString()];

    MeasurementTypes.Clear();
    // A switch-over measurement can only take the running function; other test types get every
    // function the editor lists.
    if (Measurement.TestType == SuppTask.SWITCHOVER)
      MeasurementTypes.Add(GeneralHelper.GetLocalFunctionName(SuppFunc.RUNNING, true));
    else
      MeasurementTypes.AddRange( Parent.MetadataEditorViewModel.Functions);
    // Keeps the measurement's own function when it is among the choices; otherwise falls back to
    // the first choice, or null when the list is empty.
    MeasurementType = MeasurementTypes.Contains(GeneralHelper.GetLocalFunctionName(Measurement.Function, true)) ? GeneralHelper.GetLocalFunctionName(Measurement.Function, true) : MeasurementTypes.FirstOrDefault();

    Sources.Clear();
    Sources.AddRange(Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["SourceNumber"]).Values);
    Source = Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["SourceNumber"]).Value;

    Positions.Clear();
    Positions.AddRange(Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["PositionNumber"]).Values);
    Position = Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["PositionNumber"]).Value;

    DecayNumbers.Clear();
    DecayNumbers.AddRange(Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["Decay"]).Values);
    DecayNumber =Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["Decay"]).Value;

    SerialBands.Clear();
    SerialBands.AddRange(Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["SerialBand"]).Values);
    SerialBand = Parent.MetadataEditorViewModel.TextValues.First(t => t.Name == this["SerialBand"]).Value;

  }

  /// <summary>
  /// Localized text for a key; null when Parent or its TextProvider is null.
  /// </summary>
  public string this[string key] { get => Parent?.TextProvider?.GetText("", "", key); }

}

/// <summary>
/// Rows are built once in the constructor; later cell edits arrive through ParameterChanged.
/// </summary>
public class MetadataEditorViewModelWpf : BaseViewModel
{
  private string _localizableString;
  private string _title;
  private string _idHeader;
  private string _levelHeader;
  private string _dateHeader;
  private string _elapsedHeader;
  private string _bandwidthHeader;
  private string _projectHeader;
  private string _importHeader;
  private string _sourceRoomHeader;
  private string _receiverRoomHeader;
  private string _testTypeHeader;
  private string _measurementTypeHeader;
  private string _sourceHeader;
  private string _positionHeader;
  private string _decayNumberHeader;
  private string _serialBandHeader;
  private MvxObservableCollection<MeasurementContext> _measurements;
  private bool _okEnabled = true;

  /// <summary>
  /// Project of the first measurement passed in; its rooms fill Rooms and its name is given to
  /// imported measurements that have no project.
  /// </summary>
  private IProject _project;

  public MetadataEditorViewModelWpf(IMvxTextProvider textProvider, List<Measurement> measurements) : base(textProvider)
  {
    // One editor is created and reused for every row; Prepare receives the whole list before any
    // SetMeasurement call.
    MetadataEditorViewModel = Mvx.IoCProvider.IoCConstruct<MetadataEditorViewModel>();
    MetadataEditorViewModel.Prepare(measurements);

    var measurementlist = new List<MeasurementContext>();

    foreach (var measurement in measurements)
    {
      // The editor must point at this measurement before the row is built, because the row
      // constructor reads the editor's current state.
      MetadataEditorViewModel.SetMeasurement(measurement, true);
      measurementlist.Add(new MeasurementContext(this));
    }
      
    // Throws when the list is empty.
    _project = measurements[0].Project;
    // Rows are shown newest first by start time.
    measurementlist = measurementlist.OrderByDescending(p => p.Date).ToList();
    Measurements = new MvxObservableCollection<MeasurementContext>();
    Measurements.AddRange(measurementlist);

    Localize();

    Rooms.Clear();
    Rooms.AddRange(_project.Rooms);
    // A placeholder room carrying the NewRoom text is kept as the last entry; choosing it in a
    // room column opens the room dialog instead of assigning it.
    Rooms.Add(new Room { Name = this["NewRoom"] });

    // OK starts disabled because no row is imported yet.
    OKEnabled = false;
  }

  private void Localize()
  {
    if (TextProvider == null) return;
    Title = TextProvider.GetText("", "", "MetadataEditorTitle");
    ImportHeader = TextProvider.GetText("", "", "Import");
    IDHeader = TextProvider.GetText("", "", "ID");
    LevelHeader = TextProvider.GetText("", "", "Level1KHz");
    DateHeader = TextProvider.GetText("", "", "StartTimeHeader");
    ElapsedHeader = TextProvider.GetText("", "", "ElapsedTimeHeader");
    BandWidthHeader = TextProvider.GetText("", "", "FrequencyRangeBandwidth");
    ProjectHeader = TextProvider.GetText("", "", "Project");
    SourceRoomHeader = TextProvider.GetText("", "", "SourceRoom");
    ReceiverRoomHeader = TextProvider.GetText("", "", "ReceivingRoom");
    TestTypeHeader = TextProvider.GetText("", "", "TestType");
    MeasurementTypeHeader = TextProvider.GetText("", "", "Type");
    SourceHeader = TextProvider.GetText("", "", "Source");
    PositionHeader = TextProvider.GetText("", "", "Position");
    DecayNumberHeader = TextProvider.GetText("", "", "Decay");
    SerialBandHeader = TextProvider.GetText("", "", "SerialBand");
  }

  public string LocalizableString
  {
    get => _localizableString;
    set => SetProperty(ref _localizableString, value);
  }

  public string Title
  {
    get => _title;
    set => SetProperty(ref _title, value);
  }

  public string IDHeader
  {
    get => _idHeader;
    set => SetProperty(ref _idHeader, value);
  }

  public string LevelHeader
  {
    get => _levelHeader;
    set => SetProperty(ref _levelHeader, value);
  }

  public string DateHeader
  {
    get => _dateHeader;
    set => SetProperty(ref _dateHeader, value);
  }

  public string ElapsedHeader
  {
    get => _elapsedHeader;
    set => SetProperty(ref _elapsedHeader, value);
  }

  public string BandWidthHeader
  {
    get => _bandwidthHeader;
    set => SetProperty(ref _bandwidthHeader, value);
  }

  public string ProjectHeader
  {
    get => _projectHeader;
    set => SetProperty(ref _projectHeader, value);
  }

  public string ImportHeader
  {
    get => _importHeader;
    set => SetProperty(ref _importHeader, value);
  }

  public string SourceRoomHeader
  {
    get => _sourceRoomHeader;
    set => SetProperty(ref _sourceRoomHeader, value);
  }

  public string ReceiverRoomHeader
  {
    get => _receiverRoomHeader;
    set => SetProperty(ref _receiverRoomHeader, value);
  }

  public string TestTypeHeader
  {
    get => _testTypeHeader;
    set => SetProperty(ref _testTypeHeader, value);
  }

  public string MeasurementTypeHeader
  {
    get => _measurementTypeHeader;
    set => SetProperty(ref _measurementTypeHeader, value);
  }

  public string SourceHeader
  {
    get => _sourceHeader;
    set => SetProperty(ref _sourceHeader, value);
  }

  public string PositionHeader
  {
    get => _positionHeader;
    set => SetProperty(ref _positionHeader, value);
  }

  public string DecayNumberHeader
  {
    get => _decayNumberHeader;
    set => SetProperty(ref _decayNumberHeader, value);
  }

  public string SerialBandHeader
  {
    get => _serialBandHeader;
    set => SetProperty(ref _serialBandHeader, value);
  }

  public MvxObservableCollection<MeasurementContext> Measurements
  {
    get => _measurements;
    set => SetProperty(ref _measurements, value);
  }

  /// <summary>
  /// Returns the editor's own list object, so adding or removing here changes the editor's list.
  /// </summary>
  public List<Measurement> DefinedMeasurements => MetadataEditorViewModel.DefinedMeasurements;
  public MetadataEditorViewModel MetadataEditorViewModel { get; set; }
  public ObservableCollection<Room> Rooms { get; set; } = new MvxObservableCollection<Room>();
  private bool? _dialogResult;
  public bool? DialogResult
  {
    get => _dialogResult;
    set => SetProperty(ref _dialogResult, value);
  }
  private ICommand _clickOKCommand;
  public ICommand ClickOKCommand => _clickOKCommand ?? (_clickOKCommand = new CommandHandler(() =>
  {
    // if measurements are not assigned to a project, 
    // they get assigned to the current project
    foreach (var measurement in DefinedMeasurements)
    {
      if (string.IsNullOrEmpty(measurement.OriginalProject))
        measurement.OriginalProject = _project.Name;
    }
   
    // DialogResult is set only after every imported measurement has a project name.
    DialogResult = true;
  }, true));
  public bool OKEnabled
  {
    get => _okEnabled;
    set
    {
      SetProperty(ref _okEnabled, value);
    }
  }
  public BKWindow MetadataWindow { get; set; }
  /// <summary>
  /// Opens the room dialog modally over the metadata window. On success the project's last room is
  /// taken as the new one and inserted just before the placeholder, which stays last. Returns
  /// whether a room was added.
  /// </summary>
  private bool NewRoom()
  {
    var roomViewModel = Mvx.IoCProvider.IoCConstruct<RoomViewModel>();
    var roomView = new RoomView(roomViewModel)
    {
      Owner = MetadataWindow,
      ShowInTaskbar = false
    };

    var newroom = roomView.ShowDialog();
    if (newroom.HasValue && newroom.Value)
    {
      Rooms.Insert(Rooms.Count - 1, _project.Rooms.Last());
      return true;
    }

    return false;
  }

  public void UpdateMeasurementProperties()
  {
    // Imported rows are left untouched so their values stay as accepted. Every other row is
    // refreshed by pointing the editor at it and re-reading, so it reflects the editor's state
    // after an edit.
    foreach (var measurementContext in Measurements.Where(m => !DefinedMeasurements.Contains(m.Measurement)))
    {
      MetadataEditorViewModel.SetMeasurement(measurementContext.Measurement, false);
      measurementContext.SetContextProperties();
    }
    OKEnabled = DefinedMeasurements.Count > 0;
  }

  private bool SetValue(MeasurementContext measurement, string property, object newValue)
  {
    // An edited row is un-imported first; the Import setter removes it from DefinedMeasurements
    // and refreshes the rows.
    if (measurement.Import) measurement.Import = false;
    MetadataEditorViewModel.SetMeasurement(measurement.Measurement, false);
    // property is a localization key, and the TextValues entry is found by its localized name;
    // First throws when none matches.
    MetadataEditorViewModel.TextValues.First(t => t.Name == this[property]).SetValue(newValue);
    // A non-empty Warning after setting means the editor rejected the value; rows are not
    // refreshed, and the caller restores the cell.
    if (!string.IsNullOrEmpty(MetadataEditorViewModel.Warning))
    {
      EnvMessageBox.Show(MetadataWindow, MetadataEditorViewModel.Warning, this["Error"]);
      return false;
    }
    UpdateMeasurementProperties();
    return true;
  }

  /// <summary>
  /// Guards ParameterChanged against re-entry: a change reported while one is being handled is
  /// ignored, because writing row properties below could otherwise start another round.
  /// </summary>
  private bool _processingUserChange;
  /// <summary>
  /// columnIndex selects the edited column: 7 source room, 8 receiving room, and 9 to 14 test type,
  /// type, source, position, decay and serial band. Any other index changes nothing.
  /// </summary>
  public void ParameterChanged(MeasurementContext measurement, int columnIndex, object newValue, object oldValue)
  {
    if (_processingUserChange) return;
    _processingUserChange = true;
    switch (columnIndex)
    {
      case 7:
        if (newValue is Room stringValue)
        {
          // Choosing the placeholder opens the room dialog. A created room replaces the
          // placeholder, and a cancelled dialog keeps the measurement's current source room.
          if (stringValue.Name == this["NewRoom"])
          {
            stringValue = NewRoom() ? measurement.Measurement.Project.Rooms.Last() : measurement.Measurement.SourceRoom;
          }
          SetValue(measurement, "SourceRoom", stringValue);
          // The cell shows whatever room the measurement holds after SetValue, so a rejected room
          // is reverted there.
          measurement.SourceRoom = measurement.Measurement.SourceRoom;
        }
        break;
      case 8:
        if (newValue is Room receiverRoom)
        {
          if (receiverRoom.Name == this["NewRoom"])
            receiverRoom = NewRoom() ? measurement.Measurement.Project.Rooms.Last() : measurement.Measurement.ReceiverRoom;
          SetValue(measurement, "ReceivingRoom", receiverRoom);
          measurement.ReceiverRoom = measurement.Measurement.ReceiverRoom;
        }
        break;
      case 9:
        // On rejection the cell is put back to its previous text.
        if (!SetValue(measurement, "TestType", newValue))
          measurement.TestType = oldValue as string;
        break;
      case 10:
        if (!SetValue(measurement, "MeasurementType", newValue))
          measurement.MeasurementType = GeneralHelper.GetLocalFunctionName(MetadataEditorViewModel.Measurement.Function, true);
        break;
      case 11:
        if (!SetValue(measurement, "SourceNumber", newValue))
          measurement.Source = oldValue as string;
        break;
      case 12:
        if (!SetValue(measurement, "PositionNumber", newValue))
          measurement.Position = oldValue as string;
        break;
      case 13:
        if (!SetValue(measurement, "Decay", newValue))
          measurement.DecayNumber = oldValue as string;
        break;
      case 14:
        if (!SetValue(measurement, "SerialBand", newValue))
          measurement.SerialBand = oldValue as string;
        break;
    }

    _processingUserChange = false;
  }
}
