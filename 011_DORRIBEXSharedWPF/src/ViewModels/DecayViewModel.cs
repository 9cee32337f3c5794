/*
 * View model for a decay plot. The constructor hooks the plot model's mouse, touch and dB-axis
 * events, so the rest of the class runs as event handlers. A left press or drag moves one end of
 * the drawn regression line; on release the edits are stored and UpdateEvent is raised. Manual dB
 * scaling works through the DBMin/DBMax texts, their focus and label flags, and _isAboveDBAxis,
 * which together decide when the min/max annotations stay shown. Touch input is turned into double
 * touches (within 300 ms) and long presses (a 500 ms timer), and a long press opens the plot's
 * context menu when the finger lifts.
 */
using MvvmCross;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OxyPlot;
using OxyPlot.Annotations;
using DORRIBEX.Shared.WPF.Views;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using OxyPlot.Series;
using MvvmCross.Base;
using System.Timers;
using Timer = System.Timers.Timer;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using UIElement = System.Windows.UIElement;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class DecayViewModel
        : CenterProfileViewModel
    {
        /// <summary>
        /// Static, so it is shared by every instance; SetupBroadbandCollection takes it inside the
        /// measurement lock, so rebuilds of the collection from any instance run one at a time.
        /// </summary>
        private static readonly object LockObject = new object();

        private IAppDetails _appDetails;
        /// <summary>
        /// Set by DBAxisEntered and cleared by DBAxisLeave; while true, losing focus, cancelling or
        /// confirming a manual scale leaves the dB min/max annotations visible.
        /// </summary>
        private bool _isAboveDBAxis;
        private string _dbMin;
        private string _dbMax;
        private bool _isDBMaxFocused;
        private bool _isDBMinFocused;
        private bool _isDBMaxLabelVisible;
        private bool _isDBMinLabelVisible;
        private string _localizableString;
        private MvxCommand _copyPlotSVGCommand;
        /// <summary>
        /// Marker set by SetMarker; used by the autoscale paths and as the measurement source in
        /// UpdateDecayEditedData.
        /// </summary>
        private Marker _marker;
        private bool _selected;
        public delegate void TouchCompletedDelegate(object sender, EventArgs args);
        /// <summary>
        /// Raised with null arguments after a drag ends on mouse up, and after a touch completes
        /// while a regression line is selected.
        /// </summary>
        public event TouchCompletedDelegate UpdateEvent;

        /// <summary>
        /// Holds the same marker as _marker after SetMarker; the drag handlers read the decay
        /// function from it through DrawnDecayFunction.
        /// </summary>
        private Marker _decay;

        public DecayViewModel(IMeasurementService measurementService, IPlotService plotService,
            IMvxTextProvider textProvider, IMvxMessenger messenger, IProjectService projectService,
            IMultiWebXiService webXi, IParameterSelectionService parametersService, IMarkerService markerService,
            IAppDetails appDetails, IMvxNavigationService navigationService, IAudioPlayerService audioPlayerService,
            IVisibleParametersService visibleParametersService, ISettings settings) : base(measurementService, plotService, textProvider,
            messenger, projectService, webXi, parametersService, markerService, appDetails, navigationService,
            audioPlayerService, visibleParametersService, settings)
        {
            _appDetails = appDetails;
            ManualScaleConfirmedCommand = new MvxCommand(ManualScaleConfirmed);
            CancelManualScaleCommand = new MvxCommand(CancelManualScale);

            // These subscriptions need PlotModel and its DBAxis to exist already, so the base
            // constructor must create them.
            PlotModel.MouseDown += PlotModelMouseDown;
            PlotModel.MouseMove += PlotModelMouseMove;
            PlotModel.MouseUp += PlotModelMouseUp;
            PlotModel.MouseLeave += PlotModel_MouseLeave;
            PlotModel.TouchStarted += PlotModel_TouchStarted;
            PlotModel.TouchDelta += PlotModel_TouchDelta_Decay;
            PlotModel.DBAxisEntered += DBAxisEntered;
            PlotModel.DBAxisLeave += DBAxisLeave;
            PlotModel.AutoScaledDBAxis += AutoScaledDBAxis;
            PlotModel.DBAxis.DBLabelPressed += DBLabelPressed;
            PlotModel.DBAxis.AxisChanged += AxisChanged;
        }

        /// <summary>
        /// The marker whose decay is drawn (the base class's evolution marker).
        /// </summary>
        public Marker EvolutionMarker
        {
            get => _evolutionMarker;
            private set => _evolutionMarker = value;
        }

        /// <summary>
        /// True while the ensemble average of the room is shown instead of one measurement.
        /// </summary>
        public bool ShowAverage { get; set; }

        /// <summary>
        /// False hides the regression line (no data, or several decays drawn at once).
        /// </summary>
        public bool ShowRegression { get; set; }

        /// <summary>
        /// The regression line being dragged; None while no decay line is edited.
        /// </summary>
        public DecayEditLineEnum DecaylLineSelected { get; set; }

        /// <summary>
        /// Draws the regression line of the marker's decay, or removes it while ShowRegression is off.
        /// </summary>
        public void ShowRegressionLine(Marker decay, DecayEditLineEnum selectedDecayLine)
        {
            PlotModel.ShowRegressionLine(ShowRegression ? decay : null, selectedDecayLine);
        }

        /// <summary>
        /// Forgets the decay drawn last, before the next selection is looked up.
        /// </summary>
        public void ClearDecayParameters()
        {
            _marker = null;
            _decay = null;
            EvolutionMarker = null;
        }

        /// <summary>
        /// Fits the time axis to the marker's decay, from where its regression line starts (0 dB)
        /// to where it reaches -60 dB, and rescales the level axis. Without a valid decay the whole
        /// profile is shown.
        /// </summary>
        public void AutoScaleDecayPlot(Marker marker)
        {
            // Only the first DecayFunction among the range functions is used; a null marker or
            // null range functions falls through to the whole-profile branch.
            var decayFunction = marker?.RangeFunctions?.OfType<DecayFunction>().FirstOrDefault();
            if (decayFunction == null || !decayFunction.ValidData)
                PlotModel.AutoScaleTimeAxis();
            else
            {
                // Edited points win as soon as there is at least one. For example, with three
                // edited points and forty original ones, the zoom ends at the third edited point's
                // time.
                var evolution = decayFunction.EditedEvolution.Any() ? decayFunction.EditedEvolution : decayFunction.Evolution;
                PlotModel.SetZoom(marker.StartTime - decayFunction.OffsetTime, evolution.Last().Time);
            }
            // Runs in both branches, so the level axis always follows the new time range.
            PlotModel.AutoScaleDBAxis();
        }

        /// <summary>
        /// Stores the decay edits in the calculation files: those of the ensemble average in the
        /// current partition's file while the average is shown, else those of the measurement of
        /// the drawn marker (with its stored average). allBands tells a reset of the whole
        /// spectrum from one of the current band; either way the decay holds the edits to keep.
        /// </summary>
        public void UpdateDecayEditedData(DecayFunction decay, bool allBands)
        {
            var project = ProjectService?.CurrentProject;
            // With no project or no decay, nothing is saved and no error is raised.
            if (project == null || decay == null)
                return;
            // The average file is written only when all three hold: the average is shown, the
            // project has an ensemble average, and a partition is current. Otherwise the
            // per-measurement path runs, using the current measurement when no marker is drawn.
            if (ShowAverage && project.T2EnsembleAverage != null && project.CurrentPartition != null)
                PELTAVELStorageService.SaveEditedSpectrumDecayAverage(project, project.CurrentPartition.PartitionID, decay);
            else
                PELTAVELStorageService.UpdateCalculatedAverages(project, _marker?.GetMeasurement() ?? project.CurrentMeasurement);
        }
        /// <summary>
        /// Shows the max edit box. DBLabelPressed sets one of the two label flags and clears the
        /// other, so at most one box shows after a press.
        /// </summary>
        public bool IsDBMaxLabelVisible
        {
            get => _isDBMaxLabelVisible;
            set => SetProperty(ref _isDBMaxLabelVisible, value);
        }

        public bool IsDBMinLabelVisible
        {
            get => _isDBMinLabelVisible;
            set => SetProperty(ref _isDBMinLabelVisible, value);
        }

        /// <summary>
        /// Text of the min edit box. It is filled from the plot with format "0.##" in the current
        /// culture and parsed back in ManualScaleConfirmed.
        /// </summary>
        public string DBMin
        {
            get => _dbMin;
            set => SetProperty(ref _dbMin, value);
        }

        public string DBMax
        {
            get => _dbMax;
            set => SetProperty(ref _dbMax, value);
        }

        /// <summary>
        /// Setting false clears the label and, unless the pointer is over the dB axis, hides the
        /// annotations. This happens on every false assignment, even when the value was already
        /// false.
        /// </summary>
        public bool IsDBMaxFocused
        {
            get => _isDBMaxFocused;
            set
            {
                SetProperty(ref _isDBMaxFocused, value);
                if(!value)
                {
                    IsDBMaxLabelVisible = false;
                    if (!_isAboveDBAxis)
                        PlotModel.HideDBMinMax();
                }
            }
        }

        public bool IsDBMinFocused
        {
            get => _isDBMinFocused;
            set
            {
                SetProperty(ref _isDBMinFocused, value);
                if (!value)
                {
                    IsDBMinLabelVisible = false;
                    if (!_isAboveDBAxis)
                        PlotModel.HideDBMinMax();
                }
            }
        }

        public ICommand ManualScaleConfirmedCommand { get; }
        public ICommand CancelManualScaleCommand { get; }

        /// <summary>
        /// SetMarker(null) still copies the selected band index before the plot is redrawn with no
        /// marker.
        /// </summary>
        public void ClearAll()
        {
            SetMarker(null);
            UpdatePlot();
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }
        /// <summary>
        /// The command is created on first read and reused afterwards.
        /// </summary>
        public ICommand CopyPlotSVGCommand => _copyPlotSVGCommand ??= new MvxCommand(CopyPlotSVG);
        public SuppFunc SuppFunc { get; set; }
        /// <summary>
        /// Read from the plot service on each access; this class raises no change notification for
        /// it.
        /// </summary>
        public bool IsRawmode => PlotService.RawMode;
        /// <summary>
        /// Copies the selected band index from the plot service into SelectedIndex and into the
        /// marker's first decay function, so that decay follows the current band. For example, band
        /// index 5 gives the decay Index 5. All three marker fields then point to the same marker.
        /// </summary>
        public void SetMarker(Marker value)
        {
            _marker = value;
            SelectedIndex = PlotService.SelectedBandIndex;
            if (_marker?.RangeFunctions?.FirstOrDefault(r => r is DecayFunction) != null)
                _marker.RangeFunctions.OfType<DecayFunction>().First().Index = SelectedIndex;
            _decay = _marker;
            EvolutionMarker = _marker;
        }

        public bool Selected { get => _selected; set => _selected = value == Selected ? Selected : value; }

        protected virtual void CopyPlotSVG()
        {
            LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
        }

        /// <summary>
        /// Only a decay function that is the first range function gets the index, whereas SetMarker
        /// searches all range functions. A null marker returns at once.
        /// </summary>
        public override void UpdateMarkerEvolutions(Marker marker)
        {
            if (marker == null)
                return;
            var rangeFunction = marker.RangeFunctions.FirstOrDefault();
            if (rangeFunction is DecayFunction df)
            {
                df.Index = SelectedIndex;
            }
        }

        /// <summary>
        /// Raised by DoubleTap when the average is shown, in place of the redraw done here for a
        /// single measurement.
        /// </summary>
        public event EventHandler RawModeChanged;

        public void SetupBroadbandCollection()
        {
            var measurement = ProjectService?.CurrentProject?.CurrentMeasurement;
            // Locks the current measurement, or this instance when there is none, before the
            // static lock. Any other code that takes both locks must use the same order.
            lock (measurement ?? (object)this)
            {
                lock (LockObject)
                {
                    BroadbandCollection.Clear();

                    var parameters = measurement?.SpectrumBuffer?.Keys.ToList();
                    if (parameters != null)
                    {
                        foreach (var pc in parameters)
                        {
                            // Each pass adds the first parameter whose name is not yet in the
                            // collection, so every name appears once, in key order. For example,
                            // keys A, B, A add A, then B, then nothing.
                            var droppedCell = parameters.FirstOrDefault(p => BroadbandCollection.All(b => p.Name != b.ParameterName));
                            if (droppedCell != null)
                            {
                                BroadbandCollection.Add(new BroadbandCellModel
                                {
                                    ParameterName = droppedCell.Name,
                                    DisplayName = droppedCell.LocalName
                                });
                            }
                        }
                    }
                }
            }
        }

        protected override void DoubleTap(object eventArgs)
        {
            // Mouse and touch get the same checks: a hit on the dB axis turns autoscale back on,
            // and a hit on the time axis fits the decay. Either one returns before raw mode is
            // toggled.
            if (eventArgs is OxyMouseDownEventArgs mouseEvent)
            {
                if (PlotModel.IsDBAxisHit(mouseEvent.Position))
                {
                    PlotModel.AutoscaleEnabled = true;
                    PlotModel.AutoScaleDBAxis();
                    return;
                }
                if (PlotModel.IsTimeAxisHit(mouseEvent.Position))
                {
                    AutoScaleDecayPlot(_marker);
                    return;
                }
            }
            if (eventArgs is OxyTouchEventArgs touchEvent)
            {
                if (PlotModel.IsDBAxisHit(touchEvent.Position))
                {
                    PlotModel.AutoscaleEnabled = true;
                    PlotModel.AutoScaleDBAxis();
                    return;
                }
                if (PlotModel.IsTimeAxisHit(touchEvent.Position))
                {
                    AutoScaleDecayPlot(_marker);
                    return;
                }
            }

            // A double tap anywhere else switches between raw and decay mode and turns autoscale
            // on again.
            PlotModel.AutoscaleEnabled = true;
            PlotService.RawMode = !PlotService.RawMode;
            if (ShowAverage)
                RawModeChanged?.Invoke(this, EventArgs.Empty);
            else
            {
                // Calling SetMarker with the same marker applies the current band index again
                // before the redraw.
                SetMarker(_marker);
                UpdatePlot();
                if (PlotService.RawMode)
                {
                    // Raw mode shows the whole profile with zoom reset; decay mode fits to the
                    // decay. The level axis is rescaled after either one.
                    PlotModel.AutoScaleTimeAxis();
                    PlotModel.ResetZoom();
                }
                else
                {
                    AutoScaleDecayPlot(_marker);
                }
                PlotModel.AutoScaleDBAxis();
            }
        }

        private void ManualScaleConfirmed()
        {
            // Autoscale is turned off first so that the typed range is not replaced by the next
            // autoscale.
            PlotModel.AutoscaleEnabled = false;
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;

            // Text that does not parse keeps the current bound. For example, DBMin "abc" with
            // DBMax "90" keeps the plot's minimum and sets the maximum to 90. Parsing uses the
            // current culture, the same one used to format the texts.
            var min = double.TryParse(DBMin, out var minVal) ? minVal : PlotModel.GetDBMin();
            var max = double.TryParse(DBMax, out var maxVal) ? maxVal : PlotModel.GetDBMax();

            PlotModel.SetDBRange(min, max);

            if (!_isAboveDBAxis)
                PlotModel.HideDBMinMax();
            else
                PlotModel.UpdateDBMinMax();

            // A confirmed range marks the project as changed.
            if (ProjectService?.CurrentProject != null)
                ProjectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Leaves the dB range unchanged; it only closes the edit boxes and hides the annotations
        /// unless the pointer is over the axis.
        /// </summary>
        private void CancelManualScale()
        {
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;

            if (!_isAboveDBAxis)
                PlotModel.HideDBMinMax();
        }

        /// <summary>
        /// Read again on each access, so it follows the current _decay.
        /// </summary>
        private DecayFunction DrawnDecayFunction => _decay?.RangeFunctions?.OfType<DecayFunction>().FirstOrDefault();

        /// <summary>
        /// A left press on one of the two vertical lines of the drawn regression line selects it
        /// for dragging; the press is then kept from the plot's own handling.
        /// </summary>
        private void PlotModelMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            if (!ShowRegression || e.ChangedButton != OxyMouseButton.Left || DrawnDecayFunction == null)
                return;
            var line = PlotModel.GetDecayPointVerticalLine(e.Position);
            if (line == null)
                return;
            // The tag "RegressionLine2" selects the second line; any other tag selects the first.
            DecaylLineSelected = (string)line.Tag == "RegressionLine2" ? DecayEditLineEnum.Second : DecayEditLineEnum.First;
            ShowRegressionLine(_decay, DecaylLineSelected);
            e.Handled = true;
        }

        /// <summary>
        /// Dragging moves the selected end of the regression line to the pointer's time.
        /// </summary>
        private void PlotModelMouseMove(object sender, OxyMouseEventArgs e)
        {
            var decayFunction = DrawnDecayFunction;
            if (DecaylLineSelected == DecayEditLineEnum.None || decayFunction == null)
                return;
            // The pointer position is turned into plot coordinates, and its X value into a time
            // for the edit.
            decayFunction.EditRegression(DecaylLineSelected, PlotModel.InverseTransform(e.Position).X.ToDateTime());
            ShowRegressionLine(_decay, DecaylLineSelected);
            e.Handled = true;
        }

        /// <summary>
        /// Releasing ends the edit: the edits are stored and the results recalculated.
        /// </summary>
        private void PlotModelMouseUp(object sender, OxyMouseEventArgs e)
        {
            // Without a selected line the release is not marked handled, so the plot keeps its own
            // handling.
            if (DecaylLineSelected == DecayEditLineEnum.None)
                return;
            DecaylLineSelected = DecayEditLineEnum.None;
            // The line is drawn in its NewRegression state, then the edits of the current band are
            // stored before listeners are told.
            ShowRegressionLine(_decay, DecayEditLineEnum.NewRegression);
            UpdateDecayEditedData(DrawnDecayFunction, false);
            UpdateEvent?.Invoke(this, null);
            e.Handled = true;
        }

        private void AutoScaledDBAxis(object sender, EventArgs e)
        {
            // Keeps the annotations in step with an autoscale only while the pointer is over the
            // axis.
            if (!_isAboveDBAxis) return;
            PlotModel.UpdateDBMinMax();
        }

        private void DBAxisLeave(object sender, OxyInputEventArgs e)
        {
            _isAboveDBAxis = false;
            // Annotations stay while either edit box has focus, so the user can finish typing.
            if (!IsDBMaxFocused && !IsDBMinFocused)
                PlotModel.HideDBMinMax();
        }

        private void DBAxisEntered(object sender, OxyInputEventArgs e)
        {
            PlotModel.ShowDBMinMax();
            _isAboveDBAxis = true;
        }

        /// <summary>
        /// Leaving the plot hides the annotations unless an edit box has focus.
        /// </summary>
        private void PlotModel_MouseLeave(object sender, OxyMouseEventArgs e)
        {
            if (IsDBMaxFocused || IsDBMinFocused)
                return;
            PlotModel.HideDBMinMax();
        }

        private bool _touchInProgress = false;
        private ScreenPoint _initialTouchPoint;
        /// <summary>
        /// Holds the start time of the last touch that did not complete a double touch, whether or
        /// not it was on the dB axis. MinValue means there is no first touch waiting.
        /// </summary>
        private DateTime _lastTouchOnDBAxis = DateTime.MinValue;
        private const int DoubleTouchMaxIntervalMs = 300;
        private Timer _longPressTimer;
        private readonly object _longPressTimerLock = new();
        private const int LongPressDelayMs = 500;
        private bool _longPressActive = false;

        private void PlotModel_TouchStarted(object sender, OxyTouchEventArgs e)
        {
            _touchInProgress = true;
            _initialTouchPoint = e.Position;

            if (_contextMenu != null)
                _contextMenu.IsOpen = false;
            if (!_isAboveDBAxis)
            {
                IsDBMaxFocused = false;
                IsDBMinFocused = false;
                PlotModel.HideDBMinMax();
            }

            // A second touch within 300 ms counts as a double: on the dB axis it autoscales that
            // axis, elsewhere it runs DoubleTap. The time is then reset, so with touches at 0, 200
            // and 250 ms only the first two form a pair.
            if ((DateTime.UtcNow - _lastTouchOnDBAxis).TotalMilliseconds <= DoubleTouchMaxIntervalMs)
            {
                if (_isAboveDBAxis)
                {
                    PlotModel.AutoscaleEnabled = true;
                    PlotModel.AutoScaleDBAxis();
                }
                else
                {
                    DoubleTap(e);
                }
                _lastTouchOnDBAxis = DateTime.MinValue;
            }
            else
            {
                _lastTouchOnDBAxis = DateTime.UtcNow;
            }

            // Start long press detection
            CancelLongPressTimer();
            _longPressTimer = new Timer(LongPressDelayMs);
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.AutoReset = false;
            _longPressTimer.Start();
        }

        private void PlotModel_TouchDelta_Decay(object sender, OxyTouchEventArgs e)
        {
            // Cancel long press if finger moves too far
            if (_initialTouchPoint.DistanceTo(e.Position) > 3.5)
            {
                CancelLongPressTimer();
                _longPressActive = false;
            }
        }

        protected override void PlotModel_TouchCompleted(object sender, OxyTouchEventArgs e)
        {
            _touchInProgress = false;
            _initialTouchPoint = ScreenPoint.Undefined;

            // Show context menu if long press was detected
            if (_longPressActive)
            {
                ShowContextMenuForTouch(e.Position);
                CancelLongPressTimer();
                _longPressActive = false;
            }

            CancelLongPressTimer();

            // The base completion and UpdateEvent run only while a regression line is selected.
            if (DecaylLineSelected == DecayEditLineEnum.None)
                return;

            base.PlotModel_TouchCompleted(sender, e);
            UpdateEvent?.Invoke(this, null);
        }

        private void CancelLongPressTimer()
        {
            // The lock matters because Elapsed runs on another thread and can race with the touch
            // handlers that replace or clear the timer.
            lock (_longPressTimerLock)
            {
                if (_longPressTimer != null)
                {
                    _longPressTimer.Elapsed -= LongPressTimerElapsed;
                    _longPressTimer.Dispose();
                    _longPressTimer = null;
                }
            }
        }

        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer disposes itself, and the handler ignores a firing that lands after the
            // finger has already lifted or the timer was replaced.
            lock (_longPressTimerLock)
            {
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                // Calling this while holding the same lock works because C# locks can be
                // re-entered on the same thread.
                CancelLongPressTimer();
            }
            // If the finger has lifted already, the late firing marks nothing.
            if (!_touchInProgress)
                return;

            _longPressActive = true;
            // Do not show context menu here, just mark long press
        }

        private void ShowContextMenuForTouch(ScreenPoint position)
        {
            // Runs on the main thread because the timer path comes from a worker thread and WPF
            // elements need their own thread. The menu is stored so the next touch start can close
            // it.
            InvokeOnMainThread((Action)delegate
            {
                var plotView = PlotModel.PlotView as UIElement;
                if (plotView == null) return;

                var fe = plotView as FrameworkElement;
                _contextMenu = fe?.ContextMenu;
                if (_contextMenu == null) return;

                if (_contextMenu.IsOpen)
                    _contextMenu.IsOpen = false;

                _contextMenu.PlacementTarget = plotView;
                _contextMenu.Placement = PlacementMode.MousePoint;

                // Use the current dispatcher to delay until after any UI updates
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    _contextMenu.IsOpen = true;
                }));
            });
        }

        private ContextMenu _contextMenu;

        private void DBLabelPressed(object sender, OxyMouseDownEventArgs? e)
        {
            // The sender must be a DBTextAnnotation, since the cast throws otherwise. Its tag
            // chooses which box gets focus, and any other tag changes no flag.
            var dbLabel = (DBTextAnnotation)sender;

            if ((string)dbLabel.Tag == "dBMax")
            {
                IsDBMaxLabelVisible = true;
                IsDBMaxFocused = true;
                IsDBMinLabelVisible = false;
            }
            else if ((string)dbLabel.Tag == "dBMin")
            {
                IsDBMinLabelVisible = true;
                IsDBMinFocused = true;
                IsDBMaxLabelVisible = false;
            }

            // Both texts are refreshed from the current range. For example, a maximum of 94.567
            // shows as "94.57", and 90 shows as "90".
            DBMax = PlotModel.GetDBMax().ToString("0.##", CultureInfo.CurrentCulture);
            DBMin = PlotModel.GetDBMin().ToString("0.##", CultureInfo.CurrentCulture);
        }

        private void DBLabelClicked(object sender, EventArgs e) => DBLabelPressed(sender, null);

        /// <summary>
        /// Axis changes move the dB labels only while they are shown.
        /// </summary>
        private void AxisChanged(object sender, OxyPlot.Axes.AxisChangedEventArgs args)
        {
            if (PlotModel.DBAxis.DBLabelsShown)
                PlotModel.DBAxis.UpdateDBLabels();
        }
    }
}
