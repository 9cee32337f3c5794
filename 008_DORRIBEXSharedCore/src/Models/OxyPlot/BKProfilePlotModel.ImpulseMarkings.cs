/*
 * Draws impulse markings on a profile plot. Each onset gets a thick red step series over its time
 * span. One onset is then chosen: the one with the highest predicted prominence, or the previously
 * selected one, moved by a step. It gets a slope line extended past both ends, two point markers,
 * a text box with its figures and a dashed 10 dB/s reference line. All drawing happens under
 * SyncRoot, and every added item uses the Y axis key from GetYAxisKey. Also finds the data point
 * under the main cursor and hides or shows the cursor.
 */
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Logging;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;

using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi;

using static DORRIBEX.Shared.Core.Helpers.AxisHelpers;
using static DORRIBEX.Shared.Core.Helpers.GeneralHelper;
using static DORRIBEX.Shared.Core.Helpers.Conversion;
using static DORRIBEX.Shared.Core.Helpers.UnitHelper;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Class extending <see cref="PlotModel"/> to control what is being presented in a Profile plot
    /// </summary>
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Function to add impact markings and slopes
        /// </summary>
        /// <param name="onsets">A list of <see cref="Onset"/></param>
        /// <param name="parameter">The selected Parameter name</param>
        /// <param name="selected">The selected Onset</param>
        /// <param name="step">The step j to next in list of onsets</param>
        /// <param name="prominenceName">Name to describe prominence depending on settings</param>
        /// <param name="useEngineering">converts things to engineering scale</param>
        public Onset AddImpulseMarkings(List<Onset> onsets, ParameterConfiguration parameter, DataRequest dataRequest, ref DateTime selected, int step, string prominenceName, bool useEngineering = false)
        {
            // Stays null when onsets is empty, so the caller then gets null back and nothing
            // beyond the cleared plot is drawn.
            Onset prominent = null;

            lock (SyncRoot)
            {
                // Runs inside the lock before anything new is added, so the markings below replace
                // those of an earlier call.
                RemoveImpulseMarkings(false);

                //Setting up axises data
                List<DateTime> timeAxis = dataRequest.Data.First().TimeAxisBuffer.First().Value;
                // Values are indexed in step with timeAxis, so one index c addresses both the time
                // and the level of a sample.
                float[] values = dataRequest.Data.First()?.BroadbandBuffer[parameter].ToArray();
                // Engineering units only apply to vibration measurements; otherwise the values
                // stay in dB and the dB axis key is used.
                useEngineering &= dataRequest.Data.First() != null && dataRequest.Data.First().Measurement.IsVibration;
                if (useEngineering)
                    values = values.Select(d => d.ToEngineeringUnit()).ToArray();

                const string title = "Impulse";
                foreach (Onset onset in onsets)
                {
                    OxyColor color = BKColors.SecondaryRed.ToOxyColor();
                    BKStepAreaSeries impulse = new BKStepAreaSeries
                    {
                        Tag = parameter.Name + title,
                        IsVisible = true,
                        Color = color,
                        FillArea = false,
                        AddExtraPointForNaN = true,
                        BarWidthSwitch = MinimumBarWidth,
                        StepSize = parameter.PeriodTime,
                        Title = title,
                        YAxisKey = GetYAxisKey(useEngineering),
                        LineStyle = LineStyle.Solid,
                        VerticalLineStyle = LineStyle.Solid,
                        StrokeThickness = 4,
                        VerticalStrokeThickness = 4,
                        ToolTip = title,
                        ElapsedTimeLastPoint = parameter.PeriodTime
                    };

                    // Onset Start and End are offsets from the first sample. With samples at 0,
                    // 0.1 and 0.2 s and Start 0.15 s, i is 2. First throws if no sample reaches
                    // the offset.
                    int i = timeAxis.IndexOf(timeAxis.First(t => t >= timeAxis[0] + onset.Start));
                    int j = timeAxis.IndexOf(timeAxis.First(t => t >= timeAxis[0] + onset.End));
                    // The sample at index j is excluded; when i equals j the series is added with
                    // no points.
                    for (int c = i; c < j; c++)
                        impulse.Points.Add(new DataPoint(Axis.ToDouble(timeAxis[c]), values[c]));

                    Series.Add(impulse);
                }

                // On a tie in predicted prominence the earliest onset in the list wins.
                prominent = onsets.FirstOrDefault(onset => onset.PredictedProminence == onsets.Max(o => o.PredictedProminence));

                //// Logic For showing "Impulsen"
                if (prominent != null)
                {
                    // When the caller already has a selection and an onset starts exactly at that
                    // time, that onset becomes the base. This keeps the selection across calls
                    // instead of jumping back to the most prominent one.
                    if (selected != DateTime.MinValue && timeAxis[0] + prominent.Start != selected)
                    {
                        TimeSpan selectedElapsed = selected - timeAxis[0];
                        if (onsets.Any(o => o.Start == selectedElapsed))
                            prominent = onsets.First(o => o.Start == selectedElapsed);
                    }

                    // Moves step positions from the base. With 5 onsets, base index 4 and step 1,
                    // index 5 is out of range and the base is kept; step -1 gives index 3. The
                    // result is written back through selected for the next call.
                    int index = onsets.IndexOf(prominent);
                    if (index + step >= 0 && index + step < onsets.Count)
                        prominent = onsets[index + step];
                    selected = timeAxis[0] + prominent.Start;

                    const string name = "Slope Impulse";
                    int left = timeAxis.IndexOf(timeAxis.First(t => t >= timeAxis[0] + prominent.Start));
                    int right = timeAxis.IndexOf(timeAxis.First(t => t >= timeAxis[0] + prominent.End));
                    LineSeries tendens = new LineSeries
                    {
                        Tag = name,
                        LineStyle = LineStyle.Solid,
                        Color = _lineAnnotationColor,
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis"
                    };
                    // The line runs between sample centres: the first onset sample plus half a
                    // period, and the end sample minus half a period. With a 0.1 s period each end
                    // moves 0.05 s inward. The right Y is values[right - 1], the last sample
                    // inside the onset.
                    tendens.Points.Add(new DataPoint(AxisHelpers.ToDouble(timeAxis[left] + parameter.PeriodTime.TimeSpan / 2), values[left]));
                    tendens.Points.Add(new DataPoint(AxisHelpers.ToDouble(timeAxis[right] - parameter.PeriodTime.TimeSpan / 2), values[right - 1]));

                    //Setting up formula for interpolation of a line
                    double x1 = tendens.Points[0].X;
                    double x2 = tendens.Points[1].X;
                    // The line y = kx + m is fitted in dB, so engineering values are converted
                    // back first. With x1 = 0, y1 = 60, x2 = 2, y2 = 80 this gives k = 10 and m =
                    // 60.
                    double y1 = !useEngineering ? tendens.Points[0].Y : GeneralHelper.FromEngineeringUnit(tendens.Points[0].Y);
                    double y2 = !useEngineering ? tendens.Points[1].Y : GeneralHelper.FromEngineeringUnit(tendens.Points[1].Y);
                    double k = (y2 - y1) / (x2 - x1);
                    double m = y2 - (k * x2);

                    // Finds the X where the fitted line lies 10 dB above the upper point. In the
                    // example, tempY is 90, so X = (90 - 60) / 10 = 3.
                    double tempY = y2 + 10;
                    double timeSpan = (tempY - m) / k;
                    // On the linear vibration axis the Y at that X is extrapolated from the two
                    // plotted points. On the other axes the dB target is used, converted when
                    // engineering units are on.
                    if (tendens.YAxisKey == VibrationAxis.Key)
                    {
                        double extrapolate = Extrapolate(tendens.Points[0].X, tendens.Points[0].Y, tendens.Points[1].X, tendens.Points[1].Y, timeSpan);
                        tendens.Points.Add(new DataPoint(timeSpan, extrapolate));
                    }
                    else
                    {
                        tendens.Points.Add(new DataPoint(timeSpan, useEngineering ? tempY.ToEngineeringUnit() : tempY));
                    }

                    // Same step 10 dB below the first point, inserted in front. In the example,
                    // tempY is 50, giving X = -1.
                    tempY = y1 - 10;
                    timeSpan = (tempY - m) / k;
                    if (tendens.YAxisKey == VibrationAxis.Key)
                    {
                        double extrapolate = Extrapolate(tendens.Points[0].X, tendens.Points[0].Y, tendens.Points[1].X, tendens.Points[1].Y, timeSpan);
                        tendens.Points.Insert(0, new DataPoint(timeSpan, extrapolate));
                    }
                    else
                    {
                        tendens.Points.Insert(0, new DataPoint(timeSpan, useEngineering ? tempY.ToEngineeringUnit() : tempY));
                    }

                    // The points are now ordered below, left, right, above, so index 3 is the
                    // upper extension end used by the text box and the reference line.
                    Series.Add(tendens);

                    //Point Annotation - Top
                    PointAnnotation pointAnnotationTop = new PointAnnotation
                    {
                        Tag = title,
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis",
                        Fill = _deviceInfo.DeviceType == DeviceType.Tablet ? this._selectionAnnotationColorFill : this.MainCursorTop.Fill,
                        Shape = MarkerType.Circle,
                        Stroke = this._lineAnnotationColor,
                        StrokeThickness = 1,
                        Size = 5,
                        X = AxisHelpers.ToDouble(timeAxis[left] + parameter.PeriodTime.TimeSpan / 2),
                        Y = values[left]
                    };

                    // Marks the first onset sample where the slope line starts.
                    Annotations.Add(pointAnnotationTop);

                    //Point Annotation - Bottom
                    PointAnnotation pointAnnotationBottom = new PointAnnotation
                    {
                        Tag = title,
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis",
                        Fill = _deviceInfo.DeviceType == DeviceType.Tablet ? this._selectionAnnotationColorFill : this.MainCursorBottom.Fill,
                        Shape = MarkerType.Circle,
                        Stroke = this._lineAnnotationColor,
                        StrokeThickness = 1,
                        Size = 5,
                        X = AxisHelpers.ToDouble(timeAxis[right] - parameter.PeriodTime.TimeSpan / 2),
                        Y = values[right - 1]
                    };

                    // Marks the last onset sample where the slope line ends.
                    Annotations.Add(pointAnnotationBottom);

                    //Title Annotation
                    string info = !useEngineering
                        ? _deviceInfo.DeviceType != DeviceType.Tablet
                            ? $"KI = {prominent.KI.ToString("f" + 1)} dB\n" +
                            $"{prominenceName} = {prominent.PredictedProminence.ToString("f" + 1)} dB\n" +
                            $"OR = {prominent.Slope.ToString("f" + 1)} dBs\n" +
                            $"LD = {prominent.LevelDiff.ToString("f" + 1)} dB"
                            : "KI = " + prominent.KI.ToString("f" + 1) + " dB"
                        : _deviceInfo.DeviceType != DeviceType.Tablet
                            ? $"KI = {prominent.KI.ToEngineeringUnitString("f" + 1)} {UnitVibration}\n" +
                              $"{prominenceName} = {Conversion.ConvertToString(prominent.PredictedProminence.ToEngineeringUnit(), "f" + 1, true, true, true)} {UnitVibration}\n" +
                              $"OR = {Conversion.ConvertToString(prominent.Slope.ToEngineeringUnit(), "f" + 1, true, true, true)} {UnitVibration}/s\n" +
                              $"LD = {Conversion.ConvertToString(prominent.LevelDiff.ToEngineeringUnit(), "f" + 1, true, true, true)} {UnitVibration}"
                            : "KI = " + prominent.KI.ToEngineeringUnitString("f" + 1) + " " + UnitVibration;

                    // Anchored at the upper end of the extended slope line. On phones the text
                    // lists KI, prominence, OR and LD with one decimal each; on tablets only KI is
                    // shown. Units are dB, or the vibration unit when engineering units are on.
                    TextAnnotation title2 = new TextAnnotation
                    {
                        TextPosition = tendens.Points[3],
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis",
                        Text = info,
                        TextHorizontalAlignment = HorizontalAlignment.Left,
                        TextVerticalAlignment = VerticalAlignment.Bottom,
                        Background = OxyColor.FromAColor(225, BKColors.LightGrey.ToOxyColor()),
                        StrokeThickness = 0,
                        FontWeight = FontWeights.Bold,
                        Tag = title,
                        TextColor = OxyColors.Black,
                        Offset = new ScreenVector(5, 0)
                    };

                    // The tooltip repeats the full box text.
                    title2.ToolTip = title2.Text;

                    Annotations.Add(title2);
                    TextAnnotationToView(title2);

                    //Slope
                    LineSeries slope = new LineSeries
                    {
                        Tag = "tendbSlope Impulse",
                        LineStyle = LineStyle.Dash,
                        Color = OxyColors.Gray,
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis",
                    };
                    // Starts at the same point as the slope line, so the two can be compared by
                    // eye.
                    slope.Points.Add(new DataPoint(AxisHelpers.ToDouble(timeAxis[left] + parameter.PeriodTime.TimeSpan / 2), values[left]));

                    // Adds 10 dB for each second between the start and the X of the slope line's
                    // upper end. The divisor is the axis distance of one second, taken as the
                    // difference between an axis value and the value one second earlier. If that
                    // end lies 3 s later, y rises by 30 dB.
                    double y = useEngineering ? values[left].FromEngineeringUnit() : values[left];
                    y += (tendens.Points[3].X - slope.Points[0].X) * (10 / (AxisHelpers.ToDouble(timeAxis[right]) - AxisHelpers.ToDouble(timeAxis[right].AddSeconds(-1))));
                    // The rise is computed in dB, so the result goes back to engineering units
                    // before plotting.
                    y = useEngineering ? y.ToEngineeringUnit() : y;
                    slope.Points.Add(new DataPoint(tendens.Points[3].X, y));
                    Series.Add(slope);

                    // Labels the reference line's end with its gradient: 10 dB/s, or the
                    // engineering equivalent of 10 with two decimals.
                    TextAnnotation titleOne = new TextAnnotation
                    {
                        TextPosition = slope.Points[1],
                        YAxisKey = GetYAxisKey(useEngineering),
                        XAxisKey = "DateAxis",
                        Text = useEngineering ? 10d.ToEngineeringUnitString("f2") + " " + UnitVibration + "/s" : "10 dB/s",
                        TextHorizontalAlignment = HorizontalAlignment.Left,
                        TextVerticalAlignment = VerticalAlignment.Middle,
                        Background = OxyColor.FromAColor(225, BKColors.LightGrey.ToOxyColor()),
                        StrokeThickness = 0,
                        FontWeight = FontWeights.Bold,
                        Tag = title,
                        TextColor = OxyColors.Black,
                        Offset = new ScreenVector(5, 0)
                    };
                    titleOne.ToolTip = titleOne.Text;
                    Annotations.Add(titleOne);
                    TextAnnotationToView(titleOne);
                }
            }

            // Called outside the lock, and also when no onset was drawn, so the cleared plot is
            // redrawn.
            InvalidatePlot(true);
            return prominent;
        }

        /// <summary>
        /// Gets the current Y axis type displayed in the plot
        /// </summary>
        public Axis GetCurrentYAxis(bool useEngineering)
        {
            string yAxisKey = GetYAxisKey(useEngineering);
            // Falls back to DBAxis when no axis with the chosen key is present.
            return Axes.FirstOrDefault(a => a.Key == yAxisKey) ?? DBAxis;
        }

        /// <summary>
        /// Gets the Y Axis Key
        /// </summary>
        public string GetYAxisKey(bool useEngineering) => useEngineering
            ? YAxisScaling == AxisScalings.linear ? VibrationAxis.Key : LogarithmicYAxis.Key
            : DBAxis.Key;

        /// <summary>
        /// NaN is returned unchanged; other values go through the double overload and back to
        /// float.
        /// </summary>
        private static float ToEngineeringIfNeeded(float value, RangeFunction rangeFunction, bool useEngineeringUnit) =>
            float.IsNaN(value) ? value : (float)ToEngineeringIfNeeded((double)value, rangeFunction, useEngineeringUnit);

        /// <summary>
        /// Converts only when all of these hold: the value is not NaN, the flag is set, a range
        /// function is given, it is a vibration function and it is not a CrestFunction.
        /// </summary>
        private static double ToEngineeringIfNeeded(double value, RangeFunction rangeFunction, bool useEngineeringUnit) =>
            !double.IsNaN(value) && useEngineeringUnit && rangeFunction != null && rangeFunction.IsVibration && !(rangeFunction is CrestFunction)
                ? value.ToEngineeringUnit()
                : value;

        /// <summary>
        /// Get the points matching the xposition of main cursor
        /// </summary>
        public virtual (BKStepAreaSeries series, int index) CursorPoint
        {
            get
            {
                // With centring on, the cursor is read at the middle of the time axis window
                // rather than at the main cursor's X.
                double pos = CursorTimeAnnotation.CenterCursorInWindow ? GetTimeAxisMidPoint() : MainCursor.X;
                // Series without points are skipped, and the first series whose span covers the
                // position wins.
                foreach (BKStepAreaSeries s in DataSeries.Where(s => s.Points.Count > 0))
                {
                    double start = s.Points.First().X;
                    // The end is extended by ElapsedTimeLastPoint, because a step series draws its
                    // last value on for that duration.
                    double stop = DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(s.Points.Last().X) + s.ElapsedTimeLastPoint.TimeSpan);
                    // Both bounds are inclusive, and the comparison is made on the DateTime
                    // values.
                    if (pos.ToDateTime() >= start.ToDateTime() && pos.ToDateTime() <= stop.ToDateTime())
                    {
                        // Takes the last point at or before the position, which is the step whose
                        // value is drawn there.
                        DataPoint pointOut = s.Points.LastOrDefault(p => p.X.ToDateTime() <= pos.ToDateTime());
                        return (s, s.Points.IndexOf(pointOut));
                    }
                }

                // No series covers the position.
                return (null, -1);
            }
        }

        /// <summary>
        /// Hides or shows the main cursor
        /// </summary>
        public void HideMainCursor(bool hide)
        {
            MainCursorBottom.Hide = hide;
            MainCursorTop.Hide = hide;
            // The main cursor stays visible while the master measurement is in ResultLoaded, even
            // when hide is true. The top and bottom cursors always follow hide.
            MainCursor.Hide = hide && !(_webxiService.Master.State == MeasurementState.ResultLoaded);
            InvalidatePlot(true);
        }
    }
}
