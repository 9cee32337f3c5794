/*
 * Point annotation that can pin itself just inside the top or bottom of the Y range and can be
 * hidden.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkCursorCircles : PointAnnotation
{
    #region Public properties

    public bool Hide { get; set; }
    public bool StickToTop { get; set; }
    public bool StickToBottom { get; set; }
    public double Offset { get; set; }

    #endregion

    #region Internal methods

    public override void Render(IRenderContext rc)
    {
        if (YAxis != null)
        {
            // One hundred-thousandth of the visible range keeps the point inside the edge. For
            // 0..100 it sits at 99.999 or 0.001. StickToTop wins over StickToBottom.
            var offset = (YAxis.ActualMaximum - YAxis.ActualMinimum) / 100000;
            if (StickToTop) Y = YAxis.ActualMaximum - offset;
            else if (StickToBottom) Y = YAxis.ActualMinimum + offset;
        }
        else
        {
            Y = double.NaN;
        }

        if (Hide)
        {
            // X stays NaN after Hide is cleared, until something sets it again.
            X = double.NaN;
            return;
        }

        base.Render(rc);
    }

    #endregion

}
