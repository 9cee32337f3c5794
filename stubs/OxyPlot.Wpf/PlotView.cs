// Stand-in for the OxyPlot.Wpf package, written from this repository's callers: the PlotView
// control. It attaches its PlotModel, renders it through CanvasRenderContext, forwards mouse,
// wheel, keyboard and touch input to the plot controller, and shows the tracker and the zoom
// rectangle the controller asks for.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

// The XML namespace the views use for this control (ColorMapView.xaml).
[assembly: System.Windows.Markup.XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel)e.OldValue)));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
            nameof(Controller), typeof(IPlotController), typeof(PlotView));

        private readonly Grid _grid = new() { Background = Brushes.Transparent };
        private readonly Canvas _plotCanvas = new();
        private readonly Canvas _overlay = new() { IsHitTestVisible = false };
        private readonly CanvasRenderContext _renderContext;
        private readonly Rectangle _zoomRectangle = new() { Fill = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0x00)), Stroke = Brushes.Black, Visibility = Visibility.Collapsed };
        private readonly Border _tracker = new()
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0xFF, 0xFF, 0xFF)), BorderBrush = Brushes.Black, BorderThickness = new Thickness(1),
            Padding = new Thickness(4), Visibility = Visibility.Collapsed, Child = new TextBlock(),
        };
        private IPlotController _defaultController;
        private bool _renderPending;

        /// <summary>
        /// The real PlotView takes its grid, canvas, tracker and zoom rectangle from the parts of
        /// its control template. This stub builds them here in code and reports the grid as its
        /// only visual child.
        /// </summary>
        public PlotView()
        {
            _renderContext = new CanvasRenderContext(_plotCanvas);
            _grid.Children.Add(_plotCanvas);
            _grid.Children.Add(_overlay);
            _overlay.Children.Add(_zoomRectangle);
            _overlay.Children.Add(_tracker);
            AddVisualChild(_grid);
            Focusable = true;
            IsManipulationEnabled = true;
            ClipToBounds = true;
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        // Kept outside the dependency property, so that a model can ask for a redraw from any thread.
        public PlotModel ActualModel { get; private set; }

        Model IView.ActualModel => ActualModel;

        public IController ActualController => Controller ?? (_defaultController ??= new PlotController());

        public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _grid;

        protected override Size MeasureOverride(Size constraint)
        {
            _grid.Measure(constraint);
            return new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width, double.IsInfinity(constraint.Height) ? 0 : constraint.Height);
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            _grid.Arrange(new Rect(arrangeBounds));
            ScheduleRender();
            return arrangeBounds;
        }

        private void OnModelChanged(PlotModel oldModel)
        {
            ((IPlotModel)oldModel)?.AttachPlotView(null);
            ActualModel = Model;
            ((IPlotModel)Model)?.AttachPlotView(this);
            InvalidatePlot();
        }

        /// <summary>Updates the model's data at once (if asked) and redraws on the UI thread.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            var model = ActualModel;
            if (model != null)
                lock (model.SyncRoot)
                    ((IPlotModel)model).Update(updateData);
            ScheduleRender();
        }

        private void ScheduleRender()
        {
            if (_renderPending)
                return;
            _renderPending = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)Render);
        }

        private void Render()
        {
            _renderPending = false;
            _renderContext.Clear();
            var model = Model;
            if (model == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            _grid.Background = model.Background.IsVisible() ? _renderContext.GetBrush(model.Background) : Brushes.Transparent;
            lock (model.SyncRoot)
                ((IPlotModel)model).Render(_renderContext, ActualWidth, ActualHeight);
        }

        public void HideTracker() => _tracker.Visibility = Visibility.Collapsed;

        /// <summary>
        /// OxyPlot shows a templated TrackerControl (DefaultTrackerTemplate) for the hit. This stub
        /// shows only the hit's text, or its ToString when the text is null, in a plain bordered
        /// box placed 8 pixels right of and below the hit position.
        /// </summary>
        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
            if (trackerHitResult == null)
            {
                HideTracker();
                return;
            }
            ((TextBlock)_tracker.Child).Text = trackerHitResult.Text ?? trackerHitResult.ToString();
            Canvas.SetLeft(_tracker, trackerHitResult.Position.X + 8);
            Canvas.SetTop(_tracker, trackerHitResult.Position.Y + 8);
            _tracker.Visibility = Visibility.Visible;
        }

        public void HideZoomRectangle() => _zoomRectangle.Visibility = Visibility.Collapsed;

        public void ShowZoomRectangle(OxyRect rectangle)
        {
            _zoomRectangle.Width = rectangle.Width;
            _zoomRectangle.Height = rectangle.Height;
            Canvas.SetLeft(_zoomRectangle, rectangle.Left);
            Canvas.SetTop(_zoomRectangle, rectangle.Top);
            _zoomRectangle.Visibility = Visibility.Visible;
        }

        public void SetCursorType(CursorType cursorType) => Cursor = cursorType switch
        {
            CursorType.Pan => Cursors.Hand,
            CursorType.ZoomRectangle => Cursors.SizeNWSE,
            CursorType.ZoomHorizontal => Cursors.SizeWE,
            CursorType.ZoomVertical => Cursors.SizeNS,
            _ => Cursors.Arrow,
        };

        public void SetClipboardText(string text) => Clipboard.SetText(text);

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled)
                return;
            Focus();
            CaptureMouse();
            e.Handled = ActualController.HandleMouseDown(this, e.ToMouseDownEventArgs(this));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseMove(this, e.ToMouseEventArgs(this));
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Handled)
                return;
            ReleaseMouseCapture();
            e.Handled = ActualController.HandleMouseUp(this, e.ToMouseEventArgs(this));
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseEnter(this, e.ToMouseEventArgs(this));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseLeave(this, e.ToMouseEventArgs(this));
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleMouseWheel(this, e.ToMouseWheelEventArgs(this));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleKeyDown(this, new OxyKeyEventArgs { Key = e.Key.Convert(), ModifierKeys = ConverterExtensions.GetModifierKeys() });
        }

        protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
        {
            base.OnManipulationStarted(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleTouchStarted(this, e.ToTouchEventArgs());
        }

        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            base.OnManipulationDelta(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleTouchDelta(this, e.ToTouchEventArgs());
        }

        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            base.OnManipulationCompleted(e);
            if (!e.Handled)
                e.Handled = ActualController.HandleTouchCompleted(this, e.ToTouchEventArgs());
        }
    }
}
