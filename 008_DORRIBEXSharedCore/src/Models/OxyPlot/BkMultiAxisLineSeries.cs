/*
 * Line series whose points each carry the key of the Y axis they are drawn against, plus a
 * rectangle annotation whose bottom and top can follow two different Y axes. Render rebuilds the
 * axis list from YAxesKeys, clips to the vertical span of the visible Y axes and passes the points
 * to RenderPoints. RenderPoints cuts them into contiguous runs with
 * ExtractNextContiguousLineSegment, can join runs with a broken-line style, decimates each run and
 * draws it. Transform maps each point through its own axis. The rectangle keeps its screen
 * rectangle from Render so hit tests use the last drawn position.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Annotations;
    using global::OxyPlot.Axes;
    using global::OxyPlot.Series;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Represents a series that is rendered as lines between points.
    /// </summary>
    public class BkMultiAxisLineSeries : BKLineSeries
    {
        /// <summary>
        /// Reused across segments and renders: each is cleared after use instead of being
        /// reallocated.
        /// </summary>
        private List<ScreenPoint>? _contiguousScreenPointsBuffer;
        private List<ScreenPoint>? _decimatorBuffer;

        /// <summary>
        /// Gets the points of this series.
        /// </summary>
        /// <value>The points.</value>
        public List<(string, DataPoint)>? Points = new List<(string, DataPoint)>();

        /// <summary>
        /// Keys resolved on every Render; a key with no matching axis resolves to the model's
        /// default Y axis.
        /// </summary>
        public List<string> YAxesKeys { get; set; } = new List<string>();
        private List<Axis> YAxes = new List<Axis>();

        /// <summary>
        /// Renders the specified render context.
        /// </summary>
        /// <param name="rc">The render context.</param>
        public override void Render(IRenderContext rc)
        {
            // The list is rebuilt before the empty-points check, so it always reflects the current
            // keys.
            YAxes.Clear();
            YAxes.AddRange(YAxesKeys.Select(key => this.PlotModel.GetAxisOrDefault(key, PlotModel.DefaultYAxis)));

            var actualPoints = Points;
            if (actualPoints == null || actualPoints.Count == 0)
            {
                return;
            }

            this.VerifyAxes();

            // Clipping spans the X axis horizontally and every visible Y axis vertically, so no
            // axis' line is cut off by another axis' range.
            var clippingRect = GetMultiAxisClippingRectangle();
            rc.SetClip(clippingRect);

            RenderPoints(rc, clippingRect, actualPoints);

            if (LabelFormatString != null)
            {
                RenderPointLabels(rc, clippingRect);
            }

            rc.ResetClip();
            // The legend is drawn after ResetClip, so it is not clipped to the axis area.
            if (LineLegendPosition != LineLegendPosition.None && !string.IsNullOrEmpty(Title))
                RenderLegendOnLine(rc, clippingRect);
        }

        /// <summary>
        /// Min and Max over nullable values give null on an empty sequence, so when no Y axis is
        /// visible the clip falls back to YAxis.
        /// </summary>
        private OxyRect GetMultiAxisClippingRectangle()
        {
            double minY = YAxes?.Where(a => a.IsAxisVisible).Min(axis => (double?)axis.ScreenMin.Y) ?? YAxis.ScreenMin.Y;
            double maxY = YAxes?.Where(a => a.IsAxisVisible).Max(axis => (double?)axis.ScreenMax.Y) ?? YAxis.ScreenMax.Y;
            return OxyRect.Create(XAxis.ScreenMin.X, minY, XAxis.ScreenMax.X, maxY);
        }

        protected void RenderPoints(IRenderContext rc,
            OxyRect clippingRect,
            IList<(string seriesKey, DataPoint point)> points)
        {
            ScreenPoint? previousContiguousLineSegmentEndPoint = null;
            // Broken lines are drawn only with a positive thickness and a visible style; broken
            // then collects pairs of points that bridge the gap between runs.
            bool isBrokenLine = this.BrokenLineThickness > 0 && (BrokenLineStyle != LineStyle.None);
            double[] brokenLineStyleArray = isBrokenLine ? LineStyleHelper.GetDashArray(this.BrokenLineStyle) : null;
            List<ScreenPoint>? broken = isBrokenLine ? new List<ScreenPoint>(2) : null;
            _contiguousScreenPointsBuffer ??= new List<ScreenPoint>(points.Count);

            int i = 0;
            double xmax = double.MaxValue;

            // With monotonic X, drawing starts at the cached window index for the X axis minimum
            // and stops shortly past its maximum; otherwise every point is scanned and xmax never
            // stops the loop.
            if (IsXMonotonic)
            {
                double xmin = XAxis.ActualMinimum;
                xmax = XAxis.ActualMaximum;
                WindowStartIndex = UpdateWindowStartIndex(points, p => p.point.X, xmin, WindowStartIndex);
                i = WindowStartIndex;
            }

            for (; i < points.Count;)
            {
                // The return value is false once no valid point remains or the scan has passed
                // xmax, which ends drawing.
                if (!ExtractNextContiguousLineSegment(points, ref i, ref previousContiguousLineSegmentEndPoint, xmax, broken, _contiguousScreenPointsBuffer))
                    return;

                if (isBrokenLine)
                {
                    if (broken.Count > 0)
                    {
                        var color = this.BrokenLineColor.IsAutomatic() ? this.ActualColor : this.BrokenLineColor;
                        rc.DrawClippedLineSegments(clippingRect, broken, color, BrokenLineThickness,
                            brokenLineStyleArray, LineJoin, false);
                        broken.Clear();
                    }
                }
                else
                {
                    // Without broken lines the end point is dropped, so
                    // ExtractNextContiguousLineSegment never adds to the broken list, which is
                    // null in that case.
                    previousContiguousLineSegmentEndPoint = null;
                }

                // When set, the Decimator reduces each run into its own buffer before drawing, so
                // the contiguous buffer keeps the full run until it is cleared.
                if (Decimator != null)
                {
                    if (_decimatorBuffer == null)
                        _decimatorBuffer = new List<ScreenPoint>(_contiguousScreenPointsBuffer.Count);
                    else
                        _decimatorBuffer.Clear();
                    Decimator(_contiguousScreenPointsBuffer, _decimatorBuffer);
                    RenderLineAndMarkers(rc, clippingRect, _decimatorBuffer);
                }
                else
                {
                    RenderLineAndMarkers(rc, clippingRect, _contiguousScreenPointsBuffer);
                }

                _contiguousScreenPointsBuffer.Clear();
            }
        }

        protected bool ExtractNextContiguousLineSegment(
            IList<(string key, DataPoint point)> points,
            ref int pointIdx,
            ref ScreenPoint? previousContiguousLineSegmentEndPoint,
            double xmax,
            List<ScreenPoint>? broken,
            List<ScreenPoint> contiguous)
        {
            (string, DataPoint) previousPoint = default;
            bool isPreviousPointValid = false;
            // Skips invalid points up to the first valid one; a point past xmax found first stops
            // everything.
            for (; pointIdx < points.Count; pointIdx++)
            {
                previousPoint = points[pointIdx];
                if (previousPoint.Item2.X > xmax)
                    return false;
                if (isPreviousPointValid = IsValidPoint(previousPoint.Item2))
                {
                    break;
                }
            }

            if (!isPreviousPointValid)
                return false;

            var previousScreenPoint = Transform(previousPoint);

            // Bridges the previous run's last screen point and this run's first one with a
            // broken-line segment.
            if (previousContiguousLineSegmentEndPoint != null)
            {
                broken.Add(previousContiguousLineSegmentEndPoint.Value);
                broken.Add(previousScreenPoint);
            }

            contiguous.Add(previousScreenPoint);

            // One point past xmax is kept so the line reaches the plot edge. Example: with xmax 10
            // and X values 8, 9, 11, 12, the run holds 8, 9 and 11 and stops at 12.
            int overMax = 0;

            for (pointIdx++; pointIdx < points.Count; pointIdx++)
            {
                var point = points[pointIdx];
                overMax += point.Item2.X > xmax ? 1 : 0;
                if (overMax > 1)
                {
                    break;
                }

                // An invalid point ends the run with pointIdx on it; the next call's skip loop
                // moves past it.
                if (!IsValidPoint(point.Item2))
                {
                    break;
                }

                previousScreenPoint = Transform(point);
                contiguous.Add(previousScreenPoint);
            }

            // The last point added becomes the start of the next broken-line bridge.
            previousContiguousLineSegmentEndPoint = previousScreenPoint;
            return true;
        }

        private ScreenPoint Transform((string key, DataPoint point) point)
        {
            // Each point looks up its axis by key with a linear search; unknown keys fall back to
            // the series' YAxis.
            var yaxis = YAxes?.FirstOrDefault(a => a.Key == point.key);
            return this.XAxis.Transform(point.point.X, point.point.Y, yaxis ?? YAxis);
        }
    }

    public class BkMultiAxisRectangle : RectangleAnnotation
    {
        public Axis? MaxYAxis { get; set; }
        public Axis? MinYAxis { get; set; }
        public bool ClipByYAxis { get; set; }
        public bool ClipByXAxis { get; set; }

        private OxyRect screenRectangle;

        public override void Render(IRenderContext rc)
        {
            //Eval min max for x
            double minX = !double.IsNaN(MinimumX) && !MinimumX.Equals(double.MinValue) ? MinimumX : XAxis.ActualMinimum;
            // A NaN or extreme bound takes the axis extent. Example: MinimumY NaN with MinYAxis
            // null gives YAxis.ActualMinimum.
            double maxX = !double.IsNaN(MaximumX) && !MaximumX.Equals(double.MaxValue) ? MaximumX : XAxis.ActualMaximum;

            //Eval min max for y
            double minY = !double.IsNaN(MinimumY) && !MinimumY.Equals(double.MinValue)
                ? MinimumY
                : MinYAxis?.ActualMinimum ?? YAxis.ActualMinimum;
            // The top bound comes from MaxYAxis and the bottom from MinYAxis, so the rectangle can
            // span two axes with different scales.
            double maxY = !double.IsNaN(MaximumY) && !MaximumY.Equals(double.MaxValue)
                ? MaximumY
                : MaxYAxis?.ActualMaximum ?? YAxis.ActualMaximum;

            //Eval xy points to screen based on respective axes
            double x0 = XAxis.Transform(minX);
            // Each Y bound is transformed by the axis it was read from, falling back to YAxis when
            // that axis is unset.
            double x1 = XAxis.Transform(maxX);
            double y0 = MinYAxis?.Transform(minY) ?? YAxis.Transform(minY);
            double y1 = MaxYAxis?.Transform(maxY) ?? YAxis.Transform(maxY);
            screenRectangle = new OxyRect(new ScreenPoint(x0, y0), new ScreenPoint(x1, y1));

            var clipping = GetClippingRectangle();

            rc.DrawClippedRectangle(clipping, screenRectangle, this.GetSelectableFillColor(this.Fill), GetSelectableColor(Stroke), this.StrokeThickness);

            if (!string.IsNullOrEmpty(this.Text))
            {
                var position = GetActualTextPosition(() => screenRectangle.Center);

                rc.DrawClippedText(
                    clipping,
                    position,
                    this.Text,
                    this.ActualTextColor,
                    this.ActualFont,
                    this.ActualFontSize,
                    this.ActualFontWeight,
                    this.TextRotation);
            }
        }

        private OxyRect GetClippingRectangle()
        {
            // The clip top follows MaxYAxis and the bottom follows MinYAxis when they are set;
            // otherwise ClipByYAxis chooses between YAxis' screen range and the plot area.
            double minY = MaxYAxis?.ScreenMin.Y ?? (ClipByYAxis ? YAxis.ScreenMin.Y : PlotModel.PlotArea.Top);
            double maxY = MinYAxis?.ScreenMax.Y ?? (ClipByYAxis ? YAxis.ScreenMax.Y : PlotModel.PlotArea.Bottom);
            return OxyRect.Create(
                ClipByXAxis ? XAxis.ScreenMin.X : PlotModel.PlotArea.Left,
                minY,
                ClipByXAxis ? XAxis.ScreenMax.X : PlotModel.PlotArea.Right,
                maxY);
        }

        protected override HitTestResult? HitTestOverride(HitTestArguments args)
        {
            // The hit test uses the rectangle from the most recent Render, so before the first
            // render it tests an empty rectangle.
            return screenRectangle.Contains(args.Point) ? new HitTestResult(this, args.Point) : null;
        }
    }
}
