/*
 * Adds a smoothed line over the column series of the office spectrum plot. AddSeries registers the
 * line data per identifier and type, and each redraw rebuilds the line from the band values of the
 * first registered LineSeries entry. In Rasti format with black-and-white report colours set, it
 * then recolours the first column series and the line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// A class for representing a spectrum for written reports. Extends the office spectrum with a line series
    /// drawn over the band values.
    /// </summary>
    public class BckBKSpectrumPlotModelOffice : BKSpectrumPlotModelOffice
    {
        public BckBKSpectrumPlotModelOffice(IPlotService plotService, IProjectService projectService) : base(plotService, projectService)
        {
        }

        /// <summary>
        /// Runs under SyncRoot and rejects a second entry with the same identifier and type, so one
        /// identifier can be used once per series type.
        /// </summary>
        public override void AddSeries(string identifier, Type seriesType)
        {
            lock (SyncRoot)
            {
                if (SeriesValues.Any(s => s.Key.id == identifier && seriesType == s.Key.type))
                    throw new ArgumentException("Series already exists with this name");

                SeriesValues.Add((identifier, seriesType), (new List<double>(), new List<(double value, string weighting)>(), new ValueHolder(3), new ValueHolder(0)));
            }
        }

        protected override void RecalculateSeriesDisplay()
        {
            base.RecalculateSeriesDisplay();

            // If no LineSeries entry is registered, FirstOrDefault returns a default pair whose
            // bandValues is null, so AddLineSerie only removes the old line.
            var lineSeriesValues = SeriesValues
                .FirstOrDefault(s => s.Key.type == typeof(LineSeries)).Value.bandValues;

            AddLineSerie(lineSeriesValues);

            if (_currentFormat == BKSpectrumPlotModel.SpectrumFormats.Rasti && BlackAndWhiteGraphColorsInReport)
            {
                //Black and white columns and line
                var columnSeries = Series.OfType<BKColumnSeries>().FirstOrDefault();
                foreach (var item in columnSeries.Items)
                    item.Color = OxyColors.Black;
                var lineSeries = Series.OfType<LineSeries>().FirstOrDefault();
                lineSeries.Color = OxyColors.Gray;
            }
        }

        private void AddLineSerie(IReadOnlyList<double> bandValues)
        {
            // The line is removed and added again on every recalculation, so the plot never holds
            // two line series.
            if (Series.Any(x => x is LineSeries))
                Series.Remove(Series.First(x => x is LineSeries));

            if (bandValues != null)
            {
                // Plot areas narrower than 165 get a 1-unit stroke; 165 or wider get 2.
                var lineSerie = new LineSeries { XAxisKey = "BandsAxis", StrokeThickness = PlotArea.Width < 165 ? 1 : 2, Color = ColorHelper.ToOxyColor(BKColors.SecondaryRed), InterpolationAlgorithm = InterpolationAlgorithms.CanonicalSpline };

                for (int i = 0; i < bandValues.Count; i++)
                {
                    // Points sit at band index i, so band 0 is at x = 0. A value equal to
                    // float.MinValue is drawn at -1.
                    lineSerie.Points.Add(new DataPoint(i, bandValues[i] == float.MinValue ? -1 : bandValues[i]));
                }

                Series.Add(lineSerie);
            }
        }
    }
}
