using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Cursor adorner on the graph.
    /// </summary>
    public class CursorTextAnnotation : TextAnnotation
    {
        public double RoundingRadius { get; set; } = 2;
        public double TriangleSize { get; set; } = 6;
        public double TextWidth{ get; set; } = double.NaN;
        public bool Visible { get; set; } = true;

        /// <summary>
        /// Retrieve the date time associated with the cursor position in the adorner.
        /// </summary>
        public DateTime Position
        {
            get => TextPosition.X.ToDateTime();
        }

        /// <summary>
        /// The position on the graph, not the position where the adorner begins. 
        /// </summary>
        public DataPoint GraphPosition { get; set; }

        /// <summary>
        /// When true, the cursor annotation will be centered in the window when rendered.
        /// </summary>
        public bool CenterCursorInWindow { get; set; }

        /// <summary>
        /// Retrieve the location at which to render the text; when the cursor is hidden or has no text,
        /// an invalid (NaN) position is returned.
        /// </summary>
        protected DataPoint ActualTextPosition => Visible && !string.IsNullOrEmpty(Text) ?
            TextPosition :
            new DataPoint(double.NaN, double.NaN);

        /// <summary>
        /// Copy of base OxyPlot rendering method (v2.0) that dropped support for a rounding radius and (here)
        /// a target offset to extend lines to the target instead of annotation box.
        /// </summary>
        /// <param name="rc"></param>
        public override void Render(IRenderContext rc)
        {
            // A small tolerance keeps a cursor exactly on the plot edge from being dropped by
            // rounding.
            if (XAxis == null || Transform(TextPosition).X < PlotModel.PlotArea.Left - 0.010 || Transform(TextPosition).X > PlotModel.PlotArea.Right + 0.010)
                return;

            // Extend the clip boundary to allow an icon below the bottom plot area
            OxyRect graphClipRect = OxyRect.Create(
                PlotModel.PlotArea.Left,
                PlotModel.PlotArea.Top,
                PlotModel.PlotArea.Right,
                PlotModel.PlotArea.Bottom);
            // Inflating by 50 px lets the pointer and box draw outside the plot area.
            graphClipRect = graphClipRect.Inflate(new OxyThickness(50));

            ScreenPoint tp = Transform(GraphPosition);
            // Centered mode keeps the Y but moves X to the middle of the visible axis range; a
            // hidden cursor gets a NaN position.
            var pos = Transform(CenterCursorInWindow && Visible ? new DataPoint((XAxis.ActualMinimum + XAxis.ActualMaximum) / 2, ActualTextPosition.Y) : ActualTextPosition) + Offset;
            var size = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);

            // A fixed TextWidth keeps the box from resizing as the text changes; only the height
            // is measured.
            size = double.IsNaN(TextWidth) ? size : new OxySize(TextWidth, size.Height);

            rc.SetClip(graphClipRect);

            ActualBounds = GetTextBounds(
                pos,
                size,
                Padding,
                TextRotation,
                TextHorizontalAlignment,
                TextVerticalAlignment,
                TriangleSize);

            if (!double.IsNaN(ActualTextPosition.Y))
            {
                // The dotted line joins the graph point to the triangle tip: index 5 for Left, 3
                // for Right; Center draws none.
                if(TextHorizontalAlignment == HorizontalAlignment.Left)
                    rc.DrawLine(tp.X, tp.Y, ActualBounds[5].X, ActualBounds[5].Y, OxyPen.Create(Background, 1, LineStyle.Dot), false);
                else if (TextHorizontalAlignment == HorizontalAlignment.Right)
                    rc.DrawLine(tp.X, tp.Y, ActualBounds[3].X, ActualBounds[3].Y, OxyPen.Create(Background, 1, LineStyle.Dot), false);
            }

            
            if (RoundingRadius == 0)
            {
                rc.DrawPolygon(
                    ActualBounds,
                    Background,
                    Stroke, StrokeThickness);
            }
            else
            {
                // From OxyPlot 2.0 with runtime indexing instead of effectively inlined constants
                int bottomLeft = 0, bottomRight = TextHorizontalAlignment == HorizontalAlignment.Center ? 4 : 1, topRight = TextHorizontalAlignment == HorizontalAlignment.Left ? 2 : 5, topLeft = TextHorizontalAlignment == HorizontalAlignment.Left ? 3 : 6;

                // Corners are pulled in by the radius, and the gaps are then filled by side strips
                // and circles below.
                ActualBounds[bottomLeft] = ActualBounds[bottomLeft] + new ScreenVector(RoundingRadius, 0);
                ActualBounds[bottomRight] = ActualBounds[bottomRight] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[topRight] = ActualBounds[topRight] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[topLeft] = ActualBounds[topLeft] + new ScreenVector(RoundingRadius, 0);

                rc.DrawPolygon(
                    ActualBounds,
                    Background,
                    Stroke, StrokeThickness);

                // Top right corner section
                ScreenPoint[] pts = new ScreenPoint[4];
                // Side strip on the right edge, with circles at its ends to form the rounded
                // corners.
                pts[0] = new ScreenPoint(ActualBounds[bottomRight].X, ActualBounds[bottomRight].Y + RoundingRadius);
                pts[1] = new ScreenPoint(pts[0].X + RoundingRadius, pts[0].Y);
                pts[2] = new ScreenPoint(pts[1].X, ActualBounds[topRight].Y - RoundingRadius);
                pts[3] = new ScreenPoint(pts[0].X, pts[2].Y);

                rc.DrawPolygon(pts, Background, Stroke, StrokeThickness);
                rc.DrawCircle(pts[0], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(pts[3], RoundingRadius, Background, Stroke, StrokeThickness);

                // Left corner section
                pts = new ScreenPoint[4];
                // Side strip on the left edge, mirrored from the right one.
                pts[0] = new ScreenPoint(ActualBounds[bottomLeft].X - RoundingRadius, ActualBounds[bottomLeft].Y + RoundingRadius);
                pts[1] = new ScreenPoint(ActualBounds[bottomLeft].X, pts[0].Y);
                pts[2] = new ScreenPoint(pts[1].X, ActualBounds[topRight].Y - RoundingRadius);
                pts[3] = new ScreenPoint(pts[0].X, pts[2].Y);

                rc.DrawPolygon(pts, Background, Stroke, StrokeThickness);
                rc.DrawCircle(pts[1], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(pts[2], RoundingRadius, Background, Stroke, StrokeThickness);
            }

            rc.DrawMathText(
                pos, 
                Text, 
                GetSelectableFillColor(Visible ? ActualTextColor : OxyColors.Transparent),
                ActualFont, 
                ActualFontSize, 
                ActualFontWeight, 
                TextRotation, 
                TextHorizontalAlignment, 
                TextVerticalAlignment);

            // The clip was widened for this annotation only and must be reset before other
            // elements draw.
            rc.ResetClip();

        }

        /// <summary>
        /// Get a copy of the actual bounds of the cursor, plus modification to have it
        /// fit as close as possible to the tooltip's actual bounds.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; protected set; }

        /// <summary>
        /// Fixed from OxyPlot library to allow correct padding computation for vertically centered cursor annotation graphical elements
        /// </summary>
        /// <param name="position"></param>
        /// <param name="size"></param>
        /// <param name="padding"></param>
        /// <param name="rotation"></param>
        /// <param name="horizontalAlignment"></param>
        /// <param name="verticalAlignment"></param>
        public IList<ScreenPoint> GetTextBounds(ScreenPoint position, OxySize size, OxyThickness padding, double rotation,
            HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, double triangleSize)
        {
            double left, right;
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    left = -size.Width * 0.5;
                    right = -left;
                    break;
                case HorizontalAlignment.Right:
                    left = -size.Width;
                    right = 0;
                    break;
                default:
                    left = 0;
                    right = size.Width;
                    break;
            }

            double top, bottom;
            switch (verticalAlignment)
            {
                case VerticalAlignment.Middle:
                    top = -size.Height * 0.5;
                    bottom = -top;
                    break;
                case VerticalAlignment.Bottom:
                    top = -size.Height;
                    bottom = 0;
                    break;
                default:
                    top = 0;
                    bottom = size.Height;
                    break;
            }

            var dx = Math.Cos(rotation / 180 * Math.PI);
            var dy = Math.Sin(rotation / 180 * Math.PI);
            var alongX = new ScreenVector(dx, dy);
            var alongY = new ScreenVector(-dy, dx);
            // Other alignments fill no points, leaving all seven at the default (0,0).
            var pts = new ScreenPoint[7];
            if (horizontalAlignment == HorizontalAlignment.Center)
            {
                pts[0] = position + ((alongX * (left - padding.Left)) + (alongY * (top - padding.Top)));
                pts[4] = position + ((alongX * (right + padding.Right)) + (alongY * (top - padding.Top)));
                pts[5] = position + ((alongX * (right + padding.Right)) + (alongY * (bottom + padding.Bottom)));
                pts[6] = position + ((alongX * (left - padding.Left)) + (alongY * (bottom + padding.Bottom)));
                // The triangle sits centered on the top edge of the rectangle, pointing upwards.
                var leftmostX = (pts[0].X + pts[4].X) / 2;
                pts[1] = new(leftmostX - triangleSize, pts[0].Y);
                pts[2] = new(leftmostX, pts[0].Y - triangleSize);
                pts[3] = new(leftmostX + triangleSize, pts[0].Y);
            }

            if (horizontalAlignment == HorizontalAlignment.Left)
            {
                pts[0] = position + ((alongX * (left - padding.Left)) + (alongY * (top - padding.Top)));
                pts[1] = position + ((alongX * (right + padding.Right)) + (alongY * (top - padding.Top)));
                pts[2] = position + ((alongX * (right + padding.Right)) + (alongY * (bottom + padding.Bottom)));
                pts[3] = position + ((alongX * (left - padding.Left)) + (alongY * (bottom + padding.Bottom)));

                // The triangle sits centered on the left edge of the rectangle, pointing left.
                var centerY = (pts[0].Y + pts[3].Y) / 2;
                pts[4] = new ScreenPoint(pts[0].X, centerY + triangleSize);
                pts[5] = new ScreenPoint(pts[0].X - triangleSize, centerY);
                pts[6] = new ScreenPoint(pts[0].X, centerY - triangleSize);
            }
            if (horizontalAlignment == HorizontalAlignment.Right)
            {
                pts[0] = position + ((alongX * (left - padding.Left)) + (alongY * (top - padding.Top)));
                pts[1] = position + ((alongX * (right + padding.Right)) + (alongY * (top - padding.Top)));
                pts[5] = position + ((alongX * (right + padding.Right)) + (alongY * (bottom + padding.Bottom)));
                pts[6] = position + ((alongX * (left - padding.Left)) + (alongY * (bottom + padding.Bottom)));
                var centerY = (pts[1].Y + pts[5].Y) / 2;
                pts[2] = new ScreenPoint(pts[1].X, centerY - triangleSize);
                pts[3] = new ScreenPoint(pts[1].X + triangleSize, centerY);
                pts[4] = new ScreenPoint(pts[1].X, centerY + triangleSize);
            }

            return pts;
        }

        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            // Null until the first render, so nothing can hit before that.
            if (ActualBounds == null) return null;

            if (ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds))
                return new HitTestResult(this, args.Point);

            return null;
        }

        public OxyRect GetBoundingRect()
        {
            if (ActualBounds == null || ActualBounds.Count == 0)
                return new OxyRect(0, 0, 0, 0);

            double minX = double.MaxValue, minY = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue;

            foreach (var point in ActualBounds)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }
            // Bounds stay at the MaxValue/MinValue starts only if no point is seen, which the
            // count check already excludes.
            if (((maxX - minX) < 0) || ((maxY - minY) < 0))
                return new OxyRect(0, 0, 0, 0);

            return new OxyRect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Hack. To get around an Oxyplot textannotation loophole plus bug
        /// </summary>
        public void SetAxes()
        {
            // Same as in BKScatterSeries: exposes the protected EnsureAxes for binding outside a
            // render.
            EnsureAxes();
        }

    }
}
