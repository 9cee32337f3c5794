/*
 * Holds one project's measurement, source-control, report and room-background settings as
 * observable properties and converts them to and from Newtonsoft JSON. The copy constructor takes
 * each value from a source setup, except that task-specific airborne, facade and impact values can
 * come from the project's current setup instead. CreateProjectAppSetup deserializes stored JSON,
 * fills in values that older JSON lacks, recomputes the derived TriggerRepeat flag and builds a
 * fresh MeasurementPlan. SetSetup is the by-name edit path: it sets one property through
 * reflection and then re-syncs planned flags, derived parameters, the plan and the frequency
 * bounds. Finally it publishes a copy as the project service's default setup. The band helpers
 * translate between band codes, frequency labels and the octave or third-octave choice held in
 * BandwidthDelta.
 */
using System;
using System.Linq;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;


namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Every setter goes through SetProperty, which stores the value and raises PropertyChanged
    /// only when it differs, so bound views follow edits. MeasurementPlan is left out of the JSON
    /// and is rebuilt by the copy constructor, CreateProjectAppSetup and SetSetup.
    /// </summary>
    public class ProjectAppSetup : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// New instances and copies start with this value through the _setupVersion initializer.
        /// Both loaders return null for settings JSON whose SetupVersion is greater; for example, a
        /// stored 2 against a current 1 is rejected when fromSettings is true.
        /// </summary>
        public const int CurrentSetupVersion = 1;
        /// <summary>
        /// Leaves every field at its initializer default and MeasurementPlan null. Newtonsoft uses
        /// this public parameterless constructor when it deserializes, so loaded objects start from
        /// these defaults and only keys found in the JSON overwrite them.
        /// </summary>
        public ProjectAppSetup()
        {
        }

        /// <summary>
        /// The default testType, NoOfTasks, copies every value from setup. Airborne, Facade or
        /// Impact copies only that task's values from setup and takes the other tasks' values from
        /// project.AppSetup, so editing one task leaves the others as the project already has them.
        /// </summary>
        public ProjectAppSetup(IProject project, ProjectAppSetup setup, SuppTask testType = SuppTask.NoOfTasks)
        {
            // A null source returns at once with all defaults and a null MeasurementPlan;
            // SetDerivedParameters is not run and no exception is raised.
            if (setup == null) return;
            // With NoOfTasks forced, every conditional below takes its setup branch, so
            // project.AppSetup is never read when the project or its setup is null.
            if (project?.AppSetup == null) testType = SuppTask.NoOfTasks;

            Standard = setup.Standard;
            Excitation = setup.Excitation;
            MeasurementMode = setup.MeasurementMode;
            MeasurementModeT2 = setup.MeasurementModeT2;
            T2SerialBands = setup.T2SerialBands;
            SerialBands = setup.SerialBands;
            BandwidthDelta = setup.BandwidthDelta;
            BottomFrequency = setup.BottomFrequency;
            TopFrequency = setup.TopFrequency;
            BottomFrequencyDisplay = setup.BottomFrequencyDisplay;
            TopFrequencyDisplay = setup.TopFrequencyDisplay;
            UseDisplayFrequencies = setup.UseDisplayFrequencies;
            ReUseT2 = setup.ReUseT2;
            ReUseB2 = setup.ReUseB2;
            ReUseL1 = setup.ReUseL1;
            BuildUpTimeT2 = setup.BuildUpTimeT2;
            // Each task-specific value is picked by testType. Trace with testType = Facade:
            // BuildUpTimeL1L2Facade comes from setup, while BuildUpTimeL1L2Airborne and
            // BuildUpTimeL2Impact come from project.AppSetup. With NoOfTasks all three come from
            // setup.
            BuildUpTimeL1L2Airborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.BuildUpTimeL1L2Airborne
                : project.AppSetup.BuildUpTimeL1L2Airborne;
            BuildUpTimeL1L2Facade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.BuildUpTimeL1L2Facade
                : project.AppSetup.BuildUpTimeL1L2Facade;
            BuildUpTimeL2Impact = testType == SuppTask.NoOfTasks || testType == SuppTask.Impact
                ? setup.BuildUpTimeL2Impact
                : project.AppSetup.BuildUpTimeL2Impact;

            // Trigger types and levels have no per-task choice; they are taken from setup for
            // every testType.
            L1L2TriggerType = setup.L1L2TriggerType;
            L1TriggerLevel = setup.L1TriggerLevel;
            L2TriggerLevel = setup.L2TriggerLevel;

            L1TriggerLevelAboveB2 = setup.L1TriggerLevelAboveB2;
            L2TriggerLevelAboveB2 = setup.L2TriggerLevelAboveB2;

            L1L2ImpactTriggerType = setup.L1L2ImpactTriggerType;
            L2ImpactTriggerLevel = setup.L2ImpactTriggerLevel;
            L2ImpactTriggerLevelAboveB2 = setup.L2ImpactTriggerLevelAboveB2;

            TriggerLevel = setup.TriggerLevel;
            // This copied value does not last: the SetDerivedParameters call further down
            // overwrites TriggerRepeat from Excitation, SourceControlT2 and MeasurementAssistant.
            TriggerRepeat = setup.TriggerRepeat;
            RefCurveIncrement = setup.RefCurveIncrement;
            
            EnsembleAveraging = setup.EnsembleAveraging;
            CorrectLowFrequency = setup.CorrectLowFrequency;
            T0 = setup.T0;
            CalculateUsing = setup.CalculateUsing;
            CorrectForBackgroundNoise = setup.CorrectForBackgroundNoise;
            L1Check6dBRule = setup.L1Check6dBRule;
            L1L2CheckStdDeviation = setup.L1L2CheckStdDeviation;
            L1L2MeasurementTime = setup.L1L2MeasurementTime;
            B2MeasurementTime = setup.B2MeasurementTime;
            B2PresetTime = setup.B2PresetTime;
            L1L2PresetTime = setup.L1L2PresetTime;
            // Formula is the airborne formula and follows the Airborne task. ImpactFormula follows
            // Impact and FacadeFormula follows Facade, like the other per-task values.
            Formula = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.Formula
                : project.AppSetup.Formula;
            ImpactFormula = testType == SuppTask.NoOfTasks || testType == SuppTask.Impact
                    ? setup.ImpactFormula
                    : project.AppSetup.ImpactFormula;
            FacadeFormula = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.FacadeFormula
                : project.AppSetup.FacadeFormula;

            // Source control for airborne and facade L1/L2 is chosen per task. The T2 value on the
            // next line is shared and always comes from setup.
            SourceControlL1L2Airborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.SourceControlL1L2Airborne 
                : project.AppSetup.SourceControlL1L2Airborne;
            SourceControlL1L2Facade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.SourceControlL1L2Facade
                : project.AppSetup.SourceControlL1L2Facade;
            // SetDerivedParameters reads SourceControlT2, so it has to be copied before that call
            // runs.
            SourceControlT2 = setup.SourceControlT2;

            // Escape times follow the same per-task rule. EscapeTimeT2 below is shared and always
            // copied from setup.
            EscapeTimeL1L2Airborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.EscapeTimeL1L2Airborne
                : project.AppSetup.EscapeTimeL1L2Airborne;

            EscapeTimeL1L2Facade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.EscapeTimeL1L2Facade
                : project.AppSetup.EscapeTimeL1L2Facade;


            EscapeTimeT2 = setup.EscapeTimeT2;
            SourceControlT2NoiseType = setup.SourceControlT2NoiseType;
            // Noise type, output gain, output mode and power compensation each have airborne and
            // facade variants chosen by testType. The T2 variants are always copied from setup.
            SourceControlL1L2NoiseTypeAirborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.SourceControlL1L2NoiseTypeAirborne
                : project.AppSetup.SourceControlL1L2NoiseTypeAirborne;
            SourceControlL1L2NoiseTypeFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.SourceControlL1L2NoiseTypeFacade
                : project.AppSetup.SourceControlL1L2NoiseTypeFacade;
            SourceControlL1L2OutputGainAirborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.SourceControlL1L2OutputGainAirborne
                : project.AppSetup.SourceControlL1L2OutputGainAirborne;
            SourceControlL1L2OutputGainFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.SourceControlL1L2OutputGainFacade
                : project.AppSetup.SourceControlL1L2OutputGainFacade;
            SourceControlT2OutputGain = setup.SourceControlT2OutputGain;
            SourceControlL1L2OutputModeAirborne =
                testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                    ? setup.SourceControlL1L2OutputModeAirborne
                    : project.AppSetup.SourceControlL1L2OutputModeAirborne;
            SourceControlL1L2OutputModeFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.SourceControlL1L2OutputModeFacade
                : project.AppSetup.SourceControlL1L2OutputModeFacade;

            SourceControlPowerCompensationL1L2Airborne =
                testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                    ? setup.SourceControlPowerCompensationL1L2Airborne
                    : project.AppSetup.SourceControlPowerCompensationL1L2Airborne;
            SourceControlPowerCompensationL1L2Facade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.SourceControlPowerCompensationL1L2Facade
                : project.AppSetup.SourceControlPowerCompensationL1L2Facade;
            SourceControlPowerCompensationT2 = setup.SourceControlPowerCompensationT2;
            // The LF corner counts are shared across tasks and copied unconditionally.
            L1L2NoOfLFSourceCorners = setup.L1L2NoOfLFSourceCorners;
            L1L2NoOfLFReceiverCorners = setup.L1L2NoOfLFReceiverCorners;

            // IndoorMethod is shared and always comes from setup, while OutDoorMethod is treated
            // as a facade setting and follows testType.
            IndoorMethod = setup.IndoorMethod;
            OutDoorMethod = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.OutDoorMethod
                : project.AppSetup.OutDoorMethod;

            // Order strings, report settings and planning flags are copied unconditionally.
            // MeasurementPlan reads them when it is built at the end.
            MeasurementOrder = setup.MeasurementOrder;
            MeasurementOrderLF = setup.MeasurementOrderLF;
            PartitionOrder = setup.PartitionOrder;
            ExtendFrequencyRange = setup.ExtendFrequencyRange;
            MeasureL1L2 = setup.MeasureL1L2;
            MeasureL1L2L1Instrument = setup.MeasureL1L2L1Instrument;
            ReportSettingsYAxis = setup.ReportSettingsYAxis;
            ReportSettingsShiftedReference = setup.ReportSettingsShiftedReference;
            ReportSettingsGraphColor = setup.ReportSettingsGraphColor;
            ReportSettingsClient = setup.ReportSettingsClient;
            ReportSettingsTestInstitute = setup.ReportSettingsTestInstitute;
            ReportSettingsSignature = setup.ReportSettingsSignature;
            ReportSettingsDateOfSignature = setup.ReportSettingsDateOfSignature;
            ReportSettingsEvaluateFlanking = setup.ReportSettingsEvaluateFlanking;
            ReportSettingsFollowingException = setup.ReportSettingsFollowingException;

            PlannedMeasurements = setup.PlannedMeasurements;
            // Assigning through the property runs SetDerivedParameters at once. Excitation and
            // SourceControlT2 are already copied at this point, so the result matches the explicit
            // call further down.
            MeasurementAssistant = setup.MeasurementAssistant;
            L1L2PlannedMeasurement = setup.L1L2PlannedMeasurement;
            // Source and microphone counts are per task: airborne counts follow Airborne, facade
            // counts follow Facade, and impact counts follow Impact.
            L1L2NoOfSourcesAirborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.L1L2NoOfSourcesAirborne
                : project.AppSetup.L1L2NoOfSourcesAirborne;
            L1L2NoOfSourcesFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.L1L2NoOfSourcesFacade
                : project.AppSetup.L1L2NoOfSourcesFacade;
            L1L2L1NoOfMicAirborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.L1L2L1NoOfMicAirborne
                : project.AppSetup.L1L2L1NoOfMicAirborne;
            L1L2L2NoOfMicAirborne = testType == SuppTask.NoOfTasks || testType == SuppTask.Airborne
                ? setup.L1L2L2NoOfMicAirborne
                : project.AppSetup.L1L2L2NoOfMicAirborne;
            L1L2L1NoOfMicFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.L1L2L1NoOfMicFacade
                : project.AppSetup.L1L2L1NoOfMicFacade;
            L1L2L2NoOfMicFacade = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.L1L2L2NoOfMicFacade
                : project.AppSetup.L1L2L2NoOfMicFacade;
            // B2 microphone count and the T2 counts and increments below are shared and always
            // come from setup.
            B2NoOfMic = setup.B2NoOfMic;
            L2NoOfSourcesImpact = testType == SuppTask.NoOfTasks || testType == SuppTask.Impact
                ? setup.L2NoOfSourcesImpact
                : project.AppSetup.L2NoOfSourcesImpact;
            L2L2NoOfMicImpact = testType == SuppTask.NoOfTasks || testType == SuppTask.Impact
                ? setup.L2L2NoOfMicImpact
                : project.AppSetup.L2L2NoOfMicImpact;
            L1L2Increment = setup.L1L2Increment;

            T2PlannedMeasurement = setup.T2PlannedMeasurement;
            T2NoOfSources = setup.T2NoOfSources;
            T2NoOfMic = setup.T2NoOfMic;
            T2Increment = setup.T2Increment;
            L1PositionMeasureType = setup.L1PositionMeasureType;
            L2PositionMeasureType = setup.L2PositionMeasureType;
            B2PositionMeasureType = setup.B2PositionMeasureType;
            T2PositionMeasureType = setup.T2PositionMeasureType;

            AutoAcceptMeasurement = setup.AutoAcceptMeasurement;
            AutoAcceptMeasurementT2 = setup.AutoAcceptMeasurementT2;

            // SamplingInterval has a private setter, which this constructor can use because it is
            // inside the class.
            SamplingInterval = setup.SamplingInterval;
            GeneratorOnSamples = setup.GeneratorOnSamples;
            RubberHammer = setup.RubberHammer;
            FloorType = setup.FloorType;
            // TrafficType and TrafficMeasured are treated as facade settings and follow testType
            // like the other facade values.
            TrafficType = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.TrafficType
                : project.AppSetup.TrafficType;
            Cr = setup.Cr;
            CL = setup.CL;
            COILR_Correction = setup.COILR_Correction;
            OITL_Correction = setup.OITL_Correction;
            NumberOfElements = setup.NumberOfElements;
            TrafficMeasured = testType == SuppTask.NoOfTasks || testType == SuppTask.Facade
                ? setup.TrafficMeasured
                : project.AppSetup.TrafficMeasured;
            // Like TriggerLevel, TriggerLevelInterrupted is copied before SetDerivedParameters
            // runs, so TriggerLevelCurrent is consistent on the copy.
            TriggerLevelInterrupted = setup.TriggerLevelInterrupted;
            NoOfDecays = setup.NoOfDecays;
            L2AudioStream = setup.L2AudioStream;
            B2AudioStream = setup.B2AudioStream;
            ListenQuality = setup.ListenQuality;
            AnalysisQuality = setup.AnalysisQuality;
            // Recomputes TriggerRepeat after Excitation, SourceControlT2 and MeasurementAssistant
            // are in place, overriding the value copied above.
            SetDerivedParameters();
            // Room background settings are copied after the derived-parameter step;
            // SetDerivedParameters does not read them, so the order does not matter here.
            RoomBckplannedMeasurements = setup.RoomBckplannedMeasurements;
            RoomBckb2NoOfMic = setup.RoomBckb2NoOfMic;
            RoomBckB2MeasurementTime = setup.RoomBckB2MeasurementTime;
            RoomBckB2PresetTime = setup.RoomBckB2PresetTime;
            RoomsBckResultParameter = setup.RoomsBckResultParameter;
            RoomsBckResult = setup.RoomsBckResult;

            // SPC settings are shared and are copied from setup for every testType.
            SPCMeasurementOrder = setup.SPCMeasurementOrder;
            SpcIndoorMethod = setup.SpcIndoorMethod;
            SPCNoOfRPMic = setup.SPCNoOfRPMic;
            SPCNoOfSRMic = setup.SPCNoOfSRMic;
            SPCNoOfSources = setup.SPCNoOfSources;
            SPCRPMeasurementTime = setup.SPCRPMeasurementTime;
            SPCSRMeasurementTime = setup.SPCSRMeasurementTime;
            SPCRPPresetTime = setup.SPCRPPresetTime;
            SPCSRPresetTime = setup.SPCSRPresetTime;

            BuildUpTimeSPC = setup.BuildUpTimeSPC;
            EscapeTimeSPC = setup.EscapeTimeSPC;
            TriggerLevelSPC = setup.TriggerLevelSPC;
            SPCIncrement = setup.SPCIncrement;
            SourceControlSPC = setup.SourceControlSPC;
            SourceControlSPCNoiseType = setup.SourceControlSPCNoiseType;
            SourceControlSPCOutputGain = setup.SourceControlSPCOutputGain;
            SourceControlSPCOutputMode = setup.SourceControlSPCOutputMode;
            SourceControlSPCPowerCompensation = setup.SourceControlSPCPowerCompensation;
            // Built last so the plan sees every copied value. It receives this object rather than
            // the source setup.
            MeasurementPlan = new MeasurementPlan(project, this);
        }
        #region AppSetup properties
        /// <summary>
        /// Not copied by the copy constructor, so a copy always carries CurrentSetupVersion even
        /// when the source was loaded with a different stored version.
        /// </summary>
        private int _setupVersion = CurrentSetupVersion;
        [JsonProperty]
        public int SetupVersion
        {
            get => _setupVersion;
            set => SetProperty(ref _setupVersion, value);
        }

        private SuppStd _standard = SuppStd.ISO;
        [JsonProperty]
        public SuppStd Standard
        {
            get => _standard;

            set => SetProperty(ref _standard, value);
        }
        private OutDoorMethod _outDoorMethod = OutDoorMethod.ElementLoudspeaker;

        [JsonProperty]
        public OutDoorMethod OutDoorMethod
        {
            get => _outDoorMethod;

            set => SetProperty(ref _outDoorMethod, value);
        }
        private Excitation _excitation = Excitation.Impulsive;

        [JsonProperty]
        public Excitation Excitation
        {
            get => _excitation;

            set => SetProperty(ref _excitation, value);
        }

        private MeasurementMode _measurementMode = MeasurementMode.Parallel;

        [JsonProperty]
        public MeasurementMode MeasurementMode
        {
            get => _measurementMode;

            set => SetProperty(ref _measurementMode, value);
        }

        private MeasurementMode _measurementModeT2 = MeasurementMode.Parallel;

        [JsonProperty]
        public MeasurementMode MeasurementModeT2
        {
            get => _measurementModeT2;

            set => SetProperty(ref _measurementModeT2, value);
        }

        /// <summary>
        /// Changing this through SetSetup rebuilds MeasurementPlan.
        /// </summary>
        private string _t2SerialBands = "";

        [JsonProperty]
        public string T2SerialBands
        {
            get => _t2SerialBands;
            set => SetProperty(ref _t2SerialBands, value);
        }
        /// <summary>
        /// Maps a band code to a display label: codes 2 to 9 are the octave labels from 63 Hz to 8
        /// kHz, and codes 17 to 40 are the third-octave labels from 50 Hz to 10 kHz. For example, 6
        /// and 30 both return "1 kHz".
        /// </summary>
        public string GetSerialBandName(int serialBand)
        {
            switch (serialBand)
            {
                case 2:
                    return "63 Hz";
                case 3:
                    return "125 Hz";
                case 4:
                    return "250 Hz";
                case 5:
                    return "500 Hz";
                case 6:
                    return "1 kHz";
                case 7:
                    return "2 kHz";
                case 8:
                    return "4 kHz";
                case 9:
                    return "8 kHz";
 
                // Third-octave codes rise by one per band. For example, 27 gives "500 Hz" and 28
                // gives "630 Hz".
                case 17:
                    return "50 Hz";
                case 18:
                    return "63 Hz";
                case 19:
                    return "80 Hz";
                case 20:
                    return "100 Hz";
                case 21:
                    return "125 Hz";
                case 22:
                    return "160 Hz";
                case 23:
                    return "200 Hz";
                case 24:
                    return "250 Hz";
                case 25:
                    return "315 Hz";
                case 26:
                    return "400 Hz";
                case 27:
                    return "500 Hz";
                case 28:
                    return "630 Hz";
                case 29:
                    return "800 Hz";
                case 30:
                    return "1 kHz";
                case 31:
                    return "1.25 kHz";
                case 32:
                    return "1.6 kHz";
                case 33:
                    return "2 kHz";
                case 34:
                    return "2.5 kHz";
                case 35:
                    return "3.15 kHz";
                case 36:
                    return "4 kHz";
                case 37:
                    return "5 kHz";
                case 38:
                    return "6.3 kHz";
                case 39:
                    return "8 kHz";
                case 40:
                    return "10 kHz";
                // Any other code, including 0, 1 and 10 to 16, gives null, so callers must handle
                // a missing label.
                default:
                    return null;
            }
        }
        /// <summary>
        /// Reverse lookup from a short frequency key to a band code, with the table chosen by
        /// BandwidthDelta. Keys use a bare "k" and no unit, so a label from GetSerialBandName such
        /// as "1 kHz" matches no case and gives 0.
        /// </summary>
        public int GetSerialBand(string frequency)
        {
            // Only BandwidthDelta equal to 1 uses the octave table; any other value, including the
            // default 3, uses the third-octave table. Trace for "63": a delta of 1 gives 2, and a
            // delta of 3 gives 18.
            if (BandwidthDelta == 1)
            {
                switch (frequency)
                {
                    case "63":
                        return 2;
                    case "125":
                        return 3;
                    case "250":
                        return 4;
                    case "500":
                        return 5;
                    case "1k":
                        return 6;
                    case "2k":
                        return 7;
                    case "4k":
                        return 8;
                    case "8k":
                        // Keys that are valid only for third-octave bands, such as "80", match
                        // nothing here and fall through to the final return.
                        return 9;

                }
            }
            else
            {
                // Every key shared with the octave table maps to a different code here. For
                // example, "1k" gives 6 above and 30 here.
                switch (frequency)
                {
                    case "50":
                        return 17;
                    case "63":
                        return 18;
                    case "80":
                        return 19;
                    case "100":
                        return 20;
                    case "125":
                        return 21;
                    case "160":
                        return 22;
                    case "200":
                        return 23;
                    case "250":
                        return 24;
                    case "315":
                        return 25;
                    case "400":
                        return 26;
                    case "500":
                        return 27;
                    case "630":
                        return 28;
                    case "800":
                        return 29;
                    case "1k":
                        return 30;
                    case "1.25k":
                        return 31;
                    case "1.6k":
                        return 32;
                    case "2k":
                        return 33;
                    case "2.5k":
                        return 34;
                    case "3.15k":
                        return 35;
                    case "4k":
                        return 36;
                    case "5k":
                        return 37;
                    case "6.3k":
                        return 38;
                    case "8k":
                        return 39;
                    case "10k":
                        return 40;
                }
            }

            // Returned for any key that is not in the chosen table, including null, because a
            // switch on a null string matches no case.
            return 0;
        }

        /// <summary>
        /// Changing this through SetSetup rebuilds MeasurementPlan.
        /// </summary>
        private string _serialBands = "";
        [JsonProperty]
        public string SerialBands
        {
            get => _serialBands;
            set => SetProperty(ref _serialBands, value);
        }

        /// <summary>
        /// CreateProjectAppSetup and SetSetup both reset this from BandwidthDelta, and SetSetup
        /// overwrites it with BottomFrequencyDisplay when AllowDisplayFrequencies is false.
        /// Changing it through SetSetup rebuilds MeasurementPlan; TopFrequency is not in that
        /// rebuild list.
        /// </summary>
        private int _bottomFrequency = 0;
        public int BottomFrequency
        {
            get => _bottomFrequency;

            set => SetProperty(ref _bottomFrequency, value);
        }
        /// <summary>
        /// The defaults 0 and 32 are the same bounds SetSetup assigns for any BandwidthDelta other
        /// than 1.
        /// </summary>
        private int _topFrequency = 32;

        /// <summary>
        /// When false, every SetSetup call copies the display bounds into BottomFrequency and
        /// TopFrequency. CreateProjectAppSetup sets it to fromSettings only for JSON that lacks
        /// "UseDisplayFrequencies". The copy constructor does not copy it, so copies start with
        /// true.
        /// </summary>
        public bool AllowDisplayFrequencies { get; set; } = true;
        /// <summary>
        /// CreateProjectAppSetup checks for this name in the raw JSON text to tell which frequency
        /// fields the stored data already had.
        /// </summary>
        public bool UseDisplayFrequencies { get; set; } = true;

        public int TopFrequency
        {
            get => _topFrequency;

            set => SetProperty(ref _topFrequency, value);
        }

        /// <summary>
        /// The defaults 9 and 24 are the display bounds SetSetup assigns for any BandwidthDelta
        /// other than 1.
        /// </summary>
        private int _bottomFrequencyDisplay = 9;
        public int BottomFrequencyDisplay
        {
            get => _bottomFrequencyDisplay;

            set => SetProperty(ref _bottomFrequencyDisplay, value);
        }
        private int _topFrequencyDisplay = 24;
        public int TopFrequencyDisplay
        {
            get => _topFrequencyDisplay;

            set => SetProperty(ref _topFrequencyDisplay, value);
        }
        /// <summary>
        /// Only a value of 1 selects the octave table in GetSerialBand. Changing it through
        /// SetSetup resets all four bounds. Trace for 1: BottomFrequency 1, TopFrequency 31,
        /// BottomFrequencyDisplay 10, TopFrequencyDisplay 22. Any other value gives 0, 32, 9 and
        /// 24.
        /// </summary>
        private int _bandwidthDelta = 3;
        public int BandwidthDelta
        {
            get => _bandwidthDelta;

            set => SetProperty(ref _bandwidthDelta, value);
        }

        /// <summary>
        /// ShouldReUse and GetReuse read the three ReUse modes; any mode other than Off counts as
        /// reuse.
        /// </summary>
        private ReUseMode _reUseT2 = ReUseMode.Automatic;
        [JsonProperty]
        public ReUseMode ReUseT2
        {
            get => _reUseT2;

            set => SetProperty(ref _reUseT2, value);
        }
        private ReUseMode _reUseB2 = ReUseMode.Automatic;

        [JsonProperty]
        public ReUseMode ReUseB2
        {
            get => _reUseB2;
            set => SetProperty(ref _reUseB2, value);
        }
        private ReUseMode _reUseL1 = ReUseMode.Off;

        [JsonProperty]
        public ReUseMode ReUseL1
        {
            get => _reUseL1;

            set => SetProperty(ref _reUseL1, value);
        }

        /// <summary>
        /// Shared by all tasks and always copied from the source setup; the L1/L2 build-up times
        /// below are chosen per task.
        /// </summary>
        private int _buildUpTimeT2 = 2;
        public int BuildUpTimeT2
        {
            get => _buildUpTimeT2;

            set => SetProperty(ref _buildUpTimeT2, value);
        }
        /// <summary>
        /// Chosen by the copy constructor only when testType is Airborne or NoOfTasks; otherwise
        /// the project's current value is kept.
        /// </summary>
        private int _buildUpTimeL1L2Airborne = 1;
        public int BuildUpTimeL1L2Airborne
        {
            get => _buildUpTimeL1L2Airborne;

            set => SetProperty(ref _buildUpTimeL1L2Airborne, value);
        }
        /// <summary>
        /// Chosen by the copy constructor only when testType is Facade or NoOfTasks.
        /// </summary>
        private int _buildUpTimeL1L2Facade = 1;
        public int BuildUpTimeL1L2Facade
        {
            get => _buildUpTimeL1L2Facade;

            set => SetProperty(ref _buildUpTimeL1L2Facade, value);
        }
        /// <summary>
        /// Chosen by the copy constructor only when testType is Impact or NoOfTasks.
        /// </summary>
        private int _buildUpTimeL2Impact = 1;
        public int BuildUpTimeL2Impact
        {
            get => _buildUpTimeL2Impact;

            set => SetProperty(ref _buildUpTimeL2Impact, value);
        }

        private int _buildUpTimeL2Facade = 1;
        public int BuildUpTimeL2Facade
        {
            get => _buildUpTimeL2Facade;

            set => SetProperty(ref _buildUpTimeL2Facade, value);
        }


        /// <summary>
        /// Both preset durations default to 15 seconds and are copied unconditionally by the copy
        /// constructor.
        /// </summary>
        private TimeSpan _l1l2TimeSpan = TimeSpan.FromSeconds(15);
        public TimeSpan L1L2PresetTime
        {
            get => _l1l2TimeSpan;
            set => SetProperty(ref _l1l2TimeSpan, value);
        }

        private TimeSpan _b2TimeSpan = TimeSpan.FromSeconds(15);
        public TimeSpan B2PresetTime
        {
            get => _b2TimeSpan;
            set => SetProperty(ref _b2TimeSpan, value);
        }

        /// <summary>
        /// Picks the trigger level for the current excitation. With the defaults, Impulsive gives
        /// 80 and any other excitation gives TriggerLevelInterrupted, which is 70.
        /// </summary>
        public float TriggerLevelCurrent => (Excitation == Excitation.Impulsive) ? TriggerLevel : TriggerLevelInterrupted;
        /// <summary>
        /// Airborne L1/L2 and impact use separate trigger types, both Level by default, and both
        /// are copied for every task.
        /// </summary>
        private TriggerType _l1l2TriggerType = TriggerType.Level;
        public TriggerType L1L2TriggerType
        {
            get => _l1l2TriggerType;

            set => SetProperty(ref _l1l2TriggerType, value);
        }
        /// <summary>
        /// The impact trigger type and levels are copied unconditionally by the copy constructor,
        /// even though they belong to the impact task.
        /// </summary>
        private TriggerType _l1L2ImpactTriggerType = TriggerType.Level;
        public TriggerType L1L2ImpactTriggerType
        {
            get => _l1L2ImpactTriggerType;
            set => SetProperty(ref _l1L2ImpactTriggerType, value);
        }

        private float _triggerLevel = 80f;

        public float TriggerLevel
        {
            get => _triggerLevel;

            set => SetProperty(ref _triggerLevel, value);
        }
        /// <summary>
        /// L1 and L2 absolute levels default to 50; their AboveB2 counterparts below default to 10.
        /// </summary>
        private float _l1TriggerLevel = 50f;

        public float L1TriggerLevel
        {
            get => _l1TriggerLevel;

            set => SetProperty(ref _l1TriggerLevel, value);
        }
        private float _l2TriggerLevel = 50f;

        public float L2TriggerLevel
        {
            get => _l2TriggerLevel;

            set => SetProperty(ref _l2TriggerLevel, value);
        }
        private float _l1TriggerLevelAboveB2 = 10f;

        public float L1TriggerLevelAboveB2
        {
            get => _l1TriggerLevelAboveB2;
            set => SetProperty(ref _l1TriggerLevelAboveB2, value);
        }
        private float _l2TriggerLevelAboveB2 = 10f;

        public float L2TriggerLevelAboveB2
        {
            get => _l2TriggerLevelAboveB2;
            set => SetProperty(ref _l2TriggerLevelAboveB2, value);
        }

        private float _l2ImpactTriggerLevel = 50f;

        public float L2ImpactTriggerLevel
        {
            get => _l2ImpactTriggerLevel;

            set => SetProperty(ref _l2ImpactTriggerLevel, value);
        }

        private float _l2ImpactTriggerLevelAboveB2 = 10f;

        public float L2ImpactTriggerLevelAboveB2
        {
            get => _l2ImpactTriggerLevelAboveB2;
            set => SetProperty(ref _l2ImpactTriggerLevelAboveB2, value);
        }
        /// <summary>
        /// CreateProjectAppSetup sets this to TriggerLevel for JSON that lacks the name. For
        /// example, stored JSON with TriggerLevel 85 and no interrupted level loads as 85, not 70.
        /// </summary>
        private float _triggerLevelInterrupted = 70f;

        public float TriggerLevelInterrupted
        {
            get => _triggerLevelInterrupted;

            set => SetProperty(ref _triggerLevelInterrupted, value);
        }

        /// <summary>
        /// Any stored or directly set value is overwritten whenever SetDerivedParameters runs: in
        /// the loader, in the copy constructor, in the MeasurementAssistant setter, and in SetSetup
        /// for the names that trigger it.
        /// </summary>
        private bool _triggerRepeat = false;
        [JsonProperty]
        public bool TriggerRepeat
        {
            get => _triggerRepeat;

            set => SetProperty(ref _triggerRepeat, value);
        }
        /// <summary>
        /// Copied unconditionally by the copy constructor; its default is Precision.onedB.
        /// </summary>
        private Precision _refCurveIncrement = Precision.onedB;

        [JsonProperty]
        public Precision RefCurveIncrement
        {
            get => _refCurveIncrement;

            set => SetProperty(ref _refCurveIncrement, value);
        }

        private bool _ensembleAveraging = false;
        [JsonProperty]
        public bool EnsembleAveraging
        {
            get => _ensembleAveraging;

            set => SetProperty(ref _ensembleAveraging, value);
        }
        private bool _correctLowFrequency = true;
        [JsonProperty]
        public bool CorrectLowFrequency
        {
            get => _correctLowFrequency;
            set => SetProperty(ref _correctLowFrequency, value);
        }
        private float _T0 = .5f;

        [JsonProperty]
        public float T0
        {
            get => _T0;

            set => SetProperty(ref _T0, value);
        }
        private CalculateUsing _calculateUsing = CalculateUsing.T20;

        [JsonProperty]
        public CalculateUsing CalculateUsing
        {
            get => _calculateUsing;

            set => SetProperty(ref _calculateUsing, value);
        }

        private bool _correctForBackgroundNoise = true;
        [JsonProperty]
        public bool CorrectForBackgroundNoise
        {
            get => _correctForBackgroundNoise;
            set => SetProperty(ref _correctForBackgroundNoise, value);
        }
        private bool _L1Check6dBRule = false;
        [JsonProperty]
        public bool L1Check6dBRule
        {
            get => _L1Check6dBRule;
            set => SetProperty(ref _L1Check6dBRule, value);
        }
        private bool _L1L2CheckStdDeviation = false;
        [JsonProperty]
        public bool L1L2CheckStdDeviation
        {
            get => _L1L2CheckStdDeviation;
            set => SetProperty(ref _L1L2CheckStdDeviation, value);
        }
        /// <summary>
        /// The airborne formula; the copy constructor keeps the project's value unless testType is
        /// Airborne or NoOfTasks.
        /// </summary>
        private Airb_Formula _formula = Airb_Formula.R_;

        [JsonProperty]
        public Airb_Formula Formula
        {
            get => _formula;
            set => SetProperty(ref _formula, value);
        }
        /// <summary>
        /// Follows the Impact task in the copy constructor.
        /// </summary>
        private Impact_Formula _ImpactFormula = Impact_Formula.L_n;
        [JsonProperty]
        public Impact_Formula ImpactFormula
        {
            get => _ImpactFormula;
            set => SetProperty(ref _ImpactFormula, value);
        }
        /// <summary>
        /// Follows the Facade task in the copy constructor.
        /// </summary>
        private Facade_Formula _facadeFormula = Facade_Formula.R_45;


        [JsonProperty]
        public Facade_Formula FacadeFormula
        {
            get => _facadeFormula;

            set => SetProperty(ref _facadeFormula, value);
        }
        /// <summary>
        /// The airborne and facade variants are chosen per task by the copy constructor.
        /// </summary>
        private SourceControlEnumeration _sourceControlL1L2Airborne = SourceControlEnumeration.Automatic;
        [JsonProperty]
        public SourceControlEnumeration SourceControlL1L2Airborne
        {
            get => _sourceControlL1L2Airborne;
            set => SetProperty(ref _sourceControlL1L2Airborne, value);
        }

        private SourceControlEnumeration _sourceControlL1L2Facade = SourceControlEnumeration.Automatic;
        [JsonProperty]
        public SourceControlEnumeration SourceControlL1L2Facade
        {
            get => _sourceControlL1L2Facade;
            set => SetProperty(ref _sourceControlL1L2Facade, value);
        }

        /// <summary>
        /// SetDerivedParameters reads this: with InterruptedNoise excitation, Manual turns
        /// TriggerRepeat on. SetSetup recomputes the flag when this name changes.
        /// </summary>
        private SourceControlEnumeration _souceControlT2 = SourceControlEnumeration.Automatic;
        [JsonProperty]
        public SourceControlEnumeration SourceControlT2
        {
            get => _souceControlT2;

            set => SetProperty(ref _souceControlT2, value);
        }

        /// <summary>
        /// Shared escape time, always copied. The L1/L2 airborne and facade escape times below
        /// follow their tasks.
        /// </summary>
        private int _escapeTimeT2 = 3;
        [JsonProperty]
        public int EscapeTimeT2
        {
            get => _escapeTimeT2;

            set => SetProperty(ref _escapeTimeT2, value);
        }
        private int _escapeTimeL1L2Airborne = 3;
        [JsonProperty]
        public int EscapeTimeL1L2Airborne
        {
            get => _escapeTimeL1L2Airborne;
            set => SetProperty(ref _escapeTimeL1L2Airborne, value);
        }
        private int _escapeTimeL1L2Facade = 3;
        [JsonProperty]
        public int EscapeTimeL1L2Facade
        {
            get => _escapeTimeL1L2Facade;
            set => SetProperty(ref _escapeTimeL1L2Facade, value);
        }

        private ReportSettingsYAxis _reportSettingsYAxis = ReportSettingsYAxis.Fixed;

        [JsonProperty]
        public ReportSettingsYAxis ReportSettingsYAxis
        {
            get => _reportSettingsYAxis;

            set => SetProperty(ref _reportSettingsYAxis, value);
        }

        private bool _reportSettingsShiftedReference = false;
        [JsonProperty]
        public bool ReportSettingsShiftedReference
        {
            get => _reportSettingsShiftedReference;
            set => SetProperty(ref _reportSettingsShiftedReference, value);
        }

        private bool _reportSettingsReference = true;
        [JsonProperty]
        public bool ReportSettingsReference
        {
            get => _reportSettingsReference;
            set => SetProperty(ref _reportSettingsReference, value);
        }

        private ReportSettingsGraphColor _reportSettingsGraphColor = ReportSettingsGraphColor.Blackandwhite;


        [JsonProperty]
        public ReportSettingsGraphColor ReportSettingsGraphColor
        {
            get => _reportSettingsGraphColor;

            set => SetProperty(ref _reportSettingsGraphColor, value);
        }
        #region Report settings
        /// <summary>
        /// The attribute makes Newtonsoft include these private backing fields under their own
        /// underscore names.
        /// </summary>
        [JsonProperty]
        private string _reportSettingsClient;
        [JsonProperty]
        private string _reportSettingsManufacturer;
        [JsonProperty] 
        private string _reportSettingsProduct;
        [JsonProperty] 
        private string _reportSettingsTestRoom;
        [JsonProperty] 
        private string _reportSettingsTestElement;
        [JsonProperty] 
        private string _reportSettingsTestInstitute;
        [JsonProperty] 
        private string _reportSettingsMass;
        [JsonProperty] 
        private string _reportSettingsCuring;
        [JsonProperty] 
        private string _reportSettingsTemperature;
        [JsonProperty] 
        private string _reportSettingsTemperature2;
        [JsonProperty] 
        private string _reportSettingsHumidity;
        [JsonProperty] 
        private string _reportSettingsHumidity2;
        [JsonProperty] 
        private string _reportSettingsPressure;
        [JsonProperty] 
        private string _reportSettingsSignature;
        [JsonProperty] 
        private string _reportSettingsDateOfSignature;
        [JsonProperty] 
        private string _reportSettingsEvaluateFlanking;
        [JsonProperty] 
        private string _reportSettingsFollowingException;

        /// <summary>
        /// Backing field for the plan. It is never serialized, because the property is marked
        /// JsonIgnore.
        /// </summary>
        private MeasurementPlan _measurementPlan;

        public string ReportSettingsClient
        {
            get => _reportSettingsClient;
            set => SetProperty(ref _reportSettingsClient, value);
        }
        public string ReportSettingsManufacturer
        {
            get => _reportSettingsManufacturer;
            set => SetProperty(ref _reportSettingsManufacturer, value);
        }
        public string ReportSettingsProduct
        {
            get => _reportSettingsProduct;
            set => SetProperty(ref _reportSettingsProduct, value);
        }
        public string ReportSettingsTestRoom
        {
            get => _reportSettingsTestRoom;
            set => SetProperty(ref _reportSettingsTestRoom, value);
        }
        public string ReportSettingsTestElement
        {
            get => _reportSettingsTestElement;
            set => SetProperty(ref _reportSettingsTestElement, value);
        }
        public string ReportSettingsTestInstitute
        {
            get => _reportSettingsTestInstitute;
            set => SetProperty(ref _reportSettingsTestInstitute, value);
        }
        public string ReportSettingsMass
        {
            get => _reportSettingsMass;
            set => SetProperty(ref _reportSettingsMass, value);
        }
        public string ReportSettingsCuring
        {
            get => _reportSettingsCuring;
            set => SetProperty(ref _reportSettingsCuring, value);
        }
        public string ReportSettingsTemperature
        {
            get => _reportSettingsTemperature;
            set => SetProperty(ref _reportSettingsTemperature, value);
        }
        public string ReportSettingsTemperature2
        {
            get => _reportSettingsTemperature2;
            set => SetProperty(ref _reportSettingsTemperature2, value);
        }
        public string ReportSettingsHumidity
        {
            get => _reportSettingsHumidity;
            set => SetProperty(ref _reportSettingsHumidity, value);
        }
        public string ReportSettingsHumidity2
        {
            get => _reportSettingsHumidity2;
            set => SetProperty(ref _reportSettingsHumidity2, value);
        }
        public string ReportSettingsPressure
        {
            get => _reportSettingsPressure;
            set => SetProperty(ref _reportSettingsPressure, value);
        }
        public string ReportSettingsSignature
        {
            get => _reportSettingsSignature;
            set => SetProperty(ref _reportSettingsSignature, value);
        }
        public string ReportSettingsDateOfSignature
        {
            get => _reportSettingsDateOfSignature;
            set => SetProperty(ref _reportSettingsDateOfSignature, value);
        }
        public string ReportSettingsEvaluateFlanking
        {
            get => _reportSettingsEvaluateFlanking;
            set => SetProperty(ref _reportSettingsEvaluateFlanking, value);
        }
        public string ReportSettingsFollowingException
        {
            get => _reportSettingsFollowingException;
            set => SetProperty(ref _reportSettingsFollowingException, value);
        }

        #endregion
        private MeasurementTime _l1L2measurementTime = MeasurementTime.Preset;
        [JsonProperty]
        public MeasurementTime L1L2MeasurementTime
        {
            get => _l1L2measurementTime;

            set => SetProperty(ref _l1L2measurementTime, value);
        }

        private MeasurementTime _b2MeasurementTime = MeasurementTime.Preset;

        [JsonProperty]
        public MeasurementTime B2MeasurementTime
        {
            get => _b2MeasurementTime;
            set => SetProperty(ref _b2MeasurementTime, value);
        }
        /// <summary>
        /// On load this flag is the master: CreateProjectAppSetup and GetLightWeightAppSetup force
        /// PlannedMeasurements to match it. SetSetup("PlannedMeasurements") writes the general flag
        /// back into it.
        /// </summary>
        private bool _l1l2plannedMeasurement = true;
        [JsonProperty]
        public bool L1L2PlannedMeasurement
        {
            get => _l1l2plannedMeasurement;
            set => SetProperty(ref _l1l2plannedMeasurement, value);
        }
        /// <summary>
        /// Editing this through SetSetup copies it into L1L2PlannedMeasurement and
        /// T2PlannedMeasurement, recomputes derived parameters and rebuilds MeasurementPlan.
        /// </summary>
        private bool _plannedMeasurements = true;

        [JsonProperty]
        public bool PlannedMeasurements
        {
            get => _plannedMeasurements;

            set => SetProperty(ref _plannedMeasurements, value);
        }

        /// <summary>
        /// A comma-separated list of measurement function names. The LF variant below adds LF_
        /// entries between the base steps.
        /// </summary>
        private string _measurementOrder = "B2, L2, L1, T2";
        [JsonProperty]
        public string MeasurementOrder
        {
            get => _measurementOrder;

            set => SetProperty(ref _measurementOrder, value);
        }
        private string _measurementOrderLF = "B2, LF_b2, LF_l2, L2, L1, LF_l1, T2";
        [JsonProperty]
        public string MeasurementOrderLF
        {
            get => _measurementOrderLF;
            set => SetProperty(ref _measurementOrderLF, value);
        }
        private string _partitionOrder = "";
        [JsonProperty]
        public string PartitionOrder
        {
            get => _partitionOrder;

            set => SetProperty(ref _partitionOrder, value);
        }

        /// <summary>
        /// Each source and microphone count in this block rebuilds MeasurementPlan when it is
        /// changed through SetSetup.
        /// </summary>
        private int _l1L2NoOfSourcesAirborne = 2;

        [JsonProperty]
        public int L1L2NoOfSourcesAirborne
        {
            get => _l1L2NoOfSourcesAirborne;
            set => SetProperty(ref _l1L2NoOfSourcesAirborne, value);
        }
        private int _l1L2NoOfSourcesFacade = 2;

        [JsonProperty]
        public int L1L2NoOfSourcesFacade
        {
            get => _l1L2NoOfSourcesFacade;

            set => SetProperty(ref _l1L2NoOfSourcesFacade, value);
        }

        /// <summary>
        /// Impact source count; its default of 4 differs from the airborne and facade default of 2.
        /// </summary>
        private int _l2NoOfSourcesImpact = 4;

        [JsonProperty]
        public int L2NoOfSourcesImpact
        {
            get => _l2NoOfSourcesImpact;
            set => SetProperty(ref _l2NoOfSourcesImpact, value);
        }

        private int _l1L2L1NoOfMicAirborne = 5;

        [JsonProperty]
        public int L1L2L1NoOfMicAirborne
        {
            get => _l1L2L1NoOfMicAirborne;

            set => SetProperty(ref _l1L2L1NoOfMicAirborne, value);
        }
        private int _l1L2L2NoOfMicAirborne = 5;

        [JsonProperty]
        public int L1L2L2NoOfMicAirborne
        {
            get => _l1L2L2NoOfMicAirborne;
            set => SetProperty(ref _l1L2L2NoOfMicAirborne, value);
        }
        private int _l1L2L1NoOfMicFacade = 5;

        [JsonProperty]
        public int L1L2L1NoOfMicFacade
        {
            get => _l1L2L1NoOfMicFacade;
            set => SetProperty(ref _l1L2L1NoOfMicFacade, value);
        }
        private int _l1L2L2NoOfMicFacade = 5;

        [JsonProperty]
        public int L1L2L2NoOfMicFacade
        {
            get => _l1L2L2NoOfMicFacade;
            set => SetProperty(ref _l1L2L2NoOfMicFacade, value);
        }
        private int _l2L2NoOfMicImpact = 2;

        [JsonProperty]
        public int L2L2NoOfMicImpact
        {
            get => _l2L2NoOfMicImpact;
            set => SetProperty(ref _l2L2NoOfMicImpact, value);
        }
        /// <summary>
        /// Changing the L1/L2 or T2 increment through SetSetup rebuilds MeasurementPlan.
        /// </summary>
        private MeasurementIncrement _l1L2Increment = MeasurementIncrement.MicPositionFirst;

        [JsonProperty]
        public MeasurementIncrement L1L2Increment
        {
            get => _l1L2Increment;

            set => SetProperty(ref _l1L2Increment, value);
        }

        /// <summary>
        /// CreateProjectAppSetup keeps this stored value only on phones. On other device types it
        /// is replaced with L1L2PlannedMeasurement.
        /// </summary>
        private bool _t2PlannedMeasurement = true;
        [JsonProperty]
        public bool T2PlannedMeasurement
        {
            get => _t2PlannedMeasurement;
            set => SetProperty(ref _t2PlannedMeasurement, value);
        }
        private int _t2NoOfSources = 1;

        [JsonProperty]
        public int T2NoOfSources
        {
            get => _t2NoOfSources;

            set => SetProperty(ref _t2NoOfSources, value);
        }

        private int _t2NoOfMic = 6;

        [JsonProperty]
        public int T2NoOfMic
        {
            get => _t2NoOfMic;

            set => SetProperty(ref _t2NoOfMic, value);
        }
        /// <summary>
        /// Changing this through SetSetup rebuilds MeasurementPlan.
        /// </summary>
        private int _b2NoOfMic = 1;

        [JsonProperty]
        public int B2NoOfMic
        {
            get => _b2NoOfMic;

            set => SetProperty(ref _b2NoOfMic, value);
        }
        private MeasurementIncrement _t2Increment = MeasurementIncrement.MicPositionFirst;

        [JsonProperty]
        public MeasurementIncrement T2Increment
        {
            get => _t2Increment;

            set => SetProperty(ref _t2Increment, value);
        }

        /// <summary>
        /// Shared between tasks and always copied; SpcIndoorMethod holds the separate SPC choice.
        /// </summary>
        private IndoorMethod _indoorMethod = IndoorMethod.DiscretePoints;

        public IndoorMethod IndoorMethod
        {
            get => _indoorMethod;
            set => SetProperty(ref _indoorMethod, value);
        }

        /// <summary>
        /// Excluded from JSON and rebuilt after load, after copying and after plan-related SetSetup
        /// edits. GetLightWeightAppSetup leaves it null.
        /// </summary>
        [JsonIgnore]
        public MeasurementPlan MeasurementPlan
        {
            get => _measurementPlan;

            set => SetProperty(ref _measurementPlan, value);
        }
        private bool _measurementAssistant = false;
        /// <summary>
        /// The setter runs SetDerivedParameters even when the value is unchanged. Turning the
        /// assistant on always forces TriggerRepeat to false.
        /// </summary>
        public bool MeasurementAssistant
        {
            get => _measurementAssistant;

            set
            {
                SetProperty(ref _measurementAssistant, value);
                SetDerivedParameters();
            }
        }

        /// <summary>
        /// Noise type defaults to InBandFilteredPinkNoise for T2, both L1/L2 variants and SPC
        /// alike.
        /// </summary>
        private SourceControlNoiseType _sourceControlT2NoiseType = SourceControlNoiseType.InBandFilteredPinkNoise;
        [JsonProperty]
        public SourceControlNoiseType SourceControlT2NoiseType
        {
            get => _sourceControlT2NoiseType;

            set => SetProperty(ref _sourceControlT2NoiseType, value);
        }

        private SourceControlNoiseType _sourceControlL1L2NoiseTypeAirborne = SourceControlNoiseType.InBandFilteredPinkNoise;
        [JsonProperty]
        public SourceControlNoiseType SourceControlL1L2NoiseTypeAirborne
        {
            get => _sourceControlL1L2NoiseTypeAirborne;

            set => SetProperty(ref _sourceControlL1L2NoiseTypeAirborne, value);
        }
        private SourceControlNoiseType _sourceControlL1L2NoiseTypeFacade = SourceControlNoiseType.InBandFilteredPinkNoise;
        [JsonProperty]
        public SourceControlNoiseType SourceControlL1L2NoiseTypeFacade
        {
            get => _sourceControlL1L2NoiseTypeFacade;

            set => SetProperty(ref _sourceControlL1L2NoiseTypeFacade, value);
        }
        /// <summary>
        /// Output gains default to 0; the T2 gain is shared and the L1/L2 gains are chosen per task
        /// by the copy constructor.
        /// </summary>
        private int _sourceControlT2OutputGain = 0;
        [JsonProperty]
        public int SourceControlT2OutputGain
        {
            get => _sourceControlT2OutputGain;

            set => SetProperty(ref _sourceControlT2OutputGain, value);
        }
        private int _sourceControlL1L2OutputGainAirborne = 0;
        [JsonProperty]
        public int SourceControlL1L2OutputGainAirborne
        {
            get => _sourceControlL1L2OutputGainAirborne;
            set => SetProperty(ref _sourceControlL1L2OutputGainAirborne, value);
        }
        private int _sourceControlL1L2OutputGainFacade = 0;
        [JsonProperty]
        public int SourceControlL1L2OutputGainFacade
        {
            get => _sourceControlL1L2OutputGainFacade;
            set => SetProperty(ref _sourceControlL1L2OutputGainFacade, value);
        }
        /// <summary>
        /// Output modes default to OnTimeUnits; the airborne and facade variants are chosen per
        /// task.
        /// </summary>
        private SourceControlOutputMode _sourceControlL1L2OutputModeAirborne = SourceControlOutputMode.OnTimeUnits;
        [JsonProperty]
        public SourceControlOutputMode SourceControlL1L2OutputModeAirborne
        {
            get => _sourceControlL1L2OutputModeAirborne;

            set => SetProperty(ref _sourceControlL1L2OutputModeAirborne, value);
        }

        private SourceControlOutputMode _sourceControlL1L2OutputModeFacade = SourceControlOutputMode.OnTimeUnits;
        [JsonProperty]
        public SourceControlOutputMode SourceControlL1L2OutputModeFacade
        {
            get => _sourceControlL1L2OutputModeFacade;
            set => SetProperty(ref _sourceControlL1L2OutputModeFacade, value);
        }
        /// <summary>
        /// Power compensation is on by default for T2, both L1/L2 variants and SPC.
        /// </summary>
        private bool _sourceControlPowerCompensationT2 = true;
        [JsonProperty]
        public bool SourceControlPowerCompensationT2
        {
            get => _sourceControlPowerCompensationT2;
            set => SetProperty(ref _sourceControlPowerCompensationT2, value);
        }
        private bool _sourceControlPowerCompensationL1L2Airborne = true;
        [JsonProperty]
        public bool SourceControlPowerCompensationL1L2Airborne
        {
            get => _sourceControlPowerCompensationL1L2Airborne;
            set => SetProperty(ref _sourceControlPowerCompensationL1L2Airborne, value);
        }
        private bool _sourceControlPowerCompensationL1L2Facade = true;
        [JsonProperty]
        public bool SourceControlPowerCompensationL1L2Facade
        {
            get => _sourceControlPowerCompensationL1L2Facade;
            set => SetProperty(ref _sourceControlPowerCompensationL1L2Facade, value);
        }

        /// <summary>
        /// The default is read from the static Default2255SamplingInterval when each instance is
        /// created, so changing that static field affects only later instances. The private setter
        /// limits writes to this class and to deserialization, which Newtonsoft can do here because
        /// of JsonProperty.
        /// </summary>
        private double _samplingInterval = Default2255SamplingInterval;
        [JsonProperty]
        public double SamplingInterval
        {
            get => _samplingInterval;
            private set => SetProperty(ref _samplingInterval, value);
        }

        /// <summary>
        /// Copied unconditionally by the copy constructor; its default is -1.
        /// </summary>
        private int _generatorOnSamples = -1;
        [JsonProperty]
        public int GeneratorOnSamples
        {
            get => _generatorOnSamples;

            set => SetProperty(ref _generatorOnSamples, value);
        }

        private bool _rubberHammer;
        [JsonProperty]
        public bool RubberHammer
        {
            get => _rubberHammer;
            set => SetProperty(ref _rubberHammer, value);
        }

        private FloorType _floorType = FloorType.wood;
        [JsonProperty]
        public FloorType FloorType
        {
            get => _floorType;
            set => SetProperty(ref _floorType, value);
        }

        /// <summary>
        /// Treated as a facade value by the copy constructor, together with TrafficMeasured.
        /// </summary>
        private TrafficType _trafficType = TrafficType.road;
        [JsonProperty]
        public TrafficType TrafficType
        {
            get => _trafficType;

            set => SetProperty(ref _trafficType, value);
        }

        private float _Cr;
        [JsonProperty]
        public float Cr
        {
            get => _Cr;

            set => SetProperty(ref _Cr, value);
        }
        private float _CL;
        [JsonProperty]
        public float CL
        {
            get => _CL;

            set => SetProperty(ref _CL, value);
        }

        /// <summary>
        /// The JSON key comes from the property name COILR_Correction, not from the field name.
        /// </summary>
        private float _OILR_Correction;
        [JsonProperty]
        public float COILR_Correction
        {
            get => _OILR_Correction;

            set => SetProperty(ref _OILR_Correction, value);
        }

        private float _OITL_Correction;
        [JsonProperty]
        public float OITL_Correction
        {
            get => _OITL_Correction;

            set => SetProperty(ref _OITL_Correction, value);
        }

        /// <summary>
        /// Copied unconditionally by the copy constructor; its default is 1.
        /// </summary>
        private int _numberOfElements = 1;
        [JsonProperty]
        public int NumberOfElements
        {
            get => _numberOfElements;
            set => SetProperty(ref _numberOfElements, value);
        }

        private bool _trafficMeasured;
        [JsonProperty]
        public bool TrafficMeasured
        {
            get => _trafficMeasured;

            set => SetProperty(ref _trafficMeasured, value);
        }

        /// <summary>
        /// Both LF corner counts rebuild MeasurementPlan when they are changed through SetSetup.
        /// </summary>
        private int _l1L2NoOfLFSourceCorners = 4;
        [JsonProperty]
        public int L1L2NoOfLFSourceCorners
        {
            get => _l1L2NoOfLFSourceCorners;
            set => SetProperty(ref _l1L2NoOfLFSourceCorners, value);
        }

        private int _l1L2NoOfLFReceiverCorners = 4;
        [JsonProperty]
        public int L1L2NoOfLFReceiverCorners
        {
            get => _l1L2NoOfLFReceiverCorners;
            set => SetProperty(ref _l1L2NoOfLFReceiverCorners, value);
        }

        /// <summary>
        /// Both stream flags are cleared by the ListenQuality setter whenever listening is off.
        /// </summary>
        private bool _b2AudioStream = false;
        [JsonProperty]
        public bool B2AudioStream
        {
            get => _b2AudioStream;
            set => SetProperty(ref _b2AudioStream, value);
        }

        private bool _L2AudioStream = false;
        [JsonProperty]
        public bool L2AudioStream
        {
            get => _L2AudioStream;
            set => SetProperty(ref _L2AudioStream, value);
        }

        /// <summary>
        /// The setter checks the field after SetProperty, so the stream flags are cleared on every
        /// false assignment, even when the value did not change.
        /// </summary>
        private bool _listenQuality = false;
        public bool ListenQuality
        {
            get => _listenQuality;
            set
            {
                SetProperty(ref _listenQuality, value);
                if (!_listenQuality)
                {
                    // Writing the fields directly bypasses SetProperty, so no PropertyChanged is
                    // raised for L2AudioStream or B2AudioStream.
                    _L2AudioStream = false;
                    _b2AudioStream = false;
                }
            }
        }

        private bool _analysisQuality = false;
        public bool AnalysisQuality
        {
            get => _analysisQuality;
            set => SetProperty(ref _analysisQuality, value);
        }
        /// <summary>
        /// A new instance gets 3, but CreateProjectAppSetup sets 1 when the stored JSON has no
        /// "NoOfDecays" key.
        /// </summary>
        private int _noOfDecays = 3;
        [JsonProperty]
        public int NoOfDecays
        {
            get => _noOfDecays;

            set => SetProperty(ref _noOfDecays, value);
        }

        /// <summary>
        /// Separate auto-accept switches exist for the general flow and for T2; both are off by
        /// default and both are copied.
        /// </summary>
        private bool _autoAcceptMeasurement = false;
        [JsonProperty]
        public bool AutoAcceptMeasurement
        {
            get => _autoAcceptMeasurement;
            set => SetProperty(ref _autoAcceptMeasurement, value);
        }

        private bool _autoAcceptMeasurementT2 = false;
        [JsonProperty]
        public bool AutoAcceptMeasurementT2
        {
            get => _autoAcceptMeasurementT2;

            set => SetProperty(ref _autoAcceptMeasurementT2, value);
        }

        private bool _extendFrequencyRange = false;
        [JsonProperty]
        public bool ExtendFrequencyRange
        {
            get => _extendFrequencyRange;
            set => SetProperty(ref _extendFrequencyRange, value);
        }




        #endregion
        #region Room Background Values

        /// <summary>
        /// Changing this through SetSetup rebuilds MeasurementPlan.
        /// </summary>
        private bool _roomBckplannedMeasurements = true;
        [JsonProperty]
        public bool RoomBckplannedMeasurements
        {
            get => _roomBckplannedMeasurements;
            set => SetProperty(ref _roomBckplannedMeasurements, value);
        }

        private int _roomBckb2NoOfMic = 3;

        [JsonProperty]
        public int RoomBckb2NoOfMic
        {
            get => _roomBckb2NoOfMic;
            set => SetProperty(ref _roomBckb2NoOfMic, value);
        }

        /// <summary>
        /// Fixed, read-only bounds for room background; no setter can change them.
        /// </summary>
        public int RoomBckBottomFrequency => 0;
        public int RoomBckTopFrequency => 9;

        private MeasurementTime _roomBckB2MeasurementTime = MeasurementTime.Free;

        [JsonProperty]
        public MeasurementTime RoomBckB2MeasurementTime
        {
            get => _roomBckB2MeasurementTime;
            set => SetProperty(ref _roomBckB2MeasurementTime, value);
        }
        /// <summary>
        /// Room background preset time defaults to 30 seconds, against 15 seconds for the B2 and
        /// L1/L2 presets.
        /// </summary>
        private TimeSpan _roomBckB2TimeSpan = TimeSpan.FromSeconds(30);
        public TimeSpan RoomBckB2PresetTime
        {
            get => _roomBckB2TimeSpan;
            set => SetProperty(ref _roomBckB2TimeSpan, value);
        }
        /// <summary>
        /// The result parameter and result choice have no JsonProperty attribute, unlike most
        /// neighbouring settings, but the copy constructor still copies both.
        /// </summary>
        private RoomBackgroundResultParameter _roomsBckResultParameter = RoomBackgroundResultParameter.NR;

        public RoomBackgroundResultParameter RoomsBckResultParameter
        {
            get => _roomsBckResultParameter;

            set => SetProperty(ref _roomsBckResultParameter, value);
        }

        private RoomBackgroundResult _roomsBckResult = RoomBackgroundResult.CalculateHighestLevel;

        public RoomBackgroundResult RoomsBckResult
        {
            get => _roomsBckResult;
            set => SetProperty(ref _roomsBckResult, value);
        }
        /// <summary>
        /// Not copied by the copy constructor, so copies keep "RoomBackground".
        /// </summary>
        private string _roomsBckmeasurementOrder = "RoomBackground";
        [JsonProperty]
        public string RoomsBckMeasurementOrder
        {
            get => _roomsBckmeasurementOrder;
            set => SetProperty(ref _roomsBckmeasurementOrder, value);
        }
        #endregion
        #region MeasureL1L2 and deviceConfiguration

        /// <summary>
        /// Both L1/L2 instrument choices are shared across tasks and copied unconditionally.
        /// </summary>
        private MeasureL1L2 _measureL1L2 = MeasureL1L2.Separately;

        [JsonProperty]
        public MeasureL1L2 MeasureL1L2
        {
            get => _measureL1L2;

            set => SetProperty(ref _measureL1L2, value);
        }
        private MeasureL1L2L1Instrument _measureL1L2L1Instrument = MeasureL1L2L1Instrument.Primary;

        [JsonProperty]
        public MeasureL1L2L1Instrument MeasureL1L2L1Instrument
        {
            get => _measureL1L2L1Instrument;
            set => SetProperty(ref _measureL1L2L1Instrument, value);
        }


        /// <summary>
        /// Each measurement function has its own position measure type, all defaulting to
        /// OneInstrument.
        /// </summary>
        private PositionMeasureType _l1PositionMeasureType = PositionMeasureType.OneInstrument;

        [JsonProperty]
        public PositionMeasureType L1PositionMeasureType
        {
            get => _l1PositionMeasureType;

            set => SetProperty(ref _l1PositionMeasureType, value);
        }
        private PositionMeasureType _l2PositionMeasureType = PositionMeasureType.OneInstrument;

        [JsonProperty]
        public PositionMeasureType L2PositionMeasureType
        {
            get => _l2PositionMeasureType;

            set => SetProperty(ref _l2PositionMeasureType, value);
        }

        private PositionMeasureType _b2PositionMeasureType = PositionMeasureType.OneInstrument;

        [JsonProperty]
        public PositionMeasureType B2PositionMeasureType
        {
            get => _b2PositionMeasureType;

            set => SetProperty(ref _b2PositionMeasureType, value);
        }
        private PositionMeasureType _t2PositionMeasureType = PositionMeasureType.OneInstrument;

        [JsonProperty]
        public PositionMeasureType T2PositionMeasureType
        {
            get => _t2PositionMeasureType;

            set => SetProperty(ref _t2PositionMeasureType, value);
        }

        #endregion

        #region SPC
        /// <summary>
        /// SPC settings are independent of the airborne, facade and impact settings and are always
        /// copied as a whole.
        /// </summary>
        private IndoorMethod _spcIndoorMethod = IndoorMethod.DiscretePoints;
        [JsonProperty]
        public IndoorMethod SpcIndoorMethod
        {
            get => _spcIndoorMethod;
            set => SetProperty(ref _spcIndoorMethod, value);
        }
        private int _spcNoOfSources = 2;
        [JsonProperty]
        public int SPCNoOfSources
        {
            get => _spcNoOfSources;
            set => SetProperty(ref _spcNoOfSources, value);
        }
        private int _spcNoOfSRMic = 5;
        [JsonProperty]
        public int SPCNoOfSRMic
        {
            get => _spcNoOfSRMic;
            set => SetProperty(ref _spcNoOfSRMic, value);
        }
        private int _spcNoOfRPMic = 5;
        [JsonProperty]
        public int SPCNoOfRPMic
        {
            get => _spcNoOfRPMic;
            set => SetProperty(ref _spcNoOfRPMic, value);
        }
        /// <summary>
        /// Unlike MeasurementOrder, this default list has no spaces after the commas.
        /// </summary>
        private string _spcMeasurementOrder = "Ls,Lr,Lb";
        [JsonProperty]
        public string SPCMeasurementOrder
        {
            get => _spcMeasurementOrder;
            set => SetProperty(ref _spcMeasurementOrder, value);
        }
        private MeasurementTime _sPCSRMeasurementTime = MeasurementTime.Preset;
        [JsonProperty]
        public MeasurementTime SPCSRMeasurementTime
        {
            get => _sPCSRMeasurementTime;
            set => SetProperty(ref _sPCSRMeasurementTime, value);
        }
        private MeasurementTime _sPCRPmeasurementTime = MeasurementTime.Preset;
        [JsonProperty]
        public MeasurementTime SPCRPMeasurementTime
        {
            get => _sPCRPmeasurementTime;
            set => SetProperty(ref _sPCRPmeasurementTime, value);
        }
        private TimeSpan _spcSRPresetTime = TimeSpan.FromSeconds(15);
        [JsonProperty]
        public TimeSpan SPCSRPresetTime
        {
            get => _spcSRPresetTime;
            set => SetProperty(ref _spcSRPresetTime, value);
        }
        private TimeSpan _spcRPPresetTime = TimeSpan.FromSeconds(15);
        [JsonProperty]
        public TimeSpan SPCRPPresetTime
        {
            get => _spcRPPresetTime;
            set => SetProperty(ref _spcRPPresetTime, value);
        }
        /// <summary>
        /// Fixed, read-only SPC bounds, in the same way as the room background bounds.
        /// </summary>
        public int SPCBottomFrequency => 11;
        public int SPCTopFrequency => 26;
        private SourceControlEnumeration _sourceControlSPC = SourceControlEnumeration.Automatic;
        [JsonProperty]
        public SourceControlEnumeration SourceControlSPC
        {
            get => _sourceControlSPC;
            set => SetProperty(ref _sourceControlSPC, value);
        }
        private SourceControlNoiseType _sourceControlSPCNoiseType = SourceControlNoiseType.InBandFilteredPinkNoise;
        [JsonProperty]
        public SourceControlNoiseType SourceControlSPCNoiseType
        {
            get => _sourceControlSPCNoiseType;

            set => SetProperty(ref _sourceControlSPCNoiseType, value);
        }
        private int _sourceControlSPCOutputGain = 0;
        [JsonProperty]
        public int SourceControlSPCOutputGain
        {
            get => _sourceControlSPCOutputGain;

            set => SetProperty(ref _sourceControlSPCOutputGain, value);
        }
        private SourceControlOutputMode _sourceControlSPCOutputMode = SourceControlOutputMode.OnTimeUnits;
        [JsonProperty]
        public SourceControlOutputMode SourceControlSPCOutputMode
        {
            get => _sourceControlSPCOutputMode;

            set => SetProperty(ref _sourceControlSPCOutputMode, value);
        }
        private bool _sourceControlSPCPowerCompensation = true;
        [JsonProperty]
        public bool SourceControlSPCPowerCompensation
        {
            get => _sourceControlSPCPowerCompensation;

            set => SetProperty(ref _sourceControlSPCPowerCompensation, value);
        }


        /// <summary>
        /// SPC escape time, build-up time, trigger level and increment are separate from their T2
        /// and L1/L2 counterparts.
        /// </summary>
        private int _escapeTimeSPC = 3;
        [JsonProperty]
        public int EscapeTimeSPC
        {
            get => _escapeTimeSPC;
            set => SetProperty(ref _escapeTimeSPC, value);
        }

        private int _buildUpTimeSPC = 2;
        [JsonProperty]
        public int BuildUpTimeSPC
        {
            get => _buildUpTimeSPC;

            set => SetProperty(ref _buildUpTimeSPC, value);
        }
        private float _triggerLevelSPC = 70f;
        [JsonProperty]
        public float TriggerLevelSPC
        {
            get => _triggerLevelSPC;

            set => SetProperty(ref _triggerLevelSPC, value);
        }
        private MeasurementIncrement _sPCIncrement = MeasurementIncrement.MicPositionFirst;

        [JsonProperty]
        public MeasurementIncrement SPCIncrement
        {
            get => _sPCIncrement;

            set => SetProperty(ref _sPCIncrement, value);
        }

        /// <summary>
        /// Public, mutable static fields. Only the first one feeds the SamplingInterval initializer
        /// in this class.
        /// </summary>
        public static double Default2255SamplingInterval = 3.90625;
        public static double Default2250SamplingInterval = 5.0;
        #endregion
        #region Methods
        /// <summary>
        /// TriggerRepeat is true only when the assistant is off and either excitation is Impulsive,
        /// or excitation is InterruptedNoise with Manual T2 source control. For example,
        /// InterruptedNoise with Automatic T2 control gives false, and any excitation with the
        /// assistant on gives false.
        /// </summary>
        private void SetDerivedParameters()
        {
            TriggerRepeat = !MeasurementAssistant && (Excitation == Excitation.Impulsive ||
                                                      (Excitation == Excitation.InterruptedNoise &&
                                                       SourceControlT2 == SourceControlEnumeration.Manual));
        }
        /// <summary>
        /// Wraps the full JSON of this setup under the name "ProjectAppSetup". MeasurementPlan is
        /// left out because of JsonIgnore.
        /// </summary>
        public SettingsParameter ToSettingsParameter()
        {

            return new SettingsParameter
            {
                Name = "ProjectAppSetup",
                Value = JsonConvert.SerializeObject(this)
            };
        }

        /// <summary>
        /// Loads a setup from JSON and brings it up to date. Steps: reject empty input or newer
        /// settings versions, sync the planned flags, fill in defaults for keys missing from older
        /// JSON, recompute TriggerRepeat, build the plan, and fix the frequency bounds.
        /// </summary>
        public static ProjectAppSetup CreateProjectAppSetup(string serializedString, IProject project, bool fromSettings)
        {

            // Null or empty input returns null before any deserialization.
            if (string.IsNullOrEmpty(serializedString)) return null;
            var setup = JsonConvert.DeserializeObject<ProjectAppSetup>(serializedString);

            // The version check applies only when fromSettings is true; project JSON with a newer
            // version still loads.
            if (fromSettings && setup.SetupVersion > CurrentSetupVersion) return null;

            // L1L2PlannedMeasurement wins over any different PlannedMeasurements in the stored
            // JSON.
            if (setup.PlannedMeasurements != setup.L1L2PlannedMeasurement)
                setup.PlannedMeasurements = setup.L1L2PlannedMeasurement;

            // Resolves the device service from the MvvmCross container, so the container must be
            // set up before this is called.
            if (Mvx.IoCProvider.Resolve<IDeviceInfo>().DeviceType != DeviceType.Phone)
                setup.T2PlannedMeasurement = setup.L1L2PlannedMeasurement;

            // Key presence is checked with a plain substring search on the raw JSON, so the name
            // appearing anywhere in the text counts as present.
            if (!serializedString.Contains("TriggerLevelInterrupted")) setup.TriggerLevelInterrupted = setup.TriggerLevel;

            // Runs before the plan is built so the plan sees the final TriggerRepeat.
            setup.SetDerivedParameters();

            // The plan is built before the NoOfDecays and frequency fixes below, so it uses the
            // values as they stand at this point.
            setup.MeasurementPlan = new MeasurementPlan(project, setup);

            if (!serializedString.Contains("NoOfDecays")) setup.NoOfDecays = 1;

            // For JSON without this key, the display range is taken from the stored measured range
            // and AllowDisplayFrequencies follows fromSettings. For example, stored 0..32 gives
            // display bounds 0..32.
            if (!serializedString.Contains("UseDisplayFrequencies"))
            {
                setup.BottomFrequencyDisplay = setup.BottomFrequency;
                setup.TopFrequencyDisplay = setup.TopFrequency;
                setup.UseDisplayFrequencies = true;
                setup.AllowDisplayFrequencies = fromSettings;
            }
            else
            {
                // For newer JSON the stored measured range is replaced from BandwidthDelta. A
                // delta of 1 gives 1..31, and any other value gives 0..32.
                setup.BottomFrequency = setup.BandwidthDelta == 1 ? 1 : 0;
                setup.TopFrequency = setup.BandwidthDelta == 1 ? 31 : 32;
            }

            return setup;
        }

        /// <summary>
        /// Sets a property by name and then applies its side effects in order: sync planned flags,
        /// recompute derived parameters, rebuild the plan, reset bounds on a bandwidth change,
        /// apply the display range, and publish a default copy. An unknown name sets nothing, but
        /// every later step still runs; a value of the wrong type makes SetValue throw.
        /// </summary>
        public void SetSetup(string nameOfProperty, object value)
        {
            GetType()?.GetProperty(nameOfProperty)?.SetValue(this, value);  // use setter, some times result is the same
            // A general planned-measurements edit is copied into both the L1/L2 and T2 flags.
            if (nameOfProperty == "PlannedMeasurements")
            {
                L1L2PlannedMeasurement = PlannedMeasurements;
                T2PlannedMeasurement = PlannedMeasurements;
            }

            // Only these names trigger a recompute of TriggerRepeat; edits made through other
            // paths keep the old derived value until one of these runs.
            if (nameOfProperty == "PlannedMeasurements" || nameOfProperty == "Excitation" ||
                nameOfProperty == "SourceControlT2" || nameOfProperty == "MeasurementAssistant")
                SetDerivedParameters();

            // The current project is taken from the service for both the plan rebuild and the
            // published default copy.
            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();

            // The plan is rebuilt only for names that change counts, increments, planned flags,
            // BottomFrequency or band lists. It is built before the bandwidth and display
            // adjustments below, so it uses the bounds as they stand at this point.
            if (nameOfProperty == "PlannedMeasurements" || nameOfProperty == "B2NoOfMic" || nameOfProperty == "L1L2NoOfSourcesAirborne" || nameOfProperty == "T2NoOfSources" || nameOfProperty == "L1L2NoOfSourcesFacade" ||
                nameOfProperty == "L2NoOfSourcesImpact" || nameOfProperty == "L1L2L1NoOfMicAirborne" || nameOfProperty == "L1L2L2NoOfMicAirborne" || nameOfProperty == "L1L2L1NoOfMicFacade" || 
                nameOfProperty == "L1L2L2NoOfMicFacade" || nameOfProperty == "L2L2NoOfMicImpact" || nameOfProperty == "T2NoOfMic" || nameOfProperty == "L1L2Increment" || nameOfProperty == "T2Increment" || 
                nameOfProperty == "L1L2NoOfLFSourceCorners" || nameOfProperty == "L1L2NoOfLFReceiverCorners" || nameOfProperty == "BottomFrequency" || nameOfProperty == "SerialBands" || nameOfProperty == "T2SerialBands" || nameOfProperty == "RoomBckplannedMeasurements")
                MeasurementPlan = new MeasurementPlan(projectService.CurrentProject, this);


            // Changing bandwidth resets all four bounds. A delta of 1 gives 1, 31, 10 and 22; any
            // other value gives 0, 32, 9 and 24.
            if (nameOfProperty == "BandwidthDelta")
            {
                BottomFrequency = BandwidthDelta == 1 ? 1 : 0;
                TopFrequency = BandwidthDelta == 1 ? 31 : 32;
                BottomFrequencyDisplay = BandwidthDelta == 1 ? 10 : 9;
                TopFrequencyDisplay = BandwidthDelta == 1 ? 22 : 24;
            }
            // Applied on every call, not only after a bandwidth change, so while this flag is
            // false the measured range always mirrors the display range.
            if (!AllowDisplayFrequencies)
            {
                BottomFrequency = BottomFrequencyDisplay;
                TopFrequency = TopFrequencyDisplay;
            }

            // Every call replaces the service's default setup with a full copy of this one, so the
            // default always tracks the latest edit, including the edits made by the steps above.
            projectService.DefaultProjectAppSetup = new ProjectAppSetup(projectService.CurrentProject, this);
        }
        /// <summary>
        /// Produces the same JSON text as the settings parameter value, without MeasurementPlan.
        /// </summary>
        public string ToJsonString() => JsonConvert.SerializeObject(this);

        /// <summary>
        /// L2 and any function outside these pairs are never reused. For example, with ReUseL1 at
        /// its default Off, L1 gives false, and B2 gives true when ReUseB2 is Automatic. The result
        /// always equals GetReuse(function) != ReUseMode.Off.
        /// </summary>
        public bool ShouldReUse(SuppFunc function)
        {
            if ((function == SuppFunc.B2 || function == SuppFunc.LF_b2) && ReUseB2 != ReUseMode.Off) return true;
            if ((function == SuppFunc.L1 || function == SuppFunc.LF_l1) && ReUseL1 != ReUseMode.Off) return true;
            if ((function == SuppFunc.T2 || function == SuppFunc.LF_t2) && ReUseT2 != ReUseMode.Off) return true;
            return false;
        }

        /// <summary>
        /// LF variants share the mode of their base function; any other function reports Off.
        /// </summary>
        public ReUseMode GetReuse(SuppFunc function)
        {
            if (function == SuppFunc.B2 || function == SuppFunc.LF_b2) return ReUseB2;
            if (function == SuppFunc.L1 || function == SuppFunc.LF_l1) return ReUseL1;
            if (function == SuppFunc.T2 || function == SuppFunc.LF_t2) return ReUseT2;
            return ReUseMode.Off;
        }
        /// <summary>
        /// The same parse, version check and planned-flag sync as CreateProjectAppSetup, but
        /// without missing-key defaults, derived parameters, frequency fixes or a plan, so
        /// MeasurementPlan stays null and TriggerRepeat keeps its stored value.
        /// </summary>
        public static ProjectAppSetup GetLightWeightAppSetup(string serializedString, IProject project, bool fromSettings)
        {
            if (string.IsNullOrEmpty(serializedString)) return null;
            var setup = JsonConvert.DeserializeObject<ProjectAppSetup>(serializedString);
            if (fromSettings && setup.SetupVersion > CurrentSetupVersion) return null;
            if (setup.PlannedMeasurements != setup.L1L2PlannedMeasurement)
                setup.PlannedMeasurements = setup.L1L2PlannedMeasurement;
            return setup;
        }
        #endregion
    }




}
