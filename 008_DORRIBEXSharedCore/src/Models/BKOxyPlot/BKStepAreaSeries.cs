/*
 * Draws a time-based series as a step outline when one step is wide enough on screen, and falls
 * back to the plain LineSeries drawing when it is not. Render works out how many pixels one
 * StepSize covers. Above BarWidthSwitch, it asks ToStepGraphScreenCoordinates to turn the visible
 * data points into corner points, then hands the remainder to RenderPoints.
 * ToStepGraphScreenCoordinates itself calls RenderPoints for each run that an invalid point ends,
 * so one render can draw several separate outlines. RenderPoints draws horizontal and vertical
 * segments apart when their stroke thickness or style differ, and otherwise as one polyline.
 */
namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using global::OxyPlot;
    using global::OxyPlot.Axes;
    using global::OxyPlot.Series;
    using DORRIBEX.Shared.Core.Helpers;

    public class BKStepAreaSeries : LineSeries
    {
        public BKStepAreaSeries()
        {
            // Horizontal and vertical strokes both start at one unit, so the thickness check in
            // RenderPoints only separates them once one of the two is changed.
            VerticalStrokeThickness = 1;
            this.StrokeThickness = 1;
            // Copies the inherited LineStyle value as it stands at construction; setting LineStyle
            // later does not change VerticalLineStyle.
            this.VerticalLineStyle = LineStyle;
        }

        /// <summary>
        /// Gets or sets the StepSize of this data.
        /// </summary>
        /// <value>
        /// The StepSize in ms.
        /// </value>
        public TimeSpan StepSize { get; set; }

        /// <summary>
        /// Gets or sets the elapsed time in ms for the last data point.
        /// </summary>
        /// <value>
        /// The elapsed time in ms.
        /// </value>
        public TimeSpan ElapsedTimeLastPoint { get; set; }

        /// <summary>
        /// Gets or sets the CPB index.
        /// </summary>
        public int CPBIndex { get; set; }

        /// <summary>
        /// Gets or sets the parameter name.
        /// </summary>
        public string BBParameterName { get; set; }

        /// <summary>
        /// Gets or sets the line style of the lines in the StepSize regions.
        /// </summary>
        public LineStyle VerticalLineStyle { get; set; }

        /// <summary>
        /// Gets or sets the thickness of the lines in the StepSize regions. This should be given in device independent units.
        /// </summary>
        /// <value>
        /// The thickness.
        /// </value>
        public double VerticalStrokeThickness { get; set; }

        /// <summary>
        /// Pixel width of one step at or below which Render switches to the plain line drawing.
        /// </summary>
        public const double DefaultBarWidthSwitch = 3;

        public double BarWidthSwitch { get; set; } = DefaultBarWidthSwitch;
        public bool FillArea { get; set; } = true;
        /// <summary>
        /// Passed as the aliased flag to every line draw in RenderPoints.
        /// </summary>
        public bool Aliasing { get; set; } = false;
        public DateTime NextSampleStartAfterLoadedData { get; set; }
        public DateTime NextSampleStartBeforeLoadedData { get; set; }

        /// <summary>
        /// When set, the first outline gets one extra leading point, one sample spacing before its
        /// first corner, so the first value's horizontal run is drawn too. The spacing is the X
        /// distance between the first two presented points.
        /// </summary>
        public bool AddExtraPointForNaN { get; set; }

        #region Overrides

        /// <summary>
        /// Returns null in every case, so the tracker gets no hit from this series; the axis check
        /// does not change the result.
        /// </summary>
        public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
        {
            if ((this.XAxis == null) || (this.YAxis == null)) 
                return null;

            return null;
        }
        public override void Render(IRenderContext rc)
        {
            // Drawing is skipped while the owning BKProfilePlotModel reports PlotActive as false;
            // other plot models always draw.
            var model = this.PlotModel as BKProfilePlotModel;
            if (model != null && !model.PlotActive)
                return;

            List<DataPoint> aps = this.ActualPoints;
            if (aps == null || aps.Count == 0)
            {
                return;
            }

            // Axes must be resolved before XAxis is read below and before any Transform call.
            this.EnsureAxes();

            // With a single point the width test is skipped and the step drawing always runs.
            if (ActualPoints.Count > 1)
            {
                DateTime max = global::OxyPlot.Axes.DateTimeAxis.ToDateTime(this.XAxis.ActualMaximum);
                DateTime min = global::OxyPlot.Axes.DateTimeAxis.ToDateTime(this.XAxis.ActualMinimum);

                // An empty visible range draws nothing; when totalTime is max - min, this also
                // keeps it from being zero in the division below.
                if (min == max)
                    return;
                else
                {

                    var plotWidth = this.PlotModel.PlotArea.Width;
                    // A BkDateTimeAxis scales the usable width by its VisibleDataPercentage, and a
                    // BKProfilePlotModel supplies the visible time span in place of max - min.
                    if (this.XAxis is BkDateTimeAxis aa)
                        plotWidth = this.PlotModel.PlotArea.Width * aa.VisibleDataPercentage;
                    TimeSpan totalTime = model == null ? max - min : model.GetVisibleTimeSpan(min, max);
                    // Example: 600 px of width over 300 s visible gives 2 px per second; a
                    // StepSize of 1 s then gives barWidth 2, at or below the default switch of 3,
                    // so the plain line is drawn.
                    double widthPerXSeconds = plotWidth / totalTime.TotalSeconds;
                    double barWidth = StepSize.TotalSeconds * widthPerXSeconds;

                    // if the size of a lower bar is less than the switch point (BarWidthSwitch constant)
                    // switch to a line solid style
                    if (barWidth <= BarWidthSwitch ||
                        (model != null && model.QuickRequest))
                    {
                        // The base LineSeries draws the points directly, with no step corners; a
                        // QuickRequest on the model takes this path at any width.
                        base.Render(rc);

                        return;
                    }
                }
            }

            // This rectangle is used only for the point labels; RenderPoints fetches its own.
            var clippingRect = this.GetClippingRect();
            // Runs ended by invalid points are drawn inside this call; only the last run comes
            // back here to be drawn.
            var (linePoints, markerPoints) = this.ToStepGraphScreenCoordinates(rc, this.ActualPoints);
            this.RenderPoints(rc, linePoints, markerPoints);

            if (this.LabelFormatString != null)
            {
                this.RenderPointLabels(rc, clippingRect);
            }
        }

        /// <summary>
        /// Renders the points as a series of lines.
        /// </summary>
        /// <param name="renderContext">The render context.</param>
        /// <param name="linePoints">The points related to the lines rendering.</param>
        /// <param name="markerPoints">The points related to the markers rendering.</param>
        private void RenderPoints(IRenderContext renderContext, IList<ScreenPoint> linePoints, IList<ScreenPoint> markerPoints)
        {
            // A NaN vertical thickness falls back to the horizontal StrokeThickness.
            var verticalThickness = double.IsNaN(this.VerticalStrokeThickness) ? (double)StrokeThickness : (double)this.VerticalStrokeThickness;
            var clippingRect = this.GetClippingRect();
            var color = this.GetSelectableColor(this.ActualColor);
            // Vertical segments take their dash pattern from VerticalLineStyle, while horizontal
            // ones use ActualDashArray.
            var dashArray = LineStyleHelper.GetDashArray(VerticalLineStyle);

            if (!string.IsNullOrEmpty(this.ToolTip))
            {
                renderContext.SetToolTip(this.ToolTip);
            }

            // Nothing is stroked when the thickness is zero or the style is None; markers are
            // still drawn below.
            if (StrokeThickness > 0 && this.ActualLineStyle != LineStyle.None)
            {
                // Separate lists are needed only when vertical and horizontal strokes differ. The
                // outline points alternate between horizontal run and vertical jump, so they can
                // be split by position.
                if (!verticalThickness.Equals(StrokeThickness) || VerticalLineStyle != this.ActualLineStyle)
                {
                    var horizLinePoints = new List<ScreenPoint>();
                    var vertLinePoints = new List<ScreenPoint>();

                    // An outline that opens with a vertical jump draws that jump first, then
                    // pairs from the next point on.
                    int offset = linePoints.Count > 1 && linePoints[0].X.Equals(linePoints[1].X) ? 1 : 0;
                    // Example: an outline starting (10,5),(10,7) opens with a jump, so that pair
                    // goes to the vertical list and horizontal pairing starts at the second point.
                    if (offset == 1)
                    {
                        vertLinePoints.Add(linePoints[0]);
                        vertLinePoints.Add(linePoints[1]);
                    }

                    // Example with offset 0: (0,5),(10,5),(10,7),(20,7),(20,3),(E,3) gives
                    // horizontal pairs 0-1 and 2-3 and vertical pairs 1-2 and 3-4. The loop stops
                    // once i + 2 reaches the count, leaving the last pair to the step below.
                    for (int i = offset; i + 2 < linePoints.Count; i += 2)
                    {
                        horizLinePoints.Add(linePoints[i]);
                        horizLinePoints.Add(linePoints[i + 1]);

                        vertLinePoints.Add(linePoints[i + 1]);
                        vertLinePoints.Add(linePoints[i + 2]);
                    }

                    // The final pair is the horizontal tail that extends the last value by
                    // ElapsedTimeLastPoint.
                    if (linePoints.Count > 1)
                    {
                        horizLinePoints.Add(linePoints[linePoints.Count - 2]);
                        horizLinePoints.Add(linePoints[linePoints.Count - 1]);
                    }
                    // DrawClippedLineSegments treats each consecutive pair of points as its own
                    // segment.
                    renderContext.DrawClippedLineSegments(clippingRect, horizLinePoints, color, this.StrokeThickness, this.ActualDashArray, this.LineJoin, Aliasing);
                    renderContext.DrawClippedLineSegments(clippingRect, vertLinePoints, color, verticalThickness, dashArray, this.LineJoin, Aliasing);
                }
                else
                {
                    
                    // Uniform strokes are drawn as one connected polyline through all corners.
                    renderContext.DrawClippedLine(
                    clippingRect, 
                    linePoints, 
                    0,
                    color,
                    this.StrokeThickness, 
                    this.ActualDashArray, 
                    this.LineJoin,
                    Aliasing);
                }
            }

            // Markers go at the points in markerPoints, which are the feet of the vertical jumps,
            // not the raw data points.
            if (this.MarkerType != MarkerType.None)
            {
                renderContext.DrawMarkers(
                    clippingRect,
                    markerPoints,
                    this.MarkerType,
                    this.MarkerOutline,
                    new[] { this.MarkerSize },
                    this.MarkerFill,
                    this.MarkerStroke,
                    this.MarkerStrokeThickness);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Transforms the data points in data coordinates to screen coordinates.
        /// </summary>
        /// <param name="rc">rc</param>
        /// <param name="dataPoints">dataPoints</param>
        private (List<ScreenPoint> linePoints, List<ScreenPoint> markerPoints) ToStepGraphScreenCoordinates(
            IRenderContext rc, 
            List<DataPoint> dataPoints)
        {
            List<ScreenPoint> ptsLines = new List<ScreenPoint>();
            List<ScreenPoint> ptsMarkers = new List<ScreenPoint>();

            // start holds the screen X where the current horizontal run began, and height holds
            // the Y value of the previous point; both stay NaN until set.
            double start = double.NaN;
            double height = double.NaN;

            if (dataPoints == null || !dataPoints.Any())
            {
                return (ptsLines, ptsMarkers);
            }

            // Only points whose X lies inside the x axis's actual range are kept, and IndexOf
            // recovers their positions so the run between them can be copied.
            DataPoint first = dataPoints.FirstOrDefault(p => p.X >= XAxis.ActualMinimum && p.X <= XAxis.ActualMaximum);
            DataPoint last = dataPoints.LastOrDefault(p => p.X >= XAxis.ActualMinimum && p.X <= XAxis.ActualMaximum);
            int indexFirst = dataPoints.IndexOf(first);
            int indexLast = dataPoints.IndexOf(last);

            List<DataPoint> presentedDataPoints = new List<DataPoint>();

            // When IndexOf reports no match, the full list is used as is.
            if (indexFirst == -1)
                presentedDataPoints = dataPoints;
            else
            {
                // The upper bound is inclusive, so the last visible point itself is copied
                // here.
                for (int i = indexFirst; i <= indexLast; i++)
                    presentedDataPoints.Add(dataPoints[i]);
            }
            // because step near None in view and loaded data. where is no preview loaded data.
            while (presentedDataPoints.Count > 0 && double.IsNaN(presentedDataPoints[0].Y)) 
            {
                // Leading points with a NaN Y are dropped so the outline starts at the first real
                // value.
                presentedDataPoints.RemoveAt(0);
            }
            // inside is true while the loop walks through a run of invalid points.
            bool inside = false;
            
            // Example in data units with AddExtraPointForNaN: (0,5),(10,7),(20,3) yields
            // (0,5),(10,5),(10,7),(20,7) in the loop and (20,3),(20+E,3) after it, where E is
            // ElapsedTimeLastPoint. Without the flag, (0,5) is absent, because the first value
            // only sets height.
            foreach (var dataPoint in presentedDataPoints)
            {
                // An invalid point ends the current outline: the previous level is carried on to
                // the gap's X, the outline is drawn at once, and the lists are emptied.
                if (!IsValidPoint(dataPoint))
                {
                    if (!inside && !double.IsNaN(height))
                    {
                        // This is reachable only for the first outline, before any start has been
                        // set.
                        if (!inside && double.IsNaN(start) && AddExtraPointForNaN && presentedDataPoints.Count > 1)
                        {
                            double dbX = presentedDataPoints[1].X - presentedDataPoints[0].X;
                            ScreenPoint spBefore = Transform(new DataPoint(dataPoint.X - dbX, height));
                            ptsLines.Add(spBefore);
                        }

                        // p1 sits at the gap's X at the previous point's level, closing the last
                        // horizontal run.
                        var p1 = Transform(dataPoint.X, height);

                        if (!double.IsNaN(start))
                        {
                            ptsLines.Add(new ScreenPoint(start, p1.Y));

                        }

                        if (!inside)
                        {
                            ptsLines.Add(p1);
                            ptsMarkers.Add(p1);
                        }
                    }

                    // Each finished outline is drawn here, since the lists are reused for the next
                    // run.
                    if (ptsLines.Count > 0)
                        RenderPoints(rc, ptsLines, ptsMarkers);
                    ptsLines.Clear();
                    ptsMarkers.Clear();

                    // Break the line by inserting a NaN position
                    start = double.NaN;
                    // Later invalid points in the same gap skip the block above and draw nothing.
                    // The next valid point then starts a new outline without linking back across
                    // the gap.
                    inside = true;
                }
                else if (double.IsNaN(height))
                {
                    // The first valid point only records its level; its corner comes from the next
                    // point.
                    height = dataPoint.Y;
                }
                else
                {
                    if (!inside && double.IsNaN(start) && AddExtraPointForNaN && presentedDataPoints.Count > 1)
                    {
                        double dbX = presentedDataPoints[1].X - presentedDataPoints[0].X;
                        ScreenPoint spBefore = Transform(new DataPoint(dataPoint.X - dbX, height));
                        ptsLines.Add(spBefore);
                    }

                    // p1 is the current X at the previous level: the end of the horizontal run and
                    // the foot of the vertical jump.
                    var p1 = Transform(dataPoint.X, height);

                    // Adds the top of the previous jump, at the previous run's start X and the
                    // previous level.
                    if (!double.IsNaN(start))
                    {
                        ptsLines.Add(new ScreenPoint(start, p1.Y));

                    }

                    // After a gap this point is skipped, so the new outline does not open with a
                    // jump from the old level.
                    if (!inside)
                    {
                        ptsLines.Add(p1);
                        ptsMarkers.Add(p1);
                    }

                    start = p1.X;
                    height = dataPoint.Y;
                    inside = false;
                }
            }

            // The tail adds the jump to the last point's own level, then extends that level by
            // ElapsedTimeLastPoint.
            var last1 = presentedDataPoints.LastOrDefault();

            var tempP = Transform(last1.X, last1.Y);
            ptsLines.Add(new ScreenPoint(tempP.X, tempP.Y));
            // The extension is added in DateTime terms and converted back, so its width follows
            // the time axis.
            tempP = Transform(Axis.ToDouble(global::OxyPlot.Axes.DateTimeAxis.ToDateTime(last1.X) + ElapsedTimeLastPoint), last1.Y);
            ptsLines.Add(new ScreenPoint(tempP.X, tempP.Y));
            return (ptsLines, ptsMarkers);
        }
        #endregion
    }
}
