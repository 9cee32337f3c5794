/*
 * Keeps spectrum data per (identifier, series type) in SeriesValues and rebuilds the OxyPlot
 * series from it on every InvalidatePlot and EndUpdates, so callers register a series with
 * AddSeries and then fill it with AddSpectrumValues instead of touching Series directly. Band
 * values are drawn as columns or rectangle markers on BandsAxis. Broadband values are grouped by
 * weighting string and drawn as pins on BbAxis, which sits to the right of the bands on the same
 * bottom edge. Marker colors are numeric values mapped through one of two LinearColorAxis
 * palettes, and depend on SelectedIndex, Category and on comparing scatter values with the column
 * series. FormatSpectrum switches between the interactive look and report layouts, rescaling the
 * dB axis and adding band labels, reference lines and status circles as needed.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using Math = System.Math;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    /// <summary>
    /// Plot model for band spectra with broadband pins. All series shown on screen are rebuilt from
    /// SeriesValues under SyncRoot each time the plot is invalidated.
    /// </summary>
    public class BKSpectrumPlotModel : BKPlotModel
    {
        #region Constants

        /// <summary>
        /// Prefix for status circle annotation tags; the series identifier is appended so circles
        /// can be removed per series or, by prefix, all at once.
        /// </summary>
        protected const string StatusCircleTag = "StatusCircleTag";

        #endregion Constants

        #region Fields

        #region Public Fields

        /// <summary>
        ///     Axis for column series.
        /// </summary>
        public BkCategoryAxis BandsAxis;

        /// <summary>
        ///     Currently added series, one element per ID
        /// </summary>
        protected readonly Dictionary<(string identifier, Type type), (List<double> columnSeries, List<(double value, string weighting)> scatterSeries)> SeriesValues;

        /// <summary>
        ///     Axis for scatter series.
        /// </summary>
        protected readonly CategoryAxis BbAxis;

        /// <summary>
        ///     Maximum broadband pins to show at same time.
        /// </summary>
        protected int MaxBroadbandPins = 3;

        #endregion Public Fields

        #region Private Fields

        /// <summary>
        /// Fill color for band and pin columns when no marker color has been registered for
        /// BKColumnSeries.
        /// </summary>
        private readonly Color _spectrumColor = Color.FromArgb(0, 55, 90);
        private readonly Color _customSpectrumColor = Color.FromArgb(0, 55, 90);
        /// <summary>
        /// Highlight color for the selected band or pin; _alternateSelectionColor is used where a
        /// registered marker color equals it, so the highlight stays visible.
        /// </summary>
        private readonly Color _selectionColor = Color.FromArgb(213, 121, 31);
        private readonly Color _alternateSelectionColor = Color.FromArgb(221, 167, 99);
        private readonly Color _scatterSpectrumColor = BKColors.PrimaryGreen;
        private readonly Color _instSpectrumColor = BKColors.PrimaryGrey;
        /// <summary>
        /// Stroke color for newly built column series; changed through ChangeFrequencyBorderColor,
        /// which rebuilds the series so it takes effect.
        /// </summary>
        private Color _columnBorderColor = Color.White;

        /// <summary>
        /// Color axes for scatter markers: _instColorAxis serves scatter entries whose identifier
        /// contains "CPBInst" and _colorAxis serves all others.
        /// </summary>
        private readonly LinearColorAxis _colorAxis;
        private readonly LinearColorAxis _instColorAxis;
        /// <summary>
        /// Background stripe annotations currently on the plot, kept so
        /// RemoveBBPinsBackgroundAnnotations can take out exactly these.
        /// </summary>
        private readonly List<ImageAnnotation> _bbPinsBackgroundAnnotations = new List<ImageAnnotation>();
        /// <summary>
        /// Striped bitmap built by CreateBBPinsBackground and shared by every pin background
        /// annotation; it must exist before AddBBPinsBackground is called.
        /// </summary>
        private OxyImage _bbPinsbackground;
        /// <summary>
        /// Marker colors keyed by series type rather than identifier, so one color applies to every
        /// series of that type; AddSpectrumValues replaces or removes the entry on each call.
        /// </summary>
        private readonly Dictionary<Type, Color> _markerColors = new Dictionary<Type, Color>();

        #endregion Private Fields
        /// <summary>
        /// Set during RecalculateSeriesDisplay from the third-octave check; exposed for callers.
        /// </summary>
        public bool NeedCheckFOrScatterSeries { get; set; }
        /// <summary>
        /// When true, rectangle markers are 1 px tall instead of 3 and colors use the custom
        /// spectrum color or the neighbour highlighting in GetBandColor; several methods set it to
        /// false briefly and then restore it.
        /// </summary>
        private bool _needsColorModificaton;
        /// <summary>
        /// Plot area width at the previous update, used to detect crossing the 165 px stroke
        /// threshold.
        /// </summary>
        private double _prevPlotWidth;
        /// <summary>
        /// Report options copied from the project setup in FormatSpectrum.
        /// </summary>
        protected bool ShowShiftedreferenceCurveInReport;
        protected bool ShowReferenceCurveInReport;
        protected bool BlackAndWhiteGraphColorsInReport;
        protected bool ExtendFrequencyRange;
        /// <summary>
        /// 1 when the partition's BandwidthDelta is 1, otherwise 3; RecalculateSeriesDisplay treats
        /// 3 as third-octave columns.
        /// </summary>
        protected int NoOfFractions;
        protected SpectrumFormats _currentFormat = SpectrumFormats.Default;

        #endregion Fields
        /// <summary>
        /// Index used with SelectedIndex to pick highlighted items; -1 means no category, and in
        /// that case band highlighting in GetBandColor and GetSelectedColorIndex applies.
        /// </summary>
        public int Category { get; set; } = -1;
        /// <summary>
        /// Index of the highlighted band or pin; -1 matches no index, so nothing is highlighted.
        /// </summary>
        public int SelectedIndex { get; set; } = -1;

        /// <summary>
        /// Gets or sets max count of bands that exists on all added series
        /// </summary>
        public int MaxBandCount { get; set; } = 0;
        /// <summary>
        /// Read by the constructor and the scaling methods to set dB axis zoom and pan; it is still
        /// false when the constructor body runs, so the dB axis starts with zoom disabled.
        /// </summary>
        public bool NativeInteraction { get; set; } = false;

        #region Constructor

        /// <summary>
        /// Builds the dB axis, the two bottom axes placed side by side (bands from 0 to 0.8 of the
        /// width, pins from 0.85 to 1) and two color axes, then subscribes to Updating so stroke
        /// width and marker size follow the plot size.
        /// </summary>
        public BKSpectrumPlotModel()
        {
            // Created empty; the plot stays empty until AddSeries registers entries.
            SeriesValues = new Dictionary<(string identifier, Type type), (List<double> columnSeries, List<(double value, string weighting)> scatterSeries)>();

            // Plot area
            PlotAreaBorderColor = ColorHelper.ToOxyColor(Color.Transparent);
            // OxyThickness is left, top, right, bottom, so only the left and bottom borders are
            // drawn.
            PlotAreaBorderThickness = new OxyThickness(1, 0, 0, 1);

            // The absolute minimum equals the BaseValue given to every column series, so columns
            // rise from the lowest reachable dB value.
            DBAxis = new DBAxis
            {
                Position = AxisPosition.Left,
                AbsoluteMinimum = (double)GeneralHelper.TodB100Float(-32768),
                AbsoluteMaximum = 180,
                Minimum = -20,
                Maximum = 120,
                MajorStep = 20,
                IsPanEnabled = false,
                IsZoomEnabled = NativeInteraction,
                Key = "dBAxis",
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                AxislineStyle = LineStyle.Solid,
                AxislineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                TextColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen),
                TitlePosition = 1,
                TicklineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                MajorGridlineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
            };

            // Shares the bottom edge with BbAxis; RecalculateSeriesDisplay moves EndPosition to
            // make room for pins.
            BandsAxis = new BkCategoryAxis
            {
                Position = AxisPosition.Bottom,
                StartPosition = 0,
                EndPosition = 0.8,
                GapWidth = 0,
                MinorTickSize = 0,
                Key = "BandsAxis",
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsTickCentered = true,
                TicklineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                MajorGridlineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                AxislineStyle = LineStyle.Solid,
                AxislineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                TextColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen)
            };

            // Category axis for broadband pins; its labels are the distinct weighting strings
            // collected during rebuilding.
            BbAxis = new CategoryAxis
            {
                Position = AxisPosition.Bottom,
                StartPosition = 0.85,
                EndPosition = 1,
                GapWidth = 0,
                MinorTickSize = 0,
                Key = "bbAxis",
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsTickCentered = true,
                TicklineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                MajorGridlineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                AxislineStyle = LineStyle.Solid,
                AxislineColor = ColorHelper.ToOxyColor(BKColors.PlotGridLines),
                TextColor = ColorHelper.ToOxyColor(BKColors.BrandMediumGreen)
            };

            // Palette colors in order: scatter color twice, selection, alternate selection;
            // TryAddScatterSeries may append a fifth marker color.
            _colorAxis = new LinearColorAxis
            {
                Palette = new OxyPalette(
                    ColorHelper.ToOxyColor(_scatterSpectrumColor),
                    ColorHelper.ToOxyColor(_scatterSpectrumColor),
                    ColorHelper.ToOxyColor(_selectionColor),
                    ColorHelper.ToOxyColor(_alternateSelectionColor)),
                Minimum = 0,
                Maximum = 3,
                Key = "colorAxis",
                IsZoomEnabled = true,
            };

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

            // Axes must be in the model before series refer to them by key.
            Axes.Add(DBAxis);
            Axes.Add(BandsAxis);
            Axes.Add(BbAxis);
            Axes.Add(_colorAxis);
            Axes.Add(_instColorAxis);
            // Updating fires before each render, which lets the handler react to the current plot
            // area width.
            Updating += BKSpectrumPlotModel_Updated;
        }

        #endregion Constructor
        /// <summary>
        /// Virtual so derived models can extend it; InvalidatePlot rebuilds every column series, so
        /// the new border color applies right away.
        /// </summary>
        public virtual void ChangeFrequencyBorderColor(Color color)
        {
            _columnBorderColor = color;
            InvalidatePlot();
        }

        #region Event Handlers

        /// <summary>
        /// Changes column stroke thickness only when the width crosses 165 px in either direction,
        /// then recreates every scatter marker because its width follows BandsAxis.Scale.
        /// </summary>
        private void BKSpectrumPlotModel_Updated(object sender, EventArgs e)
        {
            if (PlotArea.Width < 165 && _prevPlotWidth >= 165
                || PlotArea.Width > 165 && _prevPlotWidth <= 165)
                UpdateColumnSeriesStrokeThickness();

            _prevPlotWidth = PlotArea.Width;
            UpdateScatterSeriesMarkerSize();
        }

        /// <summary>
        /// Rebuilds each scatter marker outline from the current band scale. Pin markers on bbAxis
        /// are made with _needsColorModificaton off, so they keep the 3 px height, and the flag is
        /// restored afterwards.
        /// </summary>
        private void UpdateScatterSeriesMarkerSize()
        {
            // Don't you dare change the marker size to a specific value that will never change
            // The amount of broadband pins may change, and that changes the width of the axis.
            var bks = Series.OfType<BKScatterSeries>();
            foreach (var s in bks)
            {
                var oldModified = _needsColorModificaton; // We do the background colors here, don't run them over
                if (s.XAxisKey == "bbAxis")
                    _needsColorModificaton = false;
                s.MarkerOutline = CreateRectangleMarker();
                _needsColorModificaton = oldModified;
            }
        }

        #endregion Event Handlers

        #region Public Methods

        /// <summary>
        /// Switches axis colors, scaling, margins, labels and annotations for the chosen format.
        /// The first InvalidatePlot rebuilds series before the format changes, and the last one
        /// repaints with the new settings.
        /// </summary>
        public virtual void FormatSpectrum(SpectrumFormats format, IProject project)
        {
            InvalidatePlot();
            _currentFormat = format;
            switch (format)
            {
                // ISO, ASTM and DIN share the report layout: black axes, status circles hidden,
                // grey column borders and a fixed or 60 dB wide scale.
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

                    // Fixed scale: ASTM uses 0 to 60 dB, and the other formats use 20 to 80 for
                    // impact tests and 10 to 70 otherwise.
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

                    // A NaN margin lets OxyPlot size that side automatically; only the left margin
                    // is fixed.
                    PlotMargins = new OxyThickness(25, double.NaN, double.NaN, double.NaN);

                    PlotAreaBorderColor = OxyColors.Black;
                    PlotAreaBorderThickness = new OxyThickness(1, 0, 1, 1);

                    BandsAxis.TicklineColor = OxyColors.Black;
                    BandsAxis.MajorGridlineColor = OxyColors.Black;
                    BandsAxis.AxislineColor = OxyColors.Black;
                    BandsAxis.TextColor = OxyColors.Black;

                    // Moves status circles into _hiddenSmileys so they do not appear in report
                    // graphs; the Default format puts them back.
                    HideStatusCircles(true);
                    BandsAxis.LabelFormatter = null;

                    // DIN keeps whatever labels are already present; the other two formats get a
                    // 21-entry array labelled only at indices 1, 4, 7, 10, 13, 16 and 19.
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

                    // The ISO layout adds two dashed vertical lines on BandsAxis, whose X
                    // positions depend on whether BandwidthDelta is 1; the Default format removes
                    // them by their "ReferenceLine" tag prefix.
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

                    // With BandwidthDelta 1 the band axis is fixed from -0.5 to 21.
                    if (project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1)
                        BandsAxis.SetScale(-0.5, 21);

                    ShowShiftedreferenceCurveInReport = project.AppSetup.ReportSettingsShiftedReference;
                    ShowReferenceCurveInReport = project.AppSetup.ReportSettingsReference;
                    BlackAndWhiteGraphColorsInReport = project.AppSetup.ReportSettingsGraphColor == ReportSettingsGraphColor.Blackandwhite;
                    NoOfFractions = project?.CurrentPartition?.FrequencyRange.BandwidthDelta == 1 ? 1 : 3;
                    // The partition's setting wins; the application setup is used only when the
                    // partition or its frequency range is missing.
                    ExtendFrequencyRange = project?.CurrentPartition?.FrequencyRange?.ExtendFrequencyRange ?? project.AppSetup.ExtendFrequencyRange;


                    InvalidatePlot();
                    break;
                // Background noise reports use the same black styling, but auto-scaling covers the
                // full data range instead of a 60 dB window, and no labels or reference lines are
                // added.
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
                // Restores the interactive look: theme colors, wider left margin, status circles,
                // the bands label formatter and automatic dB scaling.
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
                    // The wrapper calls BkLabelFormatter with fixed flags false and true; the
                    // report formats set LabelFormatter to null, so this restores it.
                    if (BandsAxis.BkLabelFormatter != null)
                        BandsAxis.LabelFormatter = (d) => BandsAxis.BkLabelFormatter(d, false, true);
                    BandsAxis.Labels.Clear();
                    BandsAxis.MajorGridlineStyle = LineStyle.None;
                    // Collected into a list first because annotations cannot be removed while the
                    // collection is being enumerated.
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
        /// Fits the dB axis to a window exactly 60 dB wide on 10 dB steps around all line series
        /// points; with no finite values it falls back to 10 to 70.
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
                // Rounds down to a multiple of 10 (one step lower for negatives, because int
                // truncates toward zero) and rounds max up to the next multiple; for example min
                // 23.4 and max 47.2 give 20 and 50, and min -3.5 gives -10.
                min = (int)min / 10 * 10 - (min < 0 ? 10 : 0);
                max = ((int)max + 10) / 10 * 10;

                // Expand to a 60dB range
                while (max - min < 60)
                {
                    min -= 10;
                    if (max - min < 60)
                        max += 10;
                }

                // Shrink to a 60dB range
                while (max - min > 60)
                {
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
        /// Like ScaleYAxisTo60dBRange but also includes column series values, and keeps the full
        /// rounded range with no 60 dB limit; with no data at all it uses 10 to 70.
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

            // When line data exists, the column extremes are merged in; a column sentinel of
            // MaxValue or MinValue cannot win the comparison.
            if (min != double.MaxValue)
                finalMin = Math.Min(min, columnMin);

            if (max != double.MinValue)
                finalMax = Math.Max(max, columnMax);

            // found both -> no special cases
            if (min == double.MaxValue && columnMin != double.MaxValue)
                finalMin = columnMin;

            if (max == double.MinValue && columnMax != double.MinValue)
                finalMax = columnMax;

            // The same rounding as the 60 dB method: 12.3..68.9 becomes 10..70.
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
        /// Columns lose their outline below 165 px plot width, so narrow bars are not covered by
        /// their borders.
        /// </summary>
        private void UpdateColumnSeriesStrokeThickness()
        {
            var cs = Series.OfType<BKColumnSeries>();
            foreach (var s in cs)
                s.StrokeThickness = PlotArea.Width < 165 ? 0 : 1;
        }

        /// <summary>
        ///     Serializes the data in ram, turns it into OxyPlot series to be drawn
        /// </summary>
        protected virtual void RecalculateSeriesDisplay()
        {
            // Holds SyncRoot so data changes from the add and remove methods cannot interleave
            // with rebuilding.
            lock (this.SyncRoot)
            {
                // Every OxyPlot series is discarded and recreated, so changes made directly to
                // series objects last only until the next invalidation.
                this.Series.Clear();

                // No series exist.
                if (this.SeriesValues.Count == 0)
                    return;

                var needCheckFOrScatterSeries = false;
                bool isColumnThirdOctave = false;
                List<string> indexOfWeightings = new List<string>();

                // Only the first column entry and the first scatter entry take part in band-count
                // and third-octave checks; FirstOrDefault gives a default pair with null lists
                // when none exists.
                var currentColumnSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKColumnSeries));
                if (currentColumnSeries.Value.columnSeries != null && currentColumnSeries.Value.columnSeries.Count > 0)
                    isColumnThirdOctave = NoOfFractions == 3;

                var currentScatterSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKScatterSeries));
                // The third-octave state is worked out here before any series is built, because
                // marker height and colors read _needsColorModificaton during construction.
                _needsColorModificaton = needCheckFOrScatterSeries && isColumnThirdOctave;
                NeedCheckFOrScatterSeries = needCheckFOrScatterSeries && !isColumnThirdOctave;

                // Column pins are added first, so their weightings take the lowest category
                // indices, and scatter pins with the same weighting reuse those slots.
                TryAddColumnSeries(currentColumnSeries.Value.columnSeries, currentColumnSeries.Value.scatterSeries, indexOfWeightings);

                foreach (var scatterSerie in SeriesValues.Where(s => s.Key.type == typeof(BKScatterSeries)))
                    TryAddScatterSeries(scatterSerie, isColumnThirdOctave, needCheckFOrScatterSeries, currentColumnSeries, indexOfWeightings);

                // The band count comes from the band list of the first scatter entry and the first
                // column entry, with 33 when both are empty.
                MaxBandCount = GetBandCount(currentScatterSeries.Value.columnSeries, currentColumnSeries.Value.columnSeries);
                // The band axis end and the pin axis start follow the band count and the number
                // of pins.
                BbAxis.StartPosition = CalculateBbsAxisStart(MaxBandCount, indexOfWeightings.Count);
                // With 21 bands and three weightings, the bands end at 1 - 2.85/24 - 0.05 =
                // 0.83125 and the pins start at 1 - 3 * 0.0396 = 0.88125; with no weightings the
                // bands take the full width.
                BandsAxis.EndPosition = indexOfWeightings.Count > 0 ? CalculateBandAxisEnd(MaxBandCount) : 1;
                BbAxis.Labels.Clear();
                BbAxis.Labels.AddRange(indexOfWeightings);
            }
        }

        /// <summary>
        /// Builds two markers per scatter entry: per-band rectangles on BandsAxis (from AddBBSerie)
        /// and per-weighting pins on bbAxis, both colored through the chosen color axis.
        /// </summary>
        protected void TryAddScatterSeries(KeyValuePair<(string identifier, Type type), (List<double> columnSeries, List<(double value, string weighting)> scatterSeries)> scatterSerie, bool isColumnThirdOctave, bool isCombinedOctave, KeyValuePair<(string identifier, Type type), (List<double> columnSeries, List<(double value, string weighting)> scatterSeries)> columnSerie, List<string> indexOfWeighting)
        {
            if (!(scatterSerie.Value.columnSeries is null))
            {
                // Trims the palette back to four colors, then appends the registered scatter
                // marker color, so repeated rebuilds do not keep growing the palette.
                var colorAxis = (scatterSerie.Key.identifier.Contains("CPBInst")) ? _instColorAxis : _colorAxis;
                if (colorAxis.Palette.Colors.Count > 4)
                    colorAxis.Palette.Colors.RemoveAt(4);

                if (_markerColors.TryGetValue(typeof(BKScatterSeries), out Color markerColor))
                    colorAxis.Palette.Colors.Add(markerColor.ToOxyColor());

                var bbserie = this.AddBBSerie(scatterSerie.Value.columnSeries, columnSerie.Value.columnSeries, colorAxis.Key);

                // The pin marker is created with _needsColorModificaton off, so it has the full 3
                // px height; the flag is restored for the band colors that follow.
                var scatterModified = _needsColorModificaton;
                _needsColorModificaton = false;
                var scatterSeriesColor = new BKScatterSeries()
                {
                    XAxisKey = "bbAxis",
                    MarkerType = MarkerType.Custom,
                    MarkerOutline = CreateRectangleMarker(),
                    MarkerSize = 1,
                    ColorAxisKey = colorAxis.Key,
                };
                _needsColorModificaton = scatterModified;
                // Each broadband value goes to the category slot of its weighting; unseen
                // weightings are appended, so the order of first appearance across column and
                // scatter pins sets the label order.
                for (int i = 0; i < scatterSerie.Value.scatterSeries.Count; i++)
                {
                    var (value, weighting) = scatterSerie.Value.scatterSeries[i];

                    // Get index of weighting
                    if (indexOfWeighting.All(w => w != weighting))
                        indexOfWeighting.Add(weighting);
                    var indexOfW = indexOfWeighting.FindIndex(w => w == weighting);

                    var scatterPoint = new ScatterPoint(indexOfW, value, double.NaN,
                        GetColorValue(value, weighting, columnSerie.Value.scatterSeries, i));
                    scatterSeriesColor.Points.Add(scatterPoint);
                }

                // Band markers are enlarged three times only when both flags hold; otherwise the
                // size is reset to 1.
                if (bbserie.Points.Count > 0)
                {
                    if (isColumnThirdOctave && isCombinedOctave)
                        bbserie.MarkerSize *= 3;
                    else
                        bbserie.MarkerSize = 1;
                }

                Series.Add(scatterSeriesColor);
                Series.Add(bbserie);
                scatterSeriesColor.SetAxes();
                bbserie.SetAxes();
            }
        }

        /// <summary>
        /// Returns the longer of the two band lists, or 33 when both are null or empty, so the
        /// layout maths never divides by the pin count alone.
        /// </summary>
        protected int GetBandCount(List<double> scatterBands, List<double> columnBands)
        {
            var scatterLength = scatterBands?.Count ?? 0;
            var bandsLength = columnBands?.Count ?? 0;

            if (Math.Max(bandsLength, scatterLength) == 0)
                return 33;

            return Math.Max(bandsLength, scatterLength);
        }

        /// <summary>
        /// Each pin slot is 0.95/(bands + MaxBroadbandPins) of the axis width, and the pin axis
        /// starts far enough left to fit the active ones; with 33 bands and 1 active pin, 1 -
        /// 0.95/36 ≈ 0.9736.
        /// </summary>
        private double CalculateBbsAxisStart(int bandsAmoununt, int activeAmount)
        {
            var size = 0.95 * MaxBroadbandPins / (bandsAmoununt + MaxBroadbandPins) / MaxBroadbandPins;
            return 1 - (activeAmount * size);
        }

        /// <summary>
        /// Leaves room for MaxBroadbandPins slots plus a 0.05 gap, whatever number of pins is
        /// active; for 33 bands, 1 - 2.85/36 - 0.05 ≈ 0.8708.
        /// </summary>
        private double CalculateBandAxisEnd(int bandsAmoununt)
        {
            return 1 - 0.95 * MaxBroadbandPins / (bandsAmoununt + MaxBroadbandPins) - 0.05;
        }

        /// <summary>
        /// Adds the band columns, then one pin column per broadband value on bbAxis. When bbValues
        /// is null the band series is still added but no pin series is.
        /// </summary>
        protected void TryAddColumnSeries(IReadOnlyList<double> bandValues, IReadOnlyList<(double value, string weighting)> bbValues, List<string> indexOfWeighting, bool isCombinedOctave = false)
        {
            AddBandSerie(bandValues, isCombinedOctave);

            var columnSerie = new BKColumnSeries
            {
                FillColor = _spectrumColor.ToOxyColor(),
                XAxisKey = "bbAxis",
                StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                StrokeColor = _columnBorderColor.ToOxyColor(),
                BaseValue = (double)GeneralHelper.TodB100Float(-32768),
                IsCombinedOctave = false
            };

            // A registered BKColumnSeries marker color overrides the fill of the whole pin series.
            if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var markerColor))
                columnSerie.FillColor = markerColor.ToOxyColor();

            if (bbValues == null)
                return;
            for (int i = 0; i < bbValues.Count; i++)
            {
                var (bbValue, weighting) = bbValues[i];

                // Per-item color: spectrum color, replaced by a registered marker color, and
                // finally by the selection color when a category is set and this pin index equals
                // SelectedIndex.
                OxyColor color = _needsColorModificaton ? _customSpectrumColor.ToOxyColor() : _spectrumColor.ToOxyColor();
                if (!markerColor.IsEmpty)
                    color = markerColor.ToOxyColor();
                else if (markerColor == _selectionColor)
                    color = _alternateSelectionColor.ToOxyColor();

                color = Category >= 0 && i == SelectedIndex ? _selectionColor.ToOxyColor() : color;

                // Get index of weighting
                if (indexOfWeighting.All(w => w != weighting))
                    indexOfWeighting.Add(weighting);

                columnSerie.Items.Add(new ColumnItem
                {
                    Value = bbValue,
                    CategoryIndex = indexOfWeighting.FindIndex(w => w == weighting),
                    Color = color
                });
            }
            Series.Add(columnSerie);
        }

        /// <summary>
        /// Builds the band column series on BandsAxis; a null list adds nothing, and an empty list
        /// adds a series with no items.
        /// </summary>
        private void AddBandSerie(IReadOnlyList<double> bandValues, bool isCombinedOctave)
        {
            if (!(bandValues is null))
            {
                // Add band spectrum series
                var columnSerie = new BKColumnSeries()
                {
                    FillColor = _spectrumColor.ToOxyColor(),
                    XAxisKey = "BandsAxis",
                    StrokeThickness = PlotArea.Width < 165 ? 0 : 1,
                    StrokeColor = _columnBorderColor.ToOxyColor(),
                    BaseValue = (double)GeneralHelper.TodB100Float(-32768),
                    IsCombinedOctave = isCombinedOctave
                };

                if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var markerColor))
                    columnSerie.FillColor = markerColor.ToOxyColor();

                for (int i = 0; i < bandValues.Count; i++)
                {
                    // float.MinValue marks a missing band and is drawn as -1 dB instead of
                    // dropping the bar to the axis floor.
                    columnSerie.Items.Add(new ColumnItem
                    {
                        Value = bandValues[i] == float.MinValue ? -1 : bandValues[i],
                        Color = GetBandColor(i, isCombinedOctave)
                    });
                }

                Series.Add(columnSerie);
            }
        }

        /// <summary>
        /// Places one rectangle marker per band at X equal to the band index, with a color value
        /// from GetBandColor comparing against the column bands.
        /// </summary>
        private BKScatterSeries AddBBSerie(IReadOnlyList<double> bbBandValues, IReadOnlyList<double> bandsValues, string colorAxisKey)
        {
            //Add bb spectrum series
            var scatterSerie = new BKScatterSeries
            {
                XAxisKey = "BandsAxis",
                MarkerType = MarkerType.Custom,
                MarkerOutline = CreateRectangleMarker(),
                MarkerSize = 1,
                ColorAxisKey = colorAxisKey

            };

            for (int i = 0; i < bbBandValues.Count; i++)
            {
                double bbBandValue = bbBandValues[i];
                var scatterPoint = new ScatterPoint(i, bbBandValue, double.NaN, GetBandColor(i, bbBandValues, bandsValues));
                scatterSerie.Points.Add(scatterPoint);
            }

            return scatterSerie;
        }

        /// <summary>
        /// Without the modification flag, the color comes from comparing the two series. With it,
        /// the selected band and its neighbours on either side get value 2 when no category is
        /// selected; the first and last index have no outer neighbour to test.
        /// </summary>
        private int GetBandColor(int index, IReadOnlyList<double> bbBandValues, IReadOnlyList<double> bandsValues)
        {
            if (!_needsColorModificaton) //if there are no 1/3 octave bands, set normal selection color
                return GetColorValue(bbBandValues, index, bandsValues);

            // in case there are no indexes selected
            int selected = GetSelectedColorIndex(index);

            // if index -1 is selected -> make bright if no category is selected
            if (index > 0)
                selected = Category < 0 && index == SelectedIndex - 1 ? 2 : selected;
            // if index +1 is selected -> make bright if no category is selected
            if (index < bbBandValues.Count - 1)
                selected = Category < 0 && index == SelectedIndex + 1 ? 2 : selected;

            return selected;
        }

        /// <summary>
        /// Color for band column i. A marker color equal to the selection color is swapped for the
        /// alternate one, so the highlighted band stays distinct; combined octave bands also
        /// highlight the two neighbours of SelectedIndex.
        /// </summary>
        private OxyColor GetBandColor(int index, bool isCombinedOctave)
        {
            OxyColor color = _needsColorModificaton ? _customSpectrumColor.ToOxyColor() : _spectrumColor.ToOxyColor();
            if (_markerColors.TryGetValue(typeof(BKColumnSeries), out var markerColor))
                color = markerColor.ToArgb() == _selectionColor.ToArgb() ? _alternateSelectionColor.ToOxyColor() : markerColor.ToOxyColor();

            var resColor = Category < 0 && index == SelectedIndex ? _selectionColor.ToOxyColor() : color;
            if (isCombinedOctave)
            {
                // if index -1 is selected -> make bright if no category is selected
                resColor = Category < 0 && index == SelectedIndex - 1 ? _selectionColor.ToOxyColor() : resColor;
                // if index +1 is selected -> make bright if no category is selected
                resColor = Category < 0 && index == SelectedIndex + 1 ? _selectionColor.ToOxyColor() : resColor;
            }

            return resColor;
        }

        /// <summary>
        ///     outer part color is always default
        ///     inner part changes color depending on which is highlighted,
        /// </summary>
        private int GetColorValue(IReadOnlyList<double> series, int index, IReadOnlyList<double> compareSeries)
        {
            if (_markerColors.ContainsKey(typeof(BKScatterSeries)))
                return GetSelectedColorIndex(index, defaultColor: 4);
            if (compareSeries == null || compareSeries.Count == 0)
                return GetSelectedColorIndex(index);
            if (series == null || series.Count == 0)
                return 1;
            if (index >= compareSeries.Count)
                return GetSelectedColorIndex(index);

            // Color the outer part by the value in the first third band if the first value in this subseries are NaN
            if (double.IsNaN(series[index]))
            {
                // Guards the fallback index against lists shorter than the middle band of the
                // group.
                if (series.Count <= (index / 3 * 3) + 1)
                    return GetSelectedColorIndex(index);
                return series[(index / 3 * 3) + 1] < compareSeries[index] ? 0 : GetSelectedColorIndex(index);
            }

            // Color the inner part by the value in the first third band if the third value in this subseries are NaN
            if (double.IsNaN(compareSeries[index]))
            {
                if (compareSeries.Count <= (index / 3 * 3) + 1)
                    return GetSelectedColorIndex(index);
                return series[index] < compareSeries[(index / 3 * 3) + 1] ? GetSelectedColorIndex(index, 3, 0) : GetSelectedColorIndex(index);
            }

            return series[index] < compareSeries[index] ? GetSelectedColorIndex(index, 3, 0) : GetSelectedColorIndex(index);
        }

        /// <summary>
        /// Pin color value: uses the column pin with the same weighting as reference. Below it
        /// gives 0, or 3 when index equals Category, or 1 under the modification flag; otherwise 2
        /// when index equals Category, else 1.
        /// </summary>
        private int GetColorValue(double value, string weighting, IReadOnlyCollection<(double value, string weighting)> compareSeries, int index)
        {
            // With a registered scatter marker color the comparison is skipped and only selection
            // matters.
            if (_markerColors.ContainsKey(typeof(BKScatterSeries)))
                return index == SelectedIndex ? 2 : 4;
            if (compareSeries == null || compareSeries.Count == 0)
                return index == SelectedIndex ? 2 : 1;
            if (compareSeries.All(s => weighting != s.weighting))
                return index == SelectedIndex ? 2 : 1;

            var value2 = compareSeries.FirstOrDefault(s => s.weighting == weighting).value;
            if (value < value2)
                return this._needsColorModificaton ? 1 : index == Category ? 3 : 0;

            return index == Category ? 2 : 1;
        }

        /// <summary>
        /// Highlighting here needs no category to be selected, Category &lt; 0, and the index to
        /// equal SelectedIndex.
        /// </summary>
        private int GetSelectedColorIndex(int index, int selectedColor = 2, int defaultColor = 1)
            => index == SelectedIndex && Category < 0 ? selectedColor : defaultColor;

        /// <summary>
        /// Custom marker outline centred on the point: 95% of one band's pixel width and 3 px deep
        /// (1 px under the modification flag), extending downward in screen coordinates and scaled
        /// by MarkerSize.
        /// </summary>
        private ScreenPoint[] CreateRectangleMarker()
        {
            var scale = BandsAxis.Scale;

            var markerWidth = 0.95 * scale;
            var halfWidth = markerWidth / 2;

            return
            [
                new ScreenPoint(-halfWidth, 0),
                new ScreenPoint(halfWidth, 0),
                new ScreenPoint(halfWidth, _needsColorModificaton ? 1 : 3),
                new ScreenPoint(-halfWidth, _needsColorModificaton ? 1 : 3),
            ];
        }

        /// <summary>
        ///     Removes a specific series
        /// </summary>
        /// <param name="identifier">Identifier of the series to remove.</param>
        /// <param name="updatePlot">Bool indicating if the plot should be updated.</param>
        public void RemoveSeries(string identifier, bool updatePlot = true)
        {
            lock (SyncRoot)
            {
                var keys = SeriesValues.Where(s => s.Key.identifier == identifier).ToList();
                keys.ForEach(s => SeriesValues.Remove(s.Key));
                RemoveStatusCirclesFromSeries(identifier);
                if (updatePlot)
                    InvalidatePlot();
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
                var keys = SeriesValues.Where(s => s.Key.identifier.Contains("Additional")).ToList();
                keys.ForEach(s => SeriesValues.Remove(s.Key));
                keys.ForEach(s => RemoveStatusCirclesFromSeries(s.Key.identifier));
                if (updatePlot)
                    InvalidatePlot();
            }
        }

        /// <summary>
        /// Removes only the entry with this exact identifier and type, but the status circles of
        /// the identifier go regardless of type; the plot is invalidated only when something was
        /// removed.
        /// </summary>
        public void TryRemoveSeries(string id, Type type)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.identifier == id && s.Key.type == type))
                {
                    // check if series exists
                    SeriesValues.Remove((id, type));
                    RemoveStatusCirclesFromSeries(id);
                    InvalidatePlot();
                }
            }
        }

        /// <summary>
        ///     Removes all data and all pins, this is to reset the plotmodel.
        /// </summary>
        public void RemoveAllSeries(bool updatePlot = true, bool leaveScatterSeries = true)
        {
            lock (SyncRoot)
            {
                if (leaveScatterSeries)
                {
                    var cs = SeriesValues.ToList().Where(s => s.Key.type != typeof(BKScatterSeries)).ToList();
                    cs.ForEach(s =>
                    {
                        SeriesValues.Remove(s.Key);
                        RemoveStatusCirclesFromSeries(s.Key.identifier);
                    });
                }
                else
                {
                    SeriesValues.ToList().ForEach(p => RemoveStatusCirclesFromSeries(p.Key.identifier));
                    SeriesValues.Clear();
                }

                BbAxis.Labels.Clear();
                if (updatePlot)
                    InvalidatePlot();
            }
        }

        /// <summary>
        ///     Adds a new series, can later recive values.
        /// </summary>
        /// <param name="identifier">Identifier of the new series</param>
        public virtual void AddSeries(string identifier, Type seriesType)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.identifier == identifier && seriesType == s.Key.type))
                    throw new ArgumentException("Series already exists with this name");

                if (seriesType != typeof(BKScatterSeries) && seriesType != typeof(BKColumnSeries))
                    throw new ArgumentException("This type of series will never be drawn");

                SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double value, string weighting)>()));
            }
        }

        /// <summary>
        /// True only for an exact (identifier, type) match.
        /// </summary>
        public bool SeriesExists(string identifier, Type type) => this.SeriesValues.Any(s => s.Key.identifier == identifier && s.Key.type == type);

        public bool Empty
        {
            get { return SeriesValues.Count == 0; }
        }

        /// <summary>
        /// Counts the bands axis labels, with 0 when the axis or its labels are null.
        /// </summary>
        public int LabelsCount => BandsAxis?.Labels?.Count ?? 0;

        /// <summary>
        ///     Adds a value to a previously added serie.
        /// </summary>
        /// <param name="identifier">Identifier of serie to receive value.</param>
        /// <param name="bandValues">List of doubleing band spectrum values to add.</param>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double, string)[] bbValues)
        {
            AddSpectrumValues(identifier, type, bandValues, bbValues, true, Color.Empty);
        }

        /// <summary>
        /// Replaces, not appends, the band and broadband lists of an existing entry, updates the
        /// type-wide marker color and redraws status circles for the identifier.
        /// </summary>
        public void AddSpectrumValues(string identifier, Type type, double[] bandValues, (double, string)[] bbValues, bool updatePlot, Color markerColor, long[] status = null)
        {
            lock (SyncRoot)
            {

                if (bandValues == null)
                    throw new ArgumentNullException("bandValues");

                if (!SeriesExists(identifier, type))
                    throw new ArgumentException("No series with ID:" + identifier + " not found");


                // The old marker color for this type is dropped first, so Color.Empty leaves the
                // type with no marker color.
                if (_markerColors.Any(m => m.Key == type))
                    _markerColors.Remove(type);

                if (!markerColor.IsEmpty)
                    _markerColors.Add(type, markerColor);

                var bandsValues = this.SeriesValues.FirstOrDefault(s => s.Key.identifier == identifier && s.Key.type == type).Value.columnSeries;
                bandsValues.Clear();
                bandsValues.AddRange(bandValues);

                var scatterValues = this.SeriesValues.FirstOrDefault(s => s.Key.identifier == identifier && s.Key.type == type).Value.scatterSeries;
                scatterValues.Clear();
                scatterValues.AddRange(bbValues);

                RemoveStatusCirclesFromSeries(identifier);
                // Circles are drawn only when there is one status per band; each non-default
                // status puts a yellow or red circle 8 px below the dB axis minimum at that band.
                if (status != null && status.Count() == bandValues.Count())
                {
                    for (int i = 0; i < bandValues.Length; i++)
                    {
                        var s = CalculationSupport.EvaluateRTStatus(status[i]);
                        if (s != Status.Default)
                        {
                            // Y is read from ActualMinimum at this call, so a later rescale of the
                            // dB axis does not move the circle.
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
                    InvalidatePlot();
            }
        }

        /// <summary>
        ///     Just adds a value to a series
        /// </summary>
        /// <param name="identifier">the id</param>
        /// <param name="value">The value to add</param>
        public void AddSpectrumValue(string identifier, double value)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.All(s => s.Key.identifier != identifier))
                    throw new ArgumentException("No series with ID:" + identifier + " not found");

                var series = this.SeriesValues.FirstOrDefault(s => s.Key.identifier == identifier).Value.columnSeries;
                this.AddSpectrumValueInternal(series, value);

                InvalidatePlot();
            }
        }

        /// <summary>
        ///     Clears all the currently drawn spectrum, but preserves the series declarations
        /// </summary>
        public void ClearAllSpectrumValues()
        {
            foreach (var serie in SeriesValues.Where(s => s.Key.type != typeof(BKScatterSeries)))
                AddSpectrumValues(serie.Key.identifier, serie.Key.type, new double[0], new (double, string)[0]);
        }

        private void AddSpectrumValueInternal(List<double> seriesValues, double value)
        {
            seriesValues.Add(value);
        }
        /// <summary>
        /// Exact tag match, so removing identifier "A" leaves the circles of "AB".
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
        /// Prefix match ignoring case removes the circles of every series.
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
        /// Circles taken off the plot by HideStatusCircles. While stored here they are not in
        /// Annotations, so the removal methods do not reach them, and showing puts each one back.
        /// </summary>
        private List<CircularAnnotation> _hiddenSmileys = new List<CircularAnnotation>();
        public void HideStatusCircles(bool hide)
        {
            if (hide)
            {
                // Circles hidden earlier stay in the list, so a second hide in a row keeps them.

                var circles = Annotations.OfType<CircularAnnotation>().Where(p => p.Tag?.ToString() != null && p.Tag.ToString().StartsWith(StatusCircleTag, StringComparison.InvariantCultureIgnoreCase)).ToList();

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
        ///  Adds all the band labels specified.
        /// </summary>
        /// <param name="labels">Array of labels to add.</param>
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
        /// Rebuilds series from SeriesValues before the base class finishes the batched update.
        /// </summary>
        public override void EndUpdates(bool updateData = true)
        {
            RecalculateSeriesDisplay();
            base.EndUpdates(updateData);
        }

        /// <summary>
        /// Every invalidation rebuilds all series first, so data changes appear on the next render.
        /// </summary>
        public override System.Threading.Tasks.Task InvalidatePlot(bool updateData = true)
        {
            RecalculateSeriesDisplay();
            return base.InvalidatePlot(updateData);
        }

        /// <summary>
        /// Does nothing while autoscaling is disabled; otherwise it scales to the data and resets
        /// zoom and pan to NativeInteraction.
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
        /// OxyPlot ignores Zoom on an axis with zoom disabled, so zoom is switched on just long
        /// enough to apply -20 to 120 dB.
        /// </summary>
        public void SetDBAxisToDefault()
        {
            DBAxis.IsZoomEnabled = true;
            DBAxis.MajorStep = 20;
            DBAxis.Zoom(-20, 120);
            DBAxis.IsZoomEnabled = NativeInteraction;
            InvalidatePlot();
            base.AutoScaleDBAxis();
        }
        /// <summary>
        /// Adds one full-height striped background per pin, placed from the right edge in steps of
        /// 0.04 of the plot width, each 0.037 wide and drawn below the axes.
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
        /// Builds a one-pixel-wide bitmap of alternating 2 px green and white stripes; for an odd
        /// height the last pixel takes the color opposite to the one above it, so height 5 gives
        /// green, green, white, white, green.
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
        /// Removes only the tracked background annotations, then forgets them.
        /// </summary>
        private void RemoveBBPinsBackgroundAnnotations()
        {
            foreach (var bbPinsBackgroundAnnotation in _bbPinsBackgroundAnnotations)
                Annotations.Remove(bbPinsBackgroundAnnotation);
            _bbPinsBackgroundAnnotations.Clear();
        }

        /// <summary>
        /// Sets the dB range from all band values while ignoring NaN, starting at or below 0 and
        /// ending three tens above the truncated maximum, for example 87.4 giving 0 to 110; it
        /// leaves the axis alone when there is no data or when min equals max.
        /// </summary>
        public void AutoScaleSpectrum()
        {
            var minValue = double.MaxValue;
            var maxValue = double.MinValue;

            foreach (var (_, serie) in SeriesValues.Where(x => x.Value.columnSeries.Count > 0))
            {
                var values = serie.columnSeries.Where(x => !double.IsNaN(x));
                if (values.Count() == 0)
                    continue;

                minValue = Math.Min(minValue, values.Min());
                maxValue = Math.Max(maxValue, values.Max());
            }

            if (minValue >= maxValue)
                return;

            minValue = Math.Min(0, minValue);
            var scaledMaxValue = Math.DivRem((int)maxValue, 10, out int _);
            maxValue = (scaledMaxValue + 3) * 10;

            SetDBRange(minValue, maxValue);
            // The grid step is chosen from the final span, 110 dB in that example.
            DBAxis.MajorStep = OxyPlotExtensions.GetGridlineSpacing(maxValue - minValue);
        }
        #endregion Public Methods
        /// <summary>
        /// Formats for FormatSpectrum: Default is the interactive look, ISO, ASTM and DIN are
        /// report layouts, and BackgroundNoise is a report layout scaled to the whole data range.
        /// </summary>
        public enum SpectrumFormats
        {
            Default,
            ISO,
            ASTM,
            DIN,
            BackgroundNoise,
        }
    }
}
