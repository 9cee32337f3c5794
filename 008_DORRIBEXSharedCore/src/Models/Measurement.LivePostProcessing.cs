/*
 * Computes live post-processed parameters (moving functions, level differences and percentiles)
 * and writes them into the measurement's broadband, spectrum and total buffers, each keyed by a
 * ParameterConfiguration matched on name and instrument. ApplyPostProcessingMeasurementSetup drops
 * earlier "$" entries, reloads the parameter list from the project and recomputes it for the
 * master instrument. It signals new sequences when the set of result names changes.
 * CalculateLivePostProcessingParametersInstrument feeds each parameter through
 * CalculateLivePostProcessingParameter at the latest time slot, which finds operands, creates
 * missing result entries on first use and appends to the period buffers. UpdateTotalBuffers
 * separately overwrites existing total entries and their timestamps from incoming data.
 */
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services.WebXi;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using DateTimeOffset = System.DateTimeOffset;
using TimeSpan = System.TimeSpan;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        #region LivePostProcessingParameters

        /// <summary>
        /// Dispatches on PostProcessingParameterType, and types other than Moving, Difference and
        /// Percentile do nothing. index selects a slot in the result's time axis: -1, or any index
        /// past its end, means the last slot. Every lookup matches name plus instrument, so one
        /// parameter computed for two instruments keeps separate entries. Results are appended, so
        /// two calls for the same slot append two values.
        /// </summary>
        private void CalculateLivePostProcessingParameter(PostProcessingParameter parameter, string instrument, int index = -1)
        {
            if (parameter.PostProcessingParameterType == PostProcessingTypes.Moving)
            {
                //Broadband
                ParameterConfiguration operand1 = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.ParameterInternalName && k.Instrument == instrument);
                if (operand1 != null)
                {
                    // The result entry is keyed by PersistedName and created from operand1's
                    // configuration with an empty series on first use, so its history starts at
                    // the call that creates it.
                    ParameterConfiguration result = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    if (result == null)
                    {
                        result = parameter.CreateParameterConfiguration(operand1);
                        BroadbandBuffer.Add(result, new ObservableCollection<float>());
                    }

                    // The function is stored on the parameter and keeps accumulating across calls;
                    // setting MeasurementRangeFunction back to null restarts the running
                    // calculation. The type is chosen from the result configuration's
                    // FunctionType.
                    if (parameter.MeasurementRangeFunction == null)//Only initialize it once
                    {
                        // DoseAdd and Variation share the dose-add function and Max and MaxHold
                        // share the max function. Any type not listed falls back to a moving
                        // average named by parameter.Name rather than result.Name.
                        switch (result.FunctionType)
                        {
                            case FunctionType.DoseAdd:
                            case FunctionType.Variation:
                                parameter.MeasurementRangeFunction = new MovingDoseAddFunction(result, result.Name, false);
                                break;
                            case FunctionType.Max:
                            case FunctionType.MaxHold:
                                parameter.MeasurementRangeFunction = new MovingMaxFunction(result, result.Name);
                                break;
                            case FunctionType.Min:
                                parameter.MeasurementRangeFunction = new MovingMinFunction(result, result.Name);
                                break;
                            case FunctionType.SoundExposure:
                                parameter.MeasurementRangeFunction = new MovingSoundExposureFunction(result, result.Name, false);
                                break;
                            case FunctionType.Lavs:
                                // For Lavs only the avS4 and avS5 averaging modes assign a
                                // function; other modes leave MeasurementRangeFunction unassigned.
                                if (result.AveragingMode == AveragingMode.avS4)
                                    parameter.MeasurementRangeFunction = new MovingLavs4DoseAddFunction(result, result.Name, false);
                                else if (result.AveragingMode == AveragingMode.avS5)
                                    parameter.MeasurementRangeFunction = new MovingLavs5DoseAddFunction(result, result.Name, false);
                                break;
                            case FunctionType.Statistics:
                                // The statistics function also receives the measurement's
                                // Fractiles and Sensitivity and is fed statistics counters instead
                                // of levels, as handled below.
                                parameter.MeasurementRangeFunction = new MovingStatisticsFunction(result, result.Name, Fractiles, Sensitivity);
                                break;
                            default:
                                parameter.MeasurementRangeFunction = new MovingAverageFunction(result, parameter.Name);
                                break;
                        }
                    }

                    // Item2 is the list of timestamps for the result's period, and its count
                    // bounds the slot index.
                    List<DateTime> buffer = GetSpecificBufferFromPeriodTime(result.Instrument, result.Name, TimeAxisBuffer).Item2;

                    MovingStatisticsFunction mv = parameter.MeasurementRangeFunction as MovingStatisticsFunction;
                    if (buffer?.Count > 0)
                    {
                        // Example: with 5 timestamps, index -1 or 7 gives slot 4 and index 2 gives
                        // slot 2.
                        int value = index == -1 || index > buffer.Count - 1 ? buffer.Count - 1 : index;
                        if (mv != null)
                        {
                            // Takes the counter stored under the slot's timestamp. When there are
                            // too few counters, nothing is added but a result is still appended.
                            if (LiveStatisticsCounters.Values.Count > value)
                                mv.Add(LiveStatisticsCounters[buffer[value]], result.PeriodTime.TotalSeconds, buffer[value]);

                            // Statistics results are divided by 100 before storing, so a Result()
                            // of 6540 is stored as 65.4. Other functions store Result() unchanged.
                            BroadbandBuffer[result].Add(parameter.MeasurementRangeFunction.Result() / 100f);
                        }
                        else
                        {
                            // Feeds the operand sample at the same slot with the period length in
                            // seconds and its timestamp. If the operand series is shorter, no
                            // sample is added and the current result is appended again.
                            if (BroadbandBuffer[operand1].Count > value)
                                parameter.MeasurementRangeFunction.Add(BroadbandBuffer[operand1][value], result.PeriodTime.TotalSeconds, buffer[value]);
                            BroadbandBuffer[result].Add(parameter.MeasurementRangeFunction.Result());
                        }

                    }

                    //Total
                    operand1 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.ParameterInternalName && k.Instrument == instrument);
                    // Mirrors the running result into BroadbandBufferTotal under PersistedName,
                    // plus a companion entry named PersistedName + "max" holding Result2. New
                    // total entries start at float.MinValue and are overwritten at once.
                    result = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    if (result == null)
                    {
                        result = parameter.CreateParameterConfiguration(operand1);
                        BroadbandBufferTotal.Add(result, float.MinValue);
                    }

                    // Uses the function state after the broadband step, so the total reflects
                    // every sample added so far, with the same division by 100 for statistics.
                    BroadbandBufferTotal[result] = mv != null ? mv.Result() / 100f : parameter.MeasurementRangeFunction.Result();

                    result = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName + "max" && k.Instrument == instrument);
                    if (result == null)
                    {
                        // CreateParameterConfiguration2 builds the configuration for the companion
                        // "max" entry.
                        result = parameter.CreateParameterConfiguration2(operand1);
                        BroadbandBufferTotal.Add(result, float.MinValue);
                    }
                    BroadbandBufferTotal[result] = mv != null ? mv.Result2() / 100f : parameter.MeasurementRangeFunction.Result2();
                }
            }
            else if (parameter.PostProcessingParameterType == PostProcessingTypes.Difference)
            {
                //Broadband
                ParameterConfiguration operand1 = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.ParameterInternalName && k.Instrument == instrument);
                // Difference subtracts the DifferenceParameterInternalName value from the
                // ParameterInternalName value at the same slot; both operands must exist for the
                // broadband result.
                ParameterConfiguration operand2 = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.DifferenceParameterInternalName && k.Instrument == instrument);

                if (operand1 != null && operand2 != null)
                {
                    ParameterConfiguration result = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    if (result == null)
                    {
                        result = parameter.CreateParameterConfiguration(operand1);
                        BroadbandBuffer.Add(result, new ObservableCollection<float>());
                    }

                    List<DateTime> buffer = GetSpecificBufferFromPeriodTime(result.Instrument, result.Name, TimeAxisBuffer).Item2;

                    if (buffer?.Count > 0)
                    {
                        int value = index == -1 || index > buffer.Count - 1 ? buffer.Count - 1 : index;
                        // Appends the -32768 sentinel when either operand is LAFTeq with a 1 s
                        // period, when either series has no sample at the slot, or when either
                        // sample already equals the sentinel. Otherwise 65.2 and 48.7, for
                        // example, give 16.5. Either way the result series grows by one per call.
                        if (!((operand1.Name != "LAFTeq" || operand1.PeriodTime.TotalSeconds != 1) && (operand2.Name != "LAFTeq" || operand2.PeriodTime.TotalSeconds != 1)) || BroadbandBuffer[operand1].Count <= value || BroadbandBuffer[operand1][value] == GeneralHelper.TodB100Float(-32768) || BroadbandBuffer[operand2].Count <= value || BroadbandBuffer[operand2][value] == GeneralHelper.TodB100Float(-32768))
                            BroadbandBuffer[result].Add(GeneralHelper.TodB100Float(-32768));
                        else
                            BroadbandBuffer[result].Add(BroadbandBuffer[operand1][value] - BroadbandBuffer[operand2][value]);
                    }
                }

                //Total
                operand1 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.ParameterInternalName && k.Instrument == instrument);
                // The total difference is computed independently of the broadband branch and only
                // when both total operands exist.
                operand2 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.DifferenceParameterInternalName && k.Instrument == instrument);
                if (operand1 != null && operand2 != null)
                {
                    ParameterConfiguration result = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    if (result == null)
                    {
                        result = parameter.CreateParameterConfiguration(operand1);
                        BroadbandBufferTotal.Add(result, float.MinValue);
                    }

                    // Stores the sentinel if either total is the sentinel or the operands' periods
                    // differ, for example 1 s against 60 s. Otherwise it stores plain subtraction.
                    if (BroadbandBufferTotal[operand1] == GeneralHelper.TodB100Float(-32768) || BroadbandBufferTotal[operand2] == GeneralHelper.TodB100Float(-32768) || operand1.PeriodTime.TotalSeconds != operand2.PeriodTime.TotalSeconds)
                        BroadbandBufferTotal[result] = GeneralHelper.TodB100Float(-32768);
                    else
                        BroadbandBufferTotal[result] = BroadbandBufferTotal[operand1] - BroadbandBufferTotal[operand2];
                }
            }
            else if (parameter.PostProcessingParameterType == PostProcessingTypes.Percentile)
            {
                //Broadband A parameter
                ParameterConfiguration operand1 = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == "LN1" && k.Instrument == instrument);

                // The broadband percentile comes from the live statistics counters, not from LN1's
                // values. LN1 only has to exist for this instrument and supplies the
                // configuration.
                if (operand1 != null)
                {
                    ParameterConfiguration result = BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    if (result == null) //If the parameter does not exist
                    {
                        //Create new parameter
                        result = parameter.CreateParameterConfiguration(operand1);
                        // Takes F or S from operand1's local name, checking F first, or neither.
                        // Example: a local name containing F with Percentile 5 gives "LAF 5.0";
                        // Percentile 95 gives "LAF95.0", so the space pads single-digit
                        // percentiles to the same width.
                        string aWeighting = "LA" + (operand1.LocalName.Contains("F") ? "F" : (operand1.LocalName.Contains("S") ? "S" : ""));
                        result.LocalName = aWeighting + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                        BroadbandBuffer.Add(result, new ObservableCollection<float>());
                    }

                    List<DateTime> buffer = GetSpecificBufferFromPeriodTime(result.Instrument, result.Name, TimeAxisBuffer).Item2;
                    if (buffer?.Count > 0)
                    {
                        int value = index == -1 || index > buffer.Count - 1 ? buffer.Count - 1 : index;
                        // The sentinel is the default when no counter exists for the slot, so a
                        // value is appended on every call with a non-empty time axis.
                        float storedValue = GeneralHelper.TodB100Float(-32768);
                        if (LiveStatisticsCounters != null && LiveStatisticsCounters.Count() > value)
                        {
                            // Builds a fresh Statistics per call for one fractile of Percentile ×
                            // 100 cast to short (90.5 becomes 9050), then divides LNVector[0] by
                            // 100.
                            Statistics pp = new Statistics(new short[] { (short)(parameter.Percentile * 100) }, GetCalibrationSensitivity());
                            pp.Add(LiveStatisticsCounters[buffer[value]]);
                            storedValue = (float)(pp.LNVector[0] / 100.0f);
                        }

                        BroadbandBuffer[result].Add(storedValue);
                    }
                }

                //CPB A parameter
                operand1 = SpectrumBuffer.Keys.FirstOrDefault(k => k.Name == "CPBLN1" && k.Instrument == instrument);
                // Requires a CPBLN1 series with at least one spectrum whose Values are set. This
                // also guarantees the series is non-empty for the Last() call below.
                if (operand1 != null && SpectrumBuffer[operand1].Any(s => s.Values != null)) //If the CPB is available
                {
                    ParameterConfiguration result = SpectrumBuffer.Keys.FirstOrDefault(k => k.Name == "CPB" + parameter.PersistedName && k.Instrument == instrument);
                    CPBSpectrum cpbSpectrum = null;
                    if (result == null)
                    {
                        result = parameter.CreateParameterConfiguration(operand1);
                        // Copies operand1's band axis (first value, fractions, length) so the
                        // percentile spectrum has the same band layout.
                        result.AxisConfiguration = new DataAxisConfiguration(operand1.AxisConfiguration.FirstValue, operand1.AxisConfiguration.NoOfFractions, operand1.AxisConfiguration.Length);
                        // The name is L + weighting + F, S or eq, then the padded percentile. For
                        // example, weighting A, a local name containing S and Percentile 10 give
                        // "LAS10.0".
                        string localname = "L" + operand1.Weighting.ToString() + (operand1.LocalName.Contains("F") ? "F" : (operand1.LocalName.Contains("S") ? "S" : "eq")), aWeighting = localname + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                        result.LocalName = aWeighting;
                        SpectrumBuffer.Add(result, new ObservableCollection<CPBSpectrum>());
                    }

                    List<DateTime> buffer = GetSpecificBufferFromPeriodTime(result.Instrument, result.Name, TimeAxisBuffer).Item2;

                    if (buffer?.Count > 0)
                    {
                        //Final calculation
                        int value = index == -1 || index > buffer.Count - 1 ? buffer.Count - 1 : index;
                        if (LiveStatisticsCountersCPB != null && LiveStatisticsCountersCPB.Count() > value)
                        {
                            // As in the broadband case, a fresh function is built per call for one
                            // fractile, with its band count taken from the copied axis length. The
                            // returned spectrum is renamed to the CPB result's names and
                            // instrument.
                            StatisticsCPBFunction pp = new StatisticsCPBFunction(result, result.Name, new short[] { (short)(parameter.Percentile * 100) }, GetCalibrationSensitivity(), result.AxisConfiguration.Length);
                            pp.Add(LiveStatisticsCountersCPB[buffer[value]], operand1.PeriodTime.TotalSeconds, buffer[value]);
                            cpbSpectrum = pp.ResultLNSpectrum(0);
                            cpbSpectrum.ParameterName = "CPB" + parameter.PersistedName;
                            string localname = "L" + operand1.Weighting.ToString() + (operand1.LocalName.Contains("F") ? "F" : (operand1.LocalName.Contains("S") ? "S" : "eq")), aWeighting = localname + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                            result.LocalName = aWeighting;
                            cpbSpectrum.LocalName = aWeighting;
                            cpbSpectrum.Instrument = result.Instrument;
                        }

                        // When no counter is available, a sentinel spectrum is appended,
                        // so the spectrum buffer still grows by one per call. The last CPBLN1
                        // spectrum is copied only as a template for band layout; its values are
                        // replaced by the sentinel so no LN1 levels show under the new name.
                        if (cpbSpectrum == null)
                        {
                            cpbSpectrum = new CPBSpectrum(SpectrumBuffer[operand1].Last());
                            cpbSpectrum.ParameterName = "CPB" + parameter.PersistedName;
                            cpbSpectrum.Values = new float[cpbSpectrum.Values.Count()];
                            for (int xx = 0; xx < cpbSpectrum.Values.Count(); xx++)
                                cpbSpectrum.Values[xx] = GeneralHelper.TodB100Float(-32768);
                            cpbSpectrum.LocalName = result.LocalName;
                        }
                        // Appends one spectrum per call with a non-empty time axis, either
                        // computed or the sentinel spectrum.
                        SpectrumBuffer[result].Add(cpbSpectrum);
                    }
                }

                //Total Broadband A parameter
                operand1 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == "LN1" && k.Instrument == instrument);

                // The total percentile is not computed here. It is read from the
                // CustomPercentileFunction whose Name equals PersistedName on the Total marker;
                // the sentinel is used when the marker, its range functions or that function is
                // missing.
                if (operand1 != null)
                {
                    float res = (float)(Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.Total)?.RangeFunctions?.FirstOrDefault(r => r is CustomPercentileFunction && parameter.PersistedName == r.Name)?.Result() ?? GeneralHelper.TodB100Float(-32768));

                    ParameterConfiguration result = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.Name == parameter.PersistedName && k.Instrument == instrument);
                    // On the call that creates the entry, it holds float.MinValue; res is written
                    // only on calls where the entry already exists.
                    if (result == null) //If the parameter does not exist
                    {
                        //Create new parameter
                        result = parameter.CreateParameterConfiguration(operand1);
                        string aWeighting = "LA" + (operand1.LocalName.Contains("F") ? "F" : (operand1.LocalName.Contains("S") ? "S" : ""));
                        result.LocalName = aWeighting + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                        BroadbandBufferTotal.Add(result, float.MinValue);
                    }
                    else
                        BroadbandBufferTotal[result] = res;
                }

                //Total CPB A parameter
                operand1 = SpectrumBufferTotal.Keys.FirstOrDefault(k => k.Name == "CPBLN1" && k.Instrument == instrument);
                // Copies the total CPBLN1 spectrum for band layout and names, then takes values
                // from the Total marker's CustomPercentileCPBFunction named "CPB" + PersistedName.
                // Every band is filled with the sentinel when that function or its spectrum is
                // missing.
                if (operand1 != null && SpectrumBufferTotal[operand1].Values != null) //If the CPB is available
                {
                    CPBSpectrum cpbSpectrum = new CPBSpectrum(SpectrumBufferTotal[operand1]);
                    cpbSpectrum.ParameterName = "CPB" + parameter.PersistedName;
                    string localname = "L" + operand1.Weighting.ToString() + (operand1.LocalName.Contains("F") ? "F" : (operand1.LocalName.Contains("S") ? "S" : "eq")), aWeighting = localname + (parameter.Percentile < 10 ? " " : "") + parameter.Percentile.ToString("f1");
                    cpbSpectrum.LocalName = aWeighting;
                    // A fresh array sized to the band count ensures the copied LN1 levels are
                    // never kept.
                    cpbSpectrum.Values = new float[cpbSpectrum.Values.Count()];
                    float[] final = Markers?.FirstOrDefault(m => m.MarkerType == BKMarkerType.Total)?.RangeFunctions?.FirstOrDefault(r => r is CustomPercentileCPBFunction && ("CPB" + parameter.PersistedName) == r.Name)?.ResultCPBSpectrum()?.Values;
                    if (final != null)
                        cpbSpectrum.Values = final;
                    else
                        for (int ii = 0; ii < cpbSpectrum.Values.Length; ii++)
                            cpbSpectrum.Values[ii] = GeneralHelper.TodB100Float(-32768);

                    ParameterConfiguration result = SpectrumBufferTotal.Keys.FirstOrDefault(k => k.Name == "CPB" + parameter.PersistedName && k.Instrument == instrument);
                    // Unlike the broadband total, the spectrum is stored both on first creation
                    // and on later calls, replacing the previous entry.
                    if (result == null) //If the parameter does not exist
                    {
                        //Create new parameter
                        result = parameter.CreateParameterConfiguration(operand1);
                        result.LocalName = cpbSpectrum.LocalName;
                        SpectrumBufferTotal.Add(result, cpbSpectrum);
                    }
                    else
                        SpectrumBufferTotal[result] = cpbSpectrum;
                }
            }
        }

        /// <summary>
        /// Runs each configured live parameter for one instrument with the default index, so every
        /// result is taken at the last slot of its time axis.
        /// </summary>
        private void CalculateLivePostProcessingParametersInstrument(string instrument)
        {
            foreach (PostProcessingParameter parameter in LivePostProcessingParameters)
                CalculateLivePostProcessingParameter(parameter, instrument);
        }

        private void ApplyPostProcessingMeasurementSetup()
        {
            // Removes every total entry whose name contains "$". The removed pairs stay in this
            // list for the name comparison at the end.
            List<KeyValuePair<ParameterConfiguration, float>> oldPostProcessingParameters = BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$")).ToList();
            foreach (KeyValuePair<ParameterConfiguration, float> kvp in oldPostProcessingParameters)
                BroadbandBufferTotal.Remove(kvp);

            // Also drops the broadband series of those entries, so the recalculation recreates
            // them with empty histories. Spectrum buffers are not cleared here.
            List<KeyValuePair<ParameterConfiguration, ObservableCollection<float>>> toPonistMava = BroadbandBuffer.Where(kv => kv.Key.Name.Contains("$")).ToList();
            foreach (KeyValuePair<ParameterConfiguration, ObservableCollection<float>> kvp in toPonistMava)
                BroadbandBuffer.Remove(kvp);

            LivePostProcessingParameters = Project.ReadPostProcessingParametersSettings();
            // Recomputes only for the master instrument, recreating the total entries that the
            // comparison below reads.
            CalculateLivePostProcessingParametersInstrument(_webXi.MasterInstrumentIdentification.SerialNumber);

            List<KeyValuePair<ParameterConfiguration, float>> newPostProcessingParameters = BroadbandBufferTotal.Where(kv => kv.Key.Name.Contains("$")).ToList();
            // Compares names only, in both directions. Old {A$, B$} against new {A$} differs
            // because B$ is gone, as does {A$} against {A$, C$}. Identical name sets send no
            // signal even if values changed.
            if (oldPostProcessingParameters.Any(p => newPostProcessingParameters.All(np => np.Key.Name != p.Key.Name)) || newPostProcessingParameters.Any(p => oldPostProcessingParameters.All(op => op.Key.Name != p.Key.Name)))
                _webXi.Master.SignalNewSequences();
        }

        /// <summary>
        /// Overwrites existing total entries from incoming data and never creates entries, so data
        /// whose ParameterName and instrument match no key is ignored. A null broadband or spectrum
        /// is skipped.
        /// </summary>
        private void UpdateTotalBuffers(string instrument, DateTimeOffset time, BroadbandValue broadband, CPBSpectrum spectrum)
        {
            if (broadband != null && BroadbandBufferTotal.Any())
            {
                KeyValuePair<ParameterConfiguration, float> buffer = BroadbandBufferTotal.FirstOrDefault(bb => bb.Key.Name == broadband.ParameterName && bb.Key.Instrument == instrument);
                // FirstOrDefault on a dictionary yields a default pair with a null Key when
                // nothing matches, which this check detects.
                if (buffer.Key != null)
                {
                    BroadbandBufferTotal[buffer.Key] = broadband.Value;

                    // The total time axis is keyed by period length, so the entry for this
                    // parameter's period receives the new timestamp.
                    var tkvp = TimeAxisBufferTotal.FirstOrDefault(t => t.Key == buffer.Key.PeriodTime);
                    // Timestamps in the year 1970 leave the time axis unchanged, while the value
                    // above is still stored.
                    if (time.DateTime.Year != 1970)
                        TimeAxisBufferTotal[tkvp.Key] = time.DateTime;
                }
            }

            if (spectrum != null && SpectrumBufferTotal.Any())
            {
                KeyValuePair<ParameterConfiguration, CPBSpectrum> buffer1 = SpectrumBufferTotal.FirstOrDefault(bb => bb.Key.Name == spectrum.ParameterName && bb.Key.Instrument == instrument);
                if (buffer1.Key != null)
                {
                    // Stores the incoming spectrum object itself, replacing the previous one.
                    SpectrumBufferTotal[buffer1.Key] = spectrum;

                    var tkvp = TimeAxisBufferTotal.FirstOrDefault(t => t.Key == buffer1.Key.PeriodTime);
                    // Applies the same year-1970 rule as the broadband branch.
                    if (time.DateTime.Year != 1970)
                        TimeAxisBufferTotal[tkvp.Key] = time.DateTime;
                }
            }
        }

        #endregion
    }
}
