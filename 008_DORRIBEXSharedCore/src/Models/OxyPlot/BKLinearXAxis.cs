/*
 * A linear axis that ignores an InvalidOperationException from the base range coercion instead of
 * letting it propagate.
 */
using OxyPlot.Axes;
		namespace DORRIBEX.Shared.Core.Models.OxyPlot; 



public class BKLinearXAxis: LinearAxis
{
    protected override void CoerceActualMaxMin()
    {
        try 
        { 
            base.CoerceActualMaxMin(); 
        } 
        catch (InvalidOperationException) 
        { 
            // skip any invalid operation coerceActualMaxMin
        }
    }
}
