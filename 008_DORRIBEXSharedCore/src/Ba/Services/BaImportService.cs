/*
 * Imports measurements, project lists, project-group lists and marker setups from the device
 * reached through WebXiService.Master, adding project-aware behaviour on top of the base
 * ImportService. On non-desktop devices, LoadMeasurement matches incoming metadata against the
 * current project's stored metadata, or adds it while an import is in progress, and reuses the
 * project's current Measurement instance. Project and group lists are first copied from the device
 * into XML files under the app data folder and then read back from there, so a download always
 * runs before the local parse; with localOnly the last copied file is read. Downloaded marker
 * annotations are merged into a measurement and their local files removed. The resulting setup is
 * then either saved locally or handed to UpdateMarkserOnSlm subscribers.
 */
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Ba.Services;

public class BaImportService : ImportService, IBaImportService
{
    /// <summary>
    /// Kept here as well as in the base class because the project and group list methods need its
    /// AppDataBaseFolder.
    /// </summary>
    private readonly ISaveAndLoad _saveAndLoadService;

    /// <summary>
    /// Raised only on non-desktop devices, when several marker annotations were merged and deleted
    /// on the device; the argument is the measurement whose markers must be written back.
    /// </summary>
    public event EventHandler<Measurement>? UpdateMarkserOnSlm;

    public BaImportService(IMultiWebXiService webXiService,
        IProjectService projectService,
        IDeviceInfo? deviceInfo,
        INASService nasService,
        ISaveAndLoad saveAndLoadService,
        IMvxTextProvider textProvider,
        IOpenMeasurementDialogService openMeasurementDialogService,
        IMvxMessenger messenger) :
            base(webXiService,
                projectService,
                deviceInfo,
                nasService,
                saveAndLoadService,
                textProvider,
                openMeasurementDialogService,
                messenger)
    {
        _saveAndLoadService = saveAndLoadService;
    }

    /// <summary>
    /// Desktop delegates straight to the base loader, and with no current project nothing is
    /// loaded. Otherwise the incoming metadata is matched against or added to the project, and the
    /// measurement is loaded into the project's current slot.
    /// </summary>
    protected override Measurement? LoadMeasurement(IWebxiServiceClient client, MeasurementMetadata measurementMetadata, bool forceLoad = false, bool useCurrent = true)
    {
        if (DeviceInfo.DeviceType == Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop)
        {
            return base.LoadMeasurement(client, measurementMetadata, forceLoad);
        }
        else if (ProjectService?.CurrentProject is null)
        {
            return null;
        }

        // A stored entry matches only when both CreationTime and SerialNo are equal.
        MeasurementMetadata? existingMetadata = ProjectService.CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == measurementMetadata.CreationTime && m.SerialNo == measurementMetadata.SerialNo);

        if (existingMetadata is not null)
        {
            // The device supplies fresh metadata, but room, test type, exclusion, position and
            // reuse assignments belong to the project, so the stored values overwrite the incoming
            // ones before loading.
            measurementMetadata.Function = existingMetadata.Function;
            measurementMetadata.ReceiverRoomID = existingMetadata.ReceiverRoomID;
            measurementMetadata.SourceRoomID = existingMetadata.SourceRoomID;
            measurementMetadata.TestType = existingMetadata.TestType;
            measurementMetadata.Excluded = existingMetadata.Excluded;
            measurementMetadata.SourceNumber = existingMetadata.SourceNumber;
            measurementMetadata.Position = existingMetadata.Position;
            measurementMetadata.ReUsedInPartitionIDs = existingMetadata.ReUsedInPartitionIDs;
            measurementMetadata.OriginalProject = existingMetadata.OriginalProject;
            measurementMetadata.OriginalProject = existingMetadata.OriginalProject;
            measurementMetadata.DecayNumber = existingMetadata.DecayNumber;
            measurementMetadata.SerialBand = existingMetadata.SerialBand;
            measurementMetadata.PowerAmpID = existingMetadata.PowerAmpID;
        }
        else
        {
            // Unknown metadata is accepted only while an import is flagged. It takes the project's
            // current rooms and test type, and SourceRoomID becomes -1 when there is no current
            // source room.
            if (ProjectService.MeasurementBeingImported)
            {
                measurementMetadata.SourceRoomID = ProjectService.CurrentProject.CurrentSourceRoom?.RoomID ?? -1;
                measurementMetadata.ReceiverRoomID = ProjectService.CurrentProject.CurrentReceiverRoom.RoomID;
                measurementMetadata.TestType = ProjectService.CurrentProject.CurrentTestType;
                ProjectService.CurrentProject.MeasurementsMetadata.Add(measurementMetadata);
            }
            else
            {
                throw new ArgumentException("This measurement does not belong to the project");
            }
        }

