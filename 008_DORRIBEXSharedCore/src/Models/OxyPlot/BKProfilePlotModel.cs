/*
 * Builds an OxyPlot model for a time-based profile plot with several stacked vertical axes. The
 * constructor resolves services from the MvvmCross IoC container. It then creates the selection
 * annotations, the axes (dB, vibration, logarithmic, time, marker and five weather axes), the
 * cursor annotations and a dashed horizontal trigger-level line. The order matters: axis setup
 * reads the resolved services, and the cursor text annotation reads colours from DBAxis. The theme
 * methods recolour existing annotations and axes in place. Marker selections are tagged rectangles
 * added and removed under SyncRoot. The trigger-level methods add, remove or reposition one shared
 * line and redraw the plot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Acr.UserDialogs;
using PRIROLOR.Platform.Data.Peltavel;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DateTimeAxis = OxyPlot.Axes.DateTimeAxis;
using LineAnnotation = OxyPlot.Annotations.LineAnnotation;
using RectangleAnnotation = OxyPlot.Annotations.RectangleAnnotation;
namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    public partial class BKProfilePlotModel : BKPlotModel
    {
        /// <summary>
        /// Current UTC time shifted by the master's DORRIBEXTime offset. AddMarkerSelection uses it
        /// as the right edge of a marker that is still running or open-ended.
        /// </summary>
        private DateTime RunningEnd => DateTime.UtcNow.Add(_webxiService.Master.DORRIBEXTime);
        public event EventHandler<EventArgs> YScalingChangedEvent;

        public Dictionary<string, string> PostProcessingParameterOrder { get; private set; } = new Dictionary<string, string>();
        public double MinimumBarWidth { private get; set; } 

        public bool IsMoving { get; set; }
        public bool IsTouchInProgress { get; set; }
        public event EventHandler<OxyMouseDownEventArgs> PeakTimeLabelPressed;
        private const AcousticalWeightingType iosWeightingType = AcousticalWeightingType.A;
        private bool _nativeInteraction = false;
        /// <summary>
        /// The setter switches pan and zoom on TimeAxis together, so TimeAxis must already exist
        /// (the constructor creates it). The getter returns only the backing field, so flags
        /// changed directly on TimeAxis are not reflected here.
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
        private AxisScalings _yAxisScaling = AxisScalings.Linear;
        public AxisScalings YAxisScaling
        {
            get => _yAxisScaling;
            set
            {
                // The change is detected before the field is overwritten. Assigning the current
                // value again raises no event, and handlers see the new value because the field is
                // updated first.
                var ymon = _yAxisScaling != value;
                _yAxisScaling = value;
                if(ymon)
                    YScalingChangedEvent?.Invoke(this, new EventArgs());
            } 
        }
        public bool QuickRequest { get; set; }

        private readonly IMultiWebXiService _webxiService;
        private readonly IDeviceInfo _deviceInfo;
        private readonly IPlatformHelperService _platformHelperService;
        private readonly IPlotService _plotService;
        
        // how many pixels the time is away from the cursor in y, might be changed by template
        protected int CursorTimeAnnotationOffset { get; set; } = 20;

        /// <summary>
        /// Reads the current X extent of SelectionAnnotation and converts both borders from axis
        /// doubles back to DateTime.
        /// </summary>
        public (DateTime start, DateTime end) RangeBorders => (SelectionAnnotation.MinimumX.ToDateTime(true), SelectionAnnotation.MaximumX.ToDateTime(true));

        protected bool MarkerEditAllowed;
        public BkDateTimeAxis TimeAxis;
        public BKMarkerAxis MarkerAxis;
        public List<WeatherAxis> WeatherAxes;
        private OxyColor _gridLines = BKColors.PlotGridLines.ToOxyColor();
        private OxyColor _selectionAnnotationColorFill = ColorHelper.ChangeAlphaTo(BKColors.BrandDarkGreen, 30).ToOxyColor();
        private OxyColor _selectionAnnotationColorStroke = BKColors.BrandGreenDark.ToOxyColor();
        private OxyColor _lineAnnotationColor = BKColors.Black.ToOxyColor();
        private double _lowestValue;
        private double _highestValue;
        public bool PlotActive { get; set; } = true;
        private int _noOfMarkerTypes = 4;
        private int _oldNoOfMarkerTypes = 4;
        private double _markerAxisStartPosition = 0.89;
        private double _markerThickness = 8;
        protected readonly BkMultiAxisLine MainCursor;
        public readonly BkCursorCircles MainCursorTop;
        public readonly BkCursorCircles MainCursorBottom;
        public readonly CursorTextAnnotation CursorTimeAnnotation;
        private double _oldPlotHeight = -50;

        // ansotations that span in y-direction need to have a YAxis applied, otherwise they are infinite
        protected BkMultiAxisRectangle SelectionAnnotation;
        protected BkMultiAxisLine StartLineAnnotation;
        protected BkMultiAxisLine EndLineAnnotation;
        /// <summary>CIC = Connection and Integrity checker, but legacy name</summary>
        protected List<BkMultiAxisRectangle> CICStatusAnnotations;
        private readonly LineAnnotation _triggerLevelLine;
        protected const string EvolutionString = "Evolution";
        protected const string CompressedAreaString = "CompressedArea";

        private bool _showCompressedArea;
        private bool _oldExporting;

        /// <summary>
        /// Steps must stay in this order: InitializeAxes reads _webxiService and _deviceInfo, and
        /// CursorTimeAnnotation reads DBAxis.TextColor, so the services and then the axes have to
        /// be in place before the cursor annotations are created.
        /// </summary>
        public BKProfilePlotModel()
        {
            #region vars

            // TryResolve leaves a field null when no implementation is registered. InitializeAxes
            // reaches _webxiService only through null-conditional access.
            Mvx.IoCProvider.TryResolve(out _webxiService);
            Mvx.IoCProvider.TryResolve(out _deviceInfo);
            Mvx.IoCProvider.TryResolve(out _platformHelperService);
            Mvx.IoCProvider.TryResolve(out _plotService);

            MinimumBarWidth = 3d;

            PlotAreaBorderColor = BKColors.PlotAxisLines.ToOxyColor();
            PlotAreaBorderThickness = new OxyThickness(0, 0, 0, 0);
            IsLegendVisible = false;
            DefaultFontSize = 14;
            #endregion
            #region annotation

            InitializeSelectionAnnotations();
            #endregion
            #region Axis

            InitializeAxes();
            #endregion

            RecalculateExtremes();
            Updating += BKProfilePlotModel_Updating;

            #region annotations
            // Further, these are all annotations which are not part of the respective axis, eg. the main cursor with its times
            // this part is annotations which have globally set properties, cursor properties can be seen in 'BKPlotModelAnnotation.cs'
            // Position of the plot is dependent on its size, these are not Pixels!

            MainCursor = new BkMultiAxisLine
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Color = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Layer = AnnotationLayer.AboveSeries
            };
            // The top and bottom circles differ only in StickToTop and StickToBottom. Their stroke
            // matches MainCursor's orange, so together they cap both ends of the vertical cursor
            // line.
            MainCursorTop = new BkCursorCircles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Fill = BKColors.White.ToOxyColor(),
                Shape = MarkerType.Circle,
                Stroke = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToTop = true,
                Offset = 0.001
            };
            MainCursorBottom = new BkCursorCircles
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Fill = BKColors.White.ToOxyColor(),
                Shape = MarkerType.Circle,
                Stroke = BKColors.PrimaryOrange.ToOxyColor(),
                StrokeThickness = 2.5,
                Size = 4.5,
                StickToBottom = true,
                Offset = 0.001
            };
            // Created after InitializeAxes because its colours come from DBAxis. The NaN text
            // position means it has no placement until one is assigned.
            CursorTimeAnnotation = new CursorTextAnnotation
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Stroke = DBAxis.TextColor,
                Background = DBAxis.TextColor,
                TextColor = OxyColors.White,
                TextVerticalAlignment = VerticalAlignment.Middle,
                TextHorizontalAlignment = HorizontalAlignment.Center,
                Tag = "time",
                TextPosition = new DataPoint(double.NaN, double.NaN)
            };
            #endregion
            
            // Created here but not added to Annotations. SetTriggerLevel adds or removes this same
            // instance as needed.
            _triggerLevelLine = new LineAnnotation()
            {
                YAxisKey = "dBAxis",
                XAxisKey = "DateAxis",
                Color = BKColors.PrimaryLogoBlue.ToOxyColor(),
                StrokeThickness = 1,
                Type = LineAnnotationType.Horizontal,
                LineStyle = LineStyle.Dash,
            };
            
        }

        public void SetTimeTextVisibility(bool visible)
        {
            CursorTimeAnnotation.Visible = visible;
        }

        public void SetTimerTextCenter(bool center)
        {
            CursorTimeAnnotation.CenterCursorInWindow = center;
        }

        private void InitializeAxes()
        {
            #region DBAxis
            // Pan and zoom are off, so only code changes this range. Minimum 20, maximum 120 and
            // step 20 give the six major ticks 20, 40, 60, 80, 100 and 120.
            DBAxis = new DBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = GeneralHelper.TodB100Float(short.MinValue),
                AbsoluteMaximum = 500,
                Minimum = 20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "dBAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                MajorGridlineColor = _gridLines,
                TicklineColor = _gridLines,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 0.5,
                MinorGridlineStyle = LineStyle.None,
                MinorTickSize = 0,
                MinimumRange = 0,
                CropGridlines = true
            };
            #endregion
            #region vibrationAxis
            // Same axis type as DBAxis but with its own key and a wide absolute range of ±9999. It
            // starts hidden, and SetTriggerLevel chooses it only while it is visible.
            VibrationAxis = new DBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = -9999,
                AbsoluteMaximum = 9999,
                Minimum = 0,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "VibrationAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineThickness = 0,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                FontWeight = 400,
                TitlePosition = 0.5,
                TicklineColor = _gridLines,
                MajorGridlineColor = _gridLines,
                MinimumRange = 0,
                IsAxisVisible = false,
                CropGridlines = true
            };
            #endregion
            #region LogarithmicYAxis
            // Every bound here is positive (1e-11 at the bottom), because a logarithmic axis
            // cannot show zero or negative values. It starts hidden like VibrationAxis.
            LogarithmicYAxis = new BKLogarithmicYAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 1e-11d,
                AbsoluteMaximum = 9999,
                Minimum = 1e-11d,
                Maximum = 120,
                MajorStep = 0.1,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "LogAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                MajorGridlineColor = _gridLines,
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineThickness = 0,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                FontWeight = 400,
                TitlePosition = 0.5,
                MinimumRange = 1e-11d,
                TicklineColor = _gridLines,
                IsAxisVisible = false,
                CropGridlines = true
            };
            #endregion
            #region TimeAxis

            // The null check sits on a null-conditional chain, so it is false when the service,
            // Master or device information is missing. Both offsets then stay zero.
            var now = DateTime.Now;
            var phoneOffset = TimeSpan.Zero;
            var phoneTZ = TimeSpan.Zero;
            if (_webxiService?.Master?.DORRIBEXDeviceInformation?.PhoneTimeZoneOffset != null)
            {
                phoneOffset = _webxiService.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset;
                phoneTZ = _webxiService.Master.DORRIBEXDeviceInformation.PhoneOffset;
            }
            // The absolute range is a 10-second window around now, shifted by (phoneOffset - local
            // offset) - phoneTZ. For example, with both phone values zero and a local offset of
            // +01:00, the window runs from now-1h-5s to now-1h+5s. MinimumRange is the axis
            // distance between now and 0.01 s earlier on tablets, or 0.5 s earlier on other
            // devices, which caps how far zoom can go.
            TimeAxis = new BkDateTimeAxis
            {
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5)-phoneTZ+(phoneOffset- DateTimeOffset.Now.Offset)),
                AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5)-phoneTZ+(phoneOffset- DateTimeOffset.Now.Offset)),
                Key = "DateAxis",
                IsPanEnabled = true,
                IsZoomEnabled = true,
                TicklineColor = _gridLines,
                MajorGridlineColor = _gridLines,
                MajorGridlineStyle = LineStyle.Solid,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                MinimumRange = now.ToDouble() - now.AddSeconds(_deviceInfo.DeviceType == DeviceType.Tablet ? -0.01 : -0.5).ToDouble(),
                CropGridlines = true
            };
            #endregion
            #region MarkerAxis
            // The range -0.5 to 3.5 gives four integer rows, 0 to 3, each with half a unit of
            // margin. This matches the initial value of 4 in _noOfMarkerTypes.
            MarkerAxis = new BKMarkerAxis
            {
                Position = AxisPosition.Left,
                Key = "MarkerAxis",
                MajorGridlineStyle = LineStyle.None,
                MajorTickSize = 0,
                TickStyle = TickStyle.None,
                MinorTickSize = 0,
                MinorGridlineStyle = LineStyle.None,
                AxislineColor = _gridLines,
                AxislineStyle = LineStyle.Solid,
                Minimum = -0.5,
                Maximum = 3.5,
                IsZoomEnabled = false,
                IsPanEnabled = false,
                IsAxisVisible = false
            };
            #endregion

            #region Weather axis
            // The weather axes are added to Axes here, so they come before the main axes in the
            // collection.
            InitializeWeatherAxis();

            #endregion

            #region add axes
            // The axes only join the plot here; until then, plot-level lookups by key cannot find
            // them.
            Axes.Add(DBAxis);
            Axes.Add(LogarithmicYAxis);
            Axes.Add(VibrationAxis);
            Axes.Add(TimeAxis);
            Axes.Add(MarkerAxis);
            #endregion
        }

        /// <summary>
        /// Only the fill of SelectionAnnotation and the colour of the two border lines change. The
        /// stroke and any marker-selection rectangles already in Annotations keep their old
        /// colours.
        /// </summary>
        public void SetTheme(Color selectionAnnotationColor, Color lineAnnotationColor)
        {
            _selectionAnnotationColorFill = selectionAnnotationColor.ToOxyColor();
            SelectionAnnotation.Fill = _selectionAnnotationColorFill;

            _lineAnnotationColor = lineAnnotationColor.ToOxyColor();
            StartLineAnnotation.Color = _lineAnnotationColor;
            EndLineAnnotation.Color = _lineAnnotationColor;
        }

        /// <summary>
        /// The fill is set to alpha 30 and the stroke to alpha 70 of the same colour. Unlike
        /// SetTheme, this method also recolours tagged annotations already in the plot and redraws.
        /// </summary>
        public void SetThemeWpf(Color selectionAnnotationColor, Color backgroundColor, Color gridLines)
        {
            _selectionAnnotationColorFill = selectionAnnotationColor.ChangeAlphaTo(30).ToOxyColor();
            _selectionAnnotationColorStroke = selectionAnnotationColor.ChangeAlphaTo(70).ToOxyColor();

            SelectionAnnotation.Fill = _selectionAnnotationColorFill;
            _lineAnnotationColor = selectionAnnotationColor.ToOxyColor();
            StartLineAnnotation.Color = _lineAnnotationColor;
            EndLineAnnotation.Color = _lineAnnotationColor;
            
            // only change fill of cursor, as strokecolor is used for line color itself
            MainCursorBottom.Fill = backgroundColor.ToOxyColor();
            MainCursorTop.Fill = backgroundColor.ToOxyColor();

            // The new grid colour is applied only to the weather axis below and to weather axes
            // created later. DBAxis, TimeAxis and the other main axes keep the colour they were
            // built with.
            _gridLines = gridLines.ToOxyColor();
            var showWeather = this.Axes.Any(a => a.IsAxisVisible && (string)a.Tag == "WeatherAxis");
            if (showWeather)
            {
                // Only the first visible weather axis is recoloured, even when several are
                // visible.
                var weatherAxis = (WeatherAxis)this.Axes.FirstOrDefault(a => a.IsAxisVisible && (string)a.Tag == "WeatherAxis");
                weatherAxis.MajorGridlineColor = _gridLines;
                weatherAxis.AxislineColor = _gridLines;
                weatherAxis.MinorGridlineColor = _gridLines;
                weatherAxis.TicklineColor = _gridLines;
            }

            // Annotations without a Tag are skipped, which leaves out MainCursor and
            // _triggerLevelLine. Tags containing "exclusionMarking" are also skipped. Marker
            // selections, tagged "markerSelection", are included.
            var selectionAxes = Annotations
                .Where(a => (a is RectangleAnnotation || a is LineAnnotation || a is PointAnnotation) && a.Tag != null && !a.Tag.ToString().Contains("exclusionMarking"))
                .ToList();
            foreach (var a in selectionAxes)
            {
                // Rectangle is checked first, so a type matching more than one case takes the
                // rectangle colours.
                switch (a)
                {
                    case RectangleAnnotation rect:
                        rect.Fill = _selectionAnnotationColorFill;
                        rect.Stroke = _selectionAnnotationColorStroke;
                        break;
                    case LineAnnotation line:
                        line.Color = _lineAnnotationColor;
                        break;
                    case PointAnnotation point:
                        point.Fill = backgroundColor.ToOxyColor();
                        point.Stroke = _lineAnnotationColor;
                        break;
                }
                
            }
            
            // false redraws without updating data, which is enough because only colours changed.
            InvalidatePlot(false);
        }

        private void InitializeWeatherAxis()
        {
            WeatherAxes = new List<WeatherAxis>();

            Axes.Add(CreateWeatherAxis("m/s", "velocityAxis", 0));
            Axes.Add(CreateWeatherAxis("K", "temperatureAxis", 1));
            Axes.Add(CreateWeatherAxis("%", "percentageAxis", 2));
            Axes.Add(CreateWeatherAxis("Pa", "pressureAxis", 3));
            Axes.Add(CreateWeatherAxis("m", "lengthAxis", 4));
        }

        /// <summary>
        /// The new axis is appended to WeatherAxes and the same instance is returned, so the
        /// caller's Axes.Add puts one object into both lists. positionTier 0 to 4 orders the axes
        /// on the right side, and IsAxisVisible false keeps them hidden until shown elsewhere.
        /// </summary>
        protected virtual WeatherAxis CreateWeatherAxis(string unit, string key, int positionTier)
        {
            WeatherAxes.Add(new WeatherAxis
            {
                IsPanEnabled = false,
                IsZoomEnabled = IsWindows,
                TitleUnit = unit,
                IsAxisVisible = false,
                Key = key,
                RightSidePositionTier = positionTier,
                Tag = "WeatherAxis",
                MajorGridlineThickness = 1,
                MajorGridlineColor = _gridLines,
                TicklineColor = _gridLines,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 1,
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                AxislineStyle = LineStyle.Solid,
                AxislineColor = _gridLines,
                MinorGridlineStyle = LineStyle.None,
                MinorTickSize = 0
            });

            return WeatherAxes[WeatherAxes.Count - 1];
        }

        private void InitializeSelectionAnnotations()
        {
            // The three selection objects are only created here and are not added to Annotations.
            // Their Tag values "StartBorder" and "EndBorder" let the two lines be told apart.
            SelectionAnnotation = new BkMultiAxisRectangle
            {
                Fill = _selectionAnnotationColorFill,
                StrokeThickness = 1,
                Stroke = _selectionAnnotationColorStroke,
                YAxisKey = "dBAxis"
            };

            StartLineAnnotation = new BkMultiAxisLine
            {
                Color = _lineAnnotationColor,
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "StartBorder",
                YAxisKey = "dBAxis",
            };

            EndLineAnnotation = new BkMultiAxisLine
            {
                Color = _lineAnnotationColor,
                StrokeThickness = 1,
                Type = LineAnnotationType.Vertical,
                LineStyle = LineStyle.Solid,
                Tag = "EndBorder",
                YAxisKey = "dBAxis",
            };
            CICStatusAnnotations = new List<BkMultiAxisRectangle>();
        }

        /// <summary>
        /// A null marker or a Total marker adds nothing. The rectangle is not drawn until the plot
        /// is next invalidated.
        /// </summary>
        public void AddMarkerSelection(Marker marker)
        {
            if (marker == null || marker.MarkerType == BKMarkerType.Total)
                return;

            var selectionAnnotation = new RectangleAnnotation
            {
                YAxisKey = "dBAxis",
                Fill = _selectionAnnotationColorFill,
                StrokeThickness = 1,
                Stroke = _selectionAnnotationColorStroke,
                Tag = "markerSelection"
            };
            selectionAnnotation.MinimumX = Axis.ToDouble(marker.StartTime);
            // An open-ended marker (EndTime equal to DateTime.MaxValue) or an active one is drawn
            // up to RunningEnd. For example, a marker started ten seconds ago that is still active
            // spans the last ten seconds of device time.
            var maximumDateTime = marker.EndTime == DateTime.MaxValue || marker.IsActive ? RunningEnd : marker.EndTime;
            selectionAnnotation.MaximumX = Axis.ToDouble(maximumDateTime);
            // Changing Annotations under SyncRoot keeps the addition from interleaving with a plot
            // update that holds the same lock.
            lock (SyncRoot)
            {
                Annotations.Add(selectionAnnotation);
            }
        }

        public void RemoveAllMarkerSelections()
        {
            lock (SyncRoot)
            {
                // Matches only RectangleAnnotations whose Tag is exactly "markerSelection". ToList
                // is taken before removing, so the collection is not modified while it is being
                // enumerated.
                var annotationsToRemove = Annotations.Where(a => a is RectangleAnnotation && (a.Tag is string && ((string)a.Tag).Equals("markerSelection")))
                    .ToList();
                foreach (var a in annotationsToRemove)
                    Annotations.Remove(a);
            }
        }

        /// <summary>
        /// A value of -1 means no trigger line. Any other value shows the line, and the plot is
        /// invalidated with a data update in both cases.
        /// </summary>
        public void SetTriggerLevel(float triggerLevel)
        {
            if (triggerLevel == -1)
            {
                // remove line from plot if present
                if (Annotations.Contains(_triggerLevelLine))
                    Annotations.Remove(_triggerLevelLine);

            }
            else
            {
                // get value in bel or [m/s^2]
                if (!Annotations.Contains(_triggerLevelLine))
                    Annotations.Add(_triggerLevelLine);
                
                // Converted with ToEngineeringUnit only for a vibration search that is not a
                // Difference search. In every other case the raw value is used as given.
                _triggerLevelLine.Y = (_plotService.ProfileSearchType != SearchTypes.Difference && _plotService.ProfileSearchIsVibration) ? triggerLevel.ToEngineeringUnit() : triggerLevel;
                // Axis choice in order: a vibration search with VibrationAxis visible uses
                // VibrationAxis. A vibration search with LogarithmicYAxis visible uses the log
                // axis. Anything else uses DBAxis.
                _triggerLevelLine.YAxisKey = _plotService.ProfileSearchIsVibration && VibrationAxis.IsAxisVisible ? VibrationAxis.Key : _plotService.ProfileSearchIsVibration && LogarithmicYAxis != null && LogarithmicYAxis.IsAxisVisible ? LogarithmicYAxis.Key : DBAxis.Key;
                
            }
            
            InvalidatePlot(true);
        }

        public void SetTriggerLevelThickness(double thickness)
        {
            // Exact comparison: an equal thickness skips the redraw, and any different value
            // triggers one.
            if (_triggerLevelLine.StrokeThickness != thickness)
            {
                _triggerLevelLine.StrokeThickness = thickness;
                InvalidatePlot(true);
            }
        }
    }
}
