/*
 * Draws up to two spectra into one office spectrum plot and keeps the value labels, tone markings,
 * y-axis range editing and theme colors in step with user input. Slot 0 of Spectrums is drawn as a
 * column series and slot 1 as a scatter series, both keyed by SeriesIDs. UpdateSpectrums aligns
 * their bands, adds the series and then calls the tone-marking handler. Keyboard, mouse and touch
 * handlers move the selection through HandleScreenPosition or UpdateCursor, and UpdateCursorValue
 * then rebuilds the tag-identified cursor annotations, which _cursorValueAnnotation mirrors so
 * exports can take them out and put them back. The dB min/max editor takes its text from the axis
 * when a label is pressed, and ManualScaleConfirmed parses that text back into a fixed range that
 * is saved with the project.
 */
using PRIROLOR.Platform.Data.Peltavel;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows.Controls;
using System.Windows.Input;
using Axis = OxyPlot.Axes.Axis;
using Point = System.Windows.Point;
using BKColors = PRIROLOR.Platform.Presentation.WPFStyles.BKColors;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Relies on inherited members such as SelectedIndex, Category, HandleScreenPosition,
    /// UpdateCursor, FillLabels and _frequencyList. A Category below zero means the cursor walks
    /// spectrum bands, and zero or above selects a broadband category.
    /// </summary>
    public class SpectrumViewModel : BaseSpectrumViewModel
    {
        /// <summary>
        /// Set by DBAxisEntered and cleared by DBAxisLeave. While it is true, losing focus or
        /// cancelling the editor leaves the min/max indicators on screen.
        /// </summary>
        private bool _isAboveDBAxis;
        /// <summary>
        /// Editor text for the lower y limit. DBLabelPressed overwrites it, and
        /// ManualScaleConfirmed parses it.
        /// </summary>
        private string _dbMin = "-20";
        private string _dbMax = "120";
        /// <summary>
        /// Focus flags of the two editor fields. Clearing either one hides its label and, unless
        /// the pointer is over the axis, the min/max indicators.
        /// </summary>
        private bool _isDBMaxFocused;
        private bool _isDBMinFocused;
        private bool _isDBMaxLabelVisible;
        private bool _isDBMinLabelVisible;
        /// <summary>
        /// True from a mouse down outside the y axis until the next mouse up. Mouse moves only drag
        /// the cursor while it is set.
        /// </summary>
        private bool _trackMouse;
        /// <summary>
        /// Annotation tags are compared with Equals, so they must match exactly, including the
        /// trailing space.
        /// </summary>
        private const string _columnCursorId = "ColumnCursor ";
        private const string _scatterCursorId = "ScatterCursor ";
        private const string _bandCursorId = "bandCursor ";
        /// <summary>
        /// Horizontal screen position for the dB editor labels. The default applies until
        /// SetDbMaxYValue first runs.
        /// </summary>
        private double _dBMaxXTransform = 5;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Mirrors the cursor annotations that were added to PlotModel.Annotations. The export
        /// methods use it to take exactly these out of the picture and to add them back.
        /// </summary>
        private List<CursorValueAnnotation> _cursorValueAnnotation = new List<CursorValueAnnotation>();
        private MvxCommand _sizeChangedCommand;
        private string _localizableString;
        private readonly ISaveAndLoad _saveAndLoad;
        private readonly IProgramSettings _programSettings;
        /// <summary>
        /// Rebuilt on every UpdateCursorValue pass from the broadband parameters. It is indexed by
        /// SelectedIndex in broadband mode.
        /// </summary>
        private List<(AcousticalWeightingType Weighting, string Description)> _weightings =
            new List<(AcousticalWeightingType, string)>();

        /// <summary>
        /// One one-shot timer per touch. Each touch start replaces it, and CancelLongPressTimer
        /// disposes it and sets it to null.
        /// </summary>
        private Timer _longPressTimer;
        /// <summary>
        /// Wie lange der Finger in Ruhe bleiben muss, damit der LongPress-Timer feuert.
        /// </summary>
        private const int LongPressDelayMs = 500;
        /// <summary>
        /// Set on the UI thread when the timer fires while the finger is still down. Touch
        /// completion reads it and then opens the context menu.
        /// </summary>
        private bool _longPressActive;
        /// <summary>
        /// Moving more than 3.5 pixels away from this point cancels the long press.
        /// </summary>
        private ScreenPoint _initialTouchPoint = ScreenPoint.Undefined;
        /// <summary>
        /// The menu opened by the last long press. The next touch start closes it.
        /// </summary>
        private ContextMenu _contextMenu;
        /// <summary>
        /// Result of the hit test at touch start. Only when it is true do later touch deltas drag
        /// the cursor.
        /// </summary>
        private bool _touchHitSpectrum;
        /// <summary>
        /// True between touch start and touch completion. While it is set, mouse down and mouse
        /// move do nothing, and mouse up always updates the cursor.
        /// </summary>
        private bool _touchInProgress;
        /// <summary>
        /// DateTime.MinValue makes the elapsed time huge, so a tap after a reset is never taken as
        /// the second tap of a pair.
        /// </summary>
        private DateTime _lastTouchTapTime = DateTime.MinValue;
        private ScreenPoint _lastTouchTapPosition = ScreenPoint.Undefined;
        /// <summary>
        /// A second tap counts as a double tap only if it comes within 400 ms and within 30 pixels
        /// of the recorded first tap.
        /// </summary>
        private const int DoubleTapMaxDelayMs = 400;
        private const double DoubleTapMaxDistance = 30;

        /// <summary>
        /// Both arrays have a fixed length of two, and every loop in this class runs over indices 0
        /// and 1.
        /// </summary>
        public string[] SeriesIDs = new string[2];
        public CPBSpectrum[] Spectrums = new CPBSpectrum[2];

        public double DBMaxXTransform
        {
            get => _dBMaxXTransform;
            set => SetProperty(ref _dBMaxXTransform, value);
        }


        /// <summary>
        /// On a change from hidden to shown, the label position is recomputed before the change is
        /// raised, so listeners read an up-to-date DBMaxXTransform.
        /// </summary>
        public bool IsDBMaxLabelVisible
        {
            get => _isDBMaxLabelVisible;
            set
            {
                if(!_isDBMaxLabelVisible && value)
                {
                    SetDbMaxYValue();
                }
                SetProperty(ref _isDBMaxLabelVisible, value);
            }
        }
        /// <summary>
        /// Calls the same position method as the max label, so both labels share DBMaxXTransform.
        /// </summary>
        public bool IsDBMinLabelVisible
        {
            get => _isDBMinLabelVisible;
            set
            {
                if (!_isDBMinLabelVisible && value)
                {
                    SetDbMaxYValue();
                }
                SetProperty(ref _isDBMinLabelVisible, value);
            }
        }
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
        /// Raises the change first. On losing focus it then closes the label and hides the
        /// indicators unless the pointer is over the axis.
        /// </summary>
        public bool IsDBMaxFocused
        {
            get => _isDBMaxFocused;
            set
            {
                SetProperty(ref _isDBMaxFocused, value);
                if (!value)
                {
                    IsDBMaxLabelVisible = false;
                    if (!_isAboveDBAxis)
                        ((BKPlotModel)PlotModel).HideDBMinMax();
                }
            }
        }
        /// <summary>
        /// Mirrors IsDBMaxFocused for the lower limit.
        /// </summary>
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
                        ((BKPlotModel)PlotModel).HideDBMinMax();
                }
            }
        }
        public int MaxBandCount => PlotModel.MaxBandCount;

        public ICommand ManualScaleConfirmedCommand { get; }
        public ICommand CancelManualScaleCommand { get; }
        public ICommand PlayAudioCommand { get; }
        public ICommand CopyPlotSVGCommand { get; }

        /// <summary>
        /// Created on first access and reused after that.
        /// </summary>
        public ICommand SizeChangedCommand => _sizeChangedCommand ??= new MvxCommand(SizeChanged);


        /// <summary>
        /// The value is only stored. A language change raises its change notification so that
        /// bindings read it again.
        /// </summary>
        public string LocalizableString
        {
            get { return _localizableString; }
            set { SetProperty(ref _localizableString, value); }
        }

        /// <summary>The office spectrum plot this view model draws (its PlotModel).</summary>
        public BKSpectrumPlotModelOffice SpectrumPlotModel
        {
            get => (BKSpectrumPlotModelOffice)PlotModel;
            set => PlotModel = value;
        }

        /// <summary>Plot of the low-frequency companion spectrum; when set, overviews draw into it instead of PlotModel.</summary>
        public BKSpectrumPlotModel SpectrumPlotModelLF { get; set; }

        /// <summary>dB range (max, min) the overview last scaled to, automatically or by hand.</summary>
        public (double Max, double Min) AutoOrManuelScaleMaxMin { get; set; } = (double.NaN, double.NaN);

        /// <summary>
        /// PlotModel must exist before any of its events are subscribed. The theme is applied last,
        /// once the axes, handlers and commands are in place.
        /// </summary>
        public SpectrumViewModel(
            IMeasurementService measurementService,
            IProjectService projectService,
            IPlotService plotService,
            IMvxTextProvider textProvider,
            ISaveAndLoad saveAndLoad,
            IProgramSettings programSettigns,
            IMvxMessenger messenger)
            : base(measurementService, projectService, plotService, textProvider)
        {
            _saveAndLoad = saveAndLoad;

            // Theme changes come from the static ProgramSettings.Instance, not from the injected
            // settings object.
            ProgramSettings.Instance.ThemeModeChanged += Instance_ThemeModeChanged;

            PlotModel = new BKSpectrumPlotModelOffice(programSettigns) { NativeInteraction = true };
            PlotModel.KeyDown += PlotModelKeyDown;

            PlotModel.MouseDown += PlotModelMouseDown;
            PlotModel.MouseMove += PlotModelMouseMove;
            PlotModel.MouseUp += PlotModelMouseUp;
            // Touch has its own start, delta and completion handlers next to the mouse handlers.
            // The two paths coordinate through _touchInProgress.
            PlotModel.TouchStarted += PlotModelOnTouchStarted;
            PlotModel.TouchDelta += PlotModelOnTouchDelta;
            PlotModel.TouchCompleted += PlotModelOnTouchCompleted;

            PlotModel.DBAxisEntered += DBAxisEntered;
            PlotModel.DBAxisLeave += DBAxisLeave;
            PlotModel.AutoScaledDBAxis += AutoScaledDBAxis;
            PlotModel.SelectedIndexChanged += SpectrumViewModel_SelectedIndexChanged;

            ((BKSpectrumPlotModelOffice)PlotModel).DBLabelPressed += DBLabelPressed;
            PlotModel.MouseLeave += PlotModel_MouseLeave;
            // All three y axes route AxisChanged to one handler, so cursor labels and axis labels
            // follow any zoom or pan on whichever axis is active.
            PlotModel.DBAxis.IsZoomEnabled = true;
            PlotModel.DBAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.VibrationAxis.AxisChanged += YAxisOnAxisChanged;
            PlotModel.LogarithmicYAxis.AxisChanged += YAxisOnAxisChanged;

            ManualScaleConfirmedCommand = new MvxCommand(ManualScaleConfirmed);
            CancelManualScaleCommand = new MvxCommand(CancelManualScale);

            PlayAudioCommand = new MvxCommand(PlayAudio);

            // With a null plot service, the scaling and tone events are never subscribed.
            if (plotService != null)
            {
                plotService.SpectrumScalingSettingsChanged += PlotService_SpectrumScalingSettingsChanged;
                plotService.SelectedToneChanged += PlotService_SelectedToneChanged;
            }

            _programSettings = programSettigns;

            if (programSettigns != null)
                programSettigns.LanguageChanged += (s, e) => RaisePropertyChanged(nameof(LocalizableString));

            // The copy command is only executable while the plot service is not playing.
            CopyPlotSVGCommand = new MvxCommand(CopyPlotSVG, () => !PlotService.IsPlaying);

            // The controller's default wheel binding is replaced by BKZoomWheel.
            PlotController.UnbindMouseWheel();
            PlotController.BindMouseWheel(BKZoomWheel);

            _messenger = messenger;

            OxyPlotThemeModeHandling();
        }

        private void Instance_ThemeModeChanged(object sender, EventArgs e)
        {
            OxyPlotThemeModeHandling();
        }

        public void RefreshThemeColors() => OxyPlotThemeModeHandling();

        /// <summary>
        /// Reads the current theme brushes and converts them to drawing or OxyPlot colors. It
        /// colors the border, the model theme and each known axis type, then redraws.
        /// </summary>
        private void OxyPlotThemeModeHandling()
        {
            var bg = BKThemeBrushes.PanelPrimary.ToDrawingColor();
            var spec = BKThemeBrushes.SpectrumColor.ToDrawingColor();
            var marker = BKColors.Orange.ToDrawingColor();
            var markerCombi = BKColors.OrangeCombi.ToDrawingColor();
            var gridLinesOxy = DORRIBEX.Shared.WPF.Helpers.ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
            var textOxy = DORRIBEX.Shared.WPF.Helpers.ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText);

            PlotModel.PlotAreaBorderColor = gridLinesOxy;
            PlotModel.SetTheme(bg, spec, marker, markerCombi);

            // Switch cases are tested in order and the first match wins. This only matters where
            // one of the listed axis types derives from another.
            foreach (var axis in PlotModel.Axes)
            {
                switch (axis)
                {
                    case DBAxis dba:
                        dba.MajorGridlineColor = gridLinesOxy;
                        dba.AxislineColor = gridLinesOxy;
                        dba.TicklineColor = gridLinesOxy;
                        dba.TextColor = textOxy;
                        dba.TitleColor = textOxy;
                        break;
                    case BKLogarithmicYAxis logA:
                        logA.MajorGridlineColor = gridLinesOxy;
                        logA.AxislineColor = gridLinesOxy;
                        logA.TicklineColor = gridLinesOxy;
                        logA.TextColor = textOxy;
                        logA.TitleColor = textOxy;
                        break;
                    case DORRIBEX.Shared.Core.Models.BKOxyPlot.BkCategoryAxis catA:
                        catA.MajorGridlineColor = gridLinesOxy;
                        catA.AxislineColor = gridLinesOxy;
                        catA.TicklineColor = gridLinesOxy;
                        catA.TextColor = textOxy;
                        catA.TitleColor = textOxy;
                        break;
                    case CategoryAxis catA:
                        catA.MajorGridlineColor = gridLinesOxy;
                        catA.AxislineColor = gridLinesOxy;
                        catA.TicklineColor = gridLinesOxy;
                        catA.TextColor = textOxy;
                        catA.TitleColor = textOxy;
                        break;
                    // The color axis palette is built from four colors: panel background,
                    // spectrum, marker and combined marker.
                    case LinearColorAxis coloraxis:
                        coloraxis.Palette = new OxyPalette(
                            bg.ToOxyColor(),
                            spec.ToOxyColor(),
                            marker.ToOxyColor(),
                            markerCombi.ToOxyColor()
                        );
                        break;

                }
            }

            // This method calls EndUpdates(true) with no BeginUpdates before it, to push the new
            // colors to the view.
            PlotModel.EndUpdates(true);
        }

        /// <summary>
        /// Runs on every zoom or pan of a y axis. It moves the cursor labels, and it refreshes the
        /// dB or log labels only if that axis currently shows them.
        /// </summary>
        private void YAxisOnAxisChanged(object sender, AxisChangedEventArgs e)
        {
            
            UpdateCursorValue();
            if (sender is DBAxis dbAxis && dbAxis.DBLabelsShown)
            {
                dbAxis.UpdateDBLabels();
            }
            else if (sender is BKLogarithmicYAxis logAxis && logAxis.LogLabelsShown)
            {
                logAxis.UpdateLogLabels();
            }
        }

        /// <summary>
        /// The label position depends on the axis' screen area, so a resize recomputes it. This
        /// only happens while the max label is shown.
        /// </summary>
        private void SizeChanged()
        {
            if (IsDBMaxLabelVisible)
            {
                SetDbMaxYValue();
            }
        }

        /// <summary>
        /// Picks the axis in the same order as ManualScaleConfirmed: the vibration axis if it is
        /// visible and shows dB labels, else the log axis if it is visible and shows log labels,
        /// else DBAxis.
        /// </summary>
        private void SetDbMaxYValue()
        {
            Axis axis = PlotModel.VibrationAxis.IsAxisVisible && PlotModel.VibrationAxis.DBLabelsShown
                ? PlotModel.VibrationAxis : PlotModel.LogarithmicYAxis.IsAxisVisible && PlotModel.LogarithmicYAxis.LogLabelsShown
                ? (Axis)PlotModel.LogarithmicYAxis : PlotModel.DBAxis;
            if (axis is DBAxis dba)
            {
                // With PositionTier above 0, the label sits 8 pixels past the outer edge plus
                // AxisOffset: a screen area of (40, 60) with offset 10 gives 78. On tier 0 it sits
                // 5 pixels left of the inner edge (8 on a dual axis): (40, 60) gives 35.
                DBMaxXTransform = dba.PositionTier > 0 ? dba.AxisScreenAreaX.Item2 + dba.AxisOffset + 8 : dba.AxisScreenAreaX.Item1 + (dba.IsDualAxis ? -8 : -5);
            }
            else if (axis is BKLogarithmicYAxis logAxis)
            {
                DBMaxXTransform = logAxis.PositionTier > 0 ? logAxis.AxisScreenAreaX.Item2 + logAxis.AxisOffset + 8 : logAxis.AxisScreenAreaX.Item1 + (logAxis.IsDualAxis ? -8 : -5);
            }

        }

        /// <summary>
        /// The plot model gets the flag before the base update runs. When the base reports that the
        /// unit axis changed, the y axis is autoscaled and redrawn.
        /// </summary>
        protected override void UpdateEngineeringUnit()
        {
            PlotModel.UseEngineeringUnit = UseEngineeringUnit;
            base.UpdateEngineeringUnit();
            if (EngineeringUnitAxisChanged)
            {
                PlotModel.AutoScaleYAxis();
                PlotModel.InvalidatePlot(true);
            }
        }

        private void SpectrumViewModel_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateCursorValue();
        }

        /// <summary>
        /// Left and Right move the index by one. Any other key keeps the index but still goes
        /// through clamping and UpdateCursor, and every key is marked handled.
        /// </summary>
        private void PlotModelKeyDown(object sender, OxyKeyEventArgs e)
        {
            int idx = e.Key == OxyKey.Left ? SelectedIndex - 1 :
                e.Key == OxyKey.Right ? SelectedIndex + 1 :
                SelectedIndex;

            idx = Category < 0 ? HandleSpectrumCursor(idx) : HandleBroadbandCursor(idx);

            UpdateCursor(Category, idx);
            e.Handled = true;
        }

        /// <summary>
        /// In band mode the index is clamped at 0. Stepping past the last band jumps to the first
        /// broadband category: with 30 bands, Right from 29 gives 30, so Category goes from -1 to 0
        /// and the index to 0.
        /// </summary>
        private int HandleSpectrumCursor(int idx)
        {
            if (idx < 0)
            {
                idx = 0;
            }
            else if (idx >= MaxBandCount)
            {
                Category++;
                idx = 0;
            }
            return idx;
        }

        /// <summary>
        /// In broadband mode the index equals the category. Stepping below 0 returns to band mode
        /// at the last band. Otherwise the index is clamped to the largest broadband count among
        /// the non-null spectra: with counts 3 and 5, index 5 becomes category 4 and index 4.
        /// </summary>
        private int HandleBroadbandCursor(int idx)
        {
            if (idx < 0)
            {
                Category = -1;
                idx = MaxBandCount - 1;
            }
            else
            {
                Category = idx;
                var Specs = Spectrums.Where(x => x != null).ToList();

                // With no spectra loaded, Category keeps the requested index and the cursor index
                // becomes 0.
                if (!Specs.Any())
                    return 0;

                int maxCount = Specs.Select(x => x.BBParameters.Count).Max();

                if (idx >= maxCount)
                {
                    Category = maxCount - 1;
                    idx = maxCount - 1;
                }
            }
            return idx;
        }

        /// <summary>
        /// The flags are set first, so even a touch on the y axis blocks the mouse handlers until
        /// completion. A y-axis touch returns before the dB editor is reset and before any long
        /// press is armed.
        /// </summary>
        private void PlotModelOnTouchStarted(object sender, OxyTouchEventArgs e)
        {
            // Keyboard-Fokus (wie vorher, damit Pfeiltasten funktionieren)
            if (PlotModel.PlotView is System.Windows.UIElement plotElement)
            {
                // Focus is queued on the dispatcher instead of being set during the touch event.
                plotElement.Dispatcher.BeginInvoke(new Func<bool>(() => plotElement.Focus()));
            }

            _touchInProgress = true;
            _initialTouchPoint = e.Position;

            // Offenes Kontextmenü zuerst schließen
            if (_contextMenu != null)
                _contextMenu.IsOpen = false;

            // UV: Feedback auf der Y-Achse, keine LongPress-Erkennung starten
            if (PlotModel.IsYAxisHit(e.Position))
                return;

            // dB-Min/Max-Auswahl zurücksetzen
            IsDBMaxFocused = false;
            IsDBMinFocused = false;

            // Treffer im Spektrum?
            PlotModel.NeedCheckForColumnSeries = true;
            // The column-series check is switched on only for this hit test. Its result decides
            // whether later deltas drag the cursor.
            _touchHitSpectrum = HandleScreenPosition(e.Position);
            PlotModel.NeedCheckForColumnSeries = false;

            // LongPress-Timer starten:
            // Wird nach LongPressDelayMs ausgelöst und markiert den LongPress
            CancelLongPressTimer();

            // System.Timers.Timer raises Elapsed on a thread-pool thread. The handler therefore
            // hands over to the UI thread and only sets a flag, and the menu is opened from the
            // touch completion.
            _longPressTimer = new Timer(LongPressDelayMs);
            // AutoReset false makes the timer fire at most once, 500 ms after the touch started.
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.AutoReset = false;
            _longPressTimer.Start();
        }

        /// <summary>
        /// The movement test runs on every delta, and the cursor is only dragged when the touch
        /// started on the spectrum.
        /// </summary>
        private void PlotModelOnTouchDelta(object sender, OxyTouchEventArgs e)
        {

            // Distance is measured from the start point, not from the previous delta. A move from
            // (100,100) to (103,102) is about 3.6 pixels, which cancels the long press.
            if (_initialTouchPoint.DistanceTo(e.Position) > 3.5)
            {
                CancelLongPressTimer();
                _longPressActive = false;
            }

            if (!_touchHitSpectrum) return;

            // IMPORTANT: Setting the OxyInputEventArgs.Handled property to true in the TouchDelta event 
            // will invalidate the original trajectory and cause OxyPlot to create a new trajectory 
            // starting from the current touch position and ending at the current point:
            e.Handled = true;
            HandleScreenPosition(e.Position);
        }

        /// <summary>
        /// A pending long press opens the menu at the release point. The tap is then checked for a
        /// double tap against the last recorded tap. Finally, during playback without mouse
        /// tracking, the release point moves the cursor.
        /// </summary>
        private void PlotModelOnTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            if (_longPressActive)
            {
                ShowContextMenuForTouch(e.Position);
                CancelLongPressTimer();
                _longPressActive = false;
            }

            DateTime now = DateTime.Now;
            // First tap at time 0 at (50,200) and second at 300 ms at (60,210): 300 is under 400
            // ms and the distance of about 14 is under 30 pixels, so this counts as a double tap.
            double timeSinceLastTap = (now - _lastTouchTapTime).TotalMilliseconds;
            double distanceSinceLastTap = _lastTouchTapPosition.DistanceTo(e.Position);

            if (timeSinceLastTap < DoubleTapMaxDelayMs
                && distanceSinceLastTap < DoubleTapMaxDistance
                && !_longPressActive)
            {
                // Double-Tap-Flag zurücksetzen, damit der zweite Tap nicht als erster gilt
                _lastTouchTapTime = DateTime.MinValue;
                _lastTouchTapPosition = ScreenPoint.Undefined;

                if (PlotModel.IsYAxisHit(e.Position))
                {
                    var autoScaleEnabled = PlotModel.AutoscaleEnabled;

                    // Which y axis is meant depends on the side of the plot that was tapped.
                    var yAxis = PlotModel.GetYAxis(e.Position, PlotModel.IsLeftSideOfPlot(e.Position));
                    PlotModel.AutoscaleEnabled = true;
                    PlotModel.AutoScaleAxis(yAxis, UseEngineeringUnit, false);
                    PlotModel.InvalidatePlot(true);

                    // Only a change from manual scaling to autoscaling is saved and marks the
                    // project dirty. An axis that was already autoscaled leaves the project
                    // unchanged.
                    if (!autoScaleEnabled)
                    {
                        _saveAndLoad.SetSpectrumToAustoScale(ProjectService.CurrentProject);
                        ProjectService.CurrentProject.IsDirty = true;
                    }

                    _touchInProgress = false;
                    _touchHitSpectrum = false;
                    return;
                }
            }
            else
            {
                // Ersten Tap aufzeichnen
                _lastTouchTapTime = now;
                _lastTouchTapPosition = e.Position;
            }

            if (PlotService.IsPlaying && !_trackMouse)
                HandleScreenPosition(e.Position);

            _touchInProgress = false;
            _touchHitSpectrum = false;
        }

        /// <summary>
        /// Can be called any number of times. Unsubscribing stops further handler calls, and
        /// setting the field to null makes any callback already queued fail its reference check.
        /// </summary>
        private void CancelLongPressTimer()
        {
            if (_longPressTimer == null) return;
            _longPressTimer.Elapsed -= LongPressTimerElapsed;
            _longPressTimer.Dispose();
            _longPressTimer = null;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so all state is touched inside
        /// InvokeOnMainThread.
        /// </summary>
        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                // The fired timer is disposed. The long press counts only if the finger is still
                // down.
                CancelLongPressTimer();
                if (!_touchInProgress) return;

                _longPressActive = true;
            });
        }

        /// <summary>
        /// No menu is shown during playback. The menu is the plot view's own ContextMenu, placed
        /// relative to the view at the touch position.
        /// </summary>
        private void ShowContextMenuForTouch(ScreenPoint position)
        {

            if (PlotService.IsPlaying)
                return;

            InvokeOnMainThread(() =>
            {
                if (PlotModel.PlotView is not System.Windows.UIElement element) return;

                // The menu is stored so that the next touch start can close it.
                _contextMenu = (element as System.Windows.FrameworkElement)?.ContextMenu;
                if (_contextMenu == null) return;
                _contextMenu.PlacementTarget = element;
                _contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
                _contextMenu.HorizontalOffset = position.X;
                _contextMenu.VerticalOffset = position.Y;
                _contextMenu.IsOpen = true;
            });
        }

        /// <summary>
        /// Presses on the y axis are left to double-tap handling. Presses during a touch are
        /// ignored, since the touch handlers drive the cursor then.
        /// </summary>
        private void PlotModelMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            if (PlotModel.IsYAxisHit(e.Position) || _touchInProgress)
                return;
            HandleScreenPosition(e.Position);
            _trackMouse = true;
        }

        private void PlotModelMouseMove(object sender, OxyMouseEventArgs e)
        {
            if (!_trackMouse || _touchInProgress)
                return;
            HandleScreenPosition(e.Position);
        }

        /// <summary>
        /// Tracking always ends on release. The cursor moves to the release point when playback is
        /// running without tracking, or while a touch is in progress.
        /// </summary>
        private void PlotModelMouseUp(object sender, OxyMouseEventArgs e)
        {
            if ((PlotService.IsPlaying && !_trackMouse) || _touchInProgress)
                HandleScreenPosition(e.Position);

            _trackMouse = false;
        }

        /// <summary>
        /// Rebuilds both series from scratch inside one update batch. It empties slots, sets the
        /// tone band range, aligns the two band grids, converts vibration values to engineering
        /// units, then refreshes labels and tone markings.
        /// </summary>
        public void UpdateSpectrums(System.Drawing.Color markerColor, Dictionary<int, (double yMaxMarker, double yMinMarker)> tones = null)
        {
            // The tone handler locks the same PlotModel. Monitor locks can be re-entered by the
            // thread that holds them, so the nested call below works.
            lock (PlotModel)
            {

                UpdateEngineeringUnit();

                PlotModel.BeginUpdates();

                // All series are removed first, so a slot left null or empty ends up with no
                // series at all.
                PlotModel.RemoveAllSeries();

                PlotModel.Tones = tones;

                for (var i = 0; i < 2; i++)
                {
                    var spectrum = Spectrums[i];
                    if (spectrum == null || spectrum.Values.Length == 0)
                        continue;

                    ((BKSpectrumPlotModelOffice)PlotModel).FirstBand =
                        spectrum.AxisDescriptor.Delta != 3 ? -1 : tones != null && _programSettings.ToneAssessmentStandard == ToneAssesmentStandards.K54_1 ?
                        spectrum.AxisDescriptor.FirstValue : -1;
                    ((BKSpectrumPlotModelOffice)PlotModel).NoOfBands = spectrum.AxisDescriptor.Delta != 3 ? -1 : tones != null
                        && _programSettings.ToneAssessmentStandard == ToneAssesmentStandards.K54_1
                        ? spectrum.AxisDescriptor.NoOfBands : -1;

                    var seriesId = SeriesIDs[i];

                    // prüft für jede PBSeriesID, ob Series, Values und ggfs. displayValues da ist...
                    if (!PlotModel.SeriesExists(seriesId, i == 0 ? typeof(BKColumnSeries) : typeof(ScatterSeries)))
                        PlotModel.AddSeries(seriesId, i == 0 ? typeof(BKColumnSeries) : typeof(ScatterSeries), spectrum.AxisDescriptor.Delta,
                            spectrum.IsVibration && UseEngineeringUnit);

                    // Vibration spectra get no broadband display values. Other spectra show each
                    // broadband value with its weighting name.
                    var displayValues = spectrum.IsVibration ? new List<(double, string)>().ToArray()
                        : spectrum.BBParameters.Select(bb => ((double)bb.Value, bb.Weighting.ToString())).ToArray();

                    // (i + 1) % 2 selects the other slot, 0 to 1 and 1 to 0, so each spectrum is
                    // aligned against its partner's axis descriptor.
                    var numbers = AdjustBandsToAxisDescriptors(spectrum, Spectrums[(i + 1) % 2]?.AxisDescriptor);
                    if (spectrum.IsVibration && UseEngineeringUnit)
                    {
                        numbers = numbers.Select(v => v.ToEngineeringUnit()).ToArray();
                        displayValues = displayValues.Select(bb => (bb.Item1.ToEngineeringUnit(), bb.Item2)).ToArray();
                    }

                    PlotModel.AddSpectrumValues(seriesId,
                        i == 0 ? typeof(BKColumnSeries) : typeof(ScatterSeries),
                        numbers,
                        displayValues,
                        false, markerColor, spectrum.AxisDescriptor.Delta, spectrum.IsVibration && UseEngineeringUnit);
                }

                // FillLabels basiert auf dem FirstValue ionklusive Verscrollen

                FillLabels(Spectrums.Select(s => s?.AxisDescriptor).ToArray(), lowerF: 0);

                // Old markings are found by their "toneMarkings" tag and removed before the tone
                // handler draws the current ones.
                var annotationsToRemove = PlotModel.Annotations.Where(a => a.Tag is string && ((string)a.Tag).Equals("toneMarkings"))
                    .ToList();
                foreach (var annotation in annotationsToRemove)
                {
                    PlotModel.Annotations.Remove(annotation);
                }
                // Called directly, inside this lock and update batch, with the plot service as
                // sender.
                PlotService_SelectedToneChanged(PlotService, EventArgs.Empty);

                PlotModel.EndUpdates(true);

            }

        }

        /// <summary>
        /// Tones maps a band index of slot 0 to a pair of margins, where double.MinValue means that
        /// margin is absent. For the selected tone it draws a bold label halfway down each margin
        /// and two horizontal lines, one at the band level and one at the level minus the margin.
        /// </summary>
        private void PlotService_SelectedToneChanged(object sender, EventArgs e)
        {
            lock (PlotModel)
            {
                PlotModel.BeginUpdates();

                // Clear uld tone markings
                var annotationsToRemove = PlotModel.Annotations
                    .Where(a => a.Tag is string && ((string)a.Tag).Equals("toneMarkings"))
                    .ToList();
                foreach (var annotation in annotationsToRemove)
                {
                    PlotModel.Annotations.Remove(annotation);
                }

                if (PlotModel?.Tones != null &&
                    PlotModel.Tones.Any(t => t.Key == PlotService.SelectedTone) &&
                    Spectrums[0]?.Values != null)
                {
                    // Under the Info11204_25 standard, labels sit 3 bands away instead of 2 and
                    // the lines reach one band further.
                    var useL5Std = _programSettings.ToneAssessmentStandard == ToneAssesmentStandards.Info11204_25;
                    var selectedTone = PlotModel.Tones.First(t => t.Key == PlotService.SelectedTone);
                    var marginMaximum = selectedTone.Value.Item1 != double.MinValue;
                    var marginMinimum = selectedTone.Value.Item2 != double.MinValue;

                    // The tone key must index into slot 0's values. Otherwise nothing is drawn.
                    if (selectedTone.Key < Spectrums[0].Values.Count())
                    {
                        var engineering = UseEngineeringUnit && Spectrums[0].IsVibration;
                        if (marginMaximum)
                        {
                            // Engineering units use ConvertToString plus the vibration unit.
                            // Otherwise one decimal and " dB" are used, so 6.24 reads "6.2 dB".
                            var maxText = engineering ? selectedTone.Value.Item1.ConvertToString("0.#", true, true, true) + " " + UnitHelper.UnitVibration : $"{selectedTone.Value.Item1:f1} dB";

                            // Maximum marking text
                            PlotModel.Annotations.Add(new TextAnnotation()
                            {
                                TextPosition = new DataPoint(Math.Max(selectedTone.Key - (useL5Std ? 3 : 2), 2),
                                    ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering) - selectedTone.Value.Item1 / 2),
                                XAxisKey = "BandsAxis",
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Text = maxText,
                                TextHorizontalAlignment = HorizontalAlignment.Right,
                                TextVerticalAlignment = VerticalAlignment.Middle,
                                Background = OxyColor.FromAColor(225, OxyColors.White),
                                StrokeThickness = 0,
                                FontWeight = 700
                            });
                        }
                        if (marginMinimum)
                        {
                            var minText = engineering ? selectedTone.Value.Item2.ConvertToString("0.#", true, true, true) + " " + UnitHelper.UnitVibration : $"{selectedTone.Value.Item2:f1} dB";
                            // The minimum label is mirrored to the right of the band, but x stops
                            // at the value count minus 3 so it stays inside the bands.
                            PlotModel.Annotations.Add(new TextAnnotation()
                            {
                                TextPosition = new DataPoint(Math.Min(
                                    selectedTone.Key + (useL5Std ? 3 : 2), Spectrums[0].Values.Count() - 3),
                                    ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering) - selectedTone.Value.Item2 / 2),
                                XAxisKey = "BandsAxis",
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Text = minText,
                                TextHorizontalAlignment = HorizontalAlignment.Left,
                                TextVerticalAlignment = VerticalAlignment.Middle,
                                Background = OxyColor.FromAColor(225, OxyColors.White),
                                StrokeThickness = 0,
                                FontWeight = 700
                            });
                        }

                        if (marginMaximum)
                        {
                            // Both maximum lines span from 1.5 bands left of the tone to half a
                            // band right of it. Under Info11204_25 the lower line instead runs
                            // from 2.5 to 0.5 bands left.
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Y = ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering),
                                XAxisKey = "BandsAxis",
                                MinimumX = selectedTone.Key - (useL5Std ? 2.5 : 1.5),
                                MaximumX = selectedTone.Key + 0.5,
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Type = LineAnnotationType.Horizontal,
                                LineStyle = LineStyle.Solid,
                                StrokeThickness = 2,
                                Color = OxyColors.Black
                            });
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Y = ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering) - selectedTone.Value.Item1,
                                XAxisKey = "BandsAxis",
                                MinimumX = selectedTone.Key - (useL5Std ? 2.5 : 1.5),
                                MaximumX = selectedTone.Key + (useL5Std ? -.5 : 0.5),
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Type = LineAnnotationType.Horizontal,
                                LineStyle = LineStyle.Solid,
                                StrokeThickness = 2,
                                Color = OxyColors.Black
                            });


                        }
                        if (marginMinimum)
                        {
                            // The upper minimum line runs from half a band left to 1.5 bands
                            // right. Under Info11204_25 the lower line starts half a band right of
                            // the tone and reaches 2.5 bands right.
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Y = ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering),
                                XAxisKey = "BandsAxis",
                                MinimumX = selectedTone.Key - .5,
                                MaximumX = selectedTone.Key + (useL5Std ? 2.5 : 1.5),
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Type = LineAnnotationType.Horizontal,
                                LineStyle = LineStyle.Solid,
                                StrokeThickness = 2,
                                Color = OxyColors.Black
                            });
                            PlotModel.Annotations.Add(new LineAnnotation
                            {
                                Y = ToEngineeringIfNeeded(Spectrums[0].Values[selectedTone.Key], engineering) - selectedTone.Value.Item2,
                                XAxisKey = "BandsAxis",
                                MinimumX = selectedTone.Key - (useL5Std ? -.5 : .5),
                                MaximumX = selectedTone.Key + (useL5Std ? 2.5 : 1.5),
                                Tag = "toneMarkings",
                                YAxisKey = GetYAxisKey(engineering),
                                Type = LineAnnotationType.Horizontal,
                                LineStyle = LineStyle.Solid,
                                StrokeThickness = 2,
                                Color = OxyColors.Black
                            });
                        }
                    }
                }
                else if (PlotModel?.Tones == null && Spectrums[1] == null ||
                          PlotModel?.Tones == null && Spectrums[0] == null)
                {
                    UpdateCursorValue();
                }
                PlotModel.EndUpdates(true);
            }
        }

        /// <summary>
        /// Returns the spectrum's values as doubles, padded at the front with NaN when the partner
        /// spectrum starts at a lower band. This puts both series on a shared band grid. A null
        /// partner returns the values unchanged.
        /// </summary>
        private double[] AdjustBandsToAxisDescriptors(CPBSpectrum spectrum, AxisDescriptor otherAxisDescriptor)
        {
            var numbers = spectrum.Values.Select(v => (double)v).ToArray();

            if (otherAxisDescriptor == null)
                return numbers;

            var otherFirstBandInt = otherAxisDescriptor.FrequencyAsInt(otherAxisDescriptor.FirstValue);
            var thisFirstBandInt = spectrum.AxisDescriptor.FrequencyAsInt(spectrum.AxisDescriptor.FirstValue);

            // The spectrum whose first band has the lower or equal integer frequency is the
            // master. On a tie this spectrum is the master and gets no padding.
            var masterAxis = thisFirstBandInt <= otherFirstBandInt ? spectrum.AxisDescriptor : otherAxisDescriptor;

            if (masterAxis != spectrum.AxisDescriptor)
            {
                var otherFirstBand = otherAxisDescriptor.FrequencyFrom(otherAxisDescriptor.FirstValue);
                // Finds where the partner's first frequency falls on this spectrum's axis. If it
                // is not found (int.MinValue), the partner's next band is tried.
                var thisIndex = spectrum.AxisDescriptor.IndexFromFrequency(otherFirstBand);

                if (thisIndex == int.MinValue)
                {
                    otherFirstBand = otherAxisDescriptor.FrequencyFrom(otherAxisDescriptor.FirstValue + 1);
                    thisIndex = spectrum.AxisDescriptor.IndexFromFrequency(otherFirstBand);
                }

                // With a Delta 1 master and a Delta 3 spectrum, the found index moves down by one
                // before the padding is counted.
                if (masterAxis.Delta == 1 && spectrum.AxisDescriptor.Delta == 3)
                    thisIndex--;

                // The pad length is this spectrum's first value minus the found index: a first
                // value of 20 and an index of 17 prepend three NaN entries.
                var preceedingNanArray = new double[spectrum.AxisDescriptor.FirstValue - thisIndex];
                ArrayBuilder.Fill(preceedingNanArray, double.NaN);

                numbers = preceedingNanArray.Concat(numbers).ToArray();
            }

            // A Delta 1 spectrum paired with a Delta 3 partner goes through TripledValues.
            if (spectrum.AxisDescriptor.Delta == 1 && otherAxisDescriptor.Delta == 3)
                numbers = TripledValues(numbers, 0);

            return numbers;
        }

        /// <summary>
        /// The empty override means measurement value events change nothing in this view model.
        /// </summary>
        protected override void MeasurementService_OnMeasurementValue(object sender, MeasurementValueEventArgs e)
        {
        }

        /// <summary>
        /// Mouse double-clicks on a y axis autoscale that axis, as a touch double tap does. Any
        /// other double click is ignored.
        /// </summary>
        protected override void DoubleTap(object eventArgs)
        {
            if (eventArgs is OxyMouseDownEventArgs mouseData && PlotModel.IsYAxisHit(mouseData.Position))
            {
                var autoScaleEnabled = PlotModel.AutoscaleEnabled;
                var yAxis = PlotModel.GetYAxis(mouseData.Position, PlotModel.IsLeftSideOfPlot(mouseData.Position));
                PlotModel.AutoscaleEnabled = true;
                PlotModel.AutoScaleAxis(yAxis, UseEngineeringUnit, false);
                PlotModel.InvalidatePlot(true);

                if (autoScaleEnabled)
                    return;

                _saveAndLoad.SetSpectrumToAustoScale(ProjectService.CurrentProject);
                ProjectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Leaving the axis hides the indicators unless one of the editor fields still has focus.
        /// </summary>
        protected void DBAxisLeave(object sender, OxyMouseEventArgs e)
        {
            _isAboveDBAxis = false;
            if (!IsDBMaxFocused && !IsDBMinFocused)
                PlotModel.HideDBMinMax();
        }

        /// <summary>
        /// Only a DBAxis or LogarithmicAxis sender shows indicators. Any other sender only hides
        /// them. Open editor labels are closed first.
        /// </summary>
        protected void DBAxisEntered(object sender, OxyMouseEventArgs e)
        {
            var dbaxis = (Axis)(sender as DBAxis) ?? sender as LogarithmicAxis;
            PlotModel.HideDBMinMax();
            if (dbaxis != null)
            {
                if (IsDBMinLabelVisible || IsDBMaxLabelVisible)
                {
                    IsDBMinLabelVisible = false;
                    IsDBMaxLabelVisible = false;
                }
                PlotModel.ShowDBMinMax(dbaxis);
                _isAboveDBAxis = true;
            }
        }

        /// <summary>
        /// The axis is chosen in the same order as SetDbMaxYValue. Autoscaling is switched off and
        /// the editor closed before the texts are parsed, each together with that axis' current
        /// limit. The range is applied and then saved to the project.
        /// </summary>
        private void ManualScaleConfirmed()
        {
            Axis y = PlotModel.VibrationAxis.IsAxisVisible && PlotModel.VibrationAxis.DBLabelsShown
                ? PlotModel.VibrationAxis : 
                PlotModel.LogarithmicYAxis.IsAxisVisible 
                && PlotModel.LogarithmicYAxis.LogLabelsShown
                ? (Axis)PlotModel.LogarithmicYAxis : PlotModel.DBAxis;

            PlotModel.AutoscaleEnabled = false;
            // Clearing focus here can hide the indicators. Those still over the axis are refreshed
            // after the new range is set.
            IsDBMaxFocused = false;
            IsDBMinFocused = false;
            IsDBMaxLabelVisible = false;
            IsDBMinLabelVisible = false;

            var dbMin = Conversion.ConvertToDouble(DBMin, PlotModel.GetDBMin(y));
            var dbMax = Conversion.ConvertToDouble(DBMax, PlotModel.GetDBMax(y));
            PlotModel.SetYRange(y, dbMin, dbMax);
            if (!_isAboveDBAxis)
                PlotModel.HideDBMinMax();
            else
                PlotModel.UpdateDBMinMax(y);
            // The range is applied to the plot before it is saved, and the project is marked
            // dirty.
            _saveAndLoad?.SetSpectrumToManualScale(ProjectService.CurrentProject, dbMin, dbMax);
            if(ProjectService != null)
                ProjectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Closes the editor without touching the axis range. The indicators stay only while the
        /// pointer is over the axis.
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
        /// Playback is not started here. A "PlayAudio" command message is published for messenger
        /// subscribers.
        /// </summary>
        private void PlayAudio() =>
           _messenger.Publish(new CommandMessage(this, null, "PlayAudio", null));


        /// <summary>
        /// After an autoscale, the indicators are refreshed only while the pointer is over the
        /// axis, for either a DBAxis or a log y axis.
        /// </summary>
        protected void AutoScaledDBAxis(object sender, EventArgs e)
        {
            if (!_isAboveDBAxis)
                return;
            if (sender is DBAxis dbaxis)
            {
                ((BKPlotModel)PlotModel).UpdateDBMinMax(dbaxis);
            }
            else if (sender is BKLogarithmicYAxis logaxis)
            {
                ((BKPlotModel)PlotModel).UpdateDBMinMax(logaxis);
            }
        }

        /// <summary>
        /// Rebuilds the value labels for the selected band or category. It runs the column cursor
        /// for slot 0, the scatter cursor for slot 1, and a band or weighting label at the bottom,
        /// then spreads overlapping labels. Any exception is swallowed, and the finally block
        /// always closes the update batch.
        /// </summary>
        public void UpdateCursorValue()
        {
            PlotModel.BeginUpdates();
            try
            {
                // This early return still reaches the EndUpdates call in the finally block.
                if (PlotModel.Series.Count == 0)
                    return;

                // GetSeries may return null. The null checks below then skip both slot branches.
                var series = PlotModel.GetSeries(x => x is BKColumnSeries || x is ScatterSeries)?
                    .ToList();
                var columnCursorUpdated = false;
                var scatterCursorUpdated = false;


                for (var i = 0; i < 2; i++)
                {
                    var isVibration = Spectrums[i]?.IsVibration ?? false;

                    if (series != null && series.Count != 0 && i == 0 && Spectrums[i] != null)
                    {
                        // In band mode (Category -1) the series on BandsAxis is used. Otherwise
                        // the series on BbAxis is used.
                        var serieWithCategory = series.FirstOrDefault(c => c is BKColumnSeries a && (
                            PlotModel.Category == -1 ? a.XAxis == PlotModel.BandsAxis : a.XAxis == PlotModel.BbAxis)) as BKColumnSeries;
                        // distinguishes between the four scenarios - octaves, octaves with combined quantity, 
                        // thirdoctaves und thirdoctaves with combined quantity
                        if (serieWithCategory != null)
                        {
                            var isL = Spectrums[i].AxisDescriptor.Delta == 1;

                            // In band mode the slot is skipped when no item carries the current
                            // category index or when the selection lies beyond the item count. In
                            // broadband mode it is skipped when no item has the category.
                            if (PlotModel.Category < 0 && !serieWithCategory.Items.Any(c => c.CategoryIndex == PlotModel.Category) ||
                        (PlotModel.Category < 0 && PlotModel.SelectedIndex >= serieWithCategory.Items.Count))
                                continue;

                            if (PlotModel.Category >= 0 && !serieWithCategory.Items.Any(c => c.CategoryIndex == PlotModel.Category))
                                continue;

                            var annotation = EnsureCursorValueAnnotation(serieWithCategory);
                            // Band mode reads the item at SelectedIndex. Broadband mode reads the
                            // first item whose CategoryIndex matches.
                            var yValue = PlotModel.Category == -1
                                ? serieWithCategory.Items[PlotModel.SelectedIndex].Value
                                : serieWithCategory.Items.FirstOrDefault(c => c.CategoryIndex == PlotModel.Category).Value;

                            AddValuesToCursorAnnotation(ref annotation, i, yValue);

                            // if cursor bends are not visible, cursor band must be added seperatly
                            if (!_cursorValueAnnotation.Any(c => ((string)c.Tag).Equals(_columnCursorId)) && annotation.Tag != null)
                                _cursorValueAnnotation.Add(annotation);

                            annotation.UpdateText(isVibration);
                            columnCursorUpdated = true;
                        }
                    }
                    else if (series != null && series.Count != 0 && i == 1 && Spectrums[i] != null)
                    {
                        var serieWithCategory = series.FirstOrDefault(c => c is ScatterSeries a &&
                        (PlotModel.Category == -1 ? a.XAxis == PlotModel.BandsAxis : a.XAxis == PlotModel.BbAxis)) as ScatterSeries;

                        if (serieWithCategory != null)
                        {
                            // In band mode the slot is skipped when no point's X equals the
                            // category or the selection lies past the largest X.
                            if (PlotModel.Category < 0 && !serieWithCategory.ActualPoints.Any(c => c.X == PlotModel.Category) ||
                                       (serieWithCategory.ActualPoints.Count != 0 && PlotModel.SelectedIndex > serieWithCategory.ActualPoints.Max(x => x.X)))
                                continue;

                            var annotation = EnsureCursorValueAnnotation(serieWithCategory);
                            // Band mode indexes ActualPoints by position, not by X value.
                            var yValue = PlotModel.Category == -1
                                ? serieWithCategory.ActualPoints[PlotModel.SelectedIndex].Y
                                : serieWithCategory.ActualPoints.FirstOrDefault(c => c.X == PlotModel.Category).Y;

                            AddValuesToCursorAnnotation(ref annotation, i, yValue);

                            if (!_cursorValueAnnotation.Any(c => ((string)c.Tag).Equals(_scatterCursorId)) && annotation.Tag != null)
                                _cursorValueAnnotation.Add(annotation);

                            annotation.UpdateText(isVibration);
                            scatterCursorUpdated = true;
                        }
                    }
                }

                // A cursor whose slot was not refreshed in this pass is removed from the plot and
                // the list, for example after switching axes, so a stale value does not stay on
                // screen.
                if (!columnCursorUpdated)
                {
                    // not so fast if there is no cursor event before, for example when we switch between axis
                    var cursors = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                        .Where(a => a?.Tag is string && ((string)a.Tag).Equals(_columnCursorId)).ToList();
                    foreach (var cursor in cursors)
                    {
                        PlotModel.Annotations.Remove(cursor);
                        _cursorValueAnnotation.Remove(cursor);
                    }

                }

                if (!scatterCursorUpdated)
                {
                    // not so fast if there is no cursor event before, for example when we switch between axis
                    var cursors = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                        .Where(a => a?.Tag is string && ((string)a.Tag).Equals(_scatterCursorId)).ToList();
                    foreach (var cursor in cursors)
                    {
                        PlotModel.Annotations.Remove(cursor);
                        _cursorValueAnnotation.Remove(cursor);
                    }
                }
                // Picks the first and last slot that have broadband values. If only one has them,
                // both entries are the same spectrum, and an empty CPBSpectrum stands in when
                // neither has any.
                var firstSpectrum = Spectrums.FirstOrDefault(s => s?.BBParameters?.Count > 0) ?? new CPBSpectrum();
                var lastSpectrum = Spectrums.LastOrDefault(s => s?.BBParameters?.Count > 0) ?? new CPBSpectrum();

                _weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(
                    new List<BroadbandValue>[] { firstSpectrum?.BBParameters, lastSpectrum.BBParameters });


                // The bottom label appears in band mode only when both slots are null and the
                // frequency list reaches the selection. In broadband mode it appears when the
                // weightings reach the selection.
                if (Spectrums.FirstOrDefault() == null && Spectrums.LastOrDefault() == null &&
                        PlotModel.Category == -1 && _frequencyList != null && _frequencyList.Count() > PlotModel.SelectedIndex ||
                        PlotModel.Category >= 0 && _weightings != null && _weightings.Count() > PlotModel.SelectedIndex)
                {
                    var annotation = EnsureCursorValueAnnotation(null, true);
                    annotation.IsFrequency = true;
                    // If the key for the current unit has no axis, DBAxis is used.
                    PlotModel.TryGetAxis(GetYAxisKey(UseEngineeringUnit), out Axis axis);
                    axis = axis ?? PlotModel.DBAxis;
                    annotation.XAxisKey = PlotModel.Category == -1 ? PlotModel.BandsAxis.Key : PlotModel.BbAxis.Key;
                    annotation.YAxisKey = axis.Key;
                    annotation.Title = PlotModel.Category == -1 && _frequencyList != null ? _frequencyList[PlotModel.SelectedIndex] :
                        _weightings?[PlotModel.SelectedIndex].Weighting.ToString();
                    // The label sits at the axis minimum at the selected x, offset by 20 pixels in
                    // screen y.
                    annotation.GraphPosition = new DataPoint(PlotModel.SelectedIndex, PlotModel.GetDBMin(axis));
                    annotation.TextPosition = new DataPoint(PlotModel.SelectedIndex, PlotModel.GetDBMin(axis));
                    annotation.Offset = new OxyPlot.ScreenVector(0, 20);
                    if (!_cursorValueAnnotation.Any(c => ((string)c.Tag).Equals(_bandCursorId)) && annotation.Tag != null)
                        _cursorValueAnnotation.Add(annotation);
                    annotation.UpdateText(false);
                }
                else
                {
                    // not so fast if there is no cursor event before, for example when we switch between axis
                    var cursors = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                        .Where(a => a.Tag is string && ((string)a.Tag).Equals(_bandCursorId)).ToList();
                    foreach (var cursor in cursors)
                    {
                        PlotModel.Annotations.Remove(cursor);
                        _cursorValueAnnotation.Remove(cursor);
                    }
                }

                // Only column and scatter cursors are spread apart. The bottom band label keeps
                // its place.
                FixOverlappingCursorTexts(PlotModel.Annotations.OfType<CursorValueAnnotation>()
                  .Where(a => a.Tag is string && !((string)a.Tag).Equals(_bandCursorId)).ToList());
            }
            catch
            {
                //ignore
            }
            finally
            {
                PlotModel.EndUpdates(true);
            }
        }

        /// <summary>
        /// Binds the annotation to the bands or broadband axis for the current mode and places it
        /// at the value. The title is the broadband parameter name when the category exists for
        /// that spectrum, and the spectrum's LocalName otherwise.
        /// </summary>
        private void AddValuesToCursorAnnotation(ref CursorValueAnnotation cursorValueAnnotation, int i, double Yvalue)
        {
            cursorValueAnnotation.XAxisKey = PlotModel.Category == -1 ? PlotModel.BandsAxis.Key : PlotModel.BbAxis.Key;
            cursorValueAnnotation.YValue = Yvalue;
            cursorValueAnnotation.Title = PlotModel.Category != -1 && Spectrums[i].BBParameters.Count > PlotModel.Category ?
                Spectrums[i].BBParameters[PlotModel.Category]?.ParameterName : Spectrums[i].LocalName;
            cursorValueAnnotation.GraphPosition = new DataPoint(PlotModel.SelectedIndex, Yvalue);
            cursorValueAnnotation.TextPosition = new DataPoint(PlotModel.SelectedIndex, Yvalue);
            // The text lifts less in smaller plots: with a plot area 130 pixels high the offset is
            // (20, -10), and at 120 or less it is (20, 0).
            if (PlotModel.PlotArea.Height > 145)
                cursorValueAnnotation.Offset = new ScreenVector(20, -20);
            else if (PlotModel.PlotArea.Height > 120)
                cursorValueAnnotation.Offset = new ScreenVector(20, -10);
            else
                cursorValueAnnotation.Offset = new ScreenVector(20, 0);
        }

        /// <summary>
        /// Returns the existing annotation for the series kind, found by tag, or creates, adds and
        /// binds a new one. When no branch matches, the pre-built instance is returned without
        /// being added to the plot, which is why callers test its Tag.
        /// </summary>
        private CursorValueAnnotation EnsureCursorValueAnnotation(object Serie, bool IsDbOrWeighting = false)
        {
            var cursorValueAnnotation = new CursorValueAnnotation();
            string id = "";
            string yAxis = "";
            if (Serie is BKColumnSeries serie && serie.YAxis.Key != null)
            {
                cursorValueAnnotation = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                    .FirstOrDefault(a => a.Tag is string && ((string)a.Tag).Equals(_columnCursorId));
                id = _columnCursorId;
                yAxis = serie.YAxis.Key;
            }
            else if (Serie is ScatterSeries serie2 && serie2?.YAxis?.Key != null)
            {
                cursorValueAnnotation = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                    .FirstOrDefault(a => a.Tag is string && ((string)a.Tag).Equals(_scatterCursorId));

                id = _scatterCursorId;
                yAxis = serie2.YAxis.Key;
            }
            else if (IsDbOrWeighting)
            {
                cursorValueAnnotation = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                    .FirstOrDefault(a => a.Tag is string && ((string)a.Tag).Equals(_bandCursorId));
                id = _bandCursorId;
                // The band label always uses the "dBAxis" key.
                yAxis = "dBAxis";
            }

            if (cursorValueAnnotation == null)
            {
                cursorValueAnnotation = new CursorValueAnnotation()
                {
                    YAxisKey = yAxis,
                    TextColor = OxyColors.Black,
                    TextVerticalAlignment = VerticalAlignment.Middle,
                    TextHorizontalAlignment = IsDbOrWeighting ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                    Tag = id,
                    Background = OxyColors.LightGray,
                    Stroke = OxyColors.LightGray
                };
                PlotModel.Annotations.Add(cursorValueAnnotation);
                // EnsureAxes runs after the annotation is added, so its axis keys resolve against
                // this plot.
                cursorValueAnnotation.EnsureAxes();
            }
            // The key is reassigned on every call, so a reused annotation follows the series'
            // current y axis.
            cursorValueAnnotation.YAxisKey = yAxis;
            return cursorValueAnnotation;
        }

        /// <summary>
        /// Sorts the cursors by screen y, largest first, and pads every label to the width of the
        /// widest. Labels that share a text are then removed from the plot and the list after the
        /// vertical spacing pass.
        /// </summary>
        private void FixOverlappingCursorTexts(List<CursorValueAnnotation> cursors)
        {
            if (cursors == null || cursors.Count == 0)
            {
                return;
            }
            var unsortedCursorList = cursors.OrderBy(a =>
            {
                return a.YAxis.Transform(a.TextPosition.Y);
            }).Reverse().ToList();

            // get max text width for each side
            double SpaceNeeded = 0;
            // Each text is measured with an unconstrained WPF Label. The widest desired width is
            // the target for every label.
            foreach (CursorValueAnnotation cursor in unsortedCursorList)
            {
                var measuringLabel = new System.Windows.Controls.Label() { Content = cursor.Text };
                measuringLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                SpaceNeeded = Math.Max(SpaceNeeded, measuringLabel.DesiredSize.Width);
            }
            foreach (CursorValueAnnotation cursor in unsortedCursorList)
            {
                var measuringLabel = new System.Windows.Controls.Label() { Content = cursor.Text };
                measuringLabel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // With widths of 80 and 60, the shorter label gets 20 extra pixels. LPadding adds
                // them on the right, RPadding on the left, and LPadding is the one applied.
                double padd = SpaceNeeded - measuringLabel.DesiredSize.Width;

                cursor.RPadding = new OxyThickness(4 + padd, 4, 4, 4);
                cursor.LPadding = new OxyThickness(4, 4, 4 + padd, 4);
                cursor.Padding = cursor.LPadding;
            }

            var projectedCursors = FixOverlappingCursorTextsYDir(unsortedCursorList);

            foreach (var cursor in projectedCursors)
            {
                PlotModel.Annotations.Remove(cursor);
                _cursorValueAnnotation.Remove(cursor);
            }
        }

        /// <summary>
        /// Walks the cursors in sorted order and keeps the screen y of the last placed label in
        /// pixLineLast. Each label's offset is shifted so it does not sit on its neighbour. Later
        /// cursors whose text repeats are returned for removal.
        /// </summary>
        private List<CursorValueAnnotation> FixOverlappingCursorTextsYDir(List<CursorValueAnnotation> cursors)
        {
            List<CursorValueAnnotation> projectedCursors = new List<CursorValueAnnotation>();

            if (cursors.Count == 0)
                return projectedCursors;
            double pixLineLast = double.NegativeInfinity;
            HorizontalAlignment last = HorizontalAlignment.Left;
            var handled = new List<CursorValueAnnotation>();
            foreach (var cursor in cursors)
            {
                // Is there already a Cursor with the same text?
                if (handled.Any(x => x.Text == cursor.Text))
                {
                    projectedCursors.Add(cursor);
                    continue;
                }

                handled.Add(cursor);

                // get maximum y point value
                var maxY = PlotModel.GetDBMax(cursor.YAxis);
                // is the cursor to big for visualisation?
                if (cursor.YValue >= maxY)
                {
                    cursor.TextPosition = new DataPoint(cursor.TextPosition.X, maxY);
                    cursor.GraphPosition = new DataPoint(cursor.TextPosition.X, maxY);
                }

                // calculate y pixel position for current cursor
                var newYDir = cursor.YAxis.Transform(cursor.TextPosition.Y) + cursor.Offset.Y;

                // pixel diff to previous cursor
                var difference = pixLineLast - newYDir;

                // get maximum possible y value
                var nearTop = cursor.YAxisKey == PlotModel.DBAxis.Key && maxY - 2 > 0 ? maxY - 2 : maxY - maxY / 10;
                // get cursors near top
                var neatTopCursors = cursors.Any(c => c.YValue >= nearTop);
                // cursors near top get their own y pixel space
                if (neatTopCursors)
                {
                    // division seperates the cusors from each other
                    if (difference >= 0 && difference <= 75)
                    {
                        pixLineLast = newYDir + 25;
                    }
                    else
                    {
                        pixLineLast = newYDir + 50;
                    }
                }
                else
                {
                    // division seperates the cusors from each other
                    if (difference > 0 && difference < 50)
                    {
                        pixLineLast -= 25;
                    }
                    else
                    {
                        pixLineLast = newYDir;
                    }
                }
                cursor.TextHorizontalAlignment = last;
                cursor.Offset = new ScreenVector(cursor.Offset.X, pixLineLast - newYDir + cursor.Offset.Y);

                // Infinite text positions are replaced with NaN.
                if (double.IsInfinity(cursor.TextPosition.X) || double.IsInfinity(cursor.TextPosition.Y))
                    cursor.TextPosition = new DataPoint(Double.NaN, Double.NaN);

            }
            return projectedCursors;
        }

        /// <summary>
        /// Only DBAxis receives a manual range. When manual scaling is off, autoscaling is simply
        /// switched back on.
        /// </summary>
        private void PlotService_SpectrumScalingSettingsChanged(object sender, ScalingChangedEventArgs e)
        {
            PlotModel.AutoscaleEnabled = !e.ManualScaling;
            if (e.ManualScaling)
                PlotModel.SetYRange(PlotModel.DBAxis, e.DBMin, e.DBMax);
        }

        /// <summary>
        /// The sender is cast to DBTextAnnotation, and the tag decides which editor opens while the
        /// other closes. Both texts are then filled from the axis' current limits in "0.#" format.
        /// </summary>
        protected void DBLabelPressed(object sender, OxyMouseDownEventArgs e)
        {
            var annotation = (DBTextAnnotation)sender;
            if ((string)annotation.Tag == "dBMax")
            {
                IsDBMaxLabelVisible = true;
                IsDBMaxFocused = true;
                IsDBMinLabelVisible = false;
            }
            else if ((string)annotation.Tag == "dBMin")
            {
                IsDBMinLabelVisible = true;
                IsDBMinFocused = true;
                IsDBMaxLabelVisible = false;
            }

            //Initialisation of the following parameters - eventhough the annotations can only be triggered when they are visible,
            //i.e. after the DB Axis was set
            if (sender is DBTextAnnotation dbAnnotation && dbAnnotation.YAxis is DBAxis dbYAxis)
            {
                DBMax = ((BKPlotModel)PlotModel).GetDBMax(dbYAxis).ConvertToString("0.#");
                DBMin = ((BKPlotModel)PlotModel).GetDBMin(dbYAxis).ConvertToString("0.#");
            }
            else if (sender is DBTextAnnotation logAnnotation && logAnnotation.YAxis is LogarithmicAxis logAxis)
            {
                DBMax = ((BKPlotModel)PlotModel).GetDBMax(logAxis).ConvertToString("0.#");
                DBMin = ((BKPlotModel)PlotModel).GetDBMin(logAxis).ConvertToString("0.#");

            }
        }

        /// <summary>
        /// Leaving the plot hides the indicators unless an editor field still has focus.
        /// </summary>
        protected void PlotModel_MouseLeave(object sender, OxyMouseEventArgs e)
        {
            if (IsDBMaxFocused || IsDBMinFocused)
                return;

            PlotModel.HideDBMinMax();
        }

        private void CopyPlotSVG()
        {
            LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
        }

        /// <summary>
        /// Switches to report mode, copies the selection into the plot, takes out the listed
        /// cursors, exports, then puts them back and redraws. The bottom band label is not in the
        /// list and stays in the export.
        /// </summary>
        public string ExportSvgPlotModel(int width, int height)
        {
            PlotModel.IsForReport = true;
            PlotModel.SelectedIndex = SelectedIndex;
            foreach (var cursor in _cursorValueAnnotation)
            {
                PlotModel.Annotations.Remove(cursor);
            }
            var svg = LabeledProfilePlotModel.ExportSvg(PlotModel, width, height);
            foreach (var cursor in _cursorValueAnnotation)
            {
                PlotModel.Annotations.Add(cursor);
            }
            PlotModel.IsForReport = false;
            PlotModel.InvalidatePlot(true);

            return svg;
        }

        /// <summary>
        /// Follows the same remove, export and restore sequence as the SVG export, but returns a
        /// bitmap.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource ExportPlotModel(int width, int height)
        {
            PlotModel.IsForReport = true;
            PlotModel.SelectedIndex = SelectedIndex;
            foreach (var cursor in _cursorValueAnnotation)
            {
                PlotModel.Annotations.Remove(cursor);
            }
            var picture = LabeledProfilePlotModel.ExportBitmap(PlotModel, width, height);
            foreach (var cursor in _cursorValueAnnotation)
            {
                PlotModel.Annotations.Add(cursor);
            }
            PlotModel.IsForReport = false;
            PlotModel.InvalidatePlot(true);

            return picture;
        }

        public override void ViewAppeared()
        {
            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// With a tone active, existing scatter cursors are removed. With a tone active but no
        /// scatter cursor, or with no tone, the cursors are rebuilt whenever something is selected.
        /// </summary>
        public void RequireCursorValueUpdate(bool toneActive)
        {
            if (toneActive &&
                    PlotModel.Annotations.OfType<CursorValueAnnotation>()
                    .Any(a => a?.Tag is string && ((string)a.Tag).Equals(_scatterCursorId)))
            {
                // only tones shall be shown on the screen
                var cursors = PlotModel.Annotations.OfType<CursorValueAnnotation>()
                    .Where(a => a?.Tag is string && ((string)a.Tag).Equals(_scatterCursorId))
                    .ToList();

                foreach (var cursor in cursors)
                {
                    PlotModel.Annotations.Remove(cursor);
                    _cursorValueAnnotation.Remove(cursor);
                }
            }
            else if (PlotModel.SelectedIndex != -1)
                UpdateCursorValue();
        }

        private float ToEngineeringIfNeeded(float value, bool useEngineering)
            => useEngineering ? value.ToEngineeringUnit() : value;

        private double ToEngineeringIfNeeded(double value, bool useEngineering)
            => useEngineering ? value.ToEngineeringUnit() : value;
    
        /// <summary>
        /// Without engineering units this is the DBAxis key. With them, logarithmic scaling maps to
        /// the VibrationAxis key and other scalings to the LogarithmicYAxis key.
        /// </summary>
        private string GetYAxisKey(bool useEngineering)
        {
            return useEngineering ? PlotModel.YAxisScaling == AxisScalings.Logarithmic ? PlotModel.VibrationAxis.Key
                : PlotModel.LogarithmicYAxis.Key : PlotModel.DBAxis.Key;
        }
    }
}
