/*
 * Manages the data series of a profile plot and the weather axes they may need. AddSeries builds a
 * step-area series, or a wind-direction dot series, keyed by a string tag, and can pair it with a
 * translucent min/max band tagged with CompressedAreaString. AddDataPoint appends to both, and
 * RecalculateExtremes keeps the lowest and highest values. Series are found when their tag ends
 * with the identifier, and tags containing "CPB" match only identifiers that also contain "CPB".
 * Showing or hiding weather axes moves the dB, vibration and logarithmic axes and points the
 * cursors, start/end lines, selection and exclusion areas at the right axis. Every public mutation
 * locks SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.Models.OxyPlot;

public partial class BKProfilePlotModel : BKPlotModel
{
    /// <summary>
    /// Creates and registers the series for one parameter, choosing its Y axis, colour and style
    /// from config. It does nothing if a series with this identifier already exists or config has
    /// no name.
    /// </summary>
    public void AddSeries(
        string identifier, BKTimeSpan periodTime, ParameterConfiguration config, int frequencyIndex = -1,
        int numberOfBands = -1, bool hidden = false, int cpbIndex = -1, string bbParameterName = "",
        string slmSerial = "", string name = "")
    {
        lock (SyncRoot)
        {
            if (SeriesExists(identifier)) return;

            if (config?.Name == null) return;
            // The axis comes from the parameter unit's key; if config.Unit is null, the dB axis is
            // used.
            var axisKey = config?.Unit?.Unit.GetYAxisKey() ??
                   DBAxis.Key;

            // Vibration parameters take the vibration axis if it is present and visible, otherwise
            // the logarithmic axis under the same test, otherwise the dB axis.
            if (config.IsVibration) axisKey = Axes.Contains(VibrationAxis) && VibrationAxis.IsAxisVisible ? VibrationAxis.Key : Axes.Contains(LogarithmicYAxis) && LogarithmicYAxis.IsAxisVisible ? LogarithmicYAxis.Key : DBAxis.Key;

            // A min/max band is built only when the name has no '$' and no "Crestfactor" and the
            // identifier contains "!X!". PSD parameters also need "WindSpeed" in the name to get
            // one.
            var showCompressedArea = !config.Name.Contains('$') && !config.Name.Contains("Crestfactor") &&
                                     identifier.Contains("!X!") &&
                                     (config.FunctionType != FunctionType.Psd ||
                                      config.Name.Contains("WindSpeed"));
            if (config.Name.Contains("WindDirection"))
            {
                // Wind direction is presented in a dot-plot
                AddSeriesWindDirection(identifier, periodTime, config, hidden, cpbIndex, bbParameterName, slmSerial,
                    name, axisKey);
            }
            else
            {
                // Names longer than 10 characters whose 8 characters ending just before the last
                // one parse as a TimeSpan are registered in the post-processing order. For
                // example, "LAeq(00:05:00)" has length 14, so Substring(5, 8) is "00:05:00". Names
                // containing '$' or "Mov" are registered too.
                if (((config.Name.Length > 10 &&
                      TimeSpan.TryParse(config.Name.Substring(config.Name.Length - 9, 8), out _)) ||
                     config.Name.Contains('$')) || config.Name.Contains("Mov"))
                    UpdatePostProcessingParameterOrder(config.Name, config.LocalName, false);

                var seriesTitle = config.InstrumentName != null
                    ? $"{config.InstrumentName} {config.LocalName}"
                    : config.LocalName;
                // When no band index or band count is given and the platform is not Windows, the
                // colour comes from the parameter index. Otherwise it comes from the band palette,
                // which on Windows also uses the post-processing order.
                var color = frequencyIndex < 0 && numberOfBands < 0 && !IsWindows
                    ? BKColors.GetPlotColor(config.ParameterIndex).ToOxyColor()
                    : BKColors
                        .GetBandColor(config.Name, frequencyIndex, numberOfBands, false,
                            IsWindows ? PostProcessingParameterOrder : null).ToOxyColor();
                var series = new BKStepAreaSeries
                    {
                        Tag = identifier,
                        IsVisible = true,
                        Color = color,
                        FillArea = false,
                        AddExtraPointForNaN = true,
                        BarWidthSwitch = MinimumBarWidth,
                        StepSize = periodTime,
                        Title = seriesTitle,
                        YAxisKey = axisKey,
                        CPBIndex = cpbIndex,
                        BBParameterName = bbParameterName,
                        SlmSerialNumber = slmSerial,
                        Name = name
                    }
                    .ApplyParameterStyle(IsWindows ? config.Weighting : AcousticalWeightingType.A,
                        IsWindows ? BKColors.LineGraphStyles : null);
                
                // The band is added before its line series, so it comes earlier in the Series
                // collection. Its fill reuses the line colour at alpha 200 of 255, with
                // transparent outlines.
                if (showCompressedArea)
                {
                    Series.Add(new AreaSeries
                    {
                        Tag = identifier + CompressedAreaString,
                        Fill = OxyColor.FromArgb(200, series.Color.R, series.Color.G, series.Color.B),
                        Color = OxyColors.Transparent,
                        Color2 = OxyColors.Transparent,
                        YAxisKey = axisKey
                    });
                }

                Series.Add(series);

                // While bands are switched on, the line gets zero stroke so only the band shows.
                if (showCompressedArea && ShowCompressedArea)
                {
                    series.StrokeThickness = 0;
                }

                // A hidden series hides its band as well. The band is also hidden whenever bands
                // are globally off.
                if (hidden) HideSeries(identifier);
                if (showCompressedArea && (hidden || !ShowCompressedArea))
                    HideSeries(identifier + CompressedAreaString);
                // Hidden step series return here and never reveal a weather axis. The
                // wind-direction branch continues even when hidden.
                if (hidden) return;
            }

            var axis = Axes.FirstOrDefault(a => a.Key == axisKey);
            // Only a WeatherAxis is revealed, and only for parameters whose name does not contain
            // "dummy".
            if (axis != null && !config.Name.Contains("dummy") && axis is WeatherAxis)
                // Only show axis when a value can be plotted on the mentioned axis
                ShowWeatherAxis(axis);

        }
    }

    /// <summary>
    /// Global switch between drawing min/max bands and plain lines. Setting it restyles every data
    /// series and band.
    /// </summary>
    public bool ShowCompressedArea
    {
        get
        {
            return _showCompressedArea;
        }
        set
        {
            _showCompressedArea = value;

            lock (SyncRoot)
            {
                foreach (var series in DataSeries)
                {
                    // The parameter name is read from the underscore-separated tag: the middle
                    // part when there are exactly three parts, otherwise the last. So "a_b_c"
                    // gives "b" and "x_y" gives "y".
                    var tagParts = (series.Tag as string).Split('_');
                    var parameterName = tagParts.Length == 3? tagParts[tagParts.Length - 2] : tagParts[tagParts.Length - 1];
                    var isTs = parameterName.Length > 10 &&
                               TimeSpan.TryParse(parameterName.Substring(parameterName.Length - 9, 8), out _);

                    // With bands on, strokes go to 0 except for difference, moving, time-suffixed
                    // and crest-factor series, and for weather-axis series other than wind speed.
                    // Those, and every series when bands are off, get thickness 2 if the tag
                    // contains "Z", otherwise 1.
                    series.StrokeThickness = value && !((series.Tag as string)?.Contains("Difference") == true ||
                                                    (series.Tag as string)?.Contains("Moving") == true ||
                                                    isTs ||
                                                    parameterName.Contains("Crestfactor") ||
                                                    (series.YAxis is WeatherAxis && !parameterName.Contains("WindSpeed")))
                        ? 0
                        : (series.Tag as string)?.Contains("Z") == true ? 2 : 1;
                }

                foreach (var areaSeries in Series.OfType<AreaSeries>())
                {
                    // A band is visible only when bands are on and the series it belongs to is
                    // visible. The base series is found by stripping CompressedAreaString from the
                    // band tag.
                    areaSeries.IsVisible = value && GetSeries((areaSeries.Tag as string).Replace(CompressedAreaString, "")).IsVisible;
                }
            }


            // The redraw is requested after the lock is released.
            InvalidatePlot(true);


        }
    }



    /// <summary>
    /// Builds the dot-plot series for wind direction on the axis key chosen by the caller. It does
    /// no duplicate check itself; AddSeries checks for duplicates before calling it.
    /// </summary>
    public virtual void AddSeriesWindDirection(
        string identifier, BKTimeSpan periodTime, ParameterConfiguration config, bool hidden = false,
        int cpbIndex = -1, string bbParameterName = "", string slmSerial = "", string name = "", string axisKey = "")
    {
        if (config == null) return;
        lock (SyncRoot)
        {
            // Windows uses the band palette by name; other platforms use the palette by parameter
            // index.
            var color = IsWindows
                ? BKColors.GetBandColor(config.Name).ToOxyColor()
                : BKColors.GetPlotColor(config.ParameterIndex).ToOxyColor();

            var series = new BKWindDirectionSeries
                {
                    Tag = identifier,
                    IsVisible = true,
                    Color = color,
                    FillArea = false,
                    AddExtraPointForNaN = true,
                    BarWidthSwitch = MinimumBarWidth,
                    StepSize = periodTime,
                    Title = config.LocalName,
                    YAxisKey =
                        axisKey,
                    CPBIndex = cpbIndex,
                    BBParameterName = bbParameterName,
                    SlmSerialNumber = slmSerial,
                    Name = name
                }
                .ApplyParameterStyle(IsWindows ? config.Weighting : AcousticalWeightingType.A,
                    IsWindows ? BKColors.LineGraphStyles : null);

            Series.Add(series);

            if (hidden) HideSeries(identifier);
        }
    }

    /// <summary>
    /// Makes a weather axis visible and lays it out. The first weather axis goes on the left and
    /// carries gridlines and the multi-axis annotations. Any further one goes on the right.
    /// </summary>
    void ShowWeatherAxis(Axis axis)
    {
        // This is computed before the new axis is made visible, so it tells whether another
        // visible axis tagged "WeatherAxis" was already shown.
        var weatherAxis =
            Axes.Any(a => a.IsAxisVisible && (string)a.Tag == "WeatherAxis"); //get axis of current measurement
        if (axis.IsAxisVisible) return;
        axis.IsAxisVisible = true;


        // posDiff is the top of the space left under the marker axis, or 1 when the marker axis is
        // hidden.
        double posDiff = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;


        var axesAboveWeatherAxis =
            Axes.Where(x => x.Position == AxisPosition.Left && x.IsAxisVisible && x is not WeatherAxis);
        // If a visible left axis other than a weather or marker axis exists, the weather axis
        // takes the top 0.21 of the space. Otherwise it starts at 0. For example, with the marker
        // axis hidden and the dB axis shown, the span is 0.79 to 0.999.
        double startPos = axesAboveWeatherAxis.Any(x =>
            x.Position == AxisPosition.Left && x.IsAxisVisible && x is not WeatherAxis &&
            x is not BKMarkerAxis)
            ? posDiff - 0.21
            : 0;


        if (!weatherAxis)
        {
            // no other weatheraxis shown
            // show new axis
            axis.Position = AxisPosition.Left;
            axis.EndPosition = posDiff - 0.001;
            axis.StartPosition = startPos;
            axis.MajorGridlineStyle = LineStyle.Solid;

            axis.MajorGridlineColor = _gridLines;
            axis.AxislineColor = _gridLines;
            axis.MinorGridlineColor = _gridLines;
            axis.TicklineColor = _gridLines;


            // The dB, vibration and logarithmic axes end below the weather axis. The gap is 0.1 on
            // small devices and 3.5 title heights, as a fraction of the plot height, elsewhere.
            if (_platformHelperService.IsSmallDevice())
            {
                DBAxis.EndPosition = axis.StartPosition - 0.1;
                VibrationAxis.EndPosition = DBAxis.EndPosition;
                LogarithmicYAxis.EndPosition = DBAxis.EndPosition;
            }
            else
            {

                var f = 3.5 * TitleArea.Height / PlotArea.Height;

                DBAxis.EndPosition = axis.StartPosition - f;
                VibrationAxis.EndPosition = DBAxis.EndPosition;
                LogarithmicYAxis.EndPosition = DBAxis.EndPosition;
            }
            // Cursor, start and end lines, the selection and exclusion areas now reach up to the
            // weather axis instead of clipping to one Y axis.
            MainCursorTop.YAxisKey = axis.Key;
            SetLineToMultiAxes(MainCursor, axis);
            SetLineToMultiAxes(StartLineAnnotation, axis);
            SetLineToMultiAxes(EndLineAnnotation, axis);

            SelectionAnnotation.MaxYAxis = axis;

            // Without a visible dB axis, the bottom cursor and time label follow the weather axis,
            // and the dB axis ends 0.01 below it.
            if (!DBAxis.IsAxisVisible)
            {
                // When dB axis is no longer visible the cursor points to the weather axis
                MainCursorBottom.YAxisKey =
                    CursorTimeAnnotation.YAxisKey = axis.Key;

                DBAxis.EndPosition =
                    axis.StartPosition - .01;

            }

            foreach (var exclusionArea in GetExclusionAreas())
            {
                exclusionArea.MaxYAxis = axis;
            }
        }
        else
        {
            // A second weather axis sits on the right over the same span, without gridlines, and
            // leaves the annotations as they are.
            axis.Position = AxisPosition.Right;
            axis.EndPosition = posDiff - 0.001;
            axis.StartPosition = startPos;
            axis.MajorGridlineStyle = LineStyle.None;
        }
    }

    /// <summary>
    /// Hides one weather axis. If none stays visible, the full-height single-axis layout returns.
    /// If a left one stays, nothing else changes. Otherwise the first remaining axis is moved to
    /// the left and takes over the annotations.
    /// </summary>
    void HideWeatherAxis(Axis axis)
    {
        axis.IsAxisVisible = false;
        var weatherAxes = Axes.OfType<WeatherAxis>().Where(a => a.IsAxisVisible);

        if (!weatherAxes.Any())
        {
            // The same reset that HideAllWeatherAxes performs.
            DBAxis.EndPosition = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
            VibrationAxis.EndPosition = DBAxis.EndPosition;
            LogarithmicYAxis.EndPosition = DBAxis.EndPosition;
            MainCursorTop.YAxisKey = ParameterUnit.dB.GetYAxisKey();
            SetLineToSingleAxes(MainCursor);
            SetLineToSingleAxes(StartLineAnnotation);
            SetLineToSingleAxes(EndLineAnnotation);

            SelectionAnnotation.MaxYAxis = null;
            MainCursorBottom.YAxisKey =
                CursorTimeAnnotation.YAxisKey = DBAxis.Key;

            foreach (var exclusionArea in GetExclusionAreas())
            {
                exclusionArea.MaxYAxis = null;
            }
            return;
        }

        if (weatherAxes.Any(a => a.Position == AxisPosition.Left)) return;

        var axisToShow = weatherAxes.First();

        double posDiff = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;


        var axesAboveWeatherAxis =
            Axes.Where(x => x.Position == AxisPosition.Left && x.IsAxisVisible && x is not WeatherAxis);
        // Same start-position rule as ShowWeatherAxis: 0.21 below the top when another plain left
        // axis is visible, otherwise 0.
        double startPos = axesAboveWeatherAxis.Any(x =>
            x.Position == AxisPosition.Left && x.IsAxisVisible && x is not WeatherAxis &&
            x is not BKMarkerAxis)
            ? posDiff - 0.21
            : 0;

        // another weatheraxis shown
        axisToShow.Position = AxisPosition.Left;
        axisToShow.EndPosition = posDiff - 0.001;
        axisToShow.StartPosition = startPos;
        axisToShow.MajorGridlineStyle = LineStyle.Solid;

        MainCursorTop.YAxisKey = (axisToShow).Key;
        SetLineToMultiAxes(MainCursor, axisToShow);
        SetLineToMultiAxes(StartLineAnnotation, axisToShow);
        SetLineToMultiAxes(EndLineAnnotation, axisToShow);

        SelectionAnnotation.MaxYAxis = axisToShow;

        MainCursorBottom.YAxisKey =
            CursorTimeAnnotation.YAxisKey = DBAxis.Key;

        foreach (var exclusionArea in GetExclusionAreas())
        {
            exclusionArea.MaxYAxis = axisToShow;
        }

        if (!DBAxis.IsAxisVisible)
        {
            // When dB axis is no longer visible the cursor points to the weather axis
            MainCursorBottom.YAxisKey =
                CursorTimeAnnotation.YAxisKey = axisToShow.Key;
        }
    }

    /// <summary>
    /// Lets a line span several stacked Y axes up to maxAxis rather than clipping it to its own
    /// axis.
    /// </summary>
    void SetLineToMultiAxes(BkMultiAxisLine line, Axis maxAxis)
    {
        line.ClipByYAxis = false;
        line.MaxYAxis = maxAxis;
    }

    /// <summary>
    /// Adds a point and records the elapsed time on the step series. The point is added before the
    /// series lookup, so the exception only reports a missing series afterwards. The nested lock is
    /// the same re-entrant monitor.
    /// </summary>
    public void AddDataPoint(string identifier, DateTime time, double value, BKTimeSpan elapsed)
    {
        lock (SyncRoot)
        {
            AddDataPoint(identifier, time, value);
            var s = Series.OfType<BKStepAreaSeries>().FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier));
            if (s == null) throw new ArgumentException("Series does not exist");
            s.ElapsedTimeLastPoint = elapsed;
        }
    }

    public void AddDataPoint(string identifier, DateTime time, double value,
        double minValue = double.NaN, double maxValue = double.NaN)
    {
        lock (SyncRoot)
        {
            // Identifiers containing "WindDirection" go to the dot series, which neither updates
            // the extremes nor has a band.
            if (identifier.Contains("WindDirection"))
            {
                var s2 = Series.OfType<BKWindDirectionSeries>().FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier));
                if (s2 == null) throw new ArgumentException("Series does not exist");
                s2.Points.Add(new DataPoint(Axis.ToDouble(time), value));
            }
            else
            {
                var s = Series.OfType<BKStepAreaSeries>().FirstOrDefault(x => ((string)x.Tag).EndsWith(identifier));
                if (s == null) throw new ArgumentException("Series does not exist");

                // The extremes track only the plotted value. Band minimum and maximum values are
                // not included.
                _highestValue = Math.Max(_highestValue, value);
                _lowestValue = Math.Min(_lowestValue, value);

                s.Points.Add(new DataPoint(Axis.ToDouble(time), value));

                // The band's lower edge takes minValue in Points and its upper edge takes maxValue
                // in Points2 at the same time. Both default to NaN when the caller gives none.
                if (SeriesExists(identifier + CompressedAreaString))
                {
                    var s2 = Series.OfType<AreaSeries>().FirstOrDefault(s => ((string)s.Tag).EndsWith(identifier + CompressedAreaString));
                    if (s2 != null)
                    {
                        s2.Points.Add(new DataPoint(Axis.ToDouble(time), minValue));
                        s2.Points2.Add(new DataPoint(Axis.ToDouble(time), maxValue));
                    }
                }
            }

            InvalidatePlot(true);
        }
    }

    /// <summary>
    /// Empties the point lists of every data series but keeps the series, their styles and the
    /// axes.
    /// </summary>
    public void ClearDataPoints()
    {
        lock (SyncRoot)
        {
            var dataSeries = DataSeries.ToList();
            if (dataSeries.Any())
            {
                foreach (var s in dataSeries)
                {
                    s.Points.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds _lowestValue and _highestValue from all data series. Only series with at least one
    /// Y strictly between -130 and 500 count.
    /// </summary>
    void RecalculateExtremes()
    {
        lock (SyncRoot)
        {
            var dataSeries = DataSeries.ToList();

            var min = double.MaxValue;
            var max = double.MinValue;
            if (dataSeries.Any())
            {
                foreach (var s in dataSeries)
                {
                    if (!s.Points.Any(x => x.Y > -130 && x.Y < 500)) continue;
                    // The minimum ignores values at or below -130, and the maximum ignores values
                    // at or above 500. For points -200, 40 and 600, both min and max become 40.
                    // With no qualifying series, the fields keep double.MaxValue and
                    // double.MinValue.
                    var mn = s.Points.Where(x => x.Y > -130).Min(x => x.Y);
                    var mx = s.Points.Where(x => x.Y < 500).Max(x => x.Y);
                    min = Math.Min(min, mn);
                    max = Math.Max(max, mx);
                }
            }

            _lowestValue = min;
            _highestValue = max;
        }
    }


    public void RemoveSeries(string identifier, bool updatePlot = true)
    {
        lock (SyncRoot)
        {
            // Removes every series whose tag ends with the identifier, matched as SeriesExists
            // does, and then its band.
            foreach (var id in new[] { identifier, identifier + CompressedAreaString })
                while (SeriesExists(id))
                    Series.Remove(Series.FirstOrDefault(x => ((string)x.Tag).EndsWith(id) &&
                                                             (id.Contains("CPB") || !((string)x.Tag).Contains("CPB"))));

            if (updatePlot) InvalidatePlot(true);
            // Extremes are recomputed even when the redraw is skipped.
            RecalculateExtremes();
        }
    }

    /// <summary>
    /// Removes every series and returns the axes and annotations to the dB-only layout. It also
    /// clears IsMoving and the exclusion markings.
    /// </summary>
    public void RemoveAllSeries(bool updatePlot = true)
    {
        lock (SyncRoot)
        {
            Series.Clear();
            HideAllWeatherAxes();

            if (updatePlot) InvalidatePlot(true);

            RecalculateExtremes();
            IsMoving = false;

            RemoveExclusionMarkings();
            
        }
    }

    /// <summary>
    /// Hides all weather axes at once and restores the dB, vibration and logarithmic axes to full
    /// height under the marker axis. Cursor, lines, selection and exclusion areas go back to
    /// single-axis use on the dB axis.
    /// </summary>
    void HideAllWeatherAxes()
    {

        Axes.OfType<WeatherAxis>().ToList().ForEach(a => a.IsAxisVisible = false);

        DBAxis.EndPosition = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
        VibrationAxis.EndPosition = MarkerAxis.IsAxisVisible ? _markerAxisStartPosition : 1;
        LogarithmicYAxis.EndPosition = DBAxis.EndPosition;
        MainCursorTop.YAxisKey = ParameterUnit.dB.GetYAxisKey();
        SetLineToSingleAxes(MainCursor);
        SetLineToSingleAxes(StartLineAnnotation);
        SetLineToSingleAxes(EndLineAnnotation);

        SelectionAnnotation.MaxYAxis = null;
        MainCursorBottom.YAxisKey =
            CursorTimeAnnotation.YAxisKey = DBAxis.Key;

        foreach (var exclusionArea in GetExclusionAreas())
        {
            exclusionArea.MaxYAxis = null;
        }
    }

    void SetLineToSingleAxes(BkMultiAxisLine line)
    {
        line.ClipByYAxis = true;
        line.MaxYAxis = null;
    }

    /// <summary>
    /// Keeps only series whose tag contains some marker's Id or starts with "exclusionMarking".
    /// Series with a null tag are removed. With an empty marker list, All is true, so every series
    /// is removed.
    /// </summary>
    public void RemoveAllSeriesExcept(List<Marker> markers)
    {
        lock (SyncRoot)
        {
            // first remove all series that are not a marker
            var listToRemove = Series.Where(s
                => s.Tag == null || markers.All(m => s.Tag is string str && (!str.Contains(m.Id.ToString()) && !str.StartsWith("exclusionMarking")))).ToList();

            foreach (var serie in listToRemove) Series.Remove(serie);

            HideAllWeatherAxes();
        }
    }

    /// <summary>
    /// Removes only marker series and the exclusion markings; data series stay.
    /// </summary>
    public void RemoveAllMarkerSeries()
    {
        lock (SyncRoot)
        {
            var listToRemove = Series.OfType<BKMarkerSeries>().ToList();
            foreach (var serie in listToRemove)
                Series.Remove(serie);

            RemoveExclusionMarkings();
        }
    }

    /// <summary>
    /// Suffix match on tags. "LAeq" matches "A_LAeq" but not "CPB_LAeq", while "CPB_LAeq" matches
    /// either form. Any exception, such as a non-string or null tag, or a null identifier, yields
    /// false.
    /// </summary>
    public bool SeriesExists(string identifier)
    {
        lock (SyncRoot)
        {
            try
            {
                return !identifier.Contains("CPB")
                    ? Series.Any(x => ((string)x.Tag).EndsWith(identifier) && !((string)x.Tag).Contains("CPB"))
                    : Series.Any(x => ((string)x.Tag).EndsWith(identifier));
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns the data point where the given screen point is projected (the 2D inverse projection).
    /// </summary>
    /// <param name="screenPoint">The screen point.</param>
    /// <returns>The data point for the screen point.</returns>
    public DataPoint InverseTransform(ScreenPoint screenPoint)
    {
        // Maps a screen point to data using the time axis for X and the dB axis for Y, whatever
        // axis a series actually uses.
        lock (SyncRoot)
        {
            return TimeAxis.InverseTransform(screenPoint.X,
                screenPoint.Y, DBAxis);
        }
    }

    /// <summary>
    /// Converts only the vertical screen coordinate, using the marker axis scale.
    /// </summary>
    public double GetMarkerAxisY(ScreenPoint point)
    {
        lock (SyncRoot)
        {
            return MarkerAxis.InverseTransform(point.Y);
        }
    }

    /// <summary>
    /// Returns the screen point for the specified data point.
    /// </summary>
    /// <param name="dataPoint">The data point.</param>
    /// <returns>The screen point.</returns>
    public ScreenPoint Transform(DataPoint dataPoint)
    {
        // The inverse of InverseTransform: time axis for X, dB axis for Y.
        lock (SyncRoot)
        {
            return TimeAxis.Transform(dataPoint.X,
                dataPoint.Y, DBAxis);
        }
    }
}
