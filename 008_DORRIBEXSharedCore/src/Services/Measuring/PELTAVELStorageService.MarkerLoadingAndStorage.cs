/*
 * Rebuilds a measurement's markers from a marker storage file in its folder. Each boolean sequence
 * in the file is one marker channel whose true/false changes open and close marker intervals.
 * Finished intervals are either added directly or folded into an overlapping marker with the same
 * name, and the built-in Total, TotalMinusExclude and Selection markers are then made sure to
 * exist. The file also reads marker setups stored as indexed domain-data keys and reads
 * measurement metadata. It keeps a static, reference-counted cache of open storages: while
 * StorageCachingInProgress is raised, GetStorage hands out shared instances and CloseStorage
 * defers closing until the count falls back to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using PRIROLOR.Platform.Data;
using PRIROLOR.Platform.Data.Peltavel;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.MarkerCalculation;

namespace DORRIBEX.Shared.Core.Services.Measuring
{
    public partial class PELTAVELStorageService : IMeasurementStorageService
    {
        #region Properties
        private static readonly int _bufferSize = 400;
        private static readonly object LockObject = new object();
        public static readonly string MarkerFileName = "markers.peltavel";
        /// <summary>
        /// Highest marker file version this code reads; files with a larger FileVersion are
        /// rejected. Version 1 stores marker positions in seconds, and any other version in
        /// milliseconds.
        /// </summary>
        private static int MarkerFileVersion = 2;
        public static Dictionary<string, IndexMap> IndexMaps = new Dictionary<string, IndexMap>();
        #endregion
        #region Markers
        /// <summary>
        /// Always replaces measurement.Markers with a new list first. It returns false, without
        /// adding the built-in markers, when the file is newer than MarkerFileVersion or has no
        /// table with a MarkerTime sequence. A missing file is not an error: only the built-in
        /// markers are added and the result is true.
        /// </summary>
        public static bool LoadMarkers(Measurement measurement, string folder)
        {
            measurement.Markers = new List<Marker>();
            string markerFileName = Path.Combine(folder, MarkerFileName);
            if (File.Exists(markerFileName))
            {
                using (Storage? markerStorage = Storage.Open(markerFileName, PRIROLOR.Platform.Data.Peltavel.StreamMode.RandomRead, true))
                {
                    // A file without a FileVersion entry gets -1, which passes the version check
                    // and is then read with millisecond positions.
                    int fileVersion = markerStorage.Domaindata.Contains("FileVersion") ? (int)markerStorage.Domaindata.First(d => d.Name == "FileVersion").Value : -1;
                    if (fileVersion > MarkerFileVersion)
                    {
                        // File was written by a newer version, do not load it.
                        return false;
                    }
                    // marker start and end values are stored in sequences in "MarkerTime" table
                    Table? markers = markerStorage.Tables.FirstOrDefault(t => t.Sequences.FirstOrDefault(s => s.Name == "MarkerTime") != null);
                    // This table supplies both the StartTime that all deviation indices are offset
                    // from and the length passed to each sequence read.
                    if (markers == null)
                    {
                        return false;
                    }
                    // get Markersetups
                    int setupCounter = 0;
                    List<Marker> setup = new List<Marker>();
                    // Setup entries are stored under the key prefixes followed by 0, 1, 2 and so
                    // on, and the loop stops at the first missing name index, so a gap ends the
                    // list. The type and color keys must exist for every index, or First throws.
                    // The pre-trigger key is optional, defaults to 0 and is stored as a string
                    // that int.Parse must accept.
                    while (markerStorage.Domaindata.Contains($"{MarkerService.MarkerSetupNameKey}{setupCounter}"))
                    {
                        var name = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupNameKey}{setupCounter}").Value;
                        var type = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupTypeKey}{setupCounter}").Value;
                        var color = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupColorKey}{setupCounter}").Value;
                        var preTrigger = markerStorage.Domaindata.FirstOrDefault(d => d.Name == $"{MarkerService.MarkerSetupPreTriggerKey}{setupCounter}");
                        setup.Add(new Marker(null, name, type, color, "", preTrigger == null ? 0 : int.Parse((string)preTrigger.Value)));
                        setupCounter++;
                    }
                    measurement.AddLoadedMarkerSetup(setup);
                    // Only the value changes of each channel are read, so each deviation marks an
                    // on or off transition at its index.
                    foreach (Sequence sequence in markerStorage.Sequences.Where(s => s.DataType == typeof(MarkerValueRecordBoolean)))
                    {

                        DeviationList<MarkerValueRecordBoolean> deviationList = new DeviationList<MarkerValueRecordBoolean>();
                        sequence.ReadDirect(deviationList, (int)markers.Length);

                        string name = sequence.Name;
                        BKMarkerType markerType = (BKMarkerType)(short)sequence.Domaindata.First(d => d.Name == "MarkerType").Value;
                        string? color = (string?)sequence.Domaindata.FirstOrDefault(d => d.Name == "ColorRGB")?.Value;
                        List<Marker> markerStarted = new List<Marker>();

                        foreach (Deviation<MarkerValueRecordBoolean>? deviation in deviationList)
                        {
                            // Example: index 5 gives table start + 5 s when fileVersion is 1, and
                            // table start + 5 ms for any other version.
                            DateTimeOffset dto = markers.StartTime.DateTime + (fileVersion == 1 ? TimeSpan.FromSeconds(deviation.Index) : TimeSpan.FromMilliseconds(deviation.Index));

                            // -- marker posted --
                            if (deviation.Value.Value == true)
                            {
                                // new marker: create instance, add but do not finalize quite yet
                                Marker marker = new()
                                {
                                    StartDateTimeOffsetHighRes = dto,
                                    StartDateTimeOffset = dto,
                                    MarkerType = markerType,
                                    Name = name,
                                    MarkerBrush = color.ToColor(','),
                                    Description = deviation.Value.AnnotationText
                                };
                                // remove any trailing "*" from the comment text
                                while (marker.Description != null && marker.Description.EndsWith("*")) marker.Description = marker.Description.Substring(0, marker.Description.Length - 1);


                                // does the same marker overlap in time? -> finalize it
                                Marker? m = markerStarted.FirstOrDefault(m => m.MarkerType == markerType && m.Name == name);
                                // A second "on" without an "off" in between closes the still-open
                                // marker of the same type and name at this timestamp, so at most
                                // one marker per type and name is open at a time.
                                if (m != null)
                                {
                                    m.EndDateTimeOffsetHighRes = m.EndDateTimeOffset = dto;
                                    // Each finished marker is adjusted first, then merged or
                                    // added, then removed from the open list; the same order is
                                    // used on all three close paths.
                                    AdjustMarkerToMeasurementPoints(measurement, m, true);
                                    MergeFastMarkersIfneeded(measurement, m);
                                    markerStarted.Remove(m);
                                }

                                // put the new marker (not finalized yet) into the collection
                                markerStarted.Add(marker);
                            }

                            // -- marker discarded --
                            else
                            {
                                // find the started same marker to finalize its end timestamp
                                Marker? marker = markerStarted.FirstOrDefault(m => m.MarkerType == markerType && m.Name == name);
                                // An "off" with no matching open marker is ignored.
                                if (marker != null)
                                {
                                    marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset = dto;
                                    AdjustMarkerToMeasurementPoints(measurement, marker, true);
                                    MergeFastMarkersIfneeded(measurement, marker);
                                    markerStarted.Remove(marker);
                                }
                            }
                        }

                        // markers still open when the sequence ends last until the measurement end
                        foreach (Marker openMarker in markerStarted)
                        {
                            // Markers still open when the channel's data ends are closed at the
                            // measurement end.
                            openMarker.EndDateTimeOffsetHighRes = openMarker.EndDateTimeOffset = measurement.EndDateTimeOffset;
                            AdjustMarkerToMeasurementPoints(measurement, openMarker, true);
                            MergeFastMarkersIfneeded(measurement, openMarker);
                        }
                    }
                }
            }

            // The built-in markers are looked up by type after all loaded markers are in place, so
            // a loaded marker of the same type is reused instead of duplicated.
            Marker? total_ = measurement.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.TotalMinusExclude);
            if (total_ == null)
            {
                total_ = new Marker()
                {
                    MarkerType = BKMarkerType.TotalMinusExclude,
                    StartDateTimeOffset = measurement.StartDateTimeOffset,
                    StartDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                    EndDateTimeOffset = measurement.EndDateTimeOffset,
                    EndDateTimeOffsetHighRes = measurement.EndDateTimeOffset,
                    ElapsedTime = TimeSpan.FromSeconds(measurement.ElapsedTime)
                };
                measurement.AddMarker(total_, false);
            }
            // Whether found or newly created, both total markers get these fixed names and a brush
            // with alpha 0, which is fully transparent.
            total_.Name = "BKMarkerType.TotalMinusExclude";
            total_.MarkerBrush = System.Drawing.Color.FromArgb(0, 0, 0, 0);

            Marker? total = measurement.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.Total);
            if (total == null)
            {
                total = new Marker()
                {
                    MarkerType = BKMarkerType.Total,
                    Name = "Total",
                    StartDateTimeOffset = measurement.StartDateTimeOffset,
                    StartDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                    EndDateTimeOffset = measurement.EndDateTimeOffset,
                    EndDateTimeOffsetHighRes = measurement.EndDateTimeOffset,
                    ElapsedTime = TimeSpan.FromSeconds(measurement.ElapsedTime)
                };
                measurement.AddMarker(total, false);
            }
            total.Name = "BKMarkerType.Total";
            total.MarkerBrush = System.Drawing.Color.FromArgb(0, 0, 0, 0);

            Marker? selection = measurement.Markers.FirstOrDefault(m => m.MarkerType == BKMarkerType.Selection);
            if (selection == null)
            {
                // A new Selection starts with zero length at the measurement start. Unlike the
                // totals, an existing Selection keeps its name and brush.
                selection = new Marker()
                {
                    MarkerType = BKMarkerType.Selection,
                    Name = string.Empty,
                    StartDateTimeOffset = measurement.StartDateTimeOffset,
                    StartDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                    EndDateTimeOffset = measurement.StartDateTimeOffset,
                    EndDateTimeOffsetHighRes = measurement.StartDateTimeOffset,
                    ElapsedTime = TimeSpan.FromSeconds(0.0),
                    MarkerBrush = BKColors.PrimaryGrey
                };
                measurement.AddMarker(selection, false);
            }
            return true;
        }

        /// <summary>
        /// While ShowFastData is off, a marker overlapping any existing marker with the same name,
        /// of any type, is folded into the first such match instead of being added. On the first
        /// fold, a copy of the original is placed in SubMarkers so the list holds every part.
        /// Example: existing 10:00–10:05 and new 10:03–10:08 give 10:00–10:08 with SubMarkers [copy
        /// 10:00–10:05, new]. Only the non-HighRes start and end are widened here.
        /// </summary>
        private static void MergeFastMarkersIfneeded(Measurement measurement, Marker marker)
        {
            if (!measurement.Project.ShowFastData)
            {
                // are there any overlapping markers with the same name?
                Marker? overlappingMarker = measurement.Markers.FirstOrDefault(m => m.Name == marker.Name && Overlaps(marker.StartTime, marker.EndTime, m.StartTime, m.EndTime == DateTime.MaxValue ? DateTime.MaxValue : m.EndTime));
                if (overlappingMarker != null)
                {
                    // first time: add a copy of the original marker to SubMarkers
                    if (overlappingMarker.SubMarkers.Count() == 0) overlappingMarker.SubMarkers.Add(new Marker()
                    {
                        StartDateTimeOffsetHighRes = overlappingMarker.StartDateTimeOffsetHighRes,
                        StartDateTimeOffset = overlappingMarker.StartDateTimeOffset,
                        EndDateTimeOffsetHighRes = overlappingMarker.EndDateTimeOffsetHighRes,
                        EndDateTimeOffset = overlappingMarker.EndDateTimeOffset,
                        MarkerType = overlappingMarker.MarkerType,
                        Name = overlappingMarker.Name,
                        MarkerBrush = overlappingMarker.MarkerBrush,
                        Description = overlappingMarker.Description,
                    });
                    // if overlapping marker found: 
                    // - use the earliest of both starttimes
                    // - use the latest of both endtimes
                    // - add the new marker to SubMarkers
                    overlappingMarker.StartDateTimeOffset = overlappingMarker.StartDateTimeOffset < marker.StartDateTimeOffset ? overlappingMarker.StartDateTimeOffset : marker.StartDateTimeOffset;
                    overlappingMarker.EndDateTimeOffset = overlappingMarker.EndDateTimeOffset > marker.EndDateTimeOffset ? overlappingMarker.EndDateTimeOffset : marker.EndDateTimeOffset;
                    overlappingMarker.SubMarkers.Add(marker);
                }
                else
                {
                    // No overlap found, so the marker stands on its own; with ShowFastData on,
                    // every marker takes the same direct-add path.
                    measurement.AddMarker(marker, true);
                }
            }
            else measurement.AddMarker(marker, true);
        }
        #endregion

        /// <summary>
        /// Shares the static LockObject with any other code that locks on it. Clearing the field
        /// makes a repeated call do nothing through the null-conditional.
        /// </summary>
        public void Close()
        {
            lock (LockObject)
            {
                _measurementStorage?.Close();
                _measurementStorage = null;
            }
        }

        /// <summary>
        /// The Uri constructor accepts an absolute path or a file URI, and LocalPath turns it back
        /// into a local path. Trimming trailing separators makes "C:\data\" and "C:\data" compare
        /// equal. A relative path makes the Uri constructor throw a UriFormatException.
        /// </summary>
        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(new Uri(path).LocalPath)
                       .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static short GetdB100(float value)
        {
            // Scales to hundredths and rounds halves away from zero; for example, 0.125 becomes
            // 12.5 and then 13, and -0.125 becomes -13. The cast to short only holds values
            // between -327.68 and 327.67 without overflow.
            return (short)Math.Round(value * 100.0f, 0, MidpointRounding.AwayFromZero);
        }

        #region ReadMeasurementMetaData
        /// <summary>
        /// Opens the file for random reading and keeps only the second element of the tuple
        /// returned by ReadPeltavelFile. The storage is disposed before the caller uses the result.
        /// </summary>
        public static DictionaryWithCollection<ParameterConfiguration, float> ReadMeasurementMetaData(string file, Measurement meas)
        {
            using (Storage metaDataStorage = Storage.Open(file, PRIROLOR.Platform.Data.Peltavel.StreamMode.RandomRead, true))
            {
                var (_, allResults, _, _, _, _, _, _) = ReadPeltavelFile(metaDataStorage, meas, false);
                return allResults;
            }
        }

        /// <summary>
        /// Returns an empty list when the file does not exist. FileVersion 0 returns
        /// MarkerService's default setup instead of reading entries. A file without FileVersion
        /// (-1) still goes through the indexed-key loop, which yields an empty list when no entries
        /// are present.
        /// </summary>
        public static List<Marker> LoadMarkerSetup(string file)
        {
            if (!File.Exists(file)) return new List<Marker>();

            //older versions may not have marker setups
            List<Marker> setup = new List<Marker>();
            using (Storage markerStorage = Storage.Open(file, PRIROLOR.Platform.Data.Peltavel.StreamMode.RandomRead, false))
            {
                int fileVersion = markerStorage.Domaindata.Contains("FileVersion") ? (int)markerStorage.Domaindata.First(d => d.Name == "FileVersion").Value : -1;

                if (fileVersion == 0)
                {
                    return MarkerService.GetDefaultMarkerSetup(fileVersion);
                }

                int setupCounter = 0;

                // Same indexed-key layout and stopping rule as the setup loop in LoadMarkers: the
                // name key decides whether to continue, and the type and color keys are required.
                while (markerStorage.Domaindata.Contains($"{MarkerService.MarkerSetupNameKey}{setupCounter}"))
                {
                    var name = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupNameKey}{setupCounter}").Value;
                    var type = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupTypeKey}{setupCounter}").Value;
                    var color = (string)markerStorage.Domaindata.First(d => d.Name == $"{MarkerService.MarkerSetupColorKey}{setupCounter}").Value;
                    var preTrigger = markerStorage.Domaindata.FirstOrDefault(d => d.Name == $"{MarkerService.MarkerSetupPreTriggerKey}{setupCounter}");
                    setup.Add(new Marker(null, name, type, color, "", preTrigger == null ? 0 : int.Parse((string)preTrigger.Value)));
                    setupCounter++;
                }
            }

            return setup;
        }
        #endregion
        /// <summary>
        /// The getter returns the stored flag, while the setter works as a counter: each true adds
        /// one and each false subtracts one. Example: true, true, false leaves the count at 1 and
        /// caching stays on. One more false brings it to 0, which closes every cached storage and
        /// empties the cache.
        /// </summary>
        public static bool StorageCachingInProgress
        {
            get => _storageCachingInProgress;
            set
            {
                _storageCachingCounter += value ? 1 : -1;
                _storageCachingInProgress = _storageCachingCounter > 0;
                if (_storageCachingCounter == 0)
                {
                    foreach (var storage in StorageCache.Values)
                        storage.Close();
                    StorageCache.Clear();
                }
            }
        }



        /// <summary>
        /// Nesting depth of callers that raised StorageCachingInProgress; the cache is flushed only
        /// when it returns to zero.
        /// </summary>
        private static int _storageCachingCounter = 0;
        /// <summary>
        /// Keyed by the exact path string passed to GetStorage, so two spellings of the same file
        /// open and cache separate instances.
        /// </summary>
        private static Dictionary<string, Storage> StorageCache = new Dictionary<string, Storage>();

        /// <summary>
        /// A path already in the cache returns the same shared instance. Otherwise a new storage is
        /// opened, and it is only put in the cache while caching is on. Outside caching, every call
        /// opens a fresh instance that the caller must release through CloseStorage.
        /// </summary>
        public static Storage GetStorage(string storagePath)
        {
            Storage? storage = null;

            if (StorageCache.ContainsKey(storagePath))
            {
                storage = StorageCache[storagePath];
            }
            else
            {
                storage = Storage.Open(storagePath, PRIROLOR.Platform.Data.Peltavel.StreamMode.RandomRead, false, null, null);
                if (StorageCachingInProgress) StorageCache.Add(storagePath, storage);
            }
            return storage;
        }

        /// <summary>
        /// While caching is on, the close is skipped because the instance may be shared from the
        /// cache; cached instances are closed when the counter returns to zero.
        /// </summary>
        public static void CloseStorage(Storage storage)
        {
            if (!StorageCachingInProgress) storage?.Close();
        }
    }
}
