/*
 * Spectrum plot model for an overview view. It keeps raw value lists in SeriesValues, keyed by
 * identifier and series type, and rebuilds the drawn series from them on each recalculation. The
 * drawn series are stacked in this order: one filled min/max area, an optional dashed curve and an
 * optional line. A vertical orange cursor with circles at its top and bottom is placed at
 * SelectedIndex on the band axis on every rebuild. Rebuilds, series registration and axis queries
 * lock SyncRoot. UpdateTheme switches the area fill between its light and dark colours.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public class OverviewSpectrumPlotModel : BKSpectrumPlotModel
{
    protected bool _isLightMode;
    protected readonly BkCursorLine MainCursor;
    protected readonly BkCursorCircles MainCursorTop;
    protected readonly BkCursorCircles MainCursorBottom;
    
    /// <summary>
    /// Holds a single entry, and all rendering reads GraphColors.First(), so these colours apply to
    /// every drawn series.
    /// </summary>
    protected readonly Dictionary<string, GraphColor> GraphColors = new()
    {
        {
            "default", _defaultGraphcolor
        },     
    };
    
    /// <summary>
    /// Fill of both cursor circles; ChangeFrequencyBorderColor replaces it.
    /// </summary>
    private Color _cursorFillColor = BKColors.BKColorGrey244;

    public OverviewSpectrumPlotModel()
    {
        MaxBroadbandPins = 0;
        
        // The band axis runs to the far end of the plot area while the broadband axis is hidden.
        BandsAxis.EndPosition = 1.0;
        BbAxis.IsAxisVisible = false;
        
        MainCursor = new BkCursorLine
        {
            YAxisKey = "dBAxis",
            XAxisKey = "BandsAxis",
            Color = BKColors.PrimaryOrange.ToOxyColor(),
            StrokeThickness = 4,
            Type = LineAnnotationType.Vertical,
            LineStyle = LineStyle.Solid,
            Layer = AnnotationLayer.AboveSeries,
        };

        // The two circle markers share one style and differ only in whether they stick to the top
        // or the bottom edge.
        MainCursorTop = new BkCursorCircles()
        {
            YAxisKey = "dBAxis",
            XAxisKey = "BandsAxis",
            Fill = _cursorFillColor.ToOxyColor(),
            Shape = MarkerType.Circle,
            Stroke = BKColors.PrimaryOrange.ToOxyColor(),
            StrokeThickness = 2.5,
            Size = 4.5,
            StickToTop = true,
            Offset =  0.001,
        };
        
        MainCursorBottom = new BkCursorCircles()
        {
            YAxisKey = "dBAxis",
            XAxisKey = "BandsAxis",
            Fill = _cursorFillColor.ToOxyColor(),
            Shape = MarkerType.Circle,
            Stroke = BKColors.PrimaryOrange.ToOxyColor(),
            StrokeThickness = 2.5,
            Size = 4.5,
            StickToBottom = true,
            Offset =  0.001,
        };
        
        Annotations.Add(MainCursor);
        Annotations.Add(MainCursorTop);
        Annotations.Add(MainCursorBottom);
    }
    
    public override void ChangeFrequencyBorderColor(Color color)
    {
        // The stored colour is reapplied to both circles, because each holds its own converted
        // OxyColor.
        _cursorFillColor = color;
        MainCursorTop.Fill = _cursorFillColor.ToOxyColor();
        MainCursorBottom.Fill = _cursorFillColor.ToOxyColor();
        base.ChangeFrequencyBorderColor(color);
    }

    protected override void RecalculateSeriesDisplay()
    {
        lock (SyncRoot)
        {
            // Series is cleared first; with no raw values the plot stays empty and the cursor
            // positions are left untouched.
            Series.Clear();
            
            if (SeriesValues.Count == 0)
                return;
            
            // All area entries go into one AreaSeries: the first list becomes its lower bound and
            // the last its upper bound. With no area entries, an empty area is still added, so
            // AnySeries reports true once any raw entry exists.
            var areaSeries = SeriesValues.Where(s => s.Key.Item2 == typeof(AreaSeries));
            if(_isLightMode)
                Series.Add(areaSeries.Select(s => s.Value.Item1).ToAreaSeries(GraphColors.First().Value.AreaLight));
            else
                Series.Add(areaSeries.Select(s => s.Value.Item1).ToAreaSeries(GraphColors.First().Value.AreaDark));
            
            // On a dictionary, FirstOrDefault yields a default pair whose Item1 is null, so the
            // null check below covers a missing entry; only the first dashed entry is drawn.
            var dottedLineSeries = SeriesValues.FirstOrDefault(s => s.Key.Item2 == typeof(DashedLineSeries));
            if(dottedLineSeries.Value.Item1 != null)
                Series.Add(dottedLineSeries.Value.Item1.ToDottedSeries(GraphColors.First().Value.Dotted));

            var defaultSeries = SeriesValues.FirstOrDefault(s => s.Key.Item2 == typeof(LineSeries));
            // Without a line entry (a view drawn without its average) only the areas and the
            // dashed curve show; the cursor then centres on the dashed curve.
            if (defaultSeries.Value.Item1 != null)
                Series.Add(defaultSeries.Value.Item1.ToLineSeries(GraphColors.First().Value.line));
            
            
            // Set cursor if not set
            var cursorValues = defaultSeries.Value.Item1 ?? dottedLineSeries.Value.Item1;
            // The cursor is centred only when nothing is selected yet; with 31 values,
            // SelectedIndex becomes 31 / 2 = 15.
            if (SelectedIndex == -1 && cursorValues != null) 
                SelectedIndex = cursorValues.Count / 2;
            
            // The cursor is applied on every rebuild, even when SelectedIndex is still -1.
            MainCursor.X =  SelectedIndex;
            MainCursorBottom.X =  SelectedIndex;
            MainCursorTop.X =  SelectedIndex;
        }
    }
    
    public override void AddSeries(string identifier, Type seriesType)
    {
        lock (SyncRoot)
        {
            // Duplicates are detected by identifier and type together, so one identifier may be
            // registered under different series types.
            if (SeriesValues.Any(s => s.Key.Item1 == identifier && seriesType == s.Key.Item2))
                throw new ArgumentException("Series already exists with this name");
        
            if (seriesType == typeof(BKScatterSeries) || seriesType == typeof(BKColumnSeries))
            {
                base.AddSeries(identifier, seriesType);
                return;
            }

            if (seriesType != typeof(LineSeries) && seriesType != typeof(AreaSeries) && seriesType != typeof(DashedLineSeries))
                throw new ArgumentException("This type of series will never be drawn");
            
            // The new entry gets empty value and label lists plus two ValueHolder objects; its
            // values are filled in elsewhere.
            SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double, string)>(), new ValueHolder(3), new ValueHolder(0)));
        }
    }

    public int GetBandAxisIndex(double screenX)
    {
        lock (SyncRoot)
        {
            // Converts a screen X to a data value and rounds it half away from zero to a band
            // index: 4.5 becomes 5, and -0.6 becomes -1, which the clamp then raises to
            // ActualMinimum.
            var transformedX = (int)Math.Round(BandsAxis.InverseTransform(screenX), MidpointRounding.AwayFromZero);
            return Math.Max((int)BandsAxis.ActualMinimum, Math.Min((int) BandsAxis.ActualMaximum, transformedX));
        }
    }

    public void SetBandLabels(Func<double, bool, bool, string> labelFunction, int bandCount)
    {
        lock (SyncRoot)
        {
            BandsAxis.BkLabelFormatter = labelFunction;
            BandsAxis.Labels.Clear();
            // Adds bandCount null placeholders so the label count matches the bands; the text
            // itself comes from the formatter.
            BandsAxis.Labels.AddRange(new string[bandCount]);
        }
    }

    public string GetBandValue(double dataValue, bool boolVal,  Partition partition)
    {
        lock (SyncRoot)
        {
            // Without a formatter, the label is computed from the partition's frequency range,
            // with the index shifted by OffsetDisplay.
            if (BandsAxis?.BkLabelFormatter == null && partition != null)
                return AxisDescriptor.FrequencyFromDescriptors((int) dataValue + partition.FrequencyRange.OffsetDisplay,
                    partition.FrequencyRange.FirstValue, partition.FrequencyRange.BandwidthDelta);

            return BandsAxis.BkLabelFormatter(dataValue, boolVal, false);
        }
    }

    public void ZoomDBAxis(double min, double max)
    {
        if (double.IsNaN(min) || double.IsNaN(max))
            return;
        
        lock (SyncRoot)
        {
            // OxyPlot's Axis.Zoom does nothing while zooming is disabled. Zooming is therefore
            // enabled for the call and then reset to NativeInteraction.
            DBAxis.IsZoomEnabled = true;
            DBAxis.Zoom(min, max);
            DBAxis.IsZoomEnabled = NativeInteraction;
        }
    }

    public void ClearSeries()
    {
        // Only the raw values and the status-circle annotations are removed; the drawn Series stay
        // until the next rebuild.
        SeriesValues.Clear();
        
        // The matches are copied with ToList so that Annotations can be changed while looping over
        // them.
        var statusCircles = Annotations.Where(a => a is { Tag: string tag } && tag.Contains(StatusCircleTag)).ToList();
        foreach (var circle in statusCircles)
            Annotations.Remove(circle);
    }
    
    public bool AnySeries()
    {
        lock (SyncRoot)
        {
            // This checks the drawn series, not the registered raw values.
            return Series.Any();
        }
    }

    public void SetCursorVisibility(bool visible)
    {
        MainCursor.Hide = !visible;
        MainCursorTop.Hide =  !visible;
        MainCursorBottom.Hide =  !visible;
    }

    /// <summary>
    /// In order: line, dashed, light-mode area (alpha 50) and dark-mode area (alpha 150), so the
    /// dark theme fills more opaquely.
    /// </summary>
    private static GraphColor _defaultGraphcolor = new GraphColor(
        OxyColor.FromRgb(28,80,115),
        OxyColor.FromRgb(73,106,139),
        OxyColor.FromArgb(50,0, 55,90),
        OxyColor.FromArgb(150,0, 55,90)
    );
    
    public void UpdateTheme(bool isLightMode)
    {
        _isLightMode = isLightMode;
        RecalculateSeriesDisplay();
    }
}

/// <summary>
/// Immutable set of the four colours one graph uses, filled through its primary constructor.
/// </summary>
public struct GraphColor(OxyColor line, OxyColor dotted, OxyColor areaLight, OxyColor areaDark)
{
    public OxyColor line { get; } = line;
    public OxyColor Dotted { get; } = dotted;
    public OxyColor AreaLight { get; } = areaLight;
    public OxyColor AreaDark { get; } = areaDark;
}
