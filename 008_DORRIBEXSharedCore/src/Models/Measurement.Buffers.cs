/*
 * Builds, fills and queries the data buffers of a measurement whose values come from one or more
 * WebXi instruments. Each instrument's broadband, spectrum and weather sequences become
 * ParameterConfiguration descriptors. Logging sequences key collections that grow by one sample at
 * a time, while Total and Instantaneous sequences key a single latest value. Statistics percentile
 * descriptors are added to the spectrum logging buffer. Lookups match descriptors by name and
 * instrument, and time axes are found through a descriptor's period time. UpdateBuffers sends
 * incoming values to the logging or total buffers under a lock on the instance, and when the
 * master instrument's logging moves to a new sample it runs post-processing and raises NewData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using PRIROLOR.Platform.Communication.WebXi;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using Microsoft.Win32.SafeHandles;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Enums;
using Serilog;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        #region Properties
        /// <summary>
        /// Adds a descriptor for each percentile that is configured for statistic spectra.
        /// </summary>
        private void AddStatisticsToSpectrum()
        {
            // An instrument gets no statistics descriptors if it has no DORRIBEX configuration or
            // its StatBaseCPB is unset or "None". If SpectrumBuffer does not exist yet, no
            // instrument gets any.
            foreach (IWebxiServiceClient instrument in _webXi)
            {
                if (instrument.DORRIBEXConfiguration == null) continue;

                if (instrument.DORRIBEXConfiguration.StatBaseCPB == null || instrument.DORRIBEXConfiguration.StatBaseCPB == "None" || SpectrumBuffer == null) continue;

                // Descriptors are named by position, so five configured percentiles give CPBLN1 to
                // CPBLN5 for each qualifying instrument.
                for (int i = 0; i < instrument.DORRIBEXConfiguration.Percentiles.Length; i++)
                {
                    string parameterName = $"CPBLN{i + 1}";

                    // A total-spectrum descriptor with the same name and instrument supplies the
                    // local name, weighting, averaging mode and axis configuration. Without one,
                    // the code uses the name itself, Z weighting, LevelSlowMax and no axis
                    // configuration.
                    string localName = SpectrumBufferTotal?.Keys.FirstOrDefault(p => p.Name == parameterName && p.Instrument == instrument.DORRIBEXDeviceInformation.SerialNumberWithType)?.LocalName ?? parameterName;

                    var currentDescriptor =
                        SpectrumBufferTotal?.Keys.FirstOrDefault(
                            p => p.Name == parameterName && p.Instrument == instrument.DORRIBEXDeviceInformation.SerialNumberWithType);

                    // The period time comes from the master instrument's statistics logging period
                    // for every instrument, not from each instrument's own configuration.
                    var descriptor = new ParameterConfiguration()
                    {
                        Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = parameterName,
                        PeriodTime = new BKTimeSpan(_webXi.Master.DORRIBEXConfiguration.StatisticsLoggingPeriod),
                        FunctionType = FunctionType.CPBStat,
                        Weighting = currentDescriptor?.Weighting ?? AcousticalWeightingType.Z,
                        AveragingMode =  currentDescriptor?.AveragingMode ?? AveragingMode.LevelSlowMax,
                        LocalName = localName,
                        AxisConfiguration = currentDescriptor?.AxisConfiguration,
                    };

                    // Each statistics descriptor starts with an empty spectrum collection in the
                    // logging buffer.
                    var sample = new ObservableCollection<CPBSpectrum>();

                    SpectrumBuffer.Add(descriptor, sample);
                }
            }
            // This runs after the loop, even when no descriptor was added, so the live CPB
            // statistics counters always start empty.
            LiveStatisticsCountersCPB = new Dictionary<DateTime, int[]>();
        }


        /// <summary>
        /// Loads an XML file
        /// </summary>
        ///
        /// <param name="file">The selected XML file</param>
        ///
        /// <returns>The loaded document, or null if the file could not be parsed</returns>
        public XmlDocument LoadXMLFile(string file)
        {
            // Exceptions from XmlReader.Create, such as for a missing file, are not caught and
            // reach the caller. Only a failure to parse the content gives null. The finally block
            // closes the reader in both cases.
            XmlReader reader = null;
            XmlDocument doc;
            try
            {
                reader = XmlReader.Create(file);
                doc = new XmlDocument();

                try
                {
                    doc.Load(reader);
                }
                catch
                {
                    // A parse failure becomes a null result instead of an exception.
                    doc = null;
                }
            }
            finally
            {
                reader?.Close();
            }
            return doc;
        }
        public float Sensitivity => _webXi.Master.Sensitivity;
        /// <summary>
        /// The getter tries these in order: a value assigned through the setter, then setup.xml in
        /// MeasurementFilesPath, then the master instrument's configured percentiles, then the
        /// built-in five defaults. The value read from the file is not stored, so each get reads
        /// the file again.
        /// </summary>
        public short[] Fractiles
        {
            get
            {

                if (_fractiles != null)
                    return _fractiles;

                string filename = Path.Combine(MeasurementFilesPath, "setup.xml");

                if (File.Exists(filename))
                {
                    XmlDocument doc = LoadXMLFile(filename);

                    // The array starts from the defaults, so a missing node keeps that slot's
                    // default. A document that failed to load (doc null) also gives all defaults,
                    // not the master configuration.
                    var fractiles = new short[] { 100, 1000, 5000, 9000, 9900 };
                    for (int i = 0; i < 5; i++)
                    {
                        // Reads the text of StatisticsPercentile1 to StatisticsPercentile5 under
                        // Setup.
                        string fractile = doc?.SelectSingleNode($"Setup/StatisticsPercentile{i + 1}")?.FirstChild?.Value;

                        if (fractile != null)
                        {
                            // Both '.' and ',' are mapped to the current culture's decimal
                            // separator, so the text parses whichever one the file used. Text that
                            // is still not a number makes Convert.ToSingle throw a
                            // FormatException.
                            string separator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                            float value = Convert.ToSingle(fractile.Replace(".", separator).Replace(",", separator));
                            // The value is scaled by 100 and rounded half up by adding 0.5 before
                            // truncating. For example, "10" gives 1000.5 and then 1000, matching
                            // the second default, and "99.5" gives 9950.5 and then 9950.
                            fractiles[i] = (short)((value * 100) + 0.5);
                        }
                    }
                    return fractiles;
                }

                // Without setup.xml, the master configuration's percentiles are used, or the
                // defaults when there is no WebXi client or configuration.
                return _webXi?.Master.DORRIBEXConfiguration?.Percentiles ?? new short[] { 100, 1000, 5000, 9000, 9900 };
            }
            set
            {
                _fractiles = value;
            }
        }
        /// <summary>
        /// Returns the element's text, or the named attribute's value when attribute is given. It
        /// returns null when the element or attribute is missing, and also when XPath evaluation
        /// throws, because every exception is swallowed. The result is a string or null despite the
        /// object return type.
        /// </summary>
        public object GetMeasurementChainParameter(XNode doc, string path, string attribute = "")
        {
            try
            {
                var node = doc?.XPathSelectElement(path);

                if (node == null)
                {
                    return null;
                }

                string parameter = node.Value;

                if (!string.IsNullOrEmpty(attribute))
                    parameter = node.Attribute(attribute)?.Value;

                return parameter;
            }
            catch
            {
                //do nothing
            }

            return null;
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Adds a descriptor for each broadband sequence that is defined for WebXi query.
        /// </summary>
        private void CreateBroadbandBufferFromWebXi()
        {
            // Both buffers are created lazily and never replaced, so repeated calls add entries to
            // the existing buffers.
            if (BroadbandBufferTotal == null)
                BroadbandBufferTotal = new ObservableDictionary<ParameterConfiguration, float>();

            if (BroadbandBuffer == null)
                BroadbandBuffer = new DictionaryWithCollection<ParameterConfiguration, float>();

            foreach (IWebxiServiceClient instrument in _webXi)
            {
                // Disconnected instruments, instruments without broadband sequences and
                // instruments whose connection is temporarily lost get no entries on this call.
                if (!instrument.Connected || instrument.BroadbandSequences == null
                    || instrument.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost) continue;

                var broadBandSequence = instrument.BroadbandSequences;
                // Entries are added under the instance lock, which UpdateBuffers and Unload also
                // take, so buffers do not change while values are being stored or cleared.
                lock (this)
                {
                    foreach (WebXiSequence webXiSeq in broadBandSequence)
                    {
                        var descriptor = CreateDescriptor(webXiSeq);
                        descriptor.Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType;
                        var buffer = new ObservableCollection<float>();

                        // The parent node decides where a sequence goes. Logging sequences get a
                        // growing collection in BroadbandBuffer, and a LAFTeq one also registers a
                        // LAFTeqFunction in the Enviro application. Total sequences, and
                        // Instantaneous ones whose name lacks "250ms", get a NaN slot in
                        // BroadbandBufferTotal. Any other parent gets nothing.
                        if (webXiSeq.SequenceNode?.Parent?.Name == "Logging")
                        {
                            BroadbandBuffer.Add(descriptor, buffer);
                            //Check for LAFTeq
                            if (descriptor.Name == "LAFTeq" && _appDetails.BkApplication == BkApplication.Enviro)
                                lAFTeqFunctions.Add(new LAFTeqFunction(descriptor, descriptor.Name));
                        }
                        else if (webXiSeq.SequenceNode?.Parent?.Name == "Total" || (webXiSeq.SequenceNode?.Parent?.Name == "Instantaneous" && webXiSeq.SequenceNode != null && !webXiSeq.SequenceNode.Name.Contains("250ms")))
                            BroadbandBufferTotal.Add(descriptor, float.NaN);
                    }
                }
            }
        }
        /// <summary>
        /// Adds a descriptor for each spectrum sequence that is defined for WebXi query.
        /// </summary>
        private void CreateSpectrumBufferFromWebXi()
        {
            // This applies the same instrument filter as broadband, using the spectrum sequences
            // that include instantaneous ones.
            foreach (IWebxiServiceClient instrument in _webXi)
            {
                if (!instrument.Connected ||
                    instrument.SpectrumSequencesWithInstantaneous == null
                    || instrument.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost) continue;

                var ssSequence = instrument.SpectrumSequencesWithInstantaneous;

                // The spectrum buffers are created only once an instrument passes the filter, so
                // they stay null when no instrument qualifies.
                if (SpectrumBufferTotal == null)
                    SpectrumBufferTotal = new ObservableDictionary<ParameterConfiguration, CPBSpectrum>();

                if (SpectrumBuffer == null)
                    SpectrumBuffer = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();

                foreach (WebXiSequence webXiSeq in ssSequence)
                {
                    var descriptor = CreateDescriptor(webXiSeq);
                    descriptor.Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType;
                    // Unlike broadband descriptors, spectrum descriptors carry an axis
                    // configuration built from the sequence.
                    descriptor.AxisConfiguration = new DataAxisConfiguration(webXiSeq);
                    var buffer = new ObservableCollection<CPBSpectrum>();

                    // Routing follows the broadband rule, except that every Instantaneous spectrum
                    // goes to the total buffer, 250ms ones included. The total slot starts as an
                    // empty CPBSpectrum instead of NaN.
                    if (webXiSeq.SequenceNode.Parent?.Name == "Logging")

                        SpectrumBuffer.Add(descriptor, buffer);
                    else if (webXiSeq.SequenceNode.Parent?.Name == "Total" || webXiSeq.SequenceNode.Parent?.Name == "Instantaneous")
                        SpectrumBufferTotal.Add(descriptor, new CPBSpectrum());
                }
            }
        }
        /// <summary>
        /// Weather sequences share the broadband buffers and routing, so weather values are stored
        /// as floats next to broadband levels and are looked up the same way.
        /// </summary>
        private void CreateWeatherBufferFromWebXi()
        {
            foreach (IWebxiServiceClient instrument in _webXi)
            {
                if (!instrument.Connected || instrument.ConnectionQuality == Enums.ConnectionQuality.ConnectionTemporarilyLost) continue;

                var weatherSequence = instrument.WeatherSequences;

                // The buffers are created for any connected instrument before the weather check,
                // so they exist even when no instrument defines weather sequences.
                if (BroadbandBufferTotal == null)
                    BroadbandBufferTotal = new ObservableDictionary<ParameterConfiguration, float>();

                if (BroadbandBuffer == null)
                    BroadbandBuffer = new DictionaryWithCollection<ParameterConfiguration, float>();
                if (instrument.WeatherSequences == null)
                {
                    continue;//no weather sequences defined
                }
                lock (this)
                {
                    foreach (WebXiSequence webXiSeq in weatherSequence)
                    {
                        var descriptor = CreateDescriptor(webXiSeq);
                        descriptor.Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType;
                        var buffer = new ObservableCollection<float>();

                        if (webXiSeq.SequenceNode?.Parent?.Name == "Logging")
                            BroadbandBuffer.Add(descriptor, buffer);
                        else if (
                            webXiSeq.SequenceNode?.Parent?.Name == "Total" ||
                            (webXiSeq.SequenceNode?.Parent?.Name == "Instantaneous" && webXiSeq.SequenceNode != null && !webXiSeq.SequenceNode.Name.Contains("250ms")))
                            BroadbandBufferTotal.Add(descriptor, float.NaN);
                    }
                }
            }
        }
        /// <summary>
        /// Builds a descriptor without an instrument; every caller sets Instrument afterwards. The
        /// sequence is converted to a SequenceDescription by assignment. A missing weighting or
        /// averaging mode falls back to the enum's default value.
        /// </summary>
        private ParameterConfiguration CreateDescriptor(WebXiSequence sequence)
        {
            SequenceDescription description = sequence;
            FunctionType functionType = description.FunctionType;
            AcousticalWeightingType awType =
                description?.AcousticalWeighting?.AcousticalWeighting ?? default;
            string localName = description.General.Description;

            UnitModel unit = GeneralHelper.GetUnit(description);

            // The sequence's period is converted to Int64 and turned into seconds by
            // GeneralHelper.SecondsFromUnixTime. Time-axis lookups later match on the resulting
            // BKTimeSpan.
            double periodTime = GeneralHelper.SecondsFromUnixTime(Convert.ToInt64(sequence.PeriodTime));

            // CICStatus always gets Single weighting whatever the sequence says; its other fields
            // are built the same way as below.
            if (description.Name == "CICStatus")
            {
                return new ParameterConfiguration()
                {
                    Name = description.Name,
                    PeriodTime = new BKTimeSpan() { TotalSeconds = periodTime },
                    FunctionType = functionType,
                    Weighting = AcousticalWeightingType.Single,
                    LocalName = localName,
                    AveragingMode = description?.Averaging?.AveragingMode ?? default,
                    Unit = unit,
                };
            }


            return new ParameterConfiguration()
            {
                Name = description.Name,
                PeriodTime = new BKTimeSpan() { TotalSeconds = periodTime },
                FunctionType = functionType,
                Weighting = awType,
                LocalName = localName,
                AveragingMode = description?.Averaging?.AveragingMode ?? default,
                Unit = unit,
            };
        }
        #endregion
        /// <summary>
        /// SetProperty raises a property-change notification for bindings.
        /// </summary>
        public bool Loaded { get => _loaded; set => SetProperty(ref _loaded, value); }
        
        /// <summary>
        /// Only a loaded measurement that is not the project's current one is unloaded. In that
        /// case it clears the profile, the loaded flag, the time axes and the logging buffers, and
        /// returns true. The total buffers are left untouched. Otherwise nothing changes and it
        /// returns false.
        /// </summary>
        public virtual bool Unload()
        {
            lock (this)
            {
                if (Loaded && Project.CurrentMeasurement != this)
                {
                    ProfileClear();
                    Loaded = false;
                    TimeAxisBuffer?.Clear();
                    BroadbandBuffer?.Clear();
                    SpectrumBuffer?.Clear();
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Keys here stand for period times: lookups match on a key's PeriodTime and instrument, so
        /// parameters of one instrument with an equal period share one time list.
        /// </summary>
        public Dictionary<ParameterConfiguration, List<DateTime>> TimeAxisBuffer
        {
            get => _timeAxisBuffer;
            protected set => SetProperty(ref _timeAxisBuffer, value);
        }
        /// <summary>
        /// Returns null when no logging buffer matches. An empty instrument matches any instrument.
        /// </summary>
        public ObservableCollection<float> GetBroadband(string instrument, string parameterName)
        {
            var buffer = GetSpecificBuffer(instrument, parameterName, BroadbandBuffer);
            return buffer.Item2;
        }
        public ObservableCollection<CPBSpectrum> GetCPBSpectra(string instrument, string parameterName)
        {
            var buffer = GetSpecificBuffer(instrument, parameterName, SpectrumBuffer);
            return buffer.Item2;
        }
        public List<DateTime> GetTimeAxis(string instrument, string parameterName)
        {
            var buffer = GetSpecificBufferFromPeriodTime(instrument, parameterName, TimeAxisBuffer);
            return buffer.Item2;
        }
        /// <summary>
        /// Drops the success flag; a failed lookup gives (null, default).
        /// </summary>
        private static (ParameterConfiguration, T) GetSpecificBuffer<T>(string instrument, string parameterName,
            IDictionary<ParameterConfiguration, T> buffers)
        {
            var (success, key, value) = GetBuffer(instrument, parameterName, buffers);

            if (success)
                return (key, value);

            return (null, default);
        }

        /// <summary>
        /// Works in two steps: find the parameter's descriptor, then the entry in buffers with the
        /// same period time. Names containing "CPB" are searched in SpectrumBuffer and other names
        /// in BroadbandBuffer, restricted to the instrument when one is given. If that finds
        /// nothing, SpectrumBuffer is searched by name for any instrument. For example, "LAeq" with
        /// a 1 s period returns that instrument's 1 s entry, whichever parameter its key was made
        /// for.
        /// </summary>
        public (ParameterConfiguration, T) GetSpecificBufferFromPeriodTime<T>(string instrument, string parameterName,
            IDictionary<ParameterConfiguration, T> buffers)
        {
            var descriptor = String.IsNullOrEmpty(instrument) ? (parameterName.Contains("CPB") ? SpectrumBuffer.FirstOrDefault(t => t.Key.Name == parameterName).Key : BroadbandBuffer.FirstOrDefault(t => t.Key.Name == parameterName).Key) : (parameterName.Contains("CPB") ? SpectrumBuffer.FirstOrDefault(t => t.Key.Instrument == instrument &&
                t.Key.Name == parameterName).Key : BroadbandBuffer.FirstOrDefault(t => t.Key.Instrument == instrument && t.Key.Name == parameterName).Key);

            // On a dictionary, FirstOrDefault returns a default pair whose Key is null, which
            // these null checks catch.
            if (descriptor == null)
                descriptor = SpectrumBuffer?.FirstOrDefault(t => t.Key.Name == parameterName).Key;

            if (descriptor == null)
                return (null, default);

            // The instrument filter applies again here, so the entry must belong to the same
            // instrument unless instrument is empty. Period times are compared with Equals.
            var (success, key, value) = GetBuffer(instrument, descriptor.PeriodTime, buffers);

            if (success)
                return (key, value);

            return (null, default);
        }

        /// <summary>
        /// The buffer of the parameter with this name, of this instrument (any instrument when none is given).
        /// </summary>
        private static (bool, ParameterConfiguration, T) GetBuffer<T>(string instrument, string parameterName,
            IDictionary<ParameterConfiguration, T> buffers) =>
            GetBuffer(buffers, k => k.Name == parameterName && (string.IsNullOrEmpty(instrument) || k.Instrument == instrument));

        /// <summary>
        /// The buffer kept for this period time, of this instrument (any instrument when none is given).
        /// </summary>
        private static (bool, ParameterConfiguration, T) GetBuffer<T>(string instrument, BKTimeSpan periodTime,
            IDictionary<ParameterConfiguration, T> buffers) =>
            GetBuffer(buffers, k => Equals(k.PeriodTime, periodTime) && (string.IsNullOrEmpty(instrument) || k.Instrument == instrument));

        /// <summary>
        /// The first matching key wins, so when several keys match the result depends on dictionary
        /// order, for example the same name on two instruments with no instrument given. A null
        /// dictionary or no match gives (false, null, default).
        /// </summary>
        private static (bool, ParameterConfiguration, T) GetBuffer<T>(IDictionary<ParameterConfiguration, T> buffers, Func<ParameterConfiguration, bool> match)
        {
            var key = buffers?.Keys.FirstOrDefault(match);
            return key == null ? (false, null, default) : (true, key, buffers[key]);
        }

        /// <summary>
        /// Gets the calibration sensitivity of the measurement chain
        /// </summary>
        /// If no sensitivity is found the default value of 0.05 is returned
        /// <returns></returns>
        public float GetCalibrationSensitivity()
        {
            // The text is normalised to the culture's decimal separator as in Fractiles, so "0.05"
            // and "0,05" parse alike. Non-numeric text throws.
            var calibration = GetMeasurementChainParameter(this.Measurementchain, "Configuration/Signal/CalibrationSensitivity");

            string separator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;

            return calibration == null ? 0.05f : Convert.ToSingle(calibration.ToString().Replace(".", separator).Replace(",", separator));
        }
        /// <summary>
        /// Instrument and transducer of the measurement chain (module attributes and signal
        /// elements as the chain stores them), as text; null when the chain does not hold them.
        /// </summary>
        public string InstrumentType => ModuleAttribute("Type");
        public string InstrumentDescription => ModuleAttribute("Description");
        public string InstrumentVersion => ModuleAttribute("Version");
        public string InstrumentSoftwareType => ModuleAttribute("SoftwareType");
        public string InstrumentSoftwareDescription => ModuleAttribute("SoftwareDescription");
        public string InstrumentSoftwareVersion => ModuleAttribute("SoftwareVersion");
        public string TransducerType => SignalElement("TransducerType");
        public string TransducerSerialNumber => SignalElement("TransducerSerialNumber");
        public string SoundField => SignalElement("SoundField");
        public string CalibrationDate => SignalElement("CalibrationDateTime");
        public string CalibrationSensitivity => SignalElement("CalibrationSensitivity");
        public string HighpassFilter => SignalElement("HighpassFilter");
        public string Windscreen => SignalElement("Windscreen");

        /// <summary>
        /// Module details are attributes of Configuration/Frame/Module; transducer and calibration
        /// details are the text of elements under Configuration/Signal.
        /// </summary>
        private string ModuleAttribute(string attribute) => GetMeasurementChainParameter(Measurementchain, "Configuration/Frame/Module", attribute)?.ToString();
        private string SignalElement(string element) => GetMeasurementChainParameter(Measurementchain, $"Configuration/Signal/{element}")?.ToString();

        /// <summary>
        /// Check if the current time is after the last time updated in the buffer
        /// </summary>
        /// <param name="timeOffset"></param>

        private bool IsStartOfANewSample(DateTimeOffset timeOffset)
        {
            // Returns true only when every master time axis is empty or ends before the new time,
            // and also when there is no master axis at all. For example, an axis ending at
            // 12:00:01 with a timestamp of 12:00:02 gives true, while an equal time gives false.
            // Axes are matched on the master's SerialNumber, and only the DateTime part of the
            // offset is compared.
            bool isNew = true;
            foreach (KeyValuePair<ParameterConfiguration, List<DateTime>> timeAxis in TimeAxisBuffer.Where(t => t.Key.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber))
                isNew &= timeAxis.Value.Count == 0 || timeAxis.Value.Last() < timeOffset.DateTime;

            return isNew;
        }

        /// <summary>
        /// Adds the time if it does not already exist in the buffer
        /// </summary>
        /// <param name="timeOffset"></param>
        /// <param name="instrument"></param>
        /// <param name="parameter"></param>

        private void AddTimeToTimeAxis(DateTimeOffset timeOffset, string instrument, string parameter)
        {
            // The time axis is found through the parameter's period time, so all parameters of one
            // period add to the same list.
            var timeAxis = GetSpecificBufferFromPeriodTime(instrument, parameter, TimeAxisBuffer);

            if (timeAxis.Item2 != null)
            {
                var value = timeOffset.DateTime;
                // Times in the year 1970 are never added.
                if (value.Year == 1970)
                    return;

                // An empty list gets the time here, and the Contains check below then finds it, so
                // it is not added twice. Later times are appended only if absent, without sorting.
                if (timeAxis.Item2.Count == 0)
                    timeAxis.Item2.Add(value);

                if (!timeAxis.Item2.Contains(value))
                    timeAxis.Item2.Add(value);
            }
        }
        protected void UpdateBuffers(MeasurementValueEventArgs values)
        {
            var timestamp = values.MeasurementValue.Time;
            var broadbandValue = values.MeasurementValue.Broadband;
            var cpbSpectrumValue = values.MeasurementValue.CPBSpectrum;
            var statisticsCounters = values.MeasurementValue.StatisticsCounters;
            var statisticsCountersCPB = values.MeasurementValue.StatisticsCountersCPB;

            // The comparison ignores case, so "Logging" and "logging" both count as logging data.
            bool isLogging = values.ParentNode.ToLowerInvariant() == "logging";

            lock (this)
            {
                // This check runs before the message's values are stored, so the master's time
                // axes still end at the previous sample. A newer master message after a logging
                // update therefore marks the previous sample as complete. IsStartOfANewSample is
                // evaluated only for master messages while _wasLogging is set.
                if (_wasLogging && values.Client == _webXi.Master && IsStartOfANewSample(timestamp))
                {
                    _wasLogging = false;
                    // The flag is cleared first so this block runs once per completed sample. Then
                    // master post-processing runs, a waiting download is released and pending
                    // downloaded data is merged, all before NewData is raised.
                    CalculateLivePostProcessingParametersInstrument(_webXi.MasterInstrumentIdentification.SerialNumber);
                    _waitForDownload?.Release();

                    if (_waitForDownloadDataMerge)
                        MergeTheDownloadedData(false);

                    var lastLoggingTime = TimeAxisBuffer.FirstOrDefault(t => t.Key.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber);
                    DateTime lastLoggingDateTime = DateTime.MinValue;

                    if (lastLoggingTime.Value != null && lastLoggingTime.Value.Any())
                        lastLoggingDateTime = lastLoggingTime.Value.LastOrDefault();

                    // NewData carries the new timestamp and the last time on the first master time
                    // axis, or MinValue when there is none.
                    NewData?.Invoke(this, (timestamp, lastLoggingDateTime == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(lastLoggingDateTime)));
                }

                if (isLogging)
                {
                    UpdateLoggingBuffers(timestamp, broadbandValue, cpbSpectrumValue, statisticsCounters, statisticsCountersCPB);

                    // Only logging data from the master sets up the completed-sample check; other
                    // instruments fill their buffers without triggering it.
                    if (values.Client == _webXi.Master)
                        _wasLogging = true;
                }
                else
                {
                    // Non-logging data goes to the total buffers, keyed by the client's serial
                    // number with type.
                    UpdateTotalBuffers(values.Client.DORRIBEXDeviceInformation.SerialNumberWithType, timestamp, broadbandValue, cpbSpectrumValue);
                }
            }
        }
    }
}
