/*
 * Result spectrum plot that shows only a column series and hides its cursor.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Helpers;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class SPCResultSpectrumPlot : ResultSpectrumPlotModel
    {
        public SPCResultSpectrumPlot() : base()
        {
            // Hides the cursor from construction, since this plot never positions one.
            SetCursorVisibility(false);
        }
        
        protected override void RecalculateSeriesDisplay()
        {
            lock (SyncRoot)
            {
                Series.Clear();
                if (SeriesValues.Count == 0)
                    return;

                var columnSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKColumnSeries));
                // Absent column data reaches TryAddColumnSeries as null band values. An empty
                // label list is passed, and false is passed for the last flag.
                TryAddColumnSeries(columnSeries.Value.bandValues, columnSeries.Value.bbValues, new List<string>(), false);
            }
        }
    }
}
