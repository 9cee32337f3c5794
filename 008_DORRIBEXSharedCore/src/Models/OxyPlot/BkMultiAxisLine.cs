/*
 * A line annotation whose X can follow the x axis's absolute maximum or the middle of the visible
 * window, or be hidden, and whose clip area can span several y axes. Render sets X, then
 * recomputes and caches the screen points. It draws the clipped line and places optional text
 * along the drawn part. HitTestOverride works on the cached points.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BkMultiAxisLine: LineAnnotation
{
    private bool _stickToAbsoluteMaxX;
    private bool _centerCursorInWindow;
    private IList<ScreenPoint>? _screenPoints;
        
    /// <summary>
    /// Setting this true clears CenterCursorInWindow and vice versa; the mutual setters stop
    /// because setting false triggers nothing further.
    /// </summary>
    public bool StickToAbsoluteMaxX 
    { 
        get => _stickToAbsoluteMaxX; 
        set 
        { 
            _stickToAbsoluteMaxX = value; 
            if (value)
                CenterCursorInWindow = false;
        }
    }
    public bool CenterCursorInWindow
    {
        get => _centerCursorInWindow;
        set 
        {
            _centerCursorInWindow = value;
            if (value) 
                StickToAbsoluteMaxX = false;
        }
    }

    public bool Hide { get; set; }
    /// <summary>
    /// When set, the clip rectangle's top comes from MaxYAxis and its bottom from MinYAxis,
    /// overriding the YAxis or plot-area bounds.
    /// </summary>
    public Axis? MaxYAxis { get; set; }
    public Axis? MinYAxis { get; set; }

    public override void Render(IRenderContext rc)
    {
        // Hide is checked last, so it overrides both placement modes.
        if (StickToAbsoluteMaxX)
        {
            // prevents the line from appearing *before* the last time data point.
            // prevents the line partly hiding when partially hovering the last data point
            X = XAxis?.AbsoluteMaximum - (XAxis!.ActualMaximum - XAxis.ActualMinimum) * 0.005 ?? double.NaN;
        }
            
        if (CenterCursorInWindow)
        {
            if (XAxis is null)
                X = double.NaN;
            else
            {
                var currMin = XAxis.ActualMinimum;
                var currMax = XAxis.ActualMaximum;
                X = (currMin + currMax) / 2;
            }
        }
            
        if (Hide) 
            X = double.NaN;

        // X must be final before these calls, since the screen points are derived from it; the
        // cached points also serve hit testing.
        CalculateActualMinimumsMaximums();
        _screenPoints = GetScreenPoints();

        var clippingRect = GetClippingRectangle();
        var allPoints = new List<ScreenPoint>();
        var lineStyle = LineStyleHelper.GetDashArray(LineStyle);
        // The clipped, drawn points are collected into allPoints, and the text is placed along
        // those rather than along the unclipped line.
        rc.DrawClippedLine(
            clippingRect,
            _screenPoints,
            16,
            GetSelectableColor(Color),
            StrokeThickness,
            lineStyle,
            LineJoin,
            Aliased,
            null,
            allPoints.AddRange);
            
        // position and angle of text
        var margin = TextMargin;

        if (TextHorizontalAlignment == HorizontalAlignment.Center)
        {
            margin = 0;
        }
        else
        {
            // A label that isn't centered is moved inward from its nearer end: forward when
            // TextLinePosition is below 0.5, backward otherwise.
            margin *= TextLinePosition < 0.5 ? 1 : -1;
        }

        if (GetPointAtRelativeDistance(allPoints, TextLinePosition, margin, out var position, out var angle))
        {
            // Folds the angle into -90..90 so text is never upside down; for example, 135 becomes
            // -45.
            if (angle < -90)
            {
                angle += 180;
            }

            if (angle > 90)
            {
                angle -= 180;
            }

            switch (TextOrientation)
            {
                case AnnotationTextOrientation.Horizontal:
                    angle = 0;
                    break;
                case AnnotationTextOrientation.Vertical:
                    angle = -90;
                    break;
            }

            var aRad = angle / 180 * Math.PI;
            // Padding runs along the line's direction: backward for right alignment, none for
            // center, forward for any other alignment.
            var iHA = 1;
            if (TextHorizontalAlignment == HorizontalAlignment.Right)
            {
                iHA = -1;
            }

            if (TextHorizontalAlignment == HorizontalAlignment.Center)
            {
                iHA = 0;
            }

            position += new ScreenVector(
                iHA * TextPadding * Math.Cos(aRad),
                iHA * TextPadding * Math.Sin(aRad));

            if (!string.IsNullOrEmpty(Text))
            {
                var actualTextPosition = GetActualTextPosition(() => position);
                // An explicit TextPosition switches the angle to TextRotation.
                if (TextPosition.IsDefined())
                {
                    angle = TextRotation;
                }

                if (ClipText)
                {
                    var cc = new CohenSutherlandClipping(clippingRect);
                    // With ClipText set, the label is drawn only when its padded anchor lies
                    // inside the clip rectangle.
                    if (cc.IsInside(position))
                    {
                        rc.DrawClippedText(
                            clippingRect,
                            actualTextPosition,
                            Text,
                            ActualTextColor,
                            ActualFont,
                            ActualFontSize,
                            ActualFontWeight,
                            angle,
                            TextHorizontalAlignment,
                            TextVerticalAlignment);
                    }
                }
                else
                {
                    rc.DrawText(
                        actualTextPosition,
                        Text,
                        ActualTextColor,
                        ActualFont,
                        ActualFontSize,
                        ActualFontWeight,
                        angle,
                        TextHorizontalAlignment,
                        TextVerticalAlignment);
                }
            }
        }
    }
    private OxyRect GetClippingRectangle()
    {
        // Each y bound falls back from the Max/Min axis to YAxis when ClipByYAxis is set, and
        // otherwise to the plot area; the x bounds follow XAxis only when ClipByXAxis is set.
        var TopScreenY = MaxYAxis?.ScreenMin.Y ??
                          (ClipByYAxis ? YAxis!.ScreenMin.Y : PlotModel.PlotArea.Top);
        var BottomScreenY = MinYAxis?.ScreenMax.Y ??
                             (ClipByYAxis ? YAxis!.ScreenMax.Y : PlotModel.PlotArea.Bottom);

        return OxyRect.Create(
            ClipByXAxis ? XAxis!.ScreenMin.X : PlotModel.PlotArea.Left,
            TopScreenY,
            ClipByXAxis ? XAxis!.ScreenMax.X : PlotModel.PlotArea.Right,
            BottomScreenY);
    }
    /// <summary>
    /// Gets a point at the specified distance from the beginning of the polyline.
    /// </summary>
    /// <param name="pts">The points.</param>
    /// <param name="p">The distance relative to the total length of the polyline (0 to 1).</param>
    /// <param name="margin">The margin.</param>
    /// <param name="position">The point.</param>
    /// <param name="angle">The angle.</param>
    /// <returns>True if a point was found.</returns>
    private static bool GetPointAtRelativeDistance(
        IList<ScreenPoint>? pts, double p, double margin, out ScreenPoint position, out double angle)
    {
        if (pts is null || pts.Count == 0)
        {
            position = default;
            angle = 0;
            return false;
        }

        var length = 0.0;
        // The first pass sums the polyline length, and the second finds the segment holding the
        // target distance and interpolates within it. For (0,0) to (0,100) with p 0.5 and margin
        // 10, the target is 60, giving (0,60) at 90 degrees.
        for (var i = 1; i < pts.Count; i++)
        {
            length += (pts[i] - pts[i - 1]).Length;
        }

        var lengthToMove = (length * p) + margin;
        var tolerance = 1e-8;
        length = 0.0;
        for (var i = 1; i < pts.Count; i++)
        {
            var l = (pts[i] - pts[i - 1]).Length;
            if (lengthToMove >= length - tolerance && lengthToMove <= length + l + tolerance)
            {
                var relativeDistanceMoved = (lengthToMove - length) / l;
                var pt = new ScreenPoint(
                    (pts[i].X * relativeDistanceMoved) + (pts[i - 1].X * (1 - relativeDistanceMoved)),
                    (pts[i].Y * relativeDistanceMoved) + (pts[i - 1].Y * (1 - relativeDistanceMoved)));
                position = pt;

                // Calculate the angle
                var dx = pts[i].X - pts[i - 1].X;
                var dy = pts[i].Y - pts[i - 1].Y;

                angle = Math.Atan2(dy, dx) / Math.PI * 180;
                return true;
            }

            length += l;
        }

        // A target beyond either end gives the first point, angle 0 and false, so Render draws no
        // text.
        position = pts[0];
        angle = 0;
        return false;
    }
    protected override HitTestResult? HitTestOverride(HitTestArguments? args)
    {
        // A hit needs the nearest point on the cached polyline to be closer than the tolerance,
        // and the result reports that nearest point.
        if (_screenPoints is null || args is null)
            return null;
            
        var nearestPoint = ScreenPointHelper.FindNearestPointOnPolyline(args.Point, _screenPoints);
        var distance = (args.Point - nearestPoint).Length;
        if (distance < args.Tolerance)
        {
            return new HitTestResult(this, nearestPoint);
        }

        return null;
    }
}
