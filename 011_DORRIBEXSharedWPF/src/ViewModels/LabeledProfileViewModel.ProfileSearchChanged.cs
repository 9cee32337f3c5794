/*
 * Handles a change of the profile search settings by recomputing the time ranges that the profile
 * plot highlights. It first clears the analysis text, the impulse status flags, the FFT service
 * and the per-time tone data, then branches on PlotService.ProfileSearchType. Most branches read
 * buffers from OldRequest when it is set and from PlotService.OverviewDataRequest otherwise, skip
 * loaded CIC and single measurements, and scan each time axis sample by sample to build (start,
 * end, description) tuples. The tuples are handed to the plot through AddProfileSearchSelections;
 * the CPB tonality and time block searches also keep their own selection lists and refresh
 * AnalysisResult. Per-sample trigger and tonality tests go to helper methods that carry an open
 * run's state between calls through ref arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MvvmCross.Commands;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.OxyPlot;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public partial class LabeledProfileViewModel : DORRIBEX.Shared.Core.ViewModels.BaseProfileViewModel
    {
        private void PlotService_ProfileSearchChanged(object sender, EventArgs e)
        {
            // Results of the previous search are cleared before any branch runs, so a search type
            // that produces nothing still leaves no stale text, status or tone data behind.
            AnalysisResult = "";
            ImpulseSearchStatus = ImpulseSearchStatusRed = false;
            _fftService = null;
            _tonesOverTime = new Dictionary<DateTime, (int count, List<FFTToneData> data)>();

            // None clears the trigger line with -1 and passes null to remove the search
            // selections; the other branches pass a list, which may be empty.
            if (PlotService.ProfileSearchType == SearchTypes.None)
            {
                PlotModel.SetTriggerLevel(-1);
                PlotModel.AddProfileSearchSelections(null);
            }
            else if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger
                || PlotService.ProfileSearchType == SearchTypes.Difference)
            {
                // Level trigger and difference searches share one scan and differ only in which
                // parameter name and level are read from PlotService.
                string parameterName;
                float level;
                if (PlotService.ProfileSearchType == SearchTypes.LevelTrigger)
                {
                    parameterName = PlotService.TriggerParameter;
                    level = PlotService.TriggerLevel;
                }
                else
                {
                    parameterName = PlotService.DifferenceParameter;
                    level = PlotService.DifferenceLevel;
                }
                PlotModel.SetTriggerLevel(level);

                List<(DateTime firstTime, DateTime lastTime, string description)> timeSelections = [];

                // A held OldRequest takes priority over the overview request; the same choice is
                // repeated in every data-driven branch.
                DataRequest dataRequest = OldRequest == null ? PlotService.OverviewDataRequest : OldRequest;

                // The scan runs only when some measurement buffers the named parameter and the
                // level is not -1, the value the other branches pass to clear the trigger line;
                // otherwise an empty selection list is still sent to the plot.
                if (!string.IsNullOrEmpty(parameterName) && dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == parameterName)) && level != -1)
                {
                    // Loaded CIC measurements are filtered out here, and single measurements are
                    // skipped inside the loop.
                    foreach (var item in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                    {
                        if (item.BroadbandBuffer.Any(b => b.Key.Name == parameterName) && !item.Measurement.IsSingle)
                        {
                            var p = item.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == parameterName);
                            // The time axis is the one whose period matches the parameter's
                            // period, so index i in the values lines up with index i on the axis.
                            List<DateTime> timeAxis = item.TimeAxisBuffer[item.TimeAxisBuffer.Keys.First(x => x.PeriodTime == p.Key.PeriodTime)];
                            // When an "_upper" variant of the parameter exists, its values and key
                            // replace the plain ones, while the time axis picked above stays as it
                            // is.
                            if (item.BroadbandBuffer.Keys.Any(k => k.Name == (p.Key.Name + "_upper"))) p = item.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == (p.Key.Name + "_upper"));
                            bool triggered = false;
                            DateTime triggerStartTime = DateTime.MinValue;

                            // triggered and triggerStartTime are fresh for each measurement and
                            // carry an open run from one TestTrigger call to the next; the
                            // last-index flag lets the helper handle a run still open at the final
                            // sample.
                            for (int i = 0; i < timeAxis.Count; i++)
                                TestTrigger(p.Value[i], timeAxis[i], p.Key.PeriodTime.TimeSpan, i == p.Value.Count - 1, timeSelections, ref triggered, ref triggerStartTime);
                        }
                    }
                }
                PlotModel.AddProfileSearchSelections(timeSelections);
            }
            else if (PlotService.ProfileSearchType == SearchTypes.Weather)
            {
                PlotModel.SetTriggerLevel(-1);

                List<(DateTime firstTime, DateTime lastTime, string description)> timeSelections = [];

                // With none of wind speed, wind direction or rainfall selected, an empty list is
                // sent and the method returns here, before the plot invalidation at the end.
                if (!PlotService.UseWindSpeed && !PlotService.UseWindDirection && !PlotService.UseRainfall)
                {
                    PlotModel.AddProfileSearchSelections(timeSelections);
                    return;
                }

                DataRequest dataRequest = OldRequest == null ? PlotService.OverviewDataRequest : OldRequest;
                if (dataRequest != null)
                {
                    // Each remaining measurement is tested by TestWeatherData, which adds its
                    // matches to the shared timeSelections list.
                    foreach (var item in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement && !c.Measurement.IsSingle))
                    {
                        TestWeatherData(item, timeSelections);
                    }
                    PlotModel.AddProfileSearchSelections(timeSelections);
                }
            }
            else if (PlotService.ProfileSearchType == SearchTypes.Tonality)
            {
                PlotModel.SetTriggerLevel(-1);

                // The FFT-based tone search only resets its accumulators and removes the current
                // selections here; no selections are added in this branch.
                if (PlotService.IsToneSearchFFTBased)
                {
                    _audibilities = [];
                    _uncertainties = [];
                    _tonesOverTime = new Dictionary<DateTime, (int count, List<FFTToneData> data)>();
                    PlotModel.RemoveAllProfileSearchSelections();
                }
                else
                {
                    // The CPB tone counters and status text are reset so the counts from the loops
                    // below start from zero.
                    _cpbToneCount = _cpbNotToneCount = 0;
                    _cpbToneStatusText = null;

                    CPBToneSelections = [];

                    DataRequest dataRequest = OldRequest == null ? PlotService.OverviewDataRequest : OldRequest;
                    // Removing "2nd" lets a parameter and its "2nd" variant match the same
                    // spectrum buffer; a null ToneParameter gives a null name, which skips the
                    // search.
                    string parameterName = PlotService.ToneParameter?.Replace("2nd", "");
                    // Only spectrum buffers whose axis descriptor Delta is 3 qualify, and the same
                    // filter is applied to each measurement below.
                    if (!string.IsNullOrEmpty(parameterName) && dataRequest != null && dataRequest.Data.Any(d => d.SpectrumBuffer.Any(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3)))
                    {
                        foreach (var item in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                        {
                            if (item.SpectrumBuffer.Any(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3) && !item.Measurement.IsSingle)
                            {
                                KeyValuePair<ParameterConfiguration, ObservableCollection<CPBSpectrum>> param = item.SpectrumBuffer.FirstOrDefault(b => b.Key.Name.Replace("2nd", "") == parameterName && b.Key.AxisConfiguration.AxisDescriptor.Delta == 3);
                                List<DateTime> timeAxis = item.TimeAxisBuffer[item.TimeAxisBuffer.Keys.First(x => x.PeriodTime == param.Key.PeriodTime)];
                                // Without slicing, every stored spectrum is tested on its own
                                // through TestTonality, with the run state reset for each
                                // measurement.
                                if (!PlotService.SlicedSearchSelected)
                                {
                                    bool triggered = false;
                                    DateTime triggerStartTime = DateTime.MinValue;
#pragma warning disable CA1854
                                    // popupDescription is passed by ref, so the text built by
                                    // TestTonality carries over from one spectrum to the next
                                    // within a measurement.
                                    string popupDescription = string.Empty;
#pragma warning restore CA1854

                                    for (int i = 0; i < param.Value.Count; i++)
                                        TestTonality(param.Value[i], timeAxis[i], param.Key.PeriodTime.TimeSpan, i == param.Value.Count - 1, CPBToneSelections, ref triggered, ref triggerStartTime, false, ref popupDescription);
                                }

                                else if (PlotService.SlicedSearchSelected)
                                {
                                    // rangeFunction collects the spectra of one slice: Add takes
                                    // each spectrum with its period and time, ResultCPBSpectrum
                                    // gives the combined slice spectrum, and Reset empties it for
                                    // the next slice.
                                    SpectrumDoseAddFunction rangeFunction = new(item.SpectrumBuffer.Keys.First(x => x.Name.Replace("2nd", "") == param.Key.Name.Replace("2nd", "")), parameterName);
                                    rangeFunction.Reset();
                                    bool firstCpb = true;
                                    bool add = false;
                                    int delay = 0;
                                    int delayIndex = 0;
                                    double period = param.Key.PeriodTime.TotalSeconds;
                                    // cpbToCalculate is the slice duration divided by the period,
                                    // rounded up: 60 s with a 1 s period gives (600000000 - 1) /
                                    // 10000000 + 1 = 60, and 61 s with a 10 s period gives 6 + 1 =
                                    // 7.
                                    int cpbToCalculate = (int)((TimeSpan.FromSeconds(PlotService.SlicedSearchDuration).Ticks - 1) / param.Key.PeriodTime.TimeSpan.Ticks + 1);
                                    // The outer loop makes one slice per k, plus one more for a
                                    // partial tail: 125 samples with 60 per slice give slices of
                                    // 60, 60 and 5.
                                    for (int k = 0; k < timeAxis.Count / cpbToCalculate + 1; k++)
                                    {
                                        // When the count divides evenly there is no tail, so with
                                        // 120 samples and 60 per slice the third pass (k == 2)
                                        // stops here.
                                        if (k == timeAxis.Count / cpbToCalculate && timeAxis.Count % cpbToCalculate == 0)
                                            break;
                                        for (int i = 0; i < cpbToCalculate; i++)
                                        {
                                            // delayIndex is the next sample to add across all
                                            // slices; reaching the end of the axis ends the
                                            // current slice early, so the last slice can be
                                            // shorter.
                                            if (timeAxis.Count == delayIndex) break;
                                            // This check runs on the first added sample only when
                                            // the axis does not begin at the measurement start; it
                                            // sets add, which shifts the times the slices are
                                            // reported at.
                                            if (firstCpb && item.Measurement.StartDateTimeOffset.DateTime != timeAxis[0])
                                            {
                                                firstCpb = false;
                                                add = true;

                                                DateTime sumDate = default;
                                                sumDate = sumDate.AddSeconds(cpbToCalculate * period);
                                                // sumDate.Ticks is the slice length in ticks, so the
                                                // remainder measures how far the first sample lies
                                                // past the last slice boundary counted from the
                                                // measurement start.
                                                if ((timeAxis[0].Ticks - item.Measurement.StartDateTimeOffset.DateTime.Ticks) % sumDate.Ticks != 0)
                                                {
                                                    // delay is the number of samples up to the next
                                                    // boundary: with 60 samples of 1 s and the first
                                                    // sample 25 s after the start, delay = (25 - 60) *
                                                    // -1 = 35, so adding begins at index 35 and samples
                                                    // 0 to 34 are not added to any slice.
                                                    delay = Convert.ToInt32(((timeAxis[0].Ticks - item.Measurement.StartDateTimeOffset.DateTime.Ticks) % sumDate.Ticks / param.Key.PeriodTime.TimeSpan.Ticks - cpbToCalculate) * (-1));
                                                    delayIndex = delay;
                                                    break;
                                                }
                                            }
                                            // Samples are read through delayIndex and not through
                                            // i, so after a delay every slice begins on a boundary
                                            // counted from the measurement start.
                                            rangeFunction.Add(param.Value[delayIndex], period, timeAxis[delayIndex]);
                                            delayIndex++;
                                        }
                                        CPBSpectrum spectrum = rangeFunction.ResultCPBSpectrum();
                                        // A slice is tested only when its start index k *
                                        // cpbToCalculate + delay falls inside the axis.
                                        if (k * cpbToCalculate + delay < timeAxis.Count)
                                        {
                                            // Without the shift, slice k is reported at timeAxis[k
                                            // * cpbToCalculate]; with add set, it is reported at
                                            // the start of the samples it holds, index (k - 1) *
                                            // cpbToCalculate + delay, and k == 0 is not tested.
                                            if (!add) TestSlicedSearchTonality(spectrum, timeAxis[k * cpbToCalculate + delay], param.Key.PeriodTime.TimeSpan * cpbToCalculate, CPBToneSelections, true, item.Measurement.EndDateTimeOffset.DateTime, rangeFunction.DoseCount);
                                            else if (k != 0 & add) TestSlicedSearchTonality(spectrum, timeAxis[((k - 1) * cpbToCalculate) + delay], param.Key.PeriodTime.TimeSpan * cpbToCalculate, CPBToneSelections, true, item.Measurement.EndDateTimeOffset.DateTime, rangeFunction.DoseCount);
                                        }
                                        // Reset empties the accumulator so the next slice starts
                                        // with no spectra.
                                        rangeFunction.Reset();
                                    }
                                }
                            }
                            else if (PlotService.SlicedSearchSelected && !item.Measurement.IsSingle)
                            {
                                // In sliced mode, a measurement without the tone spectrum adds the
                                // length of its first time axis to the not-tone count.
                                _cpbNotToneCount += item.TimeAxisBuffer.FirstOrDefault().Value.Count;
                            }
                        }
                    }
                    // CPBToneSelections is both the list the helpers filled and the list shown on
                    // the plot, and AnalysisResult is rebuilt after the counters are final.
                    PlotModel.AddProfileSearchSelections(CPBToneSelections);
                    AnalysisResult = FormatAnalysisResult();
                }
            }
            else if (PlotService.ProfileSearchType == SearchTypes.LowFrequency)
            {
                PlotModel.SetTriggerLevel(PlotService.LowFrequencyLevel);

                List<(DateTime firstTime, DateTime lastTime, string description)> timeSelections = [];

                DataRequest dataRequest = OldRequest == null ? PlotService.OverviewDataRequest : OldRequest;
                // The low-frequency search compares LCeq minus LAeq against
                // PlotService.LowFrequencyLevel, matching parameters by LocalName.
                string firstParameter = "LCeq";
                string secondParameter = "LAeq";
                if (dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.LocalName == firstParameter))
                    && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.LocalName == secondParameter)))
                {
                    foreach (var item in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                    {
                        
						var paramLCeq = item.BroadbandBuffer.FirstOrDefault(b => b.Key.LocalName == firstParameter);
                        var paramLAeq = item.BroadbandBuffer.FirstOrDefault(b => b.Key.LocalName == secondParameter);
                        // Both parameters are looked up in each measurement, and FirstOrDefault on
                        // a dictionary gives a default pair with null key and value when none
                        // matches.
                        if ((paramLCeq.Key != null || paramLCeq.Value != null) && (paramLAeq.Key != null || paramLAeq.Value != null))
                        {
                            // The time axis follows the LCeq period, and LAeq is read at the same
                            // index, so LAeq needs at least as many values as LCeq.
                            List<DateTime> timeAxis = item.TimeAxisBuffer[item.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramLCeq.Key.PeriodTime)];
                            DateTime zeroTime = DateTime.MinValue;
                            for (int i = 0; i < paramLCeq.Value.Count; i++)
                            {
                                
                                // With Rising, a run opens at the first difference at or above the
                                // level and closes at the first one below it: with level 20 and
                                // differences 15, 22, 25, 18 at t0 to t3, the selection is (t1,
                                // t3).
                                if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
                                {
                                    if ((paramLCeq.Value[i] - paramLAeq.Value[i]) >= PlotService.LowFrequencyLevel && zeroTime == DateTime.MinValue)
                                        zeroTime = timeAxis[i];
                                    else if ((paramLCeq.Value[i] - paramLAeq.Value[i]) < PlotService.LowFrequencyLevel && zeroTime != DateTime.MinValue)
                                    {
                                        timeSelections.Add((zeroTime, timeAxis[i], PlotService.ProfileSearchDescription));
                                        zeroTime = DateTime.MinValue;
                                    }
                                }
                                if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
                                {
                                    if ((paramLCeq.Value[i] - paramLAeq.Value[i]) <= PlotService.LowFrequencyLevel && zeroTime == DateTime.MinValue)
                                        zeroTime = timeAxis[i];
                                    else if ((paramLCeq.Value[i] - paramLAeq.Value[i]) > PlotService.LowFrequencyLevel && zeroTime != DateTime.MinValue)
                                    {
                                        timeSelections.Add((zeroTime, timeAxis[i], PlotService.ProfileSearchDescription));
                                        zeroTime = DateTime.MinValue;
                                    }
                                }
                            }
                            // A run still open after the last sample is closed one LAeq period
                            // after the last time on the axis.
                            if (zeroTime != DateTime.MinValue)
                                timeSelections.Add((zeroTime, timeAxis[timeAxis.Count - 1] + paramLAeq.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                        }
                    }
                }
                PlotModel.AddProfileSearchSelections(timeSelections);
            }
            else if (PlotService.ProfileSearchType == SearchTypes.Impulsivity)
            {
                // The trigger line and all earlier selections are cleared first, so the fast-based
                // impulse search leaves the plot without selections.
                PlotModel.SetTriggerLevel(-1);
                PlotModel.RemoveAllProfileSearchSelections();

                if (!PlotService.IsImpulseSearchFastBased)
                {
                    PlotModel.SetTriggerLevel(PlotService.SimpleImpulseLevel);

                    List<(DateTime firstTime, DateTime lastTime, string description)> timeSelections = [];

                    DataRequest dataRequest = OldRequest == null ? PlotService.OverviewDataRequest : OldRequest;
                    if (PlotService.SimpleImpulseParameter == null) return;
                    // The parameter text is read as two names split at '-' after spaces are
                    // removed, "X - Y" giving ["X", "Y"]; a null text returns before anything is
                    // added.
                    string[] formattedParameters = PlotService.SimpleImpulseParameter.Replace(" ", "").Split('-');
                    // The search runs only when some measurement has the first name and some
                    // measurement has the second name.
                    if (dataRequest != null && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == formattedParameters[0])) && dataRequest.Data.Any(d => d.BroadbandBuffer.Any(b => b.Key.Name == formattedParameters[1])))
                    {
                        foreach (var item in dataRequest.Data.Where(c => !c.Measurement.IsloadedCICMeasurement))
                        {
                            var paramFirst = item.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == formattedParameters[0]);
                            var paramSecond = item.BroadbandBuffer.FirstOrDefault(b => b.Key.Name == formattedParameters[1]);
                            if ((paramFirst.Key != null || paramFirst.Value != null) && (paramSecond.Key != null || paramSecond.Value != null))
                            {
                                List<DateTime> timeAxis = item.TimeAxisBuffer[item.TimeAxisBuffer.Keys.First(x => x.PeriodTime == paramFirst.Key.PeriodTime)];
                                DateTime zeroTime = DateTime.MinValue;
                                for (int i = 0; i < paramFirst.Value.Count; i++)
                                {
                                    
                                    // The runs follow the same Rising and Falling rule as the
                                    // low-frequency search, applied to the first parameter minus
                                    // the second against SimpleImpulseLevel.
                                    if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Rising)
                                    {
                                        if ((paramFirst.Value[i] - paramSecond.Value[i]) >= PlotService.SimpleImpulseLevel && zeroTime == DateTime.MinValue)
                                            zeroTime = timeAxis[i];
                                        else if ((paramFirst.Value[i] - paramSecond.Value[i]) < PlotService.SimpleImpulseLevel && zeroTime != DateTime.MinValue)
                                        {
                                            timeSelections.Add((zeroTime, timeAxis[i], PlotService.ProfileSearchDescription));
                                            zeroTime = DateTime.MinValue;
                                        }
                                    }
                                    if (PlotService.SelectedStartSlopeType == StartSlopeTypes.Falling)
                                    {
                                        if ((paramFirst.Value[i] - paramSecond.Value[i]) <= PlotService.SimpleImpulseLevel && zeroTime == DateTime.MinValue)
                                            zeroTime = timeAxis[i];
                                        else if ((paramFirst.Value[i] - paramSecond.Value[i]) > PlotService.SimpleImpulseLevel && zeroTime != DateTime.MinValue)
                                        {
                                            timeSelections.Add((zeroTime, timeAxis[i], PlotService.ProfileSearchDescription));
                                            zeroTime = DateTime.MinValue;
                                        }
                                    }
                                }
                                // A run still open at the end is closed one period of the first
                                // parameter past the last time on the axis.
                                if (zeroTime != DateTime.MinValue)
                                    timeSelections.Add((zeroTime, timeAxis[timeAxis.Count - 1] + paramFirst.Key.PeriodTime.TimeSpan, PlotService.ProfileSearchDescription));
                            }
                        }
                    }
                    PlotModel.AddProfileSearchSelections(timeSelections);
                }
            }
            else if (PlotService.ProfileSearchType == SearchTypes.TimeBlocks)
            {
                TimeBlockSelections = [];
                int dur = PlotService.TimeBlocksDuration;
                // Blocks are cut from the selected measurements, ordered by start time, so the
                // lookups below find the earliest match first.
                var filtered = ProjectService.SelectedMeasurements.Where(m => !m.IsSingle && !m.IsloadedCICMeasurement).OrderBy(m => m.StartDateTimeOffset.DateTime);
                if (filtered.Any())
                {
                    DateTime startLimit = filtered.Min(m => m.StartDateTimeOffset).DateTime;
                    DateTime endLimit = filtered.Max(m => m.EndDateTimeOffset).DateTime;
                    DateTime startTime = startLimit, endTime = startTime.AddSeconds(dur);
                    string description = PlotService.ProfileSearchDescription;
                    // When synchronizing with the cursor, stamp becomes a forced block boundary,
                    // moved to the start of the step under the cursor when the plot reports a
                    // valid cursor point.
                    DateTime stamp = PlotService.SynchronizeWithProfileCursor ? PlotService.CursorTime : DateTime.MinValue;
                    if (stamp != DateTime.MinValue)
                    {
                        (var x, int y) = PlotModel.CursorPoint;
                        if (x != null && y != -1) stamp = PlotModel.StartOfStep(x, y).ToDateTime();
                    }
                    // Each pass makes one block from startTime, normally dur seconds long and
                    // ending no later than endLimit or the cursor stamp.
                    while (startTime < endLimit)
                    {
                        if (endTime > endLimit) endTime = endLimit;
                        // A stamp inside (startTime, endTime] shortens the block so a boundary
                        // falls exactly on the cursor.
                        if (stamp != DateTime.MinValue && stamp > startTime && stamp <= endTime) endTime = stamp;
                        Measurement start = filtered.FirstOrDefault(m => m.StartDateTimeOffset.DateTime <= startTime && m.EndDateTimeOffset.DateTime > startTime);
                        // When startTime lies in a gap between measurements, it jumps to the start
                        // of the next measurement and the block end is set again from there.
                        if (start == null)
                        {
                            start = filtered.FirstOrDefault(m => m.StartDateTimeOffset.DateTime >= startTime);
                            startTime = start.StartDateTimeOffset.DateTime;
                            if (endTime != stamp) endTime = startTime.AddSeconds(dur);
                            if (stamp != DateTime.MinValue && stamp > startTime && stamp <= endTime) endTime = stamp;
                        }
                        // end is the measurement covering endTime; if none does, endTime falls
                        // back to the latest end of all measurements.
                        Measurement end = filtered.FirstOrDefault(m => m.StartDateTimeOffset.DateTime <= endTime && m.EndDateTimeOffset.DateTime >= endTime);
                        if (end == null)
                        {
                            endTime = filtered.Max(m => m.EndDateTimeOffset).DateTime;
                            end = filtered.FirstOrDefault(m => m.StartDateTimeOffset.DateTime <= endTime && m.EndDateTimeOffset.DateTime >= endTime);
                        }
                        // A block whose two ends lie in different measurements is cut at the end
                        // of the first: with A from 10:00 to 10:45, B from 11:00 to 12:00 and 1800
                        // s, the blocks are 10:00 to 10:30, 10:30 to 10:45, 11:00 to 11:30 and
                        // 11:30 to 12:00.
                        if (start == end)
                        {
                            // The label is the search description followed by the block length as
                            // a TimeSpan, such as 00:30:00.
                            TimeBlockSelections.Add((startTime, endTime, $"{description}{(endTime - startTime)}", start));
                        }
                        else
                        {
                            endTime = start.EndDateTimeOffset.DateTime;
                            TimeBlockSelections.Add((startTime, endTime, $"{description}{endTime - startTime}", start));
                        }
                        // The next block starts where this one ended, so the loop ends once
                        // startTime reaches endLimit.
                        startTime = endTime;
                        endTime = startTime.AddSeconds(dur);
                    }
                    // The measurement kept with each block is dropped, and only the start, end and
                    // label go to the plot.
                    PlotModel.AddProfileSearchSelections([.. TimeBlockSelections.Select(a => (a.start, a.end, a.description))]);
                    AnalysisResult = FormatAnalysisResult();
                }
            }
            // Every branch that reaches this point asks the plot to redraw with its new trigger
            // line and selections.
            PlotModel.InvalidatePlot(true);
        }
    }
}
