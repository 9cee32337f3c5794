/*
 * Draws wind direction as a row of arrow annotations instead of a stepped area, and never calls
 * the base step-area rendering. Render narrows the series' X range to the visible axis, removes
 * arrows lying in the series' range, then adds evenly spaced arrows, each turned by the step value
 * that MatchPointsSeries finds at its X.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public class BKWindDirectionSeries : BKStepAreaSeries
{

    public override void Render(IRenderContext rc)
    {
        BKProfilePlotModel plotModel = (BKProfilePlotModel)PlotModel;
        if (ActualPoints == null || ActualPoints.Count == 0) return;

        double min = MinX;
        double max = MaxX;
        // Only the ends that reach past the visible axis are clamped, so the arrows spread over
        // the part of the series that is on screen.
        if (MaxX > XAxis.ActualMaximum && MinX < XAxis.ActualMinimum)
        {
            min = XAxis.ActualMinimum;
            max = XAxis.ActualMaximum;
        }
        else if (MaxX > XAxis.ActualMaximum && MinX > XAxis.ActualMinimum)
        {
            min = MinX;
            max = XAxis.ActualMaximum;
        }
        else if (MinX < XAxis.ActualMinimum)
        {
            min = XAxis.ActualMinimum;
            max = MaxX;
        }
        EnsureAxes();

        if (ActualPoints.Count > 1)
        {
            // The arrows are copied to a list so they can be removed from the model while looping.
            List<BKArrowAnnotation> arrowAnnotations = plotModel.Annotations.OfType<BKArrowAnnotation>().ToList();

            foreach (var annotation in
                     arrowAnnotations.Where(a =>
                         (a.EndPoint.X >= MinX) && (a.EndPoint.X <= MaxX)))
                plotModel.Annotations.Remove(annotation);

            var totalScreenLength = max - min;
            double relSeriesPercent = SeriesPercent;
            // There is one arrow per 10 percent, capped at 10: SeriesPercent 100 gives 10, and 45
            // gives 4.5, which rounds to 5.
            var arrowCount =
                Math.Round(0.10 * ((relSeriesPercent > 100) ? 100 : relSeriesPercent),
                    MidpointRounding.AwayFromZero);
            // Using count + 1 gaps keeps arrows off both ends; a range of 110 with 10 arrows puts
            // them at min+10 through min+100.
            var distanceAtScreen = totalScreenLength / (arrowCount + 1);

            for (var i = 0; i < arrowCount; i++)
            {
                var endPointToDraw = new DataPoint(distanceAtScreen + min + (i * distanceAtScreen),
                    YAxis.ActualMaximum - (YAxis.ActualMaximum - YAxis.ActualMinimum) * 0.05);
                var windArrow = new WindDirectionAnnotation();
                var matchedY = MatchPointsSeries(endPointToDraw.X, ActualPoints);
                var direction = matchedY + 90;
                // A value of 0 becomes 90 degrees, which gives the screen vector (0, 14).
                var angularDirection = (direction / 360) * Math.PI * 2;
                var arrowVector = new ScreenVector(Math.Cos(angularDirection), Math.Sin(angularDirection)) * 14;
                windArrow.ArrowAnnotation.EndPoint = endPointToDraw;
                windArrow.ArrowAnnotation.ArrowDirection = arrowVector;
                windArrow.ArrowAnnotation.Color = BKColors.PrimaryGrey.ToOxyColor();
                plotModel.Annotations.Add(windArrow.ArrowAnnotation);
                windArrow.ArrowAnnotation.EnsureAxes();
            }
        }
    }

    /// <summary>
    /// Returns the Y of the point before the first point with a larger X; for points at X 1, 2 and
    /// 3, a target of 2.5 gives the Y at X 2. Otherwise it returns 0.
    /// </summary>
    private static double MatchPointsSeries(double newdatapoint, List<DataPoint> dataPoints)
    {
        var first = dataPoints.FirstOrDefault((DataPoint a) => a.X > newdatapoint);
        for (var i = 0; i < dataPoints.Count; i++)
            if (!(i < 1))
                if (first.X == dataPoints[i].X)
                    return dataPoints[i - 1].Y;
        return 0;
    }
    protected virtual double SeriesPercent
    {
        get { return 100; }
    }
}
