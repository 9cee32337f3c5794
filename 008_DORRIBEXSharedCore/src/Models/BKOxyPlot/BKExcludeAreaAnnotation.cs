/*
 * Rectangle annotation exposing OxyPlot's protected EnsureAxes as the public SetAxes.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BKExcludeAreaAnnotation : RectangleAnnotation
{
    public void SetAxes()
    {
        EnsureAxes();
    }

}
