/*
 * Code-behind for a plot view that builds its own DecayViewModel through the MvvmCross IoC
 * provider and adds middle-button horizontal panning to the OxyPlot DecayPlotView. Mouse down
 * starts a pan and captures the mouse. Each move shifts the bottom axis by the pixel distance
 * since the previous move. Mouse up ends the pan and releases capture. Other buttons are left to
 * the plot's own handling.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DORRIBEX.Shared.WPF.ViewModels;

namespace DORRIBEX.Shared.WPF.Views
{
    public partial class DecayView
    {
        public DecayView()
        {
            // The view model is constructed here, so this view does not rely on a DataContext
            // supplied from outside.
            DataContext = MvvmCross.Mvx.IoCProvider.IoCConstruct<DecayViewModel>();

            InitializeComponent();
        }

        #region Avalon Mouse control
        private bool _isPanning;
        private Point _lastPanPoint;

        private void DecayPlotView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
                return;

            _isPanning = true;
            _lastPanPoint = e.GetPosition(DecayPlotView);
            DecayPlotView.CaptureMouse();
            e.Handled = true; // Prevent panning conflicts
        }

        private void DecayPlotView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning || DecayPlotView.ActualModel == null)
                return;

            var viewModel = DecayPlotView.ActualModel;
            // Get current mouse position
            var currentPoint = e.GetPosition(DecayPlotView);

            // Calculate pixel distance moved
            var deltaX = currentPoint.X - _lastPanPoint.X;

            // Get axes
            var xAxis = viewModel.Axes.FirstOrDefault(a => a.Position == OxyPlot.Axes.AxisPosition.Bottom);

            if (xAxis != null)
            {
                // Only horizontal distance is used: moving from x=100 to x=130 pans by 30. Storing
                // the current point afterwards keeps each delta relative to the previous move.
                xAxis.Pan(deltaX);
                // Passing false redraws without updating the plot's data.
                viewModel.InvalidatePlot(false);
            }

            // Update last point
            _lastPanPoint = currentPoint;
            e.Handled = true; // Prevent default zoom behavior
        }

        private void DecayPlotView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
                return;

            if (_isPanning)
            {
                _isPanning = false;
                DecayPlotView.ReleaseMouseCapture();
                e.Handled = true; // Prevent conflicts
            }
        }
        #endregion
    }
}
