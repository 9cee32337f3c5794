/*
 * Rebuilds the derived post-processing entries of a measurement. Earlier derived entries are first
 * removed from the broadband and spectrum total buffers. New ones are then added for each project
 * post-processing setting, in settings order: moving and Lden/Ldn values come from the stored
 * logging file's domain data, differences come from two existing broadband totals, and percentiles
 * come from the range functions of the marker at start offset zero. ReportData.Data is then
 * rebuilt with one entry per distinct percentile period that has a report file. Each entry holds
 * per-interval difference and percentile series, keeps only derived parameters and has the period
 * added to their names.
 */
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross.Commands;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Series;
using Serilog;
using Serilog.Events;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        /// <summary>
        /// The first step strips every entry with a post-processing type other than None from both
        /// total buffers. Because of this, calling the method again replaces the derived totals
        /// rather than stacking new copies on the old ones.
        /// </summary>
        public void AddPostProcessingTotals()
        {
            // When this returns early, neither the total buffers nor ReportData are touched, so
            // ReportData keeps whatever it held before.
            if (BroadbandBufferTotal == null || IsSingle)
            {
                return;
            }

            // The matching entries are copied into a list first, so the buffer is not changed
            // while it is being enumerated.
            var removePostProcessings = BroadbandBufferTotal.Where(bb => bb.Key.PostProcessingParameterType != PostProcessingTypes.None).ToList();
            foreach (var bbItem in removePostProcessings)
            {
                _ = BroadbandBufferTotal.Remove(bbItem);
            }

            // Only base spectra remain after this, so the percentile spectrum step below always
            // copies from an original spectrum and never from an earlier derived one.
            var removeSpectrumPostProcessings = SpectrumBufferTotal.Where(spectrum => spectrum.Key.PostProcessingParameterType != PostProcessingTypes.None).ToList();
            foreach (var spectrumItem in removeSpectrumPostProcessings)
            {
                _ = SpectrumBufferTotal.Remove(spectrumItem);
            }

            // The settings list is read once and used by both the totals pass and the report pass.
            // The loop index also serves as the suffix of the domain-data keys in the logging
            // file.
            var postProcessingParametersSettings = Project.ReadPostProcessingParametersSettings();
            for (var ppIndex = 0; ppIndex < postProcessingParametersSettings.Count; ppIndex++)
            {
                if (postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Moving)
                {
                    // These NaN defaults only reach the buffer if the logging file is present and
                    // its stored name matches; a missing value key gives short.MinValue / 100f,
                    // which is -327.68, instead.
                    float vValue = float.NaN;
                    float hValue = float.NaN;
                    // Moving values are read from the stored logging file only. Without a file
                    // ending in "loggingx1.peltavel" no entry is added and the values stay NaN.
                    var loggingFilename = PELTAVELStorageService.GetLoggingFile(this);
                    if (!string.IsNullOrEmpty(loggingFilename))
                    {
                        if (loggingFilename.EndsWith("loggingx1.peltavel"))
                        {
                            // The file is opened for random read, and the using block closes it
                            // even when continue leaves the block early.
                            using (var storage = Storage.Open(loggingFilename, StreamMode.RandomRead, false))
                            {
                                // Retrieve data
                                var name = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}")
                                    ? (string)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}").Value
                                    : string.Empty;
                                // The name stored under this index must equal the setting's
                                // PersistedName. Otherwise the setting is skipped with continue
                                // and adds nothing, so the settings order has to match the order
                                // used when the file was written.
                                if (name == postProcessingParametersSettings[ppIndex].PersistedName)
                                {

                                    // Values are stored as shorts in hundredths, for example 6512
                                    // becomes 65.12 after the division below.
                                    var vValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}Value")
                                    ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}Value").Value
                                    : short.MinValue;
                                    vValue = vValueInt / 100f;
                                    // The second value uses the same scheme under the key suffix
                                    // "Value2" and feeds the second configuration added below.
                                    var hValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}Value2")
                                        ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}Value2")
                                        .Value
                                        : short.MinValue;
                                    hValue = hValueInt / 100f;
                                }
                                else
                                {
                                    // Here continue leaves the using block, which disposes the
                                    // storage, and moves on to the next setting.
                                    continue;
                                }
                            }

                            // The source key is the total whose PersistedName equals the setting's
                            // ParameterName. If there is none, the values read above are dropped.
                            var bbParameterConfiguration = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == postProcessingParametersSettings[ppIndex].ParameterName);
                            if (bbParameterConfiguration != null)
                            {
                                // Two entries are added from the same source key: the one built by
                                // CreateParameterConfiguration holds the first value, and the one
                                // built by CreateParameterConfiguration2 holds the "Value2"
                                // reading.
                                var newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                BroadbandBufferTotal.Add(newParameter, vValue);
                                newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration2(bbParameterConfiguration);
                                BroadbandBufferTotal.Add(newParameter, hValue);
                            }
                        }
                    }
                }
                else if (postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Difference)
                {
                    // Both operands must already exist among the totals, matched by PersistedName.
                    // If either one is missing, no difference entry is added.
                    var bbParameterConfiguration1 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == postProcessingParametersSettings[ppIndex].ParameterName);
                    var bbParameterConfiguration2 = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == postProcessingParametersSettings[ppIndex].DifferenceParameterName);
                    if (bbParameterConfiguration1 != null && bbParameterConfiguration2 != null)
                    {
                        // The order of subtraction is ParameterName minus DifferenceParameterName,
                        // so totals of 72.5 and 60.0 give 12.5.
                        var value = BroadbandBufferTotal[bbParameterConfiguration1] - BroadbandBufferTotal[bbParameterConfiguration2];
                        var newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration1 ?? BroadbandBufferTotal.Keys.First());
                        BroadbandBufferTotal.Add(newParameter, value);
                    }
                }
                else if (postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Percentile)
                {
                    // The broadband percentile always hangs off the total whose PersistedName is
                    // the LAeqF setting, whatever ParameterName the percentile setting holds.
                    var bbParameterConfiguration = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == AppSettings.Vehicle.Percentileparameters.LAeqF);
                    if (bbParameterConfiguration != null)
                    {
                        // The value comes from the marker with StartOffset 0 and its range
                        // function whose description carries this very setting. A null at any step
                        // of the chain makes the result null.
                        var percentileInt = Markers?.FirstOrDefault(m => m.StartOffset == 0)?.RangeFunctions?.FirstOrDefault(rf => rf.Description?.PostProcessingParameterSetup == postProcessingParametersSettings[ppIndex])?.Result();
                        // Without a range-function result, the entry still gets added, with the
                        // value TodB100Float(short.MinValue).
                        var percentile = percentileInt.HasValue ? percentileInt.GetValueOrDefault() : Helpers.GeneralHelper.TodB100Float(short.MinValue);
                        var newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                        // The label prefix follows the source's LocalName: a name containing "F"
                        // gives "LAF", else one containing "S" gives "LAS", else "LA". "F" is
                        // checked first.
                        var weighting = bbParameterConfiguration.LocalName.Contains("F")
                                       ? "LAF"
                                       : bbParameterConfiguration.LocalName.Contains("S")
                                           ? "LAS"
                                           : "LA";
                        // A space pads percentiles below 10, so 5 becomes "LAF 5.0" and 90 becomes
                        // "LAF90.0".
                        newParameter.LocalName = weighting + (postProcessingParametersSettings[ppIndex].Percentile < 10 ? " " : "") + postProcessingParametersSettings[ppIndex].Percentile.ToString("f1");
                        BroadbandBufferTotal.Add(newParameter, percentile);
                    }

                    // The spectrum percentile uses the key matching the LAeqf setting in
                    // SpectrumBufferTotal, and reuses the variable from the broadband step.
                    bbParameterConfiguration = SpectrumBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == AppSettings.Vehicle.Percentileparameters.LAeqf);
                    if (bbParameterConfiguration != null)
                    {
                        // The new spectrum starts from the source spectrum, and its parameter name
                        // gets the "CPB" prefix plus the setting's PersistedName, which later
                        // lookups rely on.
                        var vb = new CPBSpectrum(SpectrumBufferTotal[bbParameterConfiguration])
                        {
                            ParameterName = "CPB" + postProcessingParametersSettings[ppIndex].PersistedName
                        };
                        // The label is "L" plus the source's weighting plus "F", "S" or "eq",
                        // checked in that order. An A-weighted source whose LocalName contains "F"
                        // gives "LAF".
                        var weighting = "L" + bbParameterConfiguration.Weighting.ToString() + (bbParameterConfiguration.LocalName.Contains("F")
                                       ? "F"
                                       : bbParameterConfiguration.LocalName.Contains("S")
                                           ? "S"
                                           : "eq");
                        vb.LocalName = weighting + (postProcessingParametersSettings[ppIndex].Percentile < 10 ? " " : "") + postProcessingParametersSettings[ppIndex].Percentile.ToString("f1");
                        // The band array is replaced by a new zero-filled one of the same length,
                        // so no source levels survive. It is then overwritten by the
                        // range-function result or by the fallback.
                        vb.Values = new float[vb.Values.Length];
                        // This is the same marker and range-function lookup as the broadband
                        // percentile, but it takes the spectrum result's band values.
                        var result = Markers?.FirstOrDefault(m => m.StartOffset == 0)?.RangeFunctions?.FirstOrDefault(rf => rf.Description?.PostProcessingParameterSetup == postProcessingParametersSettings[ppIndex])?.ResultCPBSpectrum()?.Values;
                        if (result != null)
                        {
                            vb.Values = result;
                        }
                        else
                        {
                            // Without a result, every band gets the same fallback level as the
                            // broadband percentile.
                            for (int i = 0; i < vb.Values.Length; i++)
                            {
                                vb.Values[i] = Helpers.GeneralHelper.TodB100Float(short.MinValue);
                            }
                        }

                        var newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                        // The derived key gets its own axis configuration, built from the source's
                        // first value, fraction count and length.
                        newParameter.AxisConfiguration = new DataAxisConfiguration(bbParameterConfiguration.AxisConfiguration.FirstValue, bbParameterConfiguration.AxisConfiguration.NoOfFractions, bbParameterConfiguration.AxisConfiguration.Length);
                        // The key's names are copied from the spectrum, so key and value carry the
                        // same "CPB" name and label.
                        newParameter.Name = vb.ParameterName;
                        newParameter.LocalName = vb.LocalName;
                        SpectrumBufferTotal.Add(newParameter, vb);
                    }
                }
                else if (postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Lden
                          || postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Ldn)
                {
                    // In the App environment, Lden and Ldn are added only when assessments are
                    // allowed.
                    if (_appDetails.BkEnvironment == BkEnvironment.App && !AllowAssessments)
                    {
                        continue;
                    }

                    // As with moving values, only a logging file ending in "loggingx1.peltavel" is
                    // read. Otherwise nothing is added for this setting.
                    var loggingFilename = PELTAVELStorageService.GetLoggingFile(this);
                    if (!string.IsNullOrEmpty(loggingFilename))
                    {
                        if (loggingFilename.EndsWith("loggingx1.peltavel"))
                        {
                            // The NaN values and zero counts stay only if the name check passes
                            // but keys are missing. A missing value key actually gives -327.68,
                            // while a missing count gives 0.
                            float lValue = float.NaN;
                            float ldValue = float.NaN;
                            float leValue = float.NaN;
                            float lnValue = float.NaN;
                            int doseCount = 0;
                            int dDoseCount = 0;
                            int eDoseCount = 0;
                            int nDoseCount = 0;

                            using (var storage = Storage.Open(loggingFilename, StreamMode.RandomRead, false))
                            {
                                // Retrieve data
                                var name = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}")
                                    ? (string)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}").Value
                                    : string.Empty;
                                if (name == postProcessingParametersSettings[ppIndex].PersistedName)
                                {
                                    // The overall, day, evening and night values each have their
                                    // own key and dose-count key. Values are hundredths in shorts,
                                    // and counts are ints.
                                    var lValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}Value")
                                    ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}Value").Value
                                    : short.MinValue;
                                    lValue = lValueInt / 100f;
                                    doseCount = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}DoseCount") ? (int)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}DoseCount").Value : 0;

                                    var ldValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}DayValue")
                                    ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}DayValue").Value
                                    : short.MinValue;
                                    ldValue = ldValueInt / 100f;
                                    dDoseCount = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}DayDoseCount") ? (int)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}DayDoseCount").Value : 0;

                                    var leValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}EveningValue")
                                    ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}EveningValue").Value
                                    : short.MinValue;
                                    leValue = leValueInt / 100f;
                                    eDoseCount = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}EveningDoseCount") ? (int)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}EveningDoseCount").Value : 0;

                                    var lnValueInt = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}NightValue")
                                    ? (short)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}NightValue").Value
                                    : short.MinValue;
                                    lnValue = lnValueInt / 100f;
                                    nDoseCount = storage.Domaindata.Contains($"PostProcessingParameter{ppIndex}NightDoseCount") ? (int)storage.Domaindata.First(md => md.Name == $"PostProcessingParameter{ppIndex}NightDoseCount").Value : 0;
                                }
                                else
                                {
                                    // On a name mismatch the setting is skipped and the storage is
                                    // disposed.
                                    continue;
                                }
                            }

                            // Every Lden/Ldn entry is anchored on the LAeqF total. Without it, the
                            // values read are dropped.
                            var bbParameterConfiguration = BroadbandBufferTotal.Keys.FirstOrDefault(k => k.PersistedName == AppSettings.Vehicle.Percentileparameters.LAeqF);
                            if (bbParameterConfiguration != null)
                            {
                                // The overall level goes in under the setting's own configuration,
                                // together with its dose count.
                                var newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                newParameter.DoseCount = doseCount;
                                BroadbandBufferTotal.Add(newParameter, lValue);

                                // The day, evening and night entries are always added for Lden.
                                // For Ldn they are added only in the Office environment.
                                if (postProcessingParametersSettings[ppIndex].PostProcessingParameterType == PostProcessingTypes.Lden
                                    || _appDetails.BkEnvironment == BkEnvironment.Office)
                                {
                                    newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                    // Each period entry is named as the PersistedName plus "_Day",
                                    // "_Evening" or "_Night", and its label comes from the text
                                    // provider.
                                    newParameter.Name = postProcessingParametersSettings[ppIndex].PersistedName + "_Day";
                                    newParameter.LocalName = _textProvider.GetText("", "", "Lday");
                                    newParameter.DoseCount = dDoseCount;
                                    BroadbandBufferTotal.Add(newParameter, ldValue);

                                    newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                    newParameter.Name = postProcessingParametersSettings[ppIndex].PersistedName + "_Evening";
                                    newParameter.LocalName = _textProvider.GetText("", "", "Levening");
                                    newParameter.DoseCount = eDoseCount;
                                    BroadbandBufferTotal.Add(newParameter, leValue);

                                    newParameter = postProcessingParametersSettings[ppIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                    newParameter.Name = postProcessingParametersSettings[ppIndex].PersistedName + "_Night";
                                    newParameter.LocalName = _textProvider.GetText("", "", "Lnight");
                                    newParameter.DoseCount = nDoseCount;
                                    BroadbandBufferTotal.Add(newParameter, lnValue);
                                }
                            }
                        }
                    }
                }
            }

            // ReportData.Data is reset before the folder check, so a measurement without a
            // MeasurementFiles folder ends up with an empty list.
            ReportData.Data = new List<DataRequestData>();
            var logPath = Path.Combine(MeasurementFolder, "MeasurementFiles");
            if (!Directory.Exists(logPath))
            {
                return;
            }

            // A plain "logging.peltavel" file is preferred, and "loggingx1.peltavel" is used only when none
            // is present.
            var logFile = Directory.GetFiles(logPath).FirstOrDefault(x => x.EndsWith("logging.peltavel"));
            if (string.IsNullOrEmpty(logFile))
            {
                logFile = Directory.GetFiles(logPath).FirstOrDefault(x => x.EndsWith("loggingx1.peltavel"));
            }

            var file = logFile;
            if (!string.IsNullOrEmpty(file))
            {
                // The instrument id comes from the master device and is null when there is none.
                // It is written onto every report key below.
                var id = _webXi.Master?.DORRIBEXDeviceInformation?.SerialNumberWithType;
                // One report entry at most is made for each distinct period among the percentile
                // settings, leaving out the one whose PersistedName is "TimeSf".
                foreach (var period in postProcessingParametersSettings
                    .Where(x => x.PostProcessingParameterType == PostProcessingTypes.Percentile && x.PersistedName != "TimeSf")
                    .Select(x => x.Time).Distinct())
                {
                    // The report file name carries the period in seconds. With a 15-minute period,
                    // "loggingx1.peltavel" maps to "loggingReport900.peltavel".
                    var loggingPath = file.Replace("logging" + (file.Contains("x1") ? "x1" : "") + ".peltavel", $"loggingReport{period.TotalSeconds}.peltavel");
                    // A period without its report file gets no ReportData entry at all.
                    if (!File.Exists(loggingPath))
                    {
                        continue;
                    }

                    // The entry is added with empty buffers and is then filled through the
                    // reference taken from the end of the list.
                    ReportData.Data.Add(new DataRequestData
                    {
                        TimeAxisBuffer = new Dictionary<ParameterConfiguration, List<DateTime>>(),
                        BroadbandBuffer = new DictionaryWithCollection<ParameterConfiguration, float>(),
                        SpectrumBuffer = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>(),
                        StatisticsCounters = new DictionaryWithCollection<ParameterConfiguration, int[]>(),
                        Measurement = this
                    });
                    var data = ReportData.Data.Last();

                    (data.TimeAxisBuffer,
                        data.BroadbandBuffer,
                        data.SpectrumBuffer,
                        Dictionary<DateTime, int[]> rLeqCounters,
                        Dictionary<DateTime, int[]> cpbCounters, _, _, _) = StorageService.LoadMeasurement(this, loggingPath);

                    // The difference series are built first, so they exist before the percentile
                    // pass runs and before pruning.
                    for (int parIndex = 0; parIndex < postProcessingParametersSettings.Count; parIndex++)
                    {
                        if (postProcessingParametersSettings[parIndex].PostProcessingParameterType == PostProcessingTypes.Difference)
                        {
                            var parameterConfigurationSource = data.BroadbandBuffer.Keys.FirstOrDefault(bb => bb.PersistedName == postProcessingParametersSettings[parIndex].ParameterName);
                            var parameterConfigurationTarget = data.BroadbandBuffer.Keys.FirstOrDefault(bb => bb.PersistedName == postProcessingParametersSettings[parIndex].DifferenceParameterName);
                            if (parameterConfigurationSource != null && parameterConfigurationTarget != null)
                            {
                                var diffCollection = new ObservableCollection<float>();
                                // The difference is taken element by element over the source's
                                // length, so [70, 68] minus [60, 61] gives [10, 7].
                                for (int x = 0; x < data.BroadbandBuffer[parameterConfigurationSource].Count; x++)
                                {
                                    diffCollection.Add(data.BroadbandBuffer[parameterConfigurationSource][x] - data.BroadbandBuffer[parameterConfigurationTarget][x]);
                                }

                                var newParameter = postProcessingParametersSettings[parIndex].CreateParameterConfiguration(parameterConfigurationSource);
                                data.BroadbandBuffer.Add(newParameter, diffCollection);
                            }
                        }
                    }

                    for (int parIndex = 0; parIndex < postProcessingParametersSettings.Count; parIndex++)
                    {
                        if (postProcessingParametersSettings[parIndex].PostProcessingParameterType == PostProcessingTypes.Percentile)
                        {
                            var bbParameterConfiguration = data.BroadbandBuffer.Keys.FirstOrDefault(k => k.PersistedName == AppSettings.Vehicle.Percentileparameters.LAeqF);
                            // Each counter entry in rLeqCounters, one per time stamp, yields one
                            // percentile value in the series.
                            if (rLeqCounters != null && bbParameterConfiguration != null)
                            {
                                for (int i = 0; i < rLeqCounters.Values.Count; i++)
                                {
                                    float percentile = Helpers.GeneralHelper.TodB100Float(short.MinValue);
                                    // A new Statistics is made for each interval so counts never
                                    // carry across intervals. The requested level is the
                                    // percentile in hundredths, for example 90 becomes 9000.
                                    var percentile100 = new Statistics(new short[] { (short)(postProcessingParametersSettings[parIndex].Percentile * 100) }, data.Measurement.GetCalibrationSensitivity());
                                    percentile100.Add(rLeqCounters.Values.ElementAt(i));
                                    // The first LNVector entry is the only requested level, and it
                                    // is converted back from hundredths.
                                    percentile = percentile100.LNVector[0] / 100f;
                                    // The first interval creates the series key, named by the
                                    // setting's PersistedName. Later intervals find it by name and
                                    // append to it.
                                    var newBB = data.BroadbandBuffer.Keys.FirstOrDefault(k => k.Name == postProcessingParametersSettings[parIndex].PersistedName);
                                    if (newBB == null)
                                    {
                                        newBB = postProcessingParametersSettings[parIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                        newBB.Name = postProcessingParametersSettings[parIndex].PersistedName;
                                        var weighting = "L" + bbParameterConfiguration.Weighting.ToString() + (bbParameterConfiguration.LocalName.Contains("F")
                                                       ? "F"
                                                       : bbParameterConfiguration.LocalName.Contains("S")
                                                           ? "S"
                                                           : "eq");
                                        newBB.LocalName = weighting + (postProcessingParametersSettings[parIndex].Percentile < 10 ? " " : "") + postProcessingParametersSettings[parIndex].Percentile.ToString("f1");
                                        newBB.PostProcessingParameterSetup = postProcessingParametersSettings[parIndex];
                                        data.BroadbandBuffer.Add(newBB, new ObservableCollection<float>() { percentile });
                                    }
                                    else
                                    {
                                        data.BroadbandBuffer[newBB].Add(percentile);
                                    }
                                }
                            }

                            // For spectra, the per-interval source is the key matching the LAeqf
                            // setting, and the CPB counters give one spectrum per interval.
                            bbParameterConfiguration = data.SpectrumBuffer.Keys.FirstOrDefault(k => k.PersistedName == AppSettings.Vehicle.Percentileparameters.LAeqf);
                            if (cpbCounters != null && bbParameterConfiguration != null)
                            {
                                for (int i = 0; i < cpbCounters.Values.Count; i++)
                                {
                                    // A new function is made for each interval, sized to the
                                    // source axis length and set to the one requested percentile.
                                    var spectrum100 = new StatisticsCPBFunction(bbParameterConfiguration, bbParameterConfiguration.Name, new short[] { (short)(postProcessingParametersSettings[parIndex].Percentile * 100) }, data.Measurement.GetCalibrationSensitivity(), bbParameterConfiguration.AxisConfiguration.Length);
                                    // Each interval's counters are added with weight 1 at the
                                    // current time.
                                    spectrum100.Add(cpbCounters.Values.ElementAt(i), 1d, DateTime.Now);
                                    // Index 0 picks the single requested percentile from the
                                    // function's result.
                                    var result = spectrum100.ResultLNSpectrum(0);
                                    result.ParameterName = "CPB" + postProcessingParametersSettings[parIndex].PersistedName;
                                    var weighting = "L" + bbParameterConfiguration.Weighting.ToString() + (bbParameterConfiguration.LocalName.Contains("F")
                                                       ? "F"
                                                       : bbParameterConfiguration.LocalName.Contains("S")
                                                           ? "S"
                                                           : "eq");
                                    result.LocalName = weighting + (postProcessingParametersSettings[parIndex].Percentile < 10 ? " " : "") + postProcessingParametersSettings[parIndex].Percentile.ToString("f1");
                                    result.Instrument = data.Measurement.SerialNumber;
                                    // The spectrum series is found by its "CPB" name, so the first
                                    // interval creates it and later ones append.
                                    var newCPB = data.SpectrumBuffer.Keys.FirstOrDefault(k => k.Name == result.ParameterName);
                                    if (newCPB == null)
                                    {
                                        newCPB = postProcessingParametersSettings[parIndex].CreateParameterConfiguration(bbParameterConfiguration);
                                        newCPB.Name = result.ParameterName;
                                        newCPB.LocalName = result.LocalName;
                                        newCPB.PostProcessingParameterSetup = postProcessingParametersSettings[parIndex];
                                        newCPB.Instrument = result.Instrument;
                                        newCPB.AxisConfiguration = bbParameterConfiguration.AxisConfiguration;
                                        data.SpectrumBuffer.Add(newCPB, new ObservableCollection<CPBSpectrum>() { result });
                                    }
                                    else
                                    {
                                        data.SpectrumBuffer[newCPB].Add(result);
                                    }
                                }
                            }
                        }
                    }

                    // Keys are walked from the end and removed when their Name matches no
                    // PersistedName of a setting with a type other than None, so loaded base
                    // parameters drop out of the report.
                    for (int i = data.BroadbandBuffer.Count - 1; i >= 0; i--)
                    {
                        // The key array is taken again on each pass, so indexes stay valid after a
                        // removal.
                        var param = data.BroadbandBuffer.Keys.ToArray()[i];
                        if (postProcessingParametersSettings.Where(p => p.PostProcessingParameterType != PostProcessingTypes.None)
                            .All(p => param.Name != p.PersistedName))
                        {
                            data.BroadbandBuffer.Remove(param);
                        }
                    }

                    // Spectrum keys are kept only when their Name is "CPB" plus a derived
                    // setting's PersistedName, the form used above.
                    for (int i = data.SpectrumBuffer.Count - 1; i >= 0; i--)
                    {
                        var param = data.SpectrumBuffer.Keys.ToArray()[i];
                        if (postProcessingParametersSettings.Where(p => p.PostProcessingParameterType != PostProcessingTypes.None)
                            .All(p => param.Name != "CPB" + p.PersistedName))
                        {
                            data.SpectrumBuffer.Remove(param);
                        }
                    }

                    // The period is appended only after all the lookups by name and the pruning
                    // are done. A 15-minute period turns "LAF90.0" into "LAF90.0 (00:15:00)".
                    foreach (var param in data.BroadbandBuffer.Keys)
                    {
                        param.LocalName = $"{param.LocalName} ({period})";
                        param.Name = $"{param.Name} ({period})";
                        // This replaces the serial number set on percentile spectra earlier with
                        // the master device id.
                        param.Instrument = id;
                    }

                    foreach (var param in data.SpectrumBuffer.Keys)
                    {
                        param.LocalName = $"{param.LocalName} ({period})";
                        param.Name = $"{param.Name} ({period})";
                        param.Instrument = id;
                    }

                    // The index map is read from the same report file whose data was loaded for
                    // this entry.
                    data.IndexMap = PELTAVELStorageService.GetIndexMap(loggingPath);
                }
            }
        }
    }
}
