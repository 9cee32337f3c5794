/*
 * Draws an arrow whose tip keeps the screen X of the end point seen on its first render while
 * following the current end point's Y. The end point is swapped only for the base render.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class BKArrowAnnotation : ArrowAnnotation
    {
        private DataPoint originalEndpoint;
        private bool originalEndpointSet;

        public override void Render(IRenderContext rc)
        {
            if (!originalEndpointSet)
            {
                originalEndpoint = EndPoint;
                originalEndpointSet = true;
            }

            var currentEndpoint = EndPoint;
            var p2 = Transform(EndPoint);
            var pOrigin = Transform(originalEndpoint);
            // The tip is also moved by half the arrow direction vector, in screen units.
            EndPoint = InverseTransform(new ScreenPoint(pOrigin.X + ArrowDirection.X / 2, p2.Y + ArrowDirection.Y / 2));
            try
            {
                base.Render(rc);
            }
            finally
            {
                // Restored in finally, so EndPoint keeps its real value even if the base render
                // throws.
                EndPoint = currentEndpoint;
            }
        }
    }
}
