/*
 * Reads and manages measurement, annotation and project files stored under a NAS folder whose
 * location is held in NasPath. Every public reader first checks that NasPath is a file URI
 * pointing at an existing directory, and returns an empty result (or false, null or an empty
 * string) when it is not. Measurement days sit under Data, one sub-folder per measurement node,
 * and a folder is used only once it holds a file whose path contains the UpdatedTime marker.
 * Annotations and project snapshots live under appdata, in Attached and UnAttached sub-trees keyed
 * by timestamped folder names. The long-running scans run on the thread pool and use
 * ConfigureAwait(false), so callers may resume off the UI thread.
 */
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    /// <summary>
    /// Derives from MvxNotifyPropertyChanged so that bindings see changes to NasPath through
    /// SetProperty.
    /// </summary>
    public class NASService : MvxNotifyPropertyChanged, INASService
    {
        private Uri _nasPath;
        private readonly IProjectService _projectService;
        private readonly ISaveAndLoad _saveAndLoadService;

        /// <summary>
        /// Marker substring; a folder counts as complete when any of its file paths contains it,
        /// which is how GetReadyFolders, GetUnattachedAnnotationsAsync and GetProjectList skip
        /// folders still being written.
        /// </summary>
        private const string _updatedTimeString = ".UpdatedTime.xml";
        private const string DorribexDateTimeStringFormatDay = "yyyy_MM_dd";
        private const string DorribexDateTimeStringFormatTime = "HH_mm_ss";
        /// <summary>
        /// Folder-name timestamp pattern; for example, "yyyy_MM_dd_HH_mm_ss" turns a name made of
        /// six underscore-separated numbers into a DateTime with second precision.
        /// </summary>
        private const string DorribexDateTimeStringFormatCombined = "yyyy_MM_dd_HH_mm_ss";

        public Uri NasPath
        {
            get => _nasPath;
            set
            {
                // SetProperty returns true only when the value actually changed, so PathChanged
                // fires once per real change and not when the same Uri is assigned again.
                if (SetProperty(ref _nasPath, value))
                    PathChanged?.Invoke(this, value);
            }
        }
        public event EventHandler<Uri> PathChanged;

        public NASService(IProjectService projectService, ISaveAndLoad saveAndLoad)
        {
            _saveAndLoadService = saveAndLoad;
            _projectService = projectService;
        }

        /// <summary>
        /// Lists the day folders under Data, newest first. When oldCollection is null, only the
        /// newest day gets its entries read; otherwise a day's entries are re-read only if a
        /// matching NodePath in oldCollection was marked Loaded, and every other day gets an empty
        /// Entries collection.
        /// </summary>
        public async Task<MvxObservableCollection<MeasurementData>> ReadMeasurementsDatesAsync(MvxObservableCollection<MeasurementData> oldCollection = null)
            => await Task.Run(() =>
            {
                if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                    return new MvxObservableCollection<MeasurementData>();

                var path = Path.Combine(NasPath.LocalPath, "Data");
                if (!Directory.Exists(path))
                    return new MvxObservableCollection<MeasurementData>();

                var list = new List<MeasurementData>();
                var dirs = Directory.GetDirectories(path);
                foreach (var dir in dirs)
                {
                    var p = new MeasurementData { NodePath = dir };
                    var split = new DirectoryInfo(dir).Name.Split('_');
                    // Day folders are named in the three-part "yyyy_MM_dd" form; any other name is
                    // skipped, but a three-part name with a non-numeric part makes int.Parse throw
                    // and fails the returned task.
                    if (split.Length != 3)
                    {
                        continue;
                    }
                    var time = new DateTime(int.Parse(split[0]), int.Parse(split[1]), int.Parse(split[2]));
                    p.Date = time;


                    // Keeps previously expanded days expanded after a refresh by matching on the
                    // folder path rather than on object identity.
                    if (oldCollection != null
                        && oldCollection.Any(m => m.NodePath == p.NodePath && m.Loaded))
                        ReadMeasurementsData(p);
                    else
                        p.Entries = new MvxObservableCollection<MeasurementMetadata>();

                    list.Add(p);
                }
                // On a first load, only the latest day is filled, so the initial scan does not
                // open every measurement folder.
                if (oldCollection is null)
                {
                    var latest = list.OrderByDescending(p => p.Date).FirstOrDefault();
                    if (latest is not null)
                        ReadMeasurementsData(latest);
                }

                return new MvxObservableCollection<MeasurementData>(list.OrderByDescending(p => p.Date));

            }).ConfigureAwait(false);

        public MeasurementMetadata ReadSingleMeasurementData(string path)
        {
            return ParseMeasurementMetadata(path);
        }

        /// <summary>
        /// Marks the day as Loaded before reading, which is the flag ReadMeasurementsDatesAsync
        /// later uses to decide what to re-read; ready node folders whose names do not parse are
        /// dropped, and the rest are sorted by CreationTime, newest first.
        /// </summary>
        public void ReadMeasurementsData(MeasurementData measurementData)
        {
            if (measurementData == null) return;

            var list = new List<MeasurementMetadata>();
            measurementData.Loaded = true;
            foreach (var dir in GetReadyFolders(measurementData.NodePath))
            {
                var p = ParseMeasurementMetadata(dir);
                if (p != null)
                    list.Add(p);
            }

            measurementData.Entries = new MvxObservableCollection<MeasurementMetadata>(list.OrderByDescending(p => p.CreationTime));

        }

        /// <summary>
        /// Collects the loose annotations recorded on the calendar day of date. Only folders under
        /// appdata/UnAttached whose names parse with the combined pattern and fall on that day are
        /// scanned, and only once their UpdatedTime marker exists.
        /// </summary>
        public async Task<List<AnnotationsFromSlmInfo>> GetUnattachedAnnotationsAsync(DateTime date)
            => await Task.Run(() =>
            {
                var ret = new List<AnnotationsFromSlmInfo>();

                if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                    return ret;

                var path = Path.Combine(NasPath.LocalPath, "appdata", "UnAttached");
                if (!Directory.Exists(path))
                    return ret;

                var dirs = Directory.GetDirectories(path).Where(p =>
                {
                    // The time of day in date is ignored; only the date parts of the two values
                    // are compared.
                    return DateTime.TryParseExact(new DirectoryInfo(p).Name, DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime filterDate) && filterDate.Date == date.Date;
                });
                foreach (var unattachedRaw in dirs)
                {
                    var files = Directory.GetFiles(unattachedRaw);

                    if (!files.Any(p => p.Contains(_updatedTimeString)))
                        continue;

                    var proj = files.GetUnannotachedAnnotationsOnly();
                    foreach (var atc in proj)
                    {
                        List<AnnotationMetadata> metadata = null;
                        try
                        {
                            using var readerStream = File.OpenRead(atc);
                            // A file that cannot be opened or deserialized leaves metadata null,
                            // and the annotation is skipped without stopping the scan.
                            metadata = readerStream.DeserializeXmlStream<List<AnnotationMetadata>>();
                        }
                        catch { }

                        // The referenced file name must be a bare name, because Path.Combine below
                        // would drop unattachedRaw if it were rooted and would leave the folder if
                        // it held directory parts or "..".
                        string name = metadata?[0]?.File is not null && IsPlainFileName(metadata[0].File) ? Path.GetFileNameWithoutExtension(metadata[0]?.File) : null;

                        if (name is not null)
                        {
                            // The audio file's name without extension becomes the Id, and ParentId
                            // is a fresh Guid on every call, so two scans of the same file produce
                            // different parents.
                            var annotation = new Annotation
                            {
                                AnnotationMetaDataFilePath = atc,
                                Name = name,
                                Value = Path.Combine(unattachedRaw, metadata[0].File),
                                ParentId = Guid.NewGuid(),
                                Id = new Guid(name),
                                Location = new GeoCoordinate
                                {
                                    Latitude = metadata[0].Latitude,
                                    Longitude = metadata[0].Longitude,
                                    Uncertainty = metadata[0].Uncertainty
                                },
                                Type = metadata[0].Type,
                                Time = metadata[0].CreationDate,
                                ProfileTime = metadata[0].ProfileTime
                            };

                            // The last argument is the creation day formatted as "yyyy_MM_dd",
                            // which matches the name pattern of the Data day folders.
                            ret.Add(new AnnotationsFromSlmInfo(annotation.Time, metadata[0].DestinationOnDorribex, annotation, metadata[0].CreationDate.ToString(DorribexDateTimeStringFormatDay)));
                        }
                    }
                }
                return ret;

            }).ConfigureAwait(false);

        /// <summary>
        /// A node folder counts as ready when any of its files contains the UpdatedTime marker;
        /// folders without it are left out entirely.
        /// </summary>
        private static IEnumerable<string> GetReadyFolders(string path) =>
            Directory.GetDirectories(path).Where(p => Directory.GetFiles(p).Any(f => f.Contains(_updatedTimeString)));

        /// <summary>
        /// Accepts only a single path component. For example, "a.dat" passes, while "..",
        /// "sub\\a.dat" and a rooted path are all rejected, because each would change the folder
        /// that Path.Combine resolves to.
        /// </summary>
        private static bool IsPlainFileName(string name) =>
            !string.IsNullOrEmpty(name)
            && name != "."
            && name != ".."
            && !Path.IsPathRooted(name)
            && Path.GetFileName(name) == name;

        /// <summary>
        /// Node names have the form time$duration$number. Example:
        /// "yyyy_MM_dd_HH_mm_ss$01_30_00$07" gives a CreationTime from the first part, an
        /// ElapsedTime of 1 h 30 min once the underscores become colons, and a MeasurementNumber of
        /// 7. A part that fails to parse leaves its property at its default, while fewer than three
        /// parts returns null.
        /// </summary>
        private MeasurementMetadata ParseMeasurementMetadata(string dir)
        {
            var strings = new DirectoryInfo(dir).Name.Split('$');
            if (strings.Length < 3) return null;

            var p = new MeasurementMetadata() { TopNodePath = dir };

            if (int.TryParse(strings[2], out int num))
                p.MeasurementNumber = num;

            if (DateTime.TryParseExact(strings[0], DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime time))
                p.CreationTime = time;

            if (TimeSpan.TryParse(strings[1].Replace("_", ":"), out TimeSpan duration))
                p.ElapsedTime = duration;

            // FilePaths lists only the top-level files of the node, not files in sub-folders.
            p.FilePaths = Directory.GetFiles(dir).ToList();

            return p;
        }

        /// <summary>
        /// Finds the attached annotations for one measurement node by walking from the node to the
        /// NAS root and into appdata/Attached. A cancellation request stops the loop and returns
        /// the annotations gathered so far instead of throwing.
        /// </summary>
        public async Task<List<Annotation>> GetAnnotationListAsync(string measurementPath, CancellationToken token, bool download = false)
            => await Task.Run(() =>
            {
                var allAnnotations = new List<Annotation>();
                // measurementPath is expected at Data/day/node depth, so three ".." steps reach
                // the NAS root; Directory.Exists resolves the relative segments.
                var baseAnnotsPath = Path.Combine(measurementPath, $"..\\..\\..\\appdata\\Attached");
                var daydateNodeOfQuery = new DirectoryInfo(measurementPath).Name;


                // For a node named "A$B$C", only "A" (the timestamp part) is matched against the
                // second-level folder names under Attached.
                if (daydateNodeOfQuery.Contains("$")) daydateNodeOfQuery = daydateNodeOfQuery.Split('$')[0];

                if (!Directory.Exists(baseAnnotsPath))
                    return allAnnotations;

                // Searches two levels down, Attached/any/node, then takes every .dat file below
                // each matching node folder, including nested ones.
                var annotMetaDataFiles = Directory.GetDirectories(baseAnnotsPath)
                    .SelectMany(p => Directory.GetDirectories(p))
                    .Where(dir => new DirectoryInfo(dir).Name.Equals(daydateNodeOfQuery, StringComparison.InvariantCulture))
                    .SelectMany(dir => Directory.GetFiles(dir, "*.dat", SearchOption.AllDirectories), (dir, metadataFile) => metadataFile);

                foreach (var metadataFile in annotMetaDataFiles)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    // The folder that holds the .dat file becomes the annotation's location on the
                    // NAS side.
                    var annotations = GetAnnotationFromDevice(metadataFile, Path.GetDirectoryName(Path.GetFullPath(metadataFile)));
                    if (annotations is not null)
                        allAnnotations.Add(annotations);
                }
                return allAnnotations;
            }).ConfigureAwait(false);

        /// <summary>
        /// Copies an annotation's metadata and audio file into the current project's unattached
        /// folder for the annotation's time, then repoints the annotation at the copies. File.Copy
        /// does not overwrite, so an existing destination faults the returned task.
        /// </summary>
        public async Task CopyAnnotationFileFromNasAsync(Annotation annot, bool markProjectDirty)
            => await Task.Run(() =>
            {
                // When the audio file is gone, the method returns before touching the project, so
                // IsDirty is not set.
                if (!File.Exists(annot.File)) return;

                if (markProjectDirty)
                    _projectService.CurrentProject.IsDirty = true;

                var path = _saveAndLoadService.GetUnAttachedAnnotationFolder(
                    _projectService.CurrentProject,
                    Path.Combine("UnAttached", UploadService.GetFolderForUnAttachedAnnotations(annot.Time)));

                if (!_saveAndLoadService.DirectoryExists(path))
                    _saveAndLoadService.CreateDir(path);
                // Only the file names are kept, so both copies land directly in path, whatever
                // folders the sources came from.
                var destinationMetaDataPath = Path.Combine(path, Path.GetFileName(annot.AnnotationMetaDataFilePath ?? string.Empty));
                var destinationAudioPath = Path.Combine(path, Path.GetFileName(annot.File ?? string.Empty));

                File.Copy(annot.AnnotationMetaDataFilePath ?? string.Empty, destinationMetaDataPath);
                File.Copy(annot.File ?? string.Empty, destinationAudioPath);
                if (markProjectDirty)
                    _projectService.CurrentProject.IsDirty = true;

                // Updating Value and the metadata path last means that, if either copy throws, the
                // annotation still points at the NAS files.
                annot.Value = destinationAudioPath;
                annot.AnnotationMetaDataFilePath = destinationMetaDataPath;

            }).ConfigureAwait(false);

        /// <summary>
        /// Copies one annotation's metadata and data file from the NAS into an Annots folder inside
        /// the current measurement folder, then builds an Attached annotation that points at the
        /// local copy. It returns null when there is no current measurement folder, when the
        /// metadata is missing or empty, or when any step inside the try throws, including a copy
        /// onto a file that already exists.
        /// </summary>
        private Annotation GetAnnotationFromDevice(string metaDataPath, string annotationSavePath)
        {
            Annotation annotation = null;
            AnnotationMetadata metadata = null;
            var measFolder = _projectService?.CurrentProject?.CurrentMeasurement?.MeasurementFolder;

            if (string.IsNullOrWhiteSpace(measFolder) || string.IsNullOrWhiteSpace(annotationSavePath)) return null;
            var path = Path.Combine(measFolder, "Annots");

            if (string.IsNullOrEmpty(metaDataPath) || !File.Exists(metaDataPath))
                return null;
            try
            {

                // Only the first metadata entry in the file is used.
                using (var inStream = new FileStream(metaDataPath, FileMode.Open))
                {
                    metadata = inStream.DeserializeXmlStream<List<AnnotationMetadata>>().FirstOrDefault();
                    if (metadata == null) return null;
                    if (!IsPlainFileName(metadata.File)) return null;
                }
                // The data file is looked up next to the metadata file, using the name already
                // checked by IsPlainFileName.
                string fullDatPath = Path.Combine(Path.GetDirectoryName(metaDataPath) ?? string.Empty, metadata.File);

                if (!File.Exists(fullDatPath)) return null;
                Directory.CreateDirectory(path);
                File.Copy(metaDataPath, Path.Combine(path, Path.GetFileName(metaDataPath)));
                File.Copy(fullDatPath, Path.Combine(path, metadata.File));
            }
            catch { return null; }

            if (_projectService != null)
            {
                // Value points at the local copy and ValueOnDORRIBEX at the NAS location, while
                // the Id comes from the data file's name without its extension.
                annotation = new Annotation()
                {
                    Name = $"{metadata.Type} {metadata.File}",
                    Value = Path.Combine(path, metadata.File),
                    ValueOnDORRIBEX = Path.Combine(annotationSavePath, metadata.File),
                    Type = metadata.Type,
                    Time = metadata.CreationDate,
                    ProfileTime = metadata.ProfileTime,
                    Duration = metadata.Duration,
                    Location = new GeoCoordinate
                    {
                        Latitude = metadata.Latitude,
                        Longitude = metadata.Longitude,
                        Uncertainty = metadata.Uncertainty
                    },
                    Status = AnnotationStatus.SLM,
                    LinkState = Annotation.AnnotationState.Attached,
                    ParentId = _projectService.CurrentProject.CurrentMeasurement.Id,
                    Id = Guid.Parse(Path.GetFileNameWithoutExtension(metadata.File))
                };


            }
            return annotation;
        }

        /// <summary>
        /// Returns one page of UnAttached project snapshots, newest first, plus a flag telling
        /// whether more exist. Pass the oldest CreationTime of the previous page as startDate to
        /// fetch the next, older page.
        /// </summary>
        public async Task<Tuple<bool, MvxObservableCollection<ImportMetadata>>> GetSortedProjectsAsync(DateTime startDate = default, int count = 10)
         => await Task.Factory.StartNew(() =>
         {
             List<ImportMetadata> ret = new();

             if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                 return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(false, new MvxObservableCollection<ImportMetadata>());

             var path = Path.Combine(NasPath.LocalPath, "appdata", "UnAttached");
             if (!Directory.Exists(path))
                 return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(false, new MvxObservableCollection<ImportMetadata>());

             var tuple = GetProjectList(path, startDate, count);


             foreach (var item in tuple.Item2)
             {
                 ImportMetadata meta = new();
                 string[] text = item.Value.Split('$');
                 if (text.Any())
                 {
                     // CreationTime is stored in the round-trip "o" format with an optional "$"
                     // suffix. A value that fails to parse leaves CreationTime at its default, so
                     // that entry sorts to the end.
                     if (DateTimeOffset.TryParseExact(text[0], "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset creationTime))
                     {
                         meta.CreationTime = creationTime.DateTime;
                     }
                 }
                 meta.Name = item.Name;
                 ret.Add(meta);

             }

             // OrderBy followed by Reverse yields descending order, so the newest project comes
             // first.
             var sorted = ret.OrderBy(p => p.CreationTime).Reverse();

             return new Tuple<bool, MvxObservableCollection<ImportMetadata>>(tuple.Item1, new MvxObservableCollection<ImportMetadata>(sorted));


         }).ConfigureAwait(false);

        /// <summary>
        /// Scans timestamped snapshot folders from newest to oldest and collects the Name and
        /// CreationTime parameters from their project files, up to count files. The bool is true
        /// when another ready folder with project files was found after the limit was reached.
        /// </summary>
        private Tuple<bool, List<SettingsParameter>> GetProjectList(string path, DateTime startDate = default, int count = 2)
        {
            List<SettingsParameter> list = new();
            bool moreEntries = false;
            // Drops sub-second ticks so that startDate compares at the same precision as the
            // folder names. For example, with a folder stamped exactly 12:00:00, a startDate of
            // 12:00:00.500 becomes 12:00:00, and the folder from the previous page is not returned
            // again.
            startDate = new(startDate.Year, startDate.Month, startDate.Day, startDate.Hour, startDate.Minute, startDate.Second);
            try
            {
                var dirs = Directory.GetDirectories(path);
                Dictionary<DateTime, string> dByDate = new();
                foreach (var item in dirs)
                {
                    // Folders whose names do not parse are stored under the default key, so they
                    // sort as the oldest.
                    if (DateTime.TryParseExact(new DirectoryInfo(item).Name, DorribexDateTimeStringFormatCombined, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime creationTime))
                        dByDate.Add(creationTime, item);
                    else dByDate.Add(default, item);
                }

                // With a startDate set, only folders strictly older than it are kept, newest
                // first.
                if (startDate != default)
                    dirs = dByDate.Where(p => p.Key < startDate).OrderBy(p => p.Key).Reverse().Select(p => p.Value).ToArray();
                else
                    dirs = dByDate.OrderBy(p => p.Key).Reverse().Select(p => p.Value).ToArray();

                var updatedTimes = new List<string>(dirs.Length);
                foreach (var dir in dirs)
                {
                    var files = Directory.GetFiles(dir);
                    if (!files.Any(p => p.Contains(_updatedTimeString)))
                    {
                        continue;
                    }
                    // Keeps files ending in "project.dat" but excludes those ending in
                    // "baproject.dat".
                    files = files.Where(p => p.EndsWith("project.dat") && !p.EndsWith("baproject.dat")).ToArray();
                    // updatedTimes holds file paths, so count limits project files rather than
                    // folders. Reaching exactly count and then finding one more qualifying folder
                    // sets moreEntries and ends the scan.
                    if (updatedTimes.Count < count && files.Any()) updatedTimes.AddRange(files);
                    else if (updatedTimes.Count == count && files.Any())
                    {
                        moreEntries = true;
                        break;
                    }
                }

                foreach (var updatedTime in updatedTimes)
                {
                    // First throws when a file lacks either parameter; the catch then ends the
                    // loop, and the list keeps the entries already added.
                    var sp = SaveAndLoad.LoadXML<List<SettingsParameter>>(updatedTime);
                    list.Add(new SettingsParameter()
                    {
                        Name = sp.First(s => s.Name == "Name").Value,
                        Value = sp.First(s => s.Name == "CreationTime").Value,
                    });
                }
            }
            catch { }

            return new Tuple<bool, List<SettingsParameter>>(moreEntries, list);
        }

        /// <summary>
        /// Resolves each expected measurement of a project to its node folder on the NAS. The
        /// entries that are found are parsed into metadata, while those that are not are returned
        /// as number and creation-time pairs. When measurementsMetadata is given, it is used
        /// instead of proj.MeasurementsMetadata.
        /// </summary>
        public async Task<(Collection<MeasurementMetadata>, List<Tuple<string, DateTime>>)> GetProjectMeasurementsAsync(Project proj, ObservableCollection<MeasurementMetadata> measurementsMetadata = null)
            => await Task.Run(() =>
            {
                var currentMeasurementsMetadata = measurementsMetadata ?? proj.MeasurementsMetadata;
                var measMeta = new Collection<MeasurementMetadata>();
                List<Tuple<string, DateTime>> notFoundMeasForSLM = new();

                if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                    return (measMeta, notFoundMeasForSLM);

                foreach (var item in currentMeasurementsMetadata)
                {
                    var foundMeasNode = FindMeasurementNode(item.CreationTime, item.MeasurementNumber);
                    // FindMeasurementNode returns null or an empty string for the different
                    // failure cases, so both are treated as not found.
                    if (string.IsNullOrEmpty(foundMeasNode))
                        notFoundMeasForSLM.Add(new Tuple<string, DateTime>(item.MeasurementNumber.ToString(), item.CreationTime));
                    else
                        measMeta.Add(ParseMeasurementMetadata(foundMeasNode));
                }

                return (measMeta, notFoundMeasForSLM);

            }).ConfigureAwait(false);

        /// <summary>
        /// Looks for the node of a measurement under data/day, using the day taken from startTime.
        /// It returns null when the NAS path is unusable and an empty string when nothing matches
        /// or when any step throws, for example when the day folder does not exist.
        /// </summary>
        public string FindMeasurementNode(DateTime startTime, int measNumber)
        {
            try
            {
                if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                    return null;

                var dataPath = Path.Combine(NasPath.LocalPath, "data", startTime.ToString(DorribexDateTimeStringFormatDay));
                var directories = Directory.GetDirectories(dataPath);

                if (directories.Length == 0)
                    return string.Empty;

                var numString = measNumber.ToString();

                // Numbers 0 to 9 are padded to two digits: 7 becomes "07" and is searched as
                // "$07", while 12 stays "12".
                if (measNumber / 10 == 0)
                    numString = measNumber.ToString("D2");

                string correctNode = null;
                foreach (var item in directories)
                {
                    // The full second-precision start time must appear in the path together with
                    // the "$" number, and the first directory that matches wins.
                    if (item.Contains(startTime.ToString(DorribexDateTimeStringFormatCombined))
                        && item.Contains("$" + numString))
                    {
                        correctNode = item;
                        break;
                    }
                }

                if (correctNode == null)
                    return string.Empty;

                return correctNode;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Copies a project file from the NAS folder that Project.GetSlmPath gives for the
        /// snapshot's creation time to localPath, using "project.dat" when no filename is given. It
        /// returns false when the source is missing or the copy throws, including when localPath
        /// already exists.
        /// </summary>
        public async Task<bool> CopyProjectFileFromNasAsync(string localPath, ImportMetadata projectMetadata, string filename = "")
            => await Task.Run(() =>
            {
                if (projectMetadata == null)
                    return false;

                if (NasPath == null || !NasPath.IsFile || !Directory.Exists(NasPath.LocalPath))
                    return false;

                var projectName = string.IsNullOrEmpty(filename) ? "project.dat" : filename;
                var localFileToSave = Path.Combine(NasPath.LocalPath, "appdata", Project.GetSlmPath(projectMetadata.CreationTime), projectName);

                if (!File.Exists(localFileToSave))
                    return false;
                try
                {
                    File.Copy(localFileToSave, localPath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }

            }).ConfigureAwait(false);

        /// <summary>
        /// Deletes the whole measurement node folder recursively. ContinueWith turns an exception
        /// into false, because t.Result is read only when the task did not fault, so the exception
        /// is never rethrown.
        /// </summary>
        public async Task<bool> DeleteMeasurement(MeasurementMetadata measurementData)
            => await Task.Factory.StartNew(() =>
             {
                 if (!Directory.Exists(measurementData.TopNodePath)) return false;
                 Directory.Delete(measurementData.TopNodePath, true);
                 return true;

             }).ContinueWith((t) => !t.IsFaulted && t.Result).ConfigureAwait(false);

        /// <summary>
        /// Both files must exist before either is deleted. If the first delete succeeds and the
        /// second throws, the result is false even though the audio file is already gone.
        /// </summary>
        public async Task<bool> DeleteAnnotation(Annotation annotation)
            => await Task.Factory.StartNew(() =>
            {
                if (!File.Exists(annotation.File)) return false;
                if (!File.Exists(annotation.AnnotationMetaDataFilePath)) return false;

                File.Delete(annotation.File);
                File.Delete(annotation.AnnotationMetaDataFilePath);

                return true;

            }).ContinueWith((t) => !t.IsFaulted && t.Result).ConfigureAwait(false);
        /// <summary>
        /// Removes the UnAttached snapshot folder named from the creation time, formatted with
        /// WebXiServiceClient's combined pattern, and returns false when the folder is absent or
        /// the recursive delete throws.
        /// </summary>
        public async Task<bool> DeleteProject(DateTime projectCreationTime)
        {
            var projectFolder = Path.Combine(NasPath.LocalPath, "appdata", "UnAttached", projectCreationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined));
            if (!Directory.Exists(projectFolder)) return false;

            try
            {
                Directory.Delete(projectFolder, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Takes the last segment of NasPath and returns the text after its last '-'. For example,
        /// a path ending in "box-01" gives "01", and a segment without '-' is returned whole.
        /// </summary>
        public string NasSerialNumber
        {
            get
            {
                if (NasPath == null) return string.Empty;
                var fromUrl = NasPath.Segments.Last().Split('-');
                return fromUrl.LastOrDefault();
            }
        }
    }
}
