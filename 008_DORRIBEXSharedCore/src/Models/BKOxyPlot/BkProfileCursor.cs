/*
 * Cursor line that sets X on each render, in the App environment only. X goes to the data end when
 * StickToAbsoluteMaxX is set, or to the exact window center when CenterCursorInWindow is set;
 * otherwise it becomes NaN. The two modes exclude each other through their setters, and Hide from
 * the base class still applies afterwards.
 */
using MvvmCross;
using OxyPlot;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class BkProfileCursor : BkCursorLine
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
        if (Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.App)
        {
            if (StickToAbsoluteMaxX)
            {
                // The cap sits 0.5% of the visible span below the absolute maximum, so with view
                // 0..100 and absolute maximum 60 it is 59.5.
                X = Math.Min(XAxis.DataMaximum + WidthOfDataPoint,
                    XAxis.AbsoluteMaximum - ((XAxis.ActualMaximum - XAxis.ActualMinimum) * 0.005));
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
                    var max = XAxis.ActualMaximum;
                    X = (min + max) / 2;
                }
            }
        }

        base.Render(rc);
    }

    #endregion
}
