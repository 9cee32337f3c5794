/*
 * Formats and places a cursor's value label. UpdateText builds Title: value, or a range once
 * YValue2 is set, using the weather converter, the dB converter, or the vibration unit under
 * engineering units. Render checks the plot model type and flips the label to the cursor's other
 * side when it would pass the right edge. The flip mirrors the x offset and swaps between LPadding
 * and RPadding, and the base class then draws the label.
 */
using System;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.WPF.Services;
using MvvmCross;
using OxyPlot;
using OxyPlot.Annotations;
using System.Linq;

namespace DORRIBEX.Shared.WPF.Models
{
    public class CursorValueAnnotation : CursorTextAnnotation
    {
        /// <summary>
        /// Resolved from the MvvmCross container when the instance is created.
        /// </summary>
        protected IProgramSettings ProgramSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
        private int _numbersOfDecimals;
        readonly DBValueConverter _dBConverter = new DBValueConverter();
        readonly WeatherValueConverter _weatherConverter = new WeatherValueConverter();

        public OxyThickness LPadding { get; set; }
        public OxyThickness RPadding { get; set; }

        public double YValue { get; set; }
        /// <summary>
        /// double.MinValue means no second value; any other value makes UpdateText show a range.
        /// </summary>
        public double YValue2 { get; set; } = double.MinValue;

        public string Title { get; set; }

        public bool IsFrequency { get; set; } = false; 

        public void UpdateText(bool isVibration = false) 
        {
            // Decimal places are read again on each call, so a settings change shows at the next
            // update.
            _numbersOfDecimals = ProgramSettings.CurrentDecimalPlaces;

            if (IsFrequency)
            {
                Text = Title ?? "";
            }
            else if (YValue2 == double.MinValue)
            {
                // Weather axes use the weather converter with the axis as parameter; other axes
                // use the dB converter with the decimal count.
                object ydbVM = YAxis is WeatherAxis ? _weatherConverter.Convert(Convert.ToSingle(YValue), null, YAxis, null) : _dBConverter.Convert(Convert.ToSingle(YValue), null, _numbersOfDecimals, null);

                // The Crestfactor check comes first, so a crest-factor label never gets the
                // vibration unit. With engineering units on, a Vibration tag or isVibration
                // switches to Conversion text plus that unit.
                if (Tag != null && Tag.ToString().Contains("Crestfactor"))
                    ydbVM = YValue.ToString($"f{1}"); // crestfactaor decimals stays at 1 by default.

                else if ((ProgramSettings.UseEngineeringUnit && ((Tag != null && Tag.ToString().Contains("Vibration")) || isVibration)))
                    ydbVM = $"{Conversion.ConvertToString(YValue, _numbersOfDecimals)} {UnitHelper.UnitVibration}";

                // A null Title still leaves the colon and space before the value.
                Text = $"{Title}: {ydbVM}";
            }
            else
            {
                string ytext = YAxis is WeatherAxis ? $"{_weatherConverter.Convert(Convert.ToSingle(YValue), null, YAxis, null)} - {_weatherConverter.Convert(Convert.ToSingle(YValue2), null, YAxis, null)}"
                    : $"{_dBConverter.Convert(Convert.ToSingle(YValue), null, _numbersOfDecimals, null)} - {_dBConverter.Convert(Convert.ToSingle(YValue2), null, _numbersOfDecimals, null)}";

                if (ProgramSettings.UseEngineeringUnit && ((Tag != null && Tag.ToString().Contains("Vibration")) || isVibration))
                    ytext = $"{Conversion.ConvertToString(YValue, _numbersOfDecimals)} {UnitHelper.UnitVibration} - {Conversion.ConvertToString(YValue2, _numbersOfDecimals)} {UnitHelper.UnitVibration}";

                Text = $"{Title}: {ytext}";
            }
        }


