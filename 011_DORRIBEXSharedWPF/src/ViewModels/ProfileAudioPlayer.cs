/*
 * Shows audio clips as filled rectangles on a time-axis plot with a vertical line cursor, and
 * drives playback through the AudioPlayer base class. Pressing the mouse on the plot or on an
 * overlay moves the cursor. Releasing it takes the main profile plot's selected time range, finds
 * the clip to play and loads it at an offset into the file. InitializeMeasurements sets the axis
 * range and segments, then adds one rectangle per audio file in start-time order; clip navigation
 * and next-clip playback rely on that order. Each cursor update checks whether the selection end
 * has been passed, then stops or loops. Most plot access is done under the model's SyncRoot lock.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;


namespace DORRIBEX.Shared.WPF.ViewModels
{
    // ReSharper disable once InconsistentNaming
    public class ProfileAudioPlayer : AudioPlayer
    {
        /// <summary>
        /// Annotations whose AudioFile name equals this tag are skipped when searching for clips.
        /// </summary>
        private const string CursorTag = "Cursor";
        /// <summary>
        /// Small x-axis offset so that a clip starting exactly at the cursor is not found again
        /// when stepping to the previous or next clip.
        /// </summary>
        private const double OneMilliSecond = 0.00000001; // one milli second in DataTime.ToOADate units
        private int GraphLeftMargin;
        readonly private BKDateTimeAxisWpf _xAxis;
        readonly private DBAxis _yAxis;
        /// <summary>
        /// Set once a mouse-up has been handled, so the overlay handler and the plot handler both
        /// firing for the same release only handle it once; MouseDown clears it.
        /// </summary>
        bool _mouseUpDetected = false;
        private IMvxMessenger _messenger;
        private readonly LineAnnotation _audioCursor;
        /// <summary>
        /// Selection bounds copied in PlayStopAudio while a selected area plays; UpdateAudioCursor
        /// compares the cursor with the end bound.
        /// </summary>
        private DateTime _selectionStartTime;
        private DateTime _selectionEndTime;
        private ICommand _playStopSoundCommand;
        private PlotView _audioPlotView;
        /// <summary>
        /// Start and end of the last requested playback range, reused for looping and for resetting
        /// the cursor after playback stops.
        /// </summary>
        Tuple<DateTime, DateTime> _saveStartStopTimes;

        public OxyPlot.PlotModel AudioPlotModel { get; }

        public PlotController PlotController { get; set; }

        /// <summary>
        /// Before any range has been saved this is DateTime(0), not the axis start.
        /// </summary>
        public DateTime StartCursorTime => _saveStartStopTimes?.Item1 ?? new DateTime(0);

        public ICommand PlayStopSoundCommand
        {
            // Created lazily on first access; the command parameter is the plot view whose
            // selection is played or whose playback is stopped.
            get => _playStopSoundCommand ?? (_playStopSoundCommand = new MvxCommand<IPlotView>(PlayStopAudio, null));
            set => _playStopSoundCommand = value;
        }

        public bool EnablePreviousClip
        {
            get
            {
                RectangleAnnotation firstClip =
                            AudioPlotModel.Annotations
                                .OfType<RectangleAnnotation>()
                                .FirstOrDefault();

                // True when there are no clips at all, or when the cursor is not exactly at the
                // first clip's start.
                return firstClip == null || Math.Abs(firstClip.MinimumX - _audioCursor.X) >= double.Epsilon;
            }
        }

        public bool EnableNextClip
        {
            get
            {
                // With fewer than two clips there is nothing to step to.
                if (AudioPlotModel.Annotations
                    .OfType<RectangleAnnotation>()
                    .Count() < 2) return false;

                RectangleAnnotation lastClip = AudioPlotModel.Annotations
                     .OfType<RectangleAnnotation>()
                     .LastOrDefault();


                // Enabled only while the last clip still starts after the cursor.
                if (lastClip != null) return lastClip.MinimumX > _audioCursor.X;
                return true;
            }
        }

        public PlotView AudioPlotView
        {
            get { return _audioPlotView; }
            set
            {
                _audioPlotView = value;
                // Handlers are attached on each assignment of a non-null view; the old view's
                // handlers are not removed here.
                if (AudioPlotView != null)
                {
                    Mouse.AddMouseDownHandler(AudioPlotView, MouseDownEventHandler);
                    Mouse.AddMouseUpHandler(AudioPlotView, MouseUpEventHandler);
                }
            }
        }

        public BKPlotViewWpf MainProfileView { get; set; }

        public void OverlayMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While a drag is being tracked during playback, a second press from the overlay is
            // ignored.
            if (TrackMouse && IsPlaying) return;
            MouseDown();
        }

        public void OverlayMouseUp(object sender, MouseButtonEventArgs e)
        {
            MouseUp();
        }

        public void OverlayMouseMove(object sender, MouseEventArgs e)
        {
            // Only a drag with the left button held moves the cursor; plain hover does nothing.
            if (!TrackMouse || Mouse.LeftButton != MouseButtonState.Pressed) return;
            System.Windows.Point mousePosition = System.Windows.Input.Mouse.GetPosition((System.Windows.IInputElement)AudioPlotView);
            HandleScreenPosition(mousePosition);
        }

        public void MouseDownEventHandler(object sender, MouseButtonEventArgs e)
        {
            // Tracking already started, for example by the overlay handler, so the plot's own
            // press is not handled twice.
            if (TrackMouse) return;
            MouseDown();
        }

        public void MouseUpEventHandler(object sender, MouseButtonEventArgs e)
        {
            MouseUp();
        }

        private void MouseDown()
        {
            _mouseUpDetected = false;
            // TrackMouse lets OverlayMouseMove follow the drag until MouseUp clears it.
            TrackMouse = true;
            System.Windows.Point mousePosition = System.Windows.Input.Mouse.GetPosition((System.Windows.IInputElement)AudioPlotView);
            HandleScreenPosition(mousePosition);
            AudioPlotView.InvalidatePlot(true);
        }

        private void MouseUp()
        {
            if (_mouseUpDetected) return;
            _mouseUpDetected = true;
            TrackMouse = false;
            // Captured before stopping, because StopPlayer changes IsPlaying and
            // GetAudioAnnotation needs the earlier state.
            bool wasPlaying = IsPlaying;
            if (IsPlaying)
            {
                StoppedReason = AudioStoppedReason.Pause;
                StopPlayer();
            }

            var mousePosition = Mouse.GetPosition(AudioPlotView);
            var h = HandleScreenPosition(mousePosition);

            // Get the end of the selection
            DateTime e = MainProfileView.ActualModel is MainProfilePlotModel model
                ? model.SelectedTimes.Item2
                : h;
            // The range is never reversed: a selection ending before the click is collapsed to the
            // click time.
            if (e < h) e = h;

            _saveStartStopTimes = Tuple.Create<DateTime, DateTime>(h, e);
            PlayStopAudio(_saveStartStopTimes, true, wasPlaying);
            // Raised after PlayStopAudio so that listeners see the cursor at the release point.
            OnStartCursorChangedPos(h);
        }

        private DateTime HandleScreenPosition(System.Windows.Point position)
        {
            var screenPoint = new ScreenPoint(position.X, position.Y);
            // The pixel position becomes a data point through the x axis, using the y axis for the
            // vertical part.
            DataPoint point = InverseTransform(screenPoint);
            DateTime pos = DateTimeAxis.ToDateTime(point.X);

            // Clamped to the visible axis range, so a drag past either edge pins the cursor to
            // that edge.
            if (pos < _xAxis.ActualMinimum.ToDateTime()) pos = _xAxis.ActualMinimum.ToDateTime();
            if (pos > _xAxis.ActualMaximum.ToDateTime()) pos = _xAxis.ActualMaximum.ToDateTime();

            OnCursorChangedPos(pos);

            return pos;
        }

        private DataPoint InverseTransform(OxyPlot.ScreenPoint screenPoint)
        {
            // Reads axis state under the plot lock, because other methods change the axis and
            // annotations from other calls.
            lock (AudioPlotModel.SyncRoot)
            {
                return
                _xAxis.InverseTransform(screenPoint.X, screenPoint.Y, _yAxis);
            }
        }

        public override DigitalGainEntry DigitalGain
        {
            get { return base.DigitalGain; }
            set
            {
                base.DigitalGain = value;
                // The chosen gain is also stored in the program settings resolved from the IoC
                // container; a null entry is not stored.
                if (value != null)
                    MvvmCross.Mvx.IoCProvider.Resolve<IProgramSettings>().DigitalGain = value.DigitalGain;
            }
        }

        public void InitializeMeasurements(IList<Measurement> measurements)
        {
            // A null list leaves the plot unchanged; an empty list would make Min throw.
            if (measurements == null)
                return;

            TrackMouse = false;
            // The axis spans from the earliest measurement start to the latest measurement end,
            // with one segment added per measurement.
            DateTime minBeginTime = measurements.Min(x => x.StartDateTimeOffset.DateTime);
            DateTime maxEndTime = measurements.Max(x => x.EndDateTimeOffset.DateTime);

            _xAxis.Minimum = Axis.ToDouble(minBeginTime);
            _xAxis.Maximum = Axis.ToDouble(maxEndTime);

            _xAxis.ClearAllSegments();

            // Clearing also removes the cursor line; UpdateAudioCursor adds it back when it is
            // next moved.
            AudioPlotModel.Annotations.Clear();
            List<AudioFile> allAudioRecords = new List<AudioFile>();
            foreach (Measurement currMeas in measurements)
            {
                foreach (AudioFile currAudioFile in currMeas.AudioRecordsFilePath)
                {
                    allAudioRecords.Add(currAudioFile);
                }
                lock (AudioPlotModel.SyncRoot)
                {
                    _xAxis.AddSegment(currMeas.StartDateTimeOffset.DateTime, currMeas.EndDateTimeOffset.DateTime);
                    AudioPlotModel.InvalidatePlot(true);
                }
            }
            // Files are sorted by start time so the rectangles end up in chronological order in
            // the annotation list.
            AddAudioFileAnnotation(allAudioRecords.OrderBy(x => x.StartTime));
            UpdateAudioPlotMargin();
        }

        public void UpdateAudioPlotMargin()
        {
            // Copies only the main profile plot's left margin; the top, right and bottom margins
            // are set to zero.
            if (MainProfileView.Model == null) return;

            AudioPlotModel.PlotMargins = new OxyThickness(MainProfileView.Model.PlotMargins.Left, 0, 0, 0);
        }

        /// <summary>
        /// Set the zoom level of the graph.
        /// </summary>
        /// <param name="min">Minimum date to show.</param>
        /// <param name="max">Maximum date to show.</param>
        public void SetZoom(double min, double max)
        {
            _xAxis.Zoom(min, max);
            AudioPlotModel.InvalidatePlot(true);
        }
        /// <summary>
        /// Converts an axis value to a DateTime at whole seconds, rounding up only above 900 ms:
        /// 12:00:05.950 becomes 12:00:06, while 12:00:05.400 becomes 12:00:05.
        /// </summary>
        static private DateTime ToBKDateTime(double self)
        {
            var other = DateTimeAxis.ToDateTime(self);
            if (other.Millisecond > 900)
            {
                other = other.AddMilliseconds(1000 - other.Millisecond);
            }
            return new DateTime(other.Year, other.Month, other.Day, other.Hour, other.Minute, other.Second);
        }

        protected override void PlayNextClip()
        {
            // Playing reached the end of the current file: it finds the clip whose rounded start
            // equals CurrentAudioStartTime, then loads the first clip starting at or after that
            // clip's rounded end, from its beginning. If there is no match, playback ends.
            lock (AudioPlotModel.SyncRoot)
            {
                var currentClip =
                    AudioPlotModel.Annotations
                    .OfType<RectangleAnnotation>()
                    .FirstOrDefault(a => CurrentAudioStartTime == ToBKDateTime(a.MinimumX));
                if (currentClip != null)
                {
                    var nextClip =
                        AudioPlotModel.Annotations
                        .OfType<RectangleAnnotation>()
                        .FirstOrDefault(a => ToBKDateTime(a.MinimumX) >= ToBKDateTime(currentClip.MaximumX));
                    if (nextClip != null)
                    {
                        CurrentAudioStartTime = ToBKDateTime(nextClip.MinimumX);
                        CurrentPlayTimeOffset = TimeSpan.Zero;
                        AudioFile file = nextClip.Tag as AudioFile;
                        LoadProfileSound(file?.FileName.ToString(), new TimeSpan(), true);
                        return;
                    }
                }
                PlayingSelectedArea = false;
                base.PlaybackStopped();
            }
        }

        /// <summary>
        /// Toggles playback. When playing, it pauses and leaves the cursor where it is. Otherwise
        /// it plays the selection of a MainProfilePlotModel and does nothing for other models.
        /// </summary>
        public void PlayStopAudio(IPlotView plotView)
        {
            if (plotView == null) return;

            if (AudioPlayerState == AudioPlayerState.Playing)
            {
                TrackMouse = false;
                StoppedReason = AudioStoppedReason.Pause;
                PlayingSelectedArea = false;
                // Read before StopPlayer, since stopping can move the cursor through
                // PlaybackStopped.
                DateTime timeAtCursorStart = _audioCursor.X.ToDateTime();
                StopPlayer();
                OnCursorChangedPos(timeAtCursorStart, false);
            }
            else
            {
                // Playback will be restarted
                lock (plotView.ActualModel.SyncRoot)
                {
                    StoppedReason = AudioStoppedReason.None;
                    _saveStartStopTimes = (plotView.ActualModel as MainProfilePlotModel)?.SelectedTimes;
                    if (_saveStartStopTimes == null) return;
                    OnCursorChangedPos(_saveStartStopTimes.Item1, false);
                    PlayStopAudio(_saveStartStopTimes, false, false);
                }
            }
        }

        /// <summary>
        /// Picks the clip for the range and loads its file. When the range begins after the clip's
        /// start, playback starts at that offset into the file, so a start of 10:00:07 in a clip
        /// from 10:00:00 gives an offset of 7 s. Nothing happens when no audio has been added.
        /// </summary>
        public void PlayStopAudio(Tuple<DateTime, DateTime> startStopTimes, bool inLoop, bool wasPlaying = false)
        {
            if (!ContainsAudio) return;

            lock (AudioPlotModel.SyncRoot)
            {
                TimeSpan start = new TimeSpan();
                RectangleAnnotation rectangle = GetAudioAnnotation(startStopTimes, wasPlaying);
                if (rectangle != null)
                {
                    if (Axis.ToDouble(startStopTimes.Item1) > rectangle.MinimumX)
                    {
                        start = new TimeSpan(startStopTimes.Item1.Subtract(rectangle.MinimumX.ToDateTime())
                            .Ticks);
                    }
                }
                else
                {
                    // No clip covers the cursor or the selection, so the first clip starting after
                    // the cursor is played from its beginning.
                    rectangle = AudioPlotModel.Annotations
                        .OfType<RectangleAnnotation>()
                        .FirstOrDefault(x => x.MinimumX > Axis.ToDouble(_audioCursor.X));
                    if (rectangle == null) return;
                }

                CurrentAudioStartTime = ToBKDateTime(rectangle.MinimumX);

                if (PlayingSelectedArea)
                {
                    _selectionStartTime = startStopTimes.Item1;
                    _selectionEndTime = startStopTimes.Item2;
                    // BeginTime is the selection start measured from the clip start.
                    BeginTime = _selectionStartTime.Subtract(rectangle.MinimumX.ToDateTime());
                }

                var file = rectangle.Tag as AudioFile;
                LoadProfileSound(file?.FileName?.ToString(), start, inLoop);
            }
        }

        public override void PreviousClip()
        {
            // Ignored during playback. Otherwise the cursor jumps to the start of the nearest clip
            // before it, and the message is still published when none is found.
            if (IsPlaying) return;
            // Update cursor with this next position
            RectangleAnnotation nextXPos = FindPreviousClipFromCursor();
            if (nextXPos != null)
            {
                UpdateAudioCursor(nextXPos.MinimumX);
                OnCursorChangedPos(_audioCursor.X.ToDateTime());
            }

            _messenger.Publish(new AudioButtonClickedMessage(this, "PreviousClip", _audioCursor.X.ToDateTime()));
            base.PreviousClip();
        }

        public override void NextClip()
        {
            // Same as PreviousClip, but moves to the nearest clip starting after the cursor.
            if (IsPlaying) return;
            // Update cursor with this next position
            RectangleAnnotation nextXPos = FindNextClipFromCursor();
            if (nextXPos != null)
            {
                UpdateAudioCursor(nextXPos.MinimumX);
                OnCursorChangedPos(_audioCursor.X.ToDateTime());
            }

            _messenger.Publish(new AudioButtonClickedMessage(this, "NextClip", _audioCursor.X.ToDateTime()));
            base.NextClip();
        }

        private RectangleAnnotation FindPreviousClipFromCursor()
        {
            return AudioPlotModel.Annotations.OfType<RectangleAnnotation>()
                .LastOrDefault(a => a.MinimumX <= _audioCursor.X - OneMilliSecond
                && ((AudioFile)a.Tag).FileName.ToString() != CursorTag);
        }

        private RectangleAnnotation FindNextClipFromCursor()
        {
            return AudioPlotModel.Annotations.OfType<RectangleAnnotation>()
                .FirstOrDefault(a => a.MinimumX >= _audioCursor.X + OneMilliSecond
                && ((AudioFile)a.Tag).FileName.ToString() != CursorTag);
        }

        // find WAV audio clip for playback
        public RectangleAnnotation GetAudioAnnotation(Tuple<DateTime, DateTime> startStopTime, bool wasPlaying)
        {
            // With no selection (null or zero length) and nothing playing before, it returns the
            // clip under the cursor and clears PlayingSelectedArea. Otherwise it returns the
            // earliest-starting clip that overlaps the range: for 10:00:05–10:00:20, clips
            // 10:00:00–10:00:10 and 10:00:15–10:00:30 both overlap and the first is chosen.
            lock (AudioPlotModel.SyncRoot)
            {
                // no selected time area
                if ((!wasPlaying) && ((startStopTime == null) || startStopTime.Item1.Equals(startStopTime.Item2)))
                {
                    RectangleAnnotation res =  AudioPlotModel.Annotations.OfType<RectangleAnnotation>()
                        .FirstOrDefault(a => a.MinimumX <= _audioCursor.X
                        && a.MaximumX >= _audioCursor.X
                        && ((AudioFile)a.Tag).FileName.ToString() != CursorTag);
                    PlayingSelectedArea = false;
                    return res;
                }

                PlayingSelectedArea = true;
                // With time selection, get the audio file with the earliest beginning
                List<RectangleAnnotation> candidates = AudioPlotModel.Annotations.OfType<RectangleAnnotation>()
                           .Where(a => Axis.ToDouble(startStopTime.Item1) < a.MaximumX
                           && Axis.ToDouble(startStopTime.Item2) >= a.MinimumX).ToList();
                if (candidates.Count == 0) return null;

                double minAnnotTime = candidates.Min(a => a.MinimumX);
                return candidates.FirstOrDefault(a => Math.Abs(a.MinimumX - minAnnotTime) < double.Epsilon);
            }

        }

        // find flac audio clips for flac export to folder
        public IList<RectangleAnnotation> GetFlacAudioAnnotations(Tuple<DateTime, DateTime> startStopTime)
        {
            List<RectangleAnnotation> annotations = new List<RectangleAnnotation>();
            // A null range gives an empty list.
            if (startStopTime == null) return annotations;

            lock (AudioPlotModel.SyncRoot)
            {
                if (startStopTime != null)
                {
                    // Every clip tagged with an AudioFile whose name contains ".flac" and is not
                    // the cursor tag is returned, regardless of the range.
                    IEnumerable<RectangleAnnotation> candidates = AudioPlotModel.Annotations.OfType<RectangleAnnotation>()
                               .Where(a =>
                               {
                                   AudioFile currFile = a.Tag as AudioFile;
                                   return currFile != null
                                   && currFile.FileName != CursorTag
                                   && currFile.FileName.Contains(@".flac");
                               });
                    annotations = new List<RectangleAnnotation>(candidates);
                }
                return annotations;
            }
        }


        private string _toolTipPlay;
        public string ToolTipPlay
        {
            get { return _toolTipPlay; }
            set { SetProperty(ref _toolTipPlay, value); }
        }

        public void AddAudioFileAnnotation(IOrderedEnumerable<AudioFile> audioRecords)
        {
            foreach (AudioFile currFile in audioRecords)
            {
                DateTime currFromTime = currFile.StartTime;
                // Each rectangle spans from the file's start time to start plus duration, and
                // keeps the AudioFile in Tag for later loading.
                DateTime currToTime = currFromTime.AddSeconds(currFile.Duration.TotalSeconds);

                RectangleAnnotation rr = new RectangleAnnotation
                {
                    MinimumX = Axis.ToDouble(OxyPlotExtensions.OxyPlotPrecission(currFile.StartTime)),
                    Fill =  BKColors.SecondaryNightCombi.ToOxyColor(),
                    Layer = AnnotationLayer.BelowSeries,
                    Tag = currFile,
                    MaximumX = Axis.ToDouble(OxyPlotExtensions.OxyPlotPrecission(currToTime))
                };
                lock (AudioPlotModel.SyncRoot)
                {
                    AudioPlotModel.Annotations.Add(rr);
                }

                // Becomes true once at least one file has been added; an empty sequence leaves it
                // unchanged.
                ContainsAudio = true;
            }
        }

        // Plot event handling -----------------------------------------------------------------

        /// <summary>
        /// Add empty segments
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void AddEmptySegment(DateTime start, DateTime end)
        {
            lock (AudioPlotModel.SyncRoot)
            {
                _xAxis.AddSegment(start, end);
            }
        }

        public void UpdateAudioCursor(DateTime xPos)
        {
            UpdateAudioCursor(DateTimeAxis.ToDouble(xPos));
        }

        /// <summary>
        /// Set the cursor on the plot to the time set in the parameter.
        /// </summary>
        /// <param name="xPos">Time to set the cursor to.</param>
        protected void UpdateAudioCursor(double xPos)
        {
            // Ignores a move to the current position or to DateTime.MinValue, which would
            // otherwise put the cursor at the far left of the axis.
            if (Math.Abs(xPos - _audioCursor.X) < double.Epsilon || Math.Abs(xPos - Axis.ToDouble(DateTime.MinValue)) < double.Epsilon) return;

            lock (AudioPlotModel.SyncRoot)
            {
                // Adds the line back if the annotations were cleared since it was last shown.
                if (!AudioPlotModel.Annotations.Contains(_audioCursor)) AudioPlotModel.Annotations.Add(_audioCursor);

                _audioCursor.X = xPos;
                AudioPlotModel.InvalidatePlot(true);
            }

            // A zero-length selection cannot be passed, so selected-area mode is dropped.
            if (PlayingSelectedArea && _selectionStartTime == _selectionEndTime) PlayingSelectedArea = false;

            // Cursor has reached end of selection, so stop or loop
            if (PlayingSelectedArea && (_audioCursor.X > Axis.ToDouble(_selectionEndTime)))
            {
                // Passing the selection end either restarts the saved range when Loop is set, or
                // ends playback.
                StoppedReason = Loop ? AudioStoppedReason.Loop : AudioStoppedReason.EndOfSelection;
                StopPlayer();
                if (Loop)
                {
                    RestartAudio(_saveStartStopTimes);
                }
                else
                {
                    PlayingSelectedArea = false;
                    base.PlaybackStopped();
                }
            }
        }

        private void RestartAudio(Tuple<DateTime, DateTime> selectionStartTime)
        {
            // The restart is queued onto the main thread through a background task instead of
            // running inside this call.
            System.Threading.Tasks.Task.Run(() => MainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => PlayStopAudio(selectionStartTime, true, false)));
        }

        protected override void PlaybackStopped()
        {
            base.PlaybackStopped();
            // Reset audio cursor
            OnCursorChangedPos(StartCursorTime, false);
        }

        /// <summary>
        /// Remove empty segments
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public void RemoveEmptySegment(DateTime start, DateTime end)
        {
            lock (AudioPlotModel.SyncRoot)
            {
                _xAxis.RemoveSegment(start, end);
                AudioPlotModel.InvalidatePlot(true);
            }
        }

        public void SetPlotAreaRightMargin(double right)
        {
            lock (AudioPlotModel.SyncRoot)
            {
                // Replaces only the right margin and keeps the other three.
                var oldMargins = AudioPlotModel.PlotMargins;
                AudioPlotModel.PlotMargins = new OxyThickness(
                    oldMargins.Left,
                    oldMargins.Top,
                    right,
                    oldMargins.Bottom);
                AudioPlotModel.InvalidatePlot(true);
            }
        }
    }
}
