/*
 * Plays a file through a chain built on demand. SetDataSource opens a reader chosen by file
 * extension and sets Duration. Play lazily builds a WaveOutEvent over a PlaybackSampleProvider
 * that wraps the reader. A timer posts cursor reports to the main thread. The reader is shared by
 * the output chain and by CurrentPosition, so seeking moves playback directly. A file must be
 * loaded (SetDataSource or PlayItem) by the time Play passes PreparePlay; otherwise Play falls
 * back to Stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MvvmCross.ViewModels;
using NAudio.Flac;
using NAudio.Wave;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services
{
    /// <summary>
    /// Desktop side of IAudioPlayerService on NAudio: one file (.wav, .mp3, .flac) at a time on the
    /// default output device. Duration and CurrentPosition are milliseconds; while playing, the position
    /// is reported every 100 ms (CursorChanged and a CurrentPosition change). Stop and the end of the
    /// file rewind to the start, Pause keeps the position.
    /// </summary>
    public class AudioPlayerService : MvxNotifyPropertyChanged, IAudioPlayerService
    {
        private readonly IProjectService _projectService;
        private WaveStream _reader;
        private WaveOutEvent _output;
        private PlaybackSampleProvider _samples;
        private Timer _cursorTimer;
        private AudioFile _playItem;
        private AudioPlayerState _state = AudioPlayerState.Stopped;
        private float _volume = 1f;
        /// <summary>
        /// Milliseconds, taken from the reader's TotalTime on each load; 0 when no file could be
        /// opened.
        /// </summary>
        private int _duration;

        public AudioPlayerService(IProjectService projectService)
        {
            _projectService = projectService;
        }

        public event EventHandler<AudioPlayerServiceStateEventArgs> StateChanged;
        public event EventHandler<AudioPlayerServiceCursorChangedEventArgs> CursorChanged;

        public string CurrentDataSource { get; set; }
        public object PlayingContext { get; private set; }
        public bool Backgrounded { get; set; }
        public bool IsMeasurementPlayback { get; set; }
        public float CurrentPlaybackRate { get; private set; } = 1f;
        public AudioPlayerState State => _state;

        public int Duration
        {
            get => _duration;
            set => SetProperty(ref _duration, value);
        }

        public int CurrentPosition
        {
            // Read from the reader, so the value advances as the output pulls samples.
            get => _reader == null ? 0 : (int)_reader.CurrentTime.TotalMilliseconds;
            set
            {
                if (_reader == null) return;
                // Clamped into 0..Duration: with Duration 5000, setting 7000 seeks to 5000 and
                // setting -20 seeks to 0.
                _reader.CurrentTime = TimeSpan.FromMilliseconds(Math.Clamp(value, 0, Duration));
                RaisePropertyChanged(nameof(CurrentPosition));
            }
        }

        public float Volume
        {
            get => _volume;
            set
            {
                SetProperty(ref _volume, value);
                // Takes effect at once, because PlaybackSampleProvider multiplies every buffer by
                // its current Volume field.
                if (_samples != null) _samples.Volume = value;
            }
        }

        /// <summary>
        /// Setting a play item loads its file (position at its start); null leaves the loaded file.
        /// </summary>
        public AudioFile PlayItem
        {
            get => _playItem;
            set
            {
                _playItem = value;
                // Passes the current PlayingContext, so loading a play item keeps the caller's
                // context.
                if (value != null) SetDataSource(value.FileName, PlayingContext);
            }
        }

        /// <summary>
        /// The audio file of the current measurement that covers the moment, or null.
        /// </summary>
        public AudioFile FindPlayItem(DateTime currentCursor) =>
            _projectService?.CurrentProject?.CurrentMeasurement?.AudioRecordsFilePath
                .FirstOrDefault(f => currentCursor >= f.StartTime && currentCursor < f.StartTime + f.Duration);

        public bool SetDataSource(string path, object playingContext)
        {
            PlayingContext = playingContext;
            // Reloading the open file returns true without reopening it, so the position is kept.
            if (path == CurrentDataSource && _reader != null) return true;
            // Stop runs before Close so the state change to Stopped is still raised.
            if (_state is AudioPlayerState.Playing or AudioPlayerState.Paused) Stop();
            Close();
            CurrentDataSource = path;
            try
            {
                // .flac and .mp3 (with the ACM frame decompressor) get their own readers; any
                // other extension is read as WAV. A missing file or a reader exception leaves no
                // reader, Duration 0 and a false result.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    _reader = path.EndsWith(".flac", StringComparison.OrdinalIgnoreCase) ? new FlacReader(path)
                        : path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? new Mp3FileReaderBase(path, wf => new AcmMp3FrameDecompressor(wf))
                        : new WaveFileReader(path);
            }
            catch (Exception)
            {
                _reader = null;
            }
            Duration = _reader == null ? 0 : (int)_reader.TotalTime.TotalMilliseconds;
            RaisePropertyChanged(nameof(CurrentPosition));
            return _reader != null;
        }

        /// <summary>
        /// Raises PreparePlay first: a listener may then choose the PlayItem and the start position.
        /// </summary>
        public void Play()
        {
            if (_state == AudioPlayerState.Playing) return;
            // Resuming from Paused skips PreparePlay; StateChanged runs synchronously, so a
            // listener can load a PlayItem before the reader check below.
            if (_state != AudioPlayerState.Paused) SetState(AudioPlayerState.PreparePlay);
            if (_reader == null)
            {
                SetState(AudioPlayerState.Stopped);
                return;
            }
            // The output survives Pause and is rebuilt only after Stop, a new file or a rate
            // change disposed it.
            if (_output == null) OpenOutput();
            _output.Play();
            SetState(AudioPlayerState.Playing);
            // Timer callbacks run on a pool thread, hence the marshal; due time 0 gives a first
            // report immediately.
            _cursorTimer = new Timer(_ => InvokeOnMainThread(ReportCursor), null, 0, 100);
        }

        public void Pause()
        {
            if (_state != AudioPlayerState.Playing) return;
            // Output and reader stay open, so the next Play continues from here.
            _output.Pause();
            StopTimer();
            SetState(AudioPlayerState.Paused);
        }

        public void Stop()
        {
            if (_state == AudioPlayerState.Stopped) return;
            StopTimer();
            // The output is disposed; the next Play builds a new one over the rewound reader.
            CloseOutput();
            if (_reader != null) _reader.Position = 0;
            SetState(AudioPlayerState.Stopped);
        }

        /// <summary>
        /// Plays the samples faster or slower (the pitch follows, as on tape).
        /// </summary>
        public void SetPlaybackRate(float rate)
        {
            if (rate <= 0) return;
            CurrentPlaybackRate = rate;
            RaisePropertyChanged(nameof(CurrentPlaybackRate));
            // Without an output the rate is only stored and used by the next OpenOutput.
            if (_output == null) return;
            CloseOutput();
            OpenOutput();
            // The reader is untouched, so the rebuilt chain continues from the same position; a
            // paused player stays silent until Play.
            if (_state == AudioPlayerState.Playing) _output.Play();
        }

        public void Dispose()
        {
            Stop();
            Close();
        }

        private void OpenOutput()
        {
            // Chain is reader, float samples, then volume and rate scaling; the volume is copied
            // in from the field.
            _samples = new PlaybackSampleProvider(_reader.ToSampleProvider(), CurrentPlaybackRate) { Volume = _volume };
            _output = new WaveOutEvent();
            _output.PlaybackStopped += Output_PlaybackStopped;
            _output.Init(_samples);
        }

        private void Output_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // Stop and a rate change unhook the output first, so only the end of the file (or a
            // device error) arrives here.
            if (sender != _output) return;
            InvokeOnMainThread(Stop);
        }

        private void ReportCursor()
        {
            // A report posted before Pause or Stop can run after it, so it is dropped here.
            if (_state != AudioPlayerState.Playing) return;
            RaisePropertyChanged(nameof(CurrentPosition));
            CursorChanged?.Invoke(this, new AudioPlayerServiceCursorChangedEventArgs(CurrentPosition));
        }

        private void SetState(AudioPlayerState state)
        {
            // Repeated states raise neither PropertyChanged nor StateChanged.
            if (_state == state) return;
            _state = state;
            RaisePropertyChanged(nameof(State));
            StateChanged?.Invoke(this, new AudioPlayerServiceStateEventArgs(state));
        }

        private void StopTimer()
        {
            _cursorTimer?.Dispose();
            _cursorTimer = null;
        }

        private void CloseOutput()
        {
            if (_output == null) return;
            _output.PlaybackStopped -= Output_PlaybackStopped;
            _output.Dispose();
            _output = null;
        }

        private void Close()
        {
            CloseOutput();
            // The reader is disposed after the output that reads from it.
            _reader?.Dispose();
            _reader = null;
        }

        /// <summary>
        /// Hands the samples on scaled by Volume, under a sample rate scaled by the playback rate.
        /// </summary>
        private sealed class PlaybackSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            public float Volume = 1f;

            public PlaybackSampleProvider(ISampleProvider source, float rate)
            {
                _source = source;
                // Declares a scaled rate over unchanged samples: 44100 Hz at rate 1.5 becomes
                // 66150 Hz (cast truncates), so the device consumes them 1.5 times as fast.
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat((int)(source.WaveFormat.SampleRate * rate), source.WaveFormat.Channels);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                var read = _source.Read(buffer, offset, count);
                // Only the samples actually read are scaled, and the count is returned unchanged,
                // so a 0 from the source still ends playback.
                for (var i = offset; i < offset + read; i++) buffer[i] *= Volume;
                return read;
            }
        }
    }
}
