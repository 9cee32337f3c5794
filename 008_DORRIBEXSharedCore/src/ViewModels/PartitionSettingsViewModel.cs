/*
 * A settings screen view model that edits one test (a Partition) of the current project: its test
 * type, area, frequency range, and the source and receiver rooms with their properties.
 * Prepare(Partition) opens an existing test and Prepare() builds a new one, picking free rooms or
 * creating them; both snapshot the project's rooms and the test so that Cancel can put names,
 * volumes and other room fields back. The screen is a list of TextValue rows rebuilt by
 * InitializeList. EditValueCommand runs a row's GetValue to open a selector or editor, then its
 * SetValue to write the result into the Partition or project, then rebuilds the list. OkCommand
 * rejects duplicate tests and equal rooms before closing with the Partition, while CancelCommand
 * rolls back and closes with null; a room created here is tracked by name and removed on close
 * unless a test uses it.
 */
using Cheesebaron.MvxPlugins.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using Acr.UserDialogs;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Takes a Partition as its navigation parameter and hands back a Partition through
    /// _navigationService.Close, or null when the user cancels.
    /// </summary>
    public class PartitionSettingsViewModel : BaseViewModel<Partition, Partition>
    {
        /// <summary>
        /// Cast with as in the constructor, so it holds null when the injected navigation service
        /// is of another type.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly ISettings _settings;
        /// <summary>
        /// Read from settings in both Prepare methods. When true, area and volume are shown and
        /// typed as imperial figures and converted back by MetricImperialUnitConversion before
        /// being stored.
        /// </summary>
        private bool _useImperialUnits = false;

        /// <summary>
        /// Copies of every project room taken in Prepare; CancelAllRoomChanges writes their fields
        /// back to the live rooms with the same RoomID.
        /// </summary>
        private List<Room> _oldRooms;  // old room list
        /// <summary>
        /// Snapshot of the test's receiver room, source room (left null for facade tests), type and
        /// area. It is read on cancel, when rejecting equal source and receiver rooms, and when the
        /// test-type row needs a source room. It stays null when Prepare(Partition) receives null.
        /// </summary>
        private Partition _oldPartition;
        
        private Partition _partition;

        public Partition Partition
        {
            get => _partition;
            set => SetProperty(ref _partition, value);
        }

        /// <summary>
        /// True after Prepare(Partition) and false after Prepare(). UpdateTitle only renames the
        /// screen while it is true, and CheckAndClose only rolls the rooms back from the snapshot
        /// in that mode.
        /// </summary>
        private bool _isEditing;

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        private bool _isFromEdit = false; //Partition double selected import value

        public bool IsFromEdit
        {
            get => _isFromEdit;
            set => SetProperty(ref _isFromEdit, value);
        }

        /// <summary>
        /// Rows shown on screen. InitializeList replaces the collection with a new instance each
        /// time, and because the private setter raises no change, that method raises
        /// PropertyChanged itself.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = [];

        /// <summary>
        /// Starts at Airborne; only the edit Prepare and the test-type row assign it.
        /// CleanUpNewRoom reads it to choose between the facade and non-facade rules.
        /// </summary>
        private SuppTask _selectedTestType = SuppTask.Airborne;

        public SuppTask SelectedTestType
        {
            get => _selectedTestType;
            // Every assignment runs all three steps below, even when SetProperty finds the value
            // unchanged. CreateFrequencyRange reads Partition.TestType, not this field, so callers
            // set Partition.TestType to the same value first.
            set
            {
                SetProperty(ref _selectedTestType, value);
                UpdateTitle();
                InitializeList();
                CreateFrequencyRange(); //new test type, new frequency range
            }
        }

        public PartitionSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, ISettings settings) : 
            base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _settings = settings;
            // TryResolve leaves _userDialogs null when no dialog service is registered.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        /// <summary>
        /// Opens an existing test for editing. A null parameter returns at once, leaving Partition,
        /// both snapshots and the rows unset.
        /// </summary>
        public override void Prepare(Partition parameter)
        {
            if (parameter == null)
                return;

            Partition = parameter;
            _useImperialUnits = _settings.GetValue("UseImperialUnits", false);
            // Each snapshot room is a new Room built from a project room, a separate instance from
            // the live one, so it is later matched back by RoomID and not by reference.
            _oldRooms = _projectService.CurrentProject.Rooms.Select(r => new Room(r)).ToList();
            _oldPartition = new Partition
            {
                ReceiverRoom = new Room(Partition.ReceiverRoom),
                TestType = Partition.TestType,
                Area = Partition.Area
            };

            // Facade tests have no source room, so the snapshot keeps SourceRoom null and
            // FindProjectRoom returns null for it on cancel.
            if (Partition.TestType != SuppTask.Facade)
                _oldPartition.SourceRoom = new Room(Partition.SourceRoom);

            // Older tests may have no range, or a BandwidthDelta of 0. These get the project's
            // range. Setting SelectedTestType below keeps the range that results here.
            if (Partition.FrequencyRange == null || Partition.FrequencyRange.BandwidthDelta == 0)
                Partition.FrequencyRange = new FrequencyRangeSetting(
                    _projectService.CurrentProject.AppSetup.BottomFrequency,
                    _projectService.CurrentProject.AppSetup.BandwidthDelta,
                    _projectService.CurrentProject.AppSetup.TopFrequency,
                    _projectService.CurrentProject.AppSetup.ExtendFrequencyRange,
                    _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay,
                    _projectService.CurrentProject.AppSetup.TopFrequencyDisplay,
                    _projectService.CurrentProject.AppSetup.UseDisplayFrequencies,
                    _projectService.CurrentProject.AppSetup.AllowDisplayFrequencies);

            // IsEditing must be true before SelectedTestType is set below, so that UpdateTitle in
            // the setter names the screen after the test.
            IsEditing = true;
            IsFromEdit = true;
            var frequencyRange = Partition.FrequencyRange;
            // The setter builds the title and rows and also replaces FrequencyRange through
            // CreateFrequencyRange; the reference saved above is put back on the next line.
            SelectedTestType = Partition.TestType;
            Partition.FrequencyRange = frequencyRange;
        }

        /// <summary>
        /// Builds a new test for the current project. It picks a receiver and a source room that do
        /// not yet form a test of this type, creates rooms when none qualify, and snapshots the
        /// result.
        /// </summary>
        public override void Prepare()
        {
            Partition = new Partition();
            // When the project extends the frequency range, new tests default to Impact; otherwise
            // the type set by the Partition constructor is kept.
            if (_projectService.CurrentProject.AppSetup.ExtendFrequencyRange)
                Partition.TestType = SuppTask.Impact;

            // Filled only after rooms are chosen below, so rooms created by AddNewRoom are part of
            // the snapshot as well.
            _oldRooms = [];
            _useImperialUnits = _settings.GetValue("UseImperialUnits", false);
            // The source used to find taken receivers is the project's current source room, or
            // else the source of the first test of the same type. It is null when neither exists.
            var tempSourceRoom = _projectService.CurrentProject.CurrentSourceRoom ?? _projectService.CurrentProject.Partitions.FirstOrDefault(x => x.TestType == Partition.TestType)?.SourceRoom;
            // Lazy query of tests of this type from that source; it is evaluated inside the
            // receiver search that follows.
            var partitionsFromCurrentSource = _projectService.CurrentProject.Partitions.Where(p => p.SourceRoom == tempSourceRoom && p.TestType == Partition.TestType);

            // First choice of receiver: a room other than that source that is not yet a receiver
            // from it in a test of this type.
            var receiverRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(r => r != tempSourceRoom && 
                !partitionsFromCurrentSource.Any(p => p.ReceiverRoom == r));
            // Second choice: a room that is the receiver in fewer than Rooms.Count - 1 tests, with
            // background tests left out of the count. With 4 rooms, a room that receives in 2
            // tests qualifies (2 < 3), while one that receives in 3 does not. If neither choice
            // finds a room, a new one is created.
            receiverRoom ??= _projectService.CurrentProject.Rooms.FirstOrDefault(r => _projectService.CurrentProject.
                Partitions.Count(p => p.TestType != SuppTask.RoomBckMeasurement && p.ReceiverRoom == r) < _projectService.CurrentProject.Rooms.Count - 1);
            Partition.ReceiverRoom = receiverRoom != null ? receiverRoom : AddNewRoom();
            // The source prefers the project's current source room if it differs from the receiver
            // and no test of any type already pairs it with this receiver. These comparisons use
            // the local receiverRoom, which is null when the receiver was just created.
            Partition.SourceRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(r => r != receiverRoom && r == _projectService.CurrentProject.CurrentSourceRoom &&
                    !_projectService.CurrentProject.Partitions.Any(p => p.ReceiverRoom == receiverRoom && p.SourceRoom == r));
            // Next comes any other room with no non-facade test from it to this receiver; facade
            // tests are ignored because they carry no source. The last resort is a new room.
            Partition.SourceRoom ??= _projectService.CurrentProject.Rooms.FirstOrDefault(r => r != receiverRoom && 
                    !_projectService.CurrentProject.Partitions.Any(p => p.TestType != SuppTask.Facade &&
                        p.ReceiverRoom == receiverRoom && p.SourceRoom == r));
            Partition.SourceRoom ??= AddNewRoom();

            //Change area if partition with source and receiver exchanged already exist
            if (_projectService.CurrentProject.Partitions.Any(p => p.SourceRoom == Partition.ReceiverRoom && p.ReceiverRoom == Partition.SourceRoom))
                Partition.Area = _projectService.CurrentProject.Partitions.First(p => p.SourceRoom == Partition.ReceiverRoom && p.ReceiverRoom == Partition.SourceRoom).Area;

            // Runs after TestType is final, because the clamping and the extend flag in the range
            // depend on it.
            CreateFrequencyRange();

            // A new test gets this fixed title; UpdateTitle leaves it alone because IsEditing is
            // false.
            Name = this["NewPartition"];
            InitializeList();
            foreach (var room in _projectService.CurrentProject.Rooms)
                _oldRooms.Add(new Room(room));
            
            // For a new test this snapshot makes CloseViewAsync(null) run its rollback, and it
            // lets the test-type row fall back to the source room chosen above when leaving
            // facade.
            _oldPartition = new Partition
            {
                ReceiverRoom = new Room(Partition.ReceiverRoom),
                TestType = Partition.TestType,
                Area = Partition.Area
            };
            if (Partition.TestType != SuppTask.Facade)
                _oldPartition.SourceRoom = new Room(Partition.SourceRoom);

            IsEditing = false;
        }

        /// <summary>
        /// Replaces Partition.FrequencyRange with one built from the project's setup for the
        /// current Partition.TestType. The extend flag is only taken from the setup for Impact
        /// tests; every other type gets false.
        /// </summary>
        private void CreateFrequencyRange() //Use new frequencyrange for a new partition
        {
            // In third-octave mode the display limits are clamped per standard and test type: the
            // bottom display value is lowered to bottomEnd if above it, and the top display value
            // is raised to topStart if below it. Example: a bottom display index of 8 with
            // bottomEnd 6 gives 6, while a top display index of 20 with topStart 18 stays 20.
            if (_projectService.CurrentProject.AppSetup.BandwidthDelta == 3) //new 1/3 octave band
            {
                int topStart = FrequencyRangeSettingsViewModel.TopStartFrequencyIndexThirdOctaves(_projectService.CurrentProject.AppSetup.Standard, Partition.TestType);
                int bottomEnd = FrequencyRangeSettingsViewModel.BottomEndFrequencyIndexThirdOctaves(_projectService.CurrentProject.AppSetup.Standard, Partition.TestType);

                Partition.FrequencyRange = new FrequencyRangeSetting(
                    _projectService.CurrentProject.AppSetup.BottomFrequency,
                    _projectService.CurrentProject.AppSetup.BandwidthDelta,
                    _projectService.CurrentProject.AppSetup.TopFrequency,
                    Partition.TestType == SuppTask.Impact ? _projectService.CurrentProject.AppSetup.ExtendFrequencyRange : false,
                    _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay > bottomEnd ? bottomEnd : _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay,
                    _projectService.CurrentProject.AppSetup.TopFrequencyDisplay < topStart ? topStart : _projectService.CurrentProject.AppSetup.TopFrequencyDisplay,
                    _projectService.CurrentProject.AppSetup.UseDisplayFrequencies,
                    _projectService.CurrentProject.AppSetup.AllowDisplayFrequencies
                );
            }
            else //1/1 octave band
            {
                // Octave mode copies the display limits from the setup unchanged.
                Partition.FrequencyRange = new FrequencyRangeSetting(
                _projectService.CurrentProject.AppSetup.BottomFrequency,
                _projectService.CurrentProject.AppSetup.BandwidthDelta,
                _projectService.CurrentProject.AppSetup.TopFrequency,
                Partition.TestType == SuppTask.Impact ? _projectService.CurrentProject.AppSetup.ExtendFrequencyRange : false,
                _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay,
                _projectService.CurrentProject.AppSetup.TopFrequencyDisplay,
                _projectService.CurrentProject.AppSetup.UseDisplayFrequencies,
                _projectService.CurrentProject.AppSetup.AllowDisplayFrequencies
                );
            }
        }

        /// <summary>
        /// Adds a room named with the id GeneralHelper.GetNextRoomId derives from the existing room
        /// names, described as the localized Room text plus that id. Its name is recorded so that
        /// CleanUpNewRoom can remove the room on close; when called twice, only the later name is
        /// recorded.
        /// </summary>
        private Room AddNewRoom()
        {
            string newRoomID = GeneralHelper.GetNextRoomId(_projectService.CurrentProject.Rooms.Select(p => p.Name));
            var newRoom = new Room()
            {
                Description = this["Room"] + " " + newRoomID,
                Name = newRoomID
            };
            _projectService.CurrentProject.Rooms.Add(newRoom);
            _initialCreatedRoomName = newRoom.Name;

            return newRoom;
        }

        /// <summary>
        /// In edit mode the title is the test's string form, or " | " when there is no test; new
        /// tests keep the title set in Prepare().
        /// </summary>
        private void UpdateTitle()
        {
            if (IsEditing)
                Name = Partition == null ? " | " : $"{Partition}";
        }

        /// <summary>
        /// Rebuilds every row from the current Partition: test type and area first, the source-room
        /// rows only for non-facade tests, then the receiver-room rows. Each row's Value is the
        /// displayed text, GetValue opens a screen and returns the user's choice or null, and
        /// SetValue applies that choice. Because EditValueAsync calls this after every edit, the
        /// source rows appear or vanish as soon as the type changes.
        /// </summary>
        private void InitializeList()
        {
            Partition partition = Partition;
            TextValues = [];
            TextValues.AddRange(
            [

                new TextValue
                {
                    Name = this["TestType"],
                    Values = ResultCalculations.TestTypeList,
                    Value = this[partition.TestType.ToString()],
                    ValueType = typeof(SuppTask),
                    Description = this["TaskDescription"],
                    SetValue = value =>
                    {
                        // Only string results apply, and only while a project is open.
                        if (value is string val && _projectService.CurrentProject is IProject project)
                        {
                            // The chosen text's position in the row's list is cast to SuppTask, so
                            // TestTypeList must list the types in enum order: the third entry, at
                            // index 2, becomes the SuppTask whose value is 2.
                            var newTestType = (SuppTask)TextValues.First(t => t.Name == this["TestType"]).Values.IndexOf(val);
                            // Facade tests are refused under ISO 10140 with an alert, and the type
                            // stays as it was.
                            if (newTestType == SuppTask.Facade && _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO10140)
                            {
                                _userDialogs.Alert(GetText("NotPossibleISO10140"));
                                return;
                            }

                            // A test whose rooms and current type already have measurement
                            // metadata is locked; a missing room compares as -1. The type is then
                            // left unchanged and an error is shown.
                            var hasMeasurement = _projectService.CurrentProject.MeasurementsMetadata.Any(c => c.SourceRoomID == (Partition.SourceRoom?.RoomID ?? -1) && c.ReceiverRoomID == (Partition.ReceiverRoom?.RoomID ?? -1) && c.TestType == Partition.TestType);
                            if (hasMeasurement)
                            {
                                var moreInfoDialog = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurementsPartitions"],
                                    OkText = this["OK"]
                                };

                                _userDialogs?.Alert(moreInfoDialog);
                            }
                            else if (newTestType != partition.TestType)
                            {
                                // The new type is written to the Partition first, because the
                                // source-room check and the frequency flags below read it.
                                Partition.TestType = newTestType;

                                // When leaving facade, or when source equals receiver, a source
                                // room is needed. It is the project room matching the snapshot, then taken
                                // from a room with a different name, and created only as a last
                                // resort.
                                if (newTestType != SuppTask.Facade && (Partition.SourceRoom == null || Partition.SourceRoom == Partition.ReceiverRoom))
                                    Partition.SourceRoom = FindProjectRoom(_oldPartition?.SourceRoom) ?? project.Rooms.FirstOrDefault(x => x.Name != Partition.ReceiverRoom.Name) ?? GetNextRoom(project);

                                // Extension only applies to Impact, so it is switched off for
                                // other types and on again for Impact when the project extends the
                                // range.
                                if (project.AppSetup.ExtendFrequencyRange && newTestType != SuppTask.Impact)
                                {
                                    Partition.FrequencyRange.ExtendFrequencyRange = false;
                                }
                                else
                                    if (project.AppSetup.ExtendFrequencyRange)
                                {
                                    Partition.FrequencyRange.ExtendFrequencyRange = true;
                                }


                                // Rebuilds the title, the rows and the frequency range for the new
                                // type; the range built there follows the same Impact-only rule
                                // for the extend flag.
                                SelectedTestType = Partition.TestType;
                            }
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description })
                        .ConfigureAwait(false),
                },
                new TextValue
                {
                    Name = this["PartitionArea"],
                    Value = float.IsNaN(partition.Area) ? "---" : MetricImperialUnitConversion(partition.Area, GeometricUnitType.Area, false).ToString("f2"),
                    ValueType = typeof(float),
                    SetValue = value =>
                    {
                        // The editor text is turned into a number by GeneralHelper.GetProduct,
                        // then converted to metric for storage when imperial units are on.
                        var val = GeneralHelper.GetProduct(value.ToString());
                        Partition.Area = MetricImperialUnitConversion(val, GeometricUnitType.Area, true);
                    },
                    GetValue = async value =>
                    {
                        // A NaN area is shown as "---" but opens the editor empty; otherwise the
                        // editor starts with the unrounded displayed figure.
                        var originalValue = value.Value == "---" ? "" : MetricImperialUnitConversion(Partition.Area, GeometricUnitType.Area, false).ToString();
                        // The validator accepts empty input and otherwise returns
                        // Partition.ErrorMessage when ValidateArea rejects the number in the
                        // chosen unit system; an empty string means the input is valid.
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                        new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, this["PartitionAreaDescription"],
                        input => !string.IsNullOrEmpty(input) && !Partition.ValidateArea(GeneralHelper.GetProduct(input), _useImperialUnits) ? Partition.ErrorMessage(_useImperialUnits) : "", false))
                        .ConfigureAwait(false);
                    }
                }
            ]);

            // Facade tests have no source room, so its rows are left out.
            if (partition.TestType != SuppTask.Facade)
            {
                TextValues.AddRange(
                [
                    new TextValue
                    {
                        Name = this["SourceRoom"],
                        Value = Partition.SourceRoom?.Name ?? "",
                        ValueType = typeof(Room),
                        SetValue = value =>
                        {
                            if (value is Room room)
                            {
                                // The source room is not checked against the receiver here;
                                // CheckAndClose refuses equal rooms when OK is pressed.
                                Partition.SourceRoom = room;
                            }
                        },
                        GetValue = async value =>
                        {
                            // The selector offers every project room, the current receiver
                            // included.
                            return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                            new RoomSelectorViewModelPrepare { Rooms = _projectService.CurrentProject.Rooms, SelectedRoom = Partition.SourceRoom, Title = this["SourceRoom"], Description = this["SourceRoomDescription"] })
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["Name"],
                        Value = Partition.SourceRoom?.Name ?? "",
                        ValueType = typeof(string),
                        SetValue = value =>
                        {
                            // Renames the live project room object, so the new name shows wherever
                            // that room is used until a cancel restores it from the snapshot.
                            Partition.SourceRoom.Name = value.ToString();
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomNameDescription"], 
                             input => {
                                // Refuses blank input and any name an existing room already has,
                                // which includes this room's own current name.
                                if (string.IsNullOrWhiteSpace(input))
                                      return this["InputCannotBeEmpty"];
                                else
                                if (_projectService.CurrentProject.Rooms.Select(p => p.Name).Contains(input))
                                    return this["NameAlreadyExists"];
                                else
                                    return "";}, false))
                            .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["Description"],
                        Value = Partition.SourceRoom?.Description ?? "",
                        ValueType = typeof(string),
                        SetValue = value =>
                        {
                            Partition.SourceRoom.Description = value.ToString();
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomDescriptionDescription"]))
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["FloorLevel"],
                        Value = Partition.SourceRoom?.Floor + string.Empty,
                        ValueType = typeof(int),
                        SetValue = value =>
                        {
                            // Ignores text that is not a whole number and a missing room; the
                            // editor's validator already refuses non-numeric text.
                            Room sourceRoom = Partition.SourceRoom;
                            if (sourceRoom != null && int.TryParse(value?.ToString(), out int val))
                                sourceRoom.Floor = val;
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomFloorLevelDescription"], 
                            input => !int.TryParse(input, out _) ? this["NotAValidWholeNumber"] : ""))
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["SourceRoomVolume"],
                         Value = float.IsNaN(Partition.SourceRoom.Volume) ? "---" : MetricImperialUnitConversion(Partition.SourceRoom.Volume, GeometricUnitType.Volume, false).ToString("f2"),
                        ValueType = typeof(float),

                        SetValue = value =>
                        {
                            // Same conversion as the area row: the number from GetProduct is
                            // stored in metric.
                            var val = GeneralHelper.GetProduct(value.ToString());
                            Partition.SourceRoom.Volume = MetricImperialUnitConversion(val, GeometricUnitType.Volume, true);
                        },

                        GetValue = async value =>
                        {
                            // A NaN volume shown as "---" opens the editor empty.
                            var originalValue = value.Value == "---" ? "" : MetricImperialUnitConversion(Partition.SourceRoom.Volume, GeometricUnitType.Volume, false).ToString();
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, 
                            this["RoomVolumeDescription"], 
                            input =>
                                !string.IsNullOrEmpty(input) && !Room.ValidateVolume(GeneralHelper.GetProduct(input), _useImperialUnits)
                                ? Room.ErrorMessage(_useImperialUnits) 
                                : "", false))
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["ReuseFromRoom"],
                        Value = Partition.SourceRoom.ReuseFrom >= 0 ? _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == Partition.SourceRoom.ReuseFrom)?.Name ?? this["None"] : this["None"],
                        ValueType = typeof(Room),
                        SetValue = value =>
                        {
                            // Picking the None entry from GetOtherRooms sets ReuseFrom to -1,
                            // which the row then shows as None because only values of 0 or more
                            // are looked up.
                            if (value is Room room)
                                Partition.SourceRoom.ReuseFrom = room.RoomID;

                        },
                        GetValue = async value =>
                        {
                            // The list starts with the None entry and leaves out this room itself.
                            var rooms = GetOtherRooms(Partition.SourceRoom);

                            var currentRoom = rooms.FirstOrDefault(x => x.RoomID == Partition.SourceRoom.ReuseFrom);
                            return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                            new RoomSelectorViewModelPrepare { Rooms = rooms, SelectedRoom = currentRoom, Title = this["Room"], Description = this["ReuseFromRoomDescription"] })
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["RoomBckMeasurement"],
                        ValueType = typeof(string),
                        Values = new List<string> { this["Yes"], this["No"] },
                        Value = Partition.SourceRoom.RoomBckMeasuremet ? this["Yes"] : this["No"],
                        SetValue = value =>
                        {
                            if (value is string val)
                            {
                                var project = _projectService.CurrentProject;
                                // Rows are found by their localized Name, and the receiver section
                                // has a row with the same name; First finds this source-room row,
                                // and since both lists hold Yes then No, index 0 (Yes) gives true.
                                var newState = TextValues.First(t => t.Name == this["RoomBckMeasurement"]).Values.IndexOf(val) == 0;

                                // Validation
                                bool shouldRemove = Partition.SourceRoom.RoomBckMeasuremet && !newState;
                                // Background data counts when its ReceiverRoomID is this room,
                                // although the row belongs to the source side.
                                bool hasMeasurementData = project.MeasurementsMetadata.Any(x => 
                                    x.Function == SuppFunc.RoomBackground && 
                                    x.ReceiverRoomID == Partition.SourceRoom.RoomID);

                                // Turning the flag on, or leaving it off, never hits this lock;
                                // only switching it off with data present does.
                                if (shouldRemove && hasMeasurementData)
                                {
                                    // Cannot disable background measurement - show error
                                    var alert = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyMeasurements"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(alert);
                                    // Don't apply the change
                                }
                                else
                                {
                                    // Remove RoomBackground partition if disabling
                                    if (shouldRemove)
                                    {
                                        // Only the first background test with this room as
                                        // receiver is removed, together with the calculation file
                                        // entries whose names contain its PartitionID.
                                        var roomBckPartition = project.Partitions.FirstOrDefault(x => 
                                            x.TestType == SuppTask.RoomBckMeasurement && 
                                            x.ReceiverRoom.RoomID == Partition.SourceRoom.RoomID);

                                        if (roomBckPartition != null)
                                        {
                                            // Checked before removal, because afterwards the test
                                            // is no longer in the list to compare against.
                                            bool wasCurrentPartition = project.CurrentPartition == roomBckPartition;
                                            
                                            project.Partitions.Remove(roomBckPartition);
                                            project.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{roomBckPartition.PartitionID}.peltavel"));
                                            
                                            // If the deleted test was the current one, the current
                                            // selection moves to the first remaining test of
                                            // another kind. If none is left, the selection stays.
                                            if (wasCurrentPartition)
                                            {
                                                // Set current partition to first available partition
                                                var fallbackPartition = project.Partitions.FirstOrDefault(x => x.TestType != SuppTask.RoomBckMeasurement);
                                                if (fallbackPartition != null)
                                                    project.SetRoomsAndTestType(fallbackPartition.SourceRoom, fallbackPartition.ReceiverRoom, fallbackPartition.TestType);
                                            }
                                        }
                                    }
                                    
                                    // The flag changes only after any dependent test has been
                                    // removed; the locked branch returns without touching it.
                                    Partition.SourceRoom.RoomBckMeasuremet = newState;
                                }
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = this["BckNoiseDescription"] })
                                .ConfigureAwait(false);
                        }
                    },

                    new TextValue
                    {
                        Name = this["RoomSPCMeasurement"],
                        ValueType = typeof(string),
                        Values = new List<string> { this["Yes"], this["No"] },
                        Value = Partition.SourceRoom.RoomSPCMeasurement ? this["Yes"] : this["No"],
                        SetValue = value =>
                        {
                            if (value is string val)
                            {
                                var project = _projectService.CurrentProject;
                                // Same lookup as the background row: First finds the source-room
                                // SPC row by its name, and Yes at index 0 means true.
                                var newState = TextValues.First(t => t.Name == this["RoomSPCMeasurement"]).Values.IndexOf(val) == 0;

                                // Validation
                                bool shouldRemove = Partition.SourceRoom.RoomSPCMeasurement && !newState;
                                // SPC is locked when Ls, Lr, Lb or SPCResult data exists with this
                                // room as source.
                                bool hasMeasurementData = project.MeasurementsMetadata.Any(x => 
                                    (x.Function == SuppFunc.Ls || x.Function == SuppFunc.Lr || x.Function == SuppFunc.Lb || x.Function == SuppFunc.SPCResult) && 
                                    x.SourceRoomID == Partition.SourceRoom.RoomID);

                                if (shouldRemove && hasMeasurementData)
                                {
                                    // Cannot disable SPC measurement - show error and keep toggle ON
                                    var alert = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyMeasurements"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(alert);
                                    // Don't apply the change
                                }
                                else
                                {
                                    // Remove SPC partition if disabling
                                    if (shouldRemove)
                                    {
                                        // Removes the first SPC test that uses this room as
                                        // source, together with its calculation file entries.
                                        var spcPartition = project.Partitions.FirstOrDefault(x => 
                                            x.TestType == SuppTask.SPC && 
                                            x.SourceRoom.RoomID == Partition.SourceRoom.RoomID);

                                        if (spcPartition != null)
                                        {
                                            bool wasCurrentPartition = project.CurrentPartition == spcPartition;
                                            
                                            project.Partitions.Remove(spcPartition);
                                            project.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{spcPartition.PartitionID}.peltavel"));
                                            
                                            if (wasCurrentPartition)
                                            {
                                                // Set current partition to first available partition
                                                var fallbackPartition = project.Partitions.First(x => x.TestType != SuppTask.SPC);
                                                project.SetRoomsAndTestType(fallbackPartition.SourceRoom, fallbackPartition.ReceiverRoom, fallbackPartition.TestType);
                                            }
                                        }
                                    }
                                    
                                    Partition.SourceRoom.RoomSPCMeasurement = newState;
                                }
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = this["RoomSPCMeasurementDescription"] })
                                .ConfigureAwait(false);
                        }
                    }
                ]);
            }

            // Receiver rows are always present, facade tests included.
            TextValues.AddRange(
            [

                new TextValue
                {
                    Name = this["ReceivingRoom"],
                    Value = Partition.ReceiverRoom?.Name ?? "",
                    ValueType = typeof(Room),
                    SetValue = value =>
                    {
                        if (value is Room room)
                        {

                            // The receiver is not checked against the source here; CheckAndClose
                            // refuses equal rooms on OK.
                            Partition.ReceiverRoom = room;
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                        new RoomSelectorViewModelPrepare { Rooms = _projectService.CurrentProject.Rooms, SelectedRoom = Partition.ReceiverRoom, Title = this["ReceivingRoom"], Description = this["ReceivingRoomDescription"] })
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["Name"],
                    Value = Partition.ReceiverRoom?.Name ?? "",
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                        // Renames the live receiver room object; a cancel restores the name from
                        // the snapshot.
                        Partition.ReceiverRoom.Name = value.ToString();
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                        new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomNameDescription"], 
                        input => {
                                // Same rule as the source name: blank input and any existing room
                                // name, this room's own included, are refused.
                                if (string.IsNullOrWhiteSpace(input))
                                    return this["InputCannotBeEmpty"];
                                else
                                    if (_projectService.CurrentProject.Rooms.Select(p => p.Name).Contains(input))
                                        return this["NameAlreadyExists"];
                                    else
                                        return "";}, false))
                        .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["Description"],
                    Value = Partition.ReceiverRoom?.Description ?? "",
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                        Partition.ReceiverRoom.Description = value.ToString();
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                        new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomDescriptionDescription"]))
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["FloorLevel"],
                    Value = Partition.ReceiverRoom?.Floor + string.Empty,
                    ValueType = typeof(int),
                    SetValue = value =>
                    {
                        Room receiverRoom = Partition.ReceiverRoom;
                        // Text that is not a whole number, or a missing receiver, leaves the floor
                        // unchanged.
                        if (receiverRoom != null && int.TryParse(value?.ToString(), out int val))
                            receiverRoom.Floor = val;
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                        new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomFloorLevelDescription"], 
                        input => !int.TryParse(input, out _) ? this["NotAValidWholeNumber"] : ""))
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["ReceiverRoomVolume"],
                     Value = float.IsNaN(Partition.ReceiverRoom.Volume) ? "---" : MetricImperialUnitConversion(Partition.ReceiverRoom.Volume, GeometricUnitType.Volume, false).ToString("f2"),
                    ValueType = typeof(float),

                    SetValue = value =>
                    {
                        // The number from GetProduct is stored in metric when imperial units are
                        // on.
                        var val = GeneralHelper.GetProduct(value.ToString());
                        Partition.ReceiverRoom.Volume = MetricImperialUnitConversion(val, GeometricUnitType.Volume, true);
                    },

                    GetValue = async value =>
                    {
                        var originalValue = value.Value == "---" ? "" : MetricImperialUnitConversion(Partition.ReceiverRoom.Volume, GeometricUnitType.Volume, false).ToString();
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                        new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, this["RoomVolumeDescription"],
                            input => !string.IsNullOrEmpty(input) && !Room.ValidateVolume(GeneralHelper.GetProduct(input), _useImperialUnits) ? Room.ErrorMessage(_useImperialUnits) : "", false))
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["ReuseFromRoom"],
                    Value = Partition.ReceiverRoom.ReuseFrom >= 0 ? _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == Partition.ReceiverRoom.ReuseFrom)?.Name ?? this["None"] : this["None"],
                    ValueType = typeof(Room),
                    SetValue = value =>
                    {
                        // The None placeholder from GetOtherRooms stores -1, shown again as None.
                        if (value is Room room)
                            Partition.ReceiverRoom.ReuseFrom = room.RoomID;

                    },
                    GetValue = async value =>
                    {
                        // Offers None plus every room except the receiver itself.
                        var rooms = GetOtherRooms(Partition.ReceiverRoom);

                        var currentRoom = rooms.FirstOrDefault(x => x.RoomID == Partition.ReceiverRoom.ReuseFrom);
                        return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                        new RoomSelectorViewModelPrepare { Rooms = rooms, SelectedRoom = currentRoom, Title = this["Room"], Description = this["ReuseFromRoomDescription"] })
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["RoomBckMeasurement"],
                    ValueType = typeof(string),
                    Values = new List<string> { this["Yes"], this["No"] },
                    Value = Partition.ReceiverRoom.RoomBckMeasuremet ? this["Yes"] : this["No"],
                    SetValue = value =>
                    {
                        if (value is string val)
                        {
                            var project = _projectService.CurrentProject;
                            // The same name also matches the source-room row, which comes first in
                            // the list for non-facade tests; both lists hold Yes then No, so the
                            // index gives the same result.
                            var newState = TextValues.First(t => t.Name == this["RoomBckMeasurement"]).Values.IndexOf(val) == 0;

                            // Validation
                            bool shouldRemove = Partition.ReceiverRoom.RoomBckMeasuremet && !newState;
                            // Locked when background data was measured with this room as receiver.
                            bool hasMeasurementData = project.MeasurementsMetadata.Any(x => 
                                x.Function == SuppFunc.RoomBackground && 
                                x.ReceiverRoomID == Partition.ReceiverRoom.RoomID);

                            if (shouldRemove && hasMeasurementData)
                            {
                                // Cannot disable background measurement - show error
                                var alert = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurements"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(alert);
                                // Don't apply the change
                            }
                            else
                            {
                                // Remove RoomBackground partition if disabling
                                if (shouldRemove)
                                {
                                    // Removes the first background test that has this room as
                                    // receiver, along with its calculation file entries.
                                    var roomBckPartition = project.Partitions.FirstOrDefault(x => 
                                        x.TestType == SuppTask.RoomBckMeasurement && 
                                        x.ReceiverRoom.RoomID == Partition.ReceiverRoom.RoomID);

                                    if (roomBckPartition != null)
                                    {
                                        bool wasCurrentPartition = project.CurrentPartition == roomBckPartition;
                                        
                                        project.Partitions.Remove(roomBckPartition);
                                        project.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{roomBckPartition.PartitionID}.peltavel"));
                                        
                                        if (wasCurrentPartition)
                                        {
                                            // Set current partition to first available partition
                                            var fallbackPartition = project.Partitions.First(x => x.TestType != SuppTask.RoomBckMeasurement);
                                            project.SetRoomsAndTestType(fallbackPartition.SourceRoom, fallbackPartition.ReceiverRoom, fallbackPartition.TestType);
                                        }
                                    }
                                }
                                
                                Partition.ReceiverRoom.RoomBckMeasuremet = newState;
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = this["BckNoiseDescription"] })
                            .ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["RoomSPCMeasurement"],
                    ValueType = typeof(string),
                    Values = new List<string> { this["Yes"], this["No"] },
                    Value = Partition.ReceiverRoom.RoomSPCMeasurement ? this["Yes"] : this["No"],
                    SetValue = value =>
                    {
                        if (value is string val)
                        {
                            var project = _projectService.CurrentProject;
                            // Looked up by name as in the other toggles; index 0, Yes, means true.
                            var newState = TextValues.First(t => t.Name == this["RoomSPCMeasurement"]).Values.IndexOf(val) == 0;

                            // Validation
                            bool shouldRemove = Partition.ReceiverRoom.RoomSPCMeasurement && !newState;
                            // SPC data counts when this room was the source of an Ls, Lr, Lb or
                            // SPCResult measurement.
                            bool hasMeasurementData = project.MeasurementsMetadata.Any(x => 
                                (x.Function == SuppFunc.Ls || x.Function == SuppFunc.Lr || x.Function == SuppFunc.Lb || x.Function == SuppFunc.SPCResult) && 
                                x.SourceRoomID == Partition.ReceiverRoom.RoomID);

                            if (shouldRemove && hasMeasurementData)
                            {
                                // Cannot disable SPC measurement - show error
                                var alert = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurements"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(alert);
                                // Don't apply the change
                            }
                            else
                            {
                                // Remove SPC partition if disabling
                                if (shouldRemove)
                                {
                                    // Removes the first SPC test whose source is this receiver
                                    // room, with its calculation file entries.
                                    var spcPartition = project.Partitions.FirstOrDefault(x => 
                                        x.TestType == SuppTask.SPC && 
                                        x.SourceRoom.RoomID == Partition.ReceiverRoom.RoomID);

                                    if (spcPartition != null)
                                    {
                                        bool wasCurrentPartition = project.CurrentPartition == spcPartition;
                                        
                                        project.Partitions.Remove(spcPartition);
                                        project.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{spcPartition.PartitionID}.peltavel"));
                                        
                                        if (wasCurrentPartition)
                                        {
                                            // Set current partition to first available partition
                                            var fallbackPartition = project.Partitions.First(x => x.TestType != SuppTask.SPC);
                                            project.SetRoomsAndTestType(fallbackPartition.SourceRoom, fallbackPartition.ReceiverRoom, fallbackPartition.TestType);
                                        }
                                    }
                                }
                                
                                // Applied only when the lock did not trigger.
                                Partition.ReceiverRoom.RoomSPCMeasurement = newState;
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = this["RoomSPCMeasurementDescription"] })
                            .ConfigureAwait(false);
                    }
                }
            ]);

            TextValues = TextValues;
            // The collection itself was replaced, so bindings are told to pick up the new
            // instance.
            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// Converts between stored metric figures and displayed imperial ones when
        /// _useImperialUnits is set: convertToMetric true divides, false multiplies. Volume uses
        /// 35.314667 and every other type 10.7639104. Example: a stored volume of 10 is shown as
        /// 353.14667, and an entered area of 107.639104 is stored as 10. NaN, and every value in
        /// metric mode, passes through unchanged.
        /// </summary>
        private float MetricImperialUnitConversion(float value, GeometricUnitType type, bool convertToMetric)
        {
            if (_useImperialUnits)
            {
                if (!float.IsNaN(value))
                {
                    if (type == GeometricUnitType.Volume)
                    {
                        if (!convertToMetric)
                            return (float)(value * 35.314667);
                        else
                            return (float)(value / 35.314667);
                    }

                    if (!convertToMetric)
                        return (float)(value * 10.7639104);
                    else
                        return (float)(value / 10.7639104);
                }
            }

            return value; //if is a metric country or Nan
        }

        /// <summary>
        /// Builds a fresh list for the reuse selector: a placeholder room named None with RoomID
        /// -1, then every project room whose RoomID differs from thisRoom's.
        /// </summary>
        private IList<Room> GetOtherRooms(Room thisRoom)
        {
            List<Room> rooms =
            [
                new Room { Name = this["None"], RoomID = -1 }
            ];
            rooms.AddRange(_projectService.CurrentProject.Rooms.Where(x => x.RoomID != thisRoom.RoomID));
            return rooms;
        }

        /// <summary>
        /// Used by the test-type row when neither the snapshot room nor a room with another name
        /// was found. Returns the current source room if one is set, else the first room whose
        /// RoomID differs from the receiver's (-1 stands for no receiver), else a newly created
        /// room.
        /// </summary>
        private Room GetNextRoom(IProject project)
        {
            var nextRoom = Partition.SourceRoom ?? project.Rooms.FirstOrDefault(x => x.RoomID != (Partition.ReceiverRoom?.RoomID ?? -1));
            return nextRoom ?? AddNewRoom();
        }

        /// <summary>
        /// Returns the project room with the same RoomID as the given room, or null.
        /// </summary>
        private Room FindProjectRoom(Room room)
        {
            // Snapshot rooms are separate instances, so matching by RoomID is what links them back
            // to the live rooms.
            return room == null ? null : _projectService.CurrentProject.Rooms.FirstOrDefault(r => r.RoomID == room.RoomID);
        }

        /// <summary>
        /// Closes the screen with partition as its result. A null partition means cancel: when a
        /// snapshot exists, the test and rooms are rolled back and the project's current rooms and
        /// stored averages reloaded before closing. A created room is cleaned up on either path.
        /// </summary>
        private async Task CloseViewAsync(Partition partition)
        {
            if (partition == null && _oldPartition != null)
            {
                // An edited test is already in the project list and gets back its own project
                // rooms, type and area. A new test takes those of the first test, if there is one.
                if (!_projectService.CurrentProject.Partitions.Contains(Partition))
                {
                    var availablePartition = _projectService.CurrentProject.Partitions.FirstOrDefault();
                    // With no tests in the project, a cancelled new test keeps the rooms chosen
                    // for it.
                    if (availablePartition != null)
                    {
                        Partition.SourceRoom = availablePartition.SourceRoom;
                        Partition.ReceiverRoom = availablePartition.ReceiverRoom;
                        Partition.TestType = availablePartition.TestType;
                        Partition.Area = availablePartition.Area;
                    }
                }
                else
                {
                    // FindProjectRoom returns the live project rooms, so the test points at
                    // project objects and not at snapshot copies.
                    Partition.SourceRoom = FindProjectRoom(_oldPartition.SourceRoom);
                    Partition.ReceiverRoom = FindProjectRoom(_oldPartition.ReceiverRoom);
                    Partition.TestType = _oldPartition.TestType;
                    Partition.Area = _oldPartition.Area;
                }
                // Runs after the test's rooms are reassigned, so the restored names, volumes and
                // floors land on the rooms the test now uses.
                CancelAllRoomChanges();
                // Makes the restored rooms and type current in the project, after which the stored
                // averages for them are loaded.
                _projectService.CurrentProject.SetRoomsAndTestType(Partition.SourceRoom, Partition.ReceiverRoom, Partition.TestType, false);
                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
            }

            // With false, a created room stays only if a test already in the project refers to it
            // by name.
            CleanUpNewRoom(false);
            await _navigationService.Close(this, partition).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one edit: GetValue shows its screen and returns the choice, and null means the user
        /// backed out, so nothing changes. Otherwise SetValue applies the choice, and the title and
        /// all rows are rebuilt so every displayed value matches the new state.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            var result = await value.GetValue(value).ConfigureAwait(false);
            if (result == null)
                return;

            value.SetValue.Invoke(result);
            UpdateTitle();
            InitializeList();
        }

        /// <summary>
        /// Validation for OK, in order: with no project it closes like a cancel; a duplicate test
        /// or equal source and receiver shows an error and keeps the screen open; a broken reuse
        /// rule shows a warning and the test is still returned.
        /// </summary>
        private async Task CheckAndClose()
        {
            if (_projectService.CurrentProject is not IProject project)
            {
                await CloseViewAsync(null).ConfigureAwait(false);
                return;
            }

            // A facade test keeps no source room, so it is cleared before the duplicate check,
            // which then compares only receiver and type.
            if (Partition.TestType == SuppTask.Facade)
                Partition.SourceRoom = null;

            // The test itself is excluded, so saving an unchanged existing test is not taken as a
            // duplicate.
            var partitionExist = Partition.TestType == SuppTask.Facade
                ? project.Partitions.Any(p => p != Partition && p.ReceiverRoom == Partition.ReceiverRoom && p.TestType == Partition.TestType)
                : project.Partitions.Any(p => p != Partition && p.ReceiverRoom == Partition.ReceiverRoom && p.SourceRoom == Partition.SourceRoom && p.TestType == Partition.TestType);

            if (partitionExist)
            {
                var alertConfig = new AlertConfig
                {
                    Message = Partition.TestType == SuppTask.Facade ? this["DublicatePartitionErrorFacade"] :
                   this["DublicatePartitionError"],
                    Title = this["Error"],
                    OkText = this["OK"]
                };
                _userDialogs.Alert(alertConfig);
                return;
            }

            // A missing room counts as -1, so a non-facade test without both rooms, or with one
            // room used as both, is refused.
            if ((Partition.SourceRoom?.RoomID ?? -1) == (Partition.ReceiverRoom?.RoomID ?? -1) && Partition.TestType != SuppTask.Facade) //We need to prevent the UI from selecting the same room for source and receiver
            {
                var alertConfig = new AlertConfig
                {
                    Message = this["DublicateRoomError"],
                    Title = this["Error"],
                    OkText = this["OK"]
                };
                _userDialogs.Alert(alertConfig);

                // In edit mode, the type and rooms are reset to the project rooms that match the
                // snapshot by RoomID.
                if (IsEditing && _oldPartition != null)
                {
                    Partition.TestType = _oldPartition.TestType;
                    if (_oldPartition.SourceRoom != null)
                        Partition.SourceRoom = FindProjectRoom(_oldPartition.SourceRoom);
                    if (_oldPartition.ReceiverRoom != null)
                        Partition.ReceiverRoom = FindProjectRoom(_oldPartition.ReceiverRoom);
                }

                return;
            }

            //Standard rules broken
            //no sharing of data (u1) between partitions
            if (((int)_projectService.CurrentProject.AppSetup.ReUseL1 == 0 && (_projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO16283
                || _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO10140
                || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2019)) && Partition.TestType != SuppTask.Facade)
            {
                // Alert does not wait for the user: execution goes on to the close below, and the
                // dialog's action also calls CloseViewAsync with the test.
                if (_projectService.CurrentProject.PartitionsWithSameSourceRoom(Partition).Count() > 1)
                {
                    var config = new AlertConfig
                    {
                        Title = this["Warning"],
                        Message = string.Format(this["StandardRulesBrokenText"], Partition.SourceRoom),
                        OkText = this["OK"],
                        OnAction = async () =>
                        {
                            await CloseViewAsync(Partition).ConfigureAwait(false);
                        }
                    };
                    _userDialogs?.Alert(config);
                }
            }

            // With true, a created room is also kept when this test, not yet in the project list,
            // uses it.
            CleanUpNewRoom(true);
            await CloseViewAsync(Partition).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies back name, volume, description, floor and floor area from the snapshot taken in
        /// Prepare. Reuse and measurement flags are not restored. Rooms are
        /// matched by RoomID, and snapshot rooms missing from the project are skipped. _oldRooms is
        /// set in both Prepare methods.
        /// </summary>
        private void CancelAllRoomChanges()
        {
            foreach (var oldroom in _oldRooms)
            {
                var origRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(c => c.RoomID == oldroom.RoomID);
                if (origRoom != null)
                {
                    origRoom.Volume = oldroom.Volume;
                    origRoom.Description = oldroom.Description;
                    origRoom.Floor = oldroom.Floor;
                    origRoom.FloorArea = oldroom.FloorArea;
                    origRoom.Name = oldroom.Name;
                }
            }
        }

        /// <summary>
        /// Decides whether the room AddNewRoom created survives; nothing happens when no room was
        /// created. For non-facade types the room is kept if any project test uses it as receiver
        /// or source, while for facade types only use as receiver counts. With partitionCreated,
        /// this test's own rooms count as well. The name is cleared afterwards, so a second call
        /// does nothing.
        /// </summary>
        public void CleanUpNewRoom(bool partitionCreated)
        {
            if (_initialCreatedRoomName == null)
                return;

            bool removeRoom = false;
            // SelectedTestType, not Partition.TestType, chooses the rule that applies.
            if (SelectedTestType != SuppTask.Facade)
            {
                removeRoom = _projectService.CurrentProject.Partitions.Any(x => x.ReceiverRoom?.Name == _initialCreatedRoomName || x.SourceRoom?.Name == _initialCreatedRoomName);

                if (partitionCreated && !removeRoom)
                    if (Partition.ReceiverRoom?.Name == _initialCreatedRoomName ||
                        Partition.SourceRoom?.Name == _initialCreatedRoomName)
                        removeRoom = true;
            }
            else
            {
                removeRoom = _projectService.CurrentProject.Partitions.Any(x => x.ReceiverRoom?.Name == _initialCreatedRoomName);

                if (partitionCreated && !removeRoom)
                    if (Partition.ReceiverRoom?.Name == _initialCreatedRoomName)
                        removeRoom = true;
            }

            // The room is kept when removeRoom is true and removed otherwise. A renamed room is
            // not found by the name captured at creation and stays in place.
            if (!removeRoom)
            {
                var createdRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name == _initialCreatedRoomName);
                if (createdRoom != null)
                    _projectService.CurrentProject.Rooms.Remove(createdRoom);
            }

            _initialCreatedRoomName = null;
        }

        /// <summary>
        /// Name of the room AddNewRoom created on this screen, or null; CleanUpNewRoom looks the
        /// room up by this name.
        /// </summary>
        private string _initialCreatedRoomName;

        /// <summary>
        /// Each command is created on first access and reused afterwards.
        /// </summary>
        public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync));
        /// <summary>
        /// Cancel closes with a null result, which triggers the rollback in CloseViewAsync.
        /// </summary>
        public IMvxAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(async () => await CloseViewAsync(null).ConfigureAwait(false)));
        /// <summary>
        /// OK goes through CheckAndClose, which may keep the screen open after an error.
        /// </summary>
        public IMvxAsyncCommand OkCommand => _okCommand ?? (_okCommand = new MvxAsyncCommand(async () => await CheckAndClose().ConfigureAwait(true)));

        private IMvxAsyncCommand<TextValue> _EditValueCommand;
        private IMvxAsyncCommand _cancelCommand;
        private IMvxAsyncCommand _okCommand;
    }
}
