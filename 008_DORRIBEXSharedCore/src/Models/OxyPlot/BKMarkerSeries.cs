using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;
using OxyPlot;
using static MvvmCross.Mvx;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

/// <summary>
/// This line series keeps an open-ended marker line ending at the device's current time.
/// </summary>
public class BKMarkerSeries : BKLineSeries
{
    private IMultiWebXiService? _webxi;

    protected override void RenderLine(IRenderContext rc, OxyRect clippingRect, IList<ScreenPoint> pointsToRender)
    {
        // modified pointsToReander Start and End position to always be synced with the datetime axis
        // Not finding any better workaround, for soem reason when pointsToRender[0].X is not equal to
        // 0 or double.MaxValue (prompting a cast to the current datetime), the rendering is incorrect
        // (some points are rendered on an older position of the CursorHorizontalBarSeries and the start
        // and the end are not to the akbsolute limit of the window)
        // This is a bit inefficient as it ill always prompt a cast to datetime along the axis for
        // every redrawing iteration
        
        var modifiedPointsToRender = pointsToRender;
        var maxDate = XAxis.Transform((DateTime.MaxValue).ToDouble());
        // A two-point line whose end sits at DateTime.MaxValue is treated as open-ended, and its
        // end is moved to "now".
        if (pointsToRender is { Count: 2 } && Math.Abs(pointsToRender[1].X - maxDate) < 0.01)
        {
            var now = XAxis.Transform((DateTime.Now).ToDouble());
            // When the service and its device information are available, "now" is the device's
            // local time built from UTC and its offsets; otherwise the phone's local time is used.
            if ((_webxi is not null || IoCProvider.TryResolve(out _webxi)) && _webxi.Master.DORRIBEXDeviceInformation is not null)
                now = XAxis.Transform((DateTime.UtcNow - _webxi.Master.DORRIBEXDeviceInformation.PhoneOffset + _webxi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).ToDouble());
            modifiedPointsToRender =
            [
                new(pointsToRender[0].X, pointsToRender[0].Y),
                new(now, pointsToRender[1].Y)
            ];
        }
        
        // This workaround seems to works, but slightly compromises lines length for edge cases and is neither
        // robust nor elegant
        var movePointThreshold = PlotModel.PlotArea.Right * 4;
        // Points beyond four plot widths are pulled along the line to two plot widths, so the
        // direction is kept while huge coordinates are avoided. For example, with Right = 500, any
        // X above 2000 is moved to X = 1000.
        if (modifiedPointsToRender != null && modifiedPointsToRender.Any(p => p.X < -movePointThreshold || p.X > movePointThreshold))
        {
            var temporaryMaximumX = PlotModel.PlotArea.Right * 2;
            if (modifiedPointsToRender[0].X < -movePointThreshold)
            {
                var vector = modifiedPointsToRender[1] - modifiedPointsToRender[0];
                var k = (-temporaryMaximumX - modifiedPointsToRender[0].X) / vector.X;
                var x = modifiedPointsToRender[0].X + k * vector.X;
                var y = modifiedPointsToRender[0].Y + k * vector.Y;
                var pt = new ScreenPoint(x, y);
                modifiedPointsToRender[0] = pt;
            }
            if (modifiedPointsToRender.Last().X > movePointThreshold)
            {
                var vector = modifiedPointsToRender[^2] - modifiedPointsToRender.Last();
                // This end correction uses points 0 and 1 directly, so it assumes a two-point
                // line.
                var k = (temporaryMaximumX - modifiedPointsToRender[1].X) / vector.X;
                var x = modifiedPointsToRender[1].X + k * vector.X;
                var y = modifiedPointsToRender[1].Y + k * vector.Y;
                var pt = new ScreenPoint(x, y);
                modifiedPointsToRender[^1] = pt;
            }
        }
        
        base.RenderLine(rc, clippingRect, modifiedPointsToRender);
    }
}
