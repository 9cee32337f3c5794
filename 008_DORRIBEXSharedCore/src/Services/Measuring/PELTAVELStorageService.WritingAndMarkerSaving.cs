/*
 * Writes measurement data and markers into PELTAVEL storage files. CreatePELTAVELFile lays out one
 * table per distinct logging period, each with a linear time index and one short-valued sequence
 * per parameter, and returns empty per-parameter buffers along with the computed start time.
 * SaveValues appends live broadband or spectrum values, converted with GetdB100, to the matching
 * sequence of the open storage while holding LockObject. The marker methods align marker bounds
 * with the logging file's index grid, then write a marker file that has one annotation sequence
 * per marker name at millisecond resolution, merging ranges that overlap.
 */
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using OxyPlot;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System.IO;
using System.Reactive.Linq;

namespace DORRIBEX.Shared.Core.Services.Measuring;

public partial class PELTAVELStorageService : IMeasurementStorageService
{
    #region Helper

    /// <summary>
    /// Returns, in order: one timestamp list per distinct period, empty broadband buffers, empty
    /// spectrum buffers, and the start time of the first table. The buffers are keyed by copies of
    /// the input parameters, not by the inputs themselves.
    /// </summary>
    private static (Dictionary<ParameterConfiguration, List<DateTime>>, DictionaryWithCollection<ParameterConfiguration, float>, DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>, DateTimeOffset) CreatePELTAVELFile(Storage storage, IEnumerable<ParameterConfiguration> parameters, DateTimeOffset firstDataTime)
    {
        // A single clock source holds every table, one table per period group.
        ClockSource clockSource = storage.AddClockSource();
        // Only the first group's table gets a start time, set one period before firstDataTime. For
        // example, first data at 10:00:01 with a 1 s period gives a start of 10:00:00. GroupBy
        // yields groups in order of each period's first appearance, so the first parameter's
        // period decides the start.
        var first = false;
        var startDateTime = DateTimeOffset.MinValue;
        var valuesAveragingCounter = new Dictionary<ParameterConfiguration, List<DateTime>>();
        var broadbandValues = new DictionaryWithCollection<ParameterConfiguration, float>();
        var cpbSpectrumValues = new DictionaryWithCollection<ParameterConfiguration, CPBSpectrum>();
        var groups = parameters.GroupBy(p => p.PeriodTime);
        foreach (var group in groups)
        {
            var table = clockSource.AddTable();
            var period = group.Key;
            if (!first)
            {
                startDateTime = firstDataTime.Subtract(period.TimeSpan);
                StartTime startTime = new StartTime(startDateTime, new BKTimeSpan());
                table.StartTime = startTime;
                first = true;
            }

            var tableName = GetTableName(period);
            // The linear index sequence with LinearDelta equal to the period makes row n stand for
            // start plus n periods.
            Sequence<BKTimeSpan> indexSequence = table.AddSequence<BKTimeSpan>(FunctionType.LinearIndex, tableName, IndexMappingType.Linear, true);
            indexSequence.IndexMapping.LinearDelta = period;

            foreach (ParameterConfiguration ofd in group)
            {
                // Each parameter gets its own explicitly indexed short sequence, named after the
                // parameter so SaveValues can find it by name.
                var sequence = table.AddSequence<short>(ofd.FunctionType, ofd.Name, IndexMappingType.Explicit, false);
                sequence.AcousticalWeighting = new AcousticalWeightingDescriptorGroup(sequence) { AcousticalWeighting = ofd.Weighting };
                // A parameter without an axis is treated as broadband. One with an axis gets a CPB
                // data axis and a spectrum buffer instead.
                if (ofd.AxisConfiguration == null)
                {
                    ParameterConfiguration parameter = new ParameterConfiguration() { Name = ofd.Name, FunctionType = ofd.FunctionType, PeriodTime = period, CompressionFactor = 1, AveragingMode = ofd.AveragingMode, Weighting = ofd.Weighting, LocalName = ofd.LocalName };
                    broadbandValues.Add(parameter, new System.Collections.ObjectModel.ObservableCollection<float>());
                    // Only the first parameter seen for a period gets a timestamp list, so the
                    // dictionary ends up with one entry per period.
                    if (valuesAveragingCounter.All(t => t.Key.PeriodTime != parameter.PeriodTime))
                        valuesAveragingCounter.Add(parameter, new List<DateTime>());
                }
                else
                {
                    var axis = ofd.AxisConfiguration;
                    Sequence<short> sequence2 = sequence;
                    sequence2.DataAxis = new DataAxisDescriptorGroup<short>(sequence)
                    {
                        CpbBaseSystem = axis.BaseSystem,
                        CpbFirstBand = axis.FirstValue,
                        Length = axis.Length,
                        CpbNumberFractions = axis.NoOfFractions
                    };
                    ParameterConfiguration parameter = new ParameterConfiguration() { Name = ofd.Name, FunctionType = ofd.FunctionType, PeriodTime = period, CompressionFactor = 1, AveragingMode = ofd.AveragingMode, Weighting = ofd.Weighting, LocalName = ofd.LocalName };
                    cpbSpectrumValues.Add(parameter, new System.Collections.ObjectModel.ObservableCollection<CPBSpectrum>());
                    if (valuesAveragingCounter.All(t => t.Key.PeriodTime != parameter.PeriodTime))
                        valuesAveragingCounter.Add(parameter, new List<DateTime>());
                }
            }
        }
        // Persists the table and sequence layout before any values are written.
        storage.Save(false);
        return (valuesAveragingCounter, broadbandValues, cpbSpectrumValues, startDateTime);
    }

