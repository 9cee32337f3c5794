/*
 * Draws and inspects the decay overlay of the profile plot: a horizontal reference level, and a
 * regression set made of two draggable vertical handles, the level lines and shading between them,
 * the decay line and a time label. Every overlay element carries a string tag, and
 * ShowReferenceLine and ShowRegressionLine first remove everything whose tag starts with their
 * prefix, so each call replaces the previous drawing instead of adding to it. Changes to
 * annotations, series and axes happen inside lock (SyncRoot), the plot's own lock.
 * GetDecayPointVerticalLine finds the handles again by those tags when the user clicks, and
 * ValuesOfTypeOutsideRange tells whether tagged series leave the visible dB range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;
using RectangleAnnotation = OxyPlot.Annotations.RectangleAnnotation;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    // The decay (reverberation) members of the profile plot, taken over from the left-out
    // Models/BKOxyPlot/BKProfilePlotModel.cs copy: reference line, regression line and its
    // handles, cursor fill, out-of-range check.
    public partial class BKProfilePlotModel
    {
        /// <summary>
        /// Autoscales the dB axis (does nothing while autoscale is off).
        /// </summary>
        public void AutoScaleDBAxis() => AutoScaleAxis(DBAxis);

        /// <summary>
        /// Shows the dB axis from minimum to maximum (as BKOxyPlot.BKPlotModel.SetDBRange does).
        /// </summary>
        private void SetDBRange(double minimum, double maximum)
        {
            lock (SyncRoot)
            {
                // OxyPlot's Axis.Zoom does nothing while IsZoomEnabled is false, so zoom is
                // switched on just for this call and then off again, keeping user zooming of the
                // dB axis disabled.
                DBAxis.IsZoomEnabled = true;
                DBAxis.Zoom(minimum, maximum);
                DBAxis.IsZoomEnabled = false;
            }

            // false redraws with the new axis range without making the series update their data.
            InvalidatePlot(false);
        }

        /// <summary>
        /// Fills both cursor circles; the regression-line handles drawn afterwards take the same fill.
        /// </summary>
        public void SetCursorFillThemeColor(System.Drawing.Color cursorFill)
        {
            // Handle points created by ShowRegressionLine copy MainCursorTop.Fill when they are
            // built, so a new fill shows on the handles only after the next ShowRegressionLine.
            MainCursorTop.Fill = cursorFill.ToOxyColor();
            MainCursorBottom.Fill = cursorFill.ToOxyColor();
        }

        /// <summary>
        /// Replaces the reference line with a solid green horizontal line at level on the dB axis;
        /// a NaN level removes it and draws nothing.
        /// </summary>
        public void ShowReferenceLine(float level)
        {
            lock (SyncRoot)
            {
                // Matches by prefix, so any annotation whose tag starts with "ReferenceLine" is
                // removed, not only the one this method adds.
                var oldreferenceLineToRemove = Annotations?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("ReferenceLine")).ToList();
                if (oldreferenceLineToRemove != null)
                {
                    foreach (var lineToRemove in oldreferenceLineToRemove)
                        Annotations.Remove(lineToRemove);
                }
                
                // The removal above has already run, so NaN works as a clear request.
                if (float.IsNaN(level))
                    return;

                var referenceLine = new LineAnnotation
                {
                    Tag = "ReferenceLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Solid,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = level
                };
                Annotations.Add(referenceLine);
                // EnsureAxes binds the annotation to the axes named by XAxisKey and YAxisKey;
                // without it the new annotation would have no axes to place it by.
                referenceLine.EnsureAxes();
            }
        }

        // ReSharper disable once CyclomaticComplexity
        // ReSharper disable once FlagArgument
        public void ShowRegressionLine(Marker decay, DecayEditLineEnum selectedDecayLine)
        {
            lock (SyncRoot)
            {
                // Every annotation and series added below has a tag starting with
                // "RegressionLine", so these two removals clear the whole previous drawing,
                // including the shading, the shadow line and the time label.
                var oldreferenceLineToRemove = Annotations?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("RegressionLine")).ToList();
                if (oldreferenceLineToRemove != null)
                {
                    foreach (var lineToRemove in oldreferenceLineToRemove)
                        Annotations.Remove(lineToRemove);
                }
                var oldSeriesToRemove = Series?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("RegressionLine")).ToList();
                if (oldSeriesToRemove != null)
                {
                    foreach (var lineToRemove in oldSeriesToRemove)
                        Series.Remove(lineToRemove);
                }

                // Only the first DecayFunction among the marker's range functions is drawn; a null
                // marker or one without a decay function just leaves the plot cleared.
                var decayFunction = decay?.RangeFunctions?.OfType<DecayFunction>().FirstOrDefault();

                if (decayFunction == null)
                    return;

                // Edited points win over the calculated ones as soon as there is any, and the code
                // below reads indices 0, 1 and 2, so the chosen evolution needs at least three
                // points.
                var evolutionToShow = decayFunction.EditedEvolution.Any() ? decayFunction.EditedEvolution : decayFunction.Evolution;

                // HACK to make sure that the points are displayed correctly inside wpf window,
                //  because the plot is not updated before these points are drawn
                //  need to later update the point in the 'Updating' method of the plot below to have them at the correct time
                if (!decayFunction.EditedEvolution.Any() && evolutionToShow[0].Time == evolutionToShow[1].Time)
                {
                    // Puts the three points in the middle of the visible time span: with a time
                    // axis showing 10 to 20, all three get the time 15.
                    var newTime = ((TimeAxis.ActualMinimum + ((TimeAxis.ActualMaximum - TimeAxis.ActualMinimum) / 2)).ToDateTime());
                    evolutionToShow[0].Time = newTime;
                    evolutionToShow[1].Time = newTime;
                    evolutionToShow[2].Time = newTime;
                }

                // Vertical line 1
                var verticalLine = new LineAnnotation
                {
                    Tag = "RegressionLine1",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = selectedDecayLine == DecayEditLineEnum.First ? 4 : 2,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = selectedDecayLine == DecayEditLineEnum.First ? LineStyle.Solid : LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    X = evolutionToShow[0].Time.ToDouble(),
                };
                // The vertical line of the selected handle is drawn 4 thick and solid, the other
                // one 2 thick and dotted, so the user sees which edge is being edited.
                Annotations.Add(verticalLine);
                verticalLine.EnsureAxes();

                // Vertical line 2
                var verticalLine2 = new LineAnnotation
                {
                    Tag = "RegressionLine2",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = selectedDecayLine == DecayEditLineEnum.Second ? 4 : 2,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = selectedDecayLine == DecayEditLineEnum.Second ? LineStyle.Solid : LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    X = evolutionToShow[1].Time.ToDouble(),
                };
                Annotations.Add(verticalLine2);
                verticalLine2.EnsureAxes();

                // Shaded from the first point's level upwards, with no other bound, so everything
                // above the upper regression level is covered.
                var topRectangle = new RectangleAnnotation
                {
                    Tag = "RegressionLineBox",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = _selectionAnnotationColorFill,
                    StrokeThickness = 0,
                    Layer = AnnotationLayer.AboveSeries - 1,
                    MinimumY = evolutionToShow[0].Value
                };
                Annotations.Add(topRectangle);
                topRectangle.EnsureAxes();

                // Shaded from the second point's level downwards; together with the top rectangle
                // this leaves only the band between the two levels unshaded.
                var bottomRactangle = new RectangleAnnotation
                {
                    Tag = "RegressionLineBox",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = _selectionAnnotationColorFill,
                    StrokeThickness = 0,
                    Layer = AnnotationLayer.AboveSeries - 1,
                    MaximumY = evolutionToShow[1].Value
                };
                Annotations.Add(bottomRactangle);
                bottomRactangle.EnsureAxes();

                // Horizontal line 1
                var horizLine1 = new LineAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = evolutionToShow[0].Value
                };
                Annotations.Add(horizLine1);
                horizLine1.EnsureAxes();

                // Horizontal line 2
                var horizLine2 = new LineAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = evolutionToShow[1].Value
                };
                Annotations.Add(horizLine2);
                horizLine2.EnsureAxes();

                if (decayFunction.RegressionPointsActual != null && decayFunction.RegressionPointsActual.Count > 0)
                {
                    // Handle points share the tags RegressionLine1 and RegressionLine2 with the
                    // vertical lines they belong to; their outline turns light green once the
                    // decay is edited and its calculated data is valid.
                    var peakPoint1 = new PointAnnotation
                    {
                        Tag = "RegressionLine1",
                        YAxisKey = "dBAxis",
                        XAxisKey = "DateAxis",
                        Fill = MainCursorTop.Fill,
                        Shape = MarkerType.Circle,
                        Stroke = decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData ? BKColors.BrandMediumGreenLight.ToOxyColor() : BKColors.PrimaryGreen.ToOxyColor(),
                        StrokeThickness = 1,
                        Size = 5,
                        X = decayFunction.RegressionPointsActual[0].Time.ToDouble(),
                        Y = decayFunction.RegressionPointsActual[0].Value
                    };
                    Annotations.Add(peakPoint1);
                    peakPoint1.EnsureAxes();

                    var peakPoint2 = new PointAnnotation
                    {
                        Tag = "RegressionLine2",
                        YAxisKey = "dBAxis",
                        XAxisKey = "DateAxis",
                        Fill = MainCursorTop.Fill,
                        Shape = MarkerType.Circle,
                        Stroke = decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData ? BKColors.BrandMediumGreenLight.ToOxyColor() : BKColors.PrimaryGreen.ToOxyColor(),
                        StrokeThickness = 1,
                        Size = 5,
                        X = decayFunction.RegressionPointsActual[1].Time.ToDouble(),
                        Y = decayFunction.RegressionPointsActual[1].Value
                    };
                    Annotations.Add(peakPoint2);
                    peakPoint2.EnsureAxes();
                }

                // shadow initial decay line - only if points are moved
                if (decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData)
                {
                    // After an edit, the original calculated decay stays visible in light green
                    // behind the edited one for comparison.
                    var shadowLine = new BKLineSeries
                    {
                        Tag = "RegressionLineShadow",
                        IsVisible = true,
                        Color = BKColors.BrandMediumGreenLight.ToOxyColor(),
                        XAxisKey = "DateAxis",
                        YAxisKey = "dBAxis",
                        StrokeThickness = 2,
                        LineStyle = LineStyle.Solid
                    };
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[0].Time.ToDouble(), decayFunction.Evolution[0].Value));
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[1].Time.ToDouble(), decayFunction.Evolution[1].Value));
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[2].Time.ToDouble(), decayFunction.Evolution[2].Value));
                    Series.Add(shadowLine);
                    shadowLine.SetAxes();
                }

                // The decay line runs through the three evolution points in order; the third point
                // marks where the decay time is read.
                var decayLine = new BKLineSeries
                {
                    Tag = "RegressionLine",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 2.0f,
                    LineStyle = LineStyle.Solid
                };
                decayLine.Points.Add(new DataPoint(evolutionToShow[0].Time.ToDouble(), evolutionToShow[0].Value));
                decayLine.Points.Add(new DataPoint(evolutionToShow[1].Time.ToDouble(), evolutionToShow[1].Value));
                decayLine.Points.Add(new DataPoint(evolutionToShow[2].Time.ToDouble(), evolutionToShow[2].Value));
                Series.Add(decayLine);
                decayLine.SetAxes();

                var peakPointDecay = new PointAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = MainCursorTop.Fill,
                    Shape = MarkerType.Circle,
                    Stroke = BKColors.PrimaryGreen.ToOxyColor(),
                    StrokeThickness = 1,
                    Size = 5,
                    X = decayLine.Points[2].X,
                    Y = decayLine.Points[2].Y
                };
                Annotations.Add(peakPointDecay);
                peakPointDecay.EnsureAxes();

                // The dB range is at least -60 to 20; a deeper decay pushes the bottom down, for
                // example MinLevel 20 and StartLevel 95 give -75, so the axis shows about -75 to
                // 20.
                SetDBRange(Math.Min(decayFunction.MinLevel - decayFunction.StartLevel, -60) - 0.00001, 20);

                #region TimeAnnotationDecayPoint
                var peakTimeAnnotation = new CursorTextAnnotation
                {
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Stroke = BKColors.PrimaryGreen.ToOxyColor(),
                    Background = BKColors.PrimaryGreen.ToOxyColor(),
                    TextColor = OxyColors.White,
                    TextVerticalAlignment = global::OxyPlot.VerticalAlignment.Middle,
                    TextHorizontalAlignment = global::OxyPlot.HorizontalAlignment.Center,
                    Tag = "RegressionLine t20Time",
                    TextPosition = new DataPoint(double.NaN, double.NaN),
                    Visible = true
                };
                // The label sits at the third point's time on the bottom of the dB axis, moved on
                // screen by CursorTimeAnnotationOffset.
                peakTimeAnnotation.TextPosition = new DataPoint(peakPointDecay.X, DBAxis.ActualMinimum);
                peakTimeAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
                // The value at IndexDisplay of the result spectrum is shown in seconds with two
                // decimals; float.MinValue marks no result and shows as "---".
                peakTimeAnnotation.Text = decayFunction.ResultCPBSpectrum().Values[decayFunction.IndexDisplay] == float.MinValue ? "---" : $"{decayFunction.ResultCPBSpectrum().Values[decayFunction.IndexDisplay]:n2} s";

                Annotations.Add(peakTimeAnnotation);
                peakTimeAnnotation.SetAxes();

                var lineHorizintalStart = new BKLineSeries
                {
                    Tag = "RegressionLine",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 1.0f,
                    LineStyle = LineStyle.Dash
                };
                // Dashed line at the third point's level, from the marker's start time minus the
                // decay function's offset up to the third point.
                lineHorizintalStart.Points.Add(new DataPoint((decay.StartTime - decayFunction.OffsetTime).ToDouble(), decayLine.Points[2].Y + 0.00001));
                lineHorizintalStart.Points.Add(new DataPoint(decayLine.Points[2].X, decayLine.Points[2].Y + 0.00001));
                Series.Add(lineHorizintalStart);
                lineHorizintalStart.SetAxes();
                // Drawn as a series, not as a LineAnnotation, so GetDecayPointVerticalLine never
                // returns this line as a handle.
                var lineVerticalEnd = new BKLineSeries
                {
                    Tag = "RegressionLine vertical",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 1.0f,
                    LineStyle = LineStyle.Dash
                };
                lineVerticalEnd.Points.Add(new DataPoint(decayLine.Points[2].X, decayLine.Points[2].Y + 0.00001));
                // Runs from the third point straight down to the bottom of the dB axis, under the
                // time label.
                lineVerticalEnd.Points.Add(new DataPoint(decayLine.Points[2].X, DBAxis.ActualMinimum));
                Series.Add(lineVerticalEnd);
                lineVerticalEnd.SetAxes();
                // move Xstart time by 1 seconds so that line does not overlap with calced value
                TimeAxis.Minimum = (ProfileStartTime - TimeSpan.FromSeconds(1)).ToDouble();

                #endregion
            }


            // true makes the series update their data as well, which the added line series need;
            // this runs after the lock has been released.
            InvalidatePlot(true);
        }

        /// <summary>
        /// Returns true when a series whose tag contains identifier has a point inside the visible
        /// time range that lies below or above the visible dB range, for example a point at 25 dB
        /// inside the shown time with the axis showing -60 to 20.
        /// </summary>
        public bool ValuesOfTypeOutsideRange(string identifier)
        {
            lock (SyncRoot)
            {
                // Tags are matched with Contains, so "RegressionLine" covers every regression
                // series, including the shadow line and the dashed lines.
                if (!Series.Any(x => x.Tag != null && ((string)x.Tag).Contains(identifier)))
                {
                    return false;
                }
                var series = DataSeries.Where(x => x.Tag != null && ((string)x.Tag).Contains(identifier));

                foreach (var s in series)
                {
                    // Points outside the shown time window are ignored, so only what the user can
                    // currently see is checked.
                    var s2 = s.Points.Where(p => p.X <= TimeAxis.ActualMaximum && p.X >= TimeAxis.ActualMinimum).ToList();

                    if (s2.Any(p => p.Y < DBAxis.ActualMinimum || p.Y > DBAxis.ActualMaximum))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Hit-tests the plot at a screen point with a tolerance of 20 and returns the regression
        /// handle line found there, or null.
        /// </summary>
        public LineAnnotation GetDecayPointVerticalLine(ScreenPoint hitPoint)
        {
            lock (SyncRoot)
            {
                var ha = new HitTestArguments(hitPoint, 20);
                var results = HitTest(ha);
                // Only vertical LineAnnotations with a string tag containing "RegressionLine"
                // pass; among the elements drawn here these are the two handle lines, whose tags
                // RegressionLine1 and RegressionLine2 tell the caller which one was hit. The
                // horizontal reference and level lines never match.
                return results?.Select((h) => h.Element).OfType<LineAnnotation>().FirstOrDefault((l) =>
                    l.Type == LineAnnotationType.Vertical && l.Tag is string && ((string)l.Tag).Contains("RegressionLine"));
            }
        }
    }
}
