/*
 * Builds and maintains an OxyPlot spectrum chart with a movable cursor and pointer and touch
 * handling on top of ResultSpectrumPlotModel. RecalculateSeriesDisplay rebuilds the visible series
 * from SeriesValues under SyncRoot, guided by the current format and the toggle properties, and
 * also draws deviation arrows. Mouse and touch presses select the view and start cursor tracking
 * through _trackMouse, which later moves clear. A double click or double tap on the dB axis
 * autoscales it. A touch held still for LongPressDelayMs arms a context-menu request that the
 * release raises, and the timer fields for this are guarded by _longPressTimerLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows.Input;
using DevExpress.Mvvm;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using BarSeries = OxyPlot.Series.BarSeries;
using LineSeries = OxyPlot.Series.LineSeries;
using ColumnItem = OxyPlot.Series.ColumnItem;
namespace DORRIBEX.Shared.WPF.Models
{
  public class BKResultSpectrumPlotModelOffice : ResultSpectrumPlotModel
  {
    /// <summary>
    /// True from a press in the plot area (not on the dB axis) until mouse up or touch completion;
    /// while true, moves reposition the cursor.
    /// </summary>
    private bool _trackMouse;
    /// <summary>
    /// Remembers whether the last pointer position was over the dB axis, so DBAxisEntered and
    /// DBAxisLeave fire only on transitions.
    /// </summary>
    private bool _dBAxisEntered;
    private bool _selected;
    /// <summary>
    /// Time of the previous tap on the dB axis; it starts at DateTime.MinValue, so the first tap
    /// can never count as the second of a pair.
    /// </summary>
    private DateTime _lastTouchOnDBAxis;
    private const int DoubleTouchMaxIntervalMs = 300;
    /// <summary>
    /// One-shot timer created for each touch. System.Timers.Timer raises Elapsed on a thread-pool
    /// thread, which is why replacing or cancelling it goes through _longPressTimerLock.
    /// </summary>
    private System.Timers.Timer _longPressTimer;
    private readonly object _longPressTimerLock = new();
    private const int LongPressDelayMs = 500;
    /// <summary>
    /// Set by the timer when it elapses while a touch is still down, and read at touch completion
    /// to decide whether to request the context menu.
    /// </summary>
    private bool _longPressActive;
    /// <summary>
    /// Position where the current touch began; moving more than 3.5 from it cancels the long press.
    /// </summary>
    private ScreenPoint _initialTouchPoint;
    private bool _touchInProgress;
    public event EventHandler<OxyMouseDownEventArgs> DBLabelPressed;
    public event EventHandler<CursorActionEventArgs> CursorAction;
    public event EventHandler<SelectedViewEventArgs> SelectedViewEvent;
    public event EventHandler<OxyMouseEventArgs> DBAxisEntered;
    public event EventHandler<OxyMouseEventArgs> DBAxisLeave;
    public IProjectService ProjectService { get; set; }
    /// <summary>
    /// Setting the current value again does nothing, so SelectedViewEvent fires only on a
    /// false-to-true change. Any change also toggles cursor visibility and forces a redraw.
    /// </summary>
    public bool Selected
    {
      get
      {
        return _selected;
      }
      set
      {
        if (value == Selected) return;
        _selected = value;
        SetCursorVisibility(Selected);
        InvalidatePlot(true);
        if (Selected) SelectedViewEvent?.Invoke(this, new SelectedViewEventArgs(SuppFunc));
      }
    }
    public bool LastScaleWasManual { get; set; } = false;
    public bool MinAxisToZero { get; set; } = false;
    public SuppFunc SuppFunc { get; set; }
    public event EventHandler<ScreenPoint> ContextMenuRequested;
    public event EventHandler ContextMenuRemoveRequested;
    public event EventHandler NotifyTouchStarted;
    /// <summary>
    /// Widens the left margin to 50 and registers the "Selected" and "Deviations" colours that
    /// GetColor looks up by series id. Label presses on the dB axis are forwarded with null event
    /// args.
    /// </summary>
    public BKResultSpectrumPlotModelOffice() : base()
    {
      DefaultFontSize = 12;
      PlotMargins = new OxyThickness(50, PlotMargins.Top, PlotMargins.Right, PlotMargins.Bottom);
      MaxBroadbandPins = 0;
      DBAxis.DBLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, null);
      DBAxis.IsZoomEnabled = true;
      DBAxis.Title = "";
      DBAxis.TitleFont = "SinewsSansUI-Regular";
      DBAxis.TitleColor = BKColors.AxisTextColor.ToOxyColor();
      DBAxis.FontSize = 12f;
      DBAxis.TitlePosition = 0.5f;
      DBAxis.Unit = "dB";
      DBAxis.HideMinMaxLabels();
      GraphColors.Add("Selected", new GraphColor(OxyColor.FromRgb(146, 185, 56), OxyColor.FromRgb(146, 185, 56), OxyColor.FromRgb(146, 185, 56), OxyColor.FromRgb(0, 0, 0)));
      GraphColors.Add("Deviations", new GraphColor(BKColors.SecondaryRed.ToOxyColor(), BKColors.SecondaryRed.ToOxyColor(), BKColors.SecondaryRed.ToOxyColor(), OxyColor.FromRgb(0, 0, 0)));
    }
    /// <summary>
    /// In Default format, or when black-and-white report colours are off, an empty or unknown id
    /// falls back to the first registered colour. Every other case draws in black.
    /// </summary>
    private GraphColor GetColor(string id)
    {
      if (_currentFormat == SpectrumFormats.Default || !BlackAndWhiteGraphColorsInReport)
        return string.IsNullOrEmpty(id) || !GraphColors.ContainsKey(id) ? GraphColors.First().Value : GraphColors[id];
      else return new GraphColor(OxyColors.Black, OxyColors.Black, OxyColors.Black, OxyColors.Black);
    }
    /// <summary>
    /// The three toggles are consulted only when the format is Default; report formats use the
    /// ShowXxxInReport flags instead.
    /// </summary>
    public bool ToggleShiftedRefCurve { get; set; } = true;
    public bool ToggleRefCurve { get; set; } = false;
    public bool ToggleDeviations { get; set; } = false;
    /// <summary>
    /// Rebuilds Series from scratch. The dashed curves are added first (shifted "Selected", then
    /// "RefCurve", then "Deviations"), next the offset block shifts them, and only after that are
    /// the plain line series appended, so that block never moves the line series.
    /// </summary>
    protected override void RecalculateSeriesDisplay()
    {
      lock (SyncRoot)
      {
        Series.Clear();
        if (SeriesValues.Count == 0)
          return;
        Partition partition = ProjectService.CurrentProject.CurrentPartition;
        if (partition == null)
          return;
        var seriesValue = SeriesValues.FirstOrDefault(s => (s.Key.Item2 == typeof(DORRIBEX.Shared.Core.Models.BKOxyPlot.DashedLineSeries) && s.Key.Item1 == "Selected"));
        if (seriesValue.Value.Item1 != null && ((ToggleShiftedRefCurve && _currentFormat == SpectrumFormats.Default) || ShowShiftedreferenceCurveInReport && _currentFormat != SpectrumFormats.Default))
          Series.Add(OverviewSpectrumPlotModelHelper.ToDottedSeries(seriesValue.Value.Item1, GetColor(seriesValue.Key.Item1).Dotted));
        seriesValue = SeriesValues.FirstOrDefault(s => (s.Key.Item2 == typeof(DORRIBEX.Shared.Core.Models.BKOxyPlot.DashedLineSeries) && s.Key.Item1 == "RefCurve"));
        if (seriesValue.Value.Item1 != null && ((ToggleRefCurve && _currentFormat == SpectrumFormats.Default) || ShowReferenceCurveInReport && _currentFormat != SpectrumFormats.Default))
          Series.Add(OverviewSpectrumPlotModelHelper.ToDottedSeries(seriesValue.Value.Item1, GetColor(seriesValue.Key.Item1).Dotted));
        seriesValue = SeriesValues.FirstOrDefault(s => (s.Key.Item2 == typeof(DORRIBEX.Shared.Core.Models.BKOxyPlot.DashedLineSeries) && s.Key.Item1 == "Deviations"));
        if (seriesValue.Value.Item1 != null)
        {
          if (ToggleDeviations && _currentFormat == SpectrumFormats.Default)
            Series.Add(OverviewSpectrumPlotModelHelper.ToDottedSeries(seriesValue.Value.Item1, GetColor(seriesValue.Key.Item1).Dotted));
          else if (_currentFormat == SpectrumFormats.percentage)
          {
            // In percentage format each deviation becomes a column height: negative values become
            // their magnitude, while positive and NaN values become zero, so [-2.5, 1.0, NaN]
            // gives [2.5, 0, 0]. The last column series is then recoloured.
            TryAddColumnSeries(seriesValue.Value.Item1.Select(a => (a > 0 || double.IsNaN(a)) ? 0 : Math.Abs(a)).ToList(), null, null, false);
            DORRIBEX.Shared.Core.Models.OxyPlot.BKColumnSeries seriesAmerow = Series.OfType<DORRIBEX.Shared.Core.Models.OxyPlot.BKColumnSeries>().Last();
            foreach (var a in seriesAmerow.Items)
              a.Color = BlackAndWhiteGraphColorsInReport ? OxyColors.Black : GetColor(seriesValue.Key.Item1).AreaLight;
          }
        }
        if ((_currentFormat == SpectrumFormats.standard || _currentFormat == SpectrumFormats.percentage) && Series.Count > 0)
        {
          foreach (OxyPlot.Series.Series ser in Series)
          {
            // The offset is recomputed for each series because the point loop below increments it.
            // For example, with BandwidthDelta 3 and IndexOf1000Hz 10 the offset is 13-10=3. With
            // BandwidthDelta 1 and IndexOf1000Hz 2 it is (4-2)*3+1=7. ExtendFrequencyRange
            // subtracts 4 from either.
            int missingFrequencies = partition.FrequencyRange.BandwidthDelta == 1 ? 4 : 13;
            int missingOffset = partition.FrequencyRange.IndexOf1000Hz < missingFrequencies ? missingFrequencies - partition.FrequencyRange.IndexOf1000Hz : 0;
            if (partition.FrequencyRange.BandwidthDelta == 1)
              missingOffset = missingOffset * 3 + 1;
            if (ExtendFrequencyRange)
              missingOffset -= 4;
            if (ser is LineSeries lineSer)
            {
              lineSer.LineStyle = LineStyle.Solid;
              for (int i = 0; i < lineSer.Points.Count; i++)
              {
                lineSer.Points[i] = new DataPoint(lineSer.Points[i].X + missingOffset, lineSer.Points[i].Y);
                // With BandwidthDelta 1 each later point moves 2 further than the one before, so
                // point i moves by offset+2i. Points sitting at X=i therefore land three units
                // apart.
                missingOffset += partition.FrequencyRange.BandwidthDelta == 1 ? 2 : 0;
              }
            }
            else if (ser is DORRIBEX.Shared.Core.Models.OxyPlot.BKColumnSeries bkColumnSer)
            {
              // Pads the columns at the front with zero-height items; category index -1 makes
              // OxyPlot place each item by its position in Items. A zero or negative offset adds
              // nothing.
              for (int i = 0; i < missingOffset; i++)
                bkColumnSer.Items.Insert(0, new ColumnItem(0, -1));
            }
          }
        }
        var seriesValues = SeriesValues.Where(s => (s.Key.Item2 == typeof(LineSeries)));
        foreach (var ser in seriesValues)
        {
          Series.Add(OverviewSpectrumPlotModelHelper.ToLineSeries(ser.Value.Item1, GetColor(ser.Key.Item1).line));
          if (_currentFormat == SpectrumFormats.percentage)
          {
            var bkLineSeries = Series.OfType<LineSeries>().Last();
            if (bkLineSeries != null)
            {
              bkLineSeries.MarkerType = MarkerType.Square;
              bkLineSeries.MarkerStroke = bkLineSeries.Color;
              bkLineSeries.MarkerStrokeThickness = 3;
            }
          }
          // -1 means no cursor position yet, so the cursor starts at the middle of the first line
          // series; 31 values give index 15.
          if (SelectedIndex == -1)
            SelectedIndex = ser.Value.Item1.Count / 2;
        }
        // Only arrow annotations are removed, so arrows from the previous rebuild never accumulate
        // and other annotations survive.
        var annsDev = Annotations.OfType<ArrowAnnotation>().ToList();
        foreach (var ann in annsDev)
          Annotations.Remove(ann);
        if (SeriesValues.Any(s => (s.Key.Item2 == typeof(DORRIBEX.Shared.Core.Models.BKOxyPlot.DashedLineSeries) && s.Key.Item1 == "Deviations")) && ToggleDeviations && ToggleShiftedRefCurve && _currentFormat == SpectrumFormats.Default)
        {
          // With one line series appended last, Series[Count-1] is that line. Count-3, or Count-4
          // when the reference curve is also shown, then lands on index 0, the shifted "Selected"
          // curve.
          var shiftedSeries = (LineSeries)Series[Series.Count - 1];
          var refSeries = (LineSeries)Series[Series.Count - (ToggleRefCurve ? 4 : 3)];

          for (int i = 0; i < shiftedSeries.Points.Count; i++)
          {
            // Arrows run from the curve at index 0 to the last series at each shared index where
            // neither value is NaN. For TestPlanPD tests they mark points where the last series
            // lies above; for all other tests, points where it lies below.
            if (partition.TestType != SuppTask.TestPlanPD && refSeries.Points.Count > i && !double.IsNaN(refSeries.Points[i].Y) && !double.IsNaN(shiftedSeries.Points[i].Y) && refSeries.Points[i].Y > shiftedSeries.Points[i].Y)
              Annotations.Add(new ArrowAnnotation()
              {
                EndPoint = shiftedSeries.Points[i],
                StartPoint = refSeries.Points[i],
                Color = BKColors.SecondaryRed.ToOxyColor(),
                HeadLength = 3,
                HeadWidth = 3
              });
            else if (partition.TestType == SuppTask.TestPlanPD && refSeries.Points.Count > i && !double.IsNaN(refSeries.Points[i].Y) && !double.IsNaN(shiftedSeries.Points[i].Y) && refSeries.Points[i].Y < shiftedSeries.Points[i].Y)
              Annotations.Add(new ArrowAnnotation()
              {
                EndPoint = shiftedSeries.Points[i],
                StartPoint = refSeries.Points[i],
                Color = BKColors.SecondaryRed.ToOxyColor(),
                HeadLength = 3,
                HeadWidth = 3
              });
          }
        }
        if (_currentFormat != SpectrumFormats.Default && Series.Count > 0)
        {
          if (_currentFormat == SpectrumFormats.bands)
          {
            // The bands axis spans from 10 points below to 5 points above the 1000 Hz index of the
            // last series; IndexOf1000Hz 12 gives endMark 2. The label switch handles only endMark
            // 0 to 3, and any other value adds no labels.
            int startMark = partition.FrequencyRange.IndexOf1000Hz + 5;
            int endMark = partition.FrequencyRange.IndexOf1000Hz - 10;
            BandsAxis.SetScale(((LineSeries)Series[Series.Count - 1]).Points[endMark].X, ((LineSeries)Series[Series.Count - 1]).Points[startMark].X);
            switch (endMark)
            {
              case 0:
                AddBandsLabels([null, "125", null, null, "250", null, null, "500", null, null, "1000", null, null, "2000", null, null]);
                break;
              case 1:
                AddBandsLabels([null, null, "125", null, null, "250", null, null, "500", null, null, "1000", null, null, "2000", null, null, "4000", null]);
                break;
              case 2:
                AddBandsLabels(["63", null, null, "125", null, null, "250", null, null, "500", null, null, "1000", null, null, "2000", null, null, "4000", null]);
                break;
              case 3:
                AddBandsLabels([null, "63", null, null, "125", null, null, "250", null, null, "500", null, null, "1000", null, null, "2000", null, null, "4000", null]);
                break;
            }
          }
          else
          {
            // Repeats the offset calculation for the last line series, which the earlier shift
            // loop never touched because line series are appended after it.
            int missingFrequencies = partition.FrequencyRange.BandwidthDelta == 1 ? 4 : 13;
            int missingOffset = partition.FrequencyRange.IndexOf1000Hz < missingFrequencies ? missingFrequencies - partition.FrequencyRange.IndexOf1000Hz : 0;
            if (partition.FrequencyRange.BandwidthDelta == 1)
              missingOffset = missingOffset * 3 + 1;
            if (ExtendFrequencyRange)
              missingOffset -= 4;
            for (int i = 0; i < ((LineSeries)Series[Series.Count - 1]).Points.Count; i++)
            {
              ((LineSeries)Series[Series.Count - 1]).Points[i] = new DataPoint(((LineSeries)Series[Series.Count - 1]).Points[i].X + missingOffset, ((LineSeries)Series[Series.Count - 1]).Points[i].Y);
              missingOffset += partition.FrequencyRange.BandwidthDelta == 1 ? 2 : 0;
            }
            // Keeps points up to 3 past the 1000 Hz index for BandwidthDelta 1, otherwise 7. With
            // IndexOf1000Hz 10 and delta 3, endingPoint is 17 and indices 0 to 17 remain.
            int endingPoint = partition.FrequencyRange.IndexOf1000Hz + (partition.FrequencyRange.BandwidthDelta == 1 ? 3 : 7);
            if (((LineSeries)Series[Series.Count - 1]).Points.Count > endingPoint + 1)
              ((LineSeries)Series[Series.Count - 1]).Points.RemoveRange(endingPoint + 1, ((LineSeries)Series[Series.Count - 1]).Points.Count - endingPoint - 1);
            // Drops the first four points to match the 4 taken off the offset; this needs at least
            // four points to remain after the trim.
            if (ExtendFrequencyRange)
              ((LineSeries)Series[Series.Count - 1]).Points.RemoveRange(0, 4);
          }
        }
        // All three cursor lines follow SelectedIndex, including one assigned above.
        MainCursor.X = SelectedIndex;
        MainCursorBottom.X = SelectedIndex;
        MainCursorTop.X = SelectedIndex;
      }
    }
    /// <summary>
    /// Resets LastScaleWasManual, applies one of two scaling routines chosen by MinAxisToZero, and
    /// re-syncs zoom and pan with NativeInteraction. The redraw happens after the lock is released.
    /// </summary>
    public override void AutoScaleDBAxis()
    {
      lock (SyncRoot)
      {
        LastScaleWasManual = false;
        if (MinAxisToZero)
          DBAxis.AutoScaleSpectras();
        else
          DBAxis.AutoScaleSpectrum();
        DBAxis.IsZoomEnabled = NativeInteraction;
        DBAxis.IsPanEnabled = NativeInteraction;
      }
      InvalidatePlot(true);
    }
    protected override void OnKeyDown(object sender, OxyKeyEventArgs e)
    {
      // Left and Right step one value; any other key re-applies the current index. With 20 values
      // at index 19, Right gives 20, which is clamped back to 19.
      int index = e.Key == OxyKey.Left ? SelectedIndex - 1 : e.Key == OxyKey.Right ? SelectedIndex + 1 : SelectedIndex;
      if (index < 0)
        index = 0;
      else
      {
        var seriesValue = SeriesValues.FirstOrDefault(s => (s.Key.Item2 == typeof(LineSeries)));
        if (seriesValue.Value.Item1 == null)
          return;
        if (index >= seriesValue.Value.Item1.Count)
          index = seriesValue.Value.Item1.Count - 1;
      }
      UpdateCursor(index);
    }
    /// <summary>
    /// Category is reset to -1 and CursorAction reports SuppFunc with the new index, all inside one
    /// BeginUpdates and EndUpdates pair. No range check happens here, so callers clamp beforehand.
    /// </summary>
    public void UpdateCursor(int index)
    {
      BeginUpdates();
      Category = -1;
      SelectedIndex = index;
      CursorAction?.Invoke(this, new(SuppFunc, SelectedIndex));
      EndUpdates();
    }
    /// <summary>
    /// A press on the dB axis only autoscales on a double click and leaves the event unhandled. A
    /// press anywhere else moves the cursor and starts tracking.
    /// </summary>
    public override void HandleMouseDown(object sender, OxyMouseDownEventArgs e)
    {
      base.HandleMouseDown(sender, e);
      if (!Selected)
        Selected = true;
      if (IsDBAxisHit(e.Position))
      {
        if (e.ClickCount > 1)
          AutoScaleDBAxis();
      }
      else
      {
        HandleMousePosition(e.Position);
        _trackMouse = true;
        e.Handled = true;
      }
    }
    public override void HandleMouseMove(object sender, OxyMouseEventArgs e)
    {
      // Tracks entry into and exit from the dB axis on every move, independent of whether cursor
      // tracking is active.
      var isDBAxisHit = IsDBAxisHit(e.Position);
      if (isDBAxisHit && !_dBAxisEntered)
      {
        DBAxisEntered?.Invoke(DBAxis, null);
        _dBAxisEntered = true;
      }
      else if (!isDBAxisHit && _dBAxisEntered)
      {
        DBAxisLeave?.Invoke(DBAxis, null);
        _dBAxisEntered = false;
      }
      if (_trackMouse)
        e.Handled = HandleMousePosition(e.Position);
      else
        e.Handled = true;
      DBAxis.IsZoomEnabled = NativeInteraction;
      DBAxis.IsPanEnabled = NativeInteraction;
    }
    public override void HandleMouseUp(object sender, OxyMouseEventArgs e)
    {
      _trackMouse = false;
      e.Handled = true;
    }
    public override void HandleTouchStarted(object sender, OxyTouchEventArgs e)
    {
      _touchInProgress = true;
      // Any open context menu is dismissed first. _touchInProgress is set before the timer starts,
      // so an elapsed timer can see this touch.
      ContextMenuRemoveRequested?.Invoke(this, null);
      base.HandleTouchStarted(sender, e);
      _initialTouchPoint = e.Position;

      if (!Selected)
        Selected = true;
      if (IsDBAxisHit(e.Position))
      {
        // Emulate double-click on DB axis
        if ((DateTime.UtcNow - _lastTouchOnDBAxis).TotalMilliseconds <= DoubleTouchMaxIntervalMs)
        {
          // A second tap within 300 ms of the first counts as a double tap. Resetting the time
          // makes a third quick tap start a new pair rather than autoscaling again.
          AutoScaleDBAxis();
          _lastTouchOnDBAxis = DateTime.MinValue; // reset to avoid triple-touch
        }
        else
        {
          _lastTouchOnDBAxis = DateTime.UtcNow;
        }
        e.Handled = true;
      }
      else
      {
        NotifyTouchStarted?.Invoke(this, null);
        HandleMousePosition(e.Position);
        _trackMouse = true;
        e.Handled = true;

        // Context menu only for touch
        CancelLongPressTimer();
        // Cancelling first leaves at most one pending timer. AutoReset false makes it fire once,
        // 500 ms after the touch began.
        _longPressTimer = new System.Timers.Timer(LongPressDelayMs);
        _longPressTimer.Elapsed += LongPressTimerElapsed;
        _longPressTimer.AutoReset = false;
        _longPressTimer.Start();
      }
    }
    public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
    {
      // Abort long press if finger moved
      if (_initialTouchPoint.DistanceTo(e.Position) > 3.5)
      {
        // Euclidean movement over 3.5 from the start point clears the long press, even if the
        // timer had already armed it.
        CancelLongPressTimer();
        _longPressActive = false;
      }

      var isDBAxisHit = IsDBAxisHit(e.Position);
      if (isDBAxisHit && !_dBAxisEntered)
      {
        DBAxisEntered?.Invoke(DBAxis, null);
        _dBAxisEntered = true;
      }
      else if (!isDBAxisHit && _dBAxisEntered)
      {
        DBAxisLeave?.Invoke(DBAxis, null);
        _dBAxisEntered = false;
      }
      e.Handled = _trackMouse ? HandleMousePosition(e.Position) : true;
      DBAxis.IsZoomEnabled = NativeInteraction;
      DBAxis.IsPanEnabled = NativeInteraction;
    }
    public override void HandleTouchCompleted(object sender, OxyTouchEventArgs e)
    {
      _touchInProgress = false;
      _initialTouchPoint = ScreenPoint.Undefined;

      // The menu is requested at the release position, and only when the timer armed it and no
      // movement cleared it.
      if (_longPressActive)
      {
        ContextMenuRequested?.Invoke(this, e.Position);
        _longPressActive = false;
      }

      CancelLongPressTimer();
      _trackMouse = false;
      e.Handled = true;
    }
    /// <summary>
    /// Unsubscribing before disposal stops further Elapsed calls. One already running is filtered
    /// by the reference check in LongPressTimerElapsed. The lock is re-entrant, so calling this
    /// from inside that handler's lock is allowed.
    /// </summary>
    private void CancelLongPressTimer()
    {
      lock (_longPressTimerLock)
      {
        if (_longPressTimer != null)
        {
          _longPressTimer.Elapsed -= LongPressTimerElapsed;
          _longPressTimer.Dispose();
          _longPressTimer = null;
        }
      }
    }
    /// <summary>
    /// Runs on a thread-pool thread. Only the timer still stored in _longPressTimer may arm the
    /// long press, and it cancels itself first so it fires once.
    /// </summary>
    private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
    {
      lock (_longPressTimerLock)
      {
        // A timer that was replaced or cancelled since it fired no longer belongs to the current
        // touch.
        if (!ReferenceEquals(sender, _longPressTimer))
          return;
        CancelLongPressTimer();
      }
      if (!_touchInProgress)
        return;
      _longPressActive = true;
    }
    protected bool HandleMousePosition(ScreenPoint position)
    {
      var seriesValue = SeriesValues.FirstOrDefault(s => (s.Key.Item2 == typeof(LineSeries)));
      if (seriesValue.Value.Item1 == null || seriesValue.Value.Item1.Count == 0 || position.X < PlotArea.Left || position.X > PlotArea.Right || IsDBAxisHit(position))
        return false;
      // The plot width is split evenly among the values, and the index is the nearest slot centre.
      // With a width of 400 and 20 values, itemWidth is 20, so x = Left+50 gives (50-10)/20 = 2.
      double itemWidth = PlotArea.Width / seriesValue.Value.Item1.Count;
      int index = (int)Math.Round((position.X - PlotArea.Left - (itemWidth / 2)) / itemWidth);
      UpdateCursor(index);
      return true;
    }
  }
}
