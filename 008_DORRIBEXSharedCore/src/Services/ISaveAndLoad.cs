/*
 * Declares the file access the shared code uses: project, measurement and annotation folders and
 * files, streams opened with SharedFileMode, SharedFileAccess and SharedFileShare values, path
 * separator conversion, MD5 checksums, WAV durations, per-project scaling settings, and packing a
 * project for transfer. Files are named by path strings, while annotation and measurement folders
 * are found from the project and a Guid.
 */
using System;
using System.IO;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Models;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using CultureInfo = System.Globalization.CultureInfo;

namespace DORRIBEX.Shared.Core.Services
{
    public interface ISaveAndLoad
    {
        /// <summary>
        /// T is unconstrained, so any object can be passed; the project is given alongside the
        /// destination path.
        /// </summary>
        void SaveXML<T>(IProject project, string filePath, T obj);

        string AppDataBaseFolder { get; set; }

        List<string> GetProjectFiles();
        string GetUniqueProjectFileName();
        void DeleteEntity(string filePath);
        string GetSettingsFileName();
        List<string> GetAnnotationPathsFromSettingsFile(string settingsFilePath, AnnotationType annotationType);

        string ProjectsBaseFolder { get; }

        List<string> GetAllFilesInFolder(string folder, bool recursive = true);

        bool FileExists(string path);
        bool DirectoryExists(string folder);
        void CreateDir(string folder);

        Stream GetStream(string path, SharedFileMode fileMode, SharedFileAccess fileAccess, SharedFileShare fileShare);

        /// <summary>
        /// Same as the overload above plus a buffer size and an async flag; in both, the returned
        /// Stream is the caller's to dispose.
        /// </summary>
        Stream GetStream(string path, SharedFileMode fileMode, SharedFileAccess fileAccess, SharedFileShare fileShare, int bufferSize, 
            bool useAsync);

        string GetMD5(string path);

        char GetDirectorySeparatorChar();

        TimeSpan WavFileDuration(string filePath);

        DateTime LastSaveTime(string path, bool recursive = true);

        void CopyFileToMeasurement(Measurement measurement, string filename);

        void Touch(string path);

        string GetServiceSettingFileName();

        string ConvertPathsToUnix(string path);

        /// <summary>
        /// ConvertPathsToUnix and ConvertPathsFromUnix form a pair, while GetDirectorySeparatorChar
        /// exposes the local separator char.
        /// </summary>
        string ConvertPathsFromUnix(string path);

        CultureInfo FormatProvider { get; }

        void DeleteFile(string file);

        void UpdateFile(string file, byte[] content);

        void CleanUpPreviousMeasurementFiles(IProject project);
        void SaveAnnotationMetadata(Annotation annotation, string destinationFile = null, bool useAnnotationCreationTime = false);
        void RemoveAnnotationMetadata(string annotPath);
        /// <summary>
        /// Annotation and measurement folders are located from the project and a Guid, while the
        /// unattached annotation folder is located from a string path.
        /// </summary>
        string GetAnnotationFolder(IProject project, Guid parent);
        string GetUnAttachedAnnotationFolder(IProject project, string path);
        string GetUniqueMeasurementFolder(IProject project, Guid id);
        List<string> GetMeasurementFolders(IProject project);
        List<string> GetUnAttachedAnnotationFilesWhileDisconnected(IProject project);
        List<string> GetMeasurementAnnots(IProject project);

        string EnsureAnnotationFolder(Measurement meas);
        string EnsureUnattachedAnnotationFolder(string projectPath);
        bool AddDestinationPathForReUpload(string annotMetadataPath, string dayDateTimeFolder);
        List<SettingsParameter> LoadGraphData(IProject project);

        /// <summary>
        /// Profile, spectrum and FFT spectrum scaling each have an auto method and a manual one
        /// taking minDB and maxDB, all set per project.
        /// </summary>
        void SetProfileToAustoScale(IProject project);
        void SetProfileToManualScale(IProject project, double minDB, double maxDB);
        void SetSpectrumToManualScale(IProject project, double minDB, double maxDB);
        void SetSpectrumToAustoScale(IProject project);

        void SetFFTSpectrumToManualScale(IProject project, double minDB, double maxDB);
        void SetFFTSpectrumToAustoScale(IProject project);

        string GetDummyProjectUnattachedFolder(string path);
        /// <summary>
        /// One overload takes an IProject and an extra object, the other a project path string;
        /// both take a password and a destination file name and return a string through a Task.
        /// </summary>
        Task<string> PrepareProjectForTransferAsync(IProject project, string password, string destinationFileName, object task);
        Task<string> PrepareProjectForTransferAsync(string projectPath, string password, string destinationFileName);
        bool HasInternetConnection { get; }
    }
}
