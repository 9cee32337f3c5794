/*
 * Lets callers run the base rectangle's EnsureAxes step through SetAxes.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class BKExcludeAreaAnnotation : BkMultiAxisRectangle
    {
        public void SetAxes()
        {
            EnsureAxes();
        }
    }
}