        // With no current measurement, the base loader creates one and it becomes current.
        // Otherwise the same instance is reinitialized in place rather than replaced.
        Measurement? fixedMeasurement = ProjectService.CurrentProject?.CurrentMeasurement;
        if (fixedMeasurement is null)
        {
            ProjectService.CurrentProject.CurrentMeasurement = base.LoadMeasurement(client, measurementMetadata, forceLoad);
            return ProjectService.CurrentProject.CurrentMeasurement;
        }
        fixedMeasurement.Initialize(client, measurementMetadata, CancellationTokenSource.Token, forceLoad);

        // Persisted annotations are attached only when loading was not cancelled.
        if (!CancellationTokenSource.Token.IsCancellationRequested)
        {
            fixedMeasurement.LoadPersistedUnAttachedAnnotations();
        }
        // Listeners are signalled after reinitialization because the instance itself did not
        // change.
        ProjectService.SignalCurrentMeasurementUpdated();
        return fixedMeasurement;
    }

    /// <summary>
    /// Each list entry's Value yields the creation time and its Name the display name. OrderBy
    /// followed by Reverse gives newest first, with entries of equal time also in reverse list
    /// order.
    /// </summary>
    public async Task<List<ImportMetadata>> GetProjectsAsync(bool localOnly = false)
    {
        List<ImportMetadata> projects = new();
        List<SettingsParameter> projectList = await GetProjectListAsync(localOnly).ConfigureAwait(false);

        foreach (SettingsParameter project in projectList)
        {
            ImportMetadata projectMetadata = new();
            projectMetadata.CreationTime = Project.GetCreationTime(project.Value);
            projectMetadata.Name = project.Name;
            projects.Add(projectMetadata);
        }

        return projects.OrderBy(p => p.CreationTime).Reverse().ToList();
    }

