/*
 * Draws a text label inside a filled, outlined box whose ends can be rounded, and lets clicks test
 * against that box. Render measures the text and builds a seven-point outline with GetTextBounds.
 * When flipping is allowed and any point lies past the plot area's right edge, it rebuilds the
 * outline from FlippedOffset and FlippedTextHorizontalAlignment. The outline is kept in
 * ActualBounds: Render draws from it, and HitTestOverride tests against it, so hits can only
 * succeed after a render.
 */
using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class CustomTextAnnotation:TextAnnotation
    {
        /// <summary>
        /// These are seven screen points from the last Render, and which indices are corners
        /// depends on the alignment used. In rounded mode the corners are stored already moved
        /// inward by RoundingRadius. The value is null until the first Render.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; private set; }


        public DateTime Position => AxisHelpers.ToDateTime(TextPosition.X);
        /// <summary>
        /// A magnitude below 0.01 draws a plain box. Otherwise the box ends are built from strips
        /// and circles of this radius, in pixels.
        /// </summary>
        public double RoundingRadius { get; set; }
        /// <summary>
        /// This vector replaces Offset only when AllowFlipping is set and the normal box crosses
        /// the plot area's right edge.
        /// </summary>
        public ScreenVector FlippedOffset { get; set; }
        public HorizontalAlignment FlippedTextHorizontalAlignment { get; set; }
        public bool AllowFlipping { get; set; }

        public override void Render(IRenderContext rc)
        {
            var position = Transform(TextPosition) + Offset;
            var clippingRectangle = GetClippingRect();

            var textSize = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);

            rc.SetClip(clippingRectangle);
            ActualBounds = GetTextBounds(position, textSize, Padding, TextRotation, TextHorizontalAlignment, TextVerticalAlignment);

            (position, HorizontalAlignment textHorizontalAlignment) = CheckActualBoundsForFlipping(position, textSize);

            if (Math.Abs(RoundingRadius) < 0.01)
            {
                // An exact multiple of 90 degrees keeps the box axis aligned, so it can be drawn
                // as a rectangle from corner 0 to the lower right corner.
                if (!(TextRotation % 90).Equals(0))
                    rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);
                else
                {
                    // Index 0 is the upper left corner for every alignment. The lower right corner
                    // is at index 2 for Left and at index 5 for Center and Right, so this pair
                    // spans the whole box.
                    var screenRectangle = new OxyRect(ActualBounds[0], ActualBounds[textHorizontalAlignment == HorizontalAlignment.Left ? 2 : 5]);
                    rc.DrawRectangle(screenRectangle, Background, Stroke, StrokeThickness);
                }
            }
            else
            {
                // j, j1 and j2 pick the upper right, lower right and lower left corners for this
                // alignment. The four corners then move RoundingRadius along screen X toward the
                // middle, and the end strips and circles below fill that space back in.
                var j = textHorizontalAlignment == HorizontalAlignment.Center ? 4 : 1;
                var j1 = textHorizontalAlignment == HorizontalAlignment.Left ? 2 : 5;
                var j2 = textHorizontalAlignment == HorizontalAlignment.Left ? 3 : 6;

                ActualBounds[0] += new ScreenVector(RoundingRadius, 0);
                ActualBounds[j] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[j1] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[j2] += new ScreenVector(RoundingRadius, 0);


                rc.DrawPolygon(ActualBounds, Background, Stroke, StrokeThickness);

                // upper left
                var polygon = new ScreenPoint[4];
                // This strip and its circles build the right end. For example, take a box at x
                // 10..110 and y 20..40 with radius 5. Its right corners move to x 105, and the
                // strip covers x 105..110 and y 25..35. The circles at (105, 25) and (105, 35)
                // round back out to x 110, y 20 and y 40.
                polygon[0] = new ScreenPoint(ActualBounds[j].X, ActualBounds[j].Y + RoundingRadius);
                polygon[1] = new ScreenPoint(polygon[0].X + RoundingRadius, polygon[0].Y);
                polygon[2] = new ScreenPoint(polygon[1].X, ActualBounds[j1].Y - RoundingRadius);
                polygon[3] = new ScreenPoint(polygon[0].X, polygon[2].Y);
                rc.DrawPolygon(polygon, Background, Stroke, StrokeThickness);
                rc.DrawCircle(polygon[0], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(polygon[3], RoundingRadius, Background, Stroke, StrokeThickness);
                // lower right
                polygon = new ScreenPoint[4];
                // The left end mirrors this: the strip reaches one radius left of the moved upper
                // left corner, and the circles are centred on that corner's X.
                polygon[0] = new ScreenPoint(ActualBounds[0].X - RoundingRadius, ActualBounds[0].Y + RoundingRadius);
                polygon[1] = new ScreenPoint(ActualBounds[0].X, polygon[0].Y);
                polygon[2] = new ScreenPoint(polygon[1].X, ActualBounds[j1].Y - RoundingRadius);
                polygon[3] = new ScreenPoint(polygon[0].X, polygon[2].Y);
                rc.DrawPolygon(polygon, Background, Stroke, StrokeThickness);
                rc.DrawCircle(polygon[1], RoundingRadius, Background, Stroke, StrokeThickness);
                rc.DrawCircle(polygon[2], RoundingRadius, Background, Stroke, StrokeThickness);
            }

            rc.DrawMathText(position, Text, GetSelectableFillColor(ActualTextColor), ActualFont, ActualFontSize,
                ActualFontWeight, TextRotation, textHorizontalAlignment, TextVerticalAlignment);

            rc.ResetClip();
        }

        /// <summary>
        /// The method replaces ActualBounds when it flips, so the caller must use the returned
        /// pair. Only the unflipped box is tested; the flipped box is used even if it also crosses
        /// an edge.
        /// </summary>
        private (ScreenPoint position, HorizontalAlignment textHorizontalAlignment) CheckActualBoundsForFlipping(ScreenPoint position, OxySize textSize)
        {
            if (AllowFlipping &&
                ActualBounds.Any(b => b.X > PlotModel.PlotArea.Right))
            {
                var flippedPosition = Transform(TextPosition) + FlippedOffset;
                ActualBounds = GetTextBounds(flippedPosition, textSize, Padding, TextRotation, FlippedTextHorizontalAlignment,
                    TextVerticalAlignment);

                return (flippedPosition, FlippedTextHorizontalAlignment);
            }

            return (position, TextHorizontalAlignment);
        }

        /// <summary>
        /// The text extent relative to the anchor is x0..x1 and y0..y1, and padding is added
        /// outside it. The vectors dx and dy are the rotation, given in degrees. Four points are
        /// corners; the other three are copies of one point, which for unrotated text lies midway
        /// along the top (Center), left (Left) or right (Right) edge.
        /// </summary>
        private static IList<ScreenPoint> GetTextBounds(ScreenPoint position, OxySize size, OxyThickness padding,
            double rotation, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
        {
            double x0, x1;
            switch (horizontalAlignment)
            {
                case HorizontalAlignment.Center:
                    x0 = -size.Width * 0.5;
                    x1 = -x0;
                    break;
                case HorizontalAlignment.Right:
                    x0 = -size.Width;
                    x1 = 0;
                    break;
                default:
                    x0 = 0;
                    x1 = size.Width;
                    break;
            }

            double y0, y1;
            switch (verticalAlignment)
            {
                case VerticalAlignment.Middle:
                    y0 = -size.Height * 0.5;
                    y1 = -y0;
                    break;
                case VerticalAlignment.Bottom:
                    y0 = -size.Height;
                    y1 = 0;
                    break;
                default:
                    y0 = 0;
                    y1 = size.Height;
                    break;
            }

            var cosAngle = Math.Cos((rotation / 180.0) * Math.PI);
            var sinAngle = Math.Sin((rotation / 180.0) * Math.PI);

            ScreenVector dx = new ScreenVector(cosAngle, sinAngle);
            ScreenVector dy = new ScreenVector(-sinAngle, cosAngle);

            var points = new ScreenPoint[7];


            if (horizontalAlignment == HorizontalAlignment.Center)
            {
                //upper Left
                points[0] = position + (dx * (x0 - padding.Left)) + (dy * (y0 - padding.Top));
                // upper right
                points[4] = position + (dx * (x1 + padding.Right)) + (dy * (y0 - padding.Top));
                // lower right
                points[5] = position + (dx * (x1 + padding.Right)) + (dy * (y1 + padding.Bottom));
                // lower left
                points[6] = position + (dx * (x0 - padding.Left)) + (dy * (y1 + padding.Bottom));
                var mid = (points[0].X + points[4].X) / 2;
                points[1] = new ScreenPoint(mid, points[0].Y);
                points[2] = new ScreenPoint(mid, points[0].Y);
                points[3] = new ScreenPoint(mid, points[0].Y);
            }

            if (horizontalAlignment == HorizontalAlignment.Left)
            {
                //upper Left
                points[0] = position + (dx * (x0 - padding.Left)) + (dy * (y0 - padding.Top));
                // upper right
                points[1] = position + (dx * (x1 + padding.Right)) + (dy * (y0 - padding.Top));
                // lower right
                points[2] = position + (dx * (x1 + padding.Right)) + (dy * (y1 + padding.Bottom));
                // lower left
                points[3] = position + (dx * (x0 - padding.Left)) + (dy * (y1 + padding.Bottom));
                // For example, take Left alignment, text 60 by 20, padding 2, anchor (100, 50) and
                // top alignment. Indices 0 to 3 are (98, 48), (162, 48), (162, 72) and (98, 72),
                // and indices 4 to 6 are (98, 60).
                var mid = (points[0].Y + points[3].Y) / 2;

                points[4] = new ScreenPoint(points[0].X, mid);
                points[5] = new ScreenPoint(points[0].X, mid);
                points[6] = new ScreenPoint(points[0].X, mid);
            }

            if (horizontalAlignment == HorizontalAlignment.Right)
            {
                //upper Left
                points[0] = position + (dx * (x0 - padding.Left)) + (dy * (y0 - padding.Top));
                // upper right
                points[1] = position + (dx * (x1 + padding.Right)) + (dy * (y0 - padding.Top));
                // lower right
                points[5] = position + (dx * (x1 + padding.Right)) + (dy * (y1 + padding.Bottom));
                // lower left
                points[6] = position + (dx * (x0 - padding.Left)) + (dy * (y1 + padding.Bottom));
                var mid = (points[1].Y + points[5].Y) / 2;
                points[2] = new ScreenPoint(points[1].X, mid);
                points[3] = new ScreenPoint(points[1].X, mid);
                points[4] = new ScreenPoint(points[1].X, mid);
            }
            return points;
        }
        /// <summary>
        /// Before the first Render there is nothing to test. After it, the point is tested against
        /// the stored outline, which in rounded mode holds the moved corners.
        /// </summary>
        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            if (ActualBounds == null)
                return null;

            return ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds) ? new HitTestResult(this, args.Point) : null;
        }

    }
}
