/*
 * Extension helpers that connect overview view models to the spectrum plot and build their data.
 * CreateOverviewCollection and GetAverages turn a project's stored averages and measurements into
 * one OverviewAverageModel with ordered position entries. SetSpectrumPlotTo then draws that model:
 * the average, a min/max envelope, the selected position and, when maximized, every included
 * position. It also sets band labels and the vertical range. Series are found by identifier
 * strings, so each set of series in one plot shares the toAdd prefix. Callers may call these
 * methods again on the same plot, because AddSpectrum only creates a series when its identifier
 * and type are missing.
 */
namespace DORRIBEX.Shared.Core.ViewModels
{
    using Cheesebaron.MvxPlugins.DeviceInfo;
    using Helpers;
    using MvvmCross;
    using MvvmCross.Localization;
    using MvvmCross.ViewModels;
    using Models;
    using Models.BKOxyPlot;
    using Models.PostProcessing;
    using OxyPlot;
    using OxyPlot.Axes;
    using Services.Measuring;
    using Services.WebXi.Measurements;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System;
    using Enums;
    using SuppFunc = DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppFunc;

    public static class PartitionOverviewViewModelHelper
    {
        /// <summary>
        /// Creates the series the first time an identifier and type are seen, then pushes the raw
        /// band values with no extra labels, an empty color and no status.
        /// </summary>
        public static void AddSpectrum(this OverviewSpectrumPlotModel plotModel, double[] bandValues, string identifier, SpectrumType spectrumType)
        {
            if (plotModel == null)
            {
                return;
            }

            var oxyType = spectrumType.ToOxyplotType();

            if (!plotModel.SeriesExists(identifier, oxyType))
            {
                plotModel.AddSeries(identifier, oxyType);
            }

            plotModel.AddSpectrumValues(identifier, oxyType, bandValues, new (double, string)[0], false, Color.Empty, null);
        }

        /// <summary>
        /// On a null plot or spectrum this returns without creating a series. The marker pass runs
        /// over every line series in the model, not just this identifier, and before the new values
        /// are added.
        /// </summary>
        public static void AddSpectrum(this OverviewSpectrumPlotModel plotModel, CPBSpectrum spectrum, string identifier, SpectrumType spectrumType, bool isReference = false)
        {
            if (plotModel == null || spectrum == null)
            {
                return;
            }

            var oxyType = spectrumType.ToOxyplotType();

            if (!plotModel.SeriesExists(identifier, oxyType))
            {
                plotModel.AddSeries(identifier, oxyType);
            }

            // A series with NaN points gets circle markers in its own line color, so points
            // between the gaps still show. A reference call sets every line series to have no
            // marker.
            foreach (var lineSeries in plotModel.Series.OfType<OxyPlot.Series.LineSeries>())
            {
                if (!isReference && lineSeries.Points.Any(p => double.IsNaN(p.Y)))
                {
                    lineSeries.MarkerStroke = lineSeries.Color;
                    lineSeries.MarkerType = MarkerType.Circle;
                }
                else
                {
                    lineSeries.MarkerType = MarkerType.None;
                }
            }

            plotModel.AddSpectrumValues(identifier, oxyType, spectrum.Values.Select(v => (double)v).ToArray(), new (double, string)[0], false, Color.Empty, spectrum.Status);
        }

