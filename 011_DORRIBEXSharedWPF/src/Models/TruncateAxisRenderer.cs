/*
 * Draws an OxyPlot horizontal or vertical axis whose axis line can be split into separate pieces,
 * one per entry in DataSegments, instead of one line over the whole visible range.
 * RenderMajorItems replaces the base renderer's major pass. It collects gridline and tick points
 * for each major tick value in range, then draws labels at their own positions, then extra
 * gridlines and the axis line, and finally the collected gridlines and ticks. AddSegments builds
 * gridline point pairs, and the private GetRotatedAlignments picks label alignment from the label
 * angle and the side the axis sits on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;

namespace DORRIBEX.Shared.WPF.Models
{
    public class TruncateAxisRenderer : HorizontalAndVerticalAxisRenderer
    {
        /// <summary>
        /// Pieces of the axis line in data units, each drawn from axis.Transform(start) to
        /// axis.Transform(end), for example (0,10) and (20,30) leave a gap between 10 and 20. An
        /// empty list draws the whole range from ActualMinimum to ActualMaximum. The pieces are not
        /// clipped to the visible range.
        /// </summary>
        public List<(double start, double end)> DataSegments = new List<(double start, double end)>();

        public TruncateAxisRenderer(IRenderContext rc, PlotModel plot) : base(rc, plot) { }

        // Copied from basis class OxyPlot.Axes.HorizontalAndVerticalAxisRenderer but heavily adapted
        protected override void RenderMajorItems(Axis axis, double axisPosition, double titlePosition, bool drawAxisLine)
        {
            // Tolerance for the range and zero tests, for example a minor step of 0.2 gives
            // 0.0002, so a tick at 10.0001 on an axis ending at 10 is still drawn.
            var epsilon = axis.ActualMinorStep * 0.001;
            var min = axis.ActualMinimum;
            var max = axis.ActualMaximum;

            double left = this.Plot.PlotArea.Left;
            double right = this.Plot.PlotArea.Right;
            double top = this.Plot.PlotArea.Top;
            double bottom = this.Plot.PlotArea.Bottom;

            var isHorizontal = axis.IsHorizontal();
            var cropGridlines = axis.CropGridlines;

            double start, end;
            var majorLabelPoints = new List<ScreenPoint>();
            var majorTickPoints = new List<ScreenPoint>();

            // Fills start and end with the tick offsets from axisPosition for this tick style and
            // side, and labels are later placed past end.
            this.GetTickPositions(axis, axis.TickStyle, axis.MajorTickSize, axis.Position, out start, out end);

            var perpendicularAxis = axis.IsHorizontal() ? this.Plot.DefaultYAxis : this.Plot.DefaultXAxis;
            // When both this axis and the perpendicular default axis sit at the zero crossing,
            // tick values and labels at zero are skipped below.
            var positionAtZeroCrossing = axis.PositionAtZeroCrossing && perpendicularAxis.PositionAtZeroCrossing;

            // Stays null unless cropGridlines is set, and AddSegments reads it only in that case.
            List<Axis> perpendicularAxes = null;
            if (cropGridlines)
            {
                if(isHorizontal)
                    perpendicularAxes = this.Plot.Axes.Where(x => x.IsXyAxis() && x.IsVertical() && x.IsAxisVisible).ToList();
                else
                    perpendicularAxes = this.Plot.Axes.Where(x => x.IsXyAxis() && x.IsHorizontal() && x.IsAxisVisible).ToList();
            }

            foreach (var value in this.MajorTickValues)
            {
                if (value < min - epsilon || value > max + epsilon)
                {
                    continue;
                }

                if (positionAtZeroCrossing)
                {
                    if (Math.Abs(value) < epsilon)
                    {
                        continue;
                    }
                }

                // The screen position is passed through the base SnapTo once for each plot-area
                // edge along this axis's direction.
                var x = axis.Transform(value);
                if (isHorizontal)
                {
                    SnapTo(left, ref x);
                    SnapTo(right, ref x);
                }
                else
                {
                    SnapTo(top, ref x);
                    SnapTo(bottom, ref x);
                }

                // Gridline endpoints go into majorLabelPoints, and they are all drawn with
                // MajorPen at the end of the method.
                if (this.MajorPen != null)
                {
                    AddSegments(majorLabelPoints, perpendicularAxes, isHorizontal, cropGridlines, x, left, right, top, bottom);
                }

                // Each tick adds two points, the ends of one short segment, running from
                // axisPosition + start to axisPosition + end across the axis.
                if (axis.TickStyle != TickStyle.None && axis.MajorTickSize > 0)
                {
                    if (isHorizontal)
                    {
                        majorTickPoints.Add(new ScreenPoint(x, axisPosition + start));
                        majorTickPoints.Add(new ScreenPoint(x, axisPosition + end));
                    }
                    else
                    {
                        majorTickPoints.Add(new ScreenPoint(axisPosition + start, x));
                        majorTickPoints.Add(new ScreenPoint(axisPosition + end, x));
                    }
                }
            }

            // Labels use MajorLabelValues with the same range and zero filtering, so they can
            // differ from the tick values handled above.
            foreach (var label in MajorLabelValues)
            {
                if (label < min - epsilon || label > max + epsilon)
                    continue;

                if (positionAtZeroCrossing)
                {
                    if (Math.Abs(label) < epsilon)
                        continue;
                }

                var x = axis.Transform(label);
                if (isHorizontal)
                {
                    SnapTo(left, ref x);
                    SnapTo(right, ref x);
                }
                else
                {
                    SnapTo(top, ref x);
                    SnapTo(bottom, ref x);
                }

                // If axis.Position matches none of the cases, p stays at the origin and the
                // alignments stay Right and Middle.
                ScreenPoint p = default;
                var ha = HorizontalAlignment.Right;
                var va = VerticalAlignment.Middle;
                // The second argument to GetRotatedAlignments is the direction from the axis
                // toward its labels, where Left is -90, Right is 90, Top is 0 and Bottom is -180.
                switch (axis.Position)
                {
                    case AxisPosition.Left:
                        p = new ScreenPoint(axisPosition + end - axis.AxisTickToLabelDistance, x);
                        this.GetRotatedAlignments(
                            axis.Angle, 
                            -90, 
                            out ha, 
                            out va);
                        break;
                    case AxisPosition.Right:
                        p = new ScreenPoint(axisPosition + end + axis.AxisTickToLabelDistance, x);
                        this.GetRotatedAlignments(
                            axis.Angle, 
                            90, 
                            out ha, 
                            out va);
                        break;
                    case AxisPosition.Top:
                        p = new ScreenPoint(x, axisPosition + end - axis.AxisTickToLabelDistance);
                        this.GetRotatedAlignments(
                            axis.Angle,
                            0,
                            out ha, 
                            out va);
                        break;
                    case AxisPosition.Bottom:
                        p = new ScreenPoint(x, axisPosition + end + axis.AxisTickToLabelDistance);
                        this.GetRotatedAlignments(
                            axis.Angle, 
                            -180,
                            out ha, 
                            out va);
                        break;
                }

                var text = axis.FormatValue(label);
                this.RenderContext.DrawMathText(
                    p,
                    text,
                    axis.TextColor,
                    axis.Font,
                    axis.FontSize,
                    axis.FontWeight,
                    axis.Angle,
                    ha,
                    va);
            }

            // Extra gridlines are range-checked with the base IsWithin, not the epsilon test, and
            // are not snapped.
            if (axis.ExtraGridlines != null && this.ExtraPen != null)
            {
                var extraPoints = new List<ScreenPoint>();
                foreach (var value in axis.ExtraGridlines)
                {
                    if (!this.IsWithin(value, min, max))
                    {
                        continue;
                    }

                    var x = axis.Transform(value);

                    AddSegments(extraPoints, perpendicularAxes, isHorizontal, cropGridlines, x, left, right, top, bottom);
                }

                this.RenderContext.DrawLineSegments(extraPoints, this.ExtraPen, true);
            }

            if (drawAxisLine)
            {
                // Draw order matters, because extra gridlines and the axis line are drawn before
                // the major gridlines and ticks, which then paint over them.
                if(DataSegments.Count == 0)
                {
                    if (isHorizontal)
                        this.RenderContext.DrawLine(axis.Transform(min), axisPosition, axis.Transform(max), axisPosition, this.AxislinePen, true);
                    else
                        this.RenderContext.DrawLine(axisPosition, axis.Transform(min), axisPosition, axis.Transform(max), this.AxislinePen, true);
                }
                else
                {
                    foreach (var segment in DataSegments)
                    {
                        var x0 = axis.Transform(segment.start);
                        var x1 = axis.Transform(segment.end);
                        if (isHorizontal)
                            this.RenderContext.DrawLine(x0, axisPosition, x1, axisPosition, this.AxislinePen, true); // snap to avoid gaps between segments caused by rounding errors
                        else
                            this.RenderContext.DrawLine(axisPosition, x0, axisPosition, x1, this.AxislinePen, true); // snap to avoid gaps between segments caused by rounding errors
                    }
                }
            }

            if (this.MajorPen != null)
                this.RenderContext.DrawLineSegments(majorLabelPoints, this.MajorPen, true);

            if (this.MajorTickPen != null)
                this.RenderContext.DrawLineSegments(majorTickPoints, this.MajorTickPen, true);
        }

        /// <summary>
        /// Rotates default alignments by quadrant, relying on OxyPlot's alignment enums where
        /// negating swaps Left and Right or Top and Bottom and leaves Center and Middle alone. For
        /// example, at angle 90 with Right and Middle the result is Center and Top. Exactly 45, -45
        /// or -135 matches no branch and keeps the defaults.
        /// </summary>
        protected virtual void GetRotatedAlignments(
            double angle, HorizontalAlignment defaultHorizontalAlignment, VerticalAlignment defaultVerticalAlignment,
            out HorizontalAlignment ha, out VerticalAlignment va)
        {
            ha = defaultHorizontalAlignment;
            va = defaultVerticalAlignment;
            if (angle > -45 && angle < 45)
            {
                return;
            }

            // Near-upside-down text flips both alignments.
            if (angle > 135 || angle < -135)
            {
                ha = (HorizontalAlignment)(-(int)defaultHorizontalAlignment);
                va = (VerticalAlignment)(-(int)defaultVerticalAlignment);
                return;
            }

            if (angle > 45)
            {
                ha = (HorizontalAlignment)(int)defaultVerticalAlignment;
                va = (VerticalAlignment)(-(int)defaultHorizontalAlignment);
                return;
            }

            if (angle < -45)
            {
                ha = (HorizontalAlignment)(-(int)defaultVerticalAlignment);
                va = (VerticalAlignment)(int)defaultHorizontalAlignment;
            }
        }
        
        // adapted from OxyPlot original source
        private void AddSegments(List<ScreenPoint> segments, List<Axis> perpAxes, bool isHorizontal, bool cropGridlines,
                                double transformedValue, double plotAreaLeft, double plotAreaRight, double plotAreaTop, double plotAreaBottom)
        {
            // Appends one pair of points per gridline piece. Without cropping the pair spans the
            // full plot area, and with cropping there is one pair per visible perpendicular axis,
            // spanning that axis's ActualMinimum to ActualMaximum.
            if (isHorizontal)
            {
                if (!cropGridlines)
                {
                    segments.Add(new ScreenPoint(transformedValue, plotAreaTop));
                    segments.Add(new ScreenPoint(transformedValue, plotAreaBottom));
                }
                else
                {
                    foreach (var ax in perpAxes)
                    {
                        segments.Add(new ScreenPoint(transformedValue, ax.Transform(ax.ActualMinimum)));
                        segments.Add(new ScreenPoint(transformedValue, ax.Transform(ax.ActualMaximum)));
                    }
                }
            }
            else
            {
                if (!cropGridlines)
                {
                    segments.Add(new ScreenPoint(plotAreaLeft, transformedValue));
                    segments.Add(new ScreenPoint(plotAreaRight, transformedValue));
                }
                else
                {
                    foreach (var ax in perpAxes)
                    {
                        segments.Add(new ScreenPoint(ax.Transform(ax.ActualMinimum), transformedValue));
                        segments.Add(new ScreenPoint(ax.Transform(ax.ActualMaximum), transformedValue));
                    }
                }
            }
        }

        /// <summary>
        /// Derives label alignment from the label angle (boxAngle) and the axis side angle
        /// (axisAngle). For a left axis (axisAngle -90, modAngle 90) and a label angle of 0, 0 lies
        /// in [-90, 90), which gives Left, and the negative axisAngle turns that into Right. The
        /// result is text right-aligned against the axis.
        /// </summary>
        private void GetRotatedAlignments(
            double boxAngle, double axisAngle,
            out HorizontalAlignment ha, out VerticalAlignment va)
        {
            // The opposite direction of axisAngle, for example -90 gives 90, 0 gives -180, and
            // -180 gives 0.
            var modAngle = ((axisAngle + 360) % 360) - 180;
            ha = (boxAngle >= Math.Min(axisAngle, modAngle)) && (boxAngle < Math.Max(axisAngle, modAngle)) ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // Multiplying by -1 swaps Left and Right.
            if(axisAngle < 0)
                ha = (HorizontalAlignment)((int)ha * -1);
            
            va = VerticalAlignment.Middle;

            // Fix text overlaps
            if (Math.Abs(boxAngle - modAngle) < 10 || Math.Abs(boxAngle - axisAngle) < 10)
                ha = HorizontalAlignment.Center;
            // Within 10 degrees of either direction the label is centred and aligned to the axis
            // side. For example, a bottom axis with angle 0 gives Center and Top, and a left axis
            // with angle 85 gives Center and Top.
            if (Math.Abs(boxAngle - axisAngle) < 10)
                va = VerticalAlignment.Bottom;
            if(Math.Abs(boxAngle - modAngle) < 10)
                va = VerticalAlignment.Top;
        }
    }
}
