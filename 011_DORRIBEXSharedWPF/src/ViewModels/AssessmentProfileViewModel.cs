/*
 * Draws an assessment as a time profile: each calculation row becomes a bar as wide as its
 * duration, stacked from LAeq up through tonality, impulsivity and manual corrections, with dashed
 * lines for total LAr and LA90. Rebuild resolves the assessment's calculation IDs through the
 * project service, applies manual overrides, and replaces PlotModel with a new model whenever the
 * assessment, its parts, its settings, the theme or the zoom flag changes. Mouse and touch
 * handlers let the user drag a row's right edge, previewing by moving annotations and committing a
 * Duration override. Double-clicks, long presses and right-clicks drive zoom, Y rescaling and the
 * add/remove context menu.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Input;
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Views;
using DORRIBEX.Shared.Core.Models.Settings;
using ColorHelper = DORRIBEX.Shared.WPF.Helpers.ColorHelper;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class AssessmentProfileViewModel : MvxNotifyPropertyChanged
    {
        /// <summary>
        /// Resolved from the MvvmCross container on first use and then cached, so the lookup only
        /// happens once a label is actually read.
        /// </summary>
        private IMvxTextProvider _textProvider;

        private IMvxTextProvider TextProvider
        {
            get => _textProvider ??= Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        }

        /// <summary>
        /// Looks up a localized string by key with empty namespace and type keys; the three Text
        /// properties, the tooltip labels and the unnamed-calculation fallback all go through here.
        /// </summary>
        private string GetText(string text) => TextProvider.GetText("", "", text);

        public string AddCalculationText
        {
            get => GetText("AddCalculation");
        }

        public string RemoveCalculationText
        {
            get => GetText("RemoveCalculation");
        }

        public string ZoomText
        {
            get => GetText("Zoom");
        }

        /// <summary>
        /// Every axis and annotation built here carries one of these two keys, and the hit tests,
        /// the drag code and the Y rescaling find the axes again by them.
        /// </summary>
        private const string XAxisKey = "TimeAxis";
        private const string YAxisKey = "DbAxis";
        /// <summary>
        /// Default dB range: AutoScaleYAxis falls back to 0–100 when nothing positive is plotted,
        /// and the Y axis is never allowed below 0.
        /// </summary>
        private const double YAxisMin = 0d;
        private const double YAxisMax = 100d;
        /// <summary>
        /// Used to write a dragged duration as an override and, first, to parse one back;
        /// "00:07:30" means 450 seconds. Only whole seconds are written, so a dragged width of
        /// 420.6 s is stored as "00:07:00".
        /// </summary>
        private const string DurationOverrideFormat = @"hh\:mm\:ss";
        /// <summary>
        /// Pixel distance for a mouse pointer to count as on a right edge; IsXAxisHit and
        /// IsYAxisHit reuse it as their margin tolerance. Touches use the wider
        /// TouchRightEdgeHitTolerancePixels instead.
        /// </summary>
        private const double RightEdgeHitTolerancePixels = 6d;
        /// <summary>
        /// No row can be dragged or double-clicked below one second: ApplyDragToPosition,
        /// TryHandleRightEdgeDoubleClick and the drag start all clamp to this.
        /// </summary>
        private const double MinimumDurationSeconds = 1d;
        /// <summary>
        /// Normal and highlighted outline widths; SetRightEdgeHighlight switches a whole row,
        /// rectangles and edge line, between them.
        /// </summary>
        private const double RightEdgeStrokeThickness = 1d;
        private const double RightEdgeHoverStrokeThickness = 2d;
        /// <summary>
        /// A drag only counts as a real move once the preview width changes by more than half a
        /// second between two move events; if that never happens, releasing writes no override.
        /// </summary>
        private const double DragMoveThresholdSeconds = 0.5;

        private readonly IProjectService _projectService;
        private readonly IProgramSettings _programSettings;

        // Reference-period length the current model was built with; a
        // double-click on a right edge stretches that row to fill this period.
        private double _referenceSecondsSnapshot;
        /// <summary>
        /// One entry per drawn row, in plot order, holding that row's rectangles and right-edge
        /// line. Hit tests, highlighting and drag previews read and move these annotation objects
        /// directly; every Rebuild clears and refills the list, so references into an older model
        /// must not be kept.
        /// </summary>
        private readonly List<RectangleGroup> _rectangleGroups = new List<RectangleGroup>();

        private PlotModel _plotModel;
        /// <summary>
        /// Replaced as a whole by Rebuild rather than edited, so views bound to PlotModel get a
        /// property change and draw the new model.
        /// </summary>
        public PlotModel PlotModel
        {
            get => _plotModel;
            private set => SetProperty(ref _plotModel, value);
        }

        private MvxCommand<object> _doubleTapCommand;
        public ICommand DoubleTapCommand
        {
            get
            {
                // Created on first read and reused, so every binding receives the same command
                // instance.
                _doubleTapCommand ??= new MvxCommand<object>(OnDoubleTap);
                return _doubleTapCommand;
            }
        }

        private void OnDoubleTap(object eventArgs)
        {
            // Only OxyPlot mouse-down arguments carry a plot position; any other command parameter
            // is ignored.
            if (!(eventArgs is OxyMouseDownEventArgs mouseArgs)) return;

            HandleDoubleTapAt(mouseArgs.Position);
        }

        /// <summary>
        /// Shared by the mouse double-click command and by touch double taps detected in
        /// OnPlotModelTouchCompleted, so both inputs follow the same precedence.
        /// </summary>
        private void HandleDoubleTapAt(ScreenPoint position)
        {
            var model = _plotModel;
            if (model == null) return;

            // A double-click first ends any drag in progress.  On a right edge
            // it fills the reference period with that row, on the X-axis it
            // toggles zooming to the total assessment duration, and on the
            // Y-axis it rescales the dB range.
            CancelDrag();

            // Edge hits test only the X position, so a double-click in the axis margin directly
            // below a right edge resizes that row instead of toggling zoom.
            if (TryHandleRightEdgeDoubleClick(position)) return;

            var xAxis = model.Axes.FirstOrDefault(a => a.Key == XAxisKey) as LinearAxis;
            if (xAxis != null && IsXAxisHit(xAxis, position))
            {
                // Toggling IsZoomed writes ZoomToDuration on the assessment and rebuilds the whole
                // model with the new X range.
                IsZoomed = !IsZoomed;
                return;
            }

            var yAxis = model.Axes.FirstOrDefault(a => a.Key == YAxisKey) as LinearAxis;
            if (yAxis == null || !IsYAxisHit(yAxis, position)) return;

            // Auto-scale the Y-axis so the highest stacked bar and the
            // horizontal LAr/LA90 lines stay visible.  Y=0 stays anchored.
            AutoScaleYAxis(yAxis);
        }

        // Double-clicking a right edge sets that row's duration so all rows
        // together fill the reference period.
        private bool TryHandleRightEdgeDoubleClick(ScreenPoint position)
        {
            // Example: with a 900 s reference period and two other rows of 300 s and 200 s, the
            // clicked row is set to 900 − 500 = 400 s. If the other rows already exceed the
            // period, say 950 s, the result clamps to one second.
            var hit = FindRightEdgeHit(position);
            if (!hit.HasValue) return false;

            var rowKey = hit.Value.RowKey;
            var groupIndex = _rectangleGroups.FindIndex(g => g.RowKey == rowKey);
            if (groupIndex < 0 || _rectangleGroups[groupIndex].Rectangles.Count == 0) return false;

            // Each other row's width is read from its first rectangle, the LAeq bar, so this sums
            // the widths currently drawn.
            var otherSeconds = 0d;
            for (var i = 0; i < _rectangleGroups.Count; i++)
            {
                if (i == groupIndex) continue;

                var other = _rectangleGroups[i];
                if (other.Rectangles.Count == 0) continue;

                var firstRect = other.Rectangles[0];
                otherSeconds += firstRect.MaximumX - firstRect.MinimumX;
            }

            var durationSeconds = Math.Max(MinimumDurationSeconds, _referenceSecondsSnapshot - otherSeconds);
            // The plot itself is not touched here; the bars change on the next Rebuild, which
            // reads the Duration override back.
            ApplyDragDuration(rowKey, TimeSpan.FromSeconds(durationSeconds));
            return true;
        }

        /// <summary>
        /// Touch gesture state. A touch starts as a possible tap, long press or drag; TouchStarted
        /// sets these fields, TouchDelta promotes or cancels them, and TouchCompleted decides which
        /// gesture happened and clears them through ResetTouchState.
        /// </summary>
        private ScreenPoint _longPressPosition = ScreenPoint.Undefined;
        private ScreenPoint _initialTouchPoint = ScreenPoint.Undefined;
        /// <summary>
        /// One-shot long-press timer; replaced on each touch start and disposed on cancel, so at
        /// most one is pending.
        /// </summary>
        private System.Timers.Timer _longPressTimer;

        private const int LongPressDelayMs = 500;
        private bool _longPressActive;

        /// <summary>
        /// Besides tracking the gesture, this makes the mouse-down handler ignore input while a
        /// finger is down.
        /// </summary>
        private bool _touchInProgress;
        private bool _touchDragging;
        private bool _touchDragCandidate;
        private bool _touchMovedBeyondThreshold;

        /// <summary>
        /// Two taps form a double tap when the second ends within 400 ms and 30 px of the first.
        /// Fingers get a 22 px edge tolerance against 6 px for the mouse.
        /// </summary>
        private const int DoubleTapMaxDelayMs = 400;
        private const double DoubleTapMaxDistance = 30d;
        private const double TouchDragStartThresholdPixels = 3.5;
        private const double LongPressMoveTolerancePixels = 12d;
        private const double TouchRightEdgeHitTolerancePixels = 22d;

        /// <summary>
        /// DateTime.MinValue makes the elapsed time for the first tap huge, so a single tap can
        /// never pass as a double tap.
        /// </summary>
        private DateTime _lastTouchTapTime = DateTime.MinValue;
        private ScreenPoint _lastTouchTapPosition = ScreenPoint.Undefined;

        /// <summary>
        /// Tracks whether this class set the resize cursor, so SetResizeCursor only touches
        /// Mouse.OverrideCursor on a real change.
        /// </summary>
        private bool _resizeCursorActive;
        /// <summary>
        /// Row key whose outline is currently drawn thick, or null; Rebuild resets it because new
        /// annotations start at normal width.
        /// </summary>
        private string _highlightedRowKey;

        // Right-edge drag state.
        private string _dragRowKey;
        /// <summary>
        /// Time of the dragged row's left edge, fixed for the whole drag; every preview width is
        /// measured from it.
        /// </summary>
        private double _dragLeftEdgeSeconds;
        private bool _isDragging;
        private bool _dragMoved;
        /// <summary>
        /// Latest preview width; this is what mouse-up or touch completion writes as the override
        /// when _dragMoved is set.
        /// </summary>
        private TimeSpan _dragLatestDuration;

        // Context-menu capture state.
        private string _rightClickRowKey;
        /// <summary>
        /// Time under the last right-click or long press, in seconds, or NaN when the time axis was
        /// not found.
        /// </summary>
        private double _rightClickXSeconds;

        private MvxCommand<Calculation> _addCalculationCommand;
        private MvxCommand _removeCalculationCommand;

        /// <summary>
        /// The plot starts as an empty model without axes until an assessment is set. Theme changes
        /// rebuild the model so axis, outline and label colours are reread from the theme brushes.
        /// </summary>
        public AssessmentProfileViewModel(IProjectService projectService, IProgramSettings programSettings)
        {
            _projectService = projectService;
            _programSettings = programSettings;
            PlotModel = CreateEmptyModel();

            // Without a settings service there are simply no theme-driven rebuilds.
            if (_programSettings != null)
                _programSettings.ThemeModeChanged += OnThemeModeChanged;

            CopyPlotSVGCommand = new MvxCommand(CopyPlotSVG);
        }

        private void OnThemeModeChanged(object sender, EventArgs e) => Rebuild();

        private Assessment _assessment;
        public Assessment Assessment
        {
            get => _assessment;
            set
            {
                // The old value is captured before SetProperty overwrites it so its handlers can
                // be removed; assigning the same instance again does nothing.
                var oldAssessment = _assessment;
                if (SetProperty(ref _assessment, value))
                {
                    DetachAssessment(oldAssessment);
                    AttachAssessment(value);
                    Rebuild();
                    // IsZoomed reads the new assessment's ZoomToDuration, so bindings are told it
                    // may have changed.
                    RaisePropertyChanged(nameof(IsZoomed));
                }
            }
        }

        /// <summary>
        /// User-controlled view setting: when true the time axis is zoomed to the
        /// total assessment duration so individual rows are easier to inspect.
        /// Persisted on the wrapped <see cref="Assessment" />.
        /// </summary>
        public bool IsZoomed
        {
            get => _assessment?.ZoomToDuration ?? false;
            set
            {
                // Without an assessment the flag has nowhere to be stored and setting it does
                // nothing; an unchanged value skips the rebuild.
                if (_assessment == null || _assessment.ZoomToDuration == value) return;

                _assessment.ZoomToDuration = value;
                RaisePropertyChanged(nameof(IsZoomed));
                Rebuild();
            }
        }

        /// <summary>
        /// Only the assessment, its part list and its settings are observed; changes elsewhere, for
        /// example in the project's calculations, appear only after a call here.
        /// </summary>
        public void Refresh() => Rebuild();

        /// <summary>
        /// Hooks the assessment, its part list when that list raises collection changes, and its
        /// settings; DetachAssessment undoes each step.
        /// </summary>
        private void AttachAssessment(Assessment assessment)
        {
            if (assessment == null) return;

            assessment.PropertyChanged += OnAssessmentPropertyChanged;
            if (assessment.CalculationParts is INotifyCollectionChanged parts)
                parts.CollectionChanged += OnCalculationPartsChanged;
            AttachSettings(assessment.AssessmentSettings);
        }

        private void DetachAssessment(Assessment assessment)
        {
            if (assessment == null) return;

            assessment.PropertyChanged -= OnAssessmentPropertyChanged;
            if (assessment.CalculationParts is INotifyCollectionChanged parts)
                parts.CollectionChanged -= OnCalculationPartsChanged;
            AttachSettings(null);
        }

        private AssessmentSettings _attachedSettings;
        /// <summary>
        /// Keeps exactly one settings object subscribed: the previous one is unhooked before the
        /// new one is hooked, and passing the instance already held is a no-op.
        /// </summary>
        private void AttachSettings(AssessmentSettings settings)
        {
            if (ReferenceEquals(_attachedSettings, settings)) return;

            if (_attachedSettings != null)
                _attachedSettings.PropertyChanged -= OnSettingsPropertyChanged;

            _attachedSettings = settings;

            if (_attachedSettings != null)
                _attachedSettings.PropertyChanged += OnSettingsPropertyChanged;
        }

        private void OnAssessmentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Overrides feed the durations and levels drawn, so any change to them or to the part
            // list redraws everything.
            if (e.PropertyName == nameof(Assessment.CalculationParts) ||
                e.PropertyName == "ManualOverrides")
            {
                Rebuild();
            }
            else if (e.PropertyName == nameof(Assessment.AssessmentSettings))
            {
                // A replaced settings object is rehooked before rebuilding so later
                // reference-period edits keep triggering Rebuild.
                AttachSettings(_assessment?.AssessmentSettings);
                Rebuild();
            }
        }

        private void OnSettingsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ReferencePeriod" ||
                e.PropertyName == nameof(AssessmentSettings.ReferenceDuration))
            {
                Rebuild();
            }
        }

        private void OnCalculationPartsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        /// <summary>
        /// Builds a new model from scratch: unhook the old model, reset per-model state, compute
        /// effective values per row, configure axes, lay out stacked bars from time zero, add edges
        /// and total lines, scale Y, hook events, then publish.
        /// </summary>
        private void Rebuild()
        {
            // Unsubscribe from the prior plot model first.
            DetachPlotModelEvents(_plotModel);

            // Groups and highlight refer to the old model's annotations; keeping them would make
            // hit tests and drags move objects no longer drawn.
            _rectangleGroups.Clear();
            _highlightedRowKey = null;

            var model = CreateEmptyModel();

            if (_assessment != null)
            {
                var calculations = ResolveCalculations();
                var effectiveValues = calculations.Select(GetEffectiveValues).ToList();
                // totalSeconds is the sum of every row's effective duration, overrides included.
                var totalSeconds = effectiveValues.Sum(v => v.Duration.TotalSeconds);
                // Without settings a 15 minute reference period is assumed, the same range shown
                // when no assessment is set.
                var referenceDuration = _assessment.AssessmentSettings?.ReferenceDuration ?? TimeSpan.FromMinutes(15);
                var referenceSeconds = referenceDuration.TotalSeconds;

                _referenceSecondsSnapshot = referenceSeconds;

                // Example: a 900 s reference with rows totalling 1200 s gives a 1200 s axis; rows
                // totalling 600 s keep it at 900 s so the unused part of the reference period
                // stays visible.
                var axisMaxSeconds = Math.Max(referenceSeconds, totalSeconds);
                // Defensive: if both are zero (no rows and no reference, which
                // should not normally happen) fall back to a sensible default
                // so the axis is never empty.
                if (axisMaxSeconds <= 0) axisMaxSeconds = referenceSeconds > 0 ? referenceSeconds : 1;

                var displayMax = axisMaxSeconds;
                // Zoom narrows only the visible X range; the LAr and LA90 lines below still run to
                // axisMaxSeconds.
                if (IsZoomed && totalSeconds > 0)
                {
                    // Zoom to actual assessment total (durations summed); when there is
                    // not yet any duration, keep the reference period as the range.
                    displayMax = totalSeconds;
                }

                ConfigureAxes(model, displayMax);

                // Looked up once and shared by all outlines and edges of this build; a theme
                // change takes effect through a new Rebuild.
                var borderColor = ThemedBorderColor();

                var cumulativeSeconds = 0d;
                foreach (var values in effectiveValues)
                {
                    // Bars are laid end to end: each drawn row starts where the previous one
                    // ended, so a 300 s row after a 600 s row spans 600 to 900 s. Rows of zero or
                    // negative duration get no bar and no group.
                    if (values.Duration.TotalSeconds <= 0) continue;

                    var start = cumulativeSeconds;
                    var end = cumulativeSeconds + values.Duration.TotalSeconds;
                    var group = new RectangleGroup { RowKey = values.RowKey };

                    // The LAeq bar always exists for a drawn row and is always first in its group;
                    // the rest of the class treats Rectangles[0] as the row's time span.
                    var laeqRect = new RectangleAnnotation
                    {
                        XAxisKey = XAxisKey,
                        YAxisKey = YAxisKey,
                        MinimumX = start,
                        MaximumX = end,
                        MinimumY = YAxisMin,
                        MaximumY = values.LAeq,
                        Fill = OxyColor.FromAColor(200, values.LAeqColor),
                        Stroke = borderColor,
                        StrokeThickness = RightEdgeStrokeThickness,
                        ToolTip = FormatRectangleTooltip(values.Name, "LAeq", values.LAeq, 2),
                        Layer = AnnotationLayer.AboveSeries,
                    };
                    model.Annotations.Add(laeqRect);
                    group.Rectangles.Add(laeqRect);

                    // Corrections stack on LAeq in fixed order: tonality, impulsivity, manual,
                    // each drawn only when positive. Example: LAeq 55, tonality 3 and manual 2
                    // give bars 0–55, 55–58 and 58–60.
                    var stackedBase = values.LAeq;
                    if (values.Tonality > 0)
                    {
                        var tonalityRect = new RectangleAnnotation
                        {
                            XAxisKey = XAxisKey,
                            YAxisKey = YAxisKey,
                            MinimumX = start,
                            MaximumX = end,
                            MinimumY = stackedBase,
                            MaximumY = stackedBase + values.Tonality,
                            Fill = OxyColor.FromAColor(200, values.TonalityColor),
                            Stroke = borderColor,
                            StrokeThickness = RightEdgeStrokeThickness,
                            ToolTip = FormatRectangleTooltip(values.Name, GetText("Tonality"), values.Tonality, 0),
                            Layer = AnnotationLayer.AboveSeries,
                        };
                        model.Annotations.Add(tonalityRect);
                        group.Rectangles.Add(tonalityRect);
                        stackedBase += values.Tonality;
                    }

                    if (values.Impulsivity > 0)
                    {
                        var impulsivityRect = new RectangleAnnotation
                        {
                            XAxisKey = XAxisKey,
                            YAxisKey = YAxisKey,
                            MinimumX = start,
                            MaximumX = end,
                            MinimumY = stackedBase,
                            MaximumY = stackedBase + values.Impulsivity,
                            Fill = OxyColor.FromAColor(200, values.ImpulsivityColor),
                            Stroke = borderColor,
                            StrokeThickness = RightEdgeStrokeThickness,
                            ToolTip = FormatRectangleTooltip(values.Name, GetText("Impulsivity"), values.Impulsivity, 0),
                            Layer = AnnotationLayer.AboveSeries,
                        };
                        model.Annotations.Add(impulsivityRect);
                        group.Rectangles.Add(impulsivityRect);
                        stackedBase += values.Impulsivity;
                    }

                    // The manual correction has no calculation colour of its own and always uses a
                    // fixed fill.
                    if (values.CorrManual > 0)
                    {
                        var manualRect = new RectangleAnnotation
                        {
                            XAxisKey = XAxisKey,
                            YAxisKey = YAxisKey,
                            MinimumX = start,
                            MaximumX = end,
                            MinimumY = stackedBase,
                            MaximumY = stackedBase + values.CorrManual,
                            Fill = OxyColor.FromArgb(250, 140, 140, 140),
                            Stroke = borderColor,
                            StrokeThickness = RightEdgeStrokeThickness,
                            ToolTip = FormatRectangleTooltip(values.Name, GetText("Manual"), values.CorrManual, 0),
                            Layer = AnnotationLayer.AboveSeries,
                        };
                        model.Annotations.Add(manualRect);
                        group.Rectangles.Add(manualRect);
                        stackedBase += values.CorrManual;
                    }

                    // The vertical line marks the draggable right edge and reaches the top of the
                    // stack, 60 in the example above, or 0 when the stack is not positive.
                    var rightEdge = new LineAnnotation
                    {
                        XAxisKey = XAxisKey,
                        YAxisKey = YAxisKey,
                        Type = LineAnnotationType.Vertical,
                        X = end,
                        MinimumY = YAxisMin,
                        MaximumY = Math.Max(YAxisMin, stackedBase),
                        Color = borderColor,
                        StrokeThickness = RightEdgeStrokeThickness,
                        Layer = AnnotationLayer.AboveSeries,
                    };
                    group.RightEdge = rightEdge;
                    _rectangleGroups.Add(group);

                    cumulativeSeconds += values.Duration.TotalSeconds;
                }

                // Add the right-edge line annotations after every rectangle is in
                // place so they render on top of any opaque rectangle fills.
                foreach (var group in _rectangleGroups)
                {
                    if (group.RightEdge != null)
                        model.Annotations.Add(group.RightEdge);
                }

                // With no resolved calculations neither line is drawn; both methods also skip
                // themselves when their value is not usable.
                if (effectiveValues.Count > 0)
                {
                    AddTotalLArAnnotations(model, effectiveValues, axisMaxSeconds, referenceSeconds);
                    AddLA90Annotations(model, effectiveValues, axisMaxSeconds);
                }

                // Y-axis upper bound: grow it to cover the highest bar or line
                // instead of hiding rows pushed above the default ceiling.
                AutoScaleYAxisIfNeeded(model);
            }
            else
            {
                // Without an assessment only empty 15 minute, 0–100 dB axes are shown and there
                // are no groups to hit.
                ConfigureAxes(model, TimeSpan.FromMinutes(15).TotalSeconds);
            }

            // Events are hooked before the model is published so the new model handles input as
            // soon as it is shown.
            AttachPlotModelEvents(model);
            PlotModel = model;
        }

        /// <summary>
        /// Every handler hooked here has a matching unhook in DetachPlotModelEvents; the two lists
        /// must stay in step or an old model keeps calling into this view model.
        /// </summary>
        private void AttachPlotModelEvents(PlotModel model)
        {
            if (model == null) return;

            model.MouseDown += OnPlotModelMouseDown;
            model.MouseMove += OnPlotModelMouseMove;
            model.MouseUp += OnPlotModelMouseUp;
            model.MouseLeave += OnPlotModelMouseLeave;
            model.TouchStarted += OnPlotModelTouchStarted;
            model.TouchDelta += OnPlotModelTouchDelta;
            model.TouchCompleted += OnPlotModelTouchCompleted;
        }

        private void DetachPlotModelEvents(PlotModel model)
        {
            if (model == null) return;

            model.MouseDown -= OnPlotModelMouseDown;
            model.MouseMove -= OnPlotModelMouseMove;
            model.MouseUp -= OnPlotModelMouseUp;
            model.MouseLeave -= OnPlotModelMouseLeave;
            model.TouchStarted -= OnPlotModelTouchStarted;
            model.TouchDelta -= OnPlotModelTouchDelta;
            model.TouchCompleted -= OnPlotModelTouchCompleted;

            // The long-press timer belongs to a touch on the old model, so it is stopped with the
            // events.
            CancelLongPressTimer();
        }

        private void OnPlotModelMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            // While a finger is down mouse-down is ignored, so a touch cannot also start a mouse
            // drag. Right clicks only record the clicked row and time for the context menu.
            if (_touchInProgress) return;

            if (e.ChangedButton == OxyMouseButton.Right)
            {
                CaptureRightClickContext(e.Position);
                return;
            }

            if (e.ChangedButton != OxyMouseButton.Left) return;

            // A left press near a right edge starts a drag; anywhere else the press is left
            // unhandled for OxyPlot.
            var hit = FindRightEdgeHit(e.Position);
            if (!hit.HasValue) return;

            var groupIndex = _rectangleGroups.FindIndex(g => g.RowKey == hit.Value.RowKey);
            if (groupIndex < 0 || _rectangleGroups[groupIndex].Rectangles.Count == 0) return;

            var firstRect = _rectangleGroups[groupIndex].Rectangles[0];

            _dragRowKey = hit.Value.RowKey;
            // The drag starts from the row's current span; a row drawn from 300 to 600 s gives a
            // left edge of 300 and a starting width of 300.
            _dragLeftEdgeSeconds = firstRect.MinimumX;
            _dragLatestDuration = TimeSpan.FromSeconds(Math.Max(MinimumDurationSeconds,
                firstRect.MaximumX - firstRect.MinimumX));

            _isDragging = true;
            _dragMoved = false;
            SetResizeCursor(true);
            SetRightEdgeHighlight(_dragRowKey);
            // Marking the event handled keeps OxyPlot's own mouse handling from also acting on
            // this press.
            e.Handled = true;
        }

        private void OnPlotModelMouseMove(object sender, OxyMouseEventArgs e)
        {
            if (_isDragging && !string.IsNullOrEmpty(_dragRowKey))
            {
                if (ApplyDragToPosition(e.Position)) e.Handled = true;
                return;
            }

            // Outside a drag, hovering near an edge shows the horizontal resize cursor and
            // thickens that row's outline.
            var hit = FindRightEdgeHit(e.Position);
            SetResizeCursor(hit.HasValue);
            SetRightEdgeHighlight(hit.HasValue ? hit.Value.RowKey : null);
        }

        private void OnPlotModelMouseUp(object sender, OxyMouseEventArgs e)
        {
            if (!_isDragging) return;

            // Drag values are copied before the fields are reset, because the reset clears the row
            // key the commit needs.
            var committedRowKey = _dragRowKey;
            var committedDuration = _dragLatestDuration;
            var moved = _dragMoved;

            _isDragging = false;
            _dragRowKey = null;
            _dragMoved = false;
            SetResizeCursor(false);
            SetRightEdgeHighlight(null);

            if (moved)
            {
                // Drag-only commit: a plain click without movement must not
                // change the stored duration.
                ApplyDragDuration(committedRowKey, committedDuration);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag without writing anything; the preview annotations keep their moved positions
        /// until the next Rebuild.
        /// </summary>
        private void CancelDrag()
        {
            if (!_isDragging) return;

            _isDragging = false;
            _dragRowKey = null;
            _dragMoved = false;
            SetResizeCursor(false);
            SetRightEdgeHighlight(null);
        }

        private void OnPlotModelMouseLeave(object sender, OxyMouseEventArgs e)
        {
            // During a drag the cursor and highlight are left as they are when the pointer leaves
            // the plot.
            if (_isDragging) return;
            SetResizeCursor(false);
            SetRightEdgeHighlight(null);
        }

        private void OnPlotModelTouchStarted(object sender, OxyTouchEventArgs e)
        {
            // Two-finger touches start no gesture here.
            if (IsTwoFingerTouch()) return;

            // A new touch closes a context menu left open by an earlier long press.
            CloseContextMenu();

            _initialTouchPoint = e.Position;
            _longPressPosition = e.Position;
            _touchInProgress = true;
            _touchDragging = false;
            _touchDragCandidate = false;
            _touchMovedBeyondThreshold = false;
            _longPressActive = false;

            // Near an edge the touch only becomes a drag candidate; the drag itself starts once
            // the finger moves more than 3.5 px.
            var hit = FindRightEdgeHit(e.Position, TouchRightEdgeHitTolerancePixels);
            if (hit.HasValue)
            {
                var groupIndex = _rectangleGroups.FindIndex(g => g.RowKey == hit.Value.RowKey);
                if (groupIndex >= 0 && _rectangleGroups[groupIndex].Rectangles.Count > 0)
                {
                    var firstRect = _rectangleGroups[groupIndex].Rectangles[0];
                    _dragRowKey = hit.Value.RowKey;
                    _dragLeftEdgeSeconds = firstRect.MinimumX;
                    _dragLatestDuration = TimeSpan.FromSeconds(Math.Max(MinimumDurationSeconds,
                        firstRect.MaximumX - firstRect.MinimumX));
                    _dragMoved = false;
                    _touchDragCandidate = true;
                    SetRightEdgeHighlight(_dragRowKey);
                }
            }

            // The timer also runs for a drag candidate, so holding still on an edge for 500 ms and
            // lifting opens the context menu.
            StartLongPressTimer();
        }

        private void OnPlotModelTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (!_touchInProgress) return;

            // A second finger mid-gesture abandons everything, including any drag preview, without
            // committing.
            if (IsTwoFingerTouch())
            {
                CancelLongPressTimer();
                _isDragging = false;
                SetRightEdgeHighlight(null);
                ResetTouchState();
                return;
            }

            // Once dragging, every delta updates the preview and the threshold checks below no
            // longer apply.
            if (_touchDragging)
            {
                if (ApplyDragToPosition(e.Position)) e.Handled = true;
                return;
            }

            var distance = _initialTouchPoint.DistanceTo(e.Position);
            // Moves within 3.5 px of the start are ignored, so small jitter keeps a tap a tap.
            if (distance <= TouchDragStartThresholdPixels) return;

            // Past the threshold a drag candidate turns into a drag, and the long press is
            // cancelled so the menu cannot open when the drag ends.
            if (_touchDragCandidate && !string.IsNullOrEmpty(_dragRowKey))
            {
                _touchMovedBeyondThreshold = true;
                CancelLongPressTimer();
                _longPressActive = false;
                _touchDragging = true;
                _isDragging = true;
                if (ApplyDragToPosition(e.Position)) e.Handled = true;
                return;
            }

            // Between 3.5 and 12 px on a touch away from any edge, the long press stays armed and
            // the touch still counts as a tap.
            if (distance > LongPressMoveTolerancePixels)
            {
                // Moved too far for a long-press: cancel the timer so the
                // long-press context menu cannot pop open mid-swipe.
                _touchMovedBeyondThreshold = true;
                CancelLongPressTimer();
                _longPressActive = false;
            }
        }

        private void OnPlotModelTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            // Stopped first so the timer cannot flag a long press after the finger is up.
            CancelLongPressTimer();

            // Touches that never started a gesture here, such as two-finger ones, only clear
            // state.
            if (!_touchInProgress)
            {
                ResetTouchState();
                SetRightEdgeHighlight(null);
                return;
            }

            // Mirrors mouse-up: values copied, state cleared, override written only if the drag
            // really moved.
            if (_touchDragging)
            {
                var committedRowKey = _dragRowKey;
                var committedDuration = _dragLatestDuration;
                var moved = _dragMoved;
                ResetTouchState();
                _isDragging = false;
                SetResizeCursor(false);
                SetRightEdgeHighlight(null);
                if (moved) ApplyDragDuration(committedRowKey, committedDuration);
                e.Handled = true;
                return;
            }

            // A long press takes priority over tap handling, and the menu opens where the finger
            // first went down.
            if (_longPressActive)
            {
                var showPosition = _longPressPosition;
                ResetTouchState();
                SetRightEdgeHighlight(null);
                ShowContextMenuForTouch(showPosition);
                e.Handled = true;
                return;
            }

            // A tap that didn't move past threshold either completes a double
            // tap or just resets the touch state.
            if (!_touchMovedBeyondThreshold)
            {
                // Example: a first tap at t = 0 stores its time and position; a second tap ending
                // 250 ms later and 10 px away runs HandleDoubleTapAt. The stored tap is then
                // cleared, so a third quick tap starts a new pair.
                var now = DateTime.Now;
                var elapsed = (now - _lastTouchTapTime).TotalMilliseconds;
                var distance = _lastTouchTapPosition.DistanceTo(e.Position);
                if (elapsed < DoubleTapMaxDelayMs && distance < DoubleTapMaxDistance)
                {
                    _lastTouchTapTime = DateTime.MinValue;
                    _lastTouchTapPosition = ScreenPoint.Undefined;
                    ResetTouchState();
                    SetRightEdgeHighlight(null);
                    HandleDoubleTapAt(e.Position);
                    e.Handled = true;
                    return;
                }

                // Only taps that did not move past the threshold are remembered; a swipe leaves
                // the previous tap stored.
                _lastTouchTapTime = now;
                _lastTouchTapPosition = e.Position;
            }

            ResetTouchState();
            SetRightEdgeHighlight(null);
        }

        /// <summary>
        /// _isDragging is not cleared here; callers that end a drag clear it themselves.
        /// </summary>
        private void ResetTouchState()
        {
            _touchInProgress = false;
            _touchDragging = false;
            _touchDragCandidate = false;
            _touchMovedBeyondThreshold = false;
            _longPressActive = false;
            _initialTouchPoint = ScreenPoint.Undefined;
            _longPressPosition = ScreenPoint.Undefined;
            _dragRowKey = null;
            _dragMoved = false;
        }

        private bool IsTwoFingerTouch()
        {
            // Depends on the view being BKPlotViewWpf; with any other view, or none, every touch
            // counts as one-finger.
            return (_plotModel?.PlotView as BKPlotViewWpf)?.IsTouchEventWithTwoFingers == true;
        }

        private void StartLongPressTimer()
        {
            // Any earlier timer is cancelled first so only one can be pending.
            CancelLongPressTimer();
            // AutoReset is false, so the timer fires once. The handler is raised on a thread-pool
            // thread, hands over to the UI thread and only sets a flag there.
            _longPressTimer = new System.Timers.Timer(LongPressDelayMs) { AutoReset = false };
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.Start();
        }

        private void CancelLongPressTimer()
        {
            if (_longPressTimer != null)
            {
                _longPressTimer.Elapsed -= LongPressTimerElapsed;
                _longPressTimer.Dispose();
                _longPressTimer = null;
            }
        }

        private void LongPressTimerElapsed(object sender, ElapsedEventArgs e)
        {
            InvokeOnMainThread(() =>
            {
                // A timer that was replaced or cancelled since it fired no longer belongs to the
                // current touch.
                if (!ReferenceEquals(sender, _longPressTimer))
                    return;
                CancelLongPressTimer();
                // The flag is only set for a still, non-dragging touch; the menu itself opens when
                // the finger lifts.
                if (_touchDragging || _touchMovedBeyondThreshold || !_touchInProgress) return;
                _longPressActive = true;
            });
        }

        /// <summary>
        /// Records the row and time under the finger the same way a right click does, so
        /// CanRemoveCalculation and the insert position apply to the long-pressed row.
        /// </summary>
        private void ShowContextMenuForTouch(ScreenPoint position)
        {
            CaptureRightClickContext(position);

            var element = _plotModel?.PlotView as System.Windows.FrameworkElement;
            var menu = element?.ContextMenu;
            if (menu == null) return;

            // Places the view's own context menu relative to the plot at the touch point;
            // ContextMenuClosed undoes this placement afterwards.
            menu.PlacementTarget = element;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Relative;
            menu.HorizontalOffset = position.X;
            menu.VerticalOffset = position.Y;
            // Removing before adding keeps a single Closed handler even when repeated long presses
            // open the menu.
            menu.Closed -= ContextMenuClosed;
            menu.Closed += ContextMenuClosed;
            menu.Visibility = System.Windows.Visibility.Visible;
            menu.IsOpen = true;
        }

        private void CloseContextMenu()
        {
            var element = _plotModel?.PlotView as System.Windows.FrameworkElement;
            var menu = element?.ContextMenu;
            if (menu != null && menu.IsOpen) menu.IsOpen = false;
        }

        private static void ContextMenuClosed(object sender, System.Windows.RoutedEventArgs e)
        {
            var menu = sender as System.Windows.Controls.ContextMenu;
            if (menu == null) return;

            menu.Closed -= ContextMenuClosed;
            // Restores pointer placement and zero offsets so a later right click opens at the
            // mouse rather than at the old touch point.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.HorizontalOffset = 0;
            menu.VerticalOffset = 0;
            menu.PlacementTarget = null;
        }

        /// <summary>
        /// Returns the first row, in plot order, whose right edge lies within the tolerance in X; Y
        /// is not tested. With 6 px, an edge drawn at pixel 400 matches pointer X from 394 to 406,
        /// except points left of that row's own left edge.
        /// </summary>
        private (string RowKey, double MaximumX)? FindRightEdgeHit(ScreenPoint position, double tolerancePixels = RightEdgeHitTolerancePixels)
        {
            foreach (var group in _rectangleGroups)
            {
                if (group.Rectangles.Count == 0) continue;
                var firstRect = group.Rectangles[0];
                var xAxis = firstRect.XAxis;
                if (xAxis == null) continue;

                var rightEdgePixel = xAxis.Transform(firstRect.MaximumX);
                var leftBoundPixel = xAxis.Transform(firstRect.MinimumX);

                if (Math.Abs(position.X - rightEdgePixel) > tolerancePixels) continue;
                if (position.X < leftBoundPixel) continue;

                return (group.RowKey, firstRect.MaximumX);
            }

            return null;
        }

        /// <summary>
        /// Counts as a Y-axis hit any point in the left margin, within the plot's vertical extent
        /// widened by 6 px each way.
        /// </summary>
        private static bool IsYAxisHit(Axis yAxis, ScreenPoint position)
        {
            var model = yAxis.PlotModel;
            if (model == null) return false;

            var plotArea = model.PlotArea;

            const double edgeTolerance = RightEdgeHitTolerancePixels;
            if (position.Y < plotArea.Top - edgeTolerance ||
                position.Y > plotArea.Bottom + edgeTolerance) return false;

            return position.X <= plotArea.Left + edgeTolerance;
        }

        /// <summary>
        /// Counts as an X-axis hit any point in the bottom margin, within the plot's horizontal
        /// extent widened by 6 px each way.
        /// </summary>
        private static bool IsXAxisHit(Axis xAxis, ScreenPoint position)
        {
            var model = xAxis.PlotModel;
            if (model == null) return false;

            var plotArea = model.PlotArea;

            const double edgeTolerance = RightEdgeHitTolerancePixels;
            if (position.X < plotArea.Left - edgeTolerance ||
                position.X > plotArea.Right + edgeTolerance) return false;

            return position.Y >= plotArea.Bottom - edgeTolerance;
        }

        private void SetResizeCursor(bool active)
        {
            // Never replaces a wait cursor, and only clears the override while it is still the
            // resize cursor, so a cursor set elsewhere is left alone.
            if (_resizeCursorActive == active) return;

            _resizeCursorActive = active;
            if (active)
            {
                if (!Equals(Mouse.OverrideCursor, Cursors.Wait))
                    Mouse.OverrideCursor = Cursors.SizeWE;
            }
            else
            {
                if (Equals(Mouse.OverrideCursor, Cursors.SizeWE))
                    Mouse.OverrideCursor = null;
            }
        }

        private void SetRightEdgeHighlight(string rowKey)
        {
            // Skips work when the key is unchanged. Otherwise every group is restyled: the
            // matching row gets width 2 on its rectangles and edge, all others 1; null resets
            // everything to 1.
            if (_highlightedRowKey == rowKey) return;

            foreach (var group in _rectangleGroups)
            {
                var thickness = group.RowKey == rowKey ? RightEdgeHoverStrokeThickness : RightEdgeStrokeThickness;

                foreach (var rect in group.Rectangles)
                    rect.StrokeThickness = thickness;

                if (group.RightEdge != null)
                    group.RightEdge.StrokeThickness = thickness;
            }

            _highlightedRowKey = rowKey;
            // InvalidatePlot(false) redraws without re-evaluating data, which is enough for a
            // stroke change.
            _plotModel?.InvalidatePlot(false);
        }

        /// <summary>
        /// Highlight the outline of the rectangles belonging to the
        /// calculation with the supplied row key.  Passing null clears the
        /// highlight.  Ignored while a drag is in progress.
        /// </summary>
        public void HighlightCalculation(string rowKey)
        {
            // During a drag the dragged row keeps its highlight whatever callers request.
            if (_isDragging) return;
            SetRightEdgeHighlight(rowKey);
        }

        private static void AutoScaleYAxisIfNeeded(PlotModel model)
        {
            // Called at the end of Rebuild so a freshly built model starts scaled to its tallest
            // bar or line.
            var yAxis = model.Axes.FirstOrDefault(a => a.Key == YAxisKey) as LinearAxis;
            if (yAxis == null) return;

            AutoScaleYAxis(yAxis);
        }

        private void AddTotalLArAnnotations(PlotModel model, List<EffectiveValues> effectiveValues,
            double axisMaxSeconds, double referenceSeconds)
        {
            // A parseable TOTAL LAr override replaces the computed value for the line; a NaN
            // result, for example with no positive durations, draws nothing.
            var computedLAr = ComputeTotalLAr(effectiveValues, referenceSeconds);
            var appliedLAr = ResolveOverrideDouble("TOTAL", "LAr", computedLAr);
            if (double.IsNaN(appliedLAr) || double.IsInfinity(appliedLAr)) return;

            var lArColor = ThemedBorderColor();
            // The label rounds to whole decibels in the current culture, so 66.4 shows as "LAr =
            // 66 dB".
            var label = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "LAr = {0} dB", appliedLAr.ToString("F0", System.Globalization.CultureInfo.CurrentCulture));

            // The line runs from 0 to the full axis range, so it stays complete when zoom narrows
            // the view.
            model.Annotations.Add(new LineAnnotation
            {
                XAxisKey = XAxisKey,
                YAxisKey = YAxisKey,
                Type = LineAnnotationType.Horizontal,
                Y = appliedLAr,
                MinimumX = 0,
                MaximumX = axisMaxSeconds,
                LineStyle = OxyPlot.LineStyle.Dash,
                Color = lArColor,
                StrokeThickness = 2,
                ToolTip = label,
                Layer = AnnotationLayer.AboveSeries,
            });

            // The label sits at time 0 on the line, nudged 2 px right and up, with its bottom on
            // the line.
            model.Annotations.Add(new TextAnnotation
            {
                XAxisKey = XAxisKey,
                YAxisKey = YAxisKey,
                TextPosition = new DataPoint(0, appliedLAr),
                Text = label,
                TextColor = ThemedBorderColor(),
                TextHorizontalAlignment = HorizontalAlignment.Left,
                TextVerticalAlignment = VerticalAlignment.Bottom,
                StrokeThickness = 0,
                Background = ThemedLabelBackgroundColor(),
                Offset = new ScreenVector(2, -2),
                Layer = AnnotationLayer.AboveSeries,
            });
        }

        private void AddLA90Annotations(PlotModel model, List<EffectiveValues> effectiveValues, double axisMaxSeconds)
        {
            // Only the first row with a positive LA90 is used. EffectiveValues is a struct, so
            // with no such row FirstOrDefault returns zeros and the method returns.
            var background = effectiveValues.FirstOrDefault(v => v.LA90 > 0);
            var la90 = background.LA90;
            if (la90 <= 0 || double.IsNaN(la90) || double.IsInfinity(la90)) return;

            // The colour comes from that row's background calculation, gray when it has none.
            var color = background.LA90Color;
            var label = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "LA90 = {0} dB", la90.ToString("F0", System.Globalization.CultureInfo.CurrentCulture));

            model.Annotations.Add(new LineAnnotation
            {
                XAxisKey = XAxisKey,
                YAxisKey = YAxisKey,
                Type = LineAnnotationType.Horizontal,
                Y = la90,
                MinimumX = 0,
                MaximumX = axisMaxSeconds,
                LineStyle = OxyPlot.LineStyle.Dash,
                Color = color,
                StrokeThickness = 2,
                ToolTip = label,
                Layer = AnnotationLayer.AboveSeries,
            });

            model.Annotations.Add(new TextAnnotation
            {
                XAxisKey = XAxisKey,
                YAxisKey = YAxisKey,
                TextPosition = new DataPoint(0, la90),
                Text = label,
                TextColor = ThemedBorderColor(),
                TextHorizontalAlignment = HorizontalAlignment.Left,
                TextVerticalAlignment = VerticalAlignment.Bottom,
                StrokeThickness = 0,
                Background = ThemedLabelBackgroundColor(),
                Offset = new ScreenVector(2, -2),
                Layer = AnnotationLayer.AboveSeries,
            });
        }

        // Rating level of the whole assessment: energy-averaged LAeq plus the
        // duration, manual, tonality and impulsivity corrections, each of which
        // can be overridden on the Total row.
        private double ComputeTotalLAr(List<EffectiveValues> effectiveValues, double referenceSeconds)
        {
            // Worked example: rows of 600 s at 60 dB and 300 s at 70 dB give (10^6·600 + 10^7·300)
            // / 900 = 4·10^6, so LAeq ≈ 66.0 dB. With a 900 s reference the duration correction is
            // 0, and with no other corrections LAr rounds to 66.
            if (effectiveValues == null || effectiveValues.Count == 0) return double.NaN;

            var arithmeticSum = 0d;
            var corrManualArithmeticSum = 0d;
            var totalSeconds = 0d;
            var tonality = 0d;
            var impulsivity = 0d;
            // hasRows makes the first counted row seed tonality and impulsivity, after which the
            // largest value of any row is kept; rows of zero or negative duration are ignored
            // throughout.
            var hasRows = false;

            foreach (var values in effectiveValues)
            {
                var seconds = values.Duration.TotalSeconds;
                if (seconds <= 0) continue;

                // Levels are energy-averaged: each LAeq becomes 10^(LAeq/10), weighted by seconds
                // and summed, then divided by total time and turned back with 10·log10.
                arithmeticSum += Math.Pow(10, 0.1 * values.LAeq) * seconds;
                // Manual corrections are averaged the same way; when all are 0 each second
                // contributes 10^0, so the result is exactly 0 dB.
                corrManualArithmeticSum += Math.Pow(10, 0.1 * values.CorrManual) * seconds;
                totalSeconds += seconds;
                if (!hasRows || values.Tonality > tonality) tonality = values.Tonality;
                if (!hasRows || values.Impulsivity > impulsivity) impulsivity = values.Impulsivity;
                hasRows = true;
            }

            if (!hasRows || totalSeconds <= 0 || arithmeticSum <= 0) return double.NaN;

            var computedLAeq = 10 * Math.Log10(arithmeticSum / totalSeconds);
            var appliedLAeq = ResolveOverrideDouble("TOTAL", "LAeq", computedLAeq);

            var computedDuration = TimeSpan.FromSeconds(totalSeconds);
            // A TOTAL duration override only changes the duration correction; the averages above
            // still use the rows' own seconds.
            var appliedDuration = ResolveOverrideDuration("TOTAL", "Duration", computedDuration);
            var appliedSeconds = appliedDuration.TotalSeconds;

            // The total is compared with the larger of total and reference period, so the
            // correction is 0 or negative. Example: 450 s in a 900 s reference gives 10·log10(0.5)
            // = −3.01, rounded to −3.0.
            var referenceDurationSeconds = Math.Max(totalSeconds, referenceSeconds);
            // Rounding goes through float, to one decimal and away from zero on midpoints, and is
            // widened back to double.
            var computedCorrDuration = referenceDurationSeconds > 0 && appliedSeconds > 0
                ? (double)(float)Math.Round((float)(10.0 * Math.Log10(appliedSeconds / referenceDurationSeconds)), 1, MidpointRounding.AwayFromZero)
                : 0d;

            var correctionDuration = ResolveOverrideDouble("TOTAL", "CorrDuration", computedCorrDuration);

            var computedCorrManual = corrManualArithmeticSum > 0
                ? 10.0 * Math.Log10(corrManualArithmeticSum / totalSeconds)
                : 0d;

            var correctionManual = ResolveOverrideDouble("TOTAL", "CorrManual", computedCorrManual);
            // Each correction may be overridden on the TOTAL row; the tonality and impulsivity
            // defaults are the row maxima found above.
            var correctionTonality = ResolveOverrideDouble("TOTAL", "CorrTonality", tonality);
            var correctionImpulsivity = ResolveOverrideDouble("TOTAL", "CorrImpulsivity", impulsivity);

            var lar = appliedLAeq
                      + correctionDuration
                      + correctionManual
                      + correctionTonality
                      + correctionImpulsivity;

            // The sum is rounded to a whole decibel away from zero on midpoints, so 66.5 becomes
            // 67.
            return (double)(float)Math.Round((float)lar, 0, MidpointRounding.AwayFromZero);
        }

        // Outline and label colour follows the theme's text brush; falls back
        // to black if the brush cannot be resolved.
        private static OxyColor ThemedBorderColor()
        {
            try { return ColorHelper.ToOxyColor(BKThemeBrushes.Text); }
            catch { return OxyColors.Black; }
        }

        // Semi-transparent gray behind the LAr/LA90 labels.
        private static OxyColor ThemedLabelBackgroundColor() => OxyColor.FromAColor(200, OxyColors.Gray);

        private static PlotModel CreateEmptyModel()
        {
            return new PlotModel
            {
                // Grow the left margin so the Y-axis title and Y-axis tick
                // labels have room.  The bottom margin keeps room for the
                // X-axis tick labels.
                PlotMargins = new OxyThickness(50, 4, 4, 48),
                PlotAreaBorderThickness = new OxyThickness(1),
            };
        }

        private static void ConfigureAxes(PlotModel model, double axisMaxSeconds)
        {
            // Read once per build from the theme brushes; a theme change triggers a Rebuild that
            // calls this again.
            var axisTextColor = ThemedAxisTextColor();
            var axisLineColor = ThemedAxisLineColor();

            // Example: a 900 s axis gives a 120 s major step, labelled every 2 minutes, and a 24 s
            // minor step.
            var majorStep = PickMajorStepSeconds(axisMaxSeconds);

            // Values are seconds but labels show minutes with up to two decimals in invariant
            // culture, so 90 s reads "1.5". Zoom and pan are off, so the visible time range is set
            // only by Rebuild and IsZoomed.
            var xAxis = new LinearAxis
            {
                Key = XAxisKey,
                Position = AxisPosition.Bottom,
                Minimum = 0,
                Maximum = axisMaxSeconds,
                Title = "Time [min]",
                MajorStep = majorStep,
                MinorStep = majorStep / 5,
                LabelFormatter = v => (v / 60d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                IsZoomEnabled = false,
                IsPanEnabled = false,
                MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                MinorGridlineStyle = OxyPlot.LineStyle.None,
                TextColor = axisTextColor,
                TitleColor = axisTextColor,
                MajorGridlineColor = axisLineColor,
                AxislineColor = axisLineColor,
                TicklineColor = axisLineColor,
            };

            model.Axes.Add(xAxis);

            // Users may zoom the Y axis, and double-clicking the Y-axis margin rescales it through
            // AutoScaleYAxis.
            var yAxis = new LinearAxis
            {
                Key = YAxisKey,
                Position = AxisPosition.Left,
                Minimum = YAxisMin,
                Maximum = YAxisMax,
                // Keep the minimum from going below zero when zooming.
                AbsoluteMinimum = YAxisMin,
                Title = "[dB]",
                IsZoomEnabled = true,
                IsPanEnabled = false,
                MajorGridlineStyle = OxyPlot.LineStyle.Dot,
                MinorGridlineStyle = OxyPlot.LineStyle.None,
                TextColor = axisTextColor,
                TitleColor = axisTextColor,
                MajorGridlineColor = axisLineColor,
                AxislineColor = axisLineColor,
                TicklineColor = axisLineColor,
            };

            model.Axes.Add(yAxis);
        }

        // Axis text and grid-line colours follow the theme's plot brushes;
        // both fall back to black.
        private static OxyColor ThemedAxisTextColor()
        {
            try { return ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText); }
            catch { return OxyColors.Black; }
        }

        private static OxyColor ThemedAxisLineColor()
        {
            try { return ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines); }
            catch { return OxyColors.Black; }
        }

        // Largest Y data value currently in the model on the given axis: the
        // maximum of every rectangle annotation's MaximumY and of every
        // horizontal line annotation's Y, since the LAr/LA90 lines can sit
        // above the tallest stacked bar.
        private static double ComputeYAxisDataMax(PlotModel model, string axisKey)
        {
            // Starts at negative infinity so a model without bars or horizontal lines reports no
            // data. Vertical edge lines and text labels are not considered.
            var dataMax = double.NegativeInfinity;

            foreach (var annotation in model.Annotations)
            {
                if (annotation is RectangleAnnotation rect &&
                    rect.YAxisKey == axisKey)
                {
                    if (rect.MaximumY > dataMax) dataMax = rect.MaximumY;
                }
                else if (annotation is LineAnnotation line &&
                         line.YAxisKey == axisKey &&
                         line.Type == LineAnnotationType.Horizontal)
                {
                    if (line.Y > dataMax) dataMax = line.Y;
                }
            }

            return dataMax;
        }

        // Auto-scale the Y-axis so it covers the highest content:
        //
        //   ceil((dataMax + 4) / 5) * 5
        //
        // The minimum stays anchored at YAxisMin (0); without data the
        // default range up to YAxisMax is used.
        private static void AutoScaleYAxis(LinearAxis axis)
        {
            // Example: a tallest value of 63 dB gives (63 + 4) / 5 = 13.4, ceiling 14, so the axis
            // shows 0–70 dB; 96 dB gives exactly 100.
            var model = axis?.PlotModel;
            if (axis == null || model == null) return;

            var dataMax = ComputeYAxisDataMax(model, axis.Key);

            if (double.IsNegativeInfinity(dataMax) || dataMax <= 0)
            {
                axis.Zoom(YAxisMin, YAxisMax);
            }
            else
            {
                // Leave at least 4 dB of headroom above the data and round up
                // to the next multiple of 5.
                var roundedDataCap = Math.Ceiling((dataMax + 4d) / 5d) * 5d;

                axis.Zoom(YAxisMin, roundedDataCap);
            }

            // InvalidatePlot(false) repaints with the new range without recomputing data.
            model.InvalidatePlot(false);
        }

        /// <summary>
        /// Picks the smallest listed minute step giving at most about eight major intervals,
        /// returned in seconds. Example: 3600 s is 60 min, target 7.5, so the step is 10 min = 600
        /// s. A zero or negative range gives one minute; very long ranges keep 1440-minute steps.
        /// </summary>
        private static double PickMajorStepSeconds(double axisMaxSeconds)
        {
            var candidates = new[] { 1, 2, 5, 10, 15, 30, 60, 120, 180, 360, 720, 1440 };
            var minutes = axisMaxSeconds / 60d;
            var target = minutes / 8d;

            if (target <= 0) return 60d;

            foreach (var candidate in candidates)
            {
                if (candidate >= target) return candidate * 60d;
            }

            return candidates[candidates.Length - 1] * 60d;
        }

        private List<Calculation> ResolveCalculations()
        {
            // The order of the assessment's ID list sets the left-to-right bar order; IDs with no
            // matching project calculation are dropped, and without a project no rows are drawn.
            var results = new List<Calculation>();
            var project = _projectService?.CurrentProject;
            if (project == null || _assessment?.CalculationParts == null) return results;

            foreach (var id in _assessment.CalculationParts)
            {
                var match = project.Calculations.FirstOrDefault(c => c.ID == id);
                if (match != null) results.Add(match);
            }

            return results;
        }

        /// <summary>
        /// Returns the calculation itself if it matches, otherwise the first of its direct parts
        /// that does; parts of parts are not searched. Null when nothing matches or no project is
        /// open.
        /// </summary>
        private Calculation ResolveSubCalculation(Calculation calculation, Func<Calculation, bool> matches)
        {
            if (calculation == null) return null;
            if (matches(calculation)) return calculation;

            var project = _projectService?.CurrentProject;
            if (project == null || calculation.CalculationParts == null) return null;

            foreach (var partId in calculation.CalculationParts)
            {
                var candidate = project.Calculations.FirstOrDefault(c => c.ID == partId);
                if (candidate != null && matches(candidate)) return candidate;
            }

            return null;
        }

        /// <summary>
        /// Per-row values after overrides, one per resolved calculation, consumed by Rebuild for
        /// drawing and by ComputeTotalLAr and AddLA90Annotations. As a struct, a default instance
        /// has zero duration and levels.
        /// </summary>
        private struct EffectiveValues
        {
            public string RowKey;
            public string Name;
            public TimeSpan Duration;
            public double LAeq;
            public double Tonality;
            public double Impulsivity;
            public double CorrManual;
            public double LA90;
            public OxyColor LAeqColor;
            public OxyColor TonalityColor;
            public OxyColor ImpulsivityColor;
            public OxyColor LA90Color;
        }

        private EffectiveValues GetEffectiveValues(Calculation calculation)
        {
            // Row keys are calculation IDs and are the keys used for overrides, groups and
            // removal; a null calculation maps to the TOTAL row.
            var rowKey = calculation?.ID ?? "TOTAL";
            var residualCalculation = ResolveSubCalculation(calculation, c => c.IsResidual);
            var tonalityCalculation = ResolveSubCalculation(calculation, c => c.IsTonal);
            var impulsivityCalculation = ResolveSubCalculation(calculation, c => c.IsImpulsive);
            var backgroundCalculation = ResolveSubCalculation(calculation, c => c.IsBackground);

            var duration = calculation?.Duration ?? TimeSpan.Zero;
            // LAeq comes from the residual part's specific level when there is one, otherwise from
            // the calculation's own; penalties come from tonal and impulsive parts and are zero
            // when absent.
            var computedLAeq = residualCalculation != null ? residualCalculation.SpecificLevel : calculation?.SpecificLevel ?? 0;
            var computedTonality = tonalityCalculation != null ? tonalityCalculation.Penalty : 0;
            var computedImpulsivity = impulsivityCalculation != null ? impulsivityCalculation.Penalty : 0;
            // LA90 comes from the background calculation.
            var computedLa90 = backgroundCalculation != null ? backgroundCalculation.BackgroundLevel : 0;

            // Duration reads only the row's own override, while levels use ResolveEffectiveDouble,
            // so a TOTAL level override replaces every row's value but a TOTAL duration override
            // does not. The LAeq colour falls back to the calculation itself when there is no
            // residual part.
            return new EffectiveValues
            {
                RowKey = rowKey,
                Name = calculation?.Name ?? string.Empty,
                Duration = ResolveOverrideDuration(rowKey, "Duration", duration),
                LAeq = ResolveEffectiveDouble(rowKey, "LAeq", computedLAeq),
                LA90 = ResolveEffectiveDouble(rowKey, "LA90", computedLa90),
                Tonality = ResolveEffectiveDouble(rowKey, "CorrTonality", computedTonality),
                Impulsivity = ResolveEffectiveDouble(rowKey, "CorrImpulsivity", computedImpulsivity),
                CorrManual = ResolveEffectiveDouble(rowKey, "CorrManual", 0),
                LAeqColor = ResolveCalculationColor(residualCalculation ?? calculation, OxyColors.SteelBlue),
                TonalityColor = ResolveCalculationColor(tonalityCalculation, OxyColors.Orange),
                ImpulsivityColor = ResolveCalculationColor(impulsivityCalculation, OxyColors.Crimson),
                LA90Color = ResolveCalculationColor(backgroundCalculation, OxyColors.Gray),
            };
        }

        private TimeSpan ResolveOverrideDuration(string rowKey, string columnKey, TimeSpan fallback)
        {
            // An override applies only when its text parses; unparsable text falls back to the
            // computed value without notice.
            if (_assessment != null &&
                _assessment.TryGetOverride(rowKey, columnKey, out var text) &&
                TryParseDuration(text, out var parsed))
            {
                return parsed;
            }

            return fallback;
        }

        private double ResolveOverrideDouble(string rowKey, string columnKey, double fallback)
        {
            if (_assessment != null &&
                _assessment.TryGetOverride(rowKey, columnKey, out var text) &&
                TryParseDouble(text, out var parsed))
            {
                return parsed;
            }

            return fallback;
        }

        // Precedence: Total row value override → source row value override →
        // calculated value.  The Total row is checked first so a single edit
        // on the Total row takes precedence over every individual component.
        private double ResolveEffectiveDouble(string rowKey, string columnKey, double computed)
        {
            // Example: a TOTAL LAeq override of "65" makes every row's LAeq 65 regardless of row
            // overrides; a row override is used only when TOTAL has none for that column. The
            // TOTAL row itself goes straight to its own override.
            if (_assessment != null &&
                !string.Equals(rowKey, "TOTAL", StringComparison.Ordinal) &&
                _assessment.TryGetOverride("TOTAL", columnKey, out var totalText) &&
                TryParseDouble(totalText, out var totalParsed))
            {
                return totalParsed;
            }

            return ResolveOverrideDouble(rowKey, columnKey, computed);
        }

        private static bool TryParseDouble(string text, out double value)
        {
            // Current culture is tried first, then invariant, so in a culture with a decimal comma
            // both "65,5" and "65.5" read as 65.5.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value)) return true;

            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryParseDuration(string text, out TimeSpan value)
        {
            // Exact hh:mm:ss is tried first, so "00:07:30" is 450 s; otherwise any invariant
            // TimeSpan text is accepted, and "7:30" then means 7 hours 30 minutes.
            if (TimeSpan.TryParseExact(text, DurationOverrideFormat,
                System.Globalization.CultureInfo.InvariantCulture, out value)) return true;

            return TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static OxyColor ResolveCalculationColor(Calculation calculation, OxyColor fallback)
        {
            // The calculation's Color string takes precedence and is read as an HTML colour such
            // as "#RRGGBB" or a colour name; otherwise the marker colour string is converted with
            // a comma separator; with neither, the fallback is used.
            var color = calculation?.Color;
            if (color != null)
            {
                var drawingColor = System.Drawing.ColorTranslator.FromHtml(color);
                return OxyColor.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
            }

            var marker = calculation?.Marker?.Color;
            if (string.IsNullOrEmpty(marker)) return fallback;

            var drawing = DORRIBEX.Shared.Core.Helpers.GeneralHelper.ToColor(marker, ',');
            return OxyColor.FromArgb(drawing.A, drawing.R, drawing.G, drawing.B);
        }

        private string FormatRectangleTooltip(string calculationName, string quantityLabel, double value, int decimals)
        {
            // Unnamed calculations show the localized word for calculation; decimals is 2 for LAeq
            // and 0 for corrections, so a row might read "Pump, LAeq = 55.30 dB".
            var name = string.IsNullOrEmpty(calculationName) ? GetText("Calculation") : calculationName;
            var valueText = value.ToString("F" + decimals.ToString(System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.CurrentCulture);
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "{0}, {1} = {2} dB", name, quantityLabel, valueText);
        }

        private bool ApplyDragToPosition(ScreenPoint position)
        {
            // Converts the pointer to seconds and sets the width to its distance from the fixed
            // left edge. Example: left edge 300 s and pointer at 720 s give 420 s; a pointer at
            // 250 s, left of the edge, clamps to one second.
            if (string.IsNullOrEmpty(_dragRowKey)) return false;

            var xAxis = _plotModel?.Axes.FirstOrDefault(a => a.Key == XAxisKey);
            if (xAxis == null) return false;

            var dataX = xAxis.InverseTransform(position.X);
            var clampedDuration = Math.Max(MinimumDurationSeconds, dataX - _dragLeftEdgeSeconds);

            // Once set, _dragMoved stays set for the rest of the drag, even if the pointer returns
            // to its start.
            if (Math.Abs(clampedDuration - _dragLatestDuration.TotalSeconds) > DragMoveThresholdSeconds) _dragMoved = true;

            _dragLatestDuration = TimeSpan.FromSeconds(clampedDuration);

            // Only annotations move here; nothing is written to the assessment until release.
            UpdateRectanglesForDrag(_dragRowKey, _dragLeftEdgeSeconds, clampedDuration);
            _plotModel?.InvalidatePlot(false);
            return true;
        }

        // Resize the dragged group (anchored at its left edge) and shift every
        // later group so the bars stay contiguous.
        private void UpdateRectanglesForDrag(string rowKey, double leftEdgeSeconds, double newDurationSeconds)
        {
            // Example: rows spanning 0–300, 300–600 and 600–900 s; dragging the first to 400 s
            // moves the second to 400–700 and the third to 700–1000, each keeping its width. The
            // axis range is not changed, so bars may run past the visible end.
            var groupIndex = _rectangleGroups.FindIndex(g => g.RowKey == rowKey);
            if (groupIndex < 0) return;

            var rightEdgeSeconds = leftEdgeSeconds + newDurationSeconds;
            var group = _rectangleGroups[groupIndex];

            foreach (var rect in group.Rectangles) rect.MaximumX = rightEdgeSeconds;
            if (group.RightEdge != null) group.RightEdge.X = rightEdgeSeconds;

            // Cascade only groups strictly after the dragged group.
            // The dragged group's own start never changes.
            var shiftSeconds = rightEdgeSeconds;
            for (var i = groupIndex + 1; i < _rectangleGroups.Count; i++)
            {
                var shifted = _rectangleGroups[i];
                if (shifted.Rectangles.Count == 0) continue;

                var origDuration = shifted.Rectangles[0].MaximumX - shifted.Rectangles[0].MinimumX;

                foreach (var r in shifted.Rectangles)
                {
                    r.MinimumX = shiftSeconds;
                    r.MaximumX = shiftSeconds + origDuration;
                }
                if (shifted.RightEdge != null) shifted.RightEdge.X = shiftSeconds + origDuration;

                shiftSeconds += origDuration;
            }
        }

        private void ApplyDragDuration(string rowKey, TimeSpan duration)
        {
            // The new width is stored as the row's Duration override in hh:mm:ss; Rebuild reads it
            // back through ResolveOverrideDuration.
            if (_assessment == null) return;

            var durationText = duration.ToString(DurationOverrideFormat, System.Globalization.CultureInfo.InvariantCulture);
            _assessment.SetOverride(rowKey, "Duration", durationText);
        }

        private void CaptureRightClickContext(ScreenPoint position)
        {
            // The time under the pointer is recorded with the row, or NaN when there is no time
            // axis.
            var xAxis = _plotModel?.Axes.FirstOrDefault(a => a.Key == XAxisKey);
            _rightClickXSeconds = xAxis != null ? xAxis.InverseTransform(position.X) : double.NaN;
            // Only the X position decides the row, so a click above the bars still selects the row
            // whose span contains it; null when no span does.
            _rightClickRowKey = FindGroupAtScreenX(position)?.RowKey;

            // Both notifications make menu bindings re-read the remove state and the candidate
            // list for this click.
            RaisePropertyChanged(nameof(CanRemoveCalculation));
            RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
        }

        /// <summary>
        /// Groups are checked in order, so on a shared boundary the left row wins.
        /// </summary>
        private RectangleGroup FindGroupAtScreenX(ScreenPoint position)
        {
            foreach (var group in _rectangleGroups)
            {
                if (group.Rectangles.Count == 0) continue;
                var rect = group.Rectangles[0];
                var axis = rect.XAxis;
                if (axis == null) continue;

                var minPixel = axis.Transform(rect.MinimumX);
                var maxPixel = axis.Transform(rect.MaximumX);

                if (position.X >= minPixel && position.X <= maxPixel) return group;
            }

            return null;
        }

        // Lazily produce the calculations that are not already part of this
        // assessment so the context menu can present the "Add calculation"
        // entry with just the eligible candidates rather than the entire
        // project catalogue.
        public IEnumerable<Calculation> AvailableCalculationsToAdd
        {
            get
            {
                // The iterator body runs again on each enumeration, so raising the property change
                // is enough for bindings to see current parts; null entries and calculations
                // flagged as part of another are also dropped.
                var project = _projectService?.CurrentProject;
                if (project == null || _assessment == null) yield break;

                var existing = _assessment.CalculationParts ?? new List<string>();
                foreach (var calc in project.Calculations)
                {
                    if (calc == null) continue;
                    if (calc.IsPartOfAnotherCalculation) continue;
                    if (existing.Contains(calc.ID)) continue;

                    yield return calc;
                }
            }
        }

        public bool CanRemoveCalculation
        {
            // The TOTAL row can never be removed, and without a right-clicked row there is nothing
            // to remove.
            get => _assessment != null && !string.IsNullOrEmpty(_rightClickRowKey) &&
                   !string.Equals(_rightClickRowKey, "TOTAL", StringComparison.Ordinal);
        }

        public ICommand AddCalculationCommand
        {
            get
            {
                _addCalculationCommand ??= new MvxCommand<Calculation>(AddCalculation);
                return _addCalculationCommand;
            }
        }

        private void AddCalculation(Calculation calculation)
        {
            if (_assessment == null || calculation == null) return;

            var existing = _assessment.CalculationParts;
            // The same calculation is never added twice.
            if (existing != null && existing.Contains(calculation.ID)) return;

            // The new calculation goes after the right-clicked row, or at the end.
            var insertIndex = ResolveInsertIndex();
            _assessment.Insert(insertIndex, calculation);
            MarkProjectDirty();
            RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
        }

        /// <summary>
        /// Example: parts [A, B, C] with B right-clicked give index 2; no clicked row, or a key not
        /// in the list such as TOTAL, gives 3.
        /// </summary>
        private int ResolveInsertIndex()
        {
            var parts = _assessment?.CalculationParts;
            if (parts == null) return 0;
            if (string.IsNullOrEmpty(_rightClickRowKey)) return parts.Count;

            var rowIndex = parts.IndexOf(_rightClickRowKey);
            return rowIndex < 0 ? parts.Count : rowIndex + 1;
        }

        public ICommand RemoveCalculationCommand
        {
            get
            {
                // The can-execute check reads CanRemoveCalculation, which depends on the last
                // right-click or long press.
                _removeCalculationCommand ??= new MvxCommand(RemoveCalculation,
                    () => CanRemoveCalculation);
                return _removeCalculationCommand;
            }
        }

        private void RemoveCalculation()
        {
            if (_assessment == null || string.IsNullOrEmpty(_rightClickRowKey)) return;

            // The clicked row key is cleared only after a successful remove, so a failed remove
            // leaves the menu state unchanged.
            var didRemove = _assessment.Remove(_rightClickRowKey);

            if (didRemove)
            {
                _rightClickRowKey = null;
                MarkProjectDirty();
                RaisePropertyChanged(nameof(CanRemoveCalculation));
                RaisePropertyChanged(nameof(AvailableCalculationsToAdd));
            }
        }

        private void MarkProjectDirty()
        {
            // Adding or removing a row marks the open project as changed; drag commits do not call
            // this.
            if (_projectService?.CurrentProject != null) _projectService.CurrentProject.IsDirty = true;
        }

        private string _localizableString;
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public ICommand CopyPlotSVGCommand { get; }

        private void CopyPlotSVG()
        {
            // Hands the currently published model, annotations and any drag preview included, to
            // the shared SVG copy helper.
            LabeledProfilePlotModel.SvgCopyAnnotations(PlotModel);
        }

        /// <summary>
        /// Rectangles[0] is always the LAeq bar and gives the row's time span for hit tests and
        /// drags; RightEdge is the vertical line at its end.
        /// </summary>
        private sealed class RectangleGroup
        {
            public string RowKey;
            public LineAnnotation RightEdge;
            public List<RectangleAnnotation> Rectangles { get; } = new List<RectangleAnnotation>();
        }
    }
}
