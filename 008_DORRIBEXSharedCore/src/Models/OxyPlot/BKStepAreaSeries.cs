using PRIROLOR.Platform.Data;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using LinearAxis = OxyPlot.Axes.LinearAxis;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BKStepAreaSeries : LineSeries
{
    public const double DefaultBarWidthSwitch = 3;

    /// <summary>
    /// When the width of the bars of the stepped area graph drops below this threshold,
    /// draw a line instead of doing the step area curve.
    /// Based on the task at hand of dealing with issue #1817 - avoid heavy recomputations 
    /// that kill mobile app performance.
    /// </summary>
    public double BarWidthSwitch { set; get; } = DefaultBarWidthSwitch;

    public int CPBIndex { get; set; }

    public string BBParameterName { get; set; }

    public LineStyle VerticalLineStyle { get; set; }

    public double VerticalStrokeThickness { get; set; }
    
    public BKTimeSpan StepSize { get; set; }
    
    public BKTimeSpan ElapsedTimeLastPoint { get; set; }
    public DateTime NextSampleStartAfterLoadedData { get; set; }
    public DateTime NextSampleStartBeforeLoadedData { get; set; }

    public bool FillArea { set; get; } = true;
    
    /// <summary>
    /// Flag to Enable/Disable Aliasing
    /// </summary>
    public bool Aliasing { set; get; } = false;
    
    public bool AddExtraPointForNaN { get; set; }
    
    public string SlmSerialNumber { get; set; }
    
    public string Name { set; get; }

    public BKStepAreaSeries()
    {
        VerticalStrokeThickness = 1;
        StrokeThickness = 1;
        VerticalLineStyle = LineStyle;
    }

    /// <summary>
    /// Always returns null, so this series never feeds the tracker; the axis check changes nothing.
    /// </summary>
    public override TrackerHitResult GetNearestPoint(ScreenPoint point, bool interpolate)
    {
        if (XAxis == null || YAxis == null)
            return null;   

        return null;
    }

    public override void Render(IRenderContext rc)
    {
        // The cast throws if the series sits in a model of another type; a series not yet added
        // yields null and skips the active check.
        BKProfilePlotModel plotModel = (BKProfilePlotModel)PlotModel;
        if (plotModel != null && !plotModel.PlotActive) return;

        // Get the actual points collection of this series
        var actualPoints = ActualPoints;

        // Ensure that we have points to be rendered
        if (actualPoints == null || actualPoints.Count == 0)
        {
        }
        else
        {
            if (XAxis == null)
            {
                return;
            }           

            EnsureAxes();

            // Before going into the potential heavy processing, try to see if we are "zoomed out" to a certain level
            // and if that's the case, just draw a line.
            if (ActualPoints.Count > 1)
            {
                var max = DateTimeAxis.ToDateTime(XAxis.ActualMaximum);
                var min = DateTimeAxis.ToDateTime(XAxis.ActualMinimum);
                // A zero-width visible range would give a division by zero below, so nothing is
                // drawn.
                if (min == max) return;
                var width = PlotModel.PlotArea.Width;
                if (XAxis is BkDateTimeAxis)
                {
                    // Only the fraction of the plot width that actually shows data counts toward
                    // pixels per second.
                    width = PlotModel.PlotArea.Width * ((BkDateTimeAxis)XAxis).VisibleDataPercentage;
                }

                var vista = (plotModel != null)
                    ? plotModel.GetVisibleTimeSpan(min, max)
                    : max - min;
                // Example: 300 px over 600 s gives 0.5 px per second, so a 10 s step is 5 px wide
                // and still drawn as steps with the default switch of 3.
                var timeRangePerPixel = width / vista.TotalSeconds;
                var barWidthPixels = StepSize.TotalSeconds * timeRangePerPixel;
                // At or below the switch, or on a quick request, the plain LineSeries rendering
                // runs instead of the step build.
                if (barWidthPixels <= BarWidthSwitch
                    || (plotModel != null && plotModel.QuickRequest))
                {
                    // skip the fancy stair step data and just draw a line
                    base.Render(rc);
                    return;
                }
            }

            OxyRect clippingRect = GetClippingRect();
            
            // Get the screen points, and their "ticks"
            var (screenPoints, ticksScreenPoints) = ToStepGraphScreenCoordinates(rc, this.ActualPoints);
 
            RenderPoints(rc, screenPoints, ticksScreenPoints);

            if (LabelFormatString != null)
                RenderPointLabels(rc, clippingRect);
        }
    }

    private void RenderPoints(IRenderContext renderContext, IList<ScreenPoint> linePoints,
        IList<ScreenPoint> markerPoints)
    {
        // NaN in VerticalStrokeThickness means "same as the horizontal stroke".
        var verticalStrokeThickness = double.IsNaN(this.VerticalStrokeThickness)
            ? StrokeThickness
            : this.VerticalStrokeThickness;

        var clippingRect = this.GetClippingRect();

        var markerFill = this.GetSelectableColor(this.ActualColor);
        
        var dashArray = LineStyleHelper.GetDashArray(VerticalLineStyle);

        if (!string.IsNullOrEmpty(ToolTip))
            renderContext.SetToolTip(ToolTip);

        // Draw the lines
        if (StrokeThickness > 0 && ActualLineStyle != LineStyle.None)
        {
            // Segments are split only when verticals differ in thickness or style; otherwise one
            // polyline is cheaper.
            if (!verticalStrokeThickness.Equals(StrokeThickness) || VerticalLineStyle != ActualLineStyle)
            {
                // Split the line points to allow separate colouring of the vertical lines
                var horizontalLinePoints = new List<ScreenPoint>();
                var verticalLinePoints = new List<ScreenPoint>();
                // Step points alternate horizontal and vertical edges; when the list opens with a
                // riser (same X), that riser is taken first so pair (ii, ii+1) is a tread
                // and (ii+1, ii+2) a riser.
                var start = linePoints.Count > 1 && linePoints[0].X.Equals(linePoints[1].X) ? 1 : 0;
                if (start == 1)
                {
                    verticalLinePoints.Add(linePoints[0]);
                    verticalLinePoints.Add(linePoints[1]);
                }
                for (int ii = start; ii + 2 < linePoints.Count; ii += 2)
                {
                    horizontalLinePoints.Add(linePoints[ii]);
                    horizontalLinePoints.Add(linePoints[ii + 1]);
                    verticalLinePoints.Add(linePoints[ii + 1]);
                    verticalLinePoints.Add(linePoints[ii + 2]);
                }

                // The loop stops before the last pair, so the closing tread is added here.
                if (linePoints.Count > 1 && (linePoints.Count - start) % 2 == 0)
                {
                    horizontalLinePoints.Add(linePoints[linePoints.Count - 2]);
                    horizontalLinePoints.Add(linePoints[linePoints.Count - 1]);
                }
                
                RenderingExtensions.DrawClippedLineSegments(renderContext, clippingRect, horizontalLinePoints,
                    this.GetSelectableColor(this.ActualColor), this.StrokeThickness, this.ActualDashArray,
                    this.LineJoin,
                    Aliasing);
                RenderingExtensions.DrawClippedLineSegments(renderContext, clippingRect, verticalLinePoints,
                    this.GetSelectableColor(this.ActualColor), verticalStrokeThickness, dashArray,
                    this.LineJoin,
                    Aliasing);
            }
            else
            {
                RenderingExtensions.DrawClippedLine(renderContext, clippingRect, linePoints, 0,
                    this.GetSelectableColor(this.ActualColor), this.StrokeThickness, this.ActualDashArray,
                    this.LineJoin, Aliasing);
            }
        }

        if (MarkerType != MarkerType.None)
        {
            renderContext.DrawMarkers(clippingRect, markerPoints,
                this.MarkerType, this.MarkerOutline, new double[] { this.MarkerSize }, this.MarkerFill,
                this.MarkerStroke, this.MarkerStrokeThickness, 0);
        }
    }

    /// <summary>
    /// Add additional ticks to the data points to give the rectangular shape representing the step area.
    /// </summary>
    /// <param name="dataPoints">List of data points to tick out</param>
    /// <returns>A list of screen points for the stepped stream drawing, 
    /// and also a list of the "tick" screen points for the top of the step</returns> 
    private ( List<ScreenPoint> screenPoints, List<ScreenPoint> ticksScreenPoints) 
        ToStepGraphScreenCoordinates(IRenderContext rc, List<DataPoint> dataPoints)
    {

        var screenPoints = new List<ScreenPoint>();
        
        var ticksScreenPoints = new List<ScreenPoint>();

        var lastX = double.NaN;

        var lastY = double.NaN;

        if (dataPoints == null || dataPoints.Any() == false)
            return (screenPoints, ticksScreenPoints);

        // remove any leading NaN's so we can get a valid lastY to start the first bar and not draw a line down from NaN...
        var pointsToRender = dataPoints;
        // This removes from the list passed in, which is ActualPoints, so leading NaN points are
        // gone from the series itself.
        while (pointsToRender.Count > 0 && double.IsNaN(pointsToRender[0].Y))
            pointsToRender.RemoveAt(0);

        var wasLastNaN = false;
        foreach (var dataPoint in pointsToRender)
        {
            // processing NaN -- the point provides no height for the bar, but we want
            // to output the prior height down to x axis to show the disruption
            if (!this.IsValidPoint(dataPoint))
            {
                // Only the first NaN after a valid value closes the bar; consecutive NaNs just
                // keep the run empty.
                if (!wasLastNaN && !double.IsNaN(lastY))
                {
                    // Issue #1819: Add an additional screen position a half step width in on the left 
                    // to avoid the step before falling to the axis from continuing right to left (back up)
                    // incorrectly, as it was doing before this fix.
                    if (!wasLastNaN && double.IsNaN(lastX) && AddExtraPointForNaN && pointsToRender.Count > 1)
                    {
                        // The first sample spacing stands in for the step width when no previous
                        // screen X exists.
                        var parchange = pointsToRender[1].X - pointsToRender[0].X;
                        var p = new DataPoint(dataPoint.X - parchange, lastY);
                        var screenPointDate = Transform(p);
                        screenPoints.Add(screenPointDate);
                    }
                    
                    var ticksScreenPoint = Transform(dataPoint.X, lastY);

                    if (!double.IsNaN(lastX))
                    {
                        screenPoints.Add(new ScreenPoint(lastX, ticksScreenPoint.Y));
                    }

                    if (!wasLastNaN)
                    {
                        screenPoints.Add(ticksScreenPoint);
                        ticksScreenPoints.Add(ticksScreenPoint);
                    }
                }
                // reset/end it at the axis
                if (screenPoints.Count > 0)
                    RenderPoints(rc, screenPoints, ticksScreenPoints);
                // After a NaN the next valid point starts a new run, with lastX reset so no riser
                // links across the gap.
                screenPoints.Clear();
                ticksScreenPoints.Clear();
                lastX = double.NaN;
                wasLastNaN = true;
            }
            else if (double.IsNaN(lastY))
            {
                // first point in the series.  we don't have enough info to draw a bar - so save off y and set lastx to nan to indicate the next point
                // where we can draw the step.
                lastY = dataPoint.Y;
            }
            else
            {
                var screenPoint = Transform(dataPoint.X, lastY);
                // Screen Y below zero is clamped to the top edge of the canvas.
                if (screenPoint.Y < 0) screenPoint = new ScreenPoint(screenPoint.X, 0);

                // Adds a leading tread start one sample spacing left, so the first bar has width
                // instead of starting at the riser.
                if (!wasLastNaN && double.IsNaN(lastX) && AddExtraPointForNaN && pointsToRender.Count > 1)
                {
                    var parchange = pointsToRender[1].X - pointsToRender[0].X;
                    var p = new DataPoint(dataPoint.X - parchange, lastY);
                    var screenPointDate = Transform(p);
                    screenPoints.Add(screenPointDate);
                }
                
                // Riser from the previous X at the old height, then across at the same height to
                // this X.
                if (!double.IsNaN(lastX))
                {
                    screenPoints.Add(new ScreenPoint(lastX, screenPoint.Y));
                }

                if (!wasLastNaN)
                {
                    screenPoints.Add(screenPoint);
                    ticksScreenPoints.Add(screenPoint);
                }
                    

                lastX = screenPoint.X;
                // The next tread is drawn at this point's Y, so every value spans from its X to
                // the next X.
                lastY = dataPoint.Y;
                wasLastNaN = false;
            }
        }

        // Empty after leading NaN removal gives a default point at (0,0), which is still
        // transformed and drawn.
        var lastDataPoint = pointsToRender.LastOrDefault();
        var finalPoint = this.Transform(lastDataPoint.X, lastDataPoint.Y);
        if(finalPoint.Y < 0) finalPoint = new ScreenPoint(finalPoint.X, 0);
        screenPoints.Add(new ScreenPoint(finalPoint.X, finalPoint.Y));
        // The final bar extends ElapsedTimeLastPoint past the last sample so the last value has
        // width.
        var finalDay = Axis.ToDouble(DateTimeAxis.ToDateTime(lastDataPoint.X) + ElapsedTimeLastPoint.TimeSpan);
        finalPoint = this.Transform(finalDay, lastDataPoint.Y);
        if(finalPoint.Y < 0) finalPoint = new ScreenPoint(finalPoint.X, 0);
        screenPoints.Add(new ScreenPoint(finalPoint.X, finalPoint.Y));

        return (screenPoints, ticksScreenPoints);

    }
}
