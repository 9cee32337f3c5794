/*
 * Pulls logged measurement records out of peltavel storage files into DataRequest buffers.
 * LoadRequestedData picks one logging file per measurement by logged-data kind and point count. It
 * reuses the old request's entry when that file is already loaded; otherwise it reads the
 * requested time range in chunks and stores the entry's IndexMap and Offset, the absolute index of
 * its first buffered record. GetDataAtCursor then builds a request with one record per measurement
 * at a cursor time, either read from the file or indexed out of those buffers through Offset.
 * GetOverloads adds clipped-record times to the last entry.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public partial class PELTAVELStorageService : IMeasurementStorageService
    {
        /// <summary>
        /// Returns null when there is no previous data. Otherwise returns a request that keeps the
        /// old post-processing settings and logged-data kind, with one single-record entry per
        /// measurement whose file resolves the cursor to one record.
        /// </summary>
        public DataRequest GetDataAtCursor(DataRequest lastDataRequest, DateTime cursorTime)
        {
            if (lastDataRequest?.Data == null || lastDataRequest.Data.Count == 0)
                return null;

            DataRequest dataRequest = new DataRequest
            {
                Data = [],
                PostProcessingParameters = lastDataRequest.PostProcessingParameters,
                LoggedData = lastDataRequest.LoggedData
            };

            foreach (DataRequestData data in lastDataRequest.Data)
            {
                Measurement measurement = data.Measurement;
                // Both bounds compare the DateTime part of each offset, so the offsets themselves
                // are ignored; a cursor equal to either end still counts as inside.
                if (measurement.StartDateTimeOffset.DateTime > cursorTime || measurement.EndDateTimeOffset.DateTime < cursorTime) continue;

                string filePath = data.IndexMap?.FilePath;
                if (filePath is null) continue;
                if (!File.Exists(filePath)) continue;
                // The two lookups differ only in the boolean flag; when they agree, the cursor
                // maps to exactly one record index, and otherwise the measurement is left out.
                long startIndex = GetIndexFromTime(cursorTime, filePath, false);
                long endIndex = GetIndexFromTime(cursorTime, filePath, true);
                if (endIndex != startIndex) continue;

                // Add a new DataRequestData
                dataRequest.Data.Add(new DataRequestData { TimeAxisBuffer = [], BroadbandBuffer = [], SpectrumBuffer = [], Measurement = measurement });
                dataRequest.Data.Last().IndexMap = GetIndexMap(filePath);
                // Offset here is the record's own absolute index, because this entry holds just
                // that one record.
                dataRequest.Data.Last().Offset = endIndex;

                // With ParameterNames set, the record is read fresh from the file; without it, the
                // value is copied out of the buffers already held in lastDataRequest.
                if (lastDataRequest.ParameterNames is not null)
                {
                    using Storage storage = Storage.Open(filePath, StreamMode.RandomRead, false);
                    // Buffers sized for a single record are enough, since only the record at
                    // endIndex is read.
                    storage.FirstTable.CreateDataBuffers(1, true, 10485760);
                    // An index outside the table or a cursor before the table start drops the
                    // entry added above, so the result only holds measurements with a usable
                    // record.
                    if (endIndex < 0 || endIndex >= storage.FirstTable.Length || cursorTime < storage.FirstTable.StartTime.DateTime)
                    {
                        dataRequest.Data.Remove(dataRequest.Data.Last());
                        continue;
                    }

                    storage.FirstTable.SetIndex(endIndex);
                    // Reads one record from the position set by SetIndex; anything but exactly one
                    // record skips the sequence handling for this measurement.
                    long recordsRead = storage.FirstTable.Read(0, 1, -1L);
                    if (recordsRead != 1) continue;

                    // Non-spectrum short sequences go to the broadband buffer; each spectrum
                    // sequence is read together with its matching band sequences.
                    foreach (var sequence in storage.FirstTable.Sequences.OfType<Sequence<short>>())
                    {
                        if (sequence.FunctionCategory != FunctionCategory.Spectrum)
                        {
                            ReadBroadbandSequence(
                                sequence,
                                dataRequest.Data.Last().TimeAxisBuffer,
                                dataRequest.Data.Last().BroadbandBuffer,
                                endIndex,
                                storage,
                                (int)recordsRead
                            );
                            continue;
                        }

                        string sequenceType = GeneralHelper.GetRegexSpectrumSearchType(sequence.Name);
                        var spectrumList = storage.FirstTable.Sequences
                            .OfType<Sequence<short>>()
                            .Where(s => Regex.IsMatch(s.Name, sequenceType) && s.Name.Length == sequenceType.Length && s.FunctionCategory == FunctionCategory.None)
                            .ToList();

                        ReadSpectralSequence(
                            sequence,
                            dataRequest.Data.Last().TimeAxisBuffer,
                            dataRequest.Data.Last().SpectrumBuffer,
                            endIndex,
                            storage,
                            spectrumList,
                            (int)recordsRead,
                            dataRequest.Data.Last()?.Measurement?.InstrumentName?.SerialNumber
                        );
                    }

                    // Adds clipped times to the entry just appended, since GetOverloads writes to
                    // the request's last entry.
                    GetOverloads(dataRequest, storage);
                }
                else
                {
                    DateTime referenceTime = GetTimeFromIndex(endIndex, filePath);
                    // Converts the absolute record index into a position in the loaded buffers.
                    // For example, buffers loaded from record 100 (Offset 100) with the cursor at
                    // record 350 give position 250.
                    long offset = endIndex - data.Offset;
                    // The range check uses the length and first time of the first time-axis
                    // series, and runs only when that buffer has any series.
                    if (data.TimeAxisBuffer.Values.Count > 0 && (offset < 0 || offset >= data.TimeAxisBuffer.Values.First().Count || cursorTime < data.TimeAxisBuffer.Values.First()[0]))
                    {
                        dataRequest.Data.Remove(dataRequest.Data.Last());
                    }
                    else
                    {
                        foreach (KeyValuePair<ParameterConfiguration, ObservableCollection<float>> bb in data.BroadbandBuffer)
                        {
                            // Each series gets a one-element collection holding the value at that
                            // position, stamped with the record's time on the time axis.
                            dataRequest.Data.Last().BroadbandBuffer.Add(bb.Key, [bb.Value[(int)offset]]);
                            AddToTimeAxis(bb.Key, referenceTime, dataRequest.Data.Last().TimeAxisBuffer, true);
                        }

                        foreach (KeyValuePair<ParameterConfiguration, ObservableCollection<CPBSpectrum>> spectrum in data.SpectrumBuffer)
                        {
                            dataRequest.Data.Last().SpectrumBuffer.Add(spectrum.Key, [spectrum.Value[(int)offset]]);
                            AddToTimeAxis(spectrum.Key, referenceTime, dataRequest.Data.Last().TimeAxisBuffer, true);
                        }
                        
                        dataRequest.Data.Last().Overloads = data.Overloads;
                    }
                }
            }

            return dataRequest;
        }

        /// <summary>
        /// Fills request.Data for the measurement at index, either by reusing the matching entry
        /// from oldRequest or by reading the file. It sets loadNeeded to true once any measurement
        /// needs a read, and never sets it back to false.
        /// </summary>
        private void LoadRequestedData(DataRequest request, int index, double points, DataRequest oldRequest, ref bool loadNeeded, bool loadCPB2nd, bool addToPrevious, long maxBufferSize)
        {
            Measurement measurement = request.Measurements[index];
            if (!Directory.Exists(measurement.MeasurementFilesPath)) return;
            string[] files = Directory.GetFiles(measurement.MeasurementFilesPath);
            // Candidates are files whose lower-cased path ends in .peltavel and contains .logging,
            // ordered from longest path to shortest.
            List<string> peltavelLoggingFiles = files
                .Where(f => f.ToLowerInvariant().EndsWith(".peltavel") && f.ToLowerInvariant().Contains(".logging"))
                .OrderByDescending(m => m.Length)
                .ToList(); ;

            // When a loggingx1 file exists, files ending with the LoggingPeltavel suffix are
            // dropped from the candidates.
            if (peltavelLoggingFiles.Any(f => f.EndsWith("loggingx1.peltavel")))
                peltavelLoggingFiles = peltavelLoggingFiles.Where(f => !f.EndsWith(LoggingPeltavel)).ToList();

            // Each statistical or fast kind replaces the candidate list with matches from the full
            // file list, so the filters above only apply to other kinds. A device name starting
            // with 2255 selects the stat files; any other selects the fast files.
            if (request.LoggedData == LoggedData.StatisticalBB)
                peltavelLoggingFiles = files.Where(f => f.EndsWith(measurement.Device.StartsWith("2255") ? "statloggingbb.peltavel" : "fastloggingbb.peltavel")).ToList();
            else if (request.LoggedData == LoggedData.StatisticalCPB)
                peltavelLoggingFiles = files.Where(f => f.EndsWith(measurement.Device.StartsWith("2255") ? "statloggingcpb.peltavel" : "fastloggingcpb.peltavel")).ToList();
            else if (request.LoggedData == LoggedData.FastBB)
            {
                // The fast kinds take every file ending in 0logging plus the kind's suffix, then
                // append the first fast-logging file of that kind if one exists.
                peltavelLoggingFiles = [.. files.Where(f => f.EndsWith("0loggingbb.peltavel"))];
                if (files.Any(f => f.EndsWith("fastloggingbb.peltavel")))
                    peltavelLoggingFiles.Add(files.First(f => f.EndsWith("fastloggingbb.peltavel")));
            }
            else if (request.LoggedData == LoggedData.FastCPB && !loadCPB2nd)
            {
                peltavelLoggingFiles = [.. files.Where(f => f.EndsWith("0loggingcpb.peltavel"))];
                if (files.Any(f => f.EndsWith("fastloggingcpb.peltavel")))
                    peltavelLoggingFiles.Add(files.First(f => f.EndsWith("fastloggingcpb.peltavel")));
            }
            else if (request.LoggedData == LoggedData.FastCPB & loadCPB2nd)
            {
                peltavelLoggingFiles = [.. files.Where(f => f.EndsWith("0loggingcpb2nd.peltavel"))];
                if (files.Any(f => f.EndsWith("fastloggingcpb2nd.peltavel")))
                    peltavelLoggingFiles.Add(files.First(f => f.EndsWith("fastloggingcpb2nd.peltavel")));
            }

            // Picks one path from the candidates using the requested point count; when it names no
            // existing file, the method returns without adding data.
            string filePath = SelectDownSampledRecording(request, peltavelLoggingFiles, points);
            if (!File.Exists(filePath)) return;
            // Reading is needed when no old entry uses the same file once cpb2nd is treated as
            // cpb, so first- and second-order CPB files count as one recording. An empty old
            // request always needs a read.
            loadNeeded = loadNeeded || oldRequest.Data.All(f => f.IndexMap == null || f.IndexMap.FilePath.Replace("cpb2nd", "cpb") != filePath.Replace("cpb2nd", "cpb"));
            if (!loadNeeded)
            {
                // The reused entry is added only once per measurement, even if this method runs
                // again for it.
                DataRequestData foundData = oldRequest.Data.FirstOrDefault(d => d.Measurement == measurement);
                if (foundData != null && request.Data.All(d => d.Measurement != measurement))
                    request.Data.Add(foundData);
                return;
            }

            // A new entry is added unless records should be appended to the last one. Appending
            // needs addToPrevious and an existing entry, and a second-order CPB load also needs a
            // fast CPB file in the folder.
            if (!addToPrevious || request.Data.Count() == 0 ||
                (request.LoggedData == LoggedData.FastCPB & loadCPB2nd && !files.Any(f => f.EndsWith("fastloggingcpb.peltavel"))))
                request.Data.Add(new DataRequestData { TimeAxisBuffer = [], BroadbandBuffer = [], SpectrumBuffer = [], StatisticsCounters = [], Measurement = measurement });

            Storage storage = GetStorage(filePath);
            // Buffers of _bufferSize records are created only when the storage has none yet.
            if (storage.FirstTable.DataBuffers is null) storage.FirstTable.CreateDataBuffers(_bufferSize, true, 10485760);
            try
            {
                DateTime dateTime = storage.FirstTable.StartTime.DateTime.DateTime;
                // Starts at record 0 when no start time is set or the start is at or before the
                // file start; otherwise it looks up the index for the start time.
                long firstIndex = request.LoadedRangeStart == DateTime.MinValue || request.LoadedRangeStart <= dateTime ? 0L : GetIndexFromTime(request.LoadedRangeStart, storage.Path, true, storage);
                // An unset end reads to the last record; otherwise the end index is searched from
                // firstIndex onward.
                long lastIndex = request.LoadedRangeEnd == DateTime.MaxValue ? storage.FirstTable.Length - 1L : GetIndexFromTime(request.LoadedRangeEnd, storage.Path, false, storage, firstIndex);
                // Caps the range at maxBufferSize records from firstIndex, where -1 means no cap. For
                // example, firstIndex 100 with lastIndex 1100 and a cap of 500 gives lastIndex 599, so records
                // 100 to 599 are read.
                if (lastIndex - firstIndex >= maxBufferSize && maxBufferSize != -1)
                    lastIndex = lastIndex + maxBufferSize - (lastIndex - firstIndex) - 1;
                if (firstIndex < 0L) firstIndex = 0L;
                if (lastIndex >= storage.FirstTable.Length) lastIndex = storage.FirstTable.Length - 1L;
                storage.FirstTable.SetIndex(firstIndex);
                long lastReadIndex = firstIndex - 1L;
                // lastReadIndex is the last record already consumed. Each pass reads at most _bufferSize
                // records and trims anything read past lastIndex.
                while (lastReadIndex < lastIndex)
                {
                    // On cancellation the method returns before the overloads, IndexMap and Offset
                    // are set; the finally block still closes the storage.
                    if (request.CancellationTokenSource.IsCancellationRequested)
                        return;
                    // The read count is the smaller of the buffer size and the remaining records.
                    // For example, with lastReadIndex 99, lastIndex 599 and a buffer of 1000, 500
                    // records are requested.
                    long records = storage.FirstTable.Read(0, Math.Min(_bufferSize, (int)(lastIndex - lastReadIndex)));
                    if (storage.FirstTable.Index > lastIndex + 1L)
                        records -= storage.FirstTable.Index - (lastIndex + 1L);
                    if (records <= 0L)
                        break;
                    // The absolute index of the first record in this chunk is passed, so values
                    // are placed at their true file positions.
                    GetValuesFromSequences(request, lastReadIndex + 1L, storage, records);
                    lastReadIndex += records;
                }

                GetOverloads(request, storage);
                request.Data.Last().IndexMap = GetIndexMap(filePath);
                // Offset is the absolute index of the first buffered record, which GetDataAtCursor
                // subtracts to find a buffer position.
                request.Data.Last().Offset = firstIndex;
            }
            finally
            {
                CloseStorage(storage);
            }
        }

        /// <summary>
        /// Uses the first DataQuality sequence and adds the time of each clipped deviation to the
        /// last entry's Overloads; without such a sequence nothing is added.
        /// </summary>
        public static void GetOverloads(DataRequest request, Storage storage)
        {
            Sequence<DataQuality> sequence = storage.FirstTable.Sequences.OfType<Sequence<DataQuality>>().FirstOrDefault();
            if (sequence != null)
            {
                DataRequestData lastData = request.Data.Last();
                for (int index = 0; index < sequence.Deviations.Count; ++index)
                {
                    if (sequence.Deviations[index].Value.Validity == DataValidity.Clipped)
                        lastData.Overloads.Add(GetTimeFromIndex(sequence.Deviations[index].Index, storage.Path, storage));
                }
            }
        }
    }
}
