/*
 * Extension helpers that fill OxyPlot-based spectrum plot models and build the rating overview
 * list. CreateOverviewCollection turns project averages and measured spectra into one
 * RatingAverageModel per function, each holding its sorted position models. SetSpectrumPlotTo then
 * draws one such model's average plus a minimum/maximum band accumulated across its positions, and
 * scales the level axis through Zoom. SetSpectrum, AddSPCSpectrum and the AddSpectrum overloads
 * each make sure a named series exists before pushing float values, converted to doubles, into it.
 * GetAverages reads the averages cached on the project, loading them through the storage service
 * when asked to or when the cache is empty.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.BKOxyPlot;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using System;
using System.Collections.Generic;
using System.Linq;
using Validation;

namespace DORRIBEX.Shared.Core.ViewModels;
/// <summary>
/// Holds no fields, so every member works only on the plot models, project and collections passed
/// in.
/// </summary>
public static class RatingOverviewViewmodelHelper
{

    #region Regular public methods 



    /// <summary>
    /// Redraws the plot from one overview average. toAdd is prefixed to the Average, Minimum and
    /// Maximum identifiers and is passed on to SetDashedSpectrum and SetAdditionalSpectrum.
    /// </summary>
    public static void SetSpectrumPlotTo(this ResultSpectrumPlotModel plotModel, OverviewAverageModel average, bool showCursor, string toAdd = "", bool IsMaximized = false)
    {

        // A missing average, or one without a spectrum, empties the plot and hides the cursor
        // instead of leaving the previous curves in place.
        if (average?.Spectrum == null)
        {
            plotModel.ClearSeries();
            plotModel.SetCursorVisibility(false);
        }
        else
        {
            plotModel.SetCursorVisibility(showCursor);

            plotModel.RemoveAllSeries(true, true);



            // Called with false, so excluded positions are left out of the drawn minimum/maximum
            // band; Zoom asks again with true, so its axis range counts them.
            var minMax = average.GetPositionsAccumulatedMinMax(false);

            plotModel.RemoveAllStatusCircles();

            // The average is drawn as a line and the position extremes as area series. The extreme
            // arrays are empty when no included position has values, which still adds the series
            // but gives them no points.
            plotModel.AddSpectrum(average.Spectrum, toAdd + "Average", SpectrumType.Linear);

            plotModel.AddSpectrum(minMax.Item1, toAdd + "Minimum", SpectrumType.Area);
            plotModel.AddSpectrum(minMax.Item2, toAdd + "Maximum", SpectrumType.Area);

            plotModel.SetDashedSpectrum(average, toAdd);

            // Only the maximized view clears and redraws the additional series.
            if (IsMaximized)
            {
                plotModel.RemoveAdditionalSeries(true);

                plotModel.SetAdditionalSpectrum(average, toAdd);
            }
            var descriptor = average.Spectrum.AxisDescriptor;


            // The label count follows the average's own number of values, not the descriptor's
            // NoOfBands used in SetSpectrum.
            plotModel.SetBandLabels(descriptor.GetVisibleFrequencyFunction(), average.Spectrum.Values.Count());
            // Any parameter name that contains a T, in any case, gets the T2 scaling; every other
            // name passes default(SuppFunc).
            Zoom(plotModel, average, average.Spectrum.ParameterName.ToUpperInvariant().Contains("T") ? SuppFunc.T2 : default);
        }


    }



    /// <summary>
    /// Draws a single result spectrum. The descriptor, not the spectrum, decides whether the plot
    /// is cleared, so a null spectrum with a descriptor still leaves an empty plot with cursor and
    /// band labels.
    /// </summary>
    public static void SetSpectrum(this ResultSpectrumPlotModel plotModel, CPBSpectrum resultSpectrum, AxisDescriptor axisDescriptor, bool lastScaleWasManual = false, bool HideCursor = false)
    {
        if (axisDescriptor == null)
        {
            plotModel.ClearSeries();
            plotModel.SetCursorVisibility(false);
        }
        else
        {
            // HideCursor set to true leaves the cursor's current visibility as it is rather than
            // hiding it.
            if (!HideCursor)
                plotModel.SetCursorVisibility(true);

            plotModel.RemoveAllSeries(true, true);

            if (resultSpectrum != null)
            {
                // The argument order (name first) binds to the private BKSpectrumPlotModel
                // overload, which turns null Values into an empty array.
                plotModel.AddSpectrum(resultSpectrum.ParameterName, resultSpectrum, SpectrumType.Linear);

                // float.MinValue sentinels and NaN entries are mapped to the opposite extreme so
                // they never win Min or Max. If every entry is invalid, the results stay at those
                // extremes and the fallback range 20 to 120 is used. Example: values 40, NaN, 70
                // give a zoom of 35 to 75.
                var min = resultSpectrum?.Values?.Min(m => m != float.MinValue && !float.IsNaN(m) ? m : float.MaxValue) ?? float.MaxValue;
                var max = resultSpectrum?.Values?.Max(m => m != float.MinValue && !float.IsNaN(m) ? m : float.MinValue) ?? float.MinValue;
                // A manual scale from the previous plot is kept; only an automatic scale is
                // recomputed.
                if (!lastScaleWasManual)
                    plotModel.ZoomDBAxis(min == float.MaxValue ? 20 : min - 5, max == float.MinValue ? 120 : max + 5);
            }
            // Band labels come from the descriptor's NoOfBands even when no spectrum was given.
            plotModel.SetBandLabels(axisDescriptor.GetVisibleFrequencyFunction(), axisDescriptor.NoOfBands);
        }
    }

    /// <summary>
    /// Same steps as the private AddSpectrum below, but for SPC plots: create the series if it is
    /// missing, then push the values. A null spectrum or null Values gives an empty array and a
    /// null status.
    /// </summary>
    public static void AddSPCSpectrum(this SPCResultSpectrumPlot plotmodel, string parameter, CPBSpectrum spectrum, SpectrumType spectrumType)
    {
        if (!plotmodel.SeriesExists(parameter, spectrumType.ToOxyplotType()))
            plotmodel.AddSeries(parameter, spectrumType.ToOxyplotType());
        var values = spectrum?.Values?.Select(x => (double)x).ToArray() ?? new double[] { };
        plotmodel.AddSpectrumValues(parameter, spectrumType.ToOxyplotType(), values, Array.Empty<(double, string)>(), true, default, spectrum?.Status);

    }

    /// <summary>
    /// Used by SetSpectrum. It passes true as the fifth argument to AddSpectrumValues, where the
    /// public ResultSpectrumPlotModel overload passes false.
    /// </summary>
    static void AddSpectrum(this BKSpectrumPlotModel plotmodel, string parameter, CPBSpectrum spectrum, SpectrumType spectrumType)
    {
        if (!plotmodel.SeriesExists(parameter, spectrumType.ToOxyplotType()))
            plotmodel.AddSeries(parameter, spectrumType.ToOxyplotType());

        var values = spectrum?.Values?.Select(x => (double)x).ToArray() ?? new double[] { };
        plotmodel.AddSpectrumValues(parameter, spectrumType.ToOxyplotType(), values, Array.Empty<(double, string)>(), true, default, spectrum?.Status);

    }

    #endregion


    #region public static trivial methods

    public static void AddSpectrum(this ResultSpectrumPlotModel plotModel, CPBSpectrum spectrum, string identifier, SpectrumType spectrumType, bool isReference = false)
    {
        // A null plot or spectrum makes this a no-op.
        if (plotModel == null || spectrum == null)
            return;
        var type = spectrumType.ToOxyplotType();
        if (!plotModel.SeriesExists(identifier, type))
            plotModel.AddSeries(identifier, type);

        // Markers are set on every line series in the plot, not just this identifier's, and are
        // judged from the points each series holds before the values below are added. A series
        // with any NaN point gets cross markers in its own colour. A reference call removes
        // markers from all of them.
        foreach(var s in plotModel.Series.OfType<LineSeries>())
        {
            if (isReference || !s.Points.Any(p => double.IsNaN(p.Y)))
            {
                s.MarkerType = MarkerType.None;
            }
            else
            {
                s.MarkerStroke = s.Color;
                s.MarkerType = MarkerType.Cross;
            }

        }

        plotModel.AddSpectrumValues(identifier, type, spectrum.Values.Select(v => (double)v).ToArray(),
                                    Array.Empty<(double, string)>(), false, default, spectrum.Status);
    }

    /// <summary>
    /// Returns the project's cached averages and loads them at most once per call. forceLoad loads
    /// up front; otherwise a load happens only when the cache is empty. A null project or null
    /// Averages, checked after any forced load, yields a new empty list. A cache that is still
    /// empty after the load is returned as it is.
    /// </summary>
    public static IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> GetAverages(this IProject project, bool forceLoad = false)
    {
        if (forceLoad)
            PELTAVELStorageService.LoadCalculatedAverages(project);

        if (project?.Averages == null)
            return new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();

        if(project.Averages.Any())
            return project.Averages;
        if(!forceLoad)
            PELTAVELStorageService.LoadCalculatedAverages(project);
        return project.Averages;
    }

    #endregion
    #region public static extension methods

    /// <summary>
    /// Builds one RatingAverageModel for each entry of functions, in that order, each with its
    /// average and its measurements as position models. relationList and selectedRelation are read
    /// only when showingRelation is set and the function is T2.
    /// </summary>
    public static MvxObservableCollection<OverviewAverageModel> CreateOverviewCollection(this IEnumerable<SuppFunc> functions,
                                                                                         IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages,
                                                                                         IEnumerable<(CPBSpectrum Spectrum, MeasurementMetadata Measurement)> measurements,
                                                                                         IMvxTextProvider textProvider,
                                                                                         IProject project, bool showingRelation = false, bool showRelations = false,
                                                                                         MvxObservableCollection<string> relationList = null,
                                                                                         string selectedRelation = null)
    {

        // Maps measured spectra to position models. For test types other than Facade and
        // RoomBckMeasurement, a measurement is from this partition only when source room, receiver
        // room and test type all match the current ones, with a missing current room compared as
        // -1. For Facade and background tests the source room is ignored. Linked applies the same
        // test but also requires OriginalProject to equal the project name. Example: a Facade
        // measurement from another project, with matching receiver room and test type, has
        // FromAnotherPartition false and Linked true.
        Func<SuppFunc, IEnumerable<(CPBSpectrum Spectrum, MeasurementMetadata Measurement)>, IEnumerable<OverviewPositionModel>> getOverviewPositions =
             (func, measEnumerable) => measEnumerable.Select(m => new OverviewPositionModel
             {
                 Project = project,
                 Function = func,
                 Excluded = m.Measurement.Excluded,
                 PositionName = PositionHelper.PositionText(project, func, m.Measurement.SourceNumber, m.Measurement.Position, m.Measurement.DecayNumber),
                 Position = m.Measurement.Position,
                 Spectrum = m.Spectrum,
                 Measurement = m.Measurement,
                 Unit = (func == SuppFunc.T2 || func == SuppFunc.LF_t2) ? "s" : "dB",
                 NumberOfDecimals = (func == SuppFunc.T2 || func == SuppFunc.LF_t2) ? 2 : 1,
                 FromAnotherPartition = project.CurrentTestType != SuppTask.Facade && project.CurrentTestType != SuppTask.RoomBckMeasurement ?
                     ((m.Measurement.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1)) &&
                     (m.Measurement.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1)) &&
                     (m.Measurement.TestType == project.CurrentTestType)) != true :
                     (m.Measurement.ReceiverRoomID != (project.CurrentReceiverRoom?.RoomID ?? -1) ||
                     m.Measurement.TestType != project.CurrentTestType),
                 FromAnotherProject = m.Measurement.OriginalProject != project.Name,
                 Linked = project.CurrentTestType != SuppTask.Facade && project.CurrentTestType != SuppTask.RoomBckMeasurement ?
                     ((m.Measurement.SourceRoomID == (project.CurrentSourceRoom?.RoomID ?? -1)) &&
                      (m.Measurement.ReceiverRoomID == (project.CurrentReceiverRoom?.RoomID ?? -1) &&
                      m.Measurement.OriginalProject == project.Name) &&
                      (m.Measurement.TestType == project.CurrentTestType)) != true
                       :
                       (m.Measurement.ReceiverRoomID != (project.CurrentReceiverRoom?.RoomID ?? -1) ||
                     m.Measurement.OriginalProject != project.Name) ||
                     m.Measurement.TestType != project.CurrentTestType,
                 TextProvider = textProvider
             });


        // The T2 pass narrows the averages and measurements for itself alone, so the functions
        // that follow it in the list still see them all.
        var list = new MvxObservableCollection<OverviewAverageModel>(functions.Select(f =>
                                                                                {
                                                                                    var functionAverages = averages;
                                                                                    var functionMeasurements = measurements;
                                                                                    //calculate averages of relation
                                                                                    if (f == SuppFunc.T2)
                                                                                    {
                                                                                        if (showingRelation)
                                                                                        {
                                                                                            // Candidate relations are averages whose key name
                                                                                            // ends with the CalculateUsing name and is not
                                                                                            // exactly three characters long, sorted by source,
                                                                                            // then position. The index in relationList is
                                                                                            // reduced by one, so relationList's first entry has
                                                                                            // no matching average. Example: a selection at index
                                                                                            // 2 picks the second sorted average.
                                                                                            var allAverages = functionAverages.Where(
                                                                                                a => a.Key.Name.EndsWith(project.AppSetup.CalculateUsing.ToString())
                                                                                                && a.Key.Name.Length != 3)
                                                                                                .OrderBy(s => s.Value.SourceNumber)
                                                                                                .ThenBy(r => r.Value.PositionNumber);
                                                                                            var relation = allAverages.ToArray()[relationList.IndexOf(selectedRelation) - 1];

                                                                                            // Averages and measurements are cut down to that
                                                                                            // source/position pair. Measurements are matched
                                                                                            // through their spectrum's numbers, not their
                                                                                            // metadata.
                                                                                            functionAverages = functionAverages.Where(a => a.Value.SourceNumber == relation.Value.SourceNumber &&
                                                                                            a.Value.PositionNumber == relation.Value.PositionNumber);
                                                                                            functionMeasurements = functionMeasurements.Where(a => a.Spectrum.SourceNumber == relation.Value.SourceNumber &&
                                                                                            a.Spectrum.PositionNumber == relation.Value.PositionNumber);
                                                                                        }
                                                                                        else if (showRelations)
                                                                                        {
                                                                                            // Averages whose parameter name ends with the
                                                                                            // function name and is not exactly three characters
                                                                                            // long become pseudo-positions. Only the average
                                                                                            // with exactly the function name stays as this
                                                                                            // function's average.
                                                                                            var allSpecs = functionAverages.Where(
                                                                                                a => a.Value.ParameterName.EndsWith(f.GetFunctionName(project.AppSetup.CalculateUsing))
                                                                                                && a.Value.ParameterName.Length != 3)
                                                                                                .Select(s => s.Value);

                                                                                            functionAverages = functionAverages.Where(a => a.Value.ParameterName == f.GetFunctionName(project.AppSetup.CalculateUsing));
                                                                                            var allMeasurements = new List<(CPBSpectrum Spectrum, MeasurementMetadata Measurement)>();
                                                                                            foreach (var spectrum in allSpecs)
                                                                                            {
                                                                                                // Synthetic metadata uses -1 for MeasurementNumber
                                                                                                // and DecayNumber and carries the current rooms,
                                                                                                // test type and project name, so the partition and
                                                                                                // link checks treat it as local. It is marked
                                                                                                // excluded unless a non-excluded real measurement of
                                                                                                // this function exists at the same source and
                                                                                                // position. That Any runs here, against the
                                                                                                // measurements passed in, before they are replaced
                                                                                                // below.
                                                                                                MeasurementMetadata metadata = new MeasurementMetadata()
                                                                                                {
                                                                                                    MeasurementNumber = -1,
                                                                                                    Function = f,                                                                                                    
                                                                                                    SourceRoomID = project.CurrentSourceRoom != null ? project.CurrentSourceRoom.RoomID : -1,
                                                                                                    ReceiverRoomID = project.CurrentReceiverRoom?.RoomID ?? -1,
                                                                                                    TestType = project.CurrentTestType,
                                                                                                    Excluded = !functionMeasurements.Any(m => m.Measurement.SourceNumber == spectrum.SourceNumber &&
                                                                                                            m.Measurement.Position == spectrum.PositionNumber &&
                                                                                                            m.Measurement.Function == f && !m.Measurement.Excluded),
                                                                                                    SourceNumber = spectrum.SourceNumber,
                                                                                                    Position = spectrum.PositionNumber,
                                                                                                    OriginalProject = project.Name,
                                                                                                    DecayNumber = -1,
                                                                                                };

                                                                                                allMeasurements = allMeasurements.Append((spectrum, metadata)).ToList();
                                                                                            }

                                                                                            // From here the T2 positions are these averages
                                                                                            // rather than the measurements passed in.
                                                                                            functionMeasurements = allMeasurements;
                                                                                        }
                                                                                    }

                                                                                    // The exact key name match is tried first.
                                                                                    // FirstOrDefault on a KeyValuePair sequence returns
                                                                                    // a default pair with a null Value when nothing
                                                                                    // matches, which triggers the suffix fallback. If
                                                                                    // both fail, Spectrum stays null, and
                                                                                    // SetSpectrumPlotTo later clears the plot for this
                                                                                    // model.
                                                                                    var rating = functionAverages.FirstOrDefault(a => a.Key.Name == f.GetFunctionName(project.AppSetup.CalculateUsing));
                                                                                    if (rating.Value == null)// scaling of avg spectrum
                                                                                        rating = functionAverages.FirstOrDefault(a => a.Key.Name.EndsWith(f.GetFunctionName(project.AppSetup.CalculateUsing)));

                                                                                    // T2 and LF_t2 are shown in seconds with two
                                                                                    // decimals and every other function in dB with one;
                                                                                    // the position models use the same rule.
                                                                                    var model = new RatingAverageModel
                                                                                    {
                                                                                        Spectrum = rating.Value,
                                                                                        LocalizedAverage = f.GetLocalFunctionName(),
                                                                                        Unit = (f == SuppFunc.T2 || f == SuppFunc.LF_t2) ? "s" : "dB",
                                                                                        NumberOfDecimals = (f == SuppFunc.T2 || f == SuppFunc.LF_t2) ? 2 : 1,
                                                                                        OverViewPositions = new MvxObservableCollection<OverviewPositionModel>(),
                                                                                        Function = f
                                                                                    };

                                                                                    // Only measurements tagged with this function become
                                                                                    // positions, ordered by source number, then
                                                                                    // position.
                                                                                    if (functionMeasurements != null)
                                                                                        model.OverViewPositions.AddRange(getOverviewPositions(f, functionMeasurements.Where(m => m.Measurement.Function == f)
                                                                                                                                                             .OrderBy(m => m.Measurement.SourceNumber)
                                                                                                                                                             .ThenBy(m => m.Measurement.Position)));
                                                                                    return model;
                                                                                }));

        return list;
    }

    #endregion
    #region private static trivial methods

    /// <summary>
    /// For T2 the level axis is scaled from the position maxima, with excluded positions counted
    /// too; every other case resets the axis to its default. Example: a largest value of 2.0 gives
    /// 0 to 2.2. No values, or a largest value under 1.1, gives 0 to 1 in steps of 0.2.
    /// </summary>
    static void Zoom(this OverviewSpectrumPlotModel plotmodel, OverviewAverageModel average, SuppFunc function)
    {
        if (function == SuppFunc.T2 && average != null)
        {
            var minMax = average.GetPositionsAccumulatedMinMax(true);
            var usedMaximum = minMax.Item2.Any() ? minMax.Item2.Max() : 1;
            if (usedMaximum < 1.1)
            {
                plotmodel.DBAxis.SetScale(0, 1);
                plotmodel.DBAxis.MajorStep = 0.2;
            }
            else
                plotmodel.DBAxis.SetScale(0, (usedMaximum == float.MinValue || double.IsNaN(usedMaximum) ? 1 : usedMaximum) * 1.1);
        }
        else
            plotmodel.SetDBAxisToDefault();

    }


    /// <summary>
    /// Folds the overview positions, plus the LF positions when present, into per-band minimum and
    /// maximum arrays; ignoreExcluded set to true keeps excluded positions in the fold. The first
    /// position with values seeds both arrays with separate copies, so in-place updates to one
    /// never change the other, and the arrays keep that position's band count. Positions before the
    /// seed are skipped, and both arrays are empty if no position has values.
    /// </summary>
    static (double[], double[]) GetPositionsAccumulatedMinMax(this OverviewAverageModel average, bool ignoreExcluded)
    {
        var positions = average.OverViewPositions.ToList();
        if (average.LFPositions != null)
            positions.AddRange(average.LFPositions);

        return positions
               .Aggregate((new double[] { }, new double[] { }), (accumulator, pos) =>
           {
               if (pos.Excluded && !ignoreExcluded)
                   return accumulator;

               if (!accumulator.Item1.Any() && pos.Spectrum?.Values != null)
               {
                       var doubles = pos.Spectrum.Values.Select(v => (double)v);
                       return (doubles.ToArray(), doubles.ToArray());
               }
               for (int i = 0; i < accumulator.Item1.Count(); i++)
               {
                       // For each band, an undefined position value keeps the running value, an
                       // undefined running value is replaced, and otherwise Math.Min applies.
                       // Example: a running minimum of 3, NaN and a position of 5, 2 give 3, 2.
                       accumulator.Item1[i] = IsUnDefined(pos.Spectrum?.Values, i) ? accumulator.Item1[i] :
                                              IsUnDefined(accumulator.Item1, i) ? pos.Spectrum.Values[i] :
                                              Math.Min(accumulator.Item1[i], pos.Spectrum.Values[i]);
                       // The maximum follows the same rule, so a running NaN is replaced as well.
                       accumulator.Item2[i] = IsUnDefined(pos.Spectrum?.Values, i) ? accumulator.Item2[i] :
                                              IsUnDefined(accumulator.Item2, i) ? pos.Spectrum.Values[i] :
                                              Math.Max(accumulator.Item2[i], pos.Spectrum.Values[i]);

               }
                   return accumulator;

           });
    }

    /// <summary>
    /// A band counts as undefined when the array is null or the value is the float.MinValue
    /// sentinel, NaN or infinite. The double overload compares against the same float sentinel
    /// widened to double.
    /// </summary>
    static bool IsUnDefined(float[] values, int index) => values == null || values[index] == float.MinValue || double.IsNaN(values[index]) || double.IsInfinity(values[index]);
    static bool IsUnDefined(double[] values, int index) => values == null || values[index] == float.MinValue || double.IsNaN(values[index]) || double.IsInfinity(values[index]);

    #endregion
}
