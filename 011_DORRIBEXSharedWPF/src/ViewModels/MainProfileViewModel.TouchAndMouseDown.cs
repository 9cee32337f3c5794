/*
 * Handles pointer input on the main profile plot: touch release, touch movement and mouse press.
 * Touch release checks its cases in a fixed order: a suppressed release, playback, a double tap on
 * an axis, a long press with or without a drag, and then a plain tap. A plain tap can select a
 * marker, edit the cursor time label, start a new selection or open the context menu. Touch
 * movement decides whether a gesture is a trigger-level drag, a range-border drag, a long-press
 * drag or a pan. All three handlers share flags such as _touchPanInProgress, _longPressActive,
 * _longPressDragging, _supressNextDown and _supressNextUp, so each exit path resets the flags it
 * owns. Marker calculation is suspended while a selection is edited and resumed on release, which
 * re-adds the evolutions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using UIElement = System.Windows.UIElement;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class MainProfileViewModel : LabeledProfileViewModel
    {
        /// <summary>
        /// Sets the context menu's enable flags for a touch at the given position and opens the
        /// menu there. Nothing happens when there is no menu or during playback. In the marker area
        /// (Enviro only) the flags come from the marker series under the finger; elsewhere they
        /// follow the same rules as the right-click branch of PlotModelOnMouseDown.
        /// </summary>
        private void ShowContextMenuForTouch(ScreenPoint position)
        {
            if (ContextMenu == null || IsPlaying) return;

            // Converts the screen point to data coordinates; its X value is a time-axis value,
            // turned into a DateTime for the range tests below.
            var currentPoint = PlotModel.InverseTransform(position);
            var mouseDownDateTime = DateTimeAxis.ToDateTime(currentPoint.X);
            // This is the measurement that owns the selected marker; when no measurement holds it
            // the value is null, which turns off Create measurement and Play sound below.
            var currentMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m =>
                m.Markers.Contains(PlotService.SelectedMarker));

            _mouseInMarkerArea = IsEnviro && MainProfilePlotModel.IsInMarkerArea(position);
            if (_mouseInMarkerArea)
            {
                // The series tag holds the marker id as text. The first selected measurement that
                // has a marker whose id string occurs in the tag sets the flags, and the loop
                // stops there.
                if (PlotModel.GetSeriesFromPoint(position) is BKMarkerSeries markerSeries && markerSeries.Tag != null)
                {
                    string clickedMarkerId = markerSeries.Tag.ToString();
                    foreach (var loadedMeasurement in ProjectService.SelectedMeasurements)
                    {
                        var marker = loadedMeasurement.Markers.FirstOrDefault(m => clickedMarkerId.Contains(m.Id.ToString()));
                        if (marker != null)
                        {
                            MarkerRightClicked = true;
                            AddMarkerEnabled = false;
                            DeleteMarkerEnabled = true;
                            // Create measurement is withheld for CIC-loaded and single
                            // measurements.
                            CreateMeasurementEnabled = IsEnviro && !loadedMeasurement.IsloadedCICMeasurement && !loadedMeasurement.IsSingle;
                            ZoomEnabled = true;
                            PlaySoundEnabled = loadedMeasurement.AnyAudio;
                            break;
                        }
                    }
                }
            }
            else
            {
                // When a selected-sample marker is being edited, the hit is tested against the
                // marker range; otherwise it is tested against the current range.
                MarkerRightClicked = MainProfilePlotModel.SelectedMarkerForEdit?.MarkerType == BKMarkerType.SelectedSample
                    ? MainProfilePlotModel.IsInMarkerRange(mouseDownDateTime)
                    : MainProfilePlotModel.IsInRange(mouseDownDateTime);
                // Add marker is offered only while a selected-sample marker is being edited and
                // the press falls inside the range.
                AddMarkerEnabled = IsEnviro && MainProfilePlotModel.SelectedMarkerForEdit?.MarkerType == BKMarkerType.SelectedSample && MainProfilePlotModel.IsInRange(mouseDownDateTime);
                // Delete is blocked for single-type markers but allowed when no marker is selected
                // at all.
                DeleteMarkerEnabled = IsEnviro && MarkerRightClicked &&
                                      (PlotService.SelectedMarker == null || PlotService.SelectedMarker.MarkerType !=
                                       BKMarkerType.Single);
                CreateMeasurementEnabled = MainProfilePlotModel.IsInRange(mouseDownDateTime) && IsEnviro &&
                                           currentMeasurement != null && !currentMeasurement.IsloadedCICMeasurement && !currentMeasurement.IsSingle;
                // In Enviro mode zoom follows the marker hit or the add option; otherwise any
                // press inside the range enables zoom.
                if (IsEnviro)
                {
                    ZoomEnabled = MarkerRightClicked || AddMarkerEnabled;
                }
                else
                {
                    ZoomEnabled = MainProfilePlotModel.IsInRange(mouseDownDateTime);
                }
                // Play sound needs a selected marker that is not a sum marker and whose
                // measurement has audio.
                PlaySoundEnabled = PlotService.SelectedMarker != null &&
                                   !MarkerCalculation.IsSumMarker(PlotService.SelectedMarker) &&
                                   currentMeasurement != null &&
                                   currentMeasurement.AnyAudio;
                ResetAnnotationTimeEnabled = GetResetAnnotationTimeEnabled();
            }

            // Marking a pan in progress makes PlotModelOnTouchDelta ignore finger movement while
            // the menu is shown.
            _touchPanInProgress = true;
            // The menu is anchored to the plot view only if no target was set yet. Relative
            // placement makes the offsets act as pixel positions inside that view.
            ContextMenu.PlacementTarget ??= PlotModel.PlotView as UIElement;
            ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            ContextMenu.HorizontalOffset = position.X;
            ContextMenu.VerticalOffset = position.Y;
            ContextMenu.Visibility = Visibility.Visible;
            ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Runs when a finger lifts. The long-press timer is cancelled and the main profile
        /// interaction is ended first, so every branch below starts with the timer stopped.
        /// </summary>
        private void PlotModelOnTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            CancelLongPressTimer();
            EndMainProfileInteraction();

            // A pending suppression consumes this release and clears itself, so only one release
            // is swallowed.
            if (_supressNextDown)
            {
                _supressNextDown = false;
                return;
            }

            // During playback the touch is marked handled and every touch flag is reset, so the
            // next touch starts without leftover gesture state.
            if (IsPlaying)
            {
                e.Handled = true;
                _initialTouchPoint = ScreenPoint.Undefined;
                _touchPanInProgress = false;
                _touchInProgress = false;
                _longPressActive = false;
                _longPressDragging = false;
                return;
            }

            #region Touch press detection & double-tap detection

            // Tap detection runs only for a touch that was neither a pan nor a long press.
            if (!_touchPanInProgress && !_longPressActive && !_longPressDragging)
            {
                var now = DateTime.Now;
                var timeSinceLastTap = (now - _lastTouchTapTime).TotalMilliseconds;
                var distanceFromLastTap = _lastTouchTapPosition.DistanceTo(e.Position);

                // Two taps form a double tap when the second comes within DoubleTapMaxDelayMs and
                // DoubleTapMaxDistance of the first. Resetting the stored tap to MinValue and
                // Undefined makes a third quick tap start a new pair instead of chaining onto this
                // one. A double tap that hits neither axis falls through to the handling below.
                if (timeSinceLastTap < DoubleTapMaxDelayMs && distanceFromLastTap < DoubleTapMaxDistance)
                {
                    // Double-tap on YAxis -> Autoscale
                    _lastTouchTapTime = DateTime.MinValue;
                    _lastTouchTapPosition = ScreenPoint.Undefined;

                    // A double tap on a Y axis autoscales the Y axis found under the point, but
                    // only when at least one measurement is selected.
                    if (PlotModel.IsYAxisHit(e.Position) && ProjectService.SelectedMeasurements.Count > 0)
                    {
                        // The previous autoscale state is kept so that the project is switched to
                        // autoscale and marked dirty only when autoscale was off before.
                        var enabled = PlotModel.AutoscaleEnabled;

                        Axis xAxis = null;
                        Axis yAxis = null;
                        PlotModel.BKGetAxesFromPoint(e.Position, out xAxis, out yAxis);
                        PlotModel.AutoscaleEnabled = true;
                        PlotModel.AutoScaleAxis(yAxis, UseEngineeringUnit);

                        if (!enabled)
                        {
                            _saveAndLoadService.SetProfileToAustoScale(ProjectService.CurrentProject);
                            ProjectService.CurrentProject.IsDirty = true;
                        }

                        e.Handled = true;
                        _touchPanInProgress = false;
                        _touchInProgress = false;
                        _initialTouchPoint = ScreenPoint.Undefined;
                        return;
                    }

                    // Double-tap on DateTimeAxis -> Zoom out
                    if (PlotModel.IsTimeAxisHit(e.Position) && ProjectService.SelectedMeasurements.Count > 0)
                    {
                        // A double tap on the time axis stores the tapped time in
                        // _mouseDownDateTime, removes the range and sets start and end from that
                        // time, then runs the escape handling.
                        var dataPoint = PlotModel.InverseTransform(e.Position);
                        _mouseDownDateTime = DateTimeAxis.ToDateTime(dataPoint.X);
                        PlotService.RemoveRangeAndSetStartAndEnd(_mouseDownDateTime);
                        EscapeClicked();
                        e.Handled = true;
                        _touchPanInProgress = false;
                        _touchInProgress = false;
                        _initialTouchPoint = ScreenPoint.Undefined;
                        return;
                    }
                }
                else
                {
                    // Record this tap for double-tap detection
                    _lastTouchTapTime = now;
                    // A single tap stores its time and position so that the next tap can be
                    // compared against them.
                    _lastTouchTapPosition = e.Position;
                }
            }

            #endregion

            #region Long Press Context Menu

            // A long press released without a drag opens the context menu at the position where
            // the long press began.
            if (_longPressActive && !_longPressDragging)
            {
                // Long press was held, released without dragging -> show context menu
                _longPressActive = false;
                _touchPanInProgress = false;
                _touchInProgress = false;
                _initialTouchPoint = ScreenPoint.Undefined;

                // Show the right-click context menu at the long press position
                ShowContextMenuForTouch(_longPressPosition);

                // Because the suspension flag is set right before it is tested, the recalculation
                // below runs each time the menu opens this way. It re-adds the total-minus-exclude
                // evolution and, when UpdateMarkerForEdit returns true, refreshes the marker
                // evolution and notifies cursor-time listeners.
                PlotService.MarkerCalculationSuspended = true;
                _supressNextDown = false;

                if (PlotService.MarkerCalculationSuspended)
                {
                    PlotService.MarkerCalculationSuspended = false;
                    AddTotalMinusExcludeEvolution();
                    if (MarkerCalculation.UpdateMarkerForEdit(MainProfilePlotModel.SelectedMarkerForEdit))
                    {
                        UpdateMarkerEvolution();
                        PlotService.InvokeCursorTimeChanged();
                    }
                }
                return;
            }

            // Ends a long-press drag. Marker calculation, which PlotModelOnTouchDelta suspended
            // during the drag, is resumed, and the range borders are shown again when a range
            // exists.
            if (_longPressDragging)
            {
                // Long press was held and dragged -> finish the drag operation
                _longPressActive = false;
                _longPressDragging = false;
                _touchInProgress = false;
                _initialTouchPoint = ScreenPoint.Undefined;

                if (PlotService.MarkerCalculationSuspended)
                {
                    PlotService.MarkerCalculationSuspended = false;
                    AddTotalMinusExcludeEvolution();
                    if (MarkerCalculation.UpdateMarkerForEdit(MainProfilePlotModel.SelectedMarkerForEdit))
                    {
                        UpdateMarkerEvolution();
                        PlotService.InvokeCursorTimeChanged();
                    }
                }

                if (MainProfilePlotModel.RangeShown)
                {
                    PlotService.ShowRangeBordersInMainProfile = true;
                    _selectedElement = SelectedElement.Range;
                }

                // Editing flags are cleared before auto-scroll finishes and the selection is
                // widened to its minimum size.
                _mouseDown = false;
                _isInBorderEditMode = false;
                FinishedAutoScroll();
                EnsureSelectionIsMinimumSize();
                return;
            }

            #endregion

            // A plain tap that was not a pan. It is only reached when none of the double-tap or
            // long-press branches above returned.
            if (!_touchPanInProgress)
            {
                var currentPoint = PlotModel.InverseTransform(e.Position);
                var mouseDownDateTime = DateTimeAxis.ToDateTime(currentPoint.X);
                var currentMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m =>
                    m.Markers.Contains(PlotService.SelectedMarker));

                // Taps on either axis end the touch without changing the selection, because double
                // taps on the axes are handled above.
                _mouseInXAxis = MainProfilePlotModel.IsTimeAxisHit(e.Position);
                _mouseInYAxis = MainProfilePlotModel.IsYAxisHit(e.Position);
                if (_mouseInYAxis || _mouseInXAxis)
                {
                    _touchInProgress = false;
                    _touchPanInProgress = false;
                    _initialTouchPoint = ScreenPoint.Undefined;
                    return;
                }

                // In the Enviro marker area, tapping a marker series commits any pending edit and
                // selects the matching marker. Unlike the menu path, this loop does not break, so
                // a later selected measurement with a match replaces an earlier one.
                _mouseInMarkerArea = IsEnviro && MainProfilePlotModel.IsInMarkerArea(e.Position);
                if (_mouseInMarkerArea)
                {
                    if (PlotModel.GetSeriesFromPoint(e.Position) is BKMarkerSeries markerSeries && markerSeries.Tag != null)
                    {
                        string clickedMarkerId = markerSeries.Tag.ToString();
                        foreach (var loadedMeasurement in ProjectService.SelectedMeasurements)
                        {
                            var marker = loadedMeasurement.Markers.FirstOrDefault(m => clickedMarkerId.Contains(m.Id.ToString()));
                            if (marker != null)
                            {
                                CommitMarkerEdit();
                                PlotService.SelectedMarker = marker;
                            }
                        }
                    }
                }
                else
                {
                    // Check if touch hit the cursor text annotation
                    if (IsTouchHitOnAnnotation(MainProfilePlotModel.CursorTimeAnnotation, e.Position, 15))
                    {
                        // A tap on the cursor time label, using a 15 px touch margin, opens a text
                        // box over the label. When a range is shown, the method returns at once.
                        var textAnnotation = MainProfilePlotModel.CursorTimeAnnotation;
                        if (MainProfilePlotModel.RangeShown) return;

                        if (textAnnotation.ActualBounds != null && textAnnotation.ActualBounds.Any())
                        {
                            // The text box is laid over the label: bound point 0 gives its
                            // top-left corner, and the X of bound point 4 gives the right edge
                            // used for the width.
                            InputPositionX = (int)Math.Round(textAnnotation.ActualBounds[0].X);
                            InputPositionY = (int)Math.Round(textAnnotation.ActualBounds[0].Y);
                            InputWidth = (int)Math.Round(textAnnotation.ActualBounds[4].X - textAnnotation.ActualBounds[0].X);

                            // The label's X position is converted back to a DateTime and shown as
                            // a long time string.
                            var placeholderValDateTime = AxisHelpers.ToDateTime(textAnnotation.TextPosition.X);

                            InputVisible = true;
                            InputText = placeholderValDateTime.ToLongTimeString();

                            _lastLabel = textAnnotation;

                            //adjust Textbox size if the length line is not on the default position
                            if (IsMultiDayMeasurement())
                            {
                                // For multi-day data the box is shifted 35 px left and widened by
                                // 70 px, which keeps it centred while making room for the date in
                                // front of the time.
                                InputPositionX -= 35;
                                InputWidth += 70;
                                InputText = placeholderValDateTime.ToShortDateString() + " " + placeholderValDateTime.ToLongTimeString();
                            }
                        }

                        // _supressNextUp makes the release tail below skip its cleanup, which
                        // would otherwise hide the text box again by setting InputVisible to
                        // false.
                        _supressNextUp = true;
                    }
                    else if (sender is PlotController && !_mouseInXAxis)
                    {
                        // This is true when the tap lands outside the current range, which starts
                        // a new selection; a tap inside the range opens the context menu instead.
                        var mouseDown = !MainProfilePlotModel.IsInRange(mouseDownDateTime);

                        // CheckBorder sets _borderProximity for this point. Near a border the tap
                        // enters border edit mode and keeps the current marker selection instead
                        // of clearing it.
                        CheckBorder(e.Position);
                        _mouseDownDateTime = mouseDownDateTime;
                        _isInBorderEditMode = _borderProximity != BorderProximity.None;

                        if (mouseDown)
                        {
                            if (!_isInBorderEditMode)
                            {
                                CommitMarkerEdit();
                                PlotService.SelectedMarker = null;
                                PlotService.ShowRangeBordersInMainProfile = false;
                            }
                            // Both kinds of evolution are removed before EditSelection redraws the
                            // selection; the release tail at the end of this method adds them
                            // back.
                            PlotModel.RemoveEvolutions(false);
                            PlotModel.RemoveEvolutions(true);

                            EditSelection(e.Position);
                        }
                        else
                        {
                            ShowContextMenuForTouch(e.Position);
                        }

                        // Marker calculation is suspended here and resumed by the release tail
                        // further down in this same call.
                        PlotService.MarkerCalculationSuspended = true;
                        _supressNextDown = false;

                        // The cursor only moves for a new selection point that lies within the
                        // visible limits of the time axis.
                        if (mouseDown && currentPoint.X >= MainProfilePlotModel.TimeAxis.ActualMinimum && currentPoint.X <= MainProfilePlotModel.TimeAxis.ActualMaximum)
                        {
                            PlotService.CursorTime = DateTimeAxis.ToDateTime(currentPoint.X);
                        }
                    }
                    else
                    {
                        // A tap whose sender is not a PlotController sets suppression, so the next
                        // press or release is swallowed.
                        _supressNextDown = true;
                    }
                }
            }

            // A suppressed release only clears the touch state. Every other release resumes the
            // marker calculation and finishes the selection.
            if(_supressNextUp)
            {
                _supressNextUp = false;
                _initialTouchPoint = ScreenPoint.Undefined;
                _touchInProgress = false;
            }
            else
            {
                // Resuming calculation re-adds the total-minus-exclude evolution; when
                // UpdateMarkerForEdit returns true, the marker evolution is refreshed and
                // cursor-time listeners are notified.
                if (PlotService.MarkerCalculationSuspended)
                {
                    PlotService.MarkerCalculationSuspended = false;
                    AddTotalMinusExcludeEvolution();
                    if (MarkerCalculation.UpdateMarkerForEdit(MainProfilePlotModel.SelectedMarkerForEdit))
                    {
                        UpdateMarkerEvolution();
                        PlotService.InvokeCursorTimeChanged();
                    }
                }

                if (sender is PlotController && !_touchPanInProgress)
                {
                    if (MainProfilePlotModel.RangeShown)
                    {
                        // With a range shown, the border proximity found at the tap decides which
                        // element is selected for later edits: the whole range, its start or its
                        // end.
                        PlotService.ShowRangeBordersInMainProfile = true;
                        switch (_borderProximity)
                        {
                            case BorderProximity.None:
                                _selectedElement = SelectedElement.Range;
                                break;
                            case BorderProximity.Start:
                                _selectedElement = SelectedElement.Start;
                                break;
                            case BorderProximity.End:
                                _selectedElement = SelectedElement.End;
                                break;
                            default: break;
                        }
                    }
                    else
                    {
                        PlotService.ShowRangeBordersInMainProfile = false;
                    }

                    // Editing modes are cleared and the text box is hidden, then the selection is
                    // widened to its minimum size.
                    _mouseDown = false;
                    _isInBorderEditMode = false;
                    _isInTriggerLevelEditMode = false;
                    InputVisible = false;
                    FinishedAutoScroll();

                    EnsureSelectionIsMinimumSize();
                    _initialTouchPoint = ScreenPoint.Undefined;
                    _touchInProgress = false;
                }
                // The pan flag is cleared at every release that is not suppressed, so a pan does
                // not carry over into the next touch.
                _touchPanInProgress = false;
            }
        }

        /// <summary>
        /// Runs while a finger moves. Once a pan is flagged, later movement is ignored; otherwise
        /// the first matching case wins, in this order: trigger-level drag, border drag, long-press
        /// drag, pan detection.
        /// </summary>
        private void PlotModelOnTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (_touchPanInProgress)
            {
                return;
            }

            var currentPoint = PlotModel.InverseTransform(e.Position);
            var mouseDownDateTime = DateTimeAxis.ToDateTime(currentPoint.X);
            var currentMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m =>
                m.Markers.Contains(PlotService.SelectedMarker));

            // Border proximity is checked only until border edit mode starts. After that the mode
            // holds until release, even if the finger moves away from the border.
            if (!_isInBorderEditMode)
            {
                CheckBorder(e.Position);
                _isInBorderEditMode = _borderProximity != BorderProximity.None;
            }

            // During a long-press drag the anchor time from the start of the press is kept;
            // otherwise it follows the finger.
            _mouseDownDateTime = _longPressDragging ? _mouseDownDateTime : mouseDownDateTime;

            if (_isInTriggerLevelEditMode)
            {
                // Dragging a trigger level cancels any long press, so releasing the finger does
                // not open the context menu.
                _longPressActive = false;
                CancelLongPressTimer();
                // The Y axis is looked up by a key chosen from the engineering-unit setting and
                // whether the search is a vibration or crest-factor search. The dB axis is used
                // when no axis is found.
                PlotModel.TryGetAxis(PlotModel.GetYAxisKey(UseEngineeringUnit && (PlotService.ProfileSearchIsVibration || (PlotService.TriggerParameter != null && PlotService.TriggerParameter.Contains("Crestfactor")))), out Axis yAxis);
                yAxis ??= PlotModel.DBAxis;
                var value = yAxis.InverseTransform(e.Position.Y);
                // Each search type writes only its own level, and only when the new value differs
                // from the old one by more than 0.01. For example, a level of 60.00 with the
                // finger at 60.005 stays unchanged, while 60.02 is stored as 60.02f.
                if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger && Math.Abs(PlotService.TriggerLevel - value) > 0.01)
                {
                    if (PlotService.ProfileSearchIsVibration)
                    {
                        // For vibration searches the value is read again from the first visible
                        // axis, in the order vibration, logarithmic, dB. This branch converts the
                        // value out of engineering units.
                        value = MainProfilePlotModel.VibrationAxis.IsAxisVisible ? MainProfilePlotModel.VibrationAxis.InverseTransform(e.Position.Y).FromEngineeringUnit() :
                            MainProfilePlotModel.LogarithmicYAxis.IsAxisVisible ? MainProfilePlotModel.LogarithmicYAxis.InverseTransform(e.Position.Y).FromEngineeringUnit() : MainProfilePlotModel.DBAxis.InverseTransform(e.Position.Y);
                    }
                    PlotService.TriggerLevel = (float)value;
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Difference && Math.Abs(PlotService.DifferenceLevel - value) > (PlotService.ProfileSearchIsVibration ? 0.00000000001 : 0.01))
                {
                    if (PlotService.ProfileSearchIsVibration)
                    {
                        // The difference search uses a tolerance of 1e-11 for vibration, so very
                        // small changes still update the level. This branch keeps the raw axis
                        // value.
                        value = MainProfilePlotModel.VibrationAxis.IsAxisVisible ? MainProfilePlotModel.VibrationAxis.InverseTransform(e.Position.Y) :
                            MainProfilePlotModel.LogarithmicYAxis.IsAxisVisible ? MainProfilePlotModel.LogarithmicYAxis.InverseTransform(e.Position.Y) : MainProfilePlotModel.DBAxis.InverseTransform(e.Position.Y);
                    }
                    PlotService.DifferenceLevel = (float)value;
                }
                else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency && Math.Abs(PlotService.LowFrequencyLevel - value) > 0.01)
                {
                    PlotService.LowFrequencyLevel = (float)value;
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity && Math.Abs(PlotService.SimpleImpulseLevel - value) > 0.01)
                {
                    PlotService.SimpleImpulseLevel = (float)value;
                }
            }
            else if (_isInBorderEditMode)
            {
                // Dragging a range border suspends marker calculation, removes the evolutions and
                // resizes the selection under the finger.
                CancelLongPressTimer();
                PlotService.MarkerCalculationSuspended = true;
                PlotModel.RemoveEvolutions(false);
                PlotModel.RemoveEvolutions(true);

                EditSelection(e.Position);
                // The time axis scrolls only while the range has a non-zero width.
                if (MainProfilePlotModel.RangeBorders.Item1 != MainProfilePlotModel.RangeBorders.Item2)
                    TryScrollDateTimeAxis(e.Position, true);
                e.Handled = true;
            }
            else if (_longPressActive && Math.Abs(_longPressPosition.X - e.Position.X) > 3.5)
            {
                _longPressDragging = true;
                PlotService.MarkerCalculationSuspended = true;
                PlotModel.RemoveEvolutions(false);
                PlotModel.RemoveEvolutions(true);
                EditSelection(e.Position);
                if (MainProfilePlotModel.RangeBorders.Item1 != MainProfilePlotModel.RangeBorders.Item2)
                    TryScrollDateTimeAxis(e.Position, true);
                e.Handled = true;
            }
            else if (!_longPressActive && Math.Abs(_initialTouchPoint.X - e.Position.X) > 3.5)
            {
                CancelLongPressTimer();
                _touchPanInProgress = true;
                return;
            }
        }

        /// <summary>
        /// Checks if a touch point hits a CursorTextAnnotation with an extended touch margin.
        /// </summary>
        private static bool IsTouchHitOnAnnotation(CursorTextAnnotation annotation, ScreenPoint point, double touchMargin)
        {
            // An annotation without measured bounds cannot be hit.
            if (annotation?.ActualBounds == null || annotation.ActualBounds.Count == 0)
                return false;

            var rect = annotation.GetBoundingRect();
            // The rectangle grows by the margin on every side; for example, a 100 by 20 label with
            // a margin of 15 gets a 130 by 50 hit area.
            rect = rect.Inflate(new OxyThickness(touchMargin));
            return rect.Contains(point.X, point.Y);
        }

        /// <summary>
        /// Handles a mouse press. A right press sets the context menu flags, and a left press
        /// outside the axes and the marker area starts a selection or a trigger-level edit.
        /// </summary>
        private void PlotModelOnMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            // While a touch is in progress the mouse press is marked handled and ignored, so the
            // touch and mouse paths do not both act on one gesture.
            if (IsPlaying || _touchInProgress)
            {
                e.Handled = true;
                return;
            }

            _lastButtonDown = e.ChangedButton;

            var currentPoint = PlotModel.InverseTransform(e.Position);
            var mouseDownDateTime = DateTimeAxis.ToDateTime(currentPoint.X);
            var currentMeasurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m =>
                m.Markers.Contains(PlotService.SelectedMarker));

            // A right press computes the same menu flags as the non-marker branch of
            // ShowContextMenuForTouch, without placing or opening the menu.
            if (e.ChangedButton == OxyMouseButton.Right)
            {
                MarkerRightClicked = MainProfilePlotModel.SelectedMarkerForEdit?.MarkerType == BKMarkerType.SelectedSample
                    ? MainProfilePlotModel.IsInMarkerRange(mouseDownDateTime)
                    : MainProfilePlotModel.IsInRange(mouseDownDateTime);
                AddMarkerEnabled = IsEnviro && MainProfilePlotModel.SelectedMarkerForEdit?.MarkerType == BKMarkerType.SelectedSample && MainProfilePlotModel.IsInRange(mouseDownDateTime);
                DeleteMarkerEnabled = IsEnviro && MarkerRightClicked &&
                                      (PlotService.SelectedMarker == null || PlotService.SelectedMarker.MarkerType !=
                                       BKMarkerType.Single);
                CreateMeasurementEnabled = MainProfilePlotModel.IsInRange(mouseDownDateTime) && IsEnviro &&
                                           currentMeasurement != null && !currentMeasurement.IsloadedCICMeasurement && !currentMeasurement.IsSingle;
                if (IsEnviro)
                {
                    ZoomEnabled = MarkerRightClicked || AddMarkerEnabled;
                }
                else
                {
                    ZoomEnabled = MainProfilePlotModel.IsInRange(mouseDownDateTime);
                }
                PlaySoundEnabled = PlotService.SelectedMarker != null &&
                                   !MarkerCalculation.IsSumMarker(PlotService.SelectedMarker) &&
                                   currentMeasurement != null &&
                                   currentMeasurement.AnyAudio;
                ResetAnnotationTimeEnabled = GetResetAnnotationTimeEnabled();
            }
            else if (!_mouseInXAxis && !_mouseInMarkerArea && !_mouseInYAxis)
            {
                // A pending suppression swallows this press and is cleared by it.
                if (_supressNextDown)
                {
                    _supressNextDown = false;
                    return;
                }
                if (e.ChangedButton != OxyMouseButton.Left)
                {
                    return;
                }

                BeginMainProfileInteraction();

                if (sender is PlotController)
                {
                    // A press outside the current range starts a new selection and clears the
                    // selected marker, unless the press is near a border.
                    _mouseDown = !MainProfilePlotModel.IsInRange(mouseDownDateTime);
                    _mouseDownDateTime = mouseDownDateTime;

                    // The border proximity used here is the value CheckBorder last computed; it is
                    // not recomputed for this press.
                    _isInBorderEditMode = _borderProximity != BorderProximity.None;
                    if (_mouseDown && !_isInBorderEditMode)
                    {
                        CommitMarkerEdit();
                        PlotService.SelectedMarker = null;
                        PlotService.ShowRangeBordersInMainProfile = false;
                    }
                    // Trigger-level edit mode is taken from the proximity flag, and the method
                    // returns before the cursor time is touched, so a level drag leaves the cursor
                    // where it is.
                    _isInTriggerLevelEditMode = _isInTriggerLevelProximity;

                    _supressNextDown = false;

                    if (_isInTriggerLevelEditMode)
                    {
                        return;
                    }

                    if (_mouseDown && currentPoint.X >= MainProfilePlotModel.TimeAxis.ActualMinimum && currentPoint.X <= MainProfilePlotModel.TimeAxis.ActualMaximum)
                    {
                        PlotService.CursorTime = DateTimeAxis.ToDateTime(currentPoint.X);
                    }
                }
                else
                {
                    // A press whose sender is not a PlotController sets suppression for the next
                    // press.
                    _supressNextDown = true;
                }
            }
        }
    }
}
