using System;
using System.Linq;
using OxyPlot;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Office spectrum plot. Measured spectra (columns and pins) draw as the spectrum plot; the
    /// building-acoustics level curves (line, area, dashed) draw as the overview, with a cursor the
    /// plot moves itself and a selection per function (SuppFunc).
    /// </summary>
    public class BKSpectrumPlotModelOffice : OverviewSpectrumPlotModel
    {
        public event EventHandler<OxyMouseDownEventArgs> DBLabelPressed;
        public event EventHandler<CursorActionEventArgs> CursorAction;
        public event EventHandler<SelectedViewEventArgs> SelectedViewEvent;
        /// <summary>Raised with the dB axis as sender when the user changed its range.</summary>
        public event EventHandler DbAxisChanged;
        public event EventHandler<ScreenPoint> ContextMenuRequested;
        public event EventHandler ContextMenuRemoveRequested;
        public event EventHandler NotifyTouchStarted;
        public event EventHandler DoubleTouchOnDBAxis;

        private const int DoubleTouchMaxIntervalMs = 300;
        private const int LongPressDelayMs = 500;
        private bool _trackMouse;
        private bool _touchInProgress;
        private bool _longPressActive;
        private DateTime _lastTouchOnDBAxis;
        private ScreenPoint _initialTouchPoint;
        private System.Timers.Timer _longPressTimer;
        protected bool _selected;

        public SuppFunc SuppFunc { get; set; }
        /// <summary>Reverberation times: autoscaling starts the axis at zero.</summary>
        public bool MinAxisToZero { get; set; }
        /// <summary>Set while the plot shows the low-frequency T2 (a reverberation time), scaled as MinAxisToZero.</summary>
        public bool ISLFT2 { get; set; }
        /// <summary>Marks the plots of the sound power (SPC) views.</summary>
        public bool IsSPC { get; set; }
        /// <summary>Mouse input is left to OxyPlot and the view model; the plot neither selects itself nor moves its cursor on clicks.</summary>
        public bool UseNativeMousehandling { get; set; }
        protected IPlotService PlotService { get; }
        protected IProjectService ProjectService { get; }

        public virtual bool Selected
        {
            get => _selected;
            set
            {
                // Setting the same value again is ignored, so no redraw and no second event.
                if (value == Selected)
                    return;
                _selected = value;
                SetCursorVisibility(Selected);
                InvalidatePlot(true);
                if (Selected)
                    SelectedViewEvent?.Invoke(this, new SelectedViewEventArgs(SuppFunc));
            }
        }

        /// <summary>
        /// The plot handles pointer input itself only while it shows overview curves and only
        /// without UseNativeMousehandling; measured spectra (and an empty plot) keep the view
        /// model's handling.
        /// </summary>
        private bool OwnInteraction => !UseNativeMousehandling && SeriesValues.Count > 0 && !ShowsMeasuredSpectrum;

        private bool ShowsMeasuredSpectrum => SeriesValues.Keys.Any(k => k.type == typeof(BKColumnSeries) || k.type == typeof(ColumnSeries)
            || k.type == typeof(BKScatterSeries) || k.type == typeof(ScatterSeries));
        public int FirstBand { get; set; } = -1;

        public int NoOfBands { get; set; } = -1;
        private readonly IProgramSettings _programSettings;

        public BKSpectrumPlotModelOffice(IProgramSettings programSettings)
        {
            DefaultFontSize = 12;
            // Only the left and top margins are fixed; right and bottom keep their current values.
            PlotMargins = new OxyThickness(50, 25, PlotMargins.Right, PlotMargins.Bottom);
            MaxBroadbandPins = 5;

            // All three Y axes forward their label clicks through the one DBLabelPressed event, so
            // subscribers need not know which axis is active.
            DBAxis.DBLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            VibrationAxis.DBLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            LogarithmicYAxis.LogLabelPressed += (s, e) => DBLabelPressed?.Invoke(s, e);

            DBAxis.IsZoomEnabled = true;
            VibrationAxis.IsZoomEnabled = true;
            LogarithmicYAxis.IsZoomEnabled = true;

            _programSettings = programSettings;
            // Starts as the spectrum plot (the overview's constructor widened the bands axis and
            // hid the broadband one); the overview cursor shows once a curve plot is selected or filled.
            BandsAxis.EndPosition = 0.8;
            BbAxis.IsAxisVisible = true;
            SetCursorVisibility(false);
        }

        /// <summary>Building-acoustics plot (background and sound power result views).</summary>
        public BKSpectrumPlotModelOffice(IPlotService plotService, IProjectService projectService) : this((IProgramSettings)null)
        {
            MaxBroadbandPins = 0;
            PlotService = plotService;
            ProjectService = projectService;
        }

        protected override void RecalculateSeriesDisplay()
        {
            lock (SyncRoot)
            {
                // Both drawings leave an empty store blank.
                if (SeriesValues.Count == 0)
                    Series.Clear();
                else if (ShowsMeasuredSpectrum)
                {
                    BbAxis.IsAxisVisible = true;
                    RecalculateSpectrumSeriesDisplay();
                }
                else
                {
                    // As the overview's constructor sets them.
                    BbAxis.IsAxisVisible = false;
                    BandsAxis.EndPosition = 1.0;
                    base.RecalculateSeriesDisplay();
                    // The overview draws the first line; the further ones (positions of a maximized
                    // view, averages collected in one plot) are drawn too, as the result office plot
                    // draws all its lines.
                    foreach (var line in SeriesValues.Where(v => v.Key.type == typeof(LineSeries)).Skip(1))
                        Series.Add(line.Value.bandValues.ToLineSeries(GraphColors.First().Value.line));
                }
            }
        }

        public void InvokeDbAxisChanged() => DbAxisChanged?.Invoke(DBAxis, EventArgs.Empty);

        public virtual void UpdateCursor(int index)
        {
            // The index change and CursorAction are one update batch; Category goes back to the bands.
            BeginUpdates();
            Category = -1;
            SelectedIndex = index;
            CursorAction?.Invoke(this, new CursorActionEventArgs(SuppFunc, SelectedIndex));
            EndUpdates();
        }

        public override void AutoScaleDBAxis()
        {
            if (!(MinAxisToZero || ISLFT2))
            {
                base.AutoScaleDBAxis();
                return;
            }
            if (!AutoscaleEnabled)
                return;
            lock (SyncRoot)
            {
                DBAxis.AutoScaleSpectras();
                DBAxis.IsZoomEnabled = NativeInteraction;
                DBAxis.IsPanEnabled = NativeInteraction;
            }
            InvokeAutoScaleDBAxis();
            InvalidatePlot(true);
        }

        protected override void OnKeyDown(object sender, OxyKeyEventArgs e)
        {
            if (!OwnInteraction)
            {
                base.OnKeyDown(sender, e);
                return;
            }
            // Up and Down go to the result table; Left and Right move the cursor within the curve.
            if (e.Key == OxyKey.Up || e.Key == OxyKey.Down)
            {
                PlotService?.RaiseKeyPressed(e.Key);
                return;
            }
            var count = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(LineSeries)).Value.bandValues?.Count ?? 0;
            if (count == 0)
                return;
            int index = e.Key == OxyKey.Left ? SelectedIndex - 1 : e.Key == OxyKey.Right ? SelectedIndex + 1 : SelectedIndex;
            UpdateCursor(Math.Max(0, Math.Min(count - 1, index)));
        }

        public override void HandleMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            base.HandleMouseDown(sender, e);
            if (!OwnInteraction)
                return;
            if (!Selected)
                Selected = true;
            // A click on the dB axis never moves the cursor; a double click autoscales it.
            if (IsDBAxisHit(e.Position))
            {
                if (e.ClickCount > 1)
                {
                    AutoScaleDBAxis();
                    InvokeDbAxisChanged();
                }
            }
            else
            {
                HandleMousePosition(e.Position);
                _trackMouse = true;
                e.Handled = true;
            }
        }

        public override void HandleMouseMove(object sender, OxyMouseEventArgs e)
        {
            base.HandleMouseMove(sender, e);
            if (_trackMouse && OwnInteraction)
                e.Handled = HandleMousePosition(e.Position);
        }

        public override void HandleMouseUp(object sender, OxyMouseEventArgs e)
        {
            base.HandleMouseUp(sender, e);
            _trackMouse = false;
        }

        public override void HandleTouchStarted(object sender, OxyTouchEventArgs e)
        {
            base.HandleTouchStarted(sender, e);
            // Any new touch first dismisses an open context menu.
            ContextMenuRemoveRequested?.Invoke(this, EventArgs.Empty);
            _touchInProgress = true;
            _initialTouchPoint = e.Position;
            if (IsDBAxisHit(e.Position))
            {
                // Two taps within 300 ms; a third quick tap starts a new pair.
                if ((DateTime.UtcNow - _lastTouchOnDBAxis).TotalMilliseconds <= DoubleTouchMaxIntervalMs)
                {
                    _lastTouchOnDBAxis = DateTime.MinValue;
                    DoubleTouchOnDBAxis?.Invoke(this, EventArgs.Empty);
                    if (OwnInteraction)
                    {
                        AutoScaleDBAxis();
                        InvokeDbAxisChanged();
                    }
                }
                else
                    _lastTouchOnDBAxis = DateTime.UtcNow;
                return;
            }
            NotifyTouchStarted?.Invoke(this, EventArgs.Empty);
            // A finger held 500 ms without moving asks for the context menu when it lifts.
            CancelLongPressTimer();
            _longPressTimer = new System.Timers.Timer(LongPressDelayMs) { AutoReset = false };
            _longPressTimer.Elapsed += LongPressTimerElapsed;
            _longPressTimer.Start();
            if (!OwnInteraction)
                return;
            if (!Selected)
                Selected = true;
            HandleMousePosition(e.Position);
            _trackMouse = true;
            e.Handled = true;
        }

        public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (_initialTouchPoint.DistanceTo(e.Position) > 3.5)
            {
                CancelLongPressTimer();
                _longPressActive = false;
            }
            base.HandleTouchDelta(sender, e);
            if (_trackMouse && OwnInteraction)
                e.Handled = HandleMousePosition(e.Position);
        }

        public override void HandleTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            base.HandleTouchCompleted(sender, e);
            _touchInProgress = false;
            if (_longPressActive)
                ContextMenuRequested?.Invoke(this, e.Position);
            _longPressActive = false;
            CancelLongPressTimer();
            _trackMouse = false;
        }

        private void CancelLongPressTimer()
        {
            var timer = System.Threading.Interlocked.Exchange(ref _longPressTimer, null);
            if (timer == null)
                return;
            timer.Elapsed -= LongPressTimerElapsed;
            timer.Dispose();
        }

        private void LongPressTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A timer that was replaced or cancelled since it fired no longer belongs to the
            // current touch.
            if (System.Threading.Interlocked.CompareExchange(ref _longPressTimer, null, (System.Timers.Timer)sender) != sender)
                return;
            ((System.Timers.Timer)sender).Dispose();
            // A touch that already ended records no long press.
            _longPressActive = _touchInProgress;
        }

        /// <summary>
        /// Moves the cursor to the band under the pointer; false (unhandled) outside the plot area,
        /// over the dB axis or without a curve.
        /// </summary>
        private bool HandleMousePosition(ScreenPoint position)
        {
            if (position.X < PlotArea.Left || position.X > PlotArea.Right || IsDBAxisHit(position) || !SeriesValues.Any(s => s.Key.type == typeof(LineSeries) && s.Value.bandValues.Count > 0))
                return false;
            UpdateCursor(Math.Min(LabelsCount - 1, GetBandAxisIndex(position.X)));
            return true;
        }

        protected override void AddLoudnessSerie(bool useEngineeringUnit)
        {
            // Loudness contours are skipped for engineering units and until a band count has been
            // set; NoOfBands starts at -1.
            if (useEngineeringUnit || NoOfBands <= 0)
                return;
            // The band value and contour version must be set on the shared instance before any
            // PhonTodB call below.
            CPBToneDM.Instance().BandValue = (short)FirstBand; // For the loudness calculation
            CPBToneDM.Instance().ToneISO226Version = (CPBToneDM.ToneISO226RefVersion)_programSettings.ToneAssessmentContour;

            // Eleven contours from 100 down to 0 phon in steps of 10; the base series is added
            // after them.
            for (var phon = 100.0; phon >= 0; phon -= 10)
                CreateLoudnessSerie(phon, useEngineeringUnit);
            base.AddLoudnessSerie(useEngineeringUnit);
        }

        private void CreateLoudnessSerie(double phonValue, bool isvibration)
        {
            var serie = new BKLineSeries
            {
                Color = BKColors.BrandGreen.ToOxyColor(),
                XAxisKey = "BandsAxis",
                YAxisKey = isvibration ? VibrationAxis.Key : DBAxis.Key,
                StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                Tag = $"LoudnessSerie{phonValue}"
            };


            for (int i = 0; i < NoOfBands; i++)
            {
                // Band indices run from 0, relative to FirstBand as set on the shared instance.
                var dBValue = CPBToneDM.Instance().PhonTodB(phonValue, (short)i); //Mapper fra phon til dB
                // Values outside the open range -300 to 300 dB, including NaN, are left out, so a
                // contour can have gaps.
                if (!(dBValue > -300 && dBValue < 300))
                    continue;

                serie.Points.Add(new DataPoint(i, isvibration ? dBValue.ToEngineeringUnit() : dBValue));
            }

            Series.Add(serie);
            // Axes are bound after the series is added to the model.
            serie.SetAxes();
        }
    }
}
