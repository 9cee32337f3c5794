/*
 * Edits one room through a list of TextValue rows. Each row holds the text shown to the user, a
 * GetValue callback that opens an editor or selector view and awaits its result, and a SetValue
 * callback that writes that result into Room. Prepare(Room) edits an existing room, while the
 * parameterless Prepare builds a new room from the next free room id. EditValueAsync runs
 * GetValue, passes a non-null result to SetValue, and then rebuilds every row so the texts match
 * the room. When the view disappears and no editor is open, it closes with Room as its result.
 * Turning the background or SPC measurement off is refused while matching measurements exist;
 * otherwise the matching partition is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// One editable row. GetValue receives the row itself and returns the raw editor result, a
    /// string or, for the reuse row, a Room. SetValue receives that result. Values holds the
    /// choices for selector rows, with index 0 meaning yes.
    /// </summary>
    public class TextValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Type ValueType { get; set; }
        public Action<object> SetValue { get; set; }
        public Func<TextValue, Task<object>> GetValue { get; set; }
        public bool Disabled { get; set; }
        public List<string> Values { get; set; }
        public string Description { get; set; }
    }

    public class RoomSettingsViewModel : BaseViewModel<Room, Room>
    {
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly ISettings _settings;
        private readonly IBKUserDialogs _userDialogs;

        /// <summary>
        /// InitializeList replaces the whole collection rather than editing it, so the setter is
        /// private and the change is raised by hand.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new MvxObservableCollection<TextValue>();
        private Room _room;
        public Room Room
        {
            get => _room;
            set => SetProperty(ref _room, value);
        }

        private bool _isEditing;
        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        private IMvxAsyncCommand<TextValue> _editValueCommand;
        public IMvxAsyncCommand<TextValue> EditValueCommand => _editValueCommand ??= new MvxAsyncCommand<TextValue>(EditValueAsync);

        public RoomSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, ISettings settings, IBKUserDialogs userDialogs)
            : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _settings = settings;
            _userDialogs = userDialogs;
          
        }

       

        /// <summary>
        /// A null parameter returns before anything is set. IsEditing marks an existing room, whose
        /// description then becomes the title.
        /// </summary>
        public override void Prepare(Room parameter)
        {
            if (parameter == null)
                return;

            Room = parameter;
            InitializeList();
            IsEditing = true;
            UpdateTitle();
        }

        public override void Prepare()
        {
            // Only this Prepare reads the setting, and MetricImperialUnitConversion and the volume
            // validator both use the flag.
            _useImperialUnits = _settings.GetValue("UseImperialUnits", false);
            // The id is derived from the names of the project's rooms. The new room's Name is that
            // id, and its Description is the localized "Room" followed by the id.
            var newRoomId = GeneralHelper.GetNextRoomId(_projectService.CurrentProject.Rooms.Select(p => p.Name));
            Room = new Room { Description = this["Room"] + " " + newRoomId, Name = newRoomId };
            Name = this["NewRoom"];
            InitializeList();
            IsEditing = false;
        }

        /// <summary>
        /// A new room keeps the "NewRoom" title, and only an edited room's title follows its
        /// description.
        /// </summary>
        private void UpdateTitle()
        {
            if (IsEditing)
                Name = Room?.Description ?? "";
        }

        /// <summary>
        /// Each row's Value is a string taken from Room when the list is built, so the list has to
        /// be rebuilt after every change to stay current.
        /// </summary>
        private void InitializeList()
        {
            var observableCollection = new MvxObservableCollection<TextValue>();

            var tempList = new List<TextValue>
            {
                new TextValue
                {
                    // The name editor validates input: blank text and any name already used by a
                    // room in the current project give an error message, and an empty string means
                    // the input is accepted.
                    Name = this["Name"],
                    Value = Room.Name,
                    ValueType = typeof(string),
                    SetValue = (value) => Room.Name = value.ToString(),
                    GetValue = async (value) => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                                                                new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomNameDescription"], input =>
                                                                    {
                                                                        if (string.IsNullOrWhiteSpace(input))
                                                                            return this["InputCannotBeEmpty"];
                                               
                                                                        else if (_projectService.CurrentProject.Rooms.Select(p => p.Name).Contains(input))
                                                                            return this["NameAlreadyExists"];
                                                                        else return "";
                                                                    })).ConfigureAwait(false),
                },
                new TextValue
                {
                    Name = this["Description"],
                    Value = Room.Description,
                    ValueType = typeof(string),
                    SetValue = (value) => Room.Description = value.ToString(),
                    GetValue = async (value) => await _navigationService
                        .Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomDescriptionDescription"])).ConfigureAwait(false),
                },
                new TextValue
                {
                    Name = this["FloorLevel"],
                    Value = Room.Floor.ToString(),
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // Text that is not a whole number leaves Floor unchanged.
                        if (int.TryParse(value?.ToString(), out var res)) Room.Floor = res;
                    },
                    GetValue = async (value) => await _navigationService
                        .Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, this["RoomFloorLevelDescription"], input =>
                                {
                                    // The validator blocks the editor from returning text that
                                    // int.TryParse cannot read.
                                    if (!int.TryParse(input, out var res))
                                        return this["NotAValidWholeNumber"];
                                    else return "";
                                })).ConfigureAwait(false),
                },
                new TextValue
                {
                    Name = this["RoomVolume"],
                    Value = float.IsNaN(Room.Volume)? "---" : MetricImperialUnitConversion(Room.Volume).ToString("f2"),
                    ValueType = typeof(float),
                    SetValue = (value) =>
                    {
                        // The entered text is turned into a float by GeneralHelper.GetProduct, in
                        // the units shown to the user.
                        var convertedVolume = GeneralHelper.GetProduct(value.ToString());
                        // Stored in metric. With imperial units on, an entry of 353.14667 becomes
                        // 353.14667 / 35.314667 = 10.
                        Room.Volume = MetricImperialUnitConversion(convertedVolume, true);
                        // Each time the volume is set, the project's MeasurementPlan is rebuilt
                        // from the project and its AppSetup, and the calculated averages are
                        // loaded again.
                        _projectService.CurrentProject.AppSetup.MeasurementPlan = new MeasurementPlan(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup);
                        PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                    },
                    GetValue = async (value) =>
                    {
                        // A NaN volume is shown as "---", so the editor starts empty. Otherwise it
                        // starts with the converted volume unformatted rather than the two-decimal
                        // display text. An empty input passes validation, and any other input must
                        // satisfy Room.ValidateVolume in the current units.
                        var originalValue = value.Value == "---"? "" : MetricImperialUnitConversion(Room.Volume).ToString();
                        return await _navigationService
                        .Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                                                        new TextEditorViewModelParameter(originalValue , 
                                                                                         value.ValueType, 
                                                                                         value.Name, 
                                                                                         this["RoomVolumeDescription"], 
                                                                                         input => string.IsNullOrEmpty(input)? "" :
                                                                                         Models.Room.ValidateVolume(GeneralHelper.GetProduct(input), _useImperialUnits) ? "" : Models.Room.ErrorMessage(_useImperialUnits))).ConfigureAwait(false);
                    },
                },
                new TextValue
                {
                    Name = this["ReuseFromRoom"],
                    Value = Room.ReuseFrom >= 0 ? (_projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == Room.ReuseFrom)?.Name ?? this["None"]): this["None"],
                    ValueType = typeof(Room),
                    SetValue = (value) =>
                    {
                        
                        // The "None" entry from GetOtherRooms has RoomID -1, so choosing it sets
                        // ReuseFrom to -1, which the row displays as None.
                        if (value is Room room) Room.ReuseFrom = room.RoomID;
                    },
                    GetValue = async (value) =>
                    {
                        // The current reuse source is preselected. With ReuseFrom at -1, the
                        // "None" entry is the one that matches.
                        var rooms = GetOtherRooms(Room);
                        var room = rooms.FirstOrDefault(x => x.RoomID == Room.ReuseFrom);
                        return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(new RoomSelectorViewModelPrepare
                        {
                            Rooms = rooms,
                            SelectedRoom = room,
                            Title = this["Room"],
                            Description = this["ReuseFromRoomDescription"]
                        }).ConfigureAwait(false);
                    },
                },
                new TextValue
                {
                    Name = this["RoomBckMeasurement"],
                    ValueType = typeof(string),
                    Values = new List<string>
                        {
                            this["Yes"],
                            this["No"],
                        },
                    Value = Room.RoomBckMeasuremet ? this["Yes"] : this["No"],
                    SetValue = (value) =>
                    {
                        // The yes/no choice is found by its position in this row's Values, and the
                        // row is looked up by its localized name.
                        if (value is string v)
                        {
                            var isYes = TextValues
                                    .First(t => t.Name == this["RoomBckMeasurement"])
                                    .Values.IndexOf(v) == 0;

                            // Switching from yes to no is refused if any background measurement in
                            // the metadata has this room as receiver. The alert is then shown and
                            // the flag stays as it is.
                            if (Room.RoomBckMeasuremet && !isYes
                                    && _projectService.CurrentProject.MeasurementsMetadata.Any(x => x.Function == SuppFunc.RoomBackground && x.ReceiverRoomID == Room.RoomID))
                            {
                                var alert = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurements"],
                                    OkText = this["OK"]
                                };
                                // No alert is shown when no dialog service was injected.
                                _userDialogs?.Alert(alert);

                            }
                            else
                            {
                                // With no measurements in the way, switching off also removes the
                                // background partition whose receiver is this room, if one exists.
                                if (Room.RoomBckMeasuremet && !isYes)
                                {
                                    
                                    var partition = _projectService.CurrentProject.Partitions
                                            .FirstOrDefault(x => x.TestType == SuppTask.RoomBckMeasurement && x.ReceiverRoom.RoomID == Room.RoomID);
                                    if (partition is { })
                                    {
                                        // Checked before removal, because after Remove the
                                        // comparison can no longer tell.
                                        var currentIsPartition = _projectService.CurrentProject.CurrentPartition == partition;
                                        _projectService.CurrentProject.Partitions.Remove(partition);                

                                        // Calculation files are matched by a name containing
                                        // "calculations" plus the partition id and ".peltavel".
                                        _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                                        if (currentIsPartition)
                                        {
                                            // A new current partition is picked from a different
                                            // test type. First throws if no such partition
                                            // remains.
                                            var np = _projectService.CurrentProject.Partitions.First(x => x.TestType != SuppTask.RoomBckMeasurement); 
                                            _projectService.CurrentProject.SetRoomsAndTestType(np.SourceRoom, np.ReceiverRoom, np.TestType, false);
                                        }

                                    }
                                }
                                // Reached when turning the flag on, or off with no blocking
                                // measurements.
                                Room.RoomBckMeasuremet = isYes;
                            }
                        }
                    },
                    GetValue = async (value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                                                                new StringSelectorViewModelPrepare
                                                                {
                                                                    Strings = value.Values,
                                                                    SelectedString = value.Value,
                                                                    Title = value.Name,
                                                                    Description = this["BckNoiseDescription"]
                                                                }).ConfigureAwait(false),
                },
                     new TextValue
                {
                    Name = this["RoomSPCMeasurement"],
                    ValueType = typeof(string),
                    Values = new List<string>
                        {
                            this["Yes"],
                            this["No"],
                        },
                    Value =  Room.RoomSPCMeasurement ? this["Yes"] : this["No"],
                    SetValue = (value) =>
                    {
                        // Same scheme as the background row, but for SPC, with this room as
                        // source.
                        if (value is string v)
                        {
                            var isYes = TextValues
                                    .First(t => t.Name == this["RoomSPCMeasurement"])
                                    .Values.IndexOf(v) == 0;

                            // Switching off is blocked by any Ls, Lr, Lb or SPCResult measurement
                            // whose source room is this room.
                            if (Room.RoomSPCMeasurement && !isYes
                                && _projectService.CurrentProject.MeasurementsMetadata.Any(x => (x.Function == SuppFunc.Ls ||
                                                                                               x.Function == SuppFunc.Lr ||
                                                                                               x.Function == SuppFunc.Lb ||
                                                                                               x.Function == SuppFunc.SPCResult) &&
                                                                                               x.SourceRoomID == Room.RoomID))
                            {
                                var alert = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurements"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(alert);

                            }
                            else
                            {
                                if (Room.RoomSPCMeasurement && !isYes)
                                {
                                    // The SPC partition is matched by test type and by this room
                                    // as its source room.
                                    var partition = _projectService.CurrentProject.Partitions
                                            .FirstOrDefault(x => x.TestType == SuppTask.SPC && x.SourceRoom.RoomID == Room.RoomID);
                                    if (partition is { })
                                    {
                                        var currentIsPartition = _projectService.CurrentProject.CurrentPartition == partition;
                                      
                                        _projectService.CurrentProject.Partitions.Remove(partition);        
                                        _projectService.CurrentProject.PartitionCalculationsFiles.RemoveWhere(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
                                        if (currentIsPartition)
                                        {
                                            // The replacement current partition must have a test
                                            // type other than SPC. First throws if none is left.
                                            var np = _projectService.CurrentProject.Partitions.First(x => x.TestType != SuppTask.SPC);
                                            _projectService.CurrentProject.SetRoomsAndTestType(np.SourceRoom, np.ReceiverRoom, np.TestType, false);
                                        }
                                    }
                                    
                                }
                                // Reached when turning the flag on, or off with no blocking
                                // measurements.
                                Room.RoomSPCMeasurement = isYes;
                            }
                        }
                    },
                    GetValue = async (value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                                                                new StringSelectorViewModelPrepare
                                                                {
                                                                    Strings = value.Values,
                                                                    SelectedString = value.Value,
                                                                    Title = value.Name,
                                                                    Description = this["RoomSPCMeasurementDescription"]
                                                                }).ConfigureAwait(false),
                },
            };

            observableCollection.AddRange(tempList);
            // Assigned only after all rows are built, so bound views get the finished list in one
            // notification.
            TextValues = observableCollection;
            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// The list starts with a "None" entry carrying RoomID -1, followed by every other room in
        /// the project. The room itself is left out, so it cannot be chosen to reuse from itself.
        /// </summary>
        private IList<Room> GetOtherRooms(Room thisRoom)
        {
            var list = new List<Room>();
            list.Add(new Room { Name = this["None"], RoomID = -1 });
            list.AddRange(_projectService.CurrentProject.Rooms.Where(x => x.RoomID != thisRoom.RoomID));
            return list;
        }

        /// <summary>
        /// ViewDisappearing also fires when a value editor opens on top of this view. The flag
        /// stops the settings view from closing itself in that case.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (!_isEditingValue)
                Task.Run(CloseViewAsync);
        }

        private async Task CloseViewAsync()
        {
            // Both new and edited rooms are returned this way, and CreateRoomAsync in the selector
            // adds any non-null result to the project.
            await _navigationService.Close(this, Room).ConfigureAwait(false);
        }

        private bool _isEditingValue = false;
        private bool _useImperialUnits = false;

		/// <summary>
		/// The flag is set for as long as the editor is open. A null result, such as an editor
		/// dismissed without a value, changes nothing. Otherwise the value is applied, then the
		/// title is updated, then the rows are rebuilt.
		/// </summary>
		private async Task EditValueAsync(TextValue value)
        {
            _isEditingValue = true;
            var result = await value.GetValue(value).ConfigureAwait(false);
            _isEditingValue = false;

            if (result is null)
                return;

            value.SetValue(result);
            UpdateTitle();
            InitializeList();
        }

        /// <summary>
        /// 35.314667 is the number of cubic feet in one cubic metre. With imperial units on, 10
        /// becomes 353.14667 for display, and convertToMetric reverses this. NaN, or metric mode,
        /// returns the value unchanged.
        /// </summary>
        private float MetricImperialUnitConversion(float value, bool convertToMetric = false)
        {
            if (_useImperialUnits && float.IsNaN(value) == false)
            {
                if (convertToMetric == false)
                {
                    return value * 35.314667f;
                }
                else
                {
                    return value / 35.314667f;
                }
            }
            else
            {
                return value;
            }            
        }
    }
}
