/*
 * Extends OxyPlot's PlotModel with a DBAxis and coalesces redraw requests onto the MvvmCross main
 * thread. InvalidatePlot, BeginUpdates, EndUpdates and DoInvalidate share the pending-update
 * flags, so requests made during a redraw or a batch collapse into one replayed pass. Methods that
 * change DBAxis take the SyncRoot lock and then request a redraw without awaiting it. Pointer
 * handlers raise enter and leave events when the pointer crosses the strip left of the plot area.
 */
using MvvmCross;
using MvvmCross.Base;
using OxyPlot;
using OxyPlot.Axes;
using System;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public abstract class BKPlotModel : PlotModel
    {
        /// <summary>
        /// Set while DoInvalidate runs or between BeginUpdates and EndUpdates; the two flags below
        /// record what was asked for meanwhile.
        /// </summary>
        private bool _updateInProgress;
        private bool _updateRequested;
        private bool _updateDataRequested;
        private readonly IMvxMainThreadAsyncDispatcher _mainThreadAsyncDispatcher;

        public DBAxis DBAxis { get; set; }
        public bool AutoscaleEnabled { get; set; } = true;

        public event EventHandler AutoScaledDBAxis;
        public event EventHandler<OxyInputEventArgs> DBAxisEntered;
        public event EventHandler<OxyInputEventArgs> DBAxisLeave;

        protected BKPlotModel()
        {
            _updateInProgress = false;

            DefaultFont = "SinewsSansUI-Regular";
            DefaultFontSize = 14;
            // Resolved from the MvvmCross IoC container at construction, so the dispatcher must be
            // registered before any subclass is created.
            _mainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();
        }

        private void DoInvalidate()
        {
            _updateInProgress = true;
            // Cleared before drawing so that a request arriving during base.InvalidatePlot sets it
            // again and is seen below.
            _updateRequested = false;

            try
            {
                var updateData = _updateDataRequested;
                _updateDataRequested = false;
                base.InvalidatePlot(updateData);
            }
            catch
            {
                //ignore, this can happen because off the actual rendering runs in a separate thread.
            }

            // Replays one more pass, taking updateData from whatever accumulated during the
            // previous pass.
            if (_updateRequested)
                DoInvalidate();
            _updateInProgress = false;
        }
        public virtual async Task InvalidatePlot(bool updateData = true)
        {
            // While a redraw or a BeginUpdates batch is active, only mark the request; its
            // updateData value is recorded for the replayed pass.
            if (_updateInProgress)
            {
                _updateDataRequested |= updateData;
                _updateRequested = true;
                return;
            }
            // ORed rather than assigned, so a pending data update from a deferred call is kept.
            _updateDataRequested |= updateData;
            // Callers that discard this task continue before the redraw has run.
            await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(DoInvalidate);
        }

        public virtual void BeginUpdates()
        {
            // A single EndUpdates clears this, so nested Begin/End pairs are not counted.
            _updateInProgress = true;
        }
        public virtual void EndUpdates(bool updateData = true)
        {
            // Cleared first so the following request is dispatched instead of deferred; its task
            // is not awaited.
            _updateInProgress = false;
            InvalidatePlot(updateData);
        }

        /// <summary>
        /// True only strictly inside the strip between the outer left edge and the plot area, where
        /// the vertical axis sits.
        /// </summary>
        public bool IsDBAxisHit(ScreenPoint point) => point.X < PlotArea.Left && point.X > PlotAndAxisArea.Left;
        public virtual bool IsTimeAxisHit(ScreenPoint point) => point.Y > PlotArea.Bottom && point.Y < PlotAndAxisArea.Bottom; 

        public void SetDBRange(double minimum, double maximum)
        {
            lock (SyncRoot)
            {
                // Zoom is enabled only for this call and left disabled afterward, whatever its
                // earlier value.
                DBAxis.IsZoomEnabled = true; 
                DBAxis.Zoom(minimum, maximum);
                DBAxis.IsZoomEnabled = false;
            }

            _ = InvalidatePlot();
        }

        public double GetDBMin()
        {
            return DBAxis.ActualMinimum;
        }
        public double GetDBMax()
        {
            return DBAxis.ActualMaximum;
        }

        /// <summary>
        /// Raises the event and redraws, whereas InvokeAutoScaleDBAxis only raises it.
        /// </summary>
        public virtual void AutoScaleDBAxis()
        {
            AutoScaledDBAxis?.Invoke(DBAxis, EventArgs.Empty);
            _ = InvalidatePlot();
        }

        protected void InvokeAutoScaleDBAxis()
        {
            AutoScaledDBAxis?.Invoke(DBAxis, EventArgs.Empty);
        }

        /// <summary>
        /// Shared by the mouse and touch handlers, so the events fire only on transitions, once per
        /// entry and once per exit.
        /// </summary>
        bool _dBAxisEntered;
        public override void HandleMouseMove(object sender, OxyMouseEventArgs e)
        {
            // Handled events skip both the enter/leave tracking and the base handling.
            if (e.Handled)
                return;

            bool isDBHit = IsDBAxisHit(e.Position);
            if (isDBHit && !_dBAxisEntered)
            {
                DBAxisEntered?.Invoke(DBAxis, e);
                _dBAxisEntered = true;
            }
            else if (!isDBHit && _dBAxisEntered)
            {
                DBAxisLeave?.Invoke(DBAxis, e);
                _dBAxisEntered = false;
            }

            base.HandleMouseMove(sender, e);
        }

        public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (e.Handled)
                return;

            bool isDBHit = IsDBAxisHit(e.Position);
            if (isDBHit && !_dBAxisEntered)
            {
                DBAxisEntered?.Invoke(DBAxis, e);
                _dBAxisEntered = true;
            }
            else if (!isDBHit && _dBAxisEntered)
            {
                DBAxisLeave?.Invoke(DBAxis, e);
                _dBAxisEntered = false;
            }

            base.HandleTouchDelta(sender, e);
        }

        /// <summary>
        /// Label changes are made under the lock because rendering may read the axis concurrently.
        /// </summary>
        public void ShowDBMinMax()
        {
            lock (SyncRoot)
            {
                DBAxis.ShowMinMaxLabels();
            }

            _ = InvalidatePlot();
        }
        public void HideDBMinMax()
        {
            lock (SyncRoot)
            {
                DBAxis.HideMinMaxLabels();
            }

            _ = InvalidatePlot();
        }

        public void UpdateDBMinMax()
        {
            lock (SyncRoot)
            {
                DBAxis.UpdateDBLabels();
            }

            _ = InvalidatePlot();
        }

    }
}
