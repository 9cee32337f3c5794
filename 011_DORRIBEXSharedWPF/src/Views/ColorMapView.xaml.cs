/*
 * Shows a colour-map window and turns a touch long-press on its plot into a context menu. The
 * constructor builds the view model from the tones-over-time data, the frequency array and
 * services resolved from the MvvmCross container. TouchDown starts a one-shot 500 ms timer,
 * TouchMove cancels it once the finger travels more than 10 units, and the timer callback only
 * sets a flag on the UI thread. TouchUp shows the menu if that flag is set and no pan happened.
 * The timer and the touch flags are shared by all the handlers and are reset on every new touch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Localization;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Timers;
using Timer = System.Timers.Timer;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.ViewModels;
using Brush = System.Drawing.Brush;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;


namespace DORRIBEX.Shared.WPF.Views
{
    /// <summary>
    /// Interaction logic for ColorMapView.xaml
    /// </summary>
    public partial class ColorMapView
    {
        /// <summary>
        /// Timer for the touch in progress; null when no long-press is pending, and replaced on
        /// each TouchDown.
        /// </summary>
        private Timer _longPressTimer;
        private const int LongPressDelayMs = 500;
        /// <summary>
        /// Distance in device-independent units from the touch start. A move of (6, 8) has length
        /// 10, which is not above the threshold, so it is not yet a pan.
        /// </summary>
        private const double TouchMoveThreshold = 10;
        /// <summary>
        /// Set on the UI thread by the timer callback and read and cleared by TouchUp.
        /// </summary>
        private bool _longPressActive = false;
        private bool _touchInProgress = false;
        private Point _touchStartPoint;
        private bool _touchPanInProgress = false;

        public ColorMapView(System.Collections.Generic.Dictionary<DateTime, (int rangesToSkip, System.Collections.Generic.List<FFTToneData> fftToneDatas)> _tonesOverTime, double[] frequencies)
        {
            // Owner must be set before the window is shown for it to take effect.
            Owner = Application.Current.MainWindow;
            IMvxTextProvider textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
            // DataContext is set before InitializeComponent, so bindings created while loading the
            // markup find the view model at once.
            DataContext = new ColorMapViewModel(textProvider, _tonesOverTime, frequencies, Mvx.IoCProvider.Resolve<IProgramSettings>(), Mvx.IoCProvider.Resolve<IProjectService>());

            InitializeComponent();

            Icon = ImageHelper.InvertImage(BKIcons.ColormapIsolinesGrid);
        }

        private void ColorMapPlotView_TouchDown(object sender, TouchEventArgs e)
        {
            // Hides a menu left visible by an earlier long-press before a new touch starts.
            if (_contextMenu != null) _contextMenu.Visibility = Visibility.Collapsed;

            _touchStartPoint = e.GetTouchPoint(ColorMapPlotView).Position;
            _touchInProgress = true;
            _longPressActive = false;
            _touchPanInProgress = false;

            // Drops any timer from an earlier touch so that its Elapsed cannot count for this one.
            CancelLongPressTimer();

            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler hands over
            // to the UI thread, only sets flags there and leaves the UI work to TouchUp.
            _longPressTimer = new Timer(LongPressDelayMs);
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            // With AutoReset off, the timer fires once per touch.
            _longPressTimer.AutoReset = false;
            _longPressTimer.Start();
        }

        private void ColorMapPlotView_TouchMove(object sender, TouchEventArgs e)
        {
            var currentPoint = e.GetTouchPoint(ColorMapPlotView).Position;
            if ((currentPoint - _touchStartPoint).Length > TouchMoveThreshold)
            {
                _touchPanInProgress = true;
                // A pan ends the chance of a long-press for this touch.
                CancelLongPressTimer();
            }
        }

        private void ColorMapPlotView_TouchUp(object sender, TouchEventArgs e)
        {
            // Lifting the finger before 500 ms cancels the timer, so a short tap never sets
            // _longPressActive.
            CancelLongPressTimer();

            if (_longPressActive && !_touchPanInProgress)
            {
                _longPressActive = false;
                ShowContextMenu();
            }

            // Cleared for the next touch whether or not the menu opened.
            _touchInProgress = false;
            _touchPanInProgress = false;
        }

        private void CancelLongPressTimer()
        {
            if (_longPressTimer != null)
            {
                // An Elapsed already queued before this point can still run; the ReferenceEquals
                // check in the callback ignores it.
                _longPressTimer.Elapsed -= LongPressTimerElapsed;
                _longPressTimer.Dispose();
                _longPressTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so all state is touched only inside the dispatched action.
        /// </summary>
        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;

                // The one-shot timer is finished, so it is disposed and the field is cleared.
                CancelLongPressTimer();

                // The touch ended or became a pan before the callback reached the UI thread.
                if (!_touchInProgress || _touchPanInProgress)
                    return;

                // The menu is not opened here; it waits until the finger lifts in TouchUp.
                _longPressActive = true;
            }));
        }

        private void ShowContextMenu()
        {
            if (_contextMenu == null)
                return;

            _contextMenu.PlacementTarget = ColorMapPlotView;
            // MousePoint places the menu at the current mouse pointer position relative to the
            // plot.
            _contextMenu.Placement = PlacementMode.MousePoint;
            _contextMenu.Visibility = Visibility.Visible;
            _contextMenu.IsOpen = true;
        }
    }
}
