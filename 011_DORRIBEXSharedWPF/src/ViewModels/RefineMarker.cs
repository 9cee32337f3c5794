using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Keeps the events a refined profile search found in a marker file of the project folder, in
    /// the layout of the measurement marker files: a millisecond index from the first event and
    /// one marker sequence with a true record at each event start and a false one at its end.
    /// </summary>
    public static class RefineMarker
    {
        public static void AddMarker(string fileName, List<(DateTime start, DateTime end, string description)> events, string directory)
        {
            if (events == null || events.Count == 0 || string.IsNullOrEmpty(directory))
                return;
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, fileName);
            if (File.Exists(path))
                File.Delete(path);

            var ordered = events.Where(e => e.end >= e.start).OrderBy(e => e.start).ToList();
            using var storage = new Storage(path, StreamMode.RandomWrite);
            var table = storage.AddClockSource().AddTable();
            var first = ordered.FirstOrDefault().start;
            table.StartTime = new StartTime(new DateTimeOffset(first), new BKTimeSpan());
            var index = table.AddSequence<BKTimeSpan>(FunctionType.LinearIndex, "MarkerTime", IndexMappingType.Linear, true);
            index.IndexMapping.LinearDelta = new BKTimeSpan(TimeSpan.FromMilliseconds(1));
            var sequence = table.AddSequence<MarkerValueRecordBoolean>(FunctionType.GenericAnnotationIndexed, Path.GetFileNameWithoutExtension(fileName), IndexMappingType.Constant, false);
            storage.Save(true);

            // Overlapping events are merged into one record (keeping the first text), as the
            // record indexes of a sequence must not go back.
            var merged = new List<(DateTime start, DateTime end, string description)>();
            foreach (var e in ordered)
            {
                if (merged.Count > 0 && e.start < merged[^1].end)
                    merged[^1] = (merged[^1].start, e.end > merged[^1].end ? e.end : merged[^1].end, merged[^1].description);
                else
                    merged.Add(e);
            }
            foreach (var (start, end, description) in merged)
            {
                var text = description ?? string.Empty;
                if (text.Length > MarkerValueRecordBoolean.MaxAnnotationTextLength)
                    text = text.Substring(0, MarkerValueRecordBoolean.MaxAnnotationTextLength);
                sequence.Index = (long)(start - first).TotalMilliseconds;
                sequence.WriteValue(new MarkerValueRecordBoolean(true, text));
                sequence.Index = (long)Math.Ceiling((end - first).TotalMilliseconds);
                sequence.WriteValue(new MarkerValueRecordBoolean(false, string.Empty));
            }
            storage.Flush();
            storage.Close();
        }
    }
}
