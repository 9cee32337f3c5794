/*
 * Draws a fixed-width value label whose box ends in a small triangle pointing right, and keeps its
 * outline for hit testing. Render builds a seven-point outline through GetTextBounds with the
 * box's right edge at the anchor. It can round the left and right ends with bars and circles, then
 * centres the text in the box. ActualBounds is set on each render and is what HitTestOverride
 * checks, so the triangle counts as part of the label.
 */
using OxyPlot;
using OxyPlot.Annotations;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class DBTextAnnotation : TextAnnotation
    {
        /// <summary>
        /// Null until the first render that gets past the axis check; the rounding path edits these
        /// points in place.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; private set; }

        public double RoundingRadius { get; set; } = 2;
        public double TriangleSize { get; set; } = 6;
        /// <summary>
        /// Box width in pixels, used instead of the measured text width. The box only has finite
        /// coordinates once this is set, as DBAxis does with 40.
        /// </summary>
        public double TextWidth { get; set; } = double.NaN;

        public override void Render(IRenderContext rc)
        {
            // Until the axes are resolved, for example by EnsureAxes in DBAxis, nothing is drawn
            // and ActualBounds keeps its previous value.
            if (XAxis == null || YAxis == null)
                return;

            var clippingRect = GetClippingRect();
            // Grows the clip by 60 pixels on every side, so a label moved outside the plot area by
            // its offset, like the -12 pixels DBAxis uses, is still drawn.
            clippingRect = clippingRect.Inflate(new OxyThickness(60));
            var p = Transform(TextPosition) + Offset;
            var size = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
            rc.SetClip(clippingRect);

            // Only the measured height is kept; the width is always TextWidth.
            var textSize = new OxySize(TextWidth, size.Height);

            ActualBounds = GetTextBounds(p, textSize, Padding, TextRotation, TextVerticalAlignment, TriangleSize);

            // Only an exact zero selects square corners; any other value, including the default 2,
            // takes the rounded path.
            if (RoundingRadius == 0)
            {
                rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);
            }
            else
            {
                // Shrink the polygon by the rounding radius
                ActualBounds[0] = ActualBounds[0] + new ScreenVector(RoundingRadius, 0);
                // With the default radius of 2, the corners at indices 0, 1, 5 and 6 move 2 pixels
                // toward the middle. The bars and circles below rebuild the right end next to the
                // triangle and the left end with rounded corners.
                ActualBounds[1] = ActualBounds[1] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[5] = ActualBounds[5] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[6] = ActualBounds[6] + new ScreenVector(RoundingRadius, 0);

                // Draw the base polygon
                rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);

                // Draw Vertical bars
                var verPoints = new ScreenPoint[4];
                verPoints[0] = new ScreenPoint(ActualBounds[1].X, ActualBounds[1].Y + RoundingRadius);
                verPoints[1] = new ScreenPoint(verPoints[0].X + RoundingRadius, verPoints[0].Y);
                verPoints[2] = new ScreenPoint(verPoints[1].X, ActualBounds[5].Y - RoundingRadius);
                verPoints[3] = new ScreenPoint(verPoints[0].X, verPoints[2].Y);
                rc.DrawPolygon(verPoints, Background, Stroke, StrokeThickness);

                // Draw Semicircle
                rc.DrawCircle(verPoints[0], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(verPoints[3], RoundingRadius, Background, Stroke, StrokeThickness);

                // Draw Horizontal bars
                var horPoints = new ScreenPoint[4];
                horPoints[0] = new ScreenPoint(ActualBounds[0].X - RoundingRadius, ActualBounds[0].Y + RoundingRadius);
                horPoints[1] = new ScreenPoint(ActualBounds[0].X, horPoints[0].Y);
                horPoints[2] = new ScreenPoint(horPoints[1].X, ActualBounds[5].Y - RoundingRadius);
                horPoints[3] = new ScreenPoint(horPoints[0].X, horPoints[2].Y);
                rc.DrawPolygon(horPoints, Background, Stroke, StrokeThickness);

                // Draw Semicircle
                rc.DrawCircle(horPoints[1], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(horPoints[2], RoundingRadius, Background, Stroke, StrokeThickness);
            }

            // The box spans from TextWidth left of the anchor to the anchor, so this point is its
            // horizontal centre; with the Center alignment DBAxis sets, the text is centred in the
            // box.
            var d = new ScreenPoint(p.X - (TextWidth / 2), p.Y);
            MathRenderingExtensions.DrawMathText(rc, d, Text, GetSelectableFillColor(ActualTextColor), ActualFont, ActualFontSize, ActualFontWeight, TextRotation, TextHorizontalAlignment, TextVerticalAlignment);
            rc.ResetClip();
        }

        /// <summary>
        /// Returns the box corners at indices 0, 1, 5 and 6 and the triangle at 2 to 4. Example:
        /// anchor (200, 50), width 40, height 20, no padding, Middle alignment, no rotation and
        /// triangle size 6 give (160, 40), (200, 40), (200, 44), (206, 50), (200, 56), (200, 60)
        /// and (160, 60).
        /// </summary>
        private static IList<ScreenPoint> GetTextBounds(ScreenPoint position, OxySize size, OxyThickness padding, double rotation,
            VerticalAlignment verticalAlignment, double triangleSize)
        {
            double y0, dy;

            double hgt = size.Height;
            double wdt = size.Width;
            // The box always extends left from the anchor; horizontal alignment does not affect
            // the outline.
            double x0 = -wdt;
            double dx = 0;

            switch (verticalAlignment)
            {
                case VerticalAlignment.Middle:
                    y0 = -hgt * 0.5;
                    dy = -y0;
                    break;
                case VerticalAlignment.Bottom:
                    y0 = -hgt;
                    dy = 0;
                    break;
                default:
                    y0 = 0;
                    dy = hgt;
                    break;
            }

            var theta = rotation / 180.0 * System.Math.PI;
            var ct = System.Math.Cos(theta);
            var st = System.Math.Sin(theta);

            var u1 = new ScreenVector(ct, st);
            var u2 = new ScreenVector(-st, ct);

            var p = new ScreenPoint[7];
            {
                p[0] = position + u1 * (x0 - padding.Left) + u2 * (y0 - padding.Top);
                p[1] = position + u1 * (dx + padding.Right) + u2 * (y0 - padding.Top);
                p[5] = position + u1 * (dx + padding.Right) + u2 * (dy + padding.Bottom);
                p[6] = position + u1 * (x0 - padding.Left) + u2 * (dy + padding.Bottom);
                // The triangle's base runs triangleSize above and below the right edge's
                // mid-height, and its tip lies triangleSize to the right.
                var middlePoint = (p[1].Y + p[5].Y) / 2;
                p[2] = new ScreenPoint(p[1].X, middlePoint - triangleSize);
                p[3] = new ScreenPoint(p[1].X + triangleSize, middlePoint);
                p[4] = new ScreenPoint(p[1].X, middlePoint + triangleSize);
            }
            return p;
        }

        /// <summary>
        /// Hit testing.
        /// </summary>
        /// <param name="args">The hit test arguments.</param>
        /// <returns>
        /// The hit test result.
        /// </returns>
        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            if (ActualBounds == null)
            {
                return null;
            }

            // The hit area is the whole outline, triangle included.
            if (ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds))
            {
                return new HitTestResult(this, args.Point);
            }

            return null;
        }
    }
}
