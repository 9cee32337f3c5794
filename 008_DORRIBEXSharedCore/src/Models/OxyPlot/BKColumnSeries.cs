/*
 * Column series that can spread column positions for a combined-octave layout and can widen each
 * column by one axis unit on both sides.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class BKColumnSeries : ColumnSeries
    {
        public bool InflateRectangle
        {
            private get;set;
        }

        public bool IsCombinedOctave { private get; set; }

        protected override OxyRect GetRectangle(double baseValue, double topValue, double beginValue, double endValue)
        {
            if (IsCombinedOctave)
            {
                // Example: column index 0 spans from 1, and index 2 spans from 7, so columns sit
                // three positions apart.
                beginValue *= 3;
                endValue *= 3;

                //index starts at zero - prevent first column from showing outside of axis
                beginValue++;
                endValue++;
            }

            if (InflateRectangle == false)
                return base.GetRectangle(baseValue, topValue, beginValue, endValue);

            // Inflated rectangles bypass the base geometry and are built directly from the two
            // transformed corners.
            beginValue -= 1;
            endValue += 1;
            return new OxyRect(Transform(beginValue, baseValue), Transform(endValue, topValue));
        }

    }
}
