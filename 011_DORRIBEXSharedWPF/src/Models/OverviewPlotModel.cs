/*
 * Extends the labeled profile plot with a selection range drawn as an annotation over the time
 * axis, plus theme-driven axis colors. The range is present only while SelectionAnnotation is in
 * Annotations: SetRange adds it and sets its bounds, HideRange removes it, and MoveRange,
 * IsInRange and the two Get methods shift or read its bounds. GetTranslatedSelection and
 * GetSelectionCenteredAround only compute new bounds, leaving the annotation unchanged, and hold
 * the plot's SyncRoot lock while they read it. Colors are reapplied whenever the program settings
 * report a theme change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Models
{
    public class OverviewPlotModel : LabeledProfilePlotModel
    {

        public bool RangeShown { get => Annotations.Contains(SelectionAnnotation); }

        public OverviewPlotModel()
        {
            // The handler is held weakly, so the static settings event does not keep this model
            // alive.
            System.Windows.WeakEventManager<Services.ProgramSettings, EventArgs>.AddHandler(Services.ProgramSettings.Instance, nameof(Services.ProgramSettings.ThemeModeChanged), Instance_ThemeModeChanged);
            // The selection fill uses the theme color with its alpha set to 30, outlined 2 units
            // thick in the primary orange.
            var selectionRangeBrush = ColorHelper.ToOxyColor(ColorHelper.ChangeAlphaTo(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotSelectionFill, 30));
            SelectionAnnotation.Fill = selectionRangeBrush;
            SelectionAnnotation.StrokeThickness = 2;
            SelectionAnnotation.Stroke = Core.Helpers.ColorHelper.ToOxyColor(Core.Helpers.BKColors.PrimaryOrange);

            DBAxis.Title = "   ";
            DBAxis.TitlePosition = 1;
            VibrationAxis.Title = "   ";
            VibrationAxis.TitlePosition = 1;
            // Keeps the vibration axis from being panned or zoomed below zero.
            VibrationAxis.AbsoluteMinimum = 0;
            TimeAxis.AxisTickToLabelDistance = 14;
            // Left margin 50 and top margin 10 are fixed; right and bottom keep the inherited
            // values.
            PlotMargins = new OxyThickness(50, 10, PlotMargins.Right, PlotMargins.Bottom);

            // Applies the current theme colors once at construction; later changes arrive through
            // Instance_ThemeModeChanged.
            SpectrumThemeSetup();
            SetTimeTextVisibility(false);
        }

        /// <summary>
        /// Reads and writes the annotation fill directly; a theme change overwrites a value set
        /// here.
        /// </summary>
        public OxyColor RangeColor
        {
            get => SelectionAnnotation.Fill;
            set => SelectionAnnotation.Fill = value;
        }

        private void Instance_ThemeModeChanged(object sender, EventArgs e)
        {
            SpectrumThemeSetup();
        }

        /// <summary>
        /// Sets text, title, gridline, axis-line and tick colors on the dB, vibration, logarithmic,
        /// time and marker axes from the current theme brushes, then redraws with data updated.
        /// </summary>
        private void SpectrumThemeSetup()
        {
            SelectionAnnotation.Fill = ColorHelper.ToOxyColor(ColorHelper.ChangeAlphaTo(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotSelectionFill, 30));
            DBAxis.TextColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            DBAxis.TitleColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            DBAxis.MajorGridlineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            DBAxis.AxislineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            DBAxis.TicklineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            VibrationAxis.TextColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            VibrationAxis.TitleColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            VibrationAxis.MajorGridlineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            VibrationAxis.AxislineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            VibrationAxis.TicklineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            LogarithmicYAxis.TextColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            LogarithmicYAxis.TitleColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            LogarithmicYAxis.MajorGridlineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            LogarithmicYAxis.AxislineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            LogarithmicYAxis.TicklineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            TimeAxis.TextColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            TimeAxis.TitleColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            TimeAxis.MajorGridlineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            TimeAxis.AxislineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            TimeAxis.TicklineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            MarkerAxis.TextColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            MarkerAxis.TitleColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotText);
            MarkerAxis.MajorGridlineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            MarkerAxis.AxislineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            MarkerAxis.TicklineColor = ColorHelper.ToOxyColor(PRIROLOR.Platform.Presentation.WPFStyles.BKThemeBrushes.OxyPlotGridLines);
            InvalidatePlot(true);
        }

        /// <summary>
        /// Does nothing when the range is already hidden.
        /// </summary>
        public void HideRange()
        {
            if (RangeShown)
                Annotations.Remove(SelectionAnnotation);
        }

        public void SetRange(DateTime start, DateTime end)
        {
            // Adds the annotation before setting its bounds, so a hidden range becomes visible.
            if (!RangeShown)
                Annotations.Add(SelectionAnnotation);

            SelectionAnnotation.MinimumX = Axis.ToDouble(start);
            SelectionAnnotation.MaximumX = Axis.ToDouble(end);

            // If the range matches the axis's current visible minimum and maximum within a tiny
            // tolerance, the annotation is removed again, so a selection covering the whole view
            // is not drawn.
            if (Math.Abs(TimeAxis.ActualMinimum - Core.Helpers.AxisHelpers.ToDouble(start)) < 0.0000001 &&
                Math.Abs(TimeAxis.ActualMaximum - Core.Helpers.AxisHelpers.ToDouble(end)) < 0.00000001)
            {
                Annotations.Remove(SelectionAnnotation);
            }
            
            InvalidatePlot(default);
            UpdateMainCursor(double.NaN);
        }
        /// <summary>
        /// Shifts both bounds by the same time, keeping the width; it neither clamps to the axis
        /// limits nor adds a hidden annotation.
        /// </summary>
        public void MoveRange(TimeSpan difference)
        {
            var start = DateTimeAxis.ToDateTime(SelectionAnnotation.MinimumX) + difference;
            var end = DateTimeAxis.ToDateTime(SelectionAnnotation.MaximumX) + difference;
            SelectionAnnotation.MinimumX = Axis.ToDouble(start);
            SelectionAnnotation.MaximumX = Axis.ToDouble(end);
            InvalidatePlot(default);
        }

        public bool IsInRange(DateTime time)
        {
            var start = SelectionAnnotation.MinimumX;
            var end = SelectionAnnotation.MaximumX;
            var myTime = Axis.ToDouble(time);
            // Handles bounds stored in either order; ends are exclusive and a hidden range
            // contains nothing, e.g. with bounds 10 and 20, 15 is in range but 20 is not.
            if (end > start)
                return RangeShown && myTime > start && myTime < end;
            else
                return RangeShown && myTime < start && myTime > end;
        }

        public (double start, double end) GetTranslatedSelection(DateTime oldDate, DateTime newDate)
        {
            lock (SyncRoot)
            {
                // The cast throws if TimeAxis is another axis type.
                var axis = (BKDateTimeAxisWpf)TimeAxis;
                // The shift comes from GetLinearSpan for the move from oldDate to newDate, and
                // both bounds are translated by it.
                double span = axis.GetLinearSpan(oldDate, newDate);

                double start = axis.GetTranslation(SelectionAnnotation.MinimumX, span);
                // If the start would pass AbsoluteMinimum, the shift is recomputed from the
                // current start to AbsoluteMinimum, and that same shift is then used for the end
                // so the width is kept.
                if (start < axis.AbsoluteMinimum)
                {
                    span = axis.GetLinearSpan(Core.Helpers.AxisHelpers.ToDateTime(SelectionAnnotation.MinimumX), Core.Helpers.AxisHelpers.ToDateTime(axis.AbsoluteMinimum));
                    start = axis.GetTranslation(SelectionAnnotation.MinimumX, span);
                }
                double end = axis.GetTranslation(SelectionAnnotation.MaximumX, span);
                // If the end would pass AbsoluteMaximum, the shift is recomputed from the current
                // end to AbsoluteMaximum and both bounds are translated again, replacing any start
                // limit set above.
                if (end > axis.AbsoluteMaximum)
                {
                    span = axis.GetLinearSpan(Core.Helpers.AxisHelpers.ToDateTime(SelectionAnnotation.MaximumX), Core.Helpers.AxisHelpers.ToDateTime(axis.AbsoluteMaximum));
                    start = axis.GetTranslation(SelectionAnnotation.MinimumX, span);
                    end = axis.GetTranslation(SelectionAnnotation.MaximumX, span);
                }

                return (start, end);
            }
        }

        public (double start, double end) GetSelectionCenteredAround(DateTime time)
        {
            lock (SyncRoot)
            {
                // Returns (0, 0) when the time axis is not the custom date-time axis.
                if (TimeAxis is not BKDateTimeAxisWpf axis)
                    return (0, 0);

                var center = Core.Helpers.AxisHelpers.ToDouble(time);
                var centerLinear = axis.DoubleToLinearAxis(center);

                // The current width is measured on the linear scale and split evenly around the
                // center.
                var rangeLinear = axis.DoubleToLinearAxis(SelectionAnnotation.MaximumX) - axis.DoubleToLinearAxis(SelectionAnnotation.MinimumX);
                var spanLeft = -rangeLinear / 2;
                var spanRight = rangeLinear / 2;


                // Shifts the window right if it starts below 0, e.g. center 0.1 with width 0.4:
                // spans -0.2/+0.2 become -0.1/+0.3, giving 0 to 0.4.
                if (centerLinear + spanLeft < 0)
                {
                    var change = 0 - (centerLinear + spanLeft);
                    spanLeft += change;
                    spanRight += change;
                }
                // Shifts left if the window ends beyond 1, e.g. center 0.9 with width 0.4 gives
                // 0.6 to 1.0; this check runs second, so a width over 1 ends at 1 and starts below
                // 0.
                if(centerLinear + spanRight > 1)
                {
                    var change = 1 - (centerLinear + spanRight);
                    spanLeft += change;
                    spanRight += change;
                }

                // Both ends are translated from the center by their linear spans; the annotation
                // itself is not changed.
                var start = axis.GetTranslation(center, spanLeft);
                var end = axis.GetTranslation(center, spanRight);

                return (start, end);
            }
        }
    }
}