        /// <summary>
        /// When there is no average spectrum and noAverage is false, the plot is emptied and the
        /// cursor hidden. Otherwise the series are drawn in a fixed order, and the band labels and
        /// vertical range come from the average spectrum, or from the first position when noAverage
        /// is set.
        /// </summary>
        public static void SetSpectrumPlotTo(this OverviewSpectrumPlotModel plotModel, OverviewAverageModel average, bool showCursor, string toAdd = "", bool IsMaximized=false, double dbMax=double.NaN, double dbMin=double.NaN, bool noAverage = false)
        {
            if (average?.Spectrum == null && !noAverage)
            {
                plotModel.ClearSeries();
                plotModel.SetCursorVisibility(false);
                return;
            }

            plotModel.SetCursorVisibility(showCursor);
            // The envelope is computed with IgnoreSelected true, so every excluded position is
            // left out of it, even a selected one.
            var (minimum, maximum) = average.GetPositionsAccumulatedMinMax(true);

            // Old status circles are removed before the spectra below are re-added with their
            // current Status.
            plotModel.RemoveAllStatusCircles();

            if (!noAverage)
            {
                plotModel.AddSpectrum(average.Spectrum, $"{toAdd}Average", SpectrumType.Linear); 
            }

            plotModel.AddSpectrum(minimum, $"{toAdd}Minimum", SpectrumType.Area);
            plotModel.AddSpectrum(maximum, $"{toAdd}Maximum", SpectrumType.Area);

            plotModel.SetDashedSpectrum(average, toAdd);

            if (IsMaximized)
            {
                // The per-position series are dropped and rebuilt, so positions that have since
                // been excluded disappear from the maximized view.
                plotModel.RemoveAdditionalSeries(true);
                plotModel.SetAdditionalSpectrum(average, toAdd);
            }

            if (noAverage)
            {
                var desc = average.OverViewPositions.FirstOrDefault()?.Spectrum?.AxisDescriptor;
                if (desc != null)
                {
                    plotModel.SetBandLabels(desc.GetVisibleFrequencyFunction(), average.OverViewPositions.FirstOrDefault()?.Spectrum?.Values.Count() ?? 0);
                }
            }
            else
            {
                var desc = average.Spectrum.AxisDescriptor;
                plotModel.SetBandLabels(desc.GetVisibleFrequencyFunction(), average.Spectrum.Values.Count());
                // An explicit range is used only when both limits are given. Otherwise, a
                // parameter name containing "T" is zoomed as a time quantity and anything else
                // gets the default level axis.
                if (!double.IsNaN(dbMin) && !double.IsNaN(dbMax))
                    plotModel.SetDBRange(dbMin, dbMax);
                else
                    plotModel.Zoom(average, average.Spectrum.ParameterName!.ToUpperInvariant().Contains("T") ? SuppFunc.LF_t2 : SuppFunc.Ls);
            }
        }

