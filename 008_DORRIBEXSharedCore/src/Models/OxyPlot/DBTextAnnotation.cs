/*
 * Draws a text annotation inside a filled callout box whose width comes from TextWidth and whose
 * height comes from the measured text, with a triangular pointer on its right edge and optionally
 * rounded corners. Render builds the box polygon through GetTextBounds, stores it in ActualBounds,
 * then draws the box and the text. HitTestOverride later tests points against that stored polygon,
 * so hits register only after a render has run.
 */
using OxyPlot;
using OxyPlot.Annotations;
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class DBTextAnnotation:TextAnnotation
    {
        /// <summary>
        /// Radius in screen units of the corner arcs; zero draws the box as one sharp-cornered
        /// polygon.
        /// </summary>
        public double RoundingRadius { get; set; } = 2;
        /// <summary>
        /// Half the height of the pointer triangle, and also how far its tip reaches right of the
        /// box edge.
        /// </summary>
        public double TriangleSize { get; set; } = 6;
        /// <summary>
        /// Polygon from the last Render in screen coordinates; null before the first render, and
        /// with rounding its four corners stay moved inward by RoundingRadius.
        /// </summary>
        public IList<ScreenPoint> ActualBounds { get; private set; }

        /// <summary>
        /// Box width before padding; only the text height is measured, so the width is taken from
        /// this value alone.
        /// </summary>
        public double TextWidth { get; set; } = double.NaN;
        #region Methods
        public override void Render(IRenderContext rc)
        {
            if (XAxis == null || YAxis == null)
            {
                return;
            }

            var clippingRect = GetClippingRect();
            // Widening the plot clip by 120 on every side lets the box draw past the edges of the
            // plot area.
            clippingRect = clippingRect.Inflate(new OxyThickness(120));

            ScreenPoint position = this.Transform(TextPosition) + this.Offset;

            var sizeValueText = rc.MeasureText(Text, ActualFont, ActualFontSize, this.ActualFontWeight);

            rc.SetClip(clippingRect);
            var sizeText = new OxySize(TextWidth, sizeValueText.Height);
            ActualBounds = GetTextBounds(position, sizeText, Padding, TextRotation, TextVerticalAlignment,TriangleSize);
            if (RoundingRadius == 0)
            {
                rc.DrawPolygon(ActualBounds, this.Background, this.Stroke, this.StrokeThickness);
            }
            else
            {

                // draw middle
                ActualBounds[0] += new ScreenVector(RoundingRadius, 0);
                ActualBounds[1] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[5] -= new ScreenVector(RoundingRadius, 0);
                ActualBounds[6] += new ScreenVector(RoundingRadius, 0);
                // The four corners were pulled in by the radius to leave room for the side strips
                // and corner circles drawn below; ActualBounds keeps the moved points, so later
                // hit tests use this narrower polygon.
                rc.DrawPolygon(ActualBounds, this.Background, this.Stroke, this.StrokeThickness);

                // draw sides
                // right side
                var bounds = new ScreenPoint[4];
                // The right strip is RoundingRadius wide and shortened by the radius at top and
                // bottom; circles on its inner corners round off the box. With r = 2, corner 1 at
                // (100,43) and corner 5 at (100,57), the strip spans (100,45) to (102,55) and the
                // circles sit at (100,45) and (100,55).
                bounds[0] = new ScreenPoint(ActualBounds[1].X, ActualBounds[1].Y + RoundingRadius);
                bounds[1] = new ScreenPoint(bounds[0].X + RoundingRadius, bounds[0].Y);
                bounds[2] = new ScreenPoint(bounds[1].X, ActualBounds[5].Y - RoundingRadius);
                bounds[3] = new ScreenPoint(bounds[0].X, bounds[2].Y);
                rc.DrawPolygon(bounds, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(bounds[0], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(bounds[3], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
                // left
                bounds = new ScreenPoint[4];
                // The left strip mirrors the right one, reaching out from moved corner 0 by the
                // radius, with circles centred on its inner, right-hand corners.
                bounds[0] = new ScreenPoint(ActualBounds[0].X - RoundingRadius, ActualBounds[0].Y + RoundingRadius);
                bounds[1] = new ScreenPoint(ActualBounds[0].X, bounds[0].Y);
                bounds[2] = new ScreenPoint(bounds[1].X, ActualBounds[5].Y - RoundingRadius);
                bounds[3] = new ScreenPoint(bounds[0].X, bounds[2].Y);
                rc.DrawPolygon(bounds, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(bounds[1], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
                rc.DrawCircle(bounds[2], RoundingRadius, this.Background, this.Stroke, this.StrokeThickness);
            }

            // The text anchor moves left by half of TextWidth, because the box extends TextWidth
            // to the left of position.
            var p = new ScreenPoint(position.X - TextWidth / 2, position.Y);
            rc.DrawMathText(
                p,
                this.Text,
                this.GetSelectableFillColor(this.ActualTextColor),
                this.ActualFont,
                this.ActualFontSize,
                this.ActualFontWeight,
                this.TextRotation,
                this.TextHorizontalAlignment,
                this.TextVerticalAlignment);

            // Restores the clip so later plot elements are not drawn with the widened rectangle.
            rc.ResetClip();
        }
       /// <summary>
       /// Gets the polygon representing the bounding box of the annotation text.
       /// </summary>
       /// <param name="position">The position.</param>
       /// <param name="size">The text size.</param>
       /// <param name="padding">The padding.</param>
       /// <param name="rotation">The rotation angle.</param>
       /// <param name="verticalAlignment">The vertical alignment.</param>
       /// <returns>A list of screen points.</returns>
        private static IList<ScreenPoint> GetTextBounds(

                    ScreenPoint position, OxySize size, OxyThickness padding, double rotation, 
            VerticalAlignment verticalAlignment,double triangleSize)
        {
            // The box runs along the rotated text axis from size.Width left of position up to
            // position itself. The vertical alignment places it above, around or below position,
            // and Top or any other value takes the default case.
            double minY, maxY;
            var min_x = -size.Width;
            var max_x = 0.0;

            switch (verticalAlignment)
            {
                case VerticalAlignment.Middle:
                    minY = -size.Height * 0.5;
                    maxY = -minY;
                    break;
                case VerticalAlignment.Bottom:
                    minY = -size.Height;
                    maxY = 0;
                    break;
                default:
                    minY = 0;
                    maxY = size.Height;
                    break;
            }

            var cost = Math.Cos(rotation / 180.0 * Math.PI);
            var sint = Math.Sin(rotation / 180.0 * Math.PI);

            // Unit vector pointing from right to left side of text
            var a = new ScreenVector(cost, sint);

            // Unit vector pointing from the bottom to the top of the text
            var b = new ScreenVector(-sint, cost);

            // Copmute the points on the rotated rectangle;
            var points = new ScreenPoint[7];
            // At rotation 0 the points run clockwise from the top-left corner: corners 0, 1, 5 and
            // 6, with indices 2 to 4 kept for the pointer. For position (100,50), size 40x10,
            // padding 2 all round and Middle alignment, minY is -5 and the corners are (58,43),
            // (102,43), (102,57) and (58,57).
            points[0] = position + a * (min_x - padding.Left) + b * (minY - padding.Top);
            points[1] = position + a * (max_x + padding.Right) + b * (minY - padding.Top);
            points[5] = position + a * (max_x + padding.Right) + b * (maxY + padding.Bottom);
            points[6] = position + a * (min_x - padding.Left) + b * (maxY + padding.Bottom);
            // midX holds the Y value halfway down the right edge, and the pointer is offset along
            // screen axes only, not rotated with the box. In the example with triangleSize 6, the
            // pointer is (102,44), (108,50), (102,56).
            var midX = (points[1].Y + points[5].Y) / 2;
            points[2] = new ScreenPoint(points[1].X, midX - triangleSize);
            points[3] = new ScreenPoint(points[1].X+ triangleSize, midX);
            points[4] = new ScreenPoint(points[1].X , midX + triangleSize);
            return points;
        }
        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            // Nothing can be hit until Render has stored a polygon.
            if (ActualBounds == null)
            {
                return null;
            }

            if (ScreenPointHelper.IsPointInPolygon(args.Point, ActualBounds))
            {
                return new HitTestResult(this, args.Point);
            }

            return null;
        }
        #endregion
    }
}
