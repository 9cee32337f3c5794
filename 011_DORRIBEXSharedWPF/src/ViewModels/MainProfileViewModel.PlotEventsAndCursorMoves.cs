/*
 * Keeps the main profile plot in step with plot-service, marker-service and axis events, and turns
 * arrow-key cursor moves into cursor, selection-range and overview-range updates. Most handlers
 * forward to MainProfilePlotModel or change PlotService state, and the shared fields
 * _selectedElement, _borderProximity and the mouse flags decide how later moves and axis changes
 * are treated. Axis changes, large plot-area resizes and window-state changes restart a one-shot
 * one-second timer, so a burst of changes causes a single reload of the visible time range on the
 * main thread. Arrow requests run through MoveRange, which may first load more samples or shift
 * the overview range before it moves the cursor, a range border or the whole range. The exports
 * set Exporting and may hide cursor value annotations around the export, then restore them and
 * redraw.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Helpers;
using System.Xml.Linq;
using System.Windows.Media.Imaging;
using ColorHelper = DORRIBEX.Shared.Core.Helpers.ColorHelper;



namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        /// <summary>
        /// Maps a status value to a fill colour with its alpha changed to 70, paired with the
        /// converter's text for that status. 0 gives green, 1 to 3 give yellow, and 4, 5 and any
        /// other value give red. Because the cases compare a float exactly, a value such as 0.5
        /// does not match a case and falls to the red default.
        /// </summary>
        private (OxyColor, string) CICStatusToColor(float status)
        {
            switch (status)
            {
                case 0:
                    return (ColorHelper.ChangeAlphaTo(BKColors.PrimaryGreen, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                case 1:
                    return (ColorHelper.ChangeAlphaTo(BKColors.PrimaryYellowCombi, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                case 2:
                    return (ColorHelper.ChangeAlphaTo(BKColors.PrimaryYellowCombi, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                case 3:
                    return (ColorHelper.ChangeAlphaTo(BKColors.PrimaryYellowCombi, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                case 4:
                    return (ColorHelper.ChangeAlphaTo(BKColors.SecondaryRed, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                case 5:
                    return (ColorHelper.ChangeAlphaTo(BKColors.SecondaryRed, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
                default:
                    return (ColorHelper.ChangeAlphaTo(BKColors.SecondaryRed, 70).ToOxyColor(),
                        _cICConverter.Convert(status, null, null, null).ToString());
            }
        }

        /// <summary>
        /// Only a change of the Markers property rebuilds the context menu; all other property
        /// names from the marker service are ignored.
        /// </summary>
        private void MarkerService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DORRIBEX.Shared.Core.EnviroNoise.Services.MarkerService.Markers))
                PopulateContextMenu();
        }
        /// <summary>
        /// The comparison skips the assignment when the view model already matches the service, so
        /// the setter only runs on a real change.
        /// </summary>
        private void PlotServiceIsPlayingUpdated(object sender, EventArgs e)
        {
            if (IsPlaying != PlotService.IsPlaying)
                IsPlaying = PlotService.IsPlaying;
        }

        /// <summary>
        /// Hiding the borders also clears the selection and resets _selectedElement and
        /// _borderProximity, so a later arrow move does not keep dragging a border that is no
        /// longer shown. InvalidatePlot(false) redraws without updating series data.
        /// </summary>
        private void PlotService_ShowRangeBordersInMainProfileChanged(object sender, EventArgs e)
        {
            if (PlotService.ShowRangeBordersInMainProfile)
                MainProfilePlotModel.ShowRangeBorders();
            else
            {
                MainProfilePlotModel.HideSelection();
                _selectedElement = SelectedElement.None;
                _borderProximity = BorderProximity.None;
                PlotModel.InvalidatePlot(false);
            }
        }

        /// <summary>
        /// All further work runs only in Enviro mode. Any pending marker edit is committed before
        /// the edited marker is replaced, and sum markers are never editable, so
        /// SelectedMarkerForEdit becomes null for them. Sum markers and no selection hide the range
        /// borders and only refresh the cursor; other markers become the selection range with the
        /// cursor placed inside it.
        /// </summary>
        protected override void PlotService_SelectedMarkerChanged(object sender, EventArgs e)
        {
            base.PlotService_SelectedMarkerChanged(sender, e);

            if (IsEnviro)
            {
                this.RaisePropertyChanged(nameof(ShowMarkerEvolutionToggle));
                CommitMarkerEdit();

                MainProfilePlotModel.SelectedMarkerForEdit = !MarkerCalculation.IsSumMarker(PlotService.SelectedMarker) ? PlotService.SelectedMarker : null;
                UpdateMarkerEvolutions(PlotService.SelectedMarker);


                if (PlotService.SelectedMarker != null)
                {
                    if (MarkerCalculation.IsSumMarker(PlotService.SelectedMarker))
                    {
                        PlotService.ShowRangeBordersInMainProfile = false;
                        MainProfilePlotModel.UpdateMainCursor((ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended), Units, UseEngineeringUnit);
                    }
                    else
                    {
                        MainProfilePlotModel.SetSelectionRange(PlotService.SelectedMarker.StartTime, PlotService.SelectedMarker.EndTime, false);
                        // One millisecond before EndTime keeps the cursor inside the marker's last
                        // step: a marker from 10:00:00 to 10:00:10 puts the cursor at
                        // 10:00:09.999. The next lines then snap it to the middle of that step
                        // when a cursor point was found.
                        PlotService.CursorTime = PlotService.SelectedMarker.EndTime.AddMilliseconds(-1);
                        var (stepSeries, index) = MainProfilePlotModel.CursorPoint;
                        if (stepSeries != null && index != -1)
                            PlotService.CursorTime = MainProfilePlotModel.MiddleOfStep(stepSeries, index).ToDateTime();
                    }
                }
                else
                {
                    PlotService.ShowRangeBordersInMainProfile = false;
                    MainProfilePlotModel.UpdateMainCursor((ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended), Units, UseEngineeringUnit);
                }
                UpdateSelectedMarkerInToolbar();
            }
        }

        /// <summary>
        /// With no measurements selected, all annotations are removed first. While the cursor
        /// repeats, only the lighter repeat update runs and no MainProfileUpdated is raised;
        /// otherwise the full cursor update runs and the event fires when _doUpdateFFT is set.
        /// </summary>
        private void PlotService_CursorTimeChanged(object sender, CursorTimeChangedEventArgs e)
        {
            if (ProjectService.SelectedMeasurements.Count == 0) PlotModel.RemoveAllAnnotations();
            if (PlotService.CursorRepeatIsOn)
                MainProfilePlotModel.UpdateMainCursorDuringRepeat(DateTimeAxis.ToDouble(e.CursorTime));
            else
            {
                MainProfilePlotModel.UpdateMainCursor((ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended), Units, UseEngineeringUnit, x: DateTimeAxis.ToDouble(e.CursorTime));
                if (_doUpdateFFT) MainProfileUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Any y-axis change redraws the cursor, range labels and evolution peaks, and refreshes dB
        /// or log labels when that axis shows them.
        /// </summary>
        private void YAxisOnAxisChanged(object sender, AxisChangedEventArgs args)
        {
            MainProfilePlotModel.UpdateMainCursor((ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended), Units, UseEngineeringUnit);
            MainProfilePlotModel.RealignRangeLabels();
            MainProfilePlotModel.RealignEvolutionPeaks();

            if (sender is DBAxis axis)
            {
                if (axis.DBLabelsShown)
                {
                    axis.UpdateDBLabels();
                }
            }
            else if (sender is BKLogarithmicYAxis logAxis && logAxis.LogLabelsShown)
                logAxis.UpdateLogLabels();

            // A dB-axis change while the mouse is over the y axis and _autoScrollTimer exists
            // counts as a manual rescale: autoscale is switched off and the axis's actual min and
            // max are stored on the current project.
            if (_mouseInYAxis && _autoScrollTimer != null)
            {
                if (sender is DBAxis dbAxis)
                {
                    MainProfilePlotModel.ShowDBMinMax(dbAxis);
                    PlotModel.AutoscaleEnabled = false;
                    _saveAndLoadService?.SetProfileToManualScale(ProjectService.CurrentProject,
                        PlotModel.DBAxis.ActualMinimum, PlotModel.DBAxis.ActualMaximum);
                }
            }
        }

        /// <summary>
        /// Clears every hover and edit flag, so zoom, border handles and trigger handles go back to
        /// their state for a mouse outside the plot.
        /// </summary>
        private void PlotMouseLeft()
        {
            _borderProximity = BorderProximity.None;
            _mouseInXAxis = false;
            _mouseInYAxis = false;
            _mouseInMarkerArea = false;
            SetAxesZoomEnabled();
            SetBorderHandlesVisiblity();
            _isInTriggerLevelEditMode = false;
            _isInTriggerLevelProximity = false;
            SetTriggerHandleVisiblity();
        }

        private void PlotService_EditingOverviewRangeChanged(object sender, EventArgs e)
        {
            // When overview editing ends, profile data is reloaded for the time axis's current
            // visible range.
            if (!PlotService.EditingOverviewRange)
            {
                var min = PlotModel.TimeAxis.ActualMinimum.ToDateTime();
                var max = PlotModel.TimeAxis.ActualMaximum.ToDateTime();
                SetDataInProfile(min, max, false);
            }
        }

        /// <summary>
        /// Elapsed fires on a timer thread, so the work is marshalled to the main thread. The timer
        /// is one-shot, so the tick stops, unhooks and disposes it before reloading data for the
        /// visible time range.
        /// </summary>
        private void TimerTick(object sender, ElapsedEventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                _triggerTimer.Stop();
                _triggerTimer.Elapsed -= TimerTick;
                _triggerTimer.Dispose();
                var min = PlotModel.TimeAxis.ActualMinimum.ToDateTime();
                var max = PlotModel.TimeAxis.ActualMaximum.ToDateTime(); 
                SetDataInProfile(min, max, true);
            }, true);
        }

        /// <summary>
        /// Debounces reloads: nothing starts while a zoom is in progress, and an existing timer is
        /// unhooked and disposed before a new one replaces it, so only one tick is ever pending.
        /// With AutoReset false it fires once 1000 ms after the last call; three calls 300 ms apart
        /// give one reload about a second after the third.
        /// </summary>
        private void SetTriggerTimer()
        {
            if (MainProfilePlotModel.ZoomInProgress) return;
            if (_triggerTimer != null)
            {
                _triggerTimer.Elapsed -= TimerTick;
                _triggerTimer.Dispose();
            }

            _triggerTimer = new System.Timers.Timer
            {
                Interval = 1000
            };
            _triggerTimer.Elapsed += TimerTick;
            _triggerTimer.AutoReset = false;
            _triggerTimer.Start();
        }

        private void TimeAxis_AxisChanged(object sender, AxisChangedEventArgs e)
        {
            // The handler returns on a Reset change, while playing, or with no measurements
            // selected, so only user-driven pan or zoom changes go on.
            if (!(e.ChangeType != AxisChangeTypes.Reset && !IsPlaying) ||
                ProjectService.SelectedMeasurements.Count == 0) return;
            var start = PlotModel.TimeAxis.ActualMinimum.ToDateTime();
            var end = PlotModel.TimeAxis.ActualMaximum.ToDateTime();
            // The new visible range is requested right away, while the data reload waits for the
            // debounce timer; TextCanceled is called on every such change.
            PlotService.RequestRangeChange(start, end);
            SetTriggerTimer();
            TextCanceled();
        }

        private void MainProfilePlotModel_Updated(object sender, EventArgs e)
        {
            // -1 marks a width not yet recorded, so the first nonzero width is stored without a
            // reload.
            if (_oldPlotAreaWidth == -1 && MainProfilePlotModel.PlotArea.Width != 0)
                _oldPlotAreaWidth = MainProfilePlotModel.PlotArea.Width;
            // Only a width change of more than 50 from the stored value reloads: 800 to 830 does
            // nothing, 800 to 900 restarts the timer and stores 900.
            if (Math.Abs(_oldPlotAreaWidth - MainProfilePlotModel.PlotArea.Width) > 50)
            {
                _oldPlotAreaWidth = MainProfilePlotModel.PlotArea.Width;
                SetTriggerTimer();
            }
        }

        private void WindowStateChanged(object sender)
        {
            SetTriggerTimer();
        }

        /// <summary>
        /// CursorKeyIsDown is set after the move, so it affects only later moves until KeyUp clears
        /// it; MoveRange uses it to switch into repeat mode.
        /// </summary>
        private void RightArrowClicked()
        {
            PlotService.MoveCursorTimeRight();
            PlotService.CursorKeyIsDown = true;
        }

        private void LeftArrowClicked()
        {
            PlotService.MoveCursorTimeLeft();
            PlotService.CursorKeyIsDown = true;
        }

        /// <summary>
        /// Returns the cursor series' step in seconds, or 1 when the cursor is not on a series.
        /// </summary>
        private double GetStepSize()
        {
            
            var cursorSeries = MainProfilePlotModel.CursorPoint.Item1;
            return cursorSeries?.StepSize.TotalSeconds ?? 1;
        }

        /// <summary>
        /// Ends repeat mode and the key-down state. Only when repeat was on is the overview range
        /// reloaded, because repeated moves used UpdateMainCursorDuringRepeat and raised no
        /// MainProfileUpdated.
        /// </summary>
        protected override void KeyUp(object eventArgs)
        {
            base.KeyUp(eventArgs);
            var isRepeating = PlotService.CursorRepeatIsOn;
            PlotService.CursorRepeatIsOn = false;
            PlotService.CursorKeyIsDown = false;
            if (isRepeating) SetDataInProfile(PlotService.OverviewRangeStart, PlotService.OverviewRangeEnd, false);
        }



        private void PlotService_MoveCursorTimeLeftRequested(object sender, EventArgs e)
        {
            MoveRange(true);
        }

        private void PlotService_MoveCursorTimeRightRequested(object sender, EventArgs e)
        {
            MoveRange(false);
        }

        /// <summary>
        /// Exporting is set for the duration of the export. When the report settings hide cursor
        /// values, the annotations are removed and the plot redrawn before export, then added back
        /// afterwards; a final redraw always follows.
        /// </summary>
        public override string ExportSvgPlotModel(int width, int height)
        {
            base.PlotModel.Exporting = true;
            if (_programSettings.ReportSettingsHideCursorValues)
            {
                MainProfilePlotModel.RemoveCursorValueAnnotations();
                MainProfilePlotModel.InvalidatePlot(true);
            }

            var svg = LabeledProfilePlotModel.ExportSvg(PlotModel, width, height);

            if (_programSettings.ReportSettingsHideCursorValues)
            {
                MainProfilePlotModel.AddCursorValueAnnotations();
            }
            base.PlotModel.Exporting = false;
            MainProfilePlotModel.InvalidatePlot(true);
            return svg;
        }

        /// <summary>
        /// Same steps as the SVG export, producing a bitmap instead.
        /// </summary>
        public override BitmapSource ExportPlotModel(int width, int height)
        {
            base.PlotModel.Exporting = true;
            if (_programSettings.ReportSettingsHideCursorValues)
            {
                MainProfilePlotModel.RemoveCursorValueAnnotations();
                MainProfilePlotModel.InvalidatePlot(true);
            }
            
            var bitmapSource = LabeledProfilePlotModel.ExportBitmap(PlotModel, width, height);

            if (_programSettings.ReportSettingsHideCursorValues)
            {
                MainProfilePlotModel.AddCursorValueAnnotations();
            }
            base.PlotModel.Exporting = false;
            MainProfilePlotModel.InvalidatePlot(true);
            return bitmapSource;
        }

        /// <summary>
        /// Moves one step or, in repeat mode, a larger jump. A selected marker other than
        /// RmsDetection, ESnap or a sum marker marks the project dirty on every move. The range
        /// borders and the cursor point are read before the move and serve as the old values in the
        /// switch below.
        /// </summary>
        private void MoveRange(bool left)
        {
            if (PlotService.SelectedMarker != null &&
                PlotService.SelectedMarker.MarkerType != BKMarkerType.RmsDetection &&
                PlotService.SelectedMarker.MarkerType != BKMarkerType.ESnap &&
                !MarkerCalculation.IsSumMarker(PlotService.SelectedMarker))
                ProjectService.CurrentProject.IsDirty = true;
            // Repeat mode starts only while a key is held and no border or range is selected, so
            // border and range edits always move one step at a time.
            if (!PlotService.CursorRepeatIsOn && PlotService.CursorKeyIsDown && _selectedElement == SelectedElement.None)
                PlotService.CursorRepeatIsOn = true;

            var (plotModelStart, plotModelEnd) = MainProfilePlotModel.RangeBorders;
            var (stepSeries, stepIndex) = MainProfilePlotModel.CursorPoint;
            // used to reset cursor time if needed so the cursor will not move.
            if (_selectedElement == SelectedElement.Range)
            {
                // With the whole range selected, a right move with the cursor at or before the
                // start places it 1 ms before the end, and a left move with it at or after the end
                // places it at the start, so the following step crosses the border that the range
                // should move past.
                if (!left && (stepSeries == null || MainProfilePlotModel.StartOfStep(stepSeries, stepIndex).ToDateTime() <= plotModelStart))
                    PlotService.CursorTime = plotModelEnd - TimeSpan.FromMilliseconds(1);
                if (left && (stepSeries == null || MainProfilePlotModel.EndOfStep(stepSeries, stepIndex).ToDateTime() >= plotModelEnd))
                    PlotService.CursorTime = plotModelStart;
            }

            var skipMovement = false;
            if (PlotService.CursorRepeatIsOn)
            {
                // Example: a 3600 s visible span with 1 s steps holds 3600 points; 3600 / 200 =
                // 18, so the cursor jumps 18 steps. A 100 s span gives 0.5, so it falls back to
                // 100 / 40 = 2.5 steps, and a 20 s span gives 0.5, which Math.Max raises to 1. The
                // distance need not be whole, so the cursor can land inside a step.
                var step = stepSeries != null ? stepSeries.StepSize.TotalSeconds : 1;
                var length = (MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime() -
                              MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime()).TotalSeconds /
                             step; // nr of points
                var distance = Math.Max(1, length / 200 > 1 ? length / 200 : length / 40); //200 points or 40 points
                var tempTime = PlotService.CursorTime;
                var newCursorTime = tempTime.AddSeconds((left ? -1 : 1) * distance *
                                                        step); // move cursor to the correct amount of steps
                // A jump that stays strictly inside the visible axis is final; otherwise the
                // cursor is clamped to the axis edge and the normal single-step path below still
                // runs.
                if (newCursorTime > MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime() && newCursorTime < MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime())
                {
                    PlotService.CursorTime = newCursorTime;
                    skipMovement = true; // skip moving first because it is already moved
                }
                else PlotService.CursorTime = left ? MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime() : MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime();
            }

            if (!skipMovement)
            {
                // Data is loaded before stepping so that MoveMainCursor finds a point beyond the
                // loaded edge.
                LoadNextSampleIfNeeded(left);
                 
                PlotService.CursorTime = MainProfilePlotModel.MoveMainCursor(left).ToDateTime();
                // In repeat mode, a cursor that ended before the first point of the series at
                // index 0 is set 1 ms after that step's start, so it stays on the series.
                if (stepSeries?.Points != null && stepSeries.Points.Any() && stepIndex == 0 && PlotService.CursorTime
                    .ToDouble() < stepSeries.Points.First().X &&
                    PlotService.CursorRepeatIsOn)
                    PlotService.CursorTime = MainProfilePlotModel.StartOfStep(stepSeries, stepIndex)
                        .ToDateTime().AddMilliseconds(1);
                // If the step left the visible axis, the overview range is recentred on the
                // cursor.
                MoveRangeIfNeeded();
            }

            (stepSeries, stepIndex) = MainProfilePlotModel.CursorPoint;
            if (stepSeries == null) return; // cursor is in between measurements


            // continue regular movement
            switch (_selectedElement)
            {
                // With nothing selected, the selection collapses to the cursor time and the
                // borders are hidden.
                case SelectedElement.None:
                    MainProfilePlotModel.SetSelectionRange(PlotService.CursorTime, PlotService.CursorTime, true);
                    PlotService.ShowRangeBordersInMainProfile = false;
                    break;
                // The start follows the cursor's step while the cursor is before the end. Once the
                // cursor reaches or passes the end, the edited border switches to End and the end
                // follows instead, so the start never passes the end.
                case SelectedElement.Start:
                    if (MainProfilePlotModel.CursorTime < plotModelEnd)
                        MainProfilePlotModel.SetRangeStart(
                            MainProfilePlotModel.StartOfStep(stepSeries, stepIndex).ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                    else
                    {
                        _selectedElement = SelectedElement.End;
                        MainProfilePlotModel.SetRangeEnd(
                            MainProfilePlotModel.EndOfStep(stepSeries, stepIndex).ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                    }
                    break;
                // Mirror of the Start case: the end follows the cursor while it is after the
                // start, otherwise editing switches to the start.
                case SelectedElement.End:
                    if (MainProfilePlotModel.CursorTime > plotModelStart)
                        MainProfilePlotModel.SetRangeEnd(
                            MainProfilePlotModel.EndOfStep(stepSeries, stepIndex).ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                    else
                    {
                        _selectedElement = SelectedElement.Start;
                        MainProfilePlotModel.SetRangeStart(
                            MainProfilePlotModel.StartOfStep(stepSeries, stepIndex).ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                    }
                    break;
                // The whole range shifts by one step and keeps its length. On a left move past the
                // start, the start takes the cursor's step; the cursor is then set 1 ms before the
                // old end and moved one step left to find the new end, and finally the cursor time
                // is restored.
                case SelectedElement.Range:
                    // 1 more step happened from the end, so add the previous step of 1 step back
                    if (left && MainProfilePlotModel.CursorTime <= plotModelStart)

                    {
                        MainProfilePlotModel.SetRangeStart(MainProfilePlotModel.StartOfStep(stepSeries, stepIndex)
                            .ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                        var cursorTime = MainProfilePlotModel.CursorTime;
                        MainProfilePlotModel.UpdateMainCursor((ShowMarkerEvolutions && !PlotService.MarkerCalculationSuspended), Units, UseEngineeringUnit, (plotModelEnd - TimeSpan.FromMilliseconds(1)).ToDouble(), true);
                        PlotService.CursorTime = DateTimeAxis.ToDateTime(MainProfilePlotModel.MoveMainCursor(true));
                        (stepSeries, stepIndex) = MainProfilePlotModel.CursorPoint;
                        MainProfilePlotModel.SetRangeEnd(MainProfilePlotModel.EndOfStep(stepSeries, stepIndex)
                            .ToDateTime());
                        PlotService.CursorTime = cursorTime; // reset cursorTime
                    }
                    // 1 more step happened from the start, so add the next step of 1 step forward
                    else if (!left && MainProfilePlotModel.CursorTime >= plotModelEnd)

                    {
                        // Right move past the end: the end takes the cursor's step, the cursor is
                        // set 1 ms after the old start and moved one step right, that step's start
                        // becomes the new start, and the cursor time is restored.
                        MainProfilePlotModel.SetRangeEnd(MainProfilePlotModel.EndOfStep(stepSeries, stepIndex)
                            .ToDateTime(stepSeries.StepSize.TimeSpan >= TimeSpan.FromSeconds(1)));
                        var cursorTime = MainProfilePlotModel.CursorTime;
                        PlotService.CursorTime = plotModelStart.AddMilliseconds(1);
                        PlotService.CursorTime = DateTimeAxis.ToDateTime(MainProfilePlotModel.MoveMainCursor(false));
                        (stepSeries, stepIndex) = MainProfilePlotModel.CursorPoint;
                        MainProfilePlotModel.SetRangeStart(MainProfilePlotModel.StartOfStep(stepSeries, stepIndex)
                            .ToDateTime());
                        PlotService.CursorTime = cursorTime; // reset cursorTime
                    }

                    break;
            }

            // updates fft in profile when selected marker is not null
            if (_doUpdateFFT && PlotService.SelectedMarker != null)
                MainProfileUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing unless the range is shown, or when the cursor is between measurements
        /// without being outside the loaded series. Loading on the left happens when the cursor is
        /// outside the loaded series, its step starts at or before the overview start, or no points
        /// lie to its left.
        /// </summary>
        private void LoadNextSampleIfNeeded(bool left)
        {
            // no loading when not in range
            if (!PlotService.RangeShown) return;

            var (currentSeries, index) = MainProfilePlotModel.CursorPoint;
            var isCursorOutsideOfLoadedSeries = MainProfilePlotModel.IsCursorOutsideLoadedSeries(left);
            if (currentSeries == null && !isCursorOutsideOfLoadedSeries) return;
            
            // new data needs to be loaded           
			// load left
            if (left && ((isCursorOutsideOfLoadedSeries || MainProfilePlotModel.StartOfStep(currentSeries, index).ToDateTime() <= PlotService.OverviewRangeStart) || !MainProfilePlotModel.MorePoints(true ,currentSeries.Points[index].X)))
            {
                // The target is the next point outside the loaded range when the cursor is
                // outside, else the next sample start before the loaded data when no points lie to
                // the left, else the start of the cursor's step. GetTranslatedMinMax computes new
                // overview edges from the old start and this target.
                var start = isCursorOutsideOfLoadedSeries ?
                    MainProfilePlotModel.NextPointOutsideLoadedRange(left) :
                    !MainProfilePlotModel.MorePoints(true, currentSeries.Points[index].X) ?
                    currentSeries.NextSampleStartBeforeLoadedData :
                    MainProfilePlotModel.StartOfStep(currentSeries, index).ToDateTime();

                var(newStart, newEnd) = MainProfilePlotModel.GetTranslatedMinMax(PlotService.OverviewRangeStart, start);
                PlotService.OverviewRangeStart = newStart.ToDateTime();
                PlotService.OverviewRangeEnd = newEnd.ToDateTime();
            }
            // load right
            if (!left && ((isCursorOutsideOfLoadedSeries || MainProfilePlotModel.EndOfStep(currentSeries, index).ToDateTime() >= PlotService.OverviewRangeEnd) || !MainProfilePlotModel.MorePoints(false, currentSeries.Points[index].X)))
            {
                // Mirror of the left case, using the overview end, the next sample start after the
                // loaded data, and the end of the cursor's step.
                var newStart = isCursorOutsideOfLoadedSeries?MainProfilePlotModel.NextPointOutsideLoadedRange(left):
                    !MainProfilePlotModel.MorePoints(false, currentSeries.Points[index].X)
                        ? currentSeries.NextSampleStartAfterLoadedData
                        : MainProfilePlotModel.EndOfStep(currentSeries, index).ToDateTime();
                var (newMin, newMax) = MainProfilePlotModel.GetTranslatedMinMax(PlotService.OverviewRangeEnd, newStart);
                PlotService.OverviewRangeStart = newMin.ToDateTime();
                PlotService.OverviewRangeEnd = newMax.ToDateTime();
            }
        }

        /// <summary>
        /// Only when the range is shown: if the cursor lies outside the visible axis, compared in
        /// ticks, the overview range is recentred on the cursor time.
        /// </summary>
        private void MoveRangeIfNeeded()
        {
            if (!PlotService.RangeShown) return;

            var newTime = MainProfilePlotModel.CursorTime;
            if (newTime.Ticks < MainProfilePlotModel.TimeAxis.ActualMinimum.ToDateTime().Ticks ||
                newTime.Ticks > MainProfilePlotModel.TimeAxis.ActualMaximum.ToDateTime().Ticks)
            {
                var (newMin, newMax) = MainProfilePlotModel.GetMinMaxCenteredAround(newTime);
                PlotService.OverviewRangeStart = newMin.ToDateTime();
                PlotService.OverviewRangeEnd = newMax.ToDateTime();
            }
        }
    }
}
