/*
 * Line annotation hidden by setting X to NaN before rendering. X is not restored when Hide is
 * cleared.
 */
using OxyPlot;
using OxyPlot.Annotations;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkCursorLine : LineAnnotation
{
    #region Public properties

    public bool Hide { get; set; }

    #endregion

    #region Internal methods

    public override void Render(IRenderContext rc)
    {
        if (Hide) X = double.NaN;
        base.Render(rc);
    }

    #endregion
}
