/*
 * Connects the main profile plot, the profile audio player and project change notifications. When
 * playback starts, the overview range is centred on the cursor, and the range in effect before is
 * saved. When playback stops, that saved range is restored unless the stop was a pause. While
 * playing, throttled cursor events from the audio player shift the overview window. ZoomAll writes
 * the overview range into PlotService and then copies the time axis limits to the audio player.
 * Project and marker changes re-subscribe to notifications, recalculate marker evolutions and keep
 * audio segments matched with annotations.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        // Fields and properties of this class are declared in MainProfileViewModel.cs,
        // MainProfileViewModel.PlaybackMarkersAndViewToggles.cs and MainProfileViewModel.ConstructorAndDisplaySettings.cs.

        #region public methods

        private void AutoScaledDBAxis(object sender, System.EventArgs e)
        {
            // While playing, the dB min/max is never recalculated. When the pointer is not over a
            // dB axis (_isAboveDBAxis false), the autoscale event is ignored as well.
            if (IsPlaying)
                return;

            if (!_isAboveDBAxis)
                return;

            // The sender's runtime type picks the UpdateDBMinMax overload. A sender of neither
            // type changes nothing.
            if (sender is DBAxis dbAxis)
                MainProfilePlotModel.UpdateDBMinMax(dbAxis);

            if (sender is BKLogarithmicYAxis logAxis)
                MainProfilePlotModel.UpdateDBMinMax(logAxis);
        }

        /// <summary>
        /// The result depends on what was hit. During playback the tap is only marked handled. A
        /// Y-axis hit autoscales that axis, and a time-axis hit resets the shown range.
        /// </summary>
        protected override void DoubleTap(object eventArgs)
        {
            if (!(eventArgs is OxyMouseEventArgs mouseEvent))
                return;

            // Without any selected measurement the tap is ignored, even during playback.
            int noiseMeasurements = ProjectService.SelectedMeasurements.Count();

            if (noiseMeasurements == 0)
                return;

            if (IsPlaying)
                mouseEvent.Handled = true;
            else if (PlotModel.IsYAxisHit(mouseEvent.Position))
            {
                // The earlier autoscale state is captured first. The profile is saved as
                // autoscaled and the project marked dirty only when this tap turned autoscale on,
                // not when it was already on.
                bool autoScaleState = PlotModel.AutoscaleEnabled;

                // Only the Y axis under the tap position is needed; the X axis output is
                // discarded.
                PlotModel.BKGetAxesFromPoint(mouseEvent.Position, out _, out Axis yAxis);
                PlotModel.AutoscaleEnabled = true;
                PlotModel.AutoScaleAxis(yAxis, UseEngineeringUnit, false);
                if (autoScaleState)
                    return;
                _saveAndLoadService.SetProfileToAustoScale(ProjectService.CurrentProject);
                ProjectService.CurrentProject.IsDirty = true;
            }
            else if (PlotModel.IsTimeAxisHit(mouseEvent.Position))
            {
                // The wait cursor is cleared in the finally block, so it is reset even if the
                // range reset throws.
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // The time recorded at mouse down is passed; EscapeClicked then runs after the
                    // range change.
                    PlotService.RemoveRangeAndSetStartAndEnd(_mouseDownDateTime, false);
                    EscapeClicked();
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                }
            }
        }


        /// <summary>
        /// When ManualScaling is false, autoscale is switched on and the Y range is left alone.
        /// When true, autoscale is switched off and DBAxis gets DBMin..DBMax from the event.
        /// </summary>
        private void PlotService_ProfileScalingSettingsChanged(object sender, ScalingChangedEventArgs e)
        {
            MainProfilePlotModel.AutoscaleEnabled = !e.ManualScaling;
            if (e.ManualScaling)
                MainProfilePlotModel.SetYRange(PlotModel.DBAxis, e.DBMin, e.DBMax);
        }

        private void DBLabelPressed(object sender, OxyMouseDownEventArgs e)
        {
            // The direct cast requires the sender to be a DBTextAnnotation. The Tag value "dBMax"
            // or "dBMin" chooses which editor label is shown and focused, and the other label is
            // hidden. Any other Tag leaves label visibility unchanged.
            var dbTextAnnotation = (DBTextAnnotation)sender;
            if ((string)dbTextAnnotation.Tag == "dBMax")
            {
                IsDBMaxLabelVisible = true;
                IsDBMaxFocused = true;
                IsDBMinLabelVisible = false;
            }
            else if ((string)dbTextAnnotation.Tag == "dBMin")
            {
                IsDBMinLabelVisible = true;
                IsDBMinFocused = true;
                IsDBMaxLabelVisible = false;
            }

            if (sender is DBTextAnnotation txtAnnotation && txtAnnotation.YAxis is DBAxis dbAxis)
            {
                // Both edit strings are refreshed from the annotation's own axis, whichever label
                // was pressed.
                DBMax = PlotModel.GetDBMax(dbAxis).ConvertToString("0.#");
                DBMin = PlotModel.GetDBMin(dbAxis).ConvertToString("0.#");
            }
            else if (sender is DBTextAnnotation logAnnotation && logAnnotation.YAxis is LogarithmicAxis logAxis)
            {
                // Used when the annotation is anchored to a logarithmic axis instead of a DBAxis.
                DBMax = PlotModel.GetDBMax(logAxis).ConvertToString("0.#");
                DBMin = PlotModel.GetDBMin(logAxis).ConvertToString("0.#");
            }
        }

        private void MainProfilePlotModel_SelectedMarkerUpdated(object sender, System.EventArgs e)
        {
            var marker = MainProfilePlotModel.SelectedMarkerForEdit;
            // The marker's line series is found through its Tag, the text "Marker: " followed by
            // the marker Id. The first two points hold its start and end X.
            BKMarkerSeries selectedMarkerLine = MainProfilePlotModel.Series.OfType<BKMarkerSeries>().FirstOrDefault(s =>
            {
                string tag = s.Tag as string;
                return tag is not null && tag.Equals("Marker: " + marker.Id);
            });

            if (selectedMarkerLine == null)
                return;

            // Plot X values are doubles, so they are converted back to DateTime here.
            var selectedStartTime = OxyPlot.Axes.DateTimeAxis.ToDateTime(selectedMarkerLine.Points[0].X);

            var selectedEndTime = OxyPlot.Axes.DateTimeAxis.ToDateTime(selectedMarkerLine.Points[1].X);

            // A plotted time within 10 ticks (1 microsecond) of the stored time counts as
            // unchanged. This keeps conversion rounding from turning into an edit.
            selectedStartTime = System.Math.Abs(marker.StartTime.Ticks - selectedStartTime.Ticks) < 10 ? marker.StartTime : selectedStartTime;
            selectedEndTime = System.Math.Abs(marker.EndTime.Ticks - selectedEndTime.Ticks) < 10 ? marker.EndTime : selectedEndTime;

            // The edit times carry the measurement's TimeOffset. They are snapped to measurement
            // points before UpdateMarkerForEdit runs, and only a true result refreshes evolutions
            // and the cursor.
            marker.Edit = true;
            var meas = MarkerCalculation.GetMeasurement(marker);
            marker.StartDateTimeOffsetEdit = new DateTimeOffset(selectedStartTime.Ticks, meas.TimeOffset);
            marker.EndDateTimeOffsetEdit = new DateTimeOffset(selectedEndTime.Ticks, meas.TimeOffset);
            PELTAVELStorageService.AdjustMarkerToMeasurementPoints(meas, marker, false, false);

            if (MarkerCalculation.UpdateMarkerForEdit(marker))
            {
                UpdateMarkerEvolution();
                MainProfilePlotModel.UpdateMainCursor(ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, Units, UseEngineeringUnit);
            }
        }

        private void MainProfilePlotModel_PeakTimeLabelPressed(object sender, OxyMouseDownEventArgs e)
        {
            // The cursor jumps to the label's X time. Handled stops the press from reaching other
            // plot handlers.
            var peakLabel = sender as CursorTextAnnotation;
            var newCursorPos = peakLabel.TextPosition.X.ToDateTime();
            PlotService.CursorTime = newCursorPos;
            EscapeClicked();
            e.Handled = true;
        }

        private void MainProfilePlotModel_MouseLeave(object sender, OxyMouseEventArgs e)
        {
            // While either dB editor has focus, the min/max labels stay visible after the mouse
            // leaves.
            if (IsDBMaxFocused || IsDBMinFocused)
                return;
            MainProfilePlotModel.HideDBMinMax();
        }

        private void SaveRequested(object sender)
        {
            ReturnClicked();
        }

        private void CloseDownRequested(object sender)
        {
            // The null-conditional calls allow shutdown before the player or the trigger timer
            // exists.
            _profileAudioPlayer?.DisposePlayer();
            _triggerTimer?.Dispose();
        }

        private void AudioPlayerCursorChangedPos(object sender, AudioPlayer.CursorChangedEventArgs newCursorposition)
        {
            const int maxMsBetweenPlayerTimerChanges = 500;
            const int maxMsBetweenPlayerTimerChangesLargeRow = 990;

            // The throttle interval is 990 ms when the last sampled density is under 10 pixels per
            // data point, and 500 ms otherwise. _pixelsPerDataPoint is only refreshed after a call
            // gets past the throttle. For example, at 8 pixels per point, a call 700 ms after the
            // last accepted one is dropped; at 12 it is accepted.
            int maxmsBetween = _pixelsPerDataPoint < 10 ? maxMsBetweenPlayerTimerChangesLargeRow : maxMsBetweenPlayerTimerChanges;

            if ((DateTime.Now - _previousAudioSample).TotalMilliseconds < maxmsBetween) // throttle
                return;

            _previousAudioSample = DateTime.Now;
            _pixelsPerDataPoint = MainProfilePlotModel.PixelsPerDataPoint;

            FinishedAutoScroll();

            // When the player is not playing but its overlay is shown, the view scrolls by the
            // mouse position relative to AudioPlotView.
            if (!_profileAudioPlayer.IsPlaying && _profileAudioPlayer.ShowOverlay)
            {
                var overlayMouse = Mouse.GetPosition(_profileAudioPlayer.AudioPlotView);
                TryScrollDateTimeAxis(new ScreenPoint(overlayMouse.X, overlayMouse.Y));
            }
            else if (PlotService.RangeShown
                && newCursorposition.UpdateRange
                && PlotService.OverviewRangeEnd < PlotService.DataEndTime
                && !IsInTheBeginning(newCursorposition.CursorPos))
            {
                // The window is shifted only if a range is shown, the event asks for it, the
                // overview has not reached the data end and the cursor is past the first
                // half-window.
                DateTime start, end;

                // With one segment the window moves by the cursor delta. For example, 10:00–10:10
                // with the cursor going from 10:05 to 10:06 gives 10:01–10:11. If data ends at
                // 10:10:30, end is clamped to 10:10:30 and start is moved back by half the delta,
                // to 10:00:30.
                if (MainProfilePlotModel.GetSegmentCount() <= 1)
                {
                    var delta = newCursorposition.CursorPos - MainProfilePlotModel.CursorTime;
                    start = PlotService.OverviewRangeStart + delta;
                    end = PlotService.OverviewRangeEnd + delta;

                    if (end > PlotService.DataEndTime)
                    {
                        end = PlotService.DataEndTime;
                        start = start.Add(-(delta / 2));
                    }
                    else if (start < PlotService.DataStartTime)
                    {
                        start = PlotService.DataStartTime;
                        end = end.Add(delta / 2);
                    }
                }
                else
                {
                    // With several segments, the plot model translates the range across the
                    // segments itself.
                    var (minMax, maxMax) = MainProfilePlotModel.GetTranslatedMinMax(MainProfilePlotModel.CursorTime, newCursorposition.CursorPos);
                    start = minMax.ToDateTime();
                    end = maxMax.ToDateTime();
                }
                ZoomAll(start, end);
            }
            // Every call that gets past the throttle moves the cursor, whether or not the window
            // moved.
            PlotService.CursorTime = newCursorposition.CursorPos;
        }

        private bool IsInTheBeginning(DateTime newCursorPos)
        {
            // True when the time is earlier than DataStartTime plus half the current overview
            // width. For example, with a 10‑minute overview and data starting 09:00, any time
            // before 09:05 is true.
            var span = new TimeSpan((PlotService.OverviewRangeEnd - PlotService.OverviewRangeStart).Ticks / 2);
            return newCursorPos < PlotService.DataStartTime + span;
        }
        private void AudioPlayerPlayBackStarted(object sender, EventArgs e)
        {
            if (IsPlaying)
                return;

            if (PlotService.IsZoomed)
            {
                // The range is saved only when the args are the EventArgs.Empty instance. Callers
                // passing other args keep the range saved earlier, which playback stop restores.
                if (e == EventArgs.Empty)
                {
                    _saveRangeStart = PlotService.OverviewRangeStart;
                    _saveRangeEnd = PlotService.OverviewRangeEnd;
                }

                DateTime start, end;

                if (MainProfilePlotModel.GetSegmentCount() <= 1)
                {
                    // A window of the current width is centred on the cursor. For example, an
                    // overview of 10:00–10:10 with the cursor at 10:20 gives 10:15–10:25.
                    var span = new TimeSpan((PlotService.OverviewRangeEnd - PlotService.OverviewRangeStart).Ticks / 2);
                    start = PlotService.CursorTime - span;
                    end = PlotService.CursorTime + span;
                }
                else
                {
                    var (minMax, maxMax) = MainProfilePlotModel.GetMinMaxCenteredAroundCursor();
                    start = minMax.ToDateTime();
                    end = maxMax.ToDateTime();
                }

                // The beginning check runs first and keeps the current range. Otherwise the
                // centred window is clamped to the data bounds, and the clamped side is not made
                // up elsewhere, so the window can get narrower.
                if (IsInTheBeginning(PlotService.CursorTime))
                    ZoomAll(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd);
                else if (start < PlotService.DataStartTime)
                    ZoomAll(PlotService.DataStartTime, end);
                else if (end > PlotService.DataEndTime)
                    ZoomAll(start, PlotService.DataEndTime);
                else
                    ZoomAll(start, end);

            }
            else
                ZoomAll(PlotService.DataStartTime, PlotService.DataEndTime);

            // Both playing flags are set before LoadNextSampleIfNeeded and the play button update
            // run.
            MainProfilePlotModel.IsPlaying = true;
            PlotService.IsPlaying = true;
            LoadNextSampleIfNeeded(false);
            UpdatePlayButtonstate();
        } 

        private void AudioPlayerPlayBackStopped(object sender, EventArgs e)
        {
            // Any stop other than a pause restores the range saved at playback start.
            if (PlotService.RangeShown && ProfileAudioPlayer.StoppedReason is not AudioStoppedReason.Pause)
            {
                ZoomAll(_saveRangeStart, _saveRangeEnd);
            }
            // At the end of the audio file, the cursor goes back to where playback began, and the
            // plot is redrawn.
            if (ProfileAudioPlayer.StoppedReason == AudioStoppedReason.EndOfAudioFile)
            {
                PlotService.CursorTime = ProfileAudioPlayer.StartCursorTime;
                MainProfilePlotModel.UpdateMainCursor(ProfileAudioPlayer.StartCursorTime.ToDouble());
                MainProfilePlotModel.InvalidatePlot();
            }

            PlotService.IsPlaying = false;
            MainProfilePlotModel.IsPlaying = false;
            UpdatePlayButtonstate();
            UpdatePlaybackMarkers();
        }

        /// <summary>
        /// The audio zoom reads the time axis actual limits after the PlotService assignments, not
        /// the start and end arguments.
        /// </summary>
        private void ZoomAll(DateTime start, DateTime end)
        {

            PlotService.OverviewRangeStart = start;
            PlotService.OverviewRangeEnd = end;
            AudioPlayerSetZoom();
        }

        private void AudioPlayerSetZoom()
        {
            // Without any audio there is no player zoom to keep in sync.
            if (!AnyAudio)
                return;

            var profileXAxis = MainProfilePlotModel.GetXAxis("DateAxis");
            ProfileAudioPlayer.SetZoom(profileXAxis.ActualMinimum, profileXAxis.ActualMaximum);
        }

        private void MainProfileViewModel_MainCursorChanged(object sender, DORRIBEX.Shared.Core.Models.OxyPlot.AxisPositionChangedEventArgs e)
        {
            if (ProfileAudioPlayer.AudioPlayerState == AudioPlayerState.Unknown)
                return; // stop audio cursor to be set if not audio is available.


            DateTime translatedplotValue;

            // While playing or paused, the audio cursor follows NewMaximum. Otherwise, when a
            // range is shown, it goes to the range's first border.
            if (MainProfilePlotModel.IsPlaying || ProfileAudioPlayer.StoppedReason is AudioStoppedReason.Pause)
                translatedplotValue = e.NewMaximum;
            else
                translatedplotValue = MainProfilePlotModel.RangeShown ? MainProfilePlotModel.RangeBorders.Item1 : e.NewMaximum;

            ProfileAudioPlayer.UpdateAudioCursor(translatedplotValue);
            UpdatePlayButtonstate();
        }

        #endregion

        #region ICommands

        /// <summary>
        /// The command is created on first access and cached in _sizeChangedCommand.
        /// </summary>
        public ICommand SizeChangedCommand => _sizeChangedCommand ??= new MvvmCross.Commands.MvxCommand(SizeChanged);

        #endregion

        #region private methods

        /// <summary>
        /// Only the dB max editor needs repositioning on resize, and only while it is visible.
        /// </summary>
        private void SizeChanged()
        {
            if (IsDBMaxLabelVisible)
                SetDbMaxYValue();
        }
        private void SetDbMaxYValue()
        {
            Axis anchoredAxis;

            // The anchor axis is chosen in order: the vibration axis when it shows dB labels, then
            // the logarithmic axis when it shows log labels, then DBAxis.
            if (PlotModel.VibrationAxis.IsAxisVisible && PlotModel.VibrationAxis.DBLabelsShown)
                anchoredAxis = PlotModel.VibrationAxis;
            else if (PlotModel.LogarithmicYAxis.IsAxisVisible && PlotModel.LogarithmicYAxis.LogLabelsShown)
                anchoredAxis = PlotModel.LogarithmicYAxis;
            else
                anchoredAxis = PlotModel.DBAxis;

            double axisStartPosition = anchoredAxis?.EndPosition ?? 0;
            // EndPosition is a fraction of the plot height, measured from the bottom. For example,
            // EndPosition 0.8, height 400 and top margin 20 give 0.2*400+20−1 = 99.
            DBMaxYTransform = (1 - axisStartPosition) * MainProfilePlotModel.PlotArea.Height + MainProfilePlotModel.PlotMargins.Top - 1;

            // A tier above 0 puts the label right of the axis area, past its offset. Otherwise it
            // sits left of the area: 13 pixels for a dual DBAxis, 10 for a dual log axis, else 5.
            // An axis of neither type leaves DBMaxXTransform unchanged.
            if (anchoredAxis is DBAxis dbAxis)
                DBMaxXTransform = dbAxis.PositionTier > 0 ? dbAxis.AxisScreenAreaX.Item2 + dbAxis.AxisOffset + 2 : dbAxis.AxisScreenAreaX.Item1 + (dbAxis.IsDualAxis ? -13 : -5);
            else if (anchoredAxis is BKLogarithmicYAxis logAxis)
                DBMaxXTransform = logAxis.PositionTier > 0 ? logAxis.AxisScreenAreaX.Item2 + logAxis.AxisOffset + 2 : logAxis.AxisScreenAreaX.Item1 + (logAxis.IsDualAxis ? -10 : -5);
        }

        #endregion

        protected override void AddTotalMinusExcludeEvolution()
        {
            // Only Enviro profiles with the total‑minus‑exclude option on draw these evolutions.
            if (!IsEnviro)
                return;
            if (!ShowTotalMinusExcludeEvolutions)
                return;

            var excludeMarkers = new List<Marker>();
            // TotalMinusExclude markers are gathered from selected measurements whose
            // IsloadedCICMeasurement is false.
            foreach (var meas in ProjectService.SelectedMeasurements.Where(c => !c.IsloadedCICMeasurement))
                excludeMarkers.AddRange(meas.Markers.Where(m => m.MarkerType == BKMarkerType.TotalMinusExclude));

            // Existing evolutions are removed before the markers are recalculated and added back.
            PlotModel.RemoveEvolutions(true);
            foreach (var marker in excludeMarkers)
                MarkerCalculation.CalculateMarker(marker);

            PlotModel.AddEvolutions(excludeMarkers, _programSettings.WeatherUnits,
                ShowTotalMinusExcludeEvolutions, UseEngineeringUnit);
        }

        protected override void ProjectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The base handler always runs first, and a null property name stops here.
            base.ProjectService_PropertyChanged(sender, e);

            if (e?.PropertyName == null)
                return;

            if (e.PropertyName.Equals("CurrentProject"))
            {
                // The old project's subscription is disposed before subscribing to the new one, so
                // only the current project reaches ProjectPropertyChanged. A null project leaves
                // the field null.
                _projectPropertyChangedDisposable?.Dispose();
                _projectPropertyChangedDisposable = ProjectService.CurrentProject
                    ?.PropertyChangedObservable()
                    .Subscribe(ProjectPropertyChanged);

                RaisePropertyChanged("ShowMarkerEvolutions");
                RaisePropertyChanged("ShowTotalMinusExcludeEvolutions");
                if (ProjectService?.CurrentProject != null)
                    ShowCompressedArea = ProjectService.CurrentProject.ShowCompressedArea;
            }
            else if (e.PropertyName.Equals("IsDirty"))
            {
                // After a dirty change, the axis limits are reset to the data span. The overview
                // range is then read back from the axis actual limits, so both agree.
                MainProfilePlotModel.SetAbsoluteMinMax(PlotService.DataStartTime, PlotService.DataEndTime);
                PlotService.SetOverviewRange(MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime(),
                MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime());

                MainProfilePlotModel.InvalidatePlot();
            }
        }

        protected override void ProjectService_DeletedMeasurementAnnotation(object sender, Annotation e)
        {
            // A null annotation is ignored. Everything else runs through InvokeOnMainThread
            // because it touches the plot and the player.
            if (e == null)
                return;

            InvokeOnMainThread(() =>
            {
                base.ProjectService_DeletedMeasurementAnnotation(sender, e);
                MainProfilePlotModel.SetAbsoluteMinMax(PlotService.DataStartTime, PlotService.DataEndTime);
                PlotService.SetOverviewRange(MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime(),
                MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime());

                MainProfilePlotModel.InvalidatePlot();
                // This removes the ±0.1 s empty audio segment that AddAnnotationToProfile added
                // around the annotation time.
                ProfileAudioPlayer.RemoveEmptySegment(e.Time.AddSeconds(-0.1), e.Time.AddSeconds(0.1));
            },
            true);
        }

        private void ProjectPropertyChanged(System.Reactive.EventPattern<System.ComponentModel.PropertyChangedEventArgs> args)
        {
            // Project changes are passed on as view-model property notifications.
            // ShowCompressedArea is copied only while a project is loaded.
            if (args.EventArgs.PropertyName == "ShowMarkerEvolutions")
                RaisePropertyChanged("ShowMarkerEvolutions");
            else if (args.EventArgs.PropertyName == "ShowTotalMinusExcludeEvolutions")
                RaisePropertyChanged("ShowTotalMinusExcludeEvolutions");
            else if (args.EventArgs.PropertyName == "ShowCompressedArea" && ProjectService?.CurrentProject != null)
                ShowCompressedArea = ProjectService.CurrentProject.ShowCompressedArea;
        }

        public override void UpdateMarkerEvolutions(Marker marker)
        {
            if (!IsEnviro)
                return;
            // The marker is stored even when null. A null marker only clears the evolutions.
            _evolutionMarker = marker;

            if (marker == null)
            {
                PlotModel.RemoveEvolutions(false);
                return;
            }

            var m = MarkerCalculation.GetMeasurement(marker);
            // Single measurements and sum markers return without changing the evolutions already
            // drawn.
            if (m is { IsSingle: true }) return;

            if (MarkerCalculation.IsSumMarker(marker))
                return;

            List<Marker> newCalculationMarkers = new();

            var affected = MarkerCalculation.GetSameAffectedMarkers(marker);
            foreach (var sameMarker in affected)
            {
                var affectMarkers = MarkerCalculation.GetAffectedMarkers(sameMarker);
                if (affectMarkers != null && affectMarkers.Count > 0)
                {
                    m = MarkerCalculation.GetMeasurement(sameMarker);
                    if (m != null)
                    {
                        // Marker calculation for each measurement runs while holding a lock on
                        // that measurement object.
                        lock (m)
                        {
                            foreach (var affectedMarker in affectMarkers)
                            {
                                // A marker type whose display flag is off is not recalculated, but
                                // it is still added to the list below.
                                if (affectedMarker.MarkerType == BKMarkerType.TotalMinusExclude && !ShowTotalMinusExcludeEvolutions)
                                    continue;

                                if (affectedMarker.MarkerType != BKMarkerType.TotalMinusExclude && !ShowMarkerEvolutions)
                                    continue;

                                // The last argument is true only when the marker that started this
                                // update is a Speed marker.
                                MarkerCalculation.CalculateMarker(affectedMarker, null, marker.MarkerType == BKMarkerType.Speed);
                            }
                        }
                    }
                    // Speed markers are not added to the evolution list.
                    newCalculationMarkers.AddRange(affectMarkers.Where(m => m.MarkerType != BKMarkerType.Speed));
                }
            }

            PlotModel.RemoveEvolutions(false);
            // TotalMinusExclude markers are left out here. They are drawn only through
            // AddTotalMinusExcludeEvolution, which runs after a Speed marker change.
            PlotModel.AddEvolutions(newCalculationMarkers.Where(m => m.MarkerType != BKMarkerType.TotalMinusExclude).ToList(), _programSettings.WeatherUnits, ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended, UseEngineeringUnit);

            if (marker.MarkerType == BKMarkerType.Speed)
                AddTotalMinusExcludeEvolution();
        }

        protected override void AddAnnotationToProfile(Annotation annot)
        {
            // The base class runs before the null check. A real annotation then gets a ±0.1 s
            // empty audio segment around its time.
            base.AddAnnotationToProfile(annot);

            if (annot == null)
                return;

            ProfileAudioPlayer.AddEmptySegment(annot.Time.AddSeconds(-0.1), annot.Time.AddSeconds(0.1));
            ProfileAudioPlayer.AudioPlotModel.InvalidatePlot(true);
        }

        private void PostProcessingNameChanged(Core.EnviroNoise.Messages.PostProcessingNameChangedMessage message)
        {

            // The renamed parameter's broadband entry is removed. The right-click item with the
            // new local name is checked only when an old entry was found.
            var oldModel = BroadbandCollection.FirstOrDefault(b => b.ParameterName == message.OldName);
            if (oldModel != null)
            {
                BroadbandCollection.Remove(oldModel);
                var oldLocalModelName = RightClickItems.FirstOrDefault(m => m.Header == message.NewLocalName);
                if (oldLocalModelName != null)
                    oldLocalModelName.IsChecked = true;
            }
        }
    }
}
