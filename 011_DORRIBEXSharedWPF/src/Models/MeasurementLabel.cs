/*
 * Builds a pair of OxyPlot annotations that mark one measurement at x: a teal vertical line, and a
 * blue rounded label box placed at point (x, y). Both use the "dBAxis" y-axis and share one
 * tooltip. Clicks on the box are raised again through BoxClicked.
 */
using System;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Localization;
using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Models
{
    public class MeasurementLabel
    {
        public LineAnnotation LineAnnotation { get; }
        public CustomTextAnnotation TextAnnotation { get; }
        public string Label => TextAnnotation.Text;

        public event EventHandler<OxyMouseDownEventArgs>? BoxClicked;

        public MeasurementLabel(string key, string label, double x, double y, string tooltip)
        {
            // The line is drawn below the series, so plotted data stays on top of the marker.
            LineAnnotation = new()
            {
                Type = LineAnnotationType.Vertical,
                X = x,
                Color = ColorHelper.ToOxyColor(BKColors.Teal),
                LineStyle = LineStyle.Solid,
                StrokeThickness = 1,
                YAxisKey = "dBAxis",
                ToolTip = tooltip,
                Layer = AnnotationLayer.BelowSeries
            };

            // The label text has the localized measurement abbreviation removed, is parsed as an
            // integer and is padded to two digits, so an abbreviation followed by "7" shows as
            // "07". Any other leftover text throws a FormatException.
            TextAnnotation = new()
            {
                Stroke = ColorHelper.ToOxyColor(BKColors.LogoBlue),
                Text = Convert.ToInt32(label.Replace(Mvx.IoCProvider.Resolve<IMvxTextProvider>().GetText("", "", "MeasurementAbbreviation"), "")).ToString("D2"),
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Bottom,
                TextPosition = new DataPoint(x, y),
                TextHorizontalAlignment = HorizontalAlignment.Left,
                Offset = new ScreenVector(5, -4),
                Tag = key,
                Background = ColorHelper.ToOxyColor(BKColors.LogoBlue),
                RoundingRadius = 2,
                YAxisKey = "dBAxis",
                ToolTip = tooltip
            };

            // Handlers get the key string as sender instead of the annotation, which tells them
            // which measurement's box was clicked.
            TextAnnotation.MouseDown += (sender, args) => BoxClicked?.Invoke(key, args);
        }
    }
}
