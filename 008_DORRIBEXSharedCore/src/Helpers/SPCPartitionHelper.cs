/*
 * Extension helpers draw an SPC average model onto an overview spectrum plot and trim spectra to
 * the configured SPC band range. SetSpectrumPlotTo drives the drawing: it adds min and max area
 * spectra over selected positions, a dashed spectrum for the selected position and, when
 * maximized, one line per position, then sets band labels. AdjustSpectrum copies the band window
 * between the setup's bottom and top indices into a new spectrum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class SPCPartitionHelper
    {
        public static void SetSpectrumPlotTo(this OverviewSpectrumPlotModel plotModel,
            SPCOverviewAverageModel average, bool showCursor, string toAdd = "", bool IsMaximized = false, double dbMax = Double.NaN, double dbMin = Double.NaN)
        {
	        plotModel.SetCursorVisibility(showCursor);

	        // Min and max cover only selected positions, LF positions included.
	        var (min, max) = average.GetPositionsAccumulatedMinMax();

	        plotModel.RemoveAllStatusCircles();
	        PartitionOverviewViewModelHelper.AddSpectrum(plotModel, min, $"{toAdd}Minimum", SpectrumType.Area);

	        PartitionOverviewViewModelHelper.AddSpectrum(plotModel, max, $"{toAdd}Maximum", SpectrumType.Area);
	        plotModel.SetDashedSpectrum(average, toAdd);

	        // When maximized, existing additional series are removed first, then one line is added
	        // per position.
	        if (IsMaximized)
	        {
		        plotModel.RemoveAdditionalSeries(true);
		        plotModel.SetAdditionalSpectrum(average, toAdd);
	        }

	        // The band axis and count come from the first position's spectrum, falling back to the
	        // average's own spectrum. With neither, zero bands are labelled.
	        var axisDescriptor = average.OverViewPositions?.FirstOrDefault()?.Spectrum?.AxisDescriptor ??
	                             average.Spectrum?.AxisDescriptor;
	        plotModel.SetBandLabels(PartitionOverviewViewModelHelper.GetVisibleFrequencyFunction(axisDescriptor),
		        average.OverViewPositions?.FirstOrDefault()?.Spectrum?.Values.Count() ??
		        average.Spectrum?.Values.Count() ?? 0);
        }

        public static void SetDashedSpectrum(this OverviewSpectrumPlotModel plotModel,
            SPCOverviewAverageModel average, string toAdd = "")
        {
            // With no selected position or no values, an empty dashed series is still added under
            // the same name.
            var selectedPosition = average?.OverViewPositions?.FirstOrDefault(p => p.Selected);
            if (selectedPosition?.Spectrum?.Values == null)
                PartitionOverviewViewModelHelper.AddSpectrum(plotModel, new double[0],
                    toAdd + "Selected", SpectrumType.Dashed);
            else
                PartitionOverviewViewModelHelper.AddSpectrum(plotModel,
                    selectedPosition?.Spectrum, toAdd + "Selected", SpectrumType.Dashed, false);
        }

        public static void SetAdditionalSpectrum(this OverviewSpectrumPlotModel plotModel,
            SPCOverviewAverageModel average, string toAdd = "")
        {
            var additionalPositions = average?.OverViewPositions;
            if (additionalPositions != null)
                foreach (var position in additionalPositions)
                {
                    // Each series name ends with the position name, which keeps one series per
                    // position apart.
                    if (position?.Spectrum?.Values != null)
                        PartitionOverviewViewModelHelper.AddSpectrum(plotModel, position?.Spectrum,
                            toAdd + "Additional" + position.PositionName,
                            SpectrumType.Linear, false);
                }
        }

        private static (double[] min, double[] max) GetPositionsAccumulatedMinMax(
            this SPCOverviewAverageModel average)
        {
	        // OverViewPositions must be non-null here. The copy keeps AddRange from changing the
	        // model's own collection.
	        var positions = average.OverViewPositions.ToList();
	        if (average.LFPositions != null)
		        positions.AddRange(average.LFPositions);
	        // The first selected position with values seeds both arrays, and later selected
	        // positions lower min and raise max band by band, skipping their undefined bands.
	        // Example: [50, 45] then [40, 60] gives min [40, 45] and max [50, 60]. With no
	        // selected position both arrays stay empty.
	        var result = positions
                .Aggregate((min: new double[0], max: new double[0]), (accumulator, pos) =>
                {
                    if (!pos.Selected) return accumulator;
                    // Two separate copies are made so that min and max can be updated
                    // independently in place.
                    if (!accumulator.min.Any() && pos.Spectrum?.Values != null)
                    {
                        var s = pos.Spectrum.Values.Select(v => (double)v);
                        return (s.ToArray(), s.ToArray());
                    }
                    for (var i = 0;
                        i < accumulator.min.Count();
                        i++)
                    {
                        // An undefined accumulated min band takes the next defined value.
                        accumulator.min[i] = IsUnDefined(pos.Spectrum?.Values, i)
                            ? accumulator.min[i]
                            : IsUnDefined(accumulator.min, i)
                                ? pos.Spectrum.Values[i]
                                : Math.Min(accumulator.min[i], pos.Spectrum.Values[i]);
                        accumulator.max[i] = IsUnDefined(pos.Spectrum?.Values, i)
                            ? accumulator.max[i]
                            : Math.Max(accumulator.max[i], pos.Spectrum.Values[i]);
                    }

                    return accumulator;
                });

	        return result;
        }

        public static void SetFrequency(this IEnumerable<SPCOverviewAverageModel> averages, string frequency)
        {
	        foreach (var average in averages)
		        average.Frequency = frequency;
        }

         /// <summary>
         /// A band is undefined when the array is null or the value is float.MinValue, NaN or
         /// infinite.
         /// </summary>
         private static bool IsUnDefined(float[] values, int index)
        {
            return (!(values != null && values[index] != float.MinValue &&
                      !double.IsNaN(values[index]))) || double.IsInfinity(values[index]);
        }

        /// <summary>
        /// The double overload uses the same float.MinValue sentinel for accumulated arrays.
        /// </summary>
        private static bool IsUnDefined(double[] values, int index)
        {
            return (!(values != null && values[index] != float.MinValue &&
                      !double.IsNaN(values[index]))) || double.IsInfinity(values[index]);
        }

        /// <summary>
        /// cutt values to spctbottom to spectop
        /// </summary>
        public static CPBSpectrum AdjustSpectrum(this CPBSpectrum spectrum, ProjectAppSetup appSetup)
        {
	        if (spectrum == null)
		        return null;
	        try
	        {
		        var start = appSetup.SPCBottomFrequency;
		        // The top index is inclusive. Example: bottom 5 and top 30 give 26 bands starting
		        // at source index 5.
		        var count = appSetup.SPCTopFrequency - start + 1;
		        var values = new float[count];
		        var status = new long[count];
		        for (int i = 0;
			        i < count;
			        i++)
		        {
			        values[i] = spectrum.Values[i + start];
			        // A missing status array gives status 0 for every band.
			        status[i] = spectrum.Status != null ? spectrum.Status[i + start] : 0;
		        }

		        // The new axis starts `start` bands later and keeps the original delta.
		        var axisDescriptor = new AxisDescriptor(spectrum.AxisDescriptor.AxisType,
			        spectrum.AxisDescriptor.FirstValue + start, 
			        spectrum.AxisDescriptor.Delta,
			        count);

		        return new CPBSpectrum
		        {
			        Values = values,
			        Status = status,
			        AxisDescriptor = axisDescriptor,
			        ParameterName = spectrum.ParameterName,
			        BBParameters = spectrum.BBParameters,
					LocalName = spectrum.LocalName
				};
	        }
	        catch (Exception e)
	        {
		        // Any exception, such as a top index past the spectrum's end, returns null, the
		        // same as a null input.
		        return null;
	        }
        }
    }
}
