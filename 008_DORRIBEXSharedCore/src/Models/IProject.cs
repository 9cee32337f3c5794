/*
 * Contract for a project model with property-change notification and annotations: its measurements
 * and current measurement, per-measurement metadata, marker and post-processing settings,
 * calculations, assessments and display flags. A second, larger group serves the building
 * acoustics work: rooms, partitions, the current source and receiver room, test type and function,
 * counters for source, position, decay and serial band, and averaged and result spectra keyed by
 * ParameterConfiguration. Measurements are identified by number plus creation time. Several
 * members come as overload pairs, a short form with defaults and a long form with every field.
 */
using DORRIBEX.Shared.Core.Models.Settings;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using Newtonsoft.Json;
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using MvvmCross;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System.Text.Json;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using System.Text.Json.Serialization;
using static DORRIBEX.Shared.Core.Models.Measurement;

namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Extends INotifyPropertyChanged and IHasAnnotations, so every project also exposes the
    /// Annotations collection.
    /// </summary>
    public interface IProject : INotifyPropertyChanged, IHasAnnotations
    {
        Exception UnexpectedException { get; }

        Guid Id { get; set; }

        /// <summary>
        /// An MvvmCross observable collection, so bound views are notified of adds and removals;
        /// there is no setter, so callers cannot swap the instance through this interface.
        /// </summary>
        MvxObservableCollection<Measurement> Measurements { get; }

        ObservableCollection<string> HiddenTableParameters { get; }
        ObservableCollection<AnnotationType> HiddenMapAnnotations { get; }

        Measurement CurrentMeasurement { get; set; }
        string Name { get; set; }
        string AppliedTemplate { get; set; }
        bool Active { get; set; }
        string SettingsFile { get; set; }
        bool IsDirty { get; set; }
        bool IsDummy { get; set; }
        bool IsMultiInstrumentProject { get; set; }
        /// <summary>
        /// Save has no arguments or result, while Load returns the settings parameters as a list.
        /// </summary>
        void Save();
        List<SettingsParameter> Load();

        bool ProjectVersionIsUnknown { get; }
        bool Loaded { get; set; }
        bool Loading { get; set; }

        /// <summary>
        /// duration is optional and null when omitted.
        /// </summary>
        void AddAnnotation(string path, AnnotationType type, TimeSpan? duration = null);

        string GetSlmPath();
        string NodeOnSlm { get; set; }

        List<Measurement> ChangedMeasurements { get; set; }
        ObservableCollection<MeasurementMetadata> MeasurementsMetadata { get; }
        /// <summary>
        /// Short overload, where setupModePath may be left out; the long overload further down also
        /// records function, rooms, test type and trigger data.
        /// </summary>
        void UpdateMeasurementsMetadata(int measNumber, DateTime creationTime, string setupModePath = "");
        void SaveMetaData();
        /// <summary>
        /// Overload taking a MeasurementsReuse value, written with its full namespace.
        /// </summary>
        void SaveMetaData(DORRIBEX.Shared.Core.BA.Enums.MeasurementsReuse measurementsReuse);
        void SaveMultiProjectData(ProjectMetadata multiProject);
        DateTime CreationTime { get; set; }

        // Markers
        void AddMarkerSettings(List<Marker> markerSetup);
        /// <summary>
        /// Returns a marker list of the same shape that AddMarkerSettings takes.
        /// </summary>
        List<Marker> ReadMarkerSettings();
        string SetupLocation { get; set; }
        bool ShowMarkerEvolutions { get; set; }
        bool ShowTotalMinusExcludeEvolutions { get; set; }
        bool ShowCompressedArea { get; set; }

        bool Compressing { get; set; }
        bool Cancelling { get; set; }
        List<PostProcessingParameter> ReadPostProcessingParametersSettings();

        /// <summary>
        /// Two overloads: an already built parameter list, or a template given as a string.
        /// </summary>
        void AddPostProcessingParametersSettings(List<PostProcessingParameter> postProcessingSetup);
        void AddPostProcessingParametersSettings(string postProcessingSetupTemplate);

        int Version { get; }

        bool DoRaiseProperties { get; set; }

        // Project image
        string OriginalProjectImage { get; set; }
        string ThumbnailProjectImage { get; set; }

        /// <summary>
        /// Markers as generic settings parameters, get-only.
        /// </summary>
        List<SettingsParameter> MarkerSettings { get; }


        MvxObservableCollection<Calculation> Calculations { get; }
        Calculation SelectedCalculation { get; set; }

        string CalculationsString { get; }

        bool ResidualSettingsCorrectForResidual { get; set; }

        bool ShowFastData { get; set; }

        MvxObservableCollection<Assessment> Assessments { get; }
        Assessment SelectedAssessment { get; set; }

        string AssessmentsString { get; }

        bool CalculateBackgroundSound { get; set; }

        Calculation CalculationBeingCreated { get; set; }

        // Building acoustics: setup, rooms and partitions, the current measuring step and results
        // (Project.Ba.cs).
        ProjectAppSetup AppSetup { get; set; }
        /// <summary>
        /// The property is named by a string and its value passed as object, so a misspelt name or
        /// a wrong value type is not caught at compile time.
        /// </summary>
        void UpdateAppSetup(string propertyName, object value);
        MvxObservableCollection<Room> Rooms { get; }
        MvxObservableCollection<Partition> Partitions { get; }
        Partition CurrentPartition { get; set; }
        Room CurrentSourceRoom { get; set; }
        Room CurrentReceiverRoom { get; set; }
        /// <summary>
        /// Nested types of BACalculation, also used by the step, trigger and metadata members
        /// below.
        /// </summary>
        BACalculation.SuppTask CurrentTestType { get; set; }
        BACalculation.SuppFunc CurrentFunction { get; set; }
        int CurrentSourceNumber { get; set; }
        int CurrentPosition { get; set; }
        int CurrentDecayNumber { get; set; }
        int CurrentSerialBand { get; set; }
        string CurrentPowerAmpID { get; set; }
        bool IsLocked { get; set; }
        bool MeasurementPlanChanged { get; set; }
        /// <summary>
        /// Two separate redo slots, each holding one metadata entry.
        /// </summary>
        MeasurementMetadata MeasurementBeingRedone { get; set; }
        MeasurementMetadata MeasurementBeingRedone2 { get; set; }
        MeasurementMetadata MeasurementTobeMoved { get; set; }
        bool CalculationCompleted { get; }
        bool MeasurementDetached { get; }
        bool MeasurementMoved { get; }
        bool MeasurementsImported { get; }
        bool IxvolioUnreachable { get; set; }
        bool IsShowingWaitForSource { get; set; }
        bool IsShowingIxvolioMessage { get; set; }
        bool IsShowingLevelAboveB2Warning { get; set; }
        bool PreventDisplayAssistant { get; set; }
        bool IsUsingNormalTriggerLevel { get; set; }
        bool IsManualSwitchingSource { get; }
        bool ResultsPerSource { get; }
        bool IsTraffic { get; }
        bool IsTrafficFormula { get; }
        bool ShowNextButton { get; }
        /// <summary>
        /// Keyed by ParameterConfiguration: one spectrum per key here and in Results, one float in
        /// SingleValues, and lists in the two SPC dictionaries.
        /// </summary>
        Dictionary<ParameterConfiguration, CPBSpectrum> Averages { get; }
        Dictionary<ParameterConfiguration, CPBSpectrum> Results { get; }
        Dictionary<ParameterConfiguration, float> SingleValues { get; }
        Dictionary<ParameterConfiguration, List<CPBSpectrum>> SPCAverages { get; }
        Dictionary<ParameterConfiguration, List<SPCResultValue>> SPCResults { get; }
        /// <summary>
        /// Keyed by string, unlike the dictionaries above; T2EnsembleAverage holds a single value.
        /// </summary>
        Dictionary<string, RoomAverageRT> T2EnsembleAverages { get; }
        RoomAverageRT T2EnsembleAverage { get; set; }
        /// <summary>
        /// measurement defaults to null when omitted.
        /// </summary>
        void SetCurrentMeasurementNoClear(Measurement measurement = null);
        /// <summary>
        /// For each metadata entry, a pair of arrays: floats and longs.
        /// </summary>
        Dictionary<MeasurementMetadata, (float[], long[])> LF_l2Corrected { get; }
        List<CPBSpectrum> L1Spectra { get; set; }
        List<CPBSpectrum> L2Spectra { get; set; }
        CPBSpectrum Dtr { get; set; }
        string CalculationsFile { get; }
        string CalculationsFileOld { get; }
        /// <summary>
        /// A HashSet, so each partition calculations file name is held once however often it is
        /// added.
        /// </summary>
        HashSet<string> PartitionCalculationsFiles { get; }
        bool UsesOldCalculationFile { get; }
        void CreatePartitionCalculationsFile(Partition partition);
        void ProjectCalFileToPartitionCalFile();
        void UpdatePartitionIDs();
        /// <summary>
        /// updateFunction is false unless passed.
        /// </summary>
        void SetRoomsAndTestType(Room sourceRoom, Room receiverRoom, BACalculation.SuppTask testType, bool updateFunction = false);
        /// <summary>
        /// Returns a lazy-capable IEnumerable, while the two members below return materialised
        /// lists.
        /// </summary>
        IEnumerable<Partition> PartitionsWithSameSourceRoom(Partition partition);
        List<Partition> GetNonCompatiblePartitions(Partition partition);
        List<Partition> GetCompatiblePartitions(Partition partition);
        (string, List<string>) CreateFrequencyList(string serialBands);
        AxisDescriptor GetDisplayAxisDescriptor(FrequencyRangeSetting frequencyRange);
        CPBSpectrum GetDisplaySpectrum(CPBSpectrum spectrum);
        CPBSpectrum GetDisplaySpectrum(CPBSpectrum spectrum, FrequencyRangeSetting range);
        /// <summary>
        /// Short form with includeExcluded true and function null by default; the overload below
        /// needs every argument and also takes the rooms and test type.
        /// </summary>
        List<MeasurementMetadata> GetFunctionMeasurementsMetadata(bool includeExcluded = true, BACalculation.SuppFunc? function = null);
        List<MeasurementMetadata> GetFunctionMeasurementsMetadata(bool includeExcluded, BACalculation.SuppFunc function, Room sourceRoom, Room receiverRoom, BACalculation.SuppTask testType);
        List<MeasurementMetadata> GetLinkedFunctionMeasurementsMetadata(BACalculation.SuppFunc? function = null);
        List<MeasurementMetadata> GetCurrentPartitionMeasurementsMetadata();
        /// <summary>
        /// Long overload: every field of a metadata entry, from function and rooms to serial
        /// number, is passed explicitly, with reUsedInPartitionIDs as a list of ints.
        /// </summary>
        void UpdateMeasurementsMetadata(int measNumber, DateTime creationTime, BACalculation.SuppFunc function, int sourceRoomID, int receiverRoomID,
            BACalculation.SuppTask testType, bool excluded, int sourceNumber, int position, List<int> reUsedInPartitionIDs, string originalProject,
            Excitation excitation, float triggerLevel, float triggerLevelInterrupted, Enums.MeasurementMode measurementMode, int decayNumber, int serialBand,
            string powerAmpID, string serialNo);
        /// <summary>
        /// removeSerialBands has no default and must always be given.
        /// </summary>
        void DetachMeasurementFromProject(MeasurementMetadata measurement, bool removeSerialBands);
        void PasteMeasurementToNewPosition(MeasurementMetadata measurement);
        MeasurementPlanStep NextStep { get; }
        int NextPosition { get; }
        BACalculation.SuppFunc NextFunction { get; }
        void InitializeFunction();
        /// <summary>
        /// Three required bool flags, named for source, decay and serial band.
        /// </summary>
        void IncrementPosition(bool incrementSource, bool incrementDecay, bool incrementSerialBand);
        bool EverythingMeasured(BACalculation.SuppFunc function);
        bool EverythingInCurrentPositionMeasured();
        (bool multiwebxi, BACalculation.SuppFunc function) ShouldMeasureMultiPositionOrFunction(bool includeSlave = false);
        /// <summary>
        /// Trigger members take the TriggerType from the Enums namespace, written as
        /// Enums.TriggerType.
        /// </summary>
        bool IsCurrentTestTypeTriggerSetup(Enums.TriggerType triggerType);
        float SelectedTriggerTypeLevel(Enums.TriggerType triggerType, BACalculation.SuppFunc function);
        /// <summary>
        /// showAlways defaults to false.
        /// </summary>
        AssistantMessage GetAssistantText(Enums.MeasurementAssistantTypes type, bool showAlways = false);
        /// <summary>
        /// Two completion hooks: a general one and one for the SPC results.
        /// </summary>
        void OnCalculationCompleted();
        void OnSPCCalculationCompleted();
    }
}
