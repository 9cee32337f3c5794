/*
 * Steps through a batch of imported measurements one at a time, so the user can assign metadata to
 * each: rooms, test type, function, source, position, decay and serial band. Prepare selects the
 * first measurement, and InitializeList rebuilds the TextValues rows from it and the current
 * project setup. Each row pairs a GetValue, which opens a selector, with a SetValue, which
 * validates the choice and writes it into the Measurement. GetFirstSuitablePosition and the
 * GetAvailable helpers match the project's measurement plan against stored metadata and against
 * measurements already accepted in this session, and from that they propose or offer free slots.
 * The OK command runs CheckForConsistency and then DoNextOrAcceptAsync, which appends to
 * DefinedMeasurements and advances; after the last measurement the view closes and returns
 * DefinedMeasurements.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using MvvmCross.Navigation;
using System;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Ba.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using Enumerations = DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// ViewModel for editing the metadata of imported measurements
    /// </summary>
    public class MetadataEditorViewModel : BaseViewModel<List<Measurement>, List<Measurement>>
    {
        /// <summary>
        /// Holds the injected navigation service after an as-cast to BKNavigationService, so it is
        /// null if the container supplies another implementation. Every selector navigation and the
        /// final close go through this field.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs _userDialogs;
        /// <summary>
        /// The whole batch handed to Prepare. Its order sets the order in which measurements are
        /// edited, and DoNextOrAcceptAsync finds the current position in it with IndexOf.
        /// </summary>
        private List<Measurement> _measurements;
        /// <summary>
        /// The measurement being edited. Assigning through the Measurement property recomputes
        /// level and bandwidth, while SetMeasurement writes this field directly.
        /// </summary>
        private Measurement _measurement;
        /// <summary>
        /// NoOfFractions from the axis configuration of the first spectrum entry, or 0 when that is
        /// absent. Elsewhere the code compares it with 1 and 3 to tell full-octave from
        /// third-octave data.
        /// </summary>
        private int _bandWidth;
        /// <summary>
        /// The level at the 1 kHz band taken from the spectrum, or float.MinValue when it cannot be
        /// read. That sentinel is shown as "--- dB".
        /// </summary>
        private float _level;
        private string _nextText;
        private bool _isEditing;
        private IMvxAsyncCommand<TextValue> _EditValueCommand;
        private string _warning;
        /// <summary>
        /// Set on each InitializeList from the first item of GetFirstSuitablePosition. When true,
        /// the source, position, decay and serial band rows refuse edits, and CheckForConsistency
        /// reports the measurement as not acceptable.
        /// </summary>
        private bool _everythingMeasured;
        /// <summary>
        /// Measurements accepted in this session. It is the result passed back on close, and it
        /// also marks plan slots as taken, so two imported measurements are not proposed for the
        /// same slot.
        /// </summary>
        private List<Measurement> _definedMeasurements = new List<Measurement>();
        private bool _isFromEdit = false;
        public List<Measurement> Measurements
        {
            get => _measurements;
            set => SetProperty(ref _measurements, value);
        }

        public List<Measurement> DefinedMeasurements
        {
            get => _definedMeasurements;
            set => SetProperty(ref _definedMeasurements, value);
        }

        public Measurement Measurement
        {
            get => _measurement;
            set
            {
                // Setting through the property runs SetLevel with firstTime true, so the function
                // may be picked automatically from the level. SetMeasurement instead lets the
                // caller decide.
                SetProperty(ref _measurement, value);
                SetLevel(true);
                SetBandWidth();
            }
        }

        /// <summary>
        /// Reads the level from the last entry of the first spectrum buffer value, at index
        /// OffsetDisplay + IndexOf1000Hz. The count check guards the index: with OffsetDisplay 2
        /// and IndexOf1000Hz 10 the index is 12, so at least 13 values are needed. A null or empty
        /// buffer, a null last entry, a missing partition or too few values all give
        /// float.MinValue.
        /// </summary>
        private void SetLevel(bool firstTime)
        {
            if (Measurement.SpectrumBuffer != null && Measurement.SpectrumBuffer.Count > 0 &&
                Measurement.SpectrumBuffer.First().Value?.LastOrDefault() != null &&
                Measurement.Partition != null &&
                Measurement.SpectrumBuffer.First().Value.Last().Values.Count() > Measurement.Partition.FrequencyRange.OffsetDisplay + Measurement.Partition.FrequencyRange.IndexOf1000Hz)
                Level = Measurement.SpectrumBuffer.First().Value.Last().Values[Measurement.Partition.FrequencyRange.OffsetDisplay + Measurement.Partition.FrequencyRange.IndexOf1000Hz];
            else
                Level = float.MinValue;
            // The function is auto-assigned only on first use, and only when the metadata is not
            // well defined and no function was chosen before. Reverberation mode gives T2.
            // Otherwise a level below 50 gives B2, below 80 gives L2, and anything else gives L1.
            // For example, 65 dB gives L2, and an unreadable level (float.MinValue) gives B2.
            if (firstTime)
            {
                if (!Measurement.AreMetadataWellDefined && !Measurement.FunctionWasDefined)
                {
                    if (Measurement.ReverberationTimeMode)
                        Measurement.Function = BACalculation.SuppFunc.T2;
                    else if (Level < 50)
                        Measurement.Function = BACalculation.SuppFunc.B2;
                    else if (Level < 80)
                        Measurement.Function = BACalculation.SuppFunc.L2;
                    else
                        Measurement.Function = BACalculation.SuppFunc.L1;
                }
            }
        }

        /// <summary>
        /// Used when a caller switches the measurement directly. It assigns the field without a
        /// property-change notification, and firstTime decides whether a function is auto-picked.
        /// Resetting Warning to null shows no alert, because the Warning setter only alerts on
        /// non-empty text.
        /// </summary>
        public void SetMeasurement(Measurement measurement, bool firstTime)
        {
            _measurement = measurement;
            SetBandWidth();
            SetLevel(firstTime);
            InitializeList();
            Warning = null;
        }

        /// <summary>
        /// When SpectrumBuffer is null, BandWidth keeps its previous value. An empty buffer gives a
        /// default pair whose Key is null, so BandWidth becomes 0.
        /// </summary>
        private void SetBandWidth()
        {
            if (Measurement.SpectrumBuffer != null)
            {
                var pc = Measurement.SpectrumBuffer.FirstOrDefault().Key;
                if (pc?.AxisConfiguration != null)
                    BandWidth = pc.AxisConfiguration.NoOfFractions;
                else
                    BandWidth = 0;
            }
        }

        public int BandWidth
        {
            get => _bandWidth;
            set
            {
                SetProperty(ref _bandWidth, value);
            }
        }

        public virtual float Level
        {
            get => _level;
            set => SetProperty(ref _level, value);
        }

        public virtual string NextText
        {
            get => _nextText;
            set
            {
                SetProperty(ref _nextText, value);
            }
        }

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        public bool IsFromEdit { get => _isFromEdit; set => SetProperty(ref _isFromEdit, value);}
        

        /// <summary>
        /// Created lazily and shared by every row. The row itself is the command parameter, so
        /// EditValueAsync knows which GetValue and SetValue to run.
        /// </summary>
        public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync));

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="textProvider"></param>
        /// <param name="projectService"></param>
        /// <param name="navigationService"></param>
        public
            MetadataEditorViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            // TryResolve leaves _userDialogs null when no IBKUserDialogs is registered. The
            // Warning setter guards with ?., so alerts are then skipped.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        /// <summary>
        /// Replaced as a whole on every InitializeList rather than changed in place. Its setter is
        /// private and raises no notification, so InitializeList raises PropertyChanged itself.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new MvxObservableCollection<TextValue>();

        /// <summary>
        /// The code for Prepare([from whom we navigate to this page])
        /// - see the IMvxNavigationService for details on how we can navigate here.
        /// </summary>
        /// <param name="measurements"></param>
        public override void Prepare(List<Measurement> measurements)
        {
            // A null list leaves the view model unprepared. Measurement then stays null, and
            // InitializeList returns at once.
            if (measurements == null)
                return;
            Measurements = measurements;
            // Assigning through the property auto-picks the function from the level before the
            // rows are built.
            Measurement = measurements[0];
            // The title shows the position as "1 of N". DoNextOrAcceptAsync later formats it with
            // the 1-based index of each following measurement.
            Name = string.Format(this["ImportingMeasurements"], "1", Measurements.Count);
            InitializeList();
            NextText = Measurements.Count == 1 ? this["Done"] : this["Next"];
            // Starts with a fresh list, so nothing from an earlier use of this view model counts
            // as already defined.
            DefinedMeasurements = new List<Measurement>();
        }

        /// <summary>
        /// Nothing to prepare
        /// </summary>
        public override void Prepare()
        {
        }

        /// <summary>
        /// Creates a room whose Name is the next ID that GeneralHelper derives from the existing
        /// room names, with a description of the localized word "Room" plus that ID. The room is
        /// added to the current project's Rooms before it is returned.
        /// </summary>
        private Room AddNewRoom()
        {
            var roomNumber = GeneralHelper.GetNextRoomId(_projectService.CurrentProject.Rooms.Select(p => p.Name));
            var r = new Room
            {
                Description = this["Room"] + " " + roomNumber,
                Name = roomNumber
            };

            _projectService.CurrentProject.Rooms.Add(r);
            return r;
        }

        /// <summary>
        /// Splits a comma-separated order setting and parses each token as a SuppFunc, then maps it
        /// to its localized name, keeping the setting's order. For example, "B2,L1" yields the
        /// localized names of B2 and L1, in that order. A token that is not a SuppFunc name makes
        /// Enum.Parse throw.
        /// </summary>
        private List<string> CreateFunctionList(string measurementOrder)
        {
            var list = new List<string>();
            var splitted = measurementOrder.Split(',');
            foreach (var function in splitted)
            {
                var functionClean = function.StartsWith(" ") ? function.Substring(1) : function;
                var funcType = (BACalculation.SuppFunc)Enum.Parse(typeof(BACalculation.SuppFunc), function);
                var functionLocal = funcType.GetLocalFunctionName();
                list.Add(functionLocal);
            }

            return list;
        }

        /// <summary>
        /// Reverse lookup from a localized function name to SuppFunc. It tries the integer values 0
        /// through 15, then RoomBackground, then 20 through 22, and returns B2 when no name
        /// matches. The first match wins, so if two members shared a localized name, the
        /// lower-numbered one would be returned.
        /// </summary>
        private BACalculation.SuppFunc GetFunctionTypeFromName(string localName)
        {
            for (int i = 0; i < 16; i++)
                if (((BACalculation.SuppFunc)i).GetLocalFunctionName() == localName)
                    return (BACalculation.SuppFunc)i;
            if (BACalculation.SuppFunc.RoomBackground.GetLocalFunctionName() == localName)
                return BACalculation.SuppFunc.RoomBackground;
            for (int i = 20; i <= 22; i++)
                if (((BACalculation.SuppFunc)i).GetLocalFunctionName() == localName)
                    return (BACalculation.SuppFunc)i;
            return BACalculation.SuppFunc.B2;
        }

        /// <summary>
        /// Localized function names allowed for the current test type. InitializeList and the
        /// TestType SetValue reassign it, and the MeasurementType row uses it as its choices.
        /// </summary>
        public List<string> Functions { get; set; }

        /// <summary>
        /// The backing field is written without a change notification. Every non-empty assignment
        /// shows an alert, even if the text equals the previous warning, so setting a message is
        /// how the row validators report a refused choice.
        /// </summary>
        public string Warning
        {
            get => _warning;
            set
            {
                _warning = value;
                if (!string.IsNullOrEmpty(_warning))
                    _userDialogs?.Alert(_warning);
            }
        }

        /// <summary>
        /// Starts from ResultCalculations.TestTypeList and appends one more entry: the room
        /// background task when BandWidth is 1, and the SPC task otherwise. The TestType SetValue
        /// casts the index of the chosen string to SuppTask, and CheckForConsistency indexes this
        /// list with (int)TestType. So entry positions must follow SuppTask's numeric values.
        /// </summary>
        private List<string> _testTypeList
        {
            get
            {
                var testTypeList = ResultCalculations.TestTypeList;
                if (BandWidth == 1)
                    testTypeList.Add(this[BACalculation.SuppTask.RoomBckMeasurement.ToString()]);
                else
                    testTypeList.Add(this[BACalculation.SuppTask.SPC.ToString()]);
                return testTypeList;
            }
        }

        /// <summary>
        /// Joins the general and the background task descriptions with a line break, for the
        /// test-type selector page.
        /// </summary>
        private string _taskDescription => this["TaskDescription"] + "\n" + this["TaskDescriptionBck"];

        /// <summary>
        /// Room background measurements follow RoomBckplannedMeasurements; every other test type
        /// follows PlannedMeasurements. The result depends on the current Measurement, so it can
        /// change after a TestType edit.
        /// </summary>
        private bool IsPlanned =>
            (Measurement.TestType != BACalculation.SuppTask.RoomBckMeasurement &&
             _projectService.CurrentProject.AppSetup.PlannedMeasurements) || (Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement &&
                                                                              _projectService.CurrentProject.AppSetup.RoomBckplannedMeasurements);
        /// <summary>
        /// Resolved once, when the type is first used, from the DeviceInfo plugin; a Desktop device
        /// counts as true. GetFirstSuitablePosition skips linked-function metadata when this is
        /// true.
        /// </summary>
        private static bool IsWindows = Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.DeviceInfo.IDeviceInfo>().DeviceType == Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop;
        /// <summary>
        /// Rebuilds every row from the current Measurement, and runs after Prepare, each edit and
        /// each step. Functions is computed first because the MeasurementType row reads it. The
        /// last four rows must stay source number, position, decay and serial band, in that order,
        /// because code further down addresses them as Count-4 through Count-1.
        /// </summary>
        private void InitializeList()
        {
            if (Measurement == null) return;
            // Chooses between the low-frequency and the normal measurement order for the project.
            bool isLF = ResultCalculation.UseLFProject(_projectService.CurrentProject);
            // Room background allows only its one function. SPC uses its own order, and every
            // other test type uses the LF or normal order picked above.
            if (Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement)
            {
                Functions = new List<string>
                {
                    BACalculation.SuppFunc.RoomBackground.GetLocalFunctionName()
                };
            }
            else
                Functions =
                    CreateFunctionList(Measurement.TestType == BACalculation.SuppTask.SPC? _projectService.CurrentProject.AppSetup.SPCMeasurementOrder:
                        isLF ? _projectService.CurrentProject.AppSetup.MeasurementOrderLF : _projectService.CurrentProject.AppSetup.MeasurementOrder);

            var values = new MvxObservableCollection<TextValue>();

            // The first six rows are display-only. Each SetValue is empty and each GetValue
            // returns null, so EditValueAsync stops before SetValue and nothing is rebuilt.
            values.AddRange(new[]
            {
                new TextValue
                {
                    // The time row shows the start time followed by the elapsed seconds formatted
                    // as h:mm:ss, so 3725 seconds appear as "1:02:05". The bandwidth row shows
                    // "---" for 0, full octaves for 1 and third octaves for any other value. The
                    // level row rounds with f0, so 63.6 becomes "64 dB".
                    Name = this["MeasurementNumber"],
                    Value = Measurement.MeasurementNumber.ToString(),
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["MeasurementDateTime"],
                    Value = Measurement.StartDateTimeOffset.DateTime.ToLongTimeString() + " (" +
                            TimeSpan.FromSeconds(Measurement.ElapsedTime).ToString("h\\:mm\\:ss") + ")",
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["MeasurementBandwidth"],
                    Value = BandWidth == 0 ? "---" : BandWidth == 1 ? GetText("FullOctavesContextMenu") : GetText("ThirdOctavesContextMenu"),
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["ReverberationTimeMode"],
                    Value = Measurement.ReverberationTimeMode ? this["Yes"] : this["No"],
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["MeasuredLevel1Khz"],
                    Value = Level == Single.MinValue ? "--- dB" : Level.ToString("f0") + " dB",
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["Project"],
                    Value = string.IsNullOrEmpty(Measurement.OriginalProject) ? this["NotSet"] : Measurement.OriginalProject,
                    ValueType = typeof(string),
                    Disabled = true,
                    SetValue = value =>
                    {
                    },
                    GetValue = async (TextValue value) => null
                },
                new TextValue
                {
                    Name = this["SourceRoom"],
                    Value = Measurement.SourceRoom?.Name ?? "",
                    Disabled = Measurement.TestType == BACalculation.SuppTask.Facade || Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement,
                    ValueType = typeof(Room),
                    SetValue = value =>
                    {
                        // Only a Room result is accepted. Facade and room background tests keep no
                        // source room, so a choice there produces a warning instead, matching the
                        // row's Disabled flag.
                        if (value is Room s)
                        {
                            if (Measurement.TestType == BACalculation.SuppTask.Facade || Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement)
                            {
                                Warning = GetText("NoSourceRoomInFacade");
                            }
                            else
                                Measurement.SourceRoom = s;
                        }
                    },
                    GetValue = async (TextValue value) =>
                    {
                        // Opens the room selector on the project's rooms with the current source
                        // room preselected. A null result ends the edit in EditValueAsync.
                        return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                            new RoomSelectorViewModelPrepare
                            {
                                Rooms = _projectService.CurrentProject.Rooms,
                                SelectedRoom = Measurement.SourceRoom,
                                Title = this["SourceRoom"],
                                Description = this["SourceRoomDescription"]
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["ReceivingRoom"],
                    Value = Measurement.ReceiverRoom?.Name ?? "",
                    ValueType = typeof(Room),
                    SetValue = value =>
                    {
                        if (value is Room s)
                        {
                            // The receiver is accepted without checks. A receiver equal to the
                            // source is caught later by isCrossTest in CheckForConsistency.
                            Measurement.ReceiverRoom = s;
                        }
                    },
                    GetValue = async (TextValue value) =>
                    {
                        return await _navigationService.Navigate<RoomSelectorViewModel, RoomSelectorViewModelPrepare, Room>(
                            new RoomSelectorViewModelPrepare
                            {
                                Rooms = _projectService.CurrentProject.Rooms,
                                SelectedRoom = Measurement.ReceiverRoom,
                                Title = this["ReceivingRoom"],
                                Description = this["ReceivingRoomDescription"]
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["TestType"],
                    Values = _testTypeList,
                    Value = this[Measurement.TestType.ToString()],
                    ValueType = typeof(BACalculation.SuppTask),
                    Description = _taskDescription,
                    SetValue = value =>
                    {
                        // Handles a chosen test-type string only when a project is open.
                        if (value is string s &&
                            _projectService.CurrentProject != null)
                        {
                            // Finds the chosen string's index among this row's Values (built from
                            // _testTypeList) and casts it to SuppTask. If the third entry is
                            // chosen, index 2 becomes (SuppTask)2.
                            var val = (BACalculation.SuppTask)TextValues.First((TextValue t) => t.Name == this["TestType"]).Values
                                .IndexOf(s);

                            // Refused combinations set a warning and leave TestType unchanged.
                            // Facade is refused under ISO10140. Room background is refused when
                            // BandWidth is 3, and SPC when BandWidth is 1.
                            if (val == BACalculation.SuppTask.Facade &&
                                _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140)
                            {
                                Warning = GetText("NotPossibleISO10140");
                            }
                            else if (val == BACalculation.SuppTask.RoomBckMeasurement && BandWidth == 3)
                            {
                                Warning = GetText("BckSettingLockedOctavesRequired");
                            }
                            else if (val == BACalculation.SuppTask.SPC && BandWidth == 1)
                            {
                                Warning = GetText("SPCSettingLockedOneThirdOctavesRequired");
                            }
                            else if (val != Measurement.TestType)
                            {
                                // Room and function adjustments run only when the type actually
                                // changes, so choosing the current type again has no effect.
                                Measurement.TestType = val;
                                switch (Measurement.TestType)
                                {
                                    case BACalculation.SuppTask.Facade:
                                    case BACalculation.SuppTask.RoomBckMeasurement:
                                        break;
                                    // Types that need two rooms get a source room when none is set
                                    // or when it equals the receiver. It is the first room whose
                                    // Name differs from the receiver's, else GetNextRoom, which
                                    // may add a new room to the project.
                                    default:
                                        if (Measurement.SourceRoom == null || Measurement.SourceRoom == Measurement.ReceiverRoom)
                                            Measurement.SourceRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.Name != Measurement.ReceiverRoom?.Name) ??
                                                                     GetNextRoom(_projectService.CurrentProject);
                                        break;
                                }

                                // Facade and room background drop the source room, and SPC drops
                                // the receiver room, so the metadata carries only the rooms that
                                // type uses.
                                if (Measurement.TestType == BACalculation.SuppTask.Facade || Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement)
                                    Measurement.SourceRoom = null;
                                if (Measurement.TestType == BACalculation.SuppTask.SPC)
                                    Measurement.ReceiverRoom = null;
                                if (Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement)
                                {
                                    // Room background also sets the project's CurrentFunction.
                                    // When planned and the plan has no RoomBackground steps yet,
                                    // it adds one step per microphone, all with source 1. With
                                    // RoomBckb2NoOfMic 3 that gives positions 1, 2 and 3.
                                    Functions = new List<string> { BACalculation.SuppFunc.RoomBackground.GetLocalFunctionName() };
                                    Measurement.Function = _projectService.CurrentProject.CurrentFunction = BACalculation.SuppFunc.RoomBackground;
                                    if (IsPlanned && !_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(Measurement.Function))
                                    {
                                        _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.Add(BACalculation.SuppFunc.RoomBackground, new List<MeasurementPlanStep>());
                                        for (int i = 1; i <= _projectService.CurrentProject.AppSetup.RoomBckb2NoOfMic; i++)
                                            _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[BACalculation.SuppFunc.RoomBackground].Add(new MeasurementPlanStep()
                                            {
                                                SourceNumber = 1,
                                                PositionNumber = i
                                            });
                                    }
                                }
                                else
                                {
                                    // For the other types the function list is rebuilt for the new
                                    // type, and the function resets to Ls for SPC or B2 otherwise.
                                    // The previous function may not exist in the new list.
                                    Functions = CreateFunctionList(val == BACalculation.SuppTask.SPC? _projectService.CurrentProject.AppSetup.SPCMeasurementOrder : 
                                        isLF ? _projectService.CurrentProject.AppSetup.MeasurementOrderLF : _projectService.CurrentProject.AppSetup.MeasurementOrder);
                                    Measurement.Function = val == BACalculation.SuppTask.SPC? BACalculation.SuppFunc.Ls: BACalculation.SuppFunc.B2;
                                }
                            }
                        }
                    },
                    GetValue = async (TextValue value) =>
                    {
                        // Opens the string selector with this row's current choices, selection,
                        // title and description. The chosen string, or null, goes back through
                        // EditValueAsync.
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementType"],
                    Values = Functions,
                    Value = Functions.Contains(Measurement.Function.GetLocalFunctionName()) ? Measurement.Function.GetLocalFunctionName() :
                        Measurement.TestType == BACalculation.SuppTask.SPC? BACalculation.SuppFunc.Ls.ToString() :
                            Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement ? BACalculation.SuppFunc.RoomBackground.ToString() : BACalculation.SuppFunc.B2.ToString(),
                    ValueType = typeof(BACalculation.SuppFunc),
                    Description = Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement ? this["BckMeasurementTypeDescription"] : this["MeasurementTypeDescription"],
                    SetValue = value =>
                    {
                        // Maps the localized name back with GetFunctionTypeFromName, then enforces
                        // that T2 goes with reverberation mode and only T2 does. For example,
                        // choosing L2 for a reverberation recording warns "NotLevel" and keeps the
                        // old function.
                        if (value is string s &&
                            _projectService.CurrentProject != null)
                        {
                            var val = GetFunctionTypeFromName(s);
                            if (val == BACalculation.SuppFunc.T2 &&
                                !Measurement.ReverberationTimeMode)
                            {
                                Warning = GetText("NotReverberation");
                            }
                            else if (val != BACalculation.SuppFunc.T2 &&
                                     Measurement.ReverberationTimeMode)
                            {
                                Warning = GetText("NotLevel");
                            }
                            else if (Measurement.Function != val)
                                Measurement.Function = val;
                        }
                    },
                    GetValue = async (TextValue value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["SourceNumber"],
                    ValueType = typeof(string),
                    Values = new List<string>(),
                    Disabled = Measurement.Function == BACalculation.SuppFunc.B2 || !IsPlanned || Measurement.Function == BACalculation.SuppFunc.LF_b2,
                    SetValue = value =>
                    {
                        // Checked in order: unplanned mode, a function that has no source (B2 and
                        // LF_b2), then a plan whose slots are all measured. Only then is the
                        // number after SourceNumberPrefix parsed. With a one-character prefix, a
                        // string of that prefix followed by 2 yields source 2.
                        if (value is string s)
                        {
                            if (!IsPlanned)
                            {
                                Warning = GetText("NotUsedForUnPlanned");
                            }
                            else if (Measurement.Function == BACalculation.SuppFunc.B2 || Measurement.Function == BACalculation.SuppFunc.LF_b2)
                            {
                                Warning = GetText("NoSourceForB2");
                            }
                            else if (_everythingMeasured)
                            {
                                Warning = string.Format(GetText("MeasurementExists"), Measurement.Function.GetLocalFunctionName());
                            }
                            else if (int.TryParse(s.Substring(this["SourceNumberPrefix"].Length), out var val))
                                Measurement.SourceNumber = val;
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false)
                },
                new TextValue
                {
                    Name = this["PositionNumber"],
                    ValueType = typeof(string),
                    Values = new List<string>(),
                    Disabled = !IsPlanned,
                    SetValue = value =>
                    {
                        // Position strings are the prefix, a space and the number. Removing the
                        // prefix leaves, for example, " 3", which int.TryParse accepts because its
                        // default style allows surrounding white space.
                        if (value is string s)
                        {
                            if (!IsPlanned)
                            {
                                Warning = GetText("NotUsedForUnPlanned");
                            }
                            else if (_everythingMeasured)
                            {
                                Warning = string.Format(GetText("MeasurementExists"), Measurement.Function.GetLocalFunctionName());
                            }
                            else if (int.TryParse(s.Substring(this["PositionPrefix"].Length), out var val))
                                Measurement.Position = val;
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false)
                },
                new TextValue
                {
                    Name = this["Decay"],
                    ValueType = typeof(string),
                    Values = new List<string>(),
                    Disabled = Measurement.Function != BACalculation.SuppFunc.T2 || _projectService.CurrentProject.AppSetup.Excitation == Enumerations.Excitation.Impulsive,
                    SetValue = value =>
                    {
                        // Decays are locked for impulsive excitation. Otherwise the number after
                        // the leading "#" is parsed, so "#2" gives decay 2.
                        if (value is string s)
                        {
                            if (_projectService.CurrentProject.AppSetup.Excitation == Enumerations.Excitation.Impulsive)
                            {
                                Warning = GetText("SettingLockedNotInterrupted");
                            }
                            else if (_everythingMeasured)
                            {
                                Warning = string.Format(GetText("MeasurementExists"), Measurement.Function.GetLocalFunctionName());
                            }
                            else if (int.TryParse(s.Substring("#".Length), out var val))
                                Measurement.DecayNumber = val;
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false)
                },
                new TextValue
                {
                    Name = this["SerialBand"],
                    ValueType = typeof(string),
                    Values = new List<string>(),
                    Disabled = Measurement.Function == BACalculation.SuppFunc.B2 || Measurement.Function == BACalculation.SuppFunc.LF_b2 ||
                               (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.LF_l1 ||
                                Measurement.Function == BACalculation.SuppFunc.L2 || Measurement.Function == BACalculation.SuppFunc.LF_l2) &&
                               _projectService.CurrentProject.AppSetup.MeasurementMode == Shared.Core.Enums.MeasurementMode.Parallel ||
                               (Measurement.Function == BACalculation.SuppFunc.T2 && _projectService.CurrentProject.AppSetup.MeasurementModeT2 ==
                                                                              Shared.Core.Enums.MeasurementMode.Parallel),
                    SetValue = value =>
                    {
                        if (value is string s)
                        {
                            // Reads this row's own Disabled flag from the current rows. It was set
                            // at construction from the function and the parallel-mode settings,
                            // and can also be set by the everything-measured branch.
                            if (TextValues.First((TextValue t) => t.Name == this["SerialBand"]).Disabled)
                            {
                                Warning = GetText("SettingLockedNotSerial");
                            }
                            else if (_everythingMeasured)
                            {
                                Warning = string.Format(GetText("MeasurementExists"), Measurement.Function.GetLocalFunctionName());
                            }
                            else
                                Measurement.SerialBand = _projectService.CurrentProject.AppSetup.GetSerialBand(s.Replace(" ", "").Replace("Hz", "").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, "."));
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                        new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false)
                },
            });
            // The new collection replaces the old one. The notification below then lets bound
            // views pick up the whole new row set.
            TextValues = values;

            this.RaisePropertyChanged(() => TextValues);

            // GetFirstSuitablePosition tries the measurement's current source, position, decay and
            // band first. A value chosen in the last edit therefore stays as long as it is still
            // free; otherwise it is replaced by the first free slot.
            var suitablePosition = GetFirstSuitablePosition();
            _everythingMeasured = suitablePosition.Item1;
            Measurement.SourceNumber = suitablePosition.Item2;
            Measurement.Position = suitablePosition.Item3;
            Measurement.DecayNumber = suitablePosition.Item4;
            Measurement.SerialBand = suitablePosition.Item5;
            
            // In planned mode the last four rows take their choices from the plan. Otherwise they
            // show fixed or count-based choices.
            if (IsPlanned)
            {
                // With every plan slot taken, each of the four rows is locked to the single
                // current value.
                if (_everythingMeasured)
                {
                    TextValues[TextValues.Count - 4].Values.Add($"{this["SourceNumberPrefix"]}{Measurement.SourceNumber}");
                    TextValues[TextValues.Count - 4].Value = TextValues[TextValues.Count - 4].Values[0];
                    TextValues[TextValues.Count - 4].Disabled = true;
                    TextValues[TextValues.Count - 3].Values.Add($"{this["PositionPrefix"]} {Measurement.Position}");
                    TextValues[TextValues.Count - 3].Value = TextValues[TextValues.Count - 3].Values[0];
                    TextValues[TextValues.Count - 3].Disabled = true;
                    TextValues[TextValues.Count - 2].Values.Add($"#{Measurement.DecayNumber}");
                    TextValues[TextValues.Count - 2].Value = TextValues[TextValues.Count - 2].Values[0];
                    TextValues[TextValues.Count - 2].Disabled = true;
                    TextValues[TextValues.Count - 1].Values.Add(_projectService.CurrentProject.AppSetup.GetSerialBandName(Measurement.SerialBand));
                    TextValues[TextValues.Count - 1].Value = TextValues[TextValues.Count - 1].Values[0];
                    TextValues[TextValues.Count - 1].Disabled = true;
                }
                else
                {
                    // With free slots, each list narrows by the choices above it: positions for
                    // the chosen source, decays for source and position, bands for all three. Room
                    // background shows NotUsed for the source.
                    TextValues[TextValues.Count - 4].Value = Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement? this["NotUsed"] : $"{this["SourceNumberPrefix"]}{Measurement.SourceNumber}";
                    TextValues[TextValues.Count - 4].Values = Measurement.TestType != BACalculation.SuppTask.RoomBckMeasurement ? GetAvailableSources() : new List<string>{this["NotUsed"]};
                    TextValues[TextValues.Count - 3].Values = GetAvailablePositions(Measurement.SourceNumber);
                    TextValues[TextValues.Count - 3].Value = $"{this["PositionPrefix"]} {Measurement.Position}";
                    TextValues[TextValues.Count - 2].Values = GetAvailableDecayNumbers(Measurement.SourceNumber, Measurement.Position);
                    TextValues[TextValues.Count - 2].Value = $"#{Measurement.DecayNumber}";
                    TextValues[TextValues.Count - 1].Values = GetAvailableSerialBands(Measurement.SourceNumber, Measurement.Position, Measurement.DecayNumber);
                    // A serial band that GetSerialBandName cannot name is shown as "All".
                    TextValues[TextValues.Count - 1].Value = _projectService.CurrentProject.AppSetup.GetSerialBandName(Measurement.SerialBand) ?? this["All"];
                }
            }
            else
            {
                // Unplanned measurements use no source number. Position offers only the current
                // value, decays come from the configured count, and room background offers only
                // its current band.
                TextValues[TextValues.Count - 4].Value = this["NotUsed"];
                TextValues[TextValues.Count - 4].Values.Add(TextValues[TextValues.Count - 4].Value);
                TextValues[TextValues.Count - 3].Value = $"{this["PositionPrefix"]} {Measurement.Position}";
                TextValues[TextValues.Count - 3].Values.Add(TextValues[TextValues.Count - 3].Value);
                TextValues[TextValues.Count - 2].Value = $"#{Measurement.DecayNumber}";
                TextValues[TextValues.Count - 2].Values = GetAvailableDecayNumbers(Measurement.SourceNumber, Measurement.Position);
                TextValues[TextValues.Count - 1].Value = _projectService.CurrentProject.AppSetup.GetSerialBandName(Measurement.SerialBand) ?? this["All"];
                TextValues[TextValues.Count - 1].Values = Measurement.TestType != BACalculation.SuppTask.RoomBckMeasurement ?
                    GetAvailableSerialBands(Measurement.SourceNumber, Measurement.Position, Measurement.DecayNumber) : new List<string> { TextValues[TextValues.Count - 1].Value };
            }

            // Runs last so it overrides both branches above. A disabled decay or serial band row
            // shows only NotUsed; after the everything-measured branch locks these rows, they too
            // end up showing NotUsed.
            if (TextValues.First((TextValue t) => t.Name == this["Decay"]).Disabled)
            {
                TextValues[TextValues.Count - 2].Value = this["NotUsed"];
                TextValues[TextValues.Count - 2].Values.Clear();
                TextValues[TextValues.Count - 2].Values.Add(TextValues[TextValues.Count - 2].Value);
            }
            if (TextValues.First((TextValue t) => t.Name == this["SerialBand"]).Disabled)
            {
                TextValues[TextValues.Count - 1].Value = this["NotUsed"];
                TextValues[TextValues.Count - 1].Values.Clear();
                TextValues[TextValues.Count - 1].Values.Add(TextValues[TextValues.Count - 1].Value);
            }
        }

        /// <summary>
        /// Gets first suitable <see cref="MeasurementPlan"/> step. All <see cref="MeasurementMetadata"/>,
        /// <see cref="MeasurementPlan.PositionNumber.NoOfDecaysPerPosition"/> and <see cref="MeasurementPlan.FrequencyBands"/>
        /// must be checked.
        /// </summary>
        /// <returns>
        /// item1 - flag indicating that all metadata are measured (true - all measurements and positions are measured, false - there is one or more measurement
        /// which is not measured yet),
        /// item2 - source number,
        /// item 3 - position number,
        /// item 4 - decay number,
        /// item 5 - serial band index.
        /// </returns>
        private (bool, int, int, int, int) GetFirstSuitablePosition()
        {
            // Collects slots already taken for the current function. On non-desktop devices it
            // includes linked-function metadata. It adds project metadata with the same function,
            // test type and room IDs, where a missing room matches -1. It also adds session
            // measurements with the same function, test type and room objects.
            var measured = new List<MeasurementMetadata>();
            if (!IsWindows)
                measured.AddRange(_projectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(Measurement.Function));
            measured.AddRange(_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                                                      m.Function == Measurement.Function &&
                                                      m.TestType == Measurement.TestType &&
                                                      m.SourceRoomID == (Measurement.SourceRoom?.RoomID ?? -1) &&
                                                      m.ReceiverRoomID == (Measurement.ReceiverRoom?.RoomID ?? -1)));
            var defined = DefinedMeasurements.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType && m.SourceRoom == Measurement.SourceRoom && m.ReceiverRoom == Measurement.ReceiverRoom);

            // In planned mode, L1 and L2 share the L1andL2 steps when the plan defines them. If
            // the plan lacks steps for room background, or for an SPC function (Ls, Lb or Lr), the
            // first room is flagged for that measurement kind and the plan is rebuilt from the
            // project setup.
            if (IsPlanned)
            {
                BACalculation.SuppFunc function = Measurement.Function;
                if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(BACalculation.SuppFunc.L1andL2) &&
                    (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.L2))
                    function = BACalculation.SuppFunc.L1andL2;
                if (!_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(function) &&
                    function == BACalculation.SuppFunc.RoomBackground)
                {
                    _projectService.CurrentProject.Rooms.First().RoomBckMeasuremet = true;
                    _projectService.CurrentProject.AppSetup.MeasurementPlan = new MeasurementPlan(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup, null);
                }
                if (!_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(function) &&
                    (function == BACalculation.SuppFunc.Ls || function == BACalculation.SuppFunc.Lb || function == BACalculation.SuppFunc.Lr))
                {
                    _projectService.CurrentProject.Rooms.First().RoomSPCMeasurement = true;
                    _projectService.CurrentProject.AppSetup.MeasurementPlan = new MeasurementPlan(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup, null);
                }
                // Keeps the current source, position, decay and band when they form a plan step
                // not yet measured or defined for this function.
                if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function].Any(p =>
                    p.SourceNumber == Measurement.SourceNumber &&
                    p.PositionNumber == Measurement.Position &&
                    p.DecayNumber == Measurement.DecayNumber &&
                    p.SerialBand == Measurement.SerialBand) &&
                    !measured.Any(m =>
                        m.SourceNumber == Measurement.SourceNumber &&
                        m.Position == Measurement.Position &&
                        m.DecayNumber == Measurement.DecayNumber &&
                        m.SerialBand == Measurement.SerialBand &&
                        m.Function == Measurement.Function) &&
                    !defined.Any(m =>
                        m.SourceNumber == Measurement.SourceNumber &&
                        m.Position == Measurement.Position &&
                        m.DecayNumber == Measurement.DecayNumber &&
                        m.SerialBand == Measurement.SerialBand &&
                        m.Function == Measurement.Function))
                    return (false, Measurement.SourceNumber, Measurement.Position, Measurement.DecayNumber, Measurement.SerialBand);
                else
                {
                    // Otherwise the first free step in plan order wins. If none is free, the
                    // current values are returned with the everything-measured flag set.
                    foreach (var step in _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function])
                    {
                        if (!measured.Any(m =>
                            m.SourceNumber == step.SourceNumber &&
                            m.Position == step.PositionNumber &&
                            m.DecayNumber == step.DecayNumber &&
                            m.SerialBand == step.SerialBand &&
                            m.Function == Measurement.Function)&&
                            !defined.Any(m =>
                                m.SourceNumber == step.SourceNumber &&
                                m.Position == step.PositionNumber &&
                                m.DecayNumber == step.DecayNumber &&
                                m.SerialBand == step.SerialBand &&
                                m.Function == Measurement.Function))
                            return (false, step.SourceNumber, step.PositionNumber, step.DecayNumber, step.SerialBand);
                    }

                    return (true, Measurement.SourceNumber, Measurement.Position, Measurement.DecayNumber, Measurement.SerialBand);
                }
            }

            // Unplanned: keeps the current position, decay and band, with source 1, when no stored
            // or session measurement uses them.
            if (!measured.Any(m =>
                    m.Function == Measurement.Function &&
                    m.Position == Measurement.Position &&
                    m.DecayNumber == Measurement.DecayNumber &&
                    m.SerialBand == Measurement.SerialBand) &&
                !DefinedMeasurements.Any(m =>
                    m.Position == Measurement.Position &&
                    m.DecayNumber == Measurement.DecayNumber &&
                    m.SerialBand == Measurement.SerialBand))
                return (false, 1, Measurement.Position, Measurement.DecayNumber, Measurement.SerialBand);

            // The decay candidates are 1 through NoOfDecays for T2 with interrupted noise, and
            // only 1 otherwise. NoOfDecays 3 gives [1, 2, 3].
            var decays = new List<int>();
            for (int i = 1; i <= (Measurement.Function == BACalculation.SuppFunc.T2 && _projectService.CurrentProject.AppSetup.Excitation ==
                     Enumerations.Excitation.InterruptedNoise
                ? _projectService.CurrentProject.AppSetup.NoOfDecays
                : 1); i++)
                decays.Add(i);

            // The serial-band setting applies only in serial mode: T2SerialBands for T2,
            // SerialBands for L1 and L2. Every other case uses an empty setting.
            var serialBands =
                Measurement.Function == BACalculation.SuppFunc.T2 &&
                _projectService.CurrentProject.AppSetup.MeasurementModeT2 == Shared.Core.Enums.MeasurementMode.Serial
                    ? _projectService.CurrentProject.AppSetup.T2SerialBands
                    : ((Measurement.Function == BACalculation.SuppFunc.L1 ||
                        Measurement.Function == BACalculation.SuppFunc.L2) && _projectService.CurrentProject.AppSetup.MeasurementMode ==
                       Shared.Core.Enums.MeasurementMode.Serial
                        ? _projectService.CurrentProject.AppSetup.SerialBands
                        : "");
            var bands = _projectService.CurrentProject.CreateFrequencyList(serialBands).Item2
                .Select(name => _projectService.CurrentProject.AppSetup.GetSerialBand(name)).ToList();
            // Band 0 goes first, so each position and decay tries band 0 before the listed bands.
            bands.Insert(0, 0);

            // Positions count up without a limit. The search ends because the taken lists are
            // finite. With one decay, band 0 only and positions 1 and 2 taken, it returns (false,
            // 1, 3, 1, 0).
            for (int position = 1; ; position++)
            {
                foreach (var decay in decays)
                {
                    foreach (var band in bands)
                    {
                        if (!measured.Any(m =>
                                m.Function == Measurement.Function &&
                                m.Position == position &&
                                m.DecayNumber == decay &&
                                m.SerialBand == band) &&
                            !DefinedMeasurements.Any(m =>
                                m.Function == Measurement.Function &&
                                m.Position == position &&
                                m.DecayNumber == decay &&
                                m.SerialBand == band))
                            return (false, 1, position, decay, band);
                    }
                }
            }
        }

        /// <summary>
        /// Gets available source numbers for current mad. function. 
        /// </summary>
        private List<string> GetAvailableSources()
        {
            // Lists the distinct source labels that still have at least one free plan step. Unlike
            // GetFirstSuitablePosition, it adds linked-function metadata on every device type.
            BACalculation.SuppFunc function = Measurement.Function;
            if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(BACalculation.SuppFunc.L1andL2) &&
                (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.L2))
                function = BACalculation.SuppFunc.L1andL2;
            var measured = new List<MeasurementMetadata>();
            measured.AddRange(_projectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(Measurement.Function));
            measured.AddRange(_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoomID == (Measurement.SourceRoom?.RoomID ?? -1) &&
                m.ReceiverRoomID == (Measurement.ReceiverRoom?.RoomID ?? -1)));
            var defined = DefinedMeasurements.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoom == Measurement.SourceRoom && m.ReceiverRoom == Measurement.ReceiverRoom);
            var list = new List<string>();
            foreach (var step in _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function])
            {
                if (!measured.Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand)&&
                    !defined.Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand))
                    list.Add($"{this["SourceNumberPrefix"]}{step.SourceNumber}");
            }

            // Several steps share a source number, so duplicate labels are removed.
            return list.Distinct().ToList();
        }
        /// <summary>
        /// Gets available position numbers for current mad. function. 
        /// </summary>
        private List<string> GetAvailablePositions(int sourceNumber)
        {
            BACalculation.SuppFunc function = Measurement.Function;
            if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(BACalculation.SuppFunc.L1andL2) &&
                (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.L2))
                function = BACalculation.SuppFunc.L1andL2;
            var measured = new List<MeasurementMetadata>();
            measured.AddRange(_projectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(Measurement.Function));
            measured.AddRange(_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoomID == (Measurement.SourceRoom?.RoomID ?? -1) &&
                m.ReceiverRoomID == (Measurement.ReceiverRoom?.RoomID ?? -1)));
            var defined = DefinedMeasurements.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoom == Measurement.SourceRoom && m.ReceiverRoom == Measurement.ReceiverRoom);
            var list = new List<string>();
            // Same free-step test as for sources, restricted to steps of the given source. Returns
            // each free position once, with a space after the prefix.
            foreach (var step in _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function].Where(s => s.SourceNumber == sourceNumber))
            {
                if (!measured.Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand)&&
                    !defined.Any(m => m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand))
                    list.Add($"{this["PositionPrefix"]} {step.PositionNumber}");
            }

            return list.Distinct().ToList();
        }

        /// <summary>
        /// Gets available decay numbers for current mad. function. 
        /// </summary>
        private List<string> GetAvailableDecayNumbers(int sourceNumber, int position)
        {
            BACalculation.SuppFunc function = Measurement.Function;
            if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(BACalculation.SuppFunc.L1andL2) &&
                (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.L2))
                function = BACalculation.SuppFunc.L1andL2;
            var measured = new List<MeasurementMetadata>();
            measured.AddRange(_projectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(Measurement.Function));
            measured.AddRange(_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoomID == (Measurement.SourceRoom?.RoomID ?? -1) &&
                m.ReceiverRoomID == (Measurement.ReceiverRoom?.RoomID ?? -1)));
            var defined = DefinedMeasurements.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoom == Measurement.SourceRoom && m.ReceiverRoom == Measurement.ReceiverRoom);
            // Planned: lists the decays of the steps at the given source and position. A step
            // counts as free here when no taken slot matches its source, position and decay; the
            // serial band is not compared.
            if (IsPlanned)
            {
                var list = new List<string>();
                foreach (var step in _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function]
                    .Where(s => s.SourceNumber == sourceNumber && s.PositionNumber == position))
                {
                    if (!measured.Any(m =>
                        m.SourceNumber == step.SourceNumber &&
                        m.Position == step.PositionNumber &&
                        m.DecayNumber == step.DecayNumber)&&
                        !defined.Any(m =>
                            m.SourceNumber == step.SourceNumber &&
                            m.Position == step.PositionNumber &&
                            m.DecayNumber == step.DecayNumber))
                        list.Add($"#{step.DecayNumber}");
                }

                return list;
            }

            // Unplanned: "#1" through "#N", where N is NoOfDecays for T2 with interrupted noise
            // and 1 otherwise.
            var framePortion = new List<string>();
            for (int i = 1; i <= (Measurement.Function == BACalculation.SuppFunc.T2 && _projectService.CurrentProject.AppSetup.Excitation ==
                     Enumerations.Excitation.InterruptedNoise
                ? _projectService.CurrentProject.AppSetup.NoOfDecays
                : 1); i++)
                framePortion.Add($"#{i}");
            return framePortion;
        }

        /// <summary>
        /// Gets available serial bands for current mad. function. 
        /// </summary>
        private List<string> GetAvailableSerialBands(int sourceNumber, int position, int decayNumber)
        {
            BACalculation.SuppFunc function = Measurement.Function;
            if (_projectService.CurrentProject.AppSetup.MeasurementPlan.Steps.ContainsKey(BACalculation.SuppFunc.L1andL2) &&
                (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.L2))
                function = BACalculation.SuppFunc.L1andL2;
            var measured = new List<MeasurementMetadata>();
            measured.AddRange(_projectService.CurrentProject.GetLinkedFunctionMeasurementsMetadata(Measurement.Function));
            measured.AddRange(_projectService.CurrentProject.MeasurementsMetadata.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoomID == (Measurement.SourceRoom?.RoomID ?? -1) &&
                m.ReceiverRoomID == (Measurement.ReceiverRoom?.RoomID ?? -1)));
            var defined = DefinedMeasurements.Where(m =>
                m.Function == Measurement.Function && m.TestType == Measurement.TestType &&
                m.SourceRoom == Measurement.SourceRoom && m.ReceiverRoom == Measurement.ReceiverRoom);
            // Gated on the PlannedMeasurements setting directly, not on IsPlanned. Lists the band
            // names of free steps matching the given source, position and decay, and unnamed bands
            // show as "All".
            if (_projectService.CurrentProject.AppSetup.PlannedMeasurements)
            {
                var list = new List<string>();
                foreach (var step in _projectService.CurrentProject.AppSetup.MeasurementPlan.Steps[function]
                    .Where(
                        s => s.SourceNumber == sourceNumber && s.PositionNumber == position && s.DecayNumber == decayNumber))
                {
                    if (!measured.Any(m =>
                        m.SourceNumber == step.SourceNumber &&
                        m.Position == step.PositionNumber &&
                        m.DecayNumber == step.DecayNumber &&
                        m.SerialBand == step.SerialBand)&&
                        !defined.Any(m =>
                            m.SourceNumber == step.SourceNumber &&
                            m.Position == step.PositionNumber &&
                            m.DecayNumber == step.DecayNumber &&
                            m.SerialBand == step.SerialBand))
                        list.Add(_projectService.CurrentProject.AppSetup.GetSerialBandName(step.SerialBand) ?? this["All"]);
                }

                return list;
            }

            // Unplanned: "All" followed by each band of the serial-band setting that applies, each
            // name normalized through GetSerialBand and GetSerialBandName. With no serial mode,
            // only "All" remains when CreateFrequencyList returns no names for the empty setting.
            var serialBand =
                Measurement.Function == BACalculation.SuppFunc.T2 &&
                _projectService.CurrentProject.AppSetup.MeasurementModeT2 == Shared.Core.Enums.MeasurementMode.Serial
                    ? _projectService.CurrentProject.AppSetup.T2SerialBands
                    : ((Measurement.Function == BACalculation.SuppFunc.L1 ||
                        Measurement.Function == BACalculation.SuppFunc.L2) && _projectService.CurrentProject.AppSetup.MeasurementMode ==
                       Shared.Core.Enums.MeasurementMode.Serial
                        ? _projectService.CurrentProject.AppSetup.SerialBands
                        : "");
            var names = _projectService.CurrentProject.CreateFrequencyList(serialBand).Item2;

            var bands = new List<string>
                    {this["All"]};
            foreach (var name in names)
                bands.Add(_projectService.CurrentProject.AppSetup.GetSerialBandName(
                    _projectService.CurrentProject.AppSetup.GetSerialBand(name)));
            return bands;
        }

        /// <summary>
        /// Prefers the current source room, then the first room whose ID differs from the
        /// receiver's, and creates a new room only when neither exists.
        /// </summary>
        private Room GetNextRoom(IProject project)
        {
            var next = Measurement.SourceRoom ?? project.Rooms.FirstOrDefault(x => x.RoomID != Measurement.ReceiverRoom?.RoomID);
            return next ?? AddNewRoom();
        }

        private async Task CloseViewAsync()
        {
            // Closing hands DefinedMeasurements back as the navigation result. An empty list means
            // nothing was accepted.
            await _navigationService.Close(this, DefinedMeasurements).ConfigureAwait(false);
        }

        /// <summary>
        /// A null result from GetValue means nothing was chosen, and the rows stay as they are.
        /// Otherwise SetValue validates and applies the choice, and the full rebuild recomputes the
        /// suggested slot and every row's choices.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            var result = await value.GetValue(value).ConfigureAwait(false);
            if (result == null)
                return;
            value.SetValue(result);
            InitializeList();
        }

        /// <summary>
        /// With skipThisOne the current measurement is not added, but the batch still advances. An
        /// accepted measurement with no OriginalProject is stamped with the current project's name.
        /// </summary>
        private async Task DoNextOrAcceptAsync(bool skipThisOne = false)
        {
            if (!skipThisOne)
            {
                if (string.IsNullOrEmpty(Measurement.OriginalProject))
                    Measurement.OriginalProject = _projectService?.CurrentProject.Name;
                DefinedMeasurements.Add(Measurement);
            }

            var measurementIndex = Measurements.IndexOf(Measurement);
            // After the last measurement the view closes; there is no wrap-around.
            if (measurementIndex == Measurements.Count - 1)
            {
                await CloseViewAsync().ConfigureAwait(false);
                return;
            }

            // Moving on through the property auto-picks the next measurement's function. The title
            // then shows its 1-based index, and the button reads Done on the final one.
            Measurement = Measurements[++measurementIndex];
            Name = string.Format(this["ImportingMeasurements"], measurementIndex + 1, Measurements.Count);
            InitializeList();
            NextText = measurementIndex == Measurements.Count - 1 ? this["Done"] : this["Next"];
        }

        /// <summary>
        /// Level checks only add warnings; isOK stays true for them. A B2 above 50 dB, an L2 below
        /// 50 or above 80, or an L1 below 80 is flagged, so L1 at 45 dB warns. L1 in an impact
        /// test, a fully measured plan, the same source and receiver room, or a bandwidth mismatch
        /// make isOK false. With no problem, the warning stays empty.
        /// </summary>
        public (bool, string) CheckForConsistency()
        {
            bool isOK = true;
            string warning = String.Empty;
            bool isB2Wrong =
                (Measurement.Function == BACalculation.SuppFunc.B2 || Measurement.Function == BACalculation.SuppFunc.LF_b2) && Level > 50;
            bool isL2Wrong =
                (Measurement.Function == BACalculation.SuppFunc.L2 || Measurement.Function == BACalculation.SuppFunc.LF_l2) && Level < 50;
            bool isL2Wrong2 =
                (Measurement.Function == BACalculation.SuppFunc.L2 || Measurement.Function == BACalculation.SuppFunc.LF_l2) && Level > 80;
            bool isL1Wrong =
                (Measurement.Function == BACalculation.SuppFunc.L1 || Measurement.Function == BACalculation.SuppFunc.LF_l1) && Level < 80;
            bool isImpact = Measurement.Function == BACalculation.SuppFunc.L1 && Measurement.TestType == BACalculation.SuppTask.Impact;
            bool isCrossTest = Measurement.TestType != BACalculation.SuppTask.Facade &&
                               Measurement.TestType != BACalculation.SuppTask.RoomBckMeasurement &&
                               Measurement.SourceRoom == Measurement.ReceiverRoom;
            // This check can add a new partition to the project as a side effect.
            bool frequencyBandCheck = CheckIfInvalidFrequency();
            if (isB2Wrong || isL2Wrong || isL2Wrong2 || isL1Wrong || isImpact || _everythingMeasured || isCrossTest || frequencyBandCheck)
            {
                warning = GetText("MetadataInconsistent") ?? "";
                if (isB2Wrong || isL2Wrong || isL1Wrong || isL2Wrong2)
                    warning += "\n\n" + string.Format(GetText("LevelDoesNotMatchFunction"), Measurement.Function.GetLocalFunctionName(),
                                   Level.ToString("f0") + " dB");
                if (isImpact)
                    warning += "\n\n" + string.Format(GetText("FunctionDoesNotMatchTestType"), Measurement.Function.GetLocalFunctionName(),
                                   _testTypeList[(int)Measurement.TestType]);
                if (isCrossTest)
                    warning += "\n\n" + GetText("SourceAndReceiverTheSame");
                if (_everythingMeasured)
                    warning += "\n\n" + string.Format(GetText("MeasurementExists"), Measurement.Function.GetLocalFunctionName());
                if (frequencyBandCheck)
                    warning += "\n\n" + GetText("FrequencyBandwidthDoesNotMatch");
                isOK = !isImpact && !_everythingMeasured && !isCrossTest && !frequencyBandCheck;
            }

            return (isOK, warning);
        }

        private async Task NextOrAcceptAsync()
        {
            // Without warnings the measurement is accepted at once. Otherwise an action sheet
            // offers "accept despite warnings" only when isOK, always offers skipping, and its
            // cancel choice does nothing, which leaves the user on the same measurement.
            var (isOK, warning) = CheckForConsistency();
           
            if (!string.IsNullOrEmpty(warning))
            {
                var warningOptions = new List<ActionSheetOption>();
                var project = _projectService?.CurrentProject;
                if (isOK)
                {
                    warningOptions.Add(new ActionSheetOption(GetText("AcceptDespiteWarnings"), async () =>
                    {
                        await DoNextOrAcceptAsync().ConfigureAwait(false);
                    }));
                }

                warningOptions.Add(new ActionSheetOption(GetText("SkipMeasurement"), async () =>
                {
                    await DoNextOrAcceptAsync(true).ConfigureAwait(false);
                }));

                var closeOptionsActionSheet = new ActionSheetConfig
                {
                    Title = warning,
                    Cancel = new ActionSheetOption(GetText("CorrectWarnings"), () =>
                    {
                    }),
                    Options = warningOptions
                };
                _userDialogs.ActionSheet(closeOptionsActionSheet);
            }
            else
                await DoNextOrAcceptAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Backs the cancel command. "Continue" does nothing, and "skip" moves past the current
        /// measurement. Cancelling the import clears DefinedMeasurements before closing, so the
        /// caller receives an empty list.
        /// </summary>
        private void CheckAndClose()
        {
            var closeOptions = new List<ActionSheetOption>();
            var project = _projectService?.CurrentProject;

            closeOptions.Add(new ActionSheetOption(GetText("ContinueDefiningMetadata"), () => { }));
            closeOptions.Add(new ActionSheetOption(GetText("SkipMeasurement"), async () =>
            {
                await DoNextOrAcceptAsync(true).ConfigureAwait(false);
            }));
            var closeOptionsActionSheet = new ActionSheetConfig
            {
                Title = GetText("NotAllMetadataDefined"),
                Cancel = new ActionSheetOption(GetText("CancelTheImport"), async () => {
                    DefinedMeasurements.Clear();
                    await CloseViewAsync().ConfigureAwait(false);
                }),
                Options = closeOptions
            };
            _userDialogs.ActionSheet(closeOptionsActionSheet);
        }

        /// <summary>
        /// Returns true when the data's bandwidth does not fit. Room background in full octaves
        /// always passes. Otherwise the partition's BandwidthDelta must be non-zero and equal
        /// BandWidth: delta 3 with BandWidth 3 passes, and delta 0 always fails.
        /// </summary>
        private bool CheckIfInvalidFrequency()
        {
            int delta = GetSelectPartitionFrequencyBandwidth(Measurement.SourceRoom?.RoomID ?? -1, Measurement.ReceiverRoom?.RoomID ?? -1, Measurement.TestType);
            if (Measurement.TestType == BACalculation.SuppTask.RoomBckMeasurement && BandWidth == 1)
                return false;
            else if (delta != 0 && BandWidth == delta)
                return false;
            return true;
        }

        /// <summary>
        /// Gets or adds new partition to subsequent steps. If a partition is present, frequency range cannot be changed.
        /// </summary>
        private int GetSelectPartitionFrequencyBandwidth(System.Nullable<int> sourceRoomId, System.Nullable<int> receiverRoomID, BACalculation.SuppTask testType)
        {
            Partition partition = _projectService.CurrentProject.Partitions.FirstOrDefault(c => (c.SourceRoom?.RoomID ?? -1) == sourceRoomId && (c.ReceiverRoom?.RoomID ?? -1) == receiverRoomID &&
                                                                                   c.TestType == testType);
            if (partition == null)
            {
                partition = testType == BACalculation.SuppTask.RoomBckMeasurement
                    ? new BckPartition(_projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == receiverRoomID))
                    : testType == BACalculation.SuppTask.SPC? new SPCPartition(_projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == sourceRoomId)):
                    new Partition()
                    {
                        SourceRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == sourceRoomId),
                        ReceiverRoom = _projectService.CurrentProject.Rooms.FirstOrDefault(x => x.RoomID == receiverRoomID),
                        TestType = testType,
                        FrequencyRange = new FrequencyRangeSetting(_projectService.CurrentProject.AppSetup.BottomFrequency, BandWidth, _projectService.CurrentProject.AppSetup.TopFrequency,
                        testType == BACalculation.SuppTask.Impact? _projectService.CurrentProject.AppSetup.ExtendFrequencyRange: false,_projectService.CurrentProject.AppSetup.BottomFrequencyDisplay, 
                            _projectService.CurrentProject.AppSetup.TopFrequencyDisplay, _projectService.CurrentProject.AppSetup.UseDisplayFrequencies, 
                            _projectService.CurrentProject.AppSetup.AllowDisplayFrequencies)
                    };
                _projectService.CurrentProject.Partitions.Add(partition);
                _projectService.CurrentProject.UpdatePartitionIDs();
                _projectService.CurrentProject.CreatePartitionCalculationsFile(partition);
            }

            // the bandwidth is settled by the very first used mesasurement for the project. If some partition is settled, the current setting is ignored.
            if (partition!=null && partition.FrequencyRange != null && partition.FrequencyRange.BandwidthDelta != 0)
                return partition.FrequencyRange.BandwidthDelta;
            return 0;
        }

        #region Commands

        /// <summary>
        /// Created lazily and bound to the cancel action, which always asks through an action sheet
        /// before leaving.
        /// </summary>
        private IMvxCommand _cancelCommand;
        public IMvxCommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new MvxCommand(() => CheckAndClose())); }
        }

        /// <summary>
        /// Created lazily and bound to the next/done button, which runs the consistency check
        /// before accepting.
        /// </summary>
        private IMvxAsyncCommand _okCommand;
        public IMvxAsyncCommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new MvxAsyncCommand(async () => await NextOrAcceptAsync().ConfigureAwait(false))); }
        }
        #endregion
    }
}
