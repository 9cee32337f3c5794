/*
 * Keeps only the category ticks whose formatted label is non-empty, and uses that same filtered
 * list for the labels, so categories without text get neither a tick nor a label.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class BKCategoryAxis : CategoryAxis
    {

        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);

            majorTickValues = majorTickValues.Where(t => !string.IsNullOrEmpty(FormatValue(t))).ToList();
            majorLabelValues = majorTickValues;
        }
    }
}