    /// <summary>
    /// Maps a period to a table name. Anything at or below 16 ms is treated as broadband fast
    /// logging, while 63 ms, 1 s and 14 s must match exactly. Any other period, such as 0.5 s,
    /// falls back to "LoggingInterval", the same name used for 1 s.
    /// </summary>
    private static string GetTableName(BKTimeSpan delta)
    {
        if (delta.TimeSpan <= System.TimeSpan.FromSeconds(0.016)) return "BBFastLoggingInterval";
        if (delta.TimeSpan == System.TimeSpan.FromSeconds(0.063)) return "CPBFastLoggingInterval";
        if (delta.TimeSpan == System.TimeSpan.FromSeconds(1)) return "LoggingInterval";
        if (delta.TimeSpan == System.TimeSpan.FromSeconds(14)) return "ElapsedTime";
        return "LoggingInterval";
    }

    #endregion Helper

    #region Live-Data

    /// <summary>
    /// Writes only when storage is open and in a random write or modify mode. Otherwise the call
    /// does nothing.
    /// </summary>
    public void SaveValues(MeasurementValues values)
    {
        lock (LockObject)
        {
            var storage = _measurementStorage;
            if (storage != null && (storage.AccessMode == StreamMode.RandomWrite || storage.AccessMode == StreamMode.RandomModify))
            {
                if (values.Broadband != null)
                {
                    BroadbandValue broadband = values.Broadband;
                    float value = broadband.Value;
                    var paramName = broadband.ParameterName;
                    // If no short sequence matches the broadband name, the whole call returns
                    // here. That skips the spectrum write and the Flush as well.
                    if (storage.Sequences.FirstOrDefault(s => s.Name == paramName) is not Sequence<short> sequence) return;
                    sequence.WriteDirect(new[] { GetdB100(value) }, 0, 1, -1L);
                }
                if (values.CPBSpectrum != null)
                {
                    CPBSpectrum spectrum = values.CPBSpectrum;
                    var values2 = values.CPBSpectrum.Values;
                    var paramName2 = spectrum.ParameterName;
                    if (storage.Sequences.FirstOrDefault(s => s.Name == paramName2) is not Sequence<short> sequence2) return;
                    // Each band level is converted separately, and the resulting array is written
                    // in one call with the same arguments as the broadband case.
                    short[] values3 = values2.Select((float v) => GetdB100(v)).ToArray();
                    sequence2.WriteDirect(values3, 0, 1, -1L);
                }
                // Flushes after each call so the values written so far reach the file.
                storage.Flush();
            }
        }
    }

    #endregion Live-Data

    #region Markers

    /// <summary>
    /// Moves a marker's start and end onto the logging file's time grid and clamps both to the
    /// measurement's own start and end. In fast-data projects, only Total and TotalMinusExclude
    /// markers are adjusted unless force is set.
    /// </summary>
    public static void AdjustMarkerToMeasurementPoints(Measurement measurement, Marker marker, bool loading = false, bool force = false)
    {
        if (measurement == null || marker == null) return;
        if (!force && measurement.Project != null && measurement.Project.ShowFastData && marker.MarkerType != BKMarkerType.Total && marker.MarkerType != BKMarkerType.TotalMinusExclude) return;
        string loggingFile = GetLoggingFile(measurement);
        if (loggingFile == null) return;
        long start = GetIndexFromTime(marker.StartTime, loggingFile, false);
        DateTime time = GetTimeFromIndex(start, loggingFile);
        // The start becomes the grid time of the looked-up index, but never earlier than the
        // measurement start.
        marker.StartDateTimeOffset = new DateTimeOffset(time > measurement.StartDateTimeOffset.DateTime ? time : measurement.StartDateTimeOffset.DateTime, measurement.TimeOffset);
        // Subtracting 1 ms means an end lying exactly on a boundary is looked up as the last
        // millisecond of the interval before it, not the next one. The end then becomes that
        // interval's start plus its elapsed time, capped at the measurement end.
        long end = GetIndexFromTime(marker.EndTime - System.TimeSpan.FromMilliseconds(1), loggingFile, false);
        DateTime endTime = GetTimeFromIndex(end, loggingFile) + GetElapsedAtIndex(end, loggingFile).TimeSpan;
        marker.EndDateTimeOffset = new DateTimeOffset(endTime < measurement.EndDateTimeOffset.DateTime ? endTime : measurement.EndDateTimeOffset.DateTime, measurement.TimeOffset);
        // While loading, the high-resolution bounds read from file are kept. Otherwise they are
        // overwritten with the aligned bounds.
        if (!loading)
        {
            marker.StartDateTimeOffsetHighRes = marker.StartDateTimeOffset;
            marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset;
        }
    }

