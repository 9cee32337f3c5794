/*
 * Renders the DBAxis with BKProfileDBAxisRenderer when Unit is null or empty, otherwise with the
 * standard axis rendering.
 */
using OxyPlot.Axes;
using OxyPlot;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class BKProfileDBAxis : DBAxis
    {
        public override void Render(IRenderContext rc, int pass)
        {

            if (string.IsNullOrEmpty(Unit))
            {
                // The base pass runs without a render context, and the custom renderer then draws
                // this axis on rc.
                base.Render(null, pass);
                var dbaRenderer = new BKProfileDBAxisRenderer(rc, PlotModel);
                dbaRenderer.Render(this, pass);
            }
            else
                base.Render(rc, pass);

        }
    }
}
