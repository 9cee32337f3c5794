/*
 * Zooms the plot one step around the press point: it finds the axes under the pointer, converts
 * the pointer to data coordinates and scales each found axis by a factor built from Step. A
 * WeatherAxis y axis is zoomed only while the pointer lies inside the strip it last rendered; a
 * press anywhere else leaves that axis unchanged.
 */
using OxyPlot;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using ZoomStepManipulator = OxyPlot.ZoomStepManipulator;

namespace DORRIBEX.Shared.Core.Models
{
    public class BKZoomStepManipulator : ZoomStepManipulator
    {
        public BKZoomStepManipulator(IPlotView plotView)
            : base(plotView)
        {

        }
        public override void Started(OxyMouseEventArgs e)
        {
            this.AssignAxes(e.Position);
            this.StartPosition = e.Position;

            // Without a zoom-enabled axis, nothing is scaled and e.Handled stays false, but
            // StartPosition is still recorded.
            if ((this.XAxis != null && this.XAxis.IsZoomEnabled) || (this.YAxis != null && this.YAxis.IsZoomEnabled))
            {
                DataPoint dataPoint = this.InverseTransform(e.Position.X, e.Position.Y);
                double step = this.Step;

                if (this.FineControl)
                {
                    step *= 3;
                }

                // FineControl triples Step before 1 is added, so Step 0.05 gives a factor of 1.15
                // with fine control and 1.05 without. The floor keeps the factor at 0.1 or more: a
                // Step of -0.95 gives 0.05, which is raised to 0.1.
                step = 1 + step;
                if (step < 0.1)
                {
                    step = 0.1;
                }

                if (this.XAxis != null)
                {
                   this.XAxis.ZoomAt(step, dataPoint.X);
                }

                if (this.YAxis != null)
                {
                    if (!(this.YAxis is WeatherAxis) || (this.YAxis is WeatherAxis && this.YAxis.HitTest(new HitTestArguments(e.Position, 10)) != null))
                    {
                        this.YAxis.ZoomAt(step, dataPoint.Y);
                    }
                }

                this.PlotView.InvalidatePlot();
                e.Handled = true;
            }
        }

        protected void AssignAxes(ScreenPoint position)
        {
            Axis xaxis = null;
            Axis yaxis = null;
            // With no model, both axes stay null and Started scales nothing.
            if (this.PlotView.ActualModel != null)
            {
                var bkPlotModel = this.PlotView.ActualModel as BKPlotModel;
                if (bkPlotModel != null)
                    bkPlotModel.BKGetAxesFromPoint(position, out xaxis, out yaxis);
                else
                    this.PlotView.ActualModel.GetAxesFromPoint(position, out xaxis, out yaxis);
             }

            this.XAxis = xaxis;
            this.YAxis = yaxis;
        }
    }
}
