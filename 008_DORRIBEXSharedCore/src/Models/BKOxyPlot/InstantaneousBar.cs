/*
 * Plots one horizontal bar on a dB scale over a striped background, with a vertical line marking a
 * maximum value. The constructor wires a bottom InstantaneousDBAxis keyed "dBAxis", a left
 * category axis with one empty label, a bar series with one item, and the marker line.
 * UpdateBarValue, UpdateMaxAnnotation and PanXAxis change that state and invalidate the plot.
 * RenderOverride paints the stripes before the model draws.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class InstantaneousBar : BKPlotModel
    {
        protected BarSeries _instantaneousSerie;
        private readonly InstantaneousDBAxis _dBAxis;
        private const double MaxAnnotationStrokeThickness = 2;
        /// <summary>
        /// True until the first RenderOverride call finishes; only RenderOverride reads it.
        /// </summary>
        private bool _firstRender = true;
        /// <summary>
        /// Starts at X = -100, below the axis AbsoluteMinimum of -45, so the line stays off the
        /// scale until UpdateMaxAnnotation moves it.
        /// </summary>
        protected LineAnnotation _maxAnnotation = new LineAnnotation()
        {
            Color = ColorHelper.ToOxyColor(BKColors.SecondaryRed),
            Type = LineAnnotationType.Vertical,
            LineStyle = LineStyle.Solid,
            StrokeThickness = MaxAnnotationStrokeThickness,
            X = -100
        };
        public InstantaneousBar() : base()
        {
            PlotAreaBorderColor = OxyColors.Transparent;
            Padding = new OxyThickness(0);
            PlotMargins = new OxyThickness(0, double.NaN, 0, double.NaN);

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
                BelowValueColor = OxyColor.FromRgb(39, 51, 50),
                AboveValueColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen),
                Minimum = 15,
                Maximum = 150,
                FontSize = 16
            };

            var yaxis = new CategoryAxis
            {
                MaximumPadding = 0,
                MinimumPadding = 0,
                Position = AxisPosition.Left,
                Key = "Y-axis",
                TickStyle = TickStyle.None,
                GapWidth = 0,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };
            // The single empty category gives the one bar a row without label text.
            yaxis.Labels.Add("");

            _instantaneousSerie = new BarSeries
            {
                StrokeThickness = 1,
                FillColor = ColorHelper.ToOxyColor(BKColors.BrandDarkGreenDark),
                BaseValue = -50,
                StrokeColor = ColorHelper.ToOxyColor(BKColors.BrandDarkGreenDark)
            };
            // The only item, which UpdateBarValue reads at index 0. Its start value of -100 and
            // the BaseValue of -50 both lie below -45, so the bar starts off the scale.
            _instantaneousSerie.Items.Add(new BarItem(-100, -1));

            Axes.Add(_dBAxis);
            Axes.Add(yaxis);

            Series.Add(_instantaneousSerie);

            Annotations.Add(_maxAnnotation);

            InvalidatePlot(true);
        }

        public void UpdateBarValue(float value)
        {
            _instantaneousSerie.Items[0].Value = value;
            InvalidatePlot(true);
        }

        protected override void RenderOverride(IRenderContext rc, double width, double height)
        {
            // Drawn before the base render so the series, axes and marker paint over the stripes.
            DrawBackground(rc, width);

            base.RenderOverride(rc, width, height);

            if (_firstRender)
            {
                DrawBackground(rc, width);
                _firstRender = false;
            }
        }

        private void DrawBackground(IRenderContext rc, double width)
        {
            // A width-by-one pixel image later stretched over the plot area, so each stripe is two
            // image pixels wide.
            var grid = new OxyColor[(int)width, 1];

            bool color = true;
            // Largest even count not above the width, so i + 1 stays in range. For width 7 it is
            // 6, giving pixels 0 and 1 green, 2 and 3 white, and 4 and 5 green.
            var numberOfVLines = (int)(System.Math.Floor(width / 2) * 2);
            for (var i = 0; i < numberOfVLines; i += 2)
            {
                if (color)
                {
                    grid[i, 0] = ColorHelper.ToOxyColor(BKColors.BrandGreen);
                    grid[i + 1, 0] = ColorHelper.ToOxyColor(BKColors.BrandGreen);
                }
                else
                {
                    grid[i, 0] = ColorHelper.ToOxyColor(BKColors.White);
                    grid[i + 1, 0] = ColorHelper.ToOxyColor(BKColors.White);
                }
                color = !color;
            }

            // An odd width leaves one last pixel, which takes the opposite colour of its
            // neighbour, so width 7 makes pixel 6 white. A width of 1 skips both steps and leaves
            // that pixel at its default value.
            if ((int)width % 2 == 1 && (int)width > 1)
                grid[(int)width - 1, 0] = grid[(int)width - 2, 0] == ColorHelper.ToOxyColor(BKColors.BrandGreen) ? ColorHelper.ToOxyColor(BKColors.White) : ColorHelper.ToOxyColor(BKColors.BrandGreen);

            var image = OxyImage.Create(grid, ImageFormat.Bmp);

            rc.DrawImage(image, PlotArea.Left, PlotArea.Top, PlotArea.Width, PlotArea.Height, 1, true);
        }

        public void UpdateMaxAnnotation(float value)
        {
            _maxAnnotation.X = value;
            // NaN hides the line by setting its thickness to 0; any other value restores the
            // normal thickness.
            _maxAnnotation.StrokeThickness = float.IsNaN(value) ? 0 : MaxAnnotationStrokeThickness;
            InvalidatePlot(true);
        }

        public void PanXAxis(double min)
        {
            // Scale is pixels per dB, so this is the screen distance between the current minimum
            // and min; at 4 pixels per dB with a minimum of 15 and a min of 20, it is -20.
            var difference = _dBAxis.Scale * (_dBAxis.ActualMinimum - min);
            _dBAxis.Pan(difference);
            InvalidatePlot(true);
        }
    }
}
