/*
 * Base plot model that merges redraw requests and tracks which Y axis the pointer is over.
 * InvalidatePlot either redraws at once on desktop or queues DoInvalidate through the MvvmCross
 * main-thread dispatcher. DoInvalidate repeats the redraw while new requests arrive during one,
 * merging their data-update flags, and BeginUpdates/EndUpdates bracket batches of changes. The
 * mouse and touch handlers compare the pointer with the plot and axis areas and use
 * BKGetAxesFromPoint to find the axis. They raise DBAxisEntered when a new axis is reached and
 * DBAxisLeave when the pointer leaves the axis band. The range, label and autoscale helpers change
 * axes under SyncRoot and then request a redraw.
 */
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    using MvvmCross;
    using MvvmCross.Base;
    using global::OxyPlot;
    using global::OxyPlot.Annotations;
    using global::OxyPlot.Axes;
    using System;
    using System.Linq;
    using System.Threading.Tasks;

    public abstract class BKPlotModel : PlotModel
    {
        /// <summary>
        /// Resolved once, when the type is first used, so IDeviceInfo must already be registered
        /// with the IoC container by then; the result chooses between a synchronous redraw and one
        /// dispatched to the main thread.
        /// </summary>
        protected static readonly bool IsWindows = Mvx.IoCProvider.Resolve<Cheesebaron.MvxPlugins.DeviceInfo.IDeviceInfo>()
            .DeviceType == Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop;

        /// <summary>
        /// True while DoInvalidate runs or between BeginUpdates and EndUpdates; in that window
        /// InvalidatePlot only sets _updateRequested.
        /// </summary>
        private bool _updateInProgress;
        private bool _updateRequested;

        /// <summary>
        /// Key of the Y axis the pointer last entered; null or empty means none, which lets an axis
        /// raise DBAxisEntered once instead of on every move inside it.
        /// </summary>
        private string _yAxisEntered;

        /// <summary>
        /// Accumulates updateData flags with OR until DoInvalidate consumes and clears it, so one
        /// request for a data update is not lost to later requests that do not ask for one.
        /// </summary>
        private bool _updateDataRequested;

        private readonly IMvxMainThreadAsyncDispatcher _mainThreadAsyncDispatcher;

        public DBAxis DBAxis { get; set; }
        public DBAxis VibrationAxis { get; set; }
        public BKLogarithmicYAxis LogarithmicYAxis { get; set; }
        public bool AutoscaleEnabled { get; set; } = true;

        public event EventHandler AutoScaledDBAxis;
        public event EventHandler<OxyMouseEventArgs> DBAxisEntered;
        public event EventHandler<OxyMouseEventArgs> DBAxisLeave;


        protected BKPlotModel()
        {
            _updateInProgress = false;
            this.DefaultFont = "SinewsSansUI-Regular";
            this.DefaultFontSize = 14;
            _mainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();
        }

        /// <summary>
        /// Clears _updateRequested before redrawing, so any request made during the redraw sets it
        /// again and triggers one more recursive pass; _updateInProgress is reset only after the
        /// last pass.
        /// </summary>
        private void DoInvalidate()
        {
            _updateInProgress = true;
            _updateRequested = false;

            try
            {
                bool update;

                // Null entries in Annotations are replaced in place by empty TextAnnotations under
                // SyncRoot, so the base redraw never meets a null annotation.
                lock (SyncRoot)
                {
                    var indexes = Annotations
                        .Select((s, i) => new { annotation = Annotations[i], Index = i })
                        .Where(x => x.annotation == null)
                        .Select(x => x.Index).ToList();

                    foreach (var index in indexes)
                        Annotations[index] = new TextAnnotation();
                }

                // The flag is read and reset before the base call, so a request arriving during
                // the redraw starts a fresh accumulation for the next pass.
                update = _updateDataRequested;
                _updateDataRequested = false;
                base.InvalidatePlot(update);
            }
            catch (Exception)
            {
            }

            // Exceptions from the redraw are swallowed, so this check still runs and the
            // in-progress flag is still cleared afterwards.
            if (_updateRequested)
            {
                DoInvalidate();
            }

            _updateInProgress = false;
        }

        /// <summary>
        /// Example: during an update, calls with false then true leave _updateDataRequested true,
        /// so the single follow-up pass updates data.
        /// </summary>
        public virtual async Task InvalidatePlot(bool updateData = true)
        {
            // While an update is in progress, a call only marks a pending redraw and records
            // its updateData flag.
            if (_updateInProgress)
            {
                _updateDataRequested |= updateData;
                _updateRequested = true;
                return;
            }

            _updateDataRequested |= updateData;

            // On desktop the redraw runs on the calling thread; elsewhere it is awaited on the
            // main thread through the dispatcher.
            if (IsWindows)
                DoInvalidate();
            else
                await _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(DoInvalidate);
        }

        /// <summary>
        /// Suppresses redraws until EndUpdates; requests made meanwhile set _updateRequested, but
        /// only the EndUpdates call actually redraws.
        /// </summary>
        public virtual void BeginUpdates()
        {
            _updateInProgress = true;
        }

        /// <summary>
        /// The flag is cleared before InvalidatePlot is called, otherwise that call would just
        /// queue itself and nothing would be drawn.
        /// </summary>
        public virtual void EndUpdates(bool updateData = true)
        {
            _updateInProgress = false;
            InvalidatePlot(updateData);
        }

        /// <summary>
        /// True only inside the strip left of the plot area and right of the outer axis edge, both
        /// bounds exclusive.
        /// </summary>
        public virtual bool IsYAxisHit(ScreenPoint point)
        {
            return point.X < PlotArea.Left && point.X > PlotAndAxisArea.Left;
        }

        public virtual bool IsTimeAxisHit(ScreenPoint point)
        {
            return point.Y > PlotArea.Bottom && point.Y < PlotAndAxisArea.Bottom;
        }

        /// <summary>
        /// Zoom only applies when IsZoomEnabled is set, so it is switched on first and left on; a
        /// null axis returns without redrawing.
        /// </summary>
        public void SetYRange(Axis yAxis, double minimum, double maximum)
        {
            lock (SyncRoot)
            {
                if (yAxis == null)
                    return;
                yAxis.IsZoomEnabled = true;
                yAxis.Zoom(minimum, maximum);
            }
            InvalidatePlot(true);
        }

        public double GetDBMin(Axis yAxis)
        {
            return yAxis.ActualMinimum;
        }

        public double GetDBMax(Axis yAxis)
        {
            return yAxis.ActualMaximum;
        }

        /// <summary>
        /// Raises AutoScaledDBAxis with the given axis as sender and redraws without a data update;
        /// a null axis does nothing.
        /// </summary>
        public virtual void AutoScaleAxis(Axis axis, bool useEngineering = false, bool setToMax = false)
        {
            if (axis == null) return;
            AutoScaledDBAxis?.Invoke(axis, EventArgs.Empty);
            InvalidatePlot(false);
        }

        /// <summary>
        /// Left-band moves resolve the axis under the pointer, hide the min/max labels of the other
        /// axes, and raise DBAxisEntered for the first hit of a new axis; leaving the band raises
        /// DBAxisLeave with DBAxis as sender and clears the entered key.
        /// </summary>
        public override void HandleMouseMove(object sender, OxyMouseEventArgs e)
        {
            if (e.Handled)
                return;
            var inYaxis = IsYAxisHit(e.Position);

            if (inYaxis)
            {
                BKGetAxesFromPoint(e.Position, out var xaxis, out var axis);
                if (axis == null || axis is WeatherAxis) return;
                // Each candidate needs a matching key, a key different from the one already
                // entered, and a HitTest within a 10 px tolerance; when several match, the last
                // assignment wins.
                Axis found = null;
                //DBAxis
                if (axis.Key == DBAxis.Key && _yAxisEntered != DBAxis.Key && DBAxis.HitTest(new HitTestArguments(e.Position, 10)) !=null)
                {
                    if (VibrationAxis?.IsAxisVisible ?? false)
                        if (VibrationAxis.DBLabelsShown)
                            VibrationAxis.HideMinMaxLabels();
                    if (LogarithmicYAxis?.IsAxisVisible ?? false)
                        if (LogarithmicYAxis.LogLabelsShown)
                            LogarithmicYAxis.HideMinMaxLabels();
                    found = DBAxis;
                }
                //Vibration axis
                if (VibrationAxis != null && axis.Key == VibrationAxis.Key && _yAxisEntered != VibrationAxis.Key && VibrationAxis.HitTest(new HitTestArguments(e.Position, 10d)) != null)
                {
                    //hide the other axis labels...
                    if (DBAxis.IsAxisVisible && DBAxis.DBLabelsShown)
                        DBAxis.HideMinMaxLabels();
                    found = VibrationAxis;
                }

                //Logarithmic axis
                if (LogarithmicYAxis != null && axis.Key == LogarithmicYAxis.Key && _yAxisEntered != LogarithmicYAxis.Key && LogarithmicYAxis.HitTest(new HitTestArguments(e.Position, 10d)) != null)
                {
                    //hide the other axis labels...
                    if (DBAxis.IsAxisVisible && DBAxis.DBLabelsShown)
                        DBAxis.HideMinMaxLabels();
                    found = LogarithmicYAxis;
                }

                // The entered key is stored only when an axis was found, so moves over other parts
                // of the band raise nothing.
                if (found != null)
                {
                    DBAxisEntered?.Invoke(found, e);
                    _yAxisEntered = found.Key;
                }
            }
            else if (!inYaxis && !string.IsNullOrEmpty(_yAxisEntered))
            {
                DBAxisLeave?.Invoke(DBAxis, e);
                _yAxisEntered = string.Empty;
            }

            base.HandleMouseMove(sender, e);
        }

        public void ShowDBMinMax(Axis axis)
        {
            lock (SyncRoot)
            {
                if (axis is DBAxis dbAxis)
                    dbAxis.ShowMinMaxLabels();
                else if (axis is BKLogarithmicYAxis bkLogarithmicYAxis) bkLogarithmicYAxis.ShowMinMaxLabels();
            }
            InvalidatePlot();
        }

        public void HideDBMinMax()
        {
            lock (SyncRoot)
            {
                DBAxis.HideMinMaxLabels();
                VibrationAxis?.HideMinMaxLabels();
                LogarithmicYAxis?.HideMinMaxLabels();
            }
            InvalidatePlot();
        }

        public void UpdateDBMinMax(Axis yAxis)
        {
            lock (SyncRoot)
            {
                if (yAxis is DBAxis dbAxis)
                    dbAxis.UpdateDBLabels();
                else if (yAxis is BKLogarithmicYAxis bkLogarithmicYAxis) bkLogarithmicYAxis.UpdateLogLabels();
            }
            InvalidatePlot();
        }

        /// <summary>
        /// Same left-band test as IsYAxisHit, kept as a separate member that is not virtual.
        /// </summary>
        public bool IsDBAxisHit(ScreenPoint point) => point.X < PlotArea.Left && point.X > PlotAndAxisArea.Left;

        /// <summary>
        /// Zoom is enabled only around this call and then disabled again, unlike SetYRange, which
        /// leaves it enabled.
        /// </summary>
        public void SetDBRange(double minimum, double maximum)
        {
            lock (SyncRoot)
            {
                DBAxis.IsZoomEnabled = true;
                DBAxis.Zoom(minimum, maximum);
                DBAxis.IsZoomEnabled = false;
            }

            _ = InvalidatePlot();
        }

        /// <summary>
        /// DBAxis must be set; both wrappers read the actual range the axis last computed.
        /// </summary>
        public double GetDBMin() => GetDBMin(DBAxis);

        public double GetDBMax() => GetDBMax(DBAxis);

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
        /// Touch counterpart of the decibel-axis enter/leave tracking in HandleMouseMove.
        /// </summary>
        public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (e.Handled)
                return;

            // Touch only tracks DBAxis: the touch position is wrapped in OxyMouseEventArgs so the
            // same event handlers serve mouse and touch.
            bool isDBHit = IsDBAxisHit(e.Position);
            var args = new OxyMouseEventArgs { Position = e.Position };
            if (isDBHit && _yAxisEntered != DBAxis.Key)
            {
                DBAxisEntered?.Invoke(DBAxis, args);
                _yAxisEntered = DBAxis.Key;
            }
            else if (!isDBHit && !string.IsNullOrEmpty(_yAxisEntered))
            {
                DBAxisLeave?.Invoke(DBAxis, args);
                _yAxisEntered = string.Empty;
            }

            base.HandleTouchDelta(sender, e);
        }

        public void ShowDBMinMax() => ShowDBMinMax(DBAxis);

        public void UpdateDBMinMax() => UpdateDBMinMax(DBAxis);

        /// <summary>
        /// Finds the axes at a screen point, ignoring hidden and color axes; a polar magnitude axis
        /// becomes the X axis and an angle axis the Y axis.
        /// </summary>
        public void BKGetAxesFromPoint(ScreenPoint pt, out Axis xaxis, out Axis yaxis)
        {
            xaxis = yaxis = null;
            AxisPosition? axisPosition = null;
            // Later checks overwrite earlier ones, so a point left of and below the plot area gets
            // Bottom; a point inside the plot area stays null.
            if (pt.X < PlotArea.Left)
                axisPosition = AxisPosition.Left;
            if (pt.X > PlotArea.Right)
                axisPosition = AxisPosition.Right;
            if (pt.Y < PlotArea.Top)
                axisPosition = AxisPosition.Top;
            if (pt.Y > PlotArea.Bottom)
                axisPosition = AxisPosition.Bottom;

            foreach (var axis in Axes.Where(x => x.IsAxisVisible))
            {
                if (axis is IColorAxis)
                {
                    // ignore any color axes
                    continue;
                }
                else if (axis is MagnitudeAxis)
                {
                    xaxis = axis;
                    continue;
                }
                else if (axis is AngleAxis)
                {
                    yaxis = axis;
                    continue;
                }

                // Each axis inverse-transforms the coordinate along its own direction; a point
                // outside the axis' actual range skips the axis.
                double value = double.NaN;
                if (axis.IsHorizontal())
                    value = axis.InverseTransform(pt.X);
                if (axis.IsVertical())
                    value = axis.InverseTransform(pt.Y);

                if (value >= axis.ActualMinimum
                    && value <= axis.ActualMaximum)
                {
                    // Inside the plot area, the first horizontal and first vertical axis in range
                    // are chosen; outside it, only axes on the matching side qualify.
                    if (axisPosition == null)
                    {
                        if (axis.IsHorizontal() && xaxis == null)
                            xaxis = axis;
                        else if (axis.IsVertical() && yaxis == null)
                            yaxis = axis;
                    }
                    else if (axisPosition == axis.Position)
                    {
                        //check the screen area of the axis...
                        //Only have to check the one label and tick size...
                        double minValue = 0;
                        // Only DBAxis, BKLogarithmicYAxis and WeatherAxis report a screen band;
                        // for other axes both bounds stay 0, the range test below is false and
                        // they are never picked outside the plot area.
                        double maxValue = 0;
                        if (axis.IsAxisVisible)
                        {
                            if (axis is DBAxis dbAxis)
                            {
                                minValue = dbAxis.AxisScreenAreaX.Item1;
                                maxValue = dbAxis.AxisScreenAreaX.Item2;
                            }
                            else if (axis is BKLogarithmicYAxis logAxis)
                            {
                                minValue = logAxis.AxisScreenAreaX.Item1;
                                maxValue = logAxis.AxisScreenAreaX.Item2;
                            }
                            else if (axis is WeatherAxis weatherAxis)
                            {
                                minValue = weatherAxis.AxisScreenAreaX.Item1;
                                maxValue = weatherAxis.AxisScreenAreaX.Item2;
                            }
                        }

                        // The band is checked on the axis' cross direction, for example pt.X for a
                        // vertical axis, with the lower bound inclusive and the upper bound
                        // exclusive.
                        var ptValue = axis.IsHorizontal() ? pt.Y : pt.X;
                        var isLeftAxis = (axisPosition == AxisPosition.Left || axisPosition == AxisPosition.Top);
                        if ((ptValue >= minValue && ptValue < maxValue && !isLeftAxis) || (ptValue >= minValue && ptValue < maxValue && isLeftAxis))
                        {
                            if (axis.IsHorizontal() && xaxis == null)
                                xaxis = axis;
                            else if (axis.IsVertical() && yaxis == null)
                                yaxis = axis;
                        }
                    }
                }
            }
        }
    }
}
