/*
 * Builds and drives an OxyPlot heat map of tone audibility over time and frequency, with one
 * series per selected measurement. The constructor stores its inputs and then assigns a fresh
 * PlotModel, whose setter does all the building. It sizes the frequency range from the tone data,
 * adds a colour axis, a segmented time axis and a frequency axis, and fills each series' grid.
 * Theme changes re-apply the axis colours to the existing model. A toggle command swaps between
 * two stored palettes, and a copy command puts a rendered bitmap of the plot on the clipboard.
 */
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.ComponentModel;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.WPF.Models;
using System.Collections.Generic;
using System;
using PRIROLOR.Platform.Presentation.WPFStyles;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.Helpers;
using MvvmCross.Localization;
using OxyPlot.Wpf;
using System.Windows.Media;
using OxyPlot.Annotations;
using ColorHelper = DORRIBEX.Shared.WPF.Helpers.ColorHelper;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// The PlotModel setter reads every injected field, so those fields must be assigned before
    /// PlotModel is set, and the constructor keeps that order.
    /// </summary>
    class ColorMapViewModel : MvxNotifyPropertyChanged
    {
        readonly IMvxTextProvider _textProvider;
        private readonly IProgramSettings _programSettings;
        private readonly IProjectService _projectService;
        /// <summary>
        /// Keyed by block start time. Item1 is the block length in seconds, used for tick size and
        /// to centre the heat-map columns, and Item2 holds the tones found in that block.
        /// </summary>
        private readonly Dictionary<DateTime, (int, List<FFTToneData>)> _tonesOverTime;
        /// <summary>
        /// Element 0 is the bottom of the frequency axis and the starting value for the highest
        /// tone. Element 1 is the divisor that turns a tone frequency into a heat-map column index.
        /// </summary>
        readonly double[] _frequencies;

        public ColorMapViewModel(IMvxTextProvider textProvider, Dictionary<DateTime, (int, List<FFTToneData>)> tonesOverTime, double[] frequencies, IProgramSettings programSettings, IProjectService projectService)
        {
            _textProvider = textProvider;
            _programSettings = programSettings;
            _projectService = projectService;
            _tonesOverTime = tonesOverTime;
            _frequencies = frequencies;

            // Assigning through the property runs the setter that builds the whole plot. The
            // setter calls First on _tonesOverTime, so it must hold at least one block.
            PlotModel = new PlotModel() { };
            Title = _textProvider.GetText("", "", "FFTTonalityOverTime");
            CopyPlotSVGCommand = new MvxCommand(CopyPlotSVG);
            ToggleColorCommand = new MvxCommand(ToggleColor);
            _programSettings.ThemeModeChanged += Instance_ThemeModeChanged;
        }

        private void Instance_ThemeModeChanged(object sender, EventArgs e)
        {
            // OxyPlot axes use OxyColor values that were snapshotted when the
            // plot model was built (Axes.TickColor, TextColor, TitleColor,
            // AxisLineColor, TrackerFontColor, PlotElement.TextColor, ...).
            // Unlike WPF DependencyObjects, OxyPlot colors don't update when
            // the theme brush changes - so refresh them here.
            ApplyOxyPlotThemeColors();
        }

        /// <summary>
        /// Re-applies the same theme brushes the setter used when building the axes, so a theme
        /// switch matches a fresh build. Does nothing before a model exists.
        /// </summary>
        private void ApplyOxyPlotThemeColors()
        {
            if (_plotModel == null)
                return;

            var themeTextColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);
            var themeOxyPlotTextColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText);
            var themeGridLinesColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines);
            var themePanelPrimaryColor = ColorHelper.ToOxyColor(BKThemeBrushes.PanelPrimary);

            _plotModel.TitleColor = themeTextColor;
            foreach (Axis axis in _plotModel.Axes)
            {
                if (axis is LinearColorAxis colorAxis)
                {
                    colorAxis.HighColor = themePanelPrimaryColor;
                    colorAxis.LowColor = themePanelPrimaryColor;
                    colorAxis.TitleColor = themeTextColor;
                    colorAxis.TextColor = themeOxyPlotTextColor;
                }
                else if (axis is BKDateTimeAxisWpf dateTimeAxis)
                {
                    dateTimeAxis.TicklineColor = themeGridLinesColor;
                    dateTimeAxis.MajorGridlineColor = themeGridLinesColor;
                    dateTimeAxis.AxislineColor = themeGridLinesColor;
                    dateTimeAxis.TextColor = themeOxyPlotTextColor;
                    dateTimeAxis.TitleColor = themeTextColor;
                }
                else
                {
                    // The frequency LinearAxis lands here, and it was given only text and title
                    // colours when built.
                    axis.TextColor = themeOxyPlotTextColor;
                    axis.TitleColor = themeTextColor;
                }
            }

            // Passing true makes OxyPlot update its data as well as redraw, so the new colours
            // show at once.
            _plotModel.InvalidatePlot(true);
        }

        PlotModel _plotModel;
        public PlotModel PlotModel
        {
            get => _plotModel; set
            {
                SetProperty(ref _plotModel, value);

                // Starts from the lowest frequency and keeps the largest tone frequency across
                // every block. For example, a 950 Hz top tone gives 950, then 1050 after the
                // headroom below.
                double maxTone = _frequencies[0];
                foreach ((int, List<FFTToneData>) valuesList in _tonesOverTime.Values)
                    foreach (FFTToneData data in valuesList.Item2)
                        maxTone = Math.Max(data.ToneFrequency, maxTone);

                // The 100 Hz headroom keeps the top tone off the axis edge and leaves columns for
                // the neighbour written at index + 1 when filling the grid.
                maxTone += 100;

                // Starts with the ISO label and replaces it when the configured FFT standard
                // matches one of the listed values. Any other value keeps the ISO label.
                string tonalityStandard = _textProvider.GetText("", "", $"ToneAssessmentSettingsStandardISOFFT");
                if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DINFFT)
                    tonalityStandard = _textProvider.GetText("", "", $"ToneAssessmentSettingsStandardDINFFT");
                else if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DINB2FFT)
                    tonalityStandard = _textProvider.GetText("", "", $"ToneAssessmentSettingsStandardDINB2FFT");
                else if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.ISO1996FFT)
                    tonalityStandard = _textProvider.GetText("", "", $"ToneAssessmentSettingsStandardISO1996FFT");
                else if (_programSettings.ToneAssessmentStandardFFT == ToneAssesmentStandards.DenmarkFFT)
                    tonalityStandard = _textProvider.GetText("", "", $"ToneAssessmentSettingsStandardDenmark");
            
                _plotModel.Title = string.Format(_textProvider.GetText("", "", "ColorMapsSubTitle"), tonalityStandard);
                _plotModel.TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);

                LinearColorAxis colorAxis;
                _plotModel.Axes.Add(colorAxis = new LinearColorAxis
                {
                    HighColor = ColorHelper.ToOxyColor(BKThemeBrushes.PanelPrimary),
                    LowColor = ColorHelper.ToOxyColor(BKThemeBrushes.PanelPrimary),
                    Position = AxisPosition.Right,
                    Title = _textProvider.GetText("", "", "ToneAudibilityDIN") + " [dB]",
                    TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text),
                    TextColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText)
                });

                // Index 0 is the colour axis' default palette and index 1 is a reversed 100-step
                // gray. ToggleColor swaps between these two by reference.
                pallettes.Add(colorAxis.Palette);
                pallettes.Add(OxyPalettes.Gray(100).Reverse());

                // The background takes the palette's lowest colour, so the plot area matches cells
                // at the bottom of the colour range.
                _plotModel.PlotAreaBackground = colorAxis.Palette.Colors.First();
                DateTime baseTime = DateTime.Now;

                // The absolute limits set here are overwritten by SetVisibleArea below, from the
                // span of the measurement segments. MinimumRange is 0.01 s in axis units (days),
                // the smallest span zooming can reach.
                var axis = new BKDateTimeAxisWpf
                {
                    Position = AxisPosition.Bottom,
                    AbsoluteMinimum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(-5)),
                    AbsoluteMaximum = DateTimeAxis.ToDouble(DateTime.Now.AddSeconds(5)),
                    Key = "DateAxis",
                    IsPanEnabled = true,
                    IsZoomEnabled = true,
                    TicklineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines),
                    MajorGridlineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines),
                    MajorGridlineStyle = LineStyle.Solid,
                    AxislineColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotGridLines),
                    TextColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText),
                    Title = _textProvider.GetText("", "", "FFTTime"),
                    TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text),
                    FontWeight = OxyPlot.FontWeights.Normal,
                    MinimumRange = AxisHelpers.ToDouble(baseTime) - AxisHelpers.ToDouble(baseTime.AddSeconds(-0.01)),
                    CropGridlines = true
                };
                axis.TruncatedPercent = 0.01;

                _plotModel.Axes.Add(axis);

                axis.ShouldAddDateLabels = true;

                // Ticks are spaced one block apart, using the first block's length converted to
                // axis units. For example, a 10 s block gives 10/86400 ≈ 0.000116 days.
                axis.MinorTickSize = axis.MajorTickSize = DateTimeAxis.ToDouble(_tonesOverTime.Keys.First() + TimeSpan.FromSeconds(_tonesOverTime.Values.First().Item1)) - DateTimeAxis.ToDouble(_tonesOverTime.Keys.First());

                // Adds one segment per selected measurement; the segments' overall min and max
                // then set the axis' absolute limits.
                foreach (var measurement in _projectService.SelectedMeasurements)
                    axis.AddSegment(measurement.StartDateTimeOffset.DateTime, measurement.EndDateTimeOffset.DateTime);

                (DateTime StartTime, DateTime EndTime) = axis.GetSegmentsMinMax();
                SetVisibleArea(axis, StartTime, EndTime, true);

                LinearAxis lAxis = new LinearAxis();
                _plotModel.Axes.Add(lAxis);

                // The frequency axis spans 0 up to the padded top tone, so panning and zooming
                // stay inside that range.
                lAxis.AbsoluteMinimum = 0;
                lAxis.AbsoluteMaximum = maxTone;

                lAxis.Title = _textProvider.GetText("", "", "Frequency") + " [Hz]";
                lAxis.TextColor = ColorHelper.ToOxyColor(BKThemeBrushes.OxyPlotText);
                lAxis.TitleColor = ColorHelper.ToOxyColor(BKThemeBrushes.Text);

                foreach (var meas in _projectService.SelectedMeasurements)
                {
                    // Takes the blocks whose start time lies within the measurement, with both
                    // ends inclusive. Each measurement needs at least one block, because First and
                    // Last below throw on an empty dictionary.
                    Dictionary<DateTime, (int, List<FFTToneData>)> measSpecificData = _tonesOverTime.Where(x => x.Key >= meas.StartDateTimeOffset.DateTime && x.Key <= meas.EndDateTimeOffset.DateTime).ToDictionary();

                    HeatMapSeries series = new HeatMapSeries();

                    series.Y0 = _frequencies[0];
                    series.Y1 = maxTone;

                    // Column centres sit half a block after each start time; for example, a 10 s
                    // block starting at 12:00:00 is centred at 12:00:05. X0 and X1 are the first
                    // and last centres.
                    series.X0 = DateTimeAxis.ToDouble(measSpecificData.Keys.First() + TimeSpan.FromSeconds(measSpecificData.Values.First().Item1 / 2.0));
                    series.X1 = DateTimeAxis.ToDouble(measSpecificData.Keys.Last() + TimeSpan.FromSeconds(measSpecificData.Values.Last().Item1 / 2.0));

                    series.Interpolate = false;

                    // Seven placeholders hold the series title, then the title and value of the x
                    // axis, y axis and colour axis in turn; the y value shows up to three
                    // decimals.
                    series.TrackerFormatString = "{0}\n{1}: {2}\n{3}: {4:0.###}\n{5}: {6}";
                    // Binds the series to the segmented time axis by its key.
                    series.XAxisKey = axis.Key;
                    // Allocates one row per block and one column per frequency step up to the
                    // padded top. For example, 1050 Hz over a 2.5 Hz step gives 420 columns.
                    series.Data = new double[measSpecificData.Keys.Count, (int)(maxTone / _frequencies[1])];
                    int counter = 0;
                    foreach (var timeKey in measSpecificData.Keys)
                    {
                        foreach (var toneData in measSpecificData[timeKey].Item2)
                        {
                            // Each tone fills its own column and both neighbours, so a single-bin
                            // tone shows as a visible band; for example, 950 Hz at 2.5 Hz steps
                            // writes columns 379, 380 and 381. This check skips the lower
                            // neighbour when the index is 0. Cells without a tone stay 0, and a
                            // later tone overwrites any shared cells.
                            if ((int)(toneData.ToneFrequency / _frequencies[1]) > 0)
                                series.Data[counter, (int)(toneData.ToneFrequency / _frequencies[1]) - 1] = toneData.Audibility;
                            series.Data[counter, (int)(toneData.ToneFrequency / _frequencies[1])] = toneData.Audibility;
                            series.Data[counter, (int)(toneData.ToneFrequency / _frequencies[1]) + 1] = toneData.Audibility;
                        }
                        // Advances to the next row in step with the key order used for X0 and X1.
                        counter++;
                    }

                    _plotModel.Series.Add(series);
                }
            }
        }

        /// <summary>
        /// Overload with no padding on either side.
        /// </summary>
        private void SetVisibleArea(BKDateTimeAxisWpf timeAxis, DateTime startTime, DateTime endTime, bool zoomArea = false)
        {
            SetVisibleArea(timeAxis, startTime, endTime, TimeSpan.Zero, TimeSpan.Zero, zoomArea);
        }

        private void SetVisibleArea(BKDateTimeAxisWpf timeAxis, DateTime startTime, DateTime endTime, TimeSpan offsetMinimum, TimeSpan offsetMaximum, bool zoomArea = false)
        {
            // Orders the two times so the earlier becomes the minimum, then pads the minimum down
            // and the maximum up by the offsets.
            timeAxis.SetAbsoluteMinimum(startTime < endTime ? Axis.ToDouble(startTime - offsetMinimum) : Axis.ToDouble(endTime - offsetMinimum));
            timeAxis.SetAbsoluteMaximum(startTime < endTime ? Axis.ToDouble(endTime + offsetMaximum) : Axis.ToDouble(startTime + offsetMaximum));
        }

        public string Title { get; set => SetProperty(ref field, value); }
        public string LocalizableString { get; set => SetProperty(ref field, value); }

        readonly List<OxyPalette> pallettes = new List<OxyPalette>();

        public ICommand CopyPlotSVGCommand { get; }
        /// <summary>
        /// Renders the model at its current size to a PNG bitmap and puts it on the clipboard as an
        /// image. The clipboard is cleared first so no earlier formats remain alongside it.
        /// </summary>
        private void CopyPlotSVG()
        {
            var exportedItem = new DataObject();

            System.Windows.Clipboard.Clear();
            PngExporter pngExporter = new PngExporter { Width = (int)PlotModel.Width, Height = (int)PlotModel.Height };
            var bmp = pngExporter.ExportToBitmap(PlotModel);
            exportedItem.SetImage(bmp);

            System.Windows.Clipboard.SetDataObject(exportedItem);
        }

        public ICommand ToggleColorCommand { get; }
        private void ToggleColor()
        {
            // Starts on palette 0 and alternates on each call. The background follows the new
            // palette's lowest colour, as it does at build time.
            if (PlotModel.Axes.OfType<LinearColorAxis>().First() is LinearColorAxis axis)
            {
                if (axis.Palette == pallettes[0])
                    axis.Palette = pallettes[1];
                else
                    axis.Palette = pallettes[0];

                _plotModel.PlotAreaBackground = axis.Palette.Colors.First();
                PlotModel.InvalidatePlot(true);
            }
        }
    }
}
