/*
 * Turns mouse movement and toolbar clicks on the main profile plot into edits of the time
 * selection, the trigger-level line and markers. On each move, the handler either swallows the
 * event (audio tracking, touch, playback), drags the active trigger line, resizes or creates the
 * selection, or only refreshes hover state such as axis hits, border proximity and cursor shape.
 * Fields such as _borderProximity, _isInTriggerLevelEditMode, _mouseDown and _mouseDownDateTime
 * carry state from hover detection into the drag code. While a drag sits near the left or right
 * edge, a 150 ms timer keeps scrolling the time axis and extending the selection. The click
 * handlers zoom to the selection, add, edit or delete markers through a dialog, and play audio for
 * the selected marker.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.LanguageResources;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Views;
using System.Timers;
using System.Windows.Media;
using Timer = System.Timers.Timer;
using System.Diagnostics.CodeAnalysis;
using DORRIBEX.Shared.Core.EnviroNoise.Services;

namespace DORRIBEX.Shared.WPF.ViewModels;

public partial class MainProfileViewModel : LabeledProfileViewModel
{
    #region PlotModel EventHandlers

    #region MouseMove

    /// <summary>
    /// The order of checks matters: audio tracking and touch swallow the event first, playback only
    /// locks zoom, and otherwise the hover flags are refreshed before SetAxesZoomEnabled reads
    /// _mouseInYAxis.
    /// </summary>
    private void PlotModelOnMouseMove(object sender, OxyMouseEventArgs e)
    {
        // Marking the event handled stops OxyPlot's default mouse handling while the audio player
        // follows the pointer or a touch gesture is running.
        if (ProfileAudioPlayer.TrackMouse || _touchInProgress)
        {
            e.Handled = true;
            return;
        }

        if (IsPlaying)
        {
            // With IsPlaying true, SetAxesZoomEnabled turns zoom off on every axis.
            SetAxesZoomEnabled();
            e.Handled = true;
        }
        else
        {
            _mouseInXAxis = MainProfilePlotModel.IsTimeAxisHit(e.Position);
            _mouseInYAxis = MainProfilePlotModel.IsYAxisHit(e.Position);
            _mouseInMarkerArea = IsEnviro && MainProfilePlotModel.IsInMarkerArea(e.Position);
            SetAxesZoomEnabled();

            // Border and trigger proximity are only recomputed when no edit is running, so a fast
            // drag that moves more than 10 px away from the handle keeps the edit it started.
            if (!_isInBorderEditMode && !_isInTriggerLevelEditMode)
            {
                CheckBorder(e.Position);
                CheckTriggerProximity(e);
            }

            if (_isInTriggerLevelEditMode)
            {
                // Uses the engineering-unit y axis when UseEngineeringUnit is on and the search is
                // vibration or the trigger parameter contains "Crestfactor"; if TryGetAxis finds
                // nothing, it falls back to DBAxis.
                PlotModel.TryGetAxis(PlotModel.GetYAxisKey(UseEngineeringUnit && (PlotService.ProfileSearchIsVibration || PlotService.TriggerParameter?.Contains("Crestfactor") == true)), out var dbAxis);
                dbAxis ??= PlotModel.DBAxis;
                var value = dbAxis.InverseTransform(e.Position.Y);

                // The 0.01 threshold skips writes for sub-pixel jitter; for vibration the value is
                // re-read from whichever vibration, log or dB axis is visible and converted back
                // with FromEngineeringUnit, matching the ToEngineeringUnit applied in
                // CheckTriggerProximity.
                if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger && Math.Abs(PlotService.TriggerLevel - value) > 0.01)
                {
                    if (PlotService.ProfileSearchIsVibration)
                        value = MainProfilePlotModel.VibrationAxis.IsAxisVisible ? GeneralHelper.FromEngineeringUnit(MainProfilePlotModel.VibrationAxis.InverseTransform(e.Position.Y)) :
                            MainProfilePlotModel.LogarithmicYAxis.IsAxisVisible ? GeneralHelper.FromEngineeringUnit(MainProfilePlotModel.LogarithmicYAxis.InverseTransform(e.Position.Y)) :
                            MainProfilePlotModel.DBAxis.InverseTransform(e.Position.Y);
                    PlotService.TriggerLevel = (float)value;
                }
                else if (PlotService.ProfileSearchType == SearchTypes.Difference && Math.Abs(PlotService.DifferenceLevel - value) > (PlotService.ProfileSearchIsVibration ? 0.00000000001 : 0.01))
                {
                    // Unlike LevelTrigger, a vibration difference level is stored exactly as read
                    // from the visible axis, with no FromEngineeringUnit, and its change threshold
                    // is 1e-11 rather than 0.01.
                    if (PlotService.ProfileSearchIsVibration)
                        value = MainProfilePlotModel.VibrationAxis.IsAxisVisible ? MainProfilePlotModel.VibrationAxis.InverseTransform(e.Position.Y) :
                            MainProfilePlotModel.LogarithmicYAxis.IsAxisVisible ? MainProfilePlotModel.LogarithmicYAxis.InverseTransform(e.Position.Y) :
                            MainProfilePlotModel.DBAxis.InverseTransform(e.Position.Y);
                    PlotService.DifferenceLevel = (float)value;
                }
                else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency && Math.Abs(PlotService.LowFrequencyLevel - value) > 0.01)
                    PlotService.LowFrequencyLevel = (float)value;
                else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity && Math.Abs(PlotService.SimpleImpulseLevel - value) > 0.01)
                    PlotService.SimpleImpulseLevel = (float)value;
            }
            else if (_mouseDown || _isInBorderEditMode)
            {
                // While dragging a selection, marker calculation is suspended and both evolution
                // variants are removed before the range is edited; auto-scroll is only tried when
                // the selection has non-zero length.
                PlotService.MarkerCalculationSuspended = true;
                PlotModel.RemoveEvolutions(false);
                PlotModel.RemoveEvolutions(true);
                EditSelection(e.Position);
                if (MainProfilePlotModel.RangeBorders.start != MainProfilePlotModel.RangeBorders.end)
                    TryScrollDateTimeAxis(e.Position);
            }
        }
    }

    /// <summary>
    /// Uses only the first selected annotation path and scans the selected measurements in order,
    /// so the first measurement whose metadata matches decides; returns true only if that entry has
    /// a ProfileTime other than DateTime.MinValue, and false for no selection or no match.
    /// </summary>
    private bool GetResetAnnotationTimeEnabled()
    {
        var annotations = MainProfilePlotModel.GetSelectedAnnotations();

        if (annotations == null || annotations.Count == 0)
            return false;

        var annotPath = annotations[0];
        foreach (var m in ProjectService.SelectedMeasurements)
        {
            var anno = m.AnnotationsMetadata.FirstOrDefault(a => a.File == annotPath);
            if (anno != null)
            {
                return anno.ProfileTime != DateTime.MinValue;
            }
        }

        return false;
    }

    /// <summary>
    /// Any running timer is stopped first, so at most one timer from this method is active. Inside
    /// the band 20 px in from both edges it returns without scrolling: with a plot area from 100 to
    /// 900, x=890 scrolls right, x=105 scrolls left and x=500 does nothing.
    /// </summary>
    private void TryScrollDateTimeAxis(ScreenPoint mousePosition, bool EditRange = true)
    {
        FinishedAutoScroll(); // stop the current timer, if any
        if (mousePosition.X < MainProfilePlotModel.PlotArea.Right - 20 && mousePosition.X > MainProfilePlotModel.PlotArea.Left + 20) //minus 20 to prevent 'riding' the border if scrolling too fast causes oxyplot to lose track
            return;

        _autoScrollTimer = new Timer(150);
        // The lambda captures this mouse position, so each tick keeps scrolling from the same
        // point until the next move restarts the timer or FinishedAutoScroll runs.
        _autoScrollTimer.Elapsed += (s, e) => AutoScrollTimeAxis(mousePosition, EditRange);
        _autoScrollTimer.Start();

        AutoScrollTimeAxis(mousePosition, EditRange); // call once more to scroll instantly and show profile data

        PlotModel.HideDBMinMax();
    }

    /// <summary>
    /// Timer ticks arrive off the UI thread, so all the work is marshalled to the main thread. The
    /// direction is right when x is past Right-20 and left otherwise, and the profile data is then
    /// reloaded for the new visible span.
    /// </summary>
    private void AutoScrollTimeAxis(ScreenPoint mousePosition, bool editRange)
    {
        this.InvokeOnMainThread(() =>
        {
            // If the audio overlay is shown and the left button was released outside normal
            // mouse-up handling, the overlay interaction is ended and scrolling stops.
            if (ProfileAudioPlayer.ShowOverlay && Mouse.PrimaryDevice.LeftButton == MouseButtonState.Released)
            {
                _profileAudioPlayer.OverlayMouseUp(null, null);
                _autoScrollTimer?.Stop();
                return;
            }

            MainProfilePlotModel.ScrollDateTimeAxis(mousePosition.X > MainProfilePlotModel.PlotArea.Right - 20);

            if (editRange)
                EditSelection(mousePosition);

            PlotService.EditingOverviewRange = true; //so the getprofiledata method for the profile doesnt reset the rangeshown field as if it was resized outside of this way
            DateTime visibleStart = DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMinimum);
            DateTime visibleEnd = DateTimeAxis.ToDateTime(PlotModel.TimeAxis.ActualMaximum);

            SetDataInProfile(visibleStart, visibleEnd);

            MainProfilePlotModel.InvalidatePlot(true);
        });
    }

    /// <summary>
    /// Leaving the plot ends any edge auto-scroll, so the timer does not keep scrolling after the
    /// pointer has left.
    /// </summary>
    private void PlotModelOnMouseLeave(object sender, OxyMouseEventArgs e)
    {
        FinishedAutoScroll();
    }


    /// <summary>
    /// A zero-length selection with no marker being edited is treated as a plain cursor click. A
    /// span of up to 80000 ticks (8 ms at 100 ns per tick) is re-applied as a selection marker and
    /// range, with the cursor placed at its end.
    /// </summary>
    private void EnsureSelectionIsMinimumSize()
    {
        var selection = MainProfilePlotModel.RangeBorders;

        if (selection.start == selection.end && MainProfilePlotModel.SelectedMarkerForEdit is null)
        {
            UpdateMainCursor(true, Units, DateTimeAxis.ToDouble(selection.start), false);
        }
        else if ((selection.end.Ticks - selection.start.Ticks) <= 80000) //dont edit ranges smaller than 8 miliseconds
        {
            // we want to edit, but still keep text readable in the annotationwindow
            // this means we should allow small range selections, but visually show that they cannot be saved or edited

            selection = (selection.start, selection.end);
            UpdateSelectionMarker(selection.start, selection.end);
            MainProfilePlotModel.SetSelectionRange(selection.start, selection.end);
            PlotService.CursorTime = selection.end;
            PlotService.ShowRangeBordersInMainProfile = true;
        }
    }

    /// <summary>
    /// Converts the pointer x to a time, then lets _borderProximity pick the edit: None spans from
    /// the mouse-down time to the pointer, and Start or End moves only that edge.
    /// </summary>
    private void EditSelection(ScreenPoint mousePosition)
    {
        var pos = PlotModel.InverseTransform(mousePosition);
        var dt = DateTimeAxis.ToDateTime(pos.X);

        InputVisible = false;

        var selection = MainProfilePlotModel.RangeBorders;

        switch (_borderProximity)
        {
            case BorderProximity.None:
                // For None, the pair is ordered so start precedes end: a mouse-down at 10:00:05
                // dragged back to 10:00:02 gives (10:00:02, 10:00:05). Without a recorded
                // mouse-down time, the selection is left unchanged.
                if (_mouseDownDateTime != DateTime.MinValue)
                    selection = _mouseDownDateTime < dt ? (_mouseDownDateTime, dt) : (dt, _mouseDownDateTime);
                break;
            case BorderProximity.End:
                selection = (selection.start, dt);
                break;
            case BorderProximity.Start:
                selection = (dt, selection.end);
                break;
        }

        UpdateSelectionMarker(selection.start, selection.end);
        MainProfilePlotModel.SetSelectionRange(selection.start, selection.end);

        // CursorTime only follows the pointer while it lies inside the visible time range, for
        // example not while it is past the edge during auto-scroll.
        if (pos.X >= MainProfilePlotModel.TimeAxis.ActualMinimum && pos.X <= MainProfilePlotModel.TimeAxis.ActualMaximum)
            PlotService.CursorTime = dt;

        // Only a real marker being reshaped marks the project dirty; the temporary EditSelection
        // marker and sum markers do not.
        if (PlotService.SelectedMarker != null
            && PlotService.SelectedMarker.MarkerType != BKMarkerType.EditSelection
            && PlotService.SelectedMarker.MarkerType != BKMarkerType.EditSelection
            && !MarkerCalculation.IsSumMarker(PlotService.SelectedMarker))
            ProjectService.CurrentProject.IsDirty = true; //if we created a new marker by dragging, changes should be saved
        //(at the moment changing marker times does not define project as dirty at all, this may need to change. But saves need to be made after marker edits)
    }

    /// <summary>
    /// Acts only in enviro mode, with a non-zero range, and when no marker or only the
    /// EditSelection marker is selected. The measurement is searched in the last data request:
    /// first one containing startTime, then one containing endTime, then one lying fully inside the
    /// range.
    /// </summary>
    public void UpdateSelectionMarker(DateTime startTime, DateTime endTime)
    {
        if ((PlotService.SelectedMarker == null || PlotService.SelectedMarker.MarkerType == BKMarkerType.EditSelection) && startTime != endTime && IsEnviro) //when changing selection in annotation window, change marker as well
        {
            var measurement = PlotService?.LastDataRequest?.Data?.FirstOrDefault(d => d.Measurement.StartDateTimeOffset.DateTime <= startTime && d.Measurement.EndDateTimeOffset.DateTime >= startTime)?.Measurement;
            measurement ??= PlotService?.LastDataRequest?.Data?.FirstOrDefault(d => d.Measurement.StartDateTimeOffset.DateTime <= endTime && d.Measurement.EndDateTimeOffset.DateTime >= endTime)?.Measurement;
            measurement ??= PlotService?.LastDataRequest?.Data?.FirstOrDefault(d => d.Measurement.StartDateTimeOffset.DateTime >= startTime && d.Measurement.EndDateTimeOffset.DateTime <= endTime)?.Measurement;

            // Without an EditSelection marker on that measurement nothing changes. Otherwise the
            // marker's times are rebuilt from the given ticks with the measurement's own offset,
            // and it becomes the selected marker.
            var marker = measurement?.Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.EditSelection);
            if (marker == null) return;

            marker.Edit = true;
            marker.StartDateTimeOffset = new DateTimeOffset(startTime.Ticks, measurement.TimeOffset);
            marker.EndDateTimeOffset = new DateTimeOffset(endTime.Ticks, measurement.TimeOffset);
            PlotService.SelectedMarker = marker;
        }
    }

    /// <summary>
    /// Wheel zoom goes to the time axis when the pointer is off the y axis and to the y axes when
    /// it is on it; during playback every axis is locked. The vibration and log axes may be null,
    /// so they are checked.
    /// </summary>
    private void SetAxesZoomEnabled()
    {
        MainProfilePlotModel.TimeAxis.IsZoomEnabled = !_mouseInYAxis && !IsPlaying;
        MainProfilePlotModel.DBAxis.IsZoomEnabled = _mouseInYAxis && !IsPlaying;

        if (MainProfilePlotModel.VibrationAxis != null)
            MainProfilePlotModel.VibrationAxis.IsZoomEnabled = _mouseInYAxis && !IsPlaying;

        if (MainProfilePlotModel.LogarithmicYAxis != null)
            MainProfilePlotModel.LogarithmicYAxis.IsZoomEnabled = _mouseInYAxis && !IsPlaying;
    }

    /// <summary>
    /// Without a shown range, only the override cursor is cleared, sparing SizeNS (trigger handle)
    /// and Wait. Otherwise both borders are turned into screen x; within 10 px counts as near, and
    /// when both are near the closer wins: borders at 200 and 206 with the pointer at 204 give 4 vs
    /// 2, so End.
    /// </summary>
    private void CheckBorder(ScreenPoint point)
    {
        if (!MainProfilePlotModel.RangeShown)
        {
            if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                Mouse.OverrideCursor = null;

            return;
        }

        var dates = MainProfilePlotModel.RangeBorders;
        var x1 = dates.start.ToDouble();
        var x2 = dates.end.ToDouble();

        var p1S = MainProfilePlotModel.Transform(new DataPoint(x1, 0));
        var p1E = MainProfilePlotModel.Transform(new DataPoint(x2, 0));

        var p1 = Math.Abs(p1S.X - point.X);
        var p2 = Math.Abs(p1E.X - point.X);

        var start = p1 < 10;
        var end = p2 < 10;
        var newProx = BorderProximity.None;

        if (start)
            newProx = BorderProximity.Start;
        if (end)
            newProx = BorderProximity.End;
        if (start && end)
            newProx = p1 < p2 ? BorderProximity.Start : BorderProximity.End;

        // The border visuals are only redrawn when the proximity state actually changes.
        if (_borderProximity == newProx) return;

        _borderProximity = newProx;
        SetBorderHandlesVisiblity();
    }

    /// <summary>
    /// The hovered border is drawn 3 px thick with a SizeWE cursor; a Wait cursor is never
    /// replaced. BeginUpdates/EndUpdates bundle the thickness changes into one refresh.
    /// </summary>
    private void SetBorderHandlesVisiblity()
    {
        MainProfilePlotModel.BeginUpdates();
        switch (_borderProximity)
        {
            case BorderProximity.None:
                MainProfilePlotModel.SetStartBorderThickness(1);
                MainProfilePlotModel.SetEndBorderThickness(1);

                if (Mouse.OverrideCursor != Cursors.SizeNS && Mouse.OverrideCursor != Cursors.Wait && Mouse.OverrideCursor != null)
                    Mouse.OverrideCursor = null;
                break;
            case BorderProximity.Start:
                MainProfilePlotModel.SetStartBorderThickness(3);
                MainProfilePlotModel.SetEndBorderThickness(1);
                if (Mouse.OverrideCursor != Cursors.Wait)
                    Mouse.OverrideCursor = Cursors.SizeWE;
                break;
            case BorderProximity.End:
                MainProfilePlotModel.SetStartBorderThickness(1);
                MainProfilePlotModel.SetEndBorderThickness(3);
                if (Mouse.OverrideCursor != Cursors.Wait)
                    Mouse.OverrideCursor = Cursors.SizeWE;
                break;
        }

        MainProfilePlotModel.EndUpdates(true);
    }

    /// <summary>
    /// Uses the same y-axis choice as the trigger drag. The pointer counts as near when it is
    /// within 10 px of the current search type's level line. A vibration level trigger is converted
    /// ToEngineeringUnit before transforming, and for other search types the flag keeps its
    /// previous value.
    /// </summary>
    private void CheckTriggerProximity(OxyMouseEventArgs e)
    {
        PlotModel.TryGetAxis(PlotModel.GetYAxisKey(UseEngineeringUnit && (PlotService.ProfileSearchIsVibration || PlotService.TriggerParameter?.Contains("Crestfactor") == true)), out var yAxis);
        yAxis ??= PlotModel.DBAxis;

        if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger)
            _isInTriggerLevelProximity = PlotService.ProfileSearchIsVibration ?
                Math.Abs(yAxis.Transform(PlotService.TriggerLevel.ToEngineeringUnit()) - e.Position.Y) < 10 : Math.Abs(yAxis.Transform(PlotService.TriggerLevel) - e.Position.Y) < 10;
        else if (PlotService.ProfileSearchType == SearchTypes.Difference)
            _isInTriggerLevelProximity = Math.Abs(yAxis.Transform(PlotService.DifferenceLevel) - e.Position.Y) < 10;
        else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency)
            _isInTriggerLevelProximity = Math.Abs(yAxis.Transform(PlotService.LowFrequencyLevel) - e.Position.Y) < 10;
        else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity)
            _isInTriggerLevelProximity = Math.Abs(yAxis.Transform(PlotService.SimpleImpulseLevel) - e.Position.Y) < 10;

        SetTriggerHandleVisiblity();
    }

    /// <summary>
    /// Leaving the handle clears the cursor only if it is SizeNS, so border or Wait cursors set
    /// elsewhere are kept.
    /// </summary>
    private void SetTriggerHandleVisiblity()
    {
        if (_isInTriggerLevelProximity)
        {
            if (Mouse.OverrideCursor != Cursors.Wait)
                Mouse.OverrideCursor = Cursors.SizeNS;
            MainProfilePlotModel.SetTriggerLevelThickness(3);
        }
        else
        {
            if (Mouse.OverrideCursor == Cursors.SizeNS)
                Mouse.OverrideCursor = null;
            MainProfilePlotModel.SetTriggerLevelThickness(1);
        }
    }

    #endregion
    #region Click

    /// <summary>
    /// Does nothing without selected measurements. With ZoomEnabled off, the range is removed
    /// around _mouseDownDateTime and the borders are hidden unless a marker is selected.
    /// </summary>
    private void ZoomClicked()
    {
        if (ProjectService.SelectedMeasurements.Count == 0)
            return;

        if (!ZoomEnabled)
        {
            // if we're already editing the overview borders, don't reset the borders to the original length
            PlotService.RemoveRangeAndSetStartAndEnd(_mouseDownDateTime, false);

            if (PlotService.SelectedMarker == null)
                PlotService.ShowRangeBordersInMainProfile = false;
        }
        else
        {
            // Zooming needs a shown range; a pending marker edit is committed instead of zooming
            // if CommitMarkerEdit reports one.
            if (!MainProfilePlotModel.RangeShown)
                return;

            if (CommitMarkerEdit())
                return;

            var selection = MainProfilePlotModel.RangeBorders;

            var start = selection.start;
            var end = selection.end;

            // A start of DateTime.MinValue means no usable selection, so the overview is left
            // unchanged; afterwards the borders are hidden and the mouse-down time is reset.
            if (start != DateTime.MinValue)
                PlotService.SetOverviewRange(start, end);

            if (MainProfilePlotModel.RangeShown)
            {
                PlotService.ShowRangeBordersInMainProfile = false;
                _mouseDownDateTime = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// The selection is cleared before removal, so nothing keeps pointing at the removed marker.
    /// </summary>
    private void DeleteMarkerClicked()
    {
        if (PlotService.SelectedMarker != null)
        {
            var markerToDelete = PlotService.SelectedMarker;
            PlotService.SelectedMarker = null;

            MarkerCalculation.RemoveMarker(markerToDelete);
        }
    }

    /// <summary>
    /// The dialog opens with the current selection; a marker number of -1 means none was chosen.
    /// Cancel, -1 or a zero-length range adds nothing, and otherwise the number indexes
    /// _markerService.Markers.
    /// </summary>
    private void AddMarkerClicked()
    {
        var parentWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as System.Windows.Window;
        var selection = MainProfilePlotModel.RangeBorders;

        var dlg = new MarkerEditorDialogView(parentWindow, null, selection.start, selection.end, -1, ShowFastData);
        var result = dlg.ShowDialog();

        if (result != null && (bool)result && dlg.ViewModel.MarkerNumber != -1)
        {
            if (dlg.ViewModel.StartDateTime - dlg.ViewModel.EndDateTime == TimeSpan.Zero)
                return;

            MarkerCalculation.AddMarker(_markerService.Markers[dlg.ViewModel.MarkerNumber], dlg.ViewModel.StartDateTime, dlg.ViewModel.EndDateTime);
        }
    }

    /// <summary>
    /// Needs a selected marker with bounded start and end times; its definition is found by name so
    /// the dialog can preselect that index, and nothing opens if the name is unknown.
    /// </summary>
    private void EditMarkerClicked()
    {
        if (PlotService.SelectedMarker != null && PlotService.SelectedMarker.EndTime != DateTime.MaxValue && PlotService.SelectedMarker.StartTime != DateTime.MinValue)
        {
            var currentMarker = _markerService.Markers.FirstOrDefault(x => x.Name == PlotService.SelectedMarker.Name);
            if (currentMarker == null)
                return;

            var parentWindow = Mvx.IoCProvider.Resolve<IProgressService>().MainWindow as Window;

            var dlg = new MarkerEditorDialogView(parentWindow, PlotService.SelectedMarker, PlotService.CursorTime, DateTime.MinValue, _markerService.Markers.IndexOf(currentMarker), ShowFastData);
            bool? result = dlg.ShowDialog();

            if (result != null && (bool)result)
            {
                // The edit is done by removal and re-adding, keeping the old description; a
                // zero-length result returns after the removal, leaving the marker removed.
                var marker = PlotService.SelectedMarker;
                var description = marker.Description;
                List<(DateTime startDate, DateTime endDate, string? description)> dateSets = new() { (dlg.ViewModel.StartDateTime, dlg.ViewModel.EndDateTime, description) };

                // The owning measurement is looked up before RemoveMarker, because afterwards the
                // marker is no longer in any Markers list.
                var measurement = ProjectService.CurrentProject.Measurements.FirstOrDefault(m => m.Markers.Contains(marker)); //dlg is open so this ref might no longer be in markers
                MarkerCalculation.RemoveMarker(marker);

                if (dlg.ViewModel.StartDateTime - dlg.ViewModel.EndDateTime == TimeSpan.Zero)
                    return;

                // The new marker goes back into the same measurement; the reload message, dirty
                // flag and redraw then refresh the views that show markers.
                MarkerCalculation.AddMarker(_markerService.Markers[dlg.ViewModel.MarkerNumber], dateSets, measurement, true);
                Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(ProjectService.CurrentProject));

                ProjectService.CurrentProject.IsDirty = true;
                MainProfilePlotModel.InvalidatePlot(false);
            }
        }
    }

    /// <summary>
    /// Playback is tied to the selected marker; PlayStopAudio toggles between starting and
    /// stopping.
    /// </summary>
    private void PlaySoundClicked()
    {
        if (PlotService.SelectedMarker == null)
            return;

        ProfileAudioPlayer.PlayStopAudio(PlotModel.PlotView);
    }


    #endregion
    #endregion
}
