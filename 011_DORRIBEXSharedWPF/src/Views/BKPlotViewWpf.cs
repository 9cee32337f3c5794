/*
 * Wraps an OxyPlot WPF plot view so that double-clicks and key releases reach bindable commands
 * and the view model. Double-clicks are sent as OxyPlot mouse-down arguments with the current
 * modifier keys. Wheel zoom is blocked on overview plots while the resolved plot service reports
 * playback. Touch manipulations record whether more than one finger is down. The paired controller
 * drops OxyPlot's tracker manipulator, so mouse bindings never start a tracker.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Wpf;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.Core.Services;
using MvvmCross;

namespace DORRIBEX.Shared.WPF.Views
{
    public class BKPlotViewWpf : PlotView
    {
        /// <summary>
        /// Resolved once, on first use, then cached. If IPlotService is not registered at that
        /// moment, null is kept for good and the wheel is never blocked.
        /// </summary>
        private static readonly Lazy<IPlotService?> _plotService = new(() =>
        {
            return Mvx.IoCProvider.TryResolve<IPlotService>(out var value) ? value : null;
        });
        /// <summary>
        /// Set to true when a manipulation start or delta reports more than one manipulator. It
        /// stays true until that manipulation completes.
        /// </summary>
        public bool IsTouchEventWithTwoFingers;

        public static readonly DependencyProperty DoubleTapDependencyProperty =
            DependencyProperty.Register("DoubleTap", typeof(ICommand), typeof(BKPlotViewWpf));

        public ICommand DoubleTap
        {
            get { return (ICommand)GetValue(DoubleTapDependencyProperty); }
            set { SetValue(DoubleTapDependencyProperty, value); }
        }

        protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
        {
            base.OnMouseDoubleClick(e);

            // The position is taken relative to this control. The button and click count are
            // copied from the WPF event, so the command gets OxyPlot-style arguments rather than
            // WPF ones.
            var args = new OxyMouseDownEventArgs { ChangedButton = e.ChangedButton.Convert(), ClickCount = e.ClickCount, Position = e.GetPosition(this).ToScreenPoint() };
            args.ModifierKeys = GetModifierKeys();

            DoubleTap?.Execute(args);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            // Marking the event handled and skipping the base call stops OxyPlot from zooming. The
            // `== true` check treats a missing service like "not playing".
            if (Model is OverviewPlotModel && _plotService.Value?.IsPlaying == true)
            {
                e.Handled = true;
            }
            else
            {
                base.OnMouseWheel(e);
            }
        }

        public static readonly DependencyProperty KeyUpDependencyProperty =
            DependencyProperty.Register("KeyUp", typeof(ICommand), typeof(BKPlotViewWpf));

        public ICommand KeyUp
        {
            get { return (ICommand)GetValue(KeyUpDependencyProperty); }
            set { SetValue(KeyUpDependencyProperty, value); }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            KeyUp?.Execute(e);
        }

        /// <summary>
        /// Reads the live keyboard state rather than the event's. Each left/right pair maps to one
        /// flag, so holding Left Ctrl and Right Shift gives Control | Shift.
        /// </summary>
        private OxyModifierKeys GetModifierKeys()
        {
            var keyState = OxyModifierKeys.None;

            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                keyState |= OxyModifierKeys.Alt;
            }

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                keyState |= OxyModifierKeys.Control;
            }

            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                keyState |= OxyModifierKeys.Shift;
            }

            if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
            {
                keyState |= OxyModifierKeys.Windows;
            }

            return keyState;
        }

        /// <summary>
        /// Hides the base member with `new`, so this lazy BkController setup only applies when the
        /// view is accessed through a BKPlotViewWpf reference. Once created, the controller is
        /// stored in Controller and reused.
        /// </summary>
        public new IPlotController ActualController =>
            Controller ?? (Controller = new BkController());

        protected override void OnManipulationStarted(ManipulationStartedEventArgs e)
        {
            if (e.Manipulators.Count() > 1)
                IsTouchEventWithTwoFingers = true;

            base.OnManipulationStarted(e);
        }

        protected override void OnManipulationDelta(ManipulationDeltaEventArgs e)
        {
            if (e.Manipulators.Count() > 1)
                IsTouchEventWithTwoFingers = true;

            base.OnManipulationDelta(e);
        }

        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            IsTouchEventWithTwoFingers = false;
            base.OnManipulationCompleted(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only real mouse input, with no stylus device, restores the cursor. Stylus-generated
            // mouse moves leave a hidden cursor hidden.
            if (e.StylusDevice == null)
                RestoreMouseCursor();
            base.OnMouseMove(e);
        }

        private void RestoreMouseCursor()
        {
            if (Mouse.OverrideCursor == Cursors.None)
                Mouse.OverrideCursor = null;
            if (Cursor == Cursors.None)
                Cursor = Cursors.Arrow;
        }
    }

    public class BkController : PlotController
    {
        /// <summary>
        /// Tracker manipulators are silently discarded. Every other manipulator goes to the base
        /// controller.
        /// </summary>
        public override void AddMouseManipulator(IView view, ManipulatorBase<OxyMouseEventArgs> manipulator, OxyMouseDownEventArgs args)
        {
            if (manipulator is TrackerManipulator)
            {
                return;
            }
            base.AddMouseManipulator(view, manipulator, args);
        }
    }
}
