/*
 * Profile dB axis that removes some of the base major labels after computing them and leaves the
 * ticks untouched.
 */
using OxyPlot;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BKOverviewProfileDBAxis : BKProfileDBAxis
{
    public override void GetTickValues(out System.Collections.Generic.IList<double> majorLabelValues, out System.Collections.Generic.IList<double> majorTickValues, out System.Collections.Generic.IList<double> minorTickValues)
    {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
        int index = majorLabelValues.Count(l => l > ActualMinimum) - 2;

        int count = majorLabelValues.Count;
        // Removes at one fixed index, index times. Six labels with five above the minimum give
        // index 3. Removing at position 2 three times keeps labels 0, 1 and 5.
        for (int i = 0; i < index; i++) majorLabelValues.RemoveAt(count - index - 1);
    }
}
