/*
 * Lets outside code run the scatter series' protected axis binding on demand.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BKScatterSeries : ScatterSeries
{
    public void SetAxes()
    {
        EnsureAxes();
    }
}