        public override void Render(IRenderContext rc)
        {
            // Profile plots refresh the text on each render, always without the vibration flag.
            if (PlotModel is MainProfilePlotModel profileModel)
            {
                UpdateText(false);

                // Before the first layout the bounds are missing or NaN, so the label draws with
                // no placement checks.
                if (ActualBounds == null || (ActualBounds != null && double.IsNaN(ActualBounds[0].X)))
                {
                    base.Render(rc);
                    return;
                }

                var xAxis = profileModel.TimeAxis;
                // A cursor outside the visible time range draws nothing at all, not even through
                // the base class.
                if (Position.ToDouble() < xAxis.ActualMinimum || Position.ToDouble() > xAxis.ActualMaximum)
                    return;

                // The rightmost screen x at which the label still fits is the axis end minus the
                // span of the last bounds, e.g. 800 - 120 = 680.
                var maxTextX = xAxis.ScreenMax.X - (ActualBounds[1].X - ActualBounds[0].X);
                var temppos = Transform(new DataPoint(Position.ToDouble(), 0));

                // Past that point a left-aligned label flips right and takes RPadding. Back
                // inside, a right-aligned label flips back and takes LPadding.
                if (temppos.X > maxTextX)
                {
                    if (TextHorizontalAlignment == HorizontalAlignment.Left)
                    {
                        TextHorizontalAlignment = HorizontalAlignment.Right;
                        Offset = new ScreenVector(-Offset.X, Offset.Y);
                        Padding = RPadding;
                    }
                }
                else if (TextHorizontalAlignment == HorizontalAlignment.Right)
                {
                    TextHorizontalAlignment = HorizontalAlignment.Left;
                    Offset = new ScreenVector(-Offset.X, Offset.Y);
                    Padding = LPadding;
                }
            }
            else if (PlotModel is BKSpectrumPlotModelOffice plotModelOffice)
            {
                // Office and FFT plots measure the text where it will be drawn, centred in the x
                // range when CenterCursorInWindow is set and the label is visible.
                var textPosition = Transform(CenterCursorInWindow && Visible ? new DataPoint((XAxis.ActualMinimum + XAxis.ActualMaximum) / 2, ActualTextPosition.Y) : ActualTextPosition) + Offset; // the cursor is always displayed in the middle of the frame
                OxySize textSize = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
                // A set TextWidth replaces the measured width but keeps the measured height.
                textSize = double.IsNaN(TextWidth) ? textSize : new OxySize(TextWidth, textSize.Height);

                ActualBounds = GetTextBounds(textPosition, textSize, Padding, TextRotation, TextHorizontalAlignment, TextVerticalAlignment, TriangleSize);

                // Any bound point past the plot area's right edge toggles the alignment either
                // way. Nothing flips back when the label fits again.
                if (ActualBounds.Any(c => c.X > plotModelOffice.PlotArea.Right))
                {
                    if (TextHorizontalAlignment == HorizontalAlignment.Left)
                    {
                        TextHorizontalAlignment = HorizontalAlignment.Right;
                        Offset = new ScreenVector(-Offset.X, Offset.Y);
                        Padding = RPadding;
                    }
                    else if (TextHorizontalAlignment == HorizontalAlignment.Right)
                    {
                        TextHorizontalAlignment = HorizontalAlignment.Left;
                        Offset = new ScreenVector(-Offset.X, Offset.Y);
                        Padding = LPadding;
                    }
                }
            }
            else if (PlotModel is FFTSpectrumPlotModel plotModelFFT)
            {
                // Same measuring and toggling as the office plot, against the FFT plot's area.
                var textPosition = Transform(CenterCursorInWindow && Visible ? new DataPoint((XAxis.ActualMinimum + XAxis.ActualMaximum) / 2, ActualTextPosition.Y) : ActualTextPosition) + Offset; // the cursor is always displayed in the middle of the frame
                OxySize textSize = rc.MeasureText(Text, ActualFont, ActualFontSize, ActualFontWeight);
                textSize = double.IsNaN(TextWidth) ? textSize : new OxySize(TextWidth, textSize.Height);

                ActualBounds = GetTextBounds(textPosition, textSize, Padding, TextRotation, TextHorizontalAlignment, TextVerticalAlignment, TriangleSize);

                if (ActualBounds.Any(c => c.X > plotModelFFT.PlotArea.Right))
                {
                    if (TextHorizontalAlignment == HorizontalAlignment.Left)
                    {
                        TextHorizontalAlignment = HorizontalAlignment.Right;
                        Offset = new ScreenVector(-Offset.X, Offset.Y);
                        Padding = RPadding;
                    }
                    else if (TextHorizontalAlignment == HorizontalAlignment.Right)
                    {
                        TextHorizontalAlignment = HorizontalAlignment.Left;
                        Offset = new ScreenVector(-Offset.X, Offset.Y);
                        Padding = LPadding;
                    }
                }
            }

            // Every path but the early returns ends here; other plot model types draw with no
            // placement change.
            base.Render(rc);
        }
    }
}
