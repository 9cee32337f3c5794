/*
 * Stores a parent's annotations on disk, in a folder that ISaveAndLoad picks from the current
 * project and the parent Id. Each annotation has a JSON metadata file named by its Id in "N" form
 * with no extension. It may also have a media file with a type extension such as ".jpg" or ".wav",
 * named by the same Id or, for voice, by the recorded file's own name. The Save methods create the
 * folder if needed and then write or copy into it, the Load methods list the folder and pick files
 * by extension and name, and the Remove methods delete matching files and then remove the folder
 * once it is empty. Every path goes through FullPath, so relative paths resolve under the user's
 * ApplicationData folder.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Plugin.File;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Annotation = DORRIBEX.Shared.Core.Models.Annotation;
using AnnotationType = DORRIBEX.Shared.Core.Models.AnnotationType;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Services
{
    public class AnnotationService : IAnnotationService
    {

        private readonly IMvxFileStore _fileStore;
        private readonly IMvxFileStoreAsync _fileStoreAsync;
        /// <summary>
        /// Resolved while the instance is built, before the constructor body runs, so ISaveAndLoad
        /// must already be registered in the IoC container.
        /// </summary>
        private readonly ISaveAndLoad _saveAndLoad = Mvx.IoCProvider.Resolve<ISaveAndLoad>();

        public AnnotationService(IMvxJsonConverter jsonConverter)
        {
            // TryResolve leaves each field null, rather than throwing, when no such service is
            // registered.
            Mvx.IoCProvider.TryResolve(out _fileStore);
            Mvx.IoCProvider.TryResolve(out _fileStoreAsync);
        }

        /// <summary>
        /// Builds Annotation objects for media files only, those ending in one of AllExtensions,
        /// without reading the files. Value holds the file's full path. Unlike LoadAnnotations,
        /// nothing is deserialized, and a missing folder gives an empty list.
        /// </summary>
        public List<Annotation> LoadAnnotationsNew(Guid parentId)
        {
            var annotations = new List<Annotation>();
            if (parentId == Guid.Empty)
                throw new ArgumentOutOfRangeException("parentId", "Parent ID must not Guid.Empty");
            var path = GetAnnotationFolder(parentId);

            if (string.IsNullOrEmpty(path) || !Directory.Exists(FullPath(path)))
                return annotations;
            // EndsWith here is case-sensitive, so a file ending in ".JPG" is not picked up.
            var appendingAnnotationDataPath = GetFilesIn(path).Where(p => AllExtensions.Any(p.EndsWith));
            foreach (var annotation in appendingAnnotationDataPath)
            {
                var annotationGuidString = Path.GetFileNameWithoutExtension(annotation);
                DateTime time = DateTime.MinValue;
                AnnotationType annotationType = GeneralHelper.GetAnnotationTypeFromExtensionCore(Path.GetExtension(annotation));
                TimeSpan duration = default;
                // Voice files take their Time from the name: a name that parses as a long is read
                // as a UTC Windows file time, otherwise Time stays DateTime.MinValue. Their Id is
                // a new Guid on every call rather than one read from the name.
                if (annotationType == AnnotationType.Voice)
                {
                    if (long.TryParse(Path.GetFileNameWithoutExtension(annotation), out long num))
                        time = DateTime.FromFileTimeUtc(num);
                    annotations.Add(new Annotation
                    {
                        ParentId = parentId,
                        Type = annotationType,
                        Value = annotation,
                        Id = Guid.NewGuid(),
                        Time = time,
                        ProfileTime = time,
                        Duration = duration

                    });
                }
                else 
                {
                    // Other media files are named by their annotation Id; a name that is not a
                    // Guid makes the Guid constructor throw a FormatException, which ends the
                    // whole load.
                    annotations.Add(new Annotation
                    {
                        ParentId = parentId,
                        Type = annotationType,
                        Value = annotation,
                        Id = new Guid(annotationGuidString),
                        Time = time,
                        ProfileTime = time,
                        Duration = duration

                    });
                }

            }
                return annotations;
        }
        

        /// <summary>
        /// Reads every JSON metadata file in the parent's folder and deserializes the files
        /// concurrently. A metadata file is any file with none of the media extensions and not
        /// ending in ".peltavel".
        /// </summary>
        public async Task<IEnumerable<Annotation>> LoadAnnotations(Guid parentId)
        {
            
            if (parentId == Guid.Empty)
                throw new ArgumentOutOfRangeException("parentId", "Parent ID must not Guid.Empty");
            var path = GetAnnotationFolder(parentId);
            
            // A missing folder gives an empty result here, unlike the overload that takes ids,
            // which throws.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(FullPath(path)))
                return new List<Annotation>();


            var paths = GetFilesIn(path).Where(p => !AllExtensions.Any(p.EndsWith) && !p.EndsWith(GetExtensionFromType(AnnotationType.Markers)));
            var tasks = paths.Select(async p => await LoadFileAndDeserialize(p));

            // WhenAll rethrows a failure from any single load, so one unreadable or missing file
            // fails the whole call. The results keep the order of the file list.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads only the metadata files whose name equals one of annotationIds. Ids with no
        /// matching file are simply absent from the result, and duplicate ids still load each file
        /// once.
        /// </summary>
        public async Task<IEnumerable<Annotation>> LoadAnnotations(Guid parentId, IEnumerable<Guid> annotationIds)
        {
            if (parentId == Guid.Empty)
                throw new ArgumentOutOfRangeException("parentId", "Parent ID must not Guid.Empty");

            var path = GetAnnotationFolder(parentId);
            if (!Directory.Exists(FullPath(path)))
                throw new FileNotFoundException("Path for parent not found", path);

            var paths = GetFilesIn(path);
            // The "N" format gives 32 hex digits with no hyphens or braces, the same form
            // GetAnnotationPath writes, so names compare exactly.
            var annotationNames = annotationIds.Select(a => a.ToString("N")).ToArray();
            var tasks = from p in paths

                        let fileName = Path.GetFileNameWithoutExtension(p)
                        where annotationNames.Contains(fileName) && AllExtensions.Any(p.EndsWith) == false && !p.EndsWith(GetExtensionFromType(AnnotationType.Markers))
                        select LoadFileAndDeserialize(p);
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// A missing file makes ReadTextFileAsync report failure, which becomes a general Exception
        /// here. Invalid JSON throws from Json.NET, and the text "null" yields a null annotation.
        /// </summary>
        private async Task<Annotation> LoadFileAndDeserialize(string path)
        {
            var (success, content) = await ReadTextFileAsync(path).ConfigureAwait(false);
            if (!success) throw new Exception("Failed to load Annotation");

            return JsonConvert.DeserializeObject<Annotation>(content);
        }

        /// <summary>
        /// Serializes the whole annotation and writes it to the extensionless Id path, replacing
        /// any earlier version. The folder is created first because WriteFileCommonAsync does not
        /// create it.
        /// </summary>
        public async Task SaveAnnotation(Annotation annotation)
        {
            if (annotation == null)
                throw new ArgumentNullException("annotation");
            if (annotation.Id == Guid.Empty)
                throw new InvalidOperationException("Cannot save annotation with ID Guid.Empty");
            if (annotation.ParentId == Guid.Empty)
                throw new InvalidOperationException("Cannot save annotation with ParentId Guid.Empty");

            var path = GetAnnotationPath(annotation.Id, annotation.ParentId);
            var json = JsonConvert.SerializeObject(annotation);
            EnsureFolderExists(GetAnnotationFolder(annotation.ParentId));
            await WriteFileAsync(path, json).ConfigureAwait(false);
        }

        /// <summary>
        /// Deserializes the first file in the parent's folder whose name parses to annotationId.
        /// Without a parentId there is no folder to search, so null is returned. Null is also
        /// returned when no file matches, while a missing folder throws.
        /// </summary>
        public async Task<Annotation> LoadAnnotation(Guid? parentId, Guid annotationId)
        {

            if (annotationId == Guid.Empty)
                throw new ArgumentNullException("annotationId", "AnnotationId cannot be Guid.Empty");
            if (parentId.HasValue && parentId.Value == Guid.Empty)
                throw new ArgumentNullException("parentId", "Project Id cannot be Guid.Empty");

            string path;

            if (parentId.HasValue)
            {
                path = GetAnnotationFolder(parentId.Value);
                if (!Directory.Exists(FullPath(path)))
                    throw new InvalidOperationException($"Folder for project {parentId.Value} does not exist");

                var paths = GetFilesIn(path);
                foreach (var p in paths)
                {
                    var annotationGuidString = Path.GetFileNameWithoutExtension(p);
                    // Files in the folder whose name is not a Guid, such as a voice file with a
                    // numeric name, are skipped.
                    if (!Guid.TryParse(annotationGuidString, out var annotationGuid) || annotationGuid != annotationId)
                        continue;

                    var annotation = await LoadFileAndDeserialize(p).ConfigureAwait(false);


                    return annotation;
                }
                return null;

            }
            return null;
        }

        public string GetAnnotationFolder(Guid parentId)
        {
             // IProjectService is resolved on every call, so the folder follows whichever project
             // is current at that moment. The same parentId can therefore map to a different
             // folder after the project changes.
             return _saveAndLoad.GetAnnotationFolder(Mvx.IoCProvider.Resolve<IProjectService>().CurrentProject,parentId);
        }

        public string GetAnnotationPath(Guid annotationId, Guid parentId)
        {
            var path = GetAnnotationFolder(parentId);

            // The Id is written as 32 hex digits with no hyphens and no extension; callers append
            // an extension for media files.
            return Path.Combine(path, annotationId.ToString("N"));
        }

        public string GetAnnotationPath(string annotationFileName, Guid parentId)
        {
            var path = GetAnnotationFolder(parentId);

            // The name is used as given, so any extension in annotationFileName is kept.
            return Path.Combine(path, annotationFileName);
        }

        /// <summary>
        /// Save image stream to Annotation, existsing stream in ANnotation will be uncannected not disposed.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="annotation"></param>
        /// <returns></returns>
        public async Task<string> SaveImage(byte[] data, Annotation annotation)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length == 0)
                throw new ArgumentOutOfRangeException("data", 0, "Data length must be bigger than 0");
            if (annotation == null)
                throw new ArgumentNullException("annotation");
            if (!annotation.ValidateIds())
                throw new InvalidOperationException($"Cannot operate on annotation with ids projectId {annotation.ParentId}, annotationId {annotation.Id}");

            EnsureFolderExists(GetAnnotationFolder(annotation.ParentId));

            // The image goes beside the JSON file as "<Id>.jpg", for example "<folder>/<32 hex
            // digits>.jpg", and that path is returned.
            var path = GetAnnotationPath(annotation.Id, annotation.ParentId) + GetExtensionFromType(AnnotationType.Image);
            await WriteFileAsync(path, data).ConfigureAwait(false);

            return path;
        }
        public async Task<string> SaveImage(Stream? data, Annotation annotation)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // Length needs a seekable stream; a stream that cannot seek throws
            // NotSupportedException here.
            if (data.Length == 0)
                throw new ArgumentOutOfRangeException("data", 0, "Data length must be bigger than 0");
            if (annotation == null)
                throw new ArgumentNullException("annotation");
            if (!annotation.ValidateIds())
                throw new InvalidOperationException($"Cannot operate on annotation with ids projectId {annotation.ParentId}, annotationId {annotation.Id}");

            EnsureFolderExists(GetAnnotationFolder(annotation.ParentId));

            var path = GetAnnotationPath(annotation.Id, annotation.ParentId) + GetExtensionFromType(AnnotationType.Image);
            // ReadFully's byte array arrives typed as IEnumerable<byte>, so the IEnumerable
            // overload of WriteFileAsync is chosen and it copies the bytes once more with ToArray.
            await WriteFileAsync(path, ReadFully(data)).ConfigureAwait(false);

            return path;
        }

        /// <summary>
        /// Copies from the stream's current position to its end into memory and returns the bytes;
        /// the input stream is left open.
        /// </summary>
        private static IEnumerable<byte> ReadFully(Stream input)
        {
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Copies an existing media file into the annotation folder and stores its metadata through
        /// ISaveAndLoad. The target is named by the Id plus the type's extension, except for voice,
        /// which keeps the source file's name: "rec.m4a" becomes "rec.wav" in the folder. Returns
        /// the new path, or an empty string when the source file is missing, and throws when the
        /// copy fails.
        /// </summary>
        public string SaveAnnotation(string path, Annotation annotation, bool removeOrgFile)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException("path");
            if (annotation == null)
                throw new ArgumentNullException("annotation");
            if (!annotation.ValidateIds())
                throw new InvalidOperationException($"Cannot operate on annotation with ids parentId {annotation.ParentId}, annotationId {annotation.Id}");

            EnsureFolderExists(GetAnnotationFolder(annotation.ParentId));
            var newPath = GetAnnotationPath(annotation.Id, annotation.ParentId) + GetExtensionFromType(annotation.Type);
            if (annotation.Type == AnnotationType.Voice)
                newPath = GetAnnotationPath(Path.GetFileNameWithoutExtension(path), annotation.ParentId) +
                          GetExtensionFromType(annotation.Type);

            if (path.StartsWith("file://"))
                path = path.Substring(6);

            if (System.IO.File.Exists(FullPath(path)))
            {
                if (TryCopy(path, newPath, true))
                {
                    // The source is deleted, and the metadata stored, only after the copy
                    // succeeds, so a failed copy leaves the original in place.
                    if (removeOrgFile)
                        System.IO.File.Delete(FullPath(path));

                    _saveAndLoad.SaveAnnotationMetadata(annotation,null);
                    return newPath;
                }
                throw new Exception("Failed to copy annotation");
            }
            return string.Empty;
        }

        public void RemoveFile(string path)
        {
            // Deletes only when the file exists, so a missing path is not an error.
            if (System.IO.File.Exists(FullPath(path)))
                System.IO.File.Delete(FullPath(path));
        }

        /// <summary>
        /// A new array is built on every access; Markers is not included, so the metadata loaders skip
        /// ".peltavel" files separately.
        /// </summary>
        public static string[] AllExtensions => new[]
        {
            GetExtensionFromType(AnnotationType.Gps),
            GetExtensionFromType(AnnotationType.Image),
            GetExtensionFromType(AnnotationType.Voice),
            GetExtensionFromType(AnnotationType.Text),
            GetExtensionFromType(AnnotationType.Video)
        };

        /// <summary>
        /// If you don't know the file semantics then use this method to add
        /// the correct file ending. File paths with an existing file ending will not be
        /// extended with another one.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string GetExtensionFromType(AnnotationType type)
        {
            switch (type)
            {
                case AnnotationType.Gps:
                    return ".gps";
                case AnnotationType.Image:
                    return ".jpg";
                case AnnotationType.Voice:
                    return ".wav";
                case AnnotationType.Text:
                    return ".txt";
                case AnnotationType.Video:
                    return ".mp4";
                case AnnotationType.Markers:
                    return ".peltavel";
                default:
                    return string.Empty;
            }
        }

        public void RemoveAnnotation(Annotation annotation)
        {
            if (annotation == null) throw new ArgumentNullException("annotation");

            // Removes the files named by the annotation's Id through the overload below, with no
            // file name.
            RemoveAnnotation(annotation.ParentId, annotation.Id);
        }

        /// <summary>
        /// With no fileName, the files named by the annotation Id are deleted; with a fileName,
        /// files of that name are deleted whatever their extension. Their metadata goes with them.
        /// </summary>
        public void RemoveAnnotation(Guid parentId, Guid annotationId, string fileName = "")
        {
            // ValidateParams throws when the ids are missing and returns true when the folder does
            // not exist, in which case there is nothing to delete. It also reduces fileName to its
            // name without extension, so "x.jpg" removes "x.jpg", "x.wav" and "x" alike.
            if (ValidateParams(parentId, annotationId, ref fileName, out var path, out var paths, out var stringId)) return;

            foreach (var p in paths)
            {
                var name = Path.GetFileNameWithoutExtension(p);
                if (string.IsNullOrEmpty(fileName))
                {
                    if (name != stringId)
                        continue;
                }
                else
                {
                    if (fileName != name)
                        continue;
                }

                System.IO.File.Delete(FullPath(p));
                
                var directoryName = Path.GetDirectoryName(p);
                // The metadata name is the matched file's name, such as "<id>Metadata.dat".
                if (directoryName != null && System.IO.File.Exists(Path.Combine(directoryName, $"{name}Metadata.dat")))
                {
                    System.IO.File.Delete(FullPath(Path.Combine(directoryName, $"{name}Metadata.dat")));
                }
            }

            // The folder is removed non-recursively only when no files remain. If the folder is
            // already gone, the DirectoryNotFoundException from listing it is caught and written
            // to the console.
            try
            {
                if (!GetFilesIn(path).Any() && Directory.Exists(path))
                    DeleteFolder(path, recursive: false);

            }
            catch (DirectoryNotFoundException e)
            {
                Console.WriteLine("Folder did not exsist: " + e);
            }
        }

        /// <summary>
        /// Deletes the annotation's file and its metadata file, each only if present, then removes
        /// their folder if it is left empty. A null annotation does nothing.
        /// </summary>
        public void RemoveEnvAnnotation(Annotation? projectAnnotation)
        {
            if (projectAnnotation == null)
                return;
            
            if (System.IO.File.Exists(FullPath(projectAnnotation.File)))
                System.IO.File.Delete(FullPath(projectAnnotation.File));
            if (System.IO.File.Exists(FullPath(projectAnnotation.AnnotationMetaDataFilePath)))
                System.IO.File.Delete(FullPath(projectAnnotation.AnnotationMetaDataFilePath));

            string directoryName = Path.GetDirectoryName(projectAnnotation.File);

            if (System.IO.Directory.Exists(FullPath(directoryName)) && !GetFilesIn(directoryName).Any())
                DeleteFolder(directoryName, recursive: false);

        }
        /// <summary>
        /// Performs the same cleanup from a file path alone, deriving the metadata name in the same
        /// folder: "a/b/rec.wav" gives "a/b/recMetadata.dat".
        /// </summary>
        public void RemoveEnvAnnotation(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return;

            if (System.IO.File.Exists(FullPath(filePath)))
                System.IO.File.Delete(FullPath(filePath));

            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string folder = Path.GetDirectoryName(filePath);
            string metaFile = Path.Combine(folder, fileName + "Metadata.dat");
            if (System.IO.File.Exists(FullPath(metaFile)))
                System.IO.File.Delete(FullPath(metaFile));

            if (System.IO.Directory.Exists(FullPath(folder)) && !GetFilesIn(folder).Any())
                DeleteFolder(folder, recursive: false);

        }

        /// <summary>
        /// Returns true when the caller should stop because the folder is missing; paths and
        /// stringId are set only when it returns false. A fileName containing "UnAttached" is
        /// treated as a path whose directory is the folder, and then an empty parentId is allowed.
        /// </summary>
        private bool ValidateParams(Guid parentId, Guid annotationId, ref string fileName,
            out string path, out string[] paths, out string stringId)
        {
            stringId = null;
            paths = null;

            if (annotationId == Guid.Empty && string.IsNullOrEmpty(fileName))
                throw new InvalidOperationException("Cannot remove annotation with ID Guid.Empty or no filename");

            if (parentId == Guid.Empty && !fileName.Contains("UnAttached"))
                throw new InvalidOperationException("Cannot remove annotation with ParentId Guid.Empty");

            path = fileName.Contains("UnAttached") ? Path.GetDirectoryName(fileName) : GetAnnotationFolder(parentId);
            if (!Directory.Exists(FullPath(path)))
                return true;


            paths = GetFilesIn(path).ToArray();
            stringId = annotationId.ToString("N");
            fileName = Path.GetFileNameWithoutExtension(fileName);
            return false;
        }

        public void RemoveAnnotation(String path)
        {
            // Unlike RemoveFile, there is no existence check here; File.Delete does nothing for a
            // missing file but throws when its directory is missing.
            System.IO.File.Delete(FullPath(path));
        }

        /// <summary>
        /// Reads the Id back from a file name such as "&lt;32 hex digits&gt;.jpg". Names that are
        /// not a Guid, such as numeric voice names, give Guid.Empty, as does an empty path.
        /// </summary>
        public Guid GetAnnotationId(string path)
        {
            if (string.IsNullOrEmpty(path))
                return Guid.Empty;
            var idString = Path.GetFileNameWithoutExtension(path);
            if (Guid.TryParse(idString, out var id))
                return id;
            return Guid.Empty;
        }


        #region ImplementationSpecific
        /// <summary>
        /// Reports failure as false rather than throwing: a missing source, or any exception from
        /// File.Copy such as a locked target, returns false. With overwrite true, an existing
        /// target is replaced.
        /// </summary>
        bool TryCopy(string from, String to, bool overwrite)
        {
            try
            {
                var fullFrom = FullPath(from);
                var fullTo = FullPath(to);

                if (!System.IO.File.Exists(fullFrom))
                {
                    return false;
                }

                System.IO.File.Copy(fullFrom, fullTo, overwrite);
                return true;
            }
            catch
            {
                return false;
            }
        }
        private IEnumerable<String> GetFilesIn(String folderPath)
        {
            return Directory.GetFiles(FullPath(folderPath));
        }
        private String FullPath(String path)
        {
           
            return AppendPath(path);
        }
        string AppendPath(string path)
        {

            // Path.Combine returns the second part unchanged when it is rooted, so absolute paths
            // pass through and relative ones land under ApplicationData, for example "p/x" becomes
            // "<ApplicationData>/p/x".
            return Path.Combine(
                                 Environment.GetFolderPath(
                                    Environment.SpecialFolder.ApplicationData), path);
        }
        private void DeleteFolder(String folderPath, bool recursive)
        {

            // A non-recursive delete throws if the folder still holds anything.
            Directory.Delete(FullPath(folderPath), recursive);
        }

        private void EnsureFolderExists(string folderPath)
        {
            var path = FullPath(folderPath);
            if (!Directory.Exists(path))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(path);
            }

        }
        private async Task WriteFileAsync(String path, IEnumerable<byte> contents)
        {
            await WriteFileAsync(path, contents.ToArray()).ConfigureAwait(false);
        }
        private async Task WriteFileAsync(string path, byte[] contents)
        {
            await WriteFileCommonAsync(path, async stream =>
            {
                var ms = new MemoryStream(contents);
                using (ms)
                {
                    await ms.CopyToAsync(stream).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        private async Task WriteFileAsync(string path, string contents)
        {
            await WriteFileCommonAsync(path, async stream =>
            {
                // StreamWriter(Stream) writes UTF-8 without a byte order mark, and disposing it
                // flushes the text before the file stream closes.
                var writer = new StreamWriter(stream);
                using (writer)
                {
                    await writer.WriteAsync(contents).ConfigureAwait(false);
                }
            }).ConfigureAwait(false);
        }

        private async Task<(bool Success, string Content)> ReadTextFileAsync(string path)
        {
            var content = "";
            // The tuple is built after the await, so it carries the text the callback read. A
            // missing file returns (false, "") without calling the callback.
            return (await ReadFileCommonAsync(path, async stream =>
            {
                var reader = new StreamReader(stream);
                using (reader)
                {
                    content = await reader.ReadToEndAsync().ConfigureAwait(false);
                    return true;
                }
            }).ConfigureAwait(false), content);
        }

        private async Task WriteFileCommonAsync(String path, Func<Stream, Task> streamAction)
        {
            var fullPath = FullPath(path);
            // File.OpenWrite does not truncate an existing file, so the file is deleted first;
            // otherwise shorter new content would leave old bytes at its end.
            if (System.IO.File.Exists(fullPath))
            {
                System.IO.File.Delete(fullPath);
            }

            using (var fileStream = System.IO.File.OpenWrite(fullPath))
            {
                await streamAction(fileStream).ConfigureAwait(false);
            }
        }

        private async Task<bool> ReadFileCommonAsync(string path, Func<Stream, Task<bool>> streamAction)
        {
            string fullPath = FullPath(path);
            if (!System.IO.File.Exists(fullPath))
            {
                return false;
            }

            // FileShare.ReadWrite lets the read go ahead while another handle has the file open
            // for writing.
            using (var fileStream = System.IO.File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return await streamAction(fileStream).ConfigureAwait(false);
            }
        }
        #endregion
    }
}
