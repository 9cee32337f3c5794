/*
 * Spectrum plot model for result views. It rebuilds its OxyPlot series from the stored band values
 * keyed by identifier and series type. Under the SyncRoot lock, it clears the series and re-adds
 * area, dashed, line and column series in that order, so later series draw on top. It then places
 * the main cursors on SelectedIndex, picking a midpoint the first time data exists. AddSeries
 * registers a new empty entry that later updates fill before the next rebuild.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Helpers;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Drawing;
using System;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot
{
    public class ResultSpectrumPlotModel : OverviewSpectrumPlotModel
    {
        public bool IsReference { get; set; } = false;

        /// <summary>
        /// Holds SyncRoot throughout, so series changes from AddSeries cannot interleave with a
        /// rebuild.
        /// </summary>
        protected override void RecalculateSeriesDisplay()
        {
            lock (SyncRoot)
            {
                Series.Clear();
                if (SeriesValues.Count > 0)
                {
                    var areaValues = SeriesValues.Where(s => s.Key.type == typeof(AreaSeries));
                    if (areaValues != null)
                    {
                        // The area fill colour comes from the first GraphColors entry, in its
                        // light or dark variant depending on the current mode.
                        if (_isLightMode)
                            Series.Add(OverviewSpectrumPlotModelHelper.ToAreaSeries(
                                areaValues.Select(s => s.Value.bandValues),
                                GraphColors.First().Value.AreaLight
                            ));
                        else
                            Series.Add(OverviewSpectrumPlotModelHelper.ToAreaSeries(
                               areaValues.Select(s => s.Value.bandValues),
                               GraphColors.First().Value.AreaDark
                           ));
                    }

                    // When no entry has this type, FirstOrDefault yields the default pair, whose
                    // bandValues is null. The null check therefore detects that the series is
                    // absent.
                    var dottedSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(DashedLineSeries));
                    if (dottedSeries.Value.bandValues != null)
                        Series.Add(OverviewSpectrumPlotModelHelper.ToDottedSeries(dottedSeries.Value.bandValues,
                            BKColors.PrimaryGreen.ToOxyColor(),
                            IsReference));

                    var lineSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(LineSeries));
                    if (lineSeries.Value.bandValues != null)
                        Series.Add(OverviewSpectrumPlotModelHelper.ToLineSeries(lineSeries.Value.bandValues,
                            Color.FromArgb(0, 55, 90).ToOxyColor()));
                    
                    var columnSeries = SeriesValues.FirstOrDefault(s => s.Key.type == typeof(BKColumnSeries));
                    if (columnSeries.Value.bandValues != null)
                        Series.Add(OverviewSpectrumPlotModelHelper.ToColumnSeries(columnSeries.Value.bandValues,
                            Color.FromArgb(0, 55, 90).ToOxyColor()));

                    // On the first rebuild with data, the cursor starts in the middle of the line
                    // series, falling back to the dotted series. For example, 31 bands give index
                    // 31 / 2 = 15.
                    if (SelectedIndex == -1 && (lineSeries.Value.bandValues != null || dottedSeries.Value.bandValues != null))
                        SelectedIndex = lineSeries.Value.bandValues != null ? lineSeries.Value.bandValues.Count /2 : dottedSeries.Value.bandValues.Count / 2;
                }
                // Runs even when there are no series, so the cursors follow SelectedIndex, which
                // may still be -1.
                MainCursor.X = SelectedIndex;
                MainCursorBottom.X = SelectedIndex;
                MainCursorTop.X = SelectedIndex;
            }
        }
        
        public override void AddSeries(string identifier, Type seriesType)
        {
            lock (SyncRoot)
            {   
                // New entries start with empty band and label lists and fresh value holders, keyed
                // by the identifier and series type pair.
                SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double, string)>(), new ValueHolder(3), new ValueHolder(0)));
            }
        }

        public bool IsCursorVisibile()
        {
            // Reports visibility based only on the main cursor's Hide flag.
            return !MainCursor.Hide;
        }
    }
}
