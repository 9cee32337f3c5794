/*
 * Draws a time profile plot with a main cursor that lands on step-series samples and shows a value
 * label per series. It also shows a selection range with start and end time labels, a dashed
 * shadow cursor for playback, and colors that follow the theme. UpdateMainCursor is the central
 * path. For each data series it finds the samples on either side of the cursor and places a point
 * marker and a value label, and it may swap the raw value for a marker's range-function result.
 * UpdateCursorAnnotations then stacks the labels so they don't overlap and removes labels whose
 * series is gone. All state lives in the plot's Annotations collection, where annotations are
 * found again by Tag strings ("Cursor " plus the series tag, "time", "StartTextAnnotation"), so
 * these tags must stay unique. RemoveCursorValueAnnotations and AddCursorValueAnnotations work as
 * a stash-and-restore pair and are meant to be called in that order.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using Marker = DORRIBEX.Shared.Core.Models.Marker;
using BKColors = DORRIBEX.Shared.Core.Helpers.BKColors;

namespace DORRIBEX.Shared.WPF.Models;

/// <summary>
/// Handles the Main profile plot and it's cursors. It go from origin matrix X = DateTime, matrix Y = dBA and vibration.
/// It has two cursors, one filled and one hollow. The filled one has the rangeselection and are the active parts during repetition. 
/// When there is no rangeselection the filled cursor is hidden and the hollow one is the active one. The hollow one always starts at the
/// earliest sample, and when the user changes in the rangeselection it sets the filled cursor on the start of the rangeselection.
/// Then if the user sets the end of the rangeselection the filled cursor is positioned at the end of the rangeselection.
/// </summary>
public class MainProfilePlotModel : LabeledProfilePlotModel
{
    /// <summary>
    /// The two range time labels are created once in the constructor and are only ever added to or
    /// removed from Annotations, so callers holding these references always see the live objects.
    /// </summary>
    public CursorTextAnnotation StartTextAnnotation => _startTextAnnotation;
    public CursorTextAnnotation EndTextAnnotation => _endTextAnnotation;

    /// <summary>
    /// A selection only counts as shown when its rectangle is in Annotations and has a nonzero
    /// width. For example, MinimumX == MaximumX after a click without a drag reads as no range. The
    /// 1e-9 tolerance is in axis double units.
    /// </summary>
    public bool RangeShown => Annotations.Contains(SelectionAnnotation) && Math.Abs(SelectionAnnotation.MinimumX - SelectionAnnotation.MaximumX) > 1e-9;
    /// <summary>
    /// Converts the main cursor's axis double back to a DateTime.
    /// </summary>
    public DateTime CursorTime => MainCursor.X.ToDateTime();

    /// <summary>
    /// Reads and writes the selection fill directly. A theme change runs OxyPlotThemeModeHandling,
    /// which overwrites any value set here.
    /// </summary>
    public OxyColor RangeColor { get => SelectionAnnotation.Fill; set => SelectionAnnotation.Fill = value; }

    private readonly CursorTextAnnotation _startTextAnnotation;
    private readonly CursorTextAnnotation _endTextAnnotation;

    /// <summary>
    /// Holds every value label that UpdateMainCursor has registered. UpdateCursorAnnotations clears
    /// them as a group, but lookups during cursor updates search Annotations by tag, not this list.
    /// </summary>
    private List<CursorValueAnnotation> _cursorValueAnnotation;
    /// <summary>
    /// Holds every per-series point marker, so RefreshThemeColors can recolor their fills and
    /// UpdateCursorAnnotations can remove them together.
    /// </summary>
    private List<PointAnnotation> _pointAnnotation;

    /// <summary>
    /// The tag of each per-series point marker and value label is this prefix plus the series Tag.
    /// Cleanup matches on this prefix with StartsWith or Contains, so no other annotation may use
    /// it in its tag.
    /// </summary>
    private readonly string _cursorID = "Cursor ";

    /// <summary>
    /// Stashes the annotations taken out by RemoveCursorValueAnnotations until
    /// AddCursorValueAnnotations puts them back. Both lists are unset until the first Remove call.
    /// </summary>
    private (List<PointAnnotation> pointAnnotations, List<CursorValueAnnotation> cursorValues) AnnotationsToReadd;

    /// <summary>
    /// Relays clicks on the labels of the dB, vibration and logarithmic axes; the wiring is done in
    /// the constructor.
    /// </summary>
    public event EventHandler<OxyMouseDownEventArgs>? DBLabelPressed;
    /// <summary>
    /// Raised after each cursor update, with the cursor time passed as both the start and the end.
    /// </summary>
    public event EventHandler<AxisPositionChangedEventArgs>? MainCursorChanged;
    /// <summary>
    /// Raised after the selected marker's series points have been moved to the current range.
    /// </summary>
    public event EventHandler? SelectedMarkerUpdated;
    /// <summary>
    /// Raised after each base render completes.
    /// </summary>
    public event EventHandler? PlotRendered;


    /// <summary>
    /// A dashed vertical line that marks the playback position. While it is not in use it is kept
    /// out of Annotations and its X is parked at double.MinValue.
    /// </summary>
    private readonly LineAnnotation _shadowCursor;
    private bool _isPlaying;
    public bool IsPlaying
    {
        get => _isPlaying;
        set
        {
            // Assigning the current value does nothing, so repeated sets never re-add or move the
            // shadow cursor.
            if (_isPlaying == value)
                return;
            _isPlaying = value;
            if (IsPlaying)//handling
            {
                // When playback starts, repositioning is skipped if the shadow line already sits
                // on the main cursor (within double.Epsilon).
                if (Math.Abs(_shadowCursor.X - MainCursor.X) < double.Epsilon)
                    return;
                // Playback is shown from the start of the range when a range is visible, otherwise
                // from the main cursor.
                _shadowCursor.X = RangeShown ? SelectionAnnotation.MinimumX : MainCursor.X;
                if (!Annotations.Contains(_shadowCursor))
                    Annotations.Add(_shadowCursor);
            }
            else
            {
                Annotations.Remove(_shadowCursor);
                // Parking X at double.MinValue keeps the equality check above from matching a real
                // cursor position on the next start.
                _shadowCursor.X = double.MinValue;
            }
        }
    }

    /// <summary>
    /// Moves the shadow line to the given time and adds it to Annotations if missing. It returns
    /// early when the line is already at that X. The plot is not invalidated here, so the caller
    /// must trigger a redraw.
    /// </summary>
    public void UpdateShadowCursor(DateTime CursorTime)
    {
        if (Math.Abs(_shadowCursor.X - CursorTime.ToDouble()) < double.Epsilon)
            return;
        if (!Annotations.Contains(_shadowCursor))
            Annotations.Add(_shadowCursor);
        _shadowCursor.X = CursorTime.ToDouble();
    }

    public MainProfilePlotModel()
    {
        _cursorValueAnnotation = new List<CursorValueAnnotation>();
        _pointAnnotation = new List<PointAnnotation>();
        // The weak subscription lets this model be collected even though the settings singleton
        // stays alive and keeps raising theme events.
        System.Windows.WeakEventManager<ProgramSettings, EventArgs>.AddHandler(ProgramSettings.Instance, nameof(ProgramSettings.ThemeModeChanged), Instance_ThemeModeChanged);

        SelectionAnnotation.StrokeThickness = 1;
        SelectionAnnotation.Stroke = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
        SelectionAnnotation.Fill = BKThemeBrushes.OxyPlotSelectionFill.ChangeAlphaTo(30).ToOxyColor();
        StartLineAnnotation.Color = BKThemeBrushes.Text.ToOxyColor();
        EndLineAnnotation.Color = BKThemeBrushes.Text.ToOxyColor();

        // Both range labels start at NaN positions so they draw nothing until a range sets their
        // X.
        _startTextAnnotation = new()
        {
            Stroke = BKThemeBrushes.OxyPlotText.ToOxyColor(),
            Background = BKThemeBrushes.OxyPlotText.ToOxyColor(),
            TextColor = OxyColors.White,
            YAxisKey = "dBAxis",
            XAxisKey = "DateAxis",
            TextVerticalAlignment = VerticalAlignment.Middle,
            TextHorizontalAlignment = HorizontalAlignment.Center,
            Tag = "StartTextAnnotation",
            TextPosition = new DataPoint(double.NaN, double.NaN)
        };
        _endTextAnnotation = new()
        {
            Stroke = BKThemeBrushes.OxyPlotText.ToOxyColor(),
            Background = BKThemeBrushes.OxyPlotText.ToOxyColor(),
            TextColor = OxyColors.White,
            YAxisKey = "dBAxis",
            XAxisKey = "DateAxis",
            TextVerticalAlignment = VerticalAlignment.Middle,
            TextHorizontalAlignment = HorizontalAlignment.Center,
            Tag = "EndTextAnnotation",
            TextPosition = new DataPoint(double.NaN, double.NaN)
        };
        // Only moves Y to the bottom of the dB axis; X stays NaN, so the labels remain off the
        // plot.
        RealignRangeLabels();
        _shadowCursor = new()
        {
            YAxisKey = "dBAxis",
            XAxisKey = "DateAxis",
            Color = BKColors.PrimaryLogoBlue.ToOxyColor(),
            StrokeThickness = 1,
            Type = LineAnnotationType.Vertical,
            LineStyle = LineStyle.Dash
        };
        // Leaves room below the time axis ticks for the extra date labels turned on by the next
        // line. The cast requires TimeAxis to be the segmented date axis type.
        TimeAxis.AxisTickToLabelDistance = 14;
        ((BKDateTimeAxisWpf)TimeAxis).ShouldAddDateLabels = true;
        DBAxis.Title = "dB";
        DBAxis.TitleColor = BKColors.AxisTextColor.ToOxyColor();
        DBAxis.FontWeight = 400;
        // Fixes the left margin at 50 and the top at 25 and keeps right and bottom.
        // ProfilePlotModel_Updated later recomputes the top margin.
        PlotMargins = new OxyThickness(50, 25, PlotMargins.Right, PlotMargins.Bottom);
        DBAxis.DBLabelPressed += (s, e) => { DBLabelPressed?.Invoke(s, e); };
        VibrationAxis.DBLabelPressed += (s, e) => { DBLabelPressed?.Invoke(s, e); };
        LogarithmicYAxis.LogLabelPressed += (s, e) => { DBLabelPressed?.Invoke(s, e); };

        MarkerEditAllowed = true;
        // The vertical screen offset that SetSelectionRange, SetRangeStart and SetRangeEnd apply
        // to the range time labels.
        CursorTimeAnnotationOffset = 28;

        // Applies the full theme once at construction, repeating some of the colors set above with
        // the current theme brushes.
        OxyPlotThemeModeHandling();
    }

    private void Instance_ThemeModeChanged(object? sender, EventArgs e)
    {
        OxyPlotThemeModeHandling();
    }

    /// <summary>
    /// Fills the cursor top and bottom caps and every tracked point marker with the panel color,
    /// then refreshes annotation icons and the rest of the theme colors.
    /// </summary>
    public void RefreshThemeColors()
    {
        var panelColor = BKThemeBrushes.PanelBackground.ToOxyColor();
        MainCursorTop.Fill = panelColor;
        MainCursorBottom.Fill = panelColor;

        foreach (var annotation in _pointAnnotation)
            annotation.Fill = panelColor;

        RefreshAnnotationIcons(); // Refresh icons for annotations
        OxyPlotThemeModeHandling();
    }

    /// <summary>
    /// Re-reads the theme brushes each time, so it works for both the light and the dark theme.
    /// </summary>
    private void OxyPlotThemeModeHandling()
    {
        var oxyPlotText = BKThemeBrushes.OxyPlotText.ToOxyColor();
        var oxyPlotGridLines = BKThemeBrushes.OxyPlotGridLines.ToOxyColor();
        var oxyPlotSelectionFill = BKThemeBrushes.OxyPlotSelectionFill;

        // The selection fill and stroke come from the same brush at alpha 30 and alpha 70, so the
        // border stays more visible than the area.
        SelectionAnnotation.Fill = oxyPlotSelectionFill.ChangeAlphaTo(30).ToOxyColor();
        SelectionAnnotation.Stroke = oxyPlotSelectionFill.ChangeAlphaTo(70).ToOxyColor();
        StartLineAnnotation.Color = oxyPlotText;
        EndLineAnnotation.Color = oxyPlotText;
        // The shadow cursor color is chosen by dark mode rather than taken from a theme brush.
        _shadowCursor.Color = BKApp.IsInDarkMode ? BKColors.LightBlue.ToOxyColor() : BKColors.PrimaryLogoBlue.ToOxyColor();

        DBAxis.TextColor = oxyPlotText;
        DBAxis.MajorGridlineColor = oxyPlotGridLines;
        DBAxis.AxislineColor = oxyPlotGridLines;
        DBAxis.TicklineColor = oxyPlotGridLines;
        VibrationAxis.TextColor = oxyPlotText;
        VibrationAxis.MajorGridlineColor = oxyPlotGridLines;
        VibrationAxis.AxislineColor = oxyPlotGridLines;
        VibrationAxis.TicklineColor = oxyPlotGridLines;
        LogarithmicYAxis.TextColor = oxyPlotText;
        LogarithmicYAxis.MajorGridlineColor = oxyPlotGridLines;
        LogarithmicYAxis.AxislineColor = oxyPlotGridLines;
        LogarithmicYAxis.TicklineColor = oxyPlotGridLines;
        TimeAxis.TextColor = oxyPlotText;
        TimeAxis.MajorGridlineColor = oxyPlotGridLines;
        TimeAxis.AxislineColor = oxyPlotGridLines;
        TimeAxis.TicklineColor = oxyPlotGridLines;
        MarkerAxis.TextColor = oxyPlotText;
        MarkerAxis.MajorGridlineColor = oxyPlotGridLines;
        MarkerAxis.AxislineColor = oxyPlotGridLines;
        MarkerAxis.TicklineColor = oxyPlotGridLines;

        // Passing true also refreshes the data, so the new colors appear on the next render.
        InvalidatePlot(true);
    }

    protected override void ProfilePlotModel_Updated(object sender, EventArgs e)
    {
        // The top margin is 5% of the plot area height, clamped to the range 25 to 30. For
        // example, a height of 400 gives 20 and becomes 25, a height of 560 gives 28, and a height
        // of 800 gives 40 and becomes 30.
        var topMargin = Math.Max(25, Math.Min(PlotArea.Height * 0.05, 30));
        PlotMargins = new OxyThickness(PlotMargins.Left, topMargin, PlotMargins.Right, PlotMargins.Bottom);
        // The margin is set before calling base, so the base handling already sees the new top
        // margin.
        base.ProfilePlotModel_Updated(sender, e);
    }

    public override void HandleMouseUp(object sender, OxyMouseEventArgs e)
    {
        // During playback a mouse-up is marked handled instead of passed to base, so the user
        // cannot drop the cursor or selection while playing.
        if (IsPlaying && e != null)
            e.Handled = true;
        else
            base.HandleMouseUp(sender, e);
    }

    /// <summary>
    /// Keeps each range label's X and pins its Y to the bottom of the dB axis. Positions are in
    /// data units, so call this again after the dB axis rescales.
    /// </summary>
    public void RealignRangeLabels()
    {
        foreach (var textAnnotation in new[] { _startTextAnnotation, _endTextAnnotation })
        {
            var textPosition = textAnnotation.TextPosition;
            textAnnotation.TextPosition = new DataPoint(textPosition.X, DBAxis.ActualMinimum);
        }
    }

    public void ShowRangeBorders()
    {
        // Uses the wider of the data extent and the visible extent, so a selection outside the
        // current zoom but inside the data is not cut.
        var maxTime = Math.Max(TimeAxis.DataMaximum, TimeAxis.ActualMaximum);
        var minTime = Math.Min(TimeAxis.DataMinimum, TimeAxis.ActualMinimum);

        if (SelectionAnnotation.MaximumX > maxTime)
            SelectionAnnotation.MaximumX = maxTime;
        if (SelectionAnnotation.MinimumX < minTime)
            SelectionAnnotation.MinimumX = minTime;

        // The bounds are clamped first, then RealignBorders runs before the lines are ensured, so
        // they are added at the corrected positions.
        RealignBorders();
        EnsureRangeBoarders();
    }

    /// <summary>
    /// Returns early if the start line is already present. Otherwise it rebuilds Annotations with
    /// the selection rectangle and both border lines at the front, so they draw beneath every other
    /// annotation, because OxyPlot renders in collection order.
    /// </summary>
    private void EnsureRangeBoarders()
    {
        if (Annotations.Contains(StartLineAnnotation))
            return;
        // The rectangle is removed before the copy, so it does not end up in the collection twice.
        if (Annotations.Contains(SelectionAnnotation))
            Annotations.Remove(SelectionAnnotation);
        var ann = Annotations.ToList();
        Annotations.Clear();
        Annotations.Add(SelectionAnnotation);
        Annotations.Add(StartLineAnnotation);
        Annotations.Add(EndLineAnnotation);
        Annotations.AddRange(ann);

        InvalidatePlot(false);
    }

    /// <summary>
    /// Does nothing without a visible range. Otherwise it zooms the time axis to the selection
    /// bounds and, by default, hides the selection afterwards.
    /// </summary>
    public void ZoomToRange(bool hideRange = true)
    {
        if (!RangeShown)
            return;
        var startTime = DateTimeAxis.ToDateTime(SelectionAnnotation.MinimumX);
        var endTime = DateTimeAxis.ToDateTime(SelectionAnnotation.MaximumX);
        SetZoom(startTime, endTime);
        if (hideRange)
            HideSelection();
    }

    /// <summary>
    /// Adds a tinted status rectangle with a tooltip and clamps its X extent to the range min to
    /// max.
    /// </summary>
    public void AddCICStatus(OxyColor color, string? text, double max, double min, string tag)
    {
        var newCICStatus = new BkMultiAxisRectangle() { Fill = color, ToolTip = text, Tag = tag };

        // Ensure that the rectangle only covers the plotted area
        if (newCICStatus.MaximumX > max)
        {
            newCICStatus.MaximumX = max;
        }
        if (newCICStatus.MinimumX < min)
        {
            newCICStatus.MinimumX = min;
        }

        // Tags are compared as strings. A second call with the same tag keeps the first rectangle
        // and its color in both collections.
        if (!CICStatusAnnotations.Any(c => c.Tag.ToString() == newCICStatus.Tag.ToString()))
        {
            CICStatusAnnotations.Add(newCICStatus);
        }

        // The null-conditional access lets untagged annotations be compared without throwing; they
        // compare as null and never match a tagged rectangle.
        if (!Annotations.Any(c => c?.Tag?.ToString() == newCICStatus?.Tag?.ToString()))
        {
            Annotations.Add(newCICStatus);
        }
    }

    public void ClearCICAnnotations()
    {
        // For each status rectangle, finds the first plot annotation with the same tag string.
        var annotationsToRemove = CICStatusAnnotations
            .Select(CICanno => new { CICanno, anno = Annotations.FirstOrDefault(c => c.Tag is not null && c.Tag.ToString() == CICanno.Tag.ToString()) })
            .Where(a => a.anno is not null)
            .Select(a => a.anno)
            .ToList();

        foreach (var annotation in annotationsToRemove)
        {
            // Only Annotations is cleared. CICStatusAnnotations keeps its entries, so a later
            // AddCICStatus with the same tag re-adds to the plot but not to that list.
            Annotations.Remove(annotation!);
        }
    }

    public override void HideSelection()
    {
        // Base hides the rectangle. The time labels and the border lines are removed here because
        // the base method does not touch them.
        base.HideSelection();
        if (Annotations.Contains(_startTextAnnotation))
            Annotations.Remove(_startTextAnnotation);
        if (Annotations.Contains(_endTextAnnotation))
            Annotations.Remove(_endTextAnnotation);
        HideSelectionBorders();
    }

    public override void SetSelectionRange(DateTime start, DateTime end, bool updateMarker = true)
    {
        // Base sets the selection rectangle; the lines that follow add the labels if missing and
        // position them.
        base.SetSelectionRange(start, end, updateMarker);
        if (!Annotations.Contains(_startTextAnnotation))
            Annotations.Add(_startTextAnnotation);
        if (!Annotations.Contains(_endTextAnnotation))
            Annotations.Add(_endTextAnnotation);

        // A start before the axis minimum is moved to minimum + 1 ms, so the label stays inside
        // the axis. For example, with the axis starting at 10:00:00, a start of 09:59:50 is
        // labelled at 10:00:00.001.
        start = start < TimeAxis.Minimum.ToDateTime() ? TimeAxis.Minimum.ToDateTime().AddMilliseconds(1) : start;
        _startTextAnnotation.TextPosition = new(start.ToDouble(), DBAxis.ActualMinimum);
        _startTextAnnotation.Text = start.ToLongTimeString();
        _startTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
        // An end after the axis maximum is moved to maximum − 1 ms, unless the maximum converts to
        // DateTime.MinValue, which happens when the maximum is unset.
        end = (end > TimeAxis.Maximum.ToDateTime() && TimeAxis.Maximum.ToDateTime() != DateTime.MinValue) ? TimeAxis.Maximum.ToDateTime().AddMilliseconds(-1) : end;
        _endTextAnnotation.TextPosition = new(end.ToDouble(), DBAxis.ActualMinimum);
        _endTextAnnotation.Text = end.ToLongTimeString();
        _endTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);

        // updateMarker lets a caller set the range without moving the selected marker's series
        // along with it.
        if (updateMarker)
            UpdateSelectedMarkerForEdit();
        InvalidatePlot(false);
    }

    private Marker? selectedMarkerForEdit = default;
    /// <summary>
    /// The setter clears the Edit flag on the previous marker before replacing it; the new marker's
    /// Edit flag is left as the caller set it.
    /// </summary>
    public Marker? SelectedMarkerForEdit { get => selectedMarkerForEdit; set { if (selectedMarkerForEdit != null) selectedMarkerForEdit.Edit = false; selectedMarkerForEdit = value; } }
    /// <summary>
    /// Runs only when a marker is being edited and a range is visible.
    /// </summary>
    private void UpdateSelectedMarkerForEdit()
    {
        if (SelectedMarkerForEdit is { } && RangeShown)
        {
            // Marker series are found by the tag "Marker: " plus the marker Id.
            var series = Series.OfType<BKMarkerSeries>().FirstOrDefault(s => s.Tag is string tag && tag.Equals("Marker: " + SelectedMarkerForEdit.Id.ToString()));
            if (series is null)
                return;
            // Writes the label X positions into the series' first two points and keeps their Y
            // values. These positions hold the clamped times from SetSelectionRange, not the raw
            // selection bounds, and the series must have at least two points.
            series.Points[0] = new(_startTextAnnotation.TextPosition.X, series.Points[0].Y);
            series.Points[1] = new(_endTextAnnotation.TextPosition.X, series.Points[1].Y);
            // The matching exclusion rectangle, if there is one, gets the same X bounds.
            var rangeAnnotation = Annotations.OfType<RectangleAnnotation>().FirstOrDefault(s => s.Tag is string tag && tag.Equals("exclusionMarking" + SelectedMarkerForEdit.Id.ToString()));
            if (rangeAnnotation is not null)
            {
                rangeAnnotation.MinimumX = _startTextAnnotation.TextPosition.X;
                rangeAnnotation.MaximumX = _endTextAnnotation.TextPosition.X;
            }
            SelectedMarkerUpdated?.Invoke(this, EventArgs.Empty);

        }
    }

    /// <summary>
    /// Uses strict inequalities at both ends, so a time exactly on a border is outside. For
    /// example, with min 100 and max 200, x = 100 gives false.
    /// </summary>
    public bool IsInRange(DateTime time)
    {
        var min = SelectionAnnotation.MinimumX;
        var max = SelectionAnnotation.MaximumX;
        var x = Axis.ToDouble(time);
        // The second branch covers a range whose minimum exceeds its maximum, as happens when the
        // selection is dragged leftward.
        if (max > min)
            return RangeShown && x > min && x < max;
        else
            return RangeShown && x < min && x > max;
    }

    /// <summary>
    /// Unlike SetSelectionRange, this does not clamp to the axis bounds. It updates the rectangle,
    /// the start border line and the start label together, then moves the selected marker to match.
    /// </summary>
    public void SetRangeStart(DateTime start)
    {
        EnsureRectangleAnnotation();
        SelectionAnnotation.MinimumX = Axis.ToDouble(start);
        StartLineAnnotation.X = SelectionAnnotation.MinimumX;
        _startTextAnnotation.TextPosition = new(start.ToDouble(), DBAxis.ActualMinimum);
        _startTextAnnotation.Text = start.ToLongTimeString();
        _startTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
        UpdateSelectedMarkerForEdit();
        InvalidatePlot(false);
    }

    /// <summary>
    /// Mirrors SetRangeStart for the end of the range. It also does not clamp to the axis bounds.
    /// </summary>
    public void SetRangeEnd(DateTime end)
    {
        EnsureRectangleAnnotation();
        SelectionAnnotation.MaximumX = Axis.ToDouble(end);
        EndLineAnnotation.X = SelectionAnnotation.MaximumX;
        _endTextAnnotation.TextPosition = new(end.ToDouble(), DBAxis.ActualMinimum);
        _endTextAnnotation.Text = end.ToLongTimeString();
        _endTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
        UpdateSelectedMarkerForEdit();
        InvalidatePlot(false);
    }

    public bool IsInMarkerArea(ScreenPoint pointOnScreen)
    {
        // Takes the lock because the axis screen coordinates are rewritten during each render.
        lock (SyncRoot)
        {
            return pointOnScreen.Y > MarkerAxis.ScreenMin.Y && pointOnScreen.Y < MarkerAxis.ScreenMax.Y;
        }
    }

    /// <summary>
    /// True inside the band between the bottom of the plot area and the bottom of the plot-and-axis
    /// area, where the time axis is drawn.
    /// </summary>
    public override bool IsTimeAxisHit(ScreenPoint point) => point.Y > PlotArea.Bottom && point.Y < PlotAndAxisArea.Bottom;

    /// <summary>Indicates if the plot is currently zooming to a range. </summary>
    /// <remarks>
    /// This property is used to prevent other operations (such as axis recalculations) from interfering with the zoom process.
    /// </remarks>
    public bool ZoomInProgress { get; set; }

    public override void SetZoom(DateTime startTime, DateTime endTime)
    {
        // The flag is cleared in finally, so an exception from the base zoom cannot leave it stuck
        // at true.
        ZoomInProgress = true;
        try
        {
            base.SetZoom(startTime, endTime);
            TimeAxis.IsPanEnabled = true;
            TimeAxis.IsZoomEnabled = true;
        }
        finally
        {
            ZoomInProgress = false;
        }
        // Pan and zoom are turned on unconditionally first; zoom is then turned off again during
        // playback.
        if (IsPlaying)
            TimeAxis.IsZoomEnabled = false;
    }

    /// <summary>
    /// True when GetSurroundingSeries finds no series at the cursor X when looking in the given
    /// direction.
    /// </summary>
    public bool IsCursorOutsideLoadedSeries(bool left)
    {
        var (_, SeriesInCursor, _) = GetSurroundingSeries(MainCursor.X, left);
        return SeriesInCursor == null;
    }

    public DateTime NextPointOutsideLoadedRange(bool left)
    {
        // When no series has an unloaded sample beyond the visible edge, the result is that edge
        // itself.
        var nextPoint = left ? TimeAxis.ActualMinimum.ToDateTime() : TimeAxis.ActualMaximum.ToDateTime();
        DateTime changedIteration;

        // Each series whose next unloaded sample lies beyond the visible edge overwrites
        // nextPoint. The result therefore comes from the last qualifying series in DataSeries
        // order, not from a comparison between series.
        foreach (var step in DataSeries.Where(s => s.Points.Count > 0))
        {
            if (left)
            {
                changedIteration = step.NextSampleStartBeforeLoadedData;

                // If the nextPoint is within the loaded range, skip it
                if (changedIteration < TimeAxis.ActualMinimum.ToDateTime())
                {
                    nextPoint = changedIteration;
                }
            }
            else
            {
                changedIteration = step.NextSampleStartAfterLoadedData;

                // If the nextPoint is within the loaded range, skip it
                if (changedIteration > TimeAxis.ActualMaximum.ToDateTime())
                {
                    nextPoint = changedIteration;
                }
            }
        }

        return nextPoint;
    }

    /// <summary>
    /// Returns true as soon as any non-empty series has its first point left of x (when looking
    /// left) or its last point right of x (when looking right); &amp;&amp; binds tighter than ||.
    /// </summary>
    public bool MorePoints(bool left, double x)
    {
        foreach (var series in DataSeries.Where(s => s.Points.Count > 0))
        {
            var firstX = series.Points.First().X;
            var lastX = series.Points.Last().X;
            if (left && firstX < x || !left && lastX > x)
                return true;
        }
        return false;
    }


    /// <summary>
    /// Returns the first non-empty series whose time span holds the cursor, together with the index
    /// of the last point at or before the cursor, or (null, −1) if there is none.
    /// </summary>
    public override (BKStepAreaSeries?, int) CursorPoint
    {
        get
        {
            foreach (var series in DataSeries.Where(s => s.Points.Count > 0))
            {
                var firstX = series.Points.First().X;
                // The span ends one elapsed period after the last point. For example, with points
                // at 10:00:00 and 10:00:01 and an elapsed time of 1 s, a cursor at 10:00:01.5
                // still matches, at index 1.
                var lastX = DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(series.Points.Last().X) + series.ElapsedTimeLastPoint.TimeSpan);

                if (MainCursor.X.ToDateTime() >= firstX.ToDateTime() && MainCursor.X.ToDateTime() <= lastX.ToDateTime())
                {
                    // Find the last point within the range
                    var previousPoint = series.Points.LastOrDefault(p => p.X.ToDateTime() <= MainCursor.X.ToDateTime());

                    // IndexOf compares DataPoint values, so for duplicate points it returns the
                    // first index with equal X and Y.
                    return (series, series.Points.IndexOf(previousPoint));
                }
            }

            return (null, -1);
        }
    }

    /// <summary>
    /// Only computes the next cursor X; the caller must assign it. default(DataPoint), i.e. (0,0),
    /// is read as no point found for b4 and nxt.
    /// </summary>
    public double MoveMainCursor(bool left)
    {
        var (SeriesBefore, SeriesInCursor, SeriesAfter) = GetSurroundingSeries(MainCursor.X, left);

        if (SeriesInCursor != null)
        {
            var b4 = SeriesInCursor.Points.LastOrDefault(p => p.X <= MainCursor.X);
            var nxt = SeriesInCursor.Points.FirstOrDefault(p => p.X > MainCursor.X);

            // Ensure the cursor transitions from one point to the next
            if (!b4.Equals(default(DataPoint)) && !nxt.Equals(default(DataPoint)))
            {
                if (!left)
                {
                    int indexNext = SeriesInCursor.Points.IndexOf(nxt);
                    // Step series can hold two points with the same X to draw a vertical edge, and
                    // such a pair is skipped. For example, for X = [1,1,2,2,3] with the cursor at
                    // 1.5, nxt is at index 2, Points[3] has the same X, and the count is 5, so
                    // MiddleOfStep gets index 3.
                    return SeriesInCursor.Points.Count > indexNext + 1 && SeriesInCursor.Points[indexNext + 1].X == nxt.X && SeriesInCursor.Points.Count > indexNext + 2
                        ? MiddleOfStep(SeriesInCursor, indexNext + 1)
                        : MiddleOfStep(SeriesInCursor, indexNext);
                }
                else
                {
                    int indexB4 = SeriesInCursor.Points.IndexOf(b4);
                    if (indexB4 > 0)
                        return SeriesInCursor.Points[indexB4 - 1].X == b4.X && indexB4 > 1
                            ? MiddleOfStep(SeriesInCursor, indexB4 - 2)
                            : MiddleOfStep(SeriesInCursor, indexB4 - 1);
                }
            }

            // Ensure the cursor moves to the previous sample if moving left
            if (!b4.Equals(default(DataPoint)) && nxt.Equals(default(DataPoint)) && left)
            {
                int indexB4 = SeriesInCursor.Points.IndexOf(b4);
                if (indexB4 > 0)
                    return SeriesInCursor.Points[indexB4 - 1].X == b4.X && indexB4 > 1
                        ? MiddleOfStep(SeriesInCursor, indexB4 - 2)
                        : MiddleOfStep(SeriesInCursor, indexB4 - 1);
            }
        }

        // Handle cases where either no series or order series are present
        if (left && SeriesBefore != null)
        {
            // When no series holds the cursor, or no step was left inside it, the cursor jumps to
            // the last step of the series before (left) or the first step of the series after
            // (right). If neither exists, the X is unchanged.
            return MiddleOfStep(SeriesBefore, SeriesBefore.Points.Count - 1);
        }
        else if (!left && SeriesAfter != null)
        {
            return MiddleOfStep(SeriesAfter, 0);
        }

        return MainCursor.X;
    }

    /// <summary>
    /// A lighter update for repeated playback. It moves the bare cursor line and drops the caps,
    /// every per-series point and value label, and the "time" label, with no snapping and no
    /// readouts.
    /// </summary>
    public void UpdateMainCursorDuringRepeat(double x)
    {
        if (!Annotations.Contains(MainCursor))
        {
            Annotations.Add(MainCursor);
            MainCursor.EnsureAxes();
        }

        if (Annotations.Contains(MainCursorTop))
        {
            Annotations.Remove(MainCursorTop);
            Annotations.Remove(MainCursorBottom);
        }
        // Matches with Contains rather than StartsWith, so any tag containing the cursor prefix is
        // removed.
        var annotions = Annotations.Where(a => a.Tag is string value && value?.Contains(_cursorID) == true).ToList();

        foreach (var annotation in annotions)
            Annotations.Remove(annotation);

        var annotationCount = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals("time"));
        if (annotationCount is not null)
            Annotations.Remove(annotationCount);

        MainCursor.X = x;

        InvalidatePlot(false);

        MainCursorChanged?.Invoke(this, new AxisPositionChangedEventArgs(MainCursor.X.ToDateTime(), MainCursor.X.ToDateTime()));
    }

    /// <summary>
    /// The full cursor update. If x is NaN the current cursor X is kept. snap moves the cursor to
    /// the middle between the samples that surround it.
    /// </summary>
    public void UpdateMainCursor(bool showMarkerReadouts, IEnumerable<WeatherUnit> units, bool useEngineering, double x = double.NaN, bool snap = false)
    {
        EnsureCursors();

        if (double.IsNaN(x))
            x = MainCursor.X;
        MainCursor.X = x;

        var markerReadouts = new List<CursorValueAnnotation>();
        // Becomes true once any series has samples on both sides of the cursor; it later decides
        // whether the fallback plain time text is written.
        bool shift = false;
        foreach (var stepSerie in DataSeries)
        {
            // Wind direction series and series whose tag contains "Impulse" get no point marker
            // and no readout.
            if (stepSerie is BKWindDirectionSeries || (stepSerie.Tag is string impulseTag && impulseTag.Contains("Impulse"))) //No impulse lines
                continue;
            PointAnnotation pointAnnotation = EnsurePointAnnotation(stepSerie);
            // Series that are not XY series are measured against the dB axis.
            Axis yAxis = (stepSerie as XYAxisSeries)?.YAxis ?? DBAxis;
            bool intersects = true;
            // Comparisons go through DateTime, so X values that differ by less than a DateTime
            // tick count as equal.
            var b4 = stepSerie.Points.LastOrDefault(p => p.X.ToDateTime() <= x.ToDateTime());
            var nxt = stepSerie.Points.FirstOrDefault(p => p.X.ToDateTime() > x.ToDateTime());

            pointAnnotation.Stroke = stepSerie.Color;
            pointAnnotation.Fill = BKThemeBrushes.PanelBackground.ToOxyColor();
            double xPosCursorValue;
            var column = EnsureCursorValueAnnotation(stepSerie);
            // The last point covers its own sample period
            if (!b4.Equals(default(DataPoint)) && nxt.Equals(default(DataPoint)))
            {
                // For example, a last sample at 10:00:05 with 1 s elapsed yields a synthetic next
                // point at 10:00:06. A cursor at 10:00:05.4 then counts as on the series, and one
                // at 10:00:06.2 does not.
                var lastPointEnd = DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(b4.X) + stepSerie.ElapsedTimeLastPoint.TimeSpan);
                if (x <= lastPointEnd)
                    nxt = new DataPoint(lastPointEnd, b4.Y);
            }
            //Move cursor over the LN value corresponding if moved closer to another sample
            if (!b4.Equals(default(DataPoint)) && !nxt.Equals(default(DataPoint)))
            {
                shift = true;
                // With snap, samples at 10 s and 11 s put the marker at 10.5 s. MainCursor.X is
                // overwritten for each series, so with several series the last one that brackets
                // the cursor decides its final position.
                pointAnnotation.X = snap ? (b4.X + nxt.X) / 2 : x;
                pointAnnotation.Y = b4.Y;
                MainCursor.X = pointAnnotation.X;
            }
            else
            {
                intersects = false;
            }

            xPosCursorValue = MainCursor.X;

            // While a Cpb-type marker is being edited, no series shows a readout.
            if (SelectedMarkerForEdit is not null && SelectedMarkerForEdit.MarkerType == BKMarkerType.Cpb)
                intersects = false;


            var marker = SelectedMarkerForEdit;
            // The series Tag must be a string, or the cast throws. With three '_'-separated parts
            // the middle part is used as the name, otherwise the last part; for example "a_b_c"
            // gives "b" and "a_b" gives "b".
            var splits = ((string)stepSerie.Tag!).Split('_');
            //This way CPB lines don't have "St" at the end, and this bit doesnt seems to go through ExportMarker.
            var serieName = splits[splits.Length == 3 ? ^2 : ^1];//Dirty way to get names of LN, StDev and CPB

            //all colorcolumns should be updated, but only the ones with the correct name should get a value
            if (marker?.RangeFunctions?.FirstOrDefault(r => r.Name == serieName) is RangeFunction rType && (rType.Description.FunctionType == FunctionType.RBLSH || rType.Description.FunctionType == FunctionType.RBSH))
            {
                marker = null;//measurentname don't heve LN in the name
            }
            if (intersects)
            {
                double yAnnotationValue = b4.Y;

                var areaName = stepSerie.Title;

                // If the marker belongs to another instrument, a marker with the same name and an
                // overlapping time is looked up in the overlapping measurement of this series'
                // instrument, excluding Logger and Start markers. If none is found, marker becomes
                // null and the sample value stays.
                if (marker is not null && showMarkerReadouts && MarkerCalculation.GetMeasurement(marker)?.SerialNumber != stepSerie.SlmSerialNumber)
                    marker = MarkerCalculation.GetOverlappingMeasurements(marker).FirstOrDefault(m => m.SerialNumber == stepSerie.SlmSerialNumber)?.Markers?.FirstOrDefault(m => m.Name == marker.Name && m.MarkerType != BKMarkerType.Logger && m.MarkerType != BKMarkerType.Start && MarkerCalculation.Overlaps(marker.StartTime, marker.EndTime, m.StartTime, m.EndTime));

                // With a marker, readouts enabled and a visible range, the sample value is
                // replaced by the marker's computed result, chosen by the kind of series name.
                if (marker is not null && showMarkerReadouts && RangeShown)
                {
                    //Get the actual range values instead:
                    bool isMovingProfile = serieName.Length > 10 && TimeSpan.TryParse(serieName.Substring(serieName.Length - 9, 8), out var ts);
                    if (serieName.Contains("$Moving$") || serieName.Contains("Mov") || isMovingProfile)//Pause with the $ sign -> Paused measurements "UserPause"
                    {
                        // NaN makes every comparison below false, so the label's text position and
                        // graph position both get a NaN Y.
                        yAnnotationValue = double.NaN;
                    }
                    else if (splits.Length == 3)//CPB
                    {
                        //The Point holds the cpb index instead:
                        int cpbIndex = stepSerie.CPBIndex;

                        if (serieName.StartsWith("CPBLN") && !serieName.Contains("$"))//Moving average with the $ sign
                        {
                            //Starts with CPBLN
                            if (marker.RangeFunctions.FirstOrDefault(r => r is StatisticsCPBFunction) is StatisticsCPBFunction cpb)
                            {
                                var lnSpectra = cpb.ResultLNVector();
                                // The sixth character of the name, minus 1, is the zero-based band
                                // row; for example '3' gives row 2. int.Parse throws if that
                                // character is not a digit, and a row past the end of the spectra
                                // gives NaN.
                                var band = int.Parse(serieName.Substring(5, 1)) - 1;

                                // The stored spectrum values are divided by 100 for display.
                                yAnnotationValue = lnSpectra.Count() > band ? lnSpectra[band][cpbIndex] / 100d : double.NaN;
                            }
                            else
                            {
                                yAnnotationValue = double.NaN;
                            }
                        }
                        else
                        {
                            var acc = marker.RangeFunctions.FirstOrDefault(r => r.Name == serieName);
                            // Looks up the range function with the same name and reads its
                            // spectrum at the band. Vibration values are converted to engineering
                            // units when requested, and the result is NaN when there is no
                            // function or no spectrum.
                            var resultValue = (acc?.ResultCPBSpectrum() is not null && useEngineering && acc.IsVibration)
                                ? acc.ResultCPBSpectrum()!.Values[cpbIndex].ToEngineeringUnit()
                                : acc?.ResultCPBSpectrum()?.Values[cpbIndex] ?? double.NaN;
                            yAnnotationValue = resultValue;
                        }
                    }
                    else if (serieName.StartsWith("LN") && !serieName.Contains("$"))//LN with the $ sign
                    {
                        if (marker.RangeFunctions.FirstOrDefault(r => r is StatisticsFunction && r is not StatisticsCPBFunction) is StatisticsFunction cpb)
                        {
                            var lnSpectra = cpb.ResultLNVector();
                            // Here the band digit is the third character of the name; for example
                            // "LN1" gives row 0.
                            var band = int.Parse(serieName[2].ToString()) - 1;

                            yAnnotationValue = lnSpectra.Length > band ? lnSpectra[band] / 100f : double.NaN;
                        }
                        else
                        {
                            yAnnotationValue = double.NaN;
                        }
                    }
                    else if (serieName.StartsWith("StdDev"))
                    {

                        if (marker.RangeFunctions.FirstOrDefault(r => r is StatisticsFunction && r is not StatisticsCPBFunction) is StatisticsFunction cpb)
                            yAnnotationValue = cpb.StdDev() / 100f;
                        else
                            yAnnotationValue = double.NaN;
                    }
                    else
                    {
                        // Skipped during playback, in which case the plain sample value stays.
                        if (!IsPlaying && marker.RangeFunctions?.FirstOrDefault(r => r.Name == serieName) is { } rangeFunction)
                        {
                            // Uses the unit of the first weather unit whose name appears in the
                            // function name, otherwise the unit from the function's description.
                            var unit = units?.FirstOrDefault(u => rangeFunction.Name.Contains(u.Name))?.GetParameterUnit() ?? rangeFunction.Description.Unit.Unit;
                            if (rangeFunction is DifferenceFunction diffFunc && useEngineering && rangeFunction.IsVibration)
                            {
                                // Compute engineering unit difference from sub-functions directly
                                yAnnotationValue = diffFunc.PrimaryFunction.Result().ToEngineeringUnit() - diffFunc.SecondaryFunction.Result().ToEngineeringUnit();
                            }
                            else
                            {
                                // A function without an Evolution gives NaN. Otherwise the result
                                // is converted into the weather unit chosen above.
                                yAnnotationValue = rangeFunction?.Evolution is not null ? WeatherUnitConverter.GetWeatherValue(rangeFunction.Result(), rangeFunction.Name, rangeFunction.Description.Unit, unit) : double.NaN;
                                // Crest factor functions are never converted to engineering units.
                                yAnnotationValue = (useEngineering && rangeFunction.IsVibration && !rangeFunction.Name.Contains("Crestfactor")) ? yAnnotationValue.ToEngineeringUnit() : yAnnotationValue;
                            }
                        }
                    }
                    // The marker name is put in front of the series title, so the label shows
                    // which marker the value comes from.
                    areaName = marker.Name + " " + stepSerie.Title;



                    // When not playing, the point and the label move to the marker's end time and
                    // the computed value. During playback they follow the cursor, and the point
                    // sits at the top of the dB axis.
                    xPosCursorValue = IsPlaying ? MainCursor.X : marker.EndTime.ToDouble();
                    pointAnnotation.X = xPosCursorValue;
                    pointAnnotation.Y = IsPlaying ? DBAxis.ActualMaximum : yAnnotationValue;

                }


                // 60 px for the dB axis type or the logarithmic axis type, 0 otherwise. The type
                // is fully qualified because DBAxis is also a property name in this class.
                var xOffsetForLogarithmic = yAxis is DORRIBEX.Shared.Core.Models.OxyPlot.DBAxis or BKLogarithmicYAxis ? 60 : 0;//Move text for log plot


                // Screen Y grows downward, so this is true when the value, moved up by the offset,
                // lies above the top of the axis.
                var textInInvisibleArea =
                    yAxis.Transform(yAnnotationValue) - xOffsetForLogarithmic < yAxis.Transform(yAxis.ActualMaximum);
                // True when the value's screen Y lies below the axis minimum.
                var textInsideVisibleArea =
                    yAxis.Transform(yAnnotationValue) > yAxis.Transform(yAxis.ActualMinimum);

                double cursorPosition;

                if (textInInvisibleArea || IsPlaying)
                {
                    var diff = yAxis.ActualMaximum - yAxis.ActualMinimum;

                    // On the dB axis the label is anchored just under the top, by the cap size
                    // divided by 1 when the range is at least 1, by 1000 below 1, and by 100000
                    // below 0.002. On other axes it is anchored a tenth of the range below the
                    // top; for example, an axis from 0 to 50 gives 45.
                    cursorPosition = yAxis.Key == DBAxis.Key ? yAxis.ActualMaximum - MainCursorTop.Size / (diff < 0.002 ? 100000 : diff < 1 ? 1000 : 1) : yAxis.ActualMaximum - diff / 10;
                }
                else if (textInsideVisibleArea)
                    cursorPosition = yAxis.ActualMinimum;
                else
                    cursorPosition = yAnnotationValue;

                column.YValue = yAnnotationValue;
                // double.MinValue in YValue2 means no second value, unless the compressed-area
                // branch below fills it in.
                column.YValue2 = double.MinValue;

                var stepCompressedAreaSerie = Series.OfType<AreaSeries>().FirstOrDefault(s => s.Tag is string tag && tag.Equals("" + stepSerie.Tag + "CompressedArea"));
                if (stepCompressedAreaSerie is not null && ShowCompressedArea && !(marker is not null && showMarkerReadouts))
                {
                    // Reads the upper and lower bounds of the compressed area at b4's index. This
                    // relies on the area series having the same point order as the step series.
                    column.YValue = stepCompressedAreaSerie.Points[stepSerie.Points.IndexOf(b4)].Y;
                    column.YValue2 = stepCompressedAreaSerie.Points2[stepSerie.Points.IndexOf(b4)].Y;
                }

                column.Title = areaName;
                // The dot is clamped to the axis range; for example, a value of 120 on a 30 to 110
                // axis is drawn at 110.
                column.GraphPosition = new DataPoint(xPosCursorValue, yAnnotationValue > yAxis.ActualMaximum ? yAxis.ActualMaximum : yAnnotationValue < yAxis.ActualMinimum ? yAxis.ActualMinimum : yAnnotationValue);
                column.TextPosition = new DataPoint(xPosCursorValue, cursorPosition);
                // X offset is 10 during playback and 20 otherwise. Y offset is −30, plus the
                // logarithmic offset when the value is above the top, otherwise plus 20 during
                // playback. For example, not playing and in range gives (20, −30); playing and in
                // range gives (10, −10).
                column.Offset = new ScreenVector(IsPlaying ? 10 : 20, -30 + (textInInvisibleArea ? xOffsetForLogarithmic : IsPlaying ? 20 : 0)); //Move text for log plot
                // The tooltip shows the name if there is one, otherwise the serial number,
                // otherwise nothing.
                column.ToolTip = string.IsNullOrEmpty(stepSerie.Name) ? string.IsNullOrEmpty(stepSerie.SlmSerialNumber) ? null : "Serial: " + stepSerie.SlmSerialNumber : "Name: " + stepSerie.Name;
                markerReadouts.Add(column);
            }
            else
            {

                // NaN positions hide a series that does not reach the cursor, but its annotations
                // stay in Annotations and in both tracking lists.
                column.TextPosition = new DataPoint(double.NaN, double.NaN);
                column.GraphPosition = new DataPoint(double.NaN, double.NaN);
                pointAnnotation.X = double.NaN;
                pointAnnotation.Y = double.NaN;
            }

            // Labels on weather axes keep the axis key they were created with. Labels whose tag
            // contains "Vibration" go to the vibration axis if it is visible, otherwise the
            // logarithmic axis if that is visible, otherwise the dB axis. All other labels go to
            // the dB axis.
            if (yAxis.Tag is not string axisTag || !axisTag.Contains("WeatherAxis")) //Not weather axes, don't include in annotation -> annotation are hidden behind axis
                column.YAxisKey = column.Tag!.ToString()!.Contains("Vibration")
                    ? VibrationAxis.IsAxisVisible
                        ? VibrationAxis.Key
                        : LogarithmicYAxis.IsAxisVisible ? LogarithmicYAxis.Key : DBAxis.Key
                    : DBAxis.Key;

            // The point marker always uses the same axis as its label.
            pointAnnotation.YAxisKey = column.YAxisKey;

            // Each annotation is registered in its tracking list only once, even though this runs
            // on every cursor update.
            if (!_cursorValueAnnotation.Contains(column))
                _cursorValueAnnotation.Add(column);
            if (!_pointAnnotation.Contains(pointAnnotation))
                _pointAnnotation.Add(pointAnnotation);

            // Always move the pointAnnotation to the top of the series
            Annotations.Remove(pointAnnotation);
            // Removing and re-adding puts the point last in Annotations, so it is drawn over the
            // lines and labels added before it.
            Annotations.Add(pointAnnotation);

            // The "time" label is hidden while a marker or a range is shown and playback is off;
            // otherwise it is shown and rewritten. This runs once per series, so the last series
            // processed decides the text.
            if ((marker is not null || RangeShown) && !IsPlaying)
                SetTimeTextVisibility(false);
            else if (IsPlaying || !RangeShown)
            {
                SetTimeTextVisibility(true);
                var cursorTime = EnsureCursorTimeAnnotation();

                if (intersects)
                {
                    // The span between the two samples; for a last sample it equals the elapsed
                    // time, through the synthetic next point.
                    var span = DateTimeAxis.ToDateTime(nxt.X) - DateTimeAxis.ToDateTime(b4.X);

                    var diff = span.TotalSeconds;

                    //Special case in which the two steps x values are the same, once upon a time there was a hack with a 500 audio export, then fixed by changing the datalength of the audio.
                    if (diff == 0 && nxt.X != b4.X)
                        diff = 0.001; //1 ms


                    // Starts from the current culture's long time pattern.
                    string pattern = DateTimeFormatInfo.CurrentInfo.LongTimePattern;
                    // Get culture-specific decimal separator
                    string decimalSeparator = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

                    // Ensure we are adding an appropriate number of 'f'
                    string fractionSeconds = decimalSeparator + "fff"; // Adding 3 `f`s for seconds

                    // (int)(diff + 0.1) < 1 means diff is under 0.9 s. In that case milliseconds
                    // are inserted after the seconds, using the culture's time separator; for
                    // example, "h:mm:ss tt" becomes "h:mm:ss.fff tt".
                    if ((int)(diff + 0.1) < 1)
                    {
                        pattern = Regex.Replace(
                            pattern,
                            $@"({":ss".Replace(":", DateTimeFormatInfo.CurrentInfo.TimeSeparator)}|{":s".Replace(":", DateTimeFormatInfo.CurrentInfo.TimeSeparator)})",
                            "$1" + fractionSeconds // Insert digits after seconds but before AM/PM
                        );
                    }

                    // Sub-millisecond microseconds above 500 are rounded up before formatting. For
                    // example, 12.3456 s has a microsecond part of 600, becomes 12.3461 s and
                    // shows as .346.
                    string timestamp = (DateTimeAxis.ToDateTime(b4.X).Microsecond <= 500) ? DateTimeAxis.ToDateTime(b4.X).ToString(pattern) : DateTimeAxis.ToDateTime(b4.X).AddMicroseconds(500).ToString(pattern);


                    // For example, diff 0.25 gives "(250 ms)", diff 0.95 gives "(1 s)" and diff
                    // 1.95 gives "(2 s)".
                    cursorTime.Text = timestamp + " (" + ((int)(diff + 0.1) < 1 ? ((int)(diff * 1000 + 0.5)) + " m" : ((int)(diff + 0.1)) + " ") + "s" + ")";
                }
                else if (!shift)
                {
                    // Written only while no series processed so far has bracketed the cursor, so
                    // it cannot overwrite a sample timestamp set for an earlier series.
                    cursorTime.Text = DateTimeAxis.ToDateTime(xPosCursorValue).ToLongTimeString();
                }
            }

        }

        // Runs once after the loop, with only the labels of series that reach the cursor.
        UpdateCursorAnnotations(markerReadouts, showMarkerReadouts);

        InvalidatePlot(false);

        // Both arguments carry the final cursor time, which may have moved by snapping.
        MainCursorChanged?.Invoke(this, new AxisPositionChangedEventArgs(MainCursor.X.ToDateTime(), MainCursor.X.ToDateTime()));
    }

    protected override void UpdateTimeAnnotation(CursorTextAnnotation cursorTime)
    {
        /*Not being used, everything regarding cursorTime is handled in UpdateMainCursor.*/
    }
    /// <summary>
    /// First arranges the labels. Then, if there is a real series and no marker being edited, or
    /// playback is on, the cursor caps are drawn. Otherwise the cursor line, the caps and the
    /// "time" label are removed, and all tracked point and value annotations are cleared when a
    /// named marker is being edited without readouts.
    /// </summary>
    private void UpdateCursorAnnotations(List<CursorValueAnnotation> cursors, bool showMarkerReadouts)
    {
        FixOverlappingCursorTexts(cursors);

        //Remove all series cursor value annotations, if there are none, remove the cursor itself.
        if (Series.Count(s => s.Tag is not "dummySeries") > 0 && SelectedMarkerForEdit is null || IsPlaying)
        {
            SetCursorTopAndBottom();
        }
        else
        {
            Annotations.Remove(MainCursor);
            Annotations.Remove(MainCursorTop);
            Annotations.Remove(MainCursorBottom);

            if (_cursorValueAnnotation != null && SelectedMarkerForEdit is not null && !string.IsNullOrEmpty(SelectedMarkerForEdit.Name) && !showMarkerReadouts)
            {
                foreach (var annotation in _pointAnnotation)
                    Annotations.Remove(annotation);

                foreach (var annotation in _cursorValueAnnotation)
                    Annotations.Remove(annotation);

                _pointAnnotation.Clear();
                _cursorValueAnnotation.Clear();
            }

            var annotationCount = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals("time"));
            if (annotationCount is not null)
                Annotations.Remove(annotationCount);
        }

        //Remove annotations where the key not exist maybe better to send along the serie

        var annotationsToRemove = Annotations.Where(a =>
        {
            var tag = a.Tag;
            return tag is string tagString
                && tagString.StartsWith(_cursorID)
                && !Series.Any(s => tagString.Equals(_cursorID + s.Tag?.ToString()));
        }).ToList();

        foreach (var annotation in annotationsToRemove)
        {
            Annotations.Remove(annotation);
        }
    }

    /// <summary>
    /// Reuses the annotation that has this series' tag, otherwise creates one. EnsureAxes runs
    /// right after the add, so YAxis is resolved before the label arrangement calls Transform on
    /// it.
    /// </summary>
    private CursorValueAnnotation EnsureCursorValueAnnotation(BKStepAreaSeries stepSerie)
    {
        var cursorValueAnnotation = Annotations.OfType<CursorValueAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals(_cursorID + stepSerie.Tag?.ToString()));

        if (cursorValueAnnotation is null)
        {
            cursorValueAnnotation = new()
            {
                YAxisKey = stepSerie.YAxisKey,
                XAxisKey = "DateAxis",
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Left,
                Tag = _cursorID + stepSerie.Tag?.ToString()
            };

            Annotations.Add(cursorValueAnnotation);
            cursorValueAnnotation.EnsureAxes();
        }

        // Colors are reapplied on every call, so a change of series color shows on the next cursor
        // update.
        cursorValueAnnotation.Background = stepSerie.Color;
        cursorValueAnnotation.Stroke = stepSerie.Color;

        return cursorValueAnnotation;
    }

    /// <summary>
    /// Reuses the point that has this series' tag, otherwise creates a hollow 5 pt circle stroked
    /// in the series color.
    /// </summary>
    private PointAnnotation EnsurePointAnnotation(BKStepAreaSeries stepSerie)
    {
        var pointAnnotation = Annotations.OfType<PointAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals(_cursorID + stepSerie.Tag?.ToString()));

        if (pointAnnotation is null)
        {
            pointAnnotation = new()
            {
                YAxisKey = stepSerie.YAxisKey,
                XAxisKey = "DateAxis",
                Fill = BKThemeBrushes.PanelBackground.ToOxyColor(),
                Shape = MarkerType.Circle,
                Stroke = stepSerie.Color,
                StrokeThickness = 1,
                Size = 5,
                Tag = _cursorID + stepSerie.Tag?.ToString()
            };

            Annotations.Add(pointAnnotation);
            pointAnnotation.EnsureAxes();
        }
        return pointAnnotation;
    }

    /// <summary>
    /// Sorts the labels by screen Y from top to bottom and measures each text with a WPF Label to
    /// find the widest one.
    /// </summary>
    private void FixOverlappingCursorTexts(List<CursorValueAnnotation> cursors)
    {
        var orderedCursors = cursors.OrderBy(a => a.YAxis.Transform(a.TextPosition.Y)).ToList();
        var maximumWidthMargin = 0.0;
        foreach (var txt in orderedCursors)
        {
            // UpdateText runs before Content is read, so the measurement uses the text it
            // produces.
            txt.UpdateText();
            Label lb = new()
            {
                Content = txt.Text
            };
            lb.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));
            maximumWidthMargin = Math.Max(maximumWidthMargin, lb.DesiredSize.Width);
        }

        // The labels flip to the left side of the cursor when the cursor's screen X plus the
        // widest label plus 20 px reaches the right edge of the time axis.
        var tooRight = (TimeAxis.Transform(MainCursor.X) + maximumWidthMargin + 20) >= TimeAxis.Transform(TimeAxis.ActualMaximum);

        foreach (var txt in orderedCursors)
        {
            Label lb = new()
            {
                Content = txt.Text
            };
            lb.Measure(new System.Windows.Size(Double.PositiveInfinity, Double.PositiveInfinity));

            // Pads each box to the widest width, on the left when flipped and on the right
            // otherwise. For example, widest 120 and this label 80 gives diff 40, so LPadding
            // becomes (4, 4, 44, 4).
            var diff = maximumWidthMargin - lb.DesiredSize.Width;

            txt.RPadding = new(4 + diff, 4, 4, 4);
            txt.LPadding = new(4, 4, 4 + diff, 4);

            txt.Padding = tooRight ? txt.RPadding : txt.LPadding;
        }


        //Sort cursor texts so it goes from highest on screen to lowest
        //loop over them, they should lie beside each other, if they are overlapping move them vertically
        FixOverlappingCursorTextsYDir(orderedCursors, tooRight);
    }

    /// <summary>
    /// Takes the lock because it reads axis transforms that change during render.
    /// </summary>
    private void FixOverlappingCursorTextsYDir(List<CursorValueAnnotation> cursors, bool tooRight)
    {
        lock (SyncRoot)
        {
            double xOffset;
            if (IsPlaying)
            {
                // Labels flipped to the left move 20 px further left during playback and 40 px
                // otherwise.
                xOffset = tooRight ? -20 : 0;
            }
            else
            {
                // move in x dir a little, and use margins around the text boxes:)
                xOffset = tooRight ? -40 : 0;
            }
            // prev starts at negative infinity, so the top label never moves.
            var prev = double.NegativeInfinity;

            HorizontalAlignment alignment = tooRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;

            foreach (var txt in cursors)
            {

                var trans = txt.YAxis.Transform(txt.TextPosition.Y) + txt.Offset.Y;

                var diff = trans - prev;
                // Labels less than 25 px below the previous one are pushed to prev + 25. For
                // example, labels at 100, 110 and 200 end at 100, 125 and 200.
                if (diff < 25)
                    prev += 25;
                else
                    prev = trans;



                txt.TextHorizontalAlignment = alignment;
                // The shift is added to the existing offset. UpdateMainCursor resets the offset on
                // every call, so shifts do not pile up across updates.
                txt.Offset = new ScreenVector(xOffset + txt.Offset.X, prev - trans + txt.Offset.Y);

                //if textposition.X Is Infinity, set textposition to nan
                if (double.IsInfinity(txt.TextPosition.X) || double.IsInfinity(txt.TextPosition.Y))
                    txt.TextPosition = new DataPoint(double.NaN, double.NaN);
            }
        }
    }

    /// <summary>
    /// Measures the text; if it would cross the right edge (with 15 px of room) it moves left by
    /// its width plus 15, and if its top is above the axis top it moves down by the overflow. For
    /// example, text at screen Y 50 with height 20 and the axis top at 40 gives 30 &lt; 40, so it
    /// moves down 10.
    /// </summary>
    protected override void TextAnnotationToView(TextAnnotation annotation)
    {
        annotation.EnsureAxes();
        var y = annotation.YAxis ?? DBAxis;
        var measure = (width: 0d, height: 0d);
        var i = new Label
        {
            Content = annotation.Text
        };
        i.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        measure.width = Math.Max(measure.width, i.DesiredSize.Width);
        measure.height = Math.Max(measure.height, i.DesiredSize.Height);
        var tooRight = (TimeAxis.Transform(annotation.TextPosition.X) + measure.width + 15) >= TimeAxis.Transform(TimeAxis.ActualMaximum);
        var tooHigh = y.Transform(annotation.TextPosition.Y) - measure.height < y.Transform(y.ActualMaximum);
        annotation.Offset += new ScreenVector(tooRight ? -measure.width - 15 : 0, tooHigh ? y.Transform(y.ActualMaximum) - (y.Transform(annotation.TextPosition.Y) - measure.height) : 0);
    }

    public void HideMainCursor()
    {
        if (Annotations.Contains(MainCursor))
        {
            Annotations.Remove(MainCursor);
        }
        if (Annotations.Contains(MainCursorTop))
        {
            Annotations.Remove(MainCursorTop);
            Annotations.Remove(MainCursorBottom);
        }
        // The "time" label is only hidden, not removed, so AddCursorValueAnnotations can show it
        // again.
        var annotationCount = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals("time"));
        if (Annotations.Contains(annotationCount))
            annotationCount.Visible = false;

        // The tracking lists keep their entries. A later UpdateMainCursor finds nothing in
        // Annotations by tag and creates new point and value objects.
        var pointAnnotations = Annotations
            .OfType<PointAnnotation>()
            .Where(a => a.Tag is string tag && tag.ToString().StartsWith(_cursorID))
            .ToList();

        foreach (var a in pointAnnotations)
        {
            if (Annotations.Contains(a))
                Annotations.Remove(a);
        }

        var cvAnnotations = Annotations
            .OfType<CursorValueAnnotation>()
            .Where(a => a.Tag is string tag && tag.ToString().StartsWith(_cursorID))
            .ToList();

        foreach (var a in cvAnnotations)
        {
            if (Annotations.Contains(a))
                Annotations.Remove(a);
        }

    }

    public Tuple<DateTime, DateTime> SelectedTimes
    {
        get
        {
            lock (SyncRoot)
            {
                // Without a visible range, both start and end are the cursor time.
                var start = RangeShown ? RangeBorders.Item1 : CursorTime;
                var end = RangeShown ? RangeBorders.Item2 : CursorTime;
                return Tuple.Create(start, end);
            }
        }
    }

    /// <summary>
    /// Only works if we're dealing with a linear axis
    /// </summary>
    public (double, double) GetTranslatedMinMax(DateTime oldDate, DateTime newDate)
    {
        // Shifts the visible window by the linear span between the two dates, clamping at the axis
        // limits.
        lock (SyncRoot)
        {
            var bkDate = (BKDateTimeAxisWpf)TimeAxis;

            var span = bkDate.GetLinearSpan(oldDate, newDate);

            var translatedMin = bkDate.GetTranslation(bkDate.ActualMinimum, span);
            // If the new minimum would pass the absolute minimum, the span is reduced so the
            // minimum lands exactly on that limit.
            if (translatedMin < bkDate.AbsoluteMinimum)
            {
                span = bkDate.GetLinearSpan(bkDate.ActualMinimum.ToDateTime(), bkDate.AbsoluteMinimum.ToDateTime());
                translatedMin = bkDate.GetTranslation(bkDate.ActualMinimum, span);
            }

            var translatedMax = bkDate.GetTranslation(bkDate.ActualMaximum, span);
            // Likewise for the maximum. Both ends are recomputed from the reduced span, so the
            // window keeps its width, but the new minimum is not checked again against the
            // absolute minimum.
            if (translatedMax > bkDate.AbsoluteMaximum)
            {
                span = bkDate.GetLinearSpan(bkDate.ActualMaximum.ToDateTime(), bkDate.AbsoluteMaximum.ToDateTime());
                translatedMin = bkDate.GetTranslation(bkDate.ActualMinimum, span);
                translatedMax = bkDate.GetTranslation(bkDate.ActualMaximum, span);
            }


            return (translatedMin, translatedMax);
        }
    }

    public (double, double) GetMinMaxCenteredAroundCursor()
    {
        lock (SyncRoot)
        {
            // Returns (0, 0) when the time axis is not the segmented date axis type.
            if (TimeAxis is not BKDateTimeAxisWpf point)
                return (0, 0);
            // Centers on the time label's X rather than on MainCursor.X.
            var current = CursorTimeAnnotation.TextPosition.X;
            var linearSpan = point.DoubleToLinearAxis(point.ActualMaximum) - point.DoubleToLinearAxis(point.ActualMinimum);

            // Keeps the current linear width and puts half of it on each side of the center.
            var translatedMin = point.GetTranslation(current, -linearSpan / 2f);
            var translatedMax = point.GetTranslation(current, linearSpan / 2f);
            return (translatedMin, translatedMax);
        }
    }

    public (double, double) GetMinMaxCenteredAround(DateTime time)
    {
        lock (SyncRoot)
        {
            if (TimeAxis is not BKDateTimeAxisWpf point)
                return (0, 0);
            // Same as GetMinMaxCenteredAroundCursor, but the center is the given time.
            var linearSpan = point.DoubleToLinearAxis(point.ActualMaximum) - point.DoubleToLinearAxis(point.ActualMinimum);

            var translatedMin = point.GetTranslation(time.ToDouble(), -linearSpan / 2f);
            var translatedMax = point.GetTranslation(time.ToDouble(), linearSpan / 2f);
            return (translatedMin, translatedMax);
        }
    }

    public override void AutoScaleTimeAxis()
    {
        lock (SyncRoot)
        {
            // Without a segmented axis that has segments, the base autoscale is used.
            if (TimeAxis is not BKDateTimeAxisWpf point || !point.AnySegments())
            {
                base.AutoScaleTimeAxis();
                return;

            }
            // Fits the axis exactly to the outer bounds of all segments.
            var (minX, maxX) = point.GetSegmentsMinMax();
            TimeAxis.Minimum = minX.ToDouble();
            TimeAxis.Maximum = maxX.ToDouble();

            InvalidatePlot(true);
        }

    }

    /// <summary>
    /// Pins labels whose tag contains "Evolution" to the bottom of the dB axis and keeps their X.
    /// Call after the dB axis rescales.
    /// </summary>
    public void RealignEvolutionPeaks()
    {
        var cursorTexts = Annotations.OfType<CursorTextAnnotation>().Where(a => a.Tag is string tag && tag.Contains("Evolution"));

        foreach (var annotation in cursorTexts)
        {
            annotation.TextPosition = new DataPoint(annotation.TextPosition.X, DBAxis.ActualMinimum);
        }
    }

    /*This expands the minimum and maximum time of the plot relative to the currently split up and broken segments.*/
    public override (DateTime, DateTime) GetExpandedMinMax(DateTime min, DateTime max, double expandedPercentage)
    {
        // Any other axis type falls back to the base calculation.
        if (TimeAxis is not BKDateTimeAxisWpf point)
            return base.GetExpandedMinMax(min, max, expandedPercentage);
        var linearSpan = point.DoubleToLinearAxis(max.ToDouble()) - point.DoubleToLinearAxis(min.ToDouble());

        // Widens each side by the given percentage of the linear span; for example, a span of 100
        // linear units and 10% adds 10 units on each side.
        var translatedMin = point.GetTranslation(min.ToDouble(), -linearSpan * expandedPercentage / 100);
        var translatedMax = point.GetTranslation(max.ToDouble(), linearSpan * expandedPercentage / 100);
        var minDT = translatedMin.ToDateTime();
        var maxDT = translatedMax.ToDateTime();

        // A maximum that converts to DateTime.MinValue is returned as DateTime.MaxValue.
        return (minDT, maxDT == DateTime.MinValue ? DateTime.MaxValue : maxDT);
    }

    /// <summary>Gets the right side margin: the distance between the right side of the plot area and the right side of the total drawn area.</summary>
    public double GetPlotAreaRightMargin()
    {
        lock (SyncRoot)
        {
            // Read under the lock because render updates both areas.
            return PlotAndAxisArea.Right - PlotArea.Right;
        }
    }

    protected override void RenderOverride(IRenderContext rc, double width, double height)
    {
        base.RenderOverride(rc, width, height);
        // Raised after the base has drawn, so subscribers see the final layout.
        PlotRendered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pans the datetime axis either left or right.</summary>
    public void ScrollDateTimeAxis(bool right)
    {
        lock (SyncRoot)
        {
            // Scrolling right pans by −30 and left by +30 screen units.
            if (right)
                TimeAxis.Pan(-30);
            else
                TimeAxis.Pan(30);
        }
    }
    protected override WeatherAxis CreateWeatherAxis(string unit, string key, int positionTier)
    {
        var weatherAxis = base.CreateWeatherAxis(unit, key, positionTier);
        // Every weather axis created for this plot has ScaleInches turned on.
        weatherAxis.ScaleInches = true;
        return weatherAxis;
    }

    public override void AddSeriesWindDirection(string identifier, BKTimeSpan periodTime, ParameterConfiguration config,
    bool hidden = false, int cpbIndex = -1, string bbParameterName = "", string slmSerial = "", string name = "", string axisKey = "")
    {
        // A null configuration is ignored without adding a series.
        if (config is null)
            return;

        lock (SyncRoot)
        {
            // Color and title come from the parameter configuration and the step size from the
            // period. UpdateMainCursor never shows readouts for this series type.
            var series = new BKWindDirectionSeriesWpf()
            {
                Tag = identifier,
                IsVisible = true,
                Color = BKColors.GetBandColor(config.Name, -1, -1, false).ToOxyColor(),
                FillArea = false,
                AddExtraPointForNaN = true,
                BarWidthSwitch = 3,
                StepSize = periodTime,
                Title = config.LocalName,
                YAxisKey = axisKey,
                CPBIndex = cpbIndex,
                BBParameterName = bbParameterName,
                SlmSerialNumber = slmSerial,
                Name = name
            }.ApplyParameterStyle(config.Weighting, BKColors.LineGraphStyles);

            Series.Add(series);

            // The series is added first and then hidden through HideSeries, so it stays available
            // to be shown later.
            if (hidden)
                HideSeries(identifier);
        }
    }

    /// <summary>
    /// Hides the "time" label and takes all per-series point and value annotations out of the plot,
    /// stashing them for AddCursorValueAnnotations. Calling it twice without an Add in between
    /// replaces the stash with the second call's empty result.
    /// </summary>
    public void RemoveCursorValueAnnotations()
    {

        AnnotationsToReadd.pointAnnotations = new();
        AnnotationsToReadd.cursorValues = new();
        var annotationCount = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals("time"));
        if (Annotations.Contains(annotationCount))
            annotationCount.Visible = false;
        var pointAnnotations = new List<PointAnnotation>();
        var annotationsToRemove = Annotations.OfType<PointAnnotation>().Where(a => a.Tag is string tag && tag.ToString().StartsWith(_cursorID)).ToList();
        foreach (var a in annotationsToRemove)
        {
            if (Annotations.Contains(a))
            {
                pointAnnotations.Add(a);
                Annotations.Remove(a);
            }
        }
        var cursorValues = new List<CursorValueAnnotation>();

        var cursorValAnnotationsToRemove = Annotations.OfType<CursorValueAnnotation>().Where(a => a.Tag is string tag && tag.ToString().StartsWith(_cursorID)).ToList();
        foreach (var a in cursorValAnnotationsToRemove)
        {
            if (Annotations.Contains(a))
            {
                cursorValues.Add(a);
                Annotations.Remove(a);
            }
        }
        // Replaces the stash initialized above with the annotations just removed.
        AnnotationsToReadd = (pointAnnotations, cursorValues);
    }

    public void AddCursorValueAnnotations()
    {
        // The "time" label is shown again only when neither range label is in the plot.
        if (!Annotations.OfType<CursorTextAnnotation>().Any(a => a.Tag is string tag && tag.Equals("StartTextAnnotation"))
            && !Annotations.OfType<CursorTextAnnotation>().Any(a => a.Tag is string tag && tag.Equals("EndTextAnnotation")))
        {
            var annotationCount = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string tag && tag.Equals("time"));
            if (Annotations.Contains(annotationCount))
                annotationCount.Visible = true;
        }

        var pointAnnotations = AnnotationsToReadd.pointAnnotations;
        foreach (var item in pointAnnotations)
        {
            // Only annotations not already present are re-added, so a cursor update between the
            // two calls causes no duplicates.
            if (!Annotations.Contains(item))
                Annotations.Add(item);
        }

        var cursorValues = AnnotationsToReadd.cursorValues;
        foreach (var item in cursorValues)
        {
            if (!Annotations.Contains(item))
                Annotations.Add(item);
        }
        // Empties the stash, so a second call does nothing.
        AnnotationsToReadd.pointAnnotations = new();
        AnnotationsToReadd.cursorValues = new();
    }

    public double PixelsPerDataPoint
    {
        get
        {
            // Visible pixel width over visible seconds gives pixels per second. For example, 1000
            // px × 1.0 over 500 s gives 2 px/s, and a 0.125 s step gives 0.25 px per data point.
            var distance = PlotArea.Width * TimeAxis.VisibleDataPercentage;
            var maximum = DateTimeAxis.ToDateTime(TimeAxis.ActualMaximum);
            var minimum = DateTimeAxis.ToDateTime(TimeAxis.ActualMinimum);
            var span = GetVisibleTimeSpan(minimum, maximum);

            var pointsPerPixel = distance / span.TotalSeconds;
            var cursorPoint = CursorPoint.Item1;
            // Uses the step size of the series under the cursor, or 1 s when no series holds the
            // cursor.
            var totalPeriodSeconds = cursorPoint == null ? 1 : cursorPoint.StepSize.TotalSeconds;

            return totalPeriodSeconds * pointsPerPixel;
        }
    }
}
