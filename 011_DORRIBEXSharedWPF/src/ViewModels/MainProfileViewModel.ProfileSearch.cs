/*
 * Searches the loaded data of the selected measurements for time ranges that match the current
 * profile search type, turns those ranges into markers of the given kind, and returns whether the
 * search ran to the end. The search runs on a background task while the calling thread shows a
 * progress dialog. Each search branch builds, per measurement, a list of (start, end, description)
 * ranges and passes it to RefineSelections, then saves and recalculates that measurement's markers
 * through MarkerCalculation. A semaphore and progressService.IsCancelling let the calling thread
 * wait for the worker to stop before it removes uncalculated markers with the marker's name.
 * Afterwards it may publish a reload message, marks the project dirty and returns the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using PRIROLOR.Platform.Presentation.WPFStyles;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        /// <summary>
        /// Must be entered on a thread where ShowProgressDialog can run, because that call comes
        /// after the background task is started. The marker argument names the markers being
        /// created and sets their type, which decides whether cancelled Region markers are
        /// recalculated.
        /// </summary>
        public bool AddMarkersBasedOnProfileSearch(Marker marker)
        {
            IProgressService progressService = Mvx.IoCProvider.Resolve<IProgressService>();
            // The initial count is zero, so the Wait after the dialog blocks until the worker or
            // its continuation calls Release. A Release only happens on a cancelling path, where
            // the worker stops early, or in the Weather branch's early exit.
            SemaphoreSlim cancelSemaphore = new SemaphoreSlim(0);
            // Set by the continuation from task.IsFaulted and read in the return statement, so an
            // exception in any branch makes the method return false.
            bool searchFailed = false;

            // The whole search, including every RefineSelections and MarkerCalculation call, runs
            // on a thread-pool thread. Any exception it throws ends the search and is shown by the
            // continuation below.
            Task.Run(() =>
            {
                // The overview request is used as is unless fast data is shown. It can be null,
                // which is why most branches test dataRequest before reading Data.
                DataRequest dataRequest = PlotService.OverviewDataRequest;
                if (ProjectService.CurrentProject.ShowFastData)
                {
                    // Covers the full DateTime range of every selected measurement with at least
                    // two points and the fast logged data. ParameterNames is null, and the request
                    // is not limited by a loaded range.
                    dataRequest = new DataRequest
                    {
                        RangeStart = DateTime.MinValue,
                        RangeEnd = DateTime.MaxValue,
                        MinNoOfPoints = 2,
                        Measurements = ProjectService.SelectedMeasurements.ToList(),
                        ParameterNames = null,
                        LoadedRangeStart = DateTime.MinValue,
                        LoadedRangeEnd = DateTime.MaxValue,
                        LoggedData = LoggedData.Fast
                    };

                    // Both out results are discarded. The branches below read dataRequest.Data
                    // from this request object, not from the overview request.
                    PlotService.RequestData(out _, out _, dataRequest, null);
                }
                // Each branch below handles one search type and returns early when cancelling is
                // seen. A search type that none of the branches matches does nothing, and the
                // method still returns true.
                if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger)
                {
                    string parameterName = PlotService.TriggerParameter;
                    // A TriggerLevel of -1 skips the whole branch, as does a trigger parameter
                    // that no loaded data holds. No markers are then created, but the method still
                    // returns true.
                    if (!String.IsNullOrEmpty(parameterName) && dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == parameterName)) &&
                       PlotService.TriggerLevel != -1)
                    {
                        // Measurements with no matching data entry get a selection over their
                        // whole start-to-end span through the RefineSelections overload that takes
                        // the measurement directly. This walk runs only when the two counts
                        // differ.
                        if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                        {
                            for (int i = 0; i < dataRequest.Measurements.Count; i++)
                            {
                                if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                                {
                                    List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                    {
                                        (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                    };
                                    RefineSelections(marker, lostMeasuremnts, data: null, parameterName: parameterName, measurement: dataRequest.Measurements[i]);
                                }
                            }
                        }

                        // Counts every data entry, including those the filter below skips, so
                        // NoOfCompletedTasks can end below NoOfTasks.
                        progressService.NoOfTasks = dataRequest.Data.Count;
                        // Entries whose measurement has IsloadedCICMeasurement set are skipped
                        // fully: no selection, no marker save and no progress step.
                        foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                        {
                            List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();

                            // Single measurements and entries without the trigger parameter leave
                            // times empty, so RefineSelections is not called for them. Their
                            // markers are still saved and recalculated.
                            if (data.BroadbandBuffer.Any(b => b.Key.Name == parameterName) && !data.Measurement.IsSingle)
                            {
                                // Both start as the same named buffer. They are only replaced when
                                // an "_upper" buffer exists.
                                KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);
                                KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);
                                // The time axis is the one whose period matches the parameter's
                                // period. The loop below indexes it with the buffer index, so it
                                // must be at least as long as the buffer. First throws if no axis
                                // has that period.
                                List<DateTime> axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramUpper.Key.PeriodTime)];

                                // Only the "_upper" name is checked. A missing "_lower" buffer
                                // leaves paramLower as a default pair with a null key and value.
                                bool hasUpperAndLower = data.BroadbandBuffer.Keys.Any(k => k.Name == paramUpper.Key.Name + "_upper");
                                if (hasUpperAndLower)
                                {
                                    // Lower is looked up from its own original name, which equals
                                    // the upper's original name, so the two buffers differ only by
                                    // suffix.
                                    paramUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == paramUpper.Key.Name + "_upper");
                                    paramLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == paramLower.Key.Name + "_lower");
                                }
                                // With upper and lower buffers present and a falling start slope,
                                // the whole measurement is selected instead of running the trigger
                                // test.
                                if (hasUpperAndLower && PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
                                {
                                    times.Add((data.Measurement.StartDateTimeOffset.DateTime, data.Measurement.EndDateTimeOffset.DateTime, ""));
                                }
                                else
                                {
                                    // Passed by ref so that TestTrigger keeps the open or closed
                                    // state and the start time of the current selection from one
                                    // record to the next.
                                    bool currentTrigger = false;
                                    DateTime triggerStartDate = DateTime.MinValue;
                                    for (int i = 0; i < paramUpper.Value.Count; i++)
                                    {
                                        // Each record passes its value, its time, the record
                                        // period and whether it is the last record. TestTrigger
                                        // appends to times.
                                        TestTrigger(paramUpper.Value[i], axis[i], paramUpper.Key.PeriodTime.TimeSpan, i == paramUpper.Value.Count - 1, times, ref currentTrigger, ref triggerStartDate);
                                    }
                                }
                            }
                            if (times.Count > 0)
                                RefineSelections(marker, times, data, parameterName);

                            // Checked before saving, so a measurement reached during cancelling
                            // keeps no saved markers from this search. The remaining measurements
                            // are not visited at all.
                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            // Saves the markers for this measurement before they are loaded and
                            // calculated again with the new marker.
                            MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                            MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            // Advanced only after both cancel checks pass, so it counts the
                            // measurements that are fully saved and recalculated.
                            progressService.NoOfCompletedTasks++;
                        }
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Weather)
                {
                    // With no weather criterion chosen, the worker closes the dialog and releases
                    // the semaphore itself. The continuation then closes the dialog again. Since
                    // no markers were made, the method returns true unless cancelling was set.
                    if (!PlotService.UseWindSpeed && !PlotService.UseWindDirection && !PlotService.UseRainfall)
                    {
                        progressService.Close();
                        cancelSemaphore.Release();
                        return;
                    }
                    // Handles measurements with no data entry the same way as the level trigger
                    // branch, but with an empty parameter name.
                    if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                    {
                        for (int i = 0; i < dataRequest.Measurements.Count; i++)
                        {
                            if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                            {
                                List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                {
                                    (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                };
                                RefineSelections(marker, lostMeasuremnts, data: null, parameterName: "", measurement: dataRequest.Measurements[i]);
                            }
                        }
                    }

                    progressService.NoOfTasks = dataRequest.Data.Count;
                    // Unlike the level trigger branch, single measurements are filtered out here.
                    // They get no marker save or progress step.
                    foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement && !c.Measurement.IsSingle))
                    {
                        List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();
                        // TestWeatherData fills times from this entry. The weather flags it uses
                        // are not read here.
                        TestWeatherData(data, times);
                        if (times.Count > 0)
                            RefineSelections(marker, times, data, string.Empty);

                        if (progressService.IsCancelling)
                        {
                            cancelSemaphore.Release();
                            return;
                        }

                        MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                        MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                        if (progressService.IsCancelling)
                        {
                            cancelSemaphore.Release();
                            return;
                        }

                        progressService.NoOfCompletedTasks++;
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Tonality)
                {
                    // The FFT path refines from the precomputed FFTToneSelections list in one
                    // call. It then recalculates markers only for measurements that have FLAC
                    // data, without a per-measurement RefineSelections.
                    if (PlotService.IsToneSearchFFTBased)
                    {
                        RefineSelections(marker, FFTToneSelections, true);
                        // If no data entry qualifies, the selections are still refined but no
                        // marker is saved or recalculated here.
                        if (dataRequest != null && dataRequest.Data.Any(d => d.Measurement.AnyFlac && !d.Measurement.IsloadedCICMeasurement && !d.Measurement.IsSingle))
                        {
                            // Counts all entries while only the filtered ones advance
                            // NoOfCompletedTasks.
                            progressService.NoOfTasks = dataRequest.Data.Count;
                            foreach (DataRequestData data in dataRequest.Data.Where(c => c.Measurement.AnyFlac && !c.Measurement.IsloadedCICMeasurement && !c.Measurement.IsSingle))
                            {
                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                                MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                progressService.NoOfCompletedTasks++;
                            }
                        }
                    }
                    else
                    {
                        // "2nd" is removed from both the chosen name and each buffer name, so the
                        // two names match with or without it. A null ToneParameter stays null and
                        // fails the check below.
                        string parameterName = PlotService.ToneParameter?.Replace("2nd", "");
                        // Only spectrum buffers whose axis descriptor has Delta equal to 3
                        // qualify. The same test is repeated per entry and in the lookup below.
                        if (!string.IsNullOrEmpty(parameterName) && dataRequest != null &&
                            dataRequest.Data.Any(d => d.SpectrumBuffer.Any(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3)))
                        {
                            if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                            {
                                for (int i = 0; i < dataRequest.Measurements.Count; i++)
                                {
                                    if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                                    {
                                        List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                        {
                                            (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                        };
                                        RefineSelections(marker, lostMeasuremnts, data: null, parameterName: parameterName, measurement: dataRequest.Measurements[i]);
                                    }
                                }
                            }

                            progressService.NoOfTasks = dataRequest.Data.Count;
                            foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                            {
                                List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();
                                // A file path containing "x10" skips the tonality test and selects
                                // the whole measurement instead.
                                if (!data.IndexMap.FilePath.Contains("x10"))
                                {
                                    // Single measurements and entries without a matching spectrum
                                    // leave times empty.
                                    if (data.SpectrumBuffer.Any(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3) && !data.Measurement.IsSingle)
                                    {
                                        KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<CPBSpectrum>> param = data.SpectrumBuffer.FirstOrDefault(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3);
                                        // Same period-matched axis lookup as in the level trigger
                                        // branch. The record loops index it in step with
                                        // param.Value.
                                        List<DateTime> axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == param.Key.PeriodTime)];

                                        if (!PlotService.SlicedSearchSelected)
                                        {
                                            // Tone state, start time and description are carried
                                            // across records through ref arguments. This lets
                                            // TestTonality join neighbouring tonal records into
                                            // one range with one description.
                                            bool currentTone = false;
                                            DateTime toneStartDate = DateTime.MinValue;
                                            string currentDescription = string.Empty;
                                            for (int i = 0; i < param.Value.Count; i++)
                                            {
                                                // The false argument is the flag that the sliced
                                                // path below passes as true.
                                                TestTonality(param.Value[i], axis[i], param.Key.PeriodTime.TimeSpan, i == param.Value.Count - 1, times, ref currentTone, ref toneStartDate, false, ref currentDescription);
                                            }
                                        }
                                        else if (PlotService.SlicedSearchSelected)
                                        {
                                            // The accumulator is built on the first spectrum key
                                            // that matches ignoring "2nd". It sums the records of
                                            // one slice into a single spectrum for
                                            // TestSlicedSearchTonality.
                                            SpectrumDoseAddFunction rangeSearchFunction = new SpectrumDoseAddFunction(data.SpectrumBuffer.Keys.First(x => x.Name.Replace("2nd", "") == param.Key.Name.Replace("2nd", "")), parameterName);
                                            rangeSearchFunction.Reset();
                                            int addIndex = 0;
                                            double period = param.Key.PeriodTime.TotalSeconds;
                                            // Gives the ceiling of duration over period in ticks.
                                            // With a 10 s duration and a 1 s period: (100000000 -
                                            // 1) / 10000000 + 1 = 9 + 1 = 10 records. With 2.5 s:
                                            // (25000000 - 1) / 10000000 + 1 = 3 records. A zero
                                            // duration gives 1.
                                            int noOfRecords = (int)((TimeSpan.FromSeconds(PlotService.SlicedSearchDuration).Ticks - 1) / param.Key.PeriodTime.TimeSpan.Ticks + 1);
                                            // Runs once per slice, counting a final partial slice.
                                            // With 25 records and 10 per slice, i runs 0 to 2 and
                                            // the slices hold 10, 10 and 5 records. With 20
                                            // records, i = 2 hits the break below, leaving two
                                            // slices.
                                            for (int i = 0; i < axis.Count / noOfRecords + 1; i++)
                                            {
                                                // On the extra pass, a record count that divides
                                                // evenly means no records remain, so the loop stops
                                                // instead of testing an empty slice.
                                                if (i == axis.Count / noOfRecords)
                                                {
                                                    if (axis.Count % noOfRecords == 0)
                                                        break;
                                                }

                                                for (int j = 0; j < noOfRecords; j++)
                                                {
                                                    // Stops the last, partial slice once every record
                                                    // has been added.
                                                    if (axis.Count == addIndex)
                                                        break;

                                                    // Each record is added with its period in seconds
                                                    // and its time stamp.
                                                    rangeSearchFunction.Add(param.Value[addIndex], period, axis[addIndex]);
                                                    addIndex++;
                                                }
                                                CPBSpectrum result = rangeSearchFunction.ResultCPBSpectrum();
                                                // The slice starts at its first record's time and is
                                                // always given the full slice length, even when the
                                                // last slice is partial. The measurement end is
                                                // passed alongside it.
                                                TestSlicedSearchTonality(result, axis[i * noOfRecords], param.Key.PeriodTime.TimeSpan * noOfRecords, times, true, data.Measurement.EndDateTimeOffset.DateTime);
                                                // Clears the accumulator so the next slice holds
                                                // only its own records.
                                                rangeSearchFunction.Reset();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    times.Add((data.Measurement.StartDateTimeOffset.DateTime, data.Measurement.EndDateTimeOffset.DateTime, string.Empty));
                                }

                                // Unlike the other branches, this runs even when times is empty.
                                RefineSelections(marker, times, data, parameterName);

                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                                MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                progressService.NoOfCompletedTasks++;
                            }
                        }
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Difference)
                {
                    // Works like the level trigger branch, with DifferenceParameter and
                    // DifferenceLevel in place of the trigger settings. It also applies the "x10"
                    // whole-measurement rule.
                    string parameterName = PlotService.DifferenceParameter;
                    if (!String.IsNullOrEmpty(parameterName) && dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == parameterName)) &&
                       PlotService.DifferenceLevel != -1)
                    {
                        if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                        {
                            for (int i = 0; i < dataRequest.Measurements.Count; i++)
                            {
                                if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                                {
                                    List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                    {
                                        (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                    };
                                    RefineSelections(marker, lostMeasuremnts, data: null, parameterName: parameterName, measurement: dataRequest.Measurements[i]);
                                }
                            }
                        }

                        progressService.NoOfTasks = dataRequest.Data.Count;
                        foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                        {
                            List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();
                            // A file path containing "x10" selects the whole measurement without
                            // testing records.
                            if (!data.IndexMap.FilePath.Contains("x10"))
                            {
                                if (data.BroadbandBuffer.Any(b => b.Key.Name == parameterName) && !data.Measurement.IsSingle)
                                {
                                    KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);
                                    KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);
                                    List<DateTime> axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramUpper.Key.PeriodTime)];

                                    bool hasUpperAndLower = data.BroadbandBuffer.Keys.Any(k => k.Name == paramUpper.Key.Name + "_upper");
                                    if (hasUpperAndLower)
                                    {
                                        paramUpper = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == paramUpper.Key.Name + "_upper");
                                        paramLower = data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == paramLower.Key.Name + "_lower");
                                    }

                                    // There is no falling-slope shortcut here. TestTrigger always
                                    // runs on the chosen buffer, which is the "_upper" one when it
                                    // exists.
                                    bool currentTrigger = false;
                                    DateTime triggerStartDate = DateTime.MinValue;
                                    for (int i = 0; i < paramUpper.Value.Count; i++)
                                    {
                                        TestTrigger(paramUpper.Value[i], axis[i], paramUpper.Key.PeriodTime.TimeSpan, i == paramUpper.Value.Count - 1, times, ref currentTrigger, ref triggerStartDate);
                                    }
                                }
                            }
                            else
                            {
                                times.Add((data.Measurement.StartDateTimeOffset.DateTime, data.Measurement.EndDateTimeOffset.DateTime, string.Empty));
                            }

                            if (times.Count > 0)
                                RefineSelections(marker, times, data, parameterName);

                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                            MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            progressService.NoOfCompletedTasks++;
                        }
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency)
                {
                    // Matched against LocalName, not Name, unlike the other broadband lookups in
                    // this method.
                    string firstParameter = "LCeq";
                    string secondParameter = "LAeq";

                    // Both parameters must exist somewhere in the data, though not necessarily in
                    // the same entry. The per-entry check below handles entries lacking one.
                    if (dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.LocalName == firstParameter))
                        && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.LocalName == secondParameter)))
                    {
                        if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                        {
                            for (int i = 0; i < dataRequest.Measurements.Count; i++)
                            {
                                if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                                {
                                    List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                    {
                                        (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                    };
                                    RefineSelections(marker, lostMeasuremnts, data: null, parameterName: "", measurement: dataRequest.Measurements[i]);
                                }
                            }
                        }

                        // This branch does not set NoOfTasks. Progress advances against whatever
                        // count was already set.
                        foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                        {
                            List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();

                            if (!data.IndexMap.FilePath.Contains("x10"))
                            {
                                KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramLCeq =
                                    data.BroadbandBuffer.FirstOrDefault(b => b.Key.LocalName == firstParameter);

                                KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramLAeq =
                                    data.BroadbandBuffer.FirstOrDefault(b => b.Key.LocalName == secondParameter);

                                // A default KeyValuePair means the parameter is missing from this
                                // entry. The continue skips this measurement's selection, marker
                                // save and progress step.
                                if ((paramLCeq.Key == null && paramLCeq.Value == null) || (paramLAeq.Key == null && paramLAeq.Value == null))
                                    continue;

                                // The axis comes from the LCeq period, while each selected range
                                // below is one LAeq period long. The LAeq buffer is indexed with
                                // the same i, so both buffers must line up record by record.
                                List<DateTime> axis =
                                    data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramLCeq.Key.PeriodTime)];

                                for (int i = 0; i < paramLCeq.Value.Count; i++)
                                {
                                    // Rising selects records where LCeq - LAeq is at or above
                                    // the level. Falling selects records where it is below. For
                                    // example, LCeq 70 and LAeq 50 give 20, which is selected for
                                    // a level of 15 under Rising. Each record selects one
                                    // period, from axis[i] to axis[i] + period.
                                    if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
                                    {
                                        if (paramLCeq.Value[i] - paramLAeq.Value[i] >= PlotService.LowFrequencyLevel)
                                            times.Add((axis[i], axis[i] + paramLAeq.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                                    }
                                    else if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
                                    {
                                        if (paramLCeq.Value[i] - paramLAeq.Value[i] < PlotService.LowFrequencyLevel)
                                            times.Add((axis[i], axis[i] + paramLAeq.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                                    }


                                }
                            }
                            else
                            {
                                times.Add((data.Measurement.StartDateTimeOffset.DateTime, data.Measurement.EndDateTimeOffset.DateTime, PlotService.ProfileSearchDescription));
                            }

                            if (times.Count > 0)
                                RefineSelections(marker, times, data, "");

                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                            MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                            if (progressService.IsCancelling)
                            {
                                cancelSemaphore.Release();
                                return;
                            }

                            progressService.NoOfCompletedTasks++;
                        }
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity)
                {
                    // The fast path refines from the precomputed ImpulseSelections list. It then
                    // recalculates markers only for measurements that have fast data.
                    if (PlotService.IsImpulseSearchFastBased)
                    {
                        RefineSelections(marker, ImpulseSelections, true);
                        // If no entry qualifies, the selections are refined but no marker is saved
                        // or recalculated here.
                        if (dataRequest != null && dataRequest.Data.Any(d => d.Measurement.AnyFastData && !d.Measurement.IsloadedCICMeasurement && !d.Measurement.IsSingle))
                        {
                            progressService.NoOfTasks = dataRequest.Data.Count;
                            foreach (DataRequestData data in dataRequest.Data.Where(c => c.Measurement.AnyFastData && !c.Measurement.IsloadedCICMeasurement && !c.Measurement.IsSingle))
                            {
                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                                MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                                if (progressService.IsCancelling)
                                {
                                    cancelSemaphore.Release();
                                    return;
                                }

                                progressService.NoOfCompletedTasks++;
                            }
                        }
                    }
                    else
                    {
                        // An empty parameter string skips the search, and the method still returns
                        // true.
                        if (!string.IsNullOrEmpty(PlotService.SimpleImpulseParameter))
                        {

                            // Spaces are removed and the string is split on '-'. For example "A -
                            // B" gives ["A", "B"]. Only the first two parts are used, and the
                            // string must hold a '-' for index 1 to exist.
                            string[] formattedParameters = PlotService.SimpleImpulseParameter.Replace(" ", "").Split('-');
                            // As in the low-frequency branch, each of the two names need only
                            // appear in some entry. The per-entry check below skips entries
                            // lacking either.
                            if (dataRequest != null &&
                                dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == formattedParameters[0])) &&
                                dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == formattedParameters[1])))
                            {
                                if (dataRequest.Measurements.Count != dataRequest.Data.Count)
                                {
                                    for (int i = 0; i < dataRequest.Measurements.Count; i++)
                                    {
                                        if (!dataRequest.Data.Any(c => c.Measurement == dataRequest.Measurements[i]))
                                        {
                                            List<(DateTime, DateTime, string)> lostMeasuremnts = new List<(DateTime, DateTime, string)>
                                            {
                                                (dataRequest.Measurements[i].StartDateTimeOffset.DateTime, dataRequest.Measurements[i].EndDateTimeOffset.DateTime, string.Empty)
                                            };
                                            RefineSelections(marker, lostMeasuremnts, data: null, parameterName: "", measurement: dataRequest.Measurements[i]);
                                        }
                                    }
                                }

                                progressService.NoOfTasks = dataRequest.Data.Count;
                                foreach (DataRequestData data in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                                {
                                    List<(DateTime, DateTime, string)> times = new List<(DateTime, DateTime, string)>();

                                    if (!data.IndexMap.FilePath.Contains("x10"))
                                    {
                                        KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramFirst =
                                            data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == formattedParameters[0]);

                                        KeyValuePair<ParameterConfiguration, System.Collections.ObjectModel.ObservableCollection<float>> paramSecond =
                                            data.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == formattedParameters[1]);

                                        // Missing either buffer in this entry skips its selection,
                                        // marker save and progress step.
                                        if ((paramFirst.Key == null && paramFirst.Value == null) || (paramSecond.Key == null && paramSecond.Value == null))
                                            continue;

                                        // The axis follows the first parameter's period, and each
                                        // range is one period of the second parameter long.
                                        List<DateTime> axis = data.TimeAxisBuffer[data.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramFirst.Key.PeriodTime)];
                                        for (int i = 0; i < paramFirst.Value.Count; i++)
                                        {
                                            // Rising selects records where the first value minus
                                            // the second is at or above SimpleImpulseLevel, and
                                            // Falling selects those below it. Values of 90 and 80
                                            // give 10, which Rising selects for a level of 8.
                                            if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
                                            {
                                                if (paramFirst.Value[i] - paramSecond.Value[i] >= PlotService.SimpleImpulseLevel)
                                                    times.Add((axis[i], axis[i] + paramSecond.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                                            }
                                            else if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
                                            {
                                                if (paramFirst.Value[i] - paramSecond.Value[i] < PlotService.SimpleImpulseLevel)
                                                    times.Add((axis[i], axis[i] + paramSecond.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // "x10" entries take the whole measurement with the search
                                        // description, without testing records.
                                        times.Add((data.Measurement.StartDateTimeOffset.DateTime, data.Measurement.EndDateTimeOffset.DateTime, PlotService.ProfileSearchDescription));
                                    }

                                    if (times.Count > 0)
                                        RefineSelections(marker, times, data, "");

                                    if (progressService.IsCancelling)
                                    {
                                        cancelSemaphore.Release();
                                        return;
                                    }

                                    MarkerCalculation.SaveMarkersForCurrentScope(data.Measurement, _markerService.Markers);
                                    MarkerCalculation.LoadAndCalculateMarkers(data.Measurement, marker, null, progressService, null, null, false);

                                    if (progressService.IsCancelling)
                                    {
                                        cancelSemaphore.Release();
                                        return;
                                    }

                                    progressService.NoOfCompletedTasks++;
                                }
                            }
                        }
                    }
                }
                else if (PlotService.ProfileSearchType == SearchTypes.TimeBlocks)
                {
                    // Time blocks are refined in one call from the precomputed list. There is no
                    // cancel check or progress step in this branch.
                    RefineSelections(marker, TimeBlockSelections, true);
                    // Item4 of each time block holds its measurement. Distinct recalculates each
                    // measurement once, however many blocks it has.
                    foreach (Measurement measurement in TimeBlockSelections.Select(a => a.Item4).Distinct())
                    {
                        MarkerCalculation.SaveMarkersForCurrentScope(measurement, _markerService.Markers);
                        // Uses the short overload, without the progress service and flags passed
                        // in the other branches.
                        MarkerCalculation.LoadAndCalculateMarkers(measurement, marker, null, progressService);
                    }
                }
            }).ContinueWith(task =>
            {
                // This runs after the task ends, whether it returned normally, cancelled early or
                // threw. If cancelling is set, it releases so the waiting UI thread cannot block
                // forever. It then always closes the dialog, and shows the error if the search
                // threw.
                if (progressService.IsCancelling)
                    cancelSemaphore.Release();

                // A task that returned early for cancelling is not faulted, so searchFailed stays
                // false then. Cancelling is caught by the IsCancelling test in the return.
                searchFailed = task.IsFaulted;
                progressService.Close();
                // The task wraps the thrown exception in an AggregateException, so the shown
                // message is taken from InnerException.
                if (task.IsFaulted)
                    EnvMessageBox.Show(task.Exception.InnerException.Message, this["Error"], MessageBoxButton.OK, BKMessageBoxIcons.Error);
            });

            // Started after the task, so the search may already be running or even finished when
            // the dialog appears.
            progressService.ShowProgressDialog(ProgressDialogType.Custom, "");

            // The branch below runs only if cancelling was requested once the dialog call has
            // returned.
            if (progressService.IsCancelling)
            {
                // Waits for the worker or continuation to release, so the cleanup below does not
                // run while the search is still changing markers.
                cancelSemaphore.Wait();
                foreach (Measurement measurement in ProjectService.SelectedMeasurements)
                {
                    // Removes this search's uncalculated markers, matched by the marker's name,
                    // from every selected measurement, including ones the search never reached.
                    measurement.Markers.RemoveAll(m => m.Name == marker.Name && !m.Calculated);
                    MarkerCalculation.SaveMarkersForCurrentScope(measurement, _markerService.Markers);

                    // Only Region markers trigger a recalculation after removal. Other marker
                    // types are saved without it.
                    if (marker.MarkerType == BKMarkerType.Region)
                        MarkerCalculation.LoadAndCalculateMarkers(measurement);
                }
                progressService.Close();
            }
            // The reload message is published for cancelled and failed searches too, but not while
            // a calculation is being created.
            if (ProjectService.CurrentProject.CalculationBeingCreated == null)
                Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(ProjectService.CurrentProject));
            // The project is marked dirty on every path that reaches this point, whatever the
            // search's outcome.
            ProjectService.CurrentProject.IsDirty = true;
            // Returns false when the user cancelled or the search threw, and true otherwise. The
            // search type and whether any markers were found do not affect the result.
            return !progressService.IsCancelling && !searchFailed;
        }
    }
}
