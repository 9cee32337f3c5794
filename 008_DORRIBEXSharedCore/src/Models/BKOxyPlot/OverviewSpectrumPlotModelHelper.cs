/*
 * Extension helpers that turn lists of doubles into OxyPlot series, using each value's list
 * position as its X coordinate. Except in column series, float.MinValue entries become NaN so they
 * leave gaps. When a line, dashed or area input contains such gaps, circle markers are switched on
 * so points between gaps still show; reference dashed curves are the one exception.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OxyPlot;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

public static class OverviewSpectrumPlotModelHelper
{
    public static DataPoint ToDataPoint(this double value, int index)
    {
        // For example, [1, float.MinValue, 3] yields the points (0,1), (1,NaN) and (2,3).
        return new DataPoint(index, value == float.MinValue ? double.NaN : value);
    }
    
    public static void SetMarkerType(List<double> values, LineSeries lineseries,bool isReference = false)
    {
        // Reference curves never get markers, even when they have gaps.
        if (!isReference && values.Any(p => float.MinValue == p || double.IsNaN(p)))
        {
            lineseries.MarkerStroke = lineseries.Color;
            lineseries.MarkerType = MarkerType.Circle;
        }
        else
            lineseries.MarkerType = MarkerType.None;
    }
    
    public static ColumnSeries ToColumnSeries(this List<double> values, OxyColor color)
    {
        // Column values are used as they are, without NaN mapping; a null list gives an empty
        // series.
        var series = new BKColumnSeries
        {
            StrokeThickness = 1,
            StrokeColor = Color.White.ToOxyColor(),
            FillColor = color,
        };

        if (values != null)
        {
            for (var i = 0; i < values.Count; i++)
            {
                series.Items.Add(new ColumnItem
                {
                    Value = values[i],
                    Color = color,
                });
            }    
        }
        
        return series;
    }
    
    public static LineSeries ToLineSeries(this List<double> values, OxyColor color)
    {
        // The lambda increments this captured counter per element, and AddRange enumerates the
        // values once, so the X values run 0 to n-1.
        var counter = 0;
        var lineSeries = new LineSeries
        {
            StrokeThickness = 3,
            Color = color,
        };
        
        if (values != null)
        {
            SetMarkerType(values, lineSeries);
            lineSeries.Points.AddRange(values.Select(v => v.ToDataPoint(counter++)));
        }

        return lineSeries;
    }

    public static AreaSeries ToAreaSeries(this IEnumerable<List<double>> values, OxyColor color)
    {
        var areaSeries = new AreaSeries
        {
            Fill = color,
            StrokeThickness = 0,
        };

        // A single list serves as both bounds, which gives a zero-height area.
        var minValues = values.FirstOrDefault() ?? new List<double>();
        var maxValues = values.LastOrDefault() ?? new List<double>();
        if (minValues.Any(p => float.MinValue == p || double.IsNaN(p)) || maxValues.Any(p => float.MinValue == p || double.IsNaN(p)))
        {
            areaSeries.MarkerStroke = areaSeries.Color;
            areaSeries.MarkerType = MarkerType.Circle;
        }
        else
        {
            areaSeries.MarkerType = MarkerType.None;
        }
        
        var minIndex = 0;
        areaSeries.Points.AddRange(minValues.Select(v => v.ToDataPoint(minIndex++)));

        // Both bounds are indexed from 0, so each upper point lines up with the lower point of the
        // same index.
        var maxIndex = 0;
        areaSeries.Points2.AddRange(maxValues.Select(v => v.ToDataPoint(maxIndex++)));

        return areaSeries;
    }
    
    public static DashedLineSeries ToDottedSeries(this List<double> values, OxyColor color, bool isReference = false)
    {
        var counter = 0;
        var lineSeries = new DashedLineSeries
        {
            StrokeThickness = 3,
            Color = color.ChangeSaturation(1),
        };
        
        SetMarkerType(values, lineSeries, isReference);

        lineSeries.Points.AddRange(values.Select(v => v.ToDataPoint(counter++)));
        
        return lineSeries;
    }
    
    /// <summary>
    /// A thin one-pixel line that never sets markers; float.MinValue values still become gaps.
    /// </summary>
    public static LineSeries ToIncludedLineSeries(this List<double> values, OxyColor color)
    {
        var counter = 0;
        var lineSeries = new LineSeries
        {
            StrokeThickness = 1,
            Color = color.ChangeSaturation(0.8)
        };

        if (values != null)
        {
            lineSeries.Points.AddRange(values.Select(v => v.ToDataPoint(counter++)));
        }

        return lineSeries;
    }
}
