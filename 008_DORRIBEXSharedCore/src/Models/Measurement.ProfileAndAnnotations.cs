/*
 * Partial Measurement class that turns live instrument values into per-parameter time, broadband
 * and spectrum buffers, clears and reloads those buffers from storage, rebuilds annotation lists
 * from metadata files on disk, builds instrument path strings and keeps the marker list. Incoming
 * values pass through OnMeasurementValue, which checks the measurement state, prepares buffers and
 * hands the value on to UpdateBuffers. Buffer work is serialized by lock(this), and marker changes
 * by a lock on the current Markers list. Assigning BroadbandBuffer or SpectrumBuffer moves the
 * change handlers to the new dictionary, so entry changes reach listeners as events keyed by
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Acr.UserDialogs;
using PRIROLOR.Platform.Data;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Microsoft.Extensions.Logging;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
    {
        /// <summary>
        /// Appends one logging sample. Broadband data is stored before the spectrum, so
        /// UpdateBBValues can attach this same sample's broadband value to the spectrum when the
        /// names match.
        /// </summary>
        private void UpdateLoggingBuffers(DateTimeOffset time, BroadbandValue broadbandValues, CPBSpectrum spectrumValues, int[] statisticsCounters,
            int[] statisticsCountersCPB)
        {
            if (broadbandValues != null)
            {
                // LAF Teq handling runs only in the Enviro application and only when this
                // instrument's first time axis entry has a 1-second period. For an LAFTeq value,
                // the call can overwrite broadbandValues.Value with a computed result or with NaN.
                if (TimeAxisBuffer.Any(c => c.Key.Instrument == broadbandValues.Instrument) && TimeAxisBuffer.First(c => c.Key.Instrument == broadbandValues.Instrument).Key.PeriodTime.TotalSeconds == 1 && _appDetails.BkApplication == BkApplication.Enviro)
                    UpdateLAFTeqFunction(broadbandValues);

                // The time axis entry is added even when the value below turns out to be NaN and
                // is not stored.
                AddTimeToTimeAxis(time, broadbandValues.Instrument, broadbandValues.ParameterName);

                var bBValue = broadbandValues;
                var bbData = GetBroadband(broadbandValues.Instrument, broadbandValues.ParameterName);

                // NaN values, including those set by UpdateLAFTeqFunction, are dropped; a null
                // buffer from GetBroadband is ignored.
                if (!float.IsNaN(bBValue.Value))
                    bbData?.Add(bBValue.Value);
            }
            // Statistics counters are kept only for the master instrument and at most once per
            // timestamp, so the first set for a given DateTime wins. The key is time.DateTime,
            // which drops the offset.
            if (statisticsCounters != null && !LiveStatisticsCounters.ContainsKey(time.DateTime) &&
                broadbandValues != null && broadbandValues.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber)
                LiveStatisticsCounters.Add(time.DateTime, statisticsCounters);
            
            if (statisticsCountersCPB != null && !LiveStatisticsCountersCPB.ContainsKey(time.DateTime)
                 && spectrumValues != null && spectrumValues.Instrument == _webXi.MasterInstrumentIdentification.SerialNumber)
                LiveStatisticsCountersCPB.Add(time.DateTime, statisticsCountersCPB);
            if (spectrumValues != null)
            {
                AddTimeToTimeAxis(time, spectrumValues.Instrument, spectrumValues.ParameterName);
                UpdateBBValues(spectrumValues);
                var spectrum = spectrumValues;
                // Each spectrum is stamped with the sample time before it is stored.
                spectrum.MeasurementTime = time;
                var spectrumData = GetCPBSpectra(spectrum.Instrument, spectrum.ParameterName);
                spectrumData?.Add(spectrum);
            }
        }

        /// <summary>
        /// LAFmax values are added, with a second argument of 1, to the function of the value's
        /// instrument. When the matching LAFTeq value arrives, the function's Result replaces the
        /// value. A result equal to float.MinValue marks no result and turns the value into NaN.
        /// The Any checks need a 1-second period, while FirstOrDefault selects by instrument alone.
        /// </summary>
        public void UpdateLAFTeqFunction(BroadbandValue value)
        {
            if (value.ParameterName == "LAFmax")
            {
                if (lAFTeqFunctions.Any(c => c.Description.Instrument == value.Instrument
                 && c.Description.PeriodTime.TotalSeconds == 1))
                    lAFTeqFunctions.FirstOrDefault(c => c.Description.Instrument == value.Instrument).Add(value.Value, 1);
            }
            else if (value.ParameterName == "LAFTeq")
            {
                if (lAFTeqFunctions.Any(c => c.Description.Instrument == value.Instrument
                 && c.Description.PeriodTime.TotalSeconds == 1))
                {
                    float data = lAFTeqFunctions.FirstOrDefault(c => c.Description.Instrument == value.Instrument).Result();

                    if (data != float.MinValue)
                    {
                        // Four copies of the result are added to the LAFTeq buffer. For example, a
                        // buffer holding 10 entries runs i from 10 to 13 and ends with 14 entries.
                        int countTemp = BroadbandBuffer.FirstOrDefault(c => c.Key.Instrument == value.Instrument && c.Key.Name == "LAFTeq").Value.Count();
                        for (int i = countTemp; i < countTemp + 4; i++)
                        {
                            BroadbandBuffer.FirstOrDefault(c => c.Key.Instrument == value.Instrument && c.Key.Name == "LAFTeq").Value.Add(data);
                        }
                        value.Value = data;
                    }
                    else value.Value = float.NaN;
                }
            }
        }

        /// <summary>
        /// Gives a spectrum the latest broadband reading for each weighting on the same instrument.
        /// A parameter qualifies only when its name matches the regex built from the spectrum's
        /// parameter name and is exactly as long as that pattern string. Only the first match per
        /// weighting is kept, and parameters with empty buffers are skipped.
        /// </summary>
        private void UpdateBBValues(CPBSpectrum spectrum)
        {
            if (spectrum == null) return;

            if (spectrum.BBParameters == null)
                spectrum.BBParameters = new List<BroadbandValue>();

            var sequenceType = GeneralHelper.GetRegexSpectrumSearchType(spectrum.ParameterName);

            // The length check keeps out names that match the regex but are longer or shorter than
            // the pattern string.
            foreach (var bbData in BroadbandBuffer.Where(b => Regex.IsMatch(b.Key.Name, sequenceType) && b.Key.Name.Length == sequenceType.Length && b.Key.Instrument == spectrum.Instrument))
            {
                var descriptor = bbData.Key;

                if (spectrum.BBParameters.Any(bb => bb.Weighting == descriptor.Weighting))
                    continue;
                if (bbData.Value.Count < 1)
                    continue;

                spectrum.BBParameters.Add(new BroadbandValue
                {
                    ParameterName = descriptor.Name,
                    Weighting = descriptor.Weighting,
                    Value = bbData.Value.Last(),
                    DisplayName = descriptor.LocalName,
                    Instrument = descriptor.Instrument
                });
            }
        }

        /// <summary>
        /// Clears the time, broadband and spectrum buffers, use this when starting a new measurement or exiting a profile or pausing
        /// </summary>
        public void ProfileClear()
        {
            // The lock on this is the same one used by LoadMarkersAndProfile, ResetMeasurement and
            // OnMeasurementValue, so a clear cannot interleave with loading or appending.
            lock (this)
            {
                TimeAxisBuffer?.Clear();
                BroadbandBuffer?.Clear();
                SpectrumBuffer?.Clear();
                RaisePropertyChanged(nameof(BroadbandBuffer));
                RaisePropertyChanged(nameof(SpectrumBuffer));
                RaisePropertyChanged(nameof(TimeAxisBuffer));
            }
        }

        
        /// <summary>
        /// Longest time axis over all entries. Axes of 5, 8 and 3 entries give 8, and a null or
        /// empty buffer gives 0.
        /// </summary>
        public long MaxProfileCount
        {
            get
            {
                if (TimeAxisBuffer != null && TimeAxisBuffer.Count > 0)
                    return TimeAxisBuffer.Select(ta => ta.Value.Count).Max();
                return 0;
            }
        }

        //this is a getter that returns the markers . If I notify the profile chart , the data will be cleared and I will lose that functionality. let the views bind directly to measurements.markers and set the profilechart markers null the moment the user navigates away . 
        public List<Marker> Markers
        {
           // Created lazily, so the getter never returns null even after null is assigned. Marker
           // methods lock on this list object, so replacing the list also changes the lock object.
           get => _markers ??= new List<Marker>();
           set => _markers = value;
        }
        
        /// <summary>
        /// Loads the time axis, broadband and spectrum buffers of the measurement from storage.
        /// </summary>
        public void LoadMarkersAndProfile(string peltavelFile = "")
        {
            // Loads only once per Loaded cycle, never while a measurement is running or for a
            // single measurement. A null MeasurementService counts as not running. Buffers that
            // already hold data are kept, but Loaded is still set.
            lock (this)
            {
                try
                {
                    if (!Loaded && MeasurementService?.MeasurementState != MeasurementState.Running && !IsSingle)
                    {
                        if (AreBuffersEmpty())
                        {
                            (TimeAxisBuffer, BroadbandBuffer, SpectrumBuffer, _, _, StartDateTimeOffset, TimeOffset, (DataValidity, _, _))
                                = StorageService.LoadMeasurement(this, peltavelFile);

                            // The offset taken from the loaded start time replaces the TimeOffset
                            // that came out of the tuple.
                            TimeOffset = StartDateTimeOffset.Offset;
                        }
                        Loaded = true;
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged. If the load throws, Loaded stays false, so a
                    // later call retries.
                    _log.LogError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Buffers count as empty when the time axis is null, has no entries, or every entry is
        /// null or empty.
        /// </summary>
        private bool AreBuffersEmpty() => TimeAxisBuffer == null || TimeAxisBuffer.Count == 0 || !TimeAxisBuffer.Any(ta => ta.Value != null && ta.Value.Any());

        public string MeasurementFilesPath => Path.Combine(MeasurementFolder, "MeasurementFiles");

        public long ElapsedTime
        {
            get => _elapsedTime;
            set => SetProperty(ref _elapsedTime, value);
        }

        /// <summary>
        /// Re-raises an entry's collection change together with the parameter key of that entry.
        /// The sender must be the dictionary's KeyValuePairWithCollection, or the cast throws.
        /// </summary>
        protected void BroadbandBuffer_DictionaryCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var param = ((KeyValuePairWithCollection<ParameterConfiguration, float>)sender).Key;
            BroadbandBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(e, param));
        }

        protected void SpectrumBuffer_DictionaryCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            var param = ((KeyValuePairWithCollection<ParameterConfiguration, CPBSpectrum>)sender).Key;
            SpectrumBufferChanged?.Invoke(this, new DictionaryCollectionChangedEventArgs<ParameterConfiguration>(e, param));
        }

        /// <summary>
        /// Unlike ProfileClear, this also clears the total buffers and the LAF Teq functions, and
        /// it resets Loaded so LoadMarkersAndProfile can load again. It raises no property change
        /// notifications.
        /// </summary>
        public void ResetMeasurement()
        {
            lock (this)
            {
                BroadbandBuffer?.Clear();
                BroadbandBufferTotal?.Clear();
                SpectrumBuffer?.Clear();
                SpectrumBufferTotal?.Clear();
                TimeAxisBuffer?.Clear();
                TimeAxisBufferTotal?.Clear();
                lAFTeqFunctions?.Clear();
                Loaded = false;
            }
        }

        /// <summary>
        /// The handler is taken off the old dictionary before the swap and added to the new one, so
        /// each dictionary holds at most one subscription from here. Null is accepted on both
        /// sides.
        /// </summary>
        public DictionaryWithCollection<ParameterConfiguration, float> BroadbandBuffer
        {
            get => _broadbandBuffer;
            set
            {
                if (BroadbandBuffer != null)
                    BroadbandBuffer.DictionaryCollectionChanged -= BroadbandBuffer_DictionaryCollectionChanged;
                _broadbandBuffer = value;
                if (BroadbandBuffer != null)
                    BroadbandBuffer.DictionaryCollectionChanged += BroadbandBuffer_DictionaryCollectionChanged;
            }
        }

        public DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> SpectrumBuffer
        {
            get => _spectrumBuffer;
            set
            {
                if (SpectrumBuffer != null)
                    SpectrumBuffer.DictionaryCollectionChanged -= SpectrumBuffer_DictionaryCollectionChanged;
                _spectrumBuffer = value;
                if (SpectrumBuffer != null)
                    SpectrumBuffer.DictionaryCollectionChanged += SpectrumBuffer_DictionaryCollectionChanged;
            }
        }

        /// <summary>
        /// Returns silently when the measurement files folder or a matching total .peltavel file is
        /// missing. In that case annotations are not loaded either.
        /// </summary>
        public void LoadMetaData()
        {
            if (!Directory.Exists(MeasurementFilesPath))
                return;
            var files = Directory.GetFiles(MeasurementFilesPath);
            // The first total .peltavel file is used, excluding the .base.total.peltavel variant.
            var peltavelFilePath = files.FirstOrDefault(m => m.EndsWith("total.peltavel") && !m.Contains(".base.total.peltavel"));
            if (string.IsNullOrEmpty(peltavelFilePath))
                return;
            var dxcontent = PELTAVELStorageService.ReadMeasurementMetaData(peltavelFilePath, this);
            var cicParameterConfiguration = dxcontent.FirstOrDefault(c => GeneralHelper.IsCICStatusParameter(c.Key));
            // The flag is false when no CIC status parameter exists or its first value is 4. A
            // first value of 2, for example, gives true.
            IsloadedCICMeasurement = !(cicParameterConfiguration.Key == null || cicParameterConfiguration.Value.First() == 4);

            LoadAnnotations();
        }

        /// <summary>
        /// Rebuilds AnnotationsMetadata from every file ending in Metadata.dat anywhere under the
        /// Annots folder. Only the first entry of each deserialized list is used.
        /// </summary>
        public void LoadAnnotations()
        {
            AnnotationsMetadata.Clear();
            var annotsPath = Path.Combine(MeasurementFolder, "Annots");

            var annotMetaDataFilesPath = new List<string>();
            if (Directory.Exists(annotsPath))
                annotMetaDataFilesPath = Directory.GetFiles(annotsPath, "*", SearchOption.AllDirectories).Where(a => a.EndsWith("Metadata.dat")).ToList();

            foreach (var metaDataFile in annotMetaDataFilesPath)
            {
                if (!File.Exists(metaDataFile))
                    continue;

                List<AnnotationMetadata> annotationMetaDatum = null;

                using (var fileStream = File.OpenRead(metaDataFile))
                {
                    annotationMetaDatum = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(fileStream);
                }

                if (annotationMetaDatum == null || annotationMetaDatum[0] == null)
                    continue;

                // The file name without extension becomes both the name and the Id, so it must
                // parse as a Guid. The constructor throws otherwise, and nothing here catches it.
                var annotName = Path.GetFileNameWithoutExtension(annotationMetaDatum[0].File);
                if (annotName != null)
                {
                    AnnotationsMetadata.Add(new Annotation
                    {
                        Name = annotName,
                        Value = Path.Combine(annotsPath, annotationMetaDatum[0].File),
                        ParentId = Id,
                        Id = new Guid(annotName),
                        Location = new GeoCoordinate { Latitude = annotationMetaDatum[0].Latitude, Longitude = annotationMetaDatum[0].Longitude, Uncertainty = annotationMetaDatum[0].Uncertainty },
                        Type = annotationMetaDatum[0].Type,
                        Time = annotationMetaDatum[0].CreationDate,
                        ProfileTime = annotationMetaDatum[0].ProfileTime,
                    });
                }
            }
        }

        /// <summary>
        /// Runs only while the current project has no annotations yet. Each metadata file becomes a
        /// pending annotation with a fresh Id, parented to the project, and queued for upload
        /// unless the master is a simulator. Measurement-specific annotations are loaded only if
        /// the unattached file list is not null.
        /// </summary>
        public void LoadPersistedUnAttachedAnnotations()
        {
            if (_projectService.CurrentProject.Annotations.Count != 0)
                return;

            var annotMetaDataFilesPath = SaveAndLoad.GetUnAttachedAnnotationFilesWhileDisconnected(_projectService.CurrentProject);
            if (annotMetaDataFilesPath == null)
                return;

            foreach (var metadataFile in annotMetaDataFilesPath)
            {
                var assetDirectory = Path.GetDirectoryName(metadataFile);
                if (!File.Exists(metadataFile))
                    continue;

                List<AnnotationMetadata> annotationMetaDatum = null;

                using (var fileStream = File.OpenRead(metadataFile))
                {
                    annotationMetaDatum = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(fileStream);
                }

                if (annotationMetaDatum == null || annotationMetaDatum[0] == null)
                    continue;

                var annotation = new Annotation
                {
                    Name = $"{annotationMetaDatum[0].Type} {annotationMetaDatum[0].File}",
                    Value = Path.Combine(assetDirectory ?? throw new InvalidOperationException(), annotationMetaDatum[0].File),
                    Type = annotationMetaDatum[0].Type,
                    Time = annotationMetaDatum[0].CreationDate,
                    ProfileTime = annotationMetaDatum[0].ProfileTime,
                    Duration = annotationMetaDatum[0].Duration,
                    Location = new GeoCoordinate { Latitude = annotationMetaDatum[0].Latitude, Longitude = annotationMetaDatum[0].Longitude, Uncertainty = annotationMetaDatum[0].Uncertainty },
                    LinkState = Annotation.AnnotationState.Pending,
                    DestinationOnSLM = assetDirectory,
                    ParentId = _projectService.CurrentProject.Id,
                    Id = Guid.NewGuid(),
                    MadeWhileDisconnected = true,
                    AnnotationMetaDataFilePath = metadataFile,
                    Uploaded = false,
                    Status = _webXi.Master.Connected ? AnnotationStatus.Uploading : AnnotationStatus.Queued
                };
             
                _projectService.CurrentProject.Annotations.Add(annotation);
                // Simulator annotations stay in the project but are not enqueued for upload.
                if (_webXi.Master.DeviceInfo.DeviceType == DeviceType.UnknownSimulator)
                    continue;
                _uploadService.EnqueuePendingAnnotations(annotation);
            }

            LoadPersistedMeasurementSpecificAnnotations();
        }

        /// <summary>
        /// Adds annotations stored under measurement folders to the current project, skipping
        /// Markers annotations. These are flagged as coming from other measurements and take their
        /// device destination from the metadata.
        /// </summary>
        private void LoadPersistedMeasurementSpecificAnnotations()
        {
            var metaDataPaths = SaveAndLoad.GetMeasurementAnnots(_projectService.CurrentProject);
            if (metaDataPaths == null || metaDataPaths.Count == 0)
                return;

            foreach (var metadataFile in metaDataPaths)
            {
                var assetPathDirectory = Path.GetDirectoryName(metadataFile);

                if (assetPathDirectory == null)
                    continue;

                // The measurement Id is the name of the metadata file's grandparent folder. For
                // A/B/C/file, the parent is A/B/C and the Id is B, which must parse as a Guid.
                var measurementId = new DirectoryInfo(Path.GetDirectoryName(assetPathDirectory) ?? throw new InvalidOperationException()).Name;

                if (!File.Exists(metadataFile))
                    continue;

                List<AnnotationMetadata> annotationMetaDatum = null;

                using (var fileStream = File.OpenRead(metadataFile))
                {
                    annotationMetaDatum = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(fileStream);
                }

                if (!(annotationMetaDatum != null && annotationMetaDatum[0] != null) || annotationMetaDatum[0].Type == AnnotationType.Markers)
                    continue;

                var annotation = new Annotation
                {
                    Name = $"{annotationMetaDatum[0].Type} {annotationMetaDatum[0].File}",
                    Value = Path.Combine(assetPathDirectory, annotationMetaDatum[0].File),
                    Type = annotationMetaDatum[0].Type,
                    Time = annotationMetaDatum[0].CreationDate,
                    ProfileTime = annotationMetaDatum[0].ProfileTime,
                    Duration = annotationMetaDatum[0].Duration,
                    Location = new GeoCoordinate { Latitude = annotationMetaDatum[0].Latitude, Longitude = annotationMetaDatum[0].Longitude, Uncertainty = annotationMetaDatum[0].Uncertainty },
                    LinkState = Annotation.AnnotationState.Pending,
                    DestinationOnSLM = annotationMetaDatum[0].DestinationOnDorribex,
                    ParentId = new Guid(measurementId),
                    Id = Guid.NewGuid(),
                    MadeWhileDisconnected = true,
                    AnnotationMetaDataFilePath = metadataFile,
                    Uploaded = false,
                    FromOtherMeasurements = true,
                    Status = _webXi.Master.Connected ? AnnotationStatus.Uploading : AnnotationStatus.Queued
                };
                
                _projectService.CurrentProject.Annotations.Add(annotation);
                if (_webXi.Master.DeviceInfo.DeviceType == DeviceType.UnknownSimulator)
                    continue;
                _uploadService.EnqueuePendingAnnotations(annotation);
            }
        }

        /// <summary>
        /// Rejects values when the measurement is not running, paused or showing a measured result,
        /// unless they come from the Total or Instantaneous node. Returns true only after the value
        /// reaches UpdateBuffers.
        /// </summary>
        public bool OnMeasurementValue(MeasurementValueEventArgs values)
        {
            lock (this)
            {
                if (MeasurementService.MeasurementState != MeasurementState.Running && MeasurementService.MeasurementState != MeasurementState.Paused &&
                    MeasurementService.MeasurementState != MeasurementState.ResultMeasured && values.ParentNode != "Total" && values.ParentNode != "Instantaneous")
                    return false;

                // Buffers are prepared only while the master is connected, using the value's time.
                if (_webXi.Master.Connected)
                    InitiateBuffers(values.Time);

                // The same check runs again after InitiateBuffers, so a state that changed in the
                // meantime still rejects the value.
                if (MeasurementService.MeasurementState != MeasurementState.Running && MeasurementService.MeasurementState != MeasurementState.Paused &&
                    MeasurementService.MeasurementState != MeasurementState.ResultMeasured && values.ParentNode != "Total" && values.ParentNode != "Instantaneous")
                    return false;

                UpdateBuffers(values);

                return true;
            }
        }

        public int MeasurementNumber
        {
            get => _measurementNumber;
            set => SetProperty(ref _measurementNumber, value);
        }

        public string GetSlmPath()
        {
          
            // Both branches build start time, elapsed time with colons turned into underscores,
            // and measurement number, separated by "$".
            switch (SetupMode)
            {
                case SetupMode.NoMode:
                    // Example: start 2024_01_02_03_04_05, elapsed 90 s, number 7 gives
                    // "2024_01_02_03_04_05$00_01_30$7". Other modes append "$" and the mode
                    // as a number.
                    return $"{StartDateTimeOffset.DateTime:yyyy_MM_dd_HH_mm_ss}$" +
                               $"{new BKTimeSpan { TotalSeconds = ElapsedTime }.TimeSpan.ToString().Replace(":", "_")}${MeasurementNumber}";

                default:
                    return $"{StartDateTimeOffset.DateTime:yyyy_MM_dd_HH_mm_ss}$" +
                           $"{new BKTimeSpan { TotalSeconds = ElapsedTime }.TimeSpan.ToString().Replace(":", "_")}${MeasurementNumber}${(short)SetupMode}";
            }
            
        }


        /// <summary>
        /// Static variant that always uses zero elapsed seconds. An explicit setupModePath is
        /// appended when not blank. The device's own setup mode is appended as a number only for a
        /// type containing "2255" with a firmware minor version above 0 and a mode other than
        /// NoMode. For example, firmware "4.1" qualifies and "4.0" does not.
        /// </summary>
        public static string GetSlmPath(DateTime startTime, int measurementNumber, string setupModePath = "")
        {
            var detailedInstrumentInfo = _webXi?.Master?.DORRIBEXDeviceInformation;
            if (detailedInstrumentInfo != null)
            {
                // System.Version throws if the firmware string is not a parsable version.
                var firmwareVersion = new System.Version(detailedInstrumentInfo.Version.Firmware);
                if (detailedInstrumentInfo.Type.Contains("2255") && firmwareVersion.Minor > 0)
                {
                    var setupMode = detailedInstrumentInfo.SetupMode;

                    if (!string.IsNullOrWhiteSpace(setupModePath))
                        return $"{startTime:yyyy_MM_dd_HH_mm_ss}$" +
                            $"{new BKTimeSpan { TotalSeconds = 0 }.TimeSpan.ToString().Replace(":", "_")}${measurementNumber}${setupModePath}";

                    if (setupMode != SetupMode.NoMode)
                        return $"{startTime:yyyy_MM_dd_HH_mm_ss}$" +
                            $"{new BKTimeSpan { TotalSeconds = 0 }.TimeSpan.ToString().Replace(":", "_")}${measurementNumber}${(short)setupMode}";
                }
            }

            if (!string.IsNullOrWhiteSpace(setupModePath))
                return $"{startTime:yyyy_MM_dd_HH_mm_ss}$" +
                        $"{new BKTimeSpan {TotalSeconds = 0}.TimeSpan.ToString().Replace(":", "_")}${measurementNumber}${setupModePath}";

            return $"{startTime:yyyy_MM_dd_HH_mm_ss}$" +
                   $"{new BKTimeSpan {TotalSeconds = 0}.TimeSpan.ToString().Replace(":", "_")}${measurementNumber}";
        }

        /// <summary>
        /// Null is ignored. The Deleted event is raised inside the lock, and it is raised even if
        /// the marker was not in the list.
        /// </summary>
        public void RemoveMarker(Marker marker, bool notify = true)
        {
            if (marker == null) return;

            lock (Markers)
            {
                Markers.Remove(marker);
                if (notify)
                    MarkerStateChanged?.Invoke(this, new MarkerStateChangedEventArgs
                    {
                        Marker = marker,
                        StateChangeType = MarkerStateChangedEventArgs.ChangeType.Deleted
                    });
            }
        }

        /// <summary>
        /// The marker gets a back-reference to this measurement. Duplicates are not checked, so
        /// adding the same marker twice lists it twice.
        /// </summary>
        public void AddMarker(Marker marker, bool notify = true)
        {
            if (marker == null)
                return;

            lock (Markers)
            {
                Markers.Add(marker);
                marker.SetMeasurement(this);
                if (notify)
                    MarkerStateChanged?.Invoke(this, new MarkerStateChangedEventArgs
                    {
                        Marker = marker,
                        StateChangeType = MarkerStateChangedEventArgs.ChangeType.Added
                    });
            }
        }

        /// <summary>
        /// Raises no events. The sequence is enumerated twice, once by AddRange and once by the
        /// loop.
        /// </summary>
        public void AddMarkerRange(IEnumerable<Marker> markers)
        {
            if (markers == null)
                return;
            lock (Markers)
            {
                Markers.AddRange(markers);
                foreach (var marker in markers) marker.SetMeasurement(this);
            }
        }

        /// <summary>
        /// Removes every marker matching the predicate, without raising events and without clearing
        /// their measurement reference.
        /// </summary>
        public void RemoveMarkers(Predicate<Marker> markers)
        {
            if (markers == null)
                return;
            lock (Markers)
            {
                Markers.RemoveAll(markers);
            }
        }

        /// <summary>
        /// Stores the list reference itself. A null argument keeps the previous setup.
        /// </summary>
        public void AddLoadedMarkerSetup(List<Marker> markers)
        {
            if (markers == null)
                return;
            LoadedMarkerSetup = markers;
        }
    }
}
