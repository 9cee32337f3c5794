using OxyPlot;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BKLineSeries : LineSeries
{
    /// <summary>
    /// Needed in Xaml to extend from DataPointSeries through LineSeries (needed for diplaying DataPointSeries)
    /// </summary>
    public void SetAxes()
    {
        EnsureAxes();
    }
}
