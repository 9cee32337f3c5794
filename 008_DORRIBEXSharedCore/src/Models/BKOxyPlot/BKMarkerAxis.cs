/*
 * Linear axis whose tick calculation returns three new empty lists, so it draws no ticks or labels
 * but still scales values.
 */
using OxyPlot;
using OxyPlot.Axes;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BKMarkerAxis : LinearAxis
{
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        majorLabelValues = new List<double>();
        majorTickValues = new List<double>();
        minorTickValues = new List<double>();
    }
}
