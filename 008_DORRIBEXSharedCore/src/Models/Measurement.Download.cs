/*
 * Stops and clears measurement markers, merges a downloaded measurement start into the live
 * buffers, and reads user metadata from a stored XML file. DownloadMeasurementStart launches
 * DownloadMeasurementStartAsync on the thread pool. That method waits, flushes device data, reads
 * the current measurement's metadata, builds a separate Measurement from it, and calls
 * MergeTheDownloadedData, either at once when the device is paused or after a further wait. The
 * merge replaces each live buffer with the downloaded history followed by the live points it does
 * not cover, recomputes derived values and announces the rebuilt buffers through events.
 * _downloadCancellationTokenSource doubles as a busy flag: non-null blocks a new download, and the
 * early returns, the catch and the merge's finally set it back to null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using DORRIBEX.Shared.Core.SharedEventArgs;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        #region Markers

        /// <summary>
        /// Ends every active marker whose Name equals the given marker's Name, not only the passed
        /// instance. Each match is marked inactive, given an end time, recalculated through
        /// MarkerCalculation and announced through MarkerStateChanged. All of this happens while
        /// the Markers lock is held, so event handlers run inside that lock. Markers that are
        /// already inactive are left untouched.
        /// </summary>
        public void StopActiveMarker(Marker marker, DateTime stopTime)
        {
            lock (Markers)
            {
                foreach (Marker m in Markers)
                {
                    if (marker.Name.Equals(m.Name) && m.IsActive)
                    {
                        m.IsActive = false;
                        // The end time is stopTime shifted by the phone's time-zone offset and
                        // then labelled with that offset, and both end fields get the same value.
                        // If stopTime is UTC, 10:00 with an offset of +02:00 becomes 12:00+02:00,
                        // the same instant shown in phone-local time.
                        m.EndDateTimeOffset = m.EndDateTimeOffsetHighRes = new DateTimeOffset(
                            (stopTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                            _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset);
                        // Runs after both end fields are set, so the calculation sees the new end
                        // time.
                        PostProcessing.MarkerCalculation.CalculateMarker(m, this, false, true);
                        MarkerStateChanged?.Invoke(this, new MarkerStateChangedEventArgs { Marker = m, StateChangeType = MarkerStateChangedEventArgs.ChangeType.Inactivated });
                    }
                }
            }
        }

        /// <summary>
        /// Empties Markers under its lock and raises ClearedAllMarkersEvent only after the lock is
        /// released, so handlers do not run while it is held. The event fires even when the list
        /// was already empty.
        /// </summary>
        public void ClearMarkers()
        {
            lock (Markers)
            {
                Markers.Clear();

            }

            ClearedAllMarkersEvent?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region DownloadMeasurementStart

        /// <summary>
        /// Starts the download and merge of the measurement start in the background and returns at
        /// once. Nothing is awaited, so callers get no completion or error. Single measurements are
        /// skipped. Inside the task, a non-null _downloadCancellationTokenSource means a download
        /// is still in progress, and the call then does nothing.
        /// </summary>
        public void DownloadMeasurementStart()
        {
            if (IsSingle)
            {
                return;
            }

            try
            {
                Task.Run(async () =>
                {
                    try
                    {
                        if (_downloadCancellationTokenSource == null)
                        {
                            // Creating the source marks the download as running. The async method
                            // and the merge set it back to null when they finish or give up.
                            _downloadCancellationTokenSource = new CancellationTokenSource();

                            await DownloadMeasurementStartAsync().ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged here because the task returned by Task.Run is never
                        // stored or awaited.
                        _log.LogError("WebXiService: DownloadMeasurementStartAsync failed with message ex: {0}", ex.ToString());
                    }
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Works in steps, and any of them can stop the download early: wait, flush, read metadata,
        /// load the downloaded Measurement, then merge. Each early return and the catch reset
        /// _downloadCancellationTokenSource, so a later DownloadMeasurementStart can start over.
        /// Cancelling the token makes a pending wait throw, which lands in the catch below.
        /// </summary>
        private async Task DownloadMeasurementStartAsync()
        {
            try
            {
                // We wait for two logging periods to ensure the successful storage of the measurement data
                _waitForDownload = new SemaphoreSlim(0);
                // Each WaitAsync ends when the semaphore is released or when its timeout passes,
                // whichever comes first. With a logging period of 1 s each timeout is 2000 ms, so
                // the two waits last at most 4000 ms. TotalMilliseconds is cast to int, so
                // fractions of a millisecond are dropped.
                await _waitForDownload.WaitAsync(2 * (int)_webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod.TotalMilliseconds, _downloadCancellationTokenSource.Token).ConfigureAwait(false);
                await _waitForDownload.WaitAsync(2 * (int)_webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod.TotalMilliseconds, _downloadCancellationTokenSource.Token).ConfigureAwait(false);
                // Null shows that no wait is pending any more.
                _waitForDownload = null;

                // We flush the current measurement data before downloading the measurement start
                if (!await _webXi.Master.FlushMeasurementDataAsync(_downloadCancellationTokenSource.Token).ConfigureAwait(true))
                {
                    // A failed flush ends the download without merging, and the null lets a later
                    // call try again.
                    _downloadCancellationTokenSource = null;
                    return;
                }

                // Read meta data from current measurement file
                MeasurementMetadata measurementMetadata = await _webXi.Master.ReadSingleMeasurementDataAsync("/WebXi/Applications/SLM/CurrentMeasurement", _downloadCancellationTokenSource.Token).ConfigureAwait(true);
                // Without metadata there is nothing to build the downloaded Measurement from, so
                // the download ends here.
                if (measurementMetadata == null)
                {
                    _downloadCancellationTokenSource = null;
                    return;
                }

                // Load data from current logging file into meta data
                _downloadedMeasurementStart = new Measurement(Project, measurementMetadata, _downloadCancellationTokenSource.Token, false, true);
                // A load problem recorded in UnexpectedException ends the download before the
                // merge reads this object.
                if (_downloadedMeasurementStart.UnexpectedException != null)
                {
                    _downloadCancellationTokenSource = null;
                    return;
                }

                // The measurement is paused - we can directly merge the downloaded data
                if (_webXi.Master.State == MeasurementState.Paused)
                {
                    // Locking the instance keeps out other code that locks this Measurement while
                    // the buffers are reinitialised and merged. InitiateBuffers runs only on this
                    // paused path, and always before the merge.
                    lock (this)
                    {
                        InitiateBuffers(DateTimeOffset.MinValue);
                        MergeTheDownloadedData();
                    }
                }

                // Wait for next logging period to get anything new that was added after the start of the new measurement and merge it
                else
                {
                    // Setting the flag before waiting lets the check after the waits see whether
                    // MergeTheDownloadedData, which clears it, has already run in the meantime. If
                    // it has, the merge is not repeated.
                    _waitForDownloadDataMerge = true;
                    _waitForDownload = new SemaphoreSlim(0);
                    await _waitForDownload.WaitAsync(2 * (int)_webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod.TotalMilliseconds, _downloadCancellationTokenSource.Token).ConfigureAwait(false);
                    await _waitForDownload.WaitAsync(2 * (int)_webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod.TotalMilliseconds, _downloadCancellationTokenSource.Token).ConfigureAwait(false);
                    _waitForDownload = null;

                    if (_waitForDownloadDataMerge)
                    {
                        lock (this)
                        {
                            MergeTheDownloadedData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError("WebXiService: DownloadMeasurementStartAsync failed with message ex: {0}", ex.ToString());
                // Cancellation also ends here, because a cancelled WaitAsync throws
                // OperationCanceledException.
                _downloadCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Replaces each live buffer with the data loaded from the downloaded measurement's logging
        /// file, then appends the live points recorded after it. Buffer change handlers are
        /// detached during the rebuild and reattached in finally. Listeners receive a Reset first
        /// and one Add per buffer afterwards. Exceptions are swallowed and a cancellation request
        /// returns early; in both cases finally still reattaches the handlers, frees the download
        /// slot and raises FinishedLoadingMeasurementStart.
        /// </summary>
        private void MergeTheDownloadedData(bool isPaused = false)
        {
            try
            {
                try
                {
                    StartedLoadingMeasurementStart?.Invoke(this, EventArgs.Empty);
                    // Clearing the flag here tells DownloadMeasurementStartAsync, which checks it
                    // after its waits, that this merge has run.
                    _waitForDownloadDataMerge = false;


                    #region Get Downloaded Data

                    (
                        Dictionary<ParameterConfiguration, List<DateTime>> timeAxisBuffer,
                        DictionaryWithCollection<ParameterConfiguration, float> downloadedBroadbandBuffer,
                        DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> downloadedSpectrumBuffer,
                        Dictionary<DateTime, int[]> loggedLiveStatisticsCounters,
                        Dictionary<DateTime, int[]> loggedLiveStatisticsCountersCPB,
                        DateTimeOffset lastMeasurementStartTime,
                        TimeSpan lastMeasurementDuration,
                        (long, SignatureCheck, Exception) logFileMetrics) = StorageService.LoadMeasurement(_downloadedMeasurementStart, "logging.peltavel");

                    #endregion

                    #region Merge the downloaded data

                    // Detaching the per-change handlers keeps the many Clear and AddRange calls
                    // below from reaching them one by one. The finally block reattaches them.
                    BroadbandBuffer.DictionaryCollectionChanged -= BroadbandBuffer_DictionaryCollectionChanged;
                    SpectrumBuffer.DictionaryCollectionChanged -= SpectrumBuffer_DictionaryCollectionChanged;
                    // A Reset is raised for both buffers before any rebuild. The Add events raised
                    // later carry each rebuilt collection in full.
                    BroadbandBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)));
                    SpectrumBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)));

                    // The downloaded measurement's post-processing parameters replace the live
                    // ones. The recalculation loop further down walks this list.
                    LivePostProcessingParameters = _downloadedMeasurementStart.LivePostProcessingParameters;

                    // The statistics counters are not keyed by period, so these flags make them
                    // merge only once, on the first time-axis key.
                    bool leqsDone = false;
                    bool cpbDone = false;

                    // One pass per live time-axis key. The key's PeriodTime selects the matching
                    // downloaded time axis and the broadband and spectrum buffers of the same
                    // period.
                    foreach (ParameterConfiguration paramConfig in TimeAxisBuffer.Keys.Where(x => TimeAxisBuffer.Keys.Contains(x)))
                    {
                        // Cancellation returns at once. The finally block still runs, so the
                        // handlers are reattached and the download slot is freed.
                        if (_downloadCancellationTokenSource.IsCancellationRequested)
                        {
                            return;
                        }

                        var periodTime = paramConfig.PeriodTime;
                        int currentAmountOfDataPoints = TimeAxisBuffer[paramConfig].Count;
                        ParameterConfiguration loadedParamType = timeAxisBuffer.Keys.FirstOrDefault(x => x.PeriodTime == periodTime);
                        // This default applies when no overlap is found: all live points but the
                        // last count as covered, so only the newest live point is kept. With 4
                        // live points and none in the download, 3 are skipped and 1 is appended.
                        // With 0 or 1 live points the count is at most 0, and no live point is
                        // kept.
                        int numberOfDuplicatedPoints = currentAmountOfDataPoints - 1;
                        if (loadedParamType != null)
                        {
                            // remove duplicated data from the end of the downloaded data file
                            DateTime duplicate = TimeAxisBuffer[paramConfig].LastOrDefault(x => timeAxisBuffer[loadedParamType].Contains(x));
                            // LastOrDefault returns default(DateTime) when no live timestamp
                            // appears in the download, which leaves the default count from above
                            // in place.
                            if (duplicate != default(DateTime))
                            {
                                // The index just past the last live timestamp that also occurs in
                                // the downloaded axis equals the count of live points already
                                // covered by it. Those points are dropped, and everything after the
                                // overlap is kept. Live [t5,t6,t7] against downloaded [..,t6]
                                // gives 2, so [t7] is appended.
                                numberOfDuplicatedPoints = TimeAxisBuffer[paramConfig].IndexOf(duplicate) + 1;
                            }

                            // The live tail is copied into a list before Clear, because Clear
                            // empties the very list it is read from. A count of zero or less
                            // appends no live frames.
                            List<DateTime> currentFrames = numberOfDuplicatedPoints > 0 ? TimeAxisBuffer[paramConfig].Skip(numberOfDuplicatedPoints).ToList() : null;
                            TimeAxisBuffer[paramConfig].Clear();
                            // Note: timestamps are terminal times
                            TimeAxisBuffer[paramConfig].AddRange(timeAxisBuffer[loadedParamType]);
                            if (currentFrames != null)
                            {
                                TimeAxisBuffer[paramConfig].AddRange(currentFrames);
                            }
                        }

                        // Each broadband buffer of this period is rebuilt like the time axis, from
                        // the first downloaded buffer with the same PeriodTime.
                        foreach (ParameterConfiguration param in BroadbandBuffer.Keys.Where(x => x.PeriodTime == periodTime).ToList())
                        {
                            if (_downloadCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            ParameterConfiguration paramKey = downloadedBroadbandBuffer.Keys.FirstOrDefault(x => x.PeriodTime == param.PeriodTime);
                            if (paramKey != null)
                            {
                                // A buffer can hold fewer points than the time axis, so the skip
                                // count is reduced by the difference. Time axis 5, buffer 4 and 3
                                // duplicates give 3 − (5 − 4) = 2, so 2 values are skipped and 2
                                // are kept. With equal lengths the time-axis count is used
                                // unchanged.
                                int currentNumberOfDuplicatedPoints = currentAmountOfDataPoints == BroadbandBuffer[param].Count ? numberOfDuplicatedPoints : numberOfDuplicatedPoints - (currentAmountOfDataPoints - BroadbandBuffer[param].Count);
                                List<float> currentData = currentNumberOfDuplicatedPoints > 0 ? BroadbandBuffer[param].Skip(currentNumberOfDuplicatedPoints).ToList() : null;
                                BroadbandBuffer[param].Clear();
                                BroadbandBuffer[param].AddRange(downloadedBroadbandBuffer[paramKey]);
                                if (currentData != null)
                                {
                                    BroadbandBuffer[param].AddRange(currentData);
                                }
                            }
                        }

                        if (!leqsDone)
                        {
                            // remove duplicated data from the end of the downloaded data file
                            if (loggedLiveStatisticsCounters.Count > 0)
                            {
                                // Same length adjustment as for the broadband buffers, applied to
                                // the counters dictionary.
                                int currentNumberOfDuplicatedPoints = currentAmountOfDataPoints == LiveStatisticsCounters.Count ? numberOfDuplicatedPoints : numberOfDuplicatedPoints - (currentAmountOfDataPoints - LiveStatisticsCounters.Count);
                                List<KeyValuePair<DateTime, int[]>> currentData = currentNumberOfDuplicatedPoints > 0 ? LiveStatisticsCounters.Skip(currentNumberOfDuplicatedPoints).ToList() : null;
                                LiveStatisticsCounters.Clear();
                                // Note: timestamps are terminal times for LeqT, LeqF, and Lmax
                                LiveStatisticsCounters.AddRange(loggedLiveStatisticsCounters);
                                if (currentData != null && currentData.Count > 0)
                                {
                                    // Leading live entries whose timestamp already exists in the
                                    // downloaded counters are dropped, so the appended part starts
                                    // after keys that are already present.
                                    while (currentData.Count > 0 && LiveStatisticsCounters.ContainsKey(currentData[0].Key))
                                    {
                                        currentData.RemoveAt(0);
                                    }

                                    if (currentData.Count > 0)
                                    {
                                        LiveStatisticsCounters.AddRange(currentData);
                                    }
                                }
                            }

                            leqsDone = true;
                        }

                        if (!cpbDone)
                        {
                            // remove duplicated data from the end of the downloaded data file
                            if (loggedLiveStatisticsCountersCPB.Count > 0)
                            {
                                int currentNumberOfDuplicatedPoints = currentAmountOfDataPoints == LiveStatisticsCountersCPB.Count ? numberOfDuplicatedPoints : numberOfDuplicatedPoints - (currentAmountOfDataPoints - LiveStatisticsCountersCPB.Count);
                                List<KeyValuePair<DateTime, int[]>> currentData = currentNumberOfDuplicatedPoints > 0 ? LiveStatisticsCountersCPB.Skip(currentNumberOfDuplicatedPoints).ToList() : null;
                                LiveStatisticsCountersCPB.Clear();
                                // Note: timestamps are terminal times for LeqF
                                LiveStatisticsCountersCPB.AddRange(loggedLiveStatisticsCountersCPB);
                                if (currentData != null && currentData.Count > 0)
                                {
                                    // Same trimming of repeated leading keys as for
                                    // LiveStatisticsCounters above.
                                    while (currentData.Count > 0 && LiveStatisticsCountersCPB.ContainsKey(currentData[0].Key))
                                    {
                                        currentData.RemoveAt(0);
                                    }

                                    if (currentData.Count > 0)
                                    {
                                        LiveStatisticsCountersCPB.AddRange(currentData);
                                    }
                                }
                            }

                            cpbDone = true;
                        }

                        // Runs only for the Enviro application, and only when a LAFTeq_G1 buffer
                        // with PeriodTime 1000 and a LCFTeq_G1 buffer with PeriodTime 125 both
                        // exist. It rebuilds the tail of the period-125 buffer from the
                        // period-1000 values that follow the downloaded ones. Those values are fed
                        // through the first lAFTeqFunctions entry, which is reset first.
                        if (BroadbandBuffer.Any(x => x.Key.PeriodTime == 1000 && x.Key.ParameterName == "LAFTeq_G1") && BroadbandBuffer.Any(x => x.Key.PeriodTime == 125 && x.Key.ParameterName == "LCFTeq_G1") && _appDetails.BkApplication == BkApplication.Enviro)
                        {
                            lAFTeqFunctions.FirstOrDefault().Reset();
                            ObservableCollection<float> tempCollectionTeq1000 = BroadbandBuffer.FirstOrDefault(x => x.Key.PeriodTime == 1000 && x.Key.ParameterName == "LAFTeq_G1").Value;
                            ObservableCollection<float> tempCollectionTeq125 = BroadbandBuffer.FirstOrDefault(x => x.Key.PeriodTime == 125 && x.Key.ParameterName == "LCFTeq_G1").Value;

                            // Number of downloaded period-1000 values. The merged values past this
                            // index are the live ones to feed in.
                            int teq1000NumberOfTeq125s = downloadedBroadbandBuffer.FirstOrDefault(x => x.Key.PeriodTime == 1000 && x.Key.ParameterName == "LAFTeq_G1").Value.Count();
                            int calcMissingEntries = tempCollectionTeq1000.Count() - teq1000NumberOfTeq125s;
                            // byValues is the remainder of the downloaded count divided by 5, and
                            // those last downloaded values are re-added first. Example: 12
                            // downloaded and 15 merged values give calcMissingEntries 3 and
                            // byValues 2. Values 10 and 11 are re-added, the last 5 period-125
                            // entries are removed, and values 12 to 14 are each added with their
                            // result appended five times.
                            int byValues = (teq1000NumberOfTeq125s % 5);
                            for (int i = 0; i < byValues; i++)
                            {
                                lAFTeqFunctions.FirstOrDefault().Add(tempCollectionTeq1000[teq1000NumberOfTeq125s - byValues + i], 1d);
                            }

                            // Remove all redundant calculations, that are to be recalculated
                            for (int i = 0; i < calcMissingEntries + byValues; i++)
                            {
                                // The count check stops the removal if the buffer empties before
                                // calcMissingEntries + byValues entries are gone.
                                if (tempCollectionTeq125.Count() > 0)
                                {
                                    tempCollectionTeq125.RemoveAt(tempCollectionTeq125.Count() - 1);
                                }
                            }

                            // Add new ranges of Teq125s
                            if (calcMissingEntries > 0)
                            {
                                for (int i = 0; i < calcMissingEntries; i++)
                                {
                                    lAFTeqFunctions.FirstOrDefault().Add(tempCollectionTeq1000[teq1000NumberOfTeq125s + i], 1d);
                                    float tempResult = lAFTeqFunctions.FirstOrDefault().Result();
                                    // A float.MinValue result is treated as no result, and nothing
                                    // is appended for that input.
                                    if (tempResult != float.MinValue)
                                    {
                                        for (int j = 0; j < 5; j++)
                                        {
                                            tempCollectionTeq125.Add(tempResult);
                                        }
                                    }
                                }
                            }
                        }

                        // Computes live post-processing values for each index that the parameter's
                        // buffer lacks compared with this time axis. A parameter with no broadband
                        // buffer of its name starts at index 0. One with 10 values against a
                        // 12-point time axis computes indices 10 and 11. Each index is computed
                        // once per device enumerated from _webXi.
                        foreach (PostProcessingParameter param in LivePostProcessingParameters)
                        {
                            ParameterConfiguration paramKey = BroadbandBuffer.Keys.FirstOrDefault(x => x.ParameterName == param.Name);
                            int currentAmountOfParameters = paramKey == null ? 0 : BroadbandBuffer[paramKey].Count;

                            for (int index = currentAmountOfParameters; index < TimeAxisBuffer[paramConfig].Count; index++)
                            {
                                if (_downloadCancellationTokenSource.IsCancellationRequested)
                                {
                                    return;
                                }

                                // All connected devices
                                foreach (var dev in _webXi)
                                {
                                    CalculateLivePostProcessingParameter(param, dev.DORRIBEXDeviceInformation.SerialNumberWithType, index);
                                }
                            }
                        }

                        foreach (ParameterConfiguration param in BroadbandBuffer.Keys.Where(x => x.PeriodTime == periodTime).ToList())
                        {
                            if (_downloadCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            // Each rebuilt buffer is announced as one Add of the whole collection
                            // at index 0, following the Reset sent before the rebuild.
                            BroadbandBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, BroadbandBuffer[param], 0), param));
                        }

                        // Spectrum
                        foreach (ParameterConfiguration param in SpectrumBuffer.Keys.Where(x => x.PeriodTime == periodTime).ToList())
                        {
                            if (_downloadCancellationTokenSource.IsCancellationRequested)
                            {
                                return;
                            }

                            // Spectrum buffers follow the broadband rule: downloaded spectra
                            // first, then the live spectra past the adjusted skip count. The Add
                            // event below is raised even when no downloaded spectrum buffer of
                            // this period exists.
                            ParameterConfiguration paramKey = downloadedSpectrumBuffer.Keys.FirstOrDefault(x => x.PeriodTime == param.PeriodTime);
                            if (paramKey != null)
                            {
                                int currentNumberOfDuplicatedPoints = currentAmountOfDataPoints == SpectrumBuffer[param].Count ? numberOfDuplicatedPoints : numberOfDuplicatedPoints - (currentAmountOfDataPoints - SpectrumBuffer[param].Count);
                                List<CPBSpectrum> currentData = currentNumberOfDuplicatedPoints > 0 ? SpectrumBuffer[param].Skip(currentNumberOfDuplicatedPoints).ToList() : null;
                                SpectrumBuffer[param].Clear();
                                SpectrumBuffer[param].AddRange(downloadedSpectrumBuffer[paramKey]);
                                if (currentData != null)
                                {
                                    SpectrumBuffer[param].AddRange(currentData);
                                }
                            }

                            SpectrumBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, SpectrumBuffer[param], 0), param));
                        }
                    }

                    // Buffers whose key is not a time-axis key were not visited above but still
                    // got the Reset, so they are announced here too.
                    foreach (ParameterConfiguration paramConfig in BroadbandBuffer.Keys.Where(x => !TimeAxisBuffer.Keys.Contains(x)).ToList())
                    {
                        BroadbandBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, BroadbandBuffer[paramConfig], 0), paramConfig));
                    }

                    foreach (ParameterConfiguration paramConfig in SpectrumBuffer.Keys.Where(x => !TimeAxisBuffer.Keys.Contains(x)).ToList())
                    {
                        SpectrumBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, SpectrumBuffer[paramConfig], 0), paramConfig));
                    }

                    #endregion
                }
                catch
                {
                }
            }
            finally
            {
                // Removing before adding leaves exactly one subscription per handler, whether or
                // not the merge got as far as detaching them.
                BroadbandBuffer.DictionaryCollectionChanged -= BroadbandBuffer_DictionaryCollectionChanged;
                BroadbandBuffer.DictionaryCollectionChanged += BroadbandBuffer_DictionaryCollectionChanged;
                SpectrumBuffer.DictionaryCollectionChanged -= SpectrumBuffer_DictionaryCollectionChanged;
                SpectrumBuffer.DictionaryCollectionChanged += SpectrumBuffer_DictionaryCollectionChanged;
                // Setting this to null lets DownloadMeasurementStart begin a new download. The
                // async part also sets it to null when it returns or fails before this merge.
                _downloadCancellationTokenSource = null;
                // Raised on each exit from the merge, including cancellation and swallowed errors.
                FinishedLoadingMeasurementStart?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        #region MetaData

        /// <summary>
        /// Returns name-to-value pairs read from the measurement's metadata.xml. The dictionary
        /// comes back empty when the file is missing, when LoadXMLFile gives null, or when
        /// MetadataSetup/MetadataAll is not "1". Up to 20 entries are read. Each needs its own
        /// visibility node set to "1", a non-empty name and a non-empty value. A name already in
        /// the dictionary is skipped, so the first entry with a given name wins.
        /// </summary>
        public Dictionary<string, string> ReadMetadata()
        {
            Dictionary<string, string> metadata = new Dictionary<string, string>();

            string metadataPath = System.IO.Path.Combine(MeasurementFolder, "MeasurementFiles/metadata.xml");
            if (!File.Exists(metadataPath))
            {
                return metadata;
            }

            XmlDocument document = LoadXMLFile(metadataPath);

            // FirstChild.Value reads the element's text. The null-conditional chain turns a null
            // document or a missing node into null, which fails the "1" test.
            string isMetadataUsed = document?.SelectSingleNode("MetadataSetup/MetadataAll")?.FirstChild?.Value;

            if (isMetadataUsed != "1")
            {
                return metadata;
            }

            // The three arrays are parallel: index 0 holds the node names for entry 1, and so on
            // up to index 19 for entry 20.
            string[] metdataNames = {
                    "Metadata1Name", "Metadata2Name", "Metadata3Name", "Metadata4Name", "Metadata5Name", "Metadata6Name", "Metadata7Name", "Metadata8Name", "Metadata9Name", "Metadata10Name",
                    "Metadata11Name", "Metadata12Name", "Metadata13Name", "Metadata14Name", "Metadata15Name", "Metadata16Name", "Metadata17Name", "Metadata18Name", "Metadata19Name", "Metadata20Name" };

            string[] metadataTypes = {
                    "Metadata1Type", "Metadata2Type", "Metadata3Type", "Metadata4Type", "Metadata5Type", "Metadata6Type", "Metadata7Type", "Metadata8Type", "Metadata9Type", "Metadata10Type",
                    "Metadata11Type", "Metadata12Type", "Metadata13Type", "Metadata14Type", "Metadata15Type", "Metadata16Type", "Metadata17Type", "Metadata18Type", "Metadata19Type", "Metadata20Type" };

            string[] metadataVisibilities = {
                    "Metadata1Metadata", "Metadata2Metadata", "Metadata3Metadata", "Metadata4Metadata", "Metadata5Metadata", "Metadata6Metadata", "Metadata7Metadata", "Metadata8Metadata", "Metadata9Metadata", "Metadata10Metadata",
                    "Metadata11Metadata", "Metadata12Metadata", "Metadata13Metadata", "Metadata14Metadata", "Metadata15Metadata", "Metadata16Metadata", "Metadata17Metadata", "Metadata18Metadata", "Metadata19Metadata", "Metadata20Metadata" };

            for (int counter = 0; counter < metdataNames.Length; counter++)
            {
                try
                {
                    // i is the one-based entry number, used to build node names directly.
                    int i = counter + 1;
                    string nodeContent = document?.SelectSingleNode($"MetadataSetup/{metdataNames[counter]}")?.FirstChild?.Value;
                    string nodeTypeContent = document?.SelectSingleNode($"MetadataSetup/{metadataTypes[counter]}")?.FirstChild?.Value;
                    string currentMetadataType = string.Empty;
                    // The type code picks the suffix of the value node: 0 Text, 1 Picklist, 2
                    // Number. Entry 4 of type 2 reads MetadataSetup/Metadata4Number. An unknown or
                    // missing code leaves the suffix empty, so Metadata4 is read.
                    switch (nodeTypeContent)
                    {
                        case "0":
                            currentMetadataType = "Text";
                            break;
                        case "1":
                            currentMetadataType = "Picklist";
                            break;
                        case "2":
                            currentMetadataType = "Number";
                            break;
                        default:
                            currentMetadataType = string.Empty;
                            break;
                    }
                    string nodeValue = string.Empty;
                    // For a picklist, the value node holds a zero-based index and the entries are
                    // numbered from 1, so Metadata3Picklist containing 2 selects
                    // Metadata3PicklistEntry3. A missing or non-numeric index makes int.Parse
                    // throw, and the catch below skips just that entry.
                    if (nodeTypeContent == "1")
                    {
                        int picklistIndex = int.Parse(document?.SelectSingleNode($"MetadataSetup/Metadata{i}{currentMetadataType}")?.FirstChild?.Value);
                        nodeValue = document?.SelectSingleNode($"MetadataSetup/Metadata{i}{currentMetadataType}Entry{picklistIndex + 1}")?.FirstChild?.Value;
                    }
                    else
                    {
                        nodeValue = document?.SelectSingleNode($"MetadataSetup/Metadata{i}{currentMetadataType}")?.FirstChild?.Value;
                    }
                    // The same variable now holds this entry's own visibility flag. The file-wide
                    // check has already passed.
                    isMetadataUsed = document?.SelectSingleNode($"MetadataSetup/{metadataVisibilities[counter]}")?.FirstChild?.Value;
                    if (isMetadataUsed == "1" && !string.IsNullOrEmpty(nodeContent) && !metadata.Keys.Contains(nodeContent) && !string.IsNullOrEmpty(nodeValue))
                    {
                        metadata.Add(nodeContent, nodeValue);
                    }
                }
                catch
                {
                }

            }
            return metadata;
        }

        #endregion
    }
}
