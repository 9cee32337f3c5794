/*
 * Loads one measurement into this object, optionally fetching its files first. When metadata is
 * given, it resolves where the files live, copies or downloads each file, and extracts audio and
 * setup files into MeasurementFilesPath. It then reads the total and logging data through
 * StorageService, computes the availability flags, and for the Enviro application applies markers
 * and post-processing totals. Each step stores only the first exception it meets, and later steps
 * still run. The finally block leaves the object in a usable state after a failure or any early
 * return.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using PRIROLOR.Platform.Data;
using Microsoft.Extensions.Logging;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

namespace DORRIBEX.Shared.Core.Models;

public partial class Measurement : MvxNotifyPropertyChanged, IHasAnnotations
{
    #region General/Common

    /// <summary>
    /// The lock on this instance makes concurrent calls on the same measurement run one after
    /// another. forceLoad stops the method once the files are fetched. downSample controls whether
    /// down-sampled recordings are generated after the total file is read.
    /// </summary>
    public void Initialize(IWebxiServiceClient client,
        MeasurementMetadata? measurementMetadata = null, CancellationToken token = default, bool forceLoad = false,
        List<Marker>? markers = null,
        bool downSample = true, bool generatedMeasurement = false)
    {
        lock (this)
        {
            try
            {
                #region DeviceFiles

                if (measurementMetadata != null)
                {
                    // Returning here still runs the finally block, so Initialized becomes true
                    // even though nothing was loaded.
                    if (string.IsNullOrEmpty(MeasurementFolder)) return;

                    VerifyMeasurementFilesPath(forceLoad);
                    MeasurementName = measurementMetadata.MeasurementName;
                    IsLoadedFromFile = true;
                    // Counts '$' characters in the last path segment of TopNodePath, starting at
                    // its last '\' or '/'. For example, a segment of "/A$B$C$D" holds three, so
                    // IsFrom2255 becomes true. If the path has no separator, LastIndexOfAny
                    // returns -1, Substring throws, and the outer catch records the exception.
                    IsFrom2255 = measurementMetadata.TopNodePath
                                     .Substring(measurementMetadata.TopNodePath.LastIndexOfAny(['\\', '/']))
                                     .ToCharArray()
                                     .Count(c => c == '$') ==
                                 3;

                    // Marks the measurement as CIC only for 2255 data whose TopNodePath ends in
                    // the character '6'.
                    IsloadedCICMeasurement = IsFrom2255
                        ? measurementMetadata.TopNodePath.Last().ToString() == "6"
                        : false;

                    // The files count as NAS when the first file's folder parses as an absolute
                    // file URI whose path does not start with "/webxi" (case-insensitive). With no
                    // file paths, FirstOrDefault yields null, TryCreate fails and isNas is false.
                    var isNas = Uri.TryCreate(Path.GetDirectoryName(measurementMetadata.FilePaths.FirstOrDefault()),
                                    UriKind.Absolute, out var uri) &&
                                uri.IsFile && !uri.AbsolutePath.StartsWith("/webxi", StringComparison.OrdinalIgnoreCase);


                    if (!CopyFilesFromNas(measurementMetadata, isNas))
                        return;

                    // Blocks on the asynchronous size query, so this thread waits for the server's
                    // answer. Runs only when the files come from WebXi.
                    if (!isNas) _bytesToTransfer = client.GetMeasurementSizeAsync(measurementMetadata.TopNodePath).Result;

                    foreach (var filePath in measurementMetadata.FilePaths)
                    {
                        // A null entry ends the whole Initialize call, not just this loop, and
                        // skips every later loading step.
                        if (filePath == null) return;

                        var file = new MeasurementFile
                            { Name = Path.GetFileName(filePath), Extension = Path.GetExtension(filePath) };
                        var destinationFile =
                            Path.Combine(MeasurementFilesPath,
                                Path.GetFileName(filePath));

                        // Download, extraction and setup copying each have their own try block. A
                        // failure in one still lets the next steps and the next files run, and ??=
                        // keeps only the earliest error.
                        try
                        {
                            // A false result from the download ends Initialize. A thrown exception
                            // only records the error.
                            if (!isNas && !DownloadFileFromWebXi(client, filePath, destinationFile, token))
                                return;
                        }
                        catch (Exception e)
                        {
                            UnexpectedException ??= e;
                        }

                        try
                        {
                            // Audio is extracted for every file. The audio record path list is
                            // rebuilt after each file, so it reflects everything extracted so far.
                            ExtractAudioFiles(file.Name, MeasurementFilesPath, destinationFile, isNas);
                            _audioRecordsFiles = CreateAudioRecordsFilePath();
                        }
                        catch (Exception e)
                        {
                            UnexpectedException ??= e;
                        }

                        try
                        {
                            // Setup files are copied only while _filesCopied is false.
                            if (!_filesCopied)
                            {
                                CopySetupFiles(file.Name, destinationFile);
                            }
                        }
                        catch (Exception e)
                        {
                            UnexpectedException ??= e;
                        }
                    }
                }

                #endregion

                if (forceLoad) return;

                #region TotalRecording

                // These locals start as null or empty defaults, so UpdateTotalBuffersTo still
                // receives defined values when opening the total file throws.
                Dictionary<ParameterConfiguration, List<DateTime>>? dateTimes = null;
                DictionaryWithCollection<ParameterConfiguration, float>? broadbandBuffer = null;
                DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>? spectrumBuffer = null;
                var duration = DateTimeOffset.MinValue;
                var timeOffset = TimeSpan.Zero;
                long dataValidity = 0;

                try
                {
                    (dateTimes, broadbandBuffer, spectrumBuffer, _, _, duration, timeOffset, (dataValidity,
                            var signatureCheck, var signatureException)) =
                        StorageService.OpenTotalPeltavelFile(this, !LiveMeasurementData);

                    // Signature is reset to Ok before UpdateSignature merges in the check result,
                    // so a state left from an earlier call does not carry over.
                    Signature = SignatureCheck.Ok;
                    (Signature, UnexpectedException) =
                        PELTAVELStorageService.UpdateSignature(signatureCheck, signatureException, Signature,
                            UnexpectedException);
                    if (downSample)
                    {
                        var generateDownSampledRecordings = new GenerateDownSampledRecordings();
                        generateDownSampledRecordings.GenerateDownSampledData(this,
                            _appDetails.BkEnvironment == BkEnvironment.Office);
                    }
                }
                catch (Exception e)
                {
                    UnexpectedException ??= e;
                }

                // For live data the total buffers are not replaced, and no logging, flag or marker
                // processing runs.
                if (LiveMeasurementData) return;
                UpdateTotalBuffersTo(dateTimes, broadbandBuffer, spectrumBuffer, duration, timeOffset,
                    dataValidity);

                #endregion

                #region Logging recordings

                try
                {
                    (TimeAxisBuffer, broadbandBuffer, spectrumBuffer, _, _, _, _, (dataValidity,
                        var signatureCheck, var signatureException)) =
                        StorageService.OpenLoggingPeltavelFiles(this);
                    // ORs validity bits from the logging files into those already set from the
                    // total file, so flags from both sources are kept.
                    DataValidity |= dataValidity;
                    BroadbandBuffer ??= [];
                    SpectrumBuffer ??= [];
                    // Both buffers are emptied and refilled, so a repeated Initialize does not
                    // append duplicates.
                    BroadbandBuffer.Clear();
                    SpectrumBuffer.Clear();
                    // Each loaded key has its Instrument overwritten with the master device's
                    // serial, or with null when no master or device information is present.
                    var serial = _webXi.Master?.DORRIBEXDeviceInformation?.SerialNumberWithType;
                    foreach (var kvp in broadbandBuffer) kvp.Key.Instrument = serial;
                    BroadbandBuffer.AddRange(broadbandBuffer);

                    foreach (var kvp in spectrumBuffer) kvp.Key.Instrument = serial;
                    SpectrumBuffer.AddRange(spectrumBuffer);
                    (Signature, UnexpectedException) =
                        PELTAVELStorageService.UpdateSignature(signatureCheck, signatureException, Signature,
                            UnexpectedException);
                }
                catch (Exception e)
                {
                    UnexpectedException ??= e;
                }

                #endregion

                IsFrom2250 = Device.StartsWith("2250") || Device.StartsWith("2270") || Device.StartsWith("2272");
                // Data from the 2250, 2270 and 2272 families is always treated as having a valid
                // signature.
                if (IsFrom2250) Signature = SignatureCheck.Ok;
                _audioRecordsFiles = CreateAudioRecordsFilePath();
                AnyTotal = BroadbandBufferTotal?.Any() == true;
                AnyTotalSpectra = SpectrumBufferTotal?.Any() == true;
                AnyLogged = BroadbandBuffer?.Any() == true;
                AnyLoggedSpectra = SpectrumBuffer?.Any() == true;
                AnyAudio = AudioRecordsFilePath?.Any() == true;
                // The extension test is case-sensitive, so ".FLAC" or ".WAV" files do not set
                // AnyFlac.
                AnyFlac = AnyAudio && (AudioRecordsFilePath?.Any(x =>
                    x.FileName.EndsWith(".flac") || x.FileName.EndsWith(".wav")) ?? false);
                FastPeriodTimeinMs = GetFastPeriodTimeFromSetupXml();
                // Fast logging counts as present only when the folder exists, a file name contains
                // "fastloggingbb", and a period was found. A period of -1 rules it out.
                AnyFastData = Directory.Exists(MeasurementFilesPath) &&
                              Directory.GetFiles(MeasurementFilesPath, "*fastloggingbb*").Any() &&
                              FastPeriodTimeinMs != -1;
                // 2250-family data uses a fixed 100 ms CPB period instead of reading it from the
                // setup XML.
                FastCPBPeriodTimeinMs = IsFrom2250 ? 100 : GetFastCPBPeriodTimeFromSetupXml();
                AnyFastCPBData = Directory.Exists(MeasurementFilesPath) &&
                                 Directory.GetFiles(MeasurementFilesPath, "*fastloggingcpb*").Any() &&
                                 FastCPBPeriodTimeinMs != -1;
                _generatedMeasurement = ValidateBaseTotalFile(MeasurementFolder, this);
                IsFrom2250 = Device.StartsWith("2250") || Device.StartsWith("2270") || Device.StartsWith("2272");
                // A measurement that passes ValidateBaseTotalFile also has its signature forced to
                // Ok.
                if (IsFrom2250 || _generatedMeasurement)
                    Signature = SignatureCheck.Ok;
                if (_appDetails.BkApplication == BkApplication.Enviro)
                {
                    // Passed-in markers replace the current ones and are saved before the
                    // calculation below reads them.
                    if (markers != null)
                    {
                        Markers = markers;
                        PELTAVELStorageService.SaveMarkers(this, markers);
                    }

                    // A false result marks the signature as WrongVersion. The last argument tells
                    // the calculation whether markers were just supplied.
                    if (!MarkerCalculation.LoadAndCalculateMarkers(this, null, null, null, null, null,
                            markers != null)) Signature = SignatureCheck.WrongVersion;
                    AddPostProcessingTotals();
                    Metadata = ReadMetadata();
                }
            }
            catch (Exception e)
            {
                UnexpectedException ??= e;
            }
            finally
            {
                // Any recorded error overrides the signature. The null buffers are replaced with
                // empty collections so that later readers can enumerate them without null checks.
                if (UnexpectedException != null)
                {
                    _log.LogError($"Measurement Initialize failed: {UnexpectedException.Message}");
                    Signature = SignatureCheck.UnexpectedException;
                    BroadbandBuffer ??= [];
                    SpectrumBuffer ??= [];
                    BroadbandBufferTotal ??= [];
                    SpectrumBufferTotal ??= [];
                    TimeAxisBuffer ??= [];
                    TimeAxisBufferTotal ??= [];
                }

                // Set on every path, including failures and early returns, so Initialized means
                // the attempt finished and not that it succeeded.
                Initialized = true;
                ClearProgress();
                // Release happens once per call, early returns included, and is skipped when the
                // import was cancelled.
                if (Semaphore != null && !_importService.IsCancelled) Semaphore.Release(1);
            }
        }
    }

    #endregion
}