    /// <summary>
    /// Saves markers for a measurement.
    /// </summary>
    public static void SaveMarkers(Measurement measurement, List<Marker> markerSetup)
    {
        if (!measurement.Initialized) measurement.Initialize();
        SaveMarkers(measurement.MeasurementFolder, measurement, measurement.Markers, markerSetup);
    }

    /// <summary>
    /// Saves markers for a measurement.
    /// </summary>
    public static void SaveMarkers(string folder, Measurement measurement, List<Marker> markersToWrite, List<Marker> markerSetup)
    {
        if (!measurement.Initialized) measurement.Initialize();
        // A null list means the measurement's own markers are written.
        if (markersToWrite == null) markersToWrite = measurement.Markers;
        var folderNormalized = NormalizePath(folder);
        string text = Path.Combine(folderNormalized, MarkerFileName);
        var dir = Path.GetDirectoryName(text);
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        // Before the file is rewritten, every file in the folder whose path contains the marker
        // file name is deleted, not just the exact file.
        if (File.Exists(text))
        {
            var files = Directory.GetFiles(folderNormalized);
            foreach (var file in files)
            {
                if (file.Contains(MarkerFileName))
                    File.Delete(file);
            }
        }
        using Storage storage = new Storage(text, StreamMode.RandomWrite);
        MetadataItem<int> item = new MetadataItem<int>("FileVersion", MarkerFileVersion);
        storage.Domaindata.Set(item);
        storage.ApplicationName = MvvmCross.Mvx.IoCProvider.Resolve<IAppDetails>().AppName;
        if (markerSetup != null) AddMarkerSetup(storage, markerSetup);
        ClockSource clockSource = storage.AddClockSource();
        Table table = clockSource.AddTable();
        // The table starts at the measurement start in the measurement's own offset, and all
        // marker indexes are counted from there.
        table.StartTime = new StartTime(new DateTimeOffset(measurement.StartDateTimeOffset.DateTime, measurement.TimeOffset), new BKTimeSpan());
        Sequence<BKTimeSpan> indexSequence = table.AddSequence<BKTimeSpan>(FunctionType.LinearIndex, "MarkerTime", IndexMappingType.Linear, true);
        // A 1 ms delta makes each index one millisecond after the table start.
        indexSequence.IndexMapping.LinearDelta = new BKTimeSpan(System.TimeSpan.FromMilliseconds(1));
        // Selection markers are never saved. Sorting by start before grouping keeps each name's
        // markers in start order, which the merge loop below relies on. Type and color metadata
        // come from the earliest marker of each name.
        var markerListsByName = markersToWrite.Where(m => m.MarkerType != BKMarkerType.Selection).OrderBy(m => m.StartTime).GroupBy(m => m.Name).ToList();
        foreach (var markerList in markerListsByName)
        {
            var firstMarker = markerList.First();
            Sequence<MarkerValueRecordBoolean> sequence = table.AddSequence<MarkerValueRecordBoolean>(FunctionType.GenericAnnotationIndexed, markerList.First().Name, IndexMappingType.Constant, false);
            var metaMarkerType = new MetadataItem<short>("MarkerType", (short)firstMarker.MarkerType);
            sequence.Domaindata.Set(metaMarkerType);
            var color = GeneralHelper.ToRgbString(firstMarker.MarkerBrush);
            var metaColor = new MetadataItem<string>("ColorRGB", color);
            sequence.Domaindata.Set(metaColor);
        }
        // The sequence layout is saved before any records are written into it.
        storage.Save(true);
        foreach (var markerList in markerListsByName)
        {
            var markerSequence = (Sequence<MarkerValueRecordBoolean>)table.Sequences.First(s => s.Name == markerList.First().Name && s.DataType == typeof(MarkerValueRecordBoolean));
            long startIndex = -1;
            long endIndex = -1;
            string description = string.Empty;
            foreach (var marker in markerList)
            {
                // A marker with sub-markers is written as its sub-markers, taken in their list
                // order. A marker without any is written as itself.
                List<Marker> markers = new List<Marker>(marker.SubMarkers);
                if (markers.Count() == 0)
                {
                    markers.Add(marker);
                }

                foreach (var m in markers)
                {
                    // Active markers and ranges that end before they start are skipped.
                    if ((m.IsActive || (m.EndDateTimeOffset < m.StartDateTimeOffset))) continue;
                    TimeSpan s2 = m.StartDateTimeOffsetHighRes - table.StartTime.DateTime;
                    TimeSpan e2 = m.EndDateTimeOffsetHighRes - table.StartTime.DateTime;
                    // Offsets become millisecond indexes clamped at 0. The end is rounded up when
                    // there is a sub-millisecond part: an end 1500.2 ms after the start gives 1500
                    // plus 1, so 1501.
                    long s2Index = Math.Max((long)s2.TotalMilliseconds, 0L);
                    long e2Index = Math.Max((long)e2.TotalMilliseconds + (e2.Microseconds > 0 ? 1 : 0), 0L);

                    // The first range seeds the pending record. Example: [100,200], [150,300] and
                    // [300,400] give a pending [100,300] after two ranges. The third starts at
                    // 300, which is not before 300, so [100,300] is written and [300,400] becomes
                    // pending.
                    if (startIndex == -1)
                    {
                        startIndex = s2Index;
                        endIndex = e2Index;
                        description = m.Description;
                    }

                    // A range that starts at or after the current end closes the pending record
                    // and opens a new one; an overlapping range only moves the end, merging the
                    // two and keeping the first description. The pending end is kept at the later
                    // of the two ends, so an overlapping range that ends earlier does not shorten it.
                    if (s2Index >= endIndex)
                    {
                        WriteMarkerRecord(markerSequence, startIndex, endIndex, description);
                        startIndex = s2Index;
                        endIndex = e2Index;
                        description = m.Description;
                    }
                    else
                    {
                        endIndex = Math.Max(endIndex, e2Index);
                    }
                }
            }
            // Writes the last pending range. A name whose ranges were all skipped keeps its
            // sequence but gets no records.
            if (startIndex != -1)
                WriteMarkerRecord(markerSequence, startIndex, endIndex, description);
        }
        // Flushes and closes explicitly before the using declaration disposes the storage.
        storage.Flush();
        storage.Close();
    }

