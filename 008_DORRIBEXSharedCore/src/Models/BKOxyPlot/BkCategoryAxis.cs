/*
 * Category axis that shows ticks and labels only for categories whose formatted label is
 * non-empty.
 */
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkCategoryAxis : CategoryAxis
{
    private Func<double, bool, bool, string> _bkLabelFormatter;
    public Func<double, bool, bool, string> BkLabelFormatter
    {
        get => _bkLabelFormatter; set
        {
            _bkLabelFormatter = value;
            // Adapts the three-argument formatter to OxyPlot's one-argument LabelFormatter by
            // fixing its flags to false and true. Setting null clears both formatters.
            if (value == null) LabelFormatter = null;
            else LabelFormatter = (d) => value(d, false, true);
        }
    }
    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues,
        out IList<double> minorTickValues)
    {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
        // Labels and ticks then share one filtered list, while minor ticks stay as the base
        // produced them.
        majorTickValues = majorTickValues.Where(t => !string.IsNullOrEmpty(FormatValue(t))).ToList();
        majorLabelValues = majorTickValues;
    }
}
