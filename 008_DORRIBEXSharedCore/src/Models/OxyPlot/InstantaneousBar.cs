/*
 * Draws a horizontal bar chart with one bar per client key, each showing that client's latest
 * reading, over a striped background and with a vertical line for the highest value. Callers
 * register keys with AddSeriesItem, then push readings through UpdateBarValue and
 * UpdateMaxAnnotation; ResetMinMax clears the running range and rebuilds the series items.
 * UseEngineeringUnit together with YAxisScaling decides which of three value axes is shown and
 * carries the bars: a fixed dB axis, a linear one or a logarithmic one. In engineering mode every
 * reading widens a running min/max, and a delayed task rescales the visible axis under SyncRoot.
 * Both axis classes colour each tick label by whether it lies at or below the first bar's value.
 */
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public class InstantaneousBar : BKPlotModel
    {
        /// <summary>
        /// The only series; its items are the dictionary's BarItem values, kept in step by
        /// UpdateBarSeries.
        /// </summary>
        protected BarSeries _instantaneousSerie;
        /// <summary>
        /// One bar per client key; AddSeriesItem rebuilds the map and UpdateBarValue writes into
        /// the bar found by key.
        /// </summary>
        protected readonly Dictionary<IWebxiServiceClient, BarItem> _instantaneousBarItems;

        /// <summary>
        /// Stays true until the first render has drawn the background a second time; see
        /// RenderOverride.
        /// </summary>
        private bool _firstRender;
        private readonly InstantaneousDBAxis _dBAxis;
        private readonly InstantaneousDBAxis _vibrationAxis;
        private readonly InstantaneousLogAxis _logarithmicAxis;

        private const double MaxAnnotationStrokeThickness = 2;
        private OxyColor _backgroundSecondaryColor;
        /// <summary>
        /// Running range of engineering-unit readings; min above max (MaxValue/MinValue) means
        /// there is no reading yet, which the rescale task checks.
        /// </summary>
        private double _valueMin;
        private double _valueMax;
        /// <summary>
        /// Forces the next rescale to zoom even if the new range fits the current one; set when a
        /// NaN or zero reading clears the range.
        /// </summary>
        private bool _updateNext;

        /// <summary>
        /// Vertical line marking the highest value passed to UpdateMaxAnnotation.
        /// </summary>
        protected LineAnnotation _maxAnnotation;

        /// <summary>
        /// The below/above colours go to every axis for tick label colouring; the secondary colour
        /// fills the background stripes from the next draw on.
        /// </summary>
        public void SetTheme(OxyColor belowValueColor, OxyColor aboveValueColor, OxyColor backgroundSecondaryColor)
        {
            _dBAxis.BelowValueColor = belowValueColor;
            _dBAxis.AboveValueColor = aboveValueColor;
            _vibrationAxis.BelowValueColor = belowValueColor;
            _vibrationAxis.AboveValueColor = aboveValueColor;
            _logarithmicAxis.BelowValueColor = belowValueColor;
            _logarithmicAxis.AboveValueColor = aboveValueColor;
            _backgroundSecondaryColor = backgroundSecondaryColor;
            InvalidatePlot(true);
        }

        private bool _useEngineeringUnit;
        /// <summary>
        /// Shows the dB axis when off, otherwise the linear or the logarithmic axis according to
        /// YAxisScaling. In engineering mode with neither scaling, all three axes are hidden and
        /// the bars fall back to the dB axis key.
        /// </summary>
        public bool UseEngineeringUnit
        {
            get => _useEngineeringUnit;
            set
            {
                _useEngineeringUnit = value;
                _dBAxis.IsAxisVisible = !UseEngineeringUnit;
                _vibrationAxis.IsAxisVisible = UseEngineeringUnit && YAxisScaling is AxisScalings.Linear;
                _logarithmicAxis.IsAxisVisible = UseEngineeringUnit && YAxisScaling is AxisScalings.Logarithmic;
                _instantaneousSerie.XAxisKey = _vibrationAxis.IsAxisVisible ? _vibrationAxis.Key : _logarithmicAxis.IsAxisVisible ? _logarithmicAxis.Key : _dBAxis.Key;
            }
        }

        /// <summary>
        /// Read only by the UseEngineeringUnit setter, so it must be set before that property;
        /// changing it alone does not switch axes.
        /// </summary>
        public AxisScalings YAxisScaling { get; set; }

        public InstantaneousBar()
        {
            _instantaneousBarItems = new Dictionary<IWebxiServiceClient, BarItem>();

            _firstRender = true;
            _backgroundSecondaryColor = BKColors.BrandGreen.ToOxyColor();
            _valueMin = double.MaxValue;
            _valueMax = double.MinValue;

            // X = -100 lies below every axis's AbsoluteMinimum, so the line starts out of view
            // until UpdateMaxAnnotation moves it.
            _maxAnnotation = new LineAnnotation()
            {
                Color = BKColors.SecondaryRed.ToOxyColor(),
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                StrokeThickness = MaxAnnotationStrokeThickness,
                X = -100
            };

            // Model changes are made under SyncRoot, the same lock the background rescale in
            // UpdateBarValue takes.
            lock (SyncRoot)
            {
                PlotAreaBorderColor = OxyColors.Transparent;
                Padding = new OxyThickness(0);
                // Zero left and right margins; NaN top and bottom leaves those margins for OxyPlot
                // to size.
                PlotMargins = new OxyThickness(0, double.NaN, 0, double.NaN);

                // The dB axis is visible from the start and opens at 15..150 within an absolute
                // -45..175; zoom is off and GetTickValues fixes its labels.
                _dBAxis = new InstantaneousDBAxis
                {
                    AxisDistance = -10,
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = -45,
                    AbsoluteMaximum = 175,
                    Key = "dBAxis",
                    IsZoomEnabled = false,
                    IsPanEnabled = false,
                    AxislineColor = OxyColors.Transparent,
                    TicklineColor = OxyColors.Transparent,
                    Minimum = 15,
                    Maximum = 150,
                    FontSize = (float)BKGeneral.FontSizeSmall,
                    IsVibration = false
                };

                // Linear engineering-unit axis, hidden until UseEngineeringUnit selects it;
                // UpdateBarValue rescales it from the readings.
                _vibrationAxis = new InstantaneousDBAxis
                {
                    AxisDistance = -10,
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = -45,
                    AbsoluteMaximum = 9999,
                    Key = "vibrationAxis",
                    IsZoomEnabled = true,
                    IsPanEnabled = false,
                    AxislineColor = OxyColors.Transparent,
                    TicklineColor = OxyColors.Transparent,
                    Minimum = -.5,
                    Maximum = 15,
                    FontSize = (float)BKGeneral.FontSizeSmall,
                    IsAxisVisible = false,
                    IsVibration = true
                };

                // A logarithmic axis cannot reach zero, so its floor and opening minimum are a
                // tiny positive number.
                _logarithmicAxis = new InstantaneousLogAxis
                {
                    AxisDistance = -10,
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = .00000000001,
                    AbsoluteMaximum = 9999,
                    Key = "logAxis",
                    IsZoomEnabled = true,
                    IsPanEnabled = false,
                    AxislineColor = OxyColors.Transparent,
                    TicklineColor = OxyColors.Transparent,
                    Minimum = .00000000001,
                    Maximum = 15,
                    FontSize = (float)BKGeneral.FontSizeSmall,
                    IsAxisVisible = false
                };

                // Vertical category axis; UpdateBarSeries keeps one empty label per bar.
                var categoryAxis = new CategoryAxis
                {
                    MaximumPadding = 0,
                    MinimumPadding = 0,
                    Position = AxisPosition.Left,
                    Key = "Y-axis",
                    TickStyle = TickStyle.Outside,
                    GapWidth = 0,
                    IsPanEnabled = false,
                    IsZoomEnabled = false
                };

                // Bars start at -50, left of the dB axis's absolute minimum of -45. Stroke and
                // series fill are transparent, so the colour set on each BarItem is what shows.
                _instantaneousSerie = new BarSeries
                {
                    StrokeThickness = 1,
                    FillColor = OxyColors.Transparent,
                    BaseValue = -50,
                    StrokeColor = OxyColors.Transparent
                };

                Axes.Add(_dBAxis);
                Axes.Add(_vibrationAxis);
                Axes.Add(_logarithmicAxis);
                Axes.Add(categoryAxis);
                Series.Add(_instantaneousSerie);
                Annotations.Add(_maxAnnotation);

                InvalidatePlot(true);

            }
        }


        /// <summary>
        /// Replaces every bar with a new one per key, holding the placeholder value -100 and
        /// category index -1, so each is placed by its position. The selected instrument's bar is
        /// orange and the others get darkening shades. A key given twice makes Dictionary.Add
        /// throw.
        /// </summary>
        public void AddSeriesItem(IEnumerable<IWebxiServiceClient> keys, string selectedInstrument)
        {
            _instantaneousBarItems.Clear();

            foreach (var key in keys)
                _instantaneousBarItems.Add(key, new BarItem(-100, -1));

            // Each channel falls by 1/(n+1) of its value per bar: with 3 keys, bar 0 keeps the
            // full colour, bar 1 three quarters and bar 2 half, so no bar reaches black.
            var redDecrementRatio = BKColors.BrandDarkGreenDark.R / (_instantaneousBarItems.Count() + 1);
            var greenDecrementRatio = BKColors.BrandDarkGreenDark.G / (_instantaneousBarItems.Count() + 1);
            var blueDecrementRatio = BKColors.BrandDarkGreenDark.B / (_instantaneousBarItems.Count() + 1);

            for (int i = 0; i < _instantaneousBarItems.Count; i++)
            {

                // keys.ElementAt(i) and the dictionary's i-th entry are paired by position; a null
                // or empty selection skips the highlight.
                if (!string.IsNullOrEmpty(selectedInstrument) && keys.ElementAt(i).DORRIBEXDeviceInformation?.SerialNumberWithType == selectedInstrument)
                {
                    _instantaneousBarItems.ElementAt(i).Value.Color = OxyColor.FromRgb(BKColors.PrimaryOrange.R, BKColors.PrimaryOrange.G, BKColors.PrimaryOrange.B);
                }
                else
                {
                    _instantaneousBarItems.ElementAt(i).Value.Color = OxyColor.FromRgb(
                        (byte)(BKColors.BrandDarkGreenDark.R - (redDecrementRatio * i)),
                        (byte)(BKColors.BrandDarkGreenDark.G - (greenDecrementRatio * i)),
                        (byte)(BKColors.BrandDarkGreenDark.B - (blueDecrementRatio * i)));
                }
            }

            // The old BarItems are still in the series; UpdateBarSeries swaps them for the new
            // ones.
            UpdateBarSeries();
        }


        /// <summary>
        /// Empties the engineering range and rebuilds the series items from the dictionary; bar
        /// values and _updateNext are left as they are.
        /// </summary>
        public void ResetMinMax()
        {
            _valueMin = double.MaxValue;
            _valueMax = double.MinValue;
            _instantaneousSerie.Items.Clear();
            UpdateBarSeries();
        }

        /// <summary>
        /// Makes the series items match the dictionary values, compared by reference, and then
        /// makes the category label count match the bar count.
        /// </summary>
        private void UpdateBarSeries()
        {
            _instantaneousSerie.Items.AddRange(_instantaneousBarItems.Where(p => !_instantaneousSerie.Items.Contains(p.Value)).Select(p => p.Value));
            _instantaneousSerie.Items.RemoveAll(p => !_instantaneousBarItems.ContainsValue(p));

            if (Axes.FirstOrDefault(p => p.Position == AxisPosition.Left) is CategoryAxis categoryAxis)
            {
                // Extra labels are removed from the front and missing ones are added as empty
                // strings: 3 labels and 1 bar give a delta of 2, which leaves one label.
                var axisDelta = categoryAxis.Labels.Count() - _instantaneousSerie.Items.Count();
                if (axisDelta > 0)
                    categoryAxis.Labels.RemoveRange(0, axisDelta);
                else if (axisDelta < 0)
                    categoryAxis.Labels.AddRange(Enumerable.Range(0, axisDelta * -1).Select(p => ""));

                // A single bar fills the whole height; with more bars, a quarter of each slot is
                // left as a gap.
                if (categoryAxis.Labels.Count() == 1)
                    categoryAxis.GapWidth = 0;
                else
                    categoryAxis.GapWidth = .25;
            }
        }


        /// <summary>
        /// Unknown keys are ignored. The bar value is written at once, and in engineering mode the
        /// reading also updates the running range and queues a rescale. The lock covers only that
        /// range work; InvalidatePlot runs after it.
        /// </summary>
        public void UpdateBarValue(IWebxiServiceClient key, float value)
        {
            if (!_instantaneousBarItems.TryGetValue(key, out var value1)) return;
            var transformedValue = UseEngineeringUnit ? GeneralHelper.ToEngineeringUnit(value) : value;
            value1.Value = transformedValue;

            lock (SyncRoot)
            if (UseEngineeringUnit)
            {
                // A NaN reading or a zero converted value clears the range and flags the next real
                // reading to force a zoom.
                if (double.IsNaN(value) || transformedValue == 0d)
                {
                    _valueMin = double.MaxValue;
                    _valueMax = double.MinValue;
                    _updateNext = true;
                }
                else
                {
                    _valueMin = Math.Min(transformedValue, _valueMin);
                    _valueMax = Math.Max(transformedValue, _valueMax);

                    // Each reading queues its own rescale, which runs 100 ms later on the thread
                    // pool under SyncRoot; exceptions inside it are swallowed.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(100).ConfigureAwait(false);

                        lock (SyncRoot)
                        try
                        {
                            // After a reset there is no range yet, so the forced rescale waits
                            // for the next reading.
                            if (_valueMin > _valueMax)
                                return;
                            if (_vibrationAxis.IsAxisVisible)
                            {
                                // Adds 10% of the spread on each side, so a range of 2..12 zooms
                                // to 1..13. The axis zooms only when forced or when the padded
                                // range spills past the visible one, so it widens by itself but
                                // narrows only after a reset.
                                var delta = _valueMax - _valueMin;
                                var min = _valueMin - delta / 10;
                                var max = _valueMax + delta / 10;
                                if (_updateNext || min < _vibrationAxis.ActualMinimum || max > _vibrationAxis.ActualMaximum)
                                    _vibrationAxis.Zoom(min, max);
                            }
                            if (_logarithmicAxis.IsAxisVisible)
                            {
                                var lmin = Math.Log10(_valueMin);
                                var lmax = Math.Log10(_valueMax);
                                // Equal logs leave no spread, so scaling them by .9 and 1.1
                                // creates one: min = max = 100 gives logs 1.8 and 2.2.
                                if (lmin.Equals(lmax))
                                {
                                    lmin *= .9;
                                    lmax *= 1.1;
                                }
                                // Pads by 10% of the spread in log space: logs 1.8..2.2 become an
                                // axis of about 57.5..173.8.
                                var ldelta = lmax - lmin;
                                var newlmin = Math.Pow(10, lmin - ldelta / 10);
                                var newlmax = Math.Pow(10, lmax + ldelta / 10);
                                if (_updateNext || newlmin < _logarithmicAxis.ActualMinimum || newlmax > _logarithmicAxis.ActualMaximum)
                                    _logarithmicAxis.Zoom(newlmin, newlmax);
                            }
                            // Only the first rescale after a reset is forced.
                            _updateNext = false;
                        }
                        catch
                        {

                        }
                    });
                }


            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Stripes are drawn before the base render so the bars sit on top of them. The base render
        /// lays out PlotArea, so on the first pass the earlier draw has no layout yet. The stripes
        /// are therefore drawn again afterwards, over the bars for that one frame.
        /// </summary>
        protected override void RenderOverride(IRenderContext rc, double width, double height)
        {
            DrawBackground(rc, width);

            base.RenderOverride(rc, width, height);

            if (_firstRender)
            {
                DrawBackground(rc, width);
                _firstRender = false;
            }
        }

        /// <summary>
        /// Builds an image one pixel high and as wide as the model, made of two-pixel columns that
        /// alternate between the secondary colour and transparent. The image is then stretched over
        /// the plot area.
        /// </summary>
        private void DrawBackground(IRenderContext rc, double width)
        {
            var data = new OxyColor[(int)width, 1];

            var alternate = true;
            // For a width of 7, even is 6: columns 0-1 are coloured, 2-3 clear and 4-5 coloured,
            // and column 6 is left for the odd-width step below.
            var even = Math.Floor(width / 2) * 2;
            for (int i = 0; i < even; i = i + 2)
            {
                if (alternate)
                {
                    data[i, 0] = _backgroundSecondaryColor;
                    data[i + 1, 0] = _backgroundSecondaryColor;

                }
                else
                {
                    data[i, 0] = OxyColor.FromArgb(0, 0, 0, 0);
                    data[i + 1, 0] = OxyColor.FromArgb(0, 0, 0, 0);
                }

                alternate = !alternate;
            }


            // An odd width leaves one column unfilled. Its colour is chosen from the column before
            // it; a width of 1 has no column before it.
            if ((int)width % 2 == 1 && (int)width > 1)
                data[(int)width - 1, 0] = data[(int)width - 2, 0] == BKColors.BrandGreen.ToOxyColor() ? BKColors.White.ToOxyColor() : BKColors.BrandGreen.ToOxyColor();

            var patternImage = OxyImage.Create(data, ImageFormat.Bmp);

            rc.DrawImage(patternImage, PlotArea.Left, PlotArea.Top, PlotArea.Width, PlotArea.Height, 1d, true);
        }
        /// <summary>
        /// Keeps the line at the highest value seen: with X at 80, a value of 75 leaves it and 90
        /// moves it. NaN hides the line with thickness 0, and the next value of any size then
        /// replaces the NaN. float.MinValue moves the line to the far left, so any later value
        /// takes over.
        /// </summary>
        public void UpdateMaxAnnotation(float value)
        {
            if (value > _maxAnnotation.X || float.IsNaN(value) || value == float.MinValue || double.IsNaN(_maxAnnotation.X))
            {
                _maxAnnotation.X = value;
                _maxAnnotation.StrokeThickness = float.IsNaN(value) ? 0 : MaxAnnotationStrokeThickness;
            }

            InvalidatePlot(true);
        }

        /// <summary>
        /// Checks the value axes in dB, linear and log order and pans the first visible one so its
        /// minimum moves to min. The offset is the data difference times Scale, in screen units.
        /// </summary>
        public void PanXAxis(double min)
        {
            if (_dBAxis.IsAxisVisible)
            {
                var offset = _dBAxis.Scale * (_dBAxis.ActualMinimum - min);
                _dBAxis.Pan(offset);
            }
            else if (_vibrationAxis.IsAxisVisible)
            {
                var offset = _vibrationAxis.Scale * (_vibrationAxis.ActualMinimum - min);
                _vibrationAxis.Pan(offset);
            }
            else if (_logarithmicAxis.IsAxisVisible)
            {
                var offset = _logarithmicAxis.Scale * (_logarithmicAxis.ActualMinimum - min);
                _logarithmicAxis.Pan(offset);
            }

            InvalidatePlot(true);
        }
    }
    /// <summary>
    /// Linear axis that serves as the dB axis or, with IsVibration set, as the linear
    /// engineering-unit axis; it colours each tick label against the first bar's value.
    /// </summary>
    public class InstantaneousDBAxis : LinearAxis
    {
        public OxyColor BelowValueColor { get; set; }
        public OxyColor AboveValueColor { get; set; }
        public bool IsVibration { get; set; }

        /// <summary>
        /// dB labels sit every 30 from -40 to 170. The vibration axis shows three labels at 10%,
        /// 50% and 90% of the visible range, so 0..10 gives 1, 5 and 9. The empty tick lists mean
        /// labels are drawn without tick marks.
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            if (!IsVibration)
                majorLabelValues = new double[] { -40, -10, 20, 50, 80, 110, 140, 170 };
            else
            {
                var min = ActualMinimum;
                var max = ActualMaximum;
                var mid = (max - min) / 2 + min;
                var delta = (max - min) / 10;
                majorLabelValues = new double[] { min + delta, mid, max - delta };
            }
            majorTickValues = new List<double>();
            minorTickValues = new List<double>();
        }
        /// <summary>
        /// Vibration labels use one decimal from 1 upward and none below 1.
        /// </summary>
        protected override string FormatValueOverride(double x)
        {
            var ret = IsVibration ? Conversion.ConvertToString(x, x >= 1 ? "0.0" : "0", true, true, true) : base.FormatValueOverride(x);
            SetColorForValue(x);
            return ret;
        }
        /// <summary>
        /// TextColor is axis-wide and is set as each label is formatted, so it applies to that
        /// label. With a first bar at 60, labels 20 and 50 take BelowValueColor and labels from 80
        /// up take AboveValueColor. With no bars the value is NaN, every comparison fails and
        /// AboveValueColor is used. An unset default colour leaves TextColor unchanged. Series[0]
        /// must be the bar series.
        /// </summary>
        private void SetColorForValue(double textValue)
        {
            var series = (BarSeries)PlotModel.Series[0];
            var value = series.Items.Any() ? series.Items[0].Value : double.NaN;

            OxyColor color = textValue <= value ? BelowValueColor : AboveValueColor;

            if (color != default)
                TextColor = color;
        }
    }

    /// <summary>
    /// Logarithmic counterpart of the axis above, with the same label colouring.
    /// </summary>
    public class InstantaneousLogAxis : LogarithmicAxis
    {
        public OxyColor BelowValueColor { get; set; }
        public OxyColor AboveValueColor { get; set; }

        /// <summary>
        /// Three labels at 10%, 50% and 90% of the range in log space: 1..1000 gives about 2, 31.6
        /// and 501. If that throws, labels 0 and 1 are used instead.
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            try
            {
                var min = Math.Log10(ActualMinimum);
                var max = Math.Log10(ActualMaximum);
                var mid = min + (max - min) / 2;
                var delta = (max - min) / 10;
                majorLabelValues = new double[] { Math.Pow(10, min + delta), Math.Pow(10, mid), Math.Pow(10, max - delta) };
            }
            catch
            {
                majorLabelValues = new double[] { 0, 1 };
            }
            majorTickValues = new List<double>();
            minorTickValues = new List<double>();
        }
        /// <summary>
        /// Always uses the engineering-unit formatting, with one decimal from 1 upward.
        /// </summary>
        protected override string FormatValueOverride(double x)
        {
            var ret = Conversion.ConvertToString(x, x >= 1 ? "0.0" : "0", true, true, true);
            SetColorForValue(x);
            return ret;
        }
        /// <summary>
        /// Same rule as the linear axis: labels at or below the first bar's value take
        /// BelowValueColor.
        /// </summary>
        private void SetColorForValue(double textValue)
        {
            var series = (BarSeries)PlotModel.Series[0];
            var value = series.Items.Any() ? series.Items[0].Value : double.NaN;

            OxyColor color = textValue <= value ? BelowValueColor : AboveValueColor;

            if (color != default)
                TextColor = color;
        }
    }
}