    /// <summary>
    /// Writes one marker as two records: a true value with the description at the start index, then
    /// a false value with empty text at the end index.
    /// </summary>
    private static void WriteMarkerRecord(Sequence<MarkerValueRecordBoolean> markerSequence, long startIndex, long endIndex, string description)
    {
        // Truncates to two below the maximum so that the "**" suffix still fits. With a maximum of
        // 10, a 12-character description becomes 8 characters plus "**". An empty description is
        // left empty and gets no suffix.
        if (!string.IsNullOrEmpty(description) && description.Length > MarkerValueRecordBoolean.MaxAnnotationTextLength - 2)
            description = description.Substring(0, MarkerValueRecordBoolean.MaxAnnotationTextLength - 2);
        if (!string.IsNullOrEmpty(description))
            description += "**";
        MarkerValueRecordBoolean mvr = new MarkerValueRecordBoolean(true, description);
        markerSequence.Index = startIndex;
        markerSequence.WriteValue(mvr);
        mvr = new MarkerValueRecordBoolean(false, "");
        markerSequence.Index = endIndex;
        markerSequence.WriteValue(mvr);
    }

    /// <summary>
    /// Stores four string items per setup marker (name, type, color and pre-trigger), each keyed by
    /// a MarkerService key followed by the marker's zero-based position in the list.
    /// </summary>
    private static void AddMarkerSetup(Storage storage, List<Marker> markerSetup)
    {
        var i = 0;
        foreach (var marker in markerSetup)
        {
            MetadataItem<string> item = new MetadataItem<string>($"{MarkerService.MarkerSetupNameKey}{i}", marker.Name);
            storage.Domaindata.Set(item);
            item = new MetadataItem<string>($"{MarkerService.MarkerSetupTypeKey}{i}", marker.MarkerType.ToString());
            storage.Domaindata.Set(item);
            item = new MetadataItem<string>($"{MarkerService.MarkerSetupColorKey}{i}", GeneralHelper.ToRgbString(marker.MarkerBrush));
            storage.Domaindata.Set(item);
            item = new MetadataItem<string>($"{MarkerService.MarkerSetupPreTriggerKey}{i}", marker.PreTrigger.ToString());
            storage.Domaindata.Set(item);
            i++;
        }
    }

    /// <summary>
    /// Loads markers for a measurement.
    /// </summary>
    public static bool LoadMarkers(Measurement measurement)
    {
        // Reads from the measurement's own folder.
        return LoadMarkers(measurement, measurement.MeasurementFolder);
    }

    #endregion Markers
}
