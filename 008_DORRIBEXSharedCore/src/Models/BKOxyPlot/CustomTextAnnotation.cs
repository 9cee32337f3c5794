/*
 * Draws a text label inside a box that can be plain, rotated or given rounded ends, and keeps the
 * box outline for hit testing. Render measures the text and builds a seven-point outline through
 * GetTextBounds. CheckActualBoundsForFlipping then rebuilds that outline with a second offset and
 * alignment when the box would cross the plot area's right edge. Render draws the outline and the
 * text from the result. The outline stored in ActualBounds is also what HitTestOverride checks, so
 * drawing and hit testing share one shape.
 */
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class CustomTextAnnotation : TextAnnotation
    {
        /// <summary>
        /// Seven corner points of the current label box in screen coordinates, replaced on each
        /// drawn frame by Render and, when flipping applies, by CheckActualBoundsForFlipping. It
        /// stays null until the first render, which makes hit testing report no hit. The rounded
        /// path edits these points in place, so after such a frame the stored polygon is narrower
        /// by twice RoundingRadius.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; private set; }

        public System.DateTime Position
        {
            get
            {
                return AxisHelpers.ToDateTime(TextPosition.X);
            }
        }
        /// <summary>
        /// Radius of the rounded ends in pixels; any value whose magnitude is below 0.01 selects
        /// the square-cornered drawing path.
        /// </summary>
        public double RoundingRadius { get; set; } = 0;
        /// <summary>
        /// Used in place of Offset, together with FlippedTextHorizontalAlignment, only when
        /// AllowFlipping is true and the normal box reaches past the right edge of the plot area.
        /// </summary>
        public ScreenVector FlippedOffset { get; set; }
        public HorizontalAlignment FlippedTextHorizontalAlignment { get; set; }
        public bool AllowFlipping { get; set; }

        // OxyPlot
        public override void Render(IRenderContext rc)
        {
            // Skips drawing when the anchor lies left of the plot area or more than 10 pixels
            // right of it, so a label anchored just past the right edge is still drawn.
            if (Transform(TextPosition).X < PlotModel.PlotArea.Left || Transform(TextPosition).X > PlotModel.PlotArea.Right + 10)
                return;
            // Screen anchor of the text: the data position mapped through the axes, then moved by
            // Offset.
            var p = Transform(TextPosition) + Offset;
            var clippingRect = GetClippingRect();
            var size = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
            rc.SetClip(clippingRect);

            // The first outline uses the normal alignment; the flip check needs it to test whether
            // any of its points lies past the right edge.
            ActualBounds = GetTextBounds(p, size, Padding, TextRotation, TextHorizontalAlignment, TextVerticalAlignment);

            (p, var horizontalALignment) = CheckActualBoundsForFlipping(p, size);
            if (System.Math.Abs(RoundingRadius) < 0.01)
            {
                // Only rotations that are whole multiples of 90 degrees can use the axis-aligned
                // rectangle built from corner 0 and the corner opposite it.
                if (!(TextRotation % 90).Equals(0.0))
                    rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);
                else
                {
                    // Index 2 is the bottom-right corner for Left alignment (value -1 in OxyPlot's
                    // HorizontalAlignment); Center and Right keep that corner at index 5.
                    var r = new OxyRect(ActualBounds[0], ActualBounds[(int)horizontalALignment == -1 ? 2 : 5]);
                    rc.DrawRectangle(r, Background, Stroke, StrokeThickness);
                }
            }
            else
            {
                // At zero rotation these pick the corner at the far end of the top edge from
                // corner 0, the corner below it, and the corner below corner 0; for Center they
                // are 4, 5 and 6, for Left 1, 2 and 3, for Right 1, 5 and 6.
                var topLeftIndex = horizontalALignment == HorizontalAlignment.Center ? 4 : 1;
                var bottomLeftIndex = (int)horizontalALignment == -1 ? 2 : 5;
                var bottomRightIndex = (int)horizontalALignment == -1 ? 3 : 6;

                // Shrink the polygon by the rounding radius
                ActualBounds[0] = ActualBounds[0] + new ScreenVector(RoundingRadius, 0);
                ActualBounds[topLeftIndex] = ActualBounds[topLeftIndex] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[bottomLeftIndex] = ActualBounds[bottomLeftIndex] - new ScreenVector(RoundingRadius, 0);
                ActualBounds[bottomRightIndex] = ActualBounds[bottomRightIndex] + new ScreenVector(RoundingRadius, 0);

                // Draw the base polygon
                rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);

                // Draw Vertical bars
                var verPoints = new ScreenPoint[4];
                // With corners at x 0 and 100, y 0 and 20 and a radius of 4, the shrunken polygon
                // spans x 4 to 96. This bar then fills x 96 to 100 between y 4 and 16, and circles
                // of radius 4 centred at (96, 4) and (96, 16) round the right end.
                verPoints[0] = new ScreenPoint(ActualBounds[topLeftIndex].X, ActualBounds[topLeftIndex].Y + RoundingRadius);
                verPoints[1] = new ScreenPoint(verPoints[0].X + RoundingRadius, verPoints[0].Y);
                verPoints[2] = new ScreenPoint(verPoints[1].X, ActualBounds[bottomLeftIndex].Y - RoundingRadius);
                verPoints[3] = new ScreenPoint(verPoints[0].X, verPoints[2].Y);
                rc.DrawPolygon(verPoints, Background, Stroke, StrokeThickness);

                // Draw Semicircle
                rc.DrawCircle(verPoints[0], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(verPoints[3], RoundingRadius, Background, Stroke, StrokeThickness);

                // Draw Horizontal bars
                var horPoints = new ScreenPoint[4];
                // The matching bar on the left spans x 0 to 4 in that example, and the circles at
                // (4, 4) and (4, 16) round the left end.
                horPoints[0] = new ScreenPoint(ActualBounds[0].X - RoundingRadius, ActualBounds[0].Y + RoundingRadius);
                horPoints[1] = new ScreenPoint(ActualBounds[0].X, horPoints[0].Y);
                horPoints[2] = new ScreenPoint(horPoints[1].X, ActualBounds[bottomLeftIndex].Y - RoundingRadius);
                horPoints[3] = new ScreenPoint(horPoints[0].X, horPoints[2].Y);
                rc.DrawPolygon(horPoints, Background, Stroke, StrokeThickness);

                // Draw Semicircle
                rc.DrawCircle(horPoints[1], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(horPoints[2], RoundingRadius, Background, Stroke, StrokeThickness);
            }

            // The text is drawn last so it sits on top of the box. It uses the possibly flipped
            // position and alignment so it lands inside the flipped box.
            MathRenderingExtensions.DrawMathText(rc, p, Text, GetSelectableFillColor(ActualTextColor), ActualFont, ActualFontSize, ActualFontWeight, TextRotation, horizontalALignment, TextVerticalAlignment);
            // Clears the clip set above so later plot elements are not cut to this annotation's
            // area.
            rc.ResetClip();
        }

        /// <summary>
        /// Must run after ActualBounds is computed. When it flips, it overwrites ActualBounds with
        /// the flipped box so drawing and hit testing agree. The flipped position starts again from
        /// the transformed anchor plus FlippedOffset, and Offset is not added.
        /// </summary>
        private (ScreenPoint p, HorizontalAlignment horizontalAlignment) CheckActualBoundsForFlipping(ScreenPoint position, OxySize textSize)
        {
            ScreenPoint tp;
            var horizontalAlignement = TextHorizontalAlignment;
            
            if (AllowFlipping && ActualBounds.Any(b => b.X > PlotModel.PlotArea.Right))
            {
                tp = Transform(TextPosition) + FlippedOffset;
                ActualBounds = GetTextBounds(tp, textSize, Padding, TextRotation, FlippedTextHorizontalAlignment, TextVerticalAlignment);
                horizontalAlignement = FlippedTextHorizontalAlignment;

                return (tp, horizontalAlignement);
            }
            else
            {
                return (position, horizontalAlignement);
            }
        }

        /// <summary>
        /// Returns seven points: the four real corners of the padded, rotated text box at
        /// alignment-specific indices, and three more that all sit on the midpoint of one edge, so
        /// the polygon still outlines a rectangle. x0 and dx are the left and right text extents
        /// relative to the anchor; y0 and dy are the top and bottom ones.
        /// </summary>
        private static IList<ScreenPoint> GetTextBounds(ScreenPoint position, OxySize size, OxyThickness padding, double rotation, HorizontalAlignment horizontalAlignment,
            VerticalAlignment verticalAlignment)
        {
            double hgt = size.Height;
            double wdt = size.Width;

            double x0, dx;

            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    x0 = -wdt * 0.5;
                    dx = -x0;
                    break;
                case HorizontalAlignment.Right:
                    x0 = -wdt;
                    dx = 0;
                    break;
                default: // Left
                    x0 = 0;
                    dx = wdt;
                    break;
            }

            double y0, dy;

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

            // Converts degrees to radians; u1 runs along the text baseline and u2 at right angles
            // to it, pointing down the screen at zero rotation.
            var theta = rotation / 180.0 * System.Math.PI;
            var ct = System.Math.Cos(theta);
            var st = System.Math.Sin(theta);

            var u1 = new ScreenVector(ct, st);
            var u2 = new ScreenVector(-st, ct);

            var p = new ScreenPoint[7];
            if (horizontalAlignment == HorizontalAlignment.Center)
            {
                // Example: Center alignment, 60 by 20 text at (100, 50), padding 2 on every side,
                // Middle alignment and no rotation give x0 = -30, dx = 30, y0 = -10 and dy = 10.
                // That yields corners (68, 38), (132, 38), (132, 62) and (68, 62), with indices 1
                // to 3 all at (100, 38).
                p[0] = position + (u1 * (x0 - padding.Left)) + (u2 * (y0 - padding.Top));
                p[4] = position + (u1 * (dx + padding.Right)) + (u2 * (y0 - padding.Top));
                p[5] = position + (u1 * (dx + padding.Right)) + (u2 * (dy + padding.Bottom));
                p[6] = position + (u1 * (x0 - padding.Left)) + (u2 * (dy + padding.Bottom));
                var middlePoint = (p[0].X + p[4].X) / 2;
                p[1] = new ScreenPoint(middlePoint, p[0].Y);
                p[2] = new ScreenPoint(middlePoint, p[0].Y);
                p[3] = new ScreenPoint(middlePoint, p[0].Y);
            }

            else if ((int)horizontalAlignment == -1)
            {
                p[0] = position + (u1 * (x0 - padding.Left)) + (u2 * (y0 - padding.Top));
                p[1] = position + (u1 * (dx + padding.Right)) + (u2 * (y0 - padding.Top));
                p[2] = position + (u1 * (dx + padding.Right)) + (u2 * (dy + padding.Bottom));
                p[3] = position + (u1 * (x0 - padding.Left)) + (u2 * (dy + padding.Bottom));
                var middlePoint = (p[0].Y + p[3].Y) / 2;
                p[4] = new ScreenPoint(p[0].X, middlePoint);
                p[5] = new ScreenPoint(p[0].X, middlePoint);
                p[6] = new ScreenPoint(p[0].X, middlePoint);
            }
            else if (horizontalAlignment == HorizontalAlignment.Right)
            {
                p[0] = position + (u1 * (x0 - padding.Left)) + (u2 * (y0 - padding.Top));
                p[1] = position + (u1 * (dx + padding.Right)) + (u2 * (y0 - padding.Top));
                p[5] = position + (u1 * (dx + padding.Right)) + (u2 * (dy + padding.Bottom));
                p[6] = position + (u1 * (x0 - padding.Left)) + (u2 * (dy + padding.Bottom));
                var middlePoint = (p[1].Y + p[5].Y) / 2;
                p[2] = new ScreenPoint(p[1].X, middlePoint);
                p[3] = new ScreenPoint(p[1].X, middlePoint);
                p[4] = new ScreenPoint(p[1].X, middlePoint);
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
            // No box is recorded before the first render, so nothing can be hit yet.
            if (ActualBounds == null)
            {
                return null;
            }

            // The test uses the seven-point outline from the last render, including any flip or
            // rounding changes made then.
            if (ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds))
            {
                return new HitTestResult(this, args.Point);
            }

            return null;
        }
    }
}
