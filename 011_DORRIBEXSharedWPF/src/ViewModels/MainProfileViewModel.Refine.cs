/*
 * Re-scans the logged data of a measurement over each selected time range with the current profile
 * search (level trigger, difference, weather, tonality, low frequency or impulsivity) and turns
 * the hits into start/end/description events. For each selection, data is loaded through the
 * storage service in chunks of at most 10000 base periods and evaluated sample by sample, or slice
 * by slice for sliced tonality. The events are added to the marker and saved in the background as
 * refined marker files in the project settings folder. Trigger state starts fresh for each
 * selection, while the event list and the partial tonality slice carry over from one selection to
 * the next. Progress goes to the progress service, and cancellation is checked after each
 * selection; without an x10 index file or an explicit measurement, the selections are added
 * unchanged.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Microsoft.ApplicationInsights;
using Microsoft.Win32;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Platforms.Wpf.Presenters.Attributes;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Mvvm = MvvmCross.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class MainProfileViewModel : LabeledProfileViewModel
{
	/// <summary>
	/// Refines the given selections into events for the marker. An explicit measurement takes
	/// precedence over the measurement of data. parameterName selects the broadband channel for
	/// level-trigger and difference searches.
	/// </summary>
	private void RefineSelections(Marker marker,List<(DateTime, DateTime, string)> selections,DataRequestData data, string parameterName, Measurement? measurement=null)
	{
	    // Receives the out flag from LoadRequestedData; its value is not read afterwards.
	    var loadNeeded = false;

	    // Without a search type nothing is refined here. No progress is reported and no marker is added
	    // for it.
	    if (PlotService.ProfileSearchType != SearchTypes.None)
        {
            // Shared across all selections. A progress report is sent only when the integer
            // percentage differs from the last one reported, which keeps the number of dialog
            // updates to about one hundred per selection.
            int lastPercentageDone=0;
            var progressService = Mvx.IoCProvider!.Resolve<IProgressService>();
            // Resets the dialog to 0 before any work starts. The MarkerCancel type is the same
            // dialog type used by every later report.
            progressService.Report(0, ProgressDialogType.MarkerCancel);
	        
	        // Refinement needs either an x10 index file behind the plotted data or an explicit
	        // measurement. Any other case falls through to the unrefined branch below.
	        if ((data != null && data.IndexMap.FilePath.Contains("x10")) || measurement != null)
	        {
	            int counter;
	            // The folder of the explicit measurement wins over the folder of data's
	            // measurement.
	            var measurementPath = PELTAVELStorageService.NormalizePath((measurement ?? data.Measurement).MeasurementFolder);
	            var measFilesPath = Path.Combine(measurementPath, "MeasurementFiles");
	            // Returns without adding any marker. The dialog keeps its 0 report.
	            if (!Directory.Exists(measFilesPath)) return;
	            var files = Directory.GetFiles(measFilesPath);
	            // The x1 logging file is preferred, then the plain logging file. When fast data is
	            // shown, the fast broadband file replaces either choice when one is found.
	            var filepath = files.FirstOrDefault(f => f.EndsWith(".loggingx1.peltavel"));
	            // This fallback runs only when no x1 logging file exists.
	            if (filepath == null) filepath = files.FirstOrDefault(f => f.EndsWith(".logging.peltavel"));
	            if(ProjectService.CurrentProject.ShowFastData)
	                filepath = files.FirstOrDefault(f => f.EndsWith("fastloggingbb.peltavel")) ?? filepath;
	            // Created once for all selections. It therefore gathers the events of every
	            // selection processed so far, and each AddMarker and save call receives that whole
	            // list.
	            var eventStrings = new List<(DateTime, DateTime, string)>();
	            // Counts finished selections. It is used by the sliced tonality search to
	            // recognise the last selection, and it numbers the saved marker files.
	            counter = 0;
	            // overlapProfile and stopIndex carry a sliced tonality slice that is cut off at
	            // the end of a data block into the next block or selection. stopIndex stays -1
	            // while no slice is pending.
	            bool overlapProfile = false;
	            int stopIndex = -1;
	            // Holds the partly filled slice between blocks. This initial instance is replaced
	            // before it is first read.
	            SpectrumDoseAddFunction spectrumSum = new SpectrumDoseAddFunction((ParameterConfiguration)null, "");
	                foreach (var (selectionStart, selectionEnd, _) in selections)
		            {
	                    // The base period of the chosen file sets the step size for counting and
	                    // chunking the selection.
	                    BKTimeSpan timeSpan = PELTAVELStorageService.IndexMaps[filepath].BasePeriodTime;
	                    IMeasurementStorageService service = Mvx.IoCProvider!.Resolve<IMeasurementStorageService>();
                        var elapsed = 0L;
	                    // A new request is built for each selection, so its range and loaded data
	                    // do not leak from one selection into the next.
	                    DataRequest dataRequest = new DataRequest();
	                    // RangeEnd starts one period before the selection start, so the first
	                    // RangeStart computed in the loop equals selectionStart.
	                    dataRequest.RangeEnd = selectionStart - timeSpan.TimeSpan;
	                    dataRequest.MinNoOfPoints=int.MaxValue;
	                    dataRequest.Measurements = new List<Measurement>() { measurement ?? data.Measurement };
	                    // Fast data is requested when the project shows fast data. Weather data is
	                    // requested only for normal logged data.
	                    dataRequest.LoggedData = ProjectService.CurrentProject.ShowFastData? LoggedData.Fast:LoggedData.Log;
	                    dataRequest.LoadedRangeEnd = selectionStart - timeSpan.TimeSpan;
	                    dataRequest.GetWeatherData = !ProjectService.CurrentProject.ShowFastData;
	                    int maxNoOfPointsToLoad = 10000;
	                    // Number of whole base periods in the selection; integer division drops
	                    // any remainder. For example, 10 minutes at 1 s gives 600, and 10.5 s at 1
	                    // s gives 10.
	                    var count = (selectionEnd - selectionStart).Ticks / timeSpan.TimeSpan.Ticks;
	                    // Per-selection search state: trigger marks an open event, start is its
	                    // begin time, stop is the end time of the last sample examined, and
	                    // InstableState is threaded through TestTonality.
	                    var trigger = false;
	                    var start = DateTime.MinValue;
	                    var stop = DateTime.MinValue;
	                    var InstableState = string.Empty;
	                    // elapsed grows by the number of samples actually evaluated, so the loop
	                    // ends when the selection is covered or when a load returns nothing.
	                    while (elapsed < count)
	                    {
	                        // The next chunk begins one period after the previous chunk's end, so
	                        // the chunks do not overlap.
	                        dataRequest.RangeStart = dataRequest.RangeEnd + timeSpan.TimeSpan;
	                        // Each chunk covers at most 10000 periods. With count 25000 at 1 s,
	                        // the chunks span 10000, 10000 and 5000 periods.
	                        dataRequest.RangeEnd =dataRequest.RangeStart.AddSeconds(timeSpan.TotalSeconds*Math.Min(maxNoOfPointsToLoad, count - elapsed));
	                        // Enforces a minimum window of one second. For example, 5 remaining
	                        // periods of 0.1 s would give 0.5 s and are widened to 1 s.
	                        if (dataRequest.RangeEnd-dataRequest.RangeStart < TimeSpan.FromSeconds(1))
	                            dataRequest.RangeEnd = dataRequest.RangeStart.AddSeconds(1);
	                        dataRequest.LoadedRangeEnd = dataRequest.RangeEnd;
	                        dataRequest.LoadedRangeStart = dataRequest.RangeStart;
	                        // Reuses the post-processing settings of the last plot request, so the
	                        // refined data is processed the same way as the plotted data.
	                        dataRequest.PostProcessingParameters = PlotService.LastDataRequest.PostProcessingParameters;
	                        service.LoadRequestedData(out loadNeeded, dataRequest, null, false, -1);
	                        // An empty result ends the scan of this selection. An event that is
	                        // still open is closed with its start and the last stop seen.
	                        if (dataRequest.Data == null || dataRequest.Data.Count == 0 || dataRequest.Data[0].TimeAxisBuffer == null || dataRequest.Data[0].TimeAxisBuffer.Count == 0)
	                        {
	                            if (trigger)
	                                eventStrings.Add((start, stop, PlotService.ProfileSearchDescription));
	                            break;
	                        }

	                        // The level trigger search reports no progress while scanning.
	                        if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger)
	                        {
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                var timeAxisBuffer = dataRequestData.TimeAxisBuffer;
	                                var indexMap = dataRequestData.IndexMap;
	                                var index = 0;

	                                // Takes the first broadband channel whose name contains
	                                // parameterName. Its values are indexed in step with the time
	                                // axis.
	                                var param = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(parameterName));
	                                // The time axis of the first key drives the iteration for
	                                // every search type.
	                                foreach (DateTime time in timeAxisBuffer[timeAxisBuffer.Keys.First()])
	                                {
	                                    // Offset turns the buffer index into a file index. The
	                                    // sample end is the time of the next file index, or for
	                                    // the last entry in the index map, the sample time plus
	                                    // its elapsed span.
	                                    var sampleElapsed = PELTAVELStorageService.GetElapsedAtIndex(index + dataRequestData.Offset, indexMap.FilePath);
	                                    var timeFromIndex = PELTAVELStorageService.GetTimeFromIndex(index+ dataRequestData.Offset + 1, indexMap.FilePath);
	                                    DateTime dateTime = (index + dataRequestData.Offset) < indexMap.Length - 1 ? timeFromIndex : time + sampleElapsed.TimeSpan;
	                                    stop = dateTime;
	                                    // The final flag is raised on the last sample of this
	                                    // buffer. trigger and start are passed by ref, so an event
	                                    // can stay open across samples and chunks.
	                                    TestTrigger(param.Value[index],time,sampleElapsed.TimeSpan,index==timeAxisBuffer[timeAxisBuffer.Keys.First()].Count-1, eventStrings,ref trigger, ref start);
	                                    index++;
	                                }

	                                // Advances the selection counter by the samples consumed from
	                                // this buffer.
	                                elapsed += index;
	                            }
	                        }
	                        else if (PlotService.ProfileSearchType == SearchTypes.Difference)
	                        {
	                            // Evaluates samples in the same way as the level-trigger search,
	                            // but reports progress once per data block.
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                var timeAxisBuffer = dataRequestData.TimeAxisBuffer;
	                                var indexMap = dataRequestData.IndexMap;
	                                var index = 0;

	                                var param = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(parameterName));
	                                foreach (DateTime time in timeAxisBuffer[timeAxisBuffer.Keys.First()])
	                                {
	                                    var sampleElapsed = PELTAVELStorageService.GetElapsedAtIndex(index+ dataRequestData.Offset, indexMap.FilePath);
	                                    var timeFromIndex = PELTAVELStorageService.GetTimeFromIndex(index + dataRequestData.Offset + 1, indexMap.FilePath);
	                                    DateTime dateTime = (index + dataRequestData.Offset) < indexMap.Length - 1 ? timeFromIndex : time + sampleElapsed.TimeSpan;
	                                    stop = dateTime;
	                                    TestTrigger(param.Value[index],time,sampleElapsed.TimeSpan,index==timeAxisBuffer[timeAxisBuffer.Keys.First()].Count-1, eventStrings,ref trigger, ref start);
	                                    index++;
	                                }

	                                elapsed += index;
	                                // Example: with elapsed 2500 and count 10000, the result is
	                                // 25. The report is sent on a background task so that it does
	                                // not block the scan.
	                                var percentageDone = (int)(100 * elapsed / count);
	                                if (percentageDone != lastPercentageDone)
	                                {
	                                    lastPercentageDone = percentageDone;
	                                    Task.Run(() => progressService.Report(percentageDone, ProgressDialogType.MarkerCancel));
	                                }

	                            }
	                        }
                            else if (PlotService.ProfileSearchType == SearchTypes.Weather)
	                        {
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                var timeAxisBuffer = dataRequestData.TimeAxisBuffer;
	                                var indexMap = dataRequestData.IndexMap;

                                    // Reuses the method parameter as a scratch channel name. After
                                    // this branch runs, parameterName holds "Rainfall" for the
                                    // rest of the call.
                                    parameterName = "WindSpeedAvg";
	                                KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? windSpeed = null;

	                                // A channel is used only when its option is enabled, a buffer
	                                // with the name exists, and the measurement is not single.
	                                // Otherwise the nullable stays null.
	                                if (PlotService.UseWindSpeed && dataRequestData.BroadbandBuffer.Any(x => x.Key.Name.Contains(parameterName)) && !dataRequestData.Measurement.IsSingle)
	                                {
	                                    windSpeed =  dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(parameterName));
	                                    // When the Evo-named buffer is present, it replaces the
	                                    // default match.
	                                    if (dataRequestData.BroadbandBuffer.Keys.Any(x => x.Name.Contains("WIND_ARIT_U_Evo")) )
	                                        windSpeed = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains("WIND_ARIT_U_Evo"));
	                                }

	                                parameterName = "WindDirectionAvg";
	                                KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? windDirection = null;

	                                if (PlotService.UseWindDirection && dataRequestData.BroadbandBuffer.Any(x => x.Key.Name.Contains(parameterName)) && !dataRequestData.Measurement.IsSingle)
	                                {
	                                    windDirection =  dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(parameterName));
	                                    if (dataRequestData.BroadbandBuffer.Keys.Any(x => x.Name.Contains("WIND_ARIT_PHI_Evo")) )
	                                        windDirection =  dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains("WIND_ARIT_PHI_Evo"));
	                                }

	                                parameterName = "Rainfall";
	                                KeyValuePair<ParameterConfiguration, ObservableCollection<float>>? rainfall = null;

	                                if (PlotService.UseRainfall && dataRequestData.BroadbandBuffer.Any(x => x.Key.Name.Contains(parameterName)) && !dataRequestData.Measurement.IsSingle )
	                                {
	                                    rainfall =  dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(parameterName));
	                                    if (dataRequestData.BroadbandBuffer.Keys.Any(x => x.Name.Contains("Heated_tipping_bucket_Evo")))
	                                        rainfall =  dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains("Heated_tipping_bucket_Evo"));
	                                }

	                                // The period defaults to 1 s and is otherwise taken from the
	                                // first channel found, checked in the order wind speed, wind
	                                // direction, rainfall.
	                                TimeSpan periodTime = TimeSpan.FromSeconds(1);
	                                int lastItemIndex = 0;
	                                if (windSpeed!=null && windSpeed.Value.Key!=null)
	                                {
	                                    periodTime = windSpeed.Value.Key.PeriodTime.TimeSpan;
	                                    lastItemIndex = windSpeed.Value.Value.Count - 1;
	                                }
	                                else if ( windDirection != null && windDirection.Value.Key!=null)
	                                {
	                                    periodTime = windDirection.Value.Key.PeriodTime.TimeSpan;
	                                    lastItemIndex = windDirection.Value.Value.Count - 1;
	                                }
	                                else if ( rainfall != null && rainfall.Value.Key!=null)
	                                {
	                                    periodTime = rainfall.Value.Key.PeriodTime.TimeSpan;
	                                    lastItemIndex = rainfall.Value.Value.Count - 1;
	                                }

	                                int index = 0;
	                                foreach (DateTime time in timeAxisBuffer[timeAxisBuffer.Keys.First()])
	                                {
	                                    var sampleElapsed = PELTAVELStorageService.GetElapsedAtIndex(index + dataRequestData.Offset, indexMap.FilePath);
	                                    var timeFromIndex = PELTAVELStorageService.GetTimeFromIndex(index + dataRequestData.Offset + 1, indexMap.FilePath);
	                                    DateTime dateTime = (index + dataRequestData.Offset) < indexMap.Length - 1 ? timeFromIndex : time + sampleElapsed.TimeSpan;
	                                    // A disabled or missing channel contributes 0 to the
	                                    // weather test.
	                                    float ws = PlotService.UseWindSpeed ? windSpeed?.Value[index] ?? 0 : 0;
	                                    float wd = PlotService.UseWindDirection ? windDirection?.Value[index] ?? 0 : 0;
	                                    float rf = PlotService.UseRainfall ? rainfall?.Value[index] ?? 0 : 0;
	                                    stop = dateTime;
                                        // Unlike the level-trigger search, the final flag marks
                                        // the last sample of the whole selection. Example: count
                                        // 600, elapsed 500 and index 99 give 600, so the flag is
                                        // raised.
                                        TestTrigger(ws, wd, rf, time, periodTime, elapsed + index + 1 == count, eventStrings, ref trigger, ref start);
	                                    index++;
	                                }

	                                elapsed += index;

	                            }
	                        }
                            else if (PlotService.ProfileSearchType == SearchTypes.Tonality)
	                        {
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                var timeAxisBuffer = dataRequestData.TimeAxisBuffer;
	                                var indexMap = dataRequestData.IndexMap;
	                                var index = 0;

	                                // The tonality spectrum is matched by the tone search parameter name.
	                                var param = dataRequestData.SpectrumBuffer.FirstOrDefault(x=>x.Key.Name.Contains(PlotService.ToneParameter));

	                                // The unsliced search tests each spectrum sample on its own
	                                // and reports progress after every sample.
	                                if (!PlotService.SlicedSearchSelected)
	                                {
	                                    foreach (DateTime time in timeAxisBuffer[timeAxisBuffer.Keys.First()])
	                                    {
	                                        var sampleElapsed = PELTAVELStorageService.GetElapsedAtIndex(index + dataRequestData.Offset, indexMap.FilePath);
	                                        var timeFromIndex = PELTAVELStorageService.GetTimeFromIndex(index + dataRequestData.Offset + 1, indexMap.FilePath);
	                                        DateTime dateTime = (index + dataRequestData.Offset) < indexMap.Length - 1 ? timeFromIndex : time + sampleElapsed.TimeSpan;
	                                        stop = dateTime;
	                                        // The final flag is raised once a sample's period
	                                        // reaches the end of the current selection.
	                                        TestTonality(param.Value[index], time, sampleElapsed.TimeSpan, time + param.Key.PeriodTime.TimeSpan >= selectionEnd, eventStrings,ref trigger, ref start, false, ref InstableState);
	                                        index++;
	                                        elapsed++;
	                                        var percentageDone = (int)(100 * elapsed / count);
	                                        if (percentageDone != lastPercentageDone)
	                                        {
	                                            lastPercentageDone = percentageDone;
	                                            Task.Run(() => progressService.Report(percentageDone, ProgressDialogType.MarkerCancel));
	                                        }
	                                    }
	                                }
	                                else if (PlotService.SlicedSearchSelected)
	                                {
	                                    // Accumulates helpNumber consecutive spectra into one
	                                    // slice. The slice is then tested as a single CPB
	                                    // spectrum.
	                                    SpectrumDoseAddFunction functionAdd = new SpectrumDoseAddFunction(dataRequestData.SpectrumBuffer.Keys.First(x => x.Name.Contains(PlotService.ToneParameter)), parameterName);
	                                    functionAdd.Reset();
	                                    var timeList = timeAxisBuffer[dataRequestData.TimeAxisBuffer.Keys.First(x => x.Name.Contains(PlotService.ToneParameter))];
	                                    var elapsedTime = 0;
	                                    var areseconds = param.Key.PeriodTime.TotalSeconds;
	                                    // Ceiling of the slice duration over the spectrum period,
	                                    // computed in ticks. Example: 10 s over 3 s gives
	                                    // 99,999,999 / 30,000,000 = 3, plus 1, so 4 spectra form a
	                                    // 12 s slice.
	                                    var helpNumber = (int)((TimeSpan.FromSeconds(PlotService.SlicedSearchDuration).Ticks - 1) / param.Key.PeriodTime.TimeSpan.Ticks + 1);
	                                    int i;
	                                    // Two extra iterations allow for a slice finished from an
	                                    // earlier block and for a trailing partial slice. The
	                                    // breaks below end the loop once every sample is used.
	                                    for (i = 0; i < timeList.Count / helpNumber + 2; i++)
	                                    {

	                                        // On the last selection, when the samples divide
	                                        // exactly into slices, no further slice is started
	                                        // after the full ones.
	                                        if (i == timeList.Count / helpNumber && timeList.Count % helpNumber == 0 && selections.Count == counter + 1)
	                                        {
	                                            break;
	                                        }
	                                        if (timeList.Count == elapsedTime)
	                                        {
	                                            break;
	                                        }

	                                        // The first slice of a block completes a slice left
	                                        // pending by the previous block or selection. Example:
	                                        // helpNumber 10 and stopIndex 4 add the 6 missing
	                                        // spectra to spectrumSum.
	                                        if ((i == 0) && (stopIndex!=-1))
	                                        {
	                                            functionAdd = spectrumSum;
	                                            for (var j = 0; j < helpNumber - stopIndex; j++) {
	                                                functionAdd.Add(param.Value[elapsedTime], param.Key.PeriodTime.TotalSeconds, timeList[elapsedTime]);
	                                                elapsedTime++;
	                                            }
	                                            stopIndex = -1;
	                                            overlapProfile = false;
	                                        }
	                                        else
	                                        {
	                                            for(var j = 0; j < helpNumber; j++)
	                                            {
	                                                // When the buffer's last sample arrives before the
	                                                // slice is full, that sample is added, the sample
	                                                // count is stored in stopIndex, and the unfinished
	                                                // slice is parked in spectrumSum for the next block.
	                                                if ((timeList.Count - 1 == elapsedTime) && (j != helpNumber - 1))
	                                                {
	                                                    overlapProfile = true;
	                                                    stopIndex = j + 1;
	                                                    functionAdd.Add(param.Value[elapsedTime], areseconds, timeList[elapsedTime]);
	                                                    elapsedTime++;
	                                                    spectrumSum = functionAdd;
	                                                    break;
	                                                }
	                                                if (timeList.Count == elapsedTime) break;
	                                                functionAdd.Add(param.Value[elapsedTime], areseconds, timeList[elapsedTime]);
	                                                elapsedTime++;
	                                            }
	                                        }
	                                        // Only complete slices are evaluated. Each one starts
	                                        // at its first accumulated spectrum and lasts
	                                        // helpNumber periods, and the accumulator is reset
	                                        // afterwards.
	                                        if (!overlapProfile)
	                                        {
	                                            CPBSpectrum cpb = functionAdd.ResultCPBSpectrum();
	                                            TestSlicedSearchTonality(cpb, functionAdd.Evolution[0].Time, param.Key.PeriodTime.TimeSpan * helpNumber, eventStrings, true, (measurement ?? data.Measurement).EndDateTimeOffset.DateTime, 1);
	                                            functionAdd.Reset();
	                                        }
	                                        // Progress advances by a whole slice per iteration,
	                                        // including partial ones.
	                                        elapsed+=helpNumber;
	                                        var percentageDone = (int)(100 * (elapsed) / count);
	                                        if (percentageDone != lastPercentageDone)
	                                        {
	                                            lastPercentageDone = percentageDone;
	                                            Task.Run(() => progressService.Report(percentageDone, ProgressDialogType.MarkerCancel));
	                                        }
	                                    }
	                                }
	                            }
	                        }
	                        else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency)
	                        {
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                var firstParameter = "LCeq";
	                                var secondParameter = "LAeq";
	                                // Matches LCeq and LAeq by ParameterName. A missing match
	                                // yields a default pair with null key and value, and the block
	                                // is then skipped.
	                                var paramLCeq = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.ParameterName.Contains(firstParameter));
	                                var paramLAeq = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.ParameterName.Contains(secondParameter));
	                                if (paramLCeq.Key == null && paramLCeq.Value == null || paramLAeq.Key == null && paramLAeq.Value == null)
	                                    continue;

	                                // Times come from the time axis whose ParameterName is exactly
	                                // LCeq.
	                                var times = dataRequestData.TimeAxisBuffer[dataRequestData.TimeAxisBuffer.Keys.First(x => x.ParameterName == firstParameter)];

	                                for (int i = 0; i < paramLCeq.Value.Count; i++)
	                                {
	                                    // Each sample is its own event lasting one LAeq period,
	                                    // and adjacent hits are not merged. Example: LCeq 75 and
	                                    // LAeq 55 give 20, which a Rising search with level 20
	                                    // records. Slope types other than Rising and Falling
	                                    // record nothing.
	                                    if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
	                                    {
	                                        if (paramLCeq.Value[i] - paramLAeq.Value[i] >= PlotService.LowFrequencyLevel)
	                                            eventStrings.Add((times[i], times[i] + paramLAeq.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
	                                    }
	                                    else if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
	                                    {
	                                        if (paramLCeq.Value[i] - paramLAeq.Value[i] < PlotService.LowFrequencyLevel)
	                                            eventStrings.Add((times[i], times[i] + paramLAeq.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
	                                    }
	                                    elapsed++;
	                                    var percentageDone = (int)(100 * elapsed / count);
	                                    if (percentageDone != lastPercentageDone)
	                                    {
	                                        lastPercentageDone = percentageDone;
	                                        Task.Run(() => progressService.Report(percentageDone, ProgressDialogType.MarkerCancel));
	                                    }

	                                }
	                            }
	                        }
	                        else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity)
	                        {
	                            foreach (var dataRequestData in dataRequest.Data)
	                            {
	                                // The setting is read as two names separated by a dash, with
	                                // spaces removed. For example, "X - Y" gives X and Y, and the
	                                // first name minus the second is compared to the level.
	                                var formattedParameters = PlotService.SimpleImpulseParameter.Replace(" ", "").Split('-');
	                                var paramFirst = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(formattedParameters[0]));
                                    var paramSecond = dataRequestData.BroadbandBuffer.FirstOrDefault(x => x.Key.Name.Contains(formattedParameters[1]));
	                                if (paramFirst.Key == null && paramFirst.Value == null || paramSecond.Key == null && paramSecond.Value == null)
	                                    continue;

	                                // Times come from the time axis whose Name equals the first
	                                // name exactly.
	                                var times = dataRequestData.TimeAxisBuffer[dataRequestData.TimeAxisBuffer.Keys.First(x => x.Name == formattedParameters[0])];

	                                for (int i = 0; i < paramFirst.Value.Count; i++)
	                                {
	                                    if(PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
	                                    {
	                                        // As in the low-frequency search, Rising records a
	                                        // difference at or above the level and Falling records
	                                        // one below it. Each hit lasts one period of the
	                                        // second channel.
	                                        if (paramFirst.Value[i] - paramSecond.Value[i] >= PlotService.SimpleImpulseLevel)
	                                            eventStrings.Add((times[i], times[i] + paramSecond.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
	                                    }
	                                    else if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
	                                    {
	                                        if (paramFirst.Value[i] - paramSecond.Value[i] < PlotService.SimpleImpulseLevel)
	                                            eventStrings.Add((times[i], times[i] + paramSecond.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
	                                    }
	                                    elapsed++;
	                                    var percentageDone = (int)(100 * elapsed / count);
	                                    if (percentageDone != lastPercentageDone)
	                                    {
	                                        lastPercentageDone = percentageDone;
	                                        Task.Run(() => progressService.Report(percentageDone, ProgressDialogType.MarkerCancel));
	                                    }

	                                }
	                            }
	                        }
	                    }
						// Adds every event collected so far, across all selections, to the marker
						// for the measurement in use.
						MarkerCalculation.AddMarker(marker, eventStrings, measurement ?? data.Measurement, false);
						// fileNumber is a per-selection copy for the background save below. The
						// files are named Marker, then Marker_1, Marker_2 and so on.
						int fileNumber = counter;
						counter = fileNumber + 1;
						// Cancellation is honoured only after a selection has been added to the
						// marker. Returning here skips this selection's save, the remaining
						// selections and the tone selection update.
						if (progressService.IsCancelling)
						{
							return;
						}
						Task.Run(delegate
						{
							// Saves on a background task into the folder of the project settings
							// file. The list passed is the shared, still-growing eventStrings.
							RefineMarker.AddMarker("MarkerResults.Marker" + ((fileNumber==0)?"":("_"+fileNumber))+ ".refined.peltavel", eventStrings, Path.GetDirectoryName(ProjectService.CurrentProject.SettingsFile));
						});
					}
	                // Runs only after every selection has been processed. CPBToneSelections
	                // receives the same list instance, not a copy.
	                if(PlotService.ProfileSearchType == SearchTypes.Tonality && !PlotService.IsToneSearchFFTBased)
	                    CPBToneSelections =  eventStrings;
	            }
	            else
	            {
	                // There is no measurement file directly available
                    var counter = 0;
                    // Each selection is added unchanged as a one-event marker. The progress dialog
                    // stays at 0 except for the cancellation check.
                    foreach (var sel in selections)
                    {
                        MarkerCalculation.AddMarker(marker, new List<(DateTime, DateTime, string)>
                        {
                            sel
                        }, measurement ?? data.Measurement, false);
                        // Incremented before the save, so the first save in this branch is not
                        // numbered 0.
                        counter++;
                        if (progressService.IsCancelling)
                        {
                            return;
                        }
                        Task.Run(delegate
                        {
                            // The lambda captures counter itself, so the name uses its value at
                            // the moment the background task runs.
                            RefineMarker.AddMarker("MarkerResults.Marker" + ((counter==0)?"":("_"+counter))+ ".refined.peltavel", new List<(DateTime, DateTime, string)>
                            {
                                sel
                            }, Path.GetDirectoryName(ProjectService.CurrentProject.SettingsFile));
                        });
                    }
	            }
        }
	}
}
