/*
 * Draws a decibel axis by calling the base Render with no render context, then drawing it with
 * BKProfileDBAxisRenderer on the real context.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Axes;

    /// <inheritdoc />
    public class BKProfileDBAxis : DBAxis
    {
        /// <inheritdoc />
        public override void Render(IRenderContext rc, int pass)
        {
            base.Render(null, pass);
            var renderer = new BKProfileDBAxisRenderer(rc, PlotModel);
            renderer.Render(this, pass);
        }
    }
}
