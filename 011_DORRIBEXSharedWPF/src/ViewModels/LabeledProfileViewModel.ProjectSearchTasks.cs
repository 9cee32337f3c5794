/*
 * Runs two searches over the selected measurements that have PELTAVEL data: one for FFT tones and
 * one for impulsive events. For each measurement, both read the base period, start time and length
 * from the storage file. They then page through the data in requests of up to 10000 base periods
 * and pass each time stamp to a per-slice test method. Each search first resets the view model's
 * result lists and the plot's search selections. Progress is reported per sample, cancelling
 * releases the given semaphore, and the progress dialog is closed when the search ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class LabeledProfileViewModel : BaseProfileViewModel
    {
        /// <summary>
        /// Task to search the whole current project with one period length for FFT Tones
        /// </summary>
        /// <param name="progressService">Reference to the shown progressService</param>
        public async Task ProfileFFTToneSearchTask(IProgressService progressService, SemaphoreSlim cancelSemaphore)
        {
            await Task.Run(() =>
            {
                // The tone search starts from empty results, so selections and tones left from an
                // earlier run never mix into this one.
                FFTToneSelections = new List<(DateTime, DateTime, string, Measurement)>();
                _tonesOverTime = new Dictionary<DateTime, (int, List<FFTToneData>)>();
                _audibilities = new List<double>();
                _uncertainties = new List<double>();
                _tonesOverTime = new Dictionary<DateTime, (int, List<FFTToneData>)>();
                // Selections drawn on the plot by an earlier profile search are cleared so that
                // only this run's results are shown.
                PlotModel.RemoveAllProfileSearchSelections();
                // Only measurements with a PELTAVEL file are searched, in start order, so selections
                // are added in time order.
                var sortedBy = ProjectService.SelectedMeasurements.Where(i => i.HasPeltavel).OrderBy(k => k.StartDateTimeOffset);
                bool storageLoadCancelled = false;
                try
                {
                    foreach (var measurement in sortedBy)
                    {
                        progressService.NoOfTasks = sortedBy.Count();
                        var path = PELTAVELStorageService.NormalizePath(measurement.MeasurementFolder);
                        var filePath = Path.Combine(path, "MeasurementFiles");
                        if (!Directory.Exists(filePath)) return;
                        var files = Directory.GetFiles(filePath);
                        var peltavelFiles = files.Where(i => i.EndsWith("." + PeltavelArabica.DefaultExtension));
                        // If the folder has no file with the default extension, the fast extension
                        // is tried instead.
                        if (peltavelFiles == null || peltavelFiles.Count() == 0) peltavelFiles = files.Where(i => i.EndsWith("." + PeltavelArabica.DefaultFastExtension));
                        // A measurement with neither kind of file is skipped, and the search moves
                        // on to the next measurement.
                        if (peltavelFiles == null || peltavelFiles.Count() == 0) continue;

                        //Get BasePeriod from Storage
                        BKTimeSpan basePeriod = new BKTimeSpan();
                        DateTime endTime = new DateTime();
                        long length = 0;
                        using (var storage = Storage.Open(peltavelFiles.FirstOrDefault(), StreamMode.RandomRead))
                        {
                            // The base period comes from the first sequence whose name contains
                            // LoggingPeriodTime or equals ElapsedTime. If no sequence matches,
                            // First throws. The exception leaves Task.Run and reaches the awaiting
                            // caller after the finally block.
                            var seq = storage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime")) as Sequence<BKTimeSpan>;
                            // Without an initial value in the index mapping, the base period is
                            // unknown and no ranges can be built, so the storage is rejected as
                            // corrupt.
                            if (!seq.IndexMapping.InitialValue.HasValue)
                            {
                                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
                            }
                            basePeriod = new BKTimeSpan(seq.IndexMapping.InitialValue.Value.Ticks);
                            // endTime holds the table's StartTime. RangeEnd below is set one base
                            // period before it, so the first chunk starts exactly at the table
                            // start.
                            endTime = storage.FirstTable.StartTime.DateTime.DateTime;
                            length = storage.FirstTable.Length;
                        }
                        // The measurement storage service is resolved from the MvvmCross IoC
                        // container for each measurement. It fills request.Data for the requested
                        // range.
                        var storageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();
                        long idx = 0;
                        DataRequest request = new DataRequest()
                        {
                            RangeEnd = endTime.AddSeconds(-basePeriod.TotalSeconds),
                            MinNoOfPoints = int.MaxValue,
                            Measurements = new List<Measurement> { measurement },
                            LoggedData = LoggedData.AuralizationFile,
                            LoadedRangeEnd = endTime - basePeriod.TimeSpan,
                            GetWeatherData = false,
                        };
                        bool cancelLoading = false;
                        DateTime analysisStartTime = DateTime.MinValue;
                        // idx counts processed samples across all chunks of this measurement. The
                        // loop stops once length samples are processed or a load returns no data.
                        while (idx < length)
                        {
                            // Each chunk starts one base period after the previous chunk's end and
                            // spans 9999 more periods, so chunks meet without overlap. Example:
                            // with a 1 s base period and a table starting at 10:00:00, the first
                            // chunk covers 10:00:00 to 12:46:39 and the next starts at 12:46:40.
                            request.RangeStart = request.RangeEnd.AddSeconds(basePeriod.TotalSeconds);
                            request.RangeEnd = request.RangeStart.AddSeconds(basePeriod.TotalSeconds * 9999);

                            // The span is widened to at least one second, which happens when 9999
                            // base periods are shorter than that.
                            if (request.RangeEnd - request.RangeStart < TimeSpan.FromSeconds(1))
                                request.RangeEnd = request.RangeStart.AddSeconds(1);
                            request.LoadedRangeEnd = request.RangeEnd;
                            request.LoadedRangeStart = request.RangeStart;
                            storageService!.LoadRequestedData(out storageLoadCancelled, request);
                            if (request.Data.Count == 0)
                                break;
                            // The request names a single measurement, so only its data set, the
                            // first entry, is used.
                            var loadedData = request.Data[0];
                            var timeBuffer = loadedData.TimeAxisBuffer;
                            var broadbandBuffer = loadedData.BroadbandBuffer;
                            var spectrumBuffer = loadedData.SpectrumBuffer;
                            var indexMap = loadedData.IndexMap;
                            var maxPeriodFromCatch = "";
                            var indCnt = 0;
                            var timeIndCnt = false;
                            // The time stamps of the first key in the time buffer drive the loop.
                            // indCnt + loadedData.Offset turns the index within the chunk into an
                            // index within the file.
                            foreach (var time in timeBuffer[timeBuffer.Keys.First()])
                            {
                                var elapsed = PELTAVELStorageService.GetElapsedAtIndex(indCnt + loadedData.Offset, indexMap.FilePath);
                                var timeIndPlus1 = PELTAVELStorageService.GetTimeFromIndex(indCnt + loadedData.Offset + 1, indexMap.FilePath);
                                var currentElapsed = (indCnt + loadedData.Offset < indexMap.Length - 1) ? timeIndPlus1 : time + elapsed.TimeSpan;
                                // A slice lasts the chosen sliced-search duration when sliced
                                // search is on; otherwise it lasts one base period of the index
                                // map.
                                var searchIncrement = PlotService.SlicedSearchSelected ? TimeSpan.FromSeconds(PlotService.SlicedSearchDuration) : loadedData.IndexMap.BasePeriodTime.TimeSpan;
                                // A sliced duration that is not a whole number of base periods is
                                // rounded up to the next multiple. Example: 10 s slices with a 3 s
                                // base period leave 10 % 3 = 1, so the increment becomes 10 + (3 −
                                // 1) = 12 s.
                                if (PlotService.SlicedSearchSelected && PlotService.SlicedSearchDuration % (loadedData.IndexMap.BasePeriodTime.TimeSpan.TotalSeconds)>0)
                                {
                                    searchIncrement += loadedData.IndexMap.BasePeriodTime.TimeSpan.Subtract(TimeSpan.FromSeconds(PlotService.SlicedSearchDuration % loadedData.IndexMap.BasePeriodTime.TimeSpan.TotalSeconds));
                                }
                                // In sliced mode, this branch handles a sample whose elapsed time
                                // differs from the base period.
                                if (PlotService.SlicedSearchSelected && loadedData.IndexMap.BasePeriodTime.TimeSpan != elapsed.TimeSpan)
                                {
                                    // The sample falls inside the slice that is still open. Any
                                    // selection starting at or after analysisStartTime is taken
                                    // back, on the plot and in the list, and its tone entry is
                                    // removed. The slice is then tested again with the increment
                                    // cut to end at time + elapsed.
                                    if (time < analysisStartTime + searchIncrement)
                                    {
                                        if (FFTToneSelections.Any(s => s.Item1 >= analysisStartTime))
                                        {
                                            // Plot changes are made on the main thread. The list
                                            // entry is removed afterwards on this worker thread.
                                            InvokeOnMainThread(() => PlotModel.RemoveLastProfileSearchSelections(), true);

                                            FFTToneSelections.Remove(FFTToneSelections.Last());
                                        }

                                        if (_tonesOverTime.Any(t => t.Key == analysisStartTime))
                                        {
                                            _tonesOverTime.Remove(analysisStartTime);
                                        }
                                        searchIncrement = (time + elapsed.TimeSpan - analysisStartTime);
                                        // analysisStartTime and cancelLoading are passed by ref,
                                        // so TestFFTTonality can move the slice start for the
                                        // samples that follow. The bool argument is true only for
                                        // the last sample of the measurement.
                                        TestFFTTonality(loadedData, analysisStartTime, searchIncrement, idx == length - 1, FFTToneSelections, ref cancelLoading, ref analysisStartTime, ref maxPeriodFromCatch, true);
                                    }
                                    else
                                    {
                                        // Outside the open slice, this one sample is tested with
                                        // its own elapsed time as the increment. The flag then
                                        // resets the slice start afterwards.
                                        searchIncrement = elapsed.TimeSpan;
                                        timeIndCnt = true;
                                    }
                                }
                                // A slice is tested once the current time stamp reaches its end.
                                if (time >= analysisStartTime + searchIncrement)
                                    TestFFTTonality(loadedData, time, searchIncrement, idx == length - 1, FFTToneSelections, ref cancelLoading, ref analysisStartTime, ref maxPeriodFromCatch, true);
                                if (timeIndCnt)
                                {
                                    // Setting the start back to DateTime.MinValue means the next
                                    // sample is always past MinValue + increment, so that sample
                                    // opens a new slice.
                                    analysisStartTime = DateTime.MinValue;
                                    timeIndCnt = false;
                                }
                                idx++;
                                indCnt++;
                                // Progress is computed in long integer arithmetic. Example: 250 of
                                // 1000 samples reports 100 * 250 / 1000 = 25.
                                progressService.Report((int)(100 * idx / length), ProgressDialogType.ScaleInformation);
                                if (progressService.IsCancelling)
                                {
                                    // Releasing cancelSemaphore before returning signals whoever
                                    // waits on it that the cancel is done. The outer finally still
                                    // closes the dialog.
                                    cancelSemaphore.Release();
                                    return;
                                }
                            }
                        }
                        progressService.NoOfCompletedTasks++;
                    }
                }
                finally
                {
                    // Closing is started on another task and not awaited, so this search task does
                    // not wait for the dialog.
                    Task.Run(() => progressService.Close());
                }
            });
        }

        /// <summary>
        /// Task to search the whole current project for impulsive events
        /// </summary>
        /// <param name="progressService">Reference to the shown progressService</param>
        public async Task ProfileImpulsivityTask(IProgressService progressService, SemaphoreSlim cancelSemaphore)
        {
            await Task.Run(() =>
            {
                // The impulse search state is reset: selections, the impulsiveness value, the
                // status flags and the remembered request.
                ImpulseSelections = new List<(DateTime, DateTime, string, Measurement)>();
                _impulsiveness = 0;
                _impulseSearchStatus = _impulseSearchStatusRed = false;
                _oldImpulseRequest = null;
                PlotModel.RemoveAllProfileSearchSelections();
                // Unlike the tone search, measurements are taken in selection order, without
                // sorting by start time.
                var sortedBy = ProjectService.SelectedMeasurements.Where(i => i.HasPeltavel);
                bool storageLoadCancelled = false;
                try
                {
                    foreach (var measurement in sortedBy)
                    {
                        progressService.NoOfTasks = sortedBy.Count();
                        var path = PELTAVELStorageService.NormalizePath(measurement.MeasurementFolder);
                        var filePath = Path.Combine(path, "MeasurementFiles");
                        if (!Directory.Exists(filePath)) return;
                        var files = Directory.GetFiles(filePath);
                        var peltavelFiles = files.Where(i => i.EndsWith("." + PeltavelArabica.DefaultExtension));
                        if (peltavelFiles == null || peltavelFiles.Count() == 0) peltavelFiles = files.Where(i => i.EndsWith("." + PeltavelArabica.DefaultFastExtension));

                        // With ShowFastData set, the fast-extension file supplies the search base
                        // period. Otherwise the default file, or the fast file as a fallback,
                        // supplies it.
                        var peltavelString = ProjectService.CurrentProject.ShowFastData ? files.FirstOrDefault(f => f.EndsWith("." + PeltavelArabica.DefaultFastExtension)) : peltavelFiles.FirstOrDefault();
                        if (string.IsNullOrEmpty(peltavelString)) continue;

                        BKTimeSpan searchBasePeriod = new BKTimeSpan();
                        BKTimeSpan basePeriod = new BKTimeSpan();
                        DateTime endTime = default(DateTime);
                        long length = 0;
                        //Get BasePeriod from Storage
                        using (var storage = Storage.Open(peltavelString, StreamMode.RandomRead))
                        {
                            var seq = storage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime")) as Sequence<BKTimeSpan>;
                            if (!seq.IndexMapping.InitialValue.HasValue)
                            {
                                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
                            }
                            // searchBasePeriod is used only as the slice length when sliced
                            // impulsivity search is off.
                            searchBasePeriod = new BKTimeSpan(seq.IndexMapping.InitialValue.Value.Ticks);
                        }
                        // Paging always uses a default-extension file. A measurement that has only
                        // fast files is skipped here.
                        peltavelFiles = files.Where(i => i.EndsWith("." + PeltavelArabica.DefaultExtension));
                        if (peltavelFiles == null || peltavelFiles.Count() == 0) continue;

                        using (var storage = Storage.Open(peltavelFiles.FirstOrDefault(), StreamMode.RandomRead))
                        {
                            var seq2 = storage.FirstTable.Sequences.First(s => s.Name.Contains("LoggingPeriodTime") || s.Name.Equals("ElapsedTime")) as Sequence<BKTimeSpan>;
                            if (!seq2.IndexMapping.InitialValue.HasValue)
                            {
                                throw new ArgumentException("This storage is corrupt - Indexmapping misses InitialValue");
                            }
                            // basePeriod, the start time and the length come from the default file
                            // and drive the ranges and the sample count.
                            basePeriod = new BKTimeSpan(seq2.IndexMapping.InitialValue.Value.Ticks);
                            endTime = storage.FirstTable.StartTime.DateTime.DateTime;
                            length = storage.FirstTable.Length;
                        }

                        var storageService = Mvx.IoCProvider.Resolve<IMeasurementStorageService>();
                        // StorageCachingInProgress stays true while this measurement is paged. The
                        // inner finally clears it on a normal end, a cancel return or an
                        // exception.
                        PELTAVELStorageService.StorageCachingInProgress = true;
                        try
                        {
                            long idx = 0;
                            DateTime analysisStartTime = DateTime.MinValue;
                            DateTime analysisEndTime = DateTime.MinValue;
                            float impulsiveness = 0;
                            bool replaceImpulse = true;
                            // Starting one base period before the table start makes the first
                            // computed RangeStart equal the table start.
                            DateTime currentRangeEnd = endTime.AddTicks(-basePeriod.TimeSpan.Ticks);
                            while (idx < length)
                            {
                                // A fresh request is built for each chunk, starting from the end
                                // of the previous chunk.
                                DataRequest request = new DataRequest()
                                {
                                    RangeEnd = currentRangeEnd,
                                    MinNoOfPoints = int.MaxValue,
                                    Measurements = new List<Measurement> { measurement },
                                    LoggedData = LoggedData.Impulse,
                                    LoadedRangeEnd = endTime - basePeriod.TimeSpan,
                                    GetWeatherData = false,
                                };

                                request.RangeStart = request.RangeEnd.AddTicks(basePeriod.TimeSpan.Ticks);
                                request.RangeEnd = request.RangeStart.AddTicks(basePeriod.TimeSpan.Ticks * 9999);
                                // After the first chunk, and unless sliced search is on, the chunk
                                // starts one second earlier so it overlaps the previous one.
                                // analysisEndTime is moved back to the last analysis start so
                                // those samples can be tested again. idx is lowered by the number
                                // of base periods in one second. Example: with a 125 ms base
                                // period, 10,000,000 / 1,250,000 = 8 samples.
                                if (!PlotService.SlicedImpulsivitySearchSelected && idx > 0)
                                {
                                    request.RangeStart -= TimeSpan.FromSeconds(1);
                                    analysisEndTime = analysisStartTime;
                                    idx -= TimeSpan.FromSeconds(1).Ticks / basePeriod.TimeSpan.Ticks;
                                }
                                // As in the tone search, a chunk is widened to at least one
                                // second.
                                if (request.RangeEnd - request.RangeStart < TimeSpan.FromSeconds(1))
                                    request.RangeEnd = request.RangeStart.AddSeconds(1);
                                request.LoadedRangeEnd = request.RangeEnd;
                                request.LoadedRangeStart = request.RangeStart;
                                storageService!.LoadRequestedData(out storageLoadCancelled, request);

                                // The end of this chunk is kept, so the next request starts one
                                // base period after it.
                                currentRangeEnd = request.RangeEnd;
                                if (request.Data.Count == 0)
                                {
                                    break;
                                }
                                var loadedData = request.Data[0];
                                var timeBuffer = loadedData.TimeAxisBuffer;
                                var broadbandBuffer = loadedData.BroadbandBuffer;
                                var spectrumBuffer = loadedData.SpectrumBuffer;
                                var indexMap = loadedData.IndexMap;
                                var indCnt = 0;
                                foreach (var time in timeBuffer[timeBuffer.Keys.First()])
                                {
                                    var elapsed = PELTAVELStorageService.GetElapsedAtIndex(indCnt + loadedData.Offset, indexMap.FilePath);
                                    var timeIndPlus1 = PELTAVELStorageService.GetTimeFromIndex(indCnt + loadedData.Offset + 1, indexMap.FilePath);
                                    var currentElapsed = (indCnt + loadedData.Offset < indexMap.Length - 1) ? timeIndPlus1 : time + elapsed.TimeSpan;
                                    var searchIncrement = PlotService.SlicedImpulsivitySearchSelected ? TimeSpan.FromSeconds(PlotService.SlicedImpulsivitySearchDuration) : searchBasePeriod.TimeSpan;
                                    // A sample is tested only once it reaches analysisEndTime.
                                    // TestFastImpulsivity moves that bound through its ref
                                    // parameter, so samples inside a finished slice are skipped.
                                    if (time >= analysisEndTime)
                                        TestFastImpulsivity(
                                            request,
                                            time,
                                            searchIncrement,
                                            time + searchIncrement + basePeriod.TimeSpan >= measurement.EndDateTimeOffset.DateTime && currentRangeEnd + basePeriod.TimeSpan >= measurement.EndDateTimeOffset.DateTime,
                                            ImpulseSelections,
                                            ref analysisStartTime,
                                            ref analysisEndTime,
                                            ref impulsiveness,
                                            ref replaceImpulse
                                            );
                                    // Progress is computed from idx. Because idx is lowered on
                                    // each overlap, the percentage can briefly step back at chunk
                                    // edges.
                                    progressService.Report((int)((100 * idx) / length), ProgressDialogType.ScaleInformation);
                                    if (progressService.IsCancelling)
                                    {
                                        cancelSemaphore.Release();
                                        return;
                                    }
                                    indCnt++;
                                    idx++;
                                }
                            }
                            progressService.NoOfCompletedTasks++;
                        }
                        finally
                        {
                            PELTAVELStorageService.StorageCachingInProgress = false;
                        }
                    }
                }
                finally
                {
                    // Closing runs once after all measurements, so the dialog stays open until
                    // the whole search has finished, returned, thrown or been cancelled.
                    Task.Run(() => progressService.Close());
                }
            });
        }
    }
}
