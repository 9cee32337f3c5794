/*
 * Turns each streamed WebXi sequence sample into broadband values, CPB spectra, status messages,
 * audio data or FFT packets, and also stores and reads instrument passwords. OnDataEvent receives
 * events wrapped by DataEventObservable, chooses a branch from the sequence name and raises
 * OnParameterValue. Statistics sequences go to HandleStatistics and HandleStatisticsCPB, which
 * pair statistics samples with logging ticks through the shared _lastTimeOffset fields and emit LN
 * results once both sides reach the same time. Vectors of ulong are treated as time data and go to
 * UpdateMeasurementTimes before any of that. The password methods look up an instrument ID through
 * the ping service, read a protected value under the ID plus "_pw2", and move any older encoded
 * value to that form when it is read.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Exceptions;
using MvvmCross.IoC;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;


namespace DORRIBEX.Shared.Core.Services.WebXi
{
    public partial class WebXiServiceClient : MvxNotifyPropertyChanged, IWebxiServiceClient, INotifyPropertyChanged
    {
        /// <summary>
        /// Collects broadband statistics samples and publishes the LN values and the standard
        /// deviation once a statistics sample and a logging tick with the same time have both
        /// arrived. With statData true the call is a statistics sample; with statData false it is
        /// only a logging tick carrying its timestamp, and shortData and sequence are then not
        /// read.
        /// </summary>
        private void HandleStatistics(
            bool statData,
            DateTimeOffset timeOffset,
            IVector<short> shortData,
            WebXiSequence sequence)
        {
            // The statistics object is created lazily on the first call of either kind, and the
            // tick time starts at MinValue so nothing is emitted before a real tick is seen.
            if (_statistics == null)
            {
                _statistics = new Statistics(DORRIBEXConfiguration.Percentiles, _sensitivity)
                {
                    StatBase = DORRIBEXConfiguration.StatBaseBB
                };
                _lastTimeOffset = DateTimeOffset.MinValue;
            }

            if (!statData)
            {
                // Several logging sequences can report the same time, so a repeated timestamp is
                // dropped here and emits only once.
                if (_lastTimeOffset == timeOffset)
                    return;
                _lastTimeOffset = timeOffset;
            }
            else
            {
                // Only a sequence whose name contains the configured StatBase feeds the
                // accumulator; any other statistics sequence leaves both the data and the emit
                // check untouched.
                if (sequence.Name.Contains(_statistics.StatBase))
                    _statistics.Add(shortData, TimeSpan.FromSeconds(1), timeOffset);
                else
                    return;
            }

            // Whichever side arrives second triggers the emit: a tick passes when the statistics
            // are at or past the tick time, and a sample passes only when its time equals the last
            // tick time. Both times must be real, so nothing is sent before the first sample and
            // the first tick.
            if (_statistics.LastTime != DateTimeOffset.MinValue &&
                _lastTimeOffset != DateTimeOffset.MinValue &&
                ((!statData && _statistics.LastTime >= _lastTimeOffset) ||
                 (statData && _statistics.LastTime == _lastTimeOffset)))
            {
                var lnVector = _statistics.LNVector;
                // One value per entry of LNVector, named LN1, LN2 and so on; with three
                // percentiles configured this sends LN1 to LN3 and then StdDev, four events in
                // all.
                for (var index = 0; index < lnVector.Length; index++)
                {
                    var broadbandValue = GeneralHelper.TodB100Float(lnVector[index]);
                    var bbValue = new BroadbandValue
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        ParameterName = $"LN{index + 1}",
                        Value = (_statistics.DataReady ? broadbandValue : GeneralHelper.TodB100Float(-32768)),
                        Timestamp = timeOffset,
                        Weighting = AcousticalWeightingType.Z,
                    };
                    OnParameterValue?.Invoke(this,
                        new WebXiParameterValueEventArgs
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                            Broadband = bbValue,
                            TimeStamp = timeOffset,
                            ParentNode = "Logging",
                            StatisticsCounters = _statistics.Counters
                        });
                }

                var bbValue1 = new BroadbandValue
                {
                    Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                    ParameterName = "StdDev",
                    Value = (_statistics.DataReady ? GeneralHelper.TodB100Float(_statistics.StdDev) : GeneralHelper.TodB100Float(-32768)),
                    Timestamp = timeOffset,
                    Weighting = AcousticalWeightingType.Z,
                };

                OnParameterValue?.Invoke(this,
                    new WebXiParameterValueEventArgs
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        Broadband = bbValue1,
                        TimeStamp = timeOffset,
                        ParentNode = "Logging",
                        StatisticsCounters = _statistics.Counters
                    });

                // Resetting after the emit begins a new accumulation interval, so each interval is
                // reported only once.
                _statistics.Reset();
            }
        }

        /// <summary>
        /// CPB counterpart of HandleStatistics with the same pairing of statistics samples and
        /// logging ticks, but each result is a full spectrum, and percentile spectra requested
        /// through the project's post-processing settings are also published.
        /// </summary>
        private void HandleStatisticsCPB(
            bool statData,
            DateTimeOffset timeOffset,
            IVector<short> shortData,
            WebXiSequence sequence)
        {
            if (_statisticsCPB == null)
            {
                // The band count comes from the statistics sequence's axis descriptor, so ticks
                // that arrive before the first statistics sample are ignored instead of creating
                // the object.
                if (!statData)
                    return;

                // Convert the axisdescriptor
                _axisDescriptorStatistics = sequence.GetAxisDescriptor();

                // Calculate the percentils
                _statisticsCPB = new StatisticsCPB(DORRIBEXConfiguration.Percentiles, _sensitivity,
                    _axisDescriptorStatistics.NoOfBands)
                {
                    StatBase = DORRIBEXConfiguration.StatBaseCPB
                };
                _lastTimeOffsetCPB = DateTimeOffset.MinValue;
            }

            if (!statData)
            {
                if (_lastTimeOffsetCPB == timeOffset)
                    return;
                _lastTimeOffsetCPB = timeOffset;
            }
            else
            {
                // Unlike the broadband handler, no StatBase name check is made here; every
                // statistics sample passed in is added.
                _statisticsCPB.Add(shortData, TimeSpan.FromSeconds(1), timeOffset);
            }

            if (_statisticsCPB.LastTime != DateTimeOffset.MinValue &&
                _lastTimeOffsetCPB != DateTimeOffset.MinValue &&
                ((!statData && _statisticsCPB.LastTime >= _lastTimeOffsetCPB) ||
                 (statData && _statisticsCPB.LastTime == _lastTimeOffsetCPB)))
            {
                var lnVector = _statisticsCPB.LNVector;
                // A spectrum filled with -32768 in every band, matching the band count of the axis
                // descriptor, is used in place of real data while DataReady is false.
                var invalidSpectra = new short[_axisDescriptorStatistics.NoOfBands];
                for (var index = 0; index < invalidSpectra.Length; index++) // this represents the -32k value
                    invalidSpectra[index] = -32768;

                // Publishes one spectrum per LN entry, named CPBLN1, CPBLN2 and so on, all sharing
                // the axis descriptor stored at creation.
                for (var lnIndex = 0; lnIndex < lnVector.Length; lnIndex++)
                {
                    var lnSpectra = lnVector[lnIndex];

                    var values = (_statisticsCPB.DataReady
                        ? lnSpectra.Select(s => GeneralHelper.TodB100Float(s))
                        : invalidSpectra.Select(s => GeneralHelper.TodB100Float(s)));
                    var cpbLNSpectrum = new CPBSpectrum
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        ParameterName = $"CPBLN{lnIndex + 1}",
                        Values = values.ToArray(),
                        AxisDescriptor = _axisDescriptorStatistics,
                        BBParameters = new List<BroadbandValue>(),
                    };

                    OnParameterValue?.Invoke(this,
                        new WebXiParameterValueEventArgs
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                            Broadband = null,
                            Spectrum = cpbLNSpectrum,
                            TimeStamp = timeOffset,
                            ParentNode = "Logging",
                            StatisticsCountersCPB = _statisticsCPB.Counters
                        });
                }

                // Extra percentile spectra are sent only for Percentile post-processing parameters
                // whose name, prefixed with "CPB", already exists as a spectrum buffer key for
                // this instrument in the current measurement; parameters with no such key are
                // skipped.
                if (_projectService?.CurrentProject != null)
                {
                    // Check the spectrums that have to be logged using Post Processing
                    foreach (
                        var postProcessedParameter in
                            _projectService.CurrentProject
                                .ReadPostProcessingParametersSettings()
                                .Where(p => p.PostProcessingParameterType == PostProcessingTypes.Percentile))
                    {
                        var spectrumName =
                            _projectService.CurrentProject.CurrentMeasurement?.SpectrumBuffer?.Keys?.FirstOrDefault(
                                k => k.Name == $"CPB{postProcessedParameter.PersistedName}" &&
                                     k.Instrument == DORRIBEXDeviceInformation.SerialNumberWithType);
                        if (spectrumName == null)
                            continue;

                        // The percentile is scaled by 100 and cast to short before the query, so a
                        // Percentile of 95 becomes 9500 and 90.5 becomes 9050.
                        var values =
                            (_statisticsCPB.DataReady
                                ? _statisticsCPB.CustomPercentileCPB((short)(postProcessedParameter.Percentile * 100))
                                    .Select(s => GeneralHelper.TodB100Float(s))
                                : invalidSpectra.Select(s => GeneralHelper.TodB100Float(s)));
                        var cpbLNPercentileSpectrum = new CPBSpectrum
                        {
                            Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                            ParameterName = spectrumName.Name,
                            Values = values.ToArray(),
                            AxisDescriptor = _axisDescriptorStatistics,
                            BBParameters = new List<BroadbandValue>(),
                        };

                        OnParameterValue?.Invoke(this,
                            new WebXiParameterValueEventArgs
                            {
                                Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                                Broadband = null,
                                Spectrum = cpbLNPercentileSpectrum,
                                TimeStamp = timeOffset,
                                ParentNode = "Logging",
                                StatisticsCountersCPB = _statisticsCPB.Counters
                            });
                    }
                }

                // Reset only after the LN spectra and all post-processed percentile spectra have
                // been published for this interval.
                _statisticsCPB.Reset();
            }
        }

        /// <summary>
        /// Handles one streamed sample: it skips unwanted events, works out the timestamp, builds a
        /// broadband value or CPB spectrum from the sequence name, raises OnParameterValue, and
        /// feeds the statistics pairing when a logging value arrives.
        /// </summary>
        private void OnDataEvent(EventPattern<SequenceDataEventArgs> pattern)
        {
            // Samples within the first 3 seconds after _connectTime are dropped.
            if ((DateTime.Now - _connectTime).TotalSeconds < 3)
                return;

            if (_interestingSequences == null)
                return;


            SequenceDataEventArgs args = pattern.EventArgs;

            // Only events carrying exactly one sequence ID are handled; the data is then read as
            // that sequence's data.
            if (args?.SequenceIds == null || args.SequenceIds.Length != 1)
                return;

            var id = args.SequenceIds[0];
            var data = args.Data;

            var sequence = _interestingSequences?.FirstOrDefault(s => s.Id == id);

            if (sequence == null || String.IsNullOrEmpty(sequence.Name))
                return;

            // Any ulong vector is taken as time data and ends the handling here, whatever the
            // sequence name.
            if (ReadStartAndElapsedTime(sequence.Name, data))
                return;

            DateTimeOffset timeOffset;
            // A master converts the instrument time with its own time zone offset; any other
            // client takes the offset from the master found through the IoC container, so all
            // instruments are stamped on the master's clock.
            if (IsMaster)
            {
                timeOffset = ((EventArgsBase)args).Time.DateTimeOffsetFromUnixTime(TimeZoneOffsetInSecs);
            }
            else
            {
                Mvx.IoCProvider.TryResolve(out IMultiWebXiService _multiWebxiService);
                timeOffset =
               ((EventArgsBase)args).Time.DateTimeOffsetFromUnixTime(_multiWebxiService.Master.TimeZoneOffsetInSecs);
            }

            DateTime dateTime = timeOffset.UtcDateTime;
            var weighting = sequence.AcousticalWeighting?.AcousticalWeighting;
            string sequenceName = sequence.Name.ToLowerInvariant();
            BroadbandValue broadband = null;
            CPBSpectrum cpbSpectrum = null;

            // Instruments whose type starts with "2255" name their statistics sequences "Stat",
            // all others "Fast"; this prefix separates statistics sequences from ordinary logging
            // ones below.
            string statName = DORRIBEXDeviceInformation.Type.StartsWith("2255") ? "Stat" : "Fast";
            // The name was lowercased above, so the "statcpb", "cpb", "mp3signal", "flac",
            // "cicrunning" and "crest" checks ignore case; the later checks on sequence.Name do
            // not.
            if (sequenceName.Contains("statcpb"))
            {
                var shortData = data as IVector<short>;
                HandleStatisticsCPB(true, timeOffset, shortData, sequence);

                // When no other logging sequence exists, apart from statistics ones,
                // active-duration broadband ones and CPB spectra, no separate tick will arrive, so
                // the sample's own timestamp is passed straight away as the tick.
                if (!BroadbandSequences.Any((s => (s.SequenceNode?.Parent?.Name == "Logging") &&
                           !s.Name.StartsWith(statName) &&
                           (s.FunctionType != FunctionType.ActiveDurationValue))) &&
                    !SpectrumSequences.Any((s => (s.SequenceNode?.Parent?.Name == "Logging") &&
                                  !s.Name.StartsWith(statName) &&
                                  (s.FunctionType != FunctionType.CPB))))
                    HandleStatisticsCPB(false, timeOffset, shortData, sequence);
            }
            else if (sequenceName.Contains("cpb"))
            {
                // Each band level is converted from its short form with TodB100Float before the
                // spectrum is built.
                var dataList = data as IVector<short>;
                var broadbandValues = dataList.Select(s => GeneralHelper.TodB100Float(s)).ToArray();
                var axisDescriptor = sequence.GetAxisDescriptor();

                cpbSpectrum = new CPBSpectrum
                {
                    Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                    Values = broadbandValues.ToArray(),
                    AxisDescriptor = axisDescriptor,
                    ParameterName = sequence.Name,
                    BBParameters = new List<BroadbandValue>(),
                    LocalName = sequence.General.Description ?? sequence.Name
                };

                // Attaches the latest broadband values from the same group, Total and
                // Instantaneous sharing one list and Logging using another, whose names match the
                // spectrum's search pattern.
                if (sequence.SequenceNode.Parent?.Name == "Total" || sequence.SequenceNode.Parent?.Name == "Instantaneous")
                    UpdateTotalBBPins(cpbSpectrum, _lastTotalBroadbandValues, dateTime);
                else if (sequence.SequenceNode.Parent?.Name == "Logging")
                    UpdateTotalBBPins(cpbSpectrum, _lastLoggingBroadbandValues, dateTime);
            }
            else
            {
                // Broadband statistics samples end here without raising the general event; any LN
                // output is raised from HandleStatistics. Status sequences whose names contain the
                // prefix are excluded and handled further down.
                if (sequence.Name.Contains(statName) && (!GeneralHelper.IsCICStatusSequence(sequence)))
                {
                    var shortData = data as IVector<short>;
                    HandleStatistics(true, timeOffset, shortData, sequence);
                    // Same rule as for CPB: with no other logging sequence to supply ticks, the
                    // sample's time is also used as the tick.
                    if (!BroadbandSequences.Any(s => (s.SequenceNode?.Parent?.Name == "Logging") &&
                                    !s.Name.StartsWith(statName) &&
                                    (s.FunctionType != FunctionType.ActiveDurationValue)) &&
                        !SpectrumSequences.Any((s => (s.SequenceNode?.Parent?.Name == "Logging") &&
                                      !s.Name.StartsWith(statName) &&
                                      (s.FunctionType != FunctionType.CPB))))
                        HandleStatistics(false, timeOffset, shortData, sequence);
                    return;
                }

                if (GeneralHelper.IsWeatherSequence(sequence))
                {
                    broadband = new BroadbandValue
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        ParameterName = sequence.Name,
                        Value = Convert.ToSingle(GetVectorsFirstElement(data)),
                        Timestamp = timeOffset,
                    };
                }
                else if (sequenceName.Contains("mp3signal"))
                {
                    // Audio is forwarded only while streaming and only by the client set as audio
                    // stream master, on a pool task so this handler does not wait for the audio
                    // service.
                    if (_audioStreamService != null && _audioStreamService.IsAudioStreaming && _audioStreamService.AudioStreamMaster == this)
                    {
                        Task.Run(() => { _audioStreamService.CollectAudioStream(args); }).ConfigureAwait(false);
                    }
                }
                else if (sequenceName.Contains("flac"))
                {
                    // FFT packets are queued only by the master and only while no stored or
                    // finished result is shown.
                    if (State != MeasurementState.ResultLoaded && 
                        State != MeasurementState.ResultMeasured && 
                        IsMaster)
                    {
                        FFTStreamPacket packet = new FFTStreamPacket
                        {
                            Scale = FFTService.GetCorrectionFactor(_sensitivity),
                            LoggingInterval = GetLoggingIntervalFromWebxi(),
                            Time = ((EventArgsBase)args).Time.DateTimeOffsetFromUnixTime(TimeZoneOffsetInSecs)
                                .UtcDateTime,
                            Data = args.Data.Cast<byte>().ToArray(),
                            IsVibration = DORRIBEXDeviceInformation.SetupMode == SetupMode.Vibration
                        };

                        // The queue is shared with the timer callback on another thread, so both
                        // sides lock it.
                        lock (_fftPackets)
                        {
                            _fftPackets.Add(packet);
                        }
                        
                        // The timer is created once, on the first packet, and starts at once; it
                        // then fires every 50 ms and passes at most one packet to the FFT service
                        // per tick, in arrival order, so it drains at most 20 packets a second.
                        if (_fftTimer == null)
                        {
                            _fftTimer = new Timer(
                                state =>
                                {
                                    lock (_fftPackets)
                                    {
                                        if (_fftPackets.Count > 0)
                                        {
                                            _fFTService.SetStreamedData(_fftPackets.First());
                                            _fftPackets.RemoveAt(0);
                                        }
                                    }

                                }, 
                                null,
                            0, 
                            50);
                        }
                    }
                }
                else if (sequenceName.Contains("cicrunning"))
                {
                    // The first element is unboxed as short; any nonzero value means running.
                    bool newVal = Convert.ToBoolean((short)(GetVectorsFirstElement(data)));

                    // The event fires only on a change, and OldValue is filled before the property
                    // is updated so listeners get both states.
                    if (CICIsRunning != newVal)
                    {
                        CICRunningEventArgs eventArgs = new CICRunningEventArgs();
                        eventArgs.OldValue = CICIsRunning;
                        CICIsRunning = newVal;
                        OnCICRunningChanged?.Invoke(this, eventArgs);
                    }
                }
                else
                {
                    float value;
                    // Crest values are taken as plain doubles without dB conversion; every other
                    // value is unboxed as a short and converted, so the vector's element type must
                    // match the branch.
                    if (sequenceName.Contains("crest"))
                        value = (float)(double)GetVectorsFirstElement(data);
                    else
                        value = GeneralHelper.TodB100Float((short)GetVectorsFirstElement(data));

                    // Status sequences keep the raw short value and no weighting, overriding the
                    // dB value computed just above.
                    if (GeneralHelper.IsCICStatusSequence(sequence))
                    {
                        value = (short)GetVectorsFirstElement(data);
                        weighting = AcousticalWeightingType.None;
                    }

                    broadband = new BroadbandValue
                    {
                        Instrument = DORRIBEXDeviceInformation.SerialNumberWithType,
                        ParameterName = sequence.Name,
                        Value = value,
                        Timestamp = timeOffset,
                        Weighting = weighting ?? default
                    };

                    // Keeps the newest value per sequence name in the group list that later CPB
                    // spectra read for their broadband pins.
                    if (sequence.SequenceNode.Parent?.Name == "Total" || sequence.SequenceNode.Parent?.Name == "Instantaneous")
                        UpdateLastBroadbandValues(broadband, sequence, _lastTotalBroadbandValues);
                    else if (sequence.SequenceNode.Parent?.Name == "Logging")
                        UpdateLastBroadbandValues(broadband, sequence, _lastLoggingBroadbandValues);
                }
            }

            // Branches that only forward audio, queue FFT data or update the running flag produce
            // nothing to publish.
            if (broadband == null && cpbSpectrum == null) return;

            OnParameterValue?.Invoke(this,
                new WebXiParameterValueEventArgs
                {
                    Broadband = broadband,
                    Spectrum = cpbSpectrum,
                    TimeStamp = timeOffset,
                    ParentNode = sequence.SequenceNode.Parent?.Name
                });

            // A published logging value that is not a statistics sequence acts as the tick for
            // both statistics handlers, with no data attached.
            if (sequence.SequenceNode.Parent?.Name == "Logging" && !sequence.Name.Contains("Fast") && !sequence.Name.Contains("Stat"))
            {
                HandleStatistics(false, timeOffset, null, sequence);
                HandleStatisticsCPB(false, timeOffset, null, sequence);
            }
        }

        /// <summary>
        /// Returns the first element boxed as double or short, or the default 0 of that type for an
        /// empty vector, and float.MinValue boxed as float for any other element type.
        /// </summary>
        private object GetVectorsFirstElement(IVector vector)
        {
            if (vector is IVector<double> doubleVector)
                return doubleVector.FirstOrDefault();

            if (vector is IVector<short> shortVector)
                return shortVector.FirstOrDefault();

            return float.MinValue;
        }

        /// <summary>
        /// Returns true when the data is a ulong vector, after passing it to
        /// UpdateMeasurementTimes; callers then stop all further handling of the sample.
        /// </summary>
        private bool ReadStartAndElapsedTime(string name, IVector data)
        {
            IVector<ulong> dataList = data as IVector<ulong>;

            if (dataList == null)
                return false;

            UpdateMeasurementTimes(name, dataList);

            return true;
        }

        /// <summary>
        /// Copies name, weighting and value, without a timestamp, of each broadband value whose
        /// name matches the spectrum's search pattern and has the same length as that pattern.
        /// </summary>
        private void UpdateTotalBBPins(CPBSpectrum spectrum, List<BroadbandValue> broadbandValues, DateTime timeStamp)
        {
            var sequenceType = spectrum.ParameterName.GetRegexSpectrumSearchType();
            foreach (var broadband in broadbandValues.Where(b => Regex.IsMatch(b.ParameterName, sequenceType) && b.ParameterName.Length == sequenceType.Length))
                spectrum.BBParameters.Add(new BroadbandValue { ParameterName = broadband.ParameterName, Weighting = broadband.Weighting, Value = broadband.Value });
        }

        /// <summary>
        /// Replaces the earlier entry with the same parameter name, removing only the first match,
        /// and adds the new one at the end of the list.
        /// </summary>
        private void UpdateLastBroadbandValues(BroadbandValue broadband, WebXiSequence sequence, List<BroadbandValue> broadbandValues)
        {
            var lastBroadband = broadbandValues.FirstOrDefault(lb => lb.ParameterName == sequence.Name);
            if (lastBroadband != null)
                broadbandValues.Remove(lastBroadband);
            broadbandValues.Add(broadband);
        }

        /// <summary>
        /// Wraps the stream's DataEvent in an observable; subscribing attaches the handler and
        /// disposing the subscription detaches it.
        /// </summary>
        private static IObservable<EventPattern<SequenceDataEventArgs>> DataEventObservable(IWebXiClientStream stream)
        {
            return Observable.FromEventPattern<SequenceDataEventArgs>(
                h => stream.DataEvent += h,
                h => stream.DataEvent -= h);
        }

        private static IObservable<EventPattern<DataQualityEventArgs>> DataQualityEventObservable(IWebXiClientStream stream)
        {
            return Observable.FromEventPattern<DataQualityEventArgs>(
                h => stream.DataQualityEvent += h,
                h => stream.DataQualityEvent -= h);
        }

        /// <summary>
        /// Maps a data quality event to a status message: quality ID 1 fills the fifth status
        /// argument with the validity, ID 7 fills the second, the others are passed as -1, and any
        /// other ID is ignored.
        /// </summary>
        private void OnDataQualityEvent(EventPattern<DataQualityEventArgs> pattern)
        {
            DataQualityEventArgs args = pattern.EventArgs;
            var validity = args.Validity;
            switch (args.QualityId)
            {
                case 1:
                    DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, -1, (int)validity);
                    break;
                case 7:
                    DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, (int)validity, -1, -1, -1);
                    break;
            }
        }

        private void UpdateMeasurementTimes(string name, IVector<ulong> dataVector)
        {
            // An empty time vector publishes nothing.
            if (!dataVector.Any()) return;

            if (String.Compare(name, "ElapsedTime", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // Only the upper 32 bits of the first element are kept; for example
                // 0x0000000A00000000 shifted right by 32 gives 10.
                var oldTime = ((long)dataVector[0]) >> 32;
                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, oldTime, -1, -1);
                _latestElapsedValue = oldTime;
                // The last elapsed value and the local time it was read are both kept in the
                // shared fields.
                _latestElapsedUpdate = DateTime.Now;
            }
            else if (String.Compare(name, "StartTime", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // The start time is taken from the upper 32 bits as well and then moved by the
                // instrument's time zone offset, so a raw 1000 with an offset of 3600 is published
                // as 4600.
                var newtime = ((long)dataVector[0]) >> 32;
                newtime += TimeZoneOffsetInSecs;
                DorribexStatusMessage.PublishDORRIBEXStatus(this, -1, -1, -1, newtime, -1);
            }
        }

        /// <summary>
        /// A per-installation GUID, created and saved to settings the first time it is read and
        /// reused after that.
        /// </summary>
        private Guid UniqueGuid
        {
            get
            {
                var guid = _settings.GetValue("WebxiGuid", Guid.Empty);
                if (guid == Guid.Empty)
                {
                    guid = Guid.NewGuid();
                    _settings.AddOrUpdateValue("WebxiGuid", guid);
                }
                return guid;
            }
        }

        /// <summary>
        /// Resolves the instrument ID for the address and returns the protected password for it, or
        /// null if the ID or any stored password is missing.
        /// </summary>
        public async Task<string> GetStoredInstrumentPasswordAsync(Uri ipAddress, CancellationToken? token = null)
        {
            string instrumentID = await _pingService.GetInstrumentIDAsync(ipAddress, token).ConfigureAwait(false);
            if (instrumentID == null)
            {
                return null;
            }

            string secureKey = GetSecurePasswordKey(instrumentID);
            string secureTmp = _settings.GetValue<string>(secureKey);
            // A value under the "_pw2" key is used only when the protector recognises it as
            // protected.
            if (secureTmp != null && SecurePasswordProtector.IsProtected(secureTmp))
            {
                return await SecurePasswordProtector.UnprotectAsync(secureTmp).ConfigureAwait(false);
            }

            string tmp = _settings.GetValue<string>(instrumentID);
            if (tmp == null)
            {
                return null;
            }

            // The older format is a JSON int array under the bare instrument ID; each int, after
            // EncryptDecrypt, becomes one character of the password.
            var intArray = GeneralHelper.EncryptDecrypt(JsonConvert.DeserializeObject<int[]>(tmp));

            string legacyPassword = new string(intArray.Select(p => (char)p).ToArray());
            // Storing the decoded password writes it in the protected form and deletes the old
            // entry, so it is read the old way only once; an empty decoded password is returned
            // but leaves nothing stored.
            await StoreInstrumentPasswordByIdAsync(instrumentID, legacyPassword).ConfigureAwait(false);

            return legacyPassword;
        }

        private static string GetSecurePasswordKey(string instrumentID)
        {
            return instrumentID + "_pw2";
        }

        /// <summary>
        /// Does nothing when the instrument ID cannot be resolved for the address.
        /// </summary>
        public async Task StoreInstrumentPasswordAsync(Uri ipAddress, string password)
        {
            var instrumentID = await _pingService.GetInstrumentIDAsync(ipAddress).ConfigureAwait(false);
            if (instrumentID == null)
            {
                return;
            }

            await StoreInstrumentPasswordByIdAsync(instrumentID, password).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the protected password, or deletes it when the password is null or empty, and
        /// always deletes any entry kept in the older format under the bare ID.
        /// </summary>
        private async Task StoreInstrumentPasswordByIdAsync(string instrumentID, string password)
        {
            string secureKey = GetSecurePasswordKey(instrumentID);
            if (!string.IsNullOrEmpty(password))
            {
                _settings.AddOrUpdateValue(secureKey, await SecurePasswordProtector.ProtectAsync(password).ConfigureAwait(false));
            }
            else
            {
                // Do not store empty passwords
                _settings.DeleteValue(secureKey);
            }

            _settings.DeleteValue(instrumentID);
        }

        /// <summary>
        /// Reads the ID saved under LastInstrumentSetting, which none of the methods here write.
        /// </summary>
        public string StoredConnectedInstrumentID()
        {
            return _settings.GetValue<string>(LastInstrumentSetting);
        }
    }
}
