/*
 * Finds which data series covers a time position on the profile plot and labels the cursor with
 * the time and duration of the step under it. It also draws markers as two-point series on a
 * marker axis at the top of the plot, and keeps the marker axis, weather axes and level axes
 * stacked without overlap. Finally it manages the selection rectangle, its start and end border
 * lines, and hit tests on those lines. Series and Annotations are changed under SyncRoot.
 * _markerAxisStartPosition is computed by ScaleMarkers and then read by
 * UpdateVisibleAxesPositions, so marker scaling must run before the axes are repositioned.
 */
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using Serilog;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
// ReSharper disable AsyncVoidMethod

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Returns three series for a position: the one whose range holds it, the latest-ending
        /// series that ends before it (first item) and the earliest-starting series that starts
        /// after it (third item). Series without points are skipped. When several series hold the
        /// position, left picks the earliest first point and otherwise the latest last point.
        /// Example: A spans 10–20 and B spans 15–30; at position 17 with left false, B is chosen
        /// because 30 &gt; 20.
        /// </summary>
        protected (BKStepAreaSeries, BKStepAreaSeries, BKStepAreaSeries) GetSurroundingSeries(double position, bool left)
        {
            lock (SyncRoot)
            {
                BKStepAreaSeries nextSeries = null;

                BKStepAreaSeries series = null;
                BKStepAreaSeries previousSeries = null;

                foreach (var s in DataSeries.Where(s => s.Points.Count > 0))
                {
                    var seriesStart = StartOfStep(s, 0);
                    var seriesEnd = EndOfStep(s, s.Points.Count - 1);
                    // The 1e-11 tolerance lets a position that equals the series start despite
                    // floating-point rounding still count as inside.
                    if (position >= seriesStart - 0.00000000001 && position <= seriesEnd)
                    {
                        if (series != null)
                        {
                            if (left && s.Points.First().X < series.Points.First().X) series = s;
                            else if (!left && s.Points.Last().X > series.Points.Last().X) series = s;
                        }
                        else series = s;
                    }
                    else if (position > seriesEnd)
                    {
                        if (nextSeries == null || s.Points.Last().X > nextSeries.Points.Last().X) nextSeries = s;
                    }
                    else if (position < seriesStart)
                    {
                        if (previousSeries == null || s.Points.First().X < previousSeries.Points.First().X) previousSeries = s;
                    }
                }

                return (nextSeries, series, previousSeries);
            }
        }

        /// <summary>
        /// Anchors the cursor text at the cursor X and the bottom of its own Y axis, or of DBAxis
        /// if it has none, shifted by CursorTimeAnnotationOffset, before the text itself is filled
        /// in.
        /// </summary>
        public void UpdateTimeAnnotation()
        {
            // always update annotation (independent from time, so annotation visible when visible switched)
            var a = EnsureCursorTimeAnnotation();
            a.TextPosition = new DataPoint(MainCursor.X, a?.YAxis?.ActualMinimum ?? DBAxis.ActualMinimum);
            a.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
            UpdateTimeAnnotation(a);
        }

        /// <summary>
        /// Labels either the time-axis midpoint or the cursor position. With no series there, only
        /// the cursor's long time is shown. Otherwise the step runs from the last point at or
        /// before x to the next later point, and the label becomes the step's start time plus its
        /// duration.
        /// </summary>
        protected virtual void UpdateTimeAnnotation(CursorTextAnnotation cursorTime)
        {
            lock (SyncRoot)
            {
                var x = CursorTimeAnnotation.CenterCursorInWindow ? GetTimeAxisMidPoint() : MainCursor.X;

                var (nextSeries, series, previousSeries) = GetSurroundingSeries(x, false);

                if (series == null)
                {
                    cursorTime.Text = DateTimeAxis.ToDateTime(MainCursor.X).ToLongTimeString();
                    return;
                }

                // A default DataPoint is returned when nothing matches, so the comparisons with
                // default(DataPoint) below act as "not found" checks.
                var nearestLeftPoint = series.Points.LastOrDefault(p => p.X - 0.00000000001 <= x);

                // Requiring X greater than the left point's X skips points that share its X, so
                // the duration is never taken between duplicates.
                var nearestRightPoint = series.Points.FirstOrDefault(p => p.X > x && p.X > nearestLeftPoint.X);

                // The last step of a series has no later point, so its end is built from the first
                // data series' ElapsedTimeLastPoint. Example: left point at 12:00:00 plus 1 s
                // gives an end at 12:00:01. If x lies beyond that end, no right point is set and
                // only the plain long time is shown.
                if (!nearestLeftPoint.Equals(default(DataPoint)) && nearestRightPoint.Equals(default(DataPoint)) && DataSeries.FirstOrDefault() != null)
                {
                    var d = DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(nearestLeftPoint.X) + DataSeries.FirstOrDefault().ElapsedTimeLastPoint.TimeSpan);
                    if (x <= d) nearestRightPoint = new DataPoint(d, nearestLeftPoint.Y);
                }

                var y = nearestLeftPoint.Y;
                var axisMin = cursorTime?.YAxis?.ActualMinimum ?? DBAxis.ActualMinimum;
                var axisMax = cursorTime?.YAxis?.ActualMaximum ?? DBAxis.ActualMaximum;
                
                // Define the graph position of text
                cursorTime.GraphPosition = new DataPoint(x, y > axisMax ? axisMin : y < axisMin ? axisMin : y);

                if (!nearestRightPoint.Equals(default(DataPoint)) && !nearestLeftPoint.Equals(default(DataPoint)))
                {
                    var sec = (DateTimeAxis.ToDateTime(nearestRightPoint.X) - DateTimeAxis.ToDateTime(nearestLeftPoint.X)).TotalSeconds;
                    // A zero span between two different X values means the difference fell below
                    // the DateTime resolution. Using 0.001 makes the label read "1 ms" rather than
                    // "0 ms".
                    if (sec == 0 && nearestRightPoint.X != nearestLeftPoint.X) sec = 0.001;
                    var timePattern = CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;

                    var msecSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "fff";
                    // (int)(sec + 0.1) < 1 holds for spans under 0.9 s. For those, the culture's
                    // separator and "fff" are inserted after the seconds field, with the culture's
                    // own time separator in place of ':'. Example: "HH:mm:ss" becomes
                    // "HH:mm:ss.fff" where the decimal separator is '.'. ":ss" is listed before
                    // ":s" so the whole two-digit field is captured.
                    if ((int)(sec + 0.1) < 1) timePattern = Regex.Replace(timePattern, "(:ss|:s)".Replace(":", CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator), "$1" + msecSeparator);

                    // Adding 500 µs when the sub-millisecond part exceeds 500 makes the "fff"
                    // digits round to the nearest millisecond instead of truncating.
                    var h1 = DateTimeAxis.ToDateTime(nearestLeftPoint.X).Microsecond > 500
                        ? DateTimeAxis.ToDateTime(nearestLeftPoint.X).AddMicroseconds(500).ToString(timePattern)
                        : DateTimeAxis.ToDateTime(nearestLeftPoint.X).ToString(timePattern);

                    // Example: sec 0.25 yields "(250 ms)", sec 2.95 yields "(3 s)" via (int)3.05,
                    // and sec 0.95 yields "(1 s)" because the +0.1 pushes it over the 0.9 s
                    // boundary.
                    cursorTime.Text = h1 + " (" + ((int)(sec + 0.1) < 1 ? ((int)(sec * 1000 + 0.5)).ToString() + " m" : ((int)(sec + 0.1)).ToString() + " " ) + "s)";
                }
                else cursorTime.Text = DateTimeAxis.ToDateTime(nearestLeftPoint.X).ToLongTimeString();
            }
        }

        /// <summary>
        /// When true, ScaleMarkers sizes markers for a fixed 300-unit height instead of the live
        /// plot area.
        /// </summary>
        public bool Exporting { get; set; }

        /// <summary>
        /// Recomputes marker thickness and the marker axis start fraction. Thickness is 2 up to
        /// height 50, 4 up to 100 and 8 above, and spacing is 1 only above 100. Example: height 400
        /// with 3 types gives (400 − 24 + 2) / 400 = 0.945, so the marker band takes the top 5.5%.
        /// </summary>
        private void ScaleMarkers()
        {
            lock (SyncRoot)
            {
                // Work is skipped while the axis is hidden or the plot has no height. Height
                // changes of 10 or less are also ignored unless the type count or export mode
                // changed.
                if (MarkerAxis.IsAxisVisible && PlotArea.Height != 0 && (Math.Abs(PlotArea.Height - _oldPlotHeight) > 10 || _oldNoOfMarkerTypes != NoOfMarkerTypes || _oldExporting != Exporting))
                {
                    _oldExporting = Exporting;
                    _oldNoOfMarkerTypes = NoOfMarkerTypes;
                    _oldPlotHeight = PlotArea.Height;
                    var plotHeight = Exporting ? 300 : PlotArea.Height;
                    _markerThickness = 8;
                    _markerThickness = plotHeight <= 50 ? 2 : plotHeight <= 100 ? 4 : _markerThickness;
                    var spacing = plotHeight > 100 ? 1 : 0;
                    var res = (plotHeight - NoOfMarkerTypes * _markerThickness + (NoOfMarkerTypes - 1) * spacing) / plotHeight;
                    if (_markerAxisStartPosition != res)
                    {
                        _markerAxisStartPosition = res;
                        UpdateVisibleAxesPositions();
                        // Math.Max keeps the start at 0 or above when many marker types on a short
                        // plot would make res negative.
                        MarkerAxis.StartPosition = Math.Max(0, _markerAxisStartPosition + 0.001);
                        var series = Series.OfType<BKMarkerSeries>();
                        foreach (var s in series)
                            s.StrokeThickness = _markerThickness;
                    }
                }
            }
        }

        /// <summary>
        /// Setting the count makes the axis maximum count − 0.5, so integer rows 0 to count − 1 fit
        /// under the top with a half-unit margin. The getter is private and feeds ScaleMarkers.
        /// </summary>
        public int NoOfMarkerTypes
        {
            private get => _noOfMarkerTypes;
            set
            {
                _noOfMarkerTypes = value;
                MarkerAxis.Maximum = value - 0.5;
            }
        }

        /// <summary>
        /// Total and TotalMinusExclude markers are never drawn. The first drawn marker makes the
        /// marker axis visible and shifts the other axes down. Selection markers get a fully
        /// transparent colour. The "Marker: " + Id tag is what the lookup methods below match with
        /// Contains.
        /// </summary>
        public void AddMarker(Marker marker, int yValue)
        {
            if (marker == null || marker.MarkerType == BKMarkerType.Total || marker.MarkerType == BKMarkerType.TotalMinusExclude) return;
            lock (SyncRoot)
            {
                if (!MarkerAxis.IsAxisVisible)
                {
                    MarkerAxis.StartPosition = _markerAxisStartPosition + 0.001;
                    MarkerAxis.IsAxisVisible = true;
                    UpdateVisibleAxesPositions();
                }
                // Scaling runs before the series is built so that StrokeThickness below uses the
                // thickness for the current height.
                ScaleMarkers();
                var markerSeries = new BKMarkerSeries
                {
                    Color = marker.MarkerType == BKMarkerType.Selection
                        ? ColorHelper.ToOxyColor(Color.FromArgb(0, 0, 0, 0))
                        : ColorHelper.ToOxyColor(marker.MarkerBrush),
                    Tag = "Marker: " + marker.Id,
                    YAxisKey = MarkerAxis.Key,
                    XAxisKey = TimeAxis.Key,
                    DataFieldX = nameof(Tuple<DateTime, DateTime>.Item1),
                    DataFieldY = nameof(Tuple<DateTime, DateTime>.Item2),
                    ToolTip = marker.Name + (String.IsNullOrEmpty(marker.Description) ? "" : ". " + marker.Description),
                    StrokeThickness = _markerThickness
                };
                markerSeries.Points.Add(new DataPoint(marker.StartTime.ToDouble(), yValue));
                // Markers that are active or end at DateTime.MaxValue are drawn up to
                // ExclusionRunningEnd instead of their own end time.
                var end = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? ExclusionRunningEnd.ToDouble() : marker.EndTime.ToDouble();
                markerSeries.Points.Add(new DataPoint(end, yValue));
                Series.Add(markerSeries);
                markerSeries.SetAxes();
                AddExclusionMarkings(marker);
                InvalidatePlot(true);
            }
        }

        public void UpdateAxesPositions()
        {
            // The task is not awaited, so this returns at once and the axes are repositioned about
            // 500 ms later on a thread-pool thread, followed by a redraw.
            Task.Run(async () =>
            {
                await Task.Delay(500).ConfigureAwait(false);
                UpdateVisibleAxesPositions();
                InvalidatePlot(true);
            });
        }

        /// <summary>
        /// Weather axes fill the band just below the marker axis, from 0.21 under its start, or
        /// from 0 when no other left-side axis is visible. DB, vibration and logarithmic axes then
        /// end below them. Example: marker start 0.945 gives weather axes 0.735–0.944.
        /// </summary>
        private void UpdateVisibleAxesPositions()
        {
            var yAxesRight = Axes.OfType<WeatherAxis>().Where(a => a.IsAxisVisible);
            var otherYAxesRightVisible = Axes.Where(x => x.Position == AxisPosition.Left && x.IsAxisVisible && x is not WeatherAxis && x is not BKMarkerAxis).Any();
            foreach (var axis in yAxesRight)
            {
                var markerAxisStart = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
                axis.EndPosition = markerAxisStart - 0.001;
                axis.StartPosition = otherYAxesRightVisible ? markerAxisStart - 0.21 : 0;
            }

            if (otherYAxesRightVisible)
            {
                // The gap under the weather axes is 3.5 title heights as a fraction of plot
                // height, or a fixed 0.1 on small devices. With no visible weather axis, the DB
                // axis ends at the marker axis start, or at 1 if markers are hidden.
                var outerBorder = 3.5 * TitleArea.Height / PlotArea.Height;
                DBAxis.EndPosition = yAxesRight.Any() ? (_platformHelperService.IsSmallDevice() ? yAxesRight.First().StartPosition - 0.1 : yAxesRight.First().StartPosition - outerBorder) : MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
                VibrationAxis.EndPosition = DBAxis.EndPosition;
                LogarithmicYAxis.EndPosition = DBAxis.EndPosition;
            }
        }

        /// <summary>
        /// Only BKMarkerSeries are searched. The two points that AddMarker created are replaced by
        /// index, keeping the given row. No redraw is triggered here.
        /// </summary>
        public void UpdatePlaybackMarker(Marker marker, int yValue)
        {
            if (marker == null) return;
            lock (SyncRoot)
            {
                var markerSeries = Series.OfType<BKMarkerSeries>().FirstOrDefault(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
                if (markerSeries == null) return;
                markerSeries.Points[0] = new DataPoint(marker.StartTime.ToDouble(), yValue);
                var end = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? ExclusionRunningEnd.ToDouble() : marker.EndTime.ToDouble();
                markerSeries.Points[1] = new DataPoint(end, yValue);
                AddExclusionMarkings(marker);
            }
        }

        /// <summary>
        /// Same update as the playback variant, but it searches every LineSeries for a tag
        /// containing the marker id.
        /// </summary>
        public void UpdateMarker(Marker marker, int yValue)
        {
            if (marker == null) return;
            lock (SyncRoot)
            {
                var markerSeries = Series.OfType<LineSeries>().FirstOrDefault(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
                if (markerSeries == null) return;
                markerSeries.Points[0] = new DataPoint(marker.StartTime.ToDouble(), yValue);
                var end = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? ExclusionRunningEnd.ToDouble() : marker.EndTime.ToDouble();
                markerSeries.Points[1] = new DataPoint(end, yValue);
                AddExclusionMarkings(marker);
            }
        }

        public void RemovePlaybackMarker(Marker marker)
        {
            if (marker == null) return;
            lock (SyncRoot)
            {
                var markerSeries = Series.OfType<BKMarkerSeries>().FirstOrDefault(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
                if (markerSeries == null) return;
                Series.Remove(markerSeries);
            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Besides the marker series, removes the rectangle tagged "exclusionMarking" + Id. The
        /// redraw runs after the lock is released.
        /// </summary>
        public void RemoveMarker(Marker marker)
        {
            if (marker == null) return;
            lock (SyncRoot)
            {
                var markerSeries = Series.OfType<LineSeries>().FirstOrDefault(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
                if (markerSeries == null) return;
                Series.Remove(markerSeries);
                var rectAnnotation = Annotations.OfType<RectangleAnnotation>().FirstOrDefault(r => r.Tag is string str && str.Equals("exclusionMarking" + marker.Id.ToString()));
                if (rectAnnotation != null) Annotations.Remove(rectAnnotation);
            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Removes every LineSeries whose tag contains "Marker", which covers all series added by
        /// AddMarker. Exclusion rectangles stay, and no redraw is requested.
        /// </summary>
        public void ClearAllMarkers()
        {
            lock (SyncRoot)
            {
                var annotations = Series.OfType<LineSeries>().Where(s => s.Tag is string str && str.Contains("Marker")).ToList();
                foreach (var a in annotations)
                    Series.Remove(a);
            }
        }

        /// <summary>
        /// marker must be non-null, because its Id is read without a check.
        /// </summary>
        public bool ContainsMarker(Marker marker)
        {
            lock (SyncRoot)
                return Series.OfType<LineSeries>().Any(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
        }

        public bool ContainsPlaybackMarker(Marker marker)
        {
            lock (SyncRoot)
                return Series.OfType<BKMarkerSeries>().Any(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
        }

        /// <summary>
        /// An end of DateTime.MaxValue means the selection is still open, so it extends to
        /// ExclusionRunningEnd. Reversed bounds are swapped so that MinimumX never exceeds
        /// MaximumX. The rectangle is ensured before its bounds are set, and the border lines
        /// follow it.
        /// </summary>
        public virtual void SetSelectionRange(DateTime start, DateTime end, bool updateMarker = true)
        {
            var runningEnd = end.Equals(DateTime.MaxValue) ? ExclusionRunningEnd : end;
            if (runningEnd < start) (start, runningEnd) = (runningEnd, start);
            EnsureRectangleAnnotation();
            SelectionAnnotation.MinimumX = Axis.ToDouble(start);
            SelectionAnnotation.MaximumX = Axis.ToDouble(runningEnd);
            RealignBorders();
        }

        public void AddRangeBorders()
        {
            lock (SyncRoot)
            {
                if (!Annotations.Contains(StartLineAnnotation)) Annotations.Add(StartLineAnnotation);
                if (!Annotations.Contains(EndLineAnnotation)) Annotations.Add(EndLineAnnotation);
                RealignBorders();
            }
        }

        public void HideSelectionBorders()
        {
            lock (SyncRoot)
            {
                Annotations.Remove(StartLineAnnotation);
                Annotations.Remove(EndLineAnnotation);
            }
        }

        /// <summary>
        /// Moves the start and end lines onto the rectangle's current edges. It takes no lock, so
        /// callers hold SyncRoot where needed.
        /// </summary>
        protected void RealignBorders()
        {
            StartLineAnnotation.X = SelectionAnnotation.MinimumX;
            EndLineAnnotation.X = SelectionAnnotation.MaximumX;
        }

        /// <summary>
        /// Adds the selection rectangle only if it is missing, placing it first in the collection
        /// ahead of the existing annotations, which keep their order.
        /// </summary>
        protected void EnsureRectangleAnnotation()
        {
            lock (SyncRoot)
            {
                if (Annotations.Contains(SelectionAnnotation)) return;
                var bottomAnnotations = Annotations.ToList();
                Annotations.Clear();
                Annotations.Add(SelectionAnnotation);
                Annotations.AddRange(bottomAnnotations);
            }
        }

        public TimeSpan GetTimeSpan()
        {
            return TimeAxis.ActualMaximum.ToDateTime() - TimeAxis.ActualMinimum.ToDateTime();
        }

        public virtual void HideSelection()
        {
            lock (SyncRoot)
            {
                if (Annotations.Contains(SelectionAnnotation)) Annotations.Remove(SelectionAnnotation);
            }
        }

        /// <summary>
        /// Keeps the current visible width and moves the window so it ends at the absolute maximum.
        /// Example: a 10-minute view with maximum 12:00 becomes 11:50–12:00.
        /// </summary>
        public void PanToMax()
        {
            SetZoom(TimeAxis.GetAbsoluteMaximum().ToDateTime() - (TimeAxis.ActualMaximum.ToDateTime() - TimeAxis.ActualMinimum.ToDateTime()),
                TimeAxis.GetAbsoluteMaximum().ToDateTime());
        }

        /// <summary>
        /// Zooms to the full absolute range of the time axis.
        /// </summary>
        public void PanToMiddle()
        {
            SetZoom(TimeAxis.AbsoluteMinimum.ToDateTime(), TimeAxis.AbsoluteMaximum.ToDateTime());
        }

        /// <summary>
        /// Uses a hit tolerance of 10 and counts a hit only when the element returned is the start
        /// line itself. A null event gives false.
        /// </summary>
        public bool IsStartBorderHit(OxyTouchEventArgs e)
        {
            if (e == null) return false;
            lock (SyncRoot)
            {
                var args = new HitTestArguments(e.Position, 10);
                var ht = StartLineAnnotation.HitTest(args);
                if (ht?.Element == StartLineAnnotation)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsEndBorderHit(OxyTouchEventArgs e)
        {
            if (e == null) return false;
            lock (SyncRoot)
            {
                var args = new HitTestArguments(e.Position, 10);
                var ht = EndLineAnnotation.HitTest(args);
                if (ht?.Element == EndLineAnnotation)
                {
                    return true;
                }
                return false;
            }
        }

        public void SetStartBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                StartLineAnnotation.StrokeThickness = thickness;
            }
        }

        public void SetEndBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                EndLineAnnotation.StrokeThickness = thickness;
            }
        }

        public bool HasSelection()
        {
            lock (SyncRoot)
            {
                return Annotations.Contains(SelectionAnnotation);
            }
        }

        /// <summary>
        /// Moves only the marker's times and keeps each point's existing row. For Exclude markers,
        /// the shaded rectangle is moved with it.
        /// </summary>
        public void UpdateMarker(Marker marker, DateTime start, DateTime end)
        {
            if (marker == null) return;
            lock (SyncRoot)
            {
                var markerSeries = Series.OfType<LineSeries>().FirstOrDefault(s => s.Tag is string str && str.Contains(marker.Id.ToString()));
                if (markerSeries == null) return;
                markerSeries.Points[0] = new DataPoint(start.ToDouble(), markerSeries.Points[0].Y);
                markerSeries.Points[1] = new DataPoint(end.ToDouble(), markerSeries.Points[1].Y);
                UpdateExclusionMarkings(marker, start, end);
            }
        }

        /// <summary>
        /// Only Exclude markers have a rectangle, found by its "exclusionMarking" + Id tag. The
        /// inner lock is re-entered on the same thread when called from UpdateMarker.
        /// </summary>
        private void UpdateExclusionMarkings(Marker marker, DateTime start, DateTime end)
        {
            if (marker is {MarkerType: BKMarkerType.Exclude})
            {
                lock (SyncRoot)
                {
                    var rectAnnotation = Annotations.OfType<BKExcludeAreaAnnotation>().FirstOrDefault(r => r.Tag is string && r.Tag.ToString().Equals("exclusionMarking" + marker.Id.ToString()));
                    if (rectAnnotation == null) return;
                    rectAnnotation.MinimumX = start.ToDouble();
                    rectAnnotation.MaximumX = end.ToDouble();
                }
            }
        }
    }
}
