using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Building-acoustics part of the project: the setup, rooms and partitions, the step being
    /// measured (test type, function, source, position, decay, serial band) and the calculated
    /// averages and results. Each partition keeps its averages in calculations{PartitionID}.peltavel
    /// beside the settings file; older projects kept one calculations.peltavel for all.
    /// </summary>
    public partial class Project
    {
        // A project starts with the default setup: the apps read it from the moment a fresh project
        // is made (the untitled project at start, ClearProject) until a stored or edited one replaces it.
        private ProjectAppSetup _appSetup = new ProjectAppSetup();
        public ProjectAppSetup AppSetup { get => _appSetup; set => SetProperty(ref _appSetup, value); }

        /// <summary>
        /// Sets one setup value by its property name (ProjectAppSetup.SetSetup, which also rebuilds
        /// the plan where needed), announces the name as a change of the project and saves it.
        /// </summary>
        public void UpdateAppSetup(string propertyName, object value)
        {
            if (AppSetup == null) return;
            var property = typeof(ProjectAppSetup).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            var type = property == null ? null : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (type != null && value != null && !type.IsInstanceOfType(value))
                value = type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            AppSetup.SetSetup(propertyName, value);
            RaisePropertyChanged(propertyName);
            IsDirty = true;
            SaveMetaData();
        }

        public MvxObservableCollection<Room> Rooms { get; } = new RoomCollection();

        /// <summary>
        /// A room added without an ID (-1, as every room made on the desktop) takes the next free
        /// one, the highest in use + 1, as a pasted room does; rooms with an ID keep it.
        /// </summary>
        private sealed class RoomCollection : MvxObservableCollection<Room>
        {
            protected override void InsertItem(int index, Room item)
            {
                if (item != null && item.RoomID < 0)
                    item.RoomID = this.Select(r => r.RoomID).DefaultIfEmpty(-1).Max() + 1;
                base.InsertItem(index, item);
            }
        }
        public MvxObservableCollection<Partition> Partitions { get; } = new();

        /// <summary>
        /// The rooms, the partitions (with the IDs of their rooms, which are not serialised with
        /// them) and the setup, as settings of the project file.
        /// </summary>
        private void AddBaMetaData(List<SettingsParameter> settings)
        {
            settings.Add(new SettingsParameter { Name = "Rooms", Value = JsonConvert.SerializeObject(Rooms.ToList()) });
            settings.Add(new SettingsParameter { Name = "Partitions", Value = JsonConvert.SerializeObject(Partitions.Select(p =>
                new PartitionSettingsObject(p, p.SourceRoom?.RoomID ?? -1, p.ReceiverRoom?.RoomID ?? -1, p.LowFrequencyProject)).ToList()) });
            if (AppSetup != null) settings.Add(AppSetup.ToSettingsParameter());
        }

        /// <summary>
        /// Reads back what AddBaMetaData wrote: rooms keep their IDs, partitions are linked to these
        /// rooms by ID. MeasurementPlan reads the project's own setup, so the project holds the
        /// stored setup before the full one (with its plan) is built.
        /// </summary>
        private void LoadBaMetaData(List<SettingsParameter> settings)
        {
            string Value(string name) => settings.FirstOrDefault(s => s.Name == name)?.Value;
            if (Value("Rooms") is { } rooms)
            {
                Rooms.Clear();
                Rooms.AddRange(JsonConvert.DeserializeObject<List<Room>>(rooms));
            }
            if (Value("Partitions") is { } partitions)
            {
                Partitions.Clear();
                foreach (var p in JsonConvert.DeserializeObject<List<PartitionSettingsObject>>(partitions))
                {
                    p.Partition.SourceRoom = Rooms.FirstOrDefault(r => r.RoomID == p.SourceRoomID);
                    p.Partition.ReceiverRoom = Rooms.FirstOrDefault(r => r.RoomID == p.ReceiverRoomId);
                    Partitions.Add(p.Partition);
                }
            }
            if (Value("ProjectAppSetup") is { } setup)
            {
                AppSetup = ProjectAppSetup.GetLightWeightAppSetup(setup, this, true);
                AppSetup = ProjectAppSetup.CreateProjectAppSetup(setup, this, true);
            }
        }

        /// <summary>
        /// The building-acoustics fields of a measurement's metadata, from the entry stored in
        /// IOSMeasurementNames.
        /// </summary>
        private static void CopyBaFields(MeasurementMetadata stored, MeasurementMetadata m)
        {
            (m.SerialNo, m.Function, m.TestType, m.SourceRoomID, m.ReceiverRoomID, m.SourceNumber, m.Position, m.DecayNumber, m.SerialBand, m.PowerAmpID) =
                (stored.SerialNo, stored.Function, stored.TestType, stored.SourceRoomID, stored.ReceiverRoomID, stored.SourceNumber, stored.Position, stored.DecayNumber, stored.SerialBand, stored.PowerAmpID);
            (m.Excitation, m.TriggerLevel, m.TriggerLevelInterrupted, m.MeasurementMode, m.Excluded, m.OriginalProject, m.ReUsedInPartitionIDs, m.Placeholder, m.LAeq) =
                (stored.Excitation, stored.TriggerLevel, stored.TriggerLevelInterrupted, stored.MeasurementMode, stored.Excluded, stored.OriginalProject, stored.ReUsedInPartitionIDs, stored.Placeholder, stored.LAeq);
        }

        private Partition _currentPartition;
        public Partition CurrentPartition { get => _currentPartition; set => SetProperty(ref _currentPartition, value); }
        private Room _currentSourceRoom;
        public Room CurrentSourceRoom { get => _currentSourceRoom; set => SetProperty(ref _currentSourceRoom, value); }
        private Room _currentReceiverRoom;
        public Room CurrentReceiverRoom { get => _currentReceiverRoom; set => SetProperty(ref _currentReceiverRoom, value); }
        private SuppTask _currentTestType;
        public SuppTask CurrentTestType { get => _currentTestType; set => SetProperty(ref _currentTestType, value); }
        private SuppFunc _currentFunction;
        public SuppFunc CurrentFunction { get => _currentFunction; set => SetProperty(ref _currentFunction, value); }
        private int _currentSourceNumber = 1;
        public int CurrentSourceNumber { get => _currentSourceNumber; set => SetProperty(ref _currentSourceNumber, value); }
        private int _currentPosition = 1;
        public int CurrentPosition { get => _currentPosition; set => SetProperty(ref _currentPosition, value); }
        private int _currentDecayNumber = 1;
        public int CurrentDecayNumber { get => _currentDecayNumber; set => SetProperty(ref _currentDecayNumber, value); }
        private int _currentSerialBand;
        public int CurrentSerialBand { get => _currentSerialBand; set => SetProperty(ref _currentSerialBand, value); }
        private string _currentPowerAmpID;
        public string CurrentPowerAmpID { get => _currentPowerAmpID; set => SetProperty(ref _currentPowerAmpID, value); }
        private bool _isLocked;
        /// <summary>
        /// Set once measurements exist that depend on the setup, so the setup may no longer change.
        /// </summary>
        public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }
        public bool MeasurementPlanChanged { get; set; }
        private MeasurementMetadata _measurementBeingRedone;
        public MeasurementMetadata MeasurementBeingRedone { get => _measurementBeingRedone; set => SetProperty(ref _measurementBeingRedone, value); }
        public MeasurementMetadata MeasurementBeingRedone2 { get; set; }
        public MeasurementMetadata MeasurementTobeMoved { get; set; }

        // Raised as property changes only: listeners compare PropertyName with these names.
        public bool CalculationCompleted { get; private set; }
        public bool MeasurementDetached { get; private set; }
        public bool MeasurementMoved { get; private set; }
        public bool MeasurementsImported { get; private set; }

        public bool IxvolioUnreachable { get; set; }
        public bool IsShowingWaitForSource { get; set; }
        public bool IsShowingIxvolioMessage { get; set; }
        public bool IsShowingLevelAboveB2Warning { get; set; }
        public bool PreventDisplayAssistant { get; set; }
        public bool IsUsingNormalTriggerLevel { get; set; }

        /// <summary>
        /// The source is switched by hand when the current function's source is not run by the
        /// power amplifier (Ixvolio).
        /// </summary>
        public bool IsManualSwitchingSource => AppSetup == null || CurrentSourceControl() != SourceControlEnumeration.Ixvolio;

        private SourceControlEnumeration CurrentSourceControl() =>
            CurrentFunction is SuppFunc.T2 or SuppFunc.LF_t2 ? AppSetup.SourceControlT2
            : CurrentFunction is SuppFunc.Ls or SuppFunc.Lr or SuppFunc.Lb ? AppSetup.SourceControlSPC
            : CurrentTestType == SuppTask.Facade ? AppSetup.SourceControlL1L2Facade : AppSetup.SourceControlL1L2Airborne;

        /// <summary>
        /// Results are shown per source when the test uses more than one source.
        /// </summary>
        public bool ResultsPerSource => CurrentPartition != null && MeasurementPlan.GetNumbersOfSources(this, SuppFunc.L1) > 1;

        public bool IsTraffic => CurrentTestType == SuppTask.Facade && AppSetup != null && AppSetup.TrafficMeasured;

        /// <summary>
        /// The facade formulas that rate the traffic noise level difference need traffic data.
        /// </summary>
        public bool IsTrafficFormula => CurrentTestType == SuppTask.Facade && AppSetup != null &&
                                        AppSetup.FacadeFormula is Facade_Formula.R_trs or Facade_Formula.Dtr2mnT or Facade_Formula.Dtr2mn or Facade_Formula.Dtr2m or Facade_Formula.DnTtr;

        /// <summary>
        /// Next leads on to the following planned function once the current one is measured.
        /// </summary>
        public bool ShowNextButton => PositionHelper.IsPlanned(CurrentFunction) && EverythingMeasured(CurrentFunction) && NextFunction != CurrentFunction;

        public Dictionary<ParameterConfiguration, CPBSpectrum> Averages { get; } = new();
        public Dictionary<ParameterConfiguration, CPBSpectrum> Results { get; } = new();
        public Dictionary<ParameterConfiguration, float> SingleValues { get; } = new();
        public Dictionary<ParameterConfiguration, List<CPBSpectrum>> SPCAverages { get; } = new();
        public Dictionary<ParameterConfiguration, List<SPCResultValue>> SPCResults { get; } = new();
        public Dictionary<string, RoomAverageRT> T2EnsembleAverages { get; } = new();
        /// <summary>
        /// The ensemble average of the selected result row (one of T2EnsembleAverages); null when
        /// the decay plot shows single measurements.
        /// </summary>
        public RoomAverageRT T2EnsembleAverage { get; set; }
        public Dictionary<MeasurementMetadata, (float[], long[])> LF_l2Corrected { get; } = new();
        public List<CPBSpectrum> L1Spectra { get; set; }
        public List<CPBSpectrum> L2Spectra { get; set; }
        public CPBSpectrum Dtr { get; set; }

        private string ProjectFolder => Path.GetDirectoryName(SettingsFile) ?? string.Empty;
        public string CalculationsFileOld => Path.Combine(ProjectFolder, "calculations.peltavel");
        public string CalculationsFile => CurrentPartition == null ? CalculationsFileOld : PartitionCalculationsFile(CurrentPartition);
        private string PartitionCalculationsFile(Partition partition) => Path.Combine(ProjectFolder, $"calculations{partition.PartitionID}.peltavel");
        public HashSet<string> PartitionCalculationsFiles { get; } = new();
        public bool UsesOldCalculationFile => File.Exists(CalculationsFileOld);

        public void CreatePartitionCalculationsFile(Partition partition)
        {
            var file = PartitionCalculationsFile(partition);
            if (!File.Exists(file))
                File.Create(file).Dispose();
            PartitionCalculationsFiles.Add(file);
        }

        /// <summary>
        /// Saves the metadata. measurementsReuse says which reuse links of measurements into other
        /// partitions are kept: None drops them all, B2T2Only keeps only those of the receiving-room
        /// functions B2, LF_b2, T2 and LF_t2 (the others are then gone from the calculation files, see
        /// BaUploadService); every other value keeps the links as they are.
        /// </summary>
        public void SaveMetaData(DORRIBEX.Shared.Core.BA.Enums.MeasurementsReuse measurementsReuse)
        {
            if (measurementsReuse == DORRIBEX.Shared.Core.BA.Enums.MeasurementsReuse.None || measurementsReuse == DORRIBEX.Shared.Core.BA.Enums.MeasurementsReuse.B2T2Only)
                foreach (var m in MeasurementsMetadata.Where(m => m.ReUsedInPartitionIDs != null &&
                             !(measurementsReuse == DORRIBEX.Shared.Core.BA.Enums.MeasurementsReuse.B2T2Only && (m.Function == SuppFunc.B2 || m.Function == SuppFunc.LF_b2 || m.Function == SuppFunc.T2 || m.Function == SuppFunc.LF_t2))))
                    m.ReUsedInPartitionIDs.Clear();
            SaveMetaData();
        }

        /// <summary>
        /// Gives every partition its own copy of the old project-wide calculations file.
        /// </summary>
        public void ProjectCalFileToPartitionCalFile()
        {
            foreach (var partition in Partitions)
            {
                var file = PartitionCalculationsFile(partition);
                if (!File.Exists(file))
                    File.Copy(CalculationsFileOld, file);
                PartitionCalculationsFiles.Add(file);
            }
        }

        /// <summary>
        /// Numbers partitions without an id after the highest one in use.
        /// </summary>
        public void UpdatePartitionIDs()
        {
            var next = Partitions.Select(p => p.PartitionID).DefaultIfEmpty(-1).Max() + 1;
            foreach (var partition in Partitions.Where(p => p.PartitionID < 0))
                partition.PartitionID = next++;
        }

        /// <summary>
        /// Makes the partition of these rooms and test type the current one (facade tests have no
        /// source room) and, if asked, starts its first planned function.
        /// </summary>
        public void SetRoomsAndTestType(Room sourceRoom, Room receiverRoom, SuppTask testType, bool updateFunction = false)
        {
            CurrentSourceRoom = testType == SuppTask.Facade ? null : sourceRoom;
            CurrentReceiverRoom = receiverRoom;
            CurrentTestType = testType;
            CurrentPartition = Partitions.FirstOrDefault(p => p.TestType == testType && p.ReceiverRoom?.RoomID == receiverRoom?.RoomID &&
                                                              (testType == SuppTask.Facade || p.SourceRoom?.RoomID == sourceRoom?.RoomID)) ?? CurrentPartition;
            if (updateFunction)
                InitializeFunction();
        }

        public IEnumerable<Partition> PartitionsWithSameSourceRoom(Partition partition) =>
            Partitions.Where(p => p.SourceRoom != null && p.SourceRoom.RoomID == partition?.SourceRoom?.RoomID);

        /// <summary>
        /// Partitions whose frequency setting differs from the given one (the current partition
        /// when null): their measurements cannot be combined with it.
        /// </summary>
        public List<Partition> GetNonCompatiblePartitions(Partition partition)
        {
            partition ??= CurrentPartition;
            if (partition?.FrequencyRange == null) return new List<Partition>();
            return Partitions.Where(p => p != partition && p.FrequencyRange != null && !p.FrequencyRange.CompareFrequencySetting(partition.FrequencyRange)).ToList();
        }

        /// <summary>
        /// The given partition (the current one when null) and the partitions with the same
        /// frequency setting: their measurements can be combined with it.
        /// </summary>
        public List<Partition> GetCompatiblePartitions(Partition partition)
        {
            partition ??= CurrentPartition;
            if (partition?.FrequencyRange == null) return Partitions.Where(p => p == partition).ToList();
            return Partitions.Where(p => p == partition || p.FrequencyRange != null && p.FrequencyRange.CompareFrequencySetting(partition.FrequencyRange)).ToList();
        }

        /// <summary>
        /// Serial number of the project's master instrument (set on import from the connected
        /// instrument or the network storage).
        /// </summary>
        public string MasterSerialNumber { get; set; }

        /// <summary>
        /// Projects of the old scheme stored measurements without the instrument's serial number.
        /// </summary>
        public bool UsesOldSerialNumberScheme => MeasurementsMetadata.Any(m => string.IsNullOrEmpty(m.SerialNo));

        /// <summary>
        /// Splits a stored serial band list ("31.5 63 1.25k") into its bands and returns them with
        /// the display text, joined by ", " with the culture's decimal separator.
        /// </summary>
        public (string, List<string>) CreateFrequencyList(string serialBands)
        {
            var bands = (serialBands ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            var text = string.Join(", ", bands.Select(b => b.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator)));
            return (text, bands);
        }

        public AxisDescriptor GetDisplayAxisDescriptor(FrequencyRangeSetting frequencyRange) =>
            new AxisDescriptor(AxisType.CPB10, frequencyRange.FirstValue + frequencyRange.OffsetDisplay, frequencyRange.BandwidthDelta == 1 ? 1 : 3, frequencyRange.LengthDisplay);

        /// <summary>
        /// The part of a spectrum inside the display frequencies of the current partition (or of
        /// the given frequency range).
        /// </summary>
        public CPBSpectrum GetDisplaySpectrum(CPBSpectrum spectrum) => GetDisplaySpectrum(spectrum, CurrentPartition?.FrequencyRange);

        public CPBSpectrum GetDisplaySpectrum(CPBSpectrum spectrum, FrequencyRangeSetting range)
        {
            if (spectrum?.Values == null || range == null) return spectrum;
            T[] Display<T>(T[] bands) => bands?.Skip(range.OffsetDisplay).Take(range.LengthDisplay).ToArray();
            // The room averages read where a spectrum was measured and its band status after this.
            return new CPBSpectrum(spectrum)
            {
                AxisDescriptor = GetDisplayAxisDescriptor(range),
                Values = Display(spectrum.Values),
                Status = Display(spectrum.Status),
                OriginalValues = Display(spectrum.OriginalValues),
                SourceNumber = spectrum.SourceNumber, PositionNumber = spectrum.PositionNumber, DecayNumber = spectrum.DecayNumber, SerialBand = spectrum.SerialBand,
                Regression = spectrum.Regression, DecayOutput = spectrum.DecayOutput, LFBands = spectrum.LFBands
            };
        }

        private bool InCurrentPartition(MeasurementMetadata m) => InPartition(m, CurrentSourceRoom, CurrentReceiverRoom, CurrentTestType);

        private static bool InPartition(MeasurementMetadata m, Room sourceRoom, Room receiverRoom, SuppTask testType) =>
            m.TestType == testType && m.ReceiverRoomID == (receiverRoom?.RoomID ?? -1) &&
            (testType == SuppTask.Facade || m.SourceRoomID == (sourceRoom?.RoomID ?? -1));

        public List<MeasurementMetadata> GetCurrentPartitionMeasurementsMetadata() =>
            MeasurementsMetadata.Where(InCurrentPartition).ToList();

        /// <summary>
        /// Measurements of the function (all functions when none is given) in the current
        /// partition, or in the partition of the given rooms and test type.
        /// </summary>
        public List<MeasurementMetadata> GetFunctionMeasurementsMetadata(bool includeExcluded = true, SuppFunc? function = null) =>
            MeasurementsMetadata.Where(m => (function == null || m.Function == function) && InCurrentPartition(m) && (includeExcluded || !m.Excluded)).ToList();

        public List<MeasurementMetadata> GetFunctionMeasurementsMetadata(bool includeExcluded, SuppFunc function, Room sourceRoom, Room receiverRoom, SuppTask testType) =>
            MeasurementsMetadata.Where(m => m.Function == function && InPartition(m, sourceRoom, receiverRoom, testType) && (includeExcluded || !m.Excluded)).ToList();

        /// <summary>
        /// Measurements of the function that this partition can use: its own, and those of other
        /// partitions of the same rooms (any test type) that are reused in it; all functions when
        /// none is given.
        /// </summary>
        public List<MeasurementMetadata> GetLinkedFunctionMeasurementsMetadata(SuppFunc? function = null) =>
            MeasurementsMetadata.Where(m => (function == null || m.Function == function) && (InCurrentPartition(m) ||
                (CurrentPartition != null && m.ReUsedInPartitionIDs != null && m.ReUsedInPartitionIDs.Contains(CurrentPartition.PartitionID)))).ToList();

        public void UpdateMeasurementsMetadata(int measNumber, DateTime creationTime, SuppFunc function, int sourceRoomID, int receiverRoomID,
            SuppTask testType, bool excluded, int sourceNumber, int position, List<int> reUsedInPartitionIDs, string originalProject,
            Excitation excitation, float triggerLevel, float triggerLevelInterrupted, MeasurementMode measurementMode, int decayNumber, int serialBand,
            string powerAmpID, string serialNo)
        {
            MeasurementsMetadata.Add(new MeasurementMetadata
            {
                MeasurementNumber = measNumber, CreationTime = creationTime, Function = function, SourceRoomID = sourceRoomID,
                ReceiverRoomID = receiverRoomID, TestType = testType, Excluded = excluded, SourceNumber = sourceNumber, Position = position,
                ReUsedInPartitionIDs = reUsedInPartitionIDs ?? new List<int>(), OriginalProject = originalProject, Excitation = excitation,
                TriggerLevel = triggerLevel, TriggerLevelInterrupted = triggerLevelInterrupted, MeasurementMode = measurementMode,
                DecayNumber = decayNumber, SerialBand = serialBand, PowerAmpID = powerAmpID, SerialNo = serialNo,
                TopNodePath = Measurement.GetSlmPath(creationTime, measNumber, "")
            });
            // A new measurement for a step being redone replaces the old one.
            if (MeasurementBeingRedone != null)
            {
                MeasurementsMetadata.Remove(MeasurementBeingRedone);
                MeasurementBeingRedone = null;
            }
            IsLocked = true;
            SaveMetaData();
        }

        /// <summary>
        /// Removes a measurement from the project, keeping its files, and announces it through
        /// MeasurementDetached. With removeSerialBands, the other serial bands of the same step go too.
        /// </summary>
        public void DetachMeasurementFromProject(MeasurementMetadata measurement, bool removeSerialBands)
        {
            if (measurement == null) return;
            var meta = MetadataOf(measurement);
            if (meta != null)
            {
                var toRemove = removeSerialBands
                    ? MeasurementsMetadata.Where(m => m.Function == meta.Function && m.TestType == meta.TestType && m.SourceRoomID == meta.SourceRoomID &&
                                                      m.ReceiverRoomID == meta.ReceiverRoomID && m.SourceNumber == meta.SourceNumber &&
                                                      m.Position == meta.Position && m.DecayNumber == meta.DecayNumber).ToList()
                    : new List<MeasurementMetadata> { meta };
                foreach (var m in toRemove)
                    MeasurementsMetadata.Remove(m);
            }
            Measurements.Remove(Measurements.FirstOrDefault(x => x.StartDateTimeOffset.DateTime == measurement.CreationTime && x.SerialNumber == measurement.SerialNo));
            SaveMetaData();
            RaisePropertyChanged(nameof(MeasurementDetached));
        }

        /// <summary>
        /// Moves the measurement marked by MeasurementTobeMoved to the place of the given one
        /// (its function, rooms, test type, source, position, decay and band) and announces
        /// MeasurementMoved.
        /// </summary>
        public void PasteMeasurementToNewPosition(MeasurementMetadata measurement)
        {
            var moved = MetadataOf(MeasurementTobeMoved);
            var target = MetadataOf(measurement);
            if (moved == null || target == null) return;
            moved.Function = target.Function;
            moved.TestType = target.TestType;
            moved.SourceRoomID = target.SourceRoomID;
            moved.ReceiverRoomID = target.ReceiverRoomID;
            moved.SourceNumber = target.SourceNumber;
            moved.Position = target.Position;
            moved.DecayNumber = target.DecayNumber;
            moved.SerialBand = target.SerialBand;
            // A placeholder only stood for the step now taken by the moved measurement.
            if (target.Placeholder) MeasurementsMetadata.Remove(target);
            MeasurementTobeMoved = null;
            SaveMetaData();
            RaisePropertyChanged(nameof(MeasurementMoved));
        }

        private MeasurementMetadata MetadataOf(MeasurementMetadata measurement) => measurement == null ? null :
            MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == measurement.CreationTime && m.SerialNo == measurement.SerialNo);

        /// <summary>
        /// The plan key of a function: L1 and L2 are planned together under L1andL2 when the plan
        /// holds a combined step.
        /// </summary>
        private SuppFunc PlanKey(SuppFunc function) =>
            function is SuppFunc.L1 or SuppFunc.L2 && AppSetup?.MeasurementPlan?.Steps?.ContainsKey(SuppFunc.L1andL2) == true ? SuppFunc.L1andL2 : function;

        private bool IsMeasured(SuppFunc function, MeasurementPlanStep step) =>
            GetCurrentPartitionMeasurementsMetadata().Any(m =>
                (function == SuppFunc.L1andL2 ? m.Function is SuppFunc.L1 or SuppFunc.L2 : m.Function == function) &&
                m.SourceNumber == step.SourceNumber && m.Position == step.PositionNumber && m.DecayNumber == step.DecayNumber && m.SerialBand == step.SerialBand);

        private List<MeasurementPlanStep> PlannedSteps(SuppFunc function) =>
            AppSetup?.MeasurementPlan?.Steps != null && AppSetup.MeasurementPlan.Steps.TryGetValue(PlanKey(function), out var steps) ? steps : new List<MeasurementPlanStep>();

        /// <summary>
        /// The first planned step of the current function that has no measurement yet (null when
        /// all are measured or the function is not planned).
        /// </summary>
        public MeasurementPlanStep NextStep => PlannedSteps(CurrentFunction).FirstOrDefault(s => !IsMeasured(PlanKey(CurrentFunction), s));

        /// <summary>
        /// The planned position of the next step, or (unplanned) the position after the highest one
        /// measured for the current function and source.
        /// </summary>
        public int NextPosition => NextStep?.PositionNumber ??
            GetCurrentPartitionMeasurementsMetadata().Where(m => m.Function == CurrentFunction && m.SourceNumber == CurrentSourceNumber)
                .Select(m => m.Position).DefaultIfEmpty(0).Max() + 1;

        /// <summary>
        /// The first planned function, in plan order, that still has unmeasured steps; the current
        /// function when there is none.
        /// </summary>
        public SuppFunc NextFunction
        {
            get
            {
                if (AppSetup?.MeasurementPlan?.Steps == null) return CurrentFunction;
                foreach (var (function, steps) in AppSetup.MeasurementPlan.Steps)
                    if (steps.Any(s => !IsMeasured(function, s)))
                        return function == SuppFunc.L1andL2 ? SuppFunc.L1 : function;
                return CurrentFunction;
            }
        }

        /// <summary>
        /// Starts the partition's test: speech privacy with Ls, room background with its own
        /// function, otherwise the first function of the plan (L1 when nothing is planned), at the
        /// first unmeasured step.
        /// </summary>
        public void InitializeFunction()
        {
            CurrentFunction = CurrentTestType switch
            {
                SuppTask.SPC => SuppFunc.Ls,
                SuppTask.RoomBckMeasurement => SuppFunc.RoomBackground,
                _ => AppSetup?.MeasurementPlan?.Steps?.Keys.Select(k => k == SuppFunc.L1andL2 ? SuppFunc.L1 : k).DefaultIfEmpty(SuppFunc.L1).First() ?? SuppFunc.L1
            };
            MoveToStep(NextStep);
        }

        private void MoveToStep(MeasurementPlanStep step)
        {
            if (step == null) return;
            CurrentSourceNumber = step.SourceNumber;
            CurrentPosition = step.PositionNumber;
            CurrentDecayNumber = step.DecayNumber;
            CurrentSerialBand = step.SerialBand;
        }

        /// <summary>
        /// Goes on to the next step: the next planned one, or, unplanned, the next position (or
        /// source, decay or serial band when asked; a new source restarts at position 1).
        /// </summary>
        public void IncrementPosition(bool incrementSource, bool incrementDecay, bool incrementSerialBand)
        {
            if (NextStep != null)
            {
                MoveToStep(NextStep);
                return;
            }
            if (incrementSource)
            {
                CurrentSourceNumber++;
                CurrentPosition = 1;
            }
            else if (incrementDecay)
                CurrentDecayNumber++;
            else if (incrementSerialBand)
                CurrentSerialBand++;
            else
                CurrentPosition = NextPosition;
        }

        /// <summary>
        /// True when every planned step of the function has a measurement.
        /// </summary>
        public bool EverythingMeasured(SuppFunc function) => PlannedSteps(function).All(s => IsMeasured(PlanKey(function), s));

        /// <summary>
        /// True when all planned steps at the current source and position are measured.
        /// </summary>
        public bool EverythingInCurrentPositionMeasured() =>
            PlannedSteps(CurrentFunction).Where(s => s.SourceNumber == CurrentSourceNumber && s.PositionNumber == CurrentPosition)
                .All(s => IsMeasured(PlanKey(CurrentFunction), s));

        /// <summary>
        /// Whether the secondary instrument measures too (L1 and L2 taken simultaneously by two
        /// instruments), and the function it measures: L1 when the secondary holds the L1
        /// microphone, otherwise L2. With includeSlave the simultaneous mode alone decides, without
        /// it only the L1/L2 functions do.
        /// </summary>
        public (bool multiwebxi, SuppFunc function) ShouldMeasureMultiPositionOrFunction(bool includeSlave = false)
        {
            var simultaneous = AppSetup != null && IsMultiInstrumentProject && AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously &&
                               CurrentTestType != SuppTask.Impact && (includeSlave || CurrentFunction is SuppFunc.L1 or SuppFunc.L2 or SuppFunc.L1andL2);
            var slaveFunction = AppSetup?.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Secondary ? SuppFunc.L1 : SuppFunc.L2;
            return (simultaneous, simultaneous ? slaveFunction : CurrentFunction);
        }

        public bool IsCurrentTestTypeTriggerSetup(TriggerType triggerType) =>
            AppSetup != null && (CurrentTestType == SuppTask.Impact ? AppSetup.L1L2ImpactTriggerType : AppSetup.L1L2TriggerType) == triggerType;

        public float SelectedTriggerTypeLevel(TriggerType triggerType, SuppFunc function)
        {
            var l1 = function is SuppFunc.L1 or SuppFunc.LF_l1;
            if (CurrentTestType == SuppTask.Impact)
                return triggerType == TriggerType.Level ? AppSetup.L2ImpactTriggerLevel : AppSetup.L2ImpactTriggerLevelAboveB2;
            return triggerType == TriggerType.Level
                ? (l1 ? AppSetup.L1TriggerLevel : AppSetup.L2TriggerLevel)
                : (l1 ? AppSetup.L1TriggerLevelAboveB2 : AppSetup.L2TriggerLevelAboveB2);
        }

        /// <summary>
        /// The assistant prompt of the given kind, with the text named after it. It is shown when
        /// the measurement assistant is on (or showAlways) and not suppressed once by
        /// PreventDisplayAssistant.
        /// </summary>
        public AssistantMessage GetAssistantText(MeasurementAssistantTypes type, bool showAlways = false)
        {
            var show = (showAlways || AppSetup?.MeasurementAssistant == true) && !PreventDisplayAssistant;
            PreventDisplayAssistant = false;
            var text = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "Assistant" + type);
            return new AssistantMessage(show) { AssistantText = text, UsedMeasurementtype = type };
        }

        public void OnCalculationCompleted()
        {
            CalculationCompleted = true;
            RaisePropertyChanged(nameof(CalculationCompleted));
        }

        public void OnSPCCalculationCompleted()
        {
            OnCalculationCompleted();
            // The SPC views listen for this name (relayed by ProjectService).
            RaisePropertyChanged("SPCCalculationCompleted");
        }

        /// <summary>
        /// Parses the creation time from a project name or path part of the form
        /// yyyy_MM_dd_HH_mm_ss (as GetSlmPath writes it); DateTime.MinValue when there is none.
        /// </summary>
        public static DateTime GetCreationTime(string text)
        {
            var match = System.Text.RegularExpressions.Regex.Match(text ?? string.Empty, @"\d{4}_\d{2}_\d{2}_\d{2}_\d{2}_\d{2}");
            return match.Success && DateTime.TryParseExact(match.Value, "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? time
                : DateTime.MinValue;
        }
    }
}
