/*
 * Defines a linear dB axis that labels the fixed values -40 to 170 in steps of 30 and draws no
 * tick marks. Whenever a label is formatted, the axis text colour is set by comparing that value
 * with the first bar of the plot's first series, which serves as the reference level.
 */
using System.Collections.Generic;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class InstantaneousDBAxis : LinearAxis
{
    public OxyColor BelowValueColor { get; set; }
    public OxyColor AboveValueColor { get; set; }

    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        majorLabelValues = new double[] { -40, -10, 20, 50, 80, 110, 140, 170 };
        majorTickValues = new List<double>();
        minorTickValues = new List<double>();
    }

    protected override string FormatValueOverride(double x)
    {
        var format = base.FormatValueOverride(x);
        SetColorForValue(x);
        return format;
    }
    
    private void SetColorForValue(double textValue)
    {
        // This needs the first plot series to be a BarSeries with at least one item.
        var barSeries = (BarSeries) PlotModel.Series[0];
        var refLevel = barSeries.Items[0].Value;

        var color = textValue <= refLevel ? BelowValueColor : AboveValueColor;
        // A colour left at its default is skipped, so TextColor keeps the colour set before.
        if(color != default(OxyColor)) TextColor = color;
    }
}
