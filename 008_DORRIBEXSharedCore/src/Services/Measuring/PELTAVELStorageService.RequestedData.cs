/*
 * Reads logged sequences from a storage into the last entry of a request's data buffers and
 * derives the difference and percentile post-processing series from what was just read.
 * LoadRequestedData first asks LoadNeeded whether the previous request can be reused. It then uses
 * CalculateOverlap to find each measurement's overlap with the requested time range and splits the
 * request's minimum point count across measurements in proportion to that overlap. Each
 * measurement's share goes to the other LoadRequestedData overload. The post-processing steps
 * assume that the last dataRead entries of each buffer are the ones appended by the current call.
 * SelectDownSampledRecording picks the first logging file whose index is dense enough for the
 * wanted number of points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public partial class PELTAVELStorageService : IMeasurementStorageService
    {

        /// <summary>
        ///     Load the data from all PELTAVEL files into one single PELTAVEL storage file and then read the values needed without
        ///     loading the same sequence multiple times.
        ///     In addition, this function performs the calculations needed for post processing.
        /// </summary>
        /// <param name="request">The lists with the desired data</param>
        /// <param name="startIndex">The first index in the lists in request.Data, where the read data will be added</param>
        /// <param name="storage">The storage with the source data</param>
        /// <param name="dataRead">Defines how many values will be read</param>
        // ReSharper disable once MemberCanBeProtected.Global
        public static void GetValuesFromSequences(DataRequest request, long startIndex, Storage storage, long dataRead)
        {
            // Everything read in this call is appended to the last DataRequestData of the request,
            // so the caller must add the entry for this storage before calling.
            var data = request.Data.Last();
            //Read data
            foreach (var sequence in storage.FirstTable.Sequences)
            {
                // On cancellation the method returns at once and leaves the buffers partly filled;
                // each of the loops below checks the token the same way.
                if (request.CancellationTokenSource.IsCancellationRequested) return;

                if (sequence is Sequence<BKTimeSpan> || sequence is Sequence<DataQuality>) 
                {
                    // This is not needed to read in the GUI application
                    continue;
                }

                // A sequence is skipped only when a parameter filter exists, its name is not in
                // the filter, and no Difference parameter uses it as either operand. A null
                // ParameterNames reads everything, and difference operands are read even when they
                // are not requested for display.
                if ((request.ParameterNames != null && !request.ParameterNames.Contains(sequence.Name)) &&
                    !request.PostProcessingParameters.Any(p => p.PostProcessingParameterType == PostProcessingTypes.Difference &&
                                                               (p.ParameterInternalName == sequence.Name ||
                                                                p.DifferenceParameterInternalName == sequence.Name)))
                {
                    continue;
                }
                // A sequence counts as spectral when its name contains "cpb" in any letter case or
                // its category is Octave; every other sequence goes to the broadband buffer.
                if (sequence.Name.ToLowerInvariant().Contains("cpb") || sequence.FunctionCategory == FunctionCategory.Octave)
                {
                    var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(sequence.Name);
                    // Reference spectra are the short Broadband sequences whose name matches the
                    // search pattern and is exactly as long as the pattern text.
                    var refSpectra = storage.FirstTable.Sequences.OfType<Sequence<short>>().Where(s => System.Text.RegularExpressions.Regex.IsMatch(s.Name, sequenceType) && s.Name.Length == sequenceType.Length && s.FunctionCategory == FunctionCategory.Broadband).ToList();
                    ReadSpectralSequence((Sequence<short>)sequence, data.TimeAxisBuffer, data.SpectrumBuffer, startIndex, storage, refSpectra, (int)dataRead, data.Measurement?.InstrumentName?.SerialNumber);
                }
                else
                {
                    // Only broadband sequences are filtered as weather data; spectral sequences
                    // are never skipped for this reason.
                    if (!request.GetWeatherData && GeneralHelper.IsWeatherSequence(sequence)) continue;

                    ReadBroadbandSequence(sequence, data.TimeAxisBuffer, data.BroadbandBuffer, startIndex, storage, (int)dataRead);
                }
            }
            //Read statistic counters
            foreach (var sequence in storage.FirstTable.Sequences.OfType<Sequence<int>>())
            {
                if (request.CancellationTokenSource.IsCancellationRequested) return;

                // Counter sequences use only the plain name filter and are read only for the two
                // statistics-counter function types.
                if (request.ParameterNames == null || request.ParameterNames.Contains(sequence.Name))
                {
                    if (sequence.FunctionType == FunctionType.StatisticCounters || sequence.FunctionType == FunctionType.OctaveStatisticsCounters)
                        ReadStatisticCountersSequence(sequence, data.TimeAxisBuffer, data.StatisticsCounters, startIndex, storage, (int)dataRead);
                }
            }

            //Calculate the difference
            foreach (var differenceParameter in request.PostProcessingParameters.Where(p => p.PostProcessingParameterType == PostProcessingTypes.Difference))
            {
                if (request.CancellationTokenSource.IsCancellationRequested) return;

                // Both operands are looked up by name among the broadband series read above; if
                // either is missing, no difference series is produced for this parameter.
                var parameter = data.BroadbandBuffer.Keys.FirstOrDefault(d => d.Name == differenceParameter.ParameterInternalName);
                var differenceParameterDescription = data.BroadbandBuffer.Keys.FirstOrDefault(d => d.Name == differenceParameter.DifferenceParameterInternalName);
                if (parameter == null || differenceParameterDescription == null) continue;

                // The difference uses only the tail written by this call. For example, with 150
                // values in the buffer and dataRead 50, indices 100 to 149 are subtracted. The
                // same offset is applied to the second operand, so both buffers are expected to
                // have the same length.
                var startIndexDifference = data.BroadbandBuffer[parameter].Count - (int)dataRead;
                for (var i = 0; i < dataRead; i++)
                {
                    // When the period times differ, this placeholder is kept, so the output series
                    // still gets one entry per point read.
                    var value = GeneralHelper.TodB100Float(short.MinValue);
                    if (parameter.PeriodTime.TotalSeconds == differenceParameterDescription.PeriodTime.TotalSeconds)
                    {
                        // When the UseEngineeringUnit setting is on and both operands are
                        // vibration, each value is converted before subtracting; otherwise the
                        // stored values are subtracted directly.
                        if(UseEngineeringUnit && parameter.IsVibration && differenceParameterDescription.IsVibration)
                            value = GeneralHelper.ToEngineeringUnit(data.BroadbandBuffer[parameter][startIndexDifference + i]) - GeneralHelper.ToEngineeringUnit(data.BroadbandBuffer[differenceParameterDescription][startIndexDifference + i]);
                        else
                            value = data.BroadbandBuffer[parameter][startIndexDifference + i] - data.BroadbandBuffer[differenceParameterDescription][startIndexDifference + i];
                    }

                    // The output series is keyed by PersistedName. The first point creates its
                    // description and buffer, and later points and later calls append to it.
                    var differenceParameterConfig = data.BroadbandBuffer.Keys.FirstOrDefault(d => d.Name == differenceParameter.PersistedName);
                    if (differenceParameterConfig == null)
                    {
                        var sourceSequence = storage.FirstTable.Sequences.FirstOrDefault(d => d.Name == differenceParameter.ParameterInternalName);
                        // The description is built from the first operand's sequence, or from the
                        // first short sequence in the storage; First throws if the storage has no
                        // short sequence.
                        differenceParameterConfig = CreateDescription(storage, sourceSequence ?? storage.FirstTable.Sequences.OfType<Sequence<short>>().First());
                        differenceParameterConfig.Name = differenceParameter.PersistedName;
                        differenceParameterConfig.LocalName = differenceParameter.Name;
                        differenceParameterConfig.PostProcessingParameterSetup = differenceParameter;
                        data.BroadbandBuffer.Add(differenceParameterConfig, new ObservableCollection<float>() { value });
                    }
                    else
                        data.BroadbandBuffer[differenceParameterConfig].Add(value);
                }
            }

            foreach (var percentileParameter in request.PostProcessingParameters.Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
            {
                if (request.CancellationTokenSource.IsCancellationRequested) return;

                // Broadband percentiles combine the first StatisticCounters series with the "LN1"
                // broadband series; both must be present.
                var counterParameter = data.StatisticsCounters.Keys.FirstOrDefault(s => s.FunctionType == FunctionType.StatisticCounters);
                var LNParameter = data.BroadbandBuffer.Keys.FirstOrDefault(d => d.Name == "LN1");
                if (counterParameter != null && LNParameter != null)
                {
                    // As with the difference, only the counter records appended by this call are
                    // used.
                    var startIndexStat = data.StatisticsCounters[counterParameter].Count - (int)dataRead;
                    // The percentile is passed scaled by 100 as a short, so 90.0 becomes 9000 and
                    // 5.5 becomes 550.
                    var stat = new Statistics(new short[] { (short)(percentileParameter.Percentile * 100) }, data.Measurement.GetCalibrationSensitivity());
                    for (var i = 0; i < dataRead; i++)
                    {
                        var value = GeneralHelper.TodB100Float(short.MinValue);
                        // Each output point is computed from a single counter record, and the
                        // Reset below clears the statistics before the next point, so nothing
                        // accumulates across points.
                        stat.Add(data.StatisticsCounters[counterParameter][startIndexStat + i]);
                        // Ln from the statistics algorithm is multiplied by 100, so divide it back
                        value = stat.LNVector[0] / 100f;

                        var percentileParameterConfig = data.BroadbandBuffer.Keys.FirstOrDefault(d => d.Name == percentileParameter.PersistedName);
                        if (percentileParameterConfig == null)
                        {
                            var sourceSequence = storage.FirstTable.Sequences.FirstOrDefault(d => d.Name == LNParameter.Name);
                            percentileParameterConfig = CreateDescription(storage, sourceSequence ?? storage.FirstTable.Sequences.OfType<Sequence<short>>().First());
                            percentileParameterConfig.Name = percentileParameter.PersistedName;
                            // The local name is "LA" plus F or S taken from the LN1 local name (F
                            // is checked first), a space when the percentile is below 10, and one
                            // decimal place. For example, an F series gives "LAF 5.0" for 5 and
                            // "LAF90.0" for 90.
                            percentileParameterConfig.LocalName = "LA" + (LNParameter.LocalName.Contains("F") ? "F" : LNParameter.LocalName.Contains("S") ? "S" : "") + (percentileParameter.Percentile < 10 ? " " : "") + percentileParameter.Percentile.ToString("f1");
                            percentileParameterConfig.PostProcessingParameterSetup = percentileParameter;
                            data.BroadbandBuffer.Add(percentileParameterConfig, new ObservableCollection<float>() { value });
                        }
                        else
                            data.BroadbandBuffer[percentileParameterConfig].Add(value);

                        stat.Reset();
                    }
                }
                // The same percentile is then computed per band from the octave counters and the
                // "CPBLN1" spectrum.
                counterParameter = data.StatisticsCounters.Keys.FirstOrDefault(s => s.FunctionType == FunctionType.OctaveStatisticsCounters);
                LNParameter = data.SpectrumBuffer.Keys.FirstOrDefault(d => d.Name == "CPBLN1");
                if (counterParameter != null && LNParameter != null)
                {
                    var startIndexStat = data.StatisticsCounters[counterParameter].Count - (int)dataRead;

                    // The statistics object holds one percentile across as many bands as the LN
                    // spectrum's axis configuration.
                    var statCPB = new StatisticsCPBFunction(LNParameter, LNParameter.Name, new short[] { (short)(percentileParameter.Percentile * 100) }, data.Measurement.GetCalibrationSensitivity(), LNParameter.AxisConfiguration.Length);
                    for (var i = 0; i < dataRead; i++)
                    {
                        // Each record is added with weight 1 and the current time, and index 0
                        // reads the single configured percentile.
                        statCPB.Add(data.StatisticsCounters[counterParameter][startIndexStat + i], 1, DateTime.Now);
                        var result = statCPB.ResultLNSpectrum(0);
                        result.ParameterName = "CPB" + percentileParameter.PersistedName;
                        // The name is "L" plus the weighting, then F, S or "eq" from the LN local
                        // name, then the same padded percentile. For example, weighting A on an S
                        // series at 10 gives "LAS10.0".
                        result.LocalName = "L" + LNParameter.Weighting + (LNParameter.LocalName.Contains("F") ? "F" : LNParameter.LocalName.Contains("S") ? "S" : "eq") + (percentileParameter.Percentile < 10 ? " " : "") + percentileParameter.Percentile.ToString("f1");
                        result.Instrument = data.Measurement.SerialNumber;

                        var percentileParameterConfig = data.SpectrumBuffer.Keys.FirstOrDefault(d => d.Name == result.ParameterName);
                        if (percentileParameterConfig == null)
                        {
                            var sourceSequence = storage.FirstTable.Sequences.FirstOrDefault(d => d.Name == LNParameter.Name);
                            percentileParameterConfig = CreateDescription(storage, sourceSequence ?? storage.FirstTable.Sequences.OfType<Sequence<short>>().First());
                            percentileParameterConfig.Name = result.ParameterName;
                            percentileParameterConfig.LocalName = result.LocalName;
                            percentileParameterConfig.PostProcessingParameterSetup = percentileParameter;
                            percentileParameterConfig.Instrument = result.Instrument;
                            data.SpectrumBuffer.Add(percentileParameterConfig, new ObservableCollection<CPBSpectrum>() { result });
                        }
                        else
                            data.SpectrumBuffer[percentileParameterConfig].Add(result);
                        statCPB.Reset();
                    }
                }
            }            
        }

        /// <summary>
        /// Returns true when the new request differs from the old one in a way that needs a fresh
        /// read; false means the old request's data can be reused.
        /// </summary>
        private bool LoadNeeded(DataRequest dataRequest, DataRequest oldRequest)
        {
            if (oldRequest == null)
                return true;

            // Post-processing sets are compared by PersistedName in both directions, so order and
            // duplicates do not matter.
            if (oldRequest.PostProcessingParameters.Any(p => dataRequest.PostProcessingParameters.All(pp => pp.PersistedName != p.PersistedName)) ||
                dataRequest.PostProcessingParameters.Any(p => oldRequest.PostProcessingParameters.All(pp => pp.PersistedName != p.PersistedName)))
                return true;

            // If the old request had no filter, everything was already loaded, so a narrower new
            // filter does not force a reload. Dropping the filter, or any difference in the names,
            // does force one.
            if (oldRequest.ParameterNames != null && (dataRequest.ParameterNames == null || oldRequest.ParameterNames.Any(p => !dataRequest.ParameterNames.Contains(p)) || dataRequest.ParameterNames.Any(p => !oldRequest.ParameterNames.Contains(p))))
                return true;
            if (oldRequest.PostProcessingParameters != null && (oldRequest.PostProcessingParameters.Any(p => dataRequest.PostProcessingParameters.All(op => op.PersistedName != p.PersistedName)) || dataRequest.PostProcessingParameters.Any(p => oldRequest.PostProcessingParameters.All(op => op.PersistedName != p.PersistedName))))
                return true;

            // Measurements are compared in both directions with Contains, which amounts to set
            // equality under their Equals.
            if (oldRequest.Measurements.Any(m => !dataRequest.Measurements.Contains(m)) || dataRequest.Measurements.Any(m => !oldRequest.Measurements.Contains(m)))
                return true;
            // Asking for more points than were loaded forces a reload; asking for fewer reuses the
            // data.
            if (oldRequest.MinNoOfPoints < dataRequest.MinNoOfPoints) return true;

            // The XOR triggers a reload when exactly one of the new start and the old loaded start
            // is unset.
            if (dataRequest.RangeStart == DateTime.MinValue ^ oldRequest.LoadedRangeStart == DateTime.MinValue) return true;
            // A bounded range that reaches before the loaded start or past the loaded end needs a
            // reload.
            if(oldRequest.RangeStart != DateTime.MinValue && (dataRequest.RangeStart < oldRequest.LoadedRangeStart || dataRequest.RangeEnd > oldRequest.LoadedRangeEnd))return true;

            if (!(dataRequest.LoggedData == oldRequest.LoggedData)) return true;

            return false;
        }


        /// <summary>
        ///     Calculates how many data points can be used from the current timer as geter as the plotting is concerned -
        ///     it takes into account the plot start/end from the gui
        /// </summary>
        /// <param name="request"></param>
        /// <param name="index"></param>
        /// <returns>0 if this upload location has no size, otherwise the size >=1</returns>
        private int CalculateOverlap(DataRequest request, int index)
        {

            // The requested range is clipped to the measurement's bounds, and MinValue or MaxValue
            // mean an open end.
            var start = request.RangeStart == DateTime.MinValue || request.RangeStart < request.Measurements[index].StartDateTimeOffset.DateTime
                    ? request.Measurements[index].StartDateTimeOffset.DateTime
                    : request.RangeStart;

            var end = request.RangeEnd == DateTime.MaxValue || request.RangeEnd > request.Measurements[index].EndDateTimeOffset.DateTime
                    ? request.Measurements[index].EndDateTimeOffset.DateTime
                    : request.RangeEnd;

            // With no overlap the result is 0. Otherwise the seconds are rounded half up, with a
            // floor of 1: 0.3 s gives 1 and 90.6 s gives 91.
            var totalSeconds = (end - start).TotalSeconds;
            if (totalSeconds <= 0) return 0;
            var points = Math.Max(1, (int)(totalSeconds + 0.5));

            return points;
        }

        public DataRequest LoadRequestedData(out bool loadNeeded, DataRequest request, DataRequest oldRequest = null, bool loadCPB2nd = false, long maxBufferSize = -1)
        {
            // The decision is taken before Data is replaced. Data is always reset, and the
            // per-measurement loads receive loadNeeded by reference and may change it.
            loadNeeded = LoadNeeded(request, oldRequest);
            request.Data = new List<DataRequestData>();
            if (request.Measurements.Count > 0)
            {
                var overlaps = new int[request.Measurements.Count];
                var totalPoints = 0;
                for (var id = 0; id < overlaps.Count(); id++)
                {
                    //Calculate how many data points can be used from the current timer as geter as the plotting is concerned
                    overlaps[id] = CalculateOverlap(request, id);
                    totalPoints += overlaps[id];
                }

                //If no block applies, go to next one
                if (totalPoints < 1) loadNeeded = false;
                else
                {
                    // MinNoOfPoints is shared out in proportion to overlap with rounding half up.
                    // For example, 1000 points over overlaps of 300 and 100 gives 750 and 250.
                    var relativePoints = overlaps.Select(p => (int)( (double)request.MinNoOfPoints * p / totalPoints + 0.5 )) //Calculate the relative number of points
                    .ToArray(); //... and convert back to an array of points(integers)

                    //Read location data from all locations, which are needed to plot the data
                    for (var i = 0; i < relativePoints.Count(); i++)
                    {
                        // A measurement whose share rounds to 0 is skipped.
                        if (relativePoints[i] < 1) continue;

                        // Fast data is loaded in three passes: broadband as FastBB, then FastCPB
                        // with the CPB flag false, then FastCPB with both flags true. LoggedData
                        // is restored to Fast afterwards because LoadNeeded compares it on the
                        // next call.
                        if (request.LoggedData == LoggedData.Fast)
                        {
                            //Load BB parameters
                            request.LoggedData = LoggedData.FastBB;
                            LoadRequestedData(request, i, relativePoints[i], oldRequest, ref loadNeeded, loadCPB2nd, false, maxBufferSize);
                            //Load CPB to recalculate Leq
                            request.LoggedData = LoggedData.FastCPB;
                            LoadRequestedData(request, i, relativePoints[i], oldRequest, ref loadNeeded, false, false, maxBufferSize);
                            LoadRequestedData(request, i, relativePoints[i], oldRequest, ref loadNeeded, true, true, maxBufferSize);
                            request.LoggedData = LoggedData.Fast;
                        }
                        else
                            LoadRequestedData(request, i, relativePoints[i], oldRequest, ref loadNeeded, loadCPB2nd, false, maxBufferSize);
                    }
                }
            }

            // A fresh request is returned when a reload was needed or there is no old request.
            // Otherwise the old request is kept and only its range is updated; its loaded range
            // stays unchanged.
            if (loadNeeded || oldRequest == null)
                return request;

            //Copy the dates that were used for this selection
            oldRequest.RangeStart = request.RangeStart;
            oldRequest.RangeEnd = request.RangeEnd;
            return oldRequest;
        }

        private string SelectDownSampledRecording(DataRequest request, List<string> loggingFiles, double points)
        {
            // Files are tried in the given order and the first one dense enough wins. If none
            // qualifies, the last file is returned, or null for an empty list.
            foreach (var peltavel in loggingFiles)
            {
                var indexMap = GetIndexMap(peltavel);
                if (request.RangeStart == DateTime.MinValue || request.RangeEnd == DateTime.MaxValue)
                {
                    // With an open range, a file qualifies when its index map has more entries
                    // than the wanted number of points.
                    if (indexMap.Length > points)
                    {
                        return peltavel;
                    }
                }
                else
                {
                    // With a bounded range, the count is the number of base periods in the plot
                    // span. For example, a 3600 s span with a 1 s base period gives 3600, which
                    // qualifies for 1000 points.
                    var indexSpan = request.PlotSpan.TotalSeconds / indexMap.BasePeriodTime.TotalSeconds;
                    if (indexSpan >= points) return peltavel;
                }
            }
            return loggingFiles.LastOrDefault();
        }
    }
}
