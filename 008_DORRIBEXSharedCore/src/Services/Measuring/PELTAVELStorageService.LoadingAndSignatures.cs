/*
 * Finds a measurement's storage file and reads its tables into per-parameter timestamp lists,
 * broadband values, CPB spectra and statistic counters. It also copies metadata onto the
 * Measurement and checks the file's signature, licences and firmware. LoadMeasurement chooses the
 * path, opens the store and passes it to ReadPeltavelFile, which fills the collections and then
 * calls the storage overload of GetSignature. When the file is a merged .total.peltavel,
 * ReadPeltavelFile also sets device, time and fractile data on the measurement.
 * CreateMarkerCalculations opens fast-logging or logging files, builds range functions for each
 * marker and closes the stores in a finally block.
 */
using MvvmCross;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AnalyticsHelper = DORRIBEX.Shared.Core.Helpers.AnalyticsHelper;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public partial class PELTAVELStorageService : IMeasurementStorageService
    {
        /// <summary>
        /// Returns the collections read from one file, plus the earliest table time, its offset and
        /// a tuple of data-quality flags, signature result and signature exception. If no file is
        /// found, the collections are null and the signature is reported as Ok.
        /// </summary>
        public (Dictionary<ParameterConfiguration, List<DateTime>> durations, DictionaryWithCollection<ParameterConfiguration, float> values, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb, Dictionary<DateTime, int[]> alarms, Dictionary<DateTime, int[]> events, DateTimeOffset FirstDataTime, TimeSpan CalibrationOffset, (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) LoadMeasurement(Measurement measurement, string peltavelFile = LoggingPeltavel)
        {
            // Used only by the fallback branch, when MeasurementFilesPath does not exist as a
            // directory.
            string filesFolderPath = NormalizePath(measurement.MeasurementFolder);
            string peltavelFilePath = "";
            string path = measurement.MeasurementFilesPath;
            if (Directory.Exists(path))
            {
                string[] files = Directory.GetFiles(path);
                // With the default logging name, live data uses the current slice file from
                // GetLoggingFile. Other data takes the lexicographically greatest name that
                // contains ".logging" and ends in ".peltavel".
                if (peltavelFile == LoggingPeltavel)
                {
                    if (measurement.LiveMeasurementData)
                    {
                        peltavelFilePath = GetLoggingFile(measurement);
                    }
                    else
                    {
                        // Max over strings compares names ordinally by culture rules, not by date,
                        // and returns null when no file matches.
                        peltavelFilePath = files.Where(f => f.ToLowerInvariant().EndsWith(".peltavel") && f.ToLowerInvariant().Contains(".logging")).Max();
                    }
                }
                else
                {
                    // Case-insensitive suffix match; the first match in directory order wins, and
                    // the result is null if nothing matches.
                    peltavelFilePath = files.FirstOrDefault(f => f.ToLowerInvariant().EndsWith(peltavelFile.ToLowerInvariant()));
                }
            }
            else
            {
                // Fallback in case the path didn't resolve: search the measurement folder by file name.
                var peltavelFiles = Directory.GetFiles(filesFolderPath).ToList();
                string? fallbackPath = peltavelFiles.FirstOrDefault(f => f.ToLowerInvariant().EndsWith(peltavelFile.ToLowerInvariant()));
                peltavelFilePath = fallbackPath;
            }

            (Dictionary<ParameterConfiguration, List<DateTime>>, DictionaryWithCollection<ParameterConfiguration, float>, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>, Dictionary<DateTime, int[]>, Dictionary<DateTime, int[]>, DateTimeOffset, TimeSpan, (long flags, SignatureCheck signatureResult, Exception? signatureException)) loadData;
            // File.Exists is false for a null path, so a failed lookup in any branch ends in the
            // empty result below.
            if (System.IO.File.Exists(peltavelFilePath))
            {
                // The using declaration keeps the store open until the method returns, so
                // ReadPeltavelFile finishes reading before it is disposed.
                using var store = PRIROLOR.Platform.Data.Peltavel.Storage.Open(peltavelFilePath, StreamMode.RandomRead, true, PRIROLOR.Platform.Data.Peltavel.Storage.DefaultCreator);
                loadData = ReadPeltavelFile(store, measurement, true);
            }
            else
                loadData = (null, null, null, null, null, DateTimeOffset.MinValue, DateTimeOffset.Now.Offset, (0, SignatureCheck.Ok, null));
            // On the empty path the offset is the local offset at the time of the call, and the
            // earliest time is DateTimeOffset.MinValue.
            return loadData;
        }

        /// <summary>
        /// Opens the file itself and returns the result of the storage overload, with any exception
        /// from that check captured in the tuple.
        /// </summary>
        private static (SignatureCheck signatureResult, Exception? signatureException) GetSignature(Measurement measurement, string storagePath)
        {
            // Only plain .peltavel files are checked. Audio companion files (.mp3.peltavel, .flac.peltavel) and
            // .loggingx files count as Ok without opening the store.
            if (!(storagePath.EndsWith(".peltavel") && !storagePath.Contains(".mp3.peltavel") && !storagePath.Contains(".flac.peltavel")) || storagePath.Contains(".loggingx"))
                return (SignatureCheck.Ok, null);

            // At this point, we know, that the measurement comes from a 2250, 2245 or 2270 and the file is from Noise Explorer (resulting filename <xxx>.peltavel)
            // For 2245 and 2250, the measurement consists out of 1 file only.
            // In the 2270 case we will be signing the wrong file, because PrepareFilesAfterStop is executed AFTER prepare_report, which usually creates a merged file -> .total.peltavel
            // This file we cannot sign here, because it does not exist yet. We are deleting the log file in PrepareFilesAfterStore. This is done to limit the amount of data in the device, which improves speed of the service on the device!
            // Therefore we must sign the merged file AFTER it is created. 
            using var store = PRIROLOR.Platform.Data.Peltavel.Storage.Open(storagePath, StreamMode.RandomRead, false);
            // Only the check is guarded; an exception from Storage.Open above reaches the caller.
            try
            {
                return (GetSignature(measurement, store), null);
            }
            catch (Exception ex)
            {
                // may throw in some cases, latest with bkcstore > 3.0.3 when certains entries do not exist
                return (SignatureCheck.UnexpectedException, ex);
            }
        }

        /// <summary>
        /// Each later check overwrites the status. If several conditions hold, the last one set is
        /// returned, so the precedence is WrongVersion, then LicenseMissing, then
        /// StructureNotValid, then NoSignature. A file with no signature that still verifies
        /// reports NoSignature.
        /// </summary>
        private static SignatureCheck GetSignature(Measurement measurement, PRIROLOR.Platform.Data.Peltavel.Storage storage)
        {
            //only performed if url = /WebXi/Measurement/ of final bkcfile ("xxx.total.peltavel") name ends with total.peltavel
            SignatureCheck signatureStatus = SignatureCheck.Ok;
            // licenseOk starts false, so on the .total.peltavel path LicenseMissing is reported
            // unless some app licence matches. versionOk starts true and can only be cleared.
            bool licenseOk = false;
            bool versionOk = true;

            var signature = storage.Signature;
            if (signature == null)
                signatureStatus = SignatureCheck.NoSignature;

            bool verification = storage.VerifySignatureWithCertificate();
            if (!verification)
                signatureStatus = SignatureCheck.StructureNotValid;

            // Licence and firmware checks run only for a merged .total.peltavel with a measurement. Any
            // other file can at most report NoSignature or StructureNotValid.
            if (storage.Path != null && storage.Path.EndsWith(".total.peltavel") && measurement != null) // this check can fail in case the measurement transfer fails ...
            {
                // Sends the measurement id, the storage licence keys and the broadband buffer key
                // names; nothing is sent when AnalyticsService is null.
                AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Information,
                        "MeasurementLoaded",
                        new
                        {
                            ID = measurement.Id,
                            StorageLickeys = storage?.Licenses?.Select(p => p.Key),
                            BroadbandBufferTotalkeys = measurement?.BroadbandBufferTotal?.Keys.Select(p => p?.Name)
                        }
                ));

                IAppDetails appDetails = Mvx.IoCProvider.Resolve<IAppDetails>();
                // A licence matches when a storage licence key contains the app's licence string
                // and its ExpireDate does not contain "disabled". An empty app licence list leaves
                // licenseOk false.
                foreach (string license in appDetails.Licenses)
                {
                    if (storage.Licenses != null && storage.Licenses.Any(k => k.Key.Contains(license) && !k.ExpireDate.Contains("disabled")))
                        licenseOk = true;
                }

                // This is set only on the .total.peltavel path, so other files leave the flag
                // unchanged.
                measurement.AdvancedEnviroLicenseAvailable = storage.Licenses != null && storage.Licenses.Any(k => k.Key.Contains("BZ-7405") && !k.ExpireDate.Contains("disabled"));

                // The module SoftwareType must appear in the app's KnownFirmware list, or
                // versionOk becomes false.
                string? softwareType = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "SoftwareType").ToString();
                string[] knownFirmware = appDetails.KnownFirmware;
                versionOk &= knownFirmware.Contains(softwareType);

                object? softwareVersion = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "SoftwareVersion");
                // Devices whose type contains "2245" are compared with the 2245 setting; all other
                // devices use the 2255 setting.
                System.Version minValue = softwareType.Contains("2245") ? appDetails.SupportedDORRIBEXSoftwareVersion2245 : appDetails.SupportedDORRIBEXSoftwareVersion2255;
                // A missing SoftwareVersion is parsed as "99999.9", so it fails whenever minValue
                // has a smaller major number.
                System.Version version = new(softwareVersion?.ToString() ?? "99999.9");
                // Fails when the device's major.minor is greater than minValue; build and revision
                // are ignored. For example, with minValue 4.8, version 4.8.3 passes and 4.9 or 5.0
                // fails.
                if (minValue.Major < version.Major || (minValue.Major == version.Major && minValue.Minor < version.Minor))
                    versionOk = false;

                if (!licenseOk)
                    signatureStatus = SignatureCheck.LicenseMissing;

                if (!versionOk)
                    signatureStatus = SignatureCheck.WrongVersion;
            }

            return signatureStatus;
        }

        /// <summary>
        /// Walks every table and sequence, sorting spectral sequences into cpbData and other data
        /// sequences into broadbandData, both keyed by ParameterConfiguration. When getSignature is
        /// true, it then runs the signature check.
        /// </summary>
        private static (Dictionary<ParameterConfiguration, List<DateTime>>, DictionaryWithCollection<ParameterConfiguration, float>, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>, Dictionary<DateTime, int[]>, Dictionary<DateTime, int[]>, DateTimeOffset, TimeSpan, (long flags, SignatureCheck signatureResult, Exception? signatureException)) ReadPeltavelFile(PRIROLOR.Platform.Data.Peltavel.Storage storage, Measurement measurement, bool getSignature)
        {
            Dictionary<ParameterConfiguration, List<DateTime>> dataTimes = new();
            DictionaryWithCollection<ParameterConfiguration, float> broadbandData = new();
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpbData = new();
            Dictionary<DateTime, int[]> statisticCounters = new();
            Dictionary<DateTime, int[]> octaveStatisticsCounters = new();

            // The chain and fractiles are filled only when the measurement has no chain yet, and
            // only from a merged .total.peltavel file.
            if (measurement.Measurementchain == null && storage.Path.EndsWith(".total.peltavel"))
            {
                measurement.Measurementchain = storage.MeasurementChain;
                string measurementchainType = measurement.Measurementchain != null ?
                    measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "Type")?.ToString() ?? string.Empty : string.Empty;

                // This check could be better, because the 2272 would also have to be excluded. 
                // V1.07.020 will contain a new value in the module type -> model name of the device
                if (measurementchainType.StartsWith("2250") || measurementchainType.StartsWith("2270") || measurementchainType.StartsWith("2272"))
                {
                    // The fractile list is stored as a JSON short array in the domain data entry
                    // named FractileDefinitions. When that entry is empty or absent, a fixed list
                    // of seven values is used.
                    string listOfFractiles = storage.Domaindata.Contains("FractileDefinitions") ? (string)storage.Domaindata.First(d => d.Name == "FractileDefinitions").Value : "";
                    if (!string.IsNullOrEmpty(listOfFractiles))
                        measurement.Fractiles = JsonConvert.DeserializeObject<short[]>(listOfFractiles);
                    else
                        measurement.Fractiles = new short[] { 100, 500, 1000, 5000, 9000, 9500, 9900 };
                }
            }

            // Variable that holds the dataemptyflags
            long dataQualityFlags = 0;

            // Starts at MaxValue so that the first table always replaces it. With no tables,
            // MaxValue and its zero offset are returned.
            DateTimeOffset earliestTableDateTime = DateTimeOffset.MaxValue;
            foreach (Table table in storage.Tables)
            {
                DateTimeOffset tableDateTime = table.StartTime.DateTime;
                if (tableDateTime < earliestTableDateTime)
                    earliestTableDateTime = tableDateTime;

                // Get dataemptyflags - is an or concatenation of all found data quality flags 
                dataQualityFlags |= ReadDataQuality(table.Sequences.OfType<Sequence<DataQuality>>());

                // Runs for every table in the merged file, so the last table's start time is the
                // one left in StartDateTimeOffset.
                if (storage.Path.EndsWith(".total.peltavel"))
                {
                    measurement.StartDateTimeOffset = tableDateTime;
                    (long stopTime, long lastElapsedTime) = ReadStopAndElapsedTime(table.Sequences.OfType<Sequence<BKTimeSpan>>());
                    // Year 1 means the start time is still the default value; the end time is then
                    // counted from the earliest table start. Example: a start of 10:00:00 and a
                    // stopTime of 3600 give an end of 11:00:00.
                    if (measurement.StartDateTimeOffset.Year != 1)
                        measurement.EndDateTimeOffset = measurement.StartDateTimeOffset.AddSeconds(stopTime);
                    else
                        measurement.EndDateTimeOffset = earliestTableDateTime.AddSeconds(stopTime);

                    measurement.ElapsedTime = lastElapsedTime;

                    // The counter is used only when the domain data value is a string, and that
                    // string is parsed with Convert.ToInt32.
                    object? counterNumberValue = storage.Domaindata.Contains("MeasurementCounter") ? storage.Domaindata.First(d => d.Name == "MeasurementCounter").Value : null;
                    if (counterNumberValue is string counterNumber)
                        measurement.MeasurementNumber = Convert.ToInt32(counterNumber);

                    ReadGPSData(table.Sequences.OfType<Sequence<double>>(), measurement);
                    ReadGeneratorSamples(table.Sequences, measurement);

                    measurement.Device = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "Type")?.ToString();
                    measurement.SerialNumber = measurement.GetMeasurementChainParameter(measurement.Measurementchain, "Configuration/Frame/Module", "SerialNumber")?.ToString();
                    // IsFrom2250 is left unchanged when the chain has no module Type.
                    if (measurement.Device != null) measurement.IsFrom2250 = measurement.Device.StartsWith("2250") || measurement.Device.StartsWith("2270") || measurement.Device.StartsWith("2272");
                }

                foreach (var sequence in table.Sequences)
                {
                    if (sequence.Name == "TPeakVibration")
                    {
                        // The peak time is the earliest table start seen so far, including this
                        // table, plus the sequence's initial index TimeSpan.
                        measurement.TPeakVibration = earliestTableDateTime + ((BKTimeSpan)sequence.IndexMapping.InitialValue).TimeSpan;
                        measurement.TPeakVibrationName = sequence.General.Description;
                    }

                    // Quality, time-span and geographic sequences were already read above for the
                    // whole table, so they are not stored as data series.
                    if (sequence is Sequence<DataQuality> || sequence is Sequence<BKTimeSpan> || IsGeoData(sequence)) continue;
                    if (sequence.FunctionType == (FunctionType)0x43) continue;

                    // A sequence counts as spectral when its name contains "CPB" in any letter
                    // case, or when its category is Spectrum.
                    if (sequence.Name.ToUpperInvariant().Contains("CPB") || sequence.FunctionCategory == FunctionCategory.Spectrum)
                    {
                        string sequenceType = GeneralHelper.GetRegexSpectrumSearchType(sequence.Name);
                        // Companion sequences are short sequences in category 0 whose names match
                        // the search pattern and have exactly the pattern's length. They are
                        // passed along with the main spectrum.
                        var subSpectrum = table.Sequences.OfType<Sequence<short>>()
                            .Where(s => Regex.IsMatch(s.Name, sequenceType) && s.Name.Length == sequenceType.Length && s.FunctionCategory == 0)
                            .ToList();
                        // Reads every row starting at index 0; the cast requires the spectral
                        // sequence to be a Sequence<short>.
                        ReadSpectralSequence((Sequence<short>)sequence, dataTimes, cpbData,
                            0, storage, subSpectrum, sequence.Data.RowCount, measurement.SerialNumber);

                    }
                    else
                    {
                        ReadBroadbandSequence(sequence, dataTimes, broadbandData, 0, storage,
                            sequence.Data.RowCount);
                    }
                }

                // Statistic counters are read only for live data or for files whose name contains
                // "Report".
                if (measurement.LiveMeasurementData || Path.GetFileName(storage.Path).Contains("Report"))
                {
                    var statsCountersSeq = table.Sequences.OfType<Sequence<int>>().FirstOrDefault(s => s.Name == "StatisticCounters");
                    if (statsCountersSeq != null)
                    {
                        for (int j = 0; j < statsCountersSeq.Data.RowCount; j++)
                        {
                            // Each row's key comes from its index and the file path.
                            // Dictionary.Add throws on a repeated time, so rows from several
                            // tables must not map to the same time.
                            DateTime dateTime = GetTimeFromIndex(j, storage.Path);
                            statisticCounters.Add(dateTime, statsCountersSeq.Data.GetRow(j).ToArray());
                        }
                    }

                    var statsCountersOctaveSeq = table.Sequences.OfType<Sequence<int>>().FirstOrDefault(s => s.Name == "OctaveStatisticsCounters");
                    if (statsCountersOctaveSeq != null)
                    {
                        for (int j = 0; j < statsCountersOctaveSeq.Data.RowCount; j++)
                        {
                            DateTime dateTime = GetTimeFromIndex(j, storage.Path);
                            octaveStatisticsCounters.Add(dateTime, statsCountersOctaveSeq.Data.GetRow(j).ToArray());
                        }
                    }
                }

            }

            // The signature check has its own guard, so an exception here is returned as
            // UnexpectedException instead of discarding the data already read.
            SignatureCheck signatureResult = SignatureCheck.Ok;
            Exception? signatureException = null;
            try
            {
                // Audio .mp3.peltavel and .loggingx files are skipped here as well.
                if (getSignature && storage.Path.EndsWith(".peltavel") && !storage.Path.Contains(".mp3.peltavel") && !storage.Path.Contains(".loggingx"))
                    signatureResult = GetSignature(measurement, storage);
            }
            catch (Exception ex)
            {
                signatureResult = SignatureCheck.UnexpectedException;
                signatureException = ex;
            }

            // The offset returned is taken from the earliest table start, not from the current
            // time as on LoadMeasurement's empty path.
            return (dataTimes, broadbandData, cpbData, statisticCounters, octaveStatisticsCounters, earliestTableDateTime, earliestTableDateTime.Offset, (dataQualityFlags, signatureResult, signatureException));
        }

        /// <summary>
        /// Returns the path where the peltavel file for live measurement, the last peltavel file is chosen because this belongs to the current slice.
        /// </summary>
        /// <param name="measurement"></param>
        /// <returns></returns>
        public static string GetLoggingFile(Measurement measurement)
        {
            // Returns null, not an empty string, when there is no measurement or no files
            // directory, and callers test for null.
            if (measurement == null) return null!;

            string path = measurement.MeasurementFilesPath;

            if (!Directory.Exists(path)) return null!;

            string[] files = Directory.GetFiles(path);
            // Ordering by descending name length puts longer, more specific logging names first
            // among the candidates.
            List<string> peltavel = files
                .Where(f => f.ToLowerInvariant().EndsWith(".peltavel") && f.ToLowerInvariant().Contains(".logging"))
                .OrderByDescending(m => m.Length).ToList();
            // A file ending loggingx1.peltavel takes priority over the standard logging file.
            if (peltavel.Any(f => f.EndsWith("loggingx1.peltavel")))
                return peltavel?.First(f => f.EndsWith("loggingx1.peltavel"));
            // Returns null when no logging file ends with the standard name.
            return peltavel?.FirstOrDefault(f => f.EndsWith(LoggingPeltavel));

        }

        /// <summary>
        /// When the project shows fast data, each marker gets a new list that combines range
        /// functions from up to three fast-logging files. Otherwise, each marker gets the functions
        /// built from the current logging file.
        /// </summary>
        public static void CreateMarkerCalculations(Measurement measurement, List<Marker> markers)
        {
            if (measurement?.Project != null && measurement.Project.ShowFastData)
            {
                if (!Directory.Exists(measurement.MeasurementFilesPath)) return;

                string[] files = Directory.GetFiles(measurement.MeasurementFilesPath);

                GenerateDownSampledRecordings generator = new();
                Storage storageBB2 = null;
                Storage storageCPB = null;
                Storage storageCPB2 = null;
                try
                {
                    // 2245 devices skip the broadband fast file; for all other devices it is the
                    // first name containing "fastloggingbb.peltavel".
                    var fastFileBB = measurement.Device.StartsWith("2245") ? null : files.FirstOrDefault(f => f.Contains("fastloggingbb.peltavel"));
                    if (!string.IsNullOrEmpty(fastFileBB))
                        storageBB2 = GetStorage(fastFileBB);

                    var fastFileCB = files.FirstOrDefault(f => f.Contains("fastloggingcpb.peltavel"));
                    if (!string.IsNullOrEmpty(fastFileCB))
                        storageCPB = GetStorage(fastFileCB);

                    var fastFileCB2 = files.FirstOrDefault(f => f.Contains("fastloggingcpb2nd.peltavel"));
                    if (!string.IsNullOrEmpty(fastFileCB2))
                        storageCPB2 = GetStorage(fastFileCB2);

                    // The functions are rebuilt for each marker from the same open stores, so
                    // every marker gets its own instances.
                    foreach (Marker marker in markers)
                    {
                        marker.RangeFunctions = new List<RangeFunction>();
                        if (storageBB2 != null)
                            marker.RangeFunctions.AddRange(generator.MakeFastFunctions(storageBB2.FirstTable, measurement));

                        if (storageCPB != null)
                            marker.RangeFunctions.AddRange(generator.MakeFastFunctions(storageCPB.FirstTable, measurement));

                        if (storageCPB2 != null)
                            marker.RangeFunctions.AddRange(generator.MakeFastFunctions(storageCPB2.FirstTable, measurement));
                    }
                }
                finally
                {
                    // Stores that opened before an exception still reach CloseStorage, because the
                    // closing happens in this finally block.
                    CloseStorage(storageBB2);
                    CloseStorage(storageCPB);
                    CloseStorage(storageCPB2);
                }
            }
            else
            {
                // A null path means no directory or no logging file, and then the markers are left
                // unchanged.
                string filePath = GetLoggingFile(measurement);
                if (filePath == null) return;
                GenerateDownSampledRecordings generator = new();
                Storage storage = GetStorage(filePath);
                try
                {
                    foreach (Marker marker in markers)
                        marker.RangeFunctions = generator.MakeFunctions(storage.FirstTable, measurement, false);
                }
                finally
                {
                    CloseStorage(storage);
                }
            }
        }

        /// <summary>
        /// Matches by substring, so any sequence whose name contains Latitude, Altitude or
        /// Longitude counts as geographic data.
        /// </summary>
        private static bool IsGeoData(PRIROLOR.Platform.Data.Peltavel.Sequence sequence)
        {
            return sequence.Name.Contains("Latitude") || sequence.Name.Contains("Altitude") || sequence.Name.Contains("Longitude");
        }

        /// <summary>
        /// Clamps the index pair to the table's row range. For files whose path contains "x10", it
        /// also moves each end inward by at most one row when that row lies outside the requested
        /// time range.
        /// </summary>
        private static void AdjustIndexesToRange(Storage storage, string filePath, DateTime rangeStartTime, DateTime rangeEndTime, ref long startIndex, ref long endIndex)
        {
            if (startIndex < 0) startIndex = 0;
            // Length is a row count, so the last valid index is Length - 1. For example, 600 rows
            // allow indexes 0 to 599.
            if (endIndex >= storage.FirstTable.Length) endIndex = storage.FirstTable.Length - 1;

            if (filePath.Contains("x10"))
            {
                DateTime firstTime = GetTimeFromIndex(startIndex, filePath);
                DateTime lastTime = GetTimeFromIndex(endIndex, filePath);
                // A row's time covers the interval that starts there, so the end row's elapsed
                // duration is added before it is compared with rangeEndTime.
                lastTime = lastTime.AddSeconds(GetElapsedAtIndex(endIndex, filePath).TotalSeconds);

                // Only a single row is trimmed at each end; for example, a first row at 09:59:50
                // with a range that starts at 10:00:00 moves startIndex forward by one.
                if (firstTime < rangeStartTime) startIndex++;
                if (lastTime > rangeEndTime) endIndex--;
            }
        }
    }
}
