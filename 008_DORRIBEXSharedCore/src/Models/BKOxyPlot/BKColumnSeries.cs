/*
 * Column series that, when IsCombinedOctave is set, stretches each column's span threefold and
 * shifts it right by one before transforming it to screen coordinates. Otherwise OxyPlot's own
 * rectangle is used.
 */
using OxyPlot;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BKColumnSeries : ColumnSeries
{
    #region Public properties

    public bool IsCombinedOctave { private get; set; }

    #endregion Public properties

    #region ColumnSeries

    protected override OxyRect GetRectangle(double baseValue, double topValue, double beginValue, double endValue)
    {
        if (IsCombinedOctave)
        {
            // Example: begin 0.2 and end 0.8 become 1.6 and 3.4 after this scaling and the shift
            // below.
            beginValue *= 3;
            endValue *= 3;

            //index starts at zero - prevent first column from showing outside of axis
            beginValue++;
            endValue++;

            return new OxyRect(Transform(beginValue, baseValue), Transform(endValue, topValue));
        }
        return base.GetRectangle(baseValue, topValue, beginValue, endValue);
    }

    #endregion ColumnSeries
}
