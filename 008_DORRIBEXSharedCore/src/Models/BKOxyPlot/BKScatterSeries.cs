namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Axes;
    using global::OxyPlot.Series;

    /// <summary>
    /// Provides a series for plotting a set of scattered points.
    /// </summary>
    public class BKScatterSeries : ScatterSeries
    {
        /// <summary>
        /// Exposes the protected EnsureAxes so callers can resolve the axes before the series is
        /// rendered.
        /// </summary>
        public void SetAxes()
        {
            this.EnsureAxes();
        }
    }
}
