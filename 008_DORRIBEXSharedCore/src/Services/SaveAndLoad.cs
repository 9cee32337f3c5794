/*
 * Stores project, settings and annotation data as UTF-8 XML files under an app-defined base
 * folder, and keeps the folder layout for projects (Projects/P<n>/project.dat), measurements
 * (Meas/<guid>/Annots) and unattached annotations. SaveXML is the shared writer for every save in
 * this class. It sets a project's dirty flag by hashing the file before and after writing. On any
 * write error it queues the object in PostponedSaves, which a five-second timer drains through
 * AutoSave. Graph scale settings go through a load, update-or-add, save cycle on Graphs.dat.
 * Several members throw NotImplementedException here, and AppDataBaseFolder must be overridden
 * before any path helper built on it works.
 */
using MvvmCross;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services
{
    public class SaveAndLoad : MvxNotifyPropertyChanged, ISaveAndLoad
    {
        /// <summary>
        /// Pending saves keyed by target path, each holding the object and its project (null for
        /// non-project saves). A later failure for the same path replaces the earlier entry, so
        /// only the newest object is retried. The dictionary is also the lock that serializes
        /// SaveXML against AutoSave.
        /// </summary>
        protected readonly Dictionary<string, Tuple<object, IProject>> PostponedSaves = new Dictionary<string, Tuple<object, IProject>>();
        private readonly string _graphPersistencyFileName = "Graphs.dat";
        /// <summary>
        /// Held in a field so the timer stays referenced for the lifetime of this instance.
        /// </summary>
        private readonly Timer _autoSaveTimer;

        public CultureInfo FormatProvider { get; } = new CultureInfo("en-US");
        public string AnnotationMetadataFile { get; } = "Metadata.dat";

        public SaveAndLoad()
        {
            // First tick after 5000 ms, then every 5000 ms on a thread-pool thread.
            _autoSaveTimer = new Timer(AutoSave, null, 5000, 5000);
        }

        /// <summary>
        /// Retries queued saves on each timer tick. Each entry is removed before the retry. Entries
        /// whose file no longer exists, or whose object is not a List&lt;SettingsParameter&gt;, are
        /// therefore dropped without being written.
        /// </summary>
        private void AutoSave(object state)
        {
            // Monitor locks are re-entrant, so the nested SaveXML call can take the same lock from
            // inside this block.
            lock (PostponedSaves)
            {
                // ToArray takes a snapshot of the keys. A retry that fails again re-adds its path
                // through SaveXML while this loop is running, and the snapshot keeps that from
                // breaking the iteration.
                foreach (var path in PostponedSaves.Keys.ToArray())
                {
                    var saveJob = PostponedSaves[path];
                    PostponedSaves.Remove(path);

                    if (File.Exists(path))
                    {
                        var obj = saveJob.Item1;
                        var project = saveJob.Item2;
                        if (obj is List<SettingsParameter>)
                            this.SaveXML(project, path, obj as List<SettingsParameter>);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites filePath with the XML form of obj. Every exception is swallowed and the
        /// object is queued for AutoSave instead of being reported to the caller.
        /// </summary>
        public void SaveXML<T>(IProject project, string filePath, T obj)
        {
            lock (PostponedSaves)
            {
                try
                {
                    // The old hash is taken only when a project is given and the file already
                    // exists. A first write of a new file therefore never changes IsDirty.
                    string projectHash = (project != null && FileExists(filePath)) ? GetMD5(filePath) : null;

                    // FileMode.Create truncates an existing file or creates a new one.
                    var file = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                    using (StreamWriter sw = new StreamWriter(file, Encoding.UTF8))
                    {
                        // A fixed "\n" line ending keeps the written bytes the same on every
                        // platform. Identical data then hashes the same on each save.
                        sw.NewLine = "\n";
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                        xmlSerializer.Serialize(sw, obj);
                    }
                    // A project that is already dirty stays dirty. A clean project becomes dirty
                    // only if the new bytes differ from the old ones, so rewriting identical
                    // settings leaves it clean.
                    if (project != null && !project.IsDirty && !string.IsNullOrEmpty(projectHash))
                    {
                        string newProjectHash = GetMD5(filePath);
                        project.IsDirty = newProjectHash != projectHash;
                    }
                }
                catch
                {
                    if (PostponedSaves.ContainsKey(filePath))
                        PostponedSaves[filePath] = new Tuple<object, IProject>(obj, project);
                    else
                        PostponedSaves.Add(filePath, new Tuple<object, IProject>(obj, project));
                }
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Returns the Base64 text of the file's 16-byte MD5 digest, which is always 24 characters.
        /// The hash is used only to detect changed content. The file is opened read-only with read
        /// sharing.
        /// </summary>
        public string GetMD5(string path)
        {
            string resStr = "";
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
            {
                resStr = Convert.ToBase64String(MD5.Create().ComputeHash(file));
            }
            return resStr;
        }

        /// <summary>
        /// Gets the destination path to return re uploaded annotations to the correct folders.
        /// </summary>
        /// <param name="annotMetadataPath">The path of the annotation metadata.</param>
        /// <param name="dayDateTimeFolder">The day DateTime folder.</param>
        /// <returns>Always <c>false</c>.</returns>
        public virtual bool AddDestinationPathForReUpload(string annotMetadataPath, string dayDateTimeFolder)
        {
            // A missing metadata file leaves everything untouched.
            if (!File.Exists(annotMetadataPath))
            {
                return false;
            }

            var dir = Path.GetDirectoryName(annotMetadataPath);

            List<AnnotationMetadata> annotMetadata;
            using (var stream = File.OpenRead(annotMetadataPath))
            {
                annotMetadata = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(stream);
            }

            if (annotMetadata == null || annotMetadata[0] == null) return false;
            if (dir == null) return false;

            // Only the first entry is carried over, with DestinationOnDorribex set to the given
            // folder. Any later entries in the file are not written back.
            var annotMetaWithDestinaitonPath = new AnnotationMetadata
            {
                CreationDate = annotMetadata[0].CreationDate,
                File = annotMetadata[0].File,
                Type = annotMetadata[0].Type,
                Latitude = annotMetadata[0].Latitude,
                Longitude = annotMetadata[0].Longitude,
                Uncertainty = annotMetadata[0].Uncertainty,
                DurationString = annotMetadata[0].DurationString,
                ProfileTime = annotMetadata[0].ProfileTime,
                DestinationOnDorribex = dayDateTimeFolder
            };

            // The file is deleted and then written again as a one-entry list. SaveXML gets no
            // project, so no dirty flag changes.
            DeleteFile(annotMetadataPath);

            this.SaveXML(null, annotMetadataPath, new List<AnnotationMetadata> { annotMetaWithDestinaitonPath });

            return false;
        }


        /// <summary>
        /// Returns default(T), which is null for the list types used here, when the file is
        /// missing. Deserialization errors are not caught and reach the caller.
        /// </summary>
        public static T LoadXML<T>(string filePath)
        {
            if (!File.Exists(filePath))
                return default(T);

            var file = new System.IO.FileInfo(filePath);
            if (file.Exists)
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                using (TextReader reader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
            return default(T);
        }

        /// <summary>
        /// The base getter always throws. Every member that builds paths from it (project listing,
        /// settings file name, project folders) needs a derived class that overrides it. The setter
        /// discards its value.
        /// </summary>
        public virtual string AppDataBaseFolder
        {
            get
            {
                throw new NotImplementedException("You need to define a base folder for your App in the derived class");
            }

            set
            {
            }
        }

        /// <summary>
        /// Returns project.dat paths from every depth under the projects folder, sorted with the
        /// highest P counter first. An absent base folder gives an empty list.
        /// </summary>
        public List<string> GetProjectFiles()
        {
            var files = new List<string>();
            if (Directory.Exists(AppDataBaseFolder))
                files = Directory
                    .GetFiles(ProjectsBaseFolder, "*", SearchOption.AllDirectories)
                    .Where(a => a.EndsWith("project.dat"))
                    .ToList();
            // Sorted by the parent folder's number, so Projects/P12/project.dat comes before
            // Projects/P3/project.dat.
            files.Sort(CompareFileNamesByCounter);

            return files;
        }

        /// <summary>
        /// Reading this property creates the Projects folder when it is absent, so even lookups
        /// have that side effect.
        /// </summary>
        public string ProjectsBaseFolder
        {
            get
            {
                var rootPath = Path.Combine(AppDataBaseFolder, "Projects");
                if (!Directory.Exists(rootPath))
                    Directory.CreateDirectory(rootPath);
                return rootPath;
            }
        }

        /// <summary>
        /// Orders paths by the number after the first character of their parent folder name, in
        /// descending order. For ".../P12/project.dat" the parent is "P12", Substring(1) gives
        /// "12", and the value is 12. A non-numeric name such as "Px" or a path with one segment
        /// lands in the catch block and returns 0.
        /// </summary>
        private int CompareFileNamesByCounter(string x, string y)
        {
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y))
                return 0;

            try
            {
                // this should be in form "[P\R]XX\project.dat" or "[P\R]XX\somefile.name" or "[P\R]XX"
                var xl = Convert.ToInt32(GetLastFolderName(x).Substring(1));
                var yl = Convert.ToInt32(GetLastFolderName(y).Substring(1));

                return xl > yl ? -1 : 1;
            }
            catch
            {
                // something bad, probably no number after the "[P\R]"
                return 0;
            }
        }

        /// <summary>
        /// Returns the second-to-last segment, which is the folder that holds the file. For
        /// ".../Projects/P7/project.dat" it returns "P7".
        /// </summary>
        private string GetLastFolderName(string path)
        {
            var dirs = path.Split(Path.DirectorySeparatorChar);
            return dirs[dirs.Length - 2];
        }

        /// <summary>
        /// Creates and returns &lt;projectDir&gt;/Meas/&lt;id&gt;. The Guid uses its default
        /// hyphenated form. CreateDirectory does nothing for a folder that already exists, so
        /// repeated calls with the same id return the same folder. A null project returns null.
        /// </summary>
        public string GetUniqueMeasurementFolder(IProject project, Guid id)
        {
            if (project == null) return null;

            var measDir = Path.Combine(GetDirectoryName(project.SettingsFile), "Meas");

            if (!Directory.Exists(measDir)) Directory.CreateDirectory(measDir);

            var dirName = id.ToString();
            Directory.CreateDirectory(Path.Combine(measDir, dirName));

            return Path.Combine(measDir, dirName);
        }

        /// <summary>
        /// Path.GetDirectoryName returns null for a root path or null input. That case becomes an
        /// exception here instead of a null that would fail later inside Path.Combine.
        /// </summary>
        protected string GetDirectoryName(string dir)
        {
            return Path.GetDirectoryName(dir) ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Deletes the whole folder that contains the file, recursively. Given
        /// ".../Projects/P3/project.dat" it removes P3 with everything inside it.
        /// </summary>
        public void DeleteEntity(string filePath)
        {
            var folder = Path.GetDirectoryName(filePath);
            DeleteDirectory(folder);
        }

        /// <summary>
        /// Lists only note files (known annotation extensions), .dat files and anything with ".peltavel"
        /// anywhere in the path. A missing folder yields an empty list.
        /// </summary>
        public List<string> GetAllFilesInFolder(string folder, bool recursive = true)
        {
            if (Directory.Exists(folder))
                return Directory
                    .GetFiles(folder, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(p => AnnotationService.AllExtensions.Any(p.EndsWith) || p.EndsWith(".dat") || p.Contains(".peltavel"))
                    .ToList();
            return new List<string>();
        }

        /// <summary>
        /// Null, empty or missing folders are ignored. Otherwise the folder and all its contents
        /// are removed.
        /// </summary>
        public static void DeleteDirectory(string folder)
        {
            if (!string.IsNullOrEmpty(folder))
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        public string GetSettingsFileName()
        {
            return Path.Combine(AppDataBaseFolder, "Settings.xml");
        }

        /// <summary>
        /// Searches every folder below the settings file's folder. AnnotationType.All matches any
        /// known annotation extension, and any other type matches only its own extension.
        /// </summary>
        public List<string> GetAnnotationPathsFromSettingsFile(string settingsFilePath, AnnotationType annotationType)
        {
            var folder = GetDirectoryName(settingsFilePath);
            if (Directory.Exists(folder))
            {
                var extensions = (annotationType == AnnotationType.All)
                ? AnnotationService.AllExtensions
                : new[] { AnnotationService.GetExtensionFromType(annotationType) };

                return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(p => extensions.Any(p.EndsWith)).ToList();
            }
            return new List<string>();
        }

        public bool DirectoryExists(string folder)
        {
            return Directory.Exists(folder);
        }

        public void CreateDir(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// The casts rely on the Shared enums having the same numeric values as FileMode,
        /// FileAccess and FileShare.
        /// </summary>
        public Stream GetStream(string path, SharedFileMode fileMode, SharedFileAccess fileAccess,
            SharedFileShare fileShare)
        {
            return new FileStream(path, (FileMode)fileMode,
                    (FileAccess)fileAccess, (FileShare)fileShare);
        }

        public Stream GetStream(string path, SharedFileMode fileMode, SharedFileAccess fileAccess,
            SharedFileShare fileShare, int bufferSize, bool useAsync)
        {
            return new FileStream(path, (FileMode)fileMode,
                    (FileAccess)fileAccess, (FileShare)fileShare, bufferSize, useAsync);
        }

        public char GetDirectorySeparatorChar()
        {
            return Path.DirectorySeparatorChar;
        }

        public virtual TimeSpan WavFileDuration(string filePath)
        {
            throw new NotImplementedException("This method is platform specific and must be defined in the derived class");
        }

        /// <summary>
        /// Returns the newest UTC write time. An existing file yields its own time. A folder yields
        /// the maximum over its listed files (only the kinds GetAllFilesInFolder accepts), the
        /// folder itself and its subfolders. Folder times are included so that entries added or
        /// removed, which change a folder's write time, also count.
        /// </summary>
        public DateTime LastSaveTime(string path, bool recursive = true)
        {
            // DateTime.MinValue is the starting value, so the first real timestamp always replaces
            // it.
            var lastSaveTime = DateTime.MinValue;
            if (File.Exists(path))
                return File.GetLastWriteTimeUtc(path);

            var files = GetAllFilesInFolder(path, recursive);
            foreach (var file in files)
            {
                var saveTime = File.GetLastWriteTimeUtc(file);
                if (saveTime > lastSaveTime) lastSaveTime = saveTime;
            }

            var time = Directory.GetLastWriteTimeUtc(path);
            if (time > lastSaveTime) lastSaveTime = time;

            var subDirs = Directory.GetDirectories(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            foreach (var subDir in subDirs)
            {
                time = Directory.GetLastWriteTimeUtc(subDir);
                if (time > lastSaveTime) lastSaveTime = time;
            }

            return lastSaveTime;
        }

        public virtual void CopyFileToMeasurement(Measurement measurement, string filename)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Marks a file or folder as changed now, so LastSaveTime picks it up.
        /// </summary>
        public void Touch(string path)
        {
            if (File.Exists(path))
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            else
                Directory.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }

        public string GetServiceSettingFileName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// On systems where the separator is already '/', this and ConvertPathsFromUnix return the
        /// same text.
        /// </summary>
        public string ConvertPathsToUnix(string path)
        {
            return path.Replace(GetDirectorySeparatorChar(), '/');
        }

        public string ConvertPathsFromUnix(string path)
        {
            return path.Replace('/', GetDirectorySeparatorChar());
        }

        public virtual void DeleteFile(string path)
        {
            if (!string.IsNullOrEmpty(path))
                if (File.Exists(path))
                    File.Delete(path);
        }

        public virtual void UpdateFile(string file, byte[] content)
        {
            File.WriteAllBytes(file, content);
        }

        /// <summary>
        /// Clears leftover measurement data while keeping annotations. A null project does nothing.
        /// </summary>
        public virtual void CleanUpPreviousMeasurementFiles(IProject project)
        {
            if (project == null) return;

            // remove files in tmp from photo

            var documents = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            // The tmp folder is a sibling of the Documents folder. Every file in it except .MOV
            // files (matched case-insensitively) is deleted, without descending into subfolders.
            var tmp = Path.Combine(documents, @"..", "tmp");
            if (Directory.Exists(tmp))
            {
                Directory.GetFiles(tmp).Where(p => new System.IO.FileInfo(p).Extension.ToUpperInvariant() != ".MOV")
                    .ToList()
                    .ForEach(p => File.Delete(p));
            }

            // remove files in measurements
            var rootPath = GetDirectoryName(project.SettingsFile);

            // Only subfolders are walked. Files placed directly in the project folder, such as
            // project.dat and Graphs.dat, are never touched.
            var dirs = Directory.GetDirectories(rootPath);
            foreach (var dir in dirs)
            {
                var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // The test runs on the full path, so anything under an Annots or UnAttached
                    // folder survives. Files that fail to delete are skipped.
                    if (!file.Contains("Annots") && !file.Contains("UnAttached"))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch { } // ignored
                    }
                }
            }

            //delete empty measurement folders
            var measDir = Path.Combine(rootPath, "Meas");
            if (!DirectoryExists(measDir)) return;

            var measDirs = Directory.GetDirectories(measDir, "*", SearchOption.TopDirectoryOnly);
            foreach (var dir in measDirs)
            {
                try
                {
                    // A measurement folder counts as empty when no files remain at any depth.
                    // Folders holding only empty subfolders are removed too.
                    if (!Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Any())
                        Directory.Delete(dir, true);
                }
                catch { } // ignored
            }
        }

        /// <summary>
        /// Writes one metadata record next to the annotation file. It sets
        /// annotation.AnnotationMetaDataFilePath to that record's path. Annotations without a file
        /// are skipped.
        /// </summary>
        public virtual void SaveAnnotationMetadata(Annotation annotation, string destinationFile = null, bool useAnnotationCreationTime = false)
        {
            if (annotation == null) throw new ArgumentNullException("annotation");
            if (string.IsNullOrEmpty(annotation.File)) return;

            var dir = GetDirectoryName(annotation.File);
            // The stored file name is destinationFile when one is given, otherwise the
            // annotation's own file name without its folder.
            var file = string.IsNullOrEmpty(destinationFile) ? Path.GetFileName(annotation.File) : destinationFile;

            string duration = null;
            // Only voice and video annotations store a duration. For other types DurationString
            // stays null.
            if (annotation.Type == AnnotationType.Voice || annotation.Type == AnnotationType.Video) duration = annotation.Duration.ToString();

            // The bool only reports whether a geocoder could be resolved. Without one, the
            // location fallback below has no current location.
            var generalHelper = Mvx.IoCProvider.TryResolve(out IGeocoderService geocoderService);
            var currLocation = generalHelper ? geocoderService?.CurrentLocation : null;
            // Creation time falls back in three steps. annotation.Time is used when requested.
            // Otherwise the master device's UTC time plus the phone's time zone offset is used
            // when device information exists. Otherwise the local DateTime.Now is kept.
            DateTime creationTime = DateTime.Now;

            if (useAnnotationCreationTime)
            {
                creationTime = annotation.Time;
            }
            else if (Mvx.IoCProvider.TryResolve(out IMultiWebXiService multiWebXiService) && multiWebXiService?.Master?.DORRIBEXDeviceInformation != null)
            {
                creationTime = DateTime.UtcNow + multiWebXiService.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset;
            }

            var annotationMetadata = new AnnotationMetadata
            {
                CreationDate = creationTime,
                ProfileTime = annotation.ProfileTime,
                File = file,
                Type = annotation.Type,
                Latitude = annotation.Location == null ? currLocation?.Latitude ?? 0 : annotation.Location.Latitude,
                Longitude = annotation.Location == null ? currLocation?.Longitude ?? 0 : annotation.Location.Longitude,
                Uncertainty = annotation.Location == null ? currLocation?.Uncertainty ?? 0 : annotation.Location.Uncertainty,
                DurationString = duration,
                DestinationOnDorribex = string.Empty
            };

            var list = new List<AnnotationMetadata>();

            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(annotation.File);
            // The metadata name is the annotation's name without extension plus the suffix.
            // "rec01.wav" becomes "rec01Metadata.dat" in the same folder.
            var metaDataFilePath = fileNameWithoutExtension + AnnotationMetadataFile;

            list.Add(annotationMetadata);
            annotation.AnnotationMetaDataFilePath = Path.Combine(dir, metaDataFilePath);
            // No project is passed, so this save never changes a project's dirty flag.
            this.SaveXML(null, Path.Combine(dir, metaDataFilePath), list);

        }

        public void RemoveAnnotationMetadata(string annotationFolder, string metaDataFilePath, string annotName)
        {
            //if annotation is not exist in file, then delete the Metadata.dat file
            //Else remove the annotation from the list and keep the file as is
                var localAnnotMetadata = LoadXML<List<AnnotationMetadata>>(Path.Combine(annotationFolder, metaDataFilePath));
                if (localAnnotMetadata == null) return;
                // Entries match when the stored file name without extension equals annotName with
                // its hyphens removed. For example, "ab-12" matches "ab12.wav".
                localAnnotMetadata.RemoveAll(m => Path.GetFileNameWithoutExtension(m.File) == annotName.Replace("-", ""));

                // The file is rewritten while entries remain, and deleted once the list is empty.
                if (localAnnotMetadata.Count > 0)
                    this.SaveXML(null, Path.Combine(annotationFolder, AnnotationMetadataFile), localAnnotMetadata);
                else
                    File.Delete(Path.Combine(annotationFolder, AnnotationMetadataFile));
        }

        /// <summary>
        /// Deletes the per-annotation record that SaveAnnotationMetadata wrote,
        /// "&lt;name&gt;Metadata.dat" next to the annotation. A missing record is ignored.
        /// </summary>
        public void RemoveAnnotationMetadata(string annotPath)
        {
            var annotationFolder = GetDirectoryName(annotPath);
            var fileName = Path.GetFileNameWithoutExtension(annotPath);

            if (fileName == null) throw new ArgumentNullException();

            var metaDataFilePath = fileName + AnnotationMetadataFile;

            if (!File.Exists(Path.Combine(annotationFolder, metaDataFilePath))) return;

            File.Delete(Path.Combine(annotationFolder, metaDataFilePath));
        }

        /// <summary>
        /// Returns &lt;projectDir&gt;/Meas/&lt;parent&gt;/Annots without creating it. This is the
        /// same layout that GetUniqueMeasurementFolder and EnsureAnnotationFolder produce. A null
        /// project returns an empty string.
        /// </summary>
        public virtual string GetAnnotationFolder(IProject project, Guid parent)
        {
            if (project == null) return string.Empty;
            return Path.Combine(GetDirectoryName(project.SettingsFile), "Meas", parent.ToString(), "Annots");
        }

        public virtual string GetUnAttachedAnnotationFolder(IProject project, string path)
        {
            if (project == null) return string.Empty;
            return Path.Combine(GetDirectoryName(project.SettingsFile), path);
        }

        /// <summary>
        /// Creates and returns a new project folder P&lt;n&gt;, where n starts at the number of
        /// existing project folders plus one. With P1, P2 and P3 present, n is 4 and the result is
        /// Projects/P4/project.dat. The while loop keeps stepping n while some folder path ends
        /// with the candidate name.
        /// </summary>
        public string GetUniqueProjectFileName()
        {
            var name = "P";
            int counter = Directory.GetDirectories(ProjectsBaseFolder).Length + 1;
            var projName = $"{name}{counter}";

            while (Directory.GetDirectories(ProjectsBaseFolder).FirstOrDefault(p => p.EndsWith(projName)) != null)
                projName = $"{name}{counter++}";

            Directory.CreateDirectory(Path.Combine(ProjectsBaseFolder, projName));

            return Path.Combine(ProjectsBaseFolder, projName, "project.dat");
        }

        /// <summary>
        /// Uses the reserved folder "P2147483647" (P followed by int.MaxValue) for annotations that
        /// belong to no project. Its counter is the largest possible, so CompareFileNamesByCounter
        /// puts it first in GetProjectFiles.
        /// </summary>
        public string GetDummyProjectUnattachedFolder(string path)
        {
            string dummyProj = Path.Combine(ProjectsBaseFolder, "P" + int.MaxValue);
            if (!Directory.Exists(dummyProj))
                Directory.CreateDirectory(dummyProj);

            return Path.Combine(dummyProj, path);
        }

        public List<string> GetMeasurementFolders(IProject project)
        {
            var measurementsFolder = Path.Combine(GetDirectoryName(project.SettingsFile), "Meas");

            var folders = new List<string>();
            if (Directory.Exists(measurementsFolder))
                folders = Directory.GetDirectories(measurementsFolder).ToList();

            return folders;
        }

        /// <summary>
        /// The new folder comes first in the parameter list and the source second. Existing files
        /// at the destination are overwritten. An empty source path does nothing.
        /// </summary>
        public static void CopyDirectory(string newDir, string oldDir, bool copySubDirs)
        {
            if (string.IsNullOrEmpty(oldDir))
                return;

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(newDir))
                Directory.CreateDirectory(newDir);

            // Get the files in the directory and copy them to the new location.
            string[] files = Directory.GetFiles(oldDir);
            foreach (string file in files)
            {
                string temppath = Path.Combine(newDir, Path.GetFileName(file));
                File.Copy(file, temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                string[] dirs = Directory.GetDirectories(oldDir);
                foreach (string dir in dirs)
                {
                    string temppath = Path.Combine(newDir, Path.GetFileName(dir));
                    // Each subfolder is copied recursively into the folder of the same name under
                    // the destination.
                    CopyDirectory(temppath, dir, true);
                }
            }
        }

        public string EnsureAnnotationFolder(Measurement meas)
        {
            var measPath = meas.MeasurementFolder;
            var annotPath = Path.Combine(measPath, "Annots");
            if (!DirectoryExists(annotPath)) Directory.CreateDirectory(annotPath);
            return annotPath;
        }

        public string EnsureUnattachedAnnotationFolder(string projectPath)
        {
            var unAttachedPath = Path.Combine(projectPath, "UnAttached");
            if (!DirectoryExists(unAttachedPath))
            {
                Directory.CreateDirectory(unAttachedPath);
            }
            return unAttachedPath;
        }


        /// <summary>
        /// Returns metadata files, not the annotation media itself. The "Metadata.dat" suffix
        /// matches both per-annotation records and the plain AnnotationMetadataFile name.
        /// </summary>
        public List<string> GetUnAttachedAnnotationFilesWhileDisconnected(IProject project)
        {
            var unAttachedFolder = Path.Combine(GetDirectoryName(project.SettingsFile), "UnAttached");

            var annots = new List<string>();
            if (Directory.Exists(unAttachedFolder))
                annots = Directory.GetFiles(unAttachedFolder, "*", SearchOption.AllDirectories).Where(a => a.EndsWith("Metadata.dat")).ToList();
            return annots;
        }

        public List<string> GetMeasurementAnnots(IProject project)
        {
            var measurementsFolder = Path.Combine(GetDirectoryName(project.SettingsFile), "Meas");

            var annots = new List<string>();
            if (Directory.Exists(measurementsFolder))
                annots = Directory.GetFiles(measurementsFolder, "*", SearchOption.AllDirectories).Where(a => a.EndsWith("Metadata.dat")).ToList();
            return annots;
        }

        /* GRAPH PERSISTENCY */
        public void SetProfileToManualScale(IProject project, double minDB, double maxDB)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "ProfileManualScale", "true");
            // Invariant culture keeps the decimal point, so -12.5 is stored as "-12.5" and not
            // "-12,5".
            UpdateOrAddSetting(graphSettings, "ProfileDBMax", maxDB.ToString(CultureInfo.InvariantCulture));
            UpdateOrAddSetting(graphSettings, "ProfileDBMin", minDB.ToString(CultureInfo.InvariantCulture));

            SaveGraphData(project, graphSettings);
        }

        public void SetSpectrumToManualScale(IProject project, double minDB, double maxDB)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "SpectrumManualScale", "true");
            UpdateOrAddSetting(graphSettings, "SpectrumDBMax", maxDB.ToString(CultureInfo.InvariantCulture));
            UpdateOrAddSetting(graphSettings, "SpectrumDBMin", minDB.ToString(CultureInfo.InvariantCulture));

            SaveGraphData(project, graphSettings);
        }

        /// <summary>
        /// Keeps each name unique in the list: an existing entry has its value replaced, otherwise
        /// a new entry is appended.
        /// </summary>
        private void UpdateOrAddSetting(List<SettingsParameter> settings, string name, string value)
        {
            var setting = settings.FirstOrDefault(s => s.Name == name);
            if (setting != null)
                setting.Value = value;
            else
                settings.Add(new SettingsParameter { Name = name, Value = value });
        }

        /// <summary>
        /// Only the flag is set to "false". The stored min and max stay, so a later manual setting
        /// overwrites them.
        /// </summary>
        public void SetProfileToAustoScale(IProject project)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "ProfileManualScale", "false");

            SaveGraphData(project, graphSettings);
        }

        public void SetSpectrumToAustoScale(IProject project)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "SpectrumManualScale", "false");

            SaveGraphData(project, graphSettings);
        }

        /// <summary>
        /// The keys use the "FFt" spelling, and readers of Graphs.dat must match it exactly.
        /// </summary>
        public void SetFFTSpectrumToManualScale(IProject project, double minDB, double maxDB)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "FFtSpectrumManualScale", "true");
            UpdateOrAddSetting(graphSettings, "FFtSpectrumDBMax", maxDB.ToString(CultureInfo.InvariantCulture));
            UpdateOrAddSetting(graphSettings, "FFtSpectrumDBMin", minDB.ToString(CultureInfo.InvariantCulture));

            SaveGraphData(project, graphSettings);
        }

        public void SetFFTSpectrumToAustoScale(IProject project)
        {
            var graphSettings = GetGraphSettings(project);

            UpdateOrAddSetting(graphSettings, "FFtSpectrumManualScale", "false");

            SaveGraphData(project, graphSettings);
        }

        private void SaveGraphData(IProject project, List<SettingsParameter> graphSettings)
        {
            var projDir = Path.GetDirectoryName(project.SettingsFile) ?? "";
            var graphDataPath = Path.Combine(projDir, _graphPersistencyFileName);

            this.SaveXML(project, graphDataPath, graphSettings);
        }

        /// <summary>
        /// A missing Graphs.dat gives an empty list, so the setters can always add to it.
        /// </summary>
        private List<SettingsParameter> GetGraphSettings(IProject project)
        {
            var projDir = Path.GetDirectoryName(project.SettingsFile) ?? "";
            var graphDataPath = Path.Combine(projDir, _graphPersistencyFileName);

            var graphSettings = new List<SettingsParameter>();
            if (FileExists(graphDataPath))
                graphSettings = LoadXML<List<SettingsParameter>>(graphDataPath);

            return graphSettings;
        }

        /// <summary>
        /// Unlike GetGraphSettings, this returns null when Graphs.dat is missing. Callers can tell
        /// "never saved" apart from an empty settings list.
        /// </summary>
        public List<SettingsParameter> LoadGraphData(IProject project)
        {
            var projDir = Path.GetDirectoryName(project.SettingsFile) ?? "";
            var graphDataPath = Path.Combine(projDir, _graphPersistencyFileName);

            if (!FileExists(graphDataPath)) return null;

            return LoadXML<List<SettingsParameter>>(graphDataPath);
        }

        public virtual Task<string> PrepareProjectForTransferAsync(IProject project, string password, string destinationFileName, object task)
        {
            // This base class packs nothing: the empty path tells the caller that no file was made.
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Same empty-path default as the project overload, keyed by a project folder path instead.
        /// </summary>
        public virtual Task<string> PrepareProjectForTransferAsync(string projectPath, string password, string destinationFileName)
        {
            return Task.FromResult(string.Empty);
        }

        /// <summary>
        /// Never assigned in this class, so it reads false unless a derived class overrides it.
        /// </summary>
        public virtual bool HasInternetConnection { get; }
    }
}
