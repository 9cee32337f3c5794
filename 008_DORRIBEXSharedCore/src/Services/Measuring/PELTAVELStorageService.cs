/*
 * Writes and reads measurement data as peltavel files through the Storage type. For saving,
 * SetMeasurementForSaving runs under a lock. It closes the previous output, records the new
 * measurement and recreates the logging file in the measurement folder, keeping the opened Storage
 * in _measurementStorage. For reading, the methods find the total file (name ends in
 * .total.peltavel but not .base.total.peltavel) or the logging files in MeasurementFilesPath, open
 * them read-only in a using block, and return tuples of columns, values, spectra, limit maps,
 * first data time, block size and a signature result. UpdateSignature folds per-file signature
 * results into the single most blocking one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using MvvmCross;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.Measuring;

public partial class PELTAVELStorageService : IMeasurementStorageService
{
    /// <summary>
    /// LoggingFileName is both the exact name of the written file and a wildcard pattern for
    /// deleting its companions. The other two are suffixes used to pick and skip logging files when
    /// reading.
    /// </summary>
    private const string LoggingFileName = "measurement.logging.peltavel";
    private const string LoggingPeltavel = "logging.peltavel";
    private const string GeneratedLoggingPeltavel = "Generated.logging.peltavel";

    /// <summary>
    /// Holds the Storage opened for writing by EnsurePELTAVELFile; it is replaced only when a new
    /// file is actually created.
    /// </summary>
    private Storage _measurementStorage;
    /// <summary>
    /// Each thread sees its own flag, starting false, and its own map dictionary, starting empty; a
    /// value set on one thread is invisible to others.
    /// </summary>
    public static ThreadLocal<bool> UseLocalIndexmaps = new(() => false);
    public static ThreadLocal<Dictionary<string, IndexMap>> ThreadLocalIndexMaps = new(() => new Dictionary<string, IndexMap>());
    /// <summary>
    /// Set only inside SetMeasurementForSaving; compared with == to detect repeated calls for the
    /// same measurement.
    /// </summary>
    public Measurement CurrentMeasurement { get; private set; }

    /// <summary>
    /// Static, so one value is shared by every instance and every thread.
    /// </summary>
    public static bool UseEngineeringUnit { get; set; }

    /// <summary>
    /// Returns a tuple of three nulls and a default time when the same measurement is already
    /// current and forceNew is false, so callers must treat nulls as nothing new to set up. The
    /// lock keeps the close, reassign and create steps of concurrent callers from interleaving.
    /// </summary>
    public (Dictionary<ParameterConfiguration, List<DateTime>>, DictionaryWithCollection<ParameterConfiguration, float>, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>, DateTimeOffset)
        SetMeasurementForSaving(Measurement measurement, DateTimeOffset firstDataTime, ParameterConfiguration[] configuration, bool forceNew = false)
    {
        lock (LockObject)
        {
            // Return early to avoid repeating the measurement header information and other normally one-time-only constructions.
            if (!forceNew && CurrentMeasurement == measurement)
            {
                return (null, null, null, default);
            }
            // Close is called while CurrentMeasurement still refers to the previous measurement
            // and before the new file exists.
            Close();
            CurrentMeasurement = measurement;
            var folder = NormalizePath(measurement.MeasurementFolder);
            return EnsurePELTAVELFile(configuration, folder, firstDataTime);
        }
    }

    /// <summary>
    /// The folder is created even when there are no parameters; in that case no file is made,
    /// _measurementStorage is left as it was and an all-null tuple returns. A null parameters array
    /// makes Any throw ArgumentNullException.
    /// </summary>
    private (Dictionary<ParameterConfiguration, List<DateTime>> columns, DictionaryWithCollection<ParameterConfiguration, float> totalColumnValues, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> totalSpectrums, DateTimeOffset firstDataTime)
        EnsurePELTAVELFile(ParameterConfiguration[] parameters, string folder, DateTimeOffset firstDataTime)
    {
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }
        // If no parameters there is nothing to save.
        if (!parameters.Any())
        {
            return (null, null, null, default);
        }

        // Overwrite existing files
        var logPeltavelFile = Path.Combine(folder, LoggingFileName);
        

        Dictionary<ParameterConfiguration, List<DateTime>> columns;
        DictionaryWithCollection<ParameterConfiguration, float> totalColumnValues;
        DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> totalSpectrums;
        Storage storage;
        DateTimeOffset returnFirstDatTime;

        // Cleanup happens only when measurement.logging.peltavel itself exists; then every file
        // whose name contains it, such as measurement.logging.peltavel.bak, is deleted as well.
        if (File.Exists(logPeltavelFile)) {
        
            var files = Directory.GetFiles(folder, $"*{LoggingFileName}*");
            foreach (var file in files) {
                File.Delete(file);
            }
        }

        // The file is opened for both reading and writing because CreatePELTAVELFile writes the header
        // and the initial structure into it.
        storage = new Storage(logPeltavelFile, StreamMode.RandomWrite);
        (columns, totalColumnValues, totalSpectrums, returnFirstDatTime) = CreatePELTAVELFile(storage, parameters, firstDataTime);

        // The storage stays open in the field rather than being disposed here, so later writes can
        // use it.
        _measurementStorage = storage;
        return (columns, totalColumnValues, totalSpectrums, returnFirstDatTime);
    }

    /// <summary>
    /// A supplied totalStorage is read but not disposed, so the caller keeps ownership. Otherwise
    /// the total file is read only when Measurementchain is null. With a chain present, nothing is
    /// read but down-sampling still runs.
    /// </summary>
    public void GenerateDownSampledData(Measurement measurement, Storage totalStorage = null)
    {
        if (totalStorage != null)
        {
            ReadPeltavelFile(totalStorage, measurement, false);

        }
        else
        {
            if (measurement == null || measurement.MeasurementFilesPath == null ||
                !Directory.Exists(measurement.MeasurementFilesPath))
            {
                return;
            }

            if (measurement.Measurementchain == null)
            {
                var files = Directory.GetFiles(measurement.MeasurementFilesPath);
                // For example, run.total.peltavel matches and run.base.total.peltavel is excluded;
                // with several matches, the first in enumeration order wins.
                var totalFile = files.FirstOrDefault(f => f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
                if (string.IsNullOrEmpty(totalFile))
                    return;

                using var storage = Storage.Open(totalFile, StreamMode.RandomRead, true);
                ReadPeltavelFile(storage, measurement, false);

            }
        }

        var gen = new GenerateDownSampledRecordings();
        // The second argument is true only when the app environment is Office.
        gen.GenerateDownSampledData(measurement, Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.Office);
    }

    /// <summary>
    /// Returns nulls and DateTimeOffset.MinValue when the folder or the total file is missing. When
    /// a chain exists and loadData is false, it instead returns empty collections with
    /// DateTimeOffset.MaxValue, so callers can tell the two cases apart by the time.
    /// </summary>
    public (Dictionary<ParameterConfiguration, List<DateTime>> durations, DictionaryWithCollection<ParameterConfiguration, float> values, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb, Dictionary<DateTime, int[]> alarms, Dictionary<DateTime, int[]> events, DateTimeOffset FirstDataTime, TimeSpan CalibrationOffset, (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) OpenTotalPeltavelFile(Measurement measurement, bool loadData)
    {
        if (measurement == null || measurement.MeasurementFilesPath == null ||
            !Directory.Exists(measurement.MeasurementFilesPath))
        {
            return (null, null, null, null, null, DateTimeOffset.MinValue, TimeSpan.Zero,
                (0, SignatureCheck.Ok, null));
        }

        var columns = new Dictionary<ParameterConfiguration, List<DateTime>>();
        var totalColumnValues = new DictionaryWithCollection<ParameterConfiguration, float>();
        var totalSpectrums = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();
        var spectrumLimitValuesMinus = new Dictionary<DateTime, int[]>();
        var spectrumLimitValuesPlus = new Dictionary<DateTime, int[]>();
        var firstDataTime = DateTimeOffset.MaxValue;
        long fileSize = 0;
        SignatureCheck signatureCheck = SignatureCheck.Ok;
        Exception signatureException = null;

        TimeSpan blockSize = TimeSpan.Zero;

        if (measurement.Measurementchain == null || loadData)
        {
            var files = Directory.GetFiles(measurement.MeasurementFilesPath);
            var totalFile = files.FirstOrDefault(f => f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
            if (string.IsNullOrEmpty(totalFile))
                return (null, null, null, null, null, DateTimeOffset.MinValue, TimeSpan.Zero,
                    (0, SignatureCheck.Ok, null));

            using (var storage = Storage.Open(totalFile, StreamMode.RandomRead, true))
            {
                (columns, totalColumnValues, totalSpectrums, spectrumLimitValuesMinus,
                        spectrumLimitValuesPlus, firstDataTime, blockSize, var fileInfo) =
                    ReadPeltavelFile(storage, measurement, loadData);
                (fileSize, signatureCheck, signatureException) = fileInfo;

                // Called while the storage is still open; its return value is discarded.
                GetIndexMap(storage);
               
                // Only the exact string True sets the flag; a missing entry or any other value
                // leaves the flag as it was, and it is never reset to false here.
                if (storage.Domaindata["SpuriousTuples"]?.Value?.ToString() == "True")
                {
                    measurement.AdvancedEnviroLicenseAvailable = true;
                }
            }

            // Device is empty when there is no chain, or when the chain lacks a module type at
            // that path.
            measurement.Device = measurement.Measurementchain == null
                ? string.Empty
                : measurement.GetMeasurementChainParameter(measurement.Measurementchain,
                    "Configuration/Frame/Module", "Type")?.ToString() ?? string.Empty;
        }

        return (columns, totalColumnValues, totalSpectrums, spectrumLimitValuesMinus,
            spectrumLimitValuesPlus, firstDataTime, blockSize, (fileSize, signatureCheck, signatureException));
    }

    /// <summary>
    /// Unlike the other readers, this does not check measurement or its path, so a missing folder
    /// makes Directory.GetFiles throw. It opens the file with the Storage constructor instead of
    /// Storage.Open.
    /// </summary>
    public XNode GetMeasurementChainFromBaseTotalFile(Measurement measurement)
    {
        XNode measurementChain = null;
        var files = Directory.GetFiles(measurement.MeasurementFilesPath);
        var totalFile = files.FirstOrDefault(f => f.EndsWith(".base.total.peltavel"));
        if (string.IsNullOrEmpty(totalFile))
            return null;

        using (var storage = new Storage(totalFile, StreamMode.RandomRead))
        {
            measurementChain = storage.MeasurementChain;
        }

        return measurementChain;
    }

    /// <summary>
    /// Returns null for a null measurement, a missing folder, no total file or a file without
    /// tables. Otherwise it returns the first table's Sequences, read before the storage is
    /// disposed.
    /// </summary>
    public IReadOnlyList<Sequence> GetTotalFileSequences(Measurement measurement)
    {
        if (measurement == null || measurement.MeasurementFilesPath == null ||
            !Directory.Exists(measurement.MeasurementFilesPath))
        {
            return null;
        }

        var files = Directory.GetFiles(measurement.MeasurementFilesPath);
        var totalFile = files.FirstOrDefault(f => f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
        if (string.IsNullOrEmpty(totalFile))
            return null;

        using (var storage = Storage.Open(totalFile, StreamMode.RandomRead, true))
        {
            var table1 = storage.Tables.FirstOrDefault();
            if (table1 == null)
            {
                return null;
            }

            return table1.Sequences;
        }
    }


    /// <summary>
    /// Chooses one logging file to load, then signature-checks the remaining logging files and
    /// merges every result through UpdateSignature.
    /// </summary>
    public (Dictionary<ParameterConfiguration, List<DateTime>> durations, DictionaryWithCollection<ParameterConfiguration, float> values, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb, Dictionary<DateTime, int[]> alarms, Dictionary<DateTime, int[]> events, DateTimeOffset FirstDataTime, TimeSpan CalibrationOffset, (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) OpenLoggingPeltavelFiles(Measurement measurement)
    {
        var columns = new Dictionary<ParameterConfiguration, List<DateTime>>();
        var totalColumnValues = new DictionaryWithCollection<ParameterConfiguration, float>();
        var totalSpectrums = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();
        var spectrumLimitValuesMinus = new Dictionary<DateTime, int[]>();
        var spectrumLimitValuesPlus = new Dictionary<DateTime, int[]>();
        var firstDataTime = DateTimeOffset.MaxValue;
        long fileSize = 0;
        var signatureCheck = SignatureCheck.Ok;
        Exception signatureException = null;
        var blockSize = TimeSpan.Zero;

        var folder = NormalizePath(measurement.MeasurementFolder);
        var actualFile = "";
        string[] files;
        var measurementFilesPath = measurement.MeasurementFilesPath;

        // Directory.Exists returns false for a null path, so a null MeasurementFilesPath also
        // falls back to searching MeasurementFolder for a name ending in logging.peltavel,
        // ignoring case.
        if (!Directory.Exists(measurementFilesPath))
        {
            files = Directory.GetFiles(folder);

            actualFile = files.FirstOrDefault(f => f.ToLowerInvariant().EndsWith(LoggingPeltavel));
        }
        else
        {
            files = Directory.GetFiles(measurementFilesPath);
            // Live data uses GetLoggingFile. Otherwise the greatest name by default string
            // comparison wins, so between x.logging.2.peltavel and x.logging.10.peltavel it picks
            // the .2 file. With no match, Max yields null.
            var file = measurement.LiveMeasurementData
                ? GetLoggingFile(measurement)
                : files.Where(f => f.ToLowerInvariant().EndsWith(".peltavel") &&
                                   f.ToLowerInvariant().Contains(".logging")).Max();

            actualFile = file;
        }


      
        // File.Exists is false for null or empty names, so no data is read and the collections
        // stay empty with firstDataTime at MaxValue, but the signature loop still runs.
        if (File.Exists(actualFile))
        {
            using (var storage = Storage.Open(actualFile, StreamMode.RandomRead, true))
            {
                (columns, totalColumnValues, totalSpectrums, spectrumLimitValuesMinus,
                        spectrumLimitValuesPlus, firstDataTime, blockSize, var fileinfo) =
                    ReadPeltavelFile(storage, measurement, true);
                (fileSize, signatureCheck, signatureException) = fileinfo;
            }
        }

        // These Contains checks are case-sensitive, unlike the lowercase matching used to pick
        // actualFile.
        var loggingFiles = files.Where(f => f.Contains("logging") && !f.Contains("loggingx") && 
                                            !f.Contains("loggingReport"));
        foreach (var file in loggingFiles)
        {
            // The logging.peltavel file already read as actualFile is not signature-checked again, and
            // the generated logging file is always skipped.
            if (file.EndsWith(LoggingPeltavel) && actualFile.EndsWith(LoggingPeltavel) || file.EndsWith(GeneratedLoggingPeltavel))
                continue;

            // The running result starts as the loaded file's signature, or Ok if nothing was
            // loaded, and each file can only make it more blocking.
            var (fileSignatureCheck, fileSignatureException) = GetSignature(measurement, file);
            (signatureCheck, signatureException) = UpdateSignature(fileSignatureCheck,
                fileSignatureException, signatureCheck, signatureException);
        }

        return (columns, totalColumnValues, totalSpectrums, spectrumLimitValuesMinus,
            spectrumLimitValuesPlus, firstDataTime, blockSize, (fileSize, signatureCheck, signatureException));
    }

    /// <summary>
    /// Priority from most to least blocking is NoSignature, StructureNotValid, DataNotValid,
    /// LicenseMissing, WrongVersion, UnexpectedException, then anything else. For example, old
    /// DataNotValid plus new StructureNotValid gives StructureNotValid, while old StructureNotValid
    /// plus new DataNotValid keeps StructureNotValid.
    /// </summary>
    public static (SignatureCheck signatureCheck, Exception signatureException) UpdateSignature(
        SignatureCheck signature, Exception signatureException, SignatureCheck oldSignature,
        Exception oldException)
    {
        // In case of multiple files we want to return the most blocking signature issue. If any issues have been identified to far do nothing. 
        var newSignature = oldSignature;
        var newException = oldException;

        if (signature == SignatureCheck.NoSignature)
        {
            // First check
            newSignature = signature;
            // A new NoSignature always wins, even over an earlier NoSignature, and its exception
            // replaces the old one.
            newException = signatureException;
        }
        else if (signature == SignatureCheck.StructureNotValid && oldSignature != SignatureCheck.NoSignature)
        {
            // Second check
            newSignature = signature;
            newException = signatureException;
        }
        else if (signature == SignatureCheck.DataNotValid && oldSignature != SignatureCheck.NoSignature &&
                 oldSignature != SignatureCheck.StructureNotValid)
        {
            // Third check
            newSignature = signature;
            newException = signatureException;
        }
        else if (oldSignature == SignatureCheck.NoSignature || oldSignature == SignatureCheck.StructureNotValid ||
                 oldSignature == SignatureCheck.DataNotValid)
        {
            // Keep the earlier, more blocking issue
        }
        else if (signature == SignatureCheck.LicenseMissing || oldSignature == SignatureCheck.LicenseMissing)
        {
            // Forth and fifth check
            newSignature = SignatureCheck.LicenseMissing;
            // The new exception is taken even when the LicenseMissing status came from the old
            // result; old LicenseMissing plus new WrongVersion yields LicenseMissing with the
            // WrongVersion exception.
            newException = signatureException;
        }
        else if (signature == SignatureCheck.WrongVersion || oldSignature == SignatureCheck.WrongVersion)
        {
            // Sixth and seventh check
            newSignature = SignatureCheck.WrongVersion;
            newException = signatureException;
        }
        else if (signature == SignatureCheck.UnexpectedException || oldSignature == SignatureCheck.UnexpectedException)
        {
            newSignature = SignatureCheck.UnexpectedException;
            // Keeps the new exception only if the new result is UnexpectedException and it is
            // non-null; otherwise the old exception is kept.
            newException = (signature == SignatureCheck.UnexpectedException ? signatureException : null) ?? oldException;
        }
        else if (oldSignature == SignatureCheck.Ok)
        {
            // Reached when the old result is Ok and the new one is none of the values checked
            // above, for example Ok itself, so the new value and exception are taken as they are.
            newSignature = signature;
            newException = signatureException;
        }

        return (newSignature, newException);
    }
    /// <summary>
    /// Static, so a single flag is shared by every instance and thread.
    /// </summary>
    private static bool _storageCachingInProgress = false;
}
