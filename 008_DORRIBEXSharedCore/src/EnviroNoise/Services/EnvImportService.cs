/*
 * Provides the environmental-noise import functions on top of ImportService. It fetches the
 * project and project-group index files from the instrument's app data into the local app data
 * folder and parses them into creation-time and name entries. It also streams single project files
 * down and merges downloaded marker annotations into a measurement. Each index method first
 * optionally downloads a copy that overwrites the local XML file, then loads that file, so
 * localOnly calls read whatever the last download left. On non-desktop devices, loading a
 * measurement reuses the current project's measurement object, and merging markers can end by
 * raising UpdateMarkersOnSlm.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    using Helpers;
    using Models;
    using DORRIBEX.Shared.Core.Models;
    using DORRIBEX.Shared.Core.Services;
    using DORRIBEX.Shared.Core.Services.Measuring;
    using DORRIBEX.Shared.Core.Services.WebXi;
    using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
    using DORRIBEX.Shared.Core.Services.WebXi.Projects;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Cheesebaron.MvxPlugins.DeviceInfo;
    using MvvmCross.Localization;
    using MvvmCross.Plugin.Messenger;


    public class EnvImportService : ImportService, IEnvImportService
    {
        /// <summary>
        /// Kept separately from the base class so the index methods can reach AppDataBaseFolder,
        /// where both downloaded XML index files are cached.
        /// </summary>
        private readonly ISaveAndLoad _saveAndLoadService;
        /// <summary>
        /// Raised only from UpdateMarkersForDownloadedMeasurement, when more than one marker
        /// annotation was merged on a non-desktop device and saveForSharing is false; the merged
        /// markers have to be sent back to the instrument.
        /// </summary>
        public event EventHandler<Measurement>? UpdateMarkersOnSlm;


        public EnvImportService(IMultiWebXiService webXiService, IProjectService projectService, IDeviceInfo deviceInfo, INASService nasService, ISaveAndLoad saveAndLoadService, IMvxTextProvider textProvider,
            IOpenMeasurementDialogService openMeasurementDialogService, IMvxMessenger messenger)
            : base(webXiService, projectService, deviceInfo, nasService, saveAndLoadService, textProvider, openMeasurementDialogService, messenger)
        {
            _saveAndLoadService = saveAndLoadService;

        }

        /// <summary>
        /// On desktop, or when useCurrent is false, this defers to the base loader and never
        /// touches the current project's measurement. Otherwise the existing current measurement is
        /// reinitialised in place, so objects holding a reference to it see the new data.
        /// </summary>
        protected override Measurement LoadMeasurement(IWebxiServiceClient client, MeasurementMetadata measurementMetadata, bool forceLoad = false, bool useCurrent = true)
        {
            if (DeviceInfo.DeviceType == DeviceType.Desktop || !useCurrent)
                return base.LoadMeasurement(client, measurementMetadata, forceLoad, useCurrent);

            // With no current project there is nowhere to keep the measurement, so null is
            // returned and nothing is loaded.
            if (ProjectService?.CurrentProject == null)
                return null;

            var currentMeasurement = ProjectService?.CurrentProject?.CurrentMeasurement;

            if (currentMeasurement == null)
            {
                // With no current measurement yet, the base loader's result becomes the current
                // one, and that object is what later calls will reinitialise in place.
                ProjectService.CurrentProject.CurrentMeasurement = base.LoadMeasurement(client, measurementMetadata, forceLoad, true);
                return ProjectService?.CurrentProject.CurrentMeasurement;
            }

            // Uses the shared CancellationTokenSource, so a cancel issued elsewhere in the import
            // service also stops this reload.
            currentMeasurement.Initialize(client, measurementMetadata, CancellationTokenSource.Token, forceLoad);

            // The persisted annotations are attached only after a load that completed; a cancelled
            // load keeps the partly initialised measurement without them.
            if (!CancellationTokenSource.Token.IsCancellationRequested)
            {
                currentMeasurement.LoadPersistedUnAttachedAnnotations();
            }

            // Subscribers are signalled even after a cancel, because the same object has already
            // changed.
            ProjectService.SignalCurrentMeasurementUpdated();
             
            return currentMeasurement;
        }

        


        public async Task<List<ImportMetadata>> GetProjectsAsync(bool localOnly = false)
        {
            var projects = new List<ImportMetadata>();

            var projectList = await GetProjectListAsync(localOnly).ConfigureAwait(false);

            foreach (var project in projectList)
            {
                var projectMetadata = new ImportMetadata();
                // split on "$" to get the timestamp and location 
                var valueParts = project.Value.Split('$');
                // The first '$' part holds a round-trip ("o") timestamp ending in a six-character
                // offset such as +01:00. Cutting those six characters leaves a local time that
                // AssumeLocal can parse. Entries that fail to parse keep ImportMetadata's default
                // CreationTime but are still listed.
                if (valueParts.Any() && DateTime.TryParseExact(valueParts[0][..(valueParts[0].Length - 6)], "o", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                        out var creationTime))

                {
                    projectMetadata.CreationTime = creationTime;
                    projectMetadata.Name = project.Name;
                }

                projectMetadata.Name = project.Name;
                projects.Add(projectMetadata);
            }
             
            // Sorting ascending and then reversing puts the newest projects first.
            return projects.OrderBy(p => p.CreationTime).Reverse().ToList();
        }

       

        private async Task<List<SettingsParameter>> GetProjectListAsync(bool localOnly = false)
        {
            var projectList = new List<SettingsParameter>();

            // Any failure in the download or the XML load is swallowed. The caller then gets an
            // empty list, or whatever the cached file held, and never an exception.
            try
            {
                if (!localOnly)
                    await DownloadProjectListAsync().ConfigureAwait(false);

                // Read from this path even after a failed download, so an older cached index is
                // still used.
                var localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectIndexMapping.xml");
                projectList = SaveAndLoad.LoadXML<List<SettingsParameter>>(localPath);
            }
            catch
            {
            }
              
            return projectList ?? new List<SettingsParameter>();
        }
         


        private async Task DownloadProjectListAsync()
        {
            var localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectIndexMapping.xml");
            // The index lives on the instrument in an "Enviro" folder named by DateTime.MaxValue
            // in the yyyy_MM_dd_HH_mm_ss format. The same layout is used for the group index.
            var projectListPath = Path.Combine(WebXiService.Master.GetAppDataPath(), "Enviro", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectIndexMapping.xml");

            using (var stream = await WebXiService.Master.GetFileStreamAsync(projectListPath).ConfigureAwait(false))
            {
                // A missing remote file leaves the existing local copy untouched.
                if (stream == null) return;
                var buffer = new byte[1024];

                // FileMode.Create replaces the cached file. The stream is copied in 1024-byte
                // chunks until Read returns 0.
                using (var writer = new BinaryWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    int count;
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0);
                }
            }
        }

        public async Task<List<GroupImportMetaData>> GetProjectGroupsAsync(bool localOnly = false)
        {
            var projectGroups = new List<GroupImportMetaData>();
            var projectGroupList = await GetProjectGroupListAsync(localOnly).ConfigureAwait(false);

            foreach (var group in projectGroupList)
            {
                var groupMetadata = new GroupImportMetaData();
                groupMetadata.Group = group.GroupName;
                groupMetadata.ImportMetaDatas = new List<ImportMetadata>();
                foreach (var parameters in group.SettingsParameters)
                {
                    var importMetadata = new ImportMetadata();
                    var valueParts = parameters.Value.Split('$');
                    // Uses the same timestamp trimming as GetProjectsAsync. Entries inside a group
                    // keep their file order, and only the groups are sorted, by name.
                    if (valueParts.Any() && DateTime.TryParseExact(valueParts[0][..(valueParts[0].Length - 6)], "o", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal,
                            out var creationTime))
                        importMetadata.CreationTime = creationTime;
                    importMetadata.Name = parameters.Name;

                    groupMetadata.ImportMetaDatas.Add(importMetadata);
                }
                projectGroups.Add(groupMetadata);

            }
            return projectGroups.OrderBy(p => p.Group).ToList();
        }

        private async Task<List<GroupSettingsParameter>> GetProjectGroupListAsync(bool localOnly = false)
        {
            var projectList = new List<GroupSettingsParameter>();

            try
            {
                if (!localOnly)
                    await DownloadProjectGroupListAsync().ConfigureAwait(false);

                var localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectGroupMapping.xml");
                projectList = SaveAndLoad.LoadXML<List<GroupSettingsParameter>>(localPath);
            }
            catch
            {
            }
            return projectList ?? new List<GroupSettingsParameter>();
        }

        public async Task<string> GetAProjectsGroupAsync(IProject project, bool localOnly = false)
        {
            if (project == null) return null;
            var projectGroupList = await GetProjectGroupListAsync(localOnly).ConfigureAwait(false);

          
            // The project's own creation time is turned into the same offset-free "o" prefix that
            // the group index values start with, so a plain StartsWith can match them.
            string creationTimeNoTimezone = project.CreationTime.ToString("o");
            //remove timezone from string
            creationTimeNoTimezone = creationTimeNoTimezone.Substring(0, creationTimeNoTimezone.Length - 6);

            // The first group, in file order, that has any entry starting with the prefix wins.
            // Null means the project is in no group.
            var groupSettingParameter = projectGroupList.FirstOrDefault(p => p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));

                if (groupSettingParameter != null)
                {
                    return groupSettingParameter.GroupName;
                }
          

            return null;
        }


        private async Task DownloadProjectGroupListAsync()
        {
            var localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectGroupMapping.xml");
            var projectGroupListPath = Path.Combine(WebXiService.Master.GetAppDataPath(), "Enviro", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectGroupMapping.xml");

            using (var stream = await WebXiService.Master.GetFileStreamAsync(projectGroupListPath).ConfigureAwait(false))
            {
                if (stream == null) return;
                var buffer = new byte[1024];

                using (var writer = new BinaryWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    int count;
                    do
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0);
                }
            }
        }

        public async Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata, string filename = "")
        {
            if (projectMetadata == null)
                return false;

            // An empty or null filename falls back to "project.dat". The instrument path is built
            // from the project's creation time and uses forward slashes.
            var fName = string.IsNullOrEmpty(filename) ? "project.dat" : filename;
            var slmPath = Path.Combine(WebXiService.Master.GetAppDataPath(), Project.GetSlmPath(projectMetadata.CreationTime), fName)
                .Replace('\\', '/');

            // Nothing here catches exceptions, so stream or file errors reach the caller. Only a
            // missing remote file gives false.
            using (var stream = await WebXiService.Master.GetFileStreamAsync(slmPath).ConfigureAwait(false))
            {
                if (stream == null)
                    return false;

                var buffer = new byte[2048];

                using (var writer = new BinaryWriter(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    int count;
                    do
                    {
                        count = stream.Read(buffer, 0, 2048);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0);
                }
            }

            return true;
        }

        protected override void UpdateMarkersForDownloadedMeasurement(Measurement meas, List<Annotation> annotations, bool saveForSharing = false)
        {
            // The dialog title is set before the early return, so it changes even when there is
            // nothing to merge.
            OpenMeasurementDialogService.SetTitle(TextProvider.GetText(string.Empty, string.Empty, "LoadingMarkers"));

            // Only marker annotations are merged. Other annotation types are neither used nor
            // deleted here.
            var annotationList = annotations?.Where(a => a.Type == AnnotationType.Markers).ToList();

            if (annotationList == null || !annotationList.Any() || meas == null)
                return;

            // Holding the lock on the Markers collection keeps each per-annotation merge together
            // for other code that locks the same list.
            lock (meas.Markers)
            {
                foreach (var annot in annotationList)
                {
                    // The query over the non-total markers is deferred, so AddMarkerRange
                    // enumerates it after AddMarkersFromAnnotationFile has run.
                    var markers = meas.Markers.Where(m => m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude)
                        .OrderBy(m => m.Name);
                    meas.AddMarkersFromAnnotationFile(annot, saveForSharing);
                    meas.AddMarkerRange(markers);
                }
            }


            foreach (var annot in annotationList)
            {
                File.Delete(annot.File);
                // Each annotation file has a companion metadata file whose name replaces
                // ".peltavel" with "Metadata.dat"; both are removed locally.
                var metadata = annot.File.Replace(".peltavel", "Metadata.dat");
                if (File.Exists(metadata))
                    File.Delete(metadata);

                // The annotation is matched by exact file path so that the project stops referring
                // to the deleted file.
                var savedAnnotation = ProjectService.CurrentProject.Annotations.FirstOrDefault(a => a.File.Equals(annot.File));
                if (savedAnnotation != null)
                    ProjectService.CurrentProject.Annotations.Remove(savedAnnotation);
            }

            // The loaded marker setup is copied into the project only when the project has no
            // marker settings yet, so existing settings are not overwritten.
            if (ProjectService?.CurrentProject.MarkerSettings == null || ProjectService?.CurrentProject.MarkerSettings.Count() == 0)
                ProjectService?.CurrentProject.AddMarkerSettings(meas.LoadedMarkerSetup);

            if (annotationList.Count == 1)
            {  
                var markerFileIndex = annotationList[0].FileonDORRIBEX?.IndexOf("Attached");
                // When the path has no "Attached", IndexOf gives -1 and the whole path is kept; a
                // null path is covered by the ?? 0.
                meas.MarkerFileName = annotationList[0].FileonDORRIBEX?.Substring(Math.Max(markerFileIndex ?? 0, 0));
            }
            else
            {
                // With several annotations, the first one's device path names the marker file. For
                // example, ".../Attached/x.peltavel" becomes "Attached/x.peltavel".
                string markerFilePath = annotationList.First().FileonDORRIBEX;
                var markerFileIndex = markerFilePath?.IndexOf("Attached");
                meas.MarkerFileName = markerFilePath?[Math.Max(markerFileIndex.Value, 0)..] ?? string.Empty;

                // For sharing or on the desktop the merged markers are saved locally. Otherwise the
                // annotations are removed from the instrument and subscribers are asked to push
                // the markers back to it.
                if (saveForSharing || DeviceInfo.DeviceType == DeviceType.Desktop)
                {
                    var newMarkerList = PELTAVELStorageService.LoadMarkerSetup(meas.MarkerFileName);
                    PELTAVELStorageService.SaveMarkers(meas, newMarkerList);
                }
                else
                {
                    foreach (var annot in annotationList)
                        WebXiService.Master.DeleteAnnotationOnSLM(annot);

                    UpdateMarkersOnSlm?.Invoke(this, meas);
                }

            }
        }

          

        /// <summary>
        /// Finds the first marker annotation stored on the instrument for this measurement and
        /// loads its marker setup. Every failure, from a missing path or node to an absent or
        /// wrong-sized setup, returns (false, null).
        /// </summary>
        public async Task<(bool, List<Marker>)> DownloadMarkerSetupAsync(Measurement meas)
        {
            if (meas == null)
                return (false, null);

            var measPath = meas.GetSlmPath();
            if (string.IsNullOrEmpty(measPath))
                return (false, null);

            var indexOfDollar = measPath.IndexOf('$');
            // For an instrument path "P$Q", the node is Attached / first ten characters of P / P,
            // so P must be at least ten characters long.
            var measNodePath = Path.Combine("Attached", measPath[..10], measPath[..indexOfDollar]);

            var annotsNodes = await WebXiService.Master.GetAppdataNodesAsync(measNodePath).ConfigureAwait(false);

            if (annotsNodes == null || annotsNodes.Count == 0)
                return (false, null);

            Annotation annotation = null;
            var appDataPath = WebXiService.Master.GetAppDataPath();

            // Only nodes whose names contain "Metadata" are read. Each one is deserialised, and
            // the first entry with the Markers type ends the search.
            foreach (var annotNode in annotsNodes.Where(a => a.Contains("Metadata")))
            {
                var metadataFilePath = Path.Combine(appDataPath, measNodePath, annotNode);

                List<AnnotationMetadata> annotationMetadata;
                using (var metadataStream = await WebXiService.Master.GetFileStreamAsync(metadataFilePath).ConfigureAwait(false))
                {
                    annotationMetadata = metadataStream.DeserializeXmlStream<List<AnnotationMetadata>>();
                }

                if (annotationMetadata != null && annotationMetadata.Count > 0 && annotationMetadata[0] != null)
                {
                    if (annotationMetadata[0].Type == AnnotationType.Markers)
                    {
                        // The annotation is fetched into this measurement's folder. The current
                        // project's current measurement, which may be a different object, is
                        // passed along with it.
                        annotation = await WebXiService.Master.GetAnnotationFromDevice(true,
                            metadataFilePath,
                            meas.MeasurementFolder,
                            ProjectService?.CurrentProject?.CurrentMeasurement,
                            CancellationTokenSource.Token).ConfigureAwait(false);
                        break;
                    }
                }
            }

            if (annotation == null)
                return (false, null);

            var markerSetup = PELTAVELStorageService.LoadMarkerSetup(annotation.File);

            // A setup counts only when it has exactly four entries. Any other count is treated as
            // a failure.
            if (markerSetup == null || markerSetup.Count != 4)
                return (false, null);

            return (true, markerSetup);
        }

    }
}