        /// <summary>
        /// The returned function maps an axis value to a band label. Value 2.6 rounds to band 3,
        /// which is index FirstValue + 3. It returns an empty string when the band should not be
        /// labelled.
        /// </summary>
        public static Func<double, bool, bool, string> GetVisibleFrequencyFunction(this AxisDescriptor descriptor)
        {
            return (value, force, formatted) =>
            {
                var rounded = (int)Math.Round(value, MidpointRounding.AwayFromZero);

                var index = descriptor.FirstValue + rounded;
                var freqConverter = new FrequencyIndexConverter("", "k", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                var isFrequency = freqConverter.IsDisplayFrequencyIndex(descriptor.Delta, index);

                // A band qualifies if the converter marks it as a display frequency, or if it is
                // the first or last band. Bands 1 and NoOfBands-2 are then still suppressed, so
                // with 21 bands, bands 1 and 19 are blank unless forced.
                if (((isFrequency || rounded == 0) || rounded == descriptor.NoOfBands - 1) || force)
                {
                    if (((rounded == 0 || rounded > 1) && rounded != (descriptor.NoOfBands - 2)) || force)
                    {
                        // When formatted is true, the converter's text is used, with an empty unit
                        // and a "k" suffix and the current culture's decimal separator. When it is
                        // false, the plain frequency comes from the descriptor.
                        return formatted ? freqConverter.Get(descriptor.Delta, index) : AxisDescriptor.FrequencyFromDescriptors(rounded, descriptor.FirstValue, descriptor.Delta);
                    }
                }

                return string.Empty;
            };
        }

        /// <summary>
        /// Uses the first selected position. With no selection or no values, an empty array is
        /// still pushed under the "Selected" identifier instead of skipping the call.
        /// </summary>
        public static void SetDashedSpectrum(this OverviewSpectrumPlotModel plotModel, OverviewAverageModel average, string toAdd = "")
        {
            var selectedPosition = average?.OverViewPositions?.FirstOrDefault(p => p.Selected);

            if (selectedPosition?.Spectrum?.Values == null)
            {
                plotModel.AddSpectrum(new double[0], $"{toAdd}Selected", SpectrumType.Dashed);
            }
            else
            {
                plotModel.AddSpectrum(selectedPosition?.Spectrum, $"{toAdd}Selected", SpectrumType.Dashed);
            }
        }
        /// <summary>
        /// Adds one linear series per included position that has values, named "{toAdd}Additional"
        /// plus the position name. Positions with the same name therefore write into the same
        /// series.
        /// </summary>
        public static void SetAdditionalSpectrum(this OverviewSpectrumPlotModel plotModel, OverviewAverageModel average, string toAdd = "")
        {
            var collection = average?.OverViewPositions;

            if (collection != null)
            {
                foreach (var position in collection)
                {
                    if (position?.Spectrum?.Values != null && !position.Excluded)
                    {
                        plotModel.AddSpectrum(position?.Spectrum, $"{toAdd}Additional" + position.PositionName, SpectrumType.Linear);
                    }
                }
            }
        }
        
        /// <summary>
        /// The identifier carries the prefix twice, so toAdd "A" gives "AAdditionalA". A null
        /// spectrum adds nothing.
        /// </summary>
        public static void SetAdditionalSpectrum(this OverviewSpectrumPlotModel plotModel, CPBSpectrum spectrum, string toAdd = "")
        {
            if (spectrum != null)
            {
                plotModel.AddSpectrum(spectrum, $"{toAdd}Additional" + toAdd, SpectrumType.Linear);
            }
        }

        /// <summary>
        /// Removes the series that SetAdditionalSpectrum adds, using the same call
        /// SetSpectrumPlotTo makes before rebuilding them in maximized mode.
        /// </summary>
        public static void ClearAdditionalSpectrum(this OverviewSpectrumPlotModel plotModel)
        {
            plotModel.RemoveAdditionalSeries(true);
        }

        /// <summary>
        /// A band counts as undefined when the array is null or the value is float.MinValue, NaN or
        /// infinite. float.MinValue works as a "no value" marker.
        /// </summary>
        private static bool IsUnDefined(float[]? values, int index)
        {
            return values is null || values[index] == float.MinValue || double.IsNaN(values[index]) || double.IsInfinity(values[index]);
        }

        private static bool IsUnDefined(double[]? values, int index)
        {
            return values is null || values[index] == float.MinValue || double.IsNaN(values[index]) || double.IsInfinity(values[index]);
        }

        /// <summary>
        /// Positions and LF positions are folded into per-band minimum and maximum arrays. With no
        /// usable positions, both arrays are empty.
        /// </summary>
        private static (double[] minimum, double[] maximum) GetPositionsAccumulatedMinMax(this OverviewAverageModel average, bool IgnoreSelected = false)
        {
            var positionVariable = average.OverViewPositions.ToList();
            if (average.LFPositions != null)
            {
                positionVariable.AddRange(average.LFPositions);
            }

            var minMax = positionVariable.Aggregate((minimum: new double[0], maximum: new double[0]), (accumulator, pos) =>
            {
                // With IgnoreSelected true, every excluded position is skipped. With false, an
                // excluded position still counts while it is selected.
                if (IgnoreSelected ? pos.Excluded : pos.Excluded && !pos.Selected)
                {
                    return accumulator;
                }

                // The first position with values seeds both arrays. Two separate ToArray calls
                // keep the minimum and the maximum in distinct arrays, because both are changed in
                // place below.
                if (!accumulator.minimum.Any() && pos.Spectrum?.Values != null)
                {
                    var collection = pos.Spectrum.Values.Select(v => (double)v);
                    return (collection.ToArray(), collection.ToArray());
                }

                // The seed's length fixes the band count. For example, an accumulated minimum of
                // [3, float.MinValue] and a position with [5, 2] give a minimum of [3, 2] and a
                // maximum of [5, 2]. The maximum needs no undefined check on the accumulator
                // because float.MinValue loses any Math.Max against a real value.
                for (int i = 0; i < accumulator.minimum.Count(); i++)
                {
                    accumulator.minimum[i] = IsUnDefined(pos.Spectrum?.Values, i) ? accumulator.minimum[i] : IsUnDefined(accumulator.minimum, i) ? pos.Spectrum.Values[i] : Math.Min(accumulator.minimum[i], pos.Spectrum.Values[i]);
                    accumulator.maximum[i] = IsUnDefined(pos.Spectrum?.Values, i) ? accumulator.maximum[i] : Math.Max(accumulator.maximum[i], pos.Spectrum.Values[i]);
                }

                return accumulator;
            });
            return minMax;
        }

        /// <summary>
        /// Returns a collection holding exactly one OverviewAverageModel, whose positions come from
        /// the own measurements followed by the linked ones.
        /// </summary>
        public static MvxObservableCollection<OverviewAverageModel> CreateOverviewCollection(this IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> averages, SuppFunc function, IEnumerable<(CPBSpectrum, MeasurementMetadata)>? measurements, IEnumerable<(CPBSpectrum, MeasurementMetadata)>? linkedMeasurements, IMvxTextProvider textProvider, IProject project, bool showingRelation = false, bool showRelations = false, MvxObservableCollection<string>? relationList = null, string? selectedRelation = null)
        {
            // The measurement-plan path applies only on non-handheld devices, and only when the
            // plan has steps for the project's current function.
            var isLPFunction = Mvx.IoCProvider.Resolve<IDeviceInfo>().DeviceType != DeviceType.Handheld && project.AppSetup?.MeasurementPlan?.Steps != null && project.AppSetup.MeasurementPlan.Steps.ContainsKey(project.CurrentFunction);

            if (isLPFunction)
            {
                var newMeasurements = new List<(CPBSpectrum, MeasurementMetadata)>();

                // Rebuilds the list in plan-step order, matching on source, position, decay and
                // serial band. An own measurement wins over a linked one. A step with neither
                // becomes an excluded placeholder, so every planned step still shows a row.
                foreach (var step in project.AppSetup!.MeasurementPlan.Steps[project.CurrentFunction])
                {
                    if (measurements != null && measurements.Any(p => p.Item2.SourceNumber == step.SourceNumber && p.Item2.Position == step.PositionNumber && p.Item2.DecayNumber == step.DecayNumber && p.Item2.SerialBand == step.SerialBand))
                    {
                        newMeasurements.Add(measurements.First(p => p.Item2.SourceNumber == step.SourceNumber && p.Item2.Position == step.PositionNumber && p.Item2.DecayNumber == step.DecayNumber && p.Item2.SerialBand == step.SerialBand));
                    }
                    else if (linkedMeasurements != null && linkedMeasurements.Any(p => p.Item2.SourceNumber == step.SourceNumber && p.Item2.Position == step.PositionNumber && p.Item2.DecayNumber == step.DecayNumber && p.Item2.SerialBand == step.SerialBand))
                    {
                        newMeasurements.Add(linkedMeasurements.First(p => p.Item2.SourceNumber == step.SourceNumber && p.Item2.Position == step.PositionNumber && p.Item2.DecayNumber == step.DecayNumber && p.Item2.SerialBand == step.SerialBand));
                    }
                    else
                    {
                        var spec = new CPBSpectrum() { SourceNumber = step.SourceNumber, LocalName = PositionHelper.PositionText(project, function, step.SourceNumber, step.PositionNumber, step.DecayNumber, false, false) };
                        var meta = new MeasurementMetadata() { SourceNumber = step.SourceNumber, Position = step.PositionNumber, DecayNumber = step.DecayNumber, SerialBand = step.SerialBand, Function = function, OriginalProject = project.Name, SourceRoomID = project.CurrentSourceRoom?.RoomID ?? -1, ReceiverRoomID = project.CurrentReceiverRoom?.RoomID ?? -1, Excluded = true, Placeholder = true };
                        newMeasurements.Add((spec, meta));
                    }
                }

                measurements = newMeasurements;
                // Linked matches are already merged into measurements here, so clearing them keeps
                // them from being added a second time.
                linkedMeasurements = null;
            }

            // The Select is lazy, so position models are built only when AddRange enumerates them.
            // Unit is "s" for T2 and LF_t2, but only T2 gets two decimals.
            var measSpecToOverviewPositionModel = (SuppFunc func, IEnumerable<(CPBSpectrum, MeasurementMetadata)> measEnumerable) => 
            {
                return measEnumerable.Select(m => 
                {
                    var pos = new OverviewPositionModel()
                    {
                        Project = project,
                        Function = func,
                        Excluded = m.Item2.Excluded,
                        PositionName = PositionHelper.PositionText(project, m.Item2.Function, m.Item2.SourceNumber, m.Item2.Position, m.Item2.DecayNumber, false, false),
                        Position = m.Item2.Position,
                        SerialBandName = project.AppSetup.GetSerialBandName(m.Item2.SerialBand),
                        Spectrum = m.Item1,
                        Unit = func == SuppFunc.T2 || func == SuppFunc.LF_t2 ? "s" : "dB",
                        NumberOfDecimals = func == SuppFunc.T2 ? 2 : 1,
                        Measurement = m.Item2,
                        FromAnotherPartition = m.Item2.MeasurementNumber != 0 && (m.Item2.SourceRoomID != (project.CurrentSourceRoom?.RoomID ?? -1) || m.Item2.ReceiverRoomID != (project.CurrentReceiverRoom?.RoomID ?? -1) || m.Item2.TestType != project.CurrentTestType),
                        FromAnotherProject = m.Item2.OriginalProject != project.Name,
                        Linked = m.Item2.MeasurementNumber != 0 && (m.Item2.SourceRoomID != (project.CurrentSourceRoom?.RoomID ?? -1) || m.Item2.ReceiverRoomID != (project.CurrentReceiverRoom?.RoomID ?? -1) || m.Item2.OriginalProject != project.Name || m.Item2.TestType != project.CurrentTestType),
                        TextProvider = textProvider,
                        HideExclude = func == SuppFunc.Lr || func == SuppFunc.Lb
                    };

                    return pos;
                });
            };

            if (function == SuppFunc.T2)
            {
                // Relation averages are keyed by names ending with the CalculateUsing value,
                // excluding three-character names, and sorted by source, position and decay.
                if(showingRelation)
                {
                    var relations = project.Averages.Where(a => a.Key.Name.EndsWith("" + project.AppSetup.CalculateUsing)
                    && a.Key.Name.Length != 3).OrderBy(s => s.Value.SourceNumber).ThenBy(r => r.Value.PositionNumber).ThenBy(r => r.Value.DecayNumber);
                    // The selected entry's index is offset by one, so relationList entry 2 picks
                    // relations[1]. All three inputs are then narrowed to that relation's source
                    // and position.
                    var relation = relations.ToArray()[relationList!.IndexOf(selectedRelation) - 1];

                    averages = averages.Where(a => a.Value.SourceNumber == relation.Value.SourceNumber && a.Value.PositionNumber == relation.Value.PositionNumber);
                    measurements = measurements.Where(a => a.Item1.SourceNumber == relation.Value.SourceNumber && a.Item1.PositionNumber == relation.Value.PositionNumber);
                    linkedMeasurements = linkedMeasurements?.Where(a => a.Item1.SourceNumber == relation.Value.SourceNumber && a.Item1.PositionNumber == relation.Value.PositionNumber);
                }
                else if (showRelations)
                {
                    // The per-relation averages become synthetic measurements, and averages is cut
                    // down to the exact function name.
                    var temp = averages.Where(a => a.Value.ParameterName!.EndsWith(GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing))
                    && a.Value.ParameterName.Length != 3).Select(s => s.Value);
                    averages = averages.Where(a => a.Value.ParameterName == GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing));
                    var newMeasurements = new List<(CPBSpectrum, MeasurementMetadata)>();
                    foreach (var spectrum in temp)
                    {
                        // MeasurementNumber and DecayNumber are -1. Such an entry is excluded only
                        // when no non-excluded own or linked measurement exists at its source and
                        // position.
                        var meta = new MeasurementMetadata() { MeasurementNumber = -1, Function = function, SourceRoomID = project.CurrentSourceRoom?.RoomID ?? -1, ReceiverRoomID = project.CurrentReceiverRoom?.RoomID ?? -1, TestType = project.CurrentTestType, Excluded = !measurements.Any(m => m.Item2.SourceNumber == spectrum.SourceNumber && m.Item2.Position == spectrum.PositionNumber && !m.Item2.Excluded) && !(linkedMeasurements?.Any(m => m.Item2.SourceNumber == spectrum.SourceNumber && m.Item2.Position == spectrum.PositionNumber && !m.Item2.Excluded) ?? false), SourceNumber = spectrum.SourceNumber, Position = spectrum.PositionNumber, OriginalProject = project.Name, DecayNumber = -1 };
                        newMeasurements = newMeasurements.Append((spectrum, meta)).ToList();
                    }
                    measurements = newMeasurements;
                    // An empty list rather than null, so the linked block below runs but adds
                    // nothing.
                    linkedMeasurements = new List<(CPBSpectrum, MeasurementMetadata)>();
                }
            }

