/*
 * Abstract base for view models that show a spectrum plot. While the view is visible it listens
 * for measurement values and state changes, and derived classes handle the values. It builds band
 * labels and a frequency list from axis descriptors and turns touches on the plot into a selected
 * category and index. It also switches between dB, linear engineering-unit and logarithmic Y axes.
 * A reset, from the state event or the reset observable, clears the series and labels.
 * `MeasurementService` must be set, either through the constructor or
 * `UpdateMeasServiceSubscriptions`, before `ViewAppeared` runs, because the handlers attach to it
 * without a null check.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

// ReSharper disable AssignNullToNotNullAttribute

namespace DORRIBEX.Shared.Core.ViewModels
{
    public abstract class BaseSpectrumViewModel : BaseViewModel
    {
        #region Members

        protected IProjectService ProjectService;
        protected readonly IPlotService PlotService;
        private IDisposable _measurementResetSubscription;

        protected IMeasurementService MeasurementService;

        /// <summary>
        /// One formatted frequency per band, with an " Hz" or " kHz" suffix. It is rebuilt on every
        /// `FillLabels` call and is sized like the label array.
        /// </summary>
        protected string[] _frequencyList;

        #endregion

        #region Binding

        #region Commands

        private MvxCommand<object> _touchPlotCommand;

        public ICommand TouchPlotCommand
        {
            get
            {
                // Created on first access and reused afterwards, so every binding gets the same
                // command instance.
                return _touchPlotCommand ?? (_touchPlotCommand = new MvxCommand<object>(TouchPlotHandler));
            }
        }

        private MvxCommand<object> _doubleTapCommand;

        public ICommand DoubleTapCommand
        {
            get
            {
                return _doubleTapCommand ?? (_doubleTapCommand = new MvxCommand<object>(DoubleTap));
            }
        }
        #endregion
        #endregion

        #region Constructor Destructor

        /// <summary>
        /// A null `measurementService` leaves `MeasurementService` unset until
        /// `UpdateMeasServiceSubscriptions` resolves it from the container.
        /// </summary>
        protected BaseSpectrumViewModel(IMeasurementService measurementService, IProjectService projectService, IPlotService plotService, IMvxTextProvider textProvider)
            : base(textProvider)
        {
            ProjectService = projectService;
            PlotService = plotService;
            PlotController = new PlotController();
            // Adds panning on a middle-button press on top of the controller's default bindings.
            PlotController.BindMouseDown(OxyMouseButton.Middle, PlotCommands.PanAt);

            if (measurementService != null)
                MeasurementService = measurementService;

            PlotModel = new BKSpectrumPlotModel();
        }

        /// <summary>
        /// Derived classes turn incoming values into plot data. It is attached in `ViewAppeared`
        /// and `UpdateMeasServiceSubscriptions`.
        /// </summary>
        protected abstract void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e);

        private void MeasurementService_OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            // Every state other than Reset is ignored here.
            if (e.MeasurementState == MeasurementState.Reset)
                MeasService_OnReset();
        }

        public override void ViewAppeared()
        {
            // Removing the handler first keeps repeated `ViewAppeared` calls from attaching it
            // twice. Removing a handler that is not attached does nothing.
            MeasurementService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            MeasurementService.OnMeasurementValue += MeasurementService_OnMeasurementValue;
            MeasurementService.OnMeasurementState -= MeasurementService_OnMeasurementState;
            MeasurementService.OnMeasurementState += MeasurementService_OnMeasurementState;

            // Live spectrum is only shown with the actual measurement. To have the measurement/IAM
            // selection mask drawn
            PlotModel.InvalidatePlot(true);

            base.ViewAppeared();
        }

        /// <summary>
        /// The first non-null descriptor is the current axis, and the next non-null one that is a
        /// different instance is the second axis. With only one descriptor, its own spacing, first
        /// index and band count are used. With two, `CPBSpectrumHelpers` picks the descriptor whose
        /// grid is used.
        /// </summary>
        protected void FillLabels(AxisDescriptor[] axisDescriptors, int lowerF=0)
        {
            AxisDescriptor currentDescriptor = axisDescriptors.FirstOrDefault(a => a != null);
            AxisDescriptor lowestDescriptor = axisDescriptors.FirstOrDefault(a => a != null && a != currentDescriptor);
            if (currentDescriptor == null) return;

            string[] labels = new string[currentDescriptor.NoOfBands];
            _frequencyList = new string[currentDescriptor.NoOfBands];

            int delta = currentDescriptor.Delta;
            int firstValue = currentDescriptor.FirstValue;
            if (lowestDescriptor != null)
            {
                AxisDescriptor lowestAxisDescriptor = CPBSpectrumHelpers.GetLowestAxisDescriptor(currentDescriptor, lowestDescriptor);
                delta = lowestAxisDescriptor.Delta;
                firstValue = lowestAxisDescriptor.FirstValue;
                labels = new string[lowestAxisDescriptor.NoOfBands];
                _frequencyList = new string[lowestAxisDescriptor.NoOfBands];
                // When the two spacings differ and the chosen grid has spacing 1, the labels move
                // to a spacing-3 grid with three slots per band. A descriptor with Delta 3 must
                // then be present, or `First` throws.
                if (currentDescriptor.Delta != lowestDescriptor.Delta && lowestAxisDescriptor.Delta == 1)
                {
                    labels = new string[lowestAxisDescriptor.NoOfBands * 3];
                    _frequencyList = new string[lowestAxisDescriptor.NoOfBands * 3];
                    delta = 3;
                    firstValue = axisDescriptors.First(s => s != null && s.Delta == 3).IndexFromFrequency(lowestAxisDescriptor.FrequencyFrom(lowestAxisDescriptor.FirstValue), false);
                    int rest;
                    // Only the remainder of `lowerF` / 3 matters. With `lowerF` 4 the remainder is
                    // 1 and the start stays put. With 5, or the default 0, the start index moves
                    // back by one.
                    Math.DivRem(lowerF, 3, out rest);
                    if (rest != 1)
                        firstValue--;
                }
            }

            // Axis labels get no unit and a "k" for thousands. The list entries get full unit
            // suffixes. Both use the current culture's decimal separator.
            FrequencyIndexConverter converter = new FrequencyIndexConverter("", "k", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            FrequencyIndexConverter listConverter = new FrequencyIndexConverter(" Hz", " kHz", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

            for (int i = 0; i < labels.Length; i++)
            {
                // The first band should always be marked with its frequency, also for measurements which do not start
                // with the first band.
                int currentIndex = firstValue + i;
                
                // `&&` binds tighter than `||`, so index 0 is always labelled, index 1 never is,
                // and later indices only when the converter marks them. Unlabelled entries stay
                // null.
                bool isDisplayFrequencyIndex = i == 0 || i > 1 && converter.IsDisplayFrequencyIndex(delta, currentIndex);
                if (isDisplayFrequencyIndex)
                {
                    labels[i] = converter.Get(delta, currentIndex);
                }

                // Unlike the axis labels, every band gets an entry in the frequency list.
                _frequencyList[i] = listConverter.Get(delta, currentIndex);
            }

            PlotModel.AddBandsLabels(labels, true);
        }

        public override void ViewDisappeared()
        {
            // Only the two event handlers are detached. The reset subscription from
            // `UpdateMeasServiceSubscriptions` stays active.
            MeasurementService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            MeasurementService.OnMeasurementState -= MeasurementService_OnMeasurementState;

            base.ViewDisappeared();
        }

        /// <summary>
        /// Moves the value handler from the current service to the service resolved from the IoC
        /// container. It then replaces the reset-observable subscription, disposing the old one
        /// first so resets are not handled twice.
        /// </summary>
        protected virtual void UpdateMeasServiceSubscriptions()
        {
            if (MeasurementService != null)
                MeasurementService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            MeasurementService = Mvx.IoCProvider.Resolve<IMeasurementService>();
            MeasurementService.OnMeasurementValue -= MeasurementService_OnMeasurementValue;
            MeasurementService.OnMeasurementValue += MeasurementService_OnMeasurementValue;

            var measurementObservable = MeasurementService.MeasurementResetObservable();
            _measurementResetSubscription?.Dispose();
            _measurementResetSubscription = measurementObservable
                .Subscribe((pattern) => MeasService_OnReset());
        }

        /// <summary>
        /// The clearing runs inside one Begin/EndUpdates batch, so the plot redraws once after
        /// series, labels and dB axis are reset.
        /// </summary>
        protected virtual void MeasService_OnReset()
        {
            PlotModel.BeginUpdates();
            PlotModel.RemoveAllSeries(true);
            PlotModel.AddBandsLabels(new string[] { }, true);
            PlotModel.SetDBAxisToDefault();
            PlotModel.EndUpdates(true);
        }
        #endregion

        #region Binding Methods

        private void TouchPlotHandler(object touchEventArgs)
        {
            // Arguments of any other type are ignored.
            if (touchEventArgs is OxyTouchEventArgs eventArgs)
            {
                TouchPlotHandler(PlotModel, eventArgs);
            }
        }

        protected virtual void TouchPlotHandler(PlotModel model, OxyTouchEventArgs args)
        {
            HandleScreenPosition(args.Position);
        }

        protected virtual void DoubleTap(object eventArgs)
        {
            // Only a double tap that lands on the Y axis auto-scales it. Taps elsewhere do
            // nothing.
            if (eventArgs is OxyTouchEventArgs args &&
                 PlotModel.IsYAxisHit(args.Position))
                PlotModel.AutoScaleYAxis();

        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Does nothing if the index is negative or neither value changes. A category of -1 is
        /// passed through and used by callers for band axes.
        /// </summary>
        public void UpdateCursor(int category, int index)
        {
            if (PlotModel.Category == category && PlotModel.SelectedIndex == index || index<0)
                return;

            PlotModel.BeginUpdates();
            PlotModel.Category = category;
            PlotModel.SelectedIndex = index;

            // Listeners are notified inside the update batch, so they see the new category and
            // index before `EndUpdates` redraws.
            PlotModelCursorAction?.Invoke(this, new EventArgs());

            PlotModel.EndUpdates(true);
        }

        /// <summary>
        /// Spreads values onto a grid three times as long, with each value in the middle slot of
        /// its triple and NaN around it. For [10, 20] with offset 0 the result is [NaN, 10, NaN,
        /// NaN, 20, NaN]. With offset -1 it is [10, NaN, NaN, 20, NaN], because the leading NaN
        /// slot of the first triple is dropped. A null input gives a single NaN.
        /// </summary>
        protected static double[] TripledValues(double[] spectrumValues, int octaveOffset = 0)
        {
            if (spectrumValues == null)
                return new[] { double.NaN };

            double[] tripledValues = new double[spectrumValues.Length * 3 + octaveOffset];
            //This mean there is only one 1/3 point so create a fake spectrum
            if (tripledValues.Length == 0)
                tripledValues = new double[1];

            tripledValues[0] = double.NaN;
            for (int i = 0; i < spectrumValues.Length; i++)
            {
                //Ignore first value if we have only octave value
                if (i != 0 || octaveOffset != -1)
                    tripledValues[i * 3 + octaveOffset] = double.NaN;

                tripledValues[i * 3 + 1 + octaveOffset] = spectrumValues[i];
                tripledValues[i * 3 + 2 + octaveOffset] = double.NaN;
            }
            return tripledValues;
        }

        /// <summary>
        /// Resolves a touch to a cursor position. It tries the direct X-range checks for scatter
        /// and column series first, then a hit test with a 50-pixel tolerance. It returns false for
        /// a point at or near the origin, or when nothing is hit. Once a hit is found it returns
        /// true, even if no cursor update follows.
        /// </summary>
        protected bool HandleScreenPosition(ScreenPoint position)
        {
            if (position.X < double.Epsilon && position.Y < double.Epsilon)
                return false;

            if (CheckForScatterSeries(position))
                return true;

            if (CheckForColumnSeries(position))
                return true;

            var results = PlotModel.HitTest(new HitTestArguments(position, 50)).ToArray();
            // A miss, or a hit on only a single line series, is retried at the bottom of the plot
            // area with the same X. This finds a bar or point whose value is outside the visible Y
            // range.
            if (!results.Any() || results.Count() == 1 && results.First().Element is BKLineSeries)
            {
                // Touch event hit no data object (e.g. SingleGraph view, when measurement value is out of Y axis area)
                // Same position is claculated with bottom position

                position = new ScreenPoint(position.X, PlotModel.PlotArea.Bottom);
                results = PlotModel.HitTest(new HitTestArguments(position, 50)).ToArray();
            }

            if (!results.Any()) return false;

            // On a series keyed to "BandsAxis" the category becomes -1. Otherwise the bar's
            // category index is used as both category and index.
            if (results.First().Item is ColumnItem && results.First().Element is BKColumnSeries columnSeries)        //horizontal view bar chart
                UpdateCursor(columnSeries.XAxisKey == "BandsAxis" ? -1 : (results.First().Item as ColumnItem).CategoryIndex, 
                    (results.First().Item as ColumnItem).CategoryIndex);
            else if (results.First()?.Element is BKScatterSeries scatterSeries)
            {
                var category = scatterSeries.XAxisKey == "BandsAxis" ? -1 : 
                    (int)results.First().Index;                  // In Waterfall view 2D view series have index
                UpdateCursor(category, (int)results.First().Index);
            }    
            else
            {
                //findind any columnSerie
                if (results.Any(x => x.Item is ColumnItem)) //vertial bar style view
                {
                    var columnSerie = results.FirstOrDefault(x => x.Item is ColumnItem);
                    var columnItem = columnSerie?.Item as ColumnItem;
                    if (columnItem != null && columnSerie.Element is BKColumnSeries columnSeriesElement)
                        UpdateCursor(columnSeriesElement.XAxisKey == "BandsAxis" ? -1 : (columnItem).CategoryIndex, (columnItem).CategoryIndex);
                }
                else
                    UpdateCursor(Category, (int)results.First().Index); //handle full spectrum Level and SingleGraph View app
            }

            return true;
        }

        /// <summary>
        /// Returns after the first scatter series whose screen X range contains the touch. The
        /// index is found by dividing the width into axis units. For bounds 100–500 and an axis
        /// range of 0–20, each unit is 20 px, so X = 250 gives (250 − 100) / 20 = 7.5, truncated to
        /// 7.
        /// </summary>
        private bool CheckForScatterSeries(ScreenPoint position)
        {
            if (!PlotModel.NeedCheckForScatterSeries) return false;

            List<Series> sourceSeries = PlotModel.GetSeries(x => x is BKScatterSeries).ToList();

            foreach (var s in sourceSeries)  //find the series matched based on position
            {
                if (!(s is ScatterSeries))
                    break;

                var series = (ScatterSeries)s;
                var axis = series.XAxis;
                OxyRect bounds = series.GetScreenRectangle();
                if (position.X >= bounds.Left && position.X < bounds.Right)
                {
                    var index = (int)((position.X - bounds.Left) / ((bounds.Right - bounds.Left) / (axis.ActualMaximum - axis.ActualMinimum)));
                    // A series on "bbAxis" selects the same category and index. Any other series
                    // selects category -1.
                    if (series.XAxisKey == "bbAxis")
                        UpdateCursor(index, index);
                    else
                        UpdateCursor(-1, index);  //in open tab, need to highlight the only category bar and selected "peak point"
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like the scatter check, but splits the series width evenly among its items and
        /// clamps the result to a valid item index. For bounds 0–300 with 10 items, each item is 30
        /// px, so X = 95 gives index 3.
        /// </summary>
        private bool CheckForColumnSeries(ScreenPoint position)
        {
            if (!PlotModel.NeedCheckForColumnSeries) return false;

            List<Series> sourceSeries = PlotModel.GetSeries(x => x is BKColumnSeries).ToList();

            foreach (var s in sourceSeries)  //find the series matched based on position
            {
                if (!(s is BKColumnSeries))
                    continue;

                var series = (BKColumnSeries)s;
                // Empty series are skipped, which also avoids dividing by a zero item count.
                if (series.Items.Count == 0) continue;
                var axis = series.XAxis;
                OxyRect bounds = series.GetScreenRectangle();
                if (position.X >= bounds.Left && position.X < bounds.Right)
                {
                    var index = (int)((position.X - bounds.Left) / ((bounds.Right - bounds.Left) / series.Items.Count));
                    index = Math.Max(0, Math.Min(index, series.Items.Count - 1));
                    if (series.XAxisKey == "bbAxis")
                        UpdateCursor(index, index);
                    else
                        UpdateCursor(-1, index);  //in open tab, need to highlight the only category bar and selected "peak point"
                    return true;
                }
            }

            return false;
        }
        #endregion

        #region PlotModel

        public event EventHandler PlotModelCursorAction;

        /// <summary>
        /// Raises PlotModelCursorAction; null args tell the listeners that only the cursor readout
        /// changed (no legend update).
        /// </summary>
        protected void OnCursorAction(EventArgs e) => PlotModelCursorAction?.Invoke(this, e);

        /// <summary>
        /// The localised name of a result formula or rating parameter (text key = its name).
        /// </summary>
        protected string GetLocalResultName(object resultParameter) => GetText(resultParameter.ToString());

        /// <summary>
        /// When set, "no level" band values (-327.68) are drawn as 0 in the live spectrum.
        /// </summary>
        protected bool _serialSelectionMode;

        /// <summary>
        /// Picks the spectrum whose axis gives the labels (the one with most bands) and tells whether
        /// the spectra carry different axis descriptors (band spacing, first band or band count).
        /// </summary>
        protected (CPBSpectrum spectrum, bool isDifferentAxisDescriptors) SelectSpectrum(CPBSpectrum[] spectrums)
        {
            // A null array gives (null, false). If no spectrum has a descriptor, the first
            // non-null spectrum is returned with false. On equal band counts the earliest spectrum
            // in the array wins, because `OrderByDescending` is stable.
            var withAxis = spectrums?.Where(s => s?.AxisDescriptor != null).ToList();
            if (withAxis == null || withAxis.Count == 0)
                return (spectrums?.FirstOrDefault(s => s != null), false);
            var longest = withAxis.OrderByDescending(s => s.AxisDescriptor.NoOfBands).First();
            var different = withAxis.Any(s => s.AxisDescriptor.Delta != longest.AxisDescriptor.Delta
                                              || s.AxisDescriptor.FirstValue != longest.AxisDescriptor.FirstValue
                                              || s.AxisDescriptor.NoOfBands != longest.AxisDescriptor.NoOfBands);
            return (longest, different);
        }

        private BKSpectrumPlotModel _plotModel;

        public BKSpectrumPlotModel PlotModel
        {
            get { return _plotModel; }
            set { SetProperty(ref _plotModel, value); }
        }

        private PlotController _plotController;

        public PlotController PlotController
        {
            get { return _plotController; }
            set { SetProperty(ref _plotController, value); }
        }

        /// <summary>
        /// Category and `SelectedIndex` store nothing themselves. They read and write the plot
        /// model, the same values `UpdateCursor` sets.
        /// </summary>
        public int Category
        {
            get => PlotModel.Category;
            set => PlotModel.Category = value;
        }

        public int SelectedIndex
        {
            get => PlotModel.SelectedIndex;
            set => PlotModel.SelectedIndex = value;
        }

        public bool IsLegendInitialized
        {
            get;
            set;
        }

        #endregion

        #region Engineering unit
        /// <summary>
        /// Resolved once for the type on first use, so `IDeviceInfo` must be registered before any
        /// spectrum view model is used. Desktop devices count as Windows.
        /// </summary>
        protected static readonly bool IsWindows = Mvx.IoCProvider.Resolve<IDeviceInfo>().DeviceType == DeviceType.Desktop;
        protected override void UpdateEngineeringUnit()
        {
            // Check if there are vibration measurements
            var hasOnlyVibrationOrDB = IsWindows 
                                    ? ProjectService.SelectedMeasurements.Any(m => m.IsVibration) 
                                    : ProjectService.CurrentProject?.CurrentMeasurement?.IsVibration ?? IsVibration;

            var hasVibrationMeas = IsWindows 
                                    ? ProjectService.SelectedMeasurements.Any(m => !m.IsVibration) 
                                    : !ProjectService.CurrentProject?.CurrentMeasurement?.IsVibration ?? !IsVibration;

            // The dB axis is shown for any non-vibration measurement, or for vibration without
            // engineering units. The linear and logarithmic engineering-unit axes each need
            // engineering units and their matching Y scaling, and the logarithmic one also needs
            // that axis to exist.
            bool showDbAxis = hasVibrationMeas || (hasOnlyVibrationOrDB && !UseEngineeringUnit);
            bool showEuAxis = PlotModel.YAxisScaling == AxisScalings.Linear && hasOnlyVibrationOrDB && UseEngineeringUnit;
            bool showLogAxis = PlotModel.LogarithmicYAxis != null && PlotModel.YAxisScaling == AxisScalings.Logarithmic && hasOnlyVibrationOrDB && UseEngineeringUnit;

            // Set when any axis visibility flips. It is then written to
            // `EngineeringUnitAxisChanged`, replacing the value the `UseEngineeringUnit` setter
            // stored.
            bool euAxisChanged = false;
            if (showDbAxis != PlotModel.DBAxis.IsAxisVisible)
            {
                PlotModel.DBAxis.IsAxisVisible = showDbAxis;
                euAxisChanged = true;
            }

            if (showEuAxis != PlotModel.VibrationAxis.IsAxisVisible)
            {
                PlotModel.VibrationAxis.IsAxisVisible = showEuAxis;
                PlotModel.VibrationAxis.MajorGridlineStyle = hasVibrationMeas? LineStyle.Dot : LineStyle.Solid;
                // The linear and logarithmic engineering-unit axes exclude each other, so showing
                // one hides the other.
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.IsAxisVisible = false;
                euAxisChanged = true;
            }

            // LogarithmicYAxis is only touched here when it exists, like the lines above.
            if (PlotModel.LogarithmicYAxis != null && showLogAxis != PlotModel.LogarithmicYAxis.IsAxisVisible)
            {
                PlotModel.LogarithmicYAxis.IsAxisVisible = showLogAxis;
                PlotModel.LogarithmicYAxis.MajorGridlineStyle = hasVibrationMeas ? LineStyle.Dot : LineStyle.Solid;
                PlotModel.VibrationAxis.IsAxisVisible = false;
                euAxisChanged = true;
            }

            // When dB and an engineering-unit axis are both visible, they share the left side in
            // two tiers. The margin widens from 50 to 95 and the right margin is left to automatic
            // sizing.
            if (PlotModel.DBAxis.IsAxisVisible && (PlotModel.VibrationAxis.IsAxisVisible || PlotModel.LogarithmicYAxis?.IsAxisVisible == true))
            {
                PlotModel.DBAxis.PositionTier = 0;
                PlotModel.VibrationAxis.PositionTier = 1;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.PositionTier = 1;
                PlotModel.DBAxis.IsDualAxis = true;
                PlotModel.VibrationAxis.IsDualAxis = true;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.IsDualAxis = true;
                PlotModel.VibrationAxis.MajorGridlineStyle = LineStyle.Dot;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.MajorGridlineStyle = LineStyle.Dot;
                PlotModel.PlotMargins = new OxyThickness(95, PlotModel.PlotMargins.Top, double.NaN, PlotModel.PlotMargins.Bottom);
            }
            else
            {
                PlotModel.DBAxis.PositionTier = 0;
                PlotModel.VibrationAxis.PositionTier = 0;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.PositionTier = 0;
                PlotModel.DBAxis.IsDualAxis = false;
                PlotModel.VibrationAxis.IsDualAxis = false;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.IsDualAxis = false;
                PlotModel.PlotMargins = new OxyThickness(50, PlotModel.PlotMargins.Top, double.NaN, PlotModel.PlotMargins.Bottom);
            }

            // Axis titles are only shown on desktop.
            if (IsWindows)
            {
                PlotModel.DBAxis.Title = "dB";
                PlotModel.VibrationAxis.Title = UseEngineeringUnit ? UnitHelper.UnitVibration : "dB";
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.Title = UseEngineeringUnit ? UnitHelper.UnitVibration : "dB";
            }
            else
            {
                PlotModel.DBAxis.Title = string.Empty;
                PlotModel.VibrationAxis.Title = string.Empty;
                if (PlotModel.LogarithmicYAxis != null) PlotModel.LogarithmicYAxis.Title = string.Empty;
            }

            EngineeringUnitAxisChanged = euAxisChanged;
            base.UpdateEngineeringUnit();

            // somehow axes are not visible immediatly so that we need to refresh
            Task.Run(async () =>
            {
                // Runs on the thread pool and is not awaited, so this method returns at once. The
                // redraw with data update happens a second later.
                await Task.Delay(1000).ConfigureAwait(false);
                await PlotModel.InvalidatePlot(true).ConfigureAwait(false);
            });
        }
        #endregion
    }
}
