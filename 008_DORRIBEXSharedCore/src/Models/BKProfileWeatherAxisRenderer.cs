/*
 * Lays out and draws stacked vertical axes in an OxyPlot chart, and places each axis title
 * horizontally above its own axis band instead of along the axis. Visible axes on one side are
 * grouped by position tier. GetAxisPositionTierShift walks those tiers in ascending order and adds
 * up the widest axis of each tier plus the plot's tier distance, so title placement, rendering and
 * GetAxisScreenAreaX all share the same offsets. Render uses them to push left axes outward and
 * hands right axes to the base renderer. Grid lines are drawn on pass 0, and ticks, labels and
 * title on pass 1.
 */
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Linq;
namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Custom axis renderer so that each X axis has its own title, shown on each side of a Y axis.
    /// </summary>
    public class BKProfileWeatherAxisRenderer : HorizontalAndVerticalAxisRenderer
    {
        /// <summary>
        /// The initializer is overwritten in the constructor, so every axis title uses the
        /// alignment passed in there.
        /// </summary>
        private readonly HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Right;
        public BKProfileWeatherAxisRenderer(IRenderContext rc, PlotModel plot, HorizontalAlignment horizontalAlignment) : base(rc, plot)
        {
            _horizontalAlignment = horizontalAlignment;
        }

        #region - Underlying methods of the class
        /// <summary>
        /// Titles are unrotated and top-aligned, with the horizontal alignment taken from the
        /// constructor, and anchored 25 units above the axis's ScreenMin.Y.
        /// </summary>
        protected override ScreenPoint GetAxisTitlePositionAndAlignment(Axis axis, double titlePosition,
           ref double angle, ref HorizontalAlignment halign, ref VerticalAlignment valign)
        {
            angle = 0;
            halign = _horizontalAlignment;
            valign = VerticalAlignment.Top;
            if (axis == null)
            {
                // The ref alignment values are already set even when a null axis returns an
                // undefined point.
                return ScreenPoint.Undefined;
            }

            var plotPaneFirstAxis = axis.Position == AxisPosition.Left ? Plot.PlotArea.Left : Plot.PlotArea.Right;

            OxySize measure = axis.Measure(RenderContext);

            // This value only stays for top or bottom axes: the plot's right edge minus a quarter
            // of the axis's measured width.
            var x = plotPaneFirstAxis - (measure.Width / 4);
            if (axis.Position == AxisPosition.Left)
            {
                var leftAxes = Plot.Axes.Where(a => a.Position == AxisPosition.Left && a.IsAxisVisible).ToList();
                // The title moves out past the earlier tiers, then half this axis's width further.
                // Example: tier widths 40 and 30, tier distance 4, axis in tier 1: previousOffset
                // is 40, so x is Left minus 40 minus 15, which is Left minus 55.
                x = plotPaneFirstAxis - GetAxisPositionTierShift(RenderContext, axis, leftAxes).previousOffset - (measure.Width / 2);
            }
            if (axis.Position == AxisPosition.Right)
            {
                var rightAxes = Plot.Axes.Where(a => a.Position == AxisPosition.Right && a.IsAxisVisible).ToList();
                // This mirrors the left case, adding the offsets outward from the plot's right
                // edge.
                x = plotPaneFirstAxis + GetAxisPositionTierShift(RenderContext, axis, rightAxes).previousOffset + (measure.Width / 2);
            }

            return new ScreenPoint(x, axis.ScreenMin.Y - 25);
        }

        /// <summary>
        /// previousOffset is the extent of the tiers before the axis's tier, without the gap before
        /// it. axisShift is the extent through the axis's tier, gap included. Example: widths 40
        /// and 30 with distance 4 give (0, 40) for tier 0 and (40, 74) for tier 1. If the axis's
        /// tier is not in the list, the totals over all tiers come back; an empty list gives (0,
        /// 0).
        /// </summary>
        private (double previousOffset, double axisShift) GetAxisPositionTierShift(IRenderContext rc, Axis axis, IList<Axis> parallelAxes)
        {
            double offset = 0;
            double previousOffset = 0;
            foreach (var positionTier in parallelAxes.Select(a => a.PositionTier).Distinct().OrderBy(l => l))
            {
                List<Axis> axesOfPositionTier = parallelAxes.Where(a => a.PositionTier == positionTier).ToList();
                double sizeOfPositionTier = MaxSizeOfPositionTier(rc, axesOfPositionTier);
                previousOffset = offset;
                // The tier distance is only inserted once something has been accumulated, so the
                // first non-empty tier sits flush against the plot.
                if (Math.Abs(offset) > 1e-5)
                {
                    offset += Plot.AxisTierDistance;
                }
                offset += sizeOfPositionTier;
                if (positionTier == axis.PositionTier)
                {
                    return (previousOffset, offset);
                }
            }
            return (previousOffset, offset);
        }

        /// <summary>
        /// Max width (if vertical) or height (if horizontal) for all axes in a position tier of a plot.
        /// Items in the list will all be on the same side of the plot and all should be of type vertical or type horizontal
        /// </summary>
        private static double MaxSizeOfPositionTier(IRenderContext rc, IEnumerable<Axis> axesOfPositionTier)
        {
            // An empty tier measures 0.
            double maxSizeOfPositionTier = 0;
            foreach (var currentAxes in axesOfPositionTier)
            {
                OxySize measure = currentAxes.Measure(rc);
                // Vertical axes stack by width and horizontal axes by height.
                if (currentAxes.IsVertical())
                {
                    if (measure.Width > maxSizeOfPositionTier)
                    {
                        maxSizeOfPositionTier = measure.Width;
                    }

                }
                else
                {
                    if (measure.Height > maxSizeOfPositionTier)
                    {
                        maxSizeOfPositionTier = measure.Height;
                    }
                }
            }

            return maxSizeOfPositionTier;
        }
        #endregion

        //Copied this out of base class Render(Axis axis, int pass), because of keeping things simple:
        //the only modified element is double axisShift value.
        public override void Render(Axis axis, int pass)
        {
            // Right axes are rendered by the base class
            if (axis.Position == AxisPosition.Right)
            {
                // Right axes are drawn with the base class's own tier logic, not with the shift
                // computed below.
                base.Render(axis, pass);
                return;
            }
            // return if the axis should not be rendered.
            if (axis == null)
            {
                return;
            }

            IList<double> actualMajorTickValues;
            IList<double> actualMinorTickValues;
            IList<double> actualMajorLabelValues;
            // The tick values are stored on the renderer for the minor and major item calls at the
            // end of this method.
            axis.GetTickValues(out actualMajorLabelValues, out actualMajorTickValues, out actualMinorTickValues);
            this.MajorLabelValues = actualMajorLabelValues;
            this.MajorTickValues = actualMajorTickValues;
            this.MinorTickValues = actualMinorTickValues;
            this.CreatePens(axis);

            var drawAxisBorderLine = true;
            // Only visible axes on the same side count toward the tiers.
            List<Axis> parallelAxes = Plot.Axes.Where(a => a.Position == axis.Position && a.IsAxisVisible).ToList();
            // x0 for a left axis is pushed past the earlier tiers plus the axis's own
            // AxisDistance. Example: a tier-1 axis with AxisDistance 0 sits 40 units left of the
            // plot.
            var axisShift = axis.AxisDistance + GetAxisPositionTierShift(RenderContext, axis, parallelAxes).previousOffset; // Creates the gap between plot and 1st Y axis
            // Example: 74 minus 4 gives 70 for tier 1, and 40 minus 4 gives 36 for tier 0.
            var tickPosition = GetAxisPositionTierShift(RenderContext, axis, parallelAxes).axisShift - Plot.AxisTierDistance;  //This changes the length of ticks on each axis
            var left = Plot.PlotArea.Left;
            var right = Plot.PlotArea.Right;
            var top = Plot.PlotArea.Top;
            var bottom = Plot.PlotArea.Bottom;

            var x0 = 0.0;
            var y0 = 0.0;

            // x0 is the coordinate of the axis line; for top and bottom axes it is a vertical
            // coordinate.
            switch (axis.Position)
            {
                case AxisPosition.Left:
                    x0 = left - axisShift;
                    break;
                case AxisPosition.Right:
                    x0 = right + axisShift;
                    break;
                case AxisPosition.Top:
                    x0 = top - axisShift;
                    break;
                case AxisPosition.Bottom:
                    x0 = bottom + axisShift;
                    break;
            }

            // A zero-crossing axis is placed where the crossing axis maps 0, clamped to both that
            // axis's visible range and the plot area.
            if (axis.PositionAtZeroCrossing)
            {
                var crossingAxis = axis.IsHorizontal() ? this.Plot.DefaultYAxis : this.Plot.DefaultXAxis;
                x0 = crossingAxis.Transform(0);
                var a = crossingAxis.Transform(crossingAxis.ActualMinimum);
                var b = crossingAxis.Transform(crossingAxis.ActualMaximum);
                var axmin = Math.Min(a, b);
                var axmax = Math.Max(a, b);

                var plotMin = axis.IsHorizontal() ? top : left;
                var plotMax = axis.IsHorizontal() ? bottom : right;
                axmin = Math.Max(axmin, plotMin);
                axmax = Math.Min(axmax, plotMax);

                // When the axis is clamped onto a plot edge that already has a visible border, its
                // own axis line is skipped so it is not drawn twice.
                if (x0 < axmin)
                {
                    x0 = axmin;
                    double thickness = axis.IsHorizontal() ? this.Plot.PlotAreaBorderThickness.Top : this.Plot.PlotAreaBorderThickness.Left;
                    if (thickness > 0 && this.Plot.PlotAreaBorderColor.IsVisible())
                    {
                        drawAxisBorderLine = false;
                    }
                }

                if (x0 > axmax)
                {
                    x0 = axmax;
                    double thickness = axis.IsHorizontal() ? this.Plot.PlotAreaBorderThickness.Bottom : this.Plot.PlotAreaBorderThickness.Right;
                    if (thickness > 0 && this.Plot.PlotAreaBorderColor.IsVisible())
                    {
                        drawAxisBorderLine = false;
                    }
                }
            }

            // y0 lies tickPosition further outward from x0, and it is the position used for the
            // major items and the title.
            switch (axis.Position)
            {
                case AxisPosition.Left:
                    y0 = x0 - tickPosition;
                    break;
                case AxisPosition.Right:
                    y0 = x0 + tickPosition;
                    break;
                case AxisPosition.Top:
                    y0 = x0 - tickPosition;
                    break;
                case AxisPosition.Bottom:
                    y0 = x0 + tickPosition;
                    break;
            }

            // pass=0: draw grid lines
            if (pass == 0)
                this.RenderMinorItems(axis, x0);

            // pass=1: draw ticks, labels, title and axis
            if (pass == 1)
            {
                // Major items and the title are drawn only on pass 1, after grid lines on pass 0,
                // so they appear above the grid.
                this.RenderMajorItems(axis, x0, y0, drawAxisBorderLine);
                this.RenderAxisTitle(axis, y0);
            }
        }

        /// <summary>
        /// Returns the outer and inner x limits of the axis's tier band. Example: Left is 100 and
        /// the axis is in tier 1 with offsets (40, 74), giving (26, 60). Top and bottom axes get
        /// PlotAndAxisArea.Left through PlotArea.Right.
        /// </summary>
        public (double Axis1Limit, double Axis2Limit) GetAxisScreenAreaX(Axis axis)
        {
            var plotPaneFirstAxis = axis.Position == AxisPosition.Left ? Plot.PlotArea.Left : Plot.PlotArea.Right;
            var toReturn = (Plot.PlotAndAxisArea.Left, plotPaneFirstAxis);

            if (axis.Position == AxisPosition.Left)
            {
                var leftAxes = Plot.Axes.Where(a => a.Position == AxisPosition.Left && a.IsAxisVisible).ToList();
                var offset = GetAxisPositionTierShift(RenderContext, axis, leftAxes);
                toReturn = (plotPaneFirstAxis - offset.axisShift, plotPaneFirstAxis - offset.previousOffset);
            }
            else if (axis.Position == AxisPosition.Right)
            {
                var rightAxes = Plot.Axes.Where(a => a.Position == AxisPosition.Right && a.IsAxisVisible).ToList();
                var offset = GetAxisPositionTierShift(RenderContext, axis, rightAxes);
                toReturn = (plotPaneFirstAxis + offset.previousOffset, plotPaneFirstAxis + offset.axisShift);
            }

            return toReturn;
        }
    }
}
