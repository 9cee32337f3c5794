/*
 * Search tests run on successive time steps of a profile, each appending selections to a list the
 * caller owns and carrying state between calls through ref parameters or view-model fields. The
 * tonality test checks whether the tone table holds a tone in a configured band range and adds the
 * step's weight to a tonal or non-tonal counter. The impulsivity test detects onsets once per data
 * request, caches them, filters them to the current step and emits at most one selection per
 * completed analysis period. The level, weather and range triggers feed one edge-detection pattern
 * in which triggerMet and startTime open a selection on entry and close it on exit or at the last
 * index.
 */
using PRIROLOR.Platform.Data.Peltavel;
using DevExpress.Mvvm.Native;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    // Profile view model which is capable of displaying labels
    public partial class LabeledProfileViewModel : Core.ViewModels.BaseProfileViewModel
    {
        /// <summary>
        /// Regenerates the tone table from the spectrum, then records one selection for this slice
        /// if any tone falls in the band range. elapsed weights the slice in the tone or no-tone
        /// counter, so callers can count slices by something other than the default 1.
        /// </summary>
        protected void TestSlicedSearchTonality(CPBSpectrum paramValue, DateTime time, TimeSpan periodTime, List<(DateTime start, DateTime end, string description)> selections, bool update, DateTime measurementEndTime, double elapsed = 1)
        {
            ToneTableViewModel.GenerateDataTable(paramValue, update);

            //Ton vorhanden?
            var bands = ToneTableViewModel.Tones.Select(t => _frequencyIndexConverter.FrequencyToInt(_frequencyIndexConverter.Get(paramValue.AxisDescriptor.Delta, paramValue.AxisDescriptor.FirstValue + t.Key)));
            // bands is a lazy query that runs again here and at ToList below. Its order follows
            // the tone table, so maxIndex indexes it directly. The range test is inclusive at both
            // ends.
            var found = bands.Count(t => t >= _programSettings.ToneSearchSelectedBandrangeLow && t <= _programSettings.ToneSearchSelectedBandrangeHigh);
            if (found > 0)
            {
                var listValues = ToneTableViewModel.Tones.Select(t => t.Value);
                // The loudest tone is picked from the whole table, not only from tones inside the
                // band range, so the reported band can lie outside that range.
                var maxIndex = listValues.IndexOf(d => d == listValues.Max());

                var toneBand = bands.ToList()[maxIndex];
                // Tone keys are used as indexes into the spectrum values, so the level shown comes
                // from the spectrum rather than from the tone table's value.
                var toneLevel = paramValue.Values[ToneTableViewModel.Tones.Keys.ToList()[maxIndex]];

                // With CurrentDecimalPlaces 1, a band of 500 and a level of 52.34 are appended as
                // "500 Hz, 52.3 dB".
                var description = PlotService.ProfileSearchDescription + $"{toneBand} Hz, {toneLevel.ToString($"f{_programSettings.CurrentDecimalPlaces}")} dB";

                // The end is clipped to the measurement end. Example: time 10:00:50, period 20 s,
                // measurement end 10:01:05 gives an end of 10:01:05.
                selections.Add((time, time + periodTime < measurementEndTime ? time + periodTime : measurementEndTime, description));
                _cpbToneCount+= elapsed;
                _cpbToneStatusText = ToneTableViewModel.CPBToneStatus;
            }
            else
            {
                _cpbNotToneCount += elapsed;
            }
        }

        /// <summary>
        /// GetOnsets writes the backing fields of these status properties directly, bypassing
        /// SetProperty.
        /// </summary>
        public bool ImpulseSearchStatus
        {
            get => _impulseSearchStatus;
            set => SetProperty(ref _impulseSearchStatus, value);
        }

        public string ImpulseSearchStatusTooltip
        {
            get => _impulseSearchStatusTooltip;
            set => SetProperty(ref _impulseSearchStatusTooltip, value);
        }

        /// <summary>
        /// GetOnsets sets this together with ImpulseSearchStatus. A non-LAF parameter or a period
        /// over 100 ms gives false and red. An out-of-range period gives true and not red.
        /// </summary>
        public bool ImpulseSearchStatusRed
        {
            get => _impulseSearchStatusRed;
            set => SetProperty(ref _impulseSearchStatusRed, value);
        }

        public ImageSource ImpulseSearchStatusImagePath
        {
            get => _impulseSearchStatusImagePath;
            set => SetProperty(ref _impulseSearchStatusImagePath, value);
        }

        public ImageSource ImpulseSearchStatusImagePathRed
        {
            get => _impulseSearchStatusImagePathRed;
            set => SetProperty(ref _impulseSearchStatusImagePathRed, value);
        }

        /// <summary>
        /// Onset detection runs only when the request differs from the cached one, compared with
        /// !=. Later calls for the same request only filter _oldOnsets to the window from
        /// firstSampleTime to firstSampleTime plus duration.
        /// </summary>
        private List<Onset> GetOnsets(DataRequest dataRequest, DateTime firstSampleTime, TimeSpan duration)
        {
            if (dataRequest != _oldImpulseRequest)
            {
                var onsetDetector = new BS4142ImpulseAnalysis();
                // Parameters are looked up in the first data item's broadband keys in this order:
                // LAF names, LAS names, LAeq names, FastFVibration, any FastWeightedReadout key,
                // then any key. A null request or empty data gives null.
                var param = dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAF" || p.Name == "LAF")
                            ?? dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAS" || p.Name == "LAS")
                            ?? dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastLAeq" || p.Name == "LAeq")
                            ?? dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.Name == "FastFVibration")
                            ?? dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault(p => p.FunctionType == FunctionType.FastWeightedReadout)
                            ?? dataRequest?.Data?.FirstOrDefault()?.BroadbandBuffer?.Keys?.FirstOrDefault();

                // Returning before the cache is updated means the next call with this request
                // tries detection again.
                if (param == null)
                    return new List<Onset>();
                else if (param.Name.Replace("Fast", "") != "LAF")
                {
                    // Removing "Fast" lets both FastLAF and LAF pass. Any fallback parameter marks
                    // the status red, yet detection below still runs on it.
                    _impulseSearchStatusTooltip = string.Format(GetText("FastLoggingParameterMissing"), param.LocalName);
                    _impulseSearchStatus = false;
                    _impulseSearchStatusRed = true;
                }
                else if (param.PeriodTime.TimeSpan > TimeSpan.FromMilliseconds(100))
                {
                    _impulseSearchStatusTooltip = GetText("FastPeriodTimeTooSlow");
                    _impulseSearchStatus = false;
                    _impulseSearchStatusRed = true;
                }
                else if ((param.PeriodTime.TimeSpan < TimeSpan.FromMilliseconds(10) && !_programSettings.ImpulseDecimation) || param.PeriodTime.TimeSpan > TimeSpan.FromMilliseconds(25))
                {
                    // Reached only for LAF at 100 ms or less. Example: 50 ms gives this warning,
                    // and so does 5 ms without ImpulseDecimation, while 5 ms with decimation on or
                    // 20 ms leaves the status fields unchanged.
                    _impulseSearchStatusTooltip = GetText("FastPeriodTimeNotInRange");
                    _impulseSearchStatus = true;
                    _impulseSearchStatusRed = false;
                }

                _oldOnsets = onsetDetector.FindImpulses(param, dataRequest, _programSettings.ImpulseDecimation, DecimationMethod.First);

                // The request is stored only after detection, so the cache and the request always
                // belong together.
                _oldImpulseRequest = dataRequest;
            }

            // Onset Start and End are offsets from the first time-axis value, and an onset is kept
            // if it overlaps the window. Example: axis start 12:00:00, onset 5 to 6 s, window from
            // 12:00:06 for 10 s, so the end 12:00:06 is not before the window start and the onset
            // is kept.
            return _oldOnsets.Where(o => _oldImpulseRequest.Data.First().TimeAxisBuffer.First().Value[0] + o.End >= firstSampleTime && _oldImpulseRequest.Data.First().TimeAxisBuffer.First().Value[0] + o.Start < firstSampleTime + duration).ToList();
        }

        /// <summary>
        /// KI collects, across calls, the KI of the most prominent onset in each step until the
        /// period that began at startTime is complete. Then at most one selection is emitted and KI
        /// is reset. _impulsiveness keeps the largest onset KI over all calls and is not reset
        /// here.
        /// </summary>
        protected void TestFastImpulsivity(DataRequest dataRequest, DateTime time, TimeSpan periodTime, bool lastIndex, List<(DateTime start, DateTime end, string description, Measurement measurement)> selections, ref DateTime startTime, ref DateTime endTime, ref float KI, ref bool allDataInPeriodAnalyzed)
        {
            var onsets = GetOnsets(dataRequest, time, periodTime);
            if (onsets.Any())
                _impulsiveness = Math.Max(_impulsiveness, onsets.Max(o => o.KI));

            // A new period starts only after the previous one was completed, so the first call of
            // a search needs allDataInPeriodAnalyzed true to set startTime.
            if (allDataInPeriodAnalyzed)
                startTime = time;

            // Example: startTime 10:00, period 15 min, RangeEnd 10:10 and not the last index gives
            // false with endTime 10:10, and the next call keeps the same startTime.
            allDataInPeriodAnalyzed = (startTime + periodTime) < dataRequest.RangeEnd || lastIndex;
            endTime = allDataInPeriodAnalyzed ? startTime + periodTime : dataRequest.RangeEnd;

            // The onset with the highest PredictedProminence supplies the KI, which need not be
            // the highest KI. With no onsets this is null and KI is left alone.
            var mostProminentOnset = onsets.FirstOrDefault(onset => onset.PredictedProminence == onsets.Max(o => o.PredictedProminence));
            if (mostProminentOnset != null)
                KI = Math.Max(KI, mostProminentOnset.KI);

            if (allDataInPeriodAnalyzed)
            {
                if (KI != 0 && KI >= PlotService.ImpulseSearchMinimumKI)
                {
                    // The format always uses one decimal, so a KI of 6.24 is shown as 6.2 dB.
                    var description = $"{GetText("Impulsivity")}: KI = {KI.ToString($"f{1}")} dB";
                    if (dataRequest.Data.First().Measurement.Project.ShowFastData && onsets.Any())
                    {
                        // The selection spans the first onset of this step, offset from RangeStart
                        // rather than from the time-axis start used when filtering.
                        var selection = (start: dataRequest.RangeStart + onsets.First().Start, end: dataRequest.RangeStart + onsets.First().End, description: description, measurement: dataRequest.Data.First().Measurement);

                        // avoid duplicate selections in overlapping periods
                        if (!selections.Any(s => s.start == selection.start && s.end == selection.end))
                        {
                            // The plot updates run on the main thread, while the list is updated
                            // on the calling thread.
                            InvokeOnMainThread(() =>
                            {
                                PlotModel.AddProfileSearchSelection(selection);
                                OverviewViewModel.OverviewPlotModel?.AddProfileSearchSelection(selection);
                            });
                            selections.Add(selection);
                        }
                    }
                    else
                    {
                        // Without fast data the selection covers the whole period, and no
                        // duplicate check is made.
                        var selection = (startTime, endTime, description, measurement: dataRequest.Data.First().Measurement);
                        InvokeOnMainThread(() =>
                        {
                            PlotModel.AddProfileSearchSelection(selection);
                            OverviewViewModel.OverviewPlotModel?.AddProfileSearchSelection(selection);
                        });
                        selections.Add(selection);
                    }
                }

                // KI is reset after every completed period, whether or not a selection was
                // emitted.
                KI = 0;
            }
        }

        /// <summary>
        /// Example with Rising slope and level 60: values 58, 61, 63, 59 at t0 to t3 open at t1 and
        /// close at t3, giving the selection t1 to t3. A selection closed by the value ends at the
        /// closing sample's time, and one closed at the last index ends at time plus periodTime.
        /// </summary>
        protected void TestTrigger(float paramValue, DateTime time, TimeSpan periodTime, bool lastIndex, List<(DateTime start, DateTime end, string description)> selections, ref bool triggerMet, ref DateTime startTime)
        {
            // A Difference search compares against DifferenceLevel; every other type compares
            // against TriggerLevel.
            var triggerLevel = (PlotService.ProfileSearchType == SearchTypes.Difference) ? PlotService.DifferenceLevel : PlotService.TriggerLevel;

            // Allgemeine Bedingung
            if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
            {
                if (!triggerMet)
                {
                    if (paramValue >= triggerLevel)
                    {
                        triggerMet = true;
                        startTime = time;

                        // A trigger first met on the last index records a one-period selection but
                        // leaves triggerMet true.
                        if (lastIndex)
                            selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
                else
                {
                    if (paramValue < triggerLevel)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time, PlotService.ProfileSearchDescription));
                    }
                    else if (lastIndex)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
            }
            else
            {
                // The falling slope mirrors the rising branch: it opens at or below the level and
                // closes once the value rises above it.
                if (!triggerMet)
                {
                    if (paramValue <= triggerLevel)
                    {
                        triggerMet = true;
                        startTime = time;

                        if (lastIndex)
                            selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }

                }
                else
                {
                    if (paramValue > triggerLevel)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time, PlotService.ProfileSearchDescription));
                    }
                    else if (lastIndex)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
            }
        }

        // WindTrigger
        protected void TestTrigger(double windSpeed, double windDirection, double Rainfall, DateTime time, TimeSpan periodTime, bool lastIndex, List<(DateTime start, DateTime end, string description)> selections, ref bool triggerMet, ref DateTime startTime)
        {
            // Disabled criteria count as in range, so with all three disabled every sample is in
            // range. Speed and rainfall bounds are inclusive.
            var triggerWindSpeedInRange = !PlotService.UseWindSpeed || (windSpeed >= PlotService.WindSpeedLow && windSpeed <= PlotService.WindSpeedHigh);
            var triggerWindDirectionInRange = !PlotService.UseWindDirection || IsWindDirectionInRange(windDirection, PlotService.WindDirectionLow, PlotService.WindDirectionHigh);
            var triggerRainfallInRange = !PlotService.UseRainfall || (Rainfall >= PlotService.RainfallLow && Rainfall <= PlotService.RainfallHigh);

            // All enabled criteria must hold at once for the sample to count as in range.
            var iSInRange = triggerWindSpeedInRange && triggerWindDirectionInRange && triggerRainfallInRange;
            TestTrigger(iSInRange, time, periodTime, lastIndex, selections, ref triggerMet, ref startTime);
        }

        // Übergibt die Upper und Lower Werte
        protected void TestTrigger(double windSpeedLower, double windSpeedUpper, double windDirectionLower, double windDirectionUpper, double RainfallLower, double RainfallUpper, DateTime time, TimeSpan periodTime, bool lastIndex, List<(DateTime start, DateTime end, string description)> selections, ref bool triggerMet, ref DateTime startTime)
        {
            // Each sample carries a lower and an upper value, and it counts as in range when that
            // interval overlaps the configured one. Example: speed 2 to 6 against a setting of 5
            // to 10 passes, because 6 >= 5 and 2 <= 10.
            var triggerWindSpeedInRange = !PlotService.UseWindSpeed || (windSpeedUpper >= PlotService.WindSpeedLow && windSpeedLower <= PlotService.WindSpeedHigh);
            var triggerWindDirectionInRange = !PlotService.UseWindDirection || IsWindDirectionInRange(windDirectionLower, windDirectionUpper, PlotService.WindDirectionLow, PlotService.WindDirectionHigh);
            var triggerRainfallInRange = !PlotService.UseRainfall || (RainfallUpper >= PlotService.RainfallLow && RainfallLower <= PlotService.RainfallHigh);

            var iSInRange = triggerWindSpeedInRange && triggerWindDirectionInRange && triggerRainfallInRange;
            TestTrigger(iSInRange, time, periodTime, lastIndex, selections, ref triggerMet, ref startTime);
        }

        /// <summary>
        /// With Rising slope, selections cover the spans where isInRange is true. Otherwise they
        /// cover the spans where it is false.
        /// </summary>
        private void TestTrigger(bool isInRange, DateTime time, TimeSpan periodTime, bool lastIndex, List<(DateTime start, DateTime end, string description)> selections, ref bool triggerMet, ref DateTime startTime)
        {
            // Allgemeine Bedingung
            if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
            {
                if (!triggerMet)
                {
                    if (isInRange)
                    {
                        triggerMet = true;
                        startTime = time;

                        if (lastIndex)
                            selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
                else
                {
                    if (!isInRange)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time, PlotService.ProfileSearchDescription));
                    }
                    else if (lastIndex)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
            }
            else
            {
                if (!triggerMet)
                {
                    // In this branch a span that starts on the last index records no selection,
                    // unlike the rising branch.
                    if (!isInRange)
                    {
                        triggerMet = true;
                        startTime = time;
                    }
                }
                else
                {
                    if (isInRange)
                    {
                        triggerMet = false;
                        // The span ends at the sample that returned to range, and triggerMet is
                        // cleared so the next out-of-range sample starts a new span.
                        selections.Add((startTime, time, PlotService.ProfileSearchDescription));
                    }
                    else if (lastIndex)
                    {
                        triggerMet = false;
                        selections.Add((startTime, time + periodTime, PlotService.ProfileSearchDescription));// Pausenzeichnung
                    }
                }
            }
        }
    }
}
