/*
 * A linear axis whose tick lists are always empty, so it draws no ticks or tick labels.
 */
using OxyPlot.Axes;
namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BKMarkerAxis : LinearAxis
{
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        majorLabelValues = new List<double>();
        majorTickValues = new List<double>();
        minorTickValues = new List<double>();
    }

}
