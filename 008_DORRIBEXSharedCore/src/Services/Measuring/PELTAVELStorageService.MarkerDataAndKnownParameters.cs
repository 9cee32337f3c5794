#if NET472
using BK.FileFormat;
using PRIROLOR.Platform.ClrExtensions;
using PRIROLOR.Platform.Helpers;
#else
using PRIROLOR.Platform.Communication;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
#endif
using DORRIBEX.Shared.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
  public partial class PELTAVELStorageService : IMeasurementStorageService
  {
    private static List<Marker> RemoveExclusions(Measurement measurement, Marker marker)
    {
      List<Marker> result;

      if (marker.MarkerType == BKMarkerType.Exclude || marker.MarkerType == BKMarkerType.Total)
        result = new List<Marker>() { marker };
      else
      {
        List<Marker> excludes = measurement.Markers.Where(m => m.MarkerType == BKMarkerType.Exclude).ToList();
        if (excludes.Count == 0)
          result = new List<Marker>() { marker };
        else
        {
          List<Marker> clippedExcludes = excludes.Where(m => m.StartTime <= marker.StartTime && m.EndTime > marker.StartTime).ToList();
          List<Marker> insideExcludes = excludes.Where(m => m.StartTime > marker.StartTime && m.EndTime < marker.EndTime).ToList();
          List<Marker> trailingExcludes = excludes.Where(m => m.StartTime > marker.StartTime && m.EndTime >= marker.EndTime && m.StartTime < marker.EndTime).ToList();

          List<Marker> results = new List<Marker>();
          DateTimeOffset newStart = clippedExcludes.Count > 0 ? clippedExcludes.Max(m => m.EndDateTimeOffset) : marker.StartDateTimeOffset;
          DateTimeOffset newEnd = trailingExcludes.Count > 0 ? trailingExcludes.Min(m => m.StartDateTimeOffset) : marker.EndDateTimeOffset;
          if (newStart >= newEnd)
            result = results;
          else
          {
            insideExcludes.Sort((bfm, afm) => bfm.EndDateTimeOffset.CompareTo(afm.EndDateTimeOffset)); // Sort by end dateTimeOffsets

            foreach (Marker exclusion in insideExcludes) // Iterate through exclusions and create map of remaining non-excluded data ranges
            {
              if (exclusion.EndDateTimeOffset < newStart) // ignore used values
                continue;
              if (exclusion.StartDateTimeOffset > newEnd) // last value is beyond end of inspection
                break;

              if (exclusion.StartDateTimeOffset <= newStart)
                newStart = exclusion.EndDateTimeOffset;
              else
              {
                results.Add(new Marker() { StartDateTimeOffset = newStart, EndDateTimeOffset = exclusion.StartDateTimeOffset });
                newStart = exclusion.EndDateTimeOffset;
              }
            }
            if (newStart < newEnd) // add last range that extends to end of iteration
              results.Add(new Marker() { StartDateTimeOffset = newStart, EndDateTimeOffset = newEnd });

            result = results;
          }
        }
      }
      return result;
    }

    public static void GetDataForMarkerCalculation(Measurement measurement, DataRequest request, Marker marker, DataRequestData graphData = null)
    {
      if (measurement is null)
        throw new ArgumentException("Measurement may not be null");

      if (!Directory.Exists(measurement.MeasurementFilesPath))
        return;

      string[] measurementFiles = Directory.GetFiles(measurement.MeasurementFilesPath);

      List<string> payLoadFilesSortedByFileLength = measurementFiles.Where(f => f.ToLowerInvariant().EndsWith(".peltavel") && f.ToLowerInvariant().Contains(".logging") && !f.ToLowerInvariant().Contains(".loggingreport")) // because *.[logging.]peltavel can be a xml file (report)
        .OrderByDescending(m => m.Length).ToList(); // sorting ensures Gen2 files precede logging.peltavel file (preferred). For Gen1, not the default payload, must skip logging.peltavel
      if (payLoadFilesSortedByFileLength.Any(f => f.EndsWith("loggingx1.peltavel")))
        payLoadFilesSortedByFileLength = payLoadFilesSortedByFileLength.Where(f => !f.EndsWith(LoggingPeltavel)).ToList(); // remove logging.peltavel file - it is not real logging data (note test case 290201
      if (request.LoggedData == LoggedData.FastBB)
      {
        payLoadFilesSortedByFileLength = measurementFiles.Where(f => f.EndsWith("0loggingbb.peltavel")).ToList();
        if (measurementFiles.Any(f => f.EndsWith("fastloggingbb.peltavel")))
          payLoadFilesSortedByFileLength.Add(measurementFiles.First(f => f.EndsWith("fastloggingbb.peltavel")));
      }
      else if (request.LoggedData == LoggedData.FastCPB)
      {
        payLoadFilesSortedByFileLength = measurementFiles.Where(f => f.EndsWith("0loggingcpb.peltavel")).ToList();
        if (measurementFiles.Any(f => f.EndsWith("fastloggingcpb.peltavel")))
          payLoadFilesSortedByFileLength.Add(measurementFiles.First(f => f.EndsWith("fastloggingcpb.peltavel")));
      }
      else if (request.LoggedData == LoggedData.FastCPB2nd)
      {
        payLoadFilesSortedByFileLength = measurementFiles.Where(f => f.EndsWith("0loggingcpb2nd.peltavel")).ToList();
        if (measurementFiles.Any(f => f.EndsWith("fastloggingcpb2nd.peltavel")))
          payLoadFilesSortedByFileLength.Add(measurementFiles.First(f => f.EndsWith("fastloggingcpb2nd.peltavel")));
      }

      List<Marker> exclusionsRemoved = RemoveExclusions(measurement, marker);
      (DateTime graphRangeStart, DateTime graphRangeEnd) = ClipMarkersAtGraphBorders(measurement, graphData, exclusionsRemoved);

      foreach (Marker m in exclusionsRemoved)
      {
        DateTime rememberStart = DateTime.MinValue;
        DateTime rememberEnd = DateTime.MinValue;

        foreach (string file in payLoadFilesSortedByFileLength) // Check each file
        {
          if (graphRangeStart != DateTime.MinValue && payLoadFilesSortedByFileLength.IndexOf(file) < payLoadFilesSortedByFileLength.IndexOf(graphData.IndexMap.FilePath) && m.StartTime >= graphRangeStart && m.EndTime <= graphRangeEnd)
            continue; // There's no data in the graph with this loggedData option for the marker - skip

          Storage storage = GetStorage(file);

          if (storage.FirstTable.DataBuffers == null)
            storage.FirstTable.CreateDataBuffers(_bufferSize); // Speed - Read Buffersize must be less than opened peltavel Buffersize

          try
          {
            List<Tuple<DateTime, DateTime>> timeranges = new List<Tuple<DateTime, DateTime>>(); // Handle clipping and different Loggingfiles
            if (rememberStart == DateTime.MinValue)
            {
              timeranges.Add(new Tuple<DateTime, DateTime>(m.StartTime, m.EndTime));
            }
            else
            {
              if (rememberStart > m.StartTime)
                timeranges.Add(new Tuple<DateTime, DateTime>(m.StartTime, rememberStart));

              if (rememberEnd < m.EndTime)
                timeranges.Add(new Tuple<DateTime, DateTime>(rememberEnd, m.EndTime));
            }
            foreach (Tuple<DateTime, DateTime> tr in timeranges)
            {              
              DateTime trStartTime = tr.Item1;
              DateTime trEndTime = tr.Item2;

              long lastIndex = GetIndexFromTime(trStartTime, storage.Path, true, storage);
              long endIndex = GetIndexFromTime(trEndTime, storage.Path, false, storage);
              if (rememberStart != DateTime.MinValue && rememberStart == GetTimeFromIndex(endIndex, storage.Path, storage))
                endIndex--;
              AdjustIndexesToRange(storage, file, trStartTime, trEndTime, ref lastIndex, ref endIndex);
              if (lastIndex > endIndex) // encountered gap
                continue;

              
              request.Data.Add(new DataRequestData()
              {
                TimeAxisBuffer = new Dictionary<ParameterConfiguration, List<DateTime>>(),
                BroadbandBuffer = new DictionaryWithCollection<ParameterConfiguration, float>(),
                SpectrumBuffer = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>(),
                StatisticsCounters = new DictionaryWithCollection<ParameterConfiguration, int[]>(),
                Measurement = measurement,                
                IndexMap = GetIndexMap(file),
                Offset = lastIndex
              });

              storage.FirstTable.SetIndex(lastIndex);
              long currentIndex = lastIndex - 1;

              while (currentIndex < endIndex)
              {
                long read = storage.FirstTable.Read(0, Math.Min(_bufferSize, (int)(endIndex - currentIndex)));
                if (storage.FirstTable.Index > endIndex + 1)
                  read -= storage.FirstTable.Index - (endIndex + 1);
                if (read <= 0)
                  break;

                GetValuesFromSequences(request, currentIndex + 1, storage, read);
                currentIndex += read;
              }
              if (request.Data.Last().TimeAxisBuffer.Count > 0)
              {
                DateTime newStart = GetTimeFromIndex(lastIndex, file);
                DateTime newEnd = GetTimeFromIndex(currentIndex, file) + GetElapsedAtIndex(currentIndex, file).TimeSpan;
                if (rememberStart == DateTime.MinValue || newStart < rememberStart)
                  rememberStart = newStart;
                if (rememberEnd == DateTime.MinValue || newEnd > rememberEnd)
                  rememberEnd = newEnd;
              }
              else
              {
                request.Data.RemoveAt(request.Data.Count - 1);
              }
            }
          }
          finally
          {
            CloseStorage(storage);
          }
        }
      }
    }

    private static (DateTime, DateTime) ClipMarkersAtGraphBorders(Measurement measurement, DataRequestData graphData, List<Marker> exclusionsRemoved)
    {
      if (graphData?.TimeAxisBuffer.Count == 0)
        return (DateTime.MinValue, DateTime.MinValue);

      DateTime graphRangeStart = graphData != null ? graphData.TimeAxisBuffer.Values.First().First() : DateTime.MinValue;
      DateTime graphRangeEnd = graphData != null ? graphData.TimeAxisBuffer.Values.First().Last() : DateTime.MinValue;
      if (graphData != null)
        graphRangeEnd += GetElapsedAtIndex(graphData.TimeAxisBuffer.Values.First().Count - 1, graphData.IndexMap.FilePath).TimeSpan;
      var MarkerHittingGraphEnd = exclusionsRemoved.FirstOrDefault(m => graphData != null && m.StartTime < graphRangeEnd && m.EndTime > graphRangeEnd); // Test Case 1111419-4.mchz - n-2-3: delay in file
      if (MarkerHittingGraphEnd != null)
      {
        exclusionsRemoved.Insert(exclusionsRemoved.IndexOf(MarkerHittingGraphEnd), new Marker() { StartDateTimeOffset = MarkerHittingGraphEnd.StartDateTimeOffset, EndDateTimeOffset = new DateTimeOffset(graphRangeEnd.Ticks, measurement.TimeOffset) });
        exclusionsRemoved[exclusionsRemoved.IndexOf(MarkerHittingGraphEnd)] = new Marker() { StartDateTimeOffset = new DateTimeOffset(graphRangeEnd.Ticks, measurement.TimeOffset), EndDateTimeOffset = MarkerHittingGraphEnd.EndDateTimeOffset };
      }

      MarkerHittingGraphEnd = exclusionsRemoved.FirstOrDefault(m => graphData != null && m.StartTime < graphRangeStart && m.EndTime > graphRangeStart);
      if (MarkerHittingGraphEnd != null)
      {
        exclusionsRemoved.Insert(exclusionsRemoved.IndexOf(MarkerHittingGraphEnd), new Marker() { StartDateTimeOffset = MarkerHittingGraphEnd.StartDateTimeOffset, EndDateTimeOffset = new DateTimeOffset(graphRangeStart.Ticks, measurement.TimeOffset) });
        exclusionsRemoved[exclusionsRemoved.IndexOf(MarkerHittingGraphEnd)] = new Marker() { StartDateTimeOffset = new DateTimeOffset(graphRangeStart.Ticks, measurement.TimeOffset), EndDateTimeOffset = MarkerHittingGraphEnd.EndDateTimeOffset };
      }
      return (graphRangeStart, graphRangeEnd);
    }

    private static long ReadDataQuality(IEnumerable<Sequence<DataQuality>> sequensesList)
    {
      long bitmask = 0;
      foreach (Sequence<DataQuality> s in sequensesList)
      {
        if (s.Deviations == null)
          continue;
        foreach (Deviation<DataQuality> d in s.Deviations.ToList<Deviation<DataQuality>>())
        {
          bitmask |= (int)d.Value.Validity;
        }
      }
      return bitmask;
    }

    private static (long, long) ReadStopAndElapsedTime(IEnumerable<Sequence<BKTimeSpan>> sequenses)
    {
      List<Sequence<BKTimeSpan>> sequenceList = sequenses.ToList();
      long stopTime = 0, elapsedTime = 0;
      Sequence<BKTimeSpan> sequence = sequenceList.FirstOrDefault(x => x.Name == "StopTime");
      if (sequence != null)
      {
        if (!sequence.IndexMapping.InitialValue.HasValue)
          throw new ArgumentException("This sequence is corrupt - Indexmapping misses InitialValue");
        stopTime = (long)sequence.IndexMapping.InitialValue.Value.TimeSpan.TotalSeconds;
      }
      sequence = sequenceList.FirstOrDefault(x => x.Name == "ElapsedTime");
      if (sequence != null)
      {
        if (!sequence.IndexMapping.InitialValue.HasValue)
          throw new ArgumentException("This sequence is corrupt - Indexmapping misses InitialValue");
        elapsedTime = (long)sequence.IndexMapping.InitialValue.Value.TimeSpan.TotalSeconds;
      }
      return (stopTime, elapsedTime);
    }

    private static void ReadGPSData(IEnumerable<Sequence<double>> sequenses, Measurement measurement)
    {
      Sequence<double> sequence = sequenses.FirstOrDefault(x => x.Name == "Latitude");
      if (sequence != null && sequence.Data[0, 0] != double.MinValue)
        measurement.Latitude = (double)sequence.Data[0, 0];
      sequence = sequenses.FirstOrDefault(x => x.Name == "Longitude");
      if (sequence != null && sequence.Data[0, 0] != double.MinValue)
        measurement.Longitude = (double)sequence.Data[0, 0];
      sequence = sequenses.FirstOrDefault(x => x.Name == "Altitude");
      if (sequence != null && sequence.Data[0, 0] != double.MinValue)
        measurement.Altitude = (double)sequence.Data[0, 0];
      sequence = sequenses.FirstOrDefault(x => x.Name == "LatitudePrecision");
      if (sequence != null && sequence.Data[0, 0] != double.MinValue)
        measurement.LatitudePrecision = (double)sequence.Data[0, 0];
      sequence = sequenses.FirstOrDefault(x => x.Name == "LongitudePrecision");
      if (sequence != null && sequence.Data[0, 0] != double.MinValue)
        measurement.LongitudePrecision = (double)sequence.Data[0, 0];
    }

    /// <summary>
    /// A reverberation measurement's total file holds the generator's on samples (start and end,
    /// the end being the switch-off sample the decay starts at) and the decay length as one-value
    /// sequences; they are kept on the measurement for the reverberation calculation.
    /// </summary>
    private static void ReadGeneratorSamples(IEnumerable<Sequence> sequences, Measurement measurement)
    {
      foreach (Sequence sequence in sequences)
      {
        if (sequence.Name != "GeneratorOnSamplesStart" && sequence.Name != "GeneratorOnSamplesEnd" && sequence.Name != "DecayLength")
          continue;
        object value = sequence.Data?.AsVector?.Cast<object>().FirstOrDefault();
        if (value is not IConvertible)
          continue;
        long samples = Convert.ToInt64(value);
        if (sequence.Name == "GeneratorOnSamplesStart")
          measurement.GeneratorOnSamplesStart = samples;
        else if (sequence.Name == "GeneratorOnSamplesEnd")
          measurement.GeneratorOnSamples = samples;
        else
          measurement.DecayLength = samples;
      }
    }

    public static void ReadGPSDataFromMeasToGeneratedMeas(Measurement measurement, Measurement baseMeasurement)
    {
      string[] files = Directory.GetFiles(baseMeasurement.MeasurementFilesPath);
      string generatedMeasurementFile1 = files.FirstOrDefault(f => f.EndsWith(".total.peltavel") && !f.EndsWith(".base.total.peltavel"));
      if (string.IsNullOrEmpty(generatedMeasurementFile1))
        return; // The measurement file does not exist, since the file generation is ongoing.
      using (var storage = Storage.Open(generatedMeasurementFile1, StreamMode.RandomRead, false))
      {
        ReadGPSData(storage.Tables.First().Sequences.OfType<Sequence<double>>(), measurement);
      }
    }

    private static void AddParameterConfigurations(IndexMap indexMap, Storage storage)
    {
      foreach (Sequence sequence in storage.FirstTable.Sequences)
      {
        if (sequence is Sequence<DataQuality> || sequence is Sequence<BKTimeSpan> || IsGeoData(sequence))
          continue;

        if (sequence.Name == "GeneratorOnSamplesStart" || sequence.Name == "GeneratorOnSamplesEnd" || sequence.Name == "DecayLength")
          continue;

        if (!sequence.Name.ToUpperInvariant().Contains("CPB"))
          indexMap.TotalBroadBandSequences.Add(CreateDescription(storage, sequence));
        else
          indexMap.TotalSpectrumSequences.Add(CreateDescription(storage, sequence));
      } 
    }

    public static List<ParameterConfiguration> GetKnownParameters(string projectPath, bool showFastData)
    {
      List<ParameterConfiguration> parameters = new List<ParameterConfiguration>();
      foreach (IndexMap i in GetIndexMaps().Values)
      {
        if (!i.FilePath.StartsWith(projectPath) || !File.Exists(i.FilePath))
          continue;

        if (showFastData && !i.FilePath.EndsWith("fastloggingbb.peltavel"))
          continue;

        foreach (ParameterConfiguration sequence in i.TotalBroadBandSequences.Where(s => !s.Name.Contains("Mov")))
          if (!parameters.Any(s => s.Name == sequence.Name))
            parameters.Add(sequence);        
      }
      parameters.Sort(new ParameterConfigurationSorter());
      return parameters;
    }

    public static List<ParameterConfiguration> GetKnownSpectrumParameters(string projectPath)
    {
      List<ParameterConfiguration> parameters = new List<ParameterConfiguration>();
      foreach (IndexMap i in GetIndexMaps().Values)
      {
        if (!i.FilePath.StartsWith(projectPath))
          continue;

        foreach (ParameterConfiguration sequence in i.TotalSpectrumSequences)
          if (!parameters.Any(s => s.Name == sequence.Name))
            parameters.Add(sequence);
      }
      parameters.Sort(new ParameterConfigurationSorter());
      return parameters;
    }

    private static Dictionary<string, IndexMap> GetIndexMaps()
    {
      if (UseLocalIndexmaps != null && UseLocalIndexmaps.Value)
        return ThreadLocalIndexMaps.Value;
      else
        return IndexMaps;
    }

    public static void RemoveOldIndexMaps()
    {
      var toBeRemoved = GetIndexMaps().Keys.Where(i => !File.Exists(i)).ToList();
      foreach (var item in toBeRemoved)
        GetIndexMaps().Remove(item);
    }
    
    public static IndexMap GetIndexMap(string storagePath)
    {
      if (string.IsNullOrEmpty(storagePath))
        return null;

      if (GetIndexMaps().ContainsKey(storagePath))
        return GetIndexMaps()[storagePath];
      else
      {
        using (Storage storage = Storage.Open(storagePath, StreamMode.RandomRead, storagePath.EndsWith(".total.peltavel"), null))
        {
          return GetIndexMap(storage);
        }
      }
    }
  }
}
