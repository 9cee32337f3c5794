/*
 * Manages a measurement's files and its live data buffers. Files come either as copies from a list
 * of NAS paths or as chunked WebXi downloads, and both paths advance _bytesTransfered and call
 * UpdateProgress. Setup, system and metadata XML parts are exported from total storage files into
 * the same folder. Intervals, setup mode and the instrument nickname are then read back from
 * setup.xml and system.xml, and audio recordings are listed with start times parsed from their
 * file names. Buffer changes run under lock(this), as does Stop. InitiateBuffers and
 * UpdateTotalBuffersTo publish MeasurementBuffersChangedMessage whenever they rebuild.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Xml.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.EqualityComparer;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System.Xml;
using Microsoft.Extensions.Logging;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        /// <summary>
        /// True when the advanced Enviro license flag is set or the measurement comes from a 2250,
        /// whichever holds.
        /// </summary>
        public bool AllowAssessments => AdvancedEnviroLicenseAvailable || IsFrom2250;
        public bool AdvancedEnviroLicenseAvailable { get; set; }

        #region 2250
        /// <summary>
        /// Both serial numbers are read from the same chain node with the same path, so as written
        /// the comparison only fails through what the lookups return. The method is false when the
        /// MeasurementFiles folder or a .base.total.peltavel file is absent.
        /// </summary>
        private bool ValidateBaseTotalFile(string measurementFolder, Measurement measurement)
        {
            // measurementFolder only gates the check: the folder and a base total file must exist,
            // or the result is false before any chain lookup.
            string measurementFilesPath = Path.Combine(measurementFolder, "MeasurementFiles");
            if (!Directory.Exists(measurementFilesPath))
                return false;

            string[] files = Directory.GetFiles(measurementFilesPath);
            string baseTotalFile = files.FirstOrDefault(x => x.EndsWith(".base.total.peltavel"));
            if (baseTotalFile == null)
                return false;

            // The chain node is taken from the measurement argument, not from the baseTotalFile
            // path found above.
            var storageService = new PELTAVELStorageService();
            XNode measurementChainFromBaseTotalFile = storageService.GetMeasurementChainFromBaseTotalFile(measurement);

            string baseMeasurementChainSerialNumber = measurement
                .GetMeasurementChainParameter(measurementChainFromBaseTotalFile, "Configuration/Frame/Module", "SerialNumber")?.ToString();
            string measurementChainSerialNumber = measurement
                .GetMeasurementChainParameter(measurementChainFromBaseTotalFile, "Configuration/Frame/Module",
                    "SerialNumber")?.ToString();

            // If both lookups yield null, both strings are null and the comparison returns true.
            return baseMeasurementChainSerialNumber == measurementChainSerialNumber;
        }

        /// <summary>
        /// With isNas false nothing is copied and the result is true. Progress here counts files,
        /// not bytes: with three paths, _bytesToTransfer is 3 and _bytesTransfered rises by one
        /// after each successful copy.
        /// </summary>
        private bool CopyFilesFromNas(MeasurementMetadata measurementMetadata, bool isNas)
        {
            if (isNas)
            {
                _bytesToTransfer = measurementMetadata.FilePaths.Count;

                foreach (string filePath in measurementMetadata.FilePaths)
                {
                    // The first missing source returns false at once, so files copied earlier in
                    // the loop stay in MeasurementFilesPath.
                    if (!File.Exists(filePath))
                        return false;

                    string fileName = Path.GetFileName(filePath);
                    if (fileName == null)
                        return false;

                    try
                    {
                        // File.Copy is called without overwrite, so an existing destination file
                        // throws and ends the copy with false, as does a missing destination
                        // folder.
                        File.Copy(filePath, Path.Combine(MeasurementFilesPath, fileName));
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    _bytesTransfered++;
                    UpdateProgress(0);
                }
            }

            return true;
        }

        /// <summary>
        /// Only non-NAS files whose name contains ".mp3.peltavel" or ".flac.peltavel" are handled;
        /// other names pass through both loop rounds untouched.
        /// </summary>
        private static void ExtractAudioFiles(string fileName, string measurementFilesPath, string filePathCombined,
            bool isNas)
        {
            string[] joinedArray = { "mp3", "flac" };
            foreach (string type in joinedArray)
            {
                if (!isNas && fileName != null && fileName.Contains("." + type + ".peltavel"))
                {
                    // The target name inserts an underscore before every occurrence of the type in
                    // the full path, directory part included, e.g. rec.mp3.peltavel becomes
                    // rec._mp3.peltavel.
                    Storage.Copy(filePathCombined, filePathCombined.Replace(type, "_" + type), false);

                    File.Delete(filePathCombined);
                    // After the source is deleted, every file in the folder whose name matches
                    // *_mp3* or *_flac* is renamed by removing that underscore.
                    string[] flacFiles = Directory.GetFiles(measurementFilesPath, "*_" + type + "*");

                    foreach (string file in flacFiles)
                    {
                        File.Move(file, file.Replace("_" + type, type));
                    }
                }
            }
        }

        private void CopySetupFiles(string fileName, string filePathCombined)
        {
            // Only total storage files qualify; a name ending in ".base.total.peltavel" also ends
            // in ".total.peltavel", hence the second test.
            if (fileName != null && fileName.EndsWith(".total.peltavel") &&
                !fileName.EndsWith(".base.total.peltavel"))
            {
                using (Storage storage = Storage.Open(filePathCombined))
                {
                    // The flag is set as soon as the storage opens, before any part is exported.
                    _filesCopied = true;

                    string[] partExtensions = storage.PartFileExtensions;
                    foreach (string partExtension in partExtensions)
                    {
                        // A part is exported when its extension contains setup.xml, system.xml or
                        // metadata.xml, and it is written into the folder holding the storage
                        // file.
                        if (partExtension.Contains("setup.xml") ||
                            partExtension.Contains("system.xml") ||
                            partExtension.Contains("metadata.xml"))
                            storage.ExportAssociatedFile(partExtension,
                                Path.GetDirectoryName(filePathCombined));
                    }
                }
            }
        }

        private void VerifyMeasurementFilesPath(bool forceLoad)
        {
            // forceLoad removes the folder and all its contents before recreating it; without it
            // an existing folder and its files are kept.
            if (forceLoad && Directory.Exists(MeasurementFilesPath))
                Directory.Delete(MeasurementFilesPath, true);

            if (!Directory.Exists(MeasurementFilesPath))
                Directory.CreateDirectory(MeasurementFilesPath);
        }

        public bool CompressionUpdated { get; set; }

        public Exception UnexpectedException { get; private set; }

        public SignatureCheck Signature { get; private set; }

        /// <summary>
        /// Blocks on the async stream call. A null stream returns false before any file is created.
        /// Data is copied in 1024-byte chunks, each adding its length to _bytesTransfered.
        /// </summary>
        private bool DownloadFileFromWebXi(IWebxiServiceClient client, string webxiFilePath, string destination,
            CancellationToken token)
        {
            // Waiting on .Result rethrows a faulted task's exception wrapped in an
            // AggregateException.
            using (Stream stream = client.GetFileStreamAsync(webxiFilePath, token).Result)
            {
                if (stream == null)
                    return false;

                var buffer = new byte[1024];
                using (var fileStreamOut = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    client.TransferStatus(true);
                    using (var binaryWriter = new BinaryWriter(fileStreamOut))
                    {
                        int bytesRead;

                        do
                        {
                            // Cancellation is checked before each read. It returns false, leaving
                            // the partly written file on disk and skipping the final
                            // TransferStatus(false, true) call.
                            if (token.IsCancellationRequested)
                                return false;

                            bytesRead = stream.Read(buffer, 0, 1024);
                            if (bytesRead > 0)
                            {
                                binaryWriter.Write(buffer, 0, bytesRead);
                                _bytesTransfered += bytesRead;
                                UpdateProgress(0);
                                client.TransferStatus();
                            }
                        } while (bytesRead > 0);
                    }
                }

                client.TransferStatus(false, true);

                return true;
            }
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Acts only for the project's current measurement while it is not loaded from file. Each
        /// buffer keeps its keys while its collections are emptied.
        /// </summary>
        private void OnAppMessage(AppMessages appMessage)
        {
            if (Project.CurrentMeasurement == this && !IsLoadedFromFile &&
                appMessage.AppMessageType == AppMessageTypes.ReceiveMemoryWarning)
                lock (this)
                {
                    if (BroadbandBuffer != null)
                    {
                        foreach (var collection in BroadbandBuffer)
                            collection.Value.Clear();
                    }

                    if (SpectrumBuffer != null)
                    {
                        foreach (var collection in SpectrumBuffer)
                            collection.Value.Clear();
                    }

                    if (TimeAxisBuffer != null)
                    {
                        foreach (var collection in TimeAxisBuffer)
                            collection.Value.Clear();
                    }
                }
        }

        /// <summary>
        /// The three total buffers are replaced with empty dictionaries first. A null timeAxis
        /// therefore leaves them empty and returns from inside the lock without publishing the
        /// change message.
        /// </summary>
        private void UpdateTotalBuffersTo(Dictionary<ParameterConfiguration, List<DateTime>> timeAxis,
            DictionaryWithCollection<ParameterConfiguration, float> broadbandTotal,
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> spectrumTotal, DateTimeOffset startTime,
            TimeSpan offset, long dataValidity)
        {
            lock (this)
            {
                TimeAxisBufferTotal = new Dictionary<BKTimeSpan, DateTime>();
                BroadbandBufferTotal = new ObservableDictionary<ParameterConfiguration, float>();
                SpectrumBufferTotal = new ObservableDictionary<ParameterConfiguration, CPBSpectrum>();

                if (timeAxis == null)
                    return;

                StartDateTimeOffset = startTime;
                TimeOffset = offset;
                // Validity bits accumulate across calls: an existing 0b01 combined with 0b10 gives
                // 0b11.
                DataValidity |= dataValidity;

                // Distinct keeps the first entry of each group the comparer treats as equal. Only
                // the first DateTime of each list is kept, and an empty list makes First throw.
                foreach (var time in timeAxis.Distinct(new PeriodTimeComparer<List<DateTime>>()))
                    TimeAxisBufferTotal.Add(time.Key.PeriodTime, time.Value.First());

                // Every incoming key has its Instrument overwritten with the master's serial
                // number, or null when no master is known. This changes the caller's key objects.
                string serialnumber = _webXi.Master?.DORRIBEXDeviceInformation?.SerialNumberWithType;
                foreach (var buffer in broadbandTotal)
                {
                    buffer.Key.Instrument = serialnumber;
                    BroadbandBufferTotal.Add(buffer.Key, buffer.Value.First());
                }

                foreach (var buffer in spectrumTotal)
                {
                    buffer.Key.Instrument = serialnumber;
                    SpectrumBufferTotal.Add(buffer.Key, buffer.Value.First());
                }
            }

            _messenger.Publish(new MeasurementBuffersChangedMessage(this));
        }

        public DateTimeOffset EndDateTimeOffset
        {
            get => _endDateTimeOffset;
            set => SetProperty(ref _endDateTimeOffset, value);
        }

        public TimeSpan TimeOffset { get; set; }

        public long DataValidity { get; set; }

        public List<AudioFile> AudioRecordsFilePath
        {
            get => _audioRecordsFiles;
        }

        /// <summary>
        /// Returns an empty list when the measurement folder is unset or MeasurementFiles is
        /// missing. WAV files are included only for 2250 measurements.
        /// </summary>
        private List<AudioFile> CreateAudioRecordsFilePath()
        {
            var listFiles = new List<AudioFile>();

            if (string.IsNullOrEmpty(MeasurementFolder))
                return listFiles;

            if (!Directory.Exists(MeasurementFilesPath))
                return listFiles;

            foreach (string filePath in Directory.EnumerateFiles(MeasurementFilesPath))
            {
                if (filePath.EndsWith(".mp3") || (IsFrom2250 && filePath.EndsWith(".wav")) ||
                    filePath.EndsWith(".flac"))
                {
                    // The start time comes from the first 19 characters of the name in
                    // yyyy_MM_dd_HH_mm_ss form, and files that fail to parse are skipped. A name
                    // shorter than 19 characters makes Substring throw instead.
                    if (!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(filePath).Substring(0, "yyyy_MM_dd_HH_mm_ss".Length),
                            "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime startTime))
                    {
                        continue;
                    }

                    var durationTime = new TimeSpan();

                    TagLib.File file = TagLib.File.Create(filePath);
                    if (filePath.EndsWith(".mp3"))
                    {
                        // The MP3 duration comes from the audio byte span, not from the tag. For
                        // example, 1,200,000 bytes gives 9,600 kilobits after the integer division
                        // by 1000, and at a 128 kbps bitrate that is 75 seconds.
                        long size = file.InvariantEndPosition - file.InvariantStartPosition;
                        long bitsPerSecond = (8 * size) / 1000;
                        double length = (double)bitsPerSecond / file.Properties.AudioBitrate; // seconds
                        durationTime = TimeSpan.FromSeconds(length);
                    }
                    else
                    {
                        durationTime = file.Properties.Duration;
                    }


                    // A .flac file whose name contains ".mp3.peltavel." is deleted here rather than
                    // listed, so building this list also changes the folder's contents.
                    if (filePath.EndsWith(".flac") && filePath.Contains(".mp3.peltavel."))
                        File.Delete(filePath);
                    else
                        listFiles.Add(new AudioFile(filePath, startTime, durationTime));
                }
            }

            // The result is sorted by start time.
            return new List<AudioFile>(listFiles.OrderBy(x => x.StartTime));
        }

        public DateTimeOffset StartDateTimeOffset
        {
            get => _startDateTimeOffset;
            set => SetProperty(ref _startDateTimeOffset, value);
        }

        public string TPeakVibrationName { get; set; }

        public DateTimeOffset TPeakVibration
        {
            get => _TPeakVibration;
            set => SetProperty(ref _TPeakVibration, value);
        }

        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public double Altitude { get; set; }
        public double LongitudePrecision { get; set; }
        public double LatitudePrecision { get; set; }

        public string SerialNumber
        {
            // For non-2250 devices the Device value is prefixed unless already present. Device
            // "XY" with a stored "123" gives "XY-123", while a stored "XY-123" is returned
            // unchanged.
            get => IsFrom2250
                ? _serialNumber
                : (!string.IsNullOrEmpty(Device) && !_serialNumber.Contains(Device)) ? Device + "-" + _serialNumber : _serialNumber;
            set
            {
                _serialNumber = value;

                // The WebXi lookup uses the composed getter value, not the raw value just stored.
                if (_webXi != null)
                    InstrumentName = _webXi.InstrumentIdentification(SerialNumber);

                // When _webXi is null and InstrumentName was already set, the old identification
                // is kept and system.xml is not read.
                if (InstrumentName == null)
                {
                    // Used when loading a saved measurement
                    string? instrumentNickname = GetNicknameFromSystemXml();
                    InstrumentName = new InstrumentIdentification(Device, _serialNumber, instrumentNickname);
                }
            }
        }

        public InstrumentIdentification InstrumentName { get; set; }

        /// <summary>
        /// Returns an empty string when system.xml or its Setup/NetworkNickname node is absent.
        /// </summary>
        private string GetNicknameFromSystemXml()
        {
            string nickname = string.Empty;
            string systemPath = Path.Combine(MeasurementFilesPath, "system.xml");
            if (File.Exists(systemPath))
            {
                XmlDocument doc = LoadXMLFile(systemPath);
                XmlNode nicknameNode = doc.SelectSingleNode("Setup/NetworkNickname");

                if (nicknameNode != null)
                    nickname = nicknameNode.InnerText;
            }

            return nickname;
        }

        /// <summary>
        /// Setup/ControlLoggingInterval is tried first as seconds, then as minutes. int.TryParse
        /// accepts trailing spaces, so "10 s" becomes 10 and "1 min" becomes 60. A missing file,
        /// missing node or unparsable text gives 1.
        /// </summary>
        public long GetLoggingIntervalFromSetupXml()
        {
            string setupXmlPath = Path.Combine(MeasurementFilesPath, "setup.xml");
            if (File.Exists(setupXmlPath))
            {
                XmlDocument rawSetupXml = LoadXMLFile(setupXmlPath);
                XmlNode loggingIntervalNode = rawSetupXml.SelectSingleNode("Setup/ControlLoggingInterval");
                if (loggingIntervalNode != null &&
                    int.TryParse(loggingIntervalNode.FirstChild.Value?.Replace("s", ""), out int interval))
                    return interval;

                if (loggingIntervalNode != null &&
                    int.TryParse(loggingIntervalNode.FirstChild.Value?.Replace("min", ""), out int minute))
                    return 60 * minute;
            }

            return 1;
        }

        /// <summary>
        /// Reads the same node as the logging interval but only in the seconds form. A minutes
        /// value, a missing node or a missing file gives -1.
        /// </summary>
        public long GetElapsedTimeFromSetupXml()
        {
            string setupXmlPath = Path.Combine(MeasurementFilesPath, "setup.xml");
            if (File.Exists(setupXmlPath))
            {
                XmlDocument rawSetupXml = LoadXMLFile(setupXmlPath);
                XmlNode loggingIntervalNode = rawSetupXml.SelectSingleNode("Setup/ControlLoggingInterval");
                if (loggingIntervalNode != null &&
                    int.TryParse(loggingIntervalNode.FirstChild.Value?.Replace("s", ""), out int interval))
                    return interval;
            }

            return -1;
        }

        /// <summary>
        /// The file is parsed at most once per instance. The flag is set before parsing, so a
        /// failed parse is not retried, and any exception is swallowed and the cached value
        /// returned. If setup.xml is absent the flag stays false and a later call tries again.
        /// </summary>
        public SetupMode GetSetupModeFromSetupXml()
        {
            try
            {
                string setupXmlPath = Path.Combine(MeasurementFilesPath, "setup.xml");
                if (!_setupModeRetrieved && File.Exists(setupXmlPath))
                {
                    _setupModeRetrieved = true;

                    XmlDocument rawSetupXml = LoadXMLFile(setupXmlPath);
                    XmlNode setupModeNode =
                        rawSetupXml.SelectSingleNode("Setup/SetupMode");
                    if (setupModeNode != null)
                    {
                        // Text that names a SetupMode member is used directly. Building acoustics
                        // text picks the RT variant only when Setup/ReverberationTimeMode contains
                        // "Enabled".
                        if (Enum.TryParse(setupModeNode.FirstChild.Value, out SetupMode mode))
                            _setupModeFile = mode;
                        else if (setupModeNode.FirstChild.Value.Contains("Building acoustics"))
                        {
                            XmlNode reverberationTimeModeNode =
                                rawSetupXml.SelectSingleNode("Setup/ReverberationTimeMode");

                            if (reverberationTimeModeNode != null &&
                                reverberationTimeModeNode.FirstChild.Value.Contains("Enabled"))
                                _setupModeFile = SetupMode.BuildingAcousticsRT;
                            else
                                _setupModeFile = SetupMode.BuildingAcoustics;
                        }

                        // A loaded CIC measurement overrides whatever mode was parsed, but only
                        // when the SetupMode node exists.
                        if (IsloadedCICMeasurement)
                            _setupModeFile = SetupMode.SLMCIC;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return _setupModeFile;
        }

        /// <summary>
        /// Falls back to the setup.xml mode only when SetupMode is NoMode.
        /// </summary>
        public bool IsVibration => this.SetupMode == SetupMode.NoMode
            ? GetSetupModeFromSetupXml() == SetupMode.Vibration
            : this.SetupMode == SetupMode.Vibration;

        /// <summary>
        /// The "fastx" test runs on full paths from GetFiles, so the directory part is matched too.
        /// </summary>
        public bool IsFastDownsampled => !string.IsNullOrEmpty(MeasurementFilesPath) && Directory.Exists(MeasurementFilesPath) &&
               Directory.GetFiles(MeasurementFilesPath).Count(f => f.Contains("fastx")) > 0;

        /// <summary>
        /// A measurement has PELTAVEL data when its MeasurementFiles folder holds a *.peltavel file.
        /// </summary>
        public bool HasPeltavel => !string.IsNullOrEmpty(MeasurementFilesPath) && Directory.Exists(MeasurementFilesPath) &&
               Directory.EnumerateFiles(MeasurementFilesPath, "*.peltavel").Any();

        public virtual void Stop()
        {
            // Takes the same lock as the buffer methods, so closing the storage waits for any
            // buffer rebuild in progress.
            lock (this)
                StorageService?.Close();
        }

        public long GetFastPeriodTimeFromSetupXml()
        {
            if (IsFrom2250)
            {
                // For 2250 data the interval comes from the fastloggingbb.peltavel file read as
                // XML, not from setup.xml.
                string logging = Directory.GetFiles(MeasurementFilesPath).FirstOrDefault(f => f.EndsWith("fastloggingbb.peltavel"));

                if (!string.IsNullOrEmpty(logging) && File.Exists(logging))
                {
                    XmlDocument rawLoggingBb2250 = LoadXMLFile(logging);
                    XmlNode loggingIntervalNode2250 = rawLoggingBb2250.SelectSingleNode("Storage/ClockSource/Table/Sequence/IndexMapping/LinearDelta");
                    if (loggingIntervalNode2250 != null && long.TryParse(loggingIntervalNode2250.FirstChild.Value, out long interval2250))
                    {
                        // Integer arithmetic with the multiplication first. A LinearDelta equal to
                        // 23121100800 yields 100, and any delta below a hundredth of that constant
                        // yields 0.
                        return 100 * interval2250 / 23121100800;
                    }
                }

                return -1;
            }

            string setupXmlPath = Path.Combine(MeasurementFilesPath, "setup.xml");
            if (File.Exists(setupXmlPath))
            {
                XmlDocument rawSetupXml = LoadXMLFile(setupXmlPath);
                XmlNode loggingIntervalNode = rawSetupXml.SelectSingleNode("Setup/ControlBBFastLoggingInterval");
                // Expects text such as "100 ms", which gives 100. A missing file, missing node or
                // other text gives -1.
                if (loggingIntervalNode != null &&
                    int.TryParse(loggingIntervalNode.FirstChild.Value?.Replace(" ms", ""), out int interval))
                {
                    return interval;
                }
            }

            return -1;
        }

        /// <summary>
        /// Same parsing as the broadband fast interval, but from
        /// Setup/ControlCPBFastLoggingInterval, with no 2250 branch.
        /// </summary>
        public long GetFastCPBPeriodTimeFromSetupXml()
        {
            string setupXmlPath = Path.Combine(MeasurementFilesPath, "setup.xml");
            if (File.Exists(setupXmlPath))
            {
                XmlDocument rawSetupXml = LoadXMLFile(setupXmlPath);
                XmlNode loggingIntervalNode = rawSetupXml.SelectSingleNode("Setup/ControlCPBFastLoggingInterval");
                if (loggingIntervalNode != null &&
                    int.TryParse(loggingIntervalNode.FirstChild.Value?.Replace(" ms", ""), out int interval))
                {
                    return interval;
                }
            }

            return -1;
        }

        public void AddMarkersFromAnnotationFile(Annotation markerAnnotation, bool saveForSharing = false)
        {
            // Applies only to the Enviro application and only to measurements that are not single.
            if (_appDetails.BkApplication != BkApplication.Enviro || IsSingle)
                return;

            if (markerAnnotation != null && File.Exists(markerAnnotation.File))
            {
                // The marker file goes into MeasurementFolder itself, not its MeasurementFiles
                // subfolder, and any existing one is replaced.
                string markerFilePath = Path.Combine(MeasurementFolder, PELTAVELStorageService.MarkerFileName);
                if (File.Exists(markerFilePath))
                    File.Delete(markerFilePath);

                File.Copy(markerAnnotation.File, markerFilePath);

                // When saving for sharing, the copy is the whole effect and no markers are
                // calculated.
                if (saveForSharing)
                    return;

                // A failed marker calculation is reported through Signature as WrongVersion rather
                // than thrown.
                if (!MarkerCalculation.LoadAndCalculateMarkers(this))
                    Signature = SignatureCheck.WrongVersion;
            }
        }
        #endregion

        private void WebXi_OnConnected(object? sender, EventArgs e)
        {
            // Passing MinValue tells InitiateBuffers to leave TimeOffset unchanged.
            if (_appDetails.BkEnvironment == BkEnvironment.App)
                InitiateBuffers(DateTimeOffset.MinValue);
        }

        /// <summary>
        /// Rebuilds only when the measurement is not loaded or all four broadband and spectrum
        /// buffers are empty, returning true in that case. The order matters: statistics need
        /// BroadbandBuffer and read local names from BroadbandBufferTotal, and time axes need all
        /// four buffers.
        /// </summary>
        public bool InitiateBuffers(DateTimeOffset firstDataTime)
        {
            lock (this)
            {
                if (firstDataTime != DateTimeOffset.MinValue)
                    TimeOffset = firstDataTime.Offset;

                if (!Loaded || !AnyBuffers())
                {
                    CreateBroadbandBufferFromWebXi();
                    CreateSpectrumBufferFromWebXi();
                    CreateWeatherBufferFromWebXi();
                    AddStatisticsToBroadband();
                    AddStatisticsToSpectrum();
                    CreateTimeAxisBuffers();
                    // CreateTimeAxisBuffers always leaves TimeAxisBufferTotal non-null, so
                    // reaching this line sets Loaded to true.
                    Loaded = TimeAxisBufferTotal != null;
                    ApplyPostProcessingMeasurementSetup();

                    _messenger.Publish(new MeasurementBuffersChangedMessage(this));
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Only broadband and spectrum buffers count; weather and time axis buffers are not
        /// checked.
        /// </summary>
        private bool AnyBuffers()
        {
            if (BroadbandBuffer != null && BroadbandBuffer.Count > 0)
                return true;

            if (BroadbandBufferTotal != null && BroadbandBufferTotal.Count > 0)
                return true;

            if (SpectrumBuffer != null && SpectrumBuffer.Count > 0)
                return true;

            if (SpectrumBufferTotal != null && SpectrumBufferTotal.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// The total time axis gets one entry per distinct period time across both totals, each
        /// seeded with DateTime.Now. For example, broadband periods of 1 s and 100 ms plus a
        /// spectrum period of 1 s give two entries.
        /// </summary>
        private void CreateTimeAxisBuffers()
        {
            List<BKTimeSpan> keys;
            keys = BroadbandBufferTotal.Select(bb => bb.Key.PeriodTime).Distinct().ToList();
            keys.AddRange(SpectrumBufferTotal.Select(bb => bb.Key.PeriodTime).Distinct().ToList());
            keys = keys.Distinct().ToList();

            if (TimeAxisBufferTotal == null)
                TimeAxisBufferTotal = new Dictionary<BKTimeSpan, DateTime>();
            TimeAxisBufferTotal.Clear();

            foreach (var key in keys)
                TimeAxisBufferTotal.Add(key, DateTime.Now);

            // The live time axis is keyed per period and instrument pair, each with an empty list
            // to be filled later. All four buffers must be non-null here or Select throws.
            List<(BKTimeSpan, string)> withSerialNumberKeys;
            withSerialNumberKeys =
                BroadbandBuffer.Select(bb => (bb.Key.PeriodTime, bb.Key.Instrument)).Distinct().ToList();
            withSerialNumberKeys.AddRange(SpectrumBuffer.Select(bb => (bb.Key.PeriodTime, bb.Key.Instrument))
                .Distinct()
                .ToList());
            withSerialNumberKeys = withSerialNumberKeys.Distinct().ToList();

            if (TimeAxisBuffer == null)
                TimeAxisBuffer = new Dictionary<ParameterConfiguration, List<DateTime>>();
            TimeAxisBuffer.Clear();

            foreach (var key in withSerialNumberKeys)
                TimeAxisBuffer.Add(new ParameterConfiguration{PeriodTime = key.Item1,Instrument =  key.Item2},
                    new List<DateTime>());
        }

        /// <summary>
        /// Instruments with no configuration, no StatBaseBB, a StatBaseBB of "None", or no
        /// BroadbandBuffer are skipped.
        /// </summary>
        private void AddStatisticsToBroadband()
        {
            foreach (IWebxiServiceClient instrument in _webXi)
            {
                if (instrument.DORRIBEXConfiguration == null || instrument.DORRIBEXConfiguration.StatBaseBB == null ||
                    instrument.DORRIBEXConfiguration.StatBaseBB == "None" || BroadbandBuffer == null)
                    continue;

                // Add Statistics
                for (var i = 0; i < instrument.DORRIBEXConfiguration.Percentiles.Length; i++)
                {
                    // One key per percentile: three percentiles give LN1, LN2 and LN3, each
                    // A-weighted with the statistics logging period. The local name is reused from
                    // a matching total key, or else the plain name.
                    string name = $"LN{i + 1}";
                    var key = new ParameterConfiguration{Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = name,
                        PeriodTime = new BKTimeSpan(instrument.DORRIBEXConfiguration.StatisticsLoggingPeriod),
                        FunctionType = FunctionType.AbsoluteTimeAveraging,
                        Weighting = AcousticalWeightingType.A,
                        LocalName = BroadbandBufferTotal?.Keys?
                            .FirstOrDefault(p => p.Name == name && p.Instrument == instrument.DORRIBEXDeviceInformation.SerialNumberWithType)
                            ?.LocalName ?? name};

                    var buffer = new ObservableCollection<float>();

                    BroadbandBuffer.Add(key, buffer);
                }

                string stdDevname = "StdDev";

                // A StdDev key is added only when the total buffer already has one for this
                // instrument, and its local name is copied from there.
                if (BroadbandBufferTotal?.Keys != null && BroadbandBufferTotal.Keys.Any(p => p.Name == stdDevname && p.Instrument == instrument.DORRIBEXDeviceInformation.SerialNumberWithType))
                {
                    // Add Std
                    var localname = BroadbandBufferTotal.Keys.First(p => p.Name == stdDevname && p.Instrument == instrument.DORRIBEXDeviceInformation.SerialNumberWithType).LocalName;

                    var key = new ParameterConfiguration
                    {
                        Instrument = instrument.DORRIBEXDeviceInformation.SerialNumberWithType,
                        Name = stdDevname,
                        PeriodTime = new BKTimeSpan(instrument.DORRIBEXConfiguration.StatisticsLoggingPeriod),
                        FunctionType = FunctionType.NotApplicable,
                        Weighting = AcousticalWeightingType.A,
                        LocalName = localname
                    };

                    var buffer = new ObservableCollection<float>();

                    BroadbandBuffer.Add(key, buffer);
                }
            }

            // The counters are replaced on every call, even when no instrument qualified.
            LiveStatisticsCounters = new Dictionary<DateTime, int[]>();
        }
    }
}
