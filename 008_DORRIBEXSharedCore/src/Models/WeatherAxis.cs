/*
 * A linear OxyPlot axis that picks a unit prefix from its tick values, rescales its labels to
 * match and adds the prefix to the title. GetTickValues sets the Hekto, Mili and Micro flags and
 * the title, and FormatValueOverride reads the flags left by the last call. Render draws through
 * BKProfileWeatherAxisRenderer and records the horizontal strip it used, which hit testing checks
 * against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models
{
    public class WeatherAxis : LinearAxis
    {
        private string _titleUnit;
        public bool Hekto { get; private set; }
        public bool Mili { get; private set; }
        public bool Micro { get; private set; }
        public bool ScaleInches { get; set; }
        public bool CanScale { get; set; }
        public string TitleUnit
        {
            get => _titleUnit;
            set {
                _titleUnit = value;

                // Without CanScale, setting the unit clears any prefix chosen earlier.
                Mili &= CanScale;
                Hekto &= CanScale;
                Micro &= CanScale;
            }
        }

        public (double, double) AxisScreenAreaX { get; set; }
        public int RightSidePositionTier { get; set; }

        public override void Render(IRenderContext rc, int pass)
        {
            // Left axes always take tier 0 and right axes take RightSidePositionTier; other
            // positions keep their own.
            if (this.Position == AxisPosition.Left)
                PositionTier = 0;
            else if (this.Position == AxisPosition.Right)
                PositionTier = RightSidePositionTier;

            this.MajorStep = OxyPlotExtensions.GetGridlineSpacing(this.ActualMaximum - this.ActualMinimum);
            var renderer = new BKProfileWeatherAxisRenderer(rc, this.PlotModel, this.Position == AxisPosition.Left ? HorizontalAlignment.Left : HorizontalAlignment.Right);
            renderer.Render(this, pass);
            // The strip is known only after drawing; before the first render it is (0, 0).
            AxisScreenAreaX = renderer.GetAxisScreenAreaX(this);
        }

        public override void GetTickValues(
                                                    out IList<double> majorLabelValues, out IList<double> majorTickValues,
                                                    out IList<double> minorTickValues)
        {
            base.GetTickValues(out majorLabelValues, out majorTickValues, out minorTickValues);
            // An axis covering less than half the plot, or one with more than 10 major ticks, is
            // cut to three labelled ticks and no minor ticks: a range of 0 to 40 gives 40, 20 and
            // 0.
            if (EndPosition - StartPosition < 0.5 || majorTickValues.Count > 10)
            {
                minorTickValues = new List<double>();
                majorTickValues = new List<double>() { ActualMaximum, (ActualMaximum + ActualMinimum) / 2.0, ActualMinimum };
                majorLabelValues = majorTickValues;
            }

            // Every tick must fall in the band: 150, 200, 250 gives Hekto; 0.2, 0.4, 0.6 gives
            // Mili; ticks all inside ±0.001 give Micro, which rules out Mili.
            Hekto = majorTickValues.All(m => m > 100) && CanScale;
            Micro = majorTickValues.All(m => m > -0.001 && m < 0.001) && CanScale;
            Mili = majorTickValues.All(m => m > -1 && m < 1) && CanScale && !Micro;

            // Any unit containing "in" keeps the plain unit as its title, and its prefix flags
            // survive only when ScaleInches is set.
            if (TitleUnit?.Contains("in") ?? false)
            {
                Title = TitleUnit;
                if (!ScaleInches)
                {
                    Mili = false;
                    Hekto = false;
                    Micro = false;
                }
            }
            else
                Title = Hekto ? $"h{TitleUnit}" : Mili ? $"m{TitleUnit}" : Micro ? $"μ{TitleUnit}" : TitleUnit;

        }



        protected override string FormatValueOverride(double x)
        {
            var axisUnit = ActualMaximum - ActualMinimum;
            // Rounding depends on the visible range, and the result is then scaled to the prefix:
            // with Hekto and a range above 10, 1234.4 becomes 1234 and then 12.34.
            double roundedVal = axisUnit > 10 ? Math.Round(x) : axisUnit > 0.1 ? Math.Round(x, 1) : Math.Round(x, 6);
            roundedVal = Hekto ? roundedVal / 100 : Mili ? roundedVal * 1000 : Micro ? roundedVal * Math.Pow(10, 6) : roundedVal;
            if (TitleUnit?.Contains("in") ?? false)
            {
                // Inch units show the scale as an exponent suffix instead, so 12.34 appears as
                // "12.34E2".
                var format = Hekto ? "E2" : Mili ? "E-3" : Micro ? "E-6" : string.Empty;
                return roundedVal.ToString(ActualCulture) + format;
            }
            return roundedVal.ToString(ActualCulture);
        }

        protected override HitTestResult HitTestOverride(HitTestArguments args)
        {
            // A hit needs X inside the rendered strip, ends included, and Y from ScreenMin.Y up
            // to, but not including, ScreenMax.Y.
            return args.Point.X >= AxisScreenAreaX.Item1 && args.Point.X <= AxisScreenAreaX.Item2 &&
                   args.Point.Y >= ScreenMin.Y && args.Point.Y < ScreenMax.Y
                ? new HitTestResult(this, args.Point)
                : null;
        }
    }
}
