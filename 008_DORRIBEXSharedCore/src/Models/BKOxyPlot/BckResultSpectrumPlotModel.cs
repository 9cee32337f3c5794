/*
 * Result spectrum plot model that rebuilds its display from a store keyed by identifier and type.
 * It adds columns from the first BKColumnSeries entry, then a smoothed red line from the first
 * LineSeries entry. The cursor is hidden from construction on.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using OxyPlot;
using OxyPlot.Series;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

/// <summary>
/// Differentiates between Series with the same identifier but with different types for ResultSpectrum.
/// </summary>
public class BckResultSpectrumPlotModel : ResultSpectrumPlotModel
{
    #region Constructors

    public BckResultSpectrumPlotModel()
    {
        SetCursorVisibility(false);
    }

    #endregion Constructors

    #region Methods
    protected override void RecalculateSeriesDisplay()
    {
        lock (SyncRoot)
        {
            // Everything is cleared and rebuilt under SyncRoot, so an empty store leaves an empty
            // plot.
            Series.Clear();

            if (SeriesValues.Count == 0)
            {
                return;
            }

            var columnSeries = SeriesValues.FirstOrDefault(s => s.Key.Item2 == typeof(BKColumnSeries));
            TryAddColumnSeries(columnSeries.Value.Item1, columnSeries.Value.Item2, [], false);

            var lineSeries = SeriesValues.FirstOrDefault(s => s.Key.Item2 == typeof(LineSeries));
            AddLineSerie(lineSeries.Value.Item1);
        }
    }

    #endregion Methods

    #region Other private methods

    private void AddLineSerie(IReadOnlyList<double> bandValues)
    {
        if (bandValues != null)
        {
            // Area series derive from LineSeries, so they are excluded explicitly and only a
            // non-area line is replaced.
            Series existing = Series.FirstOrDefault(x => x is not AreaSeries && x is LineSeries);
            if (existing != null) Series.Remove(existing);
            // No YAxisKey is set, so this line uses the model's default vertical axis. Stroke
            // width drops to 1 when the plot area is narrower than 165.
            var lineSeries = new LineSeries()
            {
                XAxisKey = "BandsAxis",
                StrokeThickness = PlotArea.Width < 165 ? 1 : 2,
                Color = BKColors.SecondaryRed.ToOxyColor(),
                InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
            };

            for (int j = 0; j < bandValues.Count; j++)
            {
                lineSeries.Points.Add(new DataPoint(j, bandValues[j] == float.MinValue ? -1 : bandValues[j]));
            }

            Series.Add(lineSeries);
        }
    }

    #endregion Other private methods
}
