using OxyPlot.Axes;
namespace DORRIBEX.Shared.Core.Models.OxyPlot; 


public class BKLogarithmicXAxis: LogarithmicAxis
{ 
    /// <summary>
    /// An exception thrown while coercing the range, such as when the maximum becomes zero, is
    /// swallowed so that the actual range from before is kept.
    /// </summary>
    protected override void CoerceActualMaxMin()
    {
        // LogAxes Max could become zero triggerring an exception, just skip it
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
