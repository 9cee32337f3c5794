/*
 * Declares storage of measurement data in peltavel files, with SignatureCheck as the verdict on a
 * loaded file. SetMeasurementForSaving takes a measurement, its first data time and parameter
 * configurations, optionally forcing a new one, and returns per-parameter durations, float values
 * and CPB spectra with a DateTimeOffset. LoadMeasurement, whose peltavelFile defaults to
 * logging.peltavel, OpenTotalPeltavelFile and OpenLoggingPeltavelFiles return one shared tuple.
 * That tuple adds alarms and events by time, a first data time, a calibration offset, and a nested
 * result of bytes read, SignatureCheck and an exception for the total file.
 */
using System;
using System.Collections.Generic;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    /// <summary>
    /// Ok is the last result of the check; every value before it names why a signature check failed.
    /// Ln is the result the EnviroNoise app's post-processing editing asks for; no check returns it.
    /// </summary>
    public enum SignatureCheck
    {
        /// <summary>
        /// NoSignature has value 0, so a SignatureCheck that was never assigned reads NoSignature,
        /// not Ok.
        /// </summary>
        NoSignature,
        StructureNotValid,
        DataNotValid,
        LicenseMissing,
        WrongVersion,
        UnexpectedException,
        Ok
    }

    public interface IMeasurementStorageService
    {
        Measurement CurrentMeasurement { get; }
        (Dictionary<ParameterConfiguration, List<DateTime>>, 
            DictionaryWithCollection<ParameterConfiguration, float>, 
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>, DateTimeOffset) SetMeasurementForSaving(Measurement measurment, DateTimeOffset firstDataTime, 
                                                                                                                    ParameterConfiguration[] configuration, bool forceNew = false);
        void SaveValues(MeasurementValues values);
        (Dictionary<ParameterConfiguration, List<DateTime>> durations, 
            DictionaryWithCollection<ParameterConfiguration, float> values, 
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb,
            Dictionary<DateTime, int[]> alarms,
            Dictionary<DateTime, int[]> events,
            DateTimeOffset FirstDataTime,
            TimeSpan CalibrationOffset,
            (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) LoadMeasurement(Measurement measurement, string peltavelFile = "logging.peltavel");
        void Close();
        void GenerateDownSampledData(Measurement measurement, Storage totalStorage = null);
        /// <summary>
        /// Same request, old-request and loadNeeded shape as IPlotService.RequestData; loadCPB2nd
        /// is false and maxBufferSize is -1 unless given, and loadNeeded must be assigned before
        /// returning.
        /// </summary>
        DataRequest LoadRequestedData(out bool loadNeeded, DataRequest request, DataRequest oldRequest = null,
                                      bool loadCPB2nd = false, long maxBufferSize = -1);
        /// <summary>
        /// Takes a last request and a cursor time, the types of IPlotService.LastDataRequest and
        /// IPlotService.CursorTime.
        /// </summary>
        DataRequest GetDataAtCursor(DataRequest lastDataRequest, DateTime cursorTime);

        (Dictionary<ParameterConfiguration, List<DateTime>> durations,
            DictionaryWithCollection<ParameterConfiguration, float> values,
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb,
            Dictionary<DateTime, int[]> alarms,
            Dictionary<DateTime, int[]> events,
            DateTimeOffset FirstDataTime,
            TimeSpan CalibrationOffset,
            (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) OpenTotalPeltavelFile(Measurement measurement, bool loadData);

        (Dictionary<ParameterConfiguration, List<DateTime>> durations,
            DictionaryWithCollection<ParameterConfiguration, float> values,
            DictionaryWithCollection<ParameterConfiguration, CPBSpectrum> cpb,
            Dictionary<DateTime, int[]> alarms,
            Dictionary<DateTime, int[]> events,
            DateTimeOffset FirstDataTime,
            TimeSpan CalibrationOffset,
            (long bytesRead, SignatureCheck signatureCheck, Exception TotalFileException)) OpenLoggingPeltavelFiles(Measurement measurement);
    }
}
