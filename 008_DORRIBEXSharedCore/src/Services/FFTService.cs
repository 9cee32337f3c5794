/*
 * Turns recorded or streamed audio into averaged FFT spectra and publishes them through events. A
 * cursor position or marker from SetCursorTime, Update or a property change is queued, and the
 * newest queued item becomes CurrentPosition. Update then reads the matching FLAC or WAV files as
 * scaled samples, joins them across file boundaries with short fades, removes excluded intervals
 * and hands the buffer to CalculateAverageRange. That method cuts the buffer into overlapping
 * Hanning-windowed blocks, transforms them in parallel and energy-averages the results. Live
 * packets from SetStreamedData take a shorter path with linear or exponential averaging. A shared
 * cancellation token, an AutoResetEvent and IsBusy let a new request stop a running one, and at
 * most one background worker runs tone analysis, always on the newest spectrum.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DevExpress.Mvvm.Native;
using FftSharp;
using FftSharp.Windows;
using MvvmCross;
using NAudio.Flac;
using NAudio.Wave;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi;
using PRIROLOR.Platform.Communication.WebXi;

namespace DORRIBEX.Shared.Core.Services
{
    public class FFTService : IFFTService
    {
        public const string FFTAverageKey = @"FFTAverage";
        public const string FFTWeightingKey = @"FFTWeighting";
        public const string FFTLinesKey = @"FFTLines";
        public const string FFTSpanKey = @"FFTSpan";

        public const string FFTTonalityKey = @"ToneAssessmentStandardFFT";

        /// <summary>
        /// Rate assumed for streamed packets and whenever a file's own rate cannot be read; with
        /// the default 25600 Hz span and 6400 lines it gives 16384-sample blocks whose bins are 4
        /// Hz apart and which last 0.25 s.
        /// </summary>
        public const int DefaultSampleRate = 65536;
        protected readonly IProjectService ProjectService;
        private readonly IMultiWebXiService _webxiService;

        public event EventHandler<EventArgs> SpectrumReady;
        public event EventHandler<EventArgs> IsBusyChanged;
        public event EventHandler<EventArgs> SpectrumInvalidated;
        public event EventHandler<EventArgs> MeasurementChanged;
        public event EventHandler<EventArgs> SettingsChanged;

        /// <summary>
        /// Shared by every read and FFT step: Update and SetStreamedData replace it with a fresh
        /// source, Cancel and a queued Update cancel it, tone analysis reads its token, and the
        /// code checks it between steps and returns null once cancellation is requested.
        /// </summary>
        protected CancellationTokenSource _cancelFFTCancelationToken = new CancellationTokenSource();
        /// <summary>
        /// Set in Update's finally block and by Cancel so that an Update blocked in WaitOne can
        /// proceed; Update resets it just before waiting.
        /// </summary>
        private readonly AutoResetEvent _cancelFFTResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Newest spectrum awaiting tone analysis; the worker takes it under _toneRequestLock, so
        /// requests arriving during a run overwrite each other and only the latest is analysed.
        /// </summary>
        private FFTSpectrum _pendingToneSpectrum;
        /// <summary>
        /// True while the tone worker task exists; guarded by _toneRequestLock so that a second
        /// worker is never started alongside it.
        /// </summary>
        private bool _toneAnalysisRunning;
        private readonly object _toneRequestLock = new object();

        /// <summary>
        /// Rate of the samples being analysed; set to the default for streamed packets and read
        /// from the audio file when the measurement changes.
        /// </summary>
        protected int _sampleRate = FFTService.DefaultSampleRate;
        public int SampleRate => _sampleRate;

        // Get Time of hanning Window
        public double ObservationTime { get; private set; } = 0.25;
        /// <summary>
        /// Seconds of audio behind the current spectrum; set from the buffer length in
        /// CalculateAverageRange and, in the marker path, reduced by one logging interval per
        /// excluded interval.
        /// </summary>
        public double AverageTime { get; private set; } = 1;

        /// <summary>
        /// Only when true does the AudioFiles setter accept files, and through it enable the
        /// file-based path.
        /// </summary>
        private readonly bool isEnviro;
        /// <summary>
        /// True for every environment other than App; it turns on duplicate-request suppression in
        /// SetCursorTime and reading sample rates from the files.
        /// </summary>
        protected readonly bool IsWindows;
        /// <summary>
        /// Set only by the AudioFiles setter, true when any file is listed; file reading in Update,
        /// GetSampleRate and GetData is skipped while it is false.
        /// </summary>
        private bool _hasFlac;
        /// <summary>
        /// Requests queued by Update under a lock; the last one added becomes CurrentPosition, so a
        /// burst of cursor moves collapses to the newest.
        /// </summary>
        private readonly Collection<FFTItem> _positions = new Collection<FFTItem>();
        /// <summary>
        /// True while an Update call is blocked waiting for a running one; other Update calls then
        /// only enqueue and return, and the running one keeps the queue and skips SpectrumReady.
        /// </summary>
        private bool _anyWaiting;

        /// <summary>
        /// Descriptor read from the last WAV file in GetData; its first channel's calibration
        /// factor replaces the passed correction.
        /// </summary>
        private IBkdkDescriptor _bkdkChunkData;
        /// <summary>
        /// Collects streamed samples between packets until a full block is available; replaced by
        /// an empty list on each relevant measurement state change.
        /// </summary>
        private IList<double> _rawData;
        private bool _isBusy;
        /// <summary>
        /// Raises IsBusyChanged on every set, even when the value does not change. Update and
        /// SetStreamedData use it to refuse or queue overlapping work.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                IsBusyChanged?.Invoke(this, new EventArgs());
            }
        }
        private bool _isEnabled;

        /// <summary>
        /// Recomputes only when the value actually changes; Update then either computes for the
        /// current position or, when disabled or without a position, cancels and clears the
        /// spectrum.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                var isChanged = _isEnabled != value;
                _isEnabled = value;
                if (isChanged)
                {
                    Update();
                }
            }
        }

        private bool _isConfiguring;

        /// <summary>
        /// While true, the Lines, Span and PostWeight setters store a new value without starting a
        /// recompute; Update sets it around MeasurementChanged so handlers that adjust those
        /// settings do not start extra runs.
        /// </summary>
        public bool IsConfiguring
        {
            get => _isConfiguring;
            set => _isConfiguring = value;
        }
        private bool _useEngineeringUnit;

        /// <summary>
        /// A change reruns the current analysis; OnSpectrumReady uses it to label vibration spectra
        /// with the vibration unit instead of dB.
        /// </summary>
        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                var isChanged = _useEngineeringUnit != value;
                _useEngineeringUnit = value;
                if (isChanged)
                {
                    Update();
                }
            }
        }

        /// <summary>
        /// Resolves the multi-WebXi service from the MvvmCross container instead of taking it as a
        /// parameter, and subscribes to state changes of its master.
        /// </summary>
        public FFTService(IAppDetails appDetails, IProjectService projectService)
        {
            isEnviro = appDetails.BkApplication == BkApplication.Enviro;
            IsWindows = appDetails.BkEnvironment != BkEnvironment.App;
            this.ProjectService = projectService;
            _webxiService = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            _webxiService.Master.OnStateChanged += WebxiOnStateChanged;
        }

        /// <summary>
        /// Only the running, result-measured, paused and reset states start a new streamed buffer,
        /// which discards samples of the previous run; on reset the spectrum is also cleared and
        /// SpectrumReady raised so listeners see no result.
        /// </summary>
        private void WebxiOnStateChanged(object sender, WebXiStateChangedEventArgs e)
        {
            if (e.State != MeasurementState.Running && e.State != MeasurementState.ResultMeasured && e.State != MeasurementState.Paused && e.State != MeasurementState.Reset)
                return;

            _rawData = new List<double>();
            if (e.State == MeasurementState.Reset)
            {
                Spectrum = null;
                OnSpectrumReady();
            }
        }

        /// <summary>
        /// Maps a device rate to the power-of-two rate used for analysis: 16000 to 16384, 24000 to
        /// 32768 and 8000 to 8192. Every other rate, 48000 included, maps to 65536.
        /// </summary>
        public static int GetNewSampleRate(int sampleRate)
        {
            return sampleRate switch
            {
                16000 => 16384,
                24000 => 32768,
                8000 => 8192,
                _ => FFTService.DefaultSampleRate
            };
        }

        /// <summary>
        /// Last request accepted by SetCursorTime; new requests are compared with it to drop
        /// repeats on Windows.
        /// </summary>
        private FFTItem _lastFFTItem;

        /// <summary>
        /// Set by Cancel and cleared by each accepted SetCursorTime call; while set, the delayed
        /// retry in SetCursorTime does nothing.
        /// </summary>
        private bool _cancelPressed;

        /// <summary>
        /// Chooses the streamed averaging in SetStreamedData: Linear uses one logging interval of
        /// samples per spectrum, the exponential modes blend successive blocks. File-based analysis
        /// always uses energy averaging.
        /// </summary>
        public FFTAverages FFTAverage { get; set; }

        IList<FFTAudioFile> _audioFiles = new List<FFTAudioFile>();

        /// <summary>
        /// Assigning an equal sequence does nothing; otherwise the list is sorted by start time,
        /// _hasFlac follows whether it is non-empty and the stored spectrum is dropped. Outside
        /// Enviro every assignment is ignored and the list stays empty.
        /// </summary>
        protected IList<FFTAudioFile> AudioFiles
        {
            get => _audioFiles;
            set
            {
                if (!isEnviro || _audioFiles.SequenceEqual(value))
                    return;

                _audioFiles = value.OrderBy(x => x.StartTime).ToList();
                _hasFlac = _audioFiles.Any();
                _spectrum = null;
            }
        }

        /// <summary>
        /// Returns the measurement's file that starts at or before time and ends after it. Unless
        /// exact is set, it falls back to the first file starting after time but before the current
        /// marker ends, which covers gaps between files, and for single measurements to the
        /// measurement's earliest file at all.
        /// </summary>
        private FFTAudioFile CurrentAudioFile(Guid measurement, DateTime time, bool exact = false)
        {
            var currentFile = AudioFiles.FirstOrDefault(x => x.MeasGuid == measurement && x.StartTime <= time && x.EndTime > time);
            if (exact)
                return currentFile;

            //Possibly a gap near measurement element endings
            if (currentFile == null && CurrentPosition.Marker != null)
                currentFile = AudioFiles.FirstOrDefault(x => x.MeasGuid == measurement && x.StartTime > time && x.StartTime < CurrentPosition.Marker.EndTime);

            if (currentFile == null && CurrentPosition.IsSingle)
                currentFile = AudioFiles.FirstOrDefault(x => x.MeasGuid == measurement);

            return currentFile;
        }

        /// <summary>
        /// Taken from the current position's first file, or 1 when it has none.
        /// </summary>
        public int LoggingInterval => CurrentPosition.AudioFiles.FirstOrDefault()?.LoggingInterval ?? 1;
        /// <summary>
        /// Guid.Empty when there is no position.
        /// </summary>
        public Guid CurrentMeasurement => CurrentPosition?.MeasGuid ?? Guid.Empty;

        /// <summary>
        /// DateTime.MinValue means no position; both Update overloads treat it as nothing to
        /// compute unless a marker is set.
        /// </summary>
        public DateTime StartTime => CurrentPosition?.StartTime ?? DateTime.MinValue;
        /// <summary>
        /// Position being, or last, analysed; Update replaces it with the newest queued item, and
        /// most readers reach it through CurrentMeasurement and StartTime.
        /// </summary>
        protected FFTItem CurrentPosition = new FFTItem();

        /// <summary>
        /// Drops items for a measurement that has no audio files. On Windows it also drops repeats
        /// of the last request: either the same marker span, or the same whole second, sample count
        /// and file count. The start time is then reduced to whole seconds, the item is computed on
        /// a worker, and it is submitted once more after one second if it names a selected
        /// measurement that still is not current and Cancel was not pressed in between.
        /// </summary>
        public void SetCursorTime(FFTItem fFTItem)
        {
            if (fFTItem.MeasGuid != Guid.Empty && fFTItem.AudioFiles.Count == 0)
                return;

            if (IsWindows)
            {
                if (_lastFFTItem?.Marker != null && fFTItem?.Marker != null && _lastFFTItem.Marker.Name == fFTItem.Marker.Name && _lastFFTItem.Marker.StartTime == fFTItem.Marker.StartTime && _lastFFTItem.Marker.EndTime == fFTItem.Marker.EndTime && _lastFFTItem.MeasGuid == fFTItem.MeasGuid &&  _lastFFTItem.AudioFiles.Count == fFTItem.AudioFiles.Count)
                    return;

                if (_lastFFTItem?.MeasGuid == fFTItem?.MeasGuid &&
                    fFTItem.StartTime.Year == _lastFFTItem.StartTime.Year &&
                    fFTItem.StartTime.Month == _lastFFTItem.StartTime.Month &&
                    fFTItem.StartTime.Day == _lastFFTItem.StartTime.Day &&
                    fFTItem.StartTime.Hour == _lastFFTItem.StartTime.Hour &&
                    fFTItem.StartTime.Minute == _lastFFTItem.StartTime.Minute &&
                    fFTItem.StartTime.Second == _lastFFTItem.StartTime.Second &&
                    _lastFFTItem.NoSamples == fFTItem.NoSamples &&
                    _lastFFTItem.AudioFiles.Count == fFTItem.AudioFiles.Count)
                    return;
            }

            _lastFFTItem = fFTItem;
            _cancelPressed = false;

            // Millisecond parts above 900 are rounded up to the next second before the truncation
            // below, so 12:00:00.950 becomes 12:00:01, while 12:00:00.600 becomes 12:00:00.
            if (fFTItem.StartTime.Millisecond > 900)
            {
                fFTItem.StartTime = fFTItem.StartTime.AddMilliseconds(1000 - fFTItem.StartTime.Millisecond);
            }

            fFTItem.StartTime = new DateTime(fFTItem.StartTime.Year, fFTItem.StartTime.Month, fFTItem.StartTime.Day, fFTItem.StartTime.Hour, fFTItem.StartTime.Minute, fFTItem.StartTime.Second);
            // Skips a repeat of the position already being computed, but never a marker request.
            if (IsBusy && fFTItem.MeasGuid == CurrentMeasurement && fFTItem.StartTime == CurrentPosition.StartTime && fFTItem.Marker == null)
                return;

            _ = Task.Run(() => Update(fFTItem));
            // Retry for measurement switches: if after one second CurrentPosition still belongs to
            // another measurement, the same item is sent to Update again.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1000).ConfigureAwait(false);
                if (!_cancelPressed && fFTItem != null && fFTItem.MeasGuid != Guid.Empty && fFTItem.MeasGuid != CurrentPosition.MeasGuid && ProjectService.SelectedMeasurements.Any(m => m.Id == fFTItem.MeasGuid))
                    Update(fFTItem);
            });
        }

        /// <summary>
        /// Sets _cancelPressed at once so the delayed retry in SetCursorTime is suppressed, then on
        /// a worker releases any waiting Update, cancels the shared token, clears the spectrum and,
        /// when enabled, raises SpectrumInvalidated and SpectrumReady so listeners get an empty
        /// result.
        /// </summary>
        public void Cancel(bool cancelPressed = false)
        {
            _cancelPressed = true;
            _ = Task.Run(() =>
            {
                if (_anyWaiting)
                    _cancelFFTResetEvent.Set();
                _cancelFFTCancelationToken.Cancel();
                IsBusy = false;
                Spectrum = null;
                if (IsEnabled)
                {
                    OnSpectrumInvalidated(true);
                    OnSpectrumReady();
                }
            });
        }

        /// <summary>
        /// Last result, or null when cleared, cancelled or not computable; only this class assigns
        /// it.
        /// </summary>
        public FFTSpectrum Spectrum
        {
            get => _spectrum;
            private set => _spectrum = value;
        }

        /// <summary>
        /// Number of lines; together with Span it fixes the block length in CalculateNoSamples.
        /// </summary>
        private int _lines = 6400;

        /// <summary>
        /// A change drops the exponential history, since block length and bin count change with it,
        /// raises SettingsChanged and, unless configuring, recomputes the current position on a
        /// worker.
        /// </summary>
        public int Lines
        {
            get => _lines;
            set
            {
                if (_lines != value)
                {
                    _lines = value;
                    _previousAverage = null;
                    OnSettingsChanged();
                    if (!IsConfiguring)
                        _ = Task.Run(() => Update(CurrentPosition));
                }
            }
        }


        /// <summary>
        /// Bins kept by the last DoFFT: one more than the index of the first bin at or above Span,
        /// or Lines when that index is not positive. With 4 Hz bins and a 25600 Hz span it is 6401.
        /// </summary>
        public int NewLines { get; private set; }

        private int _span = 25600;

        /// <summary>
        /// Upper frequency of the kept spectrum; a change is handled exactly like a change of
        /// Lines.
        /// </summary>
        public int Span
        {
            get => _span;
            set
            {
                if (_span != value)
                {
                    _span = value;
                    _previousAverage = null;
                    OnSettingsChanged();
                    if (!IsConfiguring)
                        _ = Task.Run(() => Update(CurrentPosition));
                }
            }
        }

        private FFTPostWeights _postWeight = FFTPostWeights.A;

        /// <summary>
        /// Vibration data always reports Z, so no acoustic weighting is applied to it. A new value
        /// recomputes unless configuring, but raises no SettingsChanged and keeps the exponential
        /// history.
        /// </summary>
        public FFTPostWeights PostWeight
        {
            get => IsVibration ? FFTPostWeights.Z : _postWeight;
            set
            {
                if (_postWeight != value)
                {
                    _postWeight = value;

                    if (!IsConfiguring)
                        _ = Task.Run(() => Update(CurrentPosition));
                }
            }
        }

        /// <summary>
        /// When set, Update does not clear the spectrum before long selections, and marker analysis
        /// does not remove excluded intervals.
        /// </summary>
        public bool IsFromToneAnalysis { get; set; } = false;
        /// <summary>
        /// Selects the dB reference in DoFFT, forces Z weighting and is copied onto each reported
        /// spectrum; every streamed packet overwrites it.
        /// </summary>
        public bool IsVibration { get; set; } = false;

        /// <summary>
        /// Packets arriving while a previous one is processed are dropped, not queued. Each packet
        /// is decoded and appended to _rawData; once a block is complete it becomes a spectrum. A
        /// block is the span and lines size, 16384 samples by default, or in linear mode one
        /// logging interval at 65536 Hz, so a 1 s interval needs 65536 samples. Exceptions are
        /// swallowed and IsBusy is cleared in finally.
        /// </summary>
        public void SetStreamedData(FFTStreamPacket streamPacket)
        {
            if (streamPacket == null || !IsEnabled)
                return;

            if (IsBusy)
                return;

            try
            {
                IsBusy = true;
                _cancelFFTCancelationToken = new CancellationTokenSource();

                // Packets are always treated as 65536 Hz, which also sets SampleRate for the FFT
                // and averaging that follow.
                _sampleRate = FFTService.DefaultSampleRate;
                var data = Decompress(streamPacket.Data, streamPacket.Scale);
                if (data == null)
                    return;

                _rawData.AddRange(data);
                IsVibration = streamPacket.IsVibration;

                var noSamples = CalculateNoSamples(FFTService.DefaultSampleRate);
                if (FFTAverage == FFTAverages.Linear)
                    noSamples = streamPacket.LoggingInterval * FFTService.DefaultSampleRate;
                if (_rawData.Count >= noSamples)
                {
                    var resultbuffer = _rawData.ToArray();
                    _rawData.Clear();

                    if (FFTAverage == FFTAverages.ExponentialFast || FFTAverage == FFTAverages.ExponentialSlow)
                    {
                        // Exponential mode splits the buffer into blocks and blends each into the
                        // running average; a remainder shorter than a block is kept for the next
                        // packet.
                        var offset = 0;
                        // With 16384-sample blocks and 40000 buffered samples, blocks start at 0
                        // and 16384, the last 7232 samples carry over, and SpectrumReady is raised
                        // once, after the last full block.
                        while (offset + noSamples <= resultbuffer.Length)
                        {
                            var averageData = resultbuffer.AsSpan(offset, noSamples);
                            var averageSpectrum = DoFFT(averageData.ToArray());
                            // Fast passes a time constant of 0.5 and slow 4.0, so the new block
                            // weighs 2/3 or 1/5 against the history; see ExponentialAveraging.
                            Spectrum = ExponentialAveraging(averageSpectrum, _previousAverage, FFTAverage == FFTAverages.ExponentialFast ? 0.5 : 4.0);
                            if (Spectrum?.Frequencies != null)
                                Bandwidth = Spectrum.Frequencies[1] - Spectrum.Frequencies[0];

                            offset += averageData.Length;
                            if (offset + noSamples > resultbuffer.Length)
                                OnSpectrumReady();
                        }

                        _rawData.AddRange(resultbuffer.AsSpan(offset).ToArray());
                    }
                    else
                    {
                        // Linear mode averages the whole buffer on a worker, reporting its length
                        // in seconds as the averaging time; IsBusy is already cleared by the
                        // finally block while this runs.
                        _ = Task.Run(() =>
                        {
                            Spectrum = CalculateAverageRange(resultbuffer, resultbuffer.Length / (double)SampleRate);
                            OnSpectrumReady();
                        });
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Wraps the raw packet in a minimal FLAC stream: the fLaC marker, a stream-info block
        /// whose minimum and maximum block size are a third of the byte count, then the packet
        /// bytes. The first read yields three-byte little-endian samples; up to 12288 bytes give at
        /// most 4096 samples. Any failure returns null.
        /// </summary>
        private static double[] Decompress(byte[] data, double correction)
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    var info = new StreamInfo
                    {
                        minimumBlockSize = (ushort)(data.Length / 3),
                        maximumBlockSize = (ushort)(data.Length / 3)
                    };

                    ms.Write(System.Text.Encoding.ASCII.GetBytes(@"fLaC"), 0, 4);
                    info.WriteBlockData(ms);

                    ms.Write(data, 0, data.Length);
                    ms.Position = 0;
                    try
                    {
                        using (var flacReader = new FlacReader(ms))
                        {
                            var buffer = new byte[0x3000];
                            var read = flacReader.Read(buffer, 0, buffer.Length);
                            if (read > 0)
                            {
                                var index = 0;
                                var index32 = 0;
                                var resultBuffer = new double[0x1000];

                                while (index < read)
                                {
                                    // The three bytes fill bits 8 to 31, so the top byte carries
                                    // the sign, and dividing by 256 restores the signed 24-bit
                                    // value: bytes 00 00 80 give int32 -2147483648 and sample
                                    // -8388608 times correction.
                                    var int32 = buffer[index] << 8 | buffer[index + 1] << 16 | buffer[index + 2] << 24;
                                    resultBuffer[index32++] = Convert.ToDouble(int32) * correction / 256d;
                                    index += 3;
                                }

                                // The array always has 4096 entries; when fewer samples were read
                                // the remaining entries stay zero.
                                return resultBuffer;
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Public entry to recompute: runs Update(CurrentPosition) on a worker when enabled and a
        /// position is set, otherwise cancels and clears the spectrum.
        /// </summary>
        public void Update()
        {
            if (IsEnabled && CurrentPosition?.StartTime != DateTime.MinValue)
                _ = Task.Run(() => Update(CurrentPosition));
            else
                Cancel(false);
        }

        /// <summary>
        /// Serializes FFT requests. Each item is queued in _positions; if a run is busy, the first
        /// new caller cancels it and waits in one-second steps until IsBusy drops, while later
        /// callers only queue and return. The caller that proceeds computes for the newest queued
        /// item, so intermediate positions are skipped. The result goes to Spectrum, and
        /// SpectrumReady is raised in finally unless another caller is waiting.
        /// </summary>
        protected void Update(FFTItem fFTItem)
        {
            if (!IsBusy)
                OnSpectrumInvalidated();

            fFTItem ??= new FFTItem();

            // Disabled service, or no position and no marker: only the position, its files and
            // sample rate are recorded and MeasurementChanged raised; no FFT runs. _isBusy is
            // cleared through the field, so IsBusyChanged is not raised.
            if (!IsEnabled || fFTItem.StartTime == DateTime.MinValue && fFTItem.Marker == null)
            {
                AudioFiles = fFTItem.AudioFiles;
                CurrentPosition = new FFTItem(fFTItem.AudioFiles, fFTItem.MeasGuid, fFTItem.StartTime, fFTItem.NoSamples, fFTItem.Marker);
                _sampleRate = GetSampleRate(fFTItem.AudioFiles.FirstOrDefault());
                OnMeasurementChanged();
                _isBusy = false;
                if (IsEnabled)
                {
                    OnSpectrumInvalidated();
                    OnSpectrumReady();
                }

                return;
            }

            if (IsBusy && fFTItem.MeasGuid == CurrentMeasurement && fFTItem.StartTime == CurrentPosition.StartTime && fFTItem.Marker == null)
                return;

            lock (_positions)
            {
                _positions.Add(fFTItem);
            }

            // Another caller already waits for the running computation and will pick up the item
            // just queued.
            if (_anyWaiting)
                return;

            if (IsBusy)
            {
                _anyWaiting = true;
                // Cancelling the token makes the running read or FFT stop at its next check, and
                // that run's finally block then sets the event. Waiting repeats every second for
                // as long as IsBusy stays true.
                _cancelFFTCancelationToken.Cancel();
                _cancelFFTResetEvent.Reset();
                var wait = _cancelFFTResetEvent.WaitOne(1000);
                while (!wait && IsBusy)
                    wait = _cancelFFTResetEvent.WaitOne(1000);
                _anyWaiting = false;
            }

            // A fresh source is needed because the previous one may already be cancelled; every
            // later check in this run reads it.
            _cancelFFTCancelationToken = new CancellationTokenSource();
            IsBusy = true;
            try
            {
                lock (_positions)
                {
                    if (!_positions.Any())
                    {
                        if (_anyWaiting) _cancelFFTResetEvent.Set();
                        IsBusy = false;
                        return;
                    }

                    // Compared before CurrentPosition is replaced, using this call's item rather
                    // than the newest queued one.
                    var isDifferentMeasurement = CurrentMeasurement != fFTItem.MeasGuid;
                    CurrentPosition = _positions.Last();
                    // IsSingle comes from the selected measurement and is forced off for markers,
                    // which keeps CurrentAudioFile's earliest-file fallback out of marker
                    // analysis.
                    CurrentPosition.IsSingle = this.ProjectService.SelectedMeasurements.FirstOrDefault(x => x.Id == CurrentPosition.MeasGuid)?.IsSingle ?? false;
                    if (CurrentPosition.Marker != null)
                        CurrentPosition.IsSingle = false;
                    AudioFiles = CurrentPosition.AudioFiles;
                    // On a measurement switch the rate is read from the file at the start time;
                    // IsConfiguring stops MeasurementChanged handlers that change Lines, Span or
                    // PostWeight from starting extra runs.
                    if (isDifferentMeasurement)
                    {
                        var file = CurrentAudioFile(CurrentPosition.MeasGuid, CurrentPosition.StartTime);
                        _sampleRate = GetSampleRate(file);
                        IsConfiguring = true;
                        OnMeasurementChanged();
                        IsConfiguring = false;
                    }

                    // While another caller waits, the queue is kept so that caller finds the
                    // newest item.
                    if (!_anyWaiting)
                        _positions.Clear();
                }

                var isMarker = CurrentPosition.Marker != null;
                var currentAudioFile = CurrentAudioFile(CurrentMeasurement, StartTime);
                // No file at the start time and no marker: the spectrum is cleared, and the
                // finally block still reports it.
                if (currentAudioFile == null && !isMarker)
                {
                    Spectrum = null;
                    return;
                }

                if (_hasFlac)
                {
                    if (!_anyWaiting && currentAudioFile != null)
                    {
                        // Selection length in seconds: the marker's elapsed time, or the sample
                        // count times the file's logging interval, so 30 samples at a 2 s interval
                        // give 60 s.
                        var totalSeconds = CurrentPosition.Marker != null ? CurrentPosition.Marker.ElapsedTime.TotalSeconds : CurrentPosition.NoSamples * currentAudioFile.LoggingInterval;
                        // For selections of 60 s or more the old spectrum is cleared and
                        // SpectrumReady raised first, so listeners see an empty result while the
                        // long read runs.
                        if (!IsFromToneAnalysis && totalSeconds >= 60)
                        {
                            Spectrum = null;
                            OnSpectrumReady();
                        }
                    }

                    if (isMarker)
                    {
                        List<Marker> markersInMeas = [CurrentPosition.Marker];
                        // A marker with no start time, other than the Total kinds, is looked up by
                        // name in every selected measurement; each match is copied with that
                        // measurement's serial number as Instrument so ReadAllData can find its
                        // measurement again.
                        if (StartTime == DateTime.MinValue && CurrentPosition.Marker.MarkerType != BKMarkerType.Total && CurrentPosition.Marker.MarkerType != BKMarkerType.TotalMinusExclude)
                        {
                            markersInMeas = [];
                            foreach (Measurement measurement in this.ProjectService.SelectedMeasurements)
                            {
                                var markers = measurement.Markers.Where(x => x.Name == CurrentPosition.Marker.Name).ToList();
                                markers.ForEach(x => markersInMeas.Add(new Marker { Name = x.Name, MarkerType = x.MarkerType, StartDateTimeOffset = x.StartDateTimeOffset, EndDateTimeOffset = x.EndDateTimeOffset, ElapsedTime = x.ElapsedTime, MarkerBrush = x.MarkerBrush, Instrument = measurement.SerialNumber }));
                            }
                        }

                        try
                        {
                            // Recorded range of the loaded files, used to clip a single marker or
                            // to fill open marker ends.
                            var realStart = AudioFiles.Min(x => x.StartTime);
                            var realEnd = AudioFiles.Max(x => x.EndTime);

                            // A single marker overlapping the recordings is clipped to them, so a
                            // marker from 10:00 to 10:30 over files from 10:05 to 10:20 becomes
                            // 10:05 to 10:20. With several markers, MinValue starts and MaxValue
                            // ends are replaced by the recorded bounds.
                            if (markersInMeas.Count == 1)
                            {
                                var marker = markersInMeas.First();
                                if (marker.StartTime < realEnd && marker.EndTime > realStart)
                                {
                                    marker.StartDateTimeOffset = realStart < marker.StartTime ? marker.StartTime : realStart;
                                    marker.EndDateTimeOffset = realEnd > marker.EndTime ? marker.EndTime : realEnd;
                                }
                            }
                            else
                            {
                                markersInMeas.ForEach(x => x.StartDateTimeOffset = x.StartTime == DateTime.MinValue ? realStart : x.StartTime);
                                markersInMeas.ForEach(x => x.EndDateTimeOffset = x.EndTime == DateTime.MaxValue ? realEnd : x.EndTime);
                            }

                            Spectrum = ReadAllData(markersInMeas);
                        }
                        catch (Exception)
                        {
                        }

                        // Marker requests end here; the offset-based read below handles cursor
                        // positions. An exception leaves Spectrum unassigned.
                        return;
                    }

                    try
                    {
                        // Offset into the current file where reading starts: StartTime 10:00:07 in
                        // a file starting at 10:00:00 reads from 7 s.
                        Spectrum = ReadAllData(StartTime - currentAudioFile.StartTime);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // Runs after every early return too: clears IsBusy, reports the result unless a
                // waiting caller will compute again, and sets the event that releases that caller.
                IsBusy = false;
                if (!_anyWaiting) OnSpectrumReady();
                _cancelFFTResetEvent.Set();
            }
        }

        /// <summary>
        /// Tries, in order, the WAV header, the LinearDelta of the companion peltavel file and the
        /// FLAC header. Non-Windows hosts, an empty file list, a missing or unreadable file or any
        /// exception give 65536.
        /// </summary>
        private int GetSampleRate(FFTAudioFile audioFile)
        {
            //If is enviro or measurement add flac version read sampleRate, else return default sample rate
            var sampleRate = FFTService.DefaultSampleRate;
            if (!IsWindows || !_hasFlac || string.IsNullOrEmpty(audioFile?.FileName) || !File.Exists(audioFile.FileName))
                return sampleRate;

            try
            {
                if (audioFile.FileName.EndsWith(@".wav"))
                {
                    using (var wavReader = new WaveFileReader(audioFile.FileName))
                        sampleRate = wavReader.WaveFormat.SampleRate;
                }
                else
                {
                    var rate = GetSamplerateFromPeltavelFile(audioFile.FileName);
                    if (rate > 0)
                    {
                        sampleRate = rate;
                    }
                    else
                    {
                        using (var FlacReader = new FlacReader(audioFile.FileName))
                            sampleRate = FlacReader.WaveFormat.SampleRate;
                    }
                }
            }
            catch (Exception)
            {
            }

            return sampleRate;
        }

        /// <summary>
        /// Builds the metadata path by turning _flac into flac and removing two extensions, so
        /// dir/rec.abc.flac becomes dir/rec, or dir/rec.flac.peltavel when dir/rec does not exist.
        /// Returns -1 when there is no such file or no positive LinearDelta.
        /// </summary>
        private int GetSamplerateFromPeltavelFile(string fileame)
        {
            var samplerate = -1;
            // for HF Listen, _flac is added to the filename
            if (fileame.Contains(@"_flac"))
                fileame = fileame.Replace("_flac", "flac");

            var fileName = Path.Combine(Path.GetDirectoryName(fileame),
                Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fileame)));
            if (!File.Exists(fileName))
                fileName = fileName + ".flac.peltavel";
            if (File.Exists(fileName))
            {
                var doc = new XmlDocument();
                doc.Load(fileName);
                // The time sequence's LinearDelta is the sample period in BKTimeSpan ticks.
                var node = doc.DocumentElement.SelectSingleNode(@"ClockSource/Table/Sequence/IndexMapping/LinearDelta");
                // The rate is ticks per second over ticks per sample, truncated to an integer, so
                // a period of one 48000th of a second gives 48000.
                if (node != null && long.TryParse(node.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture,
                    out long samplePeriodTicks) && samplePeriodTicks > 0)
                    samplerate = (int)(PRIROLOR.Platform.Data.BKTimeSpan.TicksPerSecond / samplePeriodTicks);
            }

            return samplerate;
        }

        /// <summary>
        /// Returns true for a null or empty list, and otherwise false only if a WAV file opened
        /// here lacks a bkdk chunk; missing files, non-WAV files and files that fail to open do not
        /// affect the result.
        /// </summary>
        public bool ContainsWavChunk(List<FFTAudioFile> audioFiles)
        {
            if (audioFiles?.Count > 0)
            {
                var hasBkChunk = true;
                foreach (var measurementFile in audioFiles)
                {
                    if (!File.Exists(measurementFile.FileName))
                        continue;

                    if (measurementFile != null && measurementFile.FileName.EndsWith(@".wav"))
                    {
                        try
                        {
                            using (var WavReader = new WaveFileReader(measurementFile.FileName))
                            {
                                var ExtraChunks = WavReader.ExtraChunks;
                                if (!ExtraChunks.Any(x => x.IdentifierAsString == @"bkdk"))
                                    hasBkChunk = false;

                                var chunk = ExtraChunks.FirstOrDefault(x => x.IdentifierAsString == @"bkdk");
                                if (chunk == null)
                                    hasBkChunk = false;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                return hasBkChunk;
            }

            return true;
        }
        /// <summary>
        /// Reads length samples from offset as doubles. The length is cut to what remains after the
        /// offset, counted in frames for WAV and in three-byte units for FLAC. Returns null when no
        /// files are loaded, the file is missing, the read comes up short, cancellation is
        /// requested or an exception is thrown. Both branches force a garbage collection and wait
        /// for finalizers before returning.
        /// </summary>
        private async Task<double[]> GetData(FFTAudioFile audioFile, TimeSpan offset, long length, double correction)
        {
            if (!_hasFlac || !File.Exists(audioFile.FileName))
                return null;

            if (audioFile.FileName.EndsWith(@".wav"))
            {
                try
                {
                    using (var WavReader = new WaveFileReader(audioFile.FileName))
                    {
                        var nbits = WavReader.WaveFormat.BitsPerSample;
                        var nbBlockAlign = WavReader.WaveFormat.BlockAlign;

                        _bkdkChunkData = BkdkDescriptor.ReadChunk(WavReader, WavReader.WaveFormat.Channels);
                        // Only mono WAV files with a readable bkdk chunk are used; the chunk's
                        // calibration factor divided by 2^23 then replaces the passed correction.
                        if (WavReader.WaveFormat.Channels != 1 || _bkdkChunkData == null)
                            return null;

                        if (_bkdkChunkData.ChannelData.Count > 0)
                            correction = _bkdkChunkData.ChannelData[0].CalibrationFactor / Math.Pow(2, 23);

                        WavReader.CurrentTime = offset;
                        if (length > (WavReader.Length - WavReader.Position) / nbBlockAlign)
                            length = (WavReader.Length - WavReader.Position) / nbBlockAlign;

                        var buffer24 = new byte[length * nbBlockAlign];
                        var read = await WavReader.ReadAsync(buffer24, _cancelFFTCancelationToken.Token).ConfigureAwait(false);
                        if (read == buffer24.Length && !_cancelFFTCancelationToken.IsCancellationRequested)
                        {
                            var index = 0;
                            var index32 = 0;
                            var data = new double[length];
                            for (; index < buffer24.Length && !_cancelFFTCancelationToken.IsCancellationRequested; index += nbBlockAlign)
                            {
                                // 16-bit samples land in bits 16 to 31 and 24-bit ones in bits 8
                                // to 31, so after dividing by 256 a 16-bit sample s becomes s
                                // times 256, the same scale as 24-bit data. The loop steps by
                                // BlockAlign bytes.
                                var int32 = nbits == 16 ? buffer24[index] << 16 | buffer24[index + 1] << 24 : buffer24[index] << 8 | buffer24[index + 1] << 16 | buffer24[index + 2] << 24;
                                data[index32++] = Convert.ToDouble(int32) * correction / 256d;
                            }

                            return _cancelFFTCancelationToken.IsCancellationRequested ? null : data;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                try
                {
                    using (var FlacReader = new FlacReader(audioFile.FileName))
                    {
                        FlacReader.CurrentTime = offset;
                        // FLAC data is taken as three bytes per sample, so the remaining byte
                        // count is divided by 3 to get samples.
                        if (length > (FlacReader.Length - FlacReader.Position) / 3)
                            length = (FlacReader.Length - FlacReader.Position) / 3;

                        var buffer24 = new byte[length * 3];
                        var read = await FlacReader.ReadAsync(buffer24, _cancelFFTCancelationToken.Token).ConfigureAwait(false);
                        if (read == buffer24.Length && !_cancelFFTCancelationToken.IsCancellationRequested)
                        {
                            var index = 0;
                            var index32 = 0;
                            var data = new double[length];
                            while (index < buffer24.Length)
                            {
                                var int32 = buffer24[index] << 8 | buffer24[index + 1] << 16 | buffer24[index + 2] << 24;
                                data[index32++] = Convert.ToDouble(int32) * correction / 256d;
                                index += 3;
                            }

                            return _cancelFFTCancelationToken.IsCancellationRequested ? null : data;
                        }
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            return null;
        }

        /// <summary>
        /// Runs on pool threads from CalculateAverageRange; the lock is needed because several
        /// blocks add to the same list at once. List order follows completion, not time, which the
        /// energy sum in LinearAveraging does not depend on.
        /// </summary>
        private void DoOneFFT(double[] data, IList<FFTSpectrum> spectrums, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var spectrum = DoFFT(data);
            lock (spectrums)
            {
                spectrums.Add(spectrum);
            }
        }

        /// <summary>
        /// Applies a Hanning window to the array in place, so callers pass a copy. At the default
        /// rate a block whose length is not a power of two is resampled to 48000 Hz first.
        /// Power-of-two lengths use the radix-2 FFT, others the Bluestein transform. Magnitudes are
        /// multiplied by the square root of 2, converted to dB against 1e-6 for vibration or 2e-5
        /// otherwise, and cut at Span. Cancellation or a resampling failure returns null.
        /// </summary>
        private FFTSpectrum DoFFT(double[] data)
        {
            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            var spectrum = new FFTSpectrum();
            var window = new Hanning();
            window.ApplyInPlace(data);

            Complex[] fftResult = null;
            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            // Local rate for the frequency axis; it becomes 48000 when the block is resampled,
            // while SampleRate keeps its value.
            var sampleRate = SampleRate;
            // With a 25600 Hz span and 3200 lines a 65536 Hz block has 8192 samples and needs no
            // resampling; a 10000 Hz span with 6400 lines gives 41943 samples, which is resampled.
            if (SampleRate == FFTService.DefaultSampleRate && !IsPowerOfTwo(data.Length))
            {
                //If enviro samplerate 65536 is not power of two, resample to 48000
                try
                {
                    var resampler = new BKResampler(true, 2, false, 64, 32);
                    resampler.SetRates(SampleRate, 48000);
                    var len = resampler.ResamplePrepare(data.Length, 1, out var resampleInBuffer, out var offset);

                    Array.Copy(data, 0, resampleInBuffer, offset, len);
                    var resampleOutBuffer = new double[data.Length];
                    var count = resampler.ResampleOut(resampleOutBuffer, 0, len, resampleOutBuffer.Length, 1) + 1;
                    var results = new double[count];
                    Array.Copy(resampleOutBuffer, 0, results, 0, count);

                    data = results;
                    sampleRate = 48000;
                }
                catch (Exception)
                {
                    return null;
                }
            }

            fftResult = IsPowerOfTwo(data.Length) ? FFT.Forward(data) : Bluestein.Forward(data);

            var magnitudes = FFT.Magnitude(fftResult);
            var freqs = FFT.FrequencyScale(magnitudes.Length, sampleRate);

            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            // With 16384 samples at 65536 Hz the bins are 4 Hz apart, so the first bin at or above
            // 25600 Hz is index 6400 and the 6401 bins from 0 to 25600 Hz are kept.
            var indexFreq = freqs.IndexOf(x => x >= this.Span);
            NewLines = indexFreq > 0 ? indexFreq + 1 : Lines;
            var rmsFactor = Math.Sqrt(2);

            var magnitudeSpan = magnitudes.AsSpan(0, Math.Min(magnitudes.Length, NewLines));
            spectrum.Magnitude = new double[magnitudeSpan.Length];
            for (int i = 0; i < magnitudeSpan.Length; i++)
                spectrum.Magnitude[i] = GeneralHelper.TodB(rmsFactor * magnitudeSpan[i], IsVibration ? 1e-6 : 2e-5, false);

            spectrum.Frequencies = freqs.AsSpan(0, Math.Min(magnitudes.Length, NewLines)).ToArray();

            return spectrum;
        }

        protected virtual void OnSpectrumInvalidated(bool busy = true) => SpectrumInvalidated?.Invoke(this, new EventArgs());

        /// <summary>
        /// Drops a spectrum computed under a cancelled token, records its last frequency in the
        /// static LastFrequency (25600 when there is none), stamps the vibration flag and unit,
        /// then raises SpectrumReady.
        /// </summary>
        private void OnSpectrumReady()
        {
            if (_cancelFFTCancelationToken.IsCancellationRequested && Spectrum != null)
                Spectrum = null;

            LastFrequency = Spectrum?.Frequencies?.LastOrDefault() ?? 25600;
            if (Spectrum != null)
            {
                Spectrum.IsVibration = IsVibration;
                Spectrum.Unit = IsVibration && UseEngineeringUnit ? UnitHelper.UnitVibration : @"dB";
            }
            
            SpectrumReady?.Invoke(this, new EventArgs());
        }

        private void OnMeasurementChanged() => MeasurementChanged?.Invoke(this, new EventArgs());

        private void OnSettingsChanged() => SettingsChanged?.Invoke(this, new EventArgs());

        /// <summary>
        /// Scale factor for raw FLAC samples: 0.04335 unless a peltavel file, found by the same
        /// path rules as GetSamplerateFromPeltavelFile, supplies a CalibrationSensitivity, which
        /// the numeric overload then converts. An empty name gives 1.
        /// </summary>
        public static double GetCorrectionFactor(string flacFileName)
        {
            if (string.IsNullOrEmpty(flacFileName))
                return 1; // Most important is to prevent error. Should not happened.

            var correctionFactor = 0.04335;
            // for HF Listen, _flac is added to the filename
            if (flacFileName.Contains(@"_flac"))
                flacFileName = flacFileName.Replace("_flac", "flac");

            var fileName = Path.Combine(Path.GetDirectoryName(flacFileName),
                Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(flacFileName)));
            if (!File.Exists(fileName))
                fileName += ".flac.peltavel";
            if (File.Exists(fileName))
            {
                var doc = new XmlDocument();
                doc.Load(fileName);

                var calibrationSensitivity = correctionFactor;
                var node = doc.DocumentElement.SelectSingleNode(@"MeasurementChain/Configuration/Signal/CalibrationSensitivity");
                if (node != null && double.TryParse(node.InnerText, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var calSens))
                    calibrationSensitivity = calSens;

                correctionFactor = GetCorrectionFactor(calibrationSensitivity);
            }

            return correctionFactor;
        }

        /// <summary>
        /// Converts a fixed peak level divided by the sensitivity to dB and back with the same 2e-5
        /// reference, then scales it by the square root of 2 over 2^23 − 1, the largest positive
        /// 24-bit sample value.
        /// </summary>
        public static double GetCorrectionFactor(double calibrationSensitivity)
        {
            var peakpascal = 15.6263 / Math.Sqrt(2);
            var peak = GeneralHelper.TodB(peakpascal / calibrationSensitivity, 2e-5, false);
            return Math.Sqrt(2) * GeneralHelper.FromdB(peak, 2e-5, false) / (Math.Pow(2, 23) - 1);
        }

        /// <summary>
        /// Reads the cursor's window: CalculateTotalintervals fixes its length in whole seconds, at
        /// most one logging interval or the marker length, and samples are collected from the
        /// current file onward into one buffer, continuing into the next file at a boundary. Each
        /// piece is faded in unless first and out unless last. A missing next file cancels the
        /// token, so the method returns null instead of a partial buffer.
        /// </summary>
        private FFTSpectrum ReadAllData(TimeSpan offset)
        {
            var audioFile = CurrentAudioFile(CurrentMeasurement, StartTime);
            if (audioFile == null || _cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            var totalintervals = CalculateTotalintervals(audioFile, offset);
            var noSamples = totalintervals * SampleRate;
            var loopTime = StartTime;

            var mergedData = new double[noSamples];
            var dataOffset = 0;
            var smoothEndStart = 0;
            while (dataOffset < noSamples)
            {
                // A piece is the smaller of what is still needed and the whole seconds left in the
                // file after the offset: 5 s needed from a file with 2.6 s left reads 2 s, then 3
                // s from the next file at offset 0.
                var length = Math.Min(noSamples - dataOffset, (int)(audioFile.Duration.TotalSeconds - offset.TotalSeconds) * SampleRate);
                // Result blocks this worker thread until the asynchronous read completes.
                var data = GetData(audioFile, offset, length, audioFile.CorrectionFactor).Result;
                if (data == null || _cancelFFTCancelationToken.IsCancellationRequested)
                    return null;

                Smoothen(data, smoothEndStart > 0, smoothEndStart < totalintervals - 1);
                data.CopyTo(mergedData.AsSpan(dataOffset));
                if ((data.Length + dataOffset) == noSamples)
                {
                    break;
                }

                audioFile = CurrentAudioFile(CurrentMeasurement, loopTime.AddSeconds(data.Length / (double)SampleRate));
                if (audioFile == null)
                    _cancelFFTCancelationToken.Cancel();

                offset = TimeSpan.FromSeconds(0);
                dataOffset += data.Length;
                smoothEndStart++;

                if (_cancelFFTCancelationToken.IsCancellationRequested)
                    return null;
            }

            return CalculateAverageRange(mergedData, mergedData.Length / (double)SampleRate);
        }

        /// <summary>
        /// Works in two passes. The first keeps markers with a file at their start and a positive
        /// length and sums their recorded seconds into one buffer size. The second reads each kept
        /// marker in time order across file boundaries, removes logging intervals covered by
        /// Exclude markers, fades the joins between markers and appends the data to the merged
        /// buffer. AverageTime becomes the seconds read less one logging interval per removed
        /// interval.
        /// </summary>
        private FFTSpectrum ReadAllData(IList<Marker> markers)
        {
            if (!markers.Any())
                return null;

            // Step 1: Total no of intervals and filter audiofiles with markers in range
            var totalIntervals = 0;

            IList<Marker> markersInDataIntervals = new List<Marker>();
            foreach (var marker in markers)
            {
                // The measurement is the selected one whose span contains the marker and whose
                // serial number equals the marker's Instrument, falling back to the current
                // measurement.
                var measurement = this.ProjectService.SelectedMeasurements
                    .FirstOrDefault(m =>
                        m.StartDateTimeOffset.DateTime <= marker.StartTime &&
                        m.EndDateTimeOffset.DateTime >= marker.EndTime &&
                        m.SerialNumber == marker.Instrument)
                    ?? this.ProjectService.SelectedMeasurements.FirstOrDefault(x => x.Id == CurrentMeasurement);

                // For markers other than the Total kinds a file must contain the marker start
                // exactly; Total markers may also use the gap and single-measurement fallbacks.
                var audioFile = CurrentAudioFile(measurement?.Id ?? CurrentMeasurement, marker.StartTime, marker.MarkerType != BKMarkerType.Total && marker.MarkerType != BKMarkerType.TotalMinusExclude);
                if (audioFile != null && marker.ElapsedTime > TimeSpan.Zero)
                {
                    markersInDataIntervals.Add(marker);
                    totalIntervals += CalculateTotalintervals(audioFile, marker, measurement?.Id ?? CurrentMeasurement);
                }
            }

            if (totalIntervals == 0)
                return null;

            var noSamples = totalIntervals * SampleRate;
            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            var averageTime = 0d;
            var mergedData = new double[noSamples];
            var dataOffset = 0;
            var smoothEndStart = 0;

            foreach (var marker in markersInDataIntervals.OrderBy(x => x.StartTime))
            {
                var measurement = this.ProjectService.SelectedMeasurements
                    .FirstOrDefault(m =>
                        m.StartDateTimeOffset.DateTime <= marker.StartTime &&
                        m.EndDateTimeOffset.DateTime >= marker.EndTime &&
                        m.SerialNumber == marker.Instrument)
                    ?? this.ProjectService.SelectedMeasurements
                        .FirstOrDefault(x => x.Id == CurrentMeasurement);

                // Counts loaded files of any measurement that overlap the marker; a piece read for
                // the marker gets a fade-out while its index is below this count minus one.
                var numberOfRecordings = AudioFiles.Count(x => x.StartTime <= marker.EndTime && x.EndTime >= marker.StartTime);
                var audioFile = CurrentAudioFile(measurement?.Id ?? CurrentMeasurement, marker.StartTime);
                var loggingInterval = audioFile.LoggingInterval;
                var numberOfSamples = loggingInterval * SampleRate;

                // Reading starts at the later of the marker start and the file start, so a marker
                // beginning in a gap starts with the next file.
                var loopTime = marker.StartTime < audioFile.StartTime ? audioFile.StartTime : marker.StartTime;
                var firstLoopTime = loopTime;
                var numberOfIntervals = CalculateTotalintervals(audioFile, marker, measurement?.Id ?? CurrentMeasurement);
                var noOfSamples = numberOfIntervals * SampleRate;
                var data = new double[noOfSamples];
                // Exclude markers are ignored during tone analysis and when no measurement was
                // found.
                var excludeMarkers = measurement == null || IsFromToneAnalysis ? [] : measurement.Markers.Where(x => x.MarkerType == BKMarkerType.Exclude).ToList();
                var excludeMarkersInRange = excludeMarkers.Where(x => x.StartTime <= marker.EndTime && x.EndTime >= marker.StartTime);

                // Step 2: Fill up whole archivement
                var dataOffset1 = 0;
                var smootheStart = 0;
                var offset = loopTime - audioFile.StartTime;
                while (dataOffset1 < noOfSamples)
                {
                    var length = Math.Min(noOfSamples - dataOffset1, (int)(audioFile.Duration.TotalSeconds - offset.TotalSeconds) * SampleRate);
                    var data1 = GetData(audioFile, offset, length, audioFile.CorrectionFactor).Result;
                    if (data1 == null || _cancelFFTCancelationToken.IsCancellationRequested)
                        return null;

                    Smoothen(data1, smootheStart > 0, smootheStart < numberOfRecordings - 1);
                    data1.CopyTo(data.AsSpan(dataOffset1));
                    if ((data1.Length + dataOffset1) == noOfSamples)
                    {
                        break;
                    }

                    loopTime = loopTime.AddSeconds(data1.Length / (double)SampleRate);
                    audioFile = CurrentAudioFile(measurement?.Id ?? CurrentMeasurement, loopTime);
                    // Here a missing next file ends reading and keeps what was read, leaving the
                    // rest of data at zero.
                    if (audioFile == null)
                    {
                        break;
                    }

                    offset = TimeSpan.FromSeconds(0);
                    dataOffset1 += data1.Length;
                    smootheStart++;

                    if (_cancelFFTCancelationToken.IsCancellationRequested)
                        return null;
                }

                // Counts the full marker buffer, zero tail included; one logging interval is
                // subtracted below for each excluded interval.
                averageTime += data.Length / (double)SampleRate;
                var removedDataIndex = 0;

                // Some audio files in range - so result is more complex
                if (excludeMarkersInRange.Any() && marker.MarkerType != BKMarkerType.Total && marker.MarkerType != BKMarkerType.Exclude)
                {
                    // May be fractional, and the loop below runs for every started interval: a 12
                    // s marker at a 5 s interval gives 2.4, so indices 0 to 2 are checked.
                    var markerNoOfIntervals = (double)data.Length / numberOfSamples;
                    var loopTime2 = firstLoopTime;
                    List<SampleItem> samples = new List<SampleItem>();
                    List<SampleItem> validSamples = new List<SampleItem>();

                    // Each interval is filed by its start time, moved to a file start when it
                    // falls in a recording gap, into the excluded list or validSamples.
                    for (var i = 0; i < markerNoOfIntervals; i++)
                    {
                        var audFile = CurrentAudioFile(measurement?.Id ?? CurrentMeasurement, loopTime2);
                        if (audFile != null && loopTime2 < audFile.StartTime)
                            loopTime2 = audFile.StartTime; // check for gap in record 

                        if (SampleExcluded(loopTime2))
                            samples.Add(new SampleItem(i, loopTime2));
                        else
                            validSamples.Add(new SampleItem(i, loopTime2));

                        loopTime2 = loopTime2.AddSeconds(loggingInterval);
                    }

                    // Builds dataTemp by moving kept intervals left over excluded ones: each
                    // excluded interval shifts later data back by numberOfSamples, adds that to
                    // removedDataIndex and takes one logging interval off averageTime. Intervals
                    // bordering an exclusion are faded at the join, and firstSample marks the
                    // start of a new run of excluded intervals, which copies the data in front of
                    // it.
                    if (samples.Any())
                    {
                        var counter = 0;
                        var firstSample = true;
                        var firstCounter = 0;
                        var dataTemp = new double[data.Length];
                        foreach (var sample in samples)
                        {
                            var currentSample = sample;
                            var sampleAfterIsExcluded = SampleExcluded(currentSample.Time.AddSeconds(loggingInterval));
                            var sampleBeforeMarkerIsExcluded = sample.Time > marker.StartTime && SampleExcluded(currentSample.Time.AddSeconds(-loggingInterval));
                            if (firstSample)
                            {
                                counter = 0;
                                firstCounter = sample.Idx * numberOfSamples;
                                if (!LastValidSample(sample, validSamples) && sample.Time > marker.StartTime && (sample.Time - validSamples.FirstOrDefault(x => x.Idx == sample.Idx - 1).Time).TotalSeconds == loggingInterval)
                                {
                                    // Smooth end of interval start
                                    Smoothen(data, false, true, (sample.Idx - 1) * numberOfSamples, numberOfSamples);
                                    if (!sampleAfterIsExcluded)
                                        Array.Copy(data, (sample.Idx - 1) * numberOfSamples, dataTemp, firstCounter - numberOfSamples - removedDataIndex, numberOfSamples);
                                }

                                if (FirstValidSample(sample, validSamples) || sample.Time.AddSeconds(-loggingInterval) == marker.StartTime || sample == samples.FirstOrDefault())
                                    Array.Copy(data, 0, dataTemp, 0, firstCounter);
                            }

                            if (!sampleAfterIsExcluded && !FirstValidSample(sample, validSamples) && sample.Time != marker.StartTime && sample.Time < marker.EndTime.AddSeconds(-loggingInterval))
                            {
                                // Smooth end of interval start
                                Smoothen(data, true, false, (sample.Idx + 1) * numberOfSamples, numberOfSamples);
                                Array.Copy(data, (sample.Idx + 1) * numberOfSamples, dataTemp, sample.Idx * numberOfSamples - removedDataIndex, numberOfSamples);
                            }

                            counter++;
                            if (!(sampleBeforeMarkerIsExcluded || sampleAfterIsExcluded) || (!firstSample && !sampleAfterIsExcluded && sample.Time < marker.EndTime.AddSeconds(-loggingInterval)))
                                Array.Copy(data, (sample.Idx + 1) * numberOfSamples, dataTemp, firstCounter, data.Length - firstCounter - (counter * numberOfSamples));

                            removedDataIndex += numberOfSamples;
                            firstSample = !sampleAfterIsExcluded;
                            averageTime -= loggingInterval;
                        }

                        // data shrinks by one interval's samples per excluded interval: a 10 s
                        // marker at a 1 s interval and 65536 Hz with 2 excluded intervals keeps 8
                        // × 65536 = 524288 samples.
                        data = new double[data.Length - removedDataIndex];
                        Array.Copy(dataTemp, 0, data, 0, data.Length);
                    }
                }

                // Joins between markers: each marker's data is faded in unless it is the first
                // marker and faded out unless it is the last.
                Smoothen(data, smoothEndStart > 0, smoothEndStart < markersInDataIntervals.Count - 1);
                // After trimming, mergedData is shortened by the removed count while keeping the
                // markers already appended; with no earlier data a new buffer is enough.
                if (removedDataIndex > 0)
                {
                    if (dataOffset > 0)
                    {
                        var dataTemp = new double[dataOffset];
                        Array.Copy(mergedData, 0, dataTemp, 0, dataOffset);
                        mergedData = new double[mergedData.Length - removedDataIndex];
                        dataTemp.CopyTo(mergedData, 0);
                    }
                    else
                    {
                        // Only one marker - data has been readjusted according to exclude markers - performed above
                        mergedData = new double[mergedData.Length - removedDataIndex];
                    }
                }

                data.CopyTo(mergedData.AsSpan(dataOffset));

                dataOffset += data.Length;
                smoothEndStart++;
            }

            AverageTime = averageTime;
            return CalculateAverageRange(mergedData, averageTime);
        }

        /// <summary>
        /// True when the interval right after sample is valid and is the marker's first valid
        /// interval.
        /// </summary>
        private static bool FirstValidSample(SampleItem sample, IList<SampleItem> samples)
        {
            var after = samples.FirstOrDefault(x => x.Idx == sample.Idx + 1);
            return after != null && after == samples.FirstOrDefault();
        }

        /// <summary>
        /// True when the interval right before sample is valid and is the marker's last valid
        /// interval.
        /// </summary>
        private static bool LastValidSample(SampleItem sample, IList<SampleItem> samples)
        {
            var before = samples.FirstOrDefault(x => x.Idx == sample.Idx - 1);
            return before != null && before == samples.LastOrDefault();
        }

        /// <summary>
        /// A 12 s marker at 5 s intervals within one file counts 5 at 0 s, 5 at 5 s and 2 at 10 s,
        /// giving 12; a step landing in a recording gap adds nothing. Cancellation stops the walk
        /// and returns the seconds counted so far.
        /// </summary>
        private int CalculateTotalintervals(FFTAudioFile audioFile, Marker marker, Guid measurementID)
        {
            var totalseconds = 0;
            var loggingInterval = audioFile.LoggingInterval;
            if (marker != null)
            {
                var time = marker.StartTime;
                var endTime = marker.EndTime;

                // The marker is walked in steps of the first file's logging interval, and only
                // seconds lying inside a file of this measurement count, so gaps add nothing. A
                // final partial step counts the seconds until the marker or the file ends,
                // whichever comes first.
                do
                {
                    var tempFile = AudioFiles.FirstOrDefault(x => x.MeasGuid == measurementID && x.StartTime <= time && x.EndTime > time);
                    if (tempFile != null)
                        totalseconds += marker.EndTime >= time.AddSeconds(tempFile.LoggingInterval)
                        ? tempFile.LoggingInterval
                        : (int)((tempFile.EndTime < marker.EndTime ? tempFile.EndTime : marker.EndTime) - time).TotalSeconds;
                    time = time.AddSeconds(audioFile.LoggingInterval);
                } while ((time < endTime) && !_cancelFFTCancelationToken.IsCancellationRequested);
            }

            return totalseconds;
        }

        /// <summary>
        /// For a marker position it defers to the marker overload. Otherwise it adds the whole
        /// seconds left in successive files until one logging interval is reached, then caps the
        /// total at that interval: 2 s left in one file plus a 10 s next file at a 5 s interval
        /// give 12, capped to 5. If the files run out first, the smaller total is returned.
        /// </summary>
        private int CalculateTotalintervals(FFTAudioFile audioFile, TimeSpan offset)
        {
            // Current total time of sampled data
            var totalseconds = 0;
            // Total sampled seconds per sample
            var loggingInterval = audioFile.LoggingInterval;

            if (CurrentPosition.Marker != null)
            {
                return CalculateTotalintervals(audioFile, CurrentPosition.Marker, CurrentMeasurement);
            }

            do
            {
                totalseconds += (int)(audioFile.Duration - offset).TotalSeconds;

                if (totalseconds >= loggingInterval)
                {
                    //Enough data to calc Fft.
                    break;
                }

                //No more data
                offset = TimeSpan.FromSeconds(0);
                // The next file is looked up at the position start plus the seconds counted so
                // far.
                audioFile = CurrentAudioFile(CurrentMeasurement, CurrentPosition.StartTime.AddSeconds(totalseconds));
            }
            while (audioFile != null);

            if (totalseconds > loggingInterval)
                totalseconds = loggingInterval;

            return totalseconds;
        }

        /// <summary>
        /// Needs CurrentPosition to hold a marker. Always false for Exclude and Total markers;
        /// otherwise true when an Exclude marker of the current measurement covers time, start
        /// inclusive and end exclusive.
        /// </summary>
        private bool SampleExcluded(DateTime time)
        {
            if (CurrentPosition.Marker.MarkerType == BKMarkerType.Exclude || CurrentPosition.Marker.MarkerType == BKMarkerType.Total)
                return false;

            var measurement = this.ProjectService.SelectedMeasurements.FirstOrDefault(x => x.Id == CurrentMeasurement);
            if (measurement == null) return false;
            var excludeMarker = measurement.Markers.FirstOrDefault(x => x.MarkerType == BKMarkerType.Exclude && x.StartTime <= time && x.EndTime > time);
            return excludeMarker != null;
        }

        /// <summary>
        /// Cuts data into blocks of CalculateNoSamples length starting every third of a block,
        /// transforms each block on its own task, waits for all and energy-averages them. Returns
        /// null when data is shorter than one block or on cancellation. With 16384-sample blocks, 1
        /// s at 65536 Hz gives 10 blocks at offsets 0 to 49149, and ObservationTime grows from 0.25
        /// s by 0.25/3 per further block to 1.0 s. A result is queued for tone analysis when
        /// AnalyzeTones is set.
        /// </summary>
        private FFTSpectrum CalculateAverageRange(double[] data, double averagetime)
        {
            if (data == null || _cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            AverageTime = averagetime;

            var dataOffset = 0;
            var spectrums = new List<FFTSpectrum>();
            var noSamples = CalculateNoSamples(SampleRate);
            var observationtime = 1d / (SampleRate / (double)noSamples);

            ObservationTime = 0;
            if (noSamples > data.Length) return null;
            var tasks = new List<Task>();
            while (dataOffset + noSamples <= data.Length)
            {
                if (_cancelFFTCancelationToken.IsCancellationRequested)
                    return null;

                var tempData = data.AsSpan(dataOffset, noSamples).ToArray();
                // tempData is a fresh copy per block, so the in-place window in DoFFT never alters
                // the shared buffer or the overlapping neighbour blocks.
                tasks.Add(Task.Run(() => DoOneFFT(tempData, spectrums, _cancelFFTCancelationToken.Token)));
                ObservationTime = ObservationTime == 0 ? observationtime : ObservationTime + observationtime / 3;
                dataOffset += noSamples / 3;
            }

            // If the token is cancelled during the wait, WaitAll throws OperationCanceledException
            // instead of returning.
            if (!_cancelFFTCancelationToken.IsCancellationRequested)
                Task.WaitAll(tasks.ToArray(), _cancelFFTCancelationToken.Token);

            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            // Linear, ExponentialFast, ExponentialSlow
            var spectrum = LinearAveraging(spectrums);
            if (spectrum != null)
            {
                spectrum.IsVibration = IsVibration;
                if (AnalyzeTones && !_cancelFFTCancelationToken.IsCancellationRequested)
                {
                    RequestToneAnalysis(spectrum);
                }
            }

            return _cancelFFTCancelationToken.IsCancellationRequested ? null : spectrum;
        }

        /// <summary>
        /// Block length for the requested resolution: bandwidth is Span / Lines and the sample
        /// count is rate over bandwidth, truncated. 25600 / 6400 = 4 Hz, so 65536 Hz gives 16384
        /// samples and 48000 Hz gives 12000.
        /// </summary>
        private int CalculateNoSamples(int sampleRate)
        {
            var bandwith = (double)Span / Lines;
            var noSamples = (int)(sampleRate / bandwith);

            return noSamples;
        }

        /// <summary>
        /// Switching analysis off drops any pending request and clears IsCalculatingTones;
        /// listeners are then told to redraw and, when analysis is on and a spectrum exists, that
        /// spectrum is queued.
        /// </summary>
        public void DoToneAnalysis()
        {
            if (!AnalyzeTones)
            {
                lock (_toneRequestLock)
                {
                    _pendingToneSpectrum = null;
                    IsCalculatingTones = false;
                }
            }

            OnSpectrumInvalidated();
            if (AnalyzeTones && Spectrum != null)
                RequestToneAnalysis(Spectrum);
        }

        /// <summary>
        /// Stores the spectrum as the pending request and starts a worker only if none is running.
        /// The worker loops, taking and clearing the pending spectrum under the lock, so requests
        /// made during a run merge into the newest one; it exits and clears its flags when nothing
        /// is pending. After each run it reports the spectrum unless that run's token was cancelled
        /// or analysis was switched off.
        /// </summary>
        private void RequestToneAnalysis(FFTSpectrum spectrum)
        {
            if (spectrum == null)
                return;

            bool startRunner;
            lock (_toneRequestLock)
            {
                _pendingToneSpectrum = spectrum;
                IsCalculatingTones = true;
                startRunner = !_toneAnalysisRunning;
                if (startRunner)
                    _toneAnalysisRunning = true;
            }

            // Redraw before the worker runs
            SpectrumInvalidated?.Invoke(this, new EventArgs());

            if (!startRunner)
                return;

            _ = Task.Run(() =>
            {
                while (true)
                {
                    FFTSpectrum toProcess;
                    lock (_toneRequestLock)
                    {
                        toProcess = _pendingToneSpectrum;
                        _pendingToneSpectrum = null;
                        if (toProcess == null)
                        {
                            _toneAnalysisRunning = false;
                            IsCalculatingTones = false;
                            return;
                        }
                    }

                    // The token is captured per run, so cancellation during the run is seen even
                    // after the shared field has been replaced by a new source.
                    var ct = _cancelFFTCancelationToken.Token;
                    try { DoToneAnalysisAsync(toProcess, ct); } catch { }

                    if (ct.IsCancellationRequested)
                        continue;

                    // IsCalculatingTones stays true when another request arrived during this run.
                    lock (_toneRequestLock)
                    {
                        if (_pendingToneSpectrum == null)
                            IsCalculatingTones = false;
                    }

                    if (AnalyzeTones)
                        OnSpectrumReady();
                }
            });
        }

        public bool AnalyzeTones { get; set; } = false;
        public DataTable ToneDataTable { get; set; }
        public bool IsCalculatingTones { get; set; } = false;
        public List<FFTToneData> FFTTones { get; set; } = new List<FFTToneData>();
        public string ToneAnalysisStatus { get; set; } = string.Empty;
        public object ToneDataLock { get; } = new object();

        /// <summary>
        /// Empty in this class; the tone worker calls it synchronously with the token captured for
        /// that run and ignores any exception it throws.
        /// </summary>
        protected virtual void DoToneAnalysisAsync(FFTSpectrum spectrum, CancellationToken cancellationToken)
        {
        }

        public int NoOfDecimals { get; set; } = 1;

        /// <summary>
        /// Averages block spectra by energy: each dB value becomes 10^(L/10), these are summed and
        /// divided by the count, and 10·log10 turns the mean back into dB, so 60 dB and 50 dB give
        /// 57.4 dB, not 55. A single block is returned as it is. Sets the static Bandwidth from the
        /// bin spacing, and when the current file was recorded Z-weighted and PostWeight is A or C,
        /// adds that weighting per bin.
        /// </summary>
        private FFTSpectrum LinearAveraging(List<FFTSpectrum> spectrums)
        {
            if (!spectrums.Any() || _cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            // Find Bandwidth
            Bandwidth = spectrums.First().Frequencies[1] - spectrums.First().Frequencies[0];
            int noFFT;
            FFTSpectrum avgMagnitude;
            if (spectrums.Count == 1)
            {
                var spectrum = spectrums.First();
                if (CurrentAudioFile(CurrentMeasurement, StartTime)?.SoundFreqWeight == FreqWeight.Z && PostWeight == FFTPostWeights.A && spectrum?.Magnitude != null)
                {
                    for (var i = 0; i < spectrum.Magnitude.Length; i++)
                        spectrum.Magnitude[i] = AddAWeighting((float)spectrum.Magnitude[i], spectrum.Frequencies[i]);
                }
                else if (CurrentAudioFile(CurrentMeasurement, StartTime)?.SoundFreqWeight == FreqWeight.Z && PostWeight == FFTPostWeights.C && spectrum?.Magnitude != null)
                {
                    for (var i = 0; i < spectrum.Magnitude.Length; i++)
                        spectrum.Magnitude[i] = AddCWeighting((float)spectrum.Magnitude[i], spectrum.Frequencies[i]);
                }

                return spectrum;
            }

            noFFT = spectrums.First().Magnitude.Length;
            avgMagnitude = new FFTSpectrum
            {
                Frequencies = spectrums.First().Frequencies,
                Magnitude = new double[noFFT],
            };

            for (var cnt = 0; cnt < noFFT; cnt++)
            {
                if (_cancelFFTCancelationToken.IsCancellationRequested)
                    return null;

                // The linear sum is built in the result array itself; the next statement turns it
                // into this bin's dB mean.
                foreach (var spectrum in spectrums)
                    avgMagnitude.Magnitude[cnt] += (float)Math.Pow(10, spectrum.Magnitude[cnt] / 10);

                avgMagnitude.Magnitude[cnt] = (float)(10 * Math.Log10(avgMagnitude.Magnitude[cnt] / spectrums.Count));
            }

            if (_cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            if (CurrentAudioFile(CurrentMeasurement, StartTime)?.SoundFreqWeight == FreqWeight.Z && PostWeight == FFTPostWeights.A && avgMagnitude?.Magnitude != null)
            {
                for (var i = 0; i < avgMagnitude.Magnitude.Length; i++)
                    avgMagnitude.Magnitude[i] = AddAWeighting((float)avgMagnitude.Magnitude[i], avgMagnitude.Frequencies[i]);
            }
            else if (CurrentAudioFile(CurrentMeasurement, StartTime)?.SoundFreqWeight == FreqWeight.Z && PostWeight == FFTPostWeights.C && avgMagnitude?.Magnitude != null)
            {
                for (var i = 0; i < avgMagnitude.Magnitude.Length; i++)
                    avgMagnitude.Magnitude[i] = AddCWeighting((float)avgMagnitude.Magnitude[i], avgMagnitude.Frequencies[i]);
            }

            return avgMagnitude;
        }

        /// <summary>
        /// History for streamed exponential averaging; cleared whenever Lines or Span changes.
        /// </summary>
        private FFTSpectrum _previousAverage;
        private FFTSpectrum _spectrum;

        /// <summary>
        /// Blends the new block into the previous result per bin with weight 1/(1+TimeConst): 0.5
        /// gives 2/3 new and 4.0 gives 1/5 new, so 60 dB new over 50 dB old yields 52 dB in slow
        /// mode. The blend acts on dB values directly. With no history the new spectrum is copied
        /// as the starting value, and the result is stored for the next block.
        /// </summary>
        private FFTSpectrum ExponentialAveraging(FFTSpectrum spectrum, FFTSpectrum previous, double TimeConst)
        {
            if (spectrum?.Magnitude == null || _cancelFFTCancelationToken.IsCancellationRequested)
                return null;

            int noFFT = spectrum.Magnitude.Length;
            FFTSpectrum newSpectrum;
            if (previous?.Magnitude == null)
            {
                newSpectrum = new FFTSpectrum(spectrum);
            }
            else
            {
                newSpectrum = new FFTSpectrum
                {
                    Frequencies = spectrum.Frequencies,
                    Magnitude = new double[noFFT],
                };

                var tc = 1.0 / (1.0 + TimeConst);
                for (var cnt = 0; cnt < noFFT; cnt++)
                    newSpectrum.Magnitude[cnt] = (tc * spectrum.Magnitude[cnt]) + ((1.0 - tc) * previous.Magnitude[cnt]);
            }

            _previousAverage = new FFTSpectrum(newSpectrum);

            return newSpectrum;
        }

        /// <summary>
        /// Adds the A-weighting correction, 20·log10 of the curve's gain at the frequency, to a dB
        /// level; at 0 Hz the gain is 0 and the result is negative infinity.
        /// </summary>
        private static float AddAWeighting(float paramValue, double frequency)
        {
            var f2 = frequency * frequency;
            var adjusted = (1.87374174E08 * (f2 * f2)) / ((f2 + 424.36) * (f2 + 1.4884E8) * Math.Sqrt((f2 + 11599.29) * (f2 + 544496.41)));
            return (float)(paramValue + (20 * Math.Log10(adjusted)));
        }

        /// <summary>
        /// Same for C weighting; here too a 0 Hz bin gets a gain of 0 and a level of negative
        /// infinity.
        /// </summary>
        private static double AddCWeighting(double paramValue, double frequency)
        {
            var f2 = frequency * frequency;
            var adjusted = (1.48693636E8 * f2) / ((f2 + 424.36) * (f2 + 1.48693636E8));
            return paramValue + (20 * Math.Log10(adjusted));
        }

        /// <summary>
        /// Fades the first 512 samples in and the last 512 out along half a raised cosine, with
        /// 3.1415 used for pi. The start ratio rises from 0 at index 0 to nearly 1 at index 511,
        /// and the end ratio falls the same way. The array must hold at least 512 samples for
        /// either fade.
        /// </summary>
        private static void Smoothen(double[] data, bool smoothenStart, bool smoothenEnd)
        {
            // Smooth out FFT ends and between to avoid freq jumps
            var smootheRatio = 512; // 8ms
            if (smoothenStart)
            {
                for (var i = 0; i < smootheRatio; i++)
                {
                    var ratio = 0.5 * (1 - Math.Cos(2 * 3.1415 * i / (smootheRatio * 2 - 1)));
                    data[i] *= ratio;
                }
            }

            if (smoothenEnd)
            {
                var start1 = data.Length - smootheRatio;
                for (var i = 0; i < smootheRatio; i++)
                {
                    var ratio = 0.5 * (1 + Math.Cos(2 * 3.1415 * i / (smootheRatio * 2 - 1)));
                    data[start1 + i] *= ratio;
                }
            }
        }

        /// <summary>
        /// Same fades applied to the window of sampleLength samples starting at dataOffset rather
        /// than to the whole array; the fade-out covers that window's last 512 samples.
        /// </summary>
        private static void Smoothen(double[] data, bool smoothenStart, bool smoothenEnd, int dataOffset, int sampleLength)
        {
            // Smooth out FFT ends and between to avoid freq jumps
            var smootheRatio = 512;
            if (smoothenStart)
            {
                for (var i = 0; i < smootheRatio; i++)
                {
                    var ratio = 0.5 * (1 - Math.Cos(2 * 3.1415 * i / (smootheRatio * 2 - 1)));
                    data[dataOffset + i] *= ratio;
                }
            }

            if (smoothenEnd)
            {
                var start1 = dataOffset + sampleLength - smootheRatio;
                for (var i = 0; i < smootheRatio; i++)
                {
                    var ratio = 0.5 * (1 + Math.Cos(2 * 3.1415 * i / (smootheRatio * 2 - 1)));
                    data[start1 + i] *= ratio;
                }
            }
        }

        /// <summary>
        /// A power of two has one set bit, so x &amp; (x - 1) clears it and leaves zero: 16384
        /// passes, 41943 does not. The x &gt; 0 test rejects 0 and negative values.
        /// </summary>
        private static bool IsPowerOfTwo(int x)
        {
            return (x & (x - 1)) == 0 && x > 0;
        }

        /// <summary>
        /// Energy mean of dB values, as in LinearAveraging; an empty array gives zero divided by
        /// zero and returns NaN.
        /// </summary>
        public static double AverageRange(double[] range)
        {
            var sum = 0d;
            foreach (var value in range)
            {
                sum += (float)Math.Pow(10, value / 10.0);
            }

            return 10 * Math.Log10(sum / range.Length);
        }

        /// <summary>
        /// Static, so shared by every instance; updated from the bin spacing of the last averaged
        /// spectrum, 4 Hz until then.
        /// </summary>
        public static double Bandwidth { get; private set; } = 4;
        /// <summary>
        /// Static highest frequency of the last reported spectrum, 25600 when it had none.
        /// </summary>
        public static double LastFrequency { get; private set; } = 25600;
    }
}
