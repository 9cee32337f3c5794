/*
 * Cursor circles that place X on each render, in the App environment only. X goes to the data end
 * when StickToAbsoluteMaxX is set, or to the window center plus Offset when CenterCursorInWindow
 * is set; otherwise it becomes NaN. Setting either mode to true clears the other.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using MvvmCross;
using OxyPlot;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkProfileCicles : BkCursorCircles
{
    #region Public properties

    public double WidthOfDataPoint { get; set; } = 0;
    private bool _stickToAbsoluteMaxX;
    public bool StickToAbsoluteMaxX
    {
        get => _stickToAbsoluteMaxX;
        set
        {
            _stickToAbsoluteMaxX = value;
            if (value) CenterCursorInWindow = false;
        }
    }

    private bool _centerCursorInWindow;
    public bool CenterCursorInWindow
    {
        get => _centerCursorInWindow;
        set
        {
            _centerCursorInWindow = value;
            if (value) StickToAbsoluteMaxX = false;
        }
    }

    #endregion

    #region Internal methods

    public override void Render(IRenderContext rc)
    {
        // IAppDetails is resolved from the container on every render. Outside the App environment,
        // X is left as it is.
        if (Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.App)
        {
            if (StickToAbsoluteMaxX)
            {
                // Caps X at 0.3% of the visible span below the absolute maximum. Data maximum 50,
                // width 1, absolute maximum 60 and view 0..100 give min(51, 59.7) = 51.
                X = Math.Min(XAxis.DataMaximum + WidthOfDataPoint,
                    XAxis.AbsoluteMaximum - ((XAxis.ActualMaximum - XAxis.ActualMinimum) * 0.003));
            }
            else
            {
                X = double.NaN;
            }

            if (CenterCursorInWindow)
            {
                if (XAxis == null)
                {
                    X = double.NaN;
                }
                else
                {
                    var min = XAxis.ActualMinimum;
                    var max =  XAxis.ActualMaximum;
                    // Offset is a fraction of the visible span: view 0..100 with Offset 0.1 gives
                    // 60.
                    X = ((min + max) / 2) + (max - min) * Offset;
                }
            }
        }

        base.Render(rc);
    }

    #endregion
}
