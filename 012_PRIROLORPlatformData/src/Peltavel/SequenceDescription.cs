/*
 * Builds and holds the description of one sequence in a table: its data type, identity, function
 * type and a set of named descriptor groups. The constructor adds the General, Interpretation and
 * IndexMapping groups, then SetFunctionType maps the function type to a function category and
 * extra groups, writes case-specific values, runs a default pass over all groups and records the
 * function type. AddDescriptorGroup resolves a group name through a reflected property and a type
 * name, keeps static prototypes per group class, and gives each sequence its own instance.
 * Relations between sequences are stored on the destination, and Version reports the highest
 * version among groups, non-default descriptors and enum values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Schema;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>Table sequence description</summary>
    public class SequenceDescription : ParsingProblemsBase
    {
        /// <summary>
        /// Marks the group properties below. AddDescriptorGroup accepts a group name only when a
        /// declared property of exactly that name carries this attribute, and returns null for any
        /// other name.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class DescriptorGroupAttribute : Attribute
        {
            /// <summary>
            /// When true, the group class is generic with one type parameter, and
            /// AddDescriptorGroup closes it over the requested type or over DataType. Such groups
            /// are never cached by name. Only DataAxis and IndexMapping set it.
            /// </summary>
            public bool IsGeneric { get; set; }
        }

        // storage for non-dynamic DescriptorGroups
        private static Dictionary<string, DescriptorGroup> m_definedNonGenericGroups = new Dictionary<string, DescriptorGroup>();

        /// <summary>
        /// Holds 0 until the constructor assigns Id, so that first assignment never renames the
        /// sequence, because the Id setter renames only when this field is -1.
        /// </summary>
        private int m_id;

        /// <summary>
        /// Only written through SuperSequence, whose setter checks that both sequences share a
        /// table or a table collection.
        /// </summary>
        private SequenceDescription m_superSequence;

        /// <summary>
        /// Relations in which this sequence is the destination; null until AddRelation stores the
        /// first one. Destinations are recorded nowhere, which is why GetDestinationSequences has
        /// to search the whole collection.
        /// </summary>
        private List<Relation<SequenceDescription, SequenceDescription>> m_sourceSequenceRelations;

        /// <summary>
        /// Runs SetValuesAsDefault on every group while shielding the data axis type from that
        /// call, so the axis type chosen earlier by the category or case survives the pass.
        /// </summary>
        private void SetDescriptorValuesAsDefault()
        {
            foreach (var descriptorGroup in DescriptorGroups.Values)
            {
                var daGroup = descriptorGroup as DataAxisDescriptorGroup;
                var currentMode = DataAxisType.None;
                if (daGroup != null)
                {
                    currentMode = daGroup.Type;
                    // The Type is held aside and set to None for the call, then put back. For
                    // example an octave sequence enters with Type Cpb, SetValuesAsDefault sees
                    // None, and the group leaves with Cpb again.
                    daGroup.Type = DataAxisType.None;
                }
                descriptorGroup.SetValuesAsDefault();
                if (daGroup != null)
                    daGroup.Type = currentMode;
            }
        }

        /// <summary>
        /// Configures the descriptor groups for a function type; called once from the constructor
        /// after General, Interpretation and IndexMapping exist. Groups are only ever added here,
        /// never removed. Most cases call SetFunctionCategory first, so the case-specific values
        /// written after it take precedence over the category's values.
        /// </summary>
        private void SetFunctionType(FunctionType functionType)
        {
            // Turns an obsolete FRF type into its base type and returns its H variant; for example
            // SpectrumFrfInverseH2 becomes SpectrumFrfInverse with H2 returned, so only base types
            // need cases below. For any other type FrfType.None comes back and functionType is
            // unchanged.
            var oldXmodeDefinition = ChangeObsoleteFrfFunctionType(ref functionType);

            switch (functionType)
            {
                // The Streamed category has already set IsPower false; this case then overrides
                // IsPrimaryData and gives a seconds unit.
                case FunctionType.StreamedTime:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    General.IsPrimaryData = false;
                    Interpretation.Unit = new Unit("s", "Time");
                    break;

                case FunctionType.StreamedTimeHistory:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    break;

                case FunctionType.StreamedTachoPulse:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    AddDescriptorGroup("Tacho");
                    Interpretation.Unit = new Unit("rev", "PlanarAngle");
                    break;

                case FunctionType.StreamedAuxiliaryData:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    General.CanBeTag = true;
                    break;

                case FunctionType.StreamedRpmProfile:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    General.CanBeTag = true;
                    Interpretation.Unit = new Unit("rpm", "RotationalFrequency");
                    break;

                case FunctionType.StreamedCompressedTimeHistory:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    General.IsPrimaryData = false;
                    General.CanBeTag = false;
                    break;

                case FunctionType.ScalarValue:
                    SetFunctionCategory(FunctionCategory.Scalar);
                    break;

                case FunctionType.ScalarResult:
                    SetFunctionCategory(FunctionCategory.Scalar);
                    AddDescriptorGroup("Calculation");
                    break;

                // The Spectrum category leaves IsPower alone, so each spectrum case chooses it,
                // except SpectrumResult and SpectrumLiftered, which keep whatever Interpretation
                // already holds.
                case FunctionType.SpectrumAuto:
                case FunctionType.SpectrumAutoPositivePower:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    Interpretation.IsPower = true;
                    break;

                case FunctionType.SpectrumCross:
                case FunctionType.SpectrumPhaseAssigned:
                case FunctionType.SpectrumCrossPositivePower:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    // ReferenceTimeWeighting resolves to the TimeWeighting class after
                    // AddDescriptorGroup strips the Reference prefix; it is stored beside the
                    // TimeWeighting group the Spectrum category adds, under its own key.
                    AddDescriptorGroup("ReferenceTimeWeighting");
                    Interpretation.IsPower = true;
                    break;

                // Reached both for SpectrumFrf itself and for its obsolete H variants after they
                // were rewritten above. The Frf group exists by the time FrfMode is written,
                // because it is added just before.
                case FunctionType.SpectrumFrf:
                case FunctionType.SpectrumFrfInverse:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    AddDescriptorGroup("Frf");
                    AddDescriptorGroup("ReferenceTimeWeighting");
                    Interpretation.IsPower = false;
                    // Only an obsolete input such as SpectrumFrfH1 sets FrfMode, here to H1; a
                    // plain SpectrumFrf keeps the mode the new Frf group starts with.
                    if (oldXmodeDefinition != FrfType.None)
                        Frf.FrfMode = oldXmodeDefinition;
                    break;

                case FunctionType.SpectrumCoherence:
                case FunctionType.SpectrumPartialCoherence:
                case FunctionType.SpectrumSignalNoiseRatio:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    AddDescriptorGroup("ReferenceTimeWeighting");
                    Interpretation.IsPower = false;
                    break;

                case FunctionType.SpectrumMultipleCoherence:
                case FunctionType.SpectrumFourier:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    Interpretation.IsPower = false;
                    break;

                case FunctionType.SpectrumCoherentPower:
                case FunctionType.SpectrumNonCoherentPower:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    AddDescriptorGroup("ReferenceTimeWeighting");
                    Interpretation.IsPower = true;
                    break;

                case FunctionType.SpectrumAmplitudeResponse:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    AddDescriptorGroup("ReferenceTimeWeighting");
                    Interpretation.IsPower = false;
                    break;

                case FunctionType.SpectrumResult:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    AddDescriptorGroup("Calculation");
                    break;

                // The same FRF handling for the time-block impulse response; among the rewritten
                // obsolete types this one has only H1, H2 and H3 variants, no Hv.
                case FunctionType.TimeBlockImpulseResponse:
                    SetFunctionCategory(FunctionCategory.TimeBlock);
                    AddDescriptorGroup("Frf");
                    if (oldXmodeDefinition != FrfType.None)
                        Frf.FrfMode = oldXmodeDefinition;
                    break;

                case FunctionType.TimeBlockTime:
                case FunctionType.TimeBlockComplexTime:
                    SetFunctionCategory(FunctionCategory.TimeBlock);
                    break;

                case FunctionType.TimeBlockAutocorrelation:
                case FunctionType.TimeBlockCrossCorrelation:
                    SetFunctionCategory(FunctionCategory.TimeBlock);
                    break;

                case FunctionType.TimeBlockResult:
                    SetFunctionCategory(FunctionCategory.TimeBlock);
                    AddDescriptorGroup("Calculation");
                    break;

                // Octave sound levels go through SetEnvOctaveDescriptors, which sets the Octave
                // category plus the level settings. L and LN use Fast averaging, Leq uses Linear,
                // and Lmax and Lmin add a Max or Min hold.
                case FunctionType.OctaveL:
                    SetEnvOctaveDescriptors(AveragingMode.Fast);
                    break;

                case FunctionType.OctaveLeq:
                    SetEnvOctaveDescriptors(AveragingMode.Linear);
                    break;

                case FunctionType.OctaveLmax:
                    SetEnvOctaveDescriptors(AveragingMode.Fast, HoldMode.Max);
                    break;

                case FunctionType.OctaveLmin:
                    SetEnvOctaveDescriptors(AveragingMode.Fast, HoldMode.Min);
                    break;

                case FunctionType.OctaveLN:
                    SetEnvOctaveDescriptors(AveragingMode.Fast);
                    AddDescriptorGroup("Percentile");
                    break;

                // The Octave category itself leaves IsPower unset, so these cases choose it per
                // function.
                case FunctionType.OctaveAuto:
                case FunctionType.OctaveCross:
                case FunctionType.OctaveCoherentPower:
                case FunctionType.OctaveNonCoherentPower:
                case FunctionType.OctavePhaseAssigned:
                    SetFunctionCategory(FunctionCategory.Octave);
                    Interpretation.IsPower = true;
                    break;

                case FunctionType.OctaveCoherence:
                case FunctionType.OctaveMultipleCoherence:
                case FunctionType.OctavePartialCoherence:
                case FunctionType.OctaveSignalNoiseRatio:
                case FunctionType.OctaveAmplitudeResponse:
                    SetFunctionCategory(FunctionCategory.Octave);
                    Interpretation.IsPower = false;
                    break;

                case FunctionType.OctaveFrf:
                case FunctionType.OctaveFrfInverse:
                    SetFunctionCategory(FunctionCategory.Octave);
                    AddDescriptorGroup("Frf");
                    Interpretation.IsPower = false;
                    if (oldXmodeDefinition != FrfType.None)
                        Frf.FrfMode = oldXmodeDefinition;
                    break;

                case FunctionType.OctaveResult:
                    SetFunctionCategory(FunctionCategory.Octave);
                    AddDescriptorGroup("Calculation");
                    break;

                case FunctionType.BroadbandAuto:
                    SetFunctionCategory(FunctionCategory.Broadband);
                    Interpretation.IsPower = true;
                    break;

                // The Broadband category has already added Averaging, so its mode and hold can be
                // written directly without adding the group here.
                case FunctionType.BroadbandPeak:
                    SetFunctionCategory(FunctionCategory.Broadband);
                    Interpretation.IsPower = false;
                    Averaging.AveragingMode = AveragingMode.Peak;
                    Averaging.HoldMode = HoldMode.Max;
                    break;

                case FunctionType.BroadbandResult:
                    SetFunctionCategory(FunctionCategory.Broadband);
                    AddDescriptorGroup("Calculation");
                    break;

                // Broadband sound levels share SetEnvDescriptors; of these cases only Lpeak passes
                // isPower false, along with Peak averaging and Max hold.
                case FunctionType.BroadbandL:
                    SetEnvDescriptors(AveragingMode.Fast);
                    break;

                case FunctionType.BroadbandLeq:
                    SetEnvDescriptors(AveragingMode.Linear);
                    break;

                // LAIeq and LAFTeq reuse the Leq setup and then set A weighting; the
                // AcousticalWeighting group exists because SetEnvDescriptors added it.
                case FunctionType.BroadbandLAIeq:
                case FunctionType.BroadbandLAFTeq:
                    SetEnvDescriptors(AveragingMode.Linear);
                    AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.A;
                    break;

                // LE keeps Linear averaging and gets a one-second averaging time written after the
                // helper has run.
                case FunctionType.BroadbandLE:
                    SetEnvDescriptors(AveragingMode.Linear);
                    Averaging.AveragingTime = BKTimeSpan.FromSeconds(1);
                    break;

                case FunctionType.BroadbandLmax:
                    SetEnvDescriptors(AveragingMode.Fast, HoldMode.Max);
                    break;

                case FunctionType.BroadbandLmin:
                    SetEnvDescriptors(AveragingMode.Fast, HoldMode.Min);
                    break;

                case FunctionType.BroadbandLpeak:
                    SetEnvDescriptors(AveragingMode.Peak, HoldMode.Max, false);
                    break;

                case FunctionType.BroadbandLN:
                    SetEnvDescriptors(AveragingMode.Fast);
                    AddDescriptorGroup("Percentile");
                    break;

                case FunctionType.BroadbandLavS:
                    SetEnvDescriptors(AveragingMode.avS5);
                    AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.A;
                    break;

                case FunctionType.SliceAuto:
                    SetFunctionCategory(FunctionCategory.Slice);
                    Interpretation.IsPower = true;
                    break;

                case FunctionType.SliceCross:
                case FunctionType.SlicePhaseAssigned:
                    SetFunctionCategory(FunctionCategory.Slice);
                    Interpretation.IsPower = true;
                    break;

                case FunctionType.SliceFourier:
                    SetFunctionCategory(FunctionCategory.Slice);
                    Interpretation.IsPower = false;
                    break;

                case FunctionType.SliceResult:
                    SetFunctionCategory(FunctionCategory.Slice);
                    AddDescriptorGroup("Calculation");
                    break;

                case FunctionType.ReverberationTimeTime:
                    SetFunctionCategory(FunctionCategory.ReverberationTime);
                    break;

                case FunctionType.DescriptorQuality:
                    SetFunctionCategory(FunctionCategory.Descriptor);
                    break;

                // The Descriptor category has set IsPrimaryData and IsPower false; these counts
                // then get a unit whose symbol is empty.
                case FunctionType.DescriptorOverloadRatio:
                case FunctionType.DescriptorNumberAverages:
                    SetFunctionCategory(FunctionCategory.Descriptor);
                    Interpretation.Unit = new Unit("", "Number");
                    break;

                case FunctionType.DescriptorAveragingTime:
                    SetFunctionCategory(FunctionCategory.Descriptor);
                    Interpretation.Unit = new Unit("s", "Time");
                    break;

                case FunctionType.DescriptorAchitecturalAcousticsQuality:
                    SetFunctionCategory(FunctionCategory.Descriptor);
                    break;

                case FunctionType.ShockResponseSpectrum:
                    SetFunctionCategory(FunctionCategory.ShockResponse);
                    break;

                case FunctionType.ShockResponseResult:
                    SetFunctionCategory(FunctionCategory.ShockResponse);
                    AddDescriptorGroup("Calculation");
                    break;

                case FunctionType.TelecomExcitationLevel:
                    SetFunctionCategory(FunctionCategory.Telecom);
                    break;

                case FunctionType.TelecomResult:
                    SetFunctionCategory(FunctionCategory.Telecom);
                    AddDescriptorGroup("Calculation");
                    break;

                case FunctionType.ComparisonToleranceCurveCheckResult:
                    SetFunctionCategory(FunctionCategory.Comparison);
                    General.IsPrimaryData = false;
                    break;

                // The SQ metric cases differ only in the flags passed to SetSQMetricDescriptors:
                // the first adds a double data axis for the spectrum forms, the second adds
                // Loudness. For example SQMetricSharpnessSpectrum ends with SQGeneral, DataAxis,
                // Loudness and Sharpness.
                case FunctionType.SQMetricLoudness:
                case FunctionType.SQMetricLoudnessLevel:
                    SetSQMetricDescriptors(false, true);
                    break;

                case FunctionType.SQMetricLoudnessSpectum:
                case FunctionType.SQMetricLoudnessLevelSpectrum:
                    SetSQMetricDescriptors(true, true);
                    break;

                // The positional flags are dataAxis, loudness, sqModulation, sharpness and
                // articulationIndex, so only ArticulationIndex is added besides SQGeneral; the
                // spectrum form below also gets the data axis.
                case FunctionType.SQMetricArticulationIndex:
                    SetSQMetricDescriptors(false, false, false, false, true);
                    break;

                case FunctionType.SQMetricArticulationIndexSpectrum:
                    SetSQMetricDescriptors(true, false, false, false, true);
                    break;

                case FunctionType.SQMetricSharpness:
                    SetSQMetricDescriptors(false, true, sharpness: true);
                    break;

                case FunctionType.SQMetricSharpnessSpectrum:
                    SetSQMetricDescriptors(true, true, sharpness: true);
                    break;

                case FunctionType.SQMetricRoughness:
                case FunctionType.SQMetricFluctuationStrength:
                    SetSQMetricDescriptors(false, true, true);
                    break;

                case FunctionType.SQMetricRoughnessSpectrum:
                case FunctionType.SQMetricFluctuationStrengthSpectrum:
                    SetSQMetricDescriptors(true, true, true);
                    break;

                case FunctionType.SQMetricToneToNoiseRatio:
                case FunctionType.SQMetricProminenceRatio:
                    SetSQMetricDescriptors(false, false, tonal: true);
                    break;

                case FunctionType.SQMetricToneToNoiseRatioSpectrum:
                case FunctionType.SQMetricProminenceRatioSpectrum:
                    SetSQMetricDescriptors(true, false, tonal: true);
                    break;

                // Tonality passes no true group flag, so it gets only the SQGeneral group that the
                // SQMetric category adds.
                case FunctionType.SQMetricTonality:
                    SetSQMetricDescriptors(false, false);
                    break;

                case FunctionType.SQMetricToneLevel:
                    SetSQMetricDescriptors(false, false, tonal: true);
                    break;

                case FunctionType.SQMetricToneLevelSpectrum:
                    SetSQMetricDescriptors(true, false, tonal: true);
                    break;

                case FunctionType.SQMetricResult:
                    SetFunctionCategory(FunctionCategory.SQMetric);
                    AddDescriptorGroup("Calculation");
                    break;

                // Statistic counters add their groups without calling SetFunctionCategory, so
                // FunctionCategory is not assigned on this path. The axis holds bins with a unit
                // made of a dB part and a 2E-5 Pa sound-pressure part, the same pair the level
                // helpers give Interpretation.
                case FunctionType.StatisticCounters:
                    AddDescriptorGroup("Averaging");
                    AddDescriptorGroup("AcousticalWeighting");
                    AddDescriptorGroup("DataAxis", typeof(double));
                    DataAxis.Type = DataAxisType.Bins;
                    DataAxis.Unit = new Unit(new UnitPart("dB", "Number", 1.0), new UnitPart("2E-5 Pa", "SoundPressure", 1.0));
                    break;

                // Same as StatisticCounters apart from the BinsCPB axis type.
                case FunctionType.OctaveStatisticsCounters:
                    AddDescriptorGroup("Averaging");
                    AddDescriptorGroup("AcousticalWeighting");
                    AddDescriptorGroup("DataAxis", typeof(double));
                    DataAxis.Type = DataAxisType.BinsCPB;
                    DataAxis.Unit = new Unit(new UnitPart("dB", "Number", 1.0), new UnitPart("2E-5 Pa", "SoundPressure", 1.0));
                    break;

                case FunctionType.MarkerTime:
                    SetFunctionCategory(FunctionCategory.Marker);
                    break;

                // Binary has no branch in SetFunctionCategory, so that call only records the
                // category, and adding CanInterpretation first has no effect on it.
                case FunctionType.BinaryRawCan:
                    AddDescriptorGroup("CanInterpretation");
                    SetFunctionCategory(FunctionCategory.Binary);
                    break;

                case FunctionType.StreamedOverloadPercentage:
                    SetFunctionCategory(FunctionCategory.Streamed);
                    break;

                case FunctionType.ReverberationTimeRegressionLine:
                    SetFunctionCategory(FunctionCategory.ReverberationTime);
                    break;

                case FunctionType.SpectrumLiftered:
                    SetFunctionCategory(FunctionCategory.Spectrum);
                    break;

                case FunctionType.TimeBlockCepstrum:
                    SetFunctionCategory(FunctionCategory.TimeBlock);
                    break;

                case FunctionType.ShapeModeShape:
                case FunctionType.ShapeOperationalDeflectionShape:
                    SetFunctionCategory(FunctionCategory.Shape);
                    break;

                case FunctionType.BuildingAcousticsResult:
                    SetFunctionCategory(FunctionCategory.BuildingAcoustics);
                    AddDescriptorGroup("ArchitecturalAcoustics");
                    break;

                // Any function type not listed falls through to category None, which adds no
                // groups. The sound level meters' own function kinds (appended after
                // TimeBlockImpulseResponseH3) carry averaging, weighting and a data axis (length 1
                // for a broadband value, the bands for a spectrum).
                default:
                    SetFunctionCategory(FunctionCategory.None);
                    // The comparison uses the enum's underlying values, so it depends on the newer
                    // kinds being declared after TimeBlockImpulseResponseH3. The obsolete FRF
                    // types never arrive here, as they were rewritten to base types that have
                    // their own cases.
                    if (functionType > FunctionType.TimeBlockImpulseResponseH3)
                    {
                        AddDescriptorGroup("Averaging");
                        AddDescriptorGroup("AcousticalWeighting");
                        AddDescriptorGroup("DataAxis", typeof(double));
                    }
                    break;
            }

            // Runs after every group for this function type has been added and configured, so the
            // pass covers the final set of groups and the values the cases wrote.
            SetDescriptorValuesAsDefault();

            // Stored last and with the rewritten type, so FunctionType reports SpectrumFrf for an
            // input of SpectrumFrfH1, while H1 survives in Frf.FrfMode.
            General.FunctionType = functionType;
        }

        /// <summary>
        /// Records the category and adds or configures the groups common to it. Categories without
        /// a case, such as Binary, are only recorded. Adding a group that is already present
        /// returns the existing instance, so values written earlier are kept.
        /// </summary>
        private void SetFunctionCategory(FunctionCategory category)
        {
            FunctionCategory = category;
            switch (category)
            {
                case FunctionCategory.Broadband:
                    // for compatibility
                    AddDescriptorGroup("Averaging");
                    break;

                case FunctionCategory.BuildingAcoustics:
                case FunctionCategory.Comparison:
                    break;

                case FunctionCategory.Descriptor:
                    General.IsPrimaryData = false;
                    Interpretation.IsPower = false;
                    break;

                case FunctionCategory.Intensity:
                case FunctionCategory.Marker:
                case FunctionCategory.Metric:
                case FunctionCategory.None:
                case FunctionCategory.OccupationalHealth:
                    break;

                // Octave data is primary and not a tag, on a CPB axis in Hz; the axis is always
                // added with double elements, whatever DataType is.
                case FunctionCategory.Octave:
                    AddDescriptorGroup("DataAxis", typeof(double));
                    AddDescriptorGroup("Averaging");
                    General.IsPrimaryData = true;
                    General.CanBeTag = false;
                    DataAxis.Type = DataAxisType.Cpb;
                    DataAxis.Unit = new Unit("Hz", "Frequency");
                    break;

                case FunctionCategory.ReverberationTime:
                    // Reverberation time uses a double data axis with a CPB frequency unit in Hz.
                    AddDescriptorGroup("DataAxis", typeof(double));
                    Interpretation.IsPower = false;
                    Interpretation.Unit = new Unit("s", "Time");
                    DataAxis.Type = DataAxisType.Cpb;
                    DataAxis.Unit = new Unit("Hz", "Frequency");
                    break;

                // Scalars may be tags; no data axis is added, so VectorLength stays 1 and
                // EntrySize equals DataSize.
                case FunctionCategory.Scalar:
                    General.CanBeTag = true;
                    break;

                case FunctionCategory.Shape:
                    break;

                // Shock response adds a double axis and its own group but sets no axis type or
                // unit here.
                case FunctionCategory.ShockResponse:
                    AddDescriptorGroup("DataAxis", typeof(double));
                    AddDescriptorGroup("ShockResponse");
                    General.IsPrimaryData = true;
                    General.CanBeTag = false;
                    break;

                // Slices use an explicit axis and, unlike the other categories that add an axis,
                // may be tags.
                case FunctionCategory.Slice:
                    AddDescriptorGroup("DataAxis", typeof(double));
                    General.CanBeTag = true;
                    General.IsPrimaryData = true;
                    DataAxis.Type = DataAxisType.Explicit;
                    break;

                // Spectra get a linear double axis plus averaging, time weighting and size groups;
                // IsPower is left to the calling case.
                case FunctionCategory.Spectrum:
                    AddDescriptorGroup("DataAxis", typeof(double));
                    AddDescriptorGroup("Averaging");
                    AddDescriptorGroup("TimeWeighting");
                    AddDescriptorGroup("SpectrumSize");
                    General.IsPrimaryData = true;
                    General.CanBeTag = false;
                    DataAxis.Type = DataAxisType.Linear;
                    break;

                case FunctionCategory.SQMetric:
                    AddDescriptorGroup("SQGeneral");
                    break;

                case FunctionCategory.Statistic:
                    break;

                case FunctionCategory.Streamed:
                    Interpretation.IsPower = false;
                    break;

                case FunctionCategory.Telecom:
                    General.CanBeTag = true;
                    Interpretation.IsPower = false;
                    break;

                // Time blocks get a linear double axis and averaging, and are primary, not tags
                // and not power.
                case FunctionCategory.TimeBlock:
                    AddDescriptorGroup("DataAxis", typeof(double));
                    AddDescriptorGroup("Averaging");
                    General.IsPrimaryData = true;
                    General.CanBeTag = false;
                    Interpretation.IsPower = false;
                    DataAxis.Type = DataAxisType.Linear;
                    break;
            }
        }

        /// <summary>
        /// Shared setup for broadband level functions. The Broadband category adds Averaging, which
        /// is why the averaging fields can be written here, and AcousticalWeighting is added for
        /// callers to adjust. The unit combines a dB part with a 2E-5 Pa sound-pressure part. Only
        /// the category differs from SetEnvOctaveDescriptors.
        /// </summary>
        private void SetEnvDescriptors(AveragingMode averaging, HoldMode hold = HoldMode.None, bool isPower = true)
        {
            SetFunctionCategory(FunctionCategory.Broadband);
            AddDescriptorGroup("AcousticalWeighting");
            Interpretation.IsPower = isPower;
            Interpretation.Scale = 0.01;
            Averaging.AveragingMode = averaging;
            Averaging.HoldMode = hold;
            Interpretation.Unit = new Unit(new UnitPart("dB", "Number", 1.0), new UnitPart("2E-5 Pa", "SoundPressure", 1.0));
        }

        /// <summary>
        /// Octave counterpart of SetEnvDescriptors; the Octave category supplies the Averaging
        /// group and a CPB axis in Hz, so only weighting and level settings are added here.
        /// </summary>
        private void SetEnvOctaveDescriptors(AveragingMode averaging, HoldMode hold = HoldMode.None, bool isPower = true)
        {
            SetFunctionCategory(FunctionCategory.Octave);
            AddDescriptorGroup("AcousticalWeighting");
            Interpretation.IsPower = isPower;
            Interpretation.Scale = 0.01;
            Averaging.AveragingMode = averaging;
            Averaging.HoldMode = hold;
            Interpretation.Unit = new Unit(new UnitPart("dB", "Number", 1.0), new UnitPart("2E-5 Pa", "SoundPressure", 1.0));
        }

        /// <summary>
        /// Always sets the SQMetric category, which adds SQGeneral, and then adds one group per
        /// true flag. The flags are independent, so any combination may be passed.
        /// </summary>
        private void SetSQMetricDescriptors(bool dataAxis, bool loudness, bool sqModulation = false, bool sharpness = false, bool articulationIndex = false, bool tonal = false)
        {
            SetFunctionCategory(FunctionCategory.SQMetric);
            if (dataAxis)
                AddDescriptorGroup("DataAxis", typeof(double));
            if (loudness)
                AddDescriptorGroup("Loudness");
            if (sqModulation)
                AddDescriptorGroup("SQModulation");
            if (sharpness)
                AddDescriptorGroup("Sharpness");
            if (articulationIndex)
                AddDescriptorGroup("ArticulationIndex");
            if (tonal)
                AddDescriptorGroup("Tonal");
        }

        /// <summary>
        /// Works in two passes: the H variant (H1, H2, H3 or Hv) is picked by matching the listed
        /// obsolete members, then the type is replaced by its base. For example OctaveFrfHv yields
        /// Hv and OctaveFrf, and TimeBlockImpulseResponseH3 yields H3 and TimeBlockImpulseResponse.
        /// </summary>
        private FrfType ChangeObsoleteFrfFunctionType(ref FunctionType functionType)
        {
            var frfType = FrfType.None;
            if (functionType == FunctionType.SpectrumFrfH1 || functionType == FunctionType.SpectrumFrfInverseH1 || functionType == FunctionType.OctaveFrfH1 || functionType == FunctionType.OctaveFrfInverseH1 || functionType == FunctionType.TimeBlockImpulseResponseH1)
                frfType = FrfType.H1;
            else if (functionType == FunctionType.SpectrumFrfH2 || functionType == FunctionType.SpectrumFrfInverseH2 || functionType == FunctionType.OctaveFrfH2 || functionType == FunctionType.OctaveFrfInverseH2 || functionType == FunctionType.TimeBlockImpulseResponseH2)
                frfType = FrfType.H2;
            else if (functionType == FunctionType.SpectrumFrfH3 || functionType == FunctionType.SpectrumFrfInverseH3 || functionType == FunctionType.OctaveFrfH3 || functionType == FunctionType.OctaveFrfInverseH3 || functionType == FunctionType.TimeBlockImpulseResponseH3)
                frfType = FrfType.H3;
            else if (functionType == FunctionType.SpectrumFrfHv || functionType == FunctionType.SpectrumFrfInverseHv || functionType == FunctionType.OctaveFrfHv || functionType == FunctionType.OctaveFrfInverseHv) frfType = FrfType.Hv;

            if (functionType == FunctionType.SpectrumFrfH1 || functionType == FunctionType.SpectrumFrfH2 || functionType == FunctionType.SpectrumFrfH3 || functionType == FunctionType.SpectrumFrfHv)
                functionType = FunctionType.SpectrumFrf;
            else if (functionType == FunctionType.SpectrumFrfInverseH1 || functionType == FunctionType.SpectrumFrfInverseH2 || functionType == FunctionType.SpectrumFrfInverseH3 || functionType == FunctionType.SpectrumFrfInverseHv)
                functionType = FunctionType.SpectrumFrfInverse;
            else if (functionType == FunctionType.OctaveFrfH1 || functionType == FunctionType.OctaveFrfH2 || functionType == FunctionType.OctaveFrfH3 || functionType == FunctionType.OctaveFrfHv)
                functionType = FunctionType.OctaveFrf;
            else if (functionType == FunctionType.OctaveFrfInverseH1 || functionType == FunctionType.OctaveFrfInverseH2 || functionType == FunctionType.OctaveFrfInverseH3 || functionType == FunctionType.OctaveFrfInverseHv)
                functionType = FunctionType.OctaveFrfInverse;
            else if (functionType == FunctionType.TimeBlockImpulseResponseH1 || functionType == FunctionType.TimeBlockImpulseResponseH2 || functionType == FunctionType.TimeBlockImpulseResponseH3)
                functionType = FunctionType.TimeBlockImpulseResponse;

            return frfType;
        }

        /// <summary>AcousticalWeighting</summary>
        [DescriptorGroup]
        public AcousticalWeightingDescriptorGroup AcousticalWeighting { get { return DescriptorGroup("AcousticalWeighting") as AcousticalWeightingDescriptorGroup; } set { m_descriptorGroups["AcousticalWeighting"] = value; } }

        /// <summary>Angle</summary>
        [DescriptorGroup]
        public AngleDescriptorGroup Angle { get { return DescriptorGroup("Angle") as AngleDescriptorGroup; } set { m_descriptorGroups["Angle"] = value; } }

        /// <summary>ArchitecturalAcoustics</summary>
        [DescriptorGroup]
        public ArchitecturalAcousticsDescriptorGroup ArchitecturalAcoustics { get { return DescriptorGroup("ArchitecturalAcoustics") as ArchitecturalAcousticsDescriptorGroup; } set { m_descriptorGroups["ArchitecturalAcoustics"] = value; } }

        /// <summary>ArticulationIndex</summary>
        [DescriptorGroup]
        public ArticulationIndexDescriptorGroup ArticulationIndex { get { return DescriptorGroup("ArticulationIndex") as ArticulationIndexDescriptorGroup; } set { m_descriptorGroups["ArticulationIndex"] = value; } }

        /// <summary>Averaging</summary>
        [DescriptorGroup]
        public AveragingDescriptorGroup Averaging { get { return DescriptorGroup("Averaging") as AveragingDescriptorGroup; } set { m_descriptorGroups["Averaging"] = value; } }

        /// <summary>BinauralLoudness</summary>
        [DescriptorGroup]
        public BinauralLoudnessDescriptorGroup BinauralLoudness { get { return DescriptorGroup("BinauralLoudness") as BinauralLoudnessDescriptorGroup; } set { m_descriptorGroups["BinauralLoudness"] = value; } }

        /// <summary>CanInterpretation</summary>
        [DescriptorGroup]
        public CanInterpretationDescriptorGroup CanInterpretation { get { return DescriptorGroup("CanInterpretation") as CanInterpretationDescriptorGroup; } set { m_descriptorGroups["CanInterpretation"] = value; } }

        /// <summary>Calculation</summary>
        [DescriptorGroup]
        public CalculationDescriptorGroup Calculation { get { return DescriptorGroup("Calculation") as CalculationDescriptorGroup; } set { m_descriptorGroups["Calculation"] = value; } }

        /// <summary>ChannelInformation</summary>
        [DescriptorGroup]
        public ChannelInformationDescriptorGroup ChannelInformation { get { return DescriptorGroup("ChannelInformation") as ChannelInformationDescriptorGroup; } set { m_descriptorGroups["ChannelInformation"] = value; } }

        /// <summary>DataAxis</summary>
        [DescriptorGroup(IsGeneric = true)]
        public DataAxisDescriptorGroup DataAxis { get { return DescriptorGroup("DataAxis") as DataAxisDescriptorGroup; } set { m_descriptorGroups["DataAxis"] = value; } }

        /// <summary>Demodulation</summary>
        [DescriptorGroup]
        public DemodulationDescriptorGroup Demodulation { get { return DescriptorGroup("Demodulation") as DemodulationDescriptorGroup; } set { m_descriptorGroups["Demodulation"] = value; } }

        /// <summary>Dof</summary>
        [DescriptorGroup]
        public DofDescriptorGroup Dof { get { return DescriptorGroup("Dof") as DofDescriptorGroup; } set { m_descriptorGroups["Dof"] = value; } }

        /// <summary>Frf</summary>
        [DescriptorGroup]
        public FrfDescriptorGroup Frf { get { return DescriptorGroup("Frf") as FrfDescriptorGroup; } set { m_descriptorGroups["Frf"] = value; } }

        /// <summary>General</summary>
        [DescriptorGroup]
        public GeneralDescriptorGroup General { get { return DescriptorGroup("General") as GeneralDescriptorGroup; } set { m_descriptorGroups["General"] = value; } }

        /// <summary>HATSCorrection</summary>
        [DescriptorGroup]
        public HATSCorrectionDescriptorGroup HATSCorrection { get { return DescriptorGroup("HATSCorrection") as HATSCorrectionDescriptorGroup; } set { m_descriptorGroups["HATSCorrection"] = value; } }

        /// <summary>HumanVibration</summary>
        [DescriptorGroup]
        public HumanVibrationDescriptorGroup HumanVibration { get { return DescriptorGroup("HumanVibration") as HumanVibrationDescriptorGroup; } set { m_descriptorGroups["HumanVibration"] = value; } }

        /// <summary>IndexMapping</summary>
        [DescriptorGroup(IsGeneric = true)]
        public IndexMappingDescriptorGroup IndexMapping { get { return DescriptorGroup("IndexMapping") as IndexMappingDescriptorGroup; } set { m_descriptorGroups["IndexMapping"] = value; } }

        /// <summary>Interpretation</summary>
        [DescriptorGroup]
        public InterpretationDescriptorGroup Interpretation { get { return DescriptorGroup("Interpretation") as InterpretationDescriptorGroup; } set { m_descriptorGroups["Interpretation"] = value; } }

        /// <summary>Loudness</summary>
        [DescriptorGroup]
        public LoudnessDescriptorGroup Loudness { get { return DescriptorGroup("Loudness") as LoudnessDescriptorGroup; } set { m_descriptorGroups["Loudness"] = value; } }

        /// <summary>Percentile</summary>
        [DescriptorGroup]
        public PercentileDescriptorGroup Percentile { get { return DescriptorGroup("Percentile") as PercentileDescriptorGroup; } set { m_descriptorGroups["Percentile"] = value; } }

        /// <summary>Quality</summary>
        [DescriptorGroup]
        public QualityDescriptorGroup Quality { get { return DescriptorGroup("Quality") as QualityDescriptorGroup; } set { m_descriptorGroups["Quality"] = value; } }

        /// <summary>ReferenceAcousticalWeighting</summary>
        [DescriptorGroup]
        public AcousticalWeightingDescriptorGroup ReferenceAcousticalWeighting { get { return DescriptorGroup("ReferenceAcousticalWeighting") as AcousticalWeightingDescriptorGroup; } set { m_descriptorGroups["ReferenceAcousticalWeighting"] = value; } }

        /// <summary>ReferenceChannelInformation</summary>
        [DescriptorGroup]
        public ChannelInformationDescriptorGroup ReferenceChannelInformation { get { return DescriptorGroup("ReferenceChannelInformation") as ChannelInformationDescriptorGroup; } set { m_descriptorGroups["ReferenceChannelInformation"] = value; } }

        /// <summary>ReferenceDof</summary>
        [DescriptorGroup]
        public DofDescriptorGroup ReferenceDof { get { return DescriptorGroup("ReferenceDof") as DofDescriptorGroup; } set { m_descriptorGroups["ReferenceDof"] = value; } }

        /// <summary>ReferenceTimeWeighting</summary>
        [DescriptorGroup]
        public TimeWeightingDescriptorGroup ReferenceTimeWeighting { get { return DescriptorGroup("ReferenceTimeWeighting") as TimeWeightingDescriptorGroup; } set { m_descriptorGroups["ReferenceTimeWeighting"] = value; } }

        /// <summary>Sharpness</summary>
        [DescriptorGroup]
        public SharpnessDescriptorGroup Sharpness { get { return DescriptorGroup("Sharpness") as SharpnessDescriptorGroup; } set { m_descriptorGroups["Sharpness"] = value; } }

        /// <summary>Shift</summary>
        [DescriptorGroup]
        public ShiftDescriptorGroup Shift { get { return DescriptorGroup("Shift") as ShiftDescriptorGroup; } set { m_descriptorGroups["Shift"] = value; } }

        /// <summary>ShockResponse</summary>
        [DescriptorGroup]
        public ShockResponseDescriptorGroup ShockResponse { get { return DescriptorGroup("ShockResponse") as ShockResponseDescriptorGroup; } set { m_descriptorGroups["ShockResponse"] = value; } }

        /// <summary>SpectrumSize</summary>
        [DescriptorGroup]
        public SpectrumSizeDescriptorGroup SpectrumSize { get { return DescriptorGroup("SpectrumSize") as SpectrumSizeDescriptorGroup; } set { m_descriptorGroups["SpectrumSize"] = value; } }

        /// <summary>SQGeneral</summary>
        [DescriptorGroup]
        public SQGeneralDescriptorGroup SQGeneral { get { return DescriptorGroup("SQGeneral") as SQGeneralDescriptorGroup; } set { m_descriptorGroups["SQGeneral"] = value; } }

        /// <summary>SQModulation</summary>
        [DescriptorGroup]
        public SQModulationDescriptorGroup SQModulation { get { return DescriptorGroup("SQModulation") as SQModulationDescriptorGroup; } set { m_descriptorGroups["SQModulation"] = value; } }

        /// <summary>Synchronization</summary>
        [DescriptorGroup]
        public SynchronizationDescriptorGroup Synchronization { get { return DescriptorGroup("Synchronization") as SynchronizationDescriptorGroup; } set { m_descriptorGroups["Synchronization"] = value; } }

        /// <summary>Tacho</summary>
        [DescriptorGroup]
        public TachoDescriptorGroup Tacho { get { return DescriptorGroup("Tacho") as TachoDescriptorGroup; } set { m_descriptorGroups["Tacho"] = value; } }

        /// <summary>TimeWeighting</summary>
        [DescriptorGroup]
        public TimeWeightingDescriptorGroup TimeWeighting { get { return DescriptorGroup("TimeWeighting") as TimeWeightingDescriptorGroup; } set { m_descriptorGroups["TimeWeighting"] = value; } }

        /// <summary>ToleranceCurve</summary>
        [DescriptorGroup]
        public ToleranceCurveDescriptorGroup ToleranceCurve { get { return DescriptorGroup("ToleranceCurve") as ToleranceCurveDescriptorGroup; } set { m_descriptorGroups["ToleranceCurve"] = value; } }

        /// <summary>Tonal</summary>
        [DescriptorGroup]
        public TonalDescriptorGroup Tonal { get { return DescriptorGroup("Tonal") as TonalDescriptorGroup; } set { m_descriptorGroups["Tonal"] = value; } }

        // storage for dynamic prototypes
        private static Dictionary<string, DescriptorGroup> m_prototypeGroups = new Dictionary<string, DescriptorGroup>();
        /// <summary>
        /// Per-sequence groups keyed by the property name passed to AddDescriptorGroup, so
        /// ReferenceTimeWeighting and TimeWeighting are separate entries of the same class. Both
        /// the default pass and Version walk this dictionary.
        /// </summary>
        protected Dictionary<string, DescriptorGroup> m_descriptorGroups = new Dictionary<string, DescriptorGroup>();

        /// <summary>All descriptor groups</summary>
        public IReadOnlyDictionary<string, DescriptorGroup> DescriptorGroups => m_descriptorGroups;

        /// <summary>
        /// Null for a name that was never added, which is why typed properties such as Frf are null
        /// on sequences whose function type does not add that group, and why VectorLength falls
        /// back to 1 without a DataAxis.
        /// </summary>
        private DescriptorGroup DescriptorGroup(string groupName)
        {
            if (m_descriptorGroups.ContainsKey(groupName))
                return m_descriptorGroups[groupName];
            return null;
        }

        /// <summary>
        /// Creates a sequence without a parent table, then sets the index mapping type once the
        /// chained constructor has finished, including its default pass. With Table null,
        /// IsPrimarySequence is false, TimeFamily is null, and relations and non-null super
        /// sequences are refused until Table is set.
        /// </summary>
        public SequenceDescription(FunctionType functionType, string name, Type dataType, IndexMappingType indexMappingType = IndexMappingType.Explicit, int id = -1) : this(null, functionType, name, dataType, id)
        {
            IndexMapping.Type = indexMappingType;
        }

        /// <summary>Create a new instance of <see cref="SequenceDescription"/>.</summary>
        /// <param name="table">Parent table</param>
        /// <param name="functionType">Sequence function type</param>
        /// <param name="name">The name of the <see cref="SequenceDescription"/>. If null, it is set to the Id.</param>
        /// <param name="dataType">Sequence data type</param>
        /// <param name="id">Id (optional)</param>
        protected internal SequenceDescription(TableDescription table, FunctionType functionType, string name, Type dataType, int id = -1)
        {
            // Any failure during setup, from sizing the data type to adding a group, is rethrown
            // as InvalidOperationException naming the function type, name and data type, with the
            // original as inner exception.
            try
            {
                Table = table;
                // Assigned before Name: m_id is still 0 here, so the Id setter does not rename.
                Id = id;
                // DataType must be set before the groups are added, because IndexMapping is a
                // generic group closed over DataType when no type is given.
                DataType = dataType;
                DataSize = dataType.StructSize();
                // A null name becomes Sequence followed by the id, e.g. Sequence7 for id 7 or
                // Sequence-1 for the default id; the latter is renamed when a real id is assigned
                // later.
                Name = name ?? $"Sequence{id}";

                // General and Interpretation are added before SetFunctionType because its cases
                // write to them without adding them.
                AddDescriptorGroup("General");
                AddDescriptorGroup("Interpretation");
                AddDescriptorGroup("IndexMapping");
                SetFunctionType(functionType);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"Unhandled exception when creating SequenceDescription: FunctionType={functionType}, Name={name}, DataType={dataType}", exception);
            }
        }

        #region Descriptor Groups

        /// <summary>Adds a new <see cref="DescriptorGroup"/> of type <paramref name="descriptorGroupName"/> if needed.</summary>
        /// <param name="descriptorGroupName">Type name of <see cref="DescriptorGroup"/> to add.</param>
        /// <param name="genericType">Generic type argument for <see cref="DataAxisDescriptorGroup"/> and <see cref="IndexMappingDescriptorGroup"/>. If <c>null</c>, this defaults to <see cref="DataType"/>. Specify <c>null</c> for other types of <see cref="DescriptorGroup"/>.</param>
        /// <returns>The <see cref="DescriptorGroup"/> just added or an existing one of the specified type.</returns>
        /// <exception cref="InvalidOperationException">The descriptor group could not be added.</exception>
        public DescriptorGroup AddDescriptorGroup(string descriptorGroupName, Type genericType = null)
        {
            // The name must match a declared property marked with DescriptorGroupAttribute; a
            // leading Reference is dropped and DescriptorGroup is appended within this class's
            // namespace. Generic groups are closed over genericType or DataType. One prototype per
            // resolved class is kept statically and each sequence receives CreateNew of it.
            // Returns null for an unknown or unmarked name.
            try
            {
                DescriptorGroup descriptorGroup;

                // Without a generic type, a group already present under this name is returned as
                // is, keeping its values. With a generic type given, the request always goes on,
                // so a DataAxis of another element type can replace the current one.
                if (genericType == null && m_descriptorGroups.TryGetValue(descriptorGroupName, out descriptorGroup))
                    return descriptorGroup;

                // This lock covers every read and write of both static caches, which all sequences
                // share.
                lock (m_definedNonGenericGroups)
                {
                    // A non-generic name seen before skips reflection and goes straight to its
                    // cached prototype.
                    if (!m_definedNonGenericGroups.TryGetValue(descriptorGroupName, out descriptorGroup))
                    {
                        // figure out expected descriptor group type for this property
                        var p = typeof(SequenceDescription).GetTypeInfo().GetDeclaredProperty(descriptorGroupName);
                        // Returning from inside the lock releases it; the caller gets null and
                        // nothing is stored.
                        if (p == null) return null;
                        var attrib = p.GetCustomAttribute(typeof(DescriptorGroupAttribute)) as DescriptorGroupAttribute;
                        if (attrib == null) return null;
                        // Example: ReferenceChannelInformation resolves to the
                        // ChannelInformationDescriptorGroup class, while the key stored for the
                        // sequence stays ReferenceChannelInformation.
                        var baseName = descriptorGroupName;

                        // strip away Reference for ReferenceChannelInformation etc.
                        if (baseName.StartsWith("Reference"))
                            baseName = descriptorGroupName.Substring("Reference".Length);

                        // full name of desired type, for now assuming it is a class in SequenceDescription namespace
                        var fullName = typeof(SequenceDescription).Namespace + "." + baseName + "DescriptorGroup";

                        // For DataAxis with typeof(double), the name gains `1, the CLR suffix for
                        // one type parameter, is closed over double, and the closed type's full
                        // name becomes the prototype key, so each element type has its own
                        // prototype.
                        if (attrib.IsGeneric)
                        {
                            if (genericType == null)
                                genericType = DataType;
                            fullName += "`1";
                            // Type.GetType with a namespace-qualified name searches the calling
                            // assembly and the core library; throwOnError makes a missing class
                            // throw, and that exception is wrapped below.
                            var generic = Type.GetType(fullName, true);
                            generic = generic.MakeGenericType(genericType);
                            fullName = generic.FullName;

                            // If the property already returns a group of exactly this closed type,
                            // that group is kept with its values rather than replaced.
                            var existing = p.GetValue(this) as DescriptorGroup;
                            if (existing != null && fullName == existing.GetType().FullName)
                                return existing;
                        }

                        // check whether the required DescriptorGroup already exists
                        if (!m_prototypeGroups.ContainsKey(fullName))
                        {
                            var type = Type.GetType(fullName, true);
                            if (type != null)
                            {
                                // The prototype is constructed with whichever sequence first needs
                                // it; the group stored for each sequence comes from calling
                                // CreateNew on it with that sequence.
                                var newGroup = Activator.CreateInstance(type, this) as DescriptorGroup;
                                m_prototypeGroups[fullName] = newGroup;
                            }
                        }
                        // The key is present here, either from an earlier call or from the
                        // insertion just above.
                        descriptorGroup = m_prototypeGroups[fullName];

                        // store non-generic groups for future use
                        if (!attrib.IsGeneric) m_definedNonGenericGroups[descriptorGroupName] = descriptorGroup;
                    }
                }

                // always create a new instance of the DescriptorGroup and store it
                descriptorGroup = descriptorGroup.CreateNew(this);
                // Storing under the requested name replaces any group held under it, for example a
                // DataAxis of another element type.
                m_descriptorGroups[descriptorGroupName] = descriptorGroup;

                return descriptorGroup;
            }
            catch (Exception exception)
            {
                // Wraps every failure, including a TypeLoadException from a missing class, with
                // the group name, sequence name and data type.
                throw new InvalidOperationException($"Unhandled exception when adding DescriptorGroup: DescriptorGroupName={descriptorGroupName}, SequenceName={Name}, DataType={DataType}", exception);
            }
        }
        #endregion

        #region Relations

        /// <summary>
        /// Static caches filled by Version. VersionTable maps a group name, or group name plus
        /// descriptor key, to its version, and EnumVersionTable maps enum type plus member name to
        /// the member's VersionAttribute or 1. Keys are names, so the first version read for a name
        /// is reused for every sequence afterwards.
        /// </summary>
        protected static Dictionary<string, int> VersionTable { get; } = new Dictionary<string, int>();
        protected static Dictionary<string, int> EnumVersionTable = new Dictionary<string, int>();

        #endregion

        #region Public accessors

        /// <summary>Parent table</summary>
        public virtual TableDescription Table { get; protected internal set; }

        /// <summary>Gets the sequence Id</summary>
        public virtual int Id
        {
            get { return m_id; }
            protected internal set
            {
                // A sequence created with the default id -1 and no name is named Sequence-1;
                // assigning Id 5 then renames it Sequence5. A custom name, or any current id other
                // than -1, leaves the name alone.
                if (m_id == -1 && Name == $"Sequence{m_id}")
                    Name = $"Sequence{value}";
                m_id = value;
            }
        }

        /// <summary>Gets or sets the sequence name</summary>
        public virtual string Name { get; set; }

        /// <summary>Gets the data type of sequence data</summary>
        public virtual Type DataType { get; }

        /// <summary>Gets the sequence function type</summary>
        public FunctionType FunctionType => General.FunctionType;

        /// <summary>Gets the sequence function category</summary>
        public FunctionCategory FunctionCategory { get; protected set; }

        /// <summary>Gets the size of an individual value encoded in this <see cref="SequenceDescription"/>, in bytes</summary>
        public virtual int DataSize { get; set; }

        /// <summary>Gets the vector length of this sequence, the product of the DataAxis lengths. This will return 1 if there are no DataAxis descriptors.</summary>
        public int VectorLength => DataAxis?.Length ?? 1;

        /// <summary>Gets the size of an individual entry in this sequence, in bytes</summary>
        public int EntrySize => DataSize * VectorLength;

        /// <summary>Get the time family used for data indexing</summary>
        public TimeFamily TimeFamily => Table?.TimeFamily;

        /// <summary>
        /// False when the index mapping group is absent.
        /// </summary>
        public bool IsExplicit => IndexMapping != null && IndexMapping.Type == IndexMappingType.Explicit;

        /// <summary>
        /// False for a sequence with no table.
        /// </summary>
        public bool IsPrimarySequence => Table != null && Table.PrimarySequence == this;

        /// <summary>
        /// Adds given relation if not already present
        /// </summary>
        /// <param name="relationType">Relation type</param>
        /// <param name="source">source Sequence</param>
        /// <param name="destination">destination Sequence</param>
        public static void AddRelation(RelationType relationType, SequenceDescription source, SequenceDescription destination)
        {
            // The relation is stored only on the destination, so AddSourceSequence and
            // AddDestinationSequence both end here with the two ends placed accordingly.
            if (source == null || destination == null || source == destination)
                throw new ArgumentException("Cannot add null or a sequence to itself");

            // Both sequences need a table, and both tables need the same non-null collection;
            // sequences without tables cannot be related.
            if (source.Table?.TableCollection == null || source.Table.TableCollection != destination.Table?.TableCollection)
                throw new ArgumentException("Source and destination sequence must belong to the same TableCollection");

            // only add if not already present
            if (destination.GetSourceSequences(relationType).FirstOrDefault(s => s == source) == null)
            {
                var r = new Relation<SequenceDescription, SequenceDescription>(relationType, source, destination);
                // The list is created lazily on the destination's first relation.
                if (destination.m_sourceSequenceRelations == null)
                    destination.m_sourceSequenceRelations = new List<Relation<SequenceDescription, SequenceDescription>>();
                destination.m_sourceSequenceRelations.Add(r);
            }
        }

        /// <summary>
        /// Adds a given <paramref name="sourceSequence" /> as relation to the current sequence of given type.
        /// </summary>
        /// <param name="relationType">Relation type</param>
        /// <param name="sourceSequence">The new source Sequence</param>
        public void AddSourceSequence(RelationType relationType, SequenceDescription sourceSequence) => AddRelation(relationType, sourceSequence, this);

        /// <summary>
        /// Adds a given <paramref name="destinationSequence" /> as relation to the current sequence of given type.
        /// </summary>
        /// <param name="relationType">Relation type</param>
        /// <param name="destinationSequence">The new destination Sequence</param>
        public void AddDestinationSequence(RelationType relationType, SequenceDescription destinationSequence) => AddRelation(relationType, this, destinationSequence);

        /// <summary>Get a sequence list of sequences that this one depends on.</summary>
        /// <param name="relationType">Relation type</param>
        /// <returns>All sequences that this sequence depends on, by given relationType</returns>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public IReadOnlyCollection<SequenceDescription> GetSourceSequences(RelationType relationType)
        {
            // Each call builds a new list, so callers get a snapshot; with no relations an empty
            // list is returned rather than null.
            return m_sourceSequenceRelations == null
                ? (IReadOnlyCollection<SequenceDescription>) new List<SequenceDescription>()
                : m_sourceSequenceRelations.Where(r => r.RelationType == relationType).Select(r => r.Source).ToList();
        }

        /// <summary>Get a sequence list of sequences that depends on this one.</summary>
        /// <param name="relationType">Relation type</param>
        /// <returns>All sequences that depend on given sequences, by given type.</returns>
        [SuppressMessage("ReSharper", "PossibleMultipleEnumeration")]
        public IReadOnlyCollection<SequenceDescription> GetDestinationSequences(RelationType relationType)
        {
            // Since destinations are recorded nowhere, every sequence in every table of the
            // collection is asked for its sources of this type, and those listing this sequence
            // are kept. A sequence with no table or collection gets an empty list, and the cost
            // grows with the number of sequences in the collection.
            var sequences = Enumerable.Empty<SequenceDescription>();
            if (Table?.TableCollection != null)
                foreach (var table in Table.TableCollection.Tables)
                    sequences = sequences.Concat(table.Sequences.Where(s => s.GetSourceSequences(relationType).Contains(this)));

            return sequences.ToList();
        }

        /// <summary>Gets or sets the super sequence of this one.</summary>
        public SequenceDescription SuperSequence
        {
            get { return m_superSequence; }
            set
            {
                // Accepts null, a sequence in the same table, or one in the same non-null
                // collection. A sequence without a table can therefore only take null, because
                // both other checks need Table.
                if (value == null || (Table != null && Table == value.Table) || (Table?.TableCollection != null && Table.TableCollection == value.Table?.TableCollection))
                    m_superSequence = value;
                else
                    throw new InvalidOperationException("The assigned SuperSequence is not part of the same Table or TableCollection");
            }
        }

        /// <summary>Gets a list of all sub sequences of this one.</summary>
        public IReadOnlyList<SequenceDescription> SubSequences => GetSubSequences().ToList();

        /// <summary>
        /// Yields sequences whose SuperSequence is this one: only this table's when it has no
        /// collection, otherwise those of every table in the collection. The result is lazy;
        /// SubSequences copies it to a new list on each read.
        /// </summary>
        protected virtual IEnumerable<SequenceDescription> GetSubSequences()
        {
            var sequences = Enumerable.Empty<SequenceDescription>();
            if (Table != null)
                if (Table.TableCollection == null)
                    sequences = Table.Sequences.Where(s => s.SuperSequence == this);
                else
                    foreach (var table in Table.TableCollection.Tables)
                        sequences = sequences.Concat(table.Sequences.Where(s => s.SuperSequence == this));
            return sequences;
        }

        #endregion Public accessors

        /// <summary>Version number (needed for serialization).</summary>
        // ReSharper disable once UnusedMember.Global
        public virtual int Version
        {
            // Highest version needed to save this sequence: starting from 1, it is raised by each
            // group's version, by the version of each descriptor whose IsDefault is false, and by
            // the version of the enum value such a descriptor holds. For example groups at 1 and
            // 2, a non-default descriptor at 3 and an enum member marked with VersionAttribute 4
            // give 4.
            get
            {
                int versionNumber = 1;
                foreach (var dg in DescriptorGroups)
                {
                    var dgName = dg.Key;
                    var v = dg.Value;
                    int dgVersion;
                    // Read from the group on the first sight of its name, then taken from the
                    // cache.
                    if (!VersionTable.TryGetValue(dgName, out dgVersion))
                    {
                        dgVersion = v.Version;
                        VersionTable[dgName] = dgVersion;
                    }
                    versionNumber = Math.Max(versionNumber, dgVersion);

                    foreach (var d in v.Descriptors)
                    {
                        var fullName = dgName + "." + d.Key;
                        var descriptor = d.Value;

                        if (descriptor.IsDefault) continue; // ignore default descriptors, we only check descriptors that save data
                        int descriptorVersion;
                        if (!VersionTable.TryGetValue(fullName, out descriptorVersion))
                        {
                            descriptorVersion = descriptor.Version;
                            VersionTable[fullName] = descriptorVersion;
                        }
                        versionNumber = Math.Max(versionNumber, descriptorVersion);

                        var t = descriptor.DataType;
                        // Only enum-typed descriptors add a version that depends on the value they
                        // hold.
                        if (t.IsEnum)
                        {
                            int enumVersion;
                            // For a Flags enum each member contained in the value counts, so a
                            // value combining two flags takes the larger of those members'
                            // versions. A zero-valued member always counts, since HasFlag with
                            // zero is true for every value.
                            if (t.IsDefined(typeof(FlagsAttribute)))
                            {
                                // set a bit for each flag
                                foreach (var val in Enum.GetValues(t))
                                    if (((Enum) descriptor.Value).HasFlag((Enum) val))
                                    {
                                        var flagName = val.ToString();
                                        var fullFlagName = t.Name + "." + flagName;
                                        if (!EnumVersionTable.TryGetValue(fullFlagName, out enumVersion))
                                        {
                                            // The member's VersionAttribute gives its version;
                                            // members without one count as 1.
                                            enumVersion = t.GetMember(flagName)[0].GetCustomAttribute<VersionAttribute>()?.Version ?? 1;
                                            EnumVersionTable[fullFlagName] = enumVersion;
                                        }
                                        versionNumber = Math.Max(versionNumber, enumVersion);
                                    }
                            }
                            else
                            {
                                // For a plain enum the value's name picks the single member, and
                                // the cache key is the enum type name, a dot and that member name.
                                var enumName = descriptor.Value.ToString();
                                var fullEnumName = t.Name + "." + enumName;
                                if (!EnumVersionTable.TryGetValue(fullEnumName, out enumVersion))
                                {
                                    enumVersion = t.GetMember(enumName)[0].GetCustomAttribute<VersionAttribute>()?.Version ?? 1;
                                    EnumVersionTable[fullEnumName] = enumVersion;
                                }

                                versionNumber = Math.Max(versionNumber, enumVersion);
                            }
                        }
                    }
                }

                return versionNumber;
            }
        }
    }
}
