using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    /// <summary>
    /// Derives from BKPlotModel, which supplies DBAxis, AutoscaleEnabled, SetDBRange and the base
    /// AutoScaleDBAxis used here. The constructor builds the selection annotations, axes and cursor
    /// objects. Nearly every public method dereferences TimeAxis, DBAxis or those annotations, so
    /// all of them depend on construction having finished.
    /// </summary>
    public class BKProfilePlotModel : BKPlotModel
    {
        #region Constructor
        /// <summary>
        /// Resolved once in the constructor. It stays null when no IMultiWebXiService is
        /// registered, and InitializeAxes then falls back to zero time offsets.
        /// </summary>
        private readonly IMultiWebXiService _webxiService;

        public BKProfilePlotModel()
        {
            // TryResolve reports a missing registration through its return value instead of
            // throwing, so the field simply stays null.
            Mvx.IoCProvider.TryResolve<IMultiWebXiService>(out _webxiService);
            // Set before any series exists because AddSeries and AddEvolutions copy it into each
            // new series' BarWidthSwitch. A later change only reaches series created afterwards.
            MinimumBarWidth = 3;

            PlotAreaBorderColor = Shared.Core.Helpers.ColorHelper.ToOxyColor(BKColors.PlotAxisLines);
            PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0);
            IsLegendVisible = false;

            DefaultFontSize = 14;

            // Field initializers for the theme colors run before the constructor body, so the
            // selection rectangle and border lines pick up the default colors. The axes come next
            // because the cursor label below reads DBAxis.TextColor.
            InitializeSelectionAnnotations();
            InitializeAxes();

            // No series exist yet, so this leaves _lowestValue at double.MaxValue and
            // _highestValue at double.MinValue. The first AddDataPoint then replaces both through
            // Math.Min and Math.Max.
            RecalculateExtremes();

            // Hooked only after the axes and annotations exist, so ScaleMarkers and
            // UpdateTimeAnnotation run against fully built axes.
            Updating += BKProfilePlotModel_Updating;

            // The three cursor parts are created here but not added to Annotations.
            // UpdateMainCursor, SetCursorLiveUpdate and AutoCenterCursor add them on demand.
            MainCursor = new BkProfileCursor
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Color = Shared.Core.Helpers.ColorHelper.ToOxyColor(BKColors.PrimaryOrange),
                StrokeThickness = 4,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Layer = AnnotationLayer.AboveSeries
            };
            // The top and bottom circles differ only in the edge they stick to. Both share
            // _cursorFillColor, so SetTheme and SetThemeWpf recolor them together.
            MainCursorTop = new BkProfileCicles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Fill = _cursorFillColor,
                Shape = MarkerType.Circle,
                Stroke = Shared.Core.Helpers.ColorHelper.ToOxyColor(BKColors.PrimaryOrange),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToTop = true,
                Offset = 0.001
            };
            MainCursorBottom = new BkProfileCicles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Fill = _cursorFillColor,
                Shape = MarkerType.Circle,
                Stroke = Shared.Core.Helpers.ColorHelper.ToOxyColor(BKColors.PrimaryOrange),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToBottom = true,
                Offset = 0.001
            };

            // The tag "time" is the key EnsureCursorTimeAnnotation searches for. The NaN text
            // position keeps the label off the data until UpdateTimeAnnotation places it.
            CursorTimeAnnotation = new CursorTextAnnotation
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                TextVerticalAlignment = global::OxyPlot.VerticalAlignment.Middle,
                TextHorizontalAlignment = global::OxyPlot.HorizontalAlignment.Center,
                Tag = "time",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
        }
        #endregion Constructor

        #region variables
        #region Protected
        /// <summary>
        /// Read by ShowMarkerRange. When true, a marker with a start time is highlighted there only
        /// if it is a TotalMinusExclude marker.
        /// </summary>
        protected bool MarkerEditAllowed;
        protected readonly BkProfileCursor MainCursor;
        protected readonly BkProfileCicles MainCursorTop;
        protected readonly BkProfileCicles MainCursorBottom;
        /// <summary>
        /// Public so views can reach it. SetTimeTextVisibility and SetTimerTextCenter change it
        /// directly, and its CenterCursorInWindow flag decides where UpdateTimeAnnotation samples
        /// the series.
        /// </summary>
        public readonly CursorTextAnnotation CursorTimeAnnotation;
        /// <summary>
        /// The selection rectangle and its two border lines are single instances. They are added to
        /// and removed from Annotations rather than recreated, which lets Contains checks identify
        /// them.
        /// </summary>
        protected RectangleAnnotation SelectionAnnotation;
        protected LineAnnotation StartLineAnnotation;
        protected LineAnnotation EndLineAnnotation;
        /// <summary>
        /// Prefix on every evolution curve, peak line and peak label tag. DataSeries excludes tags
        /// containing it, while RemoveEvolutions and SetEvolutionsVisibility select by it.
        /// </summary>
        protected const string EvolutionString = "Evolution";
        private bool _nativeInteraction;
        /// <summary>
        /// Hidden left axis keyed "MarkerAxis" that holds one row per marker type above the dB
        /// area. AddMarker makes it visible.
        /// </summary>
        private BKMarkerAxis _markerAxis;
        /// <summary>
        /// Running extremes of the added values. RecalculateExtremes resets them, ignoring values
        /// at or below -130 for the minimum and at or above 200 for the maximum.
        /// </summary>
        private double _lowestValue;
        private double _highestValue;
        /// <summary>
        /// _oldNoOfMarkerTypes and _oldPlotHeight start at values that differ from the live ones,
        /// so the first ScaleMarkers call with a non-zero height always recomputes the layout. Any
        /// positive height differs from -50 by more than 50.
        /// </summary>
        private int _noOfMarkerTypes = 1;
        private int _oldNoOfMarkerTypes = 4;
        /// <summary>
        /// Fraction of the plot height at which the dB axis ends and the marker rows begin. The
        /// default 0.89 equals what ScaleMarkers computes for a 200-pixel plot with three marker
        /// types: (200 - 3*8 + 2*1) / 200 = 0.89.
        /// </summary>
        private double _markerAxisStartPosition = 0.89;
        /// <summary>
        /// Stroke thickness in pixels for marker bars. ScaleMarkers keeps 8 above 100 pixels of
        /// plot height, uses 4 above 50, and 2 otherwise.
        /// </summary>
        private double _markerThickness = 8;
        private double _oldPlotHeight = -50;

        /// <summary>
        /// Screen offset in pixels that pushes the cursor, peak and decay labels below the bottom
        /// of the dB range.
        /// </summary>
        protected int CursorTimeAnnotationOffset { get; set; } = 20;
        /// <summary>
        /// Write-only from outside. It is copied into BarWidthSwitch of every series created after
        /// it is set.
        /// </summary>
        public double MinimumBarWidth { private get; set; }
        #endregion Protected

        #region Public
        /// <summary>
        /// Created in InitializeAxes as a BkDateTimeAxisDecay keyed "DateAxis". Series and
        /// annotations here refer to it by that key.
        /// </summary>
        public BkDateTimeAxis TimeAxis;
        public bool IsMoving { get; set; }
        public bool IsTouchInProgress { get; set; }
        /// <summary>
        /// Set by SetZoom and InitiateTimeAxis. ShowRegressionLine uses ProfileStartTime to put the
        /// time axis minimum one second earlier.
        /// </summary>
        public DateTime ProfileStartTime { get; set; }
        public DateTime ProfileEndTime { get; set; }
        #endregion Public

        #region Events
        /// <summary>
        /// Raised, with the clicked label as sender, when a peak-time label created by
        /// AddEvolutions receives a mouse down.
        /// </summary>
        public event EventHandler<OxyMouseDownEventArgs> PeakTimeLabelPressed;
        #endregion Events
        #endregion variables

        #region PlotActive

        /// <summary>
        /// When false, SetZoom still records ProfileStartTime and ProfileEndTime but leaves the
        /// time axis and the plot untouched.
        /// </summary>
        public bool PlotActive { get; set; } = true;

        #endregion PlotActive

        #region Properties

        #region NativeInteraction

        /// <summary>
        /// Controls user pan and zoom on the time axis. SetZoom enables both around its zoom call
        /// and afterwards restores them from the stored value.
        /// </summary>
        public bool NativeInteraction
        {
            get => _nativeInteraction;
            set
            {
                TimeAxis.IsPanEnabled = value;
                TimeAxis.IsZoomEnabled = value;
                _nativeInteraction = value;
            }
        }

        #endregion NativeInteraction

        #region Quickrequest

        public bool QuickRequest { get; set; }

        #endregion QuickRequest

        #region RangeBorders

        /// <summary>
        /// Converts the selection rectangle's X bounds, which are stored as axis doubles, back to
        /// DateTime values.
        /// </summary>
        public (DateTime startTime, DateTime endTime) RangeBorders => (SelectionAnnotation.MinimumX.ToDateTime(), SelectionAnnotation.MaximumX.ToDateTime());

        #endregion RangeBorders

        #region Themes
        /// <summary>
        /// Theme fields are read whenever a new annotation or series is built. A theme change
        /// therefore also reaches selections and regression points created afterwards.
        /// </summary>
        private OxyColor _cursorFillColor = BKColors.BKColorGrey244.ToOxyColor();
        /// <summary>
        /// Alpha 30 makes the selection fill translucent, so series stay visible under it.
        /// </summary>
        private OxyColor _selectionAnnotationColor = BKColors.BrandDarkGreen.ChangeAlphaTo(30).ToOxyColor();
        private OxyColor _selectionAnnotationColorStroke = BKColors.BrandGreenDark.ToOxyColor();
        private OxyColor _lineAnnotationColor = BKColors.Black.ToOxyColor();
        /// <summary>
        /// Read only by InitializeAxes during construction, for the grid, tick and axis lines.
        /// </summary>
        private OxyColor _gridLines = BKColors.PlotGridLines.ToOxyColor();
        #endregion Themes

        #endregion Properties

        #region Methods
        #region SetTheme
        /// <summary>
        /// Recolors the cursor circles, selection fill and border lines in place, and stores the
        /// colors for annotations created later. The selection stroke keeps its current color.
        /// InvalidatePlot(true) also refreshes series data.
        /// </summary>
        public void SetTheme(System.Drawing.Color cursorFillColor, System.Drawing.Color selectionAnnotationColor, System.Drawing.Color lineAnnotationColor)
        {
            _cursorFillColor = cursorFillColor.ToOxyColor();
            MainCursorTop.Fill = _cursorFillColor;
            MainCursorBottom.Fill = _cursorFillColor;
            _selectionAnnotationColor = selectionAnnotationColor.ToOxyColor();
            SelectionAnnotation.Fill = _selectionAnnotationColor;
            _lineAnnotationColor = lineAnnotationColor.ToOxyColor();
            StartLineAnnotation.Color = _lineAnnotationColor;
            EndLineAnnotation.Color = _lineAnnotationColor;
            InvalidatePlot(true);
        }

        /// <summary>
        /// Only stores the color. The existing cursor circles keep their fill, while
        /// regression-point annotations built later by ShowRegressionLine use the new one.
        /// </summary>
        public void SetCursorFillThemeColor(System.Drawing.Color cursorFill)
        {
            _cursorFillColor = cursorFill.ToOxyColor();
        }

        /// <summary>
        /// Derives three colors from one selection color: fill at alpha 30, stroke at alpha 70, and
        /// the border lines at full opacity. The stroke and grid colors are only stored; marker
        /// selections added later use the stroke. Redraws without updating series data.
        /// </summary>
        public void SetThemeWpf(System.Drawing.Color selectionAnnotationColor, System.Drawing.Color gridlines, System.Drawing.Color cursorFill)
        {
            _cursorFillColor = cursorFill.ToOxyColor();
            MainCursorTop.Fill = _cursorFillColor;
            MainCursorBottom.Fill = _cursorFillColor;
            _selectionAnnotationColor = selectionAnnotationColor.ChangeAlphaTo(30).ToOxyColor();
            _selectionAnnotationColorStroke = selectionAnnotationColor.ChangeAlphaTo(70).ToOxyColor();
            SelectionAnnotation.Fill = _selectionAnnotationColor;
            _gridLines = gridlines.ToOxyColor();
            _lineAnnotationColor = selectionAnnotationColor.ToOxyColor();
            StartLineAnnotation.Color = _lineAnnotationColor;
            EndLineAnnotation.Color = _lineAnnotationColor;
            InvalidatePlot(false);
        }
        #endregion SetTheme

        #region HideTimeText
        /// <summary>
        /// Hides or shows only the cursor time label. The Updating handler keeps repositioning it
        /// while it is hidden.
        /// </summary>
        public void SetTimeTextVisibility(bool visible)
        {
            CursorTimeAnnotation.Visible = visible;
        }

        /// <summary>
        /// Switches UpdateTimeAnnotation between sampling the series at the window midpoint and at
        /// the cursor X.
        /// </summary>
        public void SetTimerTextCenter(bool center)
        {
            CursorTimeAnnotation.CenterCursorInWindow = center;
        }

        #endregion HideTimeText

        #region InitAxes

        /// <summary>
        /// Initializes a BkDateTimeAxis<BkDateTimeAxisDecay> and("DateTimeAxisX") and BKRangeAxis("DBaxis") for use, must be called before plottingmodel loads
        /// </summary>
        private void InitializeAxes()
        {
            // Left dB axis starting at -20 to 120 in steps of 20, with pan and zoom disabled so
            // user gestures do not move it. The lower hard limit is GeneralHelper.TodB100Float
            // applied to the given constant, and the upper one is 180.
            DBAxis = new BKProfileDBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = GeneralHelper.TodB100Float(-32768),
                AbsoluteMaximum = 180,
                Minimum = -20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "dBAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                MajorGridlineColor = _gridLines,
                TicklineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                AxislineColor = _gridLines,
                AxislineStyle = LineStyle.Solid,
                TitlePosition = 1,
                MinorGridlineStyle = LineStyle.None,
                MinorTickSize = 0,
                MinimumRange = 0.001
            };
            // Both device offsets default to zero, which leaves the initial absolute range at
            // local now ±5 seconds.
            var now = DateTime.Now;
            var profileTZOffset = TimeSpan.Zero;
            var profilePhoneOffset = TimeSpan.Zero;
            // Null-conditional chain: if the service, its master or the device information is
            // missing, the lifted comparison is false and both offsets stay zero.
            if (_webxiService?.Master?.DORRIBEXDeviceInformation?.PhoneTimeZoneOffset != null)
            {
                profileTZOffset = _webxiService.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset;
                profilePhoneOffset = _webxiService.Master.DORRIBEXDeviceInformation.PhoneOffset;
            }
            TimeAxis = new BkDateTimeAxisDecay
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5) - profilePhoneOffset + (profileTZOffset - DateTimeOffset.Now.Offset)),
                AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5) - profilePhoneOffset + (profileTZOffset - DateTimeOffset.Now.Offset)),
                Key = "DateAxis",
                IsPanEnabled = true,
                IsZoomEnabled = true,
                TicklineColor = _gridLines,
                MajorGridlineColor = _gridLines,
                MajorGridlineStyle = LineStyle.Solid,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                MinimumRange = now.ToDouble() - now.AddSeconds(-1.1).ToDouble()
            };

            // Marker rows sit on the integers 0, 1, 2 and so on. Minimum -0.5, together with the
            // Maximum set by NoOfMarkerTypes (count - 0.5), gives each row a band one unit high
            // centered on its value. The axis stays hidden until AddMarker shows it.
            _markerAxis = new BKMarkerAxis
            {
                Position = AxisPosition.Left,
                Key = "MarkerAxis",
                MajorGridlineStyle = LineStyle.None,
                MajorTickSize = 0,
                TickStyle = TickStyle.None,
                MinorTickSize = 0,
                MinorGridlineStyle = LineStyle.None,
                Minimum = -0.5,
                Maximum = 3.5,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            };

            // The marker axis also sits on the left but is hidden. ScaleMarkers splits the plot
            // height between it and DBAxis through DBAxis.EndPosition and the marker axis
            // StartPosition.
            Axes.Add(DBAxis);
            Axes.Add(TimeAxis);
            Axes.Add(_markerAxis);
        }

        /// <summary>
        /// Creates the reusable selection rectangle and the two vertical border lines, but adds
        /// none of them to Annotations. The tags "StartBorder" and "EndBorder" tell the two lines
        /// apart.
        /// </summary>
        private void InitializeSelectionAnnotations()
        {
            SelectionAnnotation = new RectangleAnnotation { Fill = _selectionAnnotationColor, StrokeThickness = 1, Stroke = _selectionAnnotationColorStroke };
            StartLineAnnotation = new LineAnnotation { Color = _lineAnnotationColor, StrokeThickness = 1, Type = LineAnnotationType.Vertical, LineStyle = LineStyle.Solid, Tag = "StartBorder" };
            EndLineAnnotation = new LineAnnotation { Color = _lineAnnotationColor, StrokeThickness = 1, Type = LineAnnotationType.Vertical, LineStyle = LineStyle.Solid, Tag = "EndBorder" };
        }
        #endregion InitAxes

        #region AddSelection

        /// <summary>
        /// Adds a translucent rectangle tagged "markerSelection" spanning the marker's time range.
        /// Null and Total markers are ignored. A marker that is active, or whose EndTime is
        /// DateTime.MaxValue, is drawn to RunningEnd, one day past the time axis absolute maximum.
        /// Only X bounds are set, so the rectangle spans the dB axis vertically.
        /// </summary>
        public void AddMarkerSelection(Marker marker)
        {
            if (marker == null || marker.MarkerType == BKMarkerType.Total)
                return;
            lock (SyncRoot)
            {
                var r = new RectangleAnnotation
                {
                    YAxisKey = "dBAxis",
                    Fill = _selectionAnnotationColor,
                    StrokeThickness = 1,
                    Stroke = _selectionAnnotationColorStroke,
                    Tag = "markerSelection"
                };
                r.MinimumX = Axis.ToDouble(marker.StartTime);
                var endTimeDT = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? RunningEnd : marker.EndTime;
                r.MaximumX = Axis.ToDouble(endTimeDT);
                Annotations.Add(r);
            }
        }

        /// <summary>
        /// Removes every rectangle tagged "markerSelection" without redrawing. The matches are
        /// copied with ToList first because Annotations cannot change while it is being enumerated.
        /// </summary>
        public void RemoveAllMarkerSelections()
        {
            lock (SyncRoot)
            {
                var annotations = Annotations.Where(a => a is RectangleAnnotation && a.Tag is string && a.Tag.Equals("markerSelection")).ToList();
                foreach (var a in annotations)
                    Annotations.Remove(a);
            }
        }

        #endregion AddSelection

        #region BKPlot

        /// <summary>
        /// Measurement series only: step-area series whose string tag is neither "dummySeries" nor
        /// contains "Evolution". The query is re-evaluated on each enumeration, so callers that
        /// change Series while iterating take a ToList copy first.
        /// </summary>
        public IEnumerable<BKStepAreaSeries> DataSeries => Series.OfType<BKStepAreaSeries>().Where((s) =>
        {
            var tag = s.Tag as string;
            return tag != null && !tag.Equals("dummySeries") && !tag.Contains(EvolutionString);
        });

        #endregion BKPlot

        #region Evolution

        /// <summary>
        /// For each marker, finds the visible data series with points whose time span overlaps the
        /// marker and picks the matching range function by series name. It then adds an evolution
        /// step series and, when a peak time exists, a dashed peak line and a clickable time label.
        /// show sets their initial visibility, and cpbOffset is added to each series' CPBIndex.
        /// </summary>
        public void AddEvolutions(List<Marker> evolutionMarkers, bool show, int cpbOffset)
        {
            lock (SyncRoot)
            {
                // This early return is inside the lock, so it also skips the InvalidatePlot at the
                // end of the method.
                if (evolutionMarkers == null || evolutionMarkers.Count == 0)
                    return;
                foreach (var evolutionMarker in evolutionMarkers)
                {
                    // Overlap is tested against the first and last point of each series, which
                    // assumes the points are in time order.
                    var overlappingSeries = DataSeries.Where((s) => s.Points.Count > 0 && s.IsVisible
                        && MarkerCalculation.Overlaps(evolutionMarker.StartTime, evolutionMarker.EndTime, s.Points.First().X.ToDateTime(), s.Points.Last().X.ToDateTime()))
                        .ToList();

                    foreach (var s in overlappingSeries)
                    {
                        // Takes the series name from the tag. A tag with three
                        // underscore-separated parts yields the middle part, and any other count
                        // yields the last part: "A_B_C" gives "B", "A_B" gives "B", and "A_B_C_D"
                        // gives "D".
                        var serieNameSplit = (s.Tag as string).Split('_');
                        string serieName = serieNameSplit.Length == 3 ? serieNameSplit[serieNameSplit.Length - 2] : serieNameSplit[serieNameSplit.Length - 1];

                        RangeFunction rangeFunction;
                        // Names that start with "LN" and contain no "$" use the marker's first
                        // StatisticsFunction, whose evolution holds fractile values; First throws
                        // if there is none. All other names look up a range function with exactly
                        // that name.
                        if (!serieName.StartsWith("LN") || serieName.Contains("$"))
                        {
                            rangeFunction = evolutionMarker?.RangeFunctions.FirstOrDefault(r => r.Name == serieName);
                        }
                        else
                        {
                            rangeFunction = evolutionMarker?.RangeFunctions.First(r => r is StatisticsFunction);
                        }

                        // With the default CPBIndex of -1 and an offset of zero this stays -1,
                        // which selects the single-value branches below.
                        int cpbIndex = s.CPBIndex + cpbOffset;

                        if (rangeFunction == null)
                            continue;

                        if (serieName.Contains("$Moving$"))
                            continue; // don't show results for moving - receive and calculated availalbe in wedc export

                        // BB-PARAMETERS
                        if (!string.IsNullOrEmpty(s.BBParameterName))
                        {
                            serieName = s.BBParameterName;
                            rangeFunction = evolutionMarker?.RangeFunctions.FirstOrDefault(r => r.Name == serieName);
                        }

                        // Nothing is drawn for a marker without a start time or for a function
                        // without evolution values.
                        if (rangeFunction?.Evolution?.Count > 0 && evolutionMarker.StartTime != DateTime.MinValue)
                        {
                            // Unfilled step line that takes the data series' color and step
                            // settings. Its tag starts with "Evolution", which keeps it out of
                            // DataSeries and lets RemoveEvolutions find it.
                            var areaSeriesEvolution = new BKStepAreaSeries
                            {
                                Tag = EvolutionString + evolutionMarker.MarkerType.ToString() + serieName,
                                IsVisible = show,
                                FillArea = false,
                                AddExtraPointForNaN = true,
                                BarWidthSwitch = MinimumBarWidth,
                                StepSize = s.StepSize,
                                ElapsedTimeLastPoint = s.ElapsedTimeLastPoint,
                                Color = s.Color,
                                YAxisKey = "dBAxis",
                                XAxisKey = "DateAxis",
                                StrokeThickness = 3,
                                LineStyle = LineStyle.Solid
                            };


                            // Fractile branch. The third character of the name is a one-based
                            // digit, so "LN5" reads ValueFractiles[4]. Values are divided by 100,
                            // so a stored 6540 plots as 65.4. A non-digit third character makes
                            // int.Parse throw.
                            if (serieName.StartsWith("LN") && !serieName.Contains("$"))
                            {
                                int fractile = int.Parse(serieName.Substring(2, 1)) - 1;
                                foreach (var eval in rangeFunction.Evolution)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(eval.Time), eval.ValueFractiles[fractile] / 100f));

                                // When the marker ends after the last evolution sample, a final
                                // point at EndTime repeats the last value so the step line reaches
                                // the marker end. Open markers, whose EndTime is
                                // DateTime.MaxValue, get no extra point.
                                if (!evolutionMarker.EndTime.Equals(DateTime.MaxValue) && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().ValueFractiles[fractile] / 100f));
                            }
                            else if (cpbIndex != -1)
                            {
                                // Skips series whose band index lies beyond the function's axis
                                // configuration. With three entries only indexes 0 to 2 are drawn,
                                // and the new evolution series is then never added.
                                if (rangeFunction.Description.AxisConfiguration.Length - 1 < cpbIndex)
                                    continue;
                                foreach (var eval in rangeFunction.Evolution)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(eval.Time), eval.ValueSpectrum[cpbIndex]));
                                if (!evolutionMarker.EndTime.Equals(DateTime.MaxValue) && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().ValueSpectrum[cpbIndex]));

                            }
                            else
                            {
                                // Broadband branch: plots the single Value of each evolution
                                // sample.
                                foreach (var eval in rangeFunction.Evolution)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(eval.Time), eval.Value));
                                if (!evolutionMarker.EndTime.Equals(DateTime.MaxValue) && evolutionMarker.EndTime > rangeFunction.Evolution.Last().Time)
                                    areaSeriesEvolution.Points.Add(new DataPoint(Axis.ToDouble(evolutionMarker.EndTime), rangeFunction.Evolution.Last().Value));
                            }

                            // The curve is added before the peak line and label, so it exists even
                            // when no peak time is known.
                            Series.Add(areaSeriesEvolution);

                            // The peak time comes from the spectrum entry for band series and from
                            // PeakTime otherwise. DateTime.MinValue means no peak and skips both
                            // the line and the label.
                            var time = cpbIndex != -1 ? rangeFunction.PeakTimeSpectrum[cpbIndex] : rangeFunction.PeakTime;
                            if (time != DateTime.MinValue)
                            {
                                // Dashed vertical line at the peak time, from -400 up to the last
                                // evolution value. Its "EvolutionLine" tag still starts with
                                // "Evolution", so RemoveEvolutions and SetEvolutionsVisibility
                                // handle it together with the curves.
                                var linepeak = new BKLineSeries
                                {
                                    Tag = "EvolutionLine" + evolutionMarker.MarkerType.ToString() + serieName,
                                    IsVisible = show,
                                    Color = s.Color,
                                    XAxisKey = "DateAxis",
                                    YAxisKey = "dBAxis",
                                    StrokeThickness = 2.0f,
                                    LineStyle = LineStyle.Dash
                                };

                                if (cpbIndex != -1)
                                {
                                    linepeak.Points.Add(new DataPoint(Axis.ToDouble(time), -400));
                                    linepeak.Points.Add(new DataPoint(Axis.ToDouble(time), rangeFunction.Evolution.Last().ValueSpectrum[cpbIndex]));
                                }
                                else
                                {
                                    linepeak.Points.Add(new DataPoint(Axis.ToDouble(time), -400));
                                    linepeak.Points.Add(new DataPoint(Axis.ToDouble(time), rangeFunction.Evolution.Last().Value));
                                }
                                Series.Add(linepeak);
                                linepeak.SetAxes();

                                // Peak-time label in the series color. Its tag holds the marker
                                // type but no series name, so all labels of one marker share the
                                // same tag.
                                var cb = new CursorTextAnnotation
                                {
                                    YAxisKey = "dBAxis",
                                    XAxisKey = "DateAxis",
                                    Stroke = s.Color,
                                    Background = s.Color,
                                    TextColor = OxyColors.White,
                                    TextVerticalAlignment = global::OxyPlot.VerticalAlignment.Middle,
                                    TextHorizontalAlignment = global::OxyPlot.HorizontalAlignment.Center,
                                    Tag = EvolutionString + evolutionMarker.MarkerType.ToString(),
                                    TextPosition = new DataPoint(double.NaN, double.NaN),
                                    Visible = show
                                };
                                // Positioned once, from the current DBAxis.ActualMinimum. The
                                // Updating handler repositions only the cursor label and the decay
                                // label.
                                cb.TextPosition = new DataPoint(Axis.ToDouble(time), DBAxis.ActualMinimum);
                                cb.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
                                cb.Text = time.ToLongTimeString();
                                // RemoveEvolutions detaches this handler again before it removes
                                // the label.
                                cb.MouseDown += PeakTimeAnnotation_MouseDown;
                                Annotations.Add(cb);
                                cb.SetAxes();
                            }
                        }
                    }
                }
            }
            // InvalidatePlot(true) re-reads the series data so the new curves are drawn.
            InvalidatePlot(true);
        }

        // ReSharper disable once FlagArgument
        public void RemoveEvolutions(bool totalMinsExclude)
        {
            // Removes the evolution curves, peak lines and peak labels of one group. With
            // totalMinsExclude true, only tags containing the TotalMinusExclude marker type are
            // removed; otherwise only the tags without it are. Every matching tag must start with
            // "Evolution". No redraw is requested.
            lock (SyncRoot)
            {
                var series = Series.Where(a =>
                {
                    var s = a.Tag as string;
                    if (s == null || !s.StartsWith(EvolutionString))
                    {
                        return false;
                    }

                    if (totalMinsExclude && !s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                    {
                        return false;
                    }

                    if (!totalMinsExclude && s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                    {
                        return false;
                    }

                    return true;
                }).ToList();

                foreach (var s in series)
                    Series.Remove(s);

                // Only CursorTextAnnotation labels are checked, using the same group rule as for
                // the series.
                var cursors = Annotations.OfType<CursorTextAnnotation>().Where(a =>
                {
                    var s = a.Tag as string;
                    if (s == null || !s.StartsWith(EvolutionString))
                    {
                        return false;
                    }

                    if (totalMinsExclude && !s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                    {
                        return false;
                    }

                    if (!totalMinsExclude && s.Contains(BKMarkerType.TotalMinusExclude.ToString()))
                    {
                        return false;
                    }

                    return true;
                }).ToList();

                foreach (var a in cursors)
                {
                    // After detaching, a removed label no longer forwards clicks to
                    // PeakTimeLabelPressed.
                    a.MouseDown -= PeakTimeAnnotation_MouseDown;
                    Annotations.Remove(a);
                }
            }
        }

        #endregion

        #region ReferenceLine

        /// <summary>
        /// Replaces any annotation whose tag starts with "ReferenceLine" with one green horizontal
        /// line at level on the dB axis. A NaN level only removes the old line. Neither case
        /// redraws the plot.
        /// </summary>
        public void ShowReferenceLine(float level)
        {
            lock (SyncRoot)
            {
                var oldreferenceLineToRemove = Annotations?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("ReferenceLine")).ToList();
                if (oldreferenceLineToRemove != null)
                {
                    foreach (var lineToRemove in oldreferenceLineToRemove)
                        Annotations.Remove(lineToRemove);
                }
                
                if (float.IsNaN(level))
                    return;

                var referenceLine = new LineAnnotation
                {
                    Tag = "ReferenceLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Solid,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = level
                };
                Annotations.Add(referenceLine);
                // EnsureAxes resolves the axes named by YAxisKey and XAxisKey immediately instead
                // of waiting for the next plot update.
                referenceLine.EnsureAxes();
            }
        }
        #endregion

        #region DecayLine

        // ReSharper disable once CyclomaticComplexity
        // ReSharper disable once FlagArgument
        public void ShowRegressionLine(Marker decay, DecayEditLineEnum selectedDecayLine)
        {
            // Draws the decay evaluation for the marker's first DecayFunction. It adds two
            // vertical edit lines at evolution points 0 and 1, shading above the level of point 0
            // and below the level of point 1, dotted lines at both levels, the decay line through
            // points 0 to 2, dashed guides to point 2 and a result label. selectedDecayLine makes
            // the edited vertical line thick and solid. The evolution must hold at least three
            // points. Everything is tagged with a "RegressionLine" prefix, and existing objects
            // with that prefix are removed first.
            lock (SyncRoot)
            {
                var oldreferenceLineToRemove = Annotations?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("RegressionLine")).ToList();
                if (oldreferenceLineToRemove != null)
                {
                    foreach (var lineToRemove in oldreferenceLineToRemove)
                        Annotations.Remove(lineToRemove);
                }
                // Regression series are cleared as well, because the decay line, the shadow and
                // the guides are series rather than annotations.
                var oldSeriesToRemove = Series?.Where(a => a.Tag != null && a.Tag.ToString().StartsWith("RegressionLine")).ToList();
                if (oldSeriesToRemove != null)
                {
                    foreach (var lineToRemove in oldSeriesToRemove)
                        Series.Remove(lineToRemove);
                }

                // A null marker or a marker without a DecayFunction ends the method here, after
                // the removal.
                var decayFunction = decay?.RangeFunctions?.OfType<DecayFunction>().FirstOrDefault();

                if (decayFunction == null)
                    return;

                // Edited points take precedence over the computed evolution whenever any exist.
                var evolutionToShow = decayFunction.EditedEvolution.Any() ? decayFunction.EditedEvolution : decayFunction.Evolution;

                // HACK to make sure that the points are displayed correctly inside wpf window,
                //  because the plot is not updated before these points are drawn
                //  need to later update the point in the 'Updating' method of the plot below to have them at the correct time
                if (!decayFunction.EditedEvolution.Any() && evolutionToShow[0].Time == evolutionToShow[1].Time)
                {
                    // Midpoint of the visible time range: a range from 10:00:00 to 10:01:00 gives
                    // 10:00:30. The times are written into the evolution entries themselves.
                    var newTime = ((TimeAxis.ActualMinimum + ((TimeAxis.ActualMaximum - TimeAxis.ActualMinimum) / 2)).ToDateTime());
                    evolutionToShow[0].Time = newTime;
                    evolutionToShow[1].Time = newTime;
                    evolutionToShow[2].Time = newTime;
                }

                // Vertical line 1
                var verticalLine = new LineAnnotation
                {
                    Tag = "RegressionLine1",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = selectedDecayLine == DecayEditLineEnum.First ? 4 : 2,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = selectedDecayLine == DecayEditLineEnum.First ? LineStyle.Solid : LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    X = evolutionToShow[0].Time.ToDouble(),
                };
                // The tag "RegressionLine1" is shared with the first regression point below.
                // GetDecayPointVerticalLine returns only vertical LineAnnotations, so a hit test
                // picks the line.
                Annotations.Add(verticalLine);
                verticalLine.EnsureAxes();

                // Vertical line 2
                var verticalLine2 = new LineAnnotation
                {
                    Tag = "RegressionLine2",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = selectedDecayLine == DecayEditLineEnum.Second ? 4 : 2,
                    Type = LineAnnotationType.Vertical,
                    LineStyle = selectedDecayLine == DecayEditLineEnum.Second ? LineStyle.Solid : LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    X = evolutionToShow[1].Time.ToDouble(),
                };
                Annotations.Add(verticalLine2);
                verticalLine2.EnsureAxes();

                // A rectangle with only MinimumY set shades from the level of point 0 upward. The
                // next one, with only MaximumY set, shades from the level of point 1 downward,
                // which leaves the band between the two levels clear. AboveSeries - 1 equals the
                // BelowSeries layer, so the shading sits under the series.
                var topRectangle = new RectangleAnnotation
                {
                    Tag = "RegressionLineBox",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = _selectionAnnotationColor,
                    StrokeThickness = 0,
                    Layer = AnnotationLayer.AboveSeries - 1,
                    MinimumY = evolutionToShow[0].Value
                };
                Annotations.Add(topRectangle);
                topRectangle.EnsureAxes();

                var bottomRactangle = new RectangleAnnotation
                {
                    Tag = "RegressionLineBox",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = _selectionAnnotationColor,
                    StrokeThickness = 0,
                    Layer = AnnotationLayer.AboveSeries - 1,
                    MaximumY = evolutionToShow[1].Value
                };
                Annotations.Add(bottomRactangle);
                bottomRactangle.EnsureAxes();

                // Horizontal line 1
                var horizLine1 = new LineAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = evolutionToShow[0].Value
                };
                // The dotted horizontal lines at the levels of points 0 and 1 mark the edges of
                // the two shaded areas.
                Annotations.Add(horizLine1);
                horizLine1.EnsureAxes();

                // Horizontal line 2
                var horizLine2 = new LineAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Color = BKColors.PrimaryOrange.ToOxyColor(),
                    StrokeThickness = 2,
                    Type = LineAnnotationType.Horizontal,
                    LineStyle = LineStyle.Dot,
                    Layer = AnnotationLayer.AboveSeries,
                    Y = evolutionToShow[1].Value
                };
                Annotations.Add(horizLine2);
                horizLine2.EnsureAxes();

                // Circles for the actual regression points, drawn only when RegressionPointsActual
                // has entries; it then needs at least two. The stroke switches to the lighter
                // green once points are edited and the result is valid.
                if (decayFunction.RegressionPointsActual != null && decayFunction.RegressionPointsActual.Count > 0)
                {
                    var peakPoint1 = new PointAnnotation
                    {
                        Tag = "RegressionLine1",
                        YAxisKey = "dBAxis",
                        XAxisKey = "DateAxis",
                        Fill = _cursorFillColor,
                        Shape = MarkerType.Circle,
                        Stroke = decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData ? BKColors.BrandMediumGreenLight.ToOxyColor() : BKColors.PrimaryGreen.ToOxyColor(),
                        StrokeThickness = 1,
                        Size = 5,
                        X = decayFunction.RegressionPointsActual[0].Time.ToDouble(),
                        Y = decayFunction.RegressionPointsActual[0].Value
                    };
                    Annotations.Add(peakPoint1);
                    peakPoint1.EnsureAxes();

                    var peakPoint2 = new PointAnnotation
                    {
                        Tag = "RegressionLine2",
                        YAxisKey = "dBAxis",
                        XAxisKey = "DateAxis",
                        Fill = _cursorFillColor,
                        Shape = MarkerType.Circle,
                        Stroke = decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData ? BKColors.BrandMediumGreenLight.ToOxyColor() : BKColors.PrimaryGreen.ToOxyColor(),
                        StrokeThickness = 1,
                        Size = 5,
                        X = decayFunction.RegressionPointsActual[1].Time.ToDouble(),
                        Y = decayFunction.RegressionPointsActual[1].Value
                    };
                    Annotations.Add(peakPoint2);
                    peakPoint2.EnsureAxes();
                }

                // shadow initial decay line - only if points are moved
                if (decayFunction.EditedEvolution.Any() && decayFunction.ValidCalculatedData)
                {
                    // Plots the unedited Evolution points 0 to 2 in the lighter green next to the
                    // edited decay line.
                    var shadowLine = new BKLineSeries
                    {
                        Tag = "RegressionLineShadow",
                        IsVisible = true,
                        Color = BKColors.BrandMediumGreenLight.ToOxyColor(),
                        XAxisKey = "DateAxis",
                        YAxisKey = "dBAxis",
                        StrokeThickness = 2,
                        LineStyle = LineStyle.Solid
                    };
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[0].Time.ToDouble(), decayFunction.Evolution[0].Value));
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[1].Time.ToDouble(), decayFunction.Evolution[1].Value));
                    shadowLine.Points.Add(new DataPoint(decayFunction.Evolution[2].Time.ToDouble(), decayFunction.Evolution[2].Value));
                    Series.Add(shadowLine);
                    shadowLine.SetAxes();
                }

                // Main decay line through the three points shown, edited or computed. Point 2 is
                // the reference used by the circle, the label and the dashed guides below.
                var decayLine = new BKLineSeries
                {
                    Tag = "RegressionLine",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 2.0f,
                    LineStyle = LineStyle.Solid
                };
                decayLine.Points.Add(new DataPoint(evolutionToShow[0].Time.ToDouble(), evolutionToShow[0].Value));
                decayLine.Points.Add(new DataPoint(evolutionToShow[1].Time.ToDouble(), evolutionToShow[1].Value));
                decayLine.Points.Add(new DataPoint(evolutionToShow[2].Time.ToDouble(), evolutionToShow[2].Value));
                Series.Add(decayLine);
                decayLine.SetAxes();

                var peakPointDecay = new PointAnnotation
                {
                    Tag = "RegressionLine",
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Fill = _cursorFillColor,
                    Shape = MarkerType.Circle,
                    Stroke = BKColors.PrimaryGreen.ToOxyColor(),
                    StrokeThickness = 1,
                    Size = 5,
                    X = decayLine.Points[2].X,
                    Y = decayLine.Points[2].Y
                };
                Annotations.Add(peakPointDecay);
                peakPointDecay.EnsureAxes();

                // Sets the dB range to end at 20 and to start at the level drop or -60, whichever
                // is lower, minus 0.00001. A drop (MinLevel - StartLevel) of -45 gives -60.00001
                // to 20, and a drop of -75 gives -75.00001 to 20.
                SetDBRange(Math.Min(decayFunction.MinLevel - decayFunction.StartLevel, -60) - 0.00001, 20);

                #region TimeAnnotationDecayPoint
                // Label under point 2, tagged "RegressionLine t20Time". The Updating handler keeps
                // its Y at the bottom of the dB range.
                var peakTimeAnnotation = new CursorTextAnnotation
                {
                    YAxisKey = "dBAxis",
                    XAxisKey = "DateAxis",
                    Stroke = BKColors.PrimaryGreen.ToOxyColor(),
                    Background = BKColors.PrimaryGreen.ToOxyColor(),
                    TextColor = OxyColors.White,
                    TextVerticalAlignment = global::OxyPlot.VerticalAlignment.Middle,
                    TextHorizontalAlignment = global::OxyPlot.HorizontalAlignment.Center,
                    Tag = "RegressionLine t20Time",
                    TextPosition = new DataPoint(double.NaN, double.NaN),
                    Visible = true
                };
                peakTimeAnnotation.TextPosition = new DataPoint(peakPointDecay.X, DBAxis.ActualMinimum);
                peakTimeAnnotation.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
                // Shows the spectrum result at IndexDisplay with two decimals and " s", so 1.234
                // becomes "1.23 s". float.MinValue is shown as "---".
                peakTimeAnnotation.Text = decayFunction.ResultCPBSpectrum().Values[decayFunction.IndexDisplay] == float.MinValue ? "---" : $"{decayFunction.ResultCPBSpectrum().Values[decayFunction.IndexDisplay]:n2} s";

                Annotations.Add(peakTimeAnnotation);
                peakTimeAnnotation.SetAxes();

                var lineHorizintalStart = new BKLineSeries
                {
                    Tag = "RegressionLine",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 1.0f,
                    LineStyle = LineStyle.Dash
                };
                // Dashed horizontal guide at the level of point 2, running from the decay marker
                // start minus OffsetTime to point 2. Both guides are raised by 0.00001.
                lineHorizintalStart.Points.Add(new DataPoint((decay.StartTime - decayFunction.OffsetTime).ToDouble(), decayLine.Points[2].Y + 0.00001));
                lineHorizintalStart.Points.Add(new DataPoint(decayLine.Points[2].X, decayLine.Points[2].Y + 0.00001));
                Series.Add(lineHorizintalStart);
                lineHorizintalStart.SetAxes();
                var lineVerticalEnd = new BKLineSeries
                {
                    Tag = "RegressionLine vertical",
                    IsVisible = true,
                    Color = BKColors.PrimaryGreen.ToOxyColor(),
                    XAxisKey = "DateAxis",
                    YAxisKey = "dBAxis",
                    StrokeThickness = 1.0f,
                    LineStyle = LineStyle.Dash
                };
                // Vertical dashed guide from point 2 down to the current dB minimum. Its tag
                // "RegressionLine vertical" lets the Updating handler move the lower end when the
                // dB range changes.
                lineVerticalEnd.Points.Add(new DataPoint(decayLine.Points[2].X, decayLine.Points[2].Y + 0.00001));
                lineVerticalEnd.Points.Add(new DataPoint(decayLine.Points[2].X, DBAxis.ActualMinimum));
                Series.Add(lineVerticalEnd);
                lineVerticalEnd.SetAxes();
                // move Xstart time by 1 seconds so that line does not overlap with calced value
                TimeAxis.Minimum = (ProfileStartTime - TimeSpan.FromSeconds(1)).ToDouble();

                #endregion
            }


            // Called outside the lock. The early return above skips it.
            InvalidatePlot(true);
        }

        /// <summary>
        /// Forwards a label click with the label as sender. Nothing happens when there are no
        /// subscribers.
        /// </summary>
        private void PeakTimeAnnotation_MouseDown(object sender, OxyMouseDownEventArgs e)
        {
            PeakTimeLabelPressed?.Invoke(sender, e);
        }

        /// <summary>
        /// Empty in this class. Derived classes may override it.
        /// </summary>
        protected virtual void DBAxisOnAxisChanged(object sender, AxisChangedEventArgs axisChangedEventArgs)
        {
        }
        #endregion DecayLine

        #region SeriesMethods

        /// <summary>
        /// Checked by SetVisibleArea, which resets the time axis on every call while this is false.
        /// </summary>
        public bool Loaded { get; set; }

        /// <summary>
        /// Adds one series per configuration, tagged "&lt;measurementName&gt;_&lt;config.Name&gt;".
        /// Every configuration from index parametersShown onward is hidden, so with parametersShown
        /// 2 the first two stay visible and the rest are hidden. parameters is copied with ToList
        /// before the loop.
        /// </summary>
        public void AddAllSeries(ICollection<ParameterConfiguration> parameters, int parametersShown, string measurementName)
        {
            lock (SyncRoot)
            {
                var count = 0;

                foreach (var config in parameters.ToList())
                {
                    AddSeries(measurementName + "_" + config.Name, config.PeriodTime.TimeSpan, config);
                    // HideSeries matches by tag suffix, so config.Name finds the series just
                    // added. It throws ArgumentException when no series with that suffix exists.
                    if (count >= parametersShown)
                        HideSeries(config.Name);

                    count++;
                }
            }
        }

        /// <summary>
        /// Creates a step-area series on the dB axis. Nothing happens if a series already matches
        /// identifier under the SeriesExists rule, or if config or its Name is null. The color
        /// comes from the band color for config.Name, frequencyIndex and numberOfBands, and
        /// ApplyParameterStyle then applies the parameter's style. periodTime serves as both the
        /// step size and the duration of the last step. AddEvolutions later reads cpbIndex and
        /// bbParameterName.
        /// </summary>
        public void AddSeries(string identifier, TimeSpan periodTime, ParameterConfiguration config, int frequencyIndex = -1, 
            int numberOfBands = -1, bool hidden = false, int cpbIndex = -1, string bbParameterName = "")
        {
            lock (SyncRoot)
            {
                if (!SeriesExists(identifier) && config != null && config.Name != null)
                {
                    var series = (new BKStepAreaSeries
                    {
                        Tag = identifier,
                        IsVisible = true,
                        Color = BKColors.GetBandColor(config.Name, frequencyIndex, numberOfBands).ToOxyColor(),
                        FillArea = false,
                        AddExtraPointForNaN = true,
                        BarWidthSwitch = MinimumBarWidth,
                        StepSize = periodTime,
                        ElapsedTimeLastPoint = periodTime,
                        Title = config.LocalName,
                        YAxisKey = "dBAxis",
                        CPBIndex = cpbIndex,
                        BBParameterName = bbParameterName
                }).ApplyParameterStyle(config);

                    Series.Add(series);

                    // A hidden series still exists, so SeriesExists and AddDataPoint keep finding
                    // it.
                    if (hidden)
                        HideSeries(identifier);
                }
            }
        }

        /// <summary>
        /// Adds a point, then stores how long the last step lasts; AutoScaleTimeAxis and EndOfStep
        /// add this after the last point. Both lookups use the same suffix rule, so a missing
        /// series already throws in the inner call.
        /// </summary>
        public void AddDataPoint(string identifier, DateTime time, double value, TimeSpan elapsed)
        {
            lock (SyncRoot)
            {
                AddDataPoint(identifier, time, value);
                var s = Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier)) as BKStepAreaSeries;
                if (s == null)
                    throw new ArgumentException("Series does not exist");
                s.ElapsedTimeLastPoint = elapsed;
            }
        }

        //https://oxyplot.codeplex.com/wikipage?title=Updating%20the%20Plot&referringTitle=Documentation
        public void AddDataPoint(string identifier, DateTime time, double value)
        {
            // Appends the point to the first series whose tag ends with identifier, and throws
            // ArgumentException when there is none. A series with a non-string Tag makes the cast
            // throw.
            lock (SyncRoot)
            {
                var s = Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier)) as BKStepAreaSeries;
                if (s == null)
                    throw new ArgumentException("Series does not exist");

                // The running extremes are updated here without the range filter that
                // RecalculateExtremes applies.
                _highestValue = Math.Max(_highestValue, value);
                _lowestValue = Math.Min(_lowestValue, value);

                s.Points.Add(new DataPoint(time.ToDouble(), value));
                // All three cursor parts get the width of one step in axis units, (time +
                // StepSize) - time. A one-second step gives one second expressed in axis units.
                MainCursorBottom.WidthOfDataPoint = MainCursorTop.WidthOfDataPoint = MainCursor.WidthOfDataPoint = (time + s.StepSize).ToDouble() - time.ToDouble();
            }
            // Runs after every single point, outside the lock, with a data update.
            InvalidatePlot(true);
        }

        /// <summary>
        /// Empties only DataSeries, so evolution, marker and regression series keep their points.
        /// No redraw is requested.
        /// </summary>
        public void ClearDataPoints()
        {
            lock (SyncRoot)
            {
                var series = DataSeries.ToList();
                if (series.Any())
                {
                    foreach (var s in series)
                    {
                        s.Points.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes _lowestValue and _highestValue over all DataSeries. A series counts only if
        /// some point lies strictly between -130 and 200. Its minimum then ignores values at or
        /// below -130, and its maximum ignores values at or above 200. With no such series the
        /// extremes end as double.MaxValue and double.MinValue.
        /// </summary>
        private void RecalculateExtremes()
        {
            lock (SyncRoot)
            {
                var series = DataSeries.ToList();
                var lowest = Double.MaxValue;
                var highest = Double.MinValue;
                if (series.Any())
                {
                    foreach (var s in series)
                    {
                        if (!s.Points.Any(x => x.Y > -130 && x.Y < 200))
                        {
                            continue;
                        }
                        var lowestDataPoint = s.Points.Where(x => x.Y > -130).Min(x => x.Y);
                        var highestDataPoint = s.Points.Where(x => x.Y < 200).Max(x => x.Y);

                        lowest = Math.Min(lowest, lowestDataPoint);
                        highest = Math.Max(highest, highestDataPoint);

                    }
                }
                _lowestValue = lowest;
                _highestValue = highest;
            }
        }

        /// <summary>
        /// Removes every series matching identifier, then recomputes the extremes. With updatePlot
        /// false the redraw is left to the caller.
        /// </summary>
        public void RemoveSeries(string identifier, bool updatePlot = true)
        {
            lock (SyncRoot)
            {
                // Loops until no match is left, so duplicates sharing the suffix are removed too;
                // matched as SeriesExists does.
                while (SeriesExists(identifier))
                    Series.Remove(Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier) &&
                                                             (identifier.Contains("CPB") || !((string)x.Tag).Contains("CPB"))));
                RecalculateExtremes();
            }
            if (updatePlot)
                InvalidatePlot(true);
        }

        /// <summary>
        /// Clears all series, including markers, evolutions and regression lines. It resets the
        /// extremes and IsMoving and drops the exclusion shading. Other annotations, such as
        /// cursors, selections and marker selections, remain.
        /// </summary>
        public void RemoveAllSeries(bool updatePlot = true)
        {
            lock (SyncRoot)
            {
                Series.Clear();
                RecalculateExtremes();
                IsMoving = false;
                RemoveExclusionMarkings();
            }
            if (updatePlot)
                InvalidatePlot(true);
        }

        /// <summary>
        /// Keeps only the series whose string tag contains the Id of at least one given marker or
        /// starts with "exclusionMarking". Series with a null tag are always removed. An empty
        /// markers list removes every series, because All over no items is true. A non-null,
        /// non-string tag fails every marker test, so that series is kept when the list is not
        /// empty.
        /// </summary>
        public void RemoveAllSeriesExcept(List<Marker> markers)
        {
            lock (SyncRoot)
            {
                var seriesToRemove = Series.Where((s) => s.Tag == null || markers.All((m) =>
                {
                    var tag = s.Tag as string;
                    return tag != null && !tag.Contains(m.Id.ToString()) && !tag.StartsWith("exclusionMarking");
                })).ToList();

                foreach (var s in seriesToRemove)
                    Series.Remove(s);
            }
        }

        /// <summary>
        /// Removes the BKMarkerSeries bars and all exclusion shading together, without a redraw.
        /// </summary>
        public void RemoveAllMarkerSeries()
        {
            lock (SyncRoot)
            {
                var series = Series.OfType<BKMarkerSeries>().ToList();
                foreach (var s in series)
                    Series.Remove(s);
                RemoveExclusionMarkings();
            }
        }

        /// <summary>
        /// Suffix match on the string tag. An identifier without "CPB" ignores any tag containing
        /// "CPB": "X" matches "M_X" but not "M_CPB_X". An identifier with "CPB" matches any tag
        /// that ends with it. Any exception, for example from a null tag or a null identifier,
        /// yields false.
        /// </summary>
        public bool SeriesExists(string identifier)
        {
            try
            {
                lock (SyncRoot)
                {
                    if (!identifier.Contains("CPB"))
                    {
                        return Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier) && !((string)x.Tag).Contains("CPB")) != null;
                    }

                    return Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier)) != null;

                }
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region NeccessaryMethods

        /// <summary>
        /// Converts a screen position to data, using the time axis for X and the dB axis for Y.
        /// </summary>
        public DataPoint InverseTransform(ScreenPoint screenPoint) //Convert between the screen and DataPoints
        {
            lock (SyncRoot)
            {
                return TimeAxis.InverseTransform(screenPoint.X, screenPoint.Y, DBAxis);
            }

        }

        /// <summary>
        /// Inverse of InverseTransform, using the same two axes.
        /// </summary>
        public ScreenPoint Transform(DataPoint dataPoint)
        {
            lock (SyncRoot)
            {
                return TimeAxis.Transform(dataPoint.X, dataPoint.Y, DBAxis);
            }
        }

        /// <summary>
        /// True when the data series ending with identifier has a point inside the visible time
        /// range whose value lies outside the visible dB range. Points on the edges count as
        /// inside. A null identifier, or no such series, gives false.
        /// </summary>
        public bool ValuesOutsideRange(string identifier)
        {
            if (identifier == null)
                return false;

            lock (SyncRoot)
            {
                var series = DataSeries.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier));
                if (series == null)
                {
                    return false;
                }
                var s = series.Points.Where(p => p.X <= TimeAxis.ActualMaximum && p.X >= TimeAxis.ActualMinimum).ToList();

                return s.Any(p => p.Y < DBAxis.ActualMinimum || p.Y > DBAxis.ActualMaximum);
            }
        }

        /// <summary>
        /// Same test over every data series whose tag contains identifier, returning true at the
        /// first one with such a point. The first check looks at all series, but only DataSeries
        /// are tested afterwards, so a match that exists only among evolution or marker series
        /// gives false.
        /// </summary>
        public bool ValuesOfTypeOutsideRange(string identifier)
        {
            lock (SyncRoot)
            {
                if (!Series.Any(x => x.Tag != null && ((string)x.Tag).Contains(identifier)))
                {
                    return false;
                }
                var series = DataSeries.Where(x => x.Tag != null && ((string)x.Tag).Contains(identifier));

                foreach (var s in series)
                {
                    var s2 = s.Points.Where(p => p.X <= TimeAxis.ActualMaximum && p.X >= TimeAxis.ActualMinimum).ToList();

                    if (s2.Any(p => p.Y < DBAxis.ActualMinimum || p.Y > DBAxis.ActualMaximum))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Restores the dB axis to min..max, by default -20 to 120, with major steps of 20, then
        /// redraws with a data update.
        /// </summary>
        public void ResetDBAxis(double min = -20, double max = 120)
        {
            lock (SyncRoot)
            {
                // ignore axis min/max restrictions when reseting
                DBAxis.IsZoomEnabled = true;
                DBAxis.Zoom(min, max);
                DBAxis.MajorStep = 20;
                DBAxis.IsZoomEnabled = false;
            }

            InvalidatePlot(true);
        }

        /// <summary>
        /// Records the requested profile times and, while the plot is active, zooms the time axis
        /// to them. DateTime.MinValue as start keeps TimeAxis.Minimum, and DateTime.MaxValue as end
        /// keeps TimeAxis.Maximum. An empty or reversed range leaves the axis unchanged and skips
        /// the redraw. Pan and zoom are switched on only around the zoom call and then restored to
        /// the NativeInteraction value.
        /// </summary>
        public virtual void SetZoom(DateTime startTime, DateTime endTime)
        {
            double start;
            double end;
            lock (SyncRoot)
            {
                ProfileStartTime = startTime;
                ProfileEndTime = endTime;
                if (!PlotActive) return;
                TimeAxis.IsPanEnabled = true;
                TimeAxis.IsZoomEnabled = true;
                start = startTime != DateTime.MinValue ? startTime.ToDouble() : TimeAxis.Minimum;
                end = endTime != DateTime.MaxValue ? endTime.ToDouble() : TimeAxis.Maximum;
                if (start < end)
                    TimeAxis.SafeZoom(start, end);
                TimeAxis.IsPanEnabled = _nativeInteraction;
                TimeAxis.IsZoomEnabled = _nativeInteraction;
            }
            if (start < end)
                InvalidatePlot(true);
        }

        /// <summary>
        /// Shortcut with zero extra margin on both sides.
        /// </summary>
        public void SetVisibleArea(DateTime startTime, DateTime endTime, bool zoomArea = false) => SetVisibleArea(startTime, endTime, TimeSpan.Zero, TimeSpan.Zero, zoomArea);

        /// <summary>
        /// Sets the time axis absolute limits from two times given in either order. The earlier
        /// time is widened by offsetMinimum and the later by offsetMaximum: 10:00 and 10:10 with
        /// one-minute offsets give 09:59 to 10:11. It zooms there only when zoomArea is set and end
        /// is after start. Before the model is Loaded, the axis is reset first.
        /// </summary>
        public void SetVisibleArea(DateTime startTime, DateTime endTime, TimeSpan offsetMinimum, TimeSpan offsetMaximum, bool zoomArea = false)
        {
            lock (SyncRoot)
            {

                if (!Loaded)
                    TimeAxis.SafeReset();

                if (startTime.Equals(DateTime.MinValue) && endTime.Equals(DateTime.MinValue))
                {
                    // Two DateTime.MinValue arguments give an absolute range from
                    // DateTime.MinValue to ten seconds later, and the view is then fitted to the
                    // data.
                    TimeAxis.SetAbsoluteMinimum(startTime.ToDouble());
                    TimeAxis.SetAbsoluteMaximum((endTime.AddSeconds(10)).ToDouble());
                    AutoScaleTimeAxis();
                }
                else
                {
                    TimeAxis.SetAbsoluteMinimum(startTime < endTime ? (startTime - offsetMinimum).ToDouble() : (endTime - offsetMinimum).ToDouble());
                    TimeAxis.SetAbsoluteMaximum(startTime < endTime ? (endTime + offsetMaximum).ToDouble() : (startTime + offsetMaximum).ToDouble());
                    if (zoomArea && endTime > startTime)
                        SetZoom(startTime, endTime);
                }
            }

            InvalidatePlot(true);
        }

        //https://oxyplot.codeplex.com/wikipage?title=Updating%20the%20Plot&referringTitle=Documentation

        // duplicate because of 5sec original offset timeline of nonprofile 
        // ReSharper disable once CyclomaticComplexity
        public virtual void AutoScaleTimeAxis()
        {
            // isFirst becomes true after the first series with points. That series replaces the
            // default window, and later series only widen it.
            var isFirst = false;
            // The default window is local now ±5 seconds. It is kept when no series has points.
            var minx = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5));
            var maxx = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5));
            var lst = Series.OfType<BKStepAreaSeries>();
            // The as cast yields null on the lazy OfType result, so lst.ToArray() supplies the
            // array. All step-area series count here, evolution curves included.
            var series = Series.OfType<BKStepAreaSeries>() as BKStepAreaSeries[] ?? lst.ToArray();

            if (series.Any())
            {
                foreach (var s in series)
                {
                    if (!s.Points.Any()) { continue; }
                    var minx1 = s.Points.Min((x) => x.X);
                    var maxx1 = s.Points.Max((x) => x.X);
                    // A series' right edge is its last X plus ElapsedTimeLastPoint: a last point
                    // at 10:00:00 with one second elapsed gives 10:00:01.
                    var maxc = DateTimeAxis.ToDateTime(maxx1) + s.ElapsedTimeLastPoint;
                    maxx1 = DateTimeAxis.ToDouble(maxc);

                    if (isFirst)
                    {
                        minx = Math.Min(minx, minx1);
                        maxx = Math.Max(maxx, maxx1);
                    }
                    else
                    {
                        minx = minx1;
                        maxx = maxx1;
                        isFirst = true;
                    }
                }

                // A zero-width window is widened by 0.0001 axis units, which in OxyPlot date-time
                // units of days is 8.64 seconds.
                if (Math.Abs(minx - maxx) < double.Epsilon)
                    maxx += 0.0001;
            }
            TimeAxis.Minimum = minx;
            TimeAxis.Maximum = maxx;
            InvalidatePlot(true);
        }

        /// <summary>
        /// Checks with the SeriesExists rule first and throws ArgumentException when that fails,
        /// then returns the first plain suffix match.
        /// </summary>
        private Series GetSeries(string identifier)
        {
            lock (SyncRoot)
            {
                if (!SeriesExists(identifier))
                    throw new ArgumentException("Series does not exist");
                return Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier));
            }
        }

        public void ShowSeries(string identifier) => SetSeriesVisibility(identifier, true);

        public void HideSeries(string identifier) => SetSeriesVisibility(identifier, false);

        /// <summary>
        /// Throws through GetSeries when no series matches. No redraw is requested.
        /// </summary>
        private void SetSeriesVisibility(string identifier, bool visibility)
        {
            lock (SyncRoot)
            {
                var series = GetSeries(identifier);
                series.IsVisible = visibility;
            }
        }


        public void AlignMaximumToData()
        {
        }

        /// <summary>
        /// Moves the time axis absolute minimum so that at least 45 seconds before the last point
        /// of the first non-empty data series can be shown. Data spanning 30 seconds gives the last
        /// point minus 45 seconds, while data spanning 60 seconds keeps the first point.
        /// </summary>
        public void AlignMinimumToData()
        {
            var series = DataSeries.FirstOrDefault((s) => s.Points.Count > 0);
            if (series == null)
                return;
            var minimumxData = series.Points.First().X;
            var minimumDateTime = DateTimeAxis.ToDateTime(minimumxData);
            var maximumxData = series.Points.Last().X;
            var maximumDateTime = DateTimeAxis.ToDateTime(maximumxData);
            var timespan = maximumDateTime - minimumDateTime;
            var newAbsoluteMinimum = (timespan > TimeSpan.FromSeconds(45)) ? minimumxData : DateTimeAxis.ToDouble(maximumDateTime.Subtract(TimeSpan.FromSeconds(45)));
            TimeAxis.SetAbsoluteMinimum(newAbsoluteMinimum);
        }

        public void TranslateTimeAxis(TimeSpan timeSpan)
        {
            IsMoving = false;
        }

        /// <summary>
        /// Starts a fresh axis at midnight of today's local date and spans axisSpan, so one hour
        /// gives 00:00 to 01:00. The visible minimum is that midnight when the axis has no data
        /// minimum (NaN or 0) and the span is positive; otherwise it is the data minimum. Both
        /// values also become the absolute limits before the zoom from midnight to the maximum.
        /// </summary>
        public void InitiateTimeAxis(TimeSpan axisSpan)
        {
            lock (SyncRoot)
            {
                TimeAxis.SafeReset();
                var start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
                ProfileStartTime = start;
                ProfileEndTime = start + axisSpan;
                // DataMinimum is cast to float only for the NaN test.
                TimeAxis.Minimum = ((float.IsNaN((float)TimeAxis.DataMinimum) || TimeAxis.DataMinimum == 0) && axisSpan.TotalSeconds > 0)
                    ? ProfileStartTime.ToDouble() : TimeAxis.DataMinimum;
                TimeAxis.Maximum = ProfileEndTime.ToDouble();

                TimeAxis.SetAbsoluteMinimum(TimeAxis.Minimum);
                TimeAxis.SetAbsoluteMaximum(TimeAxis.Maximum);

                TimeAxis.SafeZoom(ProfileStartTime.ToDouble(), TimeAxis.Maximum);
            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Resets the time axis view through SafeReset under the lock, then redraws with a data
        /// update.
        /// </summary>
        public void ResetZoom()
        {
            lock (SyncRoot)
            {
                TimeAxis.SafeReset();
            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Does nothing while AutoscaleEnabled is false. Otherwise it fits the dB axis through
        /// AutoScaleProfile under the lock, then runs the base autoscale outside it.
        /// </summary>
        public override void AutoScaleDBAxis()
        {
            if (!AutoscaleEnabled)
                return;
            lock (SyncRoot)
            {
                DBAxis.AutoScaleProfile();
            }
            base.AutoScaleDBAxis();
        }
        #endregion SeriesMethods

        #region Marker

        /// <summary>
        /// End used for open or active markers: the time axis absolute maximum plus one day, so
        /// such bars and selections reach past the absolute limit. An absolute maximum of 12:00
        /// gives 12:00 on the following day.
        /// </summary>
        private DateTime RunningEnd => TimeAxis.GetAbsoluteMaximum().ToDateTime().AddDays(1);

        /// <summary>
        /// Only Exclude markers get shading: an orange fill at alpha 20, placed below the series
        /// and tagged "exclusionMarking" plus the marker Id. An existing shading with that tag is
        /// moved to the marker's times instead of duplicated, so repeated calls from AddMarker and
        /// UpdateMarker keep one rectangle per marker.
        /// </summary>
        public void AddExclusionMarkings(Marker marker)
        {
            if (marker != null && marker.MarkerType == BKMarkerType.Exclude)
            {
                lock (SyncRoot)
                {
                    var endTimeDT = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? RunningEnd.ToDouble() : marker.EndTime.ToDouble();

                    var exclud = Annotations?.OfType<BKExcludeAreaAnnotation>().FirstOrDefault(r => r.Tag is string && r.Tag.ToString().Equals("exclusionMarking" + marker.Id.ToString()));
                    if (exclud != null)
                    {
                        exclud.MinimumX = marker.StartTime.ToDouble();
                        exclud.MaximumX = endTimeDT;
                    }
                    else
                    {
                        var r = new BKExcludeAreaAnnotation
                        {
                            YAxisKey = "dBAxis",
                            StrokeThickness = 0,
                            Fill = OxyColor.FromAColor(20, BKColors.PrimaryOrange.ToOxyColor()),
                            Tag = "exclusionMarking" + marker.Id.ToString(),
                            Layer = AnnotationLayer.BelowSeries
                        };
                        r.MinimumX = marker.StartTime.ToDouble();
                        r.MaximumX = endTimeDT;
                        Annotations.Add(r);
                        r.SetAxes();

                    }

                }
            }
        }

        /// <summary>
        /// Removes every exclusion shading. The matches are copied first so the collection can
        /// change during removal.
        /// </summary>
        public void RemoveExclusionMarkings()
        {
            lock (SyncRoot)
            {
                var annotations = Annotations?.OfType<BKExcludeAreaAnnotation>().Where(r => r.Tag is string && r.Tag.ToString().StartsWith("exclusionMarking")).ToList();
                if (annotations == null)
                    return;
                foreach (var r in annotations)
                    Annotations.Remove(r);
            }
        }

        /// <summary>
        /// Replaces the highlighted marker ranges; existing highlights are always removed. A marker
        /// without a start time highlights every same-named marker of the selected measurements
        /// except itself. A marker with a start time is highlighted only when editing is not
        /// allowed or it is TotalMinusExclude. Redraws without a data update.
        /// </summary>
        public void ShowMarkerRange(Marker marker, List<Measurement> selectedMeasurements)
        {
            RemoveAllMarkerSelections();
            if (marker != null)
            {
                if (marker.StartTime == DateTime.MinValue)
                {
                    foreach (var m in selectedMeasurements)
                    {
                        var markers1 = m.Markers.Where((x) => x.Name == marker.Name && !ReferenceEquals(x, marker));
                        foreach (var m1 in markers1)
                            AddMarkerSelection(m1);
                    }
                }
                else if (!MarkerEditAllowed || marker.MarkerType == BKMarkerType.TotalMinusExclude)
                {
                    AddMarkerSelection(marker);
                }
            }

            InvalidatePlot(false);
        }

        /// <summary>
        /// True when time falls inside any "markerSelection" rectangle, bounds included. Rectangles
        /// whose MaximumX is not greater than MinimumX are ignored.
        /// </summary>
        public bool IsInMarkerRange(DateTime time)
        {
            lock (SyncRoot)
            {
                var annotations = Annotations?.OfType<RectangleAnnotation>().Where(a => a.Tag is string && ((string)a.Tag).Equals("markerSelection")).ToList();
                if (annotations == null)
                    return false;
                foreach (var a in annotations)
                {
                    var minX = a.MinimumX;
                    var maxX = a.MaximumX;
                    var x = Axis.ToDouble(time);
                    if (maxX > minX)
                    {
                        if (x >= minX && x <= maxX)
                            return true;
                    }
                }
                return false;
            }
        }

        #endregion

        #region Event Handlers
        /// <summary>
        /// Called on each Updating event of the model. It rescales the marker rows, moves the
        /// cursor time label, and pins the decay label and the lower end of the decay's vertical
        /// guide to the current dB minimum, so they follow changes to the dB range.
        /// </summary>
        private void BKProfilePlotModel_Updating(object sender, EventArgs e)
        {
            ScaleMarkers();
            UpdateTimeAnnotation();
            var regLineT20cursor = Annotations?.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag != null && ((string)a.Tag).ToString().StartsWith("RegressionLine t20Time"));
            if (regLineT20cursor != null)
                regLineT20cursor.TextPosition = new DataPoint(regLineT20cursor.TextPosition.X, DBAxis.ActualMinimum);
            var regLineVertBKLine = Series?.OfType<BKLineSeries>().FirstOrDefault(a => a.Tag != null && ((string)a.Tag).ToString().StartsWith("RegressionLine vertical"));
            if (regLineVertBKLine != null)
                regLineVertBKLine.Points[1] = new DataPoint(regLineVertBKLine.Points[1].X, DBAxis.ActualMinimum);
        }

        /// <summary>
        /// A step starts at the X of its own point.
        /// </summary>
        public double StartOfStep(BKStepAreaSeries serie, int index)
        {
            return serie.Points[index].X;
        }

        /// <summary>
        /// A step ends at the next point's X, and the last step ends ElapsedTimeLastPoint after the
        /// last point: a last point at 10:00:00 with 2 s elapsed ends at 10:00:02. index must be a
        /// valid point index.
        /// </summary>
        public double EndOfStep(BKStepAreaSeries serie, int index)
        {
            return serie.Points.Count > index + 1 ? serie.Points[index + 1].X : DateTimeAxis.ToDouble(serie.Points.Last().X.ToDateTime() + serie.ElapsedTimeLastPoint);
        }

        /// <summary>
        /// Midpoint of the step in axis units: a step from 10:00:00 to 10:00:02 gives 10:00:01.
        /// </summary>
        public double MiddleOfStep(BKStepAreaSeries serie, int index)
        {
            return (StartOfStep(serie, index) + EndOfStep(serie, index)) / 2;
        }

        /// <summary>
        /// Classifies each non-empty data series against position by its first step start and last
        /// step end. Among series containing the position, left true picks the earliest start and
        /// left false the latest last point; that is the middle item. The first item is the series
        /// lying wholly before position with the latest last point. The third is the series lying
        /// wholly after it with the earliest first point. An item is null when no series qualifies.
        /// </summary>
        protected (BKStepAreaSeries, BKStepAreaSeries, BKStepAreaSeries) GetSurroundingSeries(double position, bool left)
        {
            BKStepAreaSeries nextSeries = null;
            BKStepAreaSeries intersectingSeries = null;
            BKStepAreaSeries previousSeries = null;

            foreach (var s in DataSeries.Where((s) => s.Points.Count > 0))
            {
                var start = StartOfStep(s, 0);
                var end = EndOfStep(s, s.Points.Count - 1);
                // Accepts positions up to 1E-11 axis units before the first point.
                if (position >= start - 1E-11 && position <= end)
                {
                    if (intersectingSeries != null)
                    {
                        if (left && s.Points.First().X < intersectingSeries.Points.First().X)
                            intersectingSeries = s;
                        else if (!left && s.Points.Last().X > intersectingSeries.Points.Last().X)
                            intersectingSeries = s;
                    }
                    else
                        intersectingSeries = s;
                }
                else if (position > end)
                {
                    if (nextSeries == null || s.Points.Last().X > nextSeries.Points.Last().X)
                        nextSeries = s;
                }
                else if (position < start)
                {
                    if (previousSeries == null || s.Points.First().X < previousSeries.Points.First().X)
                        previousSeries = s;
                }
            }

            return (nextSeries, intersectingSeries, previousSeries);
        }

        /// <summary>
        /// Makes sure the cursor label is present, places it at the cursor X on the bottom edge of
        /// the dB range, offset down by CursorTimeAnnotationOffset pixels, and then fills in its
        /// text.
        /// </summary>
        public void UpdateTimeAnnotation()
        {
            var time = EnsureCursorTimeAnnotation();
            time.TextPosition = new DataPoint(MainCursor.X, DBAxis.ActualMinimum);
            time.Offset = new ScreenVector(0, CursorTimeAnnotationOffset);
            UpdateTimeAnnotation(time);
        }

        // ReSharper disable once CyclomaticComplexity
        protected virtual void UpdateTimeAnnotation(CursorTextAnnotation cursorTime)
        {
            // Samples at the window midpoint when centering is on, otherwise at the cursor X. With
            // left false, the containing series whose last point is latest wins.
            var timeAxisPosition = CursorTimeAnnotation.CenterCursorInWindow ? GetTimeAxisMidPoint() : MainCursor.X;
            var (_, edgeSeries, _) = GetSurroundingSeries(timeAxisPosition, false);

            DataPoint nearestLeftPoint;
            if (edgeSeries == null)
            {
                // Outside every series the text is the cursor time itself, as minutes, seconds and
                // milliseconds, such as 3:07.250. Hours are not shown.
                cursorTime.Text = DateTimeAxis.ToDateTime(MainCursor.X).ToString("m\\:ss\\.fff");
            }
            else
            {
                // Picks the step that contains the position: the last point at or before it,
                // within 1E-11. The text then shows that step's start time rather than the exact
                // cursor time.
                nearestLeftPoint = edgeSeries.Points.LastOrDefault((p) => p.X - 1E-11 <= timeAxisPosition);
                var nextPoint = edgeSeries.Points.FirstOrDefault((p) => p.X > timeAxisPosition && p.X > nearestLeftPoint.X);

                // At the last point of a series, the step end is computed from the first data
                // series' ElapsedTimeLastPoint.
                if (!nearestLeftPoint.Equals(default(DataPoint)) && nextPoint.Equals(default(DataPoint)) && DataSeries.FirstOrDefault() != null)
                {
                    var lastpointtime = DateTimeAxis.ToDouble(DateTimeAxis.ToDateTime(nearestLeftPoint.X) + DataSeries.FirstOrDefault().ElapsedTimeLastPoint);
                    if (timeAxisPosition <= lastpointtime)
                        nextPoint = new DataPoint(lastpointtime, nearestLeftPoint.Y);
                }
                
                // The Y of GraphPosition is clamped into the visible dB range. With -20 to 120, a
                // value of 130 is placed at 120 and a value of -40 at -20.
                cursorTime.GraphPosition = new DataPoint(timeAxisPosition, nearestLeftPoint.Y > DBAxis.ActualMaximum ? DBAxis.ActualMaximum : nearestLeftPoint.Y < DBAxis.ActualMinimum ? DBAxis.ActualMinimum : nearestLeftPoint.Y);
                cursorTime.Text = DateTimeAxis.ToDateTime(nearestLeftPoint.X).ToString("m\\:ss\\.fff");
            }
        }

        private void ScaleMarkers()
        {
            // Recomputes only while the marker axis is visible and the plot has a height, and only
            // when the height moved by more than 50 pixels since the last layout or the number of
            // marker types changed.
            if (_markerAxis.IsAxisVisible && PlotArea.Height != 0 && (Math.Abs(PlotArea.Height - _oldPlotHeight) > 50 || _oldNoOfMarkerTypes != NoOfMarkerTypes))
            {
                _oldNoOfMarkerTypes = NoOfMarkerTypes;
                _oldPlotHeight = PlotArea.Height;
                _markerThickness = 8;

                // Thickness is 8 above 100 pixels, 4 above 50, and 2 otherwise. A padding of one
                // pixel between rows applies only above 100 pixels.
                _markerThickness = (PlotArea.Height > 50) ? (PlotArea.Height > 100 ? _markerThickness : 4) : 2;
                var padding = (PlotArea.Height > 100) ? 1 : 0;
                // Fraction of the height left for the dB axis: height minus all bar thicknesses
                // plus the paddings, divided by height. For 80 pixels and 3 types this is (80 - 12
                // + 0) / 80 = 0.85.
                var newStartPosition = (PlotArea.Height - (NoOfMarkerTypes * _markerThickness) + ((NoOfMarkerTypes - 1) * padding)) / PlotArea.Height;
                if (_markerAxisStartPosition != newStartPosition)
                {
                    _markerAxisStartPosition = newStartPosition;
                    // The dB axis ends at the fraction and the marker axis starts 0.001 above it,
                    // never below 0. Existing marker bars get the new thickness.
                    DBAxis.EndPosition = _markerAxisStartPosition;
                    _markerAxis.StartPosition = Math.Max(0, _markerAxisStartPosition + 0.001);
                    var series = Series.OfType<BKMarkerSeries>();
                    foreach (var s in series)
                        s.StrokeThickness = _markerThickness;
                }
            }
        }

        /// <summary>
        /// Setting the count also sets the marker axis maximum to count - 0.5, so 3 types give rows
        /// 0 to 2 within -0.5 to 2.5. The next ScaleMarkers call relays out because the count
        /// differs from the one used last.
        /// </summary>
        public int NoOfMarkerTypes
        {
            private get => _noOfMarkerTypes;
            set
            {
                _noOfMarkerTypes = value;
                _markerAxis.Maximum = value - 0.5;
            }
        }
        
        /// <summary>
        /// Draws a marker as a horizontal bar on marker row yValue, from StartTime to EndTime, or
        /// to RunningEnd when the marker is open or active. Null, Total, TotalMinusExclude and
        /// Selection markers are ignored. The first marker reveals the marker axis and shrinks the
        /// dB axis to make room, and Exclude markers also get shading.
        /// </summary>
        public void AddMarker(Marker marker, int yValue)
        {
            if (marker == null || marker.MarkerType == BKMarkerType.Total || marker.MarkerType == BKMarkerType.TotalMinusExclude || marker.MarkerType == BKMarkerType.Selection)
                return;
            lock (SyncRoot)
            {
                if (!_markerAxis.IsAxisVisible)
                {
                    DBAxis.EndPosition = _markerAxisStartPosition;
                    _markerAxis.StartPosition = _markerAxisStartPosition + 0.001;
                    _markerAxis.IsAxisVisible = true;
                }
                ScaleMarkers();

                // Line series for marker
                var markerLine = new BKMarkerSeries
                {
                    Color = marker.MarkerType != BKMarkerType.Selection ? marker.MarkerBrush.ToOxyColor() : System.Drawing.Color.FromArgb(0, 0, 0, 0).ToOxyColor(),
                    Tag = "Marker: " + marker.Id.ToString(),
                    YAxisKey = _markerAxis.Key,
                    XAxisKey = TimeAxis.Key,
                    DataFieldX = nameof(Tuple<double, double, string>.Item1),
                    DataFieldY = nameof(Tuple<double, double, string>.Item2),
                    ToolTip = marker.Name,
                    StrokeThickness = _markerThickness
                };

                // Add start and end to marker line
                markerLine.Points.Add(new DataPoint(marker.StartTime.ToDouble(), yValue));
                var endTimeDT = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? RunningEnd.ToDouble() : marker.EndTime.ToDouble();
                markerLine.Points.Add(new DataPoint(endTimeDT, yValue));
                Series.Add(markerLine);
                markerLine.SetAxes();
                AddExclusionMarkings(marker);
            }

            InvalidatePlot(true);
        }

        /// <summary>
        /// Moves an existing bar, found by the marker Id in its tag, to the marker's times on row
        /// yValue, using RunningEnd for open or active markers. It also refreshes the exclusion
        /// shading. Nothing happens when no bar matches, and no redraw is requested.
        /// </summary>
        public void UpdateMarker(Marker marker, int yValue)
        {
            if (marker == null)
                return;
            lock (SyncRoot)
            {
                var markerLine = Series.OfType<LineSeries>().FirstOrDefault(s =>
                {
                    var tag = s.Tag as string;
                    return tag != null && tag.Contains(marker.Id.ToString());
                });

                if (markerLine == null)
                    return;

                // Relies on the bar holding the two points that AddMarker added.
                markerLine.Points[0] = new DataPoint(marker.StartTime.ToDouble(), yValue);
                var endTimeDT = marker.EndTime.Equals(DateTime.MaxValue) || marker.IsActive ? RunningEnd.ToDouble() : marker.EndTime.ToDouble();
                markerLine.Points[1] = new DataPoint(endTimeDT, yValue);
                AddExclusionMarkings(marker);
            }
        }

        /// <summary>
        /// Removes the bar and any exclusion rectangle for the marker, then redraws.
        /// </summary>
        public void RemoveMarker(Marker marker)
        {
            if (marker == null)
                return;
            lock (SyncRoot)
            {
                var markerLine = Series.OfType<LineSeries>().FirstOrDefault(s =>
                {
                    var tag = s.Tag as string;
                    return tag != null && tag.Contains(marker.Id.ToString());
                });

                if (markerLine != null)
                    Series.Remove(markerLine);

                var exclude = Annotations.OfType<RectangleAnnotation>().FirstOrDefault(r =>
                {
                    var tag = r.Tag as string;
                    return tag != null && tag.Equals("exclusionMarking" + marker.Id.ToString());
                });
                if (exclude != null)
                    Annotations.Remove(exclude);
            }
            InvalidatePlot(true);
        }

        /// <summary>
        /// Removes every LineSeries whose tag contains "Marker", which covers the "Marker: " bars.
        /// The exclusion shading stays, and no redraw is requested.
        /// </summary>
        public void ClearAllMarkers()
        {
            lock (SyncRoot)
            {
                var afrMarkerLines = Series.OfType<LineSeries>().Where(s =>
                {
                    var tag = s.Tag as string;
                    return tag != null && tag.Contains("Marker");
                }).ToList();
                foreach (var markerLine in afrMarkerLines)
                    Series.Remove(markerLine);
            }
        }

        /// <summary>
        /// True when any LineSeries tag contains the marker's Id. marker must not be null.
        /// </summary>
        public bool ContainsMarker(Marker marker)
        {
            lock (SyncRoot)
            {
                var markerLine = Series.OfType<LineSeries>().Any(s =>
                {
                    var tag = s.Tag as string;
                    return tag != null && tag.Contains(marker.Id.ToString());
                });
                return markerLine;
            }
        }

        /// <summary>
        /// Shows the selection rectangle from start to end, swapping them if they are reversed;
        /// DateTime.MaxValue as end uses RunningEnd. The border lines move to the new edges but
        /// become visible only through AddRangeBorders. The bounds are written outside the lock,
        /// and no redraw is requested.
        /// </summary>
        public virtual void SetSelectionRange(DateTime start, DateTime end)
        {
            var endtime = end.Equals(DateTime.MaxValue) ? RunningEnd : end;
            if (endtime < start)
            {
                var tmp = start;
                start = endtime;
                endtime = tmp;
            }
            EnsureRectangleAnnotation();
            SelectionAnnotation.MinimumX = start.ToDouble();
            SelectionAnnotation.MaximumX = endtime.ToDouble();
            RealignBorders();
        }

        /// <summary>
        /// Adds each border line at most once, then aligns both to the current selection.
        /// </summary>
        public void AddRangeBorders()
        {
            lock (SyncRoot)
            {
                if (!Annotations.Contains(StartLineAnnotation))
                    Annotations.Add(StartLineAnnotation);
                if (!Annotations.Contains(EndLineAnnotation))
                    Annotations.Add(EndLineAnnotation);
                RealignBorders();
            }
        }

        public void HideSelectionBorders()
        {
            lock (SyncRoot)
            {
                Annotations.Remove(StartLineAnnotation);
                Annotations.Remove(EndLineAnnotation);
            }
        }

        /// <summary>
        /// Copies the rectangle's X bounds to the start and end lines, without taking the lock.
        /// </summary>
        protected void RealignBorders()
        {
            StartLineAnnotation.X = SelectionAnnotation.MinimumX;
            EndLineAnnotation.X = SelectionAnnotation.MaximumX;
        }

        /// <summary>
        /// Puts the selection rectangle first in Annotations by clearing the collection and
        /// re-adding all others after it, so it is drawn before them within its layer. Does nothing
        /// when it is already present.
        /// </summary>
        protected void EnsureRectangleAnnotation()
        {
            lock (SyncRoot)
            {
                if (Annotations.Contains(SelectionAnnotation))
                    return;
                var tmpAnnotations = Annotations.ToList();
                Annotations.Clear();
                Annotations.Add(SelectionAnnotation);
                Annotations.AddRange(tmpAnnotations);
            }
        }

        /// <summary>
        /// Width of the visible time range.
        /// </summary>
        public TimeSpan GetTimeSpan()
        {
            return TimeAxis.ActualMaximum.ToDateTime() - TimeAxis.ActualMinimum.ToDateTime();
        }

        /// <summary>
        /// Removes only the rectangle. The border lines stay until HideSelectionBorders removes
        /// them.
        /// </summary>
        public virtual void HideSelection()
        {
            lock (SyncRoot)
            {
                if (Annotations.Contains(SelectionAnnotation))
                    Annotations.Remove(SelectionAnnotation);
            }
        }

        /// <summary>
        /// Keeps the current visible width and moves the window to end at the absolute maximum. A
        /// 30-second view with an absolute maximum of 12:00:00 becomes 11:59:30 to 12:00:00.
        /// </summary>
        public void PanToMax()
        {
            SetZoom(TimeAxis.GetAbsoluteMaximum().ToDateTime() - (TimeAxis.ActualMaximum.ToDateTime() - TimeAxis.ActualMinimum.ToDateTime()), TimeAxis.GetAbsoluteMaximum().ToDateTime());
        }

        /// <summary>
        /// True when the touch lies within 10 pixels of the start border line. A null argument
        /// gives false.
        /// </summary>
        public bool IsStartBorderHit(OxyTouchEventArgs e)
        {
            if (e == null)
                return false;
            lock (SyncRoot)
            {
                var h = new HitTestArguments(e.Position, 10);
                return StartLineAnnotation.HitTest(h)?.Element == StartLineAnnotation;
            }
        }

        public bool IsEndBorderHit(OxyTouchEventArgs e)
        {
            if (e == null)
                return false;
            lock (SyncRoot)
            {
                var h = new HitTestArguments(e.Position, 10);
                return EndLineAnnotation.HitTest(h)?.Element == EndLineAnnotation;
            }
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
        /// True while the selection rectangle is in Annotations.
        /// </summary>
        public bool HasSelection()
        {
            lock (SyncRoot)
            {
                return Annotations.Contains(SelectionAnnotation);
            }
        }


        /// <summary>
        /// Overload that moves an existing bar to start and end while keeping the marker row of
        /// both points. Unlike the yValue overload, it does not substitute RunningEnd for open
        /// markers.
        /// </summary>
        public void UpdateMarker(Marker marker, DateTime start, DateTime end)
        {
            if (marker == null)
                return;
            lock (SyncRoot)
            {
                var afrMarkerLine = Series.OfType<LineSeries>().FirstOrDefault(s =>
                {
                    var tag = s.Tag as string;
                    return tag != null && tag.Contains(marker.Id.ToString());
                });

                if (afrMarkerLine == null)
                    return;

                afrMarkerLine.Points[0] = new DataPoint(start.ToDouble(), afrMarkerLine.Points[0].Y);
                afrMarkerLine.Points[1] = new DataPoint(end.ToDouble(), afrMarkerLine.Points[1].Y);
                UpdateExclusionMarkings(marker, start, end);
            }
        }

        /// <summary>
        /// Only moves shading that already exists; it creates none.
        /// </summary>
        private void UpdateExclusionMarkings(Marker marker, DateTime start, DateTime end)
        {
            if (marker != null && marker.MarkerType == BKMarkerType.Exclude)
            {
                lock (SyncRoot)
                {
                    var exclud = Annotations.OfType<BKExcludeAreaAnnotation>().FirstOrDefault(r =>
                    {
                        var tag = r.Tag as string;
                        return tag != null && tag.Equals("exclusionMarking" + marker.Id.ToString());
                    });
                    if (exclud != null)
                    {
                        exclud.MinimumX = start.ToDouble();
                        exclud.MaximumX = end.ToDouble();
                    }
                }
            }
        }

        // ReSharper disable once FlagArgument
        public void SetEvolutionsVisibility(bool show, bool totalMinusExlude)
        {
            // Records whether any visibility actually changed, so the redraw happens only then.
            var needToredraw = false;

            lock (SyncRoot)
            {
                // Same group rule as RemoveEvolutions: with totalMinusExlude true only tags
                // containing TotalMinusExclude, otherwise only tags without it. Series and their
                // peak labels are switched together.
                foreach (var s in Series)
                {
                    var tag = s.Tag as string;
                    if (tag != null && tag.StartsWith(EvolutionString) && (
                        (totalMinusExlude && tag.Contains(BKMarkerType.TotalMinusExclude.ToString())) ||
                        (!totalMinusExlude && !tag.Contains(BKMarkerType.TotalMinusExclude.ToString()))))
                    {
                        if (s.IsVisible != show)
                            needToredraw = true;
                        s.IsVisible = show;
                    }
                }

                foreach (var a in Annotations.OfType<CursorTextAnnotation>())
                {
                    var tag = a.Tag as string;
                    if (tag != null && tag.StartsWith(EvolutionString) && (
                        (totalMinusExlude && tag.Contains(BKMarkerType.TotalMinusExclude.ToString())) ||
                        (!totalMinusExlude && !tag.Contains(BKMarkerType.TotalMinusExclude.ToString()))))
                    {
                        if (a.Visible != show)
                            needToredraw = true;
                        a.Visible = show;
                    }
                }
            }

            if (needToredraw)
                InvalidatePlot(true);
        }

        /// <summary>
        /// Returns the plain difference; the method is virtual so derived models can change it.
        /// </summary>
        public virtual TimeSpan GetVisibleTimeSpan(DateTime start, DateTime end)
        {
            return end - start;
        }

        /// <summary>
        /// Sets both absolute limits of the time axis without redrawing.
        /// </summary>
        public void SetAbsoluteMinMax(DateTime start, DateTime end)
        {
            lock (SyncRoot)
            {
                TimeAxis.SetAbsoluteMinimum(start.ToDouble());
                TimeAxis.SetAbsoluteMaximum(end.ToDouble());
            }
        }

        /// <summary>
        /// Moves the main cursor to x, or keeps its position when x is NaN. Removing and re-adding
        /// it places it at the end of Annotations. The time label is ensured as well, the cursor is
        /// taken out again when the plot has no series, and the plot redraws without a data update.
        /// </summary>
        public void UpdateMainCursor(double x = double.NaN)
        {
            lock (SyncRoot)
            {
                Annotations.Remove(MainCursor);
                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }
                if (double.IsNaN(x))
                    x = MainCursor.X;
                MainCursor.X = x;
                EnsureCursorTimeAnnotation();

                if (Series.Count == 0)
                    Annotations.Remove(MainCursor);
            }
            InvalidatePlot(false);
        }

        /// <summary>
        /// liveUpdate makes all three cursor parts stick to the time axis absolute maximum. Missing
        /// cursor parts are added and bound to their axes, and the time axis stops centering around
        /// the cursor.
        /// </summary>
        public void SetCursorLiveUpdate(bool liveUpdate)
        {
            lock (SyncRoot)
            {
                MainCursor.StickToAbsoluteMaxX = liveUpdate;
                MainCursorTop.StickToAbsoluteMaxX = liveUpdate;
                MainCursorBottom.StickToAbsoluteMaxX = liveUpdate;
                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }
                if (!Annotations.Contains(MainCursorTop))
                {
                    Annotations.Add(MainCursorTop);
                    MainCursorTop.EnsureAxes();
                }
                if (!Annotations.Contains(MainCursorBottom))
                {
                    Annotations.Add(MainCursorBottom);
                    MainCursorBottom.EnsureAxes();
                }
                TimeAxis.CenteredAroundCursor = false;
            }
        }

        /// <summary>
        /// Sets centering on all three cursor parts and adds any that are missing.
        /// TimeAxis.CenteredAroundCursor is set to true whatever value center has.
        /// </summary>
        public void AutoCenterCursor(bool center)
        {
            lock (SyncRoot)
            {
                MainCursor.CenterCursorInWindow = center;
                MainCursorTop.CenterCursorInWindow = center;
                MainCursorBottom.CenterCursorInWindow = center;

                if (!Annotations.Contains(MainCursor))
                {
                    Annotations.Add(MainCursor);
                    MainCursor.EnsureAxes();
                }
                if (!Annotations.Contains(MainCursorTop))
                {
                    Annotations.Add(MainCursorTop);
                    MainCursorTop.EnsureAxes();
                }
                if (!Annotations.Contains(MainCursorBottom))
                {
                    Annotations.Add(MainCursorBottom);
                    MainCursorBottom.EnsureAxes();
                }

                TimeAxis.CenteredAroundCursor = true;
            }
        }

        /// <summary>
        /// Returns the annotation tagged "time" that is already in Annotations, or adds
        /// CursorTimeAnnotation and binds it to its axes.
        /// </summary>
        protected CursorTextAnnotation EnsureCursorTimeAnnotation()
        {
            lock (SyncRoot)
            {
                var time = Annotations.OfType<CursorTextAnnotation>().FirstOrDefault(a => a.Tag is string && ((string)a.Tag).Equals("time"));
                if (time == null)
                {
                    time = CursorTimeAnnotation;
                    Annotations.Add(time);
                    time.EnsureAxes();
                }
                return time;
            }
        }

        /// <summary>
        /// Center of the visible time range: 10:00:00 to 10:01:00 gives 10:00:30 in axis units.
        /// </summary>
        public double GetTimeAxisMidPoint()
        {
            lock (SyncRoot)
            {
                return (TimeAxis.ActualMinimum + TimeAxis.ActualMaximum) / 2;
            }
        }

        /// <summary>
        /// Sets the offset of both cursor circles without redrawing.
        /// </summary>
        public void ChangeCursorCircleOffset(double offset)
        {
            MainCursorBottom.Offset = offset;
            MainCursorTop.Offset = offset;
        }

        /// <summary>
        /// Sets Hide on all three cursor parts. The time label is controlled separately by
        /// SetTimeTextVisibility.
        /// </summary>
        public void HideCursor(bool hide)
        {
            MainCursor.Hide = hide;
            MainCursorTop.Hide = hide;
            MainCursorBottom.Hide = hide;
        }

        /// <summary>
        /// Widens the range on each side by expandedPercentage of its length. 10:00:00 to 10:01:40
        /// at 10 percent becomes 09:59:50 to 10:01:50.
        /// </summary>
        public virtual (DateTime min, DateTime max) GetExpandedMinMax(DateTime min, DateTime max, double expandedPercentage)
        {
            var newMin = min.Subtract(TimeSpan.FromSeconds(((max - min).TotalSeconds * expandedPercentage / 100)));
            var newMax = max.Add(TimeSpan.FromSeconds(((max - min).TotalSeconds * expandedPercentage / 100)));

            return (newMin, newMax);
        }

        /// <summary>
        /// Hit-tests the whole model within 20 pixels and returns the first vertical line
        /// annotation whose tag contains "RegressionLine", which is one of the two decay edit
        /// lines, or null.
        /// </summary>
        public LineAnnotation GetDecayPointVerticalLine(ScreenPoint hitPoint)
        {
            lock (SyncRoot)
            {
                var ha = new HitTestArguments(hitPoint, 20);
                var results = HitTest(ha);
                return results?.Select((h) => h.Element).OfType<LineAnnotation>().FirstOrDefault((l) =>
                    l.Type == LineAnnotationType.Vertical && l.Tag is string && ((string)l.Tag).Contains("RegressionLine"));
            }
        }
        #endregion
        #endregion
    }
}
