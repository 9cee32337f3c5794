/*
 * Draws band spectra as columns and pins on an OxyPlot model. Callers register series by
 * identifier and type, then fill them with per-band values and per-weighting broadband values, and
 * every InvalidatePlot or EndUpdates rebuilds the plot's Series from that stored data. Only the
 * first column entry and the first scatter entry in SeriesValues are compared, by delta,
 * engineering-unit flag and value, to decide column inflation, pin height and each pin's colour
 * value. Pins carry numbers that one of two LinearColorAxis palettes turns into colours, and the
 * shared flag _needsColorModificaton, set during each rebuild, steers marker shape and colour
 * choice. FormatSpectrum restyles axes, labels and annotations for report layouts, and several
 * helpers autoscale the dB axis from drawn series or stored values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.Models.OxyPlot
{
    /// <summary>
    /// Subclasses hook in through RecalculateSeriesDisplay, AddLoudnessSerie, AddSeries(string,
    /// Type), ChangeFrequencyBorderColor and FormatSpectrum, which are virtual.
    /// </summary>
    public class BKSpectrumPlotModel : BKPlotModel
    {
        /// <summary>
        /// Annotation tag prefix. Each status circle gets this plus its series identifier, so
        /// circles can be removed per series by exact match or all at once by prefix.
        /// </summary>
        protected const string StatusCircleTag = "StatusCircleTag";

        /// <summary>
        ///     Currently added series, one element per ID and type
        /// </summary>
        protected readonly Dictionary<(string id, Type type), (List<double> bandValues, List<(double value, string weighting)> bbValues, ValueHolder delta, ValueHolder useEU)>
            SeriesValues;


        /// <summary>
        /// Category axis for per-band columns and pins, spanning 0 to 0.8 of the width at first.
        /// Each rebuild recomputes its EndPosition, and a change to its transform resizes the pin
        /// outlines.
        /// </summary>
        public BkCategoryAxis BandsAxis;
        /// <summary>
        /// Category axis for broadband columns and pins on the right, one category per weighting
        /// label. Each rebuild recomputes its StartPosition.
        /// </summary>
        public CategoryAxis BbAxis;

        /// <summary>
        /// Palette for ordinary pins, in the order border, spectrum, selection, alternate
        /// selection. Each rebuild rewrites the second entry, and a fifth entry holds a marker
        /// colour when one is stored.
        /// </summary>
        private readonly LinearColorAxis _colorAxis;
        /// <summary>
        /// Palette for series whose identifier contains CPBInst. Its first two entries are both the
        /// grey instant-spectrum colour.
        /// </summary>
        private readonly LinearColorAxis _instColorAxis;
        private readonly Color _instSpectrumColor = BKColors.PrimaryGrey;
        /// <summary>
        /// Image annotations added by AddBBPinsBackground, tracked so that
        /// RemoveBBPinsBackgroundAnnotations removes exactly those.
        /// </summary>
        private readonly List<ImageAnnotation> _bbPinsBackgroundAnnotations = new List<ImageAnnotation>();
        /// <summary>
        /// Striped image built by CreateBBPinsBackground. It has to exist before
        /// AddBBPinsBackground uses it as the image source.
        /// </summary>
        private OxyImage _bbPinsbackground;
        /// <summary>
        /// Set in each rebuild when a third-octave column series is paired with a scatter series of
        /// another delta. It makes pins 1 unit tall instead of 3, greys palette entry 1 and
        /// switches band pins to neighbour highlighting. Code that builds broadband pins saves it,
        /// clears it and restores it.
        /// </summary>
        private bool _needsColorModificaton;
        /// <summary>
        /// Engineering-unit flag of the displayed pair, computed each rebuild and passed to
        /// AddLoudnessSerie. It is separate from the public UseEngineeringUnit that the autoscale
        /// helpers read.
        /// </summary>
        private bool _useEngineeringUnit;

        /// <summary>
        /// Plot width at the previous Updating event, so column stroke thickness is rewritten only
        /// when the width crosses 165.
        /// </summary>
        private double _prevPlotWidth;

        /// <summary>
        /// Band indices whose columns GetBandColor draws red, overriding selection and report
        /// colours. Only the keys are read here.
        /// </summary>
        public Dictionary<int, (double, double)> Tones;

        /// <summary>
        /// When this is 0 or more, no SelectedIndex highlight is drawn and broadband pins compare
        /// their weighting index with it instead. -1 means no category.
        /// </summary>
        public int Category { get; set; } = -1;

        /// <summary>
        /// -1 selects nothing, since band and weighting indices start at 0.
        /// </summary>
        private int _selectedIndex = -1;

        public event EventHandler SelectedIndexChanged;
        public bool NeedCheckForScatterSeries { get; set; }
        public bool NeedCheckForColumnSeries { get; set; }

        /// <summary>
        /// Index of the highlighted band or weighting column. Setting it doesn't redraw, so callers
        /// must invalidate the plot themselves.
        /// </summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                _selectedIndex = value;
                // Raised on every set, with null event arguments, even when the value is
                // unchanged.
                SelectedIndexChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Each rebuild writes the larger of the two band counts here, or 33 when both are empty.
        /// </summary>
        public int MaxBandCount { get; set; }

        /// <summary>
        /// The constructor's axis initialisers read this while it is still false, so the Y axes
        /// start without zoom. AutoScaleAxis and AutoScaleDBAxis later copy the current value into
        /// zoom and pan.
        /// </summary>
        public bool NativeInteraction { get; set; } = false;
        /// <summary>
        /// Shifts the grouping of three bands used when a column value is NaN; see GetColorValue.
        /// </summary>
        public int OctaveOffset { get; set; }
        /// <summary>
        /// Logarithmic sends engineering-unit series to LogarithmicYAxis; any other value sends
        /// them to VibrationAxis.
        /// </summary>
        public AxisScalings YAxisScaling { get; set; }
        public bool IsVibration { get; set; }
        /// <summary>
        /// Read by AutoScaleYAxis and SetDBAxisToDefault. The rebuild takes its own flag from the
        /// stored series instead.
        /// </summary>
        public bool UseEngineeringUnit { get; set; }

        /// <summary>
        /// Default column fill. SetTheme replaces it, and each rebuild writes it back into palette
        /// entry 1 unless colour modification is on.
        /// </summary>
        private System.Drawing.Color _spectrumColor = System.Drawing.Color.FromArgb(61, 79, 78);
        private System.Drawing.Color _selectionColor = System.Drawing.Color.FromArgb(213, 121, 31);
        private System.Drawing.Color _alternateSelectionColor = System.Drawing.Color.FromArgb(221, 167, 99);
        private System.Drawing.Color _columnBorderColor = System.Drawing.Color.FromArgb(255, 255, 255);

        /// <summary>
        /// Optional marker colour per series type, not per identifier. The last AddSpectrumValues
        /// call for a type sets it for every series of that type.
        /// </summary>
        private readonly Dictionary<Type, System.Drawing.Color> _markerColors = new Dictionary<Type, Color>();

        /// <summary>
        /// When true, selection and neighbour highlighting are suppressed and columns keep their
        /// plain colour. Tone bands still turn red.
        /// </summary>
        public bool IsForReport = false;
        /// <summary>
        /// Number of broadband slots the axis layout reserves space for, whatever the number of
        /// weightings.
        /// </summary>
        protected int MaxBroadbandPins = 3;
        /// <summary>
        /// These report flags are written only by FormatSpectrum, for subclasses to read.
        /// </summary>
        protected bool ShowShiftedreferenceCurveInReport;
        protected bool ShowReferenceCurveInReport;
        protected bool BlackAndWhiteGraphColorsInReport;
        protected bool ExtendFrequencyRange;
        protected int NoOfFractions;
        /// <summary>
        /// Last layout passed to FormatSpectrum, stored after that method's first InvalidatePlot.
        /// </summary>
        protected SpectrumFormats _currentFormat = SpectrumFormats.Default;

        public BKSpectrumPlotModel() : base()
        {
            // One entry per identifier and type. The rebuild reads only the first column entry and
            // the first scatter entry.
            SeriesValues = new Dictionary<(string id, Type type), (List<double> bandValues, List<(double value, string weighting)> bbValues, ValueHolder delta, ValueHolder useEU)>();
            PlotAreaBorderColor = BKColors.PlotAxisLines.ToOxyColor();
            PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);

            // VibrationAxis and LogarithmicYAxis start hidden. GetYAxisKey decides which of the
            // three Y axes a series binds to.
            DBAxis = new DBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = GeneralHelper.TodB100Float(-32768),
                AbsoluteMaximum = 500,
                Minimum = -20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = NativeInteraction,
                Key = "dBAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 0.5,
                Title = "dB",
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineStyle = LineStyle.Solid
            };

            VibrationAxis = new DBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = -10,
                AbsoluteMaximum = 9999,
                Minimum = -20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = NativeInteraction,
                Key = "VibrationAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                TitlePosition = 0.5,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineStyle = LineStyle.Solid,
                IsAxisVisible = false
            };

            // Logarithmic engineering-unit axis. It starts hidden and its zoom is off here.
            LogarithmicYAxis = new BKLogarithmicYAxis()
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = 0,
                AbsoluteMaximum = 9999,
                Minimum = 0,
                Maximum = 120,
                MajorStep = 0.1,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                Key = "LogAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1.0,
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                MinorGridlineStyle = LineStyle.None,
                MinorGridlineThickness = 0,
                TextColor = BKColors.AxisTextColor.ToOxyColor(),
                TitleColor = BKColors.AxisTextColor.ToOxyColor(),
                FontWeight = 400,
                TitlePosition = 0.5,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineStyle = LineStyle.Solid,
                IsAxisVisible = false
            };

            // The bands and broadband axes share the bottom edge. The gap between 0.8 and 0.85
            // separates them until the rebuild moves both ends.
            BandsAxis = new BkCategoryAxis
            {
                Position = AxisPosition.Bottom,

                StartPosition = 0.00,
                EndPosition = 0.8,
                GapWidth = 0,
                MinorTickSize = 0.0,

                Key = "BandsAxis",
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsTickCentered = true,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),

                TextColor = BKColors.BrandMediumGreen.ToOxyColor()
            };

            // Pin outlines are sized in screen units from the axis scale, so they are rebuilt
            // whenever the bands axis transform changes.
            BandsAxis.TransformChanged += BandsAxis_TransformChanged;

            // Plain OxyPlot category axis whose labels are the weighting names, written on each
            // rebuild.
            BbAxis = new CategoryAxis
            {
                Position = AxisPosition.Bottom,

                StartPosition = 0.85,
                EndPosition = 1,
                GapWidth = 0,
                MinorTickSize = 0.0,

                Key = "bbAxis",
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsTickCentered = true,
                TicklineColor = BKColors.PlotGridLines.ToOxyColor(),
                MajorGridlineColor = BKColors.PlotGridLines.ToOxyColor(),
                AxislineColor = BKColors.PlotGridLines.ToOxyColor(),

                TextColor = BKColors.BrandMediumGreen.ToOxyColor()
            };

            // An axis range of 0 to 3 over four colours lets the integer colour values 0, 1, 2 and
            // 3 pick the four colours in order.
            _colorAxis = new LinearColorAxis
            {
                Palette = new OxyPalette(_columnBorderColor.ToOxyColor(), _spectrumColor.ToOxyColor(), _selectionColor.ToOxyColor(), _alternateSelectionColor.ToOxyColor()),
                Minimum = 0,
                Maximum = 3,
                Key = "colorAxis",
                IsZoomEnabled = true,
            };

            // Series on this axis get the same grey for the border and spectrum entries, while the
            // selection colours match the main palette.
            _instColorAxis = new LinearColorAxis
            {
                Palette = new OxyPalette(
                    ColorHelper.ToOxyColor(_instSpectrumColor),
                    ColorHelper.ToOxyColor(_instSpectrumColor),
                    ColorHelper.ToOxyColor(_selectionColor),
                    ColorHelper.ToOxyColor(_alternateSelectionColor)),
                Minimum = 0,
                Maximum = 3,
                Key = "instColorAxis",
                IsZoomEnabled = true,
            };

            Axes.Add(DBAxis);
            Axes.Add(VibrationAxis);
            Axes.Add(LogarithmicYAxis);
            Axes.Add(BandsAxis);
            Axes.Add(BbAxis);
            Axes.Add(_colorAxis);
            Axes.Add(_instColorAxis);

            // Updating runs before each redraw. The handler keeps stroke thickness and pin
            // outlines in step with the current plot size.
            Updating += BKSpectrumPlotModel_Updated;
        }

        /// <summary>
        /// Does the same work as UpdateScatterSeriesMarkerSize, triggered by a change of the bands
        /// axis transform.
        /// </summary>
        private void BandsAxis_TransformChanged(object sender, EventArgs e)
        {
            var scatterSeries = Series.OfType<ScatterSeries>();
            foreach (var serie in scatterSeries)
            {
                var _prevColorBool = _needsColorModificaton;
                // Broadband pins always get the 3-unit outline, so the shared flag is cleared for
                // this call and restored after it.
                if (serie.XAxisKey == "bbAxis")
                    _needsColorModificaton = false;
                // The bool chooses whose scale sets the outline width: BbAxis for broadband pins,
                // BandsAxis otherwise.
                serie.MarkerOutline = CreateRectangleMarker(serie.XAxisKey == "bbAxis");
                _needsColorModificaton = _prevColorBool;
            }
        }

        /// <summary>
        /// Changes only the border colour, and it takes effect at the next rebuild. The palettes
        /// keep the colours they were built with.
        /// </summary>
        public void SetTheme(System.Drawing.Color color)
        {
            _columnBorderColor = color;
        }

        /// <summary>
        /// The palettes were built from the earlier colours, so only palette entry 1 follows the
        /// new spectrum colour, at the next rebuild. Columns read these fields directly.
        /// </summary>
        public void SetTheme(System.Drawing.Color border, System.Drawing.Color spectrum, System.Drawing.Color selection, System.Drawing.Color altSelection)
        {
            _columnBorderColor = border;
            _spectrumColor = spectrum;
            _selectionColor = selection;
            _alternateSelectionColor = altSelection;
        }

        /// <summary>
        /// Invalidating rebuilds every column series with the new stroke colour.
        /// </summary>
        public virtual void ChangeFrequencyBorderColor(Color color)
        {
            _columnBorderColor = color;
            InvalidatePlot();
        }

        private void BKSpectrumPlotModel_Updated(object sender, EventArgs e)
        {
            // Stroke thickness is rewritten only when the width crosses 165 pixels. Example: a
            // previous width of 200 and a new one of 150 rewrites it to 0, while 150 to 160
            // doesn't. The first update sees a previous width of 0, so any width above 165 sets 1.
            if (PlotArea.Width < 165 && _prevPlotWidth >= 165 || (PlotArea.Width > 165 && _prevPlotWidth <= 165))
                UpdateColumnSeriesStrokeThickness();
            _prevPlotWidth = PlotArea.Width;

            // Pin outlines are recomputed on every update, since their width depends on the
            // current axis scale.
            UpdateScatterSeriesMarkerSize();
        }

        /// <summary>
        /// Runs on every Updating event, with the same save-clear-restore of the shared flag for
        /// broadband pins.
        /// </summary>
        private void UpdateScatterSeriesMarkerSize()
        {
            var scatterSeries = Series.OfType<ScatterSeries>();

            foreach (var serie in scatterSeries)
            {
                var _prevColorBool = _needsColorModificaton;
                if (serie.XAxisKey == "bbAxis")
                    _needsColorModificaton = false;
                serie.MarkerOutline = CreateRectangleMarker(serie.XAxisKey == "bbAxis");
                _needsColorModificaton = _prevColorBool;
            }
        }

        /// <summary>
        /// Below 165 pixels of plot width column borders are dropped (thickness 0); otherwise they
        /// are 1 pixel.
        /// </summary>
        private void UpdateColumnSeriesStrokeThickness()
        {
            var scatterSeries = Series.OfType<BKColumnSeries>();

            foreach (var serie in scatterSeries)
            {
                serie.StrokeThickness = PlotArea.Width < 165 ? 0 : 1;
            }
        }

        /// <summary>
        /// InvalidatePlot and EndUpdates call this before drawing. Subclasses override it to build
        /// different series.
        /// </summary>
        protected virtual void RecalculateSeriesDisplay() => RecalculateSpectrumSeriesDisplay();

        /// <summary>
        ///     The column and pin drawing itself, for subclasses that draw other series kinds
        ///     otherwise (the office plot draws measured spectra this way).
        /// </summary>
        protected void RecalculateSpectrumSeriesDisplay()
        {
            // Monitor locks are re-entrant, so callers that already hold SyncRoot and then call
            // InvalidatePlot reach this lock without blocking.
            lock (SyncRoot)
            {
                // All drawn series are discarded and rebuilt from SeriesValues. With nothing
                // stored the plot stays empty, and the axis positions and weighting labels keep
                // their previous values.
                Series.Clear();

                if (SeriesValues.Count == 0)
                    return;

                var hasSameDataLength = false;
                var threeOctaveBb = false;

                // When either kind is absent, its KeyValuePair is the default one, with a null
                // identifier, null lists and null holders.
                var columnSerie = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKColumnSeries) || s.Key.type == typeof(ColumnSeries));
                var scatterSerie = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKScatterSeries) || s.Key.type == typeof(ScatterSeries));

                // The column series decides the unit unless there is no column entry and a scatter
                // entry exists. A missing holder counts as no engineering unit.
                _useEngineeringUnit = string.IsNullOrEmpty(columnSerie.Key.id) && !string.IsNullOrEmpty(scatterSerie.Key.id) ? scatterSerie.Value.useEU?.Delta == 1 : columnSerie.Value.useEU?.Delta == 1;

                // A missing column delta counts as 3, and a missing scatter delta takes the
                // column's, so one-sided data never counts as a mismatch.
                var columnDelta = columnSerie.Value.delta?.Delta ?? 3;
                var scatterDelta = scatterSerie.Value.delta?.Delta ?? columnDelta;

                // hasSameDataLength becomes true only when both series have band values and their
                // deltas differ. Example: column delta 3 with scatter delta 1 gives true, and
                // because columnDelta is 3, threeOctaveBb and the colour-modification flag are
                // also true.
                if ((columnSerie.Value.bandValues?.Count ?? 0) != 0 && (scatterSerie.Value.bandValues?.Count ?? 0) != 0)
                    hasSameDataLength = columnDelta != scatterDelta;

                threeOctaveBb = hasSameDataLength && columnDelta == 3;

                _needsColorModificaton = hasSameDataLength && threeOctaveBb;

                // Palette entry 1 is grey while modification is active and the spectrum colour
                // otherwise, and it is reset on every rebuild.
                if (_colorAxis.Palette.Colors.Count >= 2)
                {
                    if (_needsColorModificaton)
                        _colorAxis.Palette.Colors[1] = OxyColor.FromRgb(171, 186, 186);
                    else
                        _colorAxis.Palette.Colors[1] = _spectrumColor.ToOxyColor();
                }

                // Example: column delta 1 with scatter delta 3 gives true here. It also makes the
                // band columns inflated in the call below.
                NeedCheckForScatterSeries = (hasSameDataLength && !threeOctaveBb) || Category >= 0;

                var weightings = CPBSpectrumHelpers.GetUniqueOrderedAcousticalWeightings(new[] { columnSerie.Value.bbValues, scatterSerie.Value.bbValues });

                // Column series come first and may append weightings to the shared list, so the
                // scatter series added next finds those indices too.
                TryAddColumnSeries(columnSerie.Value.bandValues, columnSerie.Value.bbValues, weightings, !threeOctaveBb && hasSameDataLength, columnSerie.Value.useEU?.Delta == 1);
                TryAddScatterSeries(scatterSerie, threeOctaveBb, hasSameDataLength, columnSerie, weightings);
                AddLoudnessSerie(_useEngineeringUnit);

                // Layout depends on the band count and the number of weightings. With 33 bands and
                // 3 weightings, BbAxis starts at 1 - 3·0.95/36 ≈ 0.921 and BandsAxis ends at 1 -
                // 0.95·3/36 - 0.05 ≈ 0.871.
                MaxBandCount = GetBandCount(scatterSerie.Value.bandValues, columnSerie.Value.bandValues);
                BbAxis.StartPosition = CalculateBbsAxisStart(MaxBandCount, weightings.Count);
                BandsAxis.EndPosition = CalculateBandAxisEnd(MaxBandCount);
                // Labels are set last, so label positions match the category indices that the
                // broadband columns and pins already use.
                BbAxis.Labels.Clear();
                BbAxis.Labels.AddRange(weightings);
            }
        }

        /// <summary>
        /// Adds band pins for the scatter entry and, when it has broadband values, broadband pins
        /// on the weighting axis. The two flags decide only pin size here.
        /// </summary>
        protected void TryAddScatterSeries(KeyValuePair<(string id, Type type), (List<double> bandValues, List<(double value, string weighting)> bbValues, ValueHolder delta, ValueHolder useEU)> scatterSerie, bool isColumnThirdOctave, bool isCombinedOctave, KeyValuePair<(string id, Type type), (List<double> bandValues, List<(double value, string weighting)> bbValues, ValueHolder delta, ValueHolder useEU)> columnSerie, List<string> weightings)
        {
            lock (SyncRoot)
            {
                // A default entry, meaning no scatter series is stored, has null lists and adds
                // nothing. This check also keeps the identifier test below from reading a null id.
                if (scatterSerie.Value.bandValues == null) return;

                // Series whose identifier contains "CPBInst" use the grey palette instead of the
                // spectrum one.
                var colorAxis = scatterSerie.Key.id.Contains("CPBInst") ? _instColorAxis : _colorAxis;

                // The fifth entry is dropped and the marker colour, if any, is appended again, so
                // repeated rebuilds don't grow the palette.
                if (colorAxis.Palette.Colors.Count > 4)
                    colorAxis.Palette.Colors.RemoveAt(4);

                if (_markerColors.TryGetValue(typeof(BKScatterSeries), out var color))
                    colorAxis.Palette.Colors.Add(color.ToOxyColor());


                // Each series binds to the Y axis of its own flag, and both axes are used when pin
                // and column positions are compared.
                bool columnEU = columnSerie.Value.useEU?.Delta == 1;
                bool scatterEU = scatterSerie.Value.useEU?.Delta == 1;
                var scatter1 = AddBBSerie(scatterSerie.Value.bandValues, columnSerie.Value.bandValues, scatterEU, columnEU, colorAxis.Key);

                Series.Add(scatter1);
                scatter1.SetAxes();

                // Both flags true, the third-octave case with differing deltas, gives size 3.1;
                // otherwise the size is 1.
                if (scatter1.Points.Count > 0)
                {
                    if (isColumnThirdOctave & isCombinedOctave)
                        scatter1.MarkerSize = 3.1;
                    else
                        scatter1.MarkerSize = 1.0;
                }

                // bbValues is not null for stored entries, since both AddSeries overloads create
                // the list.
                if (scatterSerie.Value.bbValues.Count > 0)
                {
                    // Broadband pins always use the 3-unit outline. The flag is restored right
                    // after the marker is built.
                    var backup = _needsColorModificaton;
                    _needsColorModificaton = false;

                    var scatter2 = new BKScatterSeries
                    {
                        XAxisKey = "bbAxis",
                        YAxisKey = GetYAxisKey(scatterEU),
                        MarkerType = MarkerType.Custom,
                        MarkerOutline = CreateRectangleMarker(true),
                        ColorAxisKey = colorAxis.Key,
                        MarkerSize = 1.0
                    };

                    _needsColorModificaton = backup;

                    // One pin per broadband value, placed at its weighting's category.
                    for (var i = 0; i < scatterSerie.Value.bbValues.Count; ++i)
                    {
                        (double value, string weighting) = scatterSerie.Value.bbValues[i];

                        // FindIndex gives -1 for a weighting not in the list.
                        var index = weightings.FindIndex(w => w == weighting);

                        // The colour value compares this pin with the column's value for the same
                        // weighting; see the second GetColorValue.
                        var item = new ScatterPoint(index, value, double.NaN, GetColorValue(value, weighting, columnSerie.Value.bbValues, index));


                        scatter2.Points.Add(item);
                    }

                    Series.Add(scatter2);
                    scatter2.SetAxes();
                }
            }
        }

        /// <summary>
        /// With both lists null or empty it returns 33, so the layout always has a band count.
        /// </summary>
        protected int GetBandCount(List<double> scatterBands, List<double> columnBands)
        {
            var scatterCount = scatterBands?.Count ?? 0;
            var columnCount = columnBands?.Count ?? 0;

            return Math.Max(columnCount, scatterCount) == 0 ? 33 : Math.Max(columnCount, scatterCount);
        }

        /// <summary>
        /// Makes the same choice of first column and first scatter entry as the rebuild, without
        /// taking SyncRoot.
        /// </summary>
        public int GetMaxBandCount()
        {
            var columnSerie = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKColumnSeries) || s.Key.type == typeof(ColumnSeries));
            var scatterSerie = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKScatterSeries) || s.Key.type == typeof(ScatterSeries));

            return GetBandCount(scatterSerie.Value.bandValues, columnSerie.Value.bandValues);
        }

        /// <summary>
        /// The first factor cancels, so pinSize is 0.95 / (bands + MaxBroadbandPins). Example: 8
        /// bands, 3 pins and 3 weightings give 1 - 3·0.95/11 ≈ 0.741, which is raised to the 0.85
        /// floor.
        /// </summary>
        private double CalculateBbsAxisStart(int bandsAmoununt, int activeAmount)
        {
            double pinSize = (0.95 * MaxBroadbandPins / (bandsAmoununt + MaxBroadbandPins)) / MaxBroadbandPins;

            double axisStart = 1 - activeAmount * pinSize;
            return Math.Max(0.85, axisStart);
        }

        /// <summary>
        /// Reserves the pin share plus a 0.05 gap. Example: 8 bands give 1 - 2.85/11 - 0.05 ≈
        /// 0.691, raised to the 0.75 floor; 33 bands give about 0.871.
        /// </summary>
        private double CalculateBandAxisEnd(int bandsAmoununt)
        {
            double axisEnd = 1 - 0.95 * MaxBroadbandPins / (bandsAmoununt + MaxBroadbandPins) - 0.05;
            return Math.Max(0.75, axisEnd);
        }

        /// <summary>
        /// Adds the band columns, then one broadband column per weighting. Without broadband values
        /// it returns before the broadband series is added.
        /// </summary>
        protected void TryAddColumnSeries(IReadOnlyList<double> bandValues, IReadOnlyList<(double value, string weighting)> bbValues, List<string> indexOfWeighting, bool inflateBands = false, bool useEngineeringUnit = false)
        {
            lock (SyncRoot)
            {
                AddBandSerie(bandValues, inflateBands, useEngineeringUnit);
                // BaseValue is 1e-11 when the unit is engineering and the logarithmic axis is
                // visible; otherwise it is the same dB floor as the band columns.
                var bbSerie = new BKColumnSeries
                {
                    FillColor = _spectrumColor.ToOxyColor(),
                    XAxisKey = "bbAxis",
                    YAxisKey = GetYAxisKey(useEngineeringUnit),
                    StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                    StrokeColor = _columnBorderColor.ToOxyColor(),
                    BaseValue = useEngineeringUnit && LogarithmicYAxis.IsAxisVisible? 1e-11 : GeneralHelper.TodB100Float(-32768),
                    InflateRectangle = false,
                };


                // If no marker colour is stored for column series, color stays default and so
                // IsEmpty, and each column starts with the spectrum colour.
                if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var color))
                    bbSerie.FillColor = color.ToOxyColor();

                // With no broadband values nothing more is added; the band columns are already in
                // Series.
                if (bbValues == null || bbValues.Count == 0) return;
                for (var i = 0; i < bbValues.Count; ++i)
                {
                    (double value, string weighting) = bbValues[i];

                    var オキシカラー = _spectrumColor.ToOxyColor();
                    if (!color.IsEmpty)
                        オキシカラー = color.ToOxyColor();
                    else if (color == _selectionColor)
                        オキシカラー = _alternateSelectionColor.ToOxyColor();

                    // A weighting not yet in the list is added as met, so callers may pass an empty
                    // list.
                    if (indexOfWeighting.All(w => w != weighting))
                        indexOfWeighting.Add(weighting);

                    // The column's category is the weighting's position in the shared list, which
                    // matches the BbAxis labels set at the end of the rebuild.
                    var index = indexOfWeighting.FindIndex(w => w == weighting);
                    // The selection highlight needs Category below 0 and applies only outside
                    // reports.
                    if (!IsForReport)
                        オキシカラー = Category < 0 && index == SelectedIndex ? _selectionColor.ToOxyColor() : オキシカラー;

                    bbSerie.Items.Add(new ColumnItem
                    {
                        Value = value,
                        CategoryIndex = index,
                        Color = オキシカラー,
                    });
                }

                Series.Add(bbSerie);
            }
        }

        /// <summary>
        /// Adds one column per band at category i, coloured by GetBandColor; a null list adds
        /// nothing. Here the 1e-11 base value follows YAxisScaling, not the axis visibility that
        /// broadband columns check.
        /// </summary>
        private void AddBandSerie(IReadOnlyList<double> bandValues, bool inflateBands, bool useEngineeringUnit)
        {
            if (bandValues != null)
            {
                var barSerie = new BKColumnSeries
                {
                    FillColor = _spectrumColor.ToOxyColor(),
                    XAxisKey = "BandsAxis",
                    YAxisKey = GetYAxisKey(useEngineeringUnit),
                    StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                    StrokeColor = _columnBorderColor.ToOxyColor(),
                    BaseValue = useEngineeringUnit && YAxisScaling == AxisScalings.Logarithmic ? 1e-11 : GeneralHelper.TodB100Float(-32768),
                    InflateRectangle = inflateBands,
                };


                if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var color))
                    barSerie.FillColor = color.ToOxyColor();

                // Items are added in list order, so CategoryIndex i is the band's position in
                // bandValues.
                for (var i = 0; i < bandValues.Count; ++i)
                {
                    barSerie.Items.Add(new ColumnItem
                    {
                        Value = bandValues[i],
                        Color = GetBandColor(i, inflateBands),
                        CategoryIndex = i
                    }); ;
                }

                Series.Add(barSerie);
            }
        }

        /// <summary>
        /// Builds the per-band pins on BandsAxis. Each point's value is a colour value from
        /// comparing the pin with the band column of the same index.
        /// </summary>
        private BKScatterSeries AddBBSerie(IReadOnlyList<double> bbBandValues, IReadOnlyList<double> bandsValues, bool engineering1, bool engineering2, string colorAxisKey)
        {
            var serie = new BKScatterSeries
            {
                XAxisKey = "BandsAxis",
                YAxisKey = GetYAxisKey(engineering1),
                MarkerType = MarkerType.Custom,
                MarkerOutline = CreateRectangleMarker(false),
                ColorAxisKey = colorAxisKey
            };

            // dAxis is the pin's Y axis and lAxis the column's. When a key isn't found, DBAxis is
            // used, so the comparison always has an axis.
            var dAxis = OxyPlotExtensions.TryGetAxis(this, GetYAxisKey(engineering1), out var axis1) ? axis1 : DBAxis;
            var lAxis = OxyPlotExtensions.TryGetAxis(this, GetYAxisKey(engineering2), out var axis2) ? axis2 : DBAxis;

            // Points sit at category i with a NaN size, so the series' MarkerSize applies.
            for (var i = 0; i < bbBandValues.Count; ++i)
            {
                var item = new ScatterPoint(i, bbBandValues[i], double.NaN, GetBandColor(i, bbBandValues, bandsValues, dAxis, lAxis));

                serie.Points.Add(item);
            }

            return serie;
        }

        /// <summary>
        /// Hook for subclasses to add a loudness series. It runs after the columns and pins, inside
        /// the rebuild lock.
        /// </summary>
        protected virtual void AddLoudnessSerie(bool useEngineeringUnit) { }

        /// <summary>
        /// Without colour modification, the pin is compared with the column. With it, the selected
        /// band and its two neighbours get 2. Example: SelectedIndex 5 and Category -1 give 2 at
        /// indices 4, 5 and 6, but only index 5 also requires IsForReport to be false.
        /// </summary>
        private int GetBandColor(int index, IReadOnlyList<double> bbBandValues, IReadOnlyList<double> bandsValues, Axis axis1, Axis axis2)
        {
            if (!_needsColorModificaton)
                return GetColorValue(bbBandValues, index, bandsValues, axis1, axis2);

            var result = GetSelectedColorIndex(index);
            if (index > 0)
                result = Category < 0 && index == SelectedIndex - 1 ? 2 : result;

            if (index < bbBandValues.Count - 1)
                result = Category < 0 && index == SelectedIndex + 1 ? 2 : result;

            return result;
        }

        /// <summary>
        /// Column colour for a band index. A stored marker colour is used if present, or the
        /// alternate selection colour when it equals the selection colour by ARGB. The selected
        /// band gets the selection colour, and for inflated bands so do its neighbours. Reports
        /// fall back to the base colour, and tone bands are red in every case.
        /// </summary>
        private OxyColor GetBandColor(int index, bool isCombinedOctave)
        {
            var result = _spectrumColor.ToOxyColor();

            if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var color))
                result = color.ToArgb() == _selectionColor.ToArgb() ? _alternateSelectionColor.ToOxyColor() : color.ToOxyColor();

            // The selected band gets the selection colour only outside reports and without a
            // category.
            var selected = Category < 0 && index == SelectedIndex && !IsForReport ? _selectionColor.ToOxyColor() : result;

            if (isCombinedOctave)
            {
                selected = Category < 0 && index == SelectedIndex - 1 && !IsForReport ? _selectionColor.ToOxyColor() : selected;
                selected = Category < 0 && index == SelectedIndex + 1 && !IsForReport ? _selectionColor.ToOxyColor() : selected;
            }

            selected = IsForReport ? result : selected;

            if (Tones != null && Tones.Keys.Contains(index)) selected = OxyColors.Red;

            return selected;
        }

        /// <summary>
        /// Returns a colour value for the band pin at index by comparing it with the column of the
        /// same band. A stored scatter marker colour skips the comparison, giving 2 when selected
        /// and 4 otherwise.
        /// </summary>
        private int GetColorValue(IReadOnlyList<double> series, int index, IReadOnlyList<double> compareSeries, Axis axis1, Axis axis2)
        {
            if (_markerColors.ContainsKey(typeof(BKScatterSeries)))
                return GetSelectedColorIndex(index, 2, 4);

            if (compareSeries == null || compareSeries.Count == 0)
                return GetSelectedColorIndex(index);

            // No pin values at all gives 1.
            if (series == null || series.Count == 0)
                return 1;

            // Pins beyond the end of the column list have nothing to compare with.
            if (index >= compareSeries.Count)
                return GetSelectedColorIndex(index);

            // A NaN pin is judged by the middle pin of its group of three: index 6, 7 or 8 reads
            // series[7]. That middle value below the column at this index gives 0. If the middle
            // index lies past the list, the plain result is used.
            if (double.IsNaN(series[index]))
            {
                if (series.Count <= (index / 3) * 3 + 1) //poslední
                    return GetSelectedColorIndex(index);

                return series[((index / 3) * 3 + 1)] < compareSeries[index] ? 0 : GetSelectedColorIndex(index);
            }

            // A NaN column is judged by the middle column of a group of three shifted by
            // OctaveOffset. With offset 1, indices 4, 5 and 6 all read compareSeries[5]. A pin
            // below that column gives 3 when selected and 0 otherwise.
            if (double.IsNaN(compareSeries[index]))
            {
                if (compareSeries.Count <= ((index - OctaveOffset) / 3) * 3 + 1 + OctaveOffset) //poslední
                    return GetSelectedColorIndex(index);

                // Index 0 with offset 1 is settled here. The formula would give (0 - 1) / 3 = 0 in
                // integer division and read index 2.
                if (OctaveOffset == 1 && index == 0)
                    return GetSelectedColorIndex(index);

                return series[index] < compareSeries[((index - OctaveOffset) / 3) * 3 + 1 + OctaveOffset] ? GetSelectedColorIndex(index, 3, 0) : GetSelectedColorIndex(index);
            }

            // With both values present, each is converted to a screen coordinate on its own axis,
            // so pins and columns on different Y axes are compared by where they are drawn, not by
            // raw value.
            double t1 = axis1.Transform(series[index]);
            double t2 = axis2.Transform(compareSeries[index]);

            // A smaller pin coordinate gives the plain result; anything else gives 3 when selected
            // or 0.
            return t1 < t2 ? GetSelectedColorIndex(index) : GetSelectedColorIndex(index, 3, 0);
        }

        /// <summary>
        /// Colour value for a broadband pin against the column with the same weighting. Once such a
        /// column exists, Category decides the highlight instead of SelectedIndex. Example: a value
        /// of 40 against a column of 45 gives 0, or 3 when index equals Category, or 1 while colour
        /// modification is on. A value of 50 gives 1, or 2 when index equals Category.
        /// </summary>
        private int GetColorValue(double value, string weighting, IReadOnlyCollection<(double value, string weighting)> compareSeries, int index)
        {
            if (_markerColors.ContainsKey(typeof(BKScatterSeries)))
                return index == SelectedIndex && !IsForReport ? 2 : 4;

            // Without columns to compare, or without a column for this weighting, only selection
            // by SelectedIndex matters.
            if (compareSeries == null || compareSeries.Count == 0)
                return index == SelectedIndex && !IsForReport ? 2 : 1;

            if (compareSeries.All(s => weighting != s.weighting))
                return index == SelectedIndex && !IsForReport ? 2 : 1;

            if (value < compareSeries.FirstOrDefault(s => s.weighting == weighting).value)
                return _needsColorModificaton ? 1 : index == Category ? 3 : 0;

            return index == Category ? 2 : 1;
        }

        /// <summary>
        /// The defaults 2 and 1 are the selection and spectrum entries of the palette. Selection
        /// requires no category and no report.
        /// </summary>
        private int GetSelectedColorIndex(int index, int selectedColor = 2, int defaultColor = 1)
        {
            return index == SelectedIndex && Category < 0 && !IsForReport ? selectedColor : defaultColor;
        }

        /// <summary>
        /// Scale is screen pixels per axis unit and one category spans one unit, so a half-width of
        /// 0.95·Scale/2 leaves a 5% gap between neighbours. Height is 1 while colour modification
        /// is on, 3 otherwise.
        /// </summary>
        private ScreenPoint[] CreateRectangleMarker(bool isBB)
        {
            var allSpace = isBB ? BbAxis.Scale : BandsAxis.Scale;
            var barSize = 0.95 * allSpace / 2;

            var points = new[]
            {
                new ScreenPoint(-barSize, 0),
                new ScreenPoint(+barSize, 0),
                new ScreenPoint(+barSize, _needsColorModificaton ? 1 : 3),
                new ScreenPoint(-barSize, _needsColorModificaton ? 1 : 3)
            };

            return points;
        }

        /// <summary>
        /// Removes every type registered under the identifier, together with its status circles.
        /// InvalidatePlot then rebuilds the series.
        /// </summary>
        public void RemoveSeries(string identifier, bool updatePlot = true)
        {
            lock (SyncRoot)
            {
                var toRemove = SeriesValues.Where(s => s.Key.id == identifier).ToList();

                toRemove.ForEach(s => SeriesValues.Remove(s.Key));
                RemoveStatusCirclesFromSeries(identifier);
                if (updatePlot)
                    InvalidatePlot(true);
            }
        }

        /// <summary>
        ///     Removes all the series added in regular use (for comparison)
        /// </summary>
        /// <param name="updatePlot">Bool indicating if the plot should be updated.</param>
        public void RemoveAdditionalSeries(bool updatePlot = true)
        {
            lock (SyncRoot)
            {
                // Matches any identifier containing Additional anywhere, not only as a prefix.
                var keys = SeriesValues.Where(s => s.Key.id.Contains("Additional")).ToList();
                keys.ForEach(s => SeriesValues.Remove(s.Key));
                keys.ForEach(s => RemoveStatusCirclesFromSeries(s.Key.id));
                if (updatePlot)
                    InvalidatePlot();
            }
        }

        /// <summary>
        /// Removes only the exact (id, type) pair, but also the status circles of every series with
        /// that id, since circles are tagged by id alone.
        /// </summary>
        public void TryRemoveSeries(string id, Type type)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.id == id && s.Key.type == type))
                {
                    SeriesValues.Remove((id, type));
                    RemoveStatusCirclesFromSeries(id);
                    InvalidatePlot(true);
                }
            }
        }

        /// <summary>
        ///     Removes all data and all pins, this is to reset the plotmodel. With
        ///     leaveScatterSeries the scatter series are kept, so pins stay while the band data is
        ///     reset.
        /// </summary>
        public void RemoveAllSeries(bool updatePlot = true, bool leaveScatterSeries = false)
        {
            lock (SyncRoot)
            {
                // Only entries of exactly BKScatterSeries are kept; plain ScatterSeries entries
                // are removed along with the columns.
                if (leaveScatterSeries)
                {
                    var cs = SeriesValues.ToList().Where(s => s.Key.type != typeof(BKScatterSeries)).ToList();
                    cs.ForEach(s =>
                    {
                        SeriesValues.Remove(s.Key);
                        RemoveStatusCirclesFromSeries(s.Key.id);
                    });
                }
                else
                {
                    // Circles are removed per identifier before the entries are cleared, since the
                    // tags are built from the identifiers.
                    SeriesValues.ToList().ForEach(p => RemoveStatusCirclesFromSeries(p.Key.id));
                    SeriesValues.Clear();
                }

                // The next rebuild writes the weighting labels again from the remaining data.
                BbAxis.Labels.Clear();
                if (updatePlot)
                    InvalidatePlot(true);
            }
        }

        /// <summary>
        /// A duplicate pair is ignored silently, unlike the two-argument overload, which throws.
        /// The delta holder starts at 3, and a later AddSpectrumValues with a delta replaces it.
        /// </summary>
        public void AddSeries(string identifier, Type seriesType, int delta, bool useEngineeringUnit = false)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.id == identifier && seriesType == s.Key.type))
                    return;

                // Only these four types are drawn by the rebuild; anything else throws.
                if (seriesType != typeof(ScatterSeries)
                    && seriesType != typeof(ColumnSeries)
                    && seriesType != typeof(BKScatterSeries)
                    && seriesType != typeof(BKColumnSeries))
                    throw new ArgumentException("This type of series will never be drawn");

                SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double value, string weighting)>(), new ValueHolder(3), new ValueHolder(useEngineeringUnit ? 1 : 0)));
            }
        }

        /// <summary>
        ///     Adds a new series, can later recive values. The series gets delta 3 and no
        ///     engineering unit.
        /// </summary>
        /// <param name="identifier">Identifier of the new series</param>
        public virtual void AddSeries(string identifier, Type seriesType)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.id == identifier && seriesType == s.Key.type))
                    throw new ArgumentException("Series already exists with this name");

                if (seriesType != typeof(BKScatterSeries) && seriesType != typeof(BKColumnSeries))
                    throw new ArgumentException("This type of series will never be drawn");

                SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double value, string weighting)>(), new ValueHolder(3), new ValueHolder(0)));
            }
        }

        /// <summary>
        /// Keeps every type registered under serieToKeep. Status circles and the plot are left
        /// unchanged, so callers invalidate themselves.
        /// </summary>
        public void RemoveAllSeriesExcept(string serieToKeep)
        {
            lock (SyncRoot)
            {
                foreach ((string id, Type type) in SeriesValues.Keys.ToList())
                {
                    if (id != serieToKeep)
                        SeriesValues.Remove((id, type));
                }
            }
        }

        /// <summary>
        /// Reads SeriesValues without taking SyncRoot.
        /// </summary>
        public bool SeriesExists(string identifier, Type type)
        {
            return SeriesValues.Any(s => s.Key.id == identifier && s.Key.type == type);
        }

        /// <summary>
        /// True when nothing is registered, even if registered series hold no values.
        /// </summary>
        public bool Empty => SeriesValues.Count == 0;
        /// <summary>
        /// Counts BandsAxis labels, not stored bands.
        /// </summary>
        public int LabelsCount => BandsAxis?.Labels?.Count ?? 0;

        /// <summary>
        /// Sets delta and unit, clears the marker colour for the type, redraws, and autoscales on
        /// the first fill.
        /// </summary>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double value, string weighting)[] bbValues, int delta, bool useEngineeringUnit)
        {
            AddSpectrumValues(identifier, type, bandValues, bbValues, true, Color.Empty, delta, useEngineeringUnit);
        }

        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double value, string weighting)[] bbValues, bool updatePlot, Color markerColor, int delta, bool useEngineeringUnit)
        {
            AddSpectrumValues(identifier, type, bandValues, bbValues, updatePlot, markerColor, null, delta, useEngineeringUnit);
        }

        /// <summary>
        ///     Adds values to a previously added serie.
        /// </summary>
        /// <param name="identifier">Identifier of serie to receive value.</param>
        /// <param name="bandValues">List of doubleing band spectrum values to add.</param>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double, string)[] bbValues)
        {
            // Keeps delta and unit and clears any marker colour for the type.
            AddSpectrumValues(identifier, type, bandValues, bbValues, true, Color.Empty);
        }

        /// <summary>
        ///     This form keeps the delta and engineering unit flag the series has and does not
        ///     autoscale; a status per band draws a status circle under each band that is not OK.
        /// </summary>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double, string)[] bbValues, bool updatePlot, Color markerColor, long[] status = null)
        {
            AddSpectrumValues(identifier, type, bandValues, bbValues, updatePlot, markerColor, status, null, null);
        }

        /// <summary>
        /// Common body of the public overloads. A null delta or unit leaves the stored holder
        /// unchanged. A null bandValues or an unknown (id, type) throws, and bbValues must not be
        /// null, since List.AddRange throws on null.
        /// </summary>
        private void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double value, string weighting)[] bbValues, bool updatePlot, Color markerColor, long[] status, int? delta, bool? useEngineeringUnit)
        {
            lock (SyncRoot)
            {
                if (bandValues == null)
                    throw new ArgumentNullException(nameof(bandValues));

                if (!SeriesExists(identifier, type))
                    throw new ArgumentException($"No series with ID:{identifier} not found");

                // Any marker colour for this type is dropped first, so passing an empty colour
                // clears it.
                if (_markerColors.Any(m => m.Key == type))
                    _markerColors.Remove(type);

                if (!markerColor.IsEmpty)
                    _markerColors.Add(type, markerColor);

                // The tuple is a copy, but its lists and holders are references into the stored
                // entry, so they are changed in place.
                var series = SeriesValues.FirstOrDefault(s => s.Key.id == identifier && s.Key.type == type);
                if (delta.HasValue)
                    series.Value.delta.Delta = delta.Value;
                if (useEngineeringUnit.HasValue)
                    series.Value.useEU.Delta = useEngineeringUnit.Value ? 1 : 0;
                var insideValues = series.Value.bandValues;
                // The plot is autoscaled only on the first fill of an empty series, so later
                // updates keep the user's zoom; the form without delta never autoscales.
                bool needsAutoScale = insideValues.Count == 0 && bandValues.Length != 0 && delta.HasValue;
                // The lists are refilled, not replaced, so the stored entry keeps the same list
                // objects.
                insideValues.Clear();
                insideValues.AddRange(bandValues);

                var bbValue = SeriesValues.FirstOrDefault(s => s.Key.id == identifier && s.Key.type == type).Value.bbValues;
                bbValue.Clear();
                bbValue.AddRange(bbValues);

                RemoveStatusCirclesFromSeries(identifier);
                // Circles are drawn only when there is exactly one status per band; otherwise the
                // previous circles are just removed.
                if (status != null && status.Count() == bandValues.Count())
                {
                    for (int i = 0; i < bandValues.Length; i++)
                    {
                        var s = CalculationSupport.EvaluateRTStatus(status[i]);
                        // Bands whose status evaluates to Default get no circle. Yellow gives a
                        // yellow fill, and any other status gives red.
                        if (s != Status.Default)
                        {
                            // Circles sit at the current visible dB minimum, shifted 8 pixels down
                            // on screen, and are tagged with the series identifier so
                            // RemoveStatusCirclesFromSeries finds them.
                            Annotations.Add(new CircularAnnotation
                            {
                                Tag = StatusCircleTag + identifier,
                                X = i,
                                XAxisKey = "BandsAxis",
                                Y = DBAxis.ActualMinimum,
                                Fill = s == Status.Yellow ? OxyColor.FromRgb(228, 214, 20) : OxyColor.FromRgb(228, 19, 19),
                                Radius = 4,
                                Offset = new ScreenPoint(0, 8),
                                ToolTip = StatusMessageHelper.GetStatusMessage(status[i])
                            });
                        }
                    }
                }

                if (updatePlot)
                {
                    // Autoscale runs after the invalidate, and only when a redraw was asked for;
                    // AutoScaleYAxis then invalidates again.
                    InvalidatePlot(true);
                    if (needsAutoScale)
                        AutoScaleYAxis();
                }
            }
        }

        /// <summary>
        /// Empties every series through the overload that passes delta and unit, giving their
        /// current values, so the holders keep them. An empty array never autoscales. Marker
        /// colours are cleared too, and the plot is invalidated once per series. No keys change, so
        /// enumerating SeriesValues during these calls works.
        /// </summary>
        public void ClearAllSpectrumValues()
        {
            foreach (var s in SeriesValues)
            {
                AddSpectrumValues(s.Key.id, s.Key.type, new double[] { }, new (double value, string weighting)[] { }, s.Value.delta.Delta, s.Value.useEU.Delta == 1);
            }
        }

        /// <summary>
        ///     Just adds a value to a series
        /// </summary>
        /// <param name="identifier">the id</param>
        /// <param name="value">The value to add</param>
        public void AddSpectrumValue(string identifier, double value)
        {
            // Appends to the first series with this identifier, whatever its type; broadband
            // values are untouched.
            lock (SyncRoot)
            {
                if (SeriesValues.All(s => s.Key.id != identifier))
                    throw new ArgumentException("No series with ID:" + identifier + " not found");

                // Appends to the stored list in place, and the plot redraws at once.
                var series = SeriesValues.FirstOrDefault(s => s.Key.id == identifier).Value.bandValues;
                AddSpectrumValueInternal(series, value);

                InvalidatePlot();
            }
        }

        private void AddSpectrumValueInternal(List<double> seriesValues, double value)
        {
            seriesValues.Add(value);
        }

        /// <summary>
        /// Exact tag match, so a series whose identifier merely starts like this one is not
        /// touched.
        /// </summary>
        public void RemoveStatusCirclesFromSeries(string identifier)
        {
            var circles = Annotations.Where(p => p.Tag?.ToString() == StatusCircleTag + identifier).ToList();
            foreach (var circle in circles)
            {
                Annotations.Remove(circle);
            }
        }

        /// <summary>
        /// Prefix match, ignoring case, so circles of every series are removed.
        /// </summary>
        public void RemoveAllStatusCircles()
        {
            var circles = Annotations.Where(p => p.Tag?.ToString() != null && p.Tag.ToString().StartsWith(StatusCircleTag, StringComparison.InvariantCultureIgnoreCase)).ToList();
            foreach (var circle in circles)
            {
                Annotations.Remove(circle);
            }
        }

        /// <summary>
        /// Circles taken off the plot by HideStatusCircles(true), held until they are shown again.
        /// </summary>
        private List<CircularAnnotation> _hiddenSmileys = new List<CircularAnnotation>();
        public void HideStatusCircles(bool hide)
        {
            if (hide)
            {
                // Circles hidden earlier stay in the list, so a second hide in a row keeps them.

                var circles = Annotations.OfType<CircularAnnotation>().Where(p => p.Tag?.ToString() != null && p.Tag.ToString().StartsWith(StatusCircleTag, StringComparison.InvariantCultureIgnoreCase)).ToList();

                // Only circular annotations whose tag starts with the status tag are moved; other
                // annotations stay.
                foreach (var circle in circles)
                {
                    Annotations.Remove(circle);
                    _hiddenSmileys.Add(circle);
                }
            }
            else
            {
                // The list is emptied after showing, so another show without a hide adds nothing.
                foreach (var hiddenSmiley in _hiddenSmileys)
                    Annotations.Add(hiddenSmiley);
                _hiddenSmileys.Clear();
            }

        }

        /// <summary>
        /// Band labels go straight onto BandsAxis. With clearPrevious false they are appended after
        /// the existing ones.
        /// </summary>
        public void AddBandsLabels(string[] labels, bool clearPrevious = true)
        {
            lock (SyncRoot)
            {
                if (clearPrevious)
                    BandsAxis.Labels.Clear();

                BandsAxis.Labels.AddRange(labels);
            }
        }

        /// <summary>
        /// The series are rebuilt from SeriesValues before every redraw. Series added straight to
        /// Series are cleared.
        /// </summary>
        public override void EndUpdates(bool updateData = true)
        {
            RecalculateSeriesDisplay();
            base.EndUpdates(updateData);
        }

        /// <summary>
        /// The rebuild runs even when updateData is false, so every invalidate recreates the series
        /// from SeriesValues.
        /// </summary>
        public override Task InvalidatePlot(bool updateData = true)
        {
            RecalculateSeriesDisplay();
            return base.InvalidatePlot(updateData);
        }

        /// <summary>
        /// Scales the given axis, or DBAxis when none is given, through AutoScaleSpectrum, then
        /// hands the original argument to the base. Engineering units are passed only for axes
        /// other than DBAxis. Does nothing while AutoscaleEnabled is false.
        /// </summary>
        public override void AutoScaleAxis(Axis axis, bool useEngineering = false, bool setToMax = false)
        {
            if (!AutoscaleEnabled)
                return;

            var axisToScale = axis ?? DBAxis;

            lock (SyncRoot)
            {
                axisToScale.AutoScaleSpectrum(useEngineering && axisToScale.Key != DBAxis.Key);
                // Zoom and pan follow NativeInteraction after each autoscale.
                axisToScale.IsZoomEnabled = NativeInteraction;
                axisToScale.IsPanEnabled = NativeInteraction;
            }

            base.AutoScaleAxis(axis, useEngineering, setToMax);
        }

        /// <summary>
        /// Zoom is switched on around the call because OxyPlot's Axis.Zoom does nothing on an axis
        /// with zoom disabled. Afterwards zoom goes back to NativeInteraction.
        /// </summary>
        public void SetDBAxisToDefault()
        {
            DBAxis.IsZoomEnabled = true;
            DBAxis.MajorStep = 20;
            DBAxis.Zoom(-20, 120);
            DBAxis.IsZoomEnabled = NativeInteraction;
            InvalidatePlot(true);
            // The base autoscale runs after the range is reset, using the public unit flag.
            base.AutoScaleAxis(DBAxis, UseEngineeringUnit);
        }

        /// <summary>
        /// Where is evaluated lazily, so the filter runs when the caller enumerates the result,
        /// after the lock is released.
        /// </summary>
        public IEnumerable<Series> GetSeries(Func<Series, bool> func)
        {
            lock (SyncRoot)
            {
                return Series.Where(func);
            }
        }

        /// <summary>
        /// Mutable int box. The dictionary value is a tuple struct, so a plain int member could
        /// change only by reassigning the entry, while a property on this shared object changes in
        /// place. It holds a band delta or a 0/1 engineering-unit flag.
        /// </summary>
        protected class ValueHolder
        {
            public int Delta { get; set; }

            public ValueHolder(int delta)
            {
                Delta = delta;
            }
        }

        /// <summary>
        /// Turns autoscale on and scales each visible Y axis in turn, the dB axis without
        /// engineering units, then redraws once. AutoscaleEnabled stays true afterwards.
        /// </summary>
        public void AutoScaleYAxis()
        {
            if (DBAxis.IsAxisVisible)
            {
                AutoscaleEnabled = true;
                AutoScaleAxis(DBAxis);
            }

            if (VibrationAxis.IsAxisVisible)
            {
                AutoscaleEnabled = true;
                AutoScaleAxis(VibrationAxis, UseEngineeringUnit);
            }

            if (LogarithmicYAxis?.IsAxisVisible ?? false)
            {
                AutoscaleEnabled = true;
                AutoScaleAxis(LogarithmicYAxis, UseEngineeringUnit);
            }

            InvalidatePlot(true);
        }

        /// <summary>
        /// True for points left of the plot area, where the Y axes are drawn.
        /// </summary>
        public bool IsLeftSideOfPlot(ScreenPoint point)
        {
            lock (SyncRoot)
            {
                return PlotArea.Left > point.X;
            }
        }

        /// <summary>
        /// Returns the first visible dB or logarithmic axis hit within 5 pixels of the point, or
        /// null. VibrationAxis is a DBAxis, so it counts too.
        /// </summary>
        public Axis GetYAxis(ScreenPoint screenPoint, bool leftSide)
        {
            lock (SyncRoot)
            {
                var axes = Axes.Where(x => (x is DBAxis && x.IsAxisVisible) || (x is BKLogarithmicYAxis && x.IsAxisVisible));

                foreach (var axis in axes)
                {
                    if (axis.HitTest(new HitTestArguments(screenPoint, 5)) != null)
                        return axis;
                }
                return null;
            }
        }

        /// <summary>
        /// dB values bind to DBAxis. Engineering units bind to LogarithmicYAxis when YAxisScaling
        /// is Logarithmic, and to VibrationAxis otherwise.
        /// </summary>
        private string GetYAxisKey(bool useEngineeringUnit)
        {
            return useEngineeringUnit
                ? (YAxisScaling == AxisScalings.Logarithmic ? LogarithmicYAxis.Key : VibrationAxis.Key)
                : DBAxis.Key;
        }

        /// <summary>
        /// Restyles the plot for the chosen layout. The ISO, ASTM, DIN and BackgroundNoise branches
        /// read project.AppSetup without a null check, so a project is required there; Default
        /// doesn't read it.
        /// </summary>
        public virtual void FormatSpectrum(SpectrumFormats format, IProject project)
        {
            // This first invalidate rebuilds Series before the range helpers below read it.
            InvalidatePlot();
            _currentFormat = format;
            switch (format)
            {
                case SpectrumFormats.ISO:
                case SpectrumFormats.ASTM:
                case SpectrumFormats.DIN:
                    HideDBMinMax();
                    DBAxis.TicklineColor = OxyColors.Black;
                    DBAxis.MajorGridlineColor = OxyColors.Black;
                    DBAxis.AxislineColor = OxyColors.Black;
                    DBAxis.TextColor = OxyColors.Black;
                    DBAxis.MinorTicklineColor = OxyColors.Transparent;
                    ChangeFrequencyBorderColor(BKColors.BKColorGrey240);
                    DBAxis.Unit = null;

                    // A fixed axis uses 0–60 for ASTM, 20–80 for impact tests and 10–70 otherwise.
                    // A free axis fits a 60 dB window to the line data.
                    if (project.AppSetup.ReportSettingsYAxis == ReportSettingsYAxis.Fixed)
                    {
                        if (format == SpectrumFormats.ASTM)
                            DBAxis.SetScale(0, 60);
                        else
                        {
                            if (project.CurrentTestType == SuppTask.Impact)
                                DBAxis.SetScale(20, 80);
                            else
                                DBAxis.SetScale(10, 70);
                        }
                    }
                    else
                    {
                        ScaleYAxisTo60dBRange();
                    }

                    // Left margin of 25 here, against 50 in Default.
                    PlotMargins = new OxyThickness(25, double.NaN, double.NaN, double.NaN);

                    PlotAreaBorderColor = OxyColors.Black;
                    PlotAreaBorderThickness = new OxyThickness(1, 0, 1, 1);

                    BandsAxis.TicklineColor = OxyColors.Black;
                    BandsAxis.MajorGridlineColor = OxyColors.Black;
                    BandsAxis.AxislineColor = OxyColors.Black;
                    BandsAxis.TextColor = OxyColors.Black;

                    // Status circles are hidden in these layouts and come back with Default.
                    HideStatusCircles(true);
                    BandsAxis.LabelFormatter = null;

                    // ISO and ASTM get fixed labels, one slot per band with text on every third
                    // slot from the second, "63" through "4000"; DIN keeps its labels.
                    if (format != SpectrumFormats.DIN)
                    {
                        var labels = new[]
                        {
                            null, "63", null, null,
                            "125", null, null,
                            "250", null, null,
                            "500", null, null,
                            "1000", null, null,
                            "2000", null, null,
                            "4000", null,
                        };
                        AddBandsLabels(labels);
                    }

                    BandsAxis.MajorGridlineStyle = LineStyle.Solid;

                    // ISO adds two dashed vertical lines tagged ReferenceLine1 and ReferenceLine2,
                    // whose X differs for delta 1 partitions. Default removes them by tag prefix.
                    if (format == SpectrumFormats.ISO)
                    {
                        var ref1 = new LineAnnotation()
                        {
                            Tag = "ReferenceLine1",
                            YAxisKey = "dBAxis",
                            XAxisKey = "BandsAxis",
                            Color = OxyColors.Black,
                            StrokeThickness = 1,
                            Type = LineAnnotationType.Vertical,
                            LineStyle = LineStyle.Dash,
                            Layer = AnnotationLayer.AboveSeries,
                            X = project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1 ? 4.1 : 3.0,
                        };
                        Annotations.Add(ref1);
                        // EnsureAxes binds the annotation to the keyed axes now, before the next
                        // render.
                        ref1.EnsureAxes();
                        var ref2 = new LineAnnotation()
                        {
                            Tag = "ReferenceLine2",
                            YAxisKey = "dBAxis",
                            XAxisKey = "BandsAxis",
                            Color = OxyColors.Black,
                            StrokeThickness = 1,
                            Type = LineAnnotationType.Vertical,
                            LineStyle = LineStyle.Dash,
                            Layer = AnnotationLayer.AboveSeries,
                            X = project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1 ? 15.92 : 18,
                        };
                        Annotations.Add(ref2);
                        ref2.EnsureAxes();
                    }

                    // For delta 1 partitions the bands axis is fixed to the range -0.5 to 21.
                    if (project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1)
                        BandsAxis.SetScale(-0.5, 21);

                    // These report settings are stored for subclasses to read when drawing.
                    ShowShiftedreferenceCurveInReport = project.AppSetup.ReportSettingsShiftedReference;
                    ShowReferenceCurveInReport = project.AppSetup.ReportSettingsReference;
                    BlackAndWhiteGraphColorsInReport = project.AppSetup.ReportSettingsGraphColor == ReportSettingsGraphColor.Blackandwhite;
                    NoOfFractions = project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1 ? 1 : 3;
                    // The partition's setting wins; the app setting is used when the partition or
                    // its range is missing.
                    ExtendFrequencyRange = project?.CurrentPartition?.FrequencyRange?.ExtendFrequencyRange ?? project.AppSetup.ExtendFrequencyRange;


                    InvalidatePlot();
                    break;
                // BackgroundNoise keeps status circles and labels, and a free axis spans the whole
                // data range instead of 60 dB.
                case SpectrumFormats.BackgroundNoise:
                    DBAxis.MajorGridlineColor = OxyColors.Black;
                    DBAxis.AxislineColor = OxyColors.Black;
                    DBAxis.TicklineColor = OxyColors.Black;
                    DBAxis.TextColor = OxyColors.Black;
                    DBAxis.MinorTicklineColor = OxyColors.Transparent;
                    ChangeFrequencyBorderColor(BKColors.BKColorGrey240);
                    DBAxis.Unit = null;

                    if (project.AppSetup.ReportSettingsYAxis == ReportSettingsYAxis.Fixed)
                    {
                        DBAxis.SetScale(10, 70);
                    }
                    else
                    {
                        ScaleYAxisToWholedBRange();
                    }

                    PlotMargins = new OxyThickness(25, double.NaN, double.NaN, double.NaN);

                    PlotAreaBorderColor = OxyColors.Black;
                    PlotAreaBorderThickness = new OxyThickness(1, 0, 1, 1);

                    BandsAxis.TicklineColor = OxyColors.Black;
                    BandsAxis.MajorGridlineColor = OxyColors.Black;
                    BandsAxis.AxislineColor = OxyColors.Black;
                    BandsAxis.TextColor = OxyColors.Black;

                    BandsAxis.MajorGridlineStyle = LineStyle.Solid;
                    BlackAndWhiteGraphColorsInReport = project.AppSetup.ReportSettingsGraphColor == ReportSettingsGraphColor.Blackandwhite;

                    InvalidatePlot();
                    break;
                // Default restores screen colours, status circles, the label formatter and an
                // empty label list. It also removes the reference lines, resets the bands axis and
                // autoscales the dB axis.
                case SpectrumFormats.Default:
                    DBAxis.TicklineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    DBAxis.MajorGridlineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    DBAxis.AxislineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    DBAxis.TextColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen);
                    DBAxis.MinorTicklineColor = OxyColors.Automatic;

                    PlotMargins = new OxyThickness(50, double.NaN, double.NaN, double.NaN); // Need more space for labels that are not rotated.

                    PlotAreaBorderColor = ColorHelper.ToOxyColor(BKColors.PlotAxisLines);
                    PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);

                    BandsAxis.TicklineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    BandsAxis.MajorGridlineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    BandsAxis.AxislineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines);
                    BandsAxis.TextColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen);

                    HideStatusCircles(false);
                    if (BandsAxis.BkLabelFormatter != null)
                        BandsAxis.LabelFormatter = (d) => BandsAxis.BkLabelFormatter(d, false, true);
                    BandsAxis.Labels.Clear();
                    BandsAxis.MajorGridlineStyle = LineStyle.None;
                    var lines = Annotations
                        .Where(a => a.Tag?.ToString().StartsWith("ReferenceLine") == true).ToList();
                    foreach (var line in lines)
                        Annotations.Remove(line);

                    BandsAxis.Reset();
                    InvalidatePlot();
                    DBAxis.AutoScaleSpectrum();
                    break;
            }
        }

        /// <summary>
        /// Fits a 60 dB window on 10 dB steps to all non-NaN line-series values, or sets 10–70 when
        /// there are none.
        /// </summary>
        private void ScaleYAxisTo60dBRange()
        {
            var min = double.MaxValue;
            var max = double.MinValue;

            // Only those with at least one non-NaN, finite value
            foreach (var series in this.Series.OfType<LineSeries>().Where(s => s.Points.Any(p => !double.IsNaN(p.Y))))
            {
                min = Math.Min(min, series.Points.Where(p => !double.IsNaN(p.Y)).Min(p => p.Y));
                max = Math.Max(max, series.Points.Where(p => !double.IsNaN(p.Y)).Max(p => p.Y));
            }

            if (min != double.MaxValue && max != double.MinValue)
            {
                // Rounds min down and max up to a multiple of 10. Example: 23.4 and 57.8 give 20
                // and 60, and the loop then lowers min to 10 and raises max to 70. A negative min
                // of -5.5 truncates to 0 and then drops to -10.
                min = (int)min / 10 * 10 - (min < 0 ? 10 : 0);
                max = ((int)max + 10) / 10 * 10;

                // Expand to a 60dB range
                while (max - min < 60)
                {
                    // Growth alternates, lowering min first.
                    min -= 10;
                    if (max - min < 60)
                        max += 10;
                }

                // Shrink to a 60dB range
                while (max - min > 60)
                {
                    // Shrinking raises min first: 20–100 becomes 30–100, then 30–90.
                    min += 10;
                    if (max - min > 60)
                        max -= 10;
                }

                DBAxis.SetScale(min, max);
                return;
            }

            DBAxis.SetScale(10, 70);
        }

        /// <summary>
        /// Like the 60 dB helper, but spans from the lowest to the highest value over line series
        /// and BKColumnSeries together, rounded outward to 10 dB with no fixed width.
        /// </summary>
        private void ScaleYAxisToWholedBRange()
        {
            double min = double.MaxValue, max = double.MinValue;
            double columnMin = double.MaxValue, columnMax = double.MinValue;
            double finalMin = double.MaxValue, finalMax = double.MinValue;

            // Only those with at least one non-NaN, finite value
            foreach (var series in
                     Series.OfType<LineSeries>().Where(s => s.Points.Any(p => !double.IsNaN(p.Y))))
            {
                min = Math.Min(min, series.Points.Where(p => !double.IsNaN(p.Y)).Min(p => p.Y));
                max = Math.Max(max, series.Points.Where(p => !double.IsNaN(p.Y)).Max(p => p.Y));
            }

            // Only those with at least one non-NaN, finite value
            foreach (var series in Series.OfType<BKColumnSeries>().Where(s => s.Items.Any(p => !double.IsNaN(p.Value))))
            {
                // Column series whose items are all NaN are skipped by the filter above.
                columnMin = Math.Min(columnMin, series.Items.Where(p => !double.IsNaN(p.Value)).Min(p => p.Value));
                columnMax = Math.Max(columnMax, series.Items.Where(p => !double.IsNaN(p.Value)).Max(p => p.Value));
            }

            // Line extremes are combined with column extremes, and if only columns have data their
            // extremes are used alone. Example: lines from 12.3 to 65 and columns from 8 to 70
            // give 8 and 70, which are set as 0 to 80.
            if (min != double.MaxValue)
                finalMin = Math.Min(min, columnMin);

            if (max != double.MinValue)
                finalMax = Math.Max(max, columnMax);

            // found both -> no special cases
            if (min == double.MaxValue && columnMin != double.MaxValue)
                finalMin = columnMin;

            if (max == double.MinValue && columnMax != double.MinValue)
                finalMax = columnMax;

            // With no data anywhere the axis falls back to 10–70.
            if (finalMin != double.MaxValue && finalMax != double.MinValue)
            {
                finalMin = (int)finalMin / 10 * 10 - (finalMin < 0 ? 10 : 0);
                finalMax = ((int)finalMax + 10) / 10 * 10;

                DBAxis.SetScale(finalMin, finalMax);
                return;
            }

            DBAxis.SetScale(10, 70);
        }


        /// <summary>
        /// Same steps as AutoScaleAxis, fixed to DBAxis.
        /// </summary>
        public override void AutoScaleDBAxis()
        {
            if (!AutoscaleEnabled)
                return;
            lock (SyncRoot)
            {
                DBAxis.AutoScaleSpectrum();
                DBAxis.IsZoomEnabled = NativeInteraction;
                DBAxis.IsPanEnabled = NativeInteraction;

            }
            base.AutoScaleDBAxis();
        }

        /// <summary>
        /// Adds one striped background image per broadband slot, counted from the right edge of the
        /// plot area. For amount 3 the slots sit at 0.98, 0.94 and 0.90, each 0.037 wide and full
        /// height.
        /// </summary>
        private void AddBBPinsBackground(int amount)
        {
            for (int i = 0; i < amount; i++)
            {
                var bbPinsBackgroundAnnotation = new ImageAnnotation()
                {
                    ImageSource = _bbPinsbackground,
                    X = new PlotLength(1 - 0.04 * i - 0.02, PlotLengthUnit.RelativeToPlotArea),
                    Width = new PlotLength(0.037, PlotLengthUnit.RelativeToPlotArea),
                    Y = new PlotLength(0.5, PlotLengthUnit.RelativeToPlotArea),
                    Height = new PlotLength(1, PlotLengthUnit.RelativeToPlotArea),
                    XAxisKey = "bbAxis",
                    YAxisKey = "dBAxis",
                    Layer = AnnotationLayer.BelowAxes,
                };
                _bbPinsBackgroundAnnotations.Add(bbPinsBackgroundAnnotation);
                Annotations.Add(bbPinsBackgroundAnnotation);
            }
        }

        /// <summary>
        /// Builds a one-pixel-wide image whose rows alternate in pairs, green then white, and an
        /// odd last row takes the opposite colour of the row above. Example: height 5 gives green,
        /// green, white, white, green. An odd height needs at least 3 rows, since the last row
        /// reads the one above it.
        /// </summary>
        private void CreateBBPinsBackground(double height)
        {
            var oxyPixels = new OxyColor[1, (int)height]; // width x height

            bool mod2 = true;
            var even = (int)Math.Floor(height / 2) * 2;
            for (int y = 0; y < even; y += 2)
            {
                if (mod2)
                {
                    oxyPixels[0, y] = BKColors.BrandGreen.ToOxyColor();
                    oxyPixels[0, y + 1] = BKColors.BrandGreen.ToOxyColor();
                }
                else
                {
                    oxyPixels[0, y] = BKColors.White.ToOxyColor();
                    oxyPixels[0, y + 1] = BKColors.White.ToOxyColor();
                }
                mod2 = !mod2;
            }
            if ((int)height % 2 == 1)
                oxyPixels[0, (int)height - 1] = oxyPixels[0, (int)height - 2] == BKColors.BrandGreen.ToOxyColor() ? BKColors.White.ToOxyColor() : BKColors.BrandGreen.ToOxyColor();

            _bbPinsbackground = OxyImage.Create(oxyPixels, ImageFormat.Bmp);
        }

        /// <summary>
        /// Removes only the annotations this class added, then forgets them.
        /// </summary>
        private void RemoveBBPinsBackgroundAnnotations()
        {
            foreach (var bbPinsBackgroundAnnotation in _bbPinsBackgroundAnnotations)
                Annotations.Remove(bbPinsBackgroundAnnotation);
            _bbPinsBackgroundAnnotations.Clear();
        }

        /// <summary>
        /// Scales DBAxis from stored band values, not from drawn series. NaN values are skipped,
        /// and if no values are found or all are equal, nothing changes.
        /// </summary>
        public void AutoScaleSpectrum()
        {
            var minValue = double.MaxValue;
            var maxValue = double.MinValue;

            // Every stored series counts, of any type or identifier, including ones the rebuild
            // doesn't draw.
            foreach (var (_, serie) in SeriesValues.Where(x => x.Value.bandValues.Count > 0))
            {
                var values = serie.bandValues.Where(x => !double.IsNaN(x));
                if (values.Count() == 0)
                    continue;

                minValue = Math.Min(minValue, values.Min());
                maxValue = Math.Max(maxValue, values.Max());
            }

            if (minValue >= maxValue)
                return;

            // The lower end never rises above 0, and the top sits 30 above the maximum rounded
            // down to 10. Example: values from 12 to 87.6 give 0 to (8 + 3)·10 = 110.
            minValue = Math.Min(0, minValue);
            var scaledMaxValue = Math.DivRem((int)maxValue, 10, out int _);
            maxValue = (scaledMaxValue + 3) * 10;

            SetDBRange(minValue, maxValue);
            // Grid spacing is chosen from the span, 110 in the example above.
            DBAxis.MajorStep = OxyPlotExtensions.GetGridlineSpacing(maxValue - minValue);
        }

        /// <summary>
        /// Layouts for FormatSpectrum. Only ISO, ASTM, DIN, BackgroundNoise and Default have
        /// branches there; any other value only invalidates the plot and is stored.
        /// </summary>
        public enum SpectrumFormats
        {
            Default,
            ISO,
            ASTM,
            DIN,
            BackgroundNoise,
            // Layouts the report and export code of the WPF part selects and draws itself (its
            // spectrum plot models read _currentFormat); the layouts above leave them untouched.
            percentage,
            standard,
            bands,
            Rasti,
            Image,
            BW,
            PNG_NO_LEGEND,
            PNG717_NO_LEGEND,
            PNG_Facade_NO_Legend,
        }
    }
}
