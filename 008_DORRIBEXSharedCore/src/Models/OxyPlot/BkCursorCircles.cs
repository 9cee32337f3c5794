using System.Runtime.CompilerServices;
using MvvmCross.Commands;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Point annotation whose position is recomputed on every render from the axes and the
    /// positioning flags.
    /// </summary>
    public class BkCursorCircles : PointAnnotation
    {
        private bool _stickToAbsoluteMaxX;
        
        /// <summary>
        /// If true, the annotation is rendered relative to the total, absolute width of the plot instead of the current
        /// viewing area. This will with normal zooming stop the cursor from being shown.
        /// Other function functions must be implemented if wanted (like new zoom around new absolute origin)
        /// </summary>
        public bool StickToAbsoluteMaxX
        {
            get => _stickToAbsoluteMaxX;
            set
            {
                _stickToAbsoluteMaxX = value;
                // StickToAbsoluteMaxX and CenterCursorInWindow exclude each other; setting one to
                // true clears the other.
                if (value == true)
                    CenterCursorInWindow = false;
            }
        }

        private bool _centerCursorInWindow;

        /// <summary>
        /// If true, the annotation is rendered in the center of the current viewing area, shifted by Offset.
        /// </summary>
        public bool CenterCursorInWindow
        {
            get => _centerCursorInWindow;

            set
            {
                _centerCursorInWindow = value;
                if (value == true)
                    StickToAbsoluteMaxX = false;
            }
        }

        public bool Hide { get; set; }
        public bool StickToTop { get; set; }
        public bool StickToBottom { get; set; }

        /// <summary>
        /// Set the offset from the center of the diagram when CenterCursorInWindow is in use.
        /// Offset should be [-0.5,+0.5]. Negative is left, poitive is right.
        /// </summary>
        public double Offset { get; set; }


        public override void Render(IRenderContext rc)
        {
            if (StickToAbsoluteMaxX)
            {
                // Placed slightly inside the absolute maximum (0.3 % of the visible span) so the
                // point is not clipped at the edge; NaN without an X axis.
                this.X = this.XAxis?.AbsoluteMaximum - (this.XAxis.ActualMaximum - this.XAxis.ActualMinimum) * 0.003  ?? double.NaN;
            }
            if (CenterCursorInWindow)
            {
                if (this.XAxis is null)
                    this.X = double.NaN;
                else
                {
                    var min = this.XAxis.ActualMinimum;
                    var max = this.XAxis.ActualMaximum;
                    // Offset is a fraction of the visible span: 0.25 on a span of 0 to 100 puts X
                    // at 75.
                    this.X = (min + max) / 2 + (max-min)*Offset;
                }
            }

            if (this.YAxis is not null)
            {
                // The tiny inset keeps a stuck-to-edge point inside the axis range.
                var diff = (this.YAxis.ActualMaximum - this.YAxis.ActualMinimum) / 100000;
                if (StickToTop)
                    this.Y = this.YAxis.ActualMaximum - diff;
                else if (StickToBottom)
                    this.Y = this.YAxis.ActualMinimum + diff;
            }
            else
            {
                this.Y = double.NaN;
            }

            if (Hide)
            {
                // Setting X to NaN and skipping rendering hides the point without removing the
                // annotation.
                X = double.NaN;
            }
            else
            {
                base.Render(rc);
            }
        }
    }
}
