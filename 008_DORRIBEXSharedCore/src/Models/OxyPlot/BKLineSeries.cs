/*
 * Exposes OxyPlot's protected EnsureAxes so code outside the series can bind it to its axes.
 */
using OxyPlot.Series;
namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BKLineSeries : LineSeries
{
    public void SetAxes()
    {
        EnsureAxes();
    }
}
