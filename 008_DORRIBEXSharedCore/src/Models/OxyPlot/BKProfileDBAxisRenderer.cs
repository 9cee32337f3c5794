/*
 * Axis renderer that differs from the OxyPlot horizontal and vertical renderer only in where the
 * title goes: unrotated, right- and top-aligned, left of the labels and above the axis' top end.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using global::OxyPlot;
    using global::OxyPlot.Axes;

    /// <inheritdoc />
    public class BKProfileDBAxisRenderer : HorizontalAndVerticalAxisRenderer
    {
        /// <inheritdoc />
        /// <summary>
        /// Initializes a new instance of the <see cref="BKProfileDBAxisRenderer" /> class.
        /// </summary>
        /// <param name="rc">The render context.</param>
        /// <param name="plot">The plot.</param>
        public BKProfileDBAxisRenderer(IRenderContext rc, PlotModel plot) : base(rc, plot)
        {
        }

        protected override ScreenPoint GetAxisTitlePositionAndAlignment(Axis axis, double titlePosition, ref double angle, ref HorizontalAlignment halign, ref VerticalAlignment valign)
        {
            angle = 0;
            halign = HorizontalAlignment.Right;
            valign = VerticalAlignment.Top;

            GetTickPositions(axis, axis.TickStyle, axis.MajorTickSize, axis.Position, out var ticklen1, out var ticklen2);

            var val = axis.AxisDistance + axis.PlotModel.AxisTierDistance;
            // The x position starts at the plot area's left edge, moves left by the axis offset,
            // adds back a tier distance and the outer tick length, and then moves left by the
            // label gap plus 20 px; y is 7.5 px above ScreenMin.
            var x = Plot.PlotArea.Left - val + Plot.AxisTierDistance + ticklen2 -
                    axis.AxisTickToLabelDistance - 20;

            return new ScreenPoint(x, axis.ScreenMin.Y - 7.5);
        }
    }
}
