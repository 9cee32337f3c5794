/*
 * Draws a filled, stroked circle placed at the data value X on the x axis and at the bottom of the
 * y axis's visible range, then shifted by a pixel Offset. GetScreenPoint computes that spot for
 * both Render and HitTestOverride.
 */
namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    using System.Linq;
    using global::OxyPlot;
    using global::OxyPlot.Annotations;

    public class CircularAnnotation : Annotation
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Radius { get; set; }

        public OxyColor Fill { get; set; }

        public double StrokeThickness { get; set; } = 1;

        public OxyColor Stroke { get; set; }

        /// <summary>
        /// Offset of the screen position
        /// </summary>
        public ScreenPoint Offset { get; set; }


        public override void Render(global::OxyPlot.IRenderContext rc)
        {
            base.Render(rc);
            global::OxyPlot.RenderingExtensions.DrawCircle(
                rc,
                GetScreenPoint(),
                Radius,
                GetSelectableFillColor(Fill),
                GetSelectableColor(Stroke),
                StrokeThickness);
        }

        /// <summary>
        /// Hits are tested against a square around the circle, padded by half the tolerance on each
        /// side. Example: Radius 5 and tolerance 10 give a 20 px square centred on the screen
        /// point.
        /// </summary>
        protected override HitTestResult HitTestOverride(
            HitTestArguments args)
        {
            var screenPoint = GetScreenPoint();
            var tol = args.Tolerance / 2;

            var r = new OxyRect(
                screenPoint.X - this.Radius - tol,
                screenPoint.Y - this.Radius - tol,
                this.Radius * 2 + (tol * 2),
                this.Radius * 2 + (tol * 2));

            var isHit = r.Contains(args.Point);
            // The hit reports the annotation's X as its item.
            if (isHit)
                return new HitTestResult(this, screenPoint, null, this.X);

            return null;
        }

        private ScreenPoint GetScreenPoint()
        {
            // Axes are ensured here so Transform has axes to work with on both the render and the
            // hit-test path.
            EnsureAxes();
            // The vertical data position is the y axis's actual minimum, so the circle sits at the
            // lower end of that axis before Offset is applied.
            var pt = this.Transform(this.X, this.YAxis.ActualMinimum);
            return new ScreenPoint(pt.X + this.Offset.X, pt.Y + this.Offset.Y);
        }
    }
}
