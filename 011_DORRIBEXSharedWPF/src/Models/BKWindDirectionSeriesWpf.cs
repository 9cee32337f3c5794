/*
 * When the x axis is the WPF date-time axis and its visible share is known, the series percent is
 * that share times 100.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;

namespace DORRIBEX.Shared.WPF.Models
{
    public class BKWindDirectionSeriesWpf : BKWindDirectionSeries
    {
        protected override double SeriesPercent
        {
            get
            {
                if (XAxis is BKDateTimeAxisWpf dateTimeAxis && !double.IsNaN(dateTimeAxis.VisibleDataPercentage))
                    return dateTimeAxis.VisibleDataPercentage * 100;

                return base.SeriesPercent;
            }
        }
    }
}