#nullable disable
    /// <summary>
    /// The try covers both the download and the parse, so a download failure yields an empty list
    /// even if an older local copy exists. A null result from LoadXML is also turned into an empty
    /// list.
    /// </summary>
    private async Task<List<SettingsParameter>> GetProjectListAsync(bool localOnly = false)
    {
        List<SettingsParameter> projectList = new();

        try
        {
            if (!localOnly)
            {
                await DownloadProjectListAsync().ConfigureAwait(false);
            }
            string localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectIndexMapping.xml");
            projectList = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>?>(localPath);
        }
        catch
        { }

        return projectList ?? new List<SettingsParameter>();
    }

    private async Task DownloadProjectListAsync()
    {
        string localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectIndexMapping.xml");
        // The device-side path is the app data path, then "Ba", then a folder named by formatting
        // DateTime.MaxValue with the pattern shown, then the file name; the group list uses the
        // same layout.
        string projectListPath = Path.Combine(WebXiService.Master.GetAppDataPath(), "Ba", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectIndexMapping.xml");

        // When the device returns no stream, nothing is written and any earlier local copy stays
        // in place.
        using (Stream? stream = await WebXiService.Master.GetFileStreamAsync(projectListPath).ConfigureAwait(false))
        {
            if (stream is not null)
            {
                byte[] buffer = new byte[1024];
                int bytes;
                // FileMode.Create truncates an existing local copy, so a partial copy replaces the
                // old one if reading fails midway.
                using (BinaryWriter writer = new(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, bytes);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns false for null metadata or when the device has no file at the path, and true once
    /// the whole stream has been copied to localPath.
    /// </summary>
    public async Task<bool> StreamProjectFileFromSlmAsync(string localPath, ImportMetadata projectMetadata)
    {
        if (projectMetadata is null)
        {
            return false;
        }

        // Backslashes produced by Path.Combine on Windows are turned into '/' so the device path
        // uses forward slashes.
        string slmPath = Path.Combine(WebXiService.Master.GetAppDataPath(), Project.GetSlmPath(projectMetadata.CreationTime), "baproject.dat").Replace('\\', '/');

        using (Stream? stream = await WebXiService.Master.GetFileStreamAsync(slmPath).ConfigureAwait(false))
        {
            if (stream is null)
            {
                return false;
            }

            byte[] buffer = new byte[2048];

            using (FileStream fileStream = new(localPath, FileMode.Create, FileAccess.Write))
            {
                using (BinaryWriter writer = new(fileStream))
                {
                    int bytesRead;
                    while ((bytesRead = stream.Read(buffer, 0, 2048)) > 0)
                    {
                        writer.Write(buffer, 0, bytesRead);
                    }
                }
            }
        }

        return true;
    }

    protected override void UpdateMarkersForDownloadedMeasurement(Measurement? meas, List<Annotation>? annotations, bool saveForSharing = false)
    {
        // Only annotations of type Markers are processed; a null or empty result, or a null
        // measurement, leaves everything untouched.
        List<Annotation>? markerAnnots = annotations?.Where(a => a.Type == AnnotationType.Markers)?.ToList();

        if (markerAnnots is not null && markerAnnots.Count != 0 && meas is not null)
        {
            foreach (Annotation annot in markerAnnots)
            {
                // This query is deferred, so it is enumerated when AddMarkerRange consumes it,
                // after AddMarkersFromAnnotationFile has already changed meas.Markers.
                IEnumerable<Marker>? nonTotalMarkers = meas.Markers.Where(m => m.MarkerType != BKMarkerType.Total && m.MarkerType != BKMarkerType.TotalMinusExclude).OrderBy(m => m.Name);
                meas.AddMarkersFromAnnotationFile(annot, saveForSharing);
                meas.AddMarkerRange(nonTotalMarkers);
            }

            // A second pass removes each processed annotation's local file, its metadata file and
            // its project entry, matched by file path.
            foreach (Annotation annot in markerAnnots)
            {
                File.Delete(annot.File);
                // The metadata file sits next to the marker file under the same name, with
                // "Metadata.dat" in place of ".peltavel".
                string metadataPath = annot.File.Replace(".peltavel", "Metadata.dat");
                if (File.Exists(metadataPath))
                {
                    File.Delete(metadataPath);
                }

                Annotation? annotationToDelete = ProjectService.CurrentProject.Annotations.FirstOrDefault(a => a.File.Equals(annot.File));
                if (annotationToDelete != null)
                {
                    ProjectService.CurrentProject.Annotations.Remove(annotationToDelete);
                }
            }

            // MarkerFileName keeps FileonDORRIBEX from "Attached" onward, so
            // "x/Attached/a.peltavel" gives "Attached/a.peltavel". If "Attached" is absent,
            // IndexOf returns -1, Math.Max makes it 0 and the whole path is kept.
            if (markerAnnots.Count == 1)
            {
                int? indexOfAttached = markerAnnots[0].FileonDORRIBEX?.IndexOf("Attached");
                meas.MarkerFileName = markerAnnots[0].FileonDORRIBEX?.Substring(Math.Max(indexOfAttached!.Value, 0));
            }
            else
            {
                // With several annotations, only the first one's path names the marker file, and a
                // null path gives an empty name.
                string? path = markerAnnots.First().FileonDORRIBEX;
                int? indexOfAttached = path?.IndexOf("Attached");

                meas.MarkerFileName = path?.Substring(Math.Max(indexOfAttached!.Value, 0)) ?? string.Empty;

                // When sharing or on desktop, the setup is saved locally. Otherwise the
                // annotations are deleted on the device and subscribers are asked to update it.
                if (saveForSharing || DeviceInfo.DeviceType == Cheesebaron.MvxPlugins.DeviceInfo.DeviceType.Desktop)
                {
                    List<Marker>? markers = PELTAVELStorageService.LoadMarkerSetup(meas.MarkerFileName);
                    PELTAVELStorageService.SaveMarkers(meas, markers);
                }
                else
                {
                    foreach (Annotation ann in markerAnnots)
                    {
                        WebXiService.Master.DeleteAnnotationOnSLM(ann);
                    }

                    UpdateMarkserOnSlm?.Invoke(this, meas);
                }
            }
        }
    }

    /// <summary>
    /// Returns (false, null) for a null measurement, an empty device path, no annotation nodes, no
    /// marker annotation, or a setup without exactly four markers.
    /// </summary>
    public async Task<(bool success, List<Marker>? markers)> DownloadMarkerSetupAsync(Measurement? meas)
    {
        if (meas is null)
        {
            return (false, null);
        }

        string? measPath = meas.GetSlmPath();

        if (string.IsNullOrEmpty(measPath))
        {
            return (false, null);
        }

        // The path must contain '$' and have at least ten characters, or Substring throws. For
        // "ABCDEFGHIJ_k$z" the node path is Attached/ABCDEFGHIJ/ABCDEFGHIJ_k.
        int indexOfDollar = measPath!.IndexOf('$');
        string measNodePath = Path.Combine("Attached", measPath.Substring(0, 10), measPath.Substring(0, indexOfDollar));
        List<string?>? annotsNodes = await WebXiService.Master.GetAppdataNodesAsync(measNodePath).ConfigureAwait(false);

        if (annotsNodes is null || annotsNodes.Count == 0)
        {
            return (false, null);
        }

        Annotation? annotation = null;
        string appDataPath = WebXiService.Master.GetAppDataPath();

        // Only nodes whose names contain "Metadata" are read. The first one whose first metadata
        // entry is of type Markers has its annotation downloaded into the measurement folder, and
        // the search then stops.
        foreach (string annotNode in annotsNodes.Where(a => a!.Contains("Metadata")))
        {
            string metadataFilePath = Path.Combine(appDataPath, measNodePath, annotNode);
            List<AnnotationMetadata>? annotationMetadata;

            using (Stream? metadataStream = await WebXiService.Master.GetFileStreamAsync(metadataFilePath).ConfigureAwait(false))
            {
                annotationMetadata = GeneralHelper.DeserializeXmlStream<List<AnnotationMetadata>>(metadataStream);
            }

            if (annotationMetadata is not null && annotationMetadata.Count > 0 && annotationMetadata[0] != null && annotationMetadata[0].Type == AnnotationType.Markers)
            {
                annotation = await WebXiService.Master.GetAnnotationFromDevice(true, metadataFilePath, meas.MeasurementFolder, null, CancellationTokenSource.Token).ConfigureAwait(false);
                break;
            }
        }

        if (annotation is null)
        {
            return (false, null);
        }

        List<Marker>? markerSetup = PELTAVELStorageService.LoadMarkerSetup(annotation.File);
        // A setup is accepted only when it holds exactly four markers.
        if (markerSetup is null || markerSetup.Count != 4)
        {
            return (false, null);
        }

        return (true, markerSetup);
    }

    /// <summary>
    /// Each group becomes a GroupImportMetaData entry. Each entry's creation time is parsed from
    /// the part of Value before the first '$', and groups are sorted by name.
    /// </summary>
    public async Task<List<GroupImportMetaData>> GetProjectGroupsAsync(bool localOnly = false)
    {
        List<GroupImportMetaData> projectGroups = new();
        List<GroupSettingsParameter> projectGroupList = await GetProjectGroupListAsync(localOnly).ConfigureAwait(false);

        foreach (GroupSettingsParameter? group in projectGroupList)
        {
            GroupImportMetaData groupMetadata = new();
            groupMetadata.Group = group?.GroupName;
            groupMetadata.ImportMetaDatas = new List<ImportMetadata>();

            foreach (SettingsParameter? parameters in group?.SettingsParameters)
            {
                ImportMetadata importMetadata = new();
                var valueParts = parameters.Value.Split('$');

                if(valueParts.Any())
                    importMetadata.CreationTime = Project.GetCreationTime(valueParts[0]);

                importMetadata.Name = parameters.Name;
                groupMetadata.ImportMetaDatas.Add(importMetadata);
            }

            projectGroups.Add(groupMetadata);
        }

        return projectGroups.OrderBy(p => p.Group!)?.ToList()!;
    }

    /// <summary>
    /// Exceptions are swallowed in the same way as for the project list, so any failure yields an
    /// empty list.
    /// </summary>
    private async Task<List<GroupSettingsParameter>> GetProjectGroupListAsync(bool localOnly = false)
    {
        List<GroupSettingsParameter> projectList = new();

        try
        {
            if (!localOnly)
            {
                await DownloadProjectGroupListAsync().ConfigureAwait(false);
            }
            string localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectGroupMapping.xml");
            projectList = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<GroupSettingsParameter>?>(localPath);
        }
        catch
        { }

        return projectList ?? new List<GroupSettingsParameter>();
    }

    /// <summary>
    /// Returns null for a null project or when no group matches; otherwise it returns the first
    /// group holding the project.
    /// </summary>
    public async Task<string?> GetAProjectsGroupAsync(IProject? project, bool localOnly = false)
    {
        if (project == null)
        {
            return null;
        }

        List<GroupSettingsParameter> projectGroupList = await GetProjectGroupListAsync(localOnly).ConfigureAwait(false);

        // The "s" format gives the sortable local form without an offset, such as
        // 2000-01-02T03:04:05. Stored values are matched by prefix because they carry more text
        // after the time.
        var creationTimeNoTimezone = project.CreationTime.ToString("s");

        GroupSettingsParameter? groupSettingParameter = projectGroupList.FirstOrDefault(p => p.SettingsParameters.Any(c=> c.Value.StartsWith(creationTimeNoTimezone)));

        if (groupSettingParameter != null)
        {
            return groupSettingParameter.GroupName;
        }
        return null;
    }

    /// <summary>
    /// Copies the group mapping from the device exactly as DownloadProjectListAsync copies the
    /// project list, truncating the local file first.
    /// </summary>
    private async Task DownloadProjectGroupListAsync()
    {
        string localPath = Path.Combine(_saveAndLoadService.AppDataBaseFolder, "ProjectGroupMapping.xml");
        string projectGroupListPath = Path.Combine(WebXiService.Master.GetAppDataPath(), "Ba", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectGroupMapping.xml");

        using (Stream? stream = await WebXiService.Master.GetFileStreamAsync(projectGroupListPath).ConfigureAwait(false))
        {
            if (stream is not null)
            {
                byte[] buffer = new byte[1024];
                int bytes;
                using (BinaryWriter writer = new(new FileStream(localPath, FileMode.Create, FileAccess.Write)))
                {
                    while ((bytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, bytes);
                    }
                }
            }
        }
    }
#nullable restore
}
