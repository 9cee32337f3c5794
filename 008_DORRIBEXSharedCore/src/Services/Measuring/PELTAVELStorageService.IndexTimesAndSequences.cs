/*
 * Maps row indices of PELTAVEL storages to wall-clock times and back, and reads spectral,
 * statistic-counter and broadband sequences into per-parameter collections with a shared time
 * axis. GetIndexMap builds one IndexMap per storage path from the logging period, the start-time
 * deviations and the elapsed-time deviations, and stores it in the shared map cache so later
 * lookups reuse it. GetTimeFromIndex, GetElapsedAtIndex and GetIndexFromTime each resolve that map
 * first and then walk its deviation lists, which they expect in ascending index order. The Read
 * methods create a ParameterConfiguration through CreateDescription the first time a sequence name
 * is seen and append converted rows under it. They also add each row's time through AddToTimeAxis,
 * where parameters with the same period share one time list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Storage = PRIROLOR.Platform.Data.Peltavel.Storage;
using Thread = System.Threading.Thread;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Helpers.OxyPlotExtensions;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public partial class PELTAVELStorageService : IMeasurementStorageService
    {
        /// <summary>
        /// Returns the cached map for this storage path, or builds one and adds it to the cache, so
        /// each path is parsed once until RemoveOldIndexMaps drops it.
        /// </summary>
        private static IndexMap GetIndexMap(Storage storage)
        {
            if (GetIndexMaps().ContainsKey(storage.Path))
                return GetIndexMaps()[storage.Path];

            // Only reached on a cache miss, so cache hits never trigger the cleanup.
            RemoveOldIndexMaps();

            // Total files take their period from the elapsed time read from the time sequences and
            // carry no deviation lists, so every lookup on them uses BasePeriodTime alone.
            if (storage.Path.EndsWith(".total.peltavel"))
            {
                // The stop time is discarded; only the elapsed seconds are kept, and they become
                // the single period between rows.
                var (_, elapsedSeconds) = ReadStopAndElapsedTime(storage.FirstTable.Sequences.OfType<Sequence<BKTimeSpan>>());
                var result = new IndexMap
                {
                    BasePeriodTime = BKTimeSpan.FromSeconds(elapsedSeconds),
                    StartTime = storage.FirstTable.StartTime.DateTime.DateTime,
                    FilePath = storage.Path
                };
                AddParameterConfigurations(result, storage);
                result.Length = storage.FirstTable.Length;
                GetIndexMaps().Add(storage.Path, result);
                return result;
            }

            // First throws when no sequence matches, and the cast throws when the match is not a
            // BKTimeSpan sequence, so such storages cannot be mapped.
            var loggingPeriodTime = (Sequence<BKTimeSpan>)storage.FirstTable.Sequences
                .First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
            if (loggingPeriodTime.IndexMapping.InitialValue == null)
                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");

            // The logging sequence's initial value is the base period that all time and index
            // arithmetic multiplies by.
            var basePeriodTime = new BKTimeSpan(loggingPeriodTime.IndexMapping.InitialValue.Value.Ticks);
            var startTime = storage.FirstTable.StartTime.DateTime.DateTime;

            var indexMap = new IndexMap
            {
                BasePeriodTime = basePeriodTime,
                StartTime = startTime,
                FilePath = storage.Path
            };

            // A missing start-time sequence is allowed: casting null gives null and the map simply
            // has no start-time deviations.
            var startTimeDeviations = (Sequence<BKTimeSpan>)storage.FirstTable.Sequences
                .FirstOrDefault(s => s.Name.EndsWith("StartTime"));

            var addedValues = new List<Deviation>();
            if (startTimeDeviations != null)
            {
                // ReadDeviation is called until it returns null, so all deviations of the sequence
                // are consumed here.
                while (true)
                {
                    var dev = startTimeDeviations.ReadDeviation();
                    if (dev == null)
                        break;

                    // Deviations whose value was already seen are dropped, so with values 0s, 60s,
                    // 60s at indices 0, 100, 200, only indices 0 and 100 are kept.
                    if (addedValues.All(d => (BKTimeSpan)d.Value != dev.Value))
                    {
                        addedValues.Add(dev);
                        indexMap.StartTimeDeviations.Add(dev);
                    }
                }
            }

            var elapsedDeviations = (Sequence<BKTimeSpan>)storage.FirstTable.Sequences
                .FirstOrDefault(s => s.Name.EndsWith("PeriodTime") || s.Name.EndsWith("ElapsedTime"));
            if (elapsedDeviations != null)
            {
                while (true)
                {
                    var dev = elapsedDeviations.ReadDeviation();
                    if (dev == null)
                        break;
                    // Unlike start times, elapsed deviations are kept even when their values
                    // repeat, because each one marks where the period changes.
                    indexMap.ElapsedTimeDeviations.Add(dev);
                }
            }

            if (storage.Path.EndsWith("fastloggingbb.peltavel"))
                AddParameterConfigurations(indexMap, storage);

            // Length is the upper bound GetIndexFromTime clamps against.
            indexMap.Length = storage.FirstTable.Length;
            GetIndexMaps().Add(storage.Path, indexMap);
            return indexMap;
        }

        /// <summary>
        /// Returns the period in force at a row: the value of the last elapsed deviation at or
        /// before the index, else the base period. With base 1s and deviations at 10 (0.1s) and 20
        /// (0.5s), index 15 gives 0.1s and index 5 gives 1s.
        /// </summary>
        public static BKTimeSpan GetElapsedAtIndex(long index, string storagePath, Storage storage = null)
        {
            var map = storage == null ? GetIndexMap(storagePath) : GetIndexMap(storage);
            var result = map.BasePeriodTime;

            if (map.ElapsedTimeDeviations == null || map.ElapsedTimeDeviations.Count <= 0)
                return result;

            foreach (var deviation in map.ElapsedTimeDeviations)
            {
                // Stops at the first later deviation, which relies on the list being sorted by
                // index.
                if (deviation.Index > index)
                    break;

                result = deviation.Value;
            }

            return result;
        }

        /// <summary>
        /// Finds the start-time segment that holds the index, then adds the time of the rows from
        /// that segment's start to the index, using each row's period when elapsed deviations
        /// exist.
        /// </summary>
        public static DateTime GetTimeFromIndex(long index, string storagePath, Storage storage = null)
        {
            var map = storage == null ? GetIndexMap(storagePath) : GetIndexMap(storage);
            var startTimeDeviation = BKTimeSpan.Zero;
            long currentIndex = 0;

            // Picks the last start-time deviation at or before the index; a null entry or a later
            // index ends the search.
            foreach (var deviation in map.StartTimeDeviations)
            {
                if (deviation != null && deviation.Index <= index)
                {
                    startTimeDeviation = deviation.Value;
                    currentIndex = deviation.Index;
                    continue;
                }
                break;
            }

            // Without elapsed deviations every row lasts BasePeriodTime, so with a 2s period,
            // segment start 100 and index 105 the offset is 10s.
            var timeDifference = new BKTimeSpan((index - currentIndex) * map.BasePeriodTime.Ticks);

            if (map.ElapsedTimeDeviations != null && map.ElapsedTimeDeviations.Count > 0)
            {
                timeDifference = BKTimeSpan.Zero;
                var basePeriodTime = map.BasePeriodTime;
                var lastIndex = currentIndex;

                foreach (var deviation in map.ElapsedTimeDeviations)
                {
                    // Deviations before the current start-time segment belong to an earlier run.
                    // They do not add to the offset, because the start-time deviation already
                    // places the segment; only the period they set carries over.
                    if (deviation.Index < currentIndex)
                    {
                        basePeriodTime = deviation.Value;
                        continue;
                    }

                    if (deviation.Index < index)
                    {
                        // Rows up to the one before this deviation use the old period. With base
                        // 1s, segment start 0, a deviation at 10 to 0.5s and index 14, this adds
                        // 9s, then the final step adds 4 × 0.5s for 11s.
                        if (deviation.Index - 1 > lastIndex)
                            timeDifference = new BKTimeSpan(
                                timeDifference.Ticks + (deviation.Index - 1 - lastIndex) * basePeriodTime.Ticks);
                        basePeriodTime = deviation.Value;
                        lastIndex = deviation.Index;
                        continue;
                    }
                    break;
                }

                // Rows from the last period change up to the index use the period in force at that
                // change; a deviation exactly at the index is not applied yet.
                timeDifference = new BKTimeSpan(
                    timeDifference.Ticks + (index - lastIndex) * basePeriodTime.Ticks);
            }

            return map.StartTime + startTimeDeviation.TimeSpan + timeDifference.TimeSpan;
        }

        /// <summary>
        /// Finds the start-time segment containing the time, then converts the time offset into
        /// rows using BasePeriodTime only; elapsed deviations do not change the row count here.
        /// </summary>
        public static long GetIndexFromTime(DateTime time, string storagePath, bool roundUp, Storage storage = null, long startIndex = 0)
        {
            var map = storage == null ? GetIndexMap(storagePath) : GetIndexMap(storage);
            var previousStartTimeDeviation = new Deviation<BKTimeSpan>(0, BKTimeSpan.Zero);

            foreach (var deviation in map.StartTimeDeviations)
            {
                // Keeps advancing while a segment starts at or before the time, so the last such
                // segment is used.
                if (map.StartTime + deviation.Value.TimeSpan <= time)
                {
                    previousStartTimeDeviation = deviation;
                    continue;
                }

                // Handles a time in the gap after the last row of the previous segment ended and
                // before this segment starts; gaps only count when the segment's start offset is
                // positive.
                if (deviation.Value > (BKTimeSpan)0 && time > GetTimeFromIndex(deviation.Index - 1, storagePath, storage) + GetElapsedAtIndex(deviation.Index - 1, storagePath, storage).TimeSpan && time < map.StartTime.Add(deviation.Value.TimeSpan))
                {
                    // Rounding up moves the time to the next segment's first row; otherwise it
                    // falls back to the last row before the gap.
                    if (roundUp)
                    {
                        previousStartTimeDeviation = deviation;
                        time = map.StartTime.Add(deviation.Value.TimeSpan);
                    }
                    else
                    {
                        time = GetTimeFromIndex(deviation.Index - 1, storagePath, storage);
                    }
                }
                break;
            }

            var currentStartTime = map.StartTime.Add(previousStartTimeDeviation.Value.TimeSpan);
            // The cast truncates, so 5.7s after the segment start with a 1s period gives 5.
            var correctionFactor = (long)((time - currentStartTime).TotalSeconds / map.BasePeriodTime.TotalSeconds);

            // The clamp is applied when the factor reaches Length, so the result stays on a valid
            // row.
            if (correctionFactor >= map.Length)
                correctionFactor = map.Length - 1;

            // Times before the segment start give negative factors and land on the segment's first
            // row; a Length of 0 also ends here at 0 after the clamp above.
            if (correctionFactor < 0)
                correctionFactor = 0;

            return previousStartTimeDeviation.Index + correctionFactor;
        }

        /// <summary>
        /// Builds one CPBSpectrum per row up to noOfData, joining the row's band levels in dB with
        /// the matching row of every broadband sequence, and files it under the sequence's
        /// configuration.
        /// </summary>
        private static void ReadSpectralSequence(Sequence<short> sequence, Dictionary<ParameterConfiguration, List<DateTime>> timeAxis, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> spectra, long startIndex, Storage storage, List<Sequence<short>> bbSeq, int noOfData, string instrument)
        {
            if (sequence.Data == null)
                return;

            if (sequence.FunctionType == FunctionType.NoiseChart)
                return;

            var name = sequence.Name;
            var dataAxis = sequence.DataAxis;

            // An axis lacking first band or fraction count cannot describe the bands, so it fails
            // here rather than producing a wrong axis; a missing axis gives a null descriptor.
            if (dataAxis != null && (!dataAxis.CpbFirstBand.HasValue || !dataAxis.CpbNumberFractions.HasValue))
                throw new ArgumentException("This sequence is corrupt - dataaxis misses values");

            // Base system 10 selects CPB10 and any other value CPB2, while the last flag is true
            // only when the base system is exactly 2, so a missing base system gives CPB2 with the
            // flag false.
            var descriptor = dataAxis == null ? null : new AxisDescriptor(dataAxis.CpbBaseSystem.GetValueOrDefault() == 10 ? AxisType.CPB10 : AxisType.CPB2, dataAxis.CpbFirstBand.Value, dataAxis.CpbNumberFractions.Value, dataAxis.Length, dataAxis.CpbBaseSystem.GetValueOrDefault() == 2);

            var cpbData = new List<short[]>();
            // Each broadband vector is copied once up front and indexed as [sequence][row], so
            // each one must have at least noOfData entries.
            foreach (var seq in bbSeq)
                cpbData.Add(seq.Data.AsVector.ToArray());
            var broken = false;

            for (var i = 0; i < noOfData; i++)
            {
                var result = new CPBSpectrum
                {
                    ParameterName = name,
                    AxisDescriptor = descriptor,
                    Values = sequence.Data.GetRow(i).Select(x => GeneralHelper.GetdB(x)).ToArray(),
                    BBParameters = new List<BroadbandValue>(),
                    LocalName = sequence.General.Description,
                    Instrument = instrument
                };

                for (var j = 0; j < bbSeq.Count; j++)
                {
                    var seq = bbSeq[j];

                    result.BBParameters.Add(new BroadbandValue
                    {
                        DisplayName = seq.General.Description,
                        ParameterName = seq.Name,
                        Weighting = seq.AcousticalWeighting.AcousticalWeighting,
                        Value = GeneralHelper.GetdB(cpbData[j][i])
                    });
                }

                // Configurations are matched by sequence name, so rows from repeated reads of the
                // same sequence append to one collection.
                var p = spectra.Keys.FirstOrDefault(d => d.Name == sequence.Name);
                if (p == null)
                {
                    p = CreateDescription(storage, sequence);
                    spectra.Add(p, new ObservableCollection<CPBSpectrum> { result });
                }
                else
                {
                    spectra[p].Add(result);
                }

                // Only the first row checks for duplicates, so if its time is already on the axis
                // all later times are skipped while spectra keep being added.
                if (!broken)
                {
                    var timeFromIndex = GetTimeFromIndex(i + startIndex, storage.Path, storage);
                    broken = !AddToTimeAxis(p, timeFromIndex, timeAxis, i == 0);
                }
            }
        }

        /// <summary>
        /// Adds a time to the list shared by every configuration with the same period time; returns
        /// false only when a checked time is already present.
        /// </summary>
        private static bool AddToTimeAxis(ParameterConfiguration descriptor, DateTime time, Dictionary<ParameterConfiguration, List<DateTime>> timeAxis, bool checkIfNeeded)
        {
            // Keys are matched by PeriodTime, not by name, so a new parameter with an existing
            // period reuses that list and its own descriptor never becomes a key.
            var key = timeAxis.Keys.FirstOrDefault(k => k.PeriodTime == descriptor.PeriodTime);

            if (key != null)
            {
                if (checkIfNeeded)
                {
                    if (!timeAxis[key].Contains(time))
                    {
                        timeAxis[key].Add(time);
                        return true;
                    }
                    return false;
                }
                else
                {
                    // Unchecked adds always append, so callers check only the first row of a block
                    // and rely on the rest being new.
                    timeAxis[key].Add(time);
                    return true;
                }
            }

            timeAxis.Add(descriptor, new List<DateTime> { time });
            return true;
        }

        /// <summary>
        /// Builds the configuration that keys a parameter's data, taking the period from the
        /// storage's logging sequence and weighting, axis, unit and name from the sequence.
        /// </summary>
        public static ParameterConfiguration CreateDescription(Storage storage, Sequence sequence)
        {
            if (storage == null || sequence == null)
                throw new ArgumentException("Storage or sequence may not be null");

            var loggingPeriodTime = (Sequence<BKTimeSpan>)storage.FirstTable.Sequences
                .First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime"));
            var indexInterval = loggingPeriodTime.IndexMapping.InitialValue;
            if (indexInterval == null)
                throw new ArgumentException("This descriptor is corrupt - misses interval value");

            var localSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            // CIC status sequences always get Z weighting; other sequences fall back to the enum
            // default when they carry no weighting.
            var weightingType = sequence.IsCICStatusSequence()
                ? AcousticalWeightingType.Z
                : sequence?.AcousticalWeighting?.AcousticalWeighting ?? default;

            var hasAxis = sequence.Name.Contains("CPB") || sequence.Name.Contains("OctaveStatisticsCounters");

            // For spectrum and statistic types both '.' and ',' become the current culture's
            // decimal separator, so with ',' as separator "31.5" becomes "31,5".
            var localName = sequence.FunctionType == FunctionType.SpectrumAuto ||
                            sequence.FunctionType == FunctionType.SpectrumCross ||
                            sequence.FunctionType == FunctionType.StatisticCounters ||
                            sequence.FunctionType == FunctionType.OctaveStatisticsCounters
                ? sequence.General.Description.Replace(".", localSeparator).Replace(",", localSeparator)
                : sequence.General.Description;

            var result = new ParameterConfiguration
            {
                FunctionType = sequence.FunctionType,
                PeriodTime = indexInterval.Value,
                CompressionFactor = 1,
                Weighting = weightingType,
                Name = sequence.Name,
                AxisConfiguration = hasAxis ? new DataAxisConfiguration(sequence) : null,
                AveragingMode = sequence?.Averaging?.AveragingMode ?? default,
                Unit = GeneralHelper.GetUnit(sequence),
                LocalName = localName
            };

            // Names containing '$' get a post-processing setup parsed from the name.
            if (sequence.Name.Contains("$"))
            {
                result.PostProcessingParameterSetup = new PostProcessingParameter(sequence.Name);
            }
            return result;
        }

        /// <summary>
        /// Copies each row's counters into an array under the sequence's configuration and adds row
        /// times to the shared axis, with the same first-row duplicate check as the spectral
        /// reader.
        /// </summary>
        private static void ReadStatisticCountersSequence(Sequence<int> sequence, Dictionary<ParameterConfiguration, List<DateTime>> timeAxis, DictionaryWithCollection<ParameterConfiguration, int[]> statisticCounters, long startIndex, Storage storage, int noOfData)
        {
            if (sequence.Data == null || statisticCounters == null)
                return;

            var broken = false;
            for (var i = 0; i < noOfData; i++)
            {
                var key = statisticCounters.Keys.FirstOrDefault(d => d.Name == sequence.Name);

                if (key == null)
                {
                    key = CreateDescription(storage, sequence);
                    statisticCounters.Add(key, new ObservableCollection<int[]> { sequence.Data.GetRow(i).ToArray() });
                }
                else
                {
                    statisticCounters[key].Add(sequence.Data.GetRow(i).ToArray());
                }

                if (!broken)
                {
                    // The map is looked up by path only here, unlike the other readers, which pass
                    // the storage as well.
                    var timeFromIndex = GetTimeFromIndex(i + startIndex, storage.Path);
                    broken = !AddToTimeAxis(key, timeFromIndex, timeAxis, i == 0);
                }
            }
        }

        /// <summary>
        /// Converts the first noOfData values to floats and appends them under the sequence's
        /// configuration, then extends the time axis for the same rows.
        /// </summary>
        private static void ReadBroadbandSequence(Sequence sequence, Dictionary<ParameterConfiguration, List<DateTime>> timeAxis, DictionaryWithCollection<ParameterConfiguration, float> broadband, long startIndex, Storage storage, int noOfData)
        {
            if (sequence.Data == null)
                return;

            if (sequence.Name == "GeneratorOnSamplesStart" || sequence.Name == "GeneratorOnSamplesEnd" || sequence.Name == "DecayLength")
                return;

            var descriptor = broadband.Keys.FirstOrDefault(d => d.Name == sequence.Name);

            // Statistic counter sequences yield no values, so the Any check below returns before a
            // configuration is created.
            var newValues = !sequence.Name.Contains("StatisticCounters") && !sequence.Name.Contains("OctaveStatisticsCounters")
                ? TransformToFloatEnum(sequence.Data.AsVector, noOfData, sequence.IsWeatherSequence(), sequence.IsCICStatusSequence())
                : new List<float>();

            if (!newValues.Any())
                return;

            if (descriptor == null)
            {
                descriptor = CreateDescription(storage, sequence);
                broadband.Add(descriptor, new ObservableCollection<float>(newValues));
            }
            else
            {
                broadband[descriptor].AddRange(newValues);
            }

            // Stops at the first time already present, which can only happen on the first row
            // because later rows are added unchecked.
            for (var i = 0; i < noOfData; i++)
            {
                var timeFromIndex = GetTimeFromIndex(i + startIndex, storage.Path, storage);
                if (!AddToTimeAxis(descriptor, timeFromIndex, timeAxis, i == 0))
                    break;
            }
        }

        /// <summary>
        /// Short and int values become dB unless they are weather or CIC status values; doubles
        /// always go through the weather conversion, and any other vector type gives no values.
        /// </summary>
        private static IEnumerable<float> TransformToFloatEnum(IVector vector, int count, bool isWeather, bool IsCICStatus)
        {
            if (vector is IVector<short> collection)
                return collection.Take(count).Select(v => isWeather ? GetWeatherValue(v) : (IsCICStatus ? v : GeneralHelper.GetdB(v)));

            if (vector is IVector<int> collection2)
                return collection2.Take(count).Select(v => isWeather ? GetWeatherValue(v) : (IsCICStatus ? v : GeneralHelper.GetdB(v)));

            // Negative infinity and double.MinValue become NaN; other doubles are narrowed to
            // float before the check for -32768.
            if (vector is IVector<double> collection3)
                return collection3.Take(count).Select(v => double.IsNegativeInfinity(v) || v == double.MinValue ? float.NaN : GetWeatherValue((float)v));

            return new List<float>();
        }

        /// <summary>
        /// Returns NaN for exactly -32768 and passes every other value through unchanged.
        /// </summary>
        private static float GetWeatherValue(float value)
        {
            if (value == -32768)
                return float.NaN;
            return value;
        }
    }
}
