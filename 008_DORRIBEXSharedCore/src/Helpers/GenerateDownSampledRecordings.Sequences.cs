/*
 * Lays out the empty sequence structure of a down-sampled table from a source table, without
 * copying samples. MakeSequences walks every source sequence, drops some by name and target path,
 * and re-creates the int, short, double, BKTimeSpan and DataQuality ones with scaled time axes and
 * optional _lower/_upper bound channels. It then adds LN, CPBLN, statistics-counter and Moving
 * post-processing sequences, reading them from a second storage opened at totalFilePath. The
 * logging period captured in the loop is read again by the Moving filter at the end, so the loop
 * must run first. The class fields _fractiles and _sensitivity set the statistics bin layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using Sequence = PRIROLOR.Platform.Data.Peltavel.Sequence;

namespace DORRIBEX.Shared.Core.Helpers
{
    public partial class GenerateDownSampledRecordings
    {
        #region private functions
        /// <summary>
        /// Builds only the sequence layout of the down-sampled target table; no samples are copied
        /// here. The target path decides the layout: "loggingx1.peltavel" gets LN/CPBLN result channels
        /// and no bound channels, ".loggingReport" gets no moving channels, and any other path gets
        /// _lower/_upper bound channels for plain level sequences.
        /// </summary>
        private void MakeSequences(Storage srcStorage, Storage srcFastStorage, Storage srcFastCPBStorage, Table targetTable, string totalFilePath, List<PostProcessingParameter> postProcessingParameters, int downSampleRatio, bool generatedMeasurement = false)
        {
            // Only the first table of the source storage is read; its sequences drive the loop and
            // also serve the name checks inside it (the CPBLN and LN presence tests and the
            // existing _lower test).
            var srcTable = srcStorage.FirstTable;

            // Logging period in seconds, taken from the source LoggingPeriodTime or ElapsedTime
            // index mapping; it stays 0 if neither is present and is read again by the Moving
            // filter at the end of the method.
            double initialSeconds = 0;
            bool generated = generatedMeasurement;
            foreach (var srcSequence in srcTable.Sequences)
            {
                #region movings
                // Moving sequences are dropped here only for .loggingReport targets; for other
                // targets they fall through to the generated checks below.
                if (srcSequence.Name.Contains("$Moving$") || srcSequence.Name.Contains("Mov"))
                {
                    if (targetTable.Storage.Path.Contains(".loggingReport"))
                        continue;// movs ignore
                }
                #endregion
                if (generated && srcSequence.Name.Contains("$"))
                    continue; // skip Moving other than default for downsampling

                #region skip $
                if (generated && srcSequence.Name.Contains("Mov"))
                    continue; // skip Moving
                #endregion

                // Assigned in each typed branch below; the final else continues, so SetDescriptors
                // never receives an unassigned value.
                Sequence argsequence;

                #region LN and CPBLN
                // Neither counters branch ends with continue: after any CPBLN or LN result
                // channels are added, the counters sequence itself is still copied by the type
                // switch below.
                if (srcSequence.FunctionType == FunctionType.OctaveStatisticsCounters)
                {
                    // Result channels are built from the counters' own description only when no
                    // fast CPB storage supplies them and the source has no CPBLN sequence already.
                    if ((srcFastCPBStorage == null) && (targetTable.Storage.Path.EndsWith("loggingx1.peltavel") && !srcTable.Sequences.Any(x => (x.Name.Contains("CPBLN")))))
                    {
                        // Each '|'-separated part becomes one channel, and a part needs at least
                        // three characters: index 1 picks the weighting ('A' gives A, anything
                        // else C) and index 2 the averaging ('F', 'S' or none). For example
                        // "xAF|xCS" yields CPBLN1 with A/SlowNegativeFast and CPBLN2 with
                        // C/SlowNegative.
                        var octaveFilters = srcSequence.General.Description.Split('|');
                        for (int i = 0; i < octaveFilters.Length; i++)
                        {
                            string name = $"CPBLN{i+1}";
                            var seq = targetTable.AddSequence<short>(FunctionType.OctaveStatistics, name);
                            seq.General.Description = octaveFilters[i];
                            seq.AcousticalWeighting.AcousticalWeighting = seq.General.Description[1] == 'A' ? AcousticalWeightingType.A : AcousticalWeightingType.C;
                            seq.Averaging.AveragingMode = seq.General.Description[2] == 'F' ? AveragingMode.SlowNegativeFast :                                                              //SlowNegativeFast
                                seq.General.Description[2] == 'S' ? AveragingMode.SlowNegative :                                                              //SlowNegative
                                    AveragingMode.None;
                            seq.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1));
                            // The axis starts as a group built from the source sequence, then its
                            // length is cut by integer division, so a source length of 3060 gives
                            // 20. A missing CPB base system falls back to 10.
                            seq.DataAxis = new DataAxisDescriptorGroup<short>(srcSequence);
                            seq.DataAxis.Length = srcSequence.DataAxis.Length / 153;
                            seq.DataAxis.CpbBaseSystem = srcSequence.DataAxis.CpbBaseSystem ?? 10;
                            seq.DataAxis.CpbFirstBand = srcSequence.DataAxis.CpbFirstBand;
                            seq.DataAxis.CpbNumberFractions = srcSequence.DataAxis.CpbNumberFractions;
                        }
                    }
                }
                else if (srcSequence.FunctionType == FunctionType.StatisticCounters)
                {
                    // The "LN" test matches any name containing LN, so a source that already holds
                    // CPBLN channels also prevents LN channels from being made here.
                    if ((srcFastStorage == null) && (targetTable.Storage.Path.EndsWith("loggingx1.peltavel") && !srcTable.Sequences.Any(x => (x.Name.Contains("LN")))))
                    {
                        // Uses the same description format as the CPB branch: one Ln channel per
                        // '|'-separated part, named LN1, LN2 and so on. Split always returns at
                        // least one element, so lnChannel1 holds the last channel after the loop.
                        var history = srcSequence.General.Description.Split('|');
                        Sequence<short> lnChannel1 = null;
                        for (int i = 0; i < history.Length; i++)
                        {
                            string name = $"LN{i+1}"; 
                            lnChannel1 = targetTable.AddSequence<short>(FunctionType.Ln, name);
                            lnChannel1.General.Description = history[i];
                            lnChannel1.AcousticalWeighting.AcousticalWeighting = lnChannel1.General.Description[1] == 'A' ? AcousticalWeightingType.A : AcousticalWeightingType.C;
                            lnChannel1.Averaging.AveragingMode = lnChannel1.General.Description[2] == 'F' ? AveragingMode.SlowNegativeFast :                                                              //SlowNegativeFast
                                lnChannel1.General.Description[2] == 'S' ? AveragingMode.SlowNegative :                                                              //SlowNegative
                                    AveragingMode.None;
                            lnChannel1.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1));
                        }

                        // StdDev is added only for non-generated measurements. It reuses the
                        // weighting and averaging objects of the last LN channel and takes its
                        // description from the localized text provider.
                        if (!generated)
                        {
                            var stdDev = targetTable.AddSequence<short>(FunctionType.UnknownFunction, "StdDev");
                            stdDev.General.Description = Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "StdDev");
                            stdDev.AcousticalWeighting = lnChannel1.AcousticalWeighting;
                            stdDev.Averaging = lnChannel1.Averaging;
                            stdDev.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1));
                        }
                    }
                }
                #endregion

                // Only int, short, double, BKTimeSpan and DataQuality sequences are copied; any
                // other data type is skipped entirely, with no descriptors and no bound channels.
                Type currentType = srcSequence.DataType;
                if (currentType == typeof(int))
                    argsequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name);
                else if (currentType == typeof(short))
                    argsequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name);
                else if (currentType == typeof(double))
                    argsequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name);
                else if (currentType == typeof(BKTimeSpan))
                {
                    // BKTimeSpan and DataQuality sequences also pass the source index mapping type
                    // and primary flag, which the plain numeric types do not.
                    argsequence = targetTable.AddSequence<BKTimeSpan>(srcSequence.FunctionType, srcSequence.Name,
                        srcSequence.IndexMapping.Type,
                        srcSequence.IsPrimarySequence);

                    if (srcSequence.Name.Contains("LoggingPeriodTime") || srcSequence.Name.Equals("ElapsedTime"))
                    {
                        // The period is scaled by the ratio: a 1 s logging period with
                        // downSampleRatio 10 gives an initial value of 10 s in the target.
                        BKTimeSpan? initialValue = ((Sequence<BKTimeSpan>)srcSequence).IndexMapping.InitialValue;

                        // A missing initial value aborts the whole layout with ArgumentException.
                        if (!initialValue.HasValue) { throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue"); }

                        initialSeconds = initialValue.Value.TotalSeconds;
                        ((Sequence<BKTimeSpan>)argsequence).IndexMapping.InitialValue = BKTimeSpan.FromSeconds(initialValue.Value.TotalSeconds * downSampleRatio);
                    }

                    if (srcSequence.Name == "StartTime")
                    {
                        // The linear step is scaled the same way and turned into TimeSpan ticks
                        // (10^7 per second). For example, 1 s times ratio 60 gives 60 s, which is
                        // 600000000 ticks; the cast drops any fraction of a tick.
                        double secondsBetween = ((BKTimeSpan)srcSequence.IndexMapping.LinearDelta).TotalSeconds * downSampleRatio;
                        ((Sequence<BKTimeSpan>)argsequence).IndexMapping.LinearDelta = new BKTimeSpan(new TimeSpan((long)(secondsBetween * 1E+7)));
                    }
                }
                else if (currentType == typeof(DataQuality))
                    argsequence = targetTable.AddSequence<DataQuality>(srcSequence.FunctionType, srcSequence.Name, srcSequence.IndexMapping.Type, srcSequence.IsPrimarySequence);

                else
                {
                    continue;
                }

                SetDescriptors(srcSequence, argsequence);


                // Bound channels are added only for plain level sequences. They are skipped for
                // Fast, bound, '$', crest factor and counter names, when the source already has a
                // <name>_lower, for loggingx1.peltavel and .loggingReport targets, and, for
                // generated measurements, for names starting with Stat.
                if (!srcSequence.Name.StartsWith("Fast") &&
                    !srcSequence.Name.Contains("_lower") &&
                    !srcSequence.Name.Contains("_upper") &&
                    !srcSequence.Name.Contains("$") &&
                    !srcSequence.Name.Contains("Crestfactor") &&
                    !srcSequence.Name.Contains("StatisticCounters") &&
                    !srcSequence.Name.Contains("OctaveStatisticsCounters") &&
                    srcTable.Sequences.All(s => !s.Name.Contains($"{srcSequence.Name}_lower")) &&
                    !targetTable.Storage.Path.EndsWith("loggingx1.peltavel") && !targetTable.Storage.Path.Contains(".loggingReport") && (!generated || !srcSequence.Name.StartsWith("Stat")))
                {
                    // Both bounds take the source's data type and descriptors. BKTimeSpan and
                    // DataQuality sequences can pass the filter but get no bounds, since no branch
                    // handles those types.
                    if (currentType == typeof(short))
                    {
                        argsequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name + "_lower");
                        SetDescriptors(srcSequence, argsequence);

                        argsequence = targetTable.AddSequence<short>(srcSequence.FunctionType, srcSequence.Name + "_upper");
                        SetDescriptors(srcSequence, argsequence);
                    }
                    else if (currentType == typeof(int))
                    {
                        argsequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name + "_lower");
                        SetDescriptors(srcSequence, argsequence);

                        argsequence = targetTable.AddSequence<int>(srcSequence.FunctionType, srcSequence.Name + "_upper");
                        SetDescriptors(srcSequence, argsequence);
                    }
                    else if (currentType == typeof(double))
                    {
                        argsequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name + "_lower");
                        SetDescriptors(srcSequence, argsequence);

                        argsequence = targetTable.AddSequence<double>(srcSequence.FunctionType, srcSequence.Name + "_upper");
                        SetDescriptors(srcSequence, argsequence);
                    }
                }
            }

            // With a fast storage, LN1 to LN5 and StdDev come from the storage at totalFilePath
            // rather than from a counters description; that storage is opened, read and disposed
            // within this block.
            if ((srcFastStorage != null) && (targetTable.Storage.Path.EndsWith("loggingx1.peltavel")))
            {

                string description = string.Empty;

                using (Storage sg = new Storage(
                        totalFilePath,
                        StreamMode.RandomModify))
                {
                    sg.OpenWithData();

                    // Exactly five LN names are checked. A name already in the target is not added
                    // again, but its description still joins the '|' list.
                    for (int i = 0; i < 5; i++)
                    {
                        string name = $"LN{i + 1}";
                        var seq = sg.FirstTable.Sequences.FirstOrDefault(s => s.Name == name);

                        if (!targetTable.Sequences.Any(s => s.Name == name))
                        {
                            var lnResultsSeq = targetTable.AddSequence<short>(FunctionType.Ln, name);
                            SetDescriptors(seq, lnResultsSeq);
                        }

                        // Builds the same '|'-separated form that the StatisticCounters branch
                        // above splits; an LN name missing from the storage contributes no
                        // description text.
                        description += (string.IsNullOrEmpty(description) ? string.Empty : "|") + seq?.General.Description;
                    }

                    if (sg.FirstTable.Sequences.Any(s => s.Name == "StdDev"))
                    {
                        var name = "StdDev";
                        var seq = sg.FirstTable.Sequences.FirstOrDefault(s => s.Name == name);
                        if (!targetTable.Sequences.Any(s => s.Name == name))
                        {
                            var stdDevSeq = targetTable.AddSequence<short>(FunctionType.UnknownFunction, name);
                            SetDescriptors(seq, stdDevSeq);
                        }
                    }
                }

                // An existing StatisticCounters sequence, such as one copied in the loop, is
                // reused; otherwise an int one is added. Either way it takes LN1's descriptors.
                Sequence statSequlede = targetTable.Sequences.FirstOrDefault(x => x.Name == "StatisticCounters");
                if (targetTable.Sequences.FirstOrDefault(x => x.Name == "StatisticCounters") == null)
                    statSequlede = targetTable.AddSequence<int>(FunctionType.StatisticCounters, "StatisticCounters");
                SetDescriptors(targetTable.Sequences.FirstOrDefault(s => s.Name == "LN1"), statSequlede);

                // The bin layout comes from the class fields _fractiles and _sensitivity: the axis
                // starts at MinCounterValue, steps by ClassWidth and has three bins fewer than
                // NoOfCounters.
                var statistics = new Statistics(_fractiles, _sensitivity);

                var descSeq = statSequlede.DataAxis as DataAxisDescriptorGroup<double>;
                descSeq.SetupBinsAxis(statistics.MinCounterValue, statistics.ClassWidth, statistics.NoOfCounters - 3);

                statSequlede.General.Description = description;
            }

            // Follows the LN path for CPBLN1 to CPBLN5, but adds the OctaveStatisticsCounters
            // sequence directly rather than reusing an existing one.
            if ((srcFastCPBStorage != null) && (targetTable.Storage.Path.EndsWith("loggingx1.peltavel")))
            {
                string description = string.Empty;
                DataAxisDescriptorGroup dataAxis = null;
                using (Storage sg = new Storage(
                        totalFilePath,
                        StreamMode.RandomModify))
                {
                    sg.OpenWithData();
                    for (int i = 0; i < 5; i++)
                    {
                        string name = $"CPBLN{i+1}";

                        var seq = sg.FirstTable.Sequences.FirstOrDefault(s => s.Name == name);

                        if (!targetTable.Sequences.Any(s => s.Name == name))
                        {
                            var cpbLnSeq = targetTable.AddSequence<short>(FunctionType.OctaveStatistics, name);
                            SetDescriptors(seq, cpbLnSeq);
                        }
                        description += (string.IsNullOrEmpty(description) ? string.Empty : "|") + seq?.General.Description;
                        // The axis of the last CPBLN sequence found in the storage is kept. It
                        // sizes the statistics and supplies the first band and fraction count, so
                        // at least one CPBLN sequence carrying these values must be present.
                        if (seq != null)
                            dataAxis = seq.DataAxis;
                    }
                }

                Sequence octaveStatistics = targetTable.AddSequence<int>(FunctionType.OctaveStatisticsCounters, "OctaveStatisticsCounters");
                SetDescriptors(targetTable.Sequences.FirstOrDefault(s => s.Name == "CPBLN1"), octaveStatistics);
                // Unlike the LN case, the bins also depend on that axis's band count, first band
                // and number of fractions.
                var statistics = new StatisticsCPB(_fractiles, _sensitivity, dataAxis.Length);

                var descSeq = octaveStatistics.DataAxis as DataAxisDescriptorGroup<double>;
                descSeq.SetupBinsCPBAxis(statistics.MinCounterValue, statistics.ClassWidth, statistics.NoOfCounters - 3, dataAxis.CpbFirstBand.Value, dataAxis.CpbNumberFractions.Value, dataAxis.Length);

                octaveStatistics.General.Description = description;
            }

            //PostProcessingParameter(s) for Moving and Hv2 filter
            if (postProcessingParameters != null && postProcessingParameters.Count > 0)
            {
                using (Storage sg = new Storage(
                    totalFilePath,
                    StreamMode.RandomModify))
                {
                    sg.OpenWithData();
                    // Only Moving parameters are handled. Each becomes a target sequence named
                    // PersistedName, described from the storage sequence named
                    // ParameterInternalName, and is skipped if that name already exists in the
                    // target.
                    DORRIBEX.Shared.Core.Models.PostProcessing.PostProcessingParameter[] ppMovParameters = postProcessingParameters.Where(p => p.PostProcessingParameterType == DORRIBEX.Shared.Core.Models.PostProcessingTypes.Moving).ToArray();
                    foreach (var parameter in ppMovParameters)
                    {
                        bool sequenceExists = targetTable.Sequences.Any(sq => sq.Name == parameter.PersistedName);

                        if (!sequenceExists)
                        {
                            var seq = sg.FirstTable.Sequences.FirstOrDefault(s => s.Name == parameter.ParameterInternalName);

                            // postprocessing
                            var generatedAll10s = targetTable.Storage.Path.EndsWith("loggingx1.peltavel");
                            // For loggingx1.peltavel targets, a moving window must be a whole
                            // multiple of the logging period found in the loop: with a 10 s
                            // period, 60 s leaves remainder 0 and is kept, while 15 s leaves 5 and
                            // is skipped. If no period was found, initialSeconds is 0, the
                            // remainder is NaN and every Moving parameter is skipped.
                            if (generatedAll10s && parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
                            {
                                double f = parameter.Time.TotalSeconds % initialSeconds;
                                if (f != 0) // skip, cannot be divided to int
                                    continue;
                            }
                            // A parameter whose internal name is not in the storage adds nothing.
                            if (seq != null)
                            {
                                // Double source sequences stay double and all others are stored as
                                // short. The description is replaced with the parameter's Name
                                // after the descriptor copy.
                                Sequence newSequence;
                                //HV2 is Double
                                if (seq.DataType == typeof(double))
                                    newSequence = targetTable.AddSequence<double>(seq.FunctionType, parameter.PersistedName);
                                else
                                    newSequence = targetTable.AddSequence<short>(seq.FunctionType, parameter.PersistedName);
                                SetDescriptors(seq, newSequence);
                                newSequence.General.Description = parameter.Name;
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
