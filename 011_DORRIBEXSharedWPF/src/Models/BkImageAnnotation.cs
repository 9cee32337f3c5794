/*
 * Draws an image annotation whose data-unit X anchor moves one image width left when a
 * screen-unit-wide image would run past the plot area's right edge.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.WPF.Models
{
    public class BkImageAnnotation : ImageAnnotation
    {
        public string ImageName { get; set; }
        public override void Render(IRenderContext rc)
        {
            PlotLength tempX = X;

            if (X.Unit == PlotLengthUnit.Data && Width.Unit == PlotLengthUnit.ScreenUnits)
            {
                var dX = XAxis.Transform(X.Value);
                if (dX + Width.Value > PlotModel.PlotArea.Right)
                {
                    X = new PlotLength(XAxis.InverseTransform(dX - Width.Value), PlotLengthUnit.Data);
                }
            }
            base.Render(rc);

            // Restored so the shift lasts for one render only.
            X = tempX;
        }
    }
}
