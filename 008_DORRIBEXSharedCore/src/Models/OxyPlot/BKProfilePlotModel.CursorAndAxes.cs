/*
 * Manages the main cursor, the y-axis layout, axis hit testing, overload markers and tagged series
 * or annotations on a profile plot. Most methods take the SyncRoot lock before they touch Series,
 * Annotations or Axes. The three cursor annotations (MainCursor, MainCursorTop, MainCursorBottom)
 * are re-added to Annotations whenever they are missing, and EnsureAxes is called on each one
 * after it is added. Overload markers are three-point PolygonAnnotations: AddOverloads builds them
 * from the current axis scales, and RealignOverloads reshapes them when those scales change.
 * String tags pick out items: an EvolutionString prefix, an "Impulse" substring, or "time".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Changes the visibility of evolution series and cursor text annotations whose tag starts
        /// with EvolutionString. When totalMinusExlude is true, only items whose tag contains the
        /// TotalMinusExclude marker name are affected; when it is false, only items without it are
        /// affected. The plot is invalidated with a data update only if at least one item actually
        /// changed.
        /// </summary>
        public void SetEvolutionsVisibility(bool show, bool totalMinusExlude)
        {
            lock (SyncRoot)
            {
                bool invalidate = false;
                
                foreach (var s in Series)
                {
                    var tag = s.Tag as string;
                    if (tag != null && tag.StartsWith(EvolutionString))
                    {
                        // The two clauses together form a filter on the marker name. For example,
                        // a tag that contains "TotalMinusExclude" passes only when
                        // totalMinusExlude is true.
                        if((totalMinusExlude == false || tag.Contains(BKMarkerType.TotalMinusExclude.ToString())) &&
                           (totalMinusExlude == true || !tag.Contains(BKMarkerType.TotalMinusExclude.ToString())))
                        {
                            if(s.IsVisible != show)
                                invalidate = true;
                            s.IsVisible = show;
                        }
                    }
                }
                
                // Annotations use the same filter as the series, but they are compared through
                // Visible instead of IsVisible.
                foreach (var a in Annotations.OfType<CursorTextAnnotation>())
                {
                    var tag = a.Tag as string;
                    if (tag != null &&tag.StartsWith(EvolutionString))
                    {
                        if ((totalMinusExlude == false || tag.Contains(BKMarkerType.TotalMinusExclude.ToString())) &&
                            (totalMinusExlude == true || !tag.Contains(BKMarkerType.TotalMinusExclude.ToString())))
                        {
                            if(a.Visible != show)
                                invalidate = true; 
                            a.Visible = show;
                        }
                    }
                }
                
                if(invalidate)
                    InvalidatePlot(true);
            }
        }

        public virtual TimeSpan GetVisibleTimeSpan(DateTime start, DateTime end)
        {
            return end - start;
        }


        public void SetAbsoluteMinMax(DateTime start, DateTime end)
        {
            lock (SyncRoot)
            {
                TimeAxis.SetAbsoluteMinimum(start.ToDouble());
                TimeAxis.SetAbsoluteMaximum(end.ToDouble());
            }
        }

        /// <summary>
        /// Removing and then appending each cursor moves it to the end of Annotations, so it is
        /// drawn after the others; MainCursorBottom ends up last. If an annotation was present
        /// twice, one copy survives the Remove, so Contains is true and nothing is appended. This
        /// method takes no lock itself; UpdateMainCursor calls it under SyncRoot.
        /// </summary>
        public void SetMainCursorOnTop()
        {
            Annotations.Remove(MainCursor);
            if (!Annotations.Contains(MainCursor))
            {
                Annotations.Add(MainCursor);
                MainCursor.EnsureAxes();
            }

            Annotations.Remove(MainCursorTop);
            if (!Annotations.Contains(MainCursorTop))
            {
                Annotations.Add(MainCursorTop);
                MainCursorTop.EnsureAxes();
            }

            Annotations.Remove(MainCursorBottom);
            if (!Annotations.Contains(MainCursorBottom))
            {
                Annotations.Add(MainCursorBottom);
                MainCursorBottom.EnsureAxes();
            }
        }

        /// <summary>
        /// With the default NaN, the cursor keeps its current X and the time text annotation is
        /// still ensured. The plot is invalidated after the lock is released, without a data
        /// update.
        /// </summary>
        public void UpdateMainCursor(double x = double.NaN)
        {
            lock (SyncRoot)
            {
                SetMainCursorOnTop();

                if (double.IsNaN(x))
                    x = MainCursor.X;

                MainCursor.X = x;
                EnsureCursorTimeAnnotation();
            }

            InvalidatePlot(false);
        }

        /// <summary>
        /// Sets StickToAbsoluteMaxX on all three cursor parts, restores any missing part, and turns
        /// off centring of the time axis around the cursor.
        /// </summary>
        public void SetCursorLiveUpdate(bool liveUpdate)
        {
            lock (SyncRoot)
            {
                MainCursor.StickToAbsoluteMaxX = liveUpdate;
                MainCursorTop.StickToAbsoluteMaxX = liveUpdate;
                MainCursorBottom.StickToAbsoluteMaxX = liveUpdate;
                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }

                if (!Annotations.Contains(MainCursorTop))
                {
                    Annotations.Add(MainCursorTop);
                    MainCursorTop.EnsureAxes();
                }

                if (!Annotations.Contains(MainCursorBottom))
                {
                    Annotations.Add(MainCursorBottom);
                    MainCursorBottom.EnsureAxes();
                }

                TimeAxis.CenteredAroundCursor = false;
            }
        }

        /// <summary>
        /// Sets CenterCursorInWindow on all three cursor parts. TimeAxis.CenteredAroundCursor is
        /// set to true whatever value center has.
        /// </summary>
        public void AutoCenterCursor(bool center)
        {
            lock (SyncRoot)
            {
                MainCursor.CenterCursorInWindow = center;
                MainCursorTop.CenterCursorInWindow = center;
                MainCursorBottom.CenterCursorInWindow = center;

                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }

                if (!Annotations.Contains(MainCursorTop))
                {
                    Annotations.Add(MainCursorTop);
                    MainCursorTop.EnsureAxes();
                }

                if (!Annotations.Contains(MainCursorBottom))
                {
                    Annotations.Add(MainCursorBottom);
                    MainCursorBottom.EnsureAxes();
                }

                TimeAxis.CenteredAroundCursor = true;
            }
        }

        /// <summary>
        /// Returns the first cursor text annotation tagged "time". If there is none, the
        /// CursorTimeAnnotation instance is added and bound to its axes.
        /// </summary>
        protected CursorTextAnnotation EnsureCursorTimeAnnotation()
        {
            lock (SyncRoot)
            {
                var cursor = Annotations.OfType<CursorTextAnnotation>()
                    .FirstOrDefault(a => a.Tag is string && a.Tag.Equals("time"));
                if (cursor == null)
                {
                    cursor = CursorTimeAnnotation;
                    Annotations.Add(cursor);
                    cursor.EnsureAxes();
                }

                return cursor;
            }
        }

        /// <summary>
        /// Uses the actual, rendered range, so an axis showing 100 to 300 gives 200.
        /// </summary>
        public double GetTimeAxisMidPoint()
        {
            return (TimeAxis.ActualMinimum + TimeAxis.ActualMaximum) / 2;
        }

        /// <summary>
        /// Only the top and bottom cursor parts take the offset; MainCursor is left unchanged.
        /// </summary>
        public void ChangeCursorCircleOffset(double offset)
        {
            MainCursorBottom.Offset = offset;
            MainCursorTop.Offset = offset;
        }

        public void HideCursor(bool hide)
        {
            MainCursor.Hide = hide;
            MainCursorTop.Hide = hide;
            MainCursorBottom.Hide = hide;
        }

        /// <summary>
        /// Widens the range on each side by expandedPercentage percent of its length, on a 0 to 100
        /// scale. For example, 10:00:00 to 10:10:00 (600 s) at 5 gives 30 s on each side, so
        /// 09:59:30 to 10:10:30. Sentinel bounds are returned unchanged, which keeps the Subtract
        /// and Add calls from overflowing the DateTime range.
        /// </summary>
        public virtual (DateTime, DateTime) GetExpandedMinMax(DateTime min, DateTime max, double expandedPercentage)
        {
            if (min == DateTime.MinValue || max == DateTime.MaxValue)
                return (min, max);

            var minimum = min.Subtract(TimeSpan.FromSeconds(((max - min).TotalSeconds * expandedPercentage) / 100));
            var maximum = max.Add(TimeSpan.FromSeconds(((max - min).TotalSeconds * expandedPercentage) / 100));

            return (minimum, maximum);
        }

        /// <summary>
        /// Moves the matching axis to the left side and stretches it from 0 up to the marker axis
        /// start, as fractions of the plot height. An unknown key does nothing.
        /// </summary>
        public void SetToFullAxis(string axisKey)
        {
            lock (SyncRoot)
            {
                var axis = Axes.FirstOrDefault(a => a.Key == axisKey);
                if (axis != null)
                {
                    axis.StartPosition = 0;
                    axis.EndPosition = _markerAxisStartPosition;
                    axis.Position = AxisPosition.Left;
                }
            }
        }

        /// <summary>
        /// Hides every axis except the kept one, MarkerAxis and axes at the bottom position. The
        /// DB, vibration and logarithmic axes are then stretched from 0 up to the marker axis
        /// start, or up to 1 when the marker axis is hidden. Any other key keeps its axis
        /// visibility and extent unchanged.
        /// </summary>
        public void HideAllOtherAxis(string axisToKeep)
        {
            foreach (var a in Axes)
            {
                if (a.Key != axisToKeep && a != MarkerAxis && a.Position != AxisPosition.Bottom)
                    a.IsAxisVisible = false;
            }

            var left = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
            var right = 0;

            if (axisToKeep == DBAxis.Key)
            {
                DBAxis.EndPosition = left;
                DBAxis.StartPosition = right;
                DBAxis.IsAxisVisible = true;
            }
            else if (axisToKeep == VibrationAxis.Key)
            {
                VibrationAxis.EndPosition = left;
                VibrationAxis.StartPosition = right;
                VibrationAxis.IsAxisVisible = true;
            }
            else if (axisToKeep == LogarithmicYAxis.Key)
            {
                LogarithmicYAxis.EndPosition = left;
                LogarithmicYAxis.StartPosition = right;
                LogarithmicYAxis.IsAxisVisible = true;
            }
        }

        public double GetMarkerAxisMin()
        {
            lock (SyncRoot)
            {
                return MarkerAxis.ActualMinimum;
            }
        }

        /// <summary>
        /// The query is deferred, so it is evaluated only when the caller enumerates it.
        /// </summary>
        private IEnumerable<BKExcludeAreaAnnotation> GetExclusionAreas()
        {
            lock (SyncRoot)
            {
                return Annotations.OfType<BKExcludeAreaAnnotation>();
            }
        }


        /// <summary>
        /// Besides the base hit test, the strip between the right edge of the plot area and the
        /// right edge of the plot-and-axis area counts as a y-axis hit. This applies only while at
        /// least one weather axis is visible.
        /// </summary>
        public override bool IsYAxisHit(ScreenPoint point)
        {
            lock (SyncRoot)
            {
                if (base.IsYAxisHit(point))
                    return true;

                var anyWeatherAxesActive = Axes.OfType<WeatherAxis>().Any(a => a.IsAxisVisible);
                if (!anyWeatherAxesActive)
                    return false;

                return point.X > PlotArea.Right &&
                       point.X < PlotAndAxisArea.Right;
            }
        }


        /// <summary>
        /// True when the point lies left of the plot area, which is where left-positioned axes are
        /// drawn.
        /// </summary>
        public bool IsLeftSideOfPlot(ScreenPoint point)
        {
            lock (SyncRoot)
            {
                var plotArea = PlotArea;

                return plotArea.Left > point.X;
            }
        }

        /// <summary>
        /// Visible dB, logarithmic and weather axes are tested in their order in Axes, and the
        /// first hit is returned. Weather axes use the side-aware test; the others use OxyPlot hit
        /// testing with a tolerance of 5. Returns null when no axis is hit.
        /// </summary>
        public Axis GetYAxis(ScreenPoint screenPoint, bool leftSide)
        {
            lock (SyncRoot)
            {
                var visibleAxes = Axes.Where(x => (x is DBAxis && x.IsAxisVisible) ||
                                                  (x is BKLogarithmicYAxis && x.IsAxisVisible) ||
                                                  (x is WeatherAxis && x.IsAxisVisible));

                foreach (var a in visibleAxes)
                {
                    var isHit = a is WeatherAxis
                        ? IsAxisHit(a as WeatherAxis, screenPoint, leftSide)
                        : a.HitTest(new HitTestArguments(screenPoint, 5)) != null;
                    if (isHit)
                        return a;
                }

                return null;
            }
        }

        /// <summary>
        /// On the left side only the vertical extent between ScreenMin.Y and ScreenMax.Y is
        /// checked. On the right side the point must also lie within the weather axis's horizontal
        /// screen band, so a right-side axis that is not a WeatherAxis is never reported as hit.
        /// </summary>
        private static bool IsAxisHit(LinearAxis axis, ScreenPoint point, bool leftSide)
        {
            if (!axis.IsAxisVisible)
                return false;

            if (leftSide && axis.Position == AxisPosition.Left)
            {
                if (point.Y >= axis.ScreenMin.Y && point.Y <= axis.ScreenMax.Y)
                    return true;
            }
            else if (!leftSide && axis.Position == AxisPosition.Right)
            {
                if (axis is WeatherAxis weatherAxis)
                {
                    if (point.Y >= axis.ScreenMin.Y && point.Y <= axis.ScreenMax.Y &&
                        point.X > weatherAxis.AxisScreenAreaX.Item1 && point.X < weatherAxis.AxisScreenAreaX.Item2)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tags are matched by substring, and the first data series with a match wins. A
        /// LogarithmicAxis is returned before the LinearAxis check; any other axis type, or no
        /// matching series, gives null.
        /// </summary>
        public Axis GetYAxisFromSeries(string identifier)
        {
            lock (SyncRoot)
            {
                if (!Series.Any(x => (string)x.Tag != null && ((string)x.Tag).Contains(identifier)))
                    return null;

                BKStepAreaSeries s = DataSeries.FirstOrDefault(x => (string)x.Tag != null && ((string)x.Tag).Contains(identifier));
                if (s == null)
                    return null;

                if (s.YAxis is LogarithmicAxis axi)
                    return axi;
                if (s.YAxis is LinearAxis lax)
                    return lax;

                return null;
            }
        }

        /// <summary>
        /// Hook for derived classes; the base implementation does nothing.
        /// </summary>
        protected virtual void TextAnnotationToView(TextAnnotation annotation)
        {

        }

        /// <summary>
        /// The axis is found by key among LinearAxis instances only. Engineering formatting is
        /// never requested for the dB axis. Only weather axes take the CanScale flag and the unit
        /// title.
        /// </summary>
        public void UpdateAxisUnit(string axisKey, string unit, bool canScale, bool useEngineering)
        {
            var axis = Axes.OfType<LinearAxis>().FirstOrDefault(a => a.Key.Equals(axisKey));
            if (axis != null)
            {
                axis.AutoScaleProfile(axis is WeatherAxis, useEngineering && axisKey != DBAxis.Key);
                if (axis is WeatherAxis weatherAxis)
                {
                    weatherAxis.CanScale = canScale;
                    weatherAxis.TitleUnit = unit;
                }
            }
        }

        /// <summary>
        /// Converts the Y values of every step-area series bound to the old unit's axis key through
        /// WeatherUnitConverter. The series keeps its YAxisKey here.
        /// </summary>
        public void UpdateSeriesPoints(string parameter, ParameterUnit oldUnit, ParameterUnit newUnit)
        {
            lock (SyncRoot)
            {
                var weatherSeries = Series.OfType<BKStepAreaSeries>().Where(s =>
                    s.YAxisKey == WeatherUnitConverter.ToAxisKey(oldUnit));

                foreach (var s in weatherSeries)
                {
                    // ToList materializes the converted points before Clear. Without it, the
                    // deferred Select would read from the list after it had been emptied.
                    var newPoints = s.Points.Select(p => new DataPoint(p.X,
                        WeatherUnitConverter.GetWeatherValue(p.Y, parameter, oldUnit, newUnit))).ToList();
                    s.Points.Clear();
                    s.Points.AddRange(newPoints);
                }
            }
        }

        /// <summary>
        /// The snapshot taken by ToList lets Annotations be modified inside the loop without
        /// invalidating the enumerator.
        /// </summary>
        public void RemoveAllAnnotations()
        {
            lock (SyncRoot)
            {
                var annotations = Annotations.ToList();
                foreach (var a in annotations)
                    Annotations.Remove(a);
            }
        }

        /// <summary>
        /// Every PolygonAnnotation is treated as an overload marker and removed.
        /// </summary>
        public void RemoveOverloads()
        {
            lock (SyncRoot)
            {
                var overloads = Annotations.OfType<PolygonAnnotation>().ToList();
                foreach (var o in overloads)
                    Annotations.Remove(o);
            }
        }

        /// <summary>
        /// Each timestamp, shifted by 1 ms, becomes a red downward triangle: its apex sits at the
        /// dB axis's actual maximum, and its base lies 10 screen units above with a half-width of
        /// 5. Dividing by an axis Scale (screen units per data unit) turns these screen offsets
        /// into data units; with TimeAxis.Scale = 2, the half-width is 2.5 time units.
        /// </summary>
        public void AddOverloads(ObservableCollection<DateTime> overloads)
        {
            lock (SyncRoot)
            {
                foreach (var dt in overloads)
                {
                    var min = dt.AddMilliseconds(1).ToDouble();
                    var overload = new PolygonAnnotation
                    {
                        YAxisKey = "dBAxis",
                        Fill = ColorHelper.ToOxyColor(BKColors.SecondaryRed),
                        Stroke = ColorHelper.ToOxyColor(BKColors.SecondaryRed),
                    };

                    // The apex must stay at index 2, because RealignOverloads reads its X from
                    // that position.
                    overload.Points.AddRange(new[]
                    {
                        new DataPoint(min - (5.0 / TimeAxis.Scale), DBAxis.ActualMaximum + (10.0 / DBAxis.Scale)),
                        new DataPoint(min + (5.0 / TimeAxis.Scale), DBAxis.ActualMaximum + (10.0 / DBAxis.Scale)),
                        new DataPoint(min, DBAxis.ActualMaximum)
                    });
                   
                    Annotations.Add(overload);
                }
            }
        }

        /// <summary>
        /// Any three-point polygon annotation is rebuilt around its apex X using the current axis
        /// scales and dB maximum, so the triangles keep their on-screen size after zooming.
        /// </summary>
        public virtual void RealignOverloads()
        {
            lock (SyncRoot)
            {
                // realign overloads
                foreach (var a in Annotations.OfType<PolygonAnnotation>().Where(o => o.Points.Count == 3))
                {
                    // Points[2] is reassigned last because the two base points read its X first.
                    a.Points[0] = new DataPoint(a.Points[2].X - (5.0 / TimeAxis.Scale),
                        DBAxis.ActualMaximum + (10.0 / DBAxis.Scale));
                    a.Points[1] = new DataPoint(a.Points[2].X + (5.0 / TimeAxis.Scale),
                        DBAxis.ActualMaximum + (10.0 / DBAxis.Scale));
                    a.Points[2] = new DataPoint(a.Points[2].X, DBAxis.ActualMaximum);
                }
            }
        }

        public void RemoveImpulseMarkings(bool invalidate = true)
        {
            lock (SyncRoot)
            {
                // A series matches through Tag.ToString containing "Impulse", while annotations
                // match only when their tag is a string. Both lists are copied before removal;
                // invalidation, when requested, runs after the lock is released.
                List<Series> toBeRemoved = Series.Where(s => s.Tag?.ToString().Contains("Impulse") == true).ToList();
                foreach (var s in toBeRemoved)
                    Series.Remove(s);

                var toBeRemovedA = Annotations.Where(s => (s.Tag as string)?.Contains("Impulse") == true).ToList();
                foreach (var s in toBeRemovedA)
                    Annotations.Remove(s);
            }

            if (invalidate)
                InvalidatePlot(true);
        }
    }
}
