/*
 * Extension helpers for OxyPlot models. They look up axes, add measurement values as data points,
 * zoom and reset date axes within a guarded window, auto-scale value axes, pick gridline spacings,
 * map spectrum kinds to series types, style step-area series, and build or split measurement label
 * keys. Each public AutoScale method gathers a minimum and maximum from the matching series, and
 * sometimes from text annotations, then hands them to AutoScale or AutoScaleEngineering, which
 * does the zoom. With setToMax, DBAxis and BKLogarithmicYAxis keep ValueMin and ValueMax across
 * calls, so their range only grows until it is reset.
 */
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data.Peltavel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using Axis = OxyPlot.Axes.Axis;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class OxyPlotExtensions
    {
        public static bool TryGetAxis(this PlotModel model, string axisName, out Axis axis)
        {
            if (model == null)
            {
                axis = null;
                return false;
            }

            if (string.IsNullOrEmpty(axisName))
            {
                axis = null;
                return false;
            }

            // A lookup that raises InvalidOperationException is reported as false. Any other
            // result returns true with whatever the lookup gave, which may be the null default
            // passed in, so callers should still null-check axis.
            try
            {
                axis = model.GetAxisOrDefault(axisName, null);
                return true;
            }
            catch (InvalidOperationException)
            {
                axis = null;
                return false;
            }
        }

        public static bool TryGetAxis<TAxis>(this PlotModel model, string axisName, out TAxis axis) where TAxis : Axis
        {
            var result = model.TryGetAxis(axisName, out var genericAxis);
            // This is a direct cast: a null axis stays null, but an axis of another type throws
            // InvalidCastException instead of returning false.
            axis = (TAxis)genericAxis;

            return result;
        }

        public static void AddPointFrom(this LineSeries self, KeyValuePair<DateTime, List<MeasurementValues>> point)
        {
            // The tag names the parameter this series plots, and only a broadband measurement with
            // that parameter name adds a point. If no entry matches, the series is left unchanged.
            var parameter = self.GetParameterFromTag();

            var broadbandMeasurement = point.Value.FirstOrDefault(v => v.Broadband.ParameterName == parameter);

            if (broadbandMeasurement != null)
            {
                var value = broadbandMeasurement.Broadband.Value;
                var dataPoint = ToDataPoint(point.Key, value);

                self.Points.Add(dataPoint);
            }
        }

        public static void AddPointFrom(this LineSeries self, DateTime time, float value)
        {
            self.Points.Add(new DataPoint(Axis.ToDouble(time), GeneralHelper.ToDouble(value, 2)));
        }

        private static string GetParameterFromTag(this LineSeries self)
        {
            // A tag of three space-separated words yields the third, for example "X Y Z" gives
            // "Z". A tag of four words joins the last two, so "X Y Z W" gives "Z W". Any other
            // count gives null, and null matches no parameter name in AddPointFrom.
            var split = self.Tag.ToString().Split(' ');

            if (split.Count() == 3) return split[2];
            if (split.Count() == 4) return split[2] + " " + split[3];
            return null;
        }

        private static DataPoint ToDataPoint(DateTime time, float value)
        {
            return new DataPoint(Axis.ToDouble(time), GeneralHelper.ToDouble(value, 2));
        }

        public static void InsertPointAt(this LineSeries self, int index, DateTime time, float value)
        {
            // The index follows List.Insert rules: it must lie between 0 and the point count,
            // otherwise the call throws.
            self.Points.Insert(index, new DataPoint(Axis.ToDouble(time), GeneralHelper.ToDouble(value, 2)));
        }

        public static void SafeZoom(this BkDateTimeAxis self, double min, double max)
        {
            // An empty or inverted absolute range is replaced with the 45 seconds ending now, so
            // the axis has a valid window before Zoom runs.
            if (self.GetAbsoluteMaximum() <= self.GetAbsoluteMinimum())
            {
                self.SetAbsoluteMaximum(DateTimeAxis.ToDouble(System.DateTime.Now));
                self.SetAbsoluteMinimum(DateTimeAxis.ToDouble(System.DateTime.Now.AddSeconds(-45)));
            }

            // The maximum is raised, never the minimum lowered, so the window is at least
            // MinimumRange wide. Example: with minimum 100 and MinimumRange 10, a maximum of 104
            // becomes 110.
            if (self.GetAbsoluteMaximum() - self.GetAbsoluteMinimum() < self.MinimumRange)
                self.SetAbsoluteMaximum(self.GetAbsoluteMinimum() + self.MinimumRange);
            
            self.Zoom(min, max);
        }

        public static void SafeReset(this BkDateTimeAxis self)
        {
            // Same guard as SafeZoom, except the fallback window runs from 5 seconds before now to
            // 5 seconds after.
            if (self.GetAbsoluteMaximum() <= self.GetAbsoluteMinimum())
            {
                self.SetAbsoluteMinimum(DateTimeAxis.ToDouble(System.DateTime.Now.AddSeconds(-5)));
                self.SetAbsoluteMaximum(DateTimeAxis.ToDouble(System.DateTime.Now.AddSeconds(5)));
            }

            if (self.GetAbsoluteMaximum() - self.GetAbsoluteMinimum() < self.MinimumRange)
            {
                self.SetAbsoluteMaximum(self.GetAbsoluteMinimum() + self.MinimumRange);
            }

            self.Reset();
        }
        
        /// <summary>
        /// Shows the axis from min to max (as a zoom, so a reset returns to the full range).
        /// </summary>
        public static void SetScale(this Axis self, double min, double max) => self.Zoom(min, max);

        public static void AutoScaleSpectrum(this Axis self, bool useEngineering = false)
        {
            // The names run against their contents: series holds the column series on this axis
            // and columnSeries holds the scatter series. Both are filtered by YAxisKey, so only
            // data drawn against this axis counts.
            var series = self.PlotModel.Series.OfType<ColumnSeries>()
                .Where(x => x.YAxisKey == self.Key);

            var columnSeries = self.PlotModel.Series.OfType<ScatterSeries>()
                .Where(x => x.YAxisKey == self.Key);

            var maxColumn = double.MinValue;
            var minColumn = double.MaxValue;
            foreach (var serie in series)
            foreach (var item in serie.Items)
            {
                // Note ugly magic number from Perseus, nan is used
                if (double.IsNaN(item.Value) || item.Value == GeneralHelper.TodB100Float(-32768)) continue;

                minColumn = Math.Min(minColumn, item.Value);
                maxColumn = Math.Max(maxColumn, item.Value);
            }


            var max = double.MinValue;
            var min = double.MaxValue;

            foreach (var serie in columnSeries)
            foreach (var point in serie.Points)
            {
                // Note ugly magic number from Perseus, nan is used
                if (double.IsNaN(point.Y) || point.Y == GeneralHelper.TodB100Float(-32768)) continue;

                min = Math.Min(min, point.Y);
                max = Math.Max(max, point.Y);
            }


            // Column values and scatter points are merged into one range. If neither had a usable
            // value, max stays double.MinValue, and both scale methods then return without
            // zooming.
            max = Math.Max(maxColumn, max);
            min = Math.Min(minColumn, min);

            if (useEngineering)
                self.AutoScaleEngineering(max, min);
            else
                self.AutoScale(max, min, false);
        }

        public static void AutoScaleFFTSpectrum(this Axis self, bool useEngineering, bool setToMax)
        {
            // Unlike AutoScaleSpectrum, this takes every line series in the model, whatever its
            // axis key.
            var series = self.PlotModel.Series.OfType<LineSeries>();
            if (series == null)
                return;

            var xAxis = self.PlotModel.DefaultXAxis;
            // Only points inside the visible X range count. A missing default X axis, or NaN
            // actual limits, widens the limits to the full double range.
            double visibleMin = xAxis != null && !double.IsNaN(xAxis.ActualMinimum) ? xAxis.ActualMinimum : double.MinValue;
            double visibleMax = xAxis != null && !double.IsNaN(xAxis.ActualMaximum) ? xAxis.ActualMaximum : double.MaxValue;
            var max = double.MinValue;
            var min = double.MaxValue;
            foreach (var serie in series)
            foreach (var point in serie.Points.Where(x =>
                         !double.IsNaN(x.Y) && x.Y > GeneralHelper.TodB100Float(-32768) &&
                         !double.IsNegativeInfinity(x.Y)
                         && x.X >= visibleMin && x.X <= visibleMax))
            {
                min = Math.Min(min, point.Y);
                max = Math.Max(max, point.Y);
            }


            // Text annotations tagged "Tone" inside the visible X range can raise the maximum
            // above the curves so their labels fit.
            var toneValues = self.PlotModel.Annotations.OfType<TextAnnotation>()
                .Where(x => x.Tag?.ToString() == "Tone" &&
                            x.TextPosition.X >= visibleMin &&
                            x.TextPosition.X <= visibleMax);

            if (toneValues.Any())
            {
                // Headroom is max/10 in engineering mode, otherwise 5. Example: curves peaking at
                // 80 with a tone label at 90 give 95, or 98 in engineering mode.
                max = Math.Max(max, toneValues.Max(x => x.TextPosition.Y) + (useEngineering ? (max / 10) : 5));
            }

            if (useEngineering)
                self.AutoScaleEngineering(max, min, setToMax);
            else
                self.AutoScale(max, min, false, setToMax);
        }

        private static void AutoScale(this Axis self, double max, double min, bool prettyMaxMin,
            bool setToMax = false)
        {
            // These sentinels mean no data was collected, so the axis keeps its current zoom.
            if (double.MinValue == max || double.MaxValue == min || double.IsNaN(max) || double.IsNaN(min))
                return;

            // Step grows with the spread. Example: max 62 and min 40 give dif 22 and step 10, so
            // range is ceil(32/10)*10 = 40. Then pmax is (102+40)/2 = 71 and pmin is 31. A spread
            // at or below 1 still gets step 2 when min exceeds 100.
            var dif = max - min;
            double step = dif > 5 ? 10 :
                (dif > 1 || min > 100) ? 2 :
                dif > 0.1 ? 0.2 :
                0.0002;
            var range = Math.Ceiling((dif + step) / step) * step;

            // The visible span is never smaller than 6 units, so flat data sits centred in a
            // 6-unit window.
            if (range < 6)
                range = 6;

            var pmax = (max + min + range) / 2;
            var pmin = (max + min - range) / 2;

            if (prettyMaxMin)
            {
                // Rounding uses half the coarse step. Continuing the example, step 5 turns 71 into
                // 70 and 31 into 30. The exact comparisons hold because step was assigned from
                // these same literals.
                step = step == 10 ? 5 :
                    step == 2 ? 1 :
                    step == 0.2 ? 0.1 :
                    0.0001;

                pmax = Math.Round(pmax / step, MidpointRounding.AwayFromZero) * step;
                pmin = Math.Round(pmin / step, MidpointRounding.AwayFromZero) * step;
            }

            // For a DBAxis with setToMax, ValueMin and ValueMax widen with each call and never
            // narrow. The computed range is then replaced by that running range padded by 5 on
            // each side.
            if (setToMax && self is DBAxis axis)
            {
                axis.ValueMin = Math.Min(min, axis.ValueMin);
                axis.ValueMax = Math.Max(max, axis.ValueMax);

                pmin = axis.ValueMin - 5;
                pmax = axis.ValueMax + 5;
            }

            // Zoom is applied with IsZoomEnabled forced on and then restored. Scaling therefore
            // still takes effect on axes where user zooming is switched off.
            var temp = self.IsZoomEnabled;
            self.IsZoomEnabled = true;
            self.Zoom(pmin, pmax);
            self.IsZoomEnabled = temp;
        }


        private static void AutoScaleEngineering(this Axis self, double max, double min, bool setToMax = false)
        {
            if (double.MinValue == max || double.MaxValue == min || double.IsNaN(max) || double.IsNaN(min))
                return;

            // Ten percent padding. Example: max 50 and min 20 give 55 and 18.
            var pmax = max + max / 10.0;
            var pmin = min - Math.Abs(min / 10.0);

            // A logarithmic axis cannot show values at or below zero, so the unpadded minimum is
            // used instead.
            if (self is BKLogarithmicYAxis && pmin < 0) pmin = min;

            if (setToMax)
            {
                if (self is DBAxis axis)
                {
                    // A ValueMin of 0 is taken as the unset state. The running range is reset to
                    // empty sentinels, and this call keeps the plain padded range; accumulation
                    // starts on the next call.
                    if (axis.ValueMin == 0)
                    {
                        axis.ValueMin = double.MaxValue;
                        axis.ValueMax = double.MinValue;
                    }
                    else
                    {
                        axis.ValueMin = Math.Min(min, axis.ValueMin);
                        axis.ValueMax = Math.Max(max, axis.ValueMax);

                        // Padding is a tenth of the accumulated span. Example: a running range of
                        // 10 to 90 with new data 5 to 80 becomes 5 to 90, giving a span of 85 and
                        // a view from -3.5 to 98.5.
                        var range = axis.ValueMax - axis.ValueMin;

                        pmin = axis.ValueMin - range / 10;
                        pmax = axis.ValueMax + range / 10;
                    }
                }

                if (self is BKLogarithmicYAxis logaxis)
                {
                    logaxis.ValueMin = Math.Min(min, logaxis.ValueMin);
                    logaxis.ValueMax = Math.Max(max, logaxis.ValueMax);

                    // Zero becomes double.Epsilon so that Log10 stays finite.
                    if (logaxis.ValueMin.Equals(0)) logaxis.ValueMin = double.Epsilon;

                    var minLog10 = Math.Log10(logaxis.ValueMin);
                    var maxLog10 = Math.Log10(logaxis.ValueMax);

                    // Equal logs would give zero span. Example: both at 100 give log 2, which
                    // becomes 1.8 and 2.2.
                    if (minLog10.Equals(maxLog10))
                    {
                        // Padding
                        minLog10 *= 0.9;
                        maxLog10 *= 1.1;
                    }

                    var range = maxLog10 - minLog10;

                    // Padding is applied in log space. Example: a range of 1 to 1000 gives logs 0
                    // and 3 and a span of 3, so the view runs from about 0.50 to about 1995.
                    pmin = Math.Pow(10, minLog10 - range / 10);
                    pmax = Math.Pow(10, maxLog10 + range / 10);
                }
            }

            var temp = self.IsZoomEnabled;
            self.IsZoomEnabled = true;
            self.Zoom(pmin, pmax);
            self.IsZoomEnabled = temp;
        }

        public static void AutoScaleProfile(this LinearAxis self, bool prettyMaxMin, bool useEngineering)
        {
            // Only visible step-area series drawn against this axis count; wind-direction series
            // are excluded.
            var series = self.PlotModel.Series
                .OfType<BKStepAreaSeries>()
                .Where(s =>
                    s?.IsVisible == true && s.YAxisKey == self?.Key &&
                    s is not BKWindDirectionSeries)
                .ToList();

            if (!series.Any())
                return;

            // Visibility is judged against the date-time axis keyed "DateAxis"; without it nothing
            // is scaled.
            var dateAxis = self.PlotModel.Axes
                .OfType<DateTimeAxis>()
                .FirstOrDefault(a => a.Key == "DateAxis");

            if (dateAxis == null)
                return;

            var max = double.MinValue;
            var min = double.MaxValue;


            foreach (var serie in series)
            {
                var visiblePoints = serie.Points
                    .Where(p => p.X <= dateAxis.ActualMaximum && p.X >= dateAxis.ActualMinimum)
                    .ToList();

                // All() is true for an empty list, so a series with no visible points is skipped
                // along with one whose visible points are all NaN.
                if (visiblePoints.All(p => double.IsNaN(p.Y)))
                    continue;

                var validPoints = visiblePoints
                    .Where(p => !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) &&
                                Math.Abs(p.Y - GeneralHelper.TodB100Float(-32768)) > float.Epsilon).ToList();

                if (!validPoints.Any())
                    continue;
                max = Math.Max(max, validPoints.Max(p => p.Y));
                min = Math.Min(min, validPoints.Min(p => p.Y));
            }

            // Impulse annotations count whatever their X position, unlike tones in
            // AutoScaleFFTSpectrum. In engineering mode the headroom is max/10 of the maximum so
            // far, so it changes as the loop raises max.
            var impulses = self.PlotModel.Annotations
                .OfType<TextAnnotation>()
                .Where(a => a.Tag is string tag && tag == "Impulse");

            foreach (var impulse in impulses)
                max = Math.Max(max, impulse.TextPosition.Y + (useEngineering ? max / 10 : 5));

            if (useEngineering)
                AutoScaleEngineering(self, max, min);
            else
                AutoScale(self, max, min, prettyMaxMin);
        }
        
        public static void AutoScaleProfile(this LogarithmicAxis self, bool prettyMaxMin, bool useEngineering)
        {
            var series = self.PlotModel.Series
                .OfType<BKStepAreaSeries>()
                .Where(s =>
                    s?.IsVisible == true && s.YAxisKey == self?.Key &&
                    s is not BKWindDirectionSeries)
                .ToList();

            if (series.Count == 0)
                return;

            var dateAxis = self.PlotModel.Axes
                .OfType<DateTimeAxis>()
                .FirstOrDefault(a => a.Key == "DateAxis");

            if (dateAxis == null) return;


            var max = double.MinValue;
            var min = double.MaxValue;
            foreach (var serie in series)
            {
                var visiblePoints = serie.Points
                    .Where(p => p.X <= dateAxis.ActualMaximum && p.X >= dateAxis.ActualMinimum)
                    .ToList();

                if (visiblePoints.All(p => double.IsNaN(p.Y)))
                    continue;

                var validPoints = visiblePoints
                    .Where(p => !double.IsNaN(p.Y) && p.Y > 0).ToList();

                if (!validPoints.Any())
                    continue;
                max = Math.Max(max, validPoints.Max(p => p.Y));
                min = Math.Min(min, validPoints.Min(p => p.Y));
            }


            var impulses = self.PlotModel.Annotations
                .OfType<TextAnnotation>()
                .Where(a => a.Tag is string tag && tag == "Impulse");

            foreach (var impulse in impulses)
                max = Math.Max(max, impulse.TextPosition.Y + (useEngineering ? max / 10 : 5));

            if (useEngineering)
                AutoScaleEngineering(self, max, min);
            else
                AutoScale(self, max, min, prettyMaxMin);
        }

        public static void AutoScaleWeather(this WeatherAxis self, bool prettyMaxMin)
        {
            // Series selection and point filtering match the linear AutoScaleProfile, but impulses
            // are ignored and the engineering scale is never used.
            var series = self.PlotModel.Series
                .OfType<BKStepAreaSeries>()
                .Where(s =>
                    s != null && s.IsVisible && s.YAxisKey == self?.Key &&
                    s is not BKWindDirectionSeries)
                .ToList();

            if (!series.Any())
                return;

            var dateAxis = self.PlotModel.Axes
                .OfType<DateTimeAxis>()
                .FirstOrDefault(a => a.Key == "DateAxis");

            if (dateAxis == null) return;

            var max = double.MinValue;
            var min = double.MaxValue;


            foreach (var serie in series)
            {
                var visiblePoints = serie.Points
                    .Where(p => p.X <= dateAxis.ActualMaximum && p.X >= dateAxis.ActualMinimum)
                    .ToList();

                if (visiblePoints.All(p => double.IsNaN(p.Y)))
                    continue;

                var validPoints = visiblePoints
                    .Where(p => !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) &&
                                Math.Abs(p.Y - GeneralHelper.TodB100Float(-32768)) > float.Epsilon).ToList();

                if (!validPoints.Any())
                    continue;
                max = Math.Max(max, validPoints.Max(p => p.Y));
                min = Math.Min(min, validPoints.Min(p => p.Y));
            }

            // setToMax is not passed, so the scale always follows the currently visible data
            // rather than a running range.
            AutoScale(self, max, min, prettyMaxMin);
        }

        public static double GetGridlineSpacing(this double span)
        {
            var gridlineSpacingAdvice = new[] { 20.0, 10.0, 5.0, 2.0, 1.0 };
            // Candidates run from large to small, so the first spacing that fits at least four
            // times into the span wins. Example: span 30 gives 7.5, which picks 5. Span 1 gives
            // 0.25, where nothing fits and the result falls back to 0.5.
            return gridlineSpacingAdvice.FirstOrDefault(spacing => span / 4 >= spacing, 0.5);
        }

        public static double GetGridlineSpacingVibration(this double span)
        {
            var gridlineSpacingAdvicePeakWithTreshold = new[]
            {
                5000.0, 2000.0, 1000.0, 500.0, 200.0, 100.0, 50.0, 20.0, 10.0, 5.0, 2.0, 1.0,
                0.5, 0.2, 0.1, 0.05, 0.02, 0.01, 0.005, 0.002, 0.001, 0.0005, 0.0002, 0.0001, 0.00005, 0.00002, 0.00001
            };
            // Same rule over a 1-2-5 ladder. Example: span 0.3 gives 0.075, which picks 0.05.
            // Spans below 0.00004 fall back to 0.000005.
            return gridlineSpacingAdvicePeakWithTreshold.FirstOrDefault(spacing => span / 4 >= spacing, 0.000005);
        }

        public static Axis GetXAxis(this PlotModel self, string name)
        {
            // Without a name, the first axis at the bottom or top is taken as the X axis; with a
            // name, the axis key must match. Either way the result is null when nothing matches.
            return string.IsNullOrEmpty(name)
                    ? self.Axes.FirstOrDefault(x => x.Position == AxisPosition.Bottom || x.Position == AxisPosition.Top)
                    : self.Axes.FirstOrDefault(x => x.Key == name);
        }
        
        public static double AddSeconds(this double self, double seconds)
        {
            // The value is read as an OxyPlot date number, so adding seconds goes through DateTime
            // rather than adding raw units.
            return Axis.ToDouble(DateTimeAxis.ToDateTime(self).AddSeconds(seconds));
        }

        public static Type ToOxyplotType(this SpectrumType self)
        {
            switch (self)
            {
                case SpectrumType.Column:
                case SpectrumType.Spectrum:
                    return typeof(BKColumnSeries);
                case SpectrumType.Peak:
                    return typeof(BKScatterSeries);
                // Curves of the building-acoustics result plots (ResultSpectrumPlotModel and its
                // kin draw these types).
                case SpectrumType.Linear:
                // The band values' line of the background plots, and the curves the overviews
                // collect one per function or fan.
                case SpectrumType.Calculation:
                case SpectrumType.Calculated:
                case SpectrumType.OverviewAverage:
                case SpectrumType.BackgroundFan:
                    return typeof(LineSeries);
                case SpectrumType.Area:
                    return typeof(AreaSeries);
                case SpectrumType.Dashed:
                    return typeof(Models.BKOxyPlot.DashedLineSeries);
                case SpectrumType.Unknown:
                    return null;
            }
            // Unknown and any kind not listed here both yield null, so callers must handle a null
            // type.
            return null;
        }

        public static DateTime OxyPlotPrecission(DateTime time)
        {
            // Oxyplot has limited precision of up to 0.5 ms, OPC_S-13839
            return DateTimeAxis.ToDateTime(Axis.ToDouble(time));
        }

        public static OxyColor Map(this OxyColor self, double value, double fromSource, double toSource,
            double fromTarget, double toTarget)
        {
            // ToHsv yields hue, saturation and value in that order. Only saturation is scaled, by
            // the mapped value.
            var hsv = self.ToHsv();

            hsv[1] *= GeneralHelper.Map(value, fromSource, toSource, fromTarget, toTarget);

            // Dim colours are brightened by a quarter. The cutoff keeps the result below 0.9375.
            if (hsv[2] < 0.75)
                hsv[2] *= 1.25;
            
            return OxyColor.FromHsv(hsv);
        }

        public static void AddRange<T>(this ICollection<T> self, IEnumerable<T> items)
        {
            // A null source is ignored rather than throwing. Items are added one by one, so
            // duplicates are kept.
            if (items == null)
                return;
            
            foreach (var item in items)
            {
                self.Add(item);
            }
        }

        public static BKStepAreaSeries ApplyParameterStyle(this BKStepAreaSeries series, AcousticalWeightingType weightingType, Dictionary<string, GraphSettings> lineGraphStyles = null)
        {
            if (series == null) return series;
            
            var lineStyle = LineStyle.None;
            
            if (lineGraphStyles != null)
            {

                var keyValuePair = lineGraphStyles.FirstOrDefault(c => c.Key == weightingType.ToString());
                // A missing weighting key yields a default pair with a null Value, which leaves
                // the style at None.
                lineStyle = keyValuePair.Value?.DefaultValue.ToEnum<LineStyle>() ?? LineStyle.None;
                // Thickness is 1 or 2 only when the stored text is exactly "1" or "2"; any other
                // text, or a missing entry, gives 1. Thickness is set only when a style dictionary
                // is supplied.
                var lineThickness = keyValuePair.Value?.Value == "1" ? 1 :
                    keyValuePair.Value?.Value == "2" ? double.Parse(keyValuePair.Value.Value) :
                    1;
                
                series.StrokeThickness = lineThickness;
                series.VerticalStrokeThickness = lineThickness;
            }

            // A stored style of None falls back to the weighting-based default, just as a missing
            // entry does.
            if (lineStyle == LineStyle.None)
            {
                lineStyle = weightingType switch
                {
                    AcousticalWeightingType.A => LineStyle.Automatic,
                    AcousticalWeightingType.B => LineStyle.Solid,
                    AcousticalWeightingType.C => LineStyle.Dash,
                    AcousticalWeightingType.Z => LineStyle.Dot,
                    AcousticalWeightingType.AF => LineStyle.Automatic,
                    AcousticalWeightingType.CF => LineStyle.Automatic,
                    AcousticalWeightingType.AFCF => LineStyle.Automatic,
                    AcousticalWeightingType.AS => LineStyle.Solid,
                    _ => LineStyle.Automatic
                };
                
                // AS also overrides any thickness taken from the dictionary.
                if (weightingType == AcousticalWeightingType.AS)
                {
                    series.StrokeThickness = 2;
                    series.VerticalStrokeThickness = 2;
                }
            }

            series.LineStyle = lineStyle;
            series.VerticalLineStyle = lineStyle;

            return series;
        }
        
        public static (string Serial, string Name, DateTime Time) DecomposeMeasurementLabelKey(this string key)
        {
            if (string.IsNullOrEmpty(key))
                return (string.Empty, string.Empty, DateTime.MinValue);

            // Split with a count of 3 puts everything after the second underscore into the third
            // part. Example: "S1_T_N_x" gives "S1", "T" and "N_x".
            var parts = key.Split('_', 3);

            // Fewer than two underscores returns the same empty result as a null or empty key.
            if (parts.Count() < 3)
                return (string.Empty, string.Empty, DateTime.MinValue);

            // An unparsable time part still returns serial and name, with DateTime.MinValue as the
            // time.
            var successfulTimeParseing = DateTime.TryParse(parts[1], out var time);

            // The key is split at its first two underscores only, so a name containing '_' is kept
            // whole; the serial (device type and number) and the time hold none.
            return (parts[0], parts[2], successfulTimeParseing ? time : DateTime.MinValue);
        }
        
        public static string ComposeMeasurementLabelKey(this Measurement meas)
        {
            // DateTimeOffset.DateTime drops the offset, so the key holds the clock time as
            // recorded.
            return ComposeMeasurementLabelKey(meas.SerialNumber, meas.Name, meas.StartDateTimeOffset.DateTime);
        }
        
        public static string ComposeMeasurementLabelKey(string serial, string name, DateTime startTime)
        {
            // The time is written with the current culture's default format.
            // DecomposeMeasurementLabelKey parses it back with DateTime.TryParse, which also uses
            // the current culture, so keys round-trip under the same culture.
            return $"{serial}_{startTime}_{name}";
        }
    }
}
