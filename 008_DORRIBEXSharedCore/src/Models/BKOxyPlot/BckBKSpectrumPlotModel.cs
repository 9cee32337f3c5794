/*
 * Spectrum plot model whose series store is keyed by identifier and series type together. It draws
 * a smoothed red line over the base display, built from the first stored line-series entry.
 */
using DORRIBEX.Shared.Core.Models.OxyPlot;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.BKOxyPlot;

/// <summary>
/// Differentiates between Series with the same identifier but with different types for BKSpectrum.
/// </summary>
public class BckBKSpectrumPlotModel : BKSpectrumPlotModel
{
    #region Constructors

    public BckBKSpectrumPlotModel()
    {

    }

    #endregion Constructors

    #region Methods

    /// <summary>
    /// Duplicates are rejected only when both identifier and type match, so one name can hold a
    /// column entry and a line entry. The check and the insert share SyncRoot.
    /// </summary>
    public override void AddSeries(string identifier, Type seriesType)
    {
        lock (SyncRoot)
        {
            if (SeriesValues.Any(s => s.Key.Item1 == identifier && seriesType == s.Key.Item2))
            {
                throw new ArgumentException("Series already exists with this name");
            }

            SeriesValues.Add((identifier, seriesType), ([], [], new(3), new(0)));
        }
    }

    protected override void RecalculateSeriesDisplay()
    {
        base.RecalculateSeriesDisplay();

        var lineSeries = SeriesValues.FirstOrDefault(s => s.Key.Item2 == typeof(LineSeries));
        AddLineSerie(lineSeries.Value.Item1);
    }

    #endregion Methods

    #region Other private methods

    private void AddLineSerie(IReadOnlyList<double> bandValues)
    {
        if (bandValues != null)
        {
            // Only one line is kept: the first existing LineSeries, or any subclass of it, is
            // removed before the new one is added.
            Series existing = Series.FirstOrDefault(x => x is LineSeries);
            if (existing != null) Series.Remove(existing);
            var lineSeries = new LineSeries()
            {
                XAxisKey = "BandsAxis",
                YAxisKey = "dBAxis",
                StrokeThickness = PlotArea.Width < 165 ? 1 : 2,
                Color = BKColors.SecondaryRed.ToOxyColor(),
                InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline
            };

            // The band index becomes X. float.MinValue marks a missing band and is drawn at -1, so
            // [float.MinValue, 42.5] gives (0,-1) and (1,42.5).
            for (int j = 0; j < bandValues.Count; j++)
            {
                lineSeries.Points.Add(new DataPoint(j, bandValues[j] == float.MinValue ? -1 : bandValues[j]));
            }

            Series.Add(lineSeries);
        }
    }

    #endregion Other private methods
}
