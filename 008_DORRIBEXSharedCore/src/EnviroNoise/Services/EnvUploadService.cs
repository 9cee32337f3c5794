/*
 * Stages environment-noise project data as local files and sends them to connected measurement
 * devices through WebXi clients, either through the base upload queue or by uploading directly.
 * Project settings, the project index and group lists, checklists, setup-template lists, project
 * images and marker files are each copied or written into a local unattached folder. Each is then
 * wrapped in an EnvAnnotationInfo whose destination is a full device file path, which
 * UploadFileAsync splits into folder and file name. Project service events trigger uploads and
 * deletes, and one semaphore runs them one at a time because both rewrite the local XML lists.
 * Most staged project-level items also wait in a pending list, which is offered again on
 * reconnect, keeps the unsynced flag raised and is pruned in UpdateUploadStatus after a successful
 * upload.
 */
using MvvmCross.Base;
using Cheesebaron.MvxPlugins.DeviceInfo;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.ViewModels;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DORRIBEX.Shared.Core.Services.UploadService;
using System.Globalization;
using System.Xml.Serialization;
using DORRIBEX.Shared.Core.Helpers;
using System.IO;
using System.Collections;
using DORRIBEX.Shared.Core.Ba.Services;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    /// <summary>
    /// Builds on the base upload pipeline and its queue state (MQueue, SQueueMaxCount,
    /// UnsyncedItems, CurrentQuality), and overrides its upload, queueing, connect, status and sync
    /// hooks so project-level items join the same flow.
    /// </summary>
    public class EnvUploadService : UploadService, IEnvUploadService
    {
        /// <summary>
        /// Local copy of the project index: a list of SettingsParameter entries whose Value is the
        /// creation time in round-trip "o" form and whose Name is the project name. It is null when
        /// SaveAndLoad was null at construction; RebuildProjectListAsync sets it again from
        /// AppDataBaseFolder.
        /// </summary>
        string _localProjectListPath;
        /// <summary>
        /// Local group list: GroupSettingsParameter entries, each a group name holding the same
        /// creation-time and name entries. Every group change reads and rewrites it, and the whole
        /// file is then staged for upload.
        /// </summary>
        string _localGroupListPath;
        /// <summary>
        /// A count of one makes project uploads, project deletes and multi-project uploads run one
        /// at a time. Each of them reads, edits and rewrites the same XML list files and stages
        /// copies of them.
        /// </summary>
        private readonly SemaphoreSlim _projectUploadSemaphore = new(1);
        /// <summary>
        /// Staged project-level items still waiting for a successful upload. HandleConnectAsync
        /// hands them to the base again on connect, and SetSyncStatus keeps the unsynced flag up
        /// while any remain. UpdateUploadStatus removes an item once both its id and its path match
        /// a finished upload.
        /// </summary>
        private readonly List<Annotation> _projectsNotUploaded = new();

        /// <summary>
        /// Both list paths sit in the app data folder. The project service's events are wired here,
        /// so every project save or delete that service raises goes through UploadProject or
        /// DeleteProject.
        /// </summary>
        public EnvUploadService(IMultiWebXiService webXiService, ISaveAndLoad saveAndLoad, IEnvProjectService projectService, IAnnotationService annotationService, IMeasurementService measurementService, IMvxMainThreadAsyncDispatcher mainThreadAsyncDispatcher, IDeviceInfo deviceInfo) : base(deviceInfo, webXiService, saveAndLoad, projectService, annotationService, measurementService, mainThreadAsyncDispatcher)
        {
            if (SaveAndLoad != null)
            {
                _localProjectListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
                _localGroupListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
            }
            if (projectService != null)
            {
                projectService.UploadProject += UploadProject;
                projectService.DeleteProjectEvent += DeleteProject;
            }
        }

        /// <summary>
        /// Handles a project delete raised by the project service, where e is the project's
        /// creation time. The local index and group list are edited and re-staged only after the
        /// master device confirms the deletion, so a failed remote delete leaves both lists
        /// unchanged.
        /// </summary>
        private async void DeleteProject(object sender, DateTime e)
        {
            // Waits until no other project upload or delete holds the semaphore; the finally block
            // releases it on every exit path.
            _projectUploadSemaphore.Wait();
            try
            {
            // The device folder is UnAttached plus the creation time in WebXiServiceClient's
            // combined format.
            string projectFolder = Path.Combine("UnAttached", e.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined));
            bool deletedProject = await WebXi.Master.DeleteAppDataFileAsync(projectFolder).ConfigureAwait(false);
            if (deletedProject)
            {
                // A throwaway Project with only CreationTime set is enough here, because a delete
                // in UpdateProjectList matches by time prefix and never reads the name.
                UploadProjectListWithChange(ProjectChange.Delete, new Project() { CreationTime = e });
                // delete from group list and Upload groupList if needed
                List<GroupSettingsParameter> groups = GetProjectGroupList();
                // For a local-kind time the "o" string ends in a six-character offset such as
                // "+02:00". Cutting it leaves the date, time and fractional seconds, so the prefix
                // matches a stored entry whatever offset it was saved with.
                string creationTimeNoTimezone = e.ToString("o");
                creationTimeNoTimezone = creationTimeNoTimezone.Substring(0, creationTimeNoTimezone.Length - 6);
                // Takes the first group holding any entry that starts with that prefix. Only that
                // one group is updated, so a project listed in a second group stays there.
                var parameter = groups.FirstOrDefault(c => c.SettingsParameters.Any(a => a.Value.StartsWith(creationTimeNoTimezone)));

                if (parameter != null && parameter != null)
                {
                    UploadProjectGroupListWithChange(ProjectGroupChange.RemoveProject, new Project() { CreationTime = e }, parameter.GroupName, null);
                }
            }
            }
            catch { }
            finally
            {
                _projectUploadSemaphore.Release();
            }
        }

        /// <summary>
        /// Reads, edits and saves the local project index, then stages a fresh copy and queues it;
        /// the whole index is uploaded each time, not only the changed entry. Both callers hold
        /// _projectUploadSemaphore while this runs.
        /// </summary>
        private void UploadProjectListWithChange(ProjectChange change, IProject project)
        {
            var projectList = GetProjectList();
            UpdateProjectList(change, project, projectList);
            var annotationInfo = PrepareProjectListForUpload();
            QueuItem(annotationInfo);
        }

        /// <summary>
        /// Event handler for project saves. It writes the settings file and stages a copy with a
        /// project.dat destination. It then deletes the local settings file, and UploadMultiProject
        /// recreates that file when it finds it missing. Any change other than MeasurementsMetadata
        /// also updates and re-stages the project index.
        /// </summary>
        void UploadProject(object sender, ProjectUploadEventArgs e)
        {
            if (e.Project == null) { return; }
            IProject project = e.Project;
            _projectUploadSemaphore.Wait();
            try
            {
            project.SaveMetaData();
            var annotationInfo = PrepareProjectForUpload(project, project.SettingsFile, true);
            // A null result means no staged copy was made, so the settings file is kept and
            // nothing is queued.
            if (annotationInfo == null)
            {
                return;
            }
            File.Delete(project.SettingsFile);
            QueuItem(annotationInfo);
            // A MeasurementsMetadata change stops here: only project.dat is queued, and the index
            // entry is left as it is.
            if (e.ProjectChange == ProjectChange.MeasurementsMetadata)
            {
                return;
            }
            else
            {
                UploadProjectListWithChange(e.ProjectChange, project);
            }
            }
            finally
            {
                _projectUploadSemaphore.Release();
            }
        }

        /// <summary>
        /// Adds the item to the base upload queue only while the queue has room, the master is
        /// connected and the link isn't temporarily lost. UnsyncedItems is raised either way. An
        /// item not queued here is still in _projectsNotUploaded if its Prepare call put it there,
        /// so HandleConnectAsync offers it again later.
        /// </summary>
        private void QueuItem(AnnotationInfo annotationInfo)
        {
            int mqCount = MQueue.Count;
            if (mqCount < SQueueMaxCount && WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
                MQueue.TryAdd(annotationInfo, 100);

            UnsyncedItems = true;
        }

        /// <summary>
        /// Stages a project settings file for upload. When fileToUplad is given it replaces
        /// SettingsFile as the source, which lets UploadMultiProject send a per-device variant. The
        /// copy gets a fresh GUID .dat name in the project's unattached folder, while the device
        /// destination is UnAttached/&lt;creation-time folder&gt;/project.dat. Returns null, with
        /// nothing copied, when the path is blank or there is no source file.
        /// </summary>
        private AnnotationInfo PrepareProjectForUpload(IProject project, string fileToUplad, bool addToProjectsNotUploaded = true)
        {
            string fileLocation = string.IsNullOrEmpty(fileToUplad) ? project.SettingsFile : fileToUplad;

            DateTime dt = project.CreationTime;
            // The folder name comes from the creation time down to the second, so each project has
            // one device folder. Like every path here that is sent to or matched against a device,
            // it then goes through HandlePathForDeviceType.
            string dateTimeFolder = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second));
            dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);
            string unattachedFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolder);
            // Falls back to the projects base folder when the service returns no folder for this
            // project.
            if (string.IsNullOrEmpty(unattachedFolder))
                unattachedFolder = Path.Combine(SaveAndLoad.ProjectsBaseFolder, dateTimeFolder);
            string annotFilename = $"{Guid.NewGuid()}.dat";
            string fullPathToAnnot = Path.Combine(unattachedFolder, annotFilename);
            fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(fullPathToAnnot);

            if (string.IsNullOrWhiteSpace(fullPathToAnnot) || fileLocation == null)
                return null;

            if (!Directory.Exists(unattachedFolder))
                Directory.CreateDirectory(unattachedFolder);
            File.Copy(fileLocation, fullPathToAnnot);

            var destinationToProject = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, "project.dat"));

            // Id is the project's id, which every project-level item of that project shares. The
            // staged path in Value is what tells these items apart in UpdateUploadStatus.
            var annotationNewProject = new Annotation
            {
                Name = $"{AnnotationType.Project} {annotFilename}",
                Id = project.Id,
                Type = AnnotationType.Project,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = destinationToProject,
                MadeWhileDisconnected = false,
                Uploaded = false
            };

            // The per-device copies in UploadMultiProject pass false, because they are uploaded
            // and removed at once instead of waiting in the pending list.
            if (addToProjectsNotUploaded) _projectsNotUploaded.Add(annotationNewProject);

            SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

            // With UploadType Known, DestinationFolder holds the full device file path, and
            // UploadFileAsync splits it into folder and file name.
            var envAnnotationInfo = new EnvAnnotationInfo
            {
                FilePathOnDisk = annotationNewProject.Value,
                AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                DestinationFolder = destinationToProject,
                ParentId = annotationNewProject.ParentId,
                AnnotationId = annotationNewProject.Id,
                DestinationPathKnown = true,
                UploadType = UploadDestination.Known
            };

            return envAnnotationInfo;
        }

        /// <summary>
        /// Refreshes the local project index from the master device one page at a time. With the
        /// default startDate, the local index is dropped and replaced by what the device returns
        /// for count. With a startDate, local entries dated at or after it are kept, and the
        /// device's next page is appended. The result is saved, staged and queued, and the device's
        /// canLoadMore flag is returned so a caller can ask for the next page.
        /// </summary>
        public async Task<bool> RebuildProjectListAsync(DateTime startDate = default, int count = 10)
        {
            List<SettingsParameter> oldProjects = new();
            if (startDate != default)
            {
                oldProjects = GetProjectList();
                // p.Value[..^6] drops the six-character offset before parsing. An entry whose time
                // can't be parsed is kept.
                oldProjects.RemoveAll(p => DateTime.TryParseExact(p.Value[..^6], "o", CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out DateTime projectDt) && projectDt < startDate);
            }

            // Derives the path again from the current AppDataBaseFolder, which also covers a path
            // left null at construction.
            if (_localProjectListPath != Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml"))
            {
                _localProjectListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
            }

            var (canLoadMore, projects) = await WebXi.Master.GetListOfProjectsAsync(startDate, count).ConfigureAwait(false);

            oldProjects.AddRange(projects);

            SaveAndLoad.SaveXML(null, _localProjectListPath, oldProjects);
            var projectListInfo = PrepareProjectListForUpload();

            QueuItem(projectListInfo);
            return canLoadMore;
        }

        /// <summary>
        /// Stages the whole local project index, or the group list when the flag is true, for
        /// upload. DateTime.MaxValue gives a fixed folder name, so every call targets the same
        /// device path under Enviro no matter the current time. The local copy goes into a dummy
        /// project's unattached folder under a new GUID name. Any failure creating the folder or
        /// copying returns null before anything is recorded.
        /// </summary>
        private AnnotationInfo PrepareProjectListForUpload(bool isProjectGroupListUpload = false)
        {
            DateTime dt = DateTime.MaxValue;
            string dateTimeFolder = GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            string dateTimeFolderRelativeToProject = Path.Combine("UnAttached", dateTimeFolder);
            // The device path is rooted at Enviro. The UnAttached form is used only to find the
            // local staging folder.
            string dateTimeFolderFullPath = Path.Combine("Enviro", dateTimeFolder);

            string unattachedFolder = SaveAndLoad.GetDummyProjectUnattachedFolder(dateTimeFolderRelativeToProject);

            Guid guid = Guid.NewGuid();
            var annotFilename = $"{guid}.xml";
            string fullPathToAnnot = Path.Combine(unattachedFolder, annotFilename);
            fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(fullPathToAnnot);
            try
            {
                if (!Directory.Exists(unattachedFolder))
                    Directory.CreateDirectory(unattachedFolder);
                File.Copy(!isProjectGroupListUpload ? _localProjectListPath : _localGroupListPath, fullPathToAnnot);
            }
            catch
            {
                return null;
            }

            var destinationToProject = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolderFullPath, !isProjectGroupListUpload ? "ProjectIndexMapping.xml" : "ProjectGroupMapping.xml"));
            // Unlike project items, the Id is the new GUID that also names the staged file, so
            // each list upload is tracked as its own pending item.
            var annotationNewProject = new Annotation
            {
                Name = $"{AnnotationType.Project} {annotFilename}",
                Id = guid,
                Type = isProjectGroupListUpload ? AnnotationType.ProjectGroupList : AnnotationType.ProjectList,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = destinationToProject,
                MadeWhileDisconnected = false,
                Uploaded = false
            };

            // Added to the pending list without condition, so a list staged while offline is
            // offered again on the next connect.
            _projectsNotUploaded.Add(annotationNewProject);

            SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

            var envAnnotationInfo = new EnvAnnotationInfo
            {
                FilePathOnDisk = annotationNewProject.Value,
                AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                DestinationFolder = destinationToProject,
                ParentId = annotationNewProject.ParentId,
                AnnotationId = annotationNewProject.Id,
                DestinationPathKnown = true,
                UploadType = UploadDestination.Known
            };

            return envAnnotationInfo;
        }

        /// <summary>
        /// Applies one change to the index in memory and saves the whole list back, matching
        /// entries by creation-time prefix. With no match and a change other than a delete, a new
        /// entry with the full "o" time and the name is added. A delete with a match removes the
        /// entry, and any other match only updates the name. A delete with no match changes nothing
        /// but still rewrites the file.
        /// </summary>
        void UpdateProjectList(ProjectChange change, IProject project, List<SettingsParameter> projectList)
        {
            string creationTimeNoTimezone = project.CreationTime.ToString("o");
            creationTimeNoTimezone = creationTimeNoTimezone.Substring(0, creationTimeNoTimezone.Length - 6); // Remove timezone offset, not enough information backed up on SLM
            // Only the first matching entry is touched; a second entry with the same prefix would
            // stay as it is.
            var existingParameter = projectList.FirstOrDefault(p => p.Value.StartsWith(creationTimeNoTimezone));
            if (existingParameter == null && change != ProjectChange.Delete)
                projectList.Add(new SettingsParameter() { Value = project.CreationTime.ToString("o"), Name = project.Name });
            else if (existingParameter != null && change == ProjectChange.Delete)
                projectList.Remove(existingParameter);
            else if (existingParameter != null)
                existingParameter.Name = project.Name;
            SaveAndLoad.SaveXML(null, _localProjectListPath, projectList);
        }

        /// <summary>
        /// Loads the index from disk on every call, so callers see the last saved state. A missing
        /// file, or one that fails to load, gives an empty list.
        /// </summary>
        List<SettingsParameter> GetProjectList()
        {
            List<SettingsParameter> projectList = new();
            try
            {
                if (SaveAndLoad.FileExists(_localProjectListPath))
                    projectList = Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>>(_localProjectListPath);
            }
            catch { }
            return projectList;
        }

        /// <summary>
        /// Sends a multi-device project in three steps. First the shared multiproject.json goes to
        /// every client that isn't temporarily lost. Then each connected secondary client gets a
        /// project.dat rebuilt with that client's measurement list, and finally each client gets
        /// its own project list as multiprojectList.json. The first two steps run only when
        /// multimeasurementProject and the current project are set, and the last only when
        /// projectLists is given. These uploads are awaited directly, and their staged annotations
        /// are removed right after.
        /// </summary>
        public async Task UploadMultiProject(ProjectMetadata multimeasurementProject, Dictionary<string, List<ImportMetadata>> projectLists, IProject project)
        {
            _projectUploadSemaphore.Wait();
            try
            {
            // A default CancellationToken can never be cancelled, so these uploads run until they
            // finish or fail.
            CancellationToken cancellationToken = new();
            if (multimeasurementProject != null && _projectService.CurrentProject != null)
            {
                project.SaveMultiProjectData(multimeasurementProject);
                var multiProjectUploadInfo = PrepareMultiProjectForUpload(project, WebXi.Master);
                // A null here ends the whole method, skipping the project-list step too; the
                // finally block still releases the semaphore.
                if (multiProjectUploadInfo == null)
                {
                    return;
                }

                // Every client that isn't temporarily lost, the master included, gets the same
                // staged file in parallel; UploadFileAsync skips any client that is disconnected.
                await Task.WhenAll(WebXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
                    .Select(async p =>
                    {
                        await UploadFileAsync(multiProjectUploadInfo, multiProjectUploadInfo.DestinationFolder, cancellationToken, p).ConfigureAwait(false);
                    })).ConfigureAwait(false);
                // The staged copy and its annotation are removed once all the parallel uploads
                // have finished.
                AnnotationService.RemoveAnnotation(multiProjectUploadInfo.ParentId, multiProjectUploadInfo.AnnotationId, multiProjectUploadInfo.FilePathOnDisk);
                // UploadProject deletes the settings file after staging it, so it is recreated
                // here; the fallback branch below loads it.
                if (!File.Exists(project.SettingsFile))
                    project.SaveMetaData();

                ImportMetadata measurement = new() { CreationTime = _projectService.CurrentProject.CreationTime };
                foreach (var client in WebXi)
                {
                    // Only connected secondary clients get a tailored project.dat; this loop skips
                    // the master.
                    if (client != WebXi.Master && client.Connected
                        && client.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
                    {
                        // Fetches this client's project.dat for the current project's creation
                        // time. A null or empty result sends the code to the local-settings
                        // branch.
                        string projectFileTemp = await LoadFileFromDorribexAsync(client, measurement, "project.dat").ConfigureAwait(false);
                        List<SettingsParameter> multiWorkProjectParams = null;
                        if (!string.IsNullOrEmpty(projectFileTemp))
                        {
                            var xmlSer = new XmlSerializer(typeof(List<SettingsParameter>));
                            multiWorkProjectParams = (List<SettingsParameter>)xmlSer.Deserialize(GeneralHelper.GenerateStreamFromString(projectFileTemp));

                            // The device copy keeps its own settings but takes the local project
                            // name.
                            var multiWorkProjectName = multiWorkProjectParams?.FirstOrDefault(x => x.Name == "Name");
                            if (multiWorkProjectName != null)
                                multiWorkProjectName.Value = project.Name;
                            xmlSer = null;
                            multiWorkProjectName = null;

                        }
                        else
                        {
                            // Without a device copy, the local settings are used with Measurements
                            // cleared, so the list built below holds only this client's
                            // measurements.
                            multiWorkProjectParams = Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>>(project.SettingsFile);

                            var pmeasMetaData = multiWorkProjectParams?.FirstOrDefault(x => x.Name == "Measurements");
                            if (pmeasMetaData != null)
                                pmeasMetaData.Value = string.Empty;
                            pmeasMetaData = null;
                        }

                        SettingsParameter measurements;
                        if (multiWorkProjectParams != null && (measurements = multiWorkProjectParams.FirstOrDefault(x => x.Name == "Measurements")) != null)
                        {
                            // Both lookups use the client's serial number. FirstOrDefault over a
                            // dictionary gives a default pair with a null key and value when the
                            // serial is absent, which is why Key and Value are null-checked.
                            var discardedMeasurements = multimeasurementProject.DiscardedMeasurements.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation.SerialNumber);

                            var projectMeasurements = multimeasurementProject.Measurements.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation.SerialNumber);
                            if (projectMeasurements.Key != null)
                            {
                                var measMetaDataList = new List<MeasurementMetadata>();
                                // Each stored entry has the form "number,creation time", and
                                // entries are joined by Project.MeasurementListSeparater. For
                                // "3,<time>" the number is 3 and the time is parsed round-trip; a
                                // time that doesn't parse leaves CreationTime at its default.
                                var splitMeasurements = measurements.Value?.Split(new[] { Project.MeasurementListSeparater }, StringSplitOptions.RemoveEmptyEntries);
                                if (splitMeasurements != null)
                                {
                                    foreach (var existingMeasurement in splitMeasurements)
                                    {
                                        var measMetadata = new MeasurementMetadata();
                                        string[] arrDetails = existingMeasurement.Split(',');
                                        measMetadata.MeasurementNumber = Convert.ToInt32(arrDetails[0]);
                                        if (DateTime.TryParseExact(arrDetails[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                                            measMetadata.CreationTime = dt;
                                        measMetadata.TopNodePath = Measurement.GetSlmPath(measMetadata.CreationTime, measMetadata.MeasurementNumber);
                                        // A measurement is dropped when this client's discarded
                                        // list has an item with the same creation time and a Name
                                        // equal to the number as text, for example Name "3" for
                                        // measurement 3.
                                        if (discardedMeasurements.Value?.FirstOrDefault(x => x.CreationTime == measMetadata.CreationTime && x.Name == measMetadata.MeasurementNumber.ToString()) != null)
                                        {
                                            continue;
                                        }

                                        measMetaDataList.Add(measMetadata);
                                    }
                                    // Adds the measurements from the multi-project data that
                                    // aren't already present by creation time; their Name holds
                                    // the measurement number as text.
                                    foreach (var measurement1 in projectMeasurements.Value)
                                    {
                                        var measurementMetadata = measMetaDataList.FirstOrDefault(x => x.CreationTime == measurement1.CreationTime);
                                        if (measurementMetadata == null)
                                        {
                                            int measNumber = Convert.ToInt32(measurement1.Name);
                                            measMetaDataList.Add(new MeasurementMetadata
                                            {
                                                CreationTime = measurement1.CreationTime,
                                                MeasurementNumber = measNumber,
                                                TopNodePath = Measurement.GetSlmPath(measurement1.CreationTime, measNumber)
                                            });
                                        }
                                    }
                                    // Rebuilds the same "number,time" format, so the device list
                                    // becomes the surviving existing entries followed by the newly
                                    // added ones.
                                    var measurementMetadataStrings = new List<string>();
                                    foreach (MeasurementMetadata measitem in measMetaDataList)
                                        measurementMetadataStrings.Add($"{measitem.MeasurementNumber},{measitem.CreationTime:o}");
                                    var joinedMeasurements = string.Join(Project.MeasurementListSeparater, measurementMetadataStrings.ToArray());
                                    measurements.Value = joinedMeasurements;
                                }
                            }

                            // GetTempFileName creates an empty temporary file that SaveXML then
                            // fills; the file is deleted after the upload.
                            string tempSettingsFile = Path.GetTempFileName();
                            SaveAndLoad.SaveXML(project, tempSettingsFile, multiWorkProjectParams);
                            // Passing false keeps this per-device copy out of the pending list,
                            // since it is uploaded and removed right here.
                            var annotationInfo = PrepareProjectForUpload(project, tempSettingsFile, false);

                            await UploadFileAsync(annotationInfo, annotationInfo?.DestinationFolder, cancellationToken, client).ConfigureAwait(false);
                            AnnotationService.RemoveAnnotation(annotationInfo.ParentId, annotationInfo.AnnotationId, annotationInfo.FilePathOnDisk);
                            if (File.Exists(tempSettingsFile))
                                File.Delete(tempSettingsFile);
                        }

                    }
                }
            }
            // Runs whether or not the multi-project steps above ran.
            if (projectLists != null)
                await Task.WhenAll(WebXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost)
                .Select(async client =>
                {
                    // Deconstructs the matching pair. The key is null when this client's serial
                    // has no list, and that client is then skipped.
                    var (key, value1) = projectLists.FirstOrDefault(x => x.Key == client.DORRIBEXDeviceInformation.SerialNumber);
                    if (key != null)
                    {
                        // Passing false keeps the list out of the pending list; it goes straight
                        // to this client and is then removed.
                        var projectListAnnotationInfo = PrepareSetupTemplateListForUpload(project, value1, "multiprojectList.json", false);
                        await UploadFileAsync(projectListAnnotationInfo, projectListAnnotationInfo?.DestinationFolder, cancellationToken, client).ConfigureAwait(false);
                        AnnotationService.RemoveAnnotation(projectListAnnotationInfo.ParentId, projectListAnnotationInfo.AnnotationId, projectListAnnotationInfo.FilePathOnDisk);
                    }
                })).ConfigureAwait(false);
            }
            finally
            {
                _projectUploadSemaphore.Release();
            }
        }


        /// <summary>
        /// Calls GetSetupAsync with the file name and templateItem and returns the text it gives
        /// back. The token source is local and is never cancelled.
        /// </summary>
        private static async Task<string> LoadFileFromDorribexAsync(IWebxiServiceClient client, ImportMetadata templateItem, string fileName)
        {
            var cancellationSource = new CancellationTokenSource();
            return await client.GetSetupAsync(cancellationSource.Token, templateItem, fileName).ConfigureAwait(false);
        }

        /// <summary>
        /// Stages multiproject.json from the project's settings folder with the device destination
        /// UnAttached/&lt;creation-time folder&gt;/multiproject.json, shaping paths for the given
        /// client. The item isn't added to the pending list. Any exception, such as a missing
        /// source file, returns null.
        /// </summary>
        private AnnotationInfo PrepareMultiProjectForUpload(IProject project, IWebxiServiceClient client)
        {
            try
            {
                DateTime dt = project.CreationTime;
                string dateTimeFolderRelativeToProject = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second));
                dateTimeFolderRelativeToProject = client.HandlePathForDeviceType(dateTimeFolderRelativeToProject);
                string unattachedFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolderRelativeToProject);
                if (!Directory.Exists(unattachedFolder))
                    Directory.CreateDirectory(unattachedFolder);
                var annotFilename = $"{Guid.NewGuid()}.dat";

                string fullPathToAnnot = Path.Combine(unattachedFolder, annotFilename);
                fullPathToAnnot = client.HandlePathForDeviceType(fullPathToAnnot);

                string projectFilePath = Path.Combine(Path.GetDirectoryName(project.SettingsFile), "multiproject.json");
                // Checks up to 10 times, 100 ms apart, for the folder to appear, about one second
                // at most, and then copies.
                int counter = 10;
                while (!Directory.Exists(unattachedFolder) && counter > 0)
                {
                    Thread.Sleep(100);
                    counter--;
                }
                File.Copy(projectFilePath, fullPathToAnnot);

                var destinationToProject = client.HandlePathForDeviceType(Path.Combine(dateTimeFolderRelativeToProject, "multiproject.json"));

                var annotationNewProject = new Annotation
                {
                    Name = $"{AnnotationType.Project} {annotFilename}",
                    Id = project.Id,
                    Type = AnnotationType.Project,
                    Time = DateTime.Now,
                    Value = fullPathToAnnot,
                    AnnotationMetaDataFilePath = null,
                    LinkState = Annotation.AnnotationState.Pending,
                    DestinationOnSLM = destinationToProject,
                    MadeWhileDisconnected = false,
                    Uploaded = false
                };

                SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

                var envAnnotationInfo = new EnvAnnotationInfo
                {
                    FilePathOnDisk = annotationNewProject.Value,
                    AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                    DestinationFolder = destinationToProject,
                    ParentId = annotationNewProject.ParentId,
                    AnnotationId = annotationNewProject.Id,
                    DestinationPathKnown = true,
                    UploadType = UploadDestination.Known
                };

                return envAnnotationInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Uploads one staged item to the given client, or to the master when none is given, and
        /// returns without uploading when that client is disconnected. Plain AnnotationInfo items
        /// and Unknown-type items are uploaded into dateTimeFolder without a file name. Known items
        /// carry the full device file path in DestinationFolder, which is split so the file lands
        /// under a fixed name. For example, UnAttached/&lt;folder&gt;/project.dat gives the folder
        /// UnAttached/&lt;folder&gt; and the name project.dat.
        /// </summary>
        protected override async Task UploadFileAsync(AnnotationInfo annotationInfo, string dateTimeFolder, CancellationToken cancellationToken, IWebxiServiceClient client = null)
        {
            IWebxiServiceClient webXiClient = client ?? WebXi.Master;
            if (!webXiClient.Connected)
                return;
            if (annotationInfo is not EnvAnnotationInfo envAnnotationInfo)
            {
                await webXiClient.UploadFileAsync(annotationInfo?.FilePathOnDisk, annotationInfo?.AnnotationMetaDataFilePath, webXiClient.HandlePathForDeviceType(dateTimeFolder), cancellationToken).ConfigureAwait(false);
                return;
            }

            if (envAnnotationInfo.UploadType == UploadDestination.Unknown)
                await webXiClient.UploadFileAsync(envAnnotationInfo.FilePathOnDisk, envAnnotationInfo.AnnotationMetaDataFilePath, webXiClient.HandlePathForDeviceType(dateTimeFolder), cancellationToken).ConfigureAwait(false);
            else
            {
                string dateFolder = Path.GetDirectoryName(envAnnotationInfo.DestinationFolder);
                string fileName = Path.GetFileName(envAnnotationInfo.DestinationFolder);
                await webXiClient.UploadFileAsync(envAnnotationInfo.FilePathOnDisk, envAnnotationInfo.AnnotationMetaDataFilePath, webXiClient.HandlePathForDeviceType(dateFolder), fileName, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Takes markers, and items GeneralHelper.IsOtherType accepts, out of the leftover list
        /// before the base handles the rest. Each of them is then queued with its stored
        /// DestinationOnSLM as a known file path. Markers are added only while the queue is under
        /// SQueueMaxCount, so ones that don't fit aren't queued by this call. The list passed in is
        /// changed.
        /// </summary>
        protected override void QueueUnattachedItems(List<Annotation> unAttacedAnnotationsLeftOver)
        {
            if (unAttacedAnnotationsLeftOver == null) return;
            // ToList takes a copy of the selection, so removing items from the source list inside
            // the loop is allowed.
            var markersInuploadQueue = unAttacedAnnotationsLeftOver.Where(a => a.Type == AnnotationType.Markers || GeneralHelper.IsOtherType(a)).ToList();
            foreach (var marker in markersInuploadQueue)
                unAttacedAnnotationsLeftOver.Remove(marker);
            base.QueueUnattachedItems(unAttacedAnnotationsLeftOver);
            foreach (var marker in markersInuploadQueue)
            {
                var envAnnotationInfo = new EnvAnnotationInfo
                {
                    FilePathOnDisk = marker.Value,
                    AnnotationMetaDataFilePath = marker.AnnotationMetaDataFilePath,
                    DestinationFolder = marker.DestinationOnSLM,
                    ParentId = marker.ParentId,
                    AnnotationId = marker.Id,
                    DestinationPathKnown = true,
                    UploadType = UploadDestination.Known
                };
                int mqCount = MQueue.Count;
                if (mqCount < SQueueMaxCount)
                {
                    MQueue.TryAdd(envAnnotationInfo, 100);
                }
            }
            SetSyncStatus();
        }
        /// <summary>
        /// On connect the base gets the leftover annotations plus every pending project-level item,
        /// so items staged while offline or turned away by a full queue get another chance. A new
        /// list is built, so the base receives neither the caller's list nor _projectsNotUploaded
        /// itself.
        /// </summary>
        protected override Task HandleConnectAsync(List<Annotation> annotList)
        {
            var updatedAnnotList = new List<Annotation>();
            if (annotList != null)
                updatedAnnotList.AddRange(annotList);
            if (_projectsNotUploaded != null && _projectsNotUploaded.Count > 0)
                updatedAnnotList.AddRange(_projectsNotUploaded);
            return base.HandleConnectAsync(updatedAnnotList);
        }
        /// <summary>
        /// After a successful upload this removes the local staged copy. Markers of the current
        /// measurement are matched by id and path. Orphaned .peltavel files are removed when no
        /// measurement is current. Pending project items are also removed. A failed upload leaves
        /// everything pending.
        /// </summary>
        public override void UpdateUploadStatus(Guid annotId, Guid parentId, string filePathOnDisk, string dayDateTimeFolder, bool hasUploadFailed, bool fromOtherMeasurements)
        {
            // The base status update runs in every case; the clean-up below follows only a
            // successful upload.
            base.UpdateUploadStatus(annotId, parentId, filePathOnDisk, dayDateTimeFolder, hasUploadFailed, fromOtherMeasurements);
            if (hasUploadFailed)
                return;
            // Matches a marker by id, type and staged path, the same values
            // PrepareMarkerForReupload puts on it.
            var toDelete = _projectService.CurrentProject?.CurrentMeasurement?.Annotations.FirstOrDefault(a => a.Id == annotId && a.Type == AnnotationType.Markers && a.Value == filePathOnDisk);
            if (toDelete != null)
                AnnotationService.RemoveEnvAnnotation(toDelete);
            if (_projectService.CurrentProject?.CurrentMeasurement == null && Path.GetExtension(filePathOnDisk) == ".peltavel")
                AnnotationService.RemoveEnvAnnotation(filePathOnDisk);

            // Returns early when no pending item matches either the id or the path. The next
            // lookup then needs both to match, since project items share the project id.
            if (_projectsNotUploaded.All(a => a.Id != annotId && a.Value != filePathOnDisk)) return;
            var annotationForProject = _projectsNotUploaded.FirstOrDefault(a => a.Id == annotId && a.Value == filePathOnDisk);
            if (annotationForProject == null) return;
            _projectsNotUploaded.Remove(annotationForProject);
            // ProjectImage items point at the original image file rather than a staged copy, so
            // they are only dropped from the pending list.
            if (annotationForProject.Type != AnnotationType.ProjectImage)
                AnnotationService.RemoveEnvAnnotation(annotationForProject);
        }
        /// <summary>
        /// Uploads the markers to the current project's measurement.
        /// </summary>
        /// <param name="meas">Current Measurement Model.</param>
        /// <param name="markerSetup">All the markers.</param>
        /// <param name="firstUpload">Flag for if this is the first time uploading.</param>
        public async Task UploadMarkersAsync(Measurement meas, List<Marker> markerSetup, bool firstUpload)
        {
            // Nothing is saved or queued while the master is disconnected or meas is null.
            if (meas == null || !WebXi.Master.Connected) return;
            // _markerSemaphore comes from the base class; here it runs this method's marker saves
            // and enqueues one at a time.
            _markerSemaphore.Wait();
            try
            {
            string markerPath = Path.Combine(PELTAVELStorageService.NormalizePath(meas.MeasurementFolder), PELTAVELStorageService.MarkerFileName);

            // The markers are written to the measurement folder first; both branches below upload
            // that file.
            PELTAVELStorageService.SaveMarkers(meas, markerSetup);

            // The first upload lets EnqueueAnnotation pick the destination and records it in
            // MarkerFileName as folder plus file name. Later uploads reuse that path, so a
            // measurement's markers keep a single device file.
            if (firstUpload)
            {
                var markerInfo = await EnqueueAnnotation(markerPath, AnnotationType.Markers, null, meas).ConfigureAwait(false);
                string fileName = Path.GetFileName(markerInfo?.FilePathOnDisk);
                if (fileName != null)
                {
                    meas.MarkerFileName = Path.Combine(markerInfo?.DestinationFolder, fileName);
                }
            }
            else
            {
                EnqueMarkerForReupload(meas, markerPath, meas.MarkerFileName);
            }
            }
            finally
            {
                _ = _markerSemaphore.Release();
            }
        }

        /// <summary>
        /// Queues the Marker file for upload. Should be called when completing a measurement and unsuccessful markers upload
        /// </summary>
        /// <param name="meas">Current Measurement Model.</param>
        /// <param name="path">Path to the local file path.</param>
        /// <param name="datinationFile">Path to the destination file path on SLM.</param>
        private void EnqueMarkerForReupload(Measurement meas, string path, string datinationFile)
        {
            // Staging happens even when the item can't be queued, so the marker annotation is
            // still added to the measurement and saved; only the queueing is skipped.
            var annotationInfo = PrepareMarkerForReupload(meas, path, datinationFile);
            // When the item can't be queued, SetSyncStatus works out the unsynced flag again
            // instead of forcing it on.
            if (!WebXi.Master.Connected || CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost || annotationInfo == null)
            {
                SetSyncStatus();
                return;
            }
            int mqCount = MQueue.Count;
            if (mqCount < SQueueMaxCount)
                MQueue.TryAdd(annotationInfo, 100);
            UnsyncedItems = true;
        }

        /// <summary>
        /// Copies the marker file into the measurement's annotation folder under a new GUID name
        /// that keeps the source extension, and records it against the measurement. destinationPath
        /// is the device path saved by the first upload; a null one gives a null file name, and the
        /// method returns null before copying anything. The GUID in the file name doubles as the
        /// annotation id, which UpdateUploadStatus uses to find and remove the marker after upload.
        /// </summary>
        private EnvAnnotationInfo PrepareMarkerForReupload(Measurement meas, string path, string destinationPath)
        {
            string filename = Path.GetFileName(destinationPath);
            if (filename == null) return null;
            string unattachedFolder = SaveAndLoad.GetAnnotationFolder(_projectService.CurrentProject, meas.Id);
            string matFilename = Guid.NewGuid() + new FileInfo(path).Extension;
            string fullPathToAnnot = Path.Combine(unattachedFolder, matFilename);
            fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(fullPathToAnnot);
            if (!Directory.Exists(unattachedFolder))
                Directory.CreateDirectory(unattachedFolder);
            File.Copy(path, fullPathToAnnot, true);

            var newAnnot = new Annotation()
            {
                Name = $"{AnnotationType.Markers} {matFilename}",
                Id = Guid.Parse(Path.GetFileNameWithoutExtension(matFilename)),
                ParentId = meas.Id,
                Type = AnnotationType.Markers,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                Duration = TimeSpan.Zero,
                LinkState = Annotation.AnnotationState.Pending,
                Uploaded = false,
                DestinationOnSLM = destinationPath
            };
            // The annotation joins the measurement's list and, when there is one, its metadata
            // list, and its metadata is saved under the destination file name.
            meas.Annotations.Add(newAnnot);
            SaveAndLoad.SaveAnnotationMetadata(newAnnot, Path.GetFileName(destinationPath), false);

            var envAnnotationInfo = new EnvAnnotationInfo
            {
                UploadType = UploadDestination.Known,
                DestinationFolder = destinationPath,
                AnnotationMetaDataFilePath = newAnnot.AnnotationMetaDataFilePath,
                DestinationPathKnown = true,
                FilePathOnDisk = fullPathToAnnot,
                ParentId = newAnnot.ParentId,
                AnnotationId = newAnnot.Id
            };

            meas.AnnotationsMetadata?.Add(newAnnot);
            return envAnnotationInfo;
        }

        /// <summary>
        /// Does nothing when the project is null or the master is disconnected; otherwise the
        /// checklist is written, staged and queued.
        /// </summary>
        public void UploadChecklist(IProject proj, ICollection<ChecklistItem> checklistItems)
        {
            if (proj == null || !WebXi.Master.Connected) return;
            EnqueChecklistForReupload(proj, checklistItems);
        }
        private void EnqueChecklistForReupload(IProject proj, ICollection<ChecklistItem> checklistItems)
        {
            var annotationInfo = PrepareChecklistForUpload(proj, checklistItems);
            if (!WebXi.Master.Connected || CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost || annotationInfo == null)
            {
                SetSyncStatus();
                return;
            }
            int mqCount = MQueue.Count;
            if (mqCount < SQueueMaxCount)
                MQueue.TryAdd(annotationInfo, 100);
            UnsyncedItems = true;
        }

        /// <summary>
        /// Writes the checklist items as JSON to a new GUID-named file in the project's unattached
        /// folder. The device destination is UnAttached/&lt;creation-time
        /// folder&gt;/checklist.json, so a newer checklist targets the same device path. The item
        /// goes into the pending list with the project id as its id.
        /// </summary>
        private AnnotationInfo PrepareChecklistForUpload(IProject project, ICollection<ChecklistItem> checklistItems)
        {
            DateTime dt = project.CreationTime;
            string dateTimeFolderRelativeToProject = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second));
            dateTimeFolderRelativeToProject = WebXi.Master.HandlePathForDeviceType(dateTimeFolderRelativeToProject);
            string annotFilename = $"{Guid.NewGuid()}.json";
            var destinationToChecklist = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolderRelativeToProject, "checklist.json"));

            string unattachedFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolderRelativeToProject);
            string fullPathToAnnot = Path.Combine(unattachedFolder, annotFilename);
            fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(fullPathToAnnot);
            if (!Directory.Exists(unattachedFolder))
                Directory.CreateDirectory(unattachedFolder);
            File.WriteAllText(fullPathToAnnot, JsonConvert.SerializeObject(checklistItems));

            var annotationNewProject = new Annotation
            {
                Name = $"{AnnotationType.Project} {annotFilename}",
                Id = project.Id,
                Type = AnnotationType.Checklist,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = destinationToChecklist,
                MadeWhileDisconnected = false,
                Uploaded = false
            };

            _projectsNotUploaded.Add(annotationNewProject);

            SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

            var envAnnotationInfo = new EnvAnnotationInfo
            {
                FilePathOnDisk = annotationNewProject.Value,
                AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                DestinationFolder = destinationToChecklist,
                ParentId = annotationNewProject.ParentId,
                AnnotationId = annotationNewProject.Id,
                DestinationPathKnown = true,
                UploadType = UploadDestination.Known
            };

            return envAnnotationInfo;
        }

        /// <summary>
        /// Checks only the master connection, not proj. The folder lookup below falls back to the
        /// projects base folder when it returns nothing.
        /// </summary>
        public void UploadSetupTemplatelist(IProject proj, ICollection<ImportMetadata> templatelistItems)
        {
            if (!WebXi.Master.Connected) return;
            EnqueSetupTemplateListForReupload(proj, templatelistItems);
        }

        private void EnqueSetupTemplateListForReupload(IProject proj, ICollection<ImportMetadata> templatelistItems)
        {
            var annotationInfo = PrepareSetupTemplateListForUpload(proj, templatelistItems, "SetupTemplates.json");
            if (!WebXi.Master.Connected || CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost || annotationInfo == null)
            {
                SetSyncStatus();
                return;
            }
            int mqCount = MQueue.Count;
            if (mqCount < SQueueMaxCount)
                MQueue.TryAdd(annotationInfo, 100);
            UnsyncedItems = true;
        }

        /// <summary>
        /// Serialises the items to a GUID-named JSON file with the device destination
        /// UnAttached/&lt;fixed DateTime.MaxValue folder&gt;/destinationfileName, so the device
        /// path doesn't depend on the project's creation time. Each call gets a new annotation id.
        /// UploadMultiProject passes false for addToProjectsNotUploaded because it uploads the file
        /// at once.
        /// </summary>
        private AnnotationInfo PrepareSetupTemplateListForUpload(IProject proj, ICollection<ImportMetadata> checklistItems, string destinationfileName, bool addToProjectsNotUploaded = true)
        {
            DateTime dt = DateTime.MaxValue;
            string dateTimeFolderRelativeToProject = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second));
            dateTimeFolderRelativeToProject = WebXi.Master.HandlePathForDeviceType(dateTimeFolderRelativeToProject);
            string annotFilename = $"{Guid.NewGuid()}.json";
            var destinationToChecklist = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolderRelativeToProject, destinationfileName));

            string unattachedFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(proj, dateTimeFolderRelativeToProject);
            if (string.IsNullOrEmpty(unattachedFolder))
                unattachedFolder = Path.Combine(SaveAndLoad.ProjectsBaseFolder, dateTimeFolderRelativeToProject);
            string fullPathToAnnot = Path.Combine(unattachedFolder, annotFilename);
            fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(fullPathToAnnot);
            if (!Directory.Exists(unattachedFolder))
                Directory.CreateDirectory(unattachedFolder);
            File.WriteAllText(fullPathToAnnot, JsonConvert.SerializeObject(checklistItems));

            var annotationNewProject = new Annotation
            {
                Name = $"{AnnotationType.Project} {annotFilename}",
                Id = Guid.NewGuid(),
                Type = AnnotationType.TemplateList,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = destinationToChecklist,
                MadeWhileDisconnected = false,
                Uploaded = false
            };

            if (addToProjectsNotUploaded) _projectsNotUploaded.Add(annotationNewProject);

            SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

            var envAnnotationInfo = new EnvAnnotationInfo
            {
                FilePathOnDisk = annotationNewProject.Value,
                AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                DestinationFolder = destinationToChecklist,
                ParentId = annotationNewProject.ParentId,
                AnnotationId = annotationNewProject.Id,
                DestinationPathKnown = true,
                UploadType = UploadDestination.Known
            };

            return envAnnotationInfo;
        }

        /// <summary>
        /// Queues a project image only while the master is connected.
        /// </summary>
        public void UploadProjectImage(IProject proj, string image)
        {
            if (!WebXi.Master.Connected) return;
            EnqueSetupProjectImageForReupload(proj, image);
        }

        private void EnqueSetupProjectImageForReupload(IProject proj, string image)
        {
            var annotationInfo = PrepareProjectImageForUpload(proj, image);
            if (!WebXi.Master.Connected || CurrentQuality == ConnectionQuality.ConnectionTemporarilyLost || annotationInfo == null)
            {
                SetSyncStatus();
                return;
            }
            int mqCount = MQueue.Count;
            if (mqCount < SQueueMaxCount)
                MQueue.TryAdd(annotationInfo, 100);
            UnsyncedItems = true;
        }

        /// <summary>
        /// Builds an upload item for an existing image without copying it: Value is the image path
        /// itself. The device destination keeps the image's file name under
        /// UnAttached/&lt;creation-time folder&gt;. The item enters the pending list, and
        /// UpdateUploadStatus later drops it from there without removing the file.
        /// </summary>
        private AnnotationInfo PrepareProjectImageForUpload(IProject project, string image)
        {
            DateTime dt = project.CreationTime;
            string dateTimeFolderRelativeToProject = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second));
            dateTimeFolderRelativeToProject = WebXi.Master.HandlePathForDeviceType(dateTimeFolderRelativeToProject);
            string annotFilename = Path.GetFileName(image);
            var destinationToChecklist = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolderRelativeToProject, annotFilename));

            string unattachedFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolderRelativeToProject);
            string fullPathToAnnot = WebXi.Master.HandlePathForDeviceType(image);
            if (!Directory.Exists(unattachedFolder))
                Directory.CreateDirectory(unattachedFolder);

            var annotationNewProject = new Annotation
            {
                Name = $"{AnnotationType.Project} {annotFilename}",
                Id = project.Id,
                Type = AnnotationType.ProjectImage,
                Time = DateTime.Now,
                Value = fullPathToAnnot,
                AnnotationMetaDataFilePath = null,
                LinkState = Annotation.AnnotationState.Pending,
                DestinationOnSLM = destinationToChecklist,
                MadeWhileDisconnected = false,
                Uploaded = false
            };

            _projectsNotUploaded.Add(annotationNewProject);

            SaveAndLoad.SaveAnnotationMetadata(annotationNewProject, null, false);

            var envAnnotationInfo = new EnvAnnotationInfo
            {
                FilePathOnDisk = annotationNewProject.Value,
                AnnotationMetaDataFilePath = annotationNewProject.AnnotationMetaDataFilePath,
                DestinationFolder = destinationToChecklist,
                ParentId = annotationNewProject.ParentId,
                AnnotationId = annotationNewProject.Id,
                DestinationPathKnown = true,
                UploadType = UploadDestination.Known
            };

            return envAnnotationInfo;
        }

        /// <summary>
        /// After the base works out the flag, any pending project item forces UnsyncedItems to
        /// true; a flag that is already true is left alone.
        /// </summary>
        protected override void SetSyncStatus()
        {
            base.SetSyncStatus();
            if (UnsyncedItems) return;
            if (_projectsNotUploaded.Any()) UnsyncedItems = true;
        }

        /// <summary>
        /// Applies one group change and stages the group list, but only when project is non-null
        /// and the master is connected. The upload happens even when the change altered nothing.
        /// </summary>
        public void UpdateProjectGroupList(ProjectGroupChange change, IProject project, string groupName, string newGroupName)
        {
            if (project == null || !WebXi.Master.Connected) return;
            UploadProjectGroupListWithChange(change, project, groupName, newGroupName);
        }

        /// <summary>
        /// Loads the group list, applies the change, then stages a copy of the group list file from
        /// disk and queues it. The file is rewritten only for changes that take effect, so the
        /// staged copy is always the last saved state.
        /// </summary>
        void UploadProjectGroupListWithChange(ProjectGroupChange change, IProject project, string groupName, string newGroupName)
        {
            var projectGroupList = GetProjectGroupList();
            UpdateProjectGroupList(change, projectGroupList, project, groupName, newGroupName);
            var annotationInfo = PrepareProjectListForUpload(true);
            QueuItem(annotationInfo);
        }

        /// <summary>
        /// Applies a change to the in-memory group list and saves it to _localGroupListPath only
        /// when something changed. New and Edit treat group names as unique keys, and projects are
        /// found by creation-time prefix as in UpdateProjectList.
        /// </summary>
        void UpdateProjectGroupList(ProjectGroupChange change, List<GroupSettingsParameter> projectGroupList, IProject project, string groupName, string newGroupName)
        {
            switch (change)
            {
                // Adds an empty group unless newGroupName is null or already taken.
                case ProjectGroupChange.New:
                    if (newGroupName != null && !projectGroupList.Any(g => g.GroupName == newGroupName))
                    {
                        projectGroupList.Add(new GroupSettingsParameter() { GroupName = newGroupName, SettingsParameters = new List<SettingsParameter>() });
                        SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                    }
                    break;
                // Removes the first group with that name along with its project entries.
                case ProjectGroupChange.Delete:
                    if (groupName != null && projectGroupList.Any(g => g.GroupName == groupName))
                    {
                        GroupSettingsParameter delGroup = projectGroupList.FirstOrDefault(c => c.GroupName == groupName);
                        projectGroupList.Remove(delGroup);
                        SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                    }
                    break;
                // Renames only when the old name exists and the new one is free, so no two groups
                // end up sharing a name.
                case ProjectGroupChange.Edit:
                    if (groupName != null && newGroupName != null)
                    {
                        if (projectGroupList.Any(g => g.GroupName == groupName) && !projectGroupList.Any(g => g.GroupName == newGroupName))
                        {
                            GroupSettingsParameter delGroup = projectGroupList.FirstOrDefault(c => c.GroupName == groupName);
                            delGroup.GroupName = newGroupName;
                            SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                        }
                    }
                    break;
                // Finds the named group only if it doesn't already hold the project; if it holds
                // it, or no such group exists, nothing changes. The full "o" time is stored, while
                // the check uses the prefix without the offset.
                case ProjectGroupChange.AddProject:
                    string creationTimeNoTimezone = project.CreationTime.ToString("o");
                    creationTimeNoTimezone = creationTimeNoTimezone.Substring(0, creationTimeNoTimezone.Length - 6); // Remove timezone offset, not enough information backed up on SLM
                    GroupSettingsParameter groupParameter = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && !p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
                    if (groupParameter != null)
                    {
                        groupParameter.SettingsParameters.Add(new SettingsParameter() { Value = project.CreationTime.ToString("o"), Name = project.Name });
                        SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                    }
                    break;
                // Removes the project's first entry from the named group; a group without it is
                // left alone.
                case ProjectGroupChange.RemoveProject:
                    string creationTimeNoTimezoneDel = project.CreationTime.ToString("o");
                    creationTimeNoTimezoneDel = creationTimeNoTimezoneDel.Substring(0, creationTimeNoTimezoneDel.Length - 6); // Remove timezone offset, not enough information backed up on SLM
                    GroupSettingsParameter groupParameterDel = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezoneDel)));
                    if (groupParameterDel != null)
                    {
                        SettingsParameter parameter = groupParameterDel.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezoneDel));
                        groupParameterDel.SettingsParameters.Remove(parameter);
                        SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                    }
                    break;
                // Moves the entry from groupName to newGroupName. The source must hold the project
                // and the target must exist without it; otherwise nothing moves. The same
                // SettingsParameter object is moved, so its stored time and name are kept.
                case ProjectGroupChange.EditProject:
                    if (groupName != null && newGroupName != null && newGroupName != groupName)
                    {
                        string creationTimeNoTimezone2 = project.CreationTime.ToString("o");
                        creationTimeNoTimezone2 = creationTimeNoTimezone2.Substring(0, creationTimeNoTimezone2.Length - 6); // Remove timezone offset, not enough information backed up on SLM
                        GroupSettingsParameter groupParameter2 = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone2)));
                        GroupSettingsParameter groupParameter3 = projectGroupList.FirstOrDefault(p => p.GroupName == newGroupName && !p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone2)));
                        if (groupParameter2 != null && groupParameter3 != null)
                        {
                            SettingsParameter parameter = groupParameter2.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezone2));
                            groupParameter2.SettingsParameters.Remove(parameter);
                            groupParameter3.SettingsParameters.Add(parameter);
                            SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                        }
                    }
                    break;
                // Updates the stored name of the project's entry in the named group only; entries
                // in other groups keep the old name.
                case ProjectGroupChange.RenameProject:
                    string creationTimeNoTimezone3 = project.CreationTime.ToString("o");
                    creationTimeNoTimezone3 = creationTimeNoTimezone3.Substring(0, creationTimeNoTimezone3.Length - 6); // Remove timezone offset, not enough information backed up on SLM
                    GroupSettingsParameter groupParameter4 = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone3)));
                    if (groupParameter4 != null)
                    {
                        SettingsParameter parameter = groupParameter4.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezone3));
                        parameter.Name = project.Name;
                        SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
                    } 
                    break;
            }
        }

        /// <summary>
        /// Drops group entries whose project no longer exists on the master and returns the list
        /// without saving it; the caller saves. The loops run backwards, so RemoveAt doesn't shift
        /// entries not yet visited. While the master is disconnected, temporarily lost or
        /// unconnected, each entry is skipped and kept rather than checked.
        /// </summary>
        public async Task<List<GroupSettingsParameter>> SyncProjectGroupListWithDORRIBEXProjectsAsync()
        {
            List<GroupSettingsParameter> projectGroupList = GetProjectGroupList();
            if (projectGroupList != null && projectGroupList.Count > 0)
            {
                for (int g = projectGroupList.Count - 1; g >= 0; g--)
                {
                    var group = projectGroupList[g];
                    if (group != null && group.SettingsParameters.Count > 0)
                    {
                        for (int i = group.SettingsParameters.Count - 1; i >= 0; i--)
                        {
                            if (!WebXi.Master.Connected || WebXi.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || WebXi.Master.ConnectionQuality == ConnectionQuality.Unconnected)
                                continue;

                            // An entry's Value may carry more text after a '$'; only the part
                            // before it is used as the creation time. The six-character offset is
                            // cut off and the rest is parsed as local time, and entries whose time
                            // fails to parse are kept.
                            var localProjectInfo = group.SettingsParameters[i].Value.Split('$');
                            if (localProjectInfo.Any() && DateTime.TryParseExact(localProjectInfo[0][0..^6], "o", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime creationTime))
                            {
                                // The project's device folder comes from its creation time under
                                // the master's app data path; a false from ProjectExist removes
                                // the entry.
                                string dorribexProjectPath = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(creationTime));
                                bool projectExistsOnDORRIBEX = await WebXi.Master.ProjectExist(dorribexProjectPath).ConfigureAwait(false);
                                if (!projectExistsOnDORRIBEX)
                                {
                                    group.SettingsParameters.RemoveAt(i);
                                }
                            }
                        }
                    }
                }
            }
            return projectGroupList;
        }

        /// <summary>
        /// Downloads the device's group list over the local file, prunes entries for projects
        /// missing on the device, saves the result and stages it for upload. The order matters: the
        /// sync step reads the local file, so it must follow the download to work on the device's
        /// copy. If the device returns no stream, the existing local file is pruned instead.
        /// </summary>
        public async Task RebuildProjectGroupListAsync()
        {
            List<GroupSettingsParameter> projectGroupList = new();

            if (_localGroupListPath != Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml"))
            {
                _localGroupListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
            }

            await DownloadProjectGroupListAsync().ConfigureAwait(false);
            projectGroupList = await SyncProjectGroupListWithDORRIBEXProjectsAsync().ConfigureAwait(false);

            SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
            var projectListInfo = PrepareProjectListForUpload(true);

            QueuItem(projectListInfo);
        }

        /// <summary>
        /// Copies the device's group list to the local file in 1 KB chunks, and FileMode.Create
        /// replaces any existing local file. The device path sits under Enviro in a folder named
        /// from DateTime.MaxValue, like the fixed folder PrepareProjectListForUpload uses. A null
        /// stream leaves the local file as it is.
        /// </summary>
        private async Task DownloadProjectGroupListAsync()
        {
            var localPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
            var projectGroupListPath = Path.Combine(WebXi.Master.GetAppDataPath(), "Enviro", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectGroupMapping.xml");
            using (Stream stream = await WebXi.Master.GetFileStreamAsync(projectGroupListPath).ConfigureAwait(false))
            {
                if (stream != null)
                {
                    byte[] buffer = new byte[1024];
                    using BinaryWriter writer = new(new FileStream(localPath, FileMode.Create, FileAccess.Write));
                    int count;
                    do
                    {
                        // Read returns 0 only at the end of the stream, which ends the loop;
                        // smaller positive counts are written as they arrive.
                        count = stream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                            writer.Write(buffer, 0, count);
                    } while (count > 0);
                }
            }
        }
        /// <summary>
        /// Loads the group list from disk on every call; a missing file, or one that fails to load,
        /// gives an empty list.
        /// </summary>
        List<GroupSettingsParameter> GetProjectGroupList()
        {
            List<GroupSettingsParameter> projectGroupList = new();
            try
            {
                if (SaveAndLoad.FileExists(_localGroupListPath))
                    projectGroupList = Core.Services.SaveAndLoad.LoadXML<List<GroupSettingsParameter>>(_localGroupListPath);
            }
            catch { }
            return projectGroupList;
        }
    }
}