            // The average spectrum is chosen by name. With T2 relations, it is the first key
            // ending with the function name. Otherwise, it is an exact match when
            // SourceNumberToShow is 0 and a substring match for any other value.
            var by = new MvxObservableCollection<OverviewAverageModel>();
            by.Add(new OverviewAverageModel()
            {
                Spectrum = function == SuppFunc.T2 & showRelations ? averages.FirstOrDefault(a => a.Key.Name.EndsWith(GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing))).Value : averages.FirstOrDefault(a => ResultCalculation.SourceNumberToShow == 0 ? a.Key.Name == GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing) : a.Key.Name.Contains(GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing))).Value,
                LocalizedAverage = project.CurrentFunction == SuppFunc.L1andL2 || project.CurrentFunction == SuppFunc.Lr || project.CurrentFunction == SuppFunc.Lb ? function.ToString() : textProvider.GetText("", "", "Avg"),
                Unit = function == SuppFunc.T2 || function == SuppFunc.LF_t2 ? "s" : "dB",
                NumberOfDecimals = function == SuppFunc.T2 || function == SuppFunc.LF_t2 ? 2 : 1,
                OverViewPositions = new MvxObservableCollection<OverviewPositionModel>(),
                Function = function
            });
            var cpb = by;
            // The increment setting is picked per function group: T2 and LF_t2 use T2Increment,
            // Ls, Lr and Lb use SPCIncrement, and all others use L1L2Increment.
            var pos1 = function == SuppFunc.T2 || function == SuppFunc.LF_t2 ? project.AppSetup.T2Increment == Models.PostProcessing.Enumerations.MeasurementIncrement.SourcePositionFirst : function == SuppFunc.Ls || function == SuppFunc.Lr || function == SuppFunc.Lb ? project.AppSetup.SPCIncrement == Models.PostProcessing.Enumerations.MeasurementIncrement.SourcePositionFirst : project.AppSetup.L1L2Increment == Models.PostProcessing.Enumerations.MeasurementIncrement.SourcePositionFirst;

            if (measurements != null)
            {
                if (pos1)
                {
                    // SourcePositionFirst orders by position, then source, then decay. The other
                    // mode orders by source first.
                    cpb.First().OverViewPositions.AddRange(measSpecToOverviewPositionModel(function, measurements?.OrderBy(m => m.Item2.Position).ThenBy(m => m.Item2.SourceNumber).ThenBy(m => m.Item2.DecayNumber)));
                }
                else
                {
                    cpb.First().OverViewPositions.AddRange(measSpecToOverviewPositionModel(function, measurements?.OrderBy(m => m.Item2.SourceNumber).ThenBy(m => m.Item2.Position).ThenBy(m => m.Item2.DecayNumber)));
                }
            }
            

            if (linkedMeasurements != null)
            {
                if (pos1)
                {
                    // Linked measurements are sorted separately and appended after the own ones,
                    // so the two groups never interleave.
                    cpb.First().OverViewPositions.AddRange(measSpecToOverviewPositionModel(function, linkedMeasurements?.OrderBy(m => m.Item2.Position).ThenBy(m => m.Item2.SourceNumber).ThenBy(m => m.Item2.DecayNumber)));
                }
                else
                {
                    cpb.First().OverViewPositions.AddRange(measSpecToOverviewPositionModel(function, linkedMeasurements?.OrderBy(m => m.Item2.SourceNumber).ThenBy(m => m.Item2.Position).ThenBy(m => m.Item2.DecayNumber)));
                }
            }

            return cpb;
        }

        /// <summary>
        /// Every average in the sequence gets the same frequency string.
        /// </summary>
        public static void SetFrequency(this IEnumerable<OverviewAverageModel> averages, string frequency)
        {
            foreach (var avg in averages)
            {
                avg.Frequency = frequency;
            }
        }

        /// <summary>
        /// Only T2 and LF_t2 are scaled from the data. Every other function resets the level axis
        /// to its default.
        /// </summary>
        public static void Zoom(this OverviewSpectrumPlotModel plotmodel, OverviewAverageModel average, SuppFunc function)
        {
            if ((function == SuppFunc.T2 || function == SuppFunc.LF_t2) && average != null)
            {
                // Unlike SetSpectrumPlotTo, this uses IgnoreSelected false, so excluded positions
                // that are selected still affect the upper limit.
                var (_, maximum) = average.GetPositionsAccumulatedMinMax();

                // With no positions, max is 1, so the fixed 0–1 scale with a step of 0.2 is used.
                var max = maximum.Any() ? maximum.Max() : 1;

                if (max < 1.1)
                {
                    plotmodel.DBAxis.SetScale(0, 1);
                    plotmodel.DBAxis.MajorStep = 0.2;
                }
                else
                {
                    // The top gets 10% headroom, so a max of 2.0 gives 0–2.2. A NaN max fails the
                    // "< 1.1" test and is replaced by 1, giving 0–1.1.
                    plotmodel.DBAxis.SetScale(0, ((max == float.MinValue || double.IsNaN(max)) ? 1 : max) * 1.1);
                }
            }
            else
            {
                plotmodel.SetDBAxisToDefault();
            }
        }



        /// <summary>
        /// Returns the project's whole Averages collection, not just the entries for the function.
        /// The function only decides whether a load is needed first.
        /// </summary>
        public static IEnumerable<KeyValuePair<ParameterConfiguration, CPBSpectrum>> GetAverages(this IProject project, SuppFunc function, bool forceLoad = false, bool loadAndCalculate = true)
        {
            // A forced load happens before the lookup only when loadAndCalculate is also true.
            if (forceLoad & loadAndCalculate)
                PELTAVELStorageService.LoadCalculatedAverages(project);

            if (project?.Averages == null)
            {
                return new List<KeyValuePair<ParameterConfiguration, CPBSpectrum>>();
            }

            // The name test matches the one used to pick the average spectrum in
            // CreateOverviewCollection: exact when SourceNumberToShow is 0, substring otherwise.
            if (project.Averages.Any(a => ResultCalculation.SourceNumberToShow == 0 ? a.Key.Name == GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing) : a.Key.Name.Contains(GeneralHelper.GetFunctionName(function, project.AppSetup.CalculateUsing))))
            {
                return project.Averages;
            }
            else
            {
                // Loads at most once per call. When forceLoad already loaded, or loadAndCalculate
                // is false, the collection is returned as is, even if no entry matched.
                if (!forceLoad & loadAndCalculate)
                    PELTAVELStorageService.LoadCalculatedAverages(project);

                return project.Averages;
            }
        }
    }
}
