/*
 * Line series that rewrites its screen points before drawing. A two-point segment ending at the
 * position of DateTime.MaxValue is cut off at the current time. End points far outside the plot
 * area are slid along their segment back toward it. The multi-WebXi service is resolved lazily and
 * cached in _webXi.
 */
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross;
using OxyPlot;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;
public class BKMarkerSeries : BKLineSeries
{
    #region Private variables
    private IMultiWebXiService _webXi;
    #endregion Private variables

    #region Internal methods

    protected override void RenderLine(IRenderContext rc, OxyRect clippingRect, IList<ScreenPoint> pointsToRender)
    {
        // A segment ending at DateTime.MaxValue is treated as open-ended and rebuilt to end at
        // "now". The new two-point list keeps both original Y values.
        IList<ScreenPoint> bounds;
        //handle Cursor Annotation on position DateTime.MaxValue
        if (pointsToRender?.Count == 2 &&
            Math.Abs(pointsToRender[1].X - XAxis.Transform(AxisHelpers.ToDouble(DateTime.MaxValue))) < 0.01)
        {
            //slower than the PlotModel.PlotArea.Right should not be slower than one Pixel. Otherwise it the LineSeris will throw a Exception
            var x = XAxis.Transform(AxisHelpers.ToDouble(DateTime.Now));

            // When device information exists, "now" is UTC shifted by the device's phone offsets
            // instead of local time. Resolution is retried on each render until it succeeds.
            if((_webXi != null || Mvx.IoCProvider.TryResolve<IMultiWebXiService>(out _webXi)) && _webXi.Master.DORRIBEXDeviceInformation != null)
                x = XAxis.Transform(AxisHelpers.ToDouble(DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset));

            bounds = new List<ScreenPoint> { new(pointsToRender[0].X, pointsToRender[0].Y), new(x, pointsToRender[1].Y) };
        }
        else bounds = pointsToRender;

        // Points beyond four plot widths are pulled to two plot widths. With Right 400 the limit
        // is ±1600 and a far point lands at ±800. Only the first and last points move, written
        // into the list in place.
        var movePointThreshold = PlotModel.PlotArea.Right * 4;
        if (bounds != null && bounds.Any(p => p.X < -movePointThreshold || p.X > movePointThreshold))
        {
            var maxRange = PlotModel.PlotArea.Right * 2;
            if (bounds[0].X < -movePointThreshold)
            {
                ScreenVector diffVector = bounds[1] - bounds[0];
                // Finds the point at X = -maxRange on the line through the first two points.
                // (-2000,100) to (0,0) with maxRange 800 gives factor 0.6 and point (-800,40).
                var multiplicator = (-maxRange - bounds[0].X) / diffVector.X;
                var newPointX = bounds[0].X + multiplicator * diffVector.X;
                var newPointY = bounds[0].Y + multiplicator * diffVector.Y;
                var newPoint = new ScreenPoint(newPointX, newPointY);
                bounds[0] = newPoint;
            }

            if (bounds.Last().X > movePointThreshold)
            {
                ScreenVector diffVector = bounds[bounds.Count - 2] - bounds.Last();
                var lastPoint = bounds.Last();
                var multiplicator = (maxRange - lastPoint.X) / diffVector.X;
                var newPointX = lastPoint.X + multiplicator * diffVector.X;
                var newPointY = lastPoint.Y + multiplicator * diffVector.Y;
                var newPoint = new ScreenPoint(newPointX, newPointY);
                bounds[bounds.Count - 1] = newPoint;
            }

        }
        base.RenderLine(rc, clippingRect, bounds);
    }


    #endregion Internal methods
}
