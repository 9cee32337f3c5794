namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Axes;
    using System.Collections.Generic;
    using System.Linq;

    /// <inheritdoc />
    public class BKOverviewProfileDBAxis : BKProfileDBAxis
    {
        /// <inheritdoc />
        /// <summary>
        /// Gets the tick values.
        /// </summary>
        /// <param name="majorLabelValues">The major label values.</param>
        /// <param name="majorTickValues">The major tick values.</param>
        /// <param name="minorTickValues">The minor tick values.</param>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            // Keeps the lowest label, drops every label above the minimum except the topmost two,
            // and keeps the last label. For example, with 6 labels all above the minimum, 4 are
            // removed at index 1, leaving the labels at indexes 0 and 5.
            base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);

            // Clear all major labels corresponding to dB values greater than the minimum value...
            var numLabelsOverMin = majorLabelValues.Count(l => l > ActualMinimum)-2;
            var lblTotal = majorLabelValues.Count;
            for (var i = 0; i < numLabelsOverMin; i++)
                majorLabelValues.RemoveAt(lblTotal-numLabelsOverMin-1);
        }
    }
}
