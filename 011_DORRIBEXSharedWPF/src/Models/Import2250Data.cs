/*
 * Imports measurement exports into the current project as peltavel measurement files. Import walks
 * an XML export one DataRecord per pass. ImportTotals reads that record's totals, instrument
 * details and the paths of its referenced files. ImportedLoggedData turns the referenced profile
 * and fast-logging XML into logging files, ImportMarkers gathers markers and annotations, and
 * SaveTotalRecording writes the one-row total file into a temporary folder that is then pasted
 * into the project. CreateTotalFilesForGeneratedMeas takes a shorter path, building only the total
 * file from values and a base measurement passed in. Both run on a background task, poll the
 * shared _canceled flag and report Progress, Name and Status through the main-thread dispatcher.
 */
using System;
using System.IO;
using System.Xml;
using System.Drawing;
using System.Linq;
using MvvmCross;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.WPF.Services;
using DORRIBEX.Shared.Core.Models;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using MvvmCross.Localization;
using MvvmCross.Base;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services.Measuring;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Services;
using System.Windows;

namespace DORRIBEX.Shared.WPF.Models
{
    /// <summary>
    /// Office task whose work starts in the constructor on a thread-pool task. Cancel only raises a
    /// flag that the import loops check, so stopping takes effect at the next check and not at
    /// once.
    /// </summary>
    public class Import2250Data : OfficeTask
    {
        #region private fields

        /// <summary>
        /// Resolved from the MvvmCross IoC container when the object is built; every user-visible
        /// text, from the waiting title to the final status, comes from this provider.
        /// </summary>
        private readonly IMvxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
        /// <summary>
        /// The import runs off the UI thread, so every change to Progress, Name and Status, every
        /// project paste and every query of project measurements is marshalled through this
        /// dispatcher.
        /// </summary>
        private readonly IMvxMainThreadAsyncDispatcher _mainThreadAsyncDispatcher = Mvx.IoCProvider.Resolve<IMvxMainThreadAsyncDispatcher>();
        /// <summary>
        /// Written by Cancel on the caller's thread and read by the XML read loops, by Import
        /// between stages and by the finishing blocks, which then report Cancelled with progress 0
        /// and suppress the error message box.
        /// </summary>
        private bool _canceled;
        /// <summary>
        /// Template for the measurement chain XML; ImportTotals replaces each token between
        /// exclamation marks with instrument and transducer values. SaveTotalRecording and
        /// ImportedLoggedData parse the result with XElement.Parse, so the filled-in text must
        /// remain well-formed XML.
        /// </summary>
        private readonly string _measurementChain = "<MeasurementChain Version=\"1\">\r\n  <Configuration>\r\n    <Frame Family = \"SLM\" Name=\"Sound Level Meter\">\r\n      <Module Type = \"!TYPE!\" Description=\"Sound Level Meter\" SerialNumber=\"!SERIAL!\" Version=\"\" SoftwareType=\"!APPLICATION!\">\r\n        <Channel Type = \"Input\" Id=\"!Input!\" Name=\"!Transducer_Family!\" />\r\n      </Module>\r\n    </Frame>\r\n    <Signal>\r\n      <Name>!Input_Channel!</Name>\r\n      <ChannelId>!Input!</ChannelId>\r\n      <SoundField>!Sound_Field_Correction!</SoundField>\r\n      <Windscreen>!Windscreen_Correction!</Windscreen>\r\n      <CalibrationSensitivity Unit = \"!Calibration_Sensitivity_Unit!\" >!Calibration_Sensitivity!</CalibrationSensitivity>\r\n      <TransducerManufacturer>Example Instruments</TransducerManufacturer>\r\n      <TransducerSerialNumber>!Transducer_Serial_No!</TransducerSerialNumber>\r\n      <TransducerType>!Transducer_Family!</TransducerType>\r\n    </Signal>\r\n  </Configuration>\r\n</MeasurementChain>";
        /// <summary>
        /// Broadband parameter names accepted from the export. Readers map LC, LB and LZ to LA
        /// before the lookup, so an element named LCpeak is accepted as LApeak while it is stored
        /// under its own name.
        /// </summary>
        private string[] knownParameters = new string[] { "LAeq", "LAIeq", "LAFTeq", "LAFmax", "LASmax", "LAImax", "LAFmin", "LASmin", "LAImin", "LApeak", "LAE", "LAF", "LAS" };
        /// <summary>
        /// Read in Import, where Prefer10ms decides together with the file contents whether the
        /// fast broadband logging uses 10 ms or 100 ms.
        /// </summary>
        private readonly IProgramSettings _programSettings;
        #endregion

        #region constructor

        // path can be a converted/generated folder (totalfiles are already given)
        public Import2250Data(string path, string measurementChain = null, DateTime startTime = default, DateTime endTime = default, TimeSpan elapsedTime = default, Measurement baseMeasurement = null, Dictionary<string, object> broadBandParameters = null, Dictionary<string, CPBSpectrum> spectrumParameters = null)
        {
            // Resolved before the background task starts, so Import can read Prefer10ms; Progress
            // starts at 1 so the task shows as started while it waits for the first record.
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            Name = _textProvider.GetText("", "", "WaitingImportStart");
            Progress = 1;

            // A null chain selects the full XML import, with path naming the export file;
            // otherwise path is a folder that already holds generated measurement files. The task
            // is not awaited, so each method catches its own exceptions and reports failure
            // through Status.
            if (measurementChain == null)
                Task.Run(() => Import(path));
            else
                Task.Run(() => CreateTotalFilesForGeneratedMeas(path, measurementChain, startTime, endTime, elapsedTime, baseMeasurement, broadBandParameters, spectrumParameters));
        }

