/*
 * Draws a text callout: a padded box with a triangular pointer and optionally rounded corners,
 * plus a dotted leader line from GraphPosition to the pointer tip. Render builds the box outline
 * with GetTextBounds and stores it in ActualBounds. HitTestOverride later tests pointer positions
 * against those stored points, so hit testing reflects the last render that got past the
 * visibility check. A hidden annotation or empty text resolves to a NaN position through
 * ActualTextPosition, and the text is drawn transparent while Visible is false.
 */
namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using DORRIBEX.Shared.Core.Helpers;
    using global::OxyPlot;
    using global::OxyPlot.Annotations;

    public class CursorTextAnnotation : TextAnnotation
    {
        public void SetAxes()
        {
            EnsureAxes();
        }

        /// <summary>
        /// A RoundingRadius of 0 draws the plain polygon, and any other value rounds the box
        /// corners. TriangleSize is the pointer's half-width and its length, in pixels.
        /// </summary>
        public double RoundingRadius   { get; set; } = 2;
        public double TriangleSize   { get; set; } = 6;

        /// <summary>
        /// When set, it replaces the measured text width in the box layout; the text itself is not
        /// scaled.
        /// </summary>
        public double TextWidth { get; set; } = double.NaN;       

        /// <summary>
        /// Holds the seven outline points from the last render in GetTextBounds order, narrowed by
        /// RoundingRadius when rounding is on.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; private set; }

        public DateTime Position
        {
            get  => AxisHelpers.ToDateTime(TextPosition.X);
        }

        public DataPoint GraphPosition { get; set; }

        public bool Visible { get; set; } = true;

        public bool CenterCursorInWindow { get; set; }      

       private DataPoint ActualTextPosition
        {
            get
            {
                // Gives NaN coordinates when hidden or when Text is null or empty, and otherwise
                // gives TextPosition.
                return Visible ? (string.IsNullOrEmpty(Text) ? new DataPoint(double.NaN, double.NaN) : TextPosition) : new DataPoint(double.NaN, double.NaN);
            }
        }

        public override void Render(IRenderContext rc)
        {
            // Never draw a cursor that is outside of the visible time window. Starting scroll-back can shift
            // the visible window while an older/stale cursor point (hidden/hovered) remains outside
            // [Minimum, Maximum]. Drawing it would appear as a red point at the edge of the plot.
            const double edgePaddingPx = 10.0;

            // The test uses TextPosition rather than ActualTextPosition, so hidden cursors are
            // bounded too. The left edge has no padding, while the right allows 10 px.
            var textPositionScreenX = Transform(TextPosition).X;
            var plotAreaLeft = PlotModel.PlotArea.Left;
            var plotAreaRight = PlotModel.PlotArea.Right;
            if (textPositionScreenX < plotAreaLeft || textPositionScreenX > plotAreaRight + edgePaddingPx)
            {
                return;
            }

            var clipping = GetClippingRect();
            // Clipping is widened by 50 px on every side so the box and pointer can reach past the
            // plot area.
            clipping = clipping.Inflate(new OxyThickness(50));
            var gP = Transform(GraphPosition);
            // With CenterCursorInWindow, the box goes to the middle of the x axis's visible range
            // at the cursor's Y; otherwise it goes to the cursor position. Either way it is then
            // shifted by Offset.
            var p = Transform(CenterCursorInWindow && Visible
                    ? new DataPoint((XAxis.ActualMinimum + XAxis.ActualMaximum) / 2, ActualTextPosition.Y)
                    : ActualTextPosition) + Offset;
            var size = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
            // A set TextWidth overrides only the width; the measured height is kept.
            size = double.IsNaN(TextWidth) ? size : new OxySize(TextWidth, size.Height); 

            // Only place this statement pairs with the ResetClip call at the end, no early-return statement should be added in-between!
            rc.SetClip(clipping);

            // The bounds are recomputed on every render that gets this far, so an early return
            // above leaves the old bounds for hit testing.
            ActualBounds = GetTextBounds(p, size, Padding, TextRotation, TextHorizontalAlignment, TextVerticalAlignment, TriangleSize);
            // The leader runs from the graph point to the pointer tip: index 5 for left-aligned
            // boxes and index 3 for right-aligned ones. Centered boxes get no leader, and the
            // leader is dotted, 1 px, in the Background colour.
            if (!double.IsNaN(ActualTextPosition.Y))
            {
                if (TextHorizontalAlignment == HorizontalAlignment.Left)
                    rc.DrawLine(gP.X, gP.Y, ActualBounds[5].X, ActualBounds[5].Y, OxyPen.Create(Background, 1, LineStyle.Dot));
                else if (TextHorizontalAlignment == HorizontalAlignment.Right)
                    rc.DrawLine(gP.X, gP.Y, ActualBounds[3].X, ActualBounds[3].Y, OxyPen.Create(Background, 1, LineStyle.Dot));
            }

            ScreenPoint[] cornerPoints = new ScreenPoint[4];
            if (RoundingRadius == 0)
            {
                rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);
            }
            else
            {
                // Despite their names, in every alignment these indices pick the box's top-left,
                // top-right, bottom-right and bottom-left corners, unrotated.
                int upperLeftIndex = 0;
                int bottomLeftIndex = (TextHorizontalAlignment == HorizontalAlignment.Center) ? 4 : 1;
                int bottomRightIndex = (TextHorizontalAlignment == HorizontalAlignment.Left) ? 2 : 5;
                int upperRightIndex = (TextHorizontalAlignment == HorizontalAlignment.Left) ? 3 : 6;

                // Each corner moves RoundingRadius horizontally toward the box's middle. This
                // edits ActualBounds itself, so hit testing uses the narrowed outline.
                ActualBounds[upperLeftIndex] += new ScreenVector(RoundingRadius, 0);
                ActualBounds[bottomLeftIndex] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[bottomRightIndex] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[upperRightIndex] += new ScreenVector(RoundingRadius, 0);

                rc.DrawPolygon(this.ActualBounds, this.Background, this.Stroke, this.StrokeThickness);

                // Fills a strip RoundingRadius wide to the right of the narrowed right edge, from
                // RoundingRadius below the top to RoundingRadius above the bottom. Circles on that
                // edge then form the right-hand rounded corners.
                cornerPoints[0] = new ScreenPoint(ActualBounds[bottomLeftIndex].X, ActualBounds[bottomLeftIndex].Y + RoundingRadius);
                cornerPoints[1] = new ScreenPoint(cornerPoints[0].X + RoundingRadius, cornerPoints[0].Y);
                cornerPoints[2] = new ScreenPoint(cornerPoints[1].X, ActualBounds[bottomRightIndex].Y - RoundingRadius);
                cornerPoints[3] = new ScreenPoint(cornerPoints[0].X, cornerPoints[2].Y);

                rc.DrawPolygon(cornerPoints, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(cornerPoints[0], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(cornerPoints[3], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);

                cornerPoints = new ScreenPoint[4];
                // Does the same for the left side: the strip spans from RoundingRadius left of the
                // narrowed left edge up to that edge, with the circles centred on the edge.
                cornerPoints[0] = new ScreenPoint(ActualBounds[upperLeftIndex].X - RoundingRadius, ActualBounds[upperLeftIndex].Y + RoundingRadius);
                cornerPoints[1] = new ScreenPoint(ActualBounds[upperLeftIndex].X, cornerPoints[0].Y);
                cornerPoints[2] = new ScreenPoint(cornerPoints[1].X, ActualBounds[bottomRightIndex].Y - RoundingRadius);
                cornerPoints[3] = new ScreenPoint(cornerPoints[0].X, cornerPoints[2].Y);
                rc.DrawPolygon(cornerPoints, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(cornerPoints[1], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(cornerPoints[2], RoundingRadius, this.Background,this. Stroke, this.StrokeThickness);
            }

            // The text uses the same anchor and alignment as the box layout, so it lands inside
            // the padded outline.
            rc.DrawMathText(
                p,
                this.Text,
                this.GetSelectableFillColor(Visible ? this.ActualTextColor : OxyColors.Transparent),
                this.ActualFont,
                this.ActualFontSize,
                this.ActualFontWeight,
                this.TextRotation,
                this.TextHorizontalAlignment,
                this.TextVerticalAlignment);
            // Ends the clip set before drawing; any return added between the two would leave the
            // inflated clip active.
            rc.ResetClip();            
        }

        /// <summary>
        /// Returns seven points that trace the padded box and its pointer in drawing order.
        /// Example: Left alignment, text 40x12, padding 2, anchor (100,50), no rotation, triangle 6
        /// gives corners (98,48),(142,48),(142,64),(98,64), then the pointer
        /// (98,62),(92,56),(98,50) with its tip at index 5.
        /// </summary>
        private static IList<ScreenPoint> GetTextBounds(
           ScreenPoint position,
           OxySize size,
           OxyThickness padding,
           double rotation,
           HorizontalAlignment horizontalAlignment,
           VerticalAlignment verticalAlignment,  double triangleSize)
        {
            double xmin, xmax;
            // xmin and xmax are the text's horizontal extent relative to the anchor; the default
            // case, Left, puts the anchor at the left edge, and Top does the same vertically
            // below.
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    xmin = -size.Width * 0.5;
                    xmax = -xmin;
                    break;
                case HorizontalAlignment.Right:
                    xmin = -size.Width;
                    xmax = 0;
                    break;
                default:
                    xmin = 0;
                    xmax = size.Width;
                    break;
            }

            double ymin, ymax;
            switch (verticalAlignment)
            {
                case VerticalAlignment.Middle:
                    ymin = -size.Height * 0.5;
                    ymax = -ymin;
                    break;
                case VerticalAlignment.Bottom:
                    ymin = -size.Height;
                    ymax = 0;
                    break;
                default:
                    ymin = 0;
                    ymax = size.Height;
                    break;
            }

            // Builds unit vectors along and across the rotated text from TextRotation, which is in
            // degrees.
            double costheta = System.Math.Cos(rotation / 180.0 * System.Math.PI);
            double sintheta = System.Math.Sin(rotation / 180.0 * System.Math.PI);

            var dxc = new ScreenVector(costheta, sintheta);
            var dyc = new ScreenVector(-sintheta, costheta);

            ScreenPoint[] pts = new ScreenPoint[7];

            // Center alignment puts the pointer between corners 0 and 4 on the top edge, with its
            // tip at index 2 pointing up the screen.
            if (horizontalAlignment == HorizontalAlignment.Center)
            {
                pts[0] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymin - padding.Top));
                pts[4] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymin - padding.Top));
                pts[5] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymax + padding.Bottom));
                pts[6] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymax + padding.Bottom));
                double centX = (pts[0].X + pts[4].X) / 2.0;
                // The pointer points are plain screen offsets and do not follow TextRotation.
                pts[1] = new ScreenPoint(centX - triangleSize, pts[0].Y);
                pts[2] = new ScreenPoint(centX, pts[0].Y - triangleSize);
                pts[3] = new ScreenPoint(centX + triangleSize, pts[0].Y);
            }

            // Left alignment puts the pointer on the left edge after the four corners, with its
            // tip at index 5.
            if (horizontalAlignment == HorizontalAlignment.Left)
            {
                pts[0] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymin - padding.Top));
                pts[1] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymin - padding.Top));
                pts[2] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymax + padding.Bottom));
                pts[3] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymax + padding.Bottom));
                double centY = (pts[0].Y + pts[3].Y) / 2.0;
                pts[4] = new ScreenPoint(pts[0].X, centY + triangleSize);
                pts[5] = new ScreenPoint(pts[0].X - triangleSize, centY);
                pts[6] = new ScreenPoint(pts[0].X, centY - triangleSize);
            }

            // Right alignment puts the pointer on the right edge between corners 1 and 5, with its
            // tip at index 3.
            if (horizontalAlignment == HorizontalAlignment.Right)
            {
                pts[0] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymin - padding.Top));
                pts[1] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymin - padding.Top));
                pts[5] = position + (dxc * (xmax + padding.Right)) + (dyc * (ymax + padding.Bottom));
                pts[6] = position + (dxc * (xmin - padding.Left)) + (dyc * (ymax + padding.Bottom));
                double centY = (pts[1].Y + pts[5].Y) / 2.0;
                pts[2] = new ScreenPoint(pts[1].X, centY - triangleSize);
                pts[3] = new ScreenPoint(pts[1].X + triangleSize, centY);
                pts[4] = new ScreenPoint(pts[1].X, centY + triangleSize);
            }

            return pts;
        }

        /// <summary>
        /// Returns null until a render has stored ActualBounds. After that, it runs a
        /// point-in-polygon test against those points and reports the pointer position as the hit
        /// point.
        /// </summary>
        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            if (ActualBounds == null)
                return null;

            return ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds) ? 
                new HitTestResult(this, args.Point) : 
                null;
        }

    }
}
