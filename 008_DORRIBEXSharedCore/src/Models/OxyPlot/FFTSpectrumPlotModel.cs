/*
 * Draws an FFT spectrum as a single line series and layers cursors, range selections and tone
 * markings over it as annotations. The frequency axis can be swapped between a linear and a
 * logarithmic variant, and the level axis can be a dB axis or a logarithmic one. UpdateSpectrum
 * replaces the series, sets the frequency-axis limits from the spectrum and records whether the
 * data is vibration. That flag, together with UseEngineeringUnit and YAxisScaling, decides which
 * level axis is visible. Overlay lines are found only by their Tag strings: "FFTAuxCursor" for the
 * fundamental, "FFTCursorN" for harmonic or sideband lines and "Tone" for tone marks. Dragging a
 * tagged line updates AuxCursor or SidebandsDelta, and UpdateHarmonics and UpdateSidebands then
 * move, add or drop lines to match.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Extends BKPlotModel, which supplies DBAxis, LogarithmicYAxis, SyncRoot, AutoscaleEnabled,
    /// IsWindows and BeginUpdates/EndUpdates as used below. The constructor assigns both Y axes
    /// itself.
    /// </summary>
    public class FFTSpectrumPlotModel : BKPlotModel
    {
        // Axes
        public Axis BandsAxis { get; set; }
        /// <summary>
        /// Both frequency axes live for the model's whole life, but only the one held in BandsAxis
        /// is in Axes. Both carry the key "BandsAxis", so every series and annotation that names
        /// that key finds whichever axis is current.
        /// </summary>
        private readonly BKLinearXAxis _linearAxis;
        private readonly BKLogarithmicXAxis _logarithmicAxis;

        /// <summary>
        /// Set from the last spectrum passed to UpdateSpectrum. Until a vibration spectrum has
        /// arrived, UseEngineeringUnit reads as false.
        /// </summary>
        private bool _isVibration;
        /// <summary>
        /// Guard checked at the start of UpdateSpectrum. A nested or overlapping call returns false
        /// instead of clearing and rebuilding the series a second time.
        /// </summary>
        private bool _isUpdating;

        /// <summary>
        /// Downward screen offset in pixels for labels anchored at the bottom of the visible dB
        /// range. Positive Y moves the text below its anchor.
        /// </summary>
        private const int CursorTimeAnnotationOffset = 18;

        // Menu
        private bool _nativeInteraction; // "true" is for Windows only as Natvie PC has no web browser. This allows user to select data banks similar to the old desktop application
        public bool NativeInteraction
        {
            get { return _nativeInteraction; }
            set
            {
                // Zoom is switched only on the axis that is BandsAxis at this moment. An axis
                // swapped in later by XScaling keeps its own IsZoomEnabled, which the constructor
                // sets to false.
                BandsAxis.IsZoomEnabled = value;
                _nativeInteraction = value;
            }
        }

        #region Selection Annotations
        private RectangleAnnotation SelectionAnnotation;
        private BkMultiAxisLine StartLineAnnotation;
        private BkMultiAxisLine EndLineAnnotation;

        /// <summary>
        /// True while the selection rectangle is in the plot. UpdateMainCursor does nothing while
        /// this holds, and SetSelectionRange takes the rectangle out when it spans the whole
        /// visible axis.
        /// </summary>
        public bool RangeShown => Annotations.Contains(SelectionAnnotation);
        public (double, double) RangeBorders => (SelectionAnnotation.MinimumX, SelectionAnnotation.MaximumX);

        private RectangleAnnotation CursorSelectionAnnotation;
        private BkMultiAxisLine CursorStartLineAnnotation;
        private BkMultiAxisLine CursorEndLineAnnotation;
        /// <summary>
        /// Returns the main cursor line's X, which is a value on BandsAxis.
        /// </summary>
        public double CursorTime => MainCursor.X;
        public bool CursorRangeShown => Annotations.Contains(CursorSelectionAnnotation);
        public (double, double) CursorRangeBorders => (CursorSelectionAnnotation.MinimumX, CursorSelectionAnnotation.MaximumX);

        private CursorTextAnnotation _cursorStartTextAnnotation;
        public CursorTextAnnotation CursorStartTextAnnotation => _cursorStartTextAnnotation;

        private CursorTextAnnotation _cursorEndTextAnnotation;
        public CursorTextAnnotation CursorEndTextAnnotation => _cursorEndTextAnnotation;

        private CursorTextAnnotation _startTextAnnotation;
        public CursorTextAnnotation StartTextAnnotation => _startTextAnnotation;

        private CursorTextAnnotation _endTextAnnotation;
        public CursorTextAnnotation EndTextAnnotation => _endTextAnnotation;

        #endregion


        #region Cursors
        /// <summary>
        /// The cursor line and its top and bottom circle markers always get the same X, and
        /// UpdateMainCursor moves all three together.
        /// </summary>
        public readonly BkMultiAxisLine MainCursor;

        public BkCursorCircles MainCursorTop;
        public BkCursorCircles MainCursorBottom;
        public readonly CursorTextAnnotation CursorFrequencyAnnotation;

        /// <summary>
        /// Fundamental frequency for harmonic and sideband lines. It is set by dragging
        /// (HandleCursor, HandleHarmonicCursor) and by UpdateMainCursor in MainCursor mode.
        /// Assigning it raises no event, so the drag code raises AuxCursorEvent itself.
        /// </summary>
        public double AuxCursor { get; set; } // A "second" cursor used for marking harmonics of a distinct frequency or 1x rotational speed

        #endregion

        /// <summary>
        /// Read only by HandleTouchDelta, where it enables pinch forwarding and the extra event
        /// routing used on phones.
        /// </summary>
        public bool IsInPhoneMode;

        // Y-Axis Label
        public event EventHandler<OxyMouseDownEventArgs> DBLabelPressed;

        // Handle touch on the OxyPlotView directly so it can be used also when zoomed in (min/max signal amplitude)
        public event EventHandler<OxyTouchEventArgs> HandleTouchDeltaEvent;

        private bool _useEngineeringUnit;
        public bool UseEngineeringUnit
        {
            // Engineering units apply only to vibration data, because the stored flag is ANDed
            // with _isVibration. A flag set to true on non-vibration data still reads as false
            // here.
            get { return _useEngineeringUnit && _isVibration; }
            set
            {
                _useEngineeringUnit = value;
                UpdateEngineeringUnit();
            }
        }

        /// <summary>
        /// Leaves exactly one Y axis visible. The dB axis stays visible unless engineering units
        /// apply and YAxisScaling is not Linear. Example: vibration data, engineering on and
        /// Logarithmic scaling hides the dB axis and shows the logarithmic one. The YAxisScaling
        /// setter does not call this, so a new scaling takes effect at the next UseEngineeringUnit
        /// assignment or UpdateSpectrum.
        /// </summary>
        private void UpdateEngineeringUnit()
        {
            DBAxis.IsAxisVisible = !UseEngineeringUnit || YAxisScaling == AxisScalings.Linear;
            LogarithmicYAxis.IsAxisVisible = !DBAxis.IsAxisVisible;
        }


        private AxisScalings _xScaling;
        public AxisScalings XScaling
        {
            get { return _xScaling; }
            set
            {
                _xScaling = value;
                // The incoming axis first copies the outgoing axis's limits and current zoom, so
                // the visible span survives the swap. The Axes exchange itself is bracketed by
                // BeginUpdates and EndUpdates(true).
                Axis newAxis = XScaling == AxisScalings.Logarithmic ? _logarithmicAxis : _linearAxis;
                newAxis.Minimum = BandsAxis.Minimum;
                newAxis.AbsoluteMinimum = BandsAxis.AbsoluteMinimum;
                newAxis.Maximum = BandsAxis.Maximum;
                newAxis.AbsoluteMaximum = BandsAxis.AbsoluteMaximum;
                newAxis.Zoom(BandsAxis.ActualMinimum, BandsAxis.ActualMaximum);
                BeginUpdates();
                Axes.Remove(BandsAxis);
                BandsAxis = newAxis;
                Axes.Add(BandsAxis);
                EndUpdates(true);
            }
        }

        public event EventHandler<EventArgs> AuxCursorEvent;
        private AxisScalings _yAxisScaling;
        public AxisScalings YAxisScaling
        {
            get { return _yAxisScaling; }
            set
            {
                // Raises YScalingChangedEvent only on a real change. Axis visibility is not
                // touched here.
                if(_yAxisScaling != value)
                {
                    _yAxisScaling = value;
                    YScalingChangedEvent?.Invoke(this, new EventArgs());
                }
            }
        }
        private FFTCursors _xCursor;
        public event EventHandler<EventArgs> YScalingChangedEvent;
        public FFTCursors XCursor
        {
            get { return _xCursor; }
            set
            {
                if (_xCursor != value)
                {
                    _xCursor = value;
                    // Runs UpdateMainCursor on the thread pool and blocks until it finishes. The
                    // setter therefore returns with the cursor already placed for the new mode; in
                    // MainCursor mode that call also copies the cursor X into AuxCursor.
                    Task.Run(() => UpdateMainCursor()).Wait();
                }
            }
        }

        private int _noOfHarmonics;
        public int NoOfHarmonics
        {
            get { return _noOfHarmonics; }
            set
            {
                // Raises AuxCursorEvent only when the count actually changes. AddHarmonics and
                // UpdateHarmonics read the count from this property each time they run.
                if (_noOfHarmonics != value)
                {
                    _noOfHarmonics = value;
                    AuxCursorEvent?.Invoke(this, new EventArgs());
                }
            }
        }

        // 123 123+/-[(sidebands delta or range size delta)]*N

        private int _noOfSidebands;
        public int NoOfSidebands
        {
            get { return _noOfSidebands; }
            set
            {
                // Read by AddSidebands and UpdateLeftOrRightSidebands as the number of lines per
                // side of the fundamental. Up to twice this many sideband lines can therefore be
                // drawn.
                if (_noOfSidebands != value)
                {
                    _noOfSidebands = value;
                    AuxCursorEvent?.Invoke(this, new EventArgs());
                }
            }
        }

        private double _sidebandsDelta;
        public double SidebandsDelta
        {
            get { return _sidebandsDelta; }
            set
            {
                // Spacing between neighbouring sideband lines. HandleSidebandCursor assigns it
                // while a sideband line is dragged, so listeners learn of the change through
                // AuxCursorEvent raised here.
                if (_sidebandsDelta != value)
                {
                    _sidebandsDelta = value;
                    AuxCursorEvent?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Builds both Y axes and both frequency axes before anything reads them.
        /// InitializeSelectionAnnotations copies DBAxis.TextColor, so it must run after DBAxis
        /// exists. The keys "dBAxis", "LogAxis" and "BandsAxis" are the strings every series and
        /// annotation in this class uses to bind to an axis.
        /// </summary>
        public FFTSpectrumPlotModel() : base()
        {
            _useEngineeringUnit = false;

            DefaultFontSize = IsWindows ? 12 : 14;
            // The left margin is fixed at 50. The top margin becomes 25 only on Windows; elsewhere
            // the inherited value is kept, as are the right and bottom margins.
            PlotMargins = new OxyThickness(50, IsWindows ? 25 : PlotMargins.Top, PlotMargins.Right, PlotMargins.Bottom);
            PlotAreaBorderColor = BKColors.PlotAxisLines.ToOxyColor();
            PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);

            // Pan and zoom are off, so gestures do not move the level range. IsFFT is set on both
            // Y axes.
            DBAxis = new DBAxis()
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = GeneralHelper.TodB100Float(short.MinValue),
                AbsoluteMaximum = 500,
                Minimum = -20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "dBAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                CropGridlines = true,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 0.5,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                IsFFT = true
            };
            // Starts hidden, which matches what UpdateEngineeringUnit gives while engineering
            // units are off. Its limits are 0 to 500, with an initial view of 0 to 120.
            LogarithmicYAxis = new BKLogarithmicYAxis()
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 0,
                AbsoluteMaximum = 500,
                Minimum = 0,
                Maximum = 120,
                MajorStep = 0.1,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "LogAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                CropGridlines = true,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineThickness = 0,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                FontWeight = FontWeights.Normal,
                TitlePosition = 0.5,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                IsAxisVisible = false,
                IsFFT = true,
            };

            // Panning is on and zoom is off. MinimumRange 20 keeps the visible span at least 20
            // units wide. Maximum and AbsoluteMaximum start at different values; UpdateSpectrum
            // overwrites both with the spectrum's last frequency.
            _linearAxis = new BKLinearXAxis
            {
                Position = AxisPosition.Bottom,
                StartPosition = 0,
                EndPosition = 1,
                IsPanEnabled = true,
                IsZoomEnabled = false,
                Minimum = 0,
                Maximum = 25604,
                MinimumRange = 20,
                AbsoluteMinimum = 0,
                AbsoluteMaximum = 25600,
                IsAxisVisible = true,
                Key = "BandsAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 1,
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                AxislineStyle = LineStyle.Solid,
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),
                MinorGridlineStyle = LineStyle.None,
                MinorTickSize = 0,
                LabelFormatter = GeneralHelper.LabelFormatter,

            };

            // Same as the linear axis except that it starts at 4, because a logarithmic axis
            // cannot show 0.
            _logarithmicAxis = new BKLogarithmicXAxis
            {
                Position = AxisPosition.Bottom,
                StartPosition = 0,
                EndPosition = 1,
                IsPanEnabled = true,
                IsZoomEnabled = false,
                Minimum = 4,
                Maximum = 25604,
                MinimumRange = 20,
                AbsoluteMinimum = 4,
                AbsoluteMaximum = 25600,
                IsAxisVisible = true,
                Key = "BandsAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 1,
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                AxislineStyle = LineStyle.Solid,
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),
                MinorGridlineStyle = LineStyle.None,
                MinorTickSize = 0,
                LabelFormatter = GeneralHelper.LabelFormatter,

            };
            // The linear axis is the initial frequency axis; XScaling swaps it for the logarithmic
            // one.
            BandsAxis = _linearAxis;

            // The main cursor is drawn above the series. StickToTop and StickToBottom pin the two
            // circle markers to the top and bottom of the plot area at the cursor's X.
            MainCursor = new BkMultiAxisLine()
            {
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Color = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2.0,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Layer = AnnotationLayer.AboveSeries
            };
            MainCursorTop = new BkCursorCircles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Fill = BKColors.White.ToOxyColor(),
                Shape = MarkerType.Circle,
                Stroke = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToTop = true,
                Offset = 0.001,
            };
            MainCursorBottom = new BkCursorCircles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Fill = BKColors.White.ToOxyColor(),
                Shape = MarkerType.Circle,
                Stroke = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToBottom = true,
                Offset = 0.001,
            };
            // The NaN position leaves the label unplaced until EnsureCursorAnnotations anchors it
            // at the cursor.
            CursorFrequencyAnnotation = new CursorTextAnnotation()
            {
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Background = OxyColors.LightGray,
                Stroke = OxyColors.LightGray,
                TextColor = OxyColors.Black,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "frequency",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };

            // Only these three axes are added here. The logarithmic X axis enters Axes only
            // through the XScaling setter.
            Axes.Add(DBAxis);
            Axes.Add(LogarithmicYAxis);
            Axes.Add(BandsAxis);

            // Y-Axis Label
            DBAxis.DBLabelPressed += (object s, OxyMouseDownEventArgs e) => DBLabelPressed?.Invoke(s, e);
            // Label presses on either Y axis are forwarded through the single DBLabelPressed
            // event, with the original sender passed on.
            LogarithmicYAxis.LogLabelPressed += (object s, OxyMouseDownEventArgs e) => DBLabelPressed?.Invoke(s, e);
            InitializeSelectionAnnotations();
            InvalidatePlot(true);
        }

        public void SetTheme(Color color)
        {

        }


        /// <summary>
        /// Derives two translucent variants of selectionColor. Alpha 70 is used for border lines
        /// and rectangle strokes, and alpha 30 for rectangle fills. Grid colours go to both
        /// frequency axes so a later XScaling swap keeps the theme.
        /// </summary>
        public void SetTheme(Color cursorCircleFillColor, Color selectionColor, Color gridLines)
        {
            OxyColor fillColor = ColorHelper.ToOxyColor(selectionColor.ChangeAlphaTo(70));
            OxyColor borderColor = ColorHelper.ToOxyColor(selectionColor.ChangeAlphaTo(30));
            BeginUpdates();
            MainCursorTop.Fill = ColorHelper.ToOxyColor(cursorCircleFillColor);
            MainCursorBottom.Fill = ColorHelper.ToOxyColor(cursorCircleFillColor);
            SelectionAnnotation.Fill = borderColor;
            StartLineAnnotation.Color = fillColor;
            EndLineAnnotation.Color = fillColor;
            SelectionAnnotation.Stroke = fillColor;
            CursorSelectionAnnotation.Fill = borderColor;
            CursorSelectionAnnotation.Stroke = fillColor;
            CursorStartLineAnnotation.Color = fillColor;
            CursorEndLineAnnotation.Color = fillColor;
            _linearAxis.MajorGridlineColor = ColorHelper.ToOxyColor(gridLines);
            _linearAxis.AxislineColor = ColorHelper.ToOxyColor(gridLines);
            _linearAxis.TicklineColor = ColorHelper.ToOxyColor(gridLines);
            _logarithmicAxis.MajorGridlineColor = ColorHelper.ToOxyColor(gridLines);
            _logarithmicAxis.AxislineColor = ColorHelper.ToOxyColor(gridLines);
            _logarithmicAxis.TicklineColor = ColorHelper.ToOxyColor(gridLines);
            EndUpdates();
        }

        /// <summary>
        /// Returns at once when autoscaling is off or axis is null. The range comes from
        /// OxyPlotExtensions.AutoScaleFFTSpectrum using the model's UseEngineeringUnit; the
        /// useEngineering argument reaches only the base call. Pan and zoom are then turned off on
        /// that axis, and the base call always gets setToMax false.
        /// </summary>
        public override void AutoScaleAxis(Axis axis, bool useEngineering = false, bool setToMax = false)
        {
            if (!AutoscaleEnabled || axis == null) return;

            lock (SyncRoot)
            {
                OxyPlotExtensions.AutoScaleFFTSpectrum(axis!, UseEngineeringUnit, setToMax);
                axis.IsZoomEnabled = false;
                axis.IsPanEnabled = false;
            }
            base.AutoScaleAxis(axis ?? DBAxis, useEngineering, false);
        }

        /// <summary>
        /// Creates two parallel annotation sets: the selection range and the cursor range used by
        /// delta cursors. Each set has a rectangle, start and end lines and start and end labels.
        /// Nothing is added to Annotations here; the Set...Range and Show...Borders methods add
        /// them. Both sets use the line Tags "StartBorder" and "EndBorder".
        /// </summary>
        private void InitializeSelectionAnnotations()
        {
            SelectionAnnotation = new RectangleAnnotation
            {
                Fill = ColorHelper.ToOxyColor(BKColors.BrandDarkGreen.ChangeAlphaTo(30)),
                StrokeThickness = 1.0,
                Stroke = BKColors.BrandGreenDark.ToOxyColor(),
                YAxisKey = "dBAxis",
            };
            StartLineAnnotation = new BkMultiAxisLine()
            {
                Color = BKColors.Black.ToOxyColor(),
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "StartBorder",
                YAxisKey = "dBAxis"
            };
            EndLineAnnotation = new BkMultiAxisLine()
            {
                Color = BKColors.Black.ToOxyColor(),
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "EndBorder",
                YAxisKey = "dBAxis"
            };
            _startTextAnnotation = new CursorTextAnnotation
            {
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "StartTextAnnotation",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
            _endTextAnnotation = new CursorTextAnnotation()
            {
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "EndTextAnnotation",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
            CursorSelectionAnnotation = new RectangleAnnotation
            {
                Fill = OxyColor.FromArgb(50, BKColors.PrimaryYellow.R, BKColors.PrimaryYellow.G, BKColors.PrimaryYellow.B),
                StrokeThickness = 1.0,
                Stroke = BKColors.BrandGreenDark.ToOxyColor(),
                YAxisKey = "dBAxis",
            };
            CursorStartLineAnnotation = new BkMultiAxisLine()
            {
                Color = BKColors.Black.ToOxyColor(),
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "StartBorder",
                YAxisKey = "dBAxis"
            };
            CursorEndLineAnnotation = new BkMultiAxisLine()
            {
                Color = BKColors.Black.ToOxyColor(),
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "EndBorder",
                YAxisKey = "dBAxis"
            };
            _cursorStartTextAnnotation = new CursorTextAnnotation()
            {
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "CursorStartTextAnnotation",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
            _cursorEndTextAnnotation = new CursorTextAnnotation()
            {
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "CursorEndTextAnnotation",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
            // The labels still sit at NaN, NaN at this point, so only their Y is set and X stays
            // NaN until a range is set.
            RealignRangeLabels();
        }

        /// <summary>
        /// Keeps each selection label's X and moves its Y to the bottom of the visible dB range.
        /// This lets the labels follow after the dB axis is rescaled. It changes the label objects
        /// whether or not they are currently in the plot.
        /// </summary>
        public void RealignRangeLabels()
        {
            foreach (var textAnnotation in new[] { _startTextAnnotation, _endTextAnnotation })
            {
                DataPoint position = textAnnotation.TextPosition;
                textAnnotation.TextPosition = new DataPoint(position.X, DBAxis.ActualMinimum);
            }
        }

        /// <summary>
        /// Same bottom realignment for the cursor-range labels. EnsureCursorAnnotations calls this
        /// while the cursor range is shown.
        /// </summary>
        public void RealignCursorLabels()
        {
            foreach (var textAnnotation in new[] { _cursorStartTextAnnotation, _cursorEndTextAnnotation })
            {
                DataPoint position = textAnnotation.TextPosition;
                textAnnotation.TextPosition = new DataPoint(position.X, DBAxis.ActualMinimum);
            }
        }

        /// <summary>
        /// Removes the cursor line, both circles and the cursor text labels. UpdateMainCursor adds
        /// them back.
        /// </summary>
        public void HideMainCursor()
        {
            if (Annotations.Contains(MainCursor)) Annotations.Remove(MainCursor);
            if (Annotations.Contains(MainCursorTop)) Annotations.Remove(MainCursorTop);
            if (Annotations.Contains(MainCursorBottom)) Annotations.Remove(MainCursorBottom);
            HideMainCursorAnnotations();
            
            InvalidatePlot(false);
        }

        public void HideMainCursorAnnotations()
        {
            // When no annotation matches, FirstOrDefault yields null and the Contains check skips
            // the Remove.
            var valueAnnotation = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string && a.Tag.Equals("value"));
            if (Annotations.Contains(valueAnnotation)) Annotations.Remove(valueAnnotation);

            var freqAnnotation = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string && a.Tag.Equals("frequency"));
            if (Annotations.Contains(freqAnnotation)) Annotations.Remove(freqAnnotation);
        }

        /// <summary>
        /// Acts only while the rectangle is in the plot. It then removes the rectangle and, through
        /// HideSelectionBorders, its lines and labels.
        /// </summary>
        public void HideRange()
        {
            if (RangeShown)
            {
                Annotations.Remove(SelectionAnnotation);
                HideSelectionBorders();
            }
        }

        /// <summary>
        /// Cursor-range counterpart of HideRange. It is keyed on the cursor rectangle being
        /// present.
        /// </summary>
        public void HideCursorRange()
        {
            if (CursorRangeShown)
            {
                Annotations.Remove(CursorSelectionAnnotation);
                HideCursorSelectionBorders();
            }
        }

        /// <summary>
        /// Adds the rectangle and both labels when they are absent, then positions them; the labels
        /// sit at the bottom of the dB range, offset downward. Label text truncates toward zero, so
        /// 1234.7 becomes "1234 Hz". A range matching the visible axis limits removes the rectangle
        /// again while keeping the labels. The closing UpdateMainCursor returns early while the
        /// separate selection rectangle is shown.
        /// </summary>
        public void SetCursorSelectionRange(double start, double end)
        {

            if (!Annotations.Contains(CursorSelectionAnnotation))
                Annotations.Add(CursorSelectionAnnotation);
            if (!Annotations.Contains(_cursorStartTextAnnotation))
                Annotations.Add(_cursorStartTextAnnotation);
            if (!Annotations.Contains(_cursorEndTextAnnotation))
                Annotations.Add(_cursorEndTextAnnotation);

            CursorSelectionAnnotation.MinimumX = start;
            CursorSelectionAnnotation.MaximumX = end;
            _cursorStartTextAnnotation.TextPosition = new DataPoint(start, DBAxis.ActualMinimum);
            _cursorStartTextAnnotation.Text = $"{(int)start} Hz";
            _cursorStartTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
            _cursorEndTextAnnotation.TextPosition = new DataPoint(end, DBAxis.ActualMinimum);
            _cursorEndTextAnnotation.Text = $"{(int)end} Hz";
            _cursorEndTextAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);

            // The tolerances are 1e-7 on the start and 1e-8 on the end. Both limits must match for
            // the rectangle to be dropped.
            if (Math.Abs(BandsAxis.ActualMinimum - start) < 0.0000001 && Math.Abs(BandsAxis.ActualMaximum - end) < 0.00000001)
                Annotations.Remove(CursorSelectionAnnotation);

            UpdateMainCursor();
        }

        /// <summary>
        /// Taken under SyncRoot like the other annotation changes. The line appears in the plot
        /// only after ShowCursorRangeBorders has added it.
        /// </summary>
        public void SetCursorStartBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                CursorStartLineAnnotation.StrokeThickness = thickness;
            }
        }

        public void SetCursorEndBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                CursorEndLineAnnotation.StrokeThickness = thickness;
            }
        }

        /// <summary>
        /// Selection-range counterpart of SetCursorSelectionRange, with the label offset written as
        /// 18 directly. UpdateMainCursor returns immediately while RangeShown is true. So the
        /// closing call places the cursor only when the rectangle was just removed for spanning the
        /// whole view.
        /// </summary>
        public void SetSelectionRange(double start, double end)
        {
            if (!RangeShown) Annotations.Add(SelectionAnnotation);
            if (!Annotations.Contains(_startTextAnnotation))
                Annotations.Add(_startTextAnnotation);
            if (!Annotations.Contains(_endTextAnnotation))
                Annotations.Add(_endTextAnnotation);

            SelectionAnnotation.MinimumX = start;
            SelectionAnnotation.MaximumX = end;
            _startTextAnnotation.TextPosition = new DataPoint(start, DBAxis.ActualMinimum);
            _startTextAnnotation.Text = $"{(int)start} Hz";
            _startTextAnnotation.Offset = new ScreenVector(0, 18);
            _endTextAnnotation.TextPosition = new DataPoint(end, DBAxis.ActualMinimum);
            _endTextAnnotation.Text = $"{(int)end} Hz";
            _endTextAnnotation.Offset = new ScreenVector(0, 18);

            if (Math.Abs(BandsAxis.ActualMinimum - start) < 0.0000001 && Math.Abs(BandsAxis.ActualMaximum - end) < 0.00000001)
                Annotations.Remove(SelectionAnnotation);

            UpdateMainCursor();
        }

        public void SetStartBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                StartLineAnnotation.StrokeThickness = thickness;
            }
        }

        public void SetEndBorderThickness(double thickness)
        {
            lock (SyncRoot)
            {
                EndLineAnnotation.StrokeThickness = thickness;
            }
        }

        /// <summary>
        /// Maps a data point to the screen using BandsAxis for X and DBAxis for Y, even when the
        /// logarithmic Y axis is the visible one.
        /// </summary>
        public ScreenPoint Transform(DataPoint dataPoint)
        {
            lock (SyncRoot)
            {
                return BandsAxis.Transform(dataPoint.X, dataPoint.Y, DBAxis);
            }
        }

        /// <summary>
        /// Forwards to AutoScaleAxis with the default flags: the model's engineering setting and no
        /// setToMax.
        /// </summary>
        public void AutoScaleDbAxis(Axis axis)
        {
            AutoScaleAxis(axis);
        }

        /// <summary>
        /// Builds a thin line series bound to the current frequency axis and to the Y axis whose
        /// key the caller chose.
        /// </summary>
        private BKLineSeries CreateSerie(Color markerColor, string key)
        {
            return new BKLineSeries
            {
                XAxisKey = "BandsAxis",
                YAxisKey = key,
                StrokeThickness = 1,
                Color = markerColor.ToOxyColor()
            };
        }


        /// <summary>
        /// Removes all spectrum series so that new series can be added. Used for removal of unrequested FTT spectrum.
        /// </summary>
        public void RemoveAllSeries()
        {
            lock (SyncRoot)
            {
                Series.Clear();
            }
        }

        /// <summary>
        /// Removes every annotation whose Tag is the string "Tone", which is everything MarkTones
        /// adds. The matches are copied to a list first because the collection cannot change while
        /// it is being enumerated.
        /// </summary>
        public void RemoveTones()
        {
            lock (SyncRoot)
            {
                var annotationsToRemove = Annotations.Where(a => a != null && a.Tag != null && a.Tag is "Tone").ToList();
                foreach (var annotation in annotationsToRemove)
                    Annotations.Remove(annotation);
            }
            InvalidatePlot(false);
        }

        // Mark the prominent tones in the spectrum
        public void MarkTones(List<FFTToneData> fftTones, int selectedTone, short noOfDecimals, bool useEngineeringUnit, string additionalText = "")
        {
            // Clears earlier tone marks, then draws a red vertical line for each tone up to its
            // band level. For the chosen tone it adds a result label, an optional adjustment
            // label, a red critical-band line and a short black tone line. When useEngineeringUnit
            // holds, levels pass through ToEngineeringUnit and bind to the logarithmic axis if
            // YAxisScaling is Logarithmic.
            RemoveTones();
            lock (SyncRoot)
            {
                foreach (FFTToneData fftTone in fftTones)
                {
                    LineAnnotation line = new LineAnnotation
                    {
                        X = fftTone.ToneFrequency,
                        Type = LineAnnotationType.Vertical,
                        MaximumY = useEngineeringUnit ? fftTone.BandLevel.ToEngineeringUnit() : fftTone.BandLevel,
                        Color = OxyColors.Red,
                        LineStyle = LineStyle.Solid,
                        StrokeThickness = IsWindows ? 2 : 1,
                        YAxisKey = GetYAxisKey(useEngineeringUnit),
                        XAxisKey = "BandsAxis",
                        Tag = "Tone",
                        ToolTip = fftTone.ToneFrequencyTooltip
                    };
                    Annotations.Add(line);
                    // Resolves the annotation's X and Y axes from their keys immediately after
                    // adding it.
                    line.EnsureAxes();
                }

                FFTToneData currentTone;
                // selectedTone 0 takes the first tone flagged as most prominent, and 1 or -1
                // select no tone. A value n of 2 or more takes fftTones[n - 2], or no tone when
                // the list is too short. Example: selectedTone 3 with three tones picks
                // fftTones[1]; with one tone, 1 <= 1 selects none.
                if (selectedTone == 0) currentTone = fftTones.FirstOrDefault(t => t.IsMostProminentTone);
                else if (selectedTone == 1 || selectedTone == -1 || fftTones.Count <= selectedTone - 2) currentTone = null;
                else currentTone = fftTones[selectedTone - 2];

                if (currentTone != null)
                {
                    // Tones below 10000 anchor the label 2 units past the critical-band end;
                    // higher tones anchor 2 units before the band start. Y is the masking noise
                    // level. Left and bottom alignment puts the text above the anchor and
                    // extending to its right.
                    bool isTextLeftOfTone = currentTone.ToneFrequency < 10000;
                    string displayString = useEngineeringUnit ? currentTone.Audibility.ConvertToString($"f{noOfDecimals}", true, true, true) + " " + UnitHelper.UnitVibration : currentTone.Audibility.ToString($"f{noOfDecimals}") + " dB";
                    string toneResultString = currentTone.AudibilityName + "=" + displayString;
                    // On non-Windows platforms a trailing "*" marks the most prominent tone.
                    if (!IsWindows && currentTone.IsMostProminentTone) toneResultString += "*";
                    TextAnnotation text = new TextAnnotation()
                    {
                        TextPosition = new DataPoint(isTextLeftOfTone ? currentTone.CriticalBandEndFrequency + 2 : currentTone.CriticalBandStartFrequency - 2, useEngineeringUnit ? currentTone.MaskingNoiseLevel.ToEngineeringUnit() : currentTone.MaskingNoiseLevel),
                        YAxisKey = GetYAxisKey(useEngineeringUnit),
                        XAxisKey = "BandsAxis",
                        Text = toneResultString,
                        TextHorizontalAlignment = HorizontalAlignment.Left,
                        TextVerticalAlignment = VerticalAlignment.Bottom,
                        Background = OxyColor.FromAColor(225, BKColors.LightGrey.ToOxyColor()),
                        StrokeThickness = 0,
                        FontWeight = FontWeights.Bold,
                        Tag = "Tone",
                        ToolTip = currentTone.AudibilityTooltip
                    };
                    Annotations.Add(text);
                    text.EnsureAxes();

                    // The adjustment label appears only when additionalText is non-empty and the
                    // adjustment is non-zero. It reuses the result label's anchor, shifted 5 px
                    // right and 15 px down, and prints the adjustment with no decimals.
                    if (!string.IsNullOrEmpty(additionalText) && currentTone.Adjustment != 0)
                    {
                        toneResultString = useEngineeringUnit ? additionalText + currentTone.Adjustment.ToEngineeringUnitString($"f{0}") : additionalText + currentTone.Adjustment.ToString($"f{0}");
                        TextAnnotation textOffset = new TextAnnotation()
                        {
                            TextPosition = text.TextPosition,
                            Offset = new ScreenVector(5, 15),
                            YAxisKey = GetYAxisKey(useEngineeringUnit),
                            XAxisKey = "BandsAxis",
                            Text = toneResultString,
                            TextHorizontalAlignment = HorizontalAlignment.Left,
                            TextVerticalAlignment = VerticalAlignment.Bottom,
                            Background = OxyColor.FromAColor(225, BKColors.LightGrey.ToOxyColor()),
                            StrokeThickness = 0,
                            FontWeight = FontWeights.Bold,
                            Tag = "Tone",
                            ToolTip = currentTone.AudibilityTooltip
                        };
                        Annotations.Add(textOffset);
                        textOffset.EnsureAxes();
                    }

                    //Critical Band Range
                    LineAnnotation cbLine = new LineAnnotation()
                    {
                        Y = useEngineeringUnit ? currentTone.MaskingNoiseLevel.ToEngineeringUnit() : currentTone.MaskingNoiseLevel,
                        MinimumX = currentTone.CriticalBandStartFrequency,
                        MaximumX = currentTone.CriticalBandEndFrequency,
                        Type = LineAnnotationType.Horizontal,
                        Color = OxyColors.Red,
                        LineStyle = LineStyle.Solid,
                        StrokeThickness = 2,
                        YAxisKey = GetYAxisKey(useEngineeringUnit),
                        XAxisKey = "BandsAxis",
                        Tag = "Tone",
                        ToolTip = currentTone.MaskLevelTooltip + "=" + (useEngineeringUnit ? currentTone.MaskingNoiseLevel.ConvertToString($"f{noOfDecimals} ", true, true, true) + UnitHelper.UnitVibration : currentTone.MaskingNoiseLevel.ToString($"f{noOfDecimals}") + "dB")
                    };
                    // Horizontal red line across the tone's critical band at the masking noise
                    // level. Its tooltip carries the level formatted with noOfDecimals.
                    Annotations.Add(cbLine);
                    cbLine.EnsureAxes();

                    // Short black horizontal line from 4 below to 4 above the tone frequency at
                    // the pure-tone level. Example: a tone at 1000 gives a line from 996 to 1004.
                    LineAnnotation tone = new LineAnnotation()
                    {
                        Y = useEngineeringUnit ? currentTone.PureToneLevel.ToEngineeringUnit() : currentTone.PureToneLevel,
                        MinimumX = currentTone.ToneFrequency - 4,
                        MaximumX = currentTone.ToneFrequency + 4,
                        Type = LineAnnotationType.Horizontal,
                        Color = OxyColors.Black,
                        LineStyle = LineStyle.Solid,
                        StrokeThickness = 2,
                        YAxisKey = GetYAxisKey(useEngineeringUnit),
                        XAxisKey = "BandsAxis",
                        Tag = "Tone",
                        ToolTip = currentTone.TonelevelTooltip + "=" + (useEngineeringUnit ? currentTone.PureToneLevel.ConvertToString($"f{noOfDecimals} ", true, true, true) + UnitHelper.UnitVibration : currentTone.PureToneLevel.ToString($"f{noOfDecimals}") + "dB")
                    };
                    Annotations.Add(tone);
                    tone.EnsureAxes();
                }
            }
            InvalidatePlot(false);
        }

        public void RemoveXCursors(bool removeMainAuxCursor = true)
        {
            lock (SyncRoot)
            {
                // The prefix also matches AddAutoPeak's plain "FFTCursor" line, so auto-peak
                // markers are removed here too. "FFTAuxCursor" does not start with "FFTCursor" and
                // is handled separately below.
                List<LineAnnotation> annotationsToRemove = Annotations.OfType<LineAnnotation>()
                    .Where(a => a?.Tag != null && a.Tag.ToString().StartsWith("FFTCursor"))
                    .ToList();
                foreach (LineAnnotation annotation in annotationsToRemove)
                {
                    // The six drag handlers are detached before removal, so a removed line no
                    // longer calls back into this model.
                    annotation.MouseDown -= CursorMouseDown;
                    annotation.MouseMove -= CursorMouseMove;
                    annotation.MouseUp -= CursorMouseUp;
                    annotation.TouchStarted -= CursorTouchStarted;
                    annotation.TouchDelta -= CursorTouchDelta;
                    annotation.TouchCompleted -= CursorTouchCompleted;
                    Annotations.Remove(annotation);
                }

                // Always remove Aux cursor together with other cursors
                if (!removeMainAuxCursor) return;

                RemoveAuxCursor();
            }
        }
        private void RemoveAuxCursor()
        {
            // Matches only the exact tag "FFTAuxCursor" and applies the same detach-then-remove
            // steps as RemoveXCursors.
            List<LineAnnotation> annotationToRemove = Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && (string)a.Tag == "FFTAuxCursor").ToList();
            foreach (LineAnnotation annotation in annotationToRemove)
            {
                annotation.MouseDown -= CursorMouseDown;
                annotation.MouseMove -= CursorMouseMove;
                annotation.MouseUp -= CursorMouseUp;
                annotation.TouchStarted -= CursorTouchStarted;
                annotation.TouchDelta -= CursorTouchDelta;
                annotation.TouchCompleted -= CursorTouchCompleted;
                Annotations.Remove(annotation);
            }
        }

        // Round to nearest available spectrum frequency
        public static double FindNearestFrequency(double point)
        {
            // The upper candidate is what RoundUp returns for FFTService.Bandwidth, and the lower
            // candidate is one Bandwidth below it. The upper is chosen only when the point lies
            // strictly above the midpoint. Example: with Bandwidth 4 and an upper candidate of 12,
            // the midpoint is 10; 10.5 gives 12, and exactly 10 gives 8.
            double roundUp = point.RoundUp(FFTService.Bandwidth);
            double roundDown = roundUp - FFTService.Bandwidth;

            return point > roundDown + (roundUp - roundDown) / 2 ? roundUp : roundDown;
        }

        private void CursorMouseMove(object sender, OxyMouseEventArgs e)
        {
            if (!(sender is LineAnnotation annotation)) return;

            // Reports the move as handled only when HandleCursor applied the drag.
            e.Handled = HandleCursor(annotation, e.Position);
        }

        private void CursorMouseDown(object sender, OxyMouseDownEventArgs e)
        {
            if (!(sender is LineAnnotation)) return;

            // Marks the press on a cursor line as handled without moving it. Movement happens on
            // move, up and touch-delta.
            e.Handled = true;
        }

        private void CursorMouseUp(object sender, OxyMouseEventArgs e)
        {
            if (!(sender is LineAnnotation annotation)) return;

            e.Handled = HandleCursor(annotation, e.Position);
        }

        private void CursorTouchStarted(object sender, OxyTouchEventArgs e)
        {
            if (!(sender is LineAnnotation annotation)) return;

            e.Handled = HandleCursor(annotation, e.Position);
        }

        private void CursorTouchCompleted(object sender, OxyTouchEventArgs e)
        {
            // Cleared before the sender check, so any completed touch ends a special-cursor drag.
            _draggingSpecialCursor = false;

            if (!(sender is LineAnnotation)) return;

            e.Handled = true;
        }

        /// <summary>
        /// True from a cursor line's first touch delta until touch completion. HandleTouchDelta
        /// uses it to keep routing the gesture to the annotation after the finger drifts off the
        /// line's hit area.
        /// </summary>
        private bool _draggingSpecialCursor;

        private void CursorTouchDelta(object sender, OxyTouchEventArgs e)
        {
            if (!(sender is LineAnnotation annotation)) return;

            _draggingSpecialCursor = true;
            // Setting the flag before HandleCursor keeps HandleTouchDelta forwarding to the
            // annotation even if this delta is not applied.
            e.Handled = HandleCursor(annotation, e.Position);
        }

        private bool HandleCursor(LineAnnotation annotation, ScreenPoint screenPoint)
        {
            // The tag name is used to identify the cursor also during dragging.

            if (annotation.Tag == null) return false;

            // Converts the pointer to a data point, snaps X to the spectrum grid and raises it to
            // at least one Bandwidth. This keeps a fundamental from reaching zero or a negative
            // value.
            DataPoint point = InverseTransform(screenPoint);
            double freq = FindNearestFrequency(point.X);
            if (freq < FFTService.Bandwidth) freq = FFTService.Bandwidth;

            // Dragging the aux line sets AuxCursor and moves that line itself. AuxCursorEvent then
            // lets listeners move the dependent lines.
            if (annotation.Tag.ToString() == "FFTAuxCursor")
            {
                AuxCursor = freq;
                annotation.X = AuxCursor;
                AuxCursorEvent?.Invoke(this, new EventArgs());
                return true;
            }

            // The other tagged lines are handled according to the current XCursor mode. In any
            // other mode the method returns false, so the event stays unhandled.
            if (XCursor == FFTCursors.HarmonicCursor) return HandleHarmonicCursor(annotation, freq);
            if (XCursor == FFTCursors.SidebandCursor) return HandleSidebandCursor(annotation, freq);

            return false;
        }

        private bool HandleHarmonicCursor(LineAnnotation annotation, double freq)
        {
            // The number after "FFTCursor" is the harmonic multiple. A bare "FFTCursor" tag leaves
            // an empty string and is ignored.
            if (!annotation.Tag.ToString().StartsWith("FFTCursor")) return false;

            string strNoOfHar = annotation.Tag.ToString().Replace("FFTCursor", string.Empty);
            if (string.IsNullOrEmpty(strNoOfHar)) return false;
            if (!int.TryParse(strNoOfHar, out int noOfHar)) return false;

            bool isOnSpectrum = freq >= FFTService.Bandwidth && freq <= FFTService.LastFrequency;
            // The drag is applied only when freq lies both within Bandwidth..LastFrequency and
            // within the axis's AbsoluteMinimum..ActualMaximum.
            if (isOnSpectrum && freq >= BandsAxis.AbsoluteMinimum && freq <= BandsAxis.ActualMaximum)
            {
                // Derives the fundamental from the dragged multiple. Example: dragging
                // "FFTCursor3" to 3000 sets AuxCursor to the grid frequency nearest 1000. An
                // unchanged value returns true without raising the event. This method does not
                // move the dragged line itself.
                double newFreq = FindNearestFrequency(freq / noOfHar);
                if (newFreq == AuxCursor) return true;

                AuxCursor = newFreq;
                AuxCursorEvent?.Invoke(this, new EventArgs());
                return true;
            }

            return false;
        }

        private bool HandleSidebandCursor(LineAnnotation annotation, double freq)
        {
            if (!annotation.Tag.ToString().StartsWith("FFTCursor")) return false;

            string strNoOfHar = annotation.Tag.ToString().Replace("FFTCursor", string.Empty);
            if (string.IsNullOrEmpty(strNoOfHar)) return false;
            if (!int.TryParse(strNoOfHar, out int noOfHar)) return false;

            bool isOnSpectrum = freq >= FFTService.Bandwidth && freq <= FFTService.LastFrequency;
            if (isOnSpectrum && freq >= BandsAxis.AbsoluteMinimum && freq <= BandsAxis.ActualMaximum)
            {
                // The tag's sign is dropped, and the delta is the absolute snapped distance per
                // order. Example: with AuxCursor at 1000, dragging "FFTCursor-2" to 900 gives -100
                // / 2 = -50, which is snapped and made positive, so 50 if -50 lies on the grid.
                // The SidebandsDelta setter raises AuxCursorEvent when the value differs.
                double newDelta = Math.Abs(FindNearestFrequency((freq - AuxCursor) / Math.Abs(noOfHar)));
                if (newDelta == SidebandsDelta) return true;
                if (newDelta < 0) return true;

                SidebandsDelta = newDelta;
                return true;
            }

            return false;
        }

        public void AddAuxCursor(double cursorValue)
        {
            // Any existing aux line is replaced, so at most one "FFTAuxCursor" line is added
            // through this method.
            RemoveAuxCursor();

            // Dashed line drawn below the series, reaching up to the current top of the dB range.
            // It does not follow later changes to that range.
            LineAnnotation auxCursorLineAnnotation = new LineAnnotation
            {
                X = cursorValue,
                Type = LineAnnotationType.Vertical,
                MaximumY = DBAxis.ActualMaximum,
                Color = BKColors.PrimaryOrange.ToOxyColor(),
                LineStyle = LineStyle.Dash,
                StrokeThickness = 2,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Tag = "FFTAuxCursor",
                Layer = AnnotationLayer.BelowSeries
            };
            Annotations.Add(auxCursorLineAnnotation);
            auxCursorLineAnnotation.EnsureAxes();

            // Only "main" cursors are draggable
            if (XCursor == FFTCursors.HarmonicCursor || XCursor == FFTCursors.SidebandCursor || XCursor == FFTCursors.ReferenceCursor)
            {
                auxCursorLineAnnotation.MouseDown += CursorMouseDown;
                auxCursorLineAnnotation.MouseMove += CursorMouseMove;
                auxCursorLineAnnotation.MouseUp += CursorMouseUp;
                auxCursorLineAnnotation.TouchStarted += CursorTouchStarted;
                auxCursorLineAnnotation.TouchDelta += CursorTouchDelta;
                auxCursorLineAnnotation.TouchCompleted += CursorTouchCompleted;
            }
        }

        public void UpdateAuxCursor(double cursorValue)
        {
            // Moves the existing aux line. Does nothing when there is none, for example after
            // AddHarmonics was called with addMainAuxCursor false.
            LineAnnotation annotation = Annotations.OfType<LineAnnotation>().FirstOrDefault(a => a?.Tag != null && (string)a.Tag == "FFTAuxCursor");
            if (annotation == null) return;

            annotation.X = cursorValue;
        }

        public void AddHarmonics(double cursorValue, bool addMainAuxCursor)
        {
            lock (SyncRoot)
            {
                if (addMainAuxCursor) AddAuxCursor(cursorValue);

                // Adds lines at 2x, 3x and so on of the fundamental while they stay within
                // BandsAxis.Maximum and harmonics remain. The tag number equals the multiple,
                // which HandleHarmonicCursor divides by. Example: 1000 with NoOfHarmonics 3 gives
                // 2000 "FFTCursor2", 3000 "FFTCursor3" and 4000 "FFTCursor4". Existing FFTCursor
                // lines are not removed first.
                double cvk = cursorValue * 2;
                int noOfHarmonics = NoOfHarmonics;
                int tagCounter = 2;
                while (cvk <= BandsAxis.Maximum && noOfHarmonics > 0)
                {
                    LineAnnotation lineAnnotation = new LineAnnotation
                    {
                        X = cvk,
                        Type = LineAnnotationType.Vertical,
                        MaximumY = DBAxis.ActualMaximum,
                        Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                        LineStyle = LineStyle.DashDashDot,
                        StrokeThickness = 2,
                        YAxisKey = "dBAxis",
                        XAxisKey = "BandsAxis",
                        Tag = $"FFTCursor{tagCounter++}",
                        Layer = AnnotationLayer.BelowSeries
                    };

                    Annotations.Add(lineAnnotation);
                    lineAnnotation.EnsureAxes();

                    lineAnnotation.MouseDown += CursorMouseDown;
                    lineAnnotation.MouseMove += CursorMouseMove;
                    lineAnnotation.MouseUp += CursorMouseUp;
                    lineAnnotation.TouchStarted += CursorTouchStarted;
                    lineAnnotation.TouchDelta += CursorTouchDelta;
                    lineAnnotation.TouchCompleted += CursorTouchCompleted;
                    cvk += cursorValue;
                    noOfHarmonics--;
                }

                InvalidatePlot(false);
            }
        }

        public void UpdateHarmonics(double cursorValue)
        {
            lock (SyncRoot)
            {
                UpdateAuxCursor(cursorValue);

                double cvk = cursorValue * 2;
                int noOfHarmonics = NoOfHarmonics;
                int tagCounter = 2;
                // Reuses existing FFTCursor lines in collection order, keeping their tags and
                // moving each to the next multiple. Example: a new fundamental of 1500 with lines
                // "FFTCursor2" to "FFTCursor4" moves them to 3000, 4500 and 6000. Only the first
                // NoOfHarmonics lines are visited; any further lines stay where they are.
                List<LineAnnotation> cursors = Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && a.Tag.ToString().StartsWith("FFTCursor")).ToList();
                for (int i = 0; i < cursors.Count && noOfHarmonics > 0; i++)
                {
                    if (cvk <= BandsAxis.Maximum)
                    {
                        LineAnnotation cursor = cursors[i];
                        cursor.X = cvk;
                    }
                    else
                    {
                        // A line whose new position passes BandsAxis.Maximum is detached and
                        // removed. Its multiple still counts, so the following lines keep their
                        // spacing.
                        cursors[i].MouseDown -= CursorMouseDown;
                        cursors[i].MouseMove -= CursorMouseMove;
                        cursors[i].MouseUp -= CursorMouseUp;
                        cursors[i].TouchStarted -= CursorTouchStarted;
                        cursors[i].TouchDelta -= CursorTouchDelta;
                        cursors[i].TouchCompleted -= CursorTouchCompleted;
                        Annotations.Remove(cursors[i]);
                    }

                    cvk += cursorValue;
                    tagCounter++;
                    noOfHarmonics--;
                }

                // Adds harmonic lines the existing ones did not cover. Tags continue from
                // tagCounter, which starts at 2 for the 2nd harmonic. The loop condition counts
                // the remaining lines the way AddHarmonics does.
                while (noOfHarmonics > 0 && cvk <= BandsAxis.Maximum)
                {
                    LineAnnotation lineAnnotation = new LineAnnotation
                    {
                        X = cvk,
                        Type = LineAnnotationType.Vertical,
                        MaximumY = DBAxis.ActualMaximum,
                        Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                        LineStyle = LineStyle.DashDashDot,
                        StrokeThickness = 2,
                        YAxisKey = "dBAxis",
                        XAxisKey = "BandsAxis",
                        Tag = $"FFTCursor{tagCounter}",
                        Layer = AnnotationLayer.BelowSeries
                    };

                    Annotations.Add(lineAnnotation);
                    lineAnnotation.EnsureAxes();

                    lineAnnotation.MouseDown += CursorMouseDown;
                    lineAnnotation.MouseMove += CursorMouseMove;
                    lineAnnotation.MouseUp += CursorMouseUp;
                    lineAnnotation.TouchStarted += CursorTouchStarted;
                    lineAnnotation.TouchDelta += CursorTouchDelta;
                    lineAnnotation.TouchCompleted += CursorTouchCompleted;
                    cvk += cursorValue;
                    tagCounter++;
                    noOfHarmonics--;
                }

                InvalidatePlot(false);
            }
        }

        public void AddSidebands(double cursorValue, bool addMainAuxCursor)
        {
            lock (SyncRoot)
            {
                // Upper lines sit at fundamental + k*Delta with tags "FFTCursor1", "FFTCursor2"
                // and so on; lower lines sit at fundamental - k*Delta with tags "FFTCursor-1",
                // "FFTCursor-2". Example: fundamental 1000, Delta 50 and NoOfSidebands 2 give
                // 1050, 1100, 950 and 900. Each side stops early at its axis limit.
                if (addMainAuxCursor) AddAuxCursor(cursorValue);

                // Upper side bands
                double cvk = cursorValue + SidebandsDelta;
                int noOfSidebands = NoOfSidebands;
                int tagCounter = 1;
                while (cvk <= BandsAxis.Maximum && noOfSidebands > 0)
                {
                    LineAnnotation lineAnnotation = new LineAnnotation
                    {
                        X = cvk,
                        Type = LineAnnotationType.Vertical,
                        MaximumY = DBAxis.ActualMaximum,
                        Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                        LineStyle = LineStyle.DashDashDot,
                        StrokeThickness = 2,
                        YAxisKey = "dBAxis",
                        XAxisKey = "BandsAxis",
                        Tag = $"FFTCursor{tagCounter++}",
                        Layer = AnnotationLayer.BelowSeries
                    };

                    Annotations.Add(lineAnnotation);
                    lineAnnotation.EnsureAxes();

                    lineAnnotation.MouseDown += CursorMouseDown;
                    lineAnnotation.MouseMove += CursorMouseMove;
                    lineAnnotation.MouseUp += CursorMouseUp;
                    lineAnnotation.TouchStarted += CursorTouchStarted;
                    lineAnnotation.TouchDelta += CursorTouchDelta;
                    lineAnnotation.TouchCompleted += CursorTouchCompleted;
                    cvk += SidebandsDelta;
                    noOfSidebands--;
                }

                // Lower side bands
                cvk = cursorValue - SidebandsDelta;
                noOfSidebands = NoOfSidebands;
                tagCounter = -1;
                // The lower side stops once a position drops below BandsAxis.Minimum, so a side
                // can hold fewer than NoOfSidebands lines.
                while (cvk >= BandsAxis.Minimum && noOfSidebands > 0)
                {
                    LineAnnotation lineAnnotation = new LineAnnotation
                    {
                        X = cvk,
                        Type = LineAnnotationType.Vertical,
                        MaximumY = DBAxis.ActualMaximum,
                        Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                        LineStyle = LineStyle.DashDashDot,
                        StrokeThickness = 2,
                        YAxisKey = "dBAxis",
                        XAxisKey = "BandsAxis",
                        Tag = $"FFTCursor{tagCounter--}",
                        Layer = AnnotationLayer.BelowSeries
                    };

                    Annotations.Add(lineAnnotation);
                    lineAnnotation.EnsureAxes();

                    lineAnnotation.MouseDown += CursorMouseDown;
                    lineAnnotation.MouseMove += CursorMouseMove;
                    lineAnnotation.MouseUp += CursorMouseUp;
                    lineAnnotation.TouchStarted += CursorTouchStarted;
                    lineAnnotation.TouchDelta += CursorTouchDelta;
                    lineAnnotation.TouchCompleted += CursorTouchCompleted;
                    cvk -= SidebandsDelta;
                    noOfSidebands--;
                }
            }
            InvalidatePlot(false);
        }

        public void UpdateSidebands(double cursorValue)
        {
            lock (SyncRoot)
            {
                // Existing FFTCursor lines are split by position against the new cursorValue, not
                // by tag sign. Each side is then rebuilt with the signed delta. A line exactly at
                // cursorValue belongs to neither side.
                UpdateAuxCursor(cursorValue);

                // Update the upper side bands
                List<LineAnnotation> cursors = Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && a.X > cursorValue && a.Tag.ToString().StartsWith("FFTCursor")).ToList();
                UpdateLeftOrRightSidebands(cursors, cursorValue, SidebandsDelta);

                // Update the lower side bands
                cursors = Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && a.X < cursorValue && a.Tag.ToString().StartsWith("FFTCursor")).ToList();
                UpdateLeftOrRightSidebands(cursors, cursorValue, -SidebandsDelta);
            }

            InvalidatePlot(false);
        }

        private void UpdateLeftOrRightSidebands(IList<LineAnnotation> cursors, double cursorValue, double sidebandsDelta)
        {
            // Pass one moves existing lines in list order to cursor + k*delta, removing any that
            // fall past the axis limit. Pass two adds lines for positions still free and inside
            // the axis. Pass three sorts this side by distance from the cursor, drops lines past
            // NoOfSidebands and renumbers the rest. Example: cursor 1000, delta 50, NoOfSidebands
            // 3 and two upper lines give moves to 1050 and 1100 and a new "FFTCursor3" line at
            // 1150.
            double cvk = cursorValue + sidebandsDelta;
            int tagCounter = 1;
            for (int i = 0; i < cursors.Count && tagCounter <= NoOfSidebands; i++)
            {
                // The limit depends on direction: upper lines must be at or below
                // BandsAxis.Maximum, and lower lines strictly above BandsAxis.Minimum.
                if (sidebandsDelta > 0 ? cvk <= BandsAxis.Maximum : cvk > BandsAxis.Minimum)
                {
                    LineAnnotation cursor = cursors[i];
                    cursor.X = cvk;
                }
                else
                {
                    cursors[i].MouseDown -= CursorMouseDown;
                    cursors[i].MouseMove -= CursorMouseMove;
                    cursors[i].MouseUp -= CursorMouseUp;
                    cursors[i].TouchStarted -= CursorTouchStarted;
                    cursors[i].TouchDelta -= CursorTouchDelta;
                    cursors[i].TouchCompleted -= CursorTouchCompleted;
                    Annotations.Remove(cursors[i]);
                }

                cvk += sidebandsDelta;
                tagCounter++;
            }

            // Continues with tagCounter where pass one stopped. A negative delta writes negative
            // tag numbers.
            while (tagCounter <= NoOfSidebands && (sidebandsDelta > 0 ? cvk <= BandsAxis.Maximum : cvk > BandsAxis.Minimum))
            {
                LineAnnotation lineAnnotation = new LineAnnotation
                {
                    X = cvk,
                    Type = LineAnnotationType.Vertical,
                    MaximumY = DBAxis.ActualMaximum,
                    Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                    LineStyle = LineStyle.DashDashDot,
                    StrokeThickness = 2,
                    YAxisKey = "dBAxis",
                    XAxisKey = "BandsAxis",
                    Tag = $"FFTCursor{(sidebandsDelta > 0 ? tagCounter : -tagCounter)}",
                    Layer = AnnotationLayer.BelowSeries
                };

                Annotations.Add(lineAnnotation);
                lineAnnotation.EnsureAxes();

                lineAnnotation.MouseDown += CursorMouseDown;
                lineAnnotation.MouseMove += CursorMouseMove;
                lineAnnotation.MouseUp += CursorMouseUp;
                lineAnnotation.TouchStarted += CursorTouchStarted;
                lineAnnotation.TouchDelta += CursorTouchDelta;
                lineAnnotation.TouchCompleted += CursorTouchCompleted;
                cvk += sidebandsDelta;
                tagCounter++;
            }

            // Sorting makes tag order match distance: ascending X for the upper side, descending X
            // for the lower. Lines beyond NoOfSidebands, such as those left over after the count
            // was reduced, are removed.
            tagCounter = 1;
            cursors = sidebandsDelta > 0
                ? Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && a.X > cursorValue && a.Tag.ToString().StartsWith("FFTCursor")).OrderBy(x => x.X).ToList()
                : Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && a.X < cursorValue && a.Tag.ToString().StartsWith("FFTCursor")).OrderByDescending(x => x.X).ToList();
            for (int i = 0; i < cursors.Count; i++)
            {
                if (i >= NoOfSidebands)
                {
                    cursors[i].MouseDown -= CursorMouseDown;
                    cursors[i].MouseMove -= CursorMouseMove;
                    cursors[i].MouseUp -= CursorMouseUp;
                    cursors[i].TouchStarted -= CursorTouchStarted;
                    cursors[i].TouchDelta -= CursorTouchDelta;
                    cursors[i].TouchCompleted -= CursorTouchCompleted;
                    Annotations.Remove(cursors[i]);
                    continue;
                }

                LineAnnotation cursor = cursors[i];
                cursor.Tag = $"FFTCursor{(sidebandsDelta > 0 ? tagCounter : -tagCounter)}";
                tagCounter++;
            }
        }

        /// <summary>
        /// Adds a dashed marker tagged plain "FFTCursor" with no drag handlers, so it cannot be
        /// dragged. Its tag still matches the StartsWith("FFTCursor") filters in RemoveXCursors,
        /// UpdateHarmonics, UpdateSidebands and IsCursorAnnotationHit.
        /// </summary>
        public void AddAutoPeak(double cursorPos, bool inFront)
        {
            LineAnnotation lineAnnotation = new LineAnnotation
            {
                X = cursorPos,
                Type = LineAnnotationType.Vertical,
                MaximumY = DBAxis.ActualMaximum,
                Color = BKColors.PrimaryOrangeCombi.ToOxyColor(),
                LineStyle = LineStyle.Dash,
                StrokeThickness = 2,
                YAxisKey = "dBAxis",
                XAxisKey = "BandsAxis",
                Tag = "FFTCursor",
                Layer = inFront ? AnnotationLayer.AboveSeries : AnnotationLayer.BelowSeries
            };

            Annotations.Add(lineAnnotation);
            lineAnnotation.EnsureAxes();
        }

        public bool UpdateSpectrum(FFTSpectrum spectrum, Color markerColor, double rangeStart = double.MinValue, double rangeEnd = double.MaxValue, bool autoscale = true)
        {
            // Returns false without touching the plot while an earlier call is still running.
            // Otherwise it returns true, even when the spectrum had no magnitudes.
            if (_isUpdating) return false;

            _isUpdating = true;
            try
            {
                BeginUpdates();

                // Every series is cleared, so the model holds at most one spectrum series after
                // this call.
                RemoveAllSeries();

                // Just add image and don't change axes via caller in ViewModel
                var firstIndex = FFTSpectrumCalc.GetFirstWithValue(spectrum);

                // With a null spectrum or magnitude array nothing is plotted and the frequency
                // axis is untouched. Autoscaling below still runs.
                if (spectrum?.Magnitude != null)
                {
                    _isVibration = spectrum?.IsVibration ?? false;
                    UpdateEngineeringUnit();

                    // The series binds to whichever Y axis UpdateEngineeringUnit just left
                    // visible.
                    BKLineSeries lineSerie = CreateSerie(markerColor, LogarithmicYAxis.IsAxisVisible ? LogarithmicYAxis.Key : DBAxis.Key);

                    // rangeStart is raised to firstIndex when it is below it, and rangeEnd is
                    // lowered to the last frequency. With the defaults double.MinValue and
                    // double.MaxValue, the zoom below covers firstIndex to the last frequency.
                    double start = rangeStart < firstIndex ? firstIndex : rangeStart;
                    double end = rangeEnd > spectrum.Frequencies.Last() ? spectrum.Frequencies.Last() : rangeEnd;

                    // Loops to Magnitude.Length exclusive, and only indices below
                    // Frequencies.Length are plotted, so points stop at whichever array is
                    // shorter.
                    for (var i = firstIndex; i < spectrum.Magnitude.Length; i++)
                    {
                        // Points stop at whichever array is shorter, and no point is added for
                        // indices before firstIndex.
                        if (i < spectrum.Frequencies.Length)
                            lineSerie.Points.Add(new DataPoint(spectrum.Frequencies[i], spectrum.Magnitude[i]));
                    }

                    Series.Add(lineSerie);

                    // Needed to make sure data goes to top
                    lineSerie.SetAxes();

                    // The axis limits become the first plotted frequency and the last frequency,
                    // and the view is then zoomed to the requested window.
                    BandsAxis.Minimum = spectrum.Frequencies[firstIndex];
                    BandsAxis.AbsoluteMinimum = spectrum.Frequencies[firstIndex];
                    BandsAxis.Maximum = spectrum.Frequencies.Last();
                    BandsAxis.AbsoluteMaximum = spectrum.Frequencies.Last();
                    BandsAxis.Zoom(start, end);
                }

                // dBAxis is always set in IncomingData/SetDbAxisData.

                if (autoscale && AutoscaleEnabled)
                    AutoScaleYAxis(UseEngineeringUnit, false);

                EndUpdates(true);

                // After the batched update, a negative actual minimum resets Minimum and
                // AbsoluteMinimum to the first plotted frequency.
                if (BandsAxis.ActualMinimum < 0.0)
                {
                    BandsAxis.Minimum = spectrum.Frequencies[firstIndex];
                    BandsAxis.AbsoluteMinimum = spectrum.Frequencies[firstIndex];
                }
            }
            finally
            {
                // Cleared in finally, so an exception while updating does not block every later
                // UpdateSpectrum call.
                _isUpdating = false;
            }

            return true;
        }

        public void ResetMinMax()
        {
            // Delegates to both Y axes, whichever of them is visible.
            DBAxis.ResetMinMax();
            LogarithmicYAxis.ResetMinMax();
        }

        public void AutoScaleYAxis(bool useEngineering = false, bool setToMax = false)
        {
            // Only axes that are in the plot and visible are rescaled. Both go through
            // AutoScaleAxis, which returns at once while autoscaling is off.
            if (Axes.Contains(DBAxis) && DBAxis.IsAxisVisible)
                AutoScaleAxis(DBAxis, useEngineering, setToMax);

            if (LogarithmicYAxis != null && Axes.Contains(LogarithmicYAxis) && LogarithmicYAxis.IsAxisVisible)
                AutoScaleAxis(LogarithmicYAxis, useEngineering, setToMax);

            InvalidatePlot(true);
        }

        public void AutoScaleXAxis()
        {
            // Shows the full span between Minimum and Maximum, which UpdateSpectrum set to the
            // spectrum's first plotted frequency and its last frequency.
            BandsAxis.Zoom(BandsAxis.Minimum, BandsAxis.Maximum);

            InvalidatePlot(false);
        }


        public void UpdateMainCursor(double x = double.NaN)
        {
            // While the selection rectangle is shown the cursor is left untouched, including its X
            // and AuxCursor.
            if (RangeShown) return;

            lock (SyncRoot)
            {
                // Each element is removed and then re-added, so the Contains check after Remove is
                // expected to pass. This places the cursor line and circles at the end of the
                // annotation collection again.
                Annotations.Remove(MainCursor);
                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }

                Annotations.Remove(MainCursorTop);
                if (!Annotations.Contains(MainCursorTop))
                {
                    Annotations.Add(MainCursorTop);
                    MainCursorTop.EnsureAxes();
                }

                Annotations.Remove(MainCursorBottom);
                if (!Annotations.Contains(MainCursorBottom))
                {
                    Annotations.Add(MainCursorBottom);
                    MainCursorBottom.EnsureAxes();
                }

                // Without an argument the cursor keeps its current X, and a NaN X falls back to
                // 1000.
                if (double.IsNaN(x))
                    x = double.IsNaN(MainCursor.X) ? 1000 : MainCursor.X;

                MainCursor.X = x;
                MainCursorTop.X = x;
                MainCursorBottom.X = x;

                EnsureCursorAnnotations();

                // In MainCursor mode the fundamental follows the cursor. No AuxCursorEvent is
                // raised here.
                if (XCursor == FFTCursors.MainCursor) AuxCursor = x;

                // With no series the cursor, circles and frequency label are removed again, so the
                // cursor appears only once a spectrum is plotted.
                if (Series.Count == 0)
                {
                    Annotations.Remove(MainCursor);
                    Annotations.Remove(MainCursorTop);
                    Annotations.Remove(MainCursorBottom);
                    Annotations.Remove(CursorFrequencyAnnotation);
                }
            }

            InvalidatePlot(false);
        }

        public void EnsureCursorAnnotations()
        {
            lock (SyncRoot)
            {
                // Removing and re-adding ensures the label is present exactly once and re-binds
                // its axes. It is anchored at the cursor X on the bottom of the dB range, 18 px
                // lower.
                Annotations.Remove(CursorFrequencyAnnotation);

                CursorTextAnnotation freq = CursorFrequencyAnnotation;
                freq.TextPosition = new DataPoint(MainCursor.X, DBAxis.ActualMinimum);
                freq.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
                Annotations.Add(freq);
                freq.EnsureAxes();

                // Make sure start and end labels are realigned if cursor overlaps
                if (CursorRangeShown) RealignCursorLabels();
            }
        }

        public void HideSelectionBorders()
        {
            // Removes the selection lines and labels under SyncRoot. The rectangle itself is left
            // to HideRange.
            lock (SyncRoot)
            {
                Annotations.Remove(StartLineAnnotation);
                Annotations.Remove(EndLineAnnotation);
                Annotations.Remove(_startTextAnnotation);
                Annotations.Remove(_endTextAnnotation);
            }
        }

        public void ShowRangeBorders()
        {
            // Clamps the rectangle to the wider of the data extent and the visible span. Example:
            // a rectangle up to 30000 with data maximum 25600 and visible maximum 20000 is cut to
            // 25600.
            double max = Math.Max(BandsAxis.DataMaximum, BandsAxis.ActualMaximum);
            double min = Math.Min(BandsAxis.DataMinimum, BandsAxis.ActualMinimum);
            if (SelectionAnnotation.MaximumX > max) SelectionAnnotation.MaximumX = max;
            if (SelectionAnnotation.MinimumX < min) SelectionAnnotation.MinimumX = min;
            RealignBorders();
            EnsureRangeBoarders();
        }

        protected void RealignBorders()
        {
            // The border lines simply mirror the rectangle's X limits. Call this again after
            // changing MinimumX or MaximumX.
            StartLineAnnotation.X = SelectionAnnotation.MinimumX;
            EndLineAnnotation.X = SelectionAnnotation.MaximumX;
        }

        /// <summary>
        /// Returns when the start line is already present. Otherwise it removes and re-adds the
        /// rectangle before both lines, so the lines follow the rectangle in the collection. The
        /// range labels are not handled here.
        /// </summary>
        private void EnsureRangeBoarders()
        {
            // Dont double count
            if (Annotations.Contains(StartLineAnnotation)) return;

            if (Annotations.Contains(SelectionAnnotation)) Annotations.Remove(SelectionAnnotation);
            if (Annotations.Contains(EndLineAnnotation)) Annotations.Remove(EndLineAnnotation);
            Annotations.Add(SelectionAnnotation);
            Annotations.Add(StartLineAnnotation);
            Annotations.Add(EndLineAnnotation);
            InvalidatePlot(false);
        }

        public void HideCursorSelectionBorders()
        {
            // Cursor-range counterpart of HideSelectionBorders. The cursor rectangle stays;
            // HideCursorRange removes it.
            lock (SyncRoot)
            {
                Annotations.Remove(CursorStartLineAnnotation);
                Annotations.Remove(CursorEndLineAnnotation);
                Annotations.Remove(_cursorStartTextAnnotation);
                Annotations.Remove(_cursorEndTextAnnotation);
            }
        }

        public void ShowCursorRangeBorders()
        {
            // Applies the same clamping to the wider of the data extent and the visible span, this
            // time to the cursor rectangle.
            double max = Math.Max(BandsAxis.DataMaximum, BandsAxis.ActualMaximum);
            double min = Math.Min(BandsAxis.DataMinimum, BandsAxis.ActualMinimum);
            if (CursorSelectionAnnotation.MaximumX > max) CursorSelectionAnnotation.MaximumX = max;
            if (CursorSelectionAnnotation.MinimumX < min) CursorSelectionAnnotation.MinimumX = min;
            RealignCursorBorders();
            EnsureCursorRangeBoarders();
        }

        protected void RealignCursorBorders()
        {
            // The cursor border lines mirror the cursor rectangle's X limits.
            CursorStartLineAnnotation.X = CursorSelectionAnnotation.MinimumX;
            CursorEndLineAnnotation.X = CursorSelectionAnnotation.MaximumX;
        }

        /// <summary>
        /// Unlike EnsureRangeBoarders, this removes and re-adds both labels as well. The rectangle,
        /// lines and labels end up in that order.
        /// </summary>
        private void EnsureCursorRangeBoarders()
        {
            // Dont double count
            if (Annotations.Contains(CursorStartLineAnnotation)) return;

            if (Annotations.Contains(CursorSelectionAnnotation)) Annotations.Remove(CursorSelectionAnnotation);
            if (Annotations.Contains(CursorStartLineAnnotation)) Annotations.Remove(CursorStartLineAnnotation);
            if (Annotations.Contains(CursorEndLineAnnotation)) Annotations.Remove(CursorEndLineAnnotation);
            if (Annotations.Contains(_cursorStartTextAnnotation)) Annotations.Remove(_cursorStartTextAnnotation);
            if (Annotations.Contains(_cursorEndTextAnnotation)) Annotations.Remove(_cursorEndTextAnnotation);
            Annotations.Add(CursorSelectionAnnotation);
            Annotations.Add(CursorStartLineAnnotation);
            Annotations.Add(CursorEndLineAnnotation);
            Annotations.Add(_cursorStartTextAnnotation);
            Annotations.Add(_cursorEndTextAnnotation);
            InvalidatePlot(false);
        }

        public DataPoint InverseTransform(ScreenPoint screenPoint)
        {
            lock (SyncRoot)
            {
                // Inverse of Transform: X comes from BandsAxis and Y from DBAxis regardless of
                // which Y axis is visible. HandleCursor uses only the X.
                return BandsAxis.InverseTransform(screenPoint.X, screenPoint.Y, DBAxis);
            }
        }

        public (double min, double max) GetMinMaxCenteredAround(double freq)
        {
            lock (SyncRoot)
            {
                // Centres a window of the current visible width on freq, clamping only the lower
                // edge. Example: visible 0..2000 and freq 500 give -500..1500, shifted to 0..2000
                // when AbsoluteMinimum is 0. The upper edge can pass AbsoluteMaximum; freq 25000
                // gives 24000..26000.
                double range = BandsAxis.ActualMaximum - BandsAxis.ActualMinimum;

                double min = freq - range / 2;
                double max = freq + range / 2;

                if (min < BandsAxis.AbsoluteMinimum)
                {
                    min = BandsAxis.AbsoluteMinimum;
                    max = min + range;
                }

                return (min, max);
            }
        }

        public bool IsCursorAnnotationHit(OxyTouchEventArgs e, double touchTolerance = 15)
        {
            // Cursor lines are draggable only in Reference, Harmonic and Sideband modes. In other
            // modes, or with no event, no hit is reported.
            if (e == null ||
                (XCursor != FFTCursors.ReferenceCursor &&
                 XCursor != FFTCursors.HarmonicCursor &&
                 XCursor != FFTCursors.SidebandCursor))
                return false;

            lock (SyncRoot)
            {
                HitTestArguments hta = new HitTestArguments(e.Position, touchTolerance);
                // Hit-tests the aux line and every FFTCursor line with the given tolerance in
                // screen units, 15 by default, and stops at the first hit.
                var harmonicCursors = Annotations.OfType<LineAnnotation>().Where(a => a?.Tag != null && (a.Tag.ToString() == "FFTAuxCursor" || a.Tag.ToString().StartsWith("FFTCursor")));
                foreach (LineAnnotation harmonicCursor in harmonicCursors)
                {
                    HitTestResult htrC = harmonicCursor.HitTest(hta);
                    if (htrC?.Element == harmonicCursor) return true;
                }
            }

            return false;
        }

        public bool IsDeltaCursorAreaHit(OxyTouchEventArgs e, double touchTolerance = 15)
        {
            // Min/max block
            if (e == null || (XCursor != FFTCursors.DeltaCursor && XCursor != FFTCursors.SymmetricDeltaCursor) || !CursorRangeShown) return false;

            lock (SyncRoot)
            {
                // Active only in the two delta modes while the cursor range is shown. A hit on the
                // rectangle or on either border line counts.
                HitTestArguments hta = new HitTestArguments(e.Position, touchTolerance);

                // Check if hit tested on border which is used to change min/max
                HitTestResult htrMax = CursorSelectionAnnotation.HitTest(hta);
                if (htrMax?.Element == CursorSelectionAnnotation) return true;

                HitTestResult htrMin = CursorStartLineAnnotation.HitTest(hta);
                if (htrMin?.Element == CursorStartLineAnnotation) return true;

                HitTestResult htrMaxLine = CursorEndLineAnnotation.HitTest(hta);
                if (htrMaxLine?.Element == CursorEndLineAnnotation) return true;
            }

            return false;
        }

        public override void HandleTouchDelta(object sender, OxyTouchEventArgs e)
        {
            // Special case when using a phone. You got to pinch to zoom.
            if (IsInPhoneMode)
            {
                // Pinch to zoom is set to just change scale without just changing X-only (and no Y-scale) since using the phone screen is so cramped
                if (e.DeltaScale.X < 1 || e.DeltaScale.X > 1)
                {
                    // On a phone, any horizontal pinch goes to the base handling. This happens
                    // before the cursor checks, so pinching works anywhere.
                    base.HandleTouchDelta(sender, e);
                    return;
                }

                // On a phone, HandleTouchDeltaEvent is raised for every non-pinch delta. The base
                // handling runs afterwards only while a cursor line is being dragged or touched.
                HandleTouchDeltaEvent?.Invoke(sender, e);
                if (!_draggingSpecialCursor && !IsCursorAnnotationHit(e)) return;
            }

            // If you have your finger on a harmonic cursor we must use the OxyPlot.Annotations handling
            if (_draggingSpecialCursor || IsCursorAnnotationHit(e))
                base.HandleTouchDelta(sender, e);
            else
                HandleTouchDeltaEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// Tone annotations bind to the logarithmic axis only when engineering units are requested
        /// and YAxisScaling is Logarithmic. Every other case binds to the dB axis.
        /// </summary>
        private string GetYAxisKey(bool useEngineering)
        {
            return useEngineering && YAxisScaling == AxisScalings.Logarithmic ? LogarithmicYAxis.Key : DBAxis.Key;
        }
    }
}
