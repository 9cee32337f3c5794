/*
 * Adds to a linear axis two clickable labels that show its current minimum and maximum at the left
 * edge of the plot. It also adds helpers that rescale the axis to the series drawn on it. Render
 * re-adds and colours the labels, sets MajorStep, draws through BKProfileWeatherAxisRenderer and
 * stores the axis's horizontal screen band. HitTestOverride reads that band, as does
 * ShowMinMaxLabels for outer-tier axes, so both rely on an earlier render. A press or touch on
 * either label raises DBLabelPressed with that label as the sender.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class DBAxis : LinearAxis
    {
        private readonly DBTextAnnotation _dBMin;
        private readonly DBTextAnnotation _dBMax;
        /// <summary>
        /// GetTickValues sets this and FormatValueOverride reads it. It is 0 until ticks are first
        /// computed, which gives "f0".
        /// </summary>
        private int _nDecimals;

        public event EventHandler<OxyMouseDownEventArgs> DBLabelPressed;

        public bool DBLabelsShown { get; private set; }

        public (double Left, double Right) AxisScreenAreaX { get; set; }
        /// <summary>
        /// Both labels share this value, because ShowMinMaxLabels copies the min label's offset to
        /// the max label.
        /// </summary>
        public double AxisOffset => _dBMin.Offset.X;

        public bool IsDualAxis { get; set; } = false;

        public bool IsFFT { get; set; } = false;

        /// <summary>
        /// The pair starts inverted, so any real value is below ValueMin and above ValueMax;
        /// ResetMinMax restores this.
        /// </summary>
        public double ValueMin { get; set; } = double.MaxValue;
        public double ValueMax { get; set; } = double.MinValue;

        public DBAxis()
        {
            // NaN coordinates keep a label off the plot until ShowMinMaxLabels gives it real ones,
            // and HideMinMaxLabels sets NaN again.
            _dBMin = new DBTextAnnotation
            {
                YAxisKey = "dBAxis",
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                TextPosition = new DataPoint(double.NaN, double.NaN),
                Layer = AnnotationLayer.AboveSeries,
                Tag = "dBMin",
                Offset = new ScreenVector(-15, 0),
                TextWidth = 40
            };
            _dBMax = new DBTextAnnotation
            {
                YAxisKey = "dBAxis",
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                TextPosition = new DataPoint(double.NaN, double.NaN),
                Layer = AnnotationLayer.AboveSeries,
                Tag = "dBMax",
                Offset = new ScreenVector(-15, 0),
                TextWidth = 40
            };
            _dBMax.MouseDown += DBMax_MouseDown;
            _dBMin.MouseDown += DBMin_MouseDown;
            _dBMax.TouchStarted += DBMax_TouchStarted;
            _dBMin.TouchStarted += DBMin_TouchStarted;
            // PlotModel is normally null while the axis is being constructed, so these calls may
            // add nothing. Render adds the labels whenever they are missing from the model.
            PlotModel?.Annotations.Add(_dBMax);
            PlotModel?.Annotations.Add(_dBMin);
            DBLabelsShown = false;
        }

        private void DBMin_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMin, e);
        }
        private void DBMax_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMax, e);
        }
        private void DBMin_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            // A touch is passed on as a mouse-down at the same position, so subscribers handle one
            // argument type for both inputs.
            DBLabelPressed?.Invoke(_dBMin, new OxyMouseDownEventArgs
            {
                Position = e.Position,
                Handled = true
            });
            e.Handled = true;
        }
        private void DBMax_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            DBLabelPressed?.Invoke(_dBMax, new OxyMouseDownEventArgs
            {
                Position = e.Position,
                Handled = true
            });
            e.Handled = true;
        }
        public void ShowMinMaxLabels()
        {
            // The labels sit at the minimum of the bottom axis whose StartPosition is 0. If there
            // is no such axis, they are hidden and DBLabelsShown is left as it was.
            IEnumerable<Axis> axes = PlotModel.Axes.Where((a) => a.Position == AxisPosition.Bottom);
            Axis xAxis = axes.FirstOrDefault((a) => a.StartPosition == 0);
            if (xAxis == null)
            {
                // Axis is missing
                _dBMin.TextPosition = new DataPoint(double.NaN, double.NaN);
                _dBMax.TextPosition = new DataPoint(double.NaN, double.NaN);
            }
            else
            {
                _dBMin.XAxisKey = xAxis.Key;
                _dBMin.YAxisKey = Key;
                _dBMin.TextPosition = new DataPoint(xAxis.ActualMinimum, ActualMinimum);
                _dBMin.Text = Conversion.ConvertToString(ActualMinimum, "0.#", true, true, true);
                // In an outer tier, the label centre sits 18 px inside the right end of this
                // axis's band. For example, with a left margin of 120 and a band ending at 60, the
                // offset is -(120 - 60 + 18) = -78, so the centre lands at x 42 when the plot area
                // starts at x 120.
                _dBMin.Offset = PositionTier > 0 ? new ScreenVector(-(PlotModel.ActualPlotMargins.Left - AxisScreenAreaX.Item2 + 18), 0) : new ScreenVector(-15, 0);

                _dBMax.XAxisKey = xAxis.Key;
                _dBMax.YAxisKey = Key;
                _dBMax.TextPosition = new DataPoint(xAxis.ActualMinimum, ActualMaximum);
                _dBMax.Text = Conversion.ConvertToString(ActualMaximum, "0.#", true, true, true);
                _dBMax.Offset = _dBMin.Offset;
                DBLabelsShown = true;
            }

        }
        public void HideMinMaxLabels()
        {
            _dBMin.TextPosition = new DataPoint(double.NaN, double.NaN);
            _dBMax.TextPosition = new DataPoint(double.NaN, double.NaN);
            DBLabelsShown = false;
        }
        public void UpdateDBLabels()
        {
            // Only Y and the text change, so hidden labels keep a NaN X and stay hidden.
            _dBMin.TextPosition = new DataPoint(_dBMin.TextPosition.X, ActualMinimum);
            _dBMin.Text = Conversion.ConvertToString(ActualMinimum, "0.#", true, true, true);
            _dBMax.TextPosition = new DataPoint(_dBMax.TextPosition.X, ActualMaximum);
            _dBMax.Text = Conversion.ConvertToString(ActualMaximum, "0.#", true, true, true);
        }
        public void ResetMinMax()
        {
            ValueMin = double.MaxValue;
            ValueMax = double.MinValue;
        }

        /// <summary>
        /// Scales over every spectrum drawn on this axis with the minimum at 0, for spectra that
        /// are not levels, such as reverberation times; the top gets 10 % headroom.
        /// </summary>
        public void AutoScaleSpectras()
        {
            var values = GetSpectraValues();
            // This check skips zooming to an empty range, which happens when every value is zero
            // or every value is the same negative number. For example, data at 0.4..2.0 gives min
            // 0, max 2.0 and a zoom to 0..2.2.
            if (values.Count == 0 || values.Max() <= Math.Min(0, values.Min()))
                return;

            var min = Math.Min(0, values.Min());
            var max = values.Max();
            ZoomTo(min, max + (max - min) / 10);
        }

        /// <summary>
        /// Scales over every result spectrum drawn on this axis to whole 10 dB steps, the rule of
        /// the spectrum report layouts: data at 23..71 dB gives 20..80.
        /// </summary>
        public void AutoScaleResultSpectras()
        {
            var values = GetSpectraValues();
            if (values.Count == 0)
                return;

            var min = values.Min();
            var max = values.Max();
            // The int cast and integer division round toward zero, so negative minima need the
            // extra step down: -3.5 gives -10, and -20 gives -30. A non-negative maximum goes to
            // the next multiple of 10 above it, so 70 gives 80.
            ZoomTo((int)min / 10 * 10 - (min < 0 ? 10 : 0), ((int)max + 10) / 10 * 10);
        }

        /// <summary>
        /// Values of the lines, areas, columns and markers on this axis, without NaN and the
        /// "no value" level.
        /// </summary>
        private List<double> GetSpectraValues()
        {
            // A series counts when its YAxis is this axis or its YAxisKey equals Key. AreaSeries
            // derives from LineSeries, so its arm comes first in order to also take Points2. With
            // no model the result is empty.
            return PlotModel?.Series.OfType<global::OxyPlot.Series.XYAxisSeries>().Where(s => s.YAxis == this || s.YAxisKey == Key)
                .SelectMany(s => s switch
                {
                    global::OxyPlot.Series.AreaSeries a => a.Points.Concat(a.Points2).Select(p => p.Y),
                    global::OxyPlot.Series.LineSeries l => l.Points.Select(p => p.Y),
                    global::OxyPlot.Series.ColumnSeries c => c.Items.Select(i => i.Value),
                    global::OxyPlot.Series.ScatterSeries m => m.Points.Select(p => p.Y),
                    _ => Enumerable.Empty<double>()
                })
                .Where(v => !double.IsNaN(v) && !double.IsInfinity(v) && v != GeneralHelper.TodB100Float(-32768)).ToList() ?? new List<double>();
        }

        private void ZoomTo(double min, double max)
        {
            // Zoom is ignored while zooming is off, so it is allowed for this call only.
            var zoomEnabled = IsZoomEnabled;
            IsZoomEnabled = true;
            Zoom(min, max);
            IsZoomEnabled = zoomEnabled;
        }

        public override void Render(IRenderContext rc, int pass)
        {
            if (PlotModel != null)
            {
                // Labels are re-added whenever the model has lost them. EnsureAxes binds each one
                // to the axes named by its keys.
                if (!PlotModel.Annotations.Contains(_dBMax))
                {
                    PlotModel.Annotations.Add(_dBMax);
                    _dBMax.EnsureAxes();

                }
                if (!PlotModel.Annotations.Contains(_dBMin))
                {
                    PlotModel.Annotations.Add(_dBMin);
                    _dBMin.EnsureAxes();
                }
                _dBMax.Background = TextColor;
                _dBMax.Stroke = TextColor;
                _dBMin.Background = TextColor;
                _dBMin.Stroke = TextColor;
            }

            // Axes keyed "dBAxis" with the title "dB" or three spaces use GetGridlineSpacing; all
            // other axes use GetGridlineSpacingVibration. Both act on the current range.
            MajorStep = (Key == "dBAxis" && (Title == "dB" || Title == "   ")) ? (ActualMaximum - ActualMinimum).GetGridlineSpacing() : (ActualMaximum - ActualMinimum).GetGridlineSpacingVibration();

            if (rc != null)
            {
                BKProfileWeatherAxisRenderer axisRenderer = new BKProfileWeatherAxisRenderer(rc, PlotModel, IsFFT ? HorizontalAlignment.Left : HorizontalAlignment.Center);
                axisRenderer.Render(this, pass);
                AxisScreenAreaX = GetAxisScreenAreaX(this, rc);

            }
        }

        public (double Left, double Right) GetAxisScreenAreaX(Axis axis, IRenderContext rc)
        {
            // The band ends at the plot area's left edge for a left axis and at its right edge
            // otherwise. It starts at the left edge of the plot-and-axis area.
            var rightPosition = axis.Position == AxisPosition.Left
                ? PlotModel.PlotArea.Left
                : PlotModel.PlotArea.Right;


            (double Left, double Right) area =
                (PlotModel.PlotAndAxisArea.Left, rightPosition);

            if (axis.Position == AxisPosition.Left)
            {
                var parallelAxes = PlotModel.Axes.Where(a =>
                    a is DBAxis && a.IsAxisVisible || a is BKLogarithmicYAxis && a.IsAxisVisible).ToList();
                // When more than one DBAxis or BKLogarithmicYAxis is visible, a left axis gets
                // only its own tier's band, measured out from the plot edge.
                if (parallelAxes.Count > 1)
                {
                    var axisShift = GetAxisPositionTierShift(rc, axis, parallelAxes);
                    area = (rightPosition - axisShift.Item2, rightPosition - axisShift.Item1);
                }
            }
            return area;
        }


        /// <summary>
        /// The method walks the tiers outward, adding each tier's largest size, plus
        /// AxisTierDistance before every tier after the first. It returns where this axis's tier
        /// starts and ends, measured from the plot edge. For example, tiers sized 40 and 50 with a
        /// distance of 10 give (40, 100) for tier 1. If the axis's tier is absent, it returns the
        /// last tier's start and the total.
        /// </summary>
        private (double position, double shift) GetAxisPositionTierShift(IRenderContext rc, Axis axis, IList<Axis> parallelAxes)
        {
            double position = 0.0;
            double shift = 0.0;

            foreach (var positionTier in parallelAxes.Select(a => a.PositionTier).Distinct().OrderBy(l => l))
            {
                var axesOfPositionTier = parallelAxes.Where(a => a.PositionTier == positionTier).ToList();
                var maxSizeOfPositionTier = MaxSizeOfPositionTier(rc, axesOfPositionTier);
                shift = position;
                if (Math.Abs(position) > 0.00001)
                {
                    position += PlotModel.AxisTierDistance;
                }

                position += maxSizeOfPositionTier;
                if (positionTier == axis.PositionTier)
                {
                    return (shift, position);
                }
            }
            return (shift, position);
        }

        /// <summary>
        /// Vertical axes count their width and horizontal axes their height. An empty tier gives 0.
        /// </summary>
        private static double MaxSizeOfPositionTier(IRenderContext rc, IEnumerable<Axis> axesOfPositionTier)
        {
            double maxSize = 0.0;
            foreach (var axis in axesOfPositionTier)
            {
                var size = axis.Measure(rc);
                if (axis.IsVertical())
                {
                    if (size.Width > maxSize)
                    {
                        maxSize = size.Width;
                    }
                }
                else
                {
                    if (size.Height > maxSize)
                    {
                        maxSize = size.Height;
                    }
                }
            }

            return maxSize;
        }

        /// <summary>
        /// A hit needs X inside the band stored by Render and Y from ScreenMin.Y (inclusive) up to
        /// ScreenMax.Y (exclusive). Before the first Render the band is (0, 0).
        /// </summary>
        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            return args.Point.X >= AxisScreenAreaX.Left && args.Point.X <= AxisScreenAreaX.Right &&
                 args.Point.Y >= ScreenMin.Y && args.Point.Y < ScreenMax.Y ?
                 new HitTestResult(this, args.Point) : null;
        }

        protected override void CoerceActualMaxMin()
        {
            // An InvalidOperationException from the base coercion is discarded, so it does not
            // escape the axis update.
            try
            {
                base.CoerceActualMaxMin();
            }
            catch (InvalidOperationException)
            {
            }
        }
        protected override IList<double> CreateTickValues(double from, double to, double step, int maxTicks = 1000)
        {
            // A MajorStep that is set replaces the computed step; a NaN MajorStep leaves the
            // computed step in use.
            return base.CreateTickValues(from, to, double.IsNaN(MajorStep) ? step : MajorStep, maxTicks);
        }

        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues,
            out IList<double> minorTickValues)
        {
            // No minor ticks are made, and every major tick gets a label. The decimal count comes
            // from these ticks, so labels formatted afterwards all share one precision.
            minorTickValues = new List<double>();
            majorTickValues = CreateTickValues(ActualMinimum, ActualMaximum, double.IsNaN(MajorStep) ? ActualMajorStep : MajorStep);
            majorLabelValues = majorTickValues;
            _nDecimals = GeneralHelper.CalculateNDecimals(majorTickValues);
        }

        protected override string FormatValueOverride(double x)
        {
            return Conversion.ConvertToString(x, $"f{_nDecimals}", true, true, true);
        }
    }
}