        /// <summary>
        /// Only sets the flag; a record already being pasted, and files already written to its
        /// temporary folder, are not undone.
        /// </summary>
        public override void Cancel()
        {
            _canceled = true;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Builds the total file for a generated measurement from the passed values and a base
        /// measurement, then pastes the folder into the current project. baseMeasurement,
        /// broadBandParameters and spectrumParameters are all dereferenced without checks and so
        /// must not be null.
        /// </summary>
        public void CreateTotalFilesForGeneratedMeas(string path, string measurementChain, DateTime startTime, DateTime endTime, TimeSpan elapsedTime, Measurement baseMeasurement, Dictionary<string, object> broadBandParameters, Dictionary<string, CPBSpectrum> spectrumParameters)
        {
            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();

            var importedData = new ImportedData();
            // search for _logging.peltavel file (use folder measurement files/Measurement_*_*_*)
            var directories = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            // Searches every file below path, preferring a name ending in .loggingx1.peltavel and
            // falling back to .logging.peltavel; when neither exists the logging path stays null.
            var logging = directories.FirstOrDefault(f => f.EndsWith(".loggingx1.peltavel"));
            if (string.IsNullOrEmpty(logging))
                logging = directories.FirstOrDefault(f => f.EndsWith(".logging.peltavel"));

            importedData.LoggingFile = logging;
            try
            {
                // create an ImportedMeasurementData
                var actualMeas = new ImportedMeasurementData
                {
                    MeasurementChain = measurementChain,
                };

                // A lazy query, so each Contains call below re-reads the current project's
                // measurement list.
                var projectMeasNumbers = projectService.CurrentProject.Measurements.Select(m => m.MeasurementNumber);

                //start with 1
                actualMeas.Number = 1;
                // Picks the lowest free measurement number; with numbers 1, 2 and 4 already used,
                // the loop stops at 3.
                while (projectMeasNumbers.Contains(actualMeas.Number))
                    actualMeas.Number += 1;

                actualMeas.IsCurrentProjectLogging = true;
                actualMeas.ProjectName = projectService.CurrentProject.Name;

                actualMeas.TotalStartTime = startTime;
                actualMeas.StopTime = endTime;
                // The base measurement's time offset is reused, so the new total's StartTime
                // carries the same offset as the data it came from.
                actualMeas.Offset = baseMeasurement.TimeOffset;
                actualMeas.TotalElapsedTime = elapsedTime;

                // The start time formatted as year_month_day_hour_minute_second becomes the
                // file-name prefix of the total file.
                actualMeas.MeasurementName = startTime.ToString("yyyy_MM_dd_HH_mm_ss");
                actualMeas.Fractiles = baseMeasurement.Fractiles;
                actualMeas.BroadBandParameters = broadBandParameters;

                // The calibration sensitivity is taken from the base measurement instead of being
                // derived from a full-scale level as ImportTotals does.
                actualMeas.Sensitivity = baseMeasurement.GetCalibrationSensitivity();
                actualMeas.Fractiles = baseMeasurement.Fractiles;
                // The statistics base is the local name of the first LN broadband buffer with
                // digits, dots, commas and spaces removed; a local name of LAF90.0 yields LAF,
                // which CreateLANSequence uses to label the percentile columns.
                if (baseMeasurement.BroadbandBufferTotal.Any(x => x.Key.Name.Contains("LN")))
                    actualMeas.StatBase = Regex.Replace(baseMeasurement.BroadbandBufferTotal.FirstOrDefault(x => x.Key.Name.Contains("LN")).Key.LocalName, @"[\d., ]", string.Empty);
                // Statistics counters travel inside broadBandParameters under the key
                // StatisticCounters; the as cast gives null for any other value type. WriteData
                // and CreateBroadbandSequence skip that key, so it only reaches the file through
                // the LAN sequence.
                if (broadBandParameters.Any(x => x.Key is "StatisticCounters"))
                    actualMeas.LANData = broadBandParameters.First(x => x.Key is "StatisticCounters").Value as int[];

                // Same derivation as the broadband statistics base, using the first LN spectrum
                // buffer; the counters come from the OctaveStatisticsCounters entry of
                // broadBandParameters, not from spectrumParameters.
                if (baseMeasurement.SpectrumBufferTotal.Any(x => x.Key.Name.Contains("LN")))
                    actualMeas.StatBaseCPB = Regex.Replace(baseMeasurement.SpectrumBufferTotal.FirstOrDefault(x => x.Key.Name.Contains("LN")).Key.LocalName, @"[\d., ]", string.Empty);
                if (broadBandParameters.Any(x => x.Key is "OctaveStatisticsCounters"))
                    actualMeas.LANCPBData = broadBandParameters.First(x => x.Key is "OctaveStatisticsCounters").Value as int[];

                #region Spectrum Data

                // Spectrum sequences and axes are only set up when at least one spectrum is passed
                // in; otherwise Spectrum keeps its default zeros and SpectrumParameters stays
                // empty.
                if (spectrumParameters.Count != 0)
                {
                    actualMeas.SpectrumParameters = new();
                    foreach (var entry in spectrumParameters)
                    {
                        // Each spectrum is stored in hundredths as short values; Convert.ToInt16
                        // rounds to the nearest whole number, so 45.678 becomes 4568, and throws
                        // OverflowException beyond the short range, which the catch below reports
                        // as a failure.
                        short[] values = new short[entry.Value.Values.Length];
                        for (int i = 0; i < entry.Value.Values.Length; i++)
                        {
                            // NaN bands are stored as -32768, the same short.MinValue that the XML
                            // readers write for empty values.
                            if (!double.IsNaN(entry.Value.Values[i]))
                                values[i] = Convert.ToInt16(entry.Value.Values[i] * 100);
                            else
                                values[i] = -32768;
                        }
                        actualMeas.SpectrumParameters.Add(entry.Key, values);
                    }

                    // The second spectrum is the first entry whose band Delta differs from that of
                    // the first entry; when all deltas match, the default pair has a null Key and
                    // no second axis is created.
                    var spectrum2nd = spectrumParameters.FirstOrDefault(x => x.Value.AxisDescriptor.Delta != spectrumParameters.First().Value.AxisDescriptor.Delta);
                    if (spectrum2nd.Key != null)
                    {
                        actualMeas.Spectrum2nd = new Spectrum
                        {
                            FirstIndex = spectrum2nd.Value.AxisDescriptor.FirstValue,
                            NumberOfData = spectrum2nd.Value.AxisDescriptor.NoOfBands,
                            Bandwidth = spectrum2nd.Value.AxisDescriptor.Delta,
                        };
                        // Axis type maps to the CPB base system: Third gives 10, Octave gives 2,
                        // anything else 0. The primary spectrum below uses the same mapping.
                        if (spectrum2nd.Value.AxisDescriptor.AxisType == AxisType.Third)
                            actualMeas.Spectrum2nd.Base = 10;
                        else if (spectrum2nd.Value.AxisDescriptor.AxisType == AxisType.Octave)
                            actualMeas.Spectrum2nd.Base = 2;
                        else
                            actualMeas.Spectrum2nd.Base = 0;
                    }

                    // The primary axis comes from the first dictionary entry, and its Delta is
                    // stored as Bandwidth, unlike the XML path where Bandwidth is 3 or 1.
                    actualMeas.Spectrum = new Spectrum
                    {
                        FirstIndex = spectrumParameters.First().Value.AxisDescriptor.FirstValue,
                        NumberOfData = spectrumParameters.First().Value.AxisDescriptor.NoOfBands,
                        Bandwidth = spectrumParameters.First().Value.AxisDescriptor.Delta,
                    };

                    if (spectrumParameters.First().Value.AxisDescriptor.AxisType == AxisType.Third)
                        actualMeas.Spectrum.Base = 10;
                    else if (spectrumParameters.First().Value.AxisDescriptor.AxisType == AxisType.Octave)
                        actualMeas.Spectrum.Base = 2;
                    else
                        actualMeas.Spectrum.Base = 0;
                }

                #endregion

                // create total.peltavel file
                var newTotalPath = Path.Combine(path, $"{actualMeas.MeasurementName}.total.peltavel");
                // With generatedMeasurement true, SaveTotalRecording also copies the GPS
                // sequences, the buffer descriptions and the assessment flag from the base
                // measurement.
                SaveTotalRecording(actualMeas, actualMeas.StopTime, actualMeas.TotalStartTime, newTotalPath, baseMeasurement, true);

                // Markers are kept when they overlap the time range at all; only sound, image and
                // note markers and those ending before startTime or starting after endTime are
                // dropped.
                var markers = new List<Marker>();
                foreach (var marker in baseMeasurement.Markers)
                {
                    if (marker.MarkerType == BKMarkerType.Sound ||
                        marker.MarkerType == BKMarkerType.Image ||
                        marker.MarkerType == BKMarkerType.Note ||
                        marker.EndTime < startTime || marker.StartTime > endTime)
                        continue;
                    markers.Add(marker);
                }

                // Annotation files whose time lies within the range, both ends included;
                // Dictionary.Add throws on a repeated file name and the catch reports a failure.
                var profileAnnotations = new Dictionary<string, DateTime>();
                foreach (var marker in baseMeasurement.AnnotationsMetadata)
                {
                    if (startTime <= marker.Time && endTime >= marker.Time)
                        profileAnnotations.Add(marker.File, marker.Time);
                }

                // Notes, Images and Comments are joined with '|', skipping empty ones; Notes "a",
                // empty Images and Comments "c" give "a|c". None of the three is set on this path,
                // so they keep their empty defaults here.
                string annotationPaths = actualMeas.Notes;
                if (!string.IsNullOrEmpty(actualMeas.Images))
                    annotationPaths = string.IsNullOrEmpty(annotationPaths) ? actualMeas.Images : annotationPaths + "|" + actualMeas.Images;

                if (!string.IsNullOrEmpty(actualMeas.Comments))
                    annotationPaths = string.IsNullOrEmpty(annotationPaths) ? actualMeas.Comments : annotationPaths + "|" + actualMeas.Comments;
                // The folder passed is path with every occurrence of MeasurementFiles removed. The
                // paste is queued on the main thread and not awaited, so this method continues
                // before the paste finishes.
                _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Mvx.IoCProvider.Resolve<ICopyPasteService>().PasteMeasurementToProject(path.Replace("MeasurementFiles", ""), markers, annotationPaths, profileAnnotations, null, null, true, baseMeasurement));
                // Called with the folder that holds the current project's settings file.
                PELTAVELStorageService.GetKnownSpectrumParameters(Path.GetDirectoryName(projectService.CurrentProject.SettingsFile));
                _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    // After a cancellation the task ends with progress 0 and the ImportCanceled
                    // text; otherwise with 100 and ImportFinished.
                    Progress = _canceled ? 0 : 100;
                    Name = _textProvider.GetText("", "", _canceled ? "ImportCanceled" : "ImportFinished");
                    Status = _canceled ? StatusTypes.Cancelled : StatusTypes.Success;
                });

            }
            catch (Exception ex)
            {
                // Any failure sets progress 0 and Failure; the message box is shown only when the
                // failure did not follow a cancellation.
                _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    Progress = 0;
                    Status = StatusTypes.Failure;
                    if (!_canceled)
                        System.Windows.MessageBox.Show(ex.Message, _textProvider.GetText("", "", "Error"));
                });
            }

        }

        /// <summary>
        /// Imports every DataRecord of the export file at path, one measurement per record. Each
        /// pass reads the record's totals, writes logging, total and fast-logging files into a
        /// fresh temporary folder and queues a paste into the project. Progress is split evenly
        /// across records.
        /// </summary>
        public void Import(string path)
        {
            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
            var project = projectService.CurrentProject;
            // Two counters: currentDataRecord indexes DataRecord elements in the export, while
            // currentLoggingDataRecord counts only records with a logging period and selects the
            // matching Profile and MarkersAndAnnotations entries. If records 0 and 2 have a
            // logging period and record 1 has none, record 2 reads the second Profile.
            int currentDataRecord = -1;
            int currentLoggingDataRecord = -1;
            bool canImportMore = true;
            ImportedData importedData = new ImportedData();
            // Numbers handed to earlier records of this import whose pastes may not yet be in the
            // project list.
            var usedNumbers = new HashSet<int>();
            try
            {
                while (canImportMore)
                {
                    // Incremented before reading, so the first pass asks ImportTotals for record
                    // 0.
                    currentDataRecord++;

                    // create an ImportedMeasurementData
                    var actualMeas = new ImportedMeasurementData
                    {
                        MeasurementChain = _measurementChain,
                    };

                    // The numbers are re-queried each pass on the main thread, and numbers already
                    // given to earlier records of this import are skipped while their pastes are pending.
                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
                    {
                        // Wait blocks this background thread until the main thread has chosen the
                        // number, so the number exists before ImportTotals uses it in the task
                        // title.
                        var projectMeasNumbers = project.Measurements.Select(m => m.MeasurementNumber).ToList();

                        //start with 1
                        actualMeas.Number = 1;
                        while (projectMeasNumbers.Contains(actualMeas.Number) || usedNumbers.Contains(actualMeas.Number))
                            actualMeas.Number += 1;
                    }).Wait();
                    // Reserved here so the next record's search skips it even if this record's
                    // paste has not run yet.
                    usedNumbers.Add(actualMeas.Number);

                    // ImportTotals reopens the export and reads only the DataRecord at
                    // currentDataRecord; it fills actualMeas, stores referenced file paths in
                    // importedData, sets NumberOfRecords and returns true only if a later
                    // DataRecord exists, which ends the loop after the last record.
                    canImportMore = ImportTotals(path, currentDataRecord, ref currentLoggingDataRecord, importedData, actualMeas);

                    // Checked after each stage, so a cancelled record is dropped before it is
                    // pasted.
                    if (_canceled)
                        break;

                    // Each record owns an equal slice of the bar; on record 1 of 4 this reports
                    // 100 × 1.2 / 4 = 30.
                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Progress = (int)(100.0 * (currentDataRecord + 0.2) / importedData.NumberOfRecords));

                    // create temporary measFile folder
                    string measFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    string measFilesFolder = Path.Combine(measFolder, "MeasurementFiles");
                    Directory.CreateDirectory(measFilesFolder);

                    // create MeasFile "loggings"
                    var (stopTime, startTime, _) = ImportedLoggedData(currentLoggingDataRecord, importedData, actualMeas, measFilesFolder, LoggingRate.Normal);

                    // The preceding Normal logging pass must come before the total is saved: it
                    // trims BroadBandParameters, SpectrumParameters and the LAN arrays to what the
                    // profile logged, sums TotalElapsedTime and returns the logged start and stop
                    // times used here. Without a logging file it returns the totals' StopTime and
                    // TotalStartTime unchanged.
                    var newTotalPath = Path.Combine(measFilesFolder, $"{actualMeas.MeasurementName}.total.peltavel");
                    // The total is written with the logged start and stop times, so its StopTime
                    // sequence equals the end of the last logged sample.
                    SaveTotalRecording(actualMeas, stopTime, startTime, newTotalPath);

                    if (_canceled)
                        break;

                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Progress = (int)(100.0 * (currentDataRecord + 0.8) / importedData.NumberOfRecords));

                    // create marker peltavel

                    var (markers, profileAnnotations) = ImportMarkers(currentLoggingDataRecord, importedData, actualMeas, measFilesFolder, stopTime, startTime);
                    // ImportMarkers has just filtered markers to the logged time range and copied
                    // sound-marker wave files into the folder.
                    if (_canceled)
                        break;

                    // Joined with '|' and skipping empty parts, as in the generated path; Notes
                    // "n" and Comments "c" with no Images give "n|c".
                    string annotationPaths = actualMeas.Notes;
                    if (!string.IsNullOrEmpty(actualMeas.Images))
                        annotationPaths = string.IsNullOrEmpty(annotationPaths) ? actualMeas.Images : annotationPaths + "|" + actualMeas.Images;

                    if (!string.IsNullOrEmpty(actualMeas.Comments))
                        annotationPaths = string.IsNullOrEmpty(annotationPaths) ? actualMeas.Comments : annotationPaths + "|" + actualMeas.Comments;

                    if (!string.IsNullOrEmpty(actualMeas.Sounds))
                    {
                        // Sounds is a '|'-separated list of paths; paths that do not exist are
                        // skipped and the rest are copied into the measurement folder.
                        var soundNotes = actualMeas.Sounds.Split('|');
                        foreach (var soundNote in soundNotes)
                        {
                            if (!File.Exists(soundNote)) continue;

                            // The copy is named MeasurementName plus the source file name plus
                            // .wav; File.Copy throws if that target already exists, and the catch
                            // below then reports a failure.
                            File.Copy(soundNote, Path.Combine(measFilesFolder, $"{actualMeas.MeasurementName}{Path.GetFileNameWithoutExtension(soundNote)}.wav"));
                        }
                    }

                    // The FastCPB pass writes the fast spectrum logging file; only its third
                    // result is used, true when the fast file contains a Fast10msLogged element.
                    var hq10msImportedLoggedData = ImportedLoggedData(currentLoggingDataRecord, importedData, actualMeas, measFilesFolder, LoggingRate.FastCPB).Item3;

                    // The 10 ms period is chosen only when the setting asks for it and the file
                    // holds 10 ms data; otherwise 100 ms. The FastCPB pass above ran with the 100
                    // ms default.
                    actualMeas.FastLoggingPeriod = _programSettings.Prefer10ms && hq10msImportedLoggedData ? TimeSpan.FromMilliseconds(10) : TimeSpan.FromMilliseconds(100);
                    // The broadband fast pass writes the fastloggingbb file, reading the
                    // Fast10msLogged section when SuperFast is chosen and the FastLogged section
                    // otherwise.
                    ImportedLoggedData(currentLoggingDataRecord, importedData, actualMeas, measFilesFolder, _programSettings.Prefer10ms && hq10msImportedLoggedData ? LoggingRate.SuperFast : LoggingRate.Fast);
                    // Queued and not awaited; the project name and recorded-signal weighting read
                    // from the totals go with the paste.
                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Mvx.IoCProvider.Resolve<ICopyPasteService>().PasteMeasurementToProject(measFolder, markers, annotationPaths, profileAnnotations, actualMeas.ProjectName, actualMeas.SoundRecordedSignalWeight, false, null));

                    // Completes this record's share; record 1 of 4 ends at 100 × 2 / 4 = 50.
                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Progress = (int)(100.0 * (currentDataRecord + 1) / importedData.NumberOfRecords));
                }

                // After the last record, or after a cancellation, the final state is set once.
                _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
               {
                   Progress = _canceled ? 0 : 100;
                   Name = _textProvider.GetText("", "", _canceled ? "ImportCanceled" : "ImportFinished");
                   Status = _canceled ? StatusTypes.Cancelled : StatusTypes.Success;
               });
            }
            catch (Exception ex)
            {
                // Any exception from a record ends the whole import with progress 0 and Failure;
                // the message box is skipped when the import was being cancelled.
                _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() =>
                {
                    Progress = 0;
                    Status = StatusTypes.Failure;
                    if (!_canceled)
                        System.Windows.MessageBox.Show(ex.Message, _textProvider.GetText("", "", "Error"));
                });
            }
            finally
            {
                // Runs after success, cancellation and failure alike. Each referenced file is
                // deleted only if it lies inside the export file's folder; see
                // CleanupImportedFile.
                CleanupImportedFile(importedData.LoggingFile, path);
                CleanupImportedFile(importedData.MarkerFile, path);
                CleanupImportedFile(importedData.FastLoggingFile, path);
                CleanupImportedFile(importedData.ReportFile, path);
            }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Writes a total file holding a single row. Metadata and every sequence are defined first,
        /// then storage.Save and CreateDataBuffers are called, and only then is data written,
        /// ending with WriteData at buffer size 1. Generated measurements also receive GPS
        /// sequences and descriptions from baseMeasurement.
        /// </summary>
        private void SaveTotalRecording(ImportedMeasurementData importedMeasurementData, DateTime lastStopTime, DateTime firstStartTime, string totalRecordingPath, Measurement baseMeasurement = null, bool generatedMeasurement = false)
        {
            using (var storage = new Storage(totalRecordingPath, StreamMode.SequentialWrite))
            {
                #region metadata

                // MeasurementCounter holds the measurement number picked for the project.
                storage.Domaindata.Set(new MetadataItem<string>("MeasurementCounter",
                    importedMeasurementData.Number.ToString()));
                // The metadata item named MeasurementName receives ProjectName, which comes from
                // the ProjectName element on the XML path and from the current project on the
                // generated path.
                storage.Domaindata.Set(new MetadataItem<string>("MeasurementName", importedMeasurementData.ProjectName));
                // True only for a generated measurement whose base measurement allows assessments;
                // imported totals always store False.
                storage.Domaindata.Set(new MetadataItem<string>("SpuriousTuples",
                    baseMeasurement != null && baseMeasurement.AllowAssessments ? "True" : "False"));

                // Must parse as XML; a chain whose replaced values break the markup makes Parse
                // throw and the record fails.
                storage.MeasurementChain = XElement.Parse(importedMeasurementData.MeasurementChain);
                var fileVersionMetadata = new MetadataItem<int>("FileVersion", GenerateDownSampledRecordings.FileVersion);
                storage.Domaindata.Set(fileVersionMetadata);

                storage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;

                #endregion
                var clockSource = storage.AddClockSource();
                var dataTable = clockSource.AddTable();

                // The table start is firstStartTime with the measurement offset attached;
                // DateTimeOffset throws when the offset is not whole minutes or lies outside ±14
                // hours.
                dataTable.StartTime =
                    new StartTime(new DateTimeOffset(firstStartTime.Ticks, importedMeasurementData.Offset), 0);
                // Constant StopTime holds the span from start to stop; a start at 10:00 and stop
                // at 10:15 store 15 minutes.
                var stopSequence = dataTable.AddSequence<BKTimeSpan>(FunctionType.Time, "StopTime",
                    IndexMappingType.Constant, true);
                stopSequence.IndexMapping.InitialValue = new BKTimeSpan(lastStopTime - firstStartTime);

                // ElapsedTime may differ from stop minus start: on the XML path it is the sum of
                // the logged samples' ElapsedTime values.
                var elapsedTimeSequence = dataTable.AddSequence<BKTimeSpan>(FunctionType.Time, "ElapsedTime",
                    IndexMappingType.Constant);
                elapsedTimeSequence.IndexMapping.InitialValue = new BKTimeSpan(importedMeasurementData.TotalElapsedTime);

                // The overload deviation below finds this sequence as the first DataQuality
                // sequence of the table.
                dataTable.AddSequence<DataQuality>(FunctionType.DataQuality, "LatchedOverload",
                    IndexMappingType.Constant);

                var storageService = new PELTAVELStorageService();

                // GPS sequences from the base total file are added before the acoustic sequences;
                // CopyGPSSequencesData later fills them by name.
                if (generatedMeasurement)
                {
                    var generatedBaseSequences = storageService.GetTotalFileSequences(baseMeasurement);
                    InitializeGPSSequences(dataTable, generatedBaseSequences);
                }

                // Spectrum2nd is passed so keys containing 2nd get the second axis; on the XML
                // path it stays null.
                CreateSequences(dataTable, importedMeasurementData.BroadBandParameters, importedMeasurementData.SpectrumParameters, importedMeasurementData.Spectrum, importedMeasurementData.LocalNames, importedMeasurementData.Spectrum2nd);

                if (generatedMeasurement)
                {
                    // Descriptions are replaced by the base measurement's local names where a
                    // sequence of the same name exists. StdDev is looked up under both Standard
                    // deviation and StdDev; buffers without a matching sequence are skipped.
                    foreach (var broadbandBuffer in baseMeasurement.BroadbandBuffer)
                    {
                        var s = dataTable.Sequences.FirstOrDefault(x => x.Name.Equals(broadbandBuffer.Key.Name));

                        if (broadbandBuffer.Key.Name == "StdDev")
                            s = dataTable.Sequences.FirstOrDefault(x => x.Name.Equals("Standard deviation") || x.Name.Equals("StdDev"));
                        if (s != null) s.General.Description = broadbandBuffer.Key.LocalName;
                    }

                    foreach (var spectrumBuffer in baseMeasurement.SpectrumBuffer)
                    {
                        var s = dataTable.Sequences.FirstOrDefault(x => x.Name.Equals(spectrumBuffer.Key.Name));

                        if (s != null) s.General.Description = spectrumBuffer.Key.LocalName;
                    }
                }

                // Returns null when LANData is null, and WriteData then skips the percentile
                // columns; with data it also adds LN1 to LN7 and, for imported totals, StdDev.
                var statistics = CreateLANSequence(dataTable, importedMeasurementData.LANData, importedMeasurementData, true, generatedMeasurement);
                // Fractiles are stored as a JSON array in hundredths, for example 9000 for 90.0.
                storage.Domaindata.Set(new MetadataItem<string>("FractileDefinitions", JsonConvert.SerializeObject(importedMeasurementData.Fractiles)));
                var statisticsCPB = CreateLANCPBSequence(dataTable, importedMeasurementData.LANCPBData, importedMeasurementData, true, generatedMeasurement);

                // Sequences must all exist before this Save; CreateDataBuffers with one row
                // follows, so WriteData can fill row 0.
                storage.Save();
                dataTable.CreateDataBuffers(1, true, 10485760);

                IReadOnlyList<Sequence> totalFileSequences = null;

                if (generatedMeasurement)
                {
                    // The base sequences are fetched again now that the buffers exist, so their
                    // first values can be copied into row 0.
                    totalFileSequences = storageService.GetTotalFileSequences(baseMeasurement);
                    CopyGPSSequencesData(dataTable, totalFileSequences);
                }

                int index = 0;

                // Overload on a total marks row 0 as Clipped; without it the LatchedOverload
                // sequence gets no deviation.
                if (importedMeasurementData.Overload)
                {
                    var overloadSequence = dataTable.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<DataQuality>>().First();
                    overloadSequence.Deviations.Add(new PRIROLOR.Platform.Data.Peltavel.Deviation<DataQuality>(0, new DataQuality(DataValidity.Clipped)));
                }

                // With buffer size 1, WriteData fills row 0, writes it to the table at once and
                // resets index to 0.
                WriteData(importedMeasurementData.BroadBandParameters, importedMeasurementData.SpectrumParameters, importedMeasurementData.LANData, importedMeasurementData.LANCPBData, dataTable, ref index, 1, statistics, statisticsCPB, importedMeasurementData.LocalNames);
            }
        }
        /// <summary>
        /// Adds only the six position sequences, Latitude, Longitude, Altitude and their
        /// precisions, from the base measurement; all others are ignored. CopyGPSSequencesData
        /// expects exactly these names.
        /// </summary>
        private void InitializeGPSSequences(Table table, IReadOnlyList<Sequence> baseSequences)
        {
            foreach (var baseSequence in baseSequences)
            {
                switch (baseSequence.Name)
                {
                    case "Latitude":
                    case "Longitude":
                    case "Altitude":
                    case "LatitudePrecision":
                    case "LongitudePrecision":
                    case "AltitudePrecision":
                        table.AddSequence(baseSequence, false);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Copies the first value of each position sequence into row 0 of the same-named new
        /// sequence. First throws if the sequence was not added, so both methods must receive the
        /// same base sequences.
        /// </summary>
        private void CopyGPSSequencesData(Table table, IReadOnlyList<Sequence> baseSequences)
        {
            foreach (var baseSequence in baseSequences)
            {
                switch (baseSequence.Name)
                {
                    case "Latitude":
                    case "Longitude":
                    case "Altitude":
                    case "LatitudePrecision":
                    case "LongitudePrecision":
                    case "AltitudePrecision":
                        table.Sequences.First(x => x.Name == baseSequence.Name).Data[0, 0] = Convert.ToDouble(baseSequence.Data[0, 0]);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Converts one logging section of the profile or fast-logging XML into a peltavel logging
        /// file and returns the last stop time, the first start time and whether 10 ms data was
        /// seen. Nothing is written when the record has no logging or the file path is empty; the
        /// totals' times come back unchanged. Table layout comes from the first sample, and rows
        /// are flushed every 100 samples.
        /// </summary>
        private (DateTime, DateTime, bool) ImportedLoggedData(int currentLoggingDataRecord, ImportedData importedData, ImportedMeasurementData importedMeasurementData, string measFilesFolder, LoggingRate loggingRate)
        {
            var stopTime = importedMeasurementData.StopTime;
            var startTime = importedMeasurementData.TotalStartTime;
            var hq10msLogging = false;

            // Normal reads LoggingFile; every other rate reads FastLoggingFile.
            if (importedMeasurementData.IsCurrentProjectLogging && !string.IsNullOrEmpty(loggingRate == LoggingRate.Normal ? importedData.LoggingFile : importedData.FastLoggingFile))
            {
                // This suffix is stripped from element names before the knownParameters lookup;
                // under Fast an element named LAeq100ms would be looked up as LAeq and stored as
                // FastLAeq.
                var timeDesc = loggingRate == LoggingRate.SuperFast ? "_10ms_" : loggingRate == LoggingRate.Fast ? "100ms" : "!!!";
                // Normal writes the .logging file, FastCPB the .fastloggingcpb file, and both Fast
                // and SuperFast the .fastloggingbb file.
                var path = Path.Combine(measFilesFolder, $"{importedMeasurementData.MeasurementName}.{(loggingRate == LoggingRate.Normal ? "logging" : (loggingRate == LoggingRate.FastCPB ? "fastloggingcpb" : "fastloggingbb"))}.peltavel");

                using (var storage = new Storage(path, StreamMode.SequentialWrite))
                {
                    // WriteData writes the table every 100 rows; the remainder is written once the
                    // read loop ends.
                    const int bufferSize = 100;
                    // The table layout is built when the first Sample ends, from the keys of that
                    // sample. WriteData looks sequences up with First, so later samples must not
                    // carry keys the first one lacked.
                    bool firstRecord = true;
                    var clockSource = storage.AddClockSource();
                    var dataTable = clockSource.AddTable();

                    int index = 0;
                    int indexLoggingPeriod = 0;
                    bool overload = false;

                    // When logging exists, the Persistent_Overload value from the totals is
                    // replaced; after the loop Overload holds the last OverloadInstant read.
                    importedMeasurementData.Overload = false;
                    var lastStartTime = DateTime.MinValue;
                    // The period the previous sample lasted, compared with each sample's
                    // ElapsedTime to place LoggingPeriodTime deviations.
                    var loggingPeriod = loggingRate == LoggingRate.Normal ? importedMeasurementData.LoggingPeriod : importedMeasurementData.FastLoggingPeriod;
                    short firstValue = 0;
                    short[] firstValueCPB = null;
                    int[] noOfLANCPBCounters = null;
                    // The current sample's duration; Normal starts at zero and takes each
                    // ElapsedTime element, fast rates start at the fast period.
                    var loggingTime = loggingRate == LoggingRate.Normal ? TimeSpan.Zero : importedMeasurementData.FastLoggingPeriod;

                    // name is the element whose text is being read; sampleName is the element that
                    // owns the current FirstValue or Data child, so <LZeq><Data> yields key
                    // CPBLZeq.
                    string sampleName = string.Empty;
                    string name = string.Empty;

                    var broadBandParametersLogged = new Dictionary<string, object>();
                    var spectrumParametersLogged = new Dictionary<string, short[]>();

                    int[] sample = null;
                    int[] sampleAdr = null;
                    int minimumValue = 0;
                    int[] minimumValueCPB = null;
                    int maximumValue = 0;
                    int[] maximumValueCPB = null;
                    int numberOfValues = 0;
                    int numberOfValuesCPB = 0;

                    // The reader runs over the whole file; sections that do not belong to this
                    // record or rate are skipped element by element.
                    using (var reader = XmlReader.Create(loggingRate == LoggingRate.Normal ? importedData.LoggingFile : importedData.FastLoggingFile))
                    {
                        name = string.Empty;
                        sampleName = name;

                        int dataRecord = -1;

                        while (reader.Read())
                        {
                            if (_canceled)
                                break;

                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    // Only the Profile whose position equals
                                    // currentLoggingDataRecord is read; the others are skipped
                                    // whole. TotalElapsedTime is reset so it becomes the sum of
                                    // this profile's samples.
                                    if (reader.Name == "Profile")
                                    {
                                        dataRecord++;
                                        if (dataRecord != currentLoggingDataRecord)
                                        {
                                            reader.Skip();
                                            break;
                                        }
                                        importedMeasurementData.TotalElapsedTime = TimeSpan.Zero;
                                    }
                                    // The presence of Fast10msLogged is recorded for every rate,
                                    // but its content is read only on the SuperFast pass.
                                    if (loggingRate != LoggingRate.SuperFast && reader.Name == "Fast10msLogged")
                                    {
                                        hq10msLogging = true;
                                        reader.Skip();
                                        break;
                                    }
                                    // FastLogged sections feed only the Fast and FastCPB passes.
                                    if (loggingRate is not (LoggingRate.Fast or LoggingRate.FastCPB) && reader.Name == "FastLogged")
                                    {
                                        reader.Skip();
                                        break;
                                    }
                                    // Profile sections belong to the Normal pass; the fast passes
                                    // skip them.
                                    if (loggingRate != LoggingRate.Normal && reader.Name == "Profile")
                                    {
                                        reader.Skip();
                                        break;
                                    }

                                    // Elements whose names contain LAN but are neither LAN nor
                                    // LANCPB are skipped with all their children.
                                    if (reader.Name.Contains("LAN") && reader.Name != "LAN" && reader.Name != "LANCPB")
                                    {
                                        reader.Skip();
                                        break;
                                    }
                                    // && binds tighter than ||, so FirstValue always moves the
                                    // owner name, while Data moves it only outside a LAN block;
                                    // inside <LAN> the owner stays LAN until its end element
                                    // clears it.
                                    if (reader.Name == "FirstValue" || reader.Name == "Data" && !sampleName.Contains("LAN"))
                                        sampleName = name;
                                    name = reader.Name;

                                    // An empty known parameter produces no Text node, so -32768 is
                                    // stored here to keep the sample's key set complete; fast
                                    // rates prefix the key with Fast.
                                    if (reader.IsEmptyElement && knownParameters.Contains(name.Replace("LC", "LA").Replace("LB", "LA").Replace("LZ", "LA").Replace(timeDesc, "")))
                                        broadBandParametersLogged.Add(((loggingRate == LoggingRate.Normal) ? "" : "Fast") + name, (short)(-32768));
                                    break;
                                case XmlNodeType.Text:
                                    switch (name)
                                    {
                                        case "Start_Time":
                                            // Commas become dots so the invariant culture reads a
                                            // decimal-comma fraction; 12:00:00,5 gives half a
                                            // second past noon.
                                            importedMeasurementData.StartTime = DateTime.Parse(reader.Value.Replace(",", "."), DateTimeFormatInfo.InvariantInfo);
                                            break;
                                        case "ElapsedTime":
                                            // Each sample's actual duration, used for the period
                                            // deviations, the stop time and the elapsed total.
                                            loggingTime = TimeSpan.Parse(reader.Value);
                                            break;
                                        case "OverloadInstant":
                                            // Only the text 1 counts as an overload for the
                                            // sample.
                                            importedMeasurementData.Overload = reader.Value == "1";
                                            break;
                                        case "Data":
                                            // Counters go into 650 bins that start at RangeStart
                                            // from the totals and step by 20 in the same
                                            // hundredths scale, filling from the first bin at or
                                            // above this sample's FirstValue; slots 650 to 652
                                            // take NumberOfValues, MinimumValue and MaximumValue.
                                            // With RangeStart 2000 and FirstValue 2040, bins 0 and
                                            // 1 stay zero and bin 2 takes the first counter.
                                            if (sampleName == "LAN")
                                            {
                                                var splittedData = reader.Value.Replace(" ", "").Split(';');
                                                // When the sample reports no values the counter text
                                                // is ignored and every bin stays zero; FirstValue,
                                                // NumberOfValues and the minimum and maximum must
                                                // come before Data to be used.
                                                var cpbSample = numberOfValues > 0 ? splittedData.Select(d => string.IsNullOrEmpty(d) ? 0 : int.Parse(d)).ToArray() : new int[] { };
                                                sample = new int[653];
                                                var rangeStart = importedMeasurementData.RangeStart;
                                                for (int i = 0, j = 0; i < 650; i++, rangeStart += 20)
                                                {
                                                    if (rangeStart >= firstValue && cpbSample.Length > j) sample[i] = cpbSample[j++];
                                                    else sample[i] = 0;
                                                }
                                                sample[650] = numberOfValues;
                                                sample[651] = minimumValue;
                                                sample[652] = maximumValue;
                                            }
                                            else if (sampleName == "LANCPB")
                                            {
                                                var splittedData = reader.Value.Replace(" ", "").Split(';');
                                                var cpbSample = numberOfValuesCPB > 0 ? splittedData.Select(d => string.IsNullOrEmpty(d) ? 0 : int.Parse(d)).ToArray() : new int[] { };
                                                // Each band takes 153 ints: 150 bins stepping 100
                                                // from RangeStartCPB, then count, minimum and
                                                // maximum. The band count comes from FirstValueCPB
                                                // of the totals.
                                                sampleAdr = new int[153 * importedMeasurementData.FirstValueCPB.Length];
                                                int cpbIndex = 0, cpbCounter = 0;
                                                for (int bandIndex = 0; bandIndex < importedMeasurementData.FirstValueCPB.Length; bandIndex++)
                                                {
                                                    // Counters are read consecutively across bands, and
                                                    // the running total of NumberOfData caps each band;
                                                    // counts 3 and 2 give band 0 entries 0 to 2 and band
                                                    // 1 entries 3 to 4.
                                                    cpbCounter += noOfLANCPBCounters[bandIndex];
                                                    short rangeStartCPB = importedMeasurementData.RangeStartCPB;
                                                    var sampleAdrOfset = bandIndex * 153;
                                                    for (int i = 0; i < 150; i++)
                                                    {
                                                        // A bin is filled only when its start reaches this
                                                        // sample's first value for the band, counters remain
                                                        // for the band and the sample has values.
                                                        if (rangeStartCPB >= firstValueCPB[bandIndex] && cpbCounter > cpbIndex && numberOfValuesCPB > 0) sampleAdr[i + sampleAdrOfset] = cpbSample[cpbIndex++];
                                                        else sampleAdr[i + sampleAdrOfset] = 0;
                                                        rangeStartCPB += 100;
                                                    }
                                                    sampleAdr[150 + sampleAdrOfset] = numberOfValuesCPB;
                                                    sampleAdr[151 + sampleAdrOfset] = minimumValueCPB[bandIndex];
                                                    sampleAdr[152 + sampleAdrOfset] = maximumValueCPB[bandIndex];
                                                }
                                            }
                                            else if (loggingRate != LoggingRate.Fast)
                                            {
                                                // Dots and commas are both turned into the current
                                                // culture's separator so float.Parse under that
                                                // culture reads either form. Values are stored in
                                                // hundredths, empty entries become -32768, and the
                                                // Fast pass skips spectra.
                                                var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                                var splittedData = reader.Value.Replace(" ", "").Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';');
                                                var spectrumSample = splittedData.Select(d => string.IsNullOrEmpty(d) ? (short)(-32768) : (short)(float.Parse(d) * 100)).ToArray();
                                                spectrumParametersLogged.Add(((loggingRate == LoggingRate.Normal) ? "" : "Fast") + "CPB" + sampleName, spectrumSample);
                                            }
                                            break;
                                        case "MinimumValue":
                                            // LANCPB is tested first because the text LANCPB also
                                            // contains LAN; CPB values are per-band lists
                                            // separated by ';'.
                                            if (sampleName.Contains("LANCPB"))
                                            {
                                                var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                                minimumValueCPB = reader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                            }
                                            else if (sampleName.Contains("LAN"))
                                                minimumValue = int.Parse(reader.Value);
                                            break;
                                        case "MaximumValue":
                                            if (sampleName.Contains("LANCPB"))
                                            {
                                                var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                                maximumValueCPB = reader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                            }
                                            else if (sampleName.Contains("LAN"))
                                                maximumValue = int.Parse(reader.Value);
                                            break;
                                        case "NumberOfValues":
                                            if (sampleName.Contains("LANCPB"))
                                                numberOfValuesCPB = int.Parse(reader.Value);
                                            else if (sampleName.Contains("LAN"))
                                                numberOfValues = int.Parse(reader.Value);
                                            break;
                                        // CPB first values are per-band lists in hundredths; the
                                        // broadband value is read with ReadContentAsFloat, which
                                        // uses the XML number format and consumes the text node.
                                        case "FirstValue":
                                            if (sampleName.Contains("LANCPB"))
                                            {
                                                var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                                firstValueCPB = reader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => string.IsNullOrEmpty(d) ? (short)(-32768) : (short)(float.Parse(d) * 100)).ToArray();
                                                // Reallocated again when the Data element is read,
                                                // so only its size matters here.
                                                sampleAdr = new int[153 * importedMeasurementData.FirstValueCPB.Length];
                                            }
                                            else if (sampleName.Contains("LAN"))
                                            {
                                                firstValue = (short)(reader.ReadContentAsFloat() * 100);
                                                sample = new int[653];
                                            }
                                            break;
                                        // Per-band counter counts, which the LANCPB Data branch
                                        // adds up to cap each band.
                                        case "NumberOfData":
                                            if (sampleName.Contains("LANCPB"))
                                            {
                                                var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                                noOfLANCPBCounters = reader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                            }
                                            break;
                                        default:
                                            // Broadband values are skipped on the FastCPB pass.
                                            // Known parameters are stored in hundredths as short
                                            // under their name with the time suffix removed;
                                            // weather parameters are stored as double under the
                                            // converted name, with double.MinValue for empty text.
                                            // A repeated key in one sample makes Add throw.
                                            if (loggingRate != LoggingRate.FastCPB)
                                            {
                                                if (knownParameters.Contains(name.Replace("LC", "LA").Replace("LB", "LA").Replace("LZ", "LA").Replace(timeDesc, "")))
                                                    broadBandParametersLogged.Add(((loggingRate == LoggingRate.Normal) ? "" : "Fast") + name.Replace(timeDesc, ""), string.IsNullOrEmpty(reader.Value) ? (short)(-32768) : (short)(reader.ReadContentAsFloat() * 100));
                                                else if (GeneralHelper.Is2250WeatherParameter(name))
                                                    broadBandParametersLogged.Add(GeneralHelper.ConvertTo2255(name), string.IsNullOrEmpty(reader.Value) ? double.MinValue : reader.ReadContentAsDouble());
                                            }
                                            break;
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    // The end of a Sample turns the values gathered since the
                                    // previous Sample into one table row.
                                    if (reader.Name == "Sample")
                                    {
                                        if (firstRecord)
                                        {
                                            // Metadata and the measurement chain are written only
                                            // once, before the first Save.
                                            storage.Domaindata.Set(new MetadataItem<string>("MeasurementCounter", "1"));
                                            storage.MeasurementChain = XElement.Parse(importedMeasurementData.MeasurementChain);
                                            var fileVersionMetadata = new MetadataItem<int>("FileVersion", GenerateDownSampledRecordings.FileVersion);
                                            storage.Domaindata.Set(fileVersionMetadata);

                                            storage.ApplicationName = Mvx.IoCProvider.Resolve<IAppDetails>().AppName;

                                            // The table starts at the first sample's start time,
                                            // which is also what this method returns as the start.
                                            dataTable.StartTime = new StartTime(new DateTimeOffset(importedMeasurementData.StartTime.Ticks, importedMeasurementData.Offset), 0);
                                            startTime = importedMeasurementData.StartTime;
                                            // Linear StartTime: row n is expected to start n
                                            // periods after the table start; only gaps or shifts
                                            // get deviations.
                                            var startTimeSequence = dataTable.AddSequence<BKTimeSpan>(FunctionType.Time, "StartTime",
                                                IndexMappingType.Linear, true);
                                            startTimeSequence.IndexMapping.LinearDelta = new BKTimeSpan(loggingRate == LoggingRate.Normal ? importedMeasurementData.LoggingPeriod : importedMeasurementData.FastLoggingPeriod);

                                            var loggingPeriodSequence = dataTable.AddSequence<BKTimeSpan>(FunctionType.Time, "LoggingPeriodTime", IndexMappingType.Constant);
                                            loggingPeriodSequence.IndexMapping.InitialValue = new BKTimeSpan(loggingRate == LoggingRate.Normal ? importedMeasurementData.LoggingPeriod : importedMeasurementData.FastLoggingPeriod);


                                            dataTable.AddSequence<DataQuality>(FunctionType.DataQuality, "LatchedOverload", IndexMappingType.Constant);
                                            // The layout comes from the first sample's
                                            // dictionaries. No percentile columns are added, and
                                            // the returned statistics are not kept, so WriteData
                                            // receives null for both.
                                            CreateSequences(dataTable, broadBandParametersLogged, spectrumParametersLogged, importedMeasurementData.Spectrum, importedMeasurementData.LocalNames);
                                            CreateLANSequence(dataTable, sample, importedMeasurementData, false);
                                            CreateLANCPBSequence(dataTable, sampleAdr, importedMeasurementData, false);

                                            // None is stored when the first sample carried no LAN
                                            // block; for the CPB base every X is replaced by the
                                            // spectrum weighting read from the totals.
                                            storage.Domaindata.Set(new MetadataItem<string>("StatisticsBasedOn", sample == null ? "None" : importedMeasurementData.StatBase));
                                            storage.Domaindata.Set(new MetadataItem<string>("StatisticsCPBBasedOn", sampleAdr == null ? "None" : importedMeasurementData.StatBaseCPB.Replace("X", importedMeasurementData.StatWeightingCPB)));

                                            // Save must follow the last AddSequence and precede
                                            // CreateDataBuffers; buffers hold 100 rows.
                                            storage.Save();
                                            dataTable.CreateDataBuffers(bufferSize, true, 10485760);
                                            firstRecord = false;

                                            //filter the defined parameters for importing
                                            importedMeasurementData.BroadBandParameters = importedMeasurementData.BroadBandParameters.Where(s => broadBandParametersLogged.ContainsKey(s.Key)).ToDictionary(arg => arg.Key, arg => arg.Value);

                                            //filter the defined parameters for importing
                                            importedMeasurementData.SpectrumParameters = importedMeasurementData.SpectrumParameters.Where(s => spectrumParametersLogged.ContainsKey(s.Key)).ToDictionary(arg => arg.Key, arg => arg.Value);

                                            // LAN totals are dropped when the profile carries no
                                            // LAN block, so the total and the logging file agree.
                                            if (sample == null)
                                                importedMeasurementData.LANData = null;

                                            if (sampleAdr == null)
                                                importedMeasurementData.LANCPBData = null;
                                        }

                                        // Deviations mark only changes; overload flags 0, 0, 1, 1,
                                        // 0 give Clipped at index 2 and Valid at index 4.
                                        if (importedMeasurementData.Overload != overload)
                                        {
                                            var overloadSequence = dataTable.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<DataQuality>>().First();
                                            overloadSequence.Deviations.Add(new PRIROLOR.Platform.Data.Peltavel.Deviation<DataQuality>(indexLoggingPeriod, new DataQuality(importedMeasurementData.Overload ? DataValidity.Clipped : DataValidity.Valid)));
                                        }
                                        overload = importedMeasurementData.Overload;

                                        // Compared with the previous sample's duration, so one
                                        // short sample adds two deviations: one at its index and
                                        // one at the next sample, returning to the regular period.
                                        if (loggingTime != loggingPeriod)
                                        {
                                            var loggingPeriodSequence = dataTable.Sequences.OfType<Sequence<BKTimeSpan>>()
                                                .First(s => s.Name == "LoggingPeriodTime");
                                            loggingPeriodSequence.Deviations.Add(new Deviation<BKTimeSpan>(
                                                indexLoggingPeriod, new BKTimeSpan(loggingTime)));
                                        }

                                        // Gives a deviation when a sample does not start where the
                                        // previous one ended. Its value is the offset from the
                                        // table start: with a start at 10:00:00, a previous sample
                                        // at 10:00:05 lasting 1 s and this one at 10:00:09, it
                                        // stores 9 s.
                                        if (lastStartTime != DateTime.MinValue && (importedMeasurementData.StartTime != lastStartTime + (loggingRate == LoggingRate.Normal ? importedMeasurementData.LoggingPeriod : importedMeasurementData.FastLoggingPeriod) || importedMeasurementData.StartTime != lastStartTime + loggingPeriod))
                                        {
                                            var startTimeSequence = dataTable.Sequences.OfType<Sequence<BKTimeSpan>>()
                                                .First(s => s.Name == "StartTime");
                                            startTimeSequence.Deviations.Add(new Deviation<BKTimeSpan>(
                                                indexLoggingPeriod, new BKTimeSpan(importedMeasurementData.StartTime - startTime)));
                                        }

                                        // The sample's duration becomes the reference for the next
                                        // comparison, and the returned stop time is the end of the
                                        // latest sample.
                                        loggingPeriod = loggingTime;
                                        lastStartTime = importedMeasurementData.StartTime;
                                        stopTime = lastStartTime + loggingPeriod;

                                        importedMeasurementData.TotalElapsedTime += loggingTime;

                                        // Writes the row at the current buffer position; WriteData
                                        // flushes and resets index after the 100th row.
                                        WriteData(broadBandParametersLogged, spectrumParametersLogged, sample, sampleAdr, dataTable, ref index, bufferSize, null, null, importedMeasurementData.LocalNames);
                                        broadBandParametersLogged.Clear();
                                        spectrumParametersLogged.Clear();
                                        indexLoggingPeriod++;
                                    }
                                    else if (reader.Name == "LAN" || reader.Name == "LANCPB")
                                        sampleName = string.Empty;
                                    break;
                                // A weather element holding only whitespace is stored as NaN
                                // unless a value was already stored for it in this sample.
                                case XmlNodeType.Whitespace:
                                    if (GeneralHelper.Is2250WeatherParameter(name) && !broadBandParametersLogged.ContainsKey(GeneralHelper.ConvertTo2255(name)))
                                        broadBandParametersLogged.Add(GeneralHelper.ConvertTo2255(name), double.NaN);
                                    break;
                            }
                        }

                        // Writes the rows buffered since the last flush.
                        dataTable.Write(0, index, -1);
                    }
                }
            }

            // Import uses the first two values as the measurement's time range; the fast passes
            // return the flag read by the FastCPB call.
            return (stopTime, startTime, hq10msLogging);
        }

        /// <summary>
        /// Reads the whole export on every call and takes only the DataRecord at currentDataRecord,
        /// with earlier records skipped; elements outside DataRecord elements are read for every
        /// record. It fills importedMeasurementData, sets the file paths in importedData, counts
        /// all records, fills the chain template and returns whether a later record exists.
        /// </summary>
        private bool ImportTotals(string path, int currentDataRecord, ref int currentLoggingDataRecord, ImportedData importedData, ImportedMeasurementData importedMeasurementData)
        {
            using (var eXmlReader = XmlReader.Create(path))
            {
                string serialHead = string.Empty;
                string type = string.Empty;
                string application = string.Empty;
                string inputChanel = string.Empty;
                string input = string.Empty;
                string isf = string.Empty;
                string ws = string.Empty;
                var transducerSerialNumbers = new List<string>();
                var transducerFamilies = new List<string>();
                var calibrationSensitivities = new List<string>();
                var calibrationSensitivityUnits = new List<string>();

                int dataRecord = -1;
                bool canImportMore = false;
                string parent = string.Empty;
                string name = string.Empty;
                while (eXmlReader.Read())
                {
                    if (_canceled)
                        break;

                    switch (eXmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Seeing any DataRecord after the requested one means the caller
                            // should continue; records before it are skipped whole.
                            if (eXmlReader.Name == "DataRecord")
                            {
                                dataRecord++;
                                if (dataRecord != currentDataRecord)
                                {
                                    canImportMore = dataRecord > currentDataRecord;

                                    eXmlReader.Skip();
                                    break;
                                }
                            }

                            // As in the logging reader, elements containing LAN other than LAN and
                            // LANCPB are skipped with their children.
                            if (eXmlReader.Name.Contains("LAN") && eXmlReader.Name != "LAN" && eXmlReader.Name != "LANCPB")
                            {
                                eXmlReader.Skip();
                                break;
                            }
                            // parent is the element opened just before Base or ClassWidth; in
                            // <LAN><ClassWidth> it becomes LAN, and the statistics cases below
                            // branch on it. Start_TimeUTC sets parent so its DateTime child is
                            // read as the UTC start.
                            if (eXmlReader.Name is "Base" or "ClassWidth") parent = name;
                            if (eXmlReader.Name == "Start_TimeUTC") parent = eXmlReader.Name;
                            name = eXmlReader.Name;
                            break;
                        case XmlNodeType.Text:
                            // A child named X.LocalName stores the display name of X under
                            // GeneralHelper.ConvertTo2255(X); the sequence builders use it as the
                            // description.
                            if (name.EndsWith(".LocalName") && !importedMeasurementData.LocalNames.ContainsKey(name.Replace(".LocalName", "")))
                                importedMeasurementData.LocalNames.Add(GeneralHelper.ConvertTo2255(name.Replace(".LocalName", "")), eXmlReader.Value);
                            switch (name)
                            {
                                // The task title shows the project and measurement number. This
                                // case marks the record as non-logging, and LoggingPeriodTimespan
                                // marks it as logging, so whichever of the two comes later in the
                                // record decides.
                                case "ProjectName":
                                    importedMeasurementData.ProjectName = eXmlReader.Value;

                                    _mainThreadAsyncDispatcher.ExecuteOnMainThreadAsync(() => Name = string.Format(_textProvider.GetText("", "", "Importing2250Project"), importedMeasurementData.ProjectName, $"{_textProvider.GetText("", "", "MeasurementAbbreviation")}{importedMeasurementData.Number}"));
                                    importedMeasurementData.IsCurrentProjectLogging = false;
                                    break;
                                // The text of these elements is a file path read later by the
                                // logging and marker readers. importedData is shared across
                                // records, so a record without an element keeps the previous path;
                                // IsCurrentProjectLogging is what guards its use.
                                case "Profile":
                                    importedData.LoggingFile = eXmlReader.Value;
                                    break;
                                case "MarkersAndAnnotations":
                                    importedData.MarkerFile = eXmlReader.Value;
                                    break;
                                case "FastLogged":
                                    importedData.FastLoggingFile = eXmlReader.Value;
                                    break;
                                case "Report":
                                    importedData.ReportFile = eXmlReader.Value;
                                    break;
                                case "DateTime":
                                    if (parent == "Start_TimeUTC")
                                    {
                                        // Read only when the enclosing element was Start_TimeUTC;
                                        // parent is then cleared so no later DateTime is taken as
                                        // the UTC start.
                                        importedMeasurementData.StartTimeUTC = DateTime.Parse(eXmlReader.Value.Replace(",", "."), DateTimeFormatInfo.InvariantInfo);
                                        parent = string.Empty;
                                    }
                                    break;
                                // The start time also becomes TotalStartTime. The offset is local
                                // minus UTC only when the UTC start was read earlier: 11:00 local
                                // with 10:00 UTC gives one hour; otherwise the two-hour default
                                // stays.
                                case "Start_Time":
                                    importedMeasurementData.TotalStartTime = importedMeasurementData.StartTime = DateTime.Parse(eXmlReader.Value.Replace(",", "."), DateTimeFormatInfo.InvariantInfo);
                                    if (importedMeasurementData.StartTimeUTC != DateTime.MinValue)
                                        importedMeasurementData.Offset = importedMeasurementData.StartTime - importedMeasurementData.StartTimeUTC;
                                    break;
                                case "Stop_Time":
                                    importedMeasurementData.StopTime = DateTime.Parse(eXmlReader.Value.Replace(",", "."), DateTimeFormatInfo.InvariantInfo);
                                    break;
                                case "Elapsed_Time":
                                    importedMeasurementData.TotalElapsedTime = TimeSpan.Parse(eXmlReader.Value);
                                    break;
                                case "Serial_Number":
                                    serialHead = eXmlReader.Value;
                                    break;
                                case "Instrument_Type":
                                    // The first four characters are dropped, so a value of
                                    // ABCD1234 gives 1234; the value must be at least four
                                    // characters long.
                                    type = eXmlReader.Value[4..];
                                    break;
                                case "Application":
                                    application = eXmlReader.Value;
                                    break;
                                case "Input_Channel":
                                    inputChanel = eXmlReader.Value;
                                    break;
                                case "Input":
                                    input = eXmlReader.Value;
                                    break;
                                case "Sound_Field_Correction":
                                    isf = eXmlReader.Value;
                                    break;
                                case "Windscreen_Correction":
                                    ws = eXmlReader.Value;
                                    break;
                                case "Transducer_Serial_No":
                                    // Transducer data is gathered per channel in document order;
                                    // the index chosen after the loop selects one entry from each
                                    // list.
                                    transducerSerialNumbers.Add(eXmlReader.Value);
                                    break;
                                case "Transducer_Family":
                                    transducerFamilies.Add(eXmlReader.Value);
                                    break;
                                case "Calibration_Sensitivity":
                                case "Calibration_Sensitivity_Ch_1":
                                case "Calibration_Sensitivity_Ch_2":
                                    calibrationSensitivities.Add(eXmlReader.Value);
                                    break;
                                // A unit is taken only right after a new sensitivity, so each unit
                                // pairs with the sensitivity of the same index; a Unit element
                                // seen while the counts are equal is ignored.
                                case "Unit":
                                    if (calibrationSensitivityUnits.Count == calibrationSensitivities.Count - 1)
                                        calibrationSensitivityUnits.Add(eXmlReader.Value);
                                    break;
                                case "Base":
                                    // Base, Bandwidth, FirstIndex and the non-LAN NumberOfData
                                    // describe the primary spectrum axis used by every spectrum
                                    // and CPB statistics sequence.
                                    importedMeasurementData.Spectrum.Base = int.Parse(eXmlReader.Value);
                                    break;
                                case "Bandwidth":
                                    // Any text containing 3 counts as third-octave (3), anything
                                    // else as octave (1); 1/3-octave gives 3 and 1/1-octave gives
                                    // 1.
                                    importedMeasurementData.Spectrum.Bandwidth = eXmlReader.Value.Contains("3") ? 3 : 1;
                                    break;
                                case "FirstIndex":
                                    importedMeasurementData.Spectrum.FirstIndex = int.Parse(eXmlReader.Value);
                                    break;
                                case "MinimumValue":
                                    // LANCPB is tested before LAN because LANCPB also contains
                                    // LAN; the CPB values are per-band lists separated by ';'.
                                    if (parent.Contains("LANCPB"))
                                    {
                                        var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                        var MinimumValueCPB = eXmlReader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                        importedMeasurementData.MinimumValueCPB = MinimumValueCPB;
                                    }
                                    else if (parent.Contains("LAN"))
                                        importedMeasurementData.MinimumValue = int.Parse(eXmlReader.Value);
                                    break;
                                case "MaximumValue":
                                    if (parent.Contains("LANCPB"))
                                    {
                                        var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                        var MaximumValueCPB = eXmlReader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                        importedMeasurementData.MaximumValueCPB = MaximumValueCPB;
                                    }
                                    else if (parent.Contains("LAN"))
                                        importedMeasurementData.MaximumValue = int.Parse(eXmlReader.Value);
                                    break;

                                case "NumberOfValues":
                                    if (parent.Contains("LANCPB"))
                                        importedMeasurementData.NumberOfValuesCPB = int.Parse(eXmlReader.Value);
                                    else if (parent.Contains("LAN")) importedMeasurementData.NumberOfValues = int.Parse(eXmlReader.Value);
                                    break;
                                case "NumberOfData":
                                    // Per-band counter counts for the CPB statistics; any parent
                                    // without LAN in its name sets the spectrum band count
                                    // instead.
                                    if (parent.Contains("LANCPB"))
                                    {
                                        var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                        var NoOfLANCPBCounters = eXmlReader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => int.Parse(d)).ToArray();
                                        importedMeasurementData.NoOfLANCPBCounters = NoOfLANCPBCounters;
                                    }
                                    else if (!parent.Contains("LAN"))
                                        importedMeasurementData.Spectrum.NumberOfData = int.Parse(eXmlReader.Value);
                                    break;
                                case "Data":
                                    // Same binning as the logging reader: 650 bins from RangeStart
                                    // in steps of 20, filled from the first bin at or above
                                    // FirstValue, then count, minimum and maximum. Unlike there,
                                    // the counters are used even when NumberOfValues is 0.
                                    if (parent == "LAN")
                                    {
                                        var splittedData = eXmlReader.Value.Replace(" ", "").Split(';');
                                        var cpbSample = splittedData.Select(d => string.IsNullOrEmpty(d) ? 0 : int.Parse(d)).ToArray();

                                        importedMeasurementData.LANData = new int[653];
                                        var rangeStart = importedMeasurementData.RangeStart;
                                        for (int i = 0, j = 0; i < 650; i++, rangeStart += 20)
                                        {
                                            if (rangeStart >= importedMeasurementData.FirstValue && cpbSample.Length > j) importedMeasurementData.LANData[i] = cpbSample[j++];
                                            else importedMeasurementData.LANData[i] = 0;
                                        }
                                        importedMeasurementData.LANData[650] = importedMeasurementData.NumberOfValues;
                                        importedMeasurementData.LANData[651] = importedMeasurementData.MinimumValue;
                                        importedMeasurementData.LANData[652] = importedMeasurementData.MaximumValue;
                                    }
                                    else if (parent == "LANCPB")
                                    {
                                        var splittedData = eXmlReader.Value.Replace(" ", "").Split(';');
                                        var cpbSample = splittedData.Select(d => string.IsNullOrEmpty(d) ? 0 : int.Parse(d)).ToArray();
                                        // 153 ints per band as in the logging reader; FirstValue,
                                        // NumberOfData, minimum and maximum for LANCPB must appear
                                        // before its Data element.
                                        importedMeasurementData.LANCPBData = new int[153 * importedMeasurementData.FirstValueCPB.Length];
                                        int cpbIndex = 0, cpbCounter = 0;
                                        for (int bandIndex = 0; bandIndex < importedMeasurementData.FirstValueCPB.Length; bandIndex++)
                                        {
                                            cpbCounter += importedMeasurementData.NoOfLANCPBCounters[bandIndex];
                                            var rangeStartCPB = importedMeasurementData.RangeStartCPB;
                                            var sampleAdrOfset = bandIndex * 153;
                                            for (int i = 0; i < 150; i++)
                                            {
                                                if (rangeStartCPB >= importedMeasurementData.FirstValueCPB[bandIndex] && cpbCounter > cpbIndex) importedMeasurementData.LANCPBData[i + sampleAdrOfset] = cpbSample[cpbIndex++];
                                                else importedMeasurementData.LANCPBData[i + sampleAdrOfset] = 0;
                                                rangeStartCPB += 100;
                                            }
                                            importedMeasurementData.LANCPBData[150 + sampleAdrOfset] = importedMeasurementData.NumberOfValuesCPB;
                                            importedMeasurementData.LANCPBData[151 + sampleAdrOfset] = importedMeasurementData.MinimumValueCPB[bandIndex];
                                            importedMeasurementData.LANCPBData[152 + sampleAdrOfset] = importedMeasurementData.MaximumValueCPB[bandIndex];
                                        }
                                    }
                                    else
                                    {
                                        // Any other Data element is a spectrum of the parent
                                        // parameter, stored in hundredths under CPB plus the
                                        // parent name; "45.5;;47.25" gives 4550, -32768 and 4725.
                                        // A second Data for the same parent makes Add throw.
                                        var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                        var splittedData = eXmlReader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';');
                                        var sample = splittedData.Select(d => string.IsNullOrEmpty(d) ? (short)(-32768) : (short)(float.Parse(d) * 100)).ToArray();
                                        importedMeasurementData.SpectrumParameters.Add("CPB" + parent, sample);
                                    }
                                    break;
                                case "FirstValue":
                                    // Under LAN a single first value in hundredths; under any
                                    // other parent a per-band list taken as the CPB first values,
                                    // which also sizes LANCPBData.
                                    if (parent == "LAN")
                                    {
                                        importedMeasurementData.FirstValue = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                        importedMeasurementData.LANData = new int[653];
                                    }
                                    else
                                    {
                                        var decimalSeparator = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                                        var firstValueInCent = eXmlReader.Value.Replace(".", decimalSeparator).Replace(",", decimalSeparator).Split(';').Select(d => string.IsNullOrEmpty(d) ? (short)(-32768) : (short)(float.Parse(d) * 100)).ToArray();
                                        importedMeasurementData.FirstValueCPB = firstValueInCent;
                                        importedMeasurementData.LANCPBData = new int[153 * importedMeasurementData.FirstValueCPB.Length];
                                    }
                                    break;
                                case "Note":
                                    importedMeasurementData.Notes = eXmlReader.Value;
                                    break;
                                case "Image":
                                    importedMeasurementData.Images = eXmlReader.Value;
                                    break;
                                case "Comment":
                                    importedMeasurementData.Comments = eXmlReader.Value;
                                    break;
                                case "Soundrec":
                                    importedMeasurementData.Sounds = eXmlReader.Value;
                                    break;
                                case "Persistent_Overload":
                                    importedMeasurementData.Overload = eXmlReader.Value.ToUpperInvariant() == "TRUE";
                                    break;
                                // Marks the record as having logging and advances the logging
                                // index, so this record reads the next Profile and
                                // MarkersAndAnnotations entries.
                                case "LoggingPeriodTimespan":
                                    importedMeasurementData.LoggingPeriod = TimeSpan.Parse(eXmlReader.Value);
                                    importedMeasurementData.IsCurrentProjectLogging = true;
                                    currentLoggingDataRecord++;
                                    break;

                                case "RangeStart":
                                    // A RangeStart under LAN sets the broadband statistics start;
                                    // under any other parent it sets the CPB start. Both are
                                    // stored in hundredths.
                                    if (parent == "LAN") importedMeasurementData.RangeStart = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    else importedMeasurementData.RangeStartCPB = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;

                                case "Full_Scale_Level":
                                    // Used after the loop to derive the sensitivity of the
                                    // measurement.
                                    importedMeasurementData.FullScaleLevel = eXmlReader.ReadContentAsFloat();
                                    break;

                                case "Broadband_Statistics_based_on":
                                    // Kept as read; CreateLANSequence later removes eq from it and
                                    // uses the result as the percentile label prefix.
                                    importedMeasurementData.StatBase = eXmlReader.Value;
                                    break;

                                case "Spectral_Statistics_based_on":
                                    importedMeasurementData.StatBaseCPB = eXmlReader.Value;

                                    break;
                                case "Spectrum":
                                    // Replaces the X in the CPB statistics base when the logging
                                    // file and the CPB labels are written.
                                    importedMeasurementData.StatWeightingCPB = eXmlReader.Value;
                                    break;
                                case "Percentile_1":
                                    // Percentiles fill the seven-slot Fractiles array in
                                    // hundredths; 90.0 becomes 9000.
                                    importedMeasurementData.Fractiles[0] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_2":
                                    importedMeasurementData.Fractiles[1] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_3":
                                    importedMeasurementData.Fractiles[2] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_4":
                                    importedMeasurementData.Fractiles[3] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_5":
                                    importedMeasurementData.Fractiles[4] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_6":
                                    importedMeasurementData.Fractiles[5] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Percentile_7":
                                    importedMeasurementData.Fractiles[6] = (short)(eXmlReader.ReadContentAsFloat() * 100);
                                    break;
                                case "Recorded_Signal":
                                    importedMeasurementData.SoundRecordedSignalWeight = eXmlReader.Value;
                                    break;
                                default:
                                    // Known broadband parameters are stored in hundredths as short
                                    // under their original name; weather parameters as double
                                    // under the converted name, with double.MinValue for empty
                                    // text.
                                    if (knownParameters.Contains(name.Replace("LC", "LA").Replace("LB", "LA").Replace("LZ", "LA")))
                                        importedMeasurementData.BroadBandParameters.Add(name, string.IsNullOrEmpty(eXmlReader.Value) ? (short)(-32768) : (short)(eXmlReader.ReadContentAsFloat() * 100));
                                    else if (GeneralHelper.Is2250WeatherParameter(name))
                                        importedMeasurementData.BroadBandParameters.Add(GeneralHelper.ConvertTo2255(name), string.IsNullOrEmpty(eXmlReader.Value) ? double.MinValue : eXmlReader.ReadContentAsDouble());
                                    break;
                            }
                            break;
                        case XmlNodeType.Whitespace:
                            // A weather element holding only whitespace gets NaN so the parameter
                            // still exists for sequence creation.
                            if (GeneralHelper.Is2250WeatherParameter(name) && !importedMeasurementData.BroadBandParameters.ContainsKey(GeneralHelper.ConvertTo2255(name)))
                                importedMeasurementData.BroadBandParameters.Add(GeneralHelper.ConvertTo2255(name), double.NaN);
                            break;
                    }
                }

                // Counts every DataRecord in the file, which Import uses to split the progress
                // bar; a cancellation stops the count early.
                importedData.NumberOfRecords = dataRecord + 1;
                // The start time formatted as year_month_day_hour_minute_second names this
                // record's files.
                importedMeasurementData.MeasurementName = importedMeasurementData.StartTime.ToString("yyyy_MM_dd_HH_mm_ss");

                // The second channel's transducer is used when the input channel text contains 2
                // and at least two transducer serial numbers were read; otherwise the first.
                var calibrationSensitivityIndex = inputChanel.Contains("2") && transducerSerialNumbers.Count > 1 ? 1 : 0;
                // Sensitivity is 10 to the power of −(FullScaleLevel − 117.9) / 20; a full-scale
                // level of 137.9 gives 0.1 and 117.9 gives 1.
                importedMeasurementData.Sensitivity = (float)Math.Pow(10, -(importedMeasurementData.FullScaleLevel - 117.9) / 20);

                // For a microphone the computed sensitivity, formatted with the current culture,
                // and the unit V/Pa replace the values read. Both lists must hold an entry at the
                // chosen index, or the indexing throws and Import reports the failure.
                if (transducerFamilies[calibrationSensitivityIndex] == "Microphone")
                {
                    calibrationSensitivityUnits[calibrationSensitivityIndex] = "V/Pa";
                    calibrationSensitivities[calibrationSensitivityIndex] = importedMeasurementData.Sensitivity.ToString();
                }

                // string.Replace replaces every occurrence, so the transducer family fills both
                // the channel name and TransducerType, and the input fills both the channel Id and
                // ChannelId; the serial becomes type, a hyphen and the serial number.
                importedMeasurementData.MeasurementChain = _measurementChain
                    .Replace("!TYPE!", type)
                    .Replace("!SERIAL!", type + "-" + serialHead)
                    .Replace("!APPLICATION!", application)
                    .Replace("!Input_Channel!", inputChanel)
                    .Replace("!Input!", input)
                    .Replace("!Sound_Field_Correction!", isf)
                    .Replace("!Windscreen_Correction!", ws)
                    .Replace("!Transducer_Serial_No!", transducerSerialNumbers[calibrationSensitivityIndex])
                    .Replace("!Transducer_Family!", transducerFamilies[calibrationSensitivityIndex])
                    .Replace("!Calibration_Sensitivity!", calibrationSensitivities[calibrationSensitivityIndex])
                    .Replace("!Calibration_Sensitivity_Unit!", calibrationSensitivityUnits[calibrationSensitivityIndex]);
                return canImportMore;
            }
        }

        /// <summary>
        /// Reads the MarkersAndAnnotations entry at the logging index and sorts each marker by its
        /// colour: Gray markers become profile annotations keyed by file path, Purple markers
        /// become wave files copied into the measurement folder, and the rest are returned as
        /// markers. Only markers starting within the logged range are kept.
        /// </summary>
        private (List<Marker>, Dictionary<string, DateTime>) ImportMarkers(int currentLoggingDataRecord, ImportedData importedData, ImportedMeasurementData importedMeasurementData, string measFilesFolder, DateTime lastStopTime, DateTime firstStartTime)
        {
            var markers = new List<Marker>();

            var profileAnnotations = new Dictionary<string, DateTime>();

            var waveFilesToMerge = new Dictionary<Marker, List<string>>();

            if (importedMeasurementData.IsCurrentProjectLogging && !string.IsNullOrEmpty(importedData.MarkerFile))
            {
                using (var reader = XmlReader.Create(importedData.MarkerFile))
                {
                    string name = string.Empty;
                    var marker = (Marker)null;
                    string filePath = string.Empty;

                    int markerDataRecord = -1;

                    while (reader.Read())
                    {
                        if (_canceled)
                            break;

                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // Entries are counted like Profile entries, so the n-th logging
                                // record reads the n-th MarkersAndAnnotations element.
                                if (reader.Name == "MarkersAndAnnotations")
                                {
                                    markerDataRecord++;
                                    if (markerDataRecord != currentLoggingDataRecord)
                                    {
                                        reader.Skip();
                                        break;
                                    }
                                }
                                name = reader.Name;

                                // A new marker starts a fresh file path, so a Value from an
                                // earlier marker is not carried over.
                                if (name == "Marker")
                                {
                                    marker = new Marker();
                                    filePath = string.Empty;
                                }

                                break;
                            case XmlNodeType.Text:
                                switch (name)
                                {
                                    case "Name":
                                        marker.Name = reader.Value;
                                        break;
                                    case "Start_Time":
                                        // The last two characters are taken as a separator and one
                                        // tenths digit: a value ending 10:15:30.7 parses 10:15:30
                                        // and adds 700 ms. A second fractional digit would not
                                        // parse.
                                        var markerStartTime = DateTime.Parse(reader.Value[..^2], DateTimeFormatInfo.InvariantInfo);
                                        markerStartTime = markerStartTime.AddMilliseconds(100 * short.Parse($"{reader.Value[^1]}"));
                                        // Both offset properties get the same value with the
                                        // record's offset attached.
                                        marker.StartDateTimeOffsetHighRes = marker.StartDateTimeOffset = new DateTimeOffset(markerStartTime.Ticks, importedMeasurementData.Offset); ;
                                        break;
                                    case "End_Time":
                                        var markerEndTime = DateTime.Parse(reader.Value[..^2], DateTimeFormatInfo.InvariantInfo);
                                        markerEndTime = markerEndTime.AddMilliseconds(100 * short.Parse($"{reader.Value[^1]}"));
                                        marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset = new DateTimeOffset(markerEndTime.Ticks, importedMeasurementData.Offset); ;
                                        break;
                                    case "ID":
                                        // The numeric ID chooses the colour, and the colour
                                        // decides below whether the marker is an annotation, a
                                        // sound or a plain marker.
                                        marker.MarkerBrush = MarkerColor(reader.ReadContentAsInt());
                                        break;
                                    case "MarkerFunction":
                                        // Unknown functions become Event markers.
                                        switch (reader.Value)
                                        {
                                            case "Exclude":
                                                marker.MarkerType = BKMarkerType.Exclude;
                                                break;
                                            case "Specific":
                                                marker.MarkerType = BKMarkerType.SpecificSet;
                                                break;
                                            case "Residual":
                                                marker.MarkerType = BKMarkerType.ResidualSound;
                                                break;
                                            case "Background":
                                                marker.MarkerType = BKMarkerType.BackgroundSound;
                                                break;
                                            default:
                                                marker.MarkerType = BKMarkerType.Event;
                                                break;
                                        }

                                        break;
                                    case "Value":
                                        filePath = reader.Value;
                                        break;
                                }
                                break;
                            case XmlNodeType.EndElement:
                                if (reader.Name == "Marker")
                                {
                                    // Only the start time is compared, so a marker that starts
                                    // inside the range and ends after it is still kept.
                                    if (marker.StartDateTimeOffset.DateTime >= firstStartTime && marker.StartDateTimeOffset.DateTime <= lastStopTime)
                                    {
                                        // Gray covers IDs 6, 7 and 8; an existing file becomes a
                                        // profile annotation once, keyed by its path.
                                        if (marker.MarkerBrush == Color.Gray)
                                        {
                                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath) && !profileAnnotations.ContainsKey(filePath))
                                                profileAnnotations.Add(filePath, marker.StartTime);
                                        }
                                        else if (marker.MarkerBrush == Color.Purple)
                                        {
                                            // Purple covers ID 5; each marker is its own
                                            // dictionary key, so two sound markers never collide
                                            // here.
                                            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath) && marker.MarkerBrush == Color.Purple)
                                            {
                                                waveFilesToMerge.Add(marker, new List<string> { filePath });
                                            }
                                        }
                                        else
                                        {
                                            markers.Add(marker);
                                        }
                                    }

                                    // Cleared after each marker so the next one starts fresh.
                                    marker = null;
                                }
                                break;
                        }
                    }
                }
            }

            // Runs even when no file was read, in which case the dictionary is empty and nothing
            // is copied.
            CopyWaveFiles(measFilesFolder, waveFilesToMerge);
            return (markers, profileAnnotations);
        }
        /// <summary>
        /// Each file is named after its marker's start time to the second; two sound markers
        /// starting in the same second make the second File.Copy throw.
        /// </summary>
        private void CopyWaveFiles(string measFilesFolder, Dictionary<Marker, List<string>> waveFilesToMerge)
        {
            foreach (var record in waveFilesToMerge)
            {
                foreach (var item in record.Value)
                {
                    File.Copy(item, Path.Combine(measFilesFolder, $"{record.Key.StartTime:yyyy_MM_dd_HH_mm_ss}.wav"));
                }
            }
        }
        /// <summary>
        /// Missing files and failed deletes are both ignored.
        /// </summary>
        private void CleanupFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Deletes a referenced file only when its full path lies inside the folder that holds the
        /// export file; the comparison ignores case.
        /// </summary>
        private void CleanupImportedFile(string filePath, string importPath)
        {
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(importPath))
                return;
            try
            {
                var fullPath = Path.GetFullPath(filePath);
                var folder = Path.GetDirectoryName(Path.GetFullPath(importPath));
                if (string.IsNullOrEmpty(folder))
                    return;
                // The trailing separator stops a folder named data from also matching files in a
                // sibling folder named data2.
                if (!Path.EndsInDirectorySeparator(folder))
                    folder += Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    return;
                CleanupFile(fullPath);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// IDs 6, 7 and 8 map to Gray and 5 to Purple, matching VoiceId, TextId, ImageId and
        /// SoundId in EMarkerIds, which ImportMarkers relies on. IDs with no case, such as 10, 17
        /// or negatives, stay LightGray.
        /// </summary>
        private Color MarkerColor(int id)
        {
            var color = Color.LightGray;
            if (id == 0)
                color = Color.Red;
            if (id == 1)
                color = Color.Green;
            if (id == 2)
                color = Color.Blue;
            if (id == 3)
                color = Color.Brown;
            if (id == 4)
                color = Color.LightSkyBlue;
            if (id == 5)
                color = Color.Purple;
            if (id == 7)
                color = Color.Gray;
            if (id == 6 || id == 8)
                color = Color.Gray;
            if (id == 9)
                color = Color.Transparent;
            if (id == 11)
                color = Color.RosyBrown;
            if (id == 12)
                color = Color.SaddleBrown;
            if (id == 13)
                color = Color.SandyBrown;
            if (id == 14)
                color = Color.BlueViolet;
            if (id == 15)
                color = Color.BurlyWood;
            if (id == 16)
                color = Color.Black;
            return color;
        }

        /// <summary>
        /// Writes one row at index into each sequence named by a key, adds the LAN rows and
        /// percentile values when statistics are given, then advances index. Each key must match a
        /// created sequence, because the lookups use First.
        /// </summary>
        private void WriteData(Dictionary<string, object> broadBandParameters, Dictionary<string, short[]> spectrumParameters, int[] LANData, int[] LANCPBData, Table table, ref int index, int bufferSize, Statistics statistics, StatisticsCPB statisticsCPB, Dictionary<string, string> localNames)
        {
            //write broad band data
            foreach (KeyValuePair<string, object> parameter in broadBandParameters)
            {
                // Counter keys are written through the LAN blocks below, and moving-Leq keys get
                // no sequence in CreateBroadbandSequence.
                if (parameter.Key == "StatisticCounters" || parameter.Key == "OctaveStatisticsCounters" || parameter.Key.Contains("eqMov"))
                    continue;

                var dataSequence = table.Sequences.First(s => s.Name == parameter.Key);

                // Generic sequences get the value as double. Double values elsewhere have NaN
                // written as -32768, CrestfactorVibration shorts are widened for its int sequence,
                // and everything else goes in as stored.
                if (dataSequence.FunctionType == FunctionType.Generic)
                    dataSequence.Data[index, 0] = Convert.ToDouble(parameter.Value);
                else if (parameter.Value is double)
                    dataSequence.Data[index, 0] = double.IsNaN((double)parameter.Value) ? (short)(-32768) : parameter.Value;
                else if (parameter.Key == "CrestfactorVibration" && parameter.Value is short)
                {
                    var d = (short)parameter.Value;
                    dataSequence.Data[index, 0] = (int)d;
                }
                else
                    dataSequence.Data[index, 0] = parameter.Value;
            }

            //write spectrum data
            foreach (KeyValuePair<string, short[]> parameter in spectrumParameters)
            {
                // Each band value goes into its own column of the row.
                var dataSequence = table.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<short>>().First(s => s.Name == parameter.Key);

                for (int i = 0; i < parameter.Value.Count(); i++)
                    dataSequence.Data[index, i] = parameter.Value[i];
            }

            //write LAN
            var lanSamplesSequence = table.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<int>>().FirstOrDefault(s => s.Name == "StatisticCounters");
            // Counters are written only when both the sequence and the data exist.
            if (lanSamplesSequence != null && LANData != null)
            {
                lanSamplesSequence.Data.SetRow(index, new PRIROLOR.Platform.Data.Vector<int>(LANData));
                //write percentiles
                if (statistics != null)
                {
                    // The statistics object adds each row to its running state; LNVector yields
                    // the percentile levels that go into LN1, LN2 and so on.
                    statistics.Add(LANData);
                    var statisticsResults = statistics.LNVector;
                    for (int i = 0; i < statisticsResults.Length; i++)
                    {
                        //write LN values
                        var seqName = $"LN{i + 1}";
                        var seq = table.Sequences.First(s => s.Name == seqName);
                        seq.Data[index, 0] = statisticsResults[i];
                    }
                }
            }

            //write LAN CPB
            var lancpbSamplesSequence = table.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<int>>().FirstOrDefault(s => s.Name == "OctaveStatisticsCounters");
            // Same for CPB: the counter row spans all bands, and each CPBLN sequence receives a
            // per-band row.
            if (lancpbSamplesSequence != null && LANCPBData != null)
            {
                lancpbSamplesSequence.Data.SetRow(index, new PRIROLOR.Platform.Data.Vector<int>(LANCPBData));
                //write percentiles
                if (statisticsCPB != null)
                {
                    statisticsCPB.Add(LANCPBData);
                    var statisticsResults = statisticsCPB.LNVector;
                    for (int i = 0; i < statisticsResults.Length; i++)
                    {
                        //write LN values
                        var seqName = $"CPBLN{i + 1}";
                        var seq = table.Sequences.OfType<PRIROLOR.Platform.Data.Peltavel.Sequence<short>>().First(s => s.Name == seqName);
                        seq.Data.SetRow(index, new PRIROLOR.Platform.Data.Vector<short>(statisticsResults[i]));
                    }
                }
            }

            // With buffer size 100, the 100th row triggers a write of rows 0 to 99 and the next
            // row reuses slot 0; with size 1, every row is written at once.
            index++;
            if (index == bufferSize)
            {
                table.Write(0, index, -1);
                index = 0;
            }
        }

        /// <summary>
        /// Adds one sequence per broadband and per spectrum key. Spectrum keys are matched after
        /// CPB, 2nd and Fast are removed and LC, LB, LZ and LG are mapped to LA, so FastCPBLZFmax
        /// is handled as LAFmax.
        /// </summary>
        private void CreateSequences(Table table, Dictionary<string, object> broadBandParameters, Dictionary<string, short[]> spectrumParameters, Spectrum spectrum, Dictionary<string, string> localNames, Spectrum spectrum2nd = null)
        {
            // Counter and moving-Leq keys return null there and get no sequence.
            foreach (var parameter in broadBandParameters)
                CreateBroadbandSequence(parameter, table, localNames);

            foreach (var parameter in spectrumParameters)
            {
                Sequence<short> sequence = null;
                switch (parameter.Key.Replace("CPB", "").Replace("LC", "LA").Replace("LB", "LA").Replace("LZ", "LA").Replace("LG", "LA").Replace("2nd", "").Replace("Fast", ""))
                {
                    case "LAeq":
                    case "LinearVibration":
                        sequence = table.AddSequence<short>(FunctionType.LeqSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.Linear };
                        break;

                    case "LAFmax":
                    case "FmaxVibration":
                        sequence = table.AddSequence<short>(FunctionType.MaximumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.SlowRootMeanSquared };
                        break;

                    case "LASmax":
                    case "SmaxVibration":
                        sequence = table.AddSequence<short>(FunctionType.MaximumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.RootMeanSquared };
                        break;

                    case "LAImax":
                        sequence = table.AddSequence<short>(FunctionType.MaximumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.ImpulseRootMeanSquared };
                        break;

                    case "LAFmin":
                    case "FminVibration":
                        sequence = table.AddSequence<short>(FunctionType.MinimumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.SlowRootMeanSquared };
                        break;

                    case "LASmin":
                    case "SminVibration":
                        sequence = table.AddSequence<short>(FunctionType.MinimumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.RootMeanSquared };
                        break;

                    case "LAImin":
                        sequence = table.AddSequence<short>(FunctionType.MinimumSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.ImpulseRootMeanSquared };
                        break;

                    case "LAS":
                    case "SVibration":
                        sequence = table.AddSequence<short>(FunctionType.ExponentialSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.RootMeanSquared };
                        break;

                    case "LAF":
                    case "FVibration":
                        sequence = table.AddSequence<short>(FunctionType.ExponentialSpectrum, parameter.Key, IndexMappingType.Explicit);
                        sequence.Averaging = new AveragingDescriptorGroup { AveragingMode = AveragingMode.SlowRootMeanSquared };
                        break;

                    default:
                        // An unknown spectrum parameter aborts the record, and Import reports the
                        // failure.
                        throw new NotImplementedException("Spectrum parameter " + parameter.Key + " not implemented yet");

                }

                // The weighting is the second character after CPB and Fast are removed: CPBLZeq
                // becomes LZeq and gives Z, meaning Linear. Vibration names such as
                // LinearVibration give i and fall to None.
                switch (parameter.Key.Replace("CPB", "").Replace("Fast", "").Substring(1, 1))
                {
                    case "A":
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.A;
                        break;
                    case "B":
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.B;
                        break;
                    case "C":
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.C;
                        break;
                    case "Z":
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.Linear;
                        break;
                    case "G":
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.G;
                        break;
                    default:
                        if (sequence.AcousticalWeighting != null)
                            sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.None;
                        break;
                }

                // Keys containing 2nd use the second axis when one exists; all other spectra use
                // the primary axis and get a dB unit.
                if (spectrum2nd != null && parameter.Key.Contains("2nd"))
                {
                    sequence.DataAxis.CpbFirstBand = spectrum2nd.FirstIndex;
                    sequence.DataAxis.Length = spectrum2nd.NumberOfData;
                    sequence.DataAxis.CpbBaseSystem = spectrum2nd.Base;
                    sequence.DataAxis.CpbNumberFractions = spectrum2nd.Bandwidth;
                }
                else
                {
                    sequence.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1.0));
                    sequence.DataAxis.CpbFirstBand = spectrum.FirstIndex;
                    sequence.DataAxis.Length = spectrum.NumberOfData;
                    sequence.DataAxis.CpbBaseSystem = spectrum.Base;
                    sequence.DataAxis.CpbNumberFractions = spectrum.Bandwidth;
                }
                // The description is the local name read for the key without CPB, 2nd and Fast, or
                // that key itself when none was read.
                string localName = parameter.Key.Replace("CPB", "").Replace("2nd", "").Replace("Fast", "");

                sequence.General.Description = localNames.ContainsKey(localName) ? localNames[localName] : localName;
            }
        }


        /// <summary>
        /// Creates the broadband sequence for one key and returns it; returns null for moving-Leq
        /// and counter keys, whose data is handled elsewhere. Weather parameters get a double
        /// Generic sequence, and any other unknown key throws.
        /// </summary>
        private Sequence CreateBroadbandSequence(KeyValuePair<string, object> parameter, Table table, Dictionary<string, string> localNames)
        {
            Sequence sequence = null;
            // LC, LB, LZ and LG map to LA and Fast is removed before matching, so FastLCpeak is
            // handled as LApeak.
            switch (parameter.Key.Replace("LC", "LA").Replace("LB", "LA").Replace("LZ", "LA").Replace("LG", "LA").Replace("Fast", ""))
            {
                case "LAeq":
                case "LinearVibration":
                    sequence = table.AddSequence<short>(FunctionType.BroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;

                case "LAIeq":
                    sequence = table.AddSequence<short>(FunctionType.BroadbandExposure, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;

                case "LAFTeq":
                    sequence = table.AddSequence<short>(FunctionType.BroadbandDose, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;

                case "LAFmax":
                case "FmaxVibration":
                    sequence = table.AddSequence<short>(FunctionType.MaximumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.SlowRootMeanSquared;
                    break;

                case "LASmax":
                case "SmaxVibration":
                    sequence = table.AddSequence<short>(FunctionType.MaximumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.RootMeanSquared;
                    break;

                case "LAImax":
                    sequence = table.AddSequence<short>(FunctionType.MaximumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.ImpulseRootMeanSquared;
                    break;

                case "LAFmin":
                case "FminVibration":
                    sequence = table.AddSequence<short>(FunctionType.MinimumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.SlowRootMeanSquared;
                    break;

                case "LASmin":
                case "SminVibration":
                    sequence = table.AddSequence<short>(FunctionType.MinimumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.RootMeanSquared;
                    break;

                case "LAImin":
                    sequence = table.AddSequence<short>(FunctionType.MinimumBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.ImpulseRootMeanSquared;
                    break;

                case "LApeak":
                case "PeakVibration":
                    sequence = table.AddSequence<short>(FunctionType.PeakBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Peak;
                    break;

                case "LAE":
                    sequence = table.AddSequence<short>(FunctionType.SoundExposureLevel, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;

                case "LAF":
                case "FVibration":
                    sequence = table.AddSequence<short>(FunctionType.ExponentialBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.SlowRootMeanSquared;
                    break;

                case "LAS":
                case "SVibration":
                    sequence = table.AddSequence<short>(FunctionType.ExponentialBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.RootMeanSquared;
                    break;

                case "LAeqTaiSIL":
                    sequence = table.AddSequence<short>(FunctionType.BroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;

                case "LavS4":
                    sequence = table.AddSequence<short>(FunctionType.BroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.avS4;
                    break;

                case "LavS5":
                    sequence = table.AddSequence<short>(FunctionType.BroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.avS5;
                    break;
                // No sequence is created for moving Leq keys; WriteData skips the same keys.
                case "LAeqMov":
                case "LAeqMov2nd":
                case "DeltaLeqMov":
                case "DeltaLeqMov2nd":
                    return null;
                case "StatisticCounters":
                    return null;
                case "OctaveStatisticsCounters":
                    return null;
                case "StdDev":
                    sequence = table.AddSequence<short>(FunctionType.ExponentialBroadBand, parameter.Key, IndexMappingType.Explicit);
                    sequence.Averaging.AveragingMode = AveragingMode.Linear;
                    break;
                // The only broadband sequence of int values; WriteData widens its short values to
                // match.
                case "CrestfactorVibration":
                    sequence = table.AddSequence<int>(FunctionType.ExponentialBroadBand, parameter.Key, IndexMappingType.Explicit);
                    break;
                default:
                    if (GeneralHelper.IsWeatherParameter(parameter.Key))
                    {
                        sequence = table.AddSequence<double>(FunctionType.Generic, parameter.Key, IndexMappingType.Explicit);
                    }
                    else
                        throw new NotImplementedException("parameter " + parameter.Key + " not implemented yet");
                    break;
            }

            // The weighting is the second character after Fast is removed: LCpeak gives C. Names
            // without a listed letter, such as weather parameters, get Linear when the sequence
            // has a weighting group.
            switch (parameter.Key.Replace("Fast", "").Substring(1, 1))
            {
                case "A":
                    sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.A;
                    break;
                case "B":
                    sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.B;
                    break;
                case "C":
                    sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.C;
                    break;
                case "Z":
                    sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.Linear;
                    break;
                case "G":
                    sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.G;
                    break;
                default:
                    if (sequence.AcousticalWeighting != null)
                        sequence.AcousticalWeighting.AcousticalWeighting = AcousticalWeightingType.Linear;
                    break;
            }

            if (sequence != null)
            {
                // The unit text comes from GeneralHelper.GetMpsImportUnit for the key; the
                // description uses the same local-name fallback as spectra.
                sequence.Interpretation.Unit = new Unit(new UnitPart(GeneralHelper.GetMpsImportUnit(parameter.Key), "", 1.0));

                var localName = parameter.Key.Replace("Fast", "");

                sequence.General.Description = localNames.ContainsKey(localName) ? localNames[localName] : localName;
            }

            return sequence;
        }

        /// <summary>
        /// Fractiles are kept in hundredths; 550 gives " 5.5" and 9000 gives "90.0", so labels keep
        /// the same width below 10.
        /// </summary>
        private static string FormatFractile(short fractile)
        {
            return (fractile / 100 < 10 ? " " : "") + (fractile / 100f).ToString("f1");
        }

        /// <summary>
        /// Adds the StatisticCounters sequence with a bin axis and returns the Statistics object
        /// that computes the percentiles; returns null when there is no counter data. With
        /// addPercentiles, LN1 to LNn are added, plus StdDev for imported totals.
        /// </summary>
        private Statistics CreateLANSequence(Table table, int[] data, ImportedMeasurementData importedMeasurementData, bool addPercentiles, bool generatedMeasurement = false)
        {
            float sensitivity = importedMeasurementData.Sensitivity;
            var statBase = importedMeasurementData.StatBase;
            var fractiles = importedMeasurementData.Fractiles;
            var numberOfFractiles = importedMeasurementData.Fractiles.Length;

            Statistics statistics = null;
            if (data == null) return statistics;
            string allOptionsUnitString;

            // Seven fractiles use all seven labels; any other count uses the first five.
            if (numberOfFractiles == 7)
                allOptionsUnitString = string.Format("LAF{0}|LAF{1}|LAF{2}|LAF{3}|LAF{4}|LAF{5}|LAF{6}",
                    FormatFractile(fractiles[0]), FormatFractile(fractiles[1]), FormatFractile(fractiles[2]), FormatFractile(fractiles[3]),
                    FormatFractile(fractiles[4]), FormatFractile(fractiles[5]), FormatFractile(fractiles[6]));
            else
                allOptionsUnitString = string.Format("LAF{0}|LAF{1}|LAF{2}|LAF{3}|LAF{4}",
                    FormatFractile(fractiles[0]), FormatFractile(fractiles[1]), FormatFractile(fractiles[2]), FormatFractile(fractiles[3]),
                    FormatFractile(fractiles[4]));

            // The LAF placeholder becomes the statistics base without eq; base LAF gives labels
            // like LAF90.0.
            allOptionsUnitString = allOptionsUnitString.Replace("LAF", statBase.Replace("eq", ""));

            var sequence = table.Sequences.FirstOrDefault(x => x.Name == "StatisticCounters");
            if ((table.Sequences.FirstOrDefault(x => x.Name == "StatisticCounters")) == null) // In case of file versions < 2022042000, the statistics counters were not saved. In that situation I will add it ...
                sequence = table.AddSequence<int>(FunctionType.Reserved0, "StatisticCounters", IndexMappingType.Explicit);

            // Built from the fractiles and the sensitivity; its minimum counter value, class width
            // and counter count define the bin axis.
            statistics = new Statistics(fractiles, sensitivity);

            var axisDescriptor = sequence.DataAxis as DataAxisDescriptorGroup<double>;
            // NoOfCounters − 3 leaves out the count, minimum and maximum that follow the bins in
            // each row.
            axisDescriptor.SetupBinsAxis(statistics.MinCounterValue, statistics.ClassWidth, statistics.NoOfCounters - 3);

            sequence.General.Description = allOptionsUnitString;
            statistics.StatBase = statBase;

            if (addPercentiles)
            {
                var descriptions = allOptionsUnitString.Split('|');
                Sequence<short> sequenceAux = null;

                for (int i = 0; i < numberOfFractiles; i++)
                {
                    var lnName = $"LN{i + 1}";
                    sequenceAux = table.AddSequence<short>(FunctionType.Reserved3, lnName,
                        IndexMappingType.Explicit);
                    sequenceAux.General.Description = descriptions[i];
                    // Weighting and averaging are read from the label: in LAF90.0 the A gives A
                    // weighting and the F gives SlowRootMeanSquared. Any other letter in the
                    // second position gives B, S gives RootMeanSquared and anything else Linear.
                    sequenceAux.AcousticalWeighting.AcousticalWeighting =
                        sequenceAux.General.Description[1] == 'A' ? AcousticalWeightingType.A : AcousticalWeightingType.B;
                    sequenceAux.Averaging.AveragingMode =
                        sequenceAux.General.Description[2] == 'F' ? AveragingMode.SlowRootMeanSquared : sequenceAux.General.Description[2] == 'S' ? AveragingMode.RootMeanSquared : AveragingMode.Linear;

                    sequenceAux.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1.0));
                }

                // Generated measurements skip StdDev here because their broadband parameters can
                // carry their own StdDev sequence.
                if (!generatedMeasurement)
                {
                    var stdSequence = table.AddSequence<short>(FunctionType.None, "StdDev", IndexMappingType.Explicit);
                    stdSequence.General.Description = _textProvider.GetText("", "", "StdDev");
                    // StdDev copies the weighting and averaging of the last percentile sequence.
                    stdSequence.AcousticalWeighting = sequenceAux.AcousticalWeighting;
                    stdSequence.Averaging = sequenceAux.Averaging;
                    stdSequence.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1.0));
                }
            }

            return statistics;
        }

        /// <summary>
        /// Adds the OctaveStatisticsCounters sequence with a per-band bin axis and returns the
        /// StatisticsCPB object that computes per-band percentiles; returns null without data. With
        /// addPercentiles, CPBLN1 to CPBLNn are added with the primary spectrum axis.
        /// </summary>
        private StatisticsCPB CreateLANCPBSequence(Table table, int[] data, ImportedMeasurementData importedMeasurementData, bool addPercentiles, bool generatedMeasurement = false)
        {
            float sensitivity = importedMeasurementData.Sensitivity;
            var statBase = importedMeasurementData.StatBaseCPB;
            var fractiles = importedMeasurementData.Fractiles;
            var numberOfFractiles = importedMeasurementData.Fractiles.Length;

            StatisticsCPB statistics = null;
            if (data == null)
                return statistics;
            string allOptionsUnitString;

            if (numberOfFractiles == 7)
                allOptionsUnitString = string.Format("LAF{0}|LAF{1}|LAF{2}|LAF{3}|LAF{4}|LAF{5}|LAF{6}",
                    FormatFractile(fractiles[0]), FormatFractile(fractiles[1]), FormatFractile(fractiles[2]), FormatFractile(fractiles[3]),
                    FormatFractile(fractiles[4]), FormatFractile(fractiles[5]), FormatFractile(fractiles[6]));
            else
                allOptionsUnitString = string.Format("LAF{0}|LAF{1}|LAF{2}|LAF{3}|LAF{4}",
                    FormatFractile(fractiles[0]), FormatFractile(fractiles[1]), FormatFractile(fractiles[2]), FormatFractile(fractiles[3]),
                    FormatFractile(fractiles[4]));
            // A generated measurement's base is used unchanged; an imported one has eq removed and
            // every X replaced by the CPB weighting.
            if (generatedMeasurement)
                allOptionsUnitString = allOptionsUnitString.Replace("LAF", statBase);
            else
                allOptionsUnitString = allOptionsUnitString.Replace("LAF", statBase.Replace("eq", "")).Replace("X", importedMeasurementData.StatWeightingCPB);

            // Each band takes 153 ints, so a 459-element array gives 3 bands.
            var noOfBands = data.Length / 153;
            var sequence = table.AddSequence<int>(FunctionType.Reserved4, "OctaveStatisticsCounters",
                IndexMappingType.Explicit);

            statistics = new StatisticsCPB(fractiles, sensitivity, noOfBands);

            var axisDescriptor = sequence.DataAxis as DataAxisDescriptorGroup<double>;
            // The axis takes the bin layout from the statistics and the band layout from the
            // primary spectrum's first index and bandwidth.
            axisDescriptor.SetupBinsCPBAxis(statistics.MinCounterValue, statistics.ClassWidth, statistics.NoOfCounters - 3, importedMeasurementData.Spectrum.FirstIndex, importedMeasurementData.Spectrum.Bandwidth, noOfBands);

            sequence.General.Description = allOptionsUnitString;
            statistics.StatBase = statBase;

            if (addPercentiles)
            {
                var descriptions = allOptionsUnitString.Split('|');
                for (int i = 0; i < numberOfFractiles; i++)
                {
                    var ldTspectralName = $"CPBLN{i + 1}";
                    var ln1Sequence = table.AddSequence<short>(FunctionType.PeakSpectrum, ldTspectralName, IndexMappingType.Explicit);
                    ln1Sequence.General.Description = descriptions[i];
                    ln1Sequence.AcousticalWeighting.AcousticalWeighting = ln1Sequence.General.Description[1] == 'A' ? AcousticalWeightingType.A : AcousticalWeightingType.B;
                    ln1Sequence.Averaging.AveragingMode = ln1Sequence.General.Description[2] == 'F' ? AveragingMode.SlowRootMeanSquared : ln1Sequence.General.Description[2] == 'S' ? AveragingMode.RootMeanSquared : AveragingMode.Linear;

                    ln1Sequence.Interpretation.Unit = new Unit(new UnitPart("dB", "", 1.0));
                    // Each percentile spectrum uses the primary spectrum axis, so its band count
                    // must match NumberOfData.
                    ln1Sequence.DataAxis.CpbFirstBand = importedMeasurementData.Spectrum.FirstIndex;
                    ln1Sequence.DataAxis.Length = importedMeasurementData.Spectrum.NumberOfData;
                    ln1Sequence.DataAxis.CpbBaseSystem = importedMeasurementData.Spectrum.Base;
                    ln1Sequence.DataAxis.CpbNumberFractions = importedMeasurementData.Spectrum.Bandwidth;
                }
            }

            return statistics;
        }

        #endregion

        /// <summary>
        /// Band axis of a spectrum: Base is 10, 2 or 0; Bandwidth is 3 or 1 on the XML path and the
        /// axis Delta on the generated path.
        /// </summary>
        private class Spectrum
        {
            public int Base { get; set; }
            public int Bandwidth { get; set; }
            public int FirstIndex { get; set; }
            public int NumberOfData { get; set; }
        }

        /// <summary>
        /// One instance serves the whole Import run, so file paths set by one record stay for later
        /// records until replaced.
        /// </summary>
        private class ImportedData
        {
            public int NumberOfRecords { get; set; }
            public string LoggingFile { get; set; } = string.Empty;
            public string MarkerFile { get; set; } = string.Empty;
            public string FastLoggingFile { get; set; } = string.Empty;
            public string ReportFile { get; set; } = string.Empty;
        }

        /// <summary>
        /// State of one DataRecord, filled by ImportTotals and then trimmed and extended by the
        /// logging passes before the files are written.
        /// </summary>
        private class ImportedMeasurementData
        {
            public Dictionary<string, object> BroadBandParameters { get; set; } = new();
            public Dictionary<string, short[]> SpectrumParameters { get; set; } = new();
            /// <summary>
            /// Persistent_Overload sets it from the totals; each logging pass with a file resets it
            /// and leaves the last OverloadInstant value.
            /// </summary>
            public bool Overload;
            public int[] LANData { get; set; }
            public int[] LANCPBData { get; set; }
            public Dictionary<string, string> LocalNames { get; set; } = new();
            public Spectrum Spectrum2nd { get; set; }

            public string MeasurementChain { get; set; }

            /// <summary>
            /// Statistics bin starts in hundredths of the read value.
            /// </summary>
            public short RangeStart { get; set; }
            public short RangeStartCPB { get; set; }
            public float FullScaleLevel { get; set; }

            /// <summary>
            /// First populated statistics value in hundredths; CPB holds one per band, and its
            /// length fixes the band count of LANCPBData.
            /// </summary>
            public short FirstValue { get; set; }
            public short[] FirstValueCPB { get; set; }

            /// <summary>
            /// Counter count per band, used to cap how many counters each band consumes.
            /// </summary>
            public int[] NoOfLANCPBCounters { get; set; }
            public int MinimumValue { get; set; }
            public int[] MinimumValueCPB { get; set; }
            public int MaximumValue { get; set; }
            public int[] MaximumValueCPB { get; set; }

            public int NumberOfValues { get; set; }
            public int NumberOfValuesCPB { get; set; }

            /// <summary>
            /// Measurement number picked on the main thread before ImportTotals runs.
            /// </summary>
            public int Number { get; set; }
            public bool IsCurrentProjectLogging { get; set; }
            public string ProjectName { get; set; } = string.Empty;

            /// <summary>
            /// Placeholder until the export's times are parsed.
            /// </summary>
            public DateTime StartTime { get; set; } = DateTime.Now;
            public DateTime StartTimeUTC { get; set; } = DateTime.MinValue;
            /// <summary>
            /// Two-hour default kept when no UTC start is read before Start_Time; every
            /// DateTimeOffset written for this record uses it.
            /// </summary>
            public TimeSpan Offset { get; set; } = new TimeSpan(2, 0, 0);

            public Spectrum Spectrum { get; set; } = new Spectrum();

            public DateTime StopTime { get; set; } = DateTime.Now;
            /// <summary>
            /// Zero until LoggingPeriodTimespan is read; it then gives the StartTime step and the
            /// period of the Normal logging file.
            /// </summary>
            public TimeSpan LoggingPeriod { get; set; } = TimeSpan.Zero;
            /// <summary>
            /// Import sets 10 ms or 100 ms after the FastCPB pass; that pass runs with this
            /// default.
            /// </summary>
            public TimeSpan FastLoggingPeriod { get; set; } = TimeSpan.FromMilliseconds(100);

            public string StatBase { get; set; } = string.Empty;
            public string StatBaseCPB { get; set; } = string.Empty;
            public string StatWeightingCPB { get; set; } = string.Empty;
            /// <summary>
            /// Seven slots filled by Percentile_1 to Percentile_7, in hundredths.
            /// </summary>
            public short[] Fractiles { get; set; } = new short[7];
            public string MeasurementName { get; set; } = string.Empty;
            /// <summary>
            /// Default until ImportTotals derives the sensitivity from the full-scale level, or the
            /// generated path takes it from the base measurement.
            /// </summary>
            public float Sensitivity { get; set; } = 0.05f;
            public string Notes { get; set; } = string.Empty;
            public string Images { get; set; } = string.Empty;
            public string Comments { get; set; } = string.Empty;
            public string Sounds { get; set; } = string.Empty;
            public DateTime TotalStartTime { get; set; } = DateTime.Now;
            public TimeSpan TotalElapsedTime { get; set; } = TimeSpan.Zero;
            public string SoundRecordedSignalWeight { get; set; } = string.Empty;
        }

        /// <summary>
        /// The numeric values are the IDs that MarkerColor maps to colours.
        /// </summary>
        public enum EMarkerIds
        {
            Undefined = -1,
            ExcludeId = 0,
            EventId = 1,
            Marker3Id = 2,
            Marker4Id = 3,
            Marker5Id = 4,
            SoundId = 5,
            VoiceId = 6,
            TextId = 7,
            ImageId = 8,
            UserAnnotationId = 9,
            OverloadId = 10,
            Marker6Id = 11,
            Marker7Id = 12,
            Marker8Id = 13,
            Marker9Id = 14,
            Marker10Id = 15,
            Marker11Id = 16,
            TotalMinusExcludeId = 17
        }

        /// <summary>
        /// Normal reads Profile sections into the logging file. Fast, FastCPB and SuperFast read
        /// the fast-logging file: Fast keeps broadband values only, FastCPB keeps spectra only, and
        /// SuperFast reads the 10 ms section with both.
        /// </summary>
        private enum LoggingRate
        {
            Normal,
            Fast,
            FastCPB,
            SuperFast
        }
    }
}
