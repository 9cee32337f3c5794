using OxyPlot.Axes;
// added to resolve importance of 0 in metric axis (axis displayed in WebXi preferences are not supposed to start with 0)
		namespace DORRIBEX.Shared.Core.Models.OxyPlot; 



public class BKLinearYAxis: LinearAxis
{

    public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
    {
        base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
        // The first major label and tick are pulled down to the visible minimum, so the lowest
        // value is always labelled even when the generated ticks start above it.
        if (majorLabelValues is { Count: > 0 } && majorLabelValues[0] != ActualMinimum)
        {
            majorLabelValues[0] = ActualMinimum;
            majorTickValues[0] = ActualMinimum;
        }
    }
}
