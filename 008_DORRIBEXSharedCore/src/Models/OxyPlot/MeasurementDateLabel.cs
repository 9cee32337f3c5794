/*
 * Text annotation that skips all drawing while its IsVisible flag, true by default, is false.
 */
using OxyPlot;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class MeasurementDateLabel : CustomTextAnnotation
    {
        public override void Render(IRenderContext rc)
        {
            if (!IsVisible) return;

            base.Render(rc);
        }

        public bool IsVisible { get; set; } = true;
    }
}
