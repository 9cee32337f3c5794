/*
 * Repositions the DBAxis title horizontally above the plot area, right-aligned near the axis,
 * instead of rotated along it.
 */
using OxyPlot;
using OxyPlot.Axes;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class BKProfileDBAxisRenderer : HorizontalAndVerticalAxisRenderer
    {
        public BKProfileDBAxisRenderer(IRenderContext rc, PlotModel plot) : base(rc, plot)
        {
        }

        protected override ScreenPoint GetAxisTitlePositionAndAlignment(Axis axis, double titlePosition, ref double angle, ref HorizontalAlignment halign, ref VerticalAlignment valign)
        {
            angle = 0;

            halign = HorizontalAlignment.Right;
            valign = VerticalAlignment.Top;

            GetTickPositions(axis, axis.TickStyle, axis.MajorTickSize, axis.Position, out _, out double axisMajorTickSize);

            var tierDistance = axis.AxisDistance + axis.PlotModel.AxisTierDistance;
            // When Plot and axis.PlotModel are the same model, the tier distance cancels. Example:
            // Left 60, AxisDistance 0, tick offset 7 and label distance 4 give x 63.
            var axisDistance = Plot.PlotArea.Left - tierDistance + Plot.AxisTierDistance + axisMajorTickSize - axis.AxisTickToLabelDistance;

            // Vertically centred in the top margin less 10; a top margin of 50 gives y 20.
            return new ScreenPoint(axisDistance, (axis.PlotModel.PlotMargins.Top - 10) / 2);
        }
    }
}
