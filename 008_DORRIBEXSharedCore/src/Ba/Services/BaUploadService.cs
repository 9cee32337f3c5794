/*
 * Stages BA project data for upload to the instrument behind WebXi.Master, and keeps the local
 * project index and project group lists in step with it. Each Prepare method writes or copies a
 * file into a local annotation folder, records an Annotation for it, saves that annotation's
 * metadata, adds it to _projectsNotUploaded, and returns an EnvAnnotationInfo with a known
 * destination path. The Enque and Upload methods then either await ConsumeItemAsync at once or add
 * the item to the base class queue MQueue. The project index and the group list are XML files
 * under AppDataBaseFolder; they are edited locally and then uploaded whole to a fixed folder
 * derived from DateTime.MaxValue. Project uploads and deletes share one semaphore, so they run one
 * at a time, and pending entries stay in _projectsNotUploaded until UpdateUploadStatus reports an
 * upload that matches both their id and their file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.Base;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Ba.Enums;
using ProjectChange = DORRIBEX.Shared.Core.EnviroNoise.Enums.ProjectChange;
using DORRIBEX.Shared.Core.Ba.ViewModels;
using DORRIBEX.Shared.Core.BA.Enums;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;
using DORRIBEX.Shared.Core.SharedEventArgs;

namespace DORRIBEX.Shared.Core.Ba.Services
{
	/// <summary>
	/// Extends the shared UploadService. It overrides the file upload, connect, unattached-queue,
	/// upload-status and sync-status hooks, and adds uploads for projects, lists, markers,
	/// checklists, calculations, setup templates and images.
	/// </summary>
	public class BaUploadService : UploadService, IBaUploadService
	{
		/// <summary>
		/// Local path of the project index XML. It is null when SaveAndLoad was null at
		/// construction, and RebuildProjectListAsync resets it when AppDataBaseFolder has changed.
		/// </summary>
		private string _localProjectListPath;
		/// <summary>
		/// Local path of the project group XML. RebuildProjectGroupListAsync keeps it in step with
		/// AppDataBaseFolder.
		/// </summary>
		private string _localGroupListPath;
		/// <summary>
		/// Has a count of one, so only one of UploadProject, the upload event handler and
		/// DeleteProject runs its body at a time. It is taken with a blocking Wait, and
		/// SemaphoreSlim is not reentrant, so code holding it must not call another of these
		/// methods.
		/// </summary>
		private readonly SemaphoreSlim _projectUploadSemaphore = new SemaphoreSlim(1);
		/// <summary>
		/// Annotations prepared for upload but not yet confirmed. Several entries can share one Id,
		/// because every file of a project uses project.Id, so the local path in Value tells them
		/// apart. HandleConnectAsync resends them, SetSyncStatus reads them and UpdateUploadStatus
		/// removes them.
		/// </summary>
		private readonly List<Annotation> _projectsNotUploaded = new List<Annotation>();
		/// <summary>
		/// The same service that is handed to the base class; here it is used only for
		/// LoadImageAsync.
		/// </summary>
		private IMultiWebXiService _webXiService;

		public BaUploadService(IMultiWebXiService webXiService, ISaveAndLoad saveAndLoad, IBaProjectService projectService
			, IAnnotationService annotationService, IMeasurementService measurementService
			, IMvxMainThreadAsyncDispatcher mainThreadAsyncDispatcher, IDeviceInfo deviceInfo)
			: base(deviceInfo, webXiService, saveAndLoad, projectService, annotationService, measurementService, mainThreadAsyncDispatcher)
		{
			_webXiService = webXiService;
			// Both list paths sit directly in AppDataBaseFolder. Without SaveAndLoad they stay
			// null until a rebuild sets them.
			if (SaveAndLoad != null)
			{
				_localProjectListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
				_localGroupListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
			}

			// The project service raises these events to request an upload or a delete; both
			// handlers take _projectUploadSemaphore.
			if (projectService != null)
			{
				projectService.UploadProject += UploadProject;
				projectService.DeleteProjectEvent += DeleteProject;
			}
		}

		/// <summary>
		/// async void event handler: exceptions thrown here are not seen by the raiser. The
		/// semaphore is released on every path.
		/// </summary>
		private async void DeleteProject(object sender, DateTime e)
		{
			_projectUploadSemaphore.Wait();
			try
			{
			// The instrument folder to delete is UnAttached plus the creation time, formatted with
			// the WebXi client's combined format.
			var projectFolder = Path.Combine("UnAttached", e.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined));
			var deletedProject = await WebXi.Master.DeleteAppDataFileAsync(projectFolder).ConfigureAwait(false);
			// The local lists change only when the instrument reports the folder deleted, so a
			// failed delete leaves the project listed.
			if (deletedProject)
			{
				// A throwaway Project that carries only the creation time is enough, because list
				// entries are matched on the creation time alone.
				await UploadProjectListWithChangeAsync(ProjectChange.Delete, new Project { CreationTime = e }).ConfigureAwait(false);

				var groups = GetProjectGroupList();
				var creationTimeNoTimezone = e.ToString("s");
				// Finds the first group holding an entry whose Value starts with the creation time
				// in sortable "s" form (yyyy-MM-ddTHH:mm:ss, no offset); only that group is
				// edited. This calls UploadProjectGroupListWithChange directly, so it skips the
				// connection check of the public UpdateProjectGroupList.
				var parameter = groups.FirstOrDefault(c => c.SettingsParameters.Any(a => a.Value.StartsWith(creationTimeNoTimezone)));
				if (parameter != null)
				{
					if (parameter != null)
					{
						UploadProjectGroupListWithChange(ProjectGroupChange.RemoveProject, new Project { CreationTime = e }, parameter.GroupName, null);
					}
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
		/// Applies one change to the local project index, saves it, copies it into an upload
		/// annotation and sends it. On a phone the send is awaited directly; on other devices the
		/// item is queued.
		/// </summary>
		private async Task UploadProjectListWithChangeAsync(ProjectChange change, IProject project)
		{
			var projectList = GetProjectList();

			UpdateProjectList(change, project, projectList);
			var projectListInfo = PrepareProjectListForUpload();
			if (_deviceInfo.DeviceType == DeviceType.Phone)
			{
				await ConsumeItemAsync(projectListInfo, new CancellationTokenSource().Token).ConfigureAwait(false);
			}
			else
			{
				QueuItem(projectListInfo);
			}
		}

		/// <summary>
		/// Uploads a copy of project as a new project. The creation time is set to now, so the copy
		/// gets a new folder and a new index entry, and the sampling interval is set to
		/// ProjectAppSetup.Default2255SamplingInterval. Both values are put back and saved at the
		/// end. With B2T2Only, measurements whose function is not B2, T2 or one of their LF
		/// variants are first taken out of the calculations; room background measurements are kept.
		/// </summary>
		public async Task UploadProject(IProject project, string projectName, MeasurementsReuse measurementsReuse)
		{
			// The original creation time is still needed after the change: for the phone image
			// paths, for LoadImageAsync, and to restore the project at the end.
			var saveCreationTime = project.CreationTime;
			var creationTime = DateTime.Now;
			project.CreationTime = creationTime;

			if (!string.IsNullOrWhiteSpace(projectName)) project.Name = projectName;

			var saveSampleInterval = project.AppSetup.SamplingInterval;
			project.AppSetup.SetSetup(nameof(ProjectAppSetup.SamplingInterval), ProjectAppSetup.Default2255SamplingInterval);

			// This is a blocking Wait, so the calling thread waits until any running upload or
			// delete has finished.
			_projectUploadSemaphore.Wait();
			try
			{

			// Example: a measurement with Function T2 is kept. A measurement with any other
			// function and a test type other than RoomBckMeasurement gets its source and receiver
			// rooms set on the project (no source room for Facade) and is removed from the
			// calculation file.
			if (measurementsReuse == MeasurementsReuse.B2T2Only)
			{
				var functionsToInclude = new HashSet<SuppFunc> { SuppFunc.B2, SuppFunc.LF_b2, SuppFunc.T2, SuppFunc.LF_t2 };
				foreach (var meas in project.MeasurementsMetadata.Where(x => (x.TestType != SuppTask.RoomBckMeasurement)))
				{
					if (!functionsToInclude.Contains(meas.Function))
					{
						var sourceRoom = meas.TestType == SuppTask.Facade ? null : project.Rooms.FirstOrDefault(x => x.RoomID == meas.SourceRoomID);
						var receiverRoom = project.Rooms.FirstOrDefault(x => x.RoomID == meas.ReceiverRoomID);

						project.SetRoomsAndTestType(sourceRoom, receiverRoom, meas.TestType, true);
						PELTAVELStorageService.RemoveMeasurementFromCalculationFile(project, meas, false);
					}
				}

				// Each partition's rooms and test type are set before UploadCalculations runs.
				// UploadCalculations queues project.CalculationsFile only when connected and when
				// that file exists.
				foreach (var partition in project.Partitions)
				{
					project.SetRoomsAndTestType(partition.SourceRoom, partition.ReceiverRoom, partition.TestType, true);
					UploadCalculations(project);
				}
			}

			// Saving all changes needed to project.metaData 
			project.SaveMetaData(measurementsReuse);

			// The project file is copied and sent through ConsumeItemAsync rather than queued, and
			// this send is awaited before the index is updated.
			var projectUploadInfo = PrepareProjectForUpload(project);
			await ConsumeItemAsync(projectUploadInfo, new CancellationTokenSource().Token).ConfigureAwait(continueOnCapturedContext: false);

			// Adds an index entry for the new creation time and name; any entry for the original
			// creation time is left as it is.
			await UploadProjectListWithChangeAsync(ProjectChange.New, project).ConfigureAwait(false);


			// Image names come from CurrentProject, not from project. On a phone the image is
			// looked up under the SLM path of the original creation time. On other devices it is
			// looked up next to the settings file, and it is fetched from the instrument first
			// when it is missing there.
			if (!string.IsNullOrEmpty(_projectService.CurrentProject.OriginalProjectImage))
			{
				string orgDestination;

				if (_deviceInfo.DeviceType == DeviceType.Phone)
					orgDestination = Path.Combine(Path.GetDirectoryName(project.SettingsFile), Project.GetSlmPath(saveCreationTime), _projectService.CurrentProject.OriginalProjectImage);

				else
				{
					orgDestination = Path.Combine(Path.GetDirectoryName(project.SettingsFile), _projectService.CurrentProject.OriginalProjectImage);
					if (!File.Exists(orgDestination))
						await _webXiService.Master.LoadImageAsync(Path.GetFileName(_projectService.CurrentProject.OriginalProjectImage), project.SettingsFile, saveCreationTime).ConfigureAwait(false);
				}

				await UploadProjectImageAsync(_projectService.CurrentProject, orgDestination);
			}

			if (!string.IsNullOrEmpty(_projectService.CurrentProject.ThumbnailProjectImage))
			{
				string thumbDestination;
				if (_deviceInfo.DeviceType == DeviceType.Phone)
					thumbDestination = Path.Combine(Path.GetDirectoryName(project.SettingsFile), Project.GetSlmPath(saveCreationTime), _projectService.CurrentProject.ThumbnailProjectImage);

				else
				{
					thumbDestination = Path.Combine(Path.GetDirectoryName(project.SettingsFile), _projectService.CurrentProject.ThumbnailProjectImage);
					if (!File.Exists(thumbDestination))
						await _webXiService.Master.LoadImageAsync(Path.GetFileName(_projectService.CurrentProject.ThumbnailProjectImage), project.SettingsFile, saveCreationTime).ConfigureAwait(false);
				}

				await UploadProjectImageAsync(_projectService.CurrentProject, thumbDestination);
			}

			// On a tablet the new copy is added to the recently opened list under its new creation
			// time.
			if (_deviceInfo.DeviceType == DeviceType.Tablet)
			{
				var projectMetadata = new ImportMetadata
				{
					CreationTime = project.CreationTime,
					Name = project.Name
				};

				_projectService.AddToRecentlyOpenedList(projectMetadata);
			}

			// Restores the sampling interval and the creation time on the in-memory project, then
			// saves its metadata with all measurements included.
			project.AppSetup.SetSetup(nameof(ProjectAppSetup.SamplingInterval), saveSampleInterval);
			project.CreationTime = saveCreationTime;
			project.SaveMetaData(MeasurementsReuse.All);

			}
			finally
			{
				// The semaphore is released on every path so later uploads and deletes can run.
				_projectUploadSemaphore.Release();
			}
		}

		/// <summary>
		/// Event handler for the project service's upload request. It saves the metadata and copies
		/// the settings file into an upload annotation before deleting the settings file, so the
		/// annotation copy is the one that gets sent. A MeasurementsMetadata change queues only the
		/// project file; any other change also updates and sends the project index.
		/// </summary>
		private async void UploadProject(object sender, ProjectUploadEventArgs e)
		{
			var project = e.Project;
			_projectUploadSemaphore.Wait();
			try
			{
			project.SaveMetaData(MeasurementsReuse.All);
			var projectUploadInfo = PrepareProjectForUpload(project);

			// The delete must stay after PrepareProjectForUpload, which makes the copy; reversing
			// the order would leave nothing to copy.
			File.Delete(project.SettingsFile);

			QueuItem(projectUploadInfo);
			if (e.ProjectChange == ProjectChange.MeasurementsMetadata)
			{
				_projectUploadSemaphore.Release();
				return;
			}
			await UploadProjectListWithChangeAsync(e.ProjectChange, project).ConfigureAwait(false);
			_projectUploadSemaphore.Release();
			}
			catch
			{
				_projectUploadSemaphore.Release();
				throw;
			}
		}

		/// <summary>
		/// Adds to MQueue only when the queue has room and the instrument is connected without a
		/// temporary loss; UnsyncedItems is set either way. Every item passed here is also in
		/// _projectsNotUploaded, so an item that was not queued is resent by HandleConnectAsync on
		/// the next connect.
		/// </summary>
		private void QueuItem(AnnotationInfo annotationInfo)
		{
			var queueCount = MQueue.Count;
			if (queueCount < SQueueMaxCount && WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
			{
				MQueue.TryAdd(annotationInfo, 100);
			}
			UnsyncedItems = true;
		}

		/// <summary>
		/// Copies the settings file to a new GUID-named .dat in the project's unattached folder and
		/// targets baproject.dat in the project's dated UnAttached folder on the instrument.
		/// </summary>
		private AnnotationInfo PrepareProjectForUpload(IProject project)
		{
			var creationTime = project.CreationTime;
			// The dated folder comes from the creation time down to the second, so two uploads
			// with the same creation time share one destination.
			var dateTimeFolder = Path.Combine("UnAttached", GetFolderForUnAttachedAnnotations(creationTime.Year, creationTime.Month, creationTime.Day, creationTime.Hour, creationTime.Minute, creationTime.Second));
			dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);
			var annotDayFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolder);
			// A fresh GUID on each call keeps local copies apart; File.Copy without overwrite
			// would throw if the name already existed.
			var annotationName = $"{Guid.NewGuid()}.dat";
			var folderPath = Path.Combine(annotDayFolder, annotationName);
			folderPath = WebXi.Master.HandlePathForDeviceType(folderPath);
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			//Copy the annotation to the dayFolder
			File.Copy(project.SettingsFile, folderPath);
			// A known destination: UploadFileAsync splits it into folder and file name, so the
			// file arrives as baproject.dat whatever its local name is.
			var destinationFolder = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, "baproject.dat"));

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Project} {annotationName}",
				Id = project.Id,
				Type = AnnotationType.Project,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = destinationFolder,
				MadeWhileDisconnected = false,
				Uploaded = false
			};

			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);
			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = destinationFolder,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Rebuilds the local project index from the instrument one page at a time and returns
		/// whether more entries can be loaded. With startDate at its default, the local list is
		/// discarded and replaced by the fetched page. Otherwise local entries created before
		/// startDate are dropped, and the page for startDate and count is appended to the rest.
		/// </summary>
		public async Task<bool> RebuildProjectListAsync(DateTime startDate = default(DateTime), int count = 10)
		{
			var oldProjects = new List<SettingsParameter>();
			if (startDate != default(DateTime))
			{
				oldProjects = GetProjectList();
				oldProjects.RemoveAll(p => Project.GetCreationTime(p.Value) < startDate);
			}
			// if changed environment, update
			if (_localProjectListPath != Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml"))
			{
				_localProjectListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
			}
			// The call returns the "more to load" flag together with one page of entries.
			var (canLoadMore, projects) = await WebXi.Master.GetListOfProjectsAsync(startDate, count).ConfigureAwait(false);
			oldProjects.AddRange(projects);
			// The whole list is saved and then queued; QueuItem adds it to the queue only when
			// connected.
			SaveAndLoad.SaveXML(null, _localProjectListPath, oldProjects);
			var projectListInfo = PrepareProjectListForUpload();
			QueuItem(projectListInfo);
			return canLoadMore;
		}

		/// <summary>
		/// Builds the upload annotation for the project index, or for the group list when
		/// isProjectGroupListUpload is true. Both use a fixed folder built from DateTime.MaxValue,
		/// so every upload of a given list targets the same path under Ba. The local copy goes into
		/// the dummy project's unattached folder.
		/// </summary>
		private AnnotationInfo PrepareProjectListForUpload(bool isProjectGroupListUpload = false)
		{
			var projectCreationTime = DateTime.MaxValue;
			var day = projectCreationTime.Day;
			var month = projectCreationTime.Month;
			var year = projectCreationTime.Year;
			var hour = projectCreationTime.Hour;
			var minute = projectCreationTime.Minute;
			var second = projectCreationTime.Second;

			var folder = GetFolderForUnAttachedAnnotations(year, month, day, hour, minute, second);
			var dateTimeFolder = Path.Combine("UnAttached", folder);
			var destinationFolder = Path.Combine("Ba", folder);
			var annotDayFolder = SaveAndLoad.GetDummyProjectUnattachedFolder(dateTimeFolder);
			// Unlike project files, list annotations get their own new GUID as Id.
			// UpdateUploadStatus matches them on that Id together with the copy's path.
			var annotationId = Guid.NewGuid();
			var annotationName = annotationId + ".xml";
			var folderPath = Path.Combine(annotDayFolder, annotationName);
			folderPath = WebXi.Master.HandlePathForDeviceType(folderPath);
			// The selected local XML must exist, because the File.Copy below throws when it is
			// missing.
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			//Copy the annotation to the dayFolder
			File.Copy(!isProjectGroupListUpload ? _localProjectListPath : _localGroupListPath, folderPath);
			// The destination is Ba/<fixed folder>/ProjectIndexMapping.xml or Ba/<fixed
			// folder>/ProjectGroupMapping.xml.
			var annotDestination = WebXi.Master.HandlePathForDeviceType(Path.Combine(destinationFolder, !isProjectGroupListUpload ? "ProjectIndexMapping.xml" : "ProjectGroupMapping.xml"));

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Project} {annotationName}",
				Id = annotationId,
				Type = isProjectGroupListUpload ? AnnotationType.ProjectGroup : AnnotationType.ProjectList,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = annotDestination,
				MadeWhileDisconnected = false,
				Uploaded = false
			};

			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);

			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = annotDestination,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Applies one change using the creation time's "s" prefix. With no entry and no Delete, it
		/// adds an entry with the current name. With an entry and a Delete, it removes that entry.
		/// With an entry and any other change, the entry takes the project's current name. With no
		/// entry and a Delete, nothing changes. The list is saved in every case.
		/// </summary>
		private void UpdateProjectList(ProjectChange change, IProject project, List<SettingsParameter> projectList)
		{
			// StartsWith is used rather than equality because stored Values can carry more text
			// after the time stamp, separated by '$'.
			var nameAndCreationTime = projectList.FirstOrDefault(p => p.Value.StartsWith(project.CreationTime.ToString("s")));
			if (nameAndCreationTime == null && change != ProjectChange.Delete)
				projectList.Add(new SettingsParameter { Value = project.CreationTime.ToString("s"), Name = project.Name });
			else if (nameAndCreationTime != null && change == ProjectChange.Delete)
				projectList.Remove(nameAndCreationTime);
			else if (nameAndCreationTime != null)
				nameAndCreationTime.Name = project.Name;

			SaveAndLoad.SaveXML(null, _localProjectListPath, projectList);
		}

		/// <summary>
		/// Returns an empty list when the file is missing or cannot be read; the next save then
		/// overwrites the unreadable file.
		/// </summary>
		private List<SettingsParameter> GetProjectList()
		{
			var projectList = new List<SettingsParameter>();
			try
			{
				if (SaveAndLoad.FileExists(_localProjectListPath))
					projectList = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>>(_localProjectListPath);
			}
			catch
			{
				// Ignored
			}

			return projectList;
		}

		/// <summary>
		/// Chooses the upload call by info type. A plain AnnotationInfo, or an EnvAnnotationInfo
		/// with an unknown destination, goes to dateTimeFolder with no file name given. A known
		/// destination is split first. Example: UnAttached/&lt;dated folder&gt;/checklist.json
		/// gives the folder UnAttached/&lt;dated folder&gt; and the name checklist.json.
		/// </summary>
		protected override async Task UploadFileAsync(AnnotationInfo annotationInfo, string dateTimeFolder, CancellationToken cancellationToken, IWebxiServiceClient client = null)
		{
			// Falls back to the master client when no client is passed.
			client ??= WebXi.Master;
			if (!(annotationInfo is EnvAnnotationInfo envAnnotationInfo))
			{
				await client.UploadFileAsync(annotationInfo.FilePathOnDisk, annotationInfo.AnnotationMetaDataFilePath, client.HandlePathForDeviceType(dateTimeFolder), cancellationToken).ConfigureAwait(false);
				return;
			}

			if (envAnnotationInfo.UploadType == UploadDestination.Unknown)
				await client.UploadFileAsync(envAnnotationInfo.FilePathOnDisk, envAnnotationInfo.AnnotationMetaDataFilePath, client.HandlePathForDeviceType(dateTimeFolder), cancellationToken).ConfigureAwait(false);
			else
			{
				string dateFolder = Path.GetDirectoryName(envAnnotationInfo.DestinationFolder);
				string fileName = Path.GetFileName(envAnnotationInfo.DestinationFolder);
				await client.UploadFileAsync(envAnnotationInfo.FilePathOnDisk, envAnnotationInfo.AnnotationMetaDataFilePath, client.HandlePathForDeviceType(dateFolder), fileName, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Marker annotations, and any that GeneralHelper.IsOtherType accepts, are taken out before
		/// the base class queues the rest. They are then queued here with their stored
		/// DestinationOnSLM as a known destination. Only the queue limit is checked for them, not
		/// the connection.
		/// </summary>
		protected override void QueueUnattachedItems(List<Annotation> unAttacedAnnotationsLeftOver)
		{
			if (unAttacedAnnotationsLeftOver == null) return;
			var annotsToRemove = unAttacedAnnotationsLeftOver.Where(a => a.Type == AnnotationType.Markers || GeneralHelper.IsOtherType(a)).ToList();
			foreach (Annotation annot in annotsToRemove)
			{
				unAttacedAnnotationsLeftOver.Remove(annot);
			}
			base.QueueUnattachedItems(unAttacedAnnotationsLeftOver);

			foreach (Annotation annot in annotsToRemove)
			{
				var MediaAnnotInfo = new EnvAnnotationInfo
				{
					FilePathOnDisk = annot.Value,
					AnnotationMetaDataFilePath = annot.AnnotationMetaDataFilePath,
					DestinationFolder = annot.DestinationOnSLM,
					ParentId = annot.ParentId,
					AnnotationId = annot.Id,
					DestinationPathKnown = true,
					UploadType = UploadDestination.Known
				};

				var queueCount = MQueue.Count;
				if (queueCount < SQueueMaxCount)
					MQueue.TryAdd(MediaAnnotInfo, 100);
			}
			// Runs after queuing, so pending project entries still count as unsynced.
			SetSyncStatus();
		}

		/// <summary>
		/// Passes the given list plus all pending project entries to the base class as a new list,
		/// so neither the caller's list nor _projectsNotUploaded is changed here.
		/// </summary>
		protected override Task HandleConnectAsync(List<Annotation> annotList)
		{
			var newList = new List<Annotation>();
			if (annotList != null) newList.AddRange(annotList);
			if (_projectsNotUploaded != null) newList.AddRange(_projectsNotUploaded);
			return base.HandleConnectAsync(newList);
		}

		/// <summary>
		/// After the base update, a successful upload does three things. It removes the matching
		/// marker annotation from the current measurement. If there is no current measurement, it
		/// clears a .peltavel annotation by path. It also drops the matching pending project entry.
		/// A failed upload changes nothing beyond the base update.
		/// </summary>
		public override void UpdateUploadStatus(Guid annotId, Guid parentId, string filePathOnDisk, string dayDateTimeFolder, bool hasUploadFailed, bool fromOtherMeasurements)
		{
			base.UpdateUploadStatus(annotId, parentId, filePathOnDisk, dayDateTimeFolder, hasUploadFailed, fromOtherMeasurements);
			if (hasUploadFailed) return;

			// A marker is matched on Id, type and local path together.
			var measAnnot = _projectService.CurrentProject?.CurrentMeasurement?.Annotations.FirstOrDefault(a => a.Id == annotId && a.Type == AnnotationType.Markers && a.Value == filePathOnDisk);
			if (measAnnot != null)
				AnnotationService.RemoveEnvAnnotation(measAnnot);

			// With no current measurement, a confirmed .peltavel upload clears its local annotation by
			// path.
			if (_projectService.CurrentProject?.CurrentMeasurement == null && Path.GetExtension(filePathOnDisk) == ".peltavel")
				AnnotationService.RemoveEnvAnnotation(filePathOnDisk);

			// No project with matching id or value, we can leave
			if (_projectsNotUploaded.All(a => a.Id != annotId && a.Value != filePathOnDisk)) return;

			// We found a project that corresponds to the given id and file path, we can remove from list.
			var projAnnot = _projectsNotUploaded.FirstOrDefault(a => a.Id == annotId && a.Value == filePathOnDisk);
			// The earlier check lets a match on Id or on path alone through. Only an entry
			// matching both is removed here, so a project's other files that share its Id stay
			// pending.
			if (projAnnot == null) return;

			_projectsNotUploaded.Remove(projAnnot);
			// Image entries are only dropped from the pending list; their Value is the image file
			// itself rather than a copy made for upload.
			if (projAnnot.Type != AnnotationType.ProjectImage)
				AnnotationService.RemoveEnvAnnotation(projAnnot);
		}

		/// <summary>
		/// Saves the marker file. On the first upload it enqueues the file through the base class
		/// and stores the destination path in meas.MarkerFileName; later calls resend to that
		/// stored path. Nothing happens when there is no measurement or no connection.
		/// </summary>
		public async Task UploadMarkersAsync(Measurement meas, List<Marker> markerSetup, bool firstUpload)
		{
			if (meas == null || !WebXi.Master.Connected) return;
			// The marker semaphore is released on both return paths and when an exception is
			// thrown in between.
			_markerSemaphore.Wait();
			try
			{

			var markerPath = Path.Combine(PELTAVELStorageService.NormalizePath(meas.MeasurementFolder), PELTAVELStorageService.MarkerFileName);
			PELTAVELStorageService.SaveMarkers(meas, markerSetup);

			if (firstUpload)
			{
				var markerInfo = await EnqueueAnnotation(markerPath, AnnotationType.Markers, null, meas).ConfigureAwait(false);
				// If EnqueueAnnotation returns null, GetFileName(null) is null and MarkerFileName
				// is left unchanged.
				var filename = Path.GetFileName(markerInfo?.FilePathOnDisk);
				if (filename != null)
					meas.MarkerFileName = Path.Combine(markerInfo?.DestinationFolder, filename);
				_markerSemaphore.Release();
				return;
			}

			// A reupload uses MarkerFileName as its destination. If that is still null, the
			// prepare step returns null and only the sync status is updated.
			EnqueMarkerForReupload(meas, markerPath, meas.MarkerFileName);
			_markerSemaphore.Release();
			}
			catch
			{
				_markerSemaphore.Release();
				throw;
			}
		}

		/// <summary>
		/// The marker copy is prepared even when offline, so it is recorded on the measurement. It
		/// is queued only when connected without a temporary loss and when MQueue has room.
		/// </summary>
		private void EnqueMarkerForReupload(Measurement meas, string path, string datinationFile)
		{
			// No blocking, prepare annotation and queu, send if connected.
			var annotationInfo = PrepareMarkerForReupload(meas, path, datinationFile);

			if (!(WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
				|| annotationInfo == null)
			{
				SetSyncStatus();
				return;
			}

			var queueCount = MQueue.Count;
			if (queueCount < SQueueMaxCount)
				MQueue.TryAdd(annotationInfo, 100);

			UnsyncedItems = true;
		}

		/// <summary>
		/// Copies the marker file to a GUID-named file in the measurement's annotation folder,
		/// overwriting any file with that name, and records a Markers annotation on the
		/// measurement.
		/// </summary>
		private EnvAnnotationInfo PrepareMarkerForReupload(Measurement meas, string path, string destinationPath)
		{
			// GetFileName returns null only for a null path, so a null destination returns null
			// here.
			if (Path.GetFileName(destinationPath) == null) return null;

			var annotDayFolder = SaveAndLoad.GetAnnotationFolder(_projectService.CurrentProject, meas.Id);
			// Keeps the source file's extension. The GUID part of the name becomes the annotation
			// Id below, so the file name and the Id match.
			var annotationName = Guid.NewGuid() + new FileInfo(path).Extension;

			var folderPath = Path.Combine(annotDayFolder, annotationName);
			folderPath = WebXi.Master.HandlePathForDeviceType(folderPath);
			//Copy the annotation to the dayFolder
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);
			File.Copy(path, folderPath, true);

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Markers} {annotationName}",
				Id = Guid.Parse(Path.GetFileNameWithoutExtension(annotationName)),
				ParentId = meas.Id,
				Type = AnnotationType.Markers,
				Time = DateTime.Now,
				Value = folderPath,
				Duration = TimeSpan.Zero,
				LinkState = Annotation.AnnotationState.Pending,
				Uploaded = false,
				DestinationOnSLM = destinationPath
			};

			meas.Annotations.Add(annotation);

			// The metadata is saved with the destination file name, whereas the project items pass
			// null.
			SaveAndLoad.SaveAnnotationMetadata(annotation, Path.GetFileName(destinationPath));

			// Place hold until we know what happens
			var envAnnotationInfo = new EnvAnnotationInfo
			{
				UploadType = UploadDestination.Known,
				DestinationFolder = destinationPath,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationPathKnown = true,
				FilePathOnDisk = folderPath,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id
			};

			// Make sure we update the object were in and not just the file
			// Important to update the object to get correct behviour working
			// if we keep the measurement after uploading
			// it would otherwise be reloaded from file
			meas.AnnotationsMetadata?.Add(annotation);
			return envAnnotationInfo;
		}

		public void UploadChecklist(IProject proj, ICollection<ChecklistItem> checklistItems)
		{
			// Don't do anything if no internet connection
			if (proj == null || !WebXi.Master.Connected) return;
			// The Enque method checks the connection again after the checklist file has been
			// written.
			EnqueChecklistForReupload(proj, checklistItems);

		}

		/// <summary>
		/// Follows the pattern of the other Enque methods. It prepares the item, then queues it and
		/// sets UnsyncedItems only if connected, the result is not null and MQueue has room;
		/// otherwise it only updates the sync status.
		/// </summary>
		private void EnqueChecklistForReupload(IProject proj, ICollection<ChecklistItem> checklistItems)
		{
			// No blocking, prepare annotation and queu, send if connected.
			var annotationInfo = PrepareChecklistForUpload(proj, checklistItems);
			if (!(WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
				|| annotationInfo == null)
			{
				SetSyncStatus();
				return;
			}

			var queueCount = MQueue.Count;
			if (queueCount < SQueueMaxCount)
				MQueue.TryAdd(annotationInfo, 100);

			UnsyncedItems = true;
		}

		/// <summary>
		/// Serializes the checklist items to JSON in a new GUID-named file in the project's
		/// unattached folder. The destination is checklist.json in the project's dated UnAttached
		/// folder, and the Id is project.Id.
		/// </summary>
		private AnnotationInfo PrepareChecklistForUpload(IProject project, ICollection<ChecklistItem> checklistItems)
		{
			// These parts of the creation time feed GetFolderForUnAttachedAnnotations, so the
			// checklist uses the same dated folder as the project file.
			var projectCreationTime = project.CreationTime;
			var day = projectCreationTime.Day;
			var month = projectCreationTime.Month;
			var year = projectCreationTime.Year;
			var hour = projectCreationTime.Hour;
			var minute = projectCreationTime.Minute;
			var second = projectCreationTime.Second;

			var folder = GetFolderForUnAttachedAnnotations(year, month, day, hour, minute, second);
			var dateTimeFolder = Path.Combine("UnAttached", folder);
			dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);

			var annotationName = $"{Guid.NewGuid()}.json";
			var destinationFolder = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, "checklist.json"));
			var annotDayFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolder);
			var folderPath = WebXi.Master.HandlePathForDeviceType(Path.Combine(annotDayFolder, annotationName));
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			//Copy the annotation to the dayFolder
			File.WriteAllText(folderPath, JsonConvert.SerializeObject(checklistItems));

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Project} {annotationName}",
				Id = project.Id,
				Type = AnnotationType.Checklist,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = destinationFolder,
				MadeWhileDisconnected = false,
				Uploaded = false
			};
			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);
			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = destinationFolder,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Queues the project's main calculations file. It is skipped when proj is null, when
		/// offline, or when the file is missing.
		/// </summary>
		public void UploadCalculations(IProject proj)
		{
			// Don't do anything if no internet connection
			if (proj == null || !WebXi.Master.Connected || !File.Exists(proj.CalculationsFile)) return;
			EnqueCalculationsForReupload(proj);
		}

		public void UploadToAllCalculationsFile(IProject proj)
		{
			// Don't do anything if no internet connection
			if (proj == null || !WebXi.Master.Connected) return;
			foreach (var partition in proj.Partitions)
			{
				// The partition file is found by substring, so partition 1 also matches a name
				// containing calculations11.peltavel if that one comes first.
				var projPartitionCalcFile = proj.PartitionCalculationsFiles.FirstOrDefault(c => c.Contains($"calculations{partition.PartitionID}.peltavel"));
				// A partition with no matching file gets null here, and File.Exists is false for
				// null, so that partition is skipped.
				if (!File.Exists(projPartitionCalcFile) || string.IsNullOrWhiteSpace(projPartitionCalcFile)) continue;

				EnqueCalculationsForReupload(proj, projPartitionCalcFile);
			}
		}

		/// <summary>
		/// Uses the partition file when one is given, and otherwise the project's CalculationsFile.
		/// </summary>
		private void EnqueCalculationsForReupload(IProject proj, string partitionCalculationFile = null)
		{
			// No blocking, prepare annotation and queu, send if connected.
			var annotationInfo = PrepareCalculationsForUpload(proj, partitionCalculationFile);

			if (!(WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
				|| annotationInfo == null)
			{
				SetSyncStatus();
				return;
			}

			var queueCount = MQueue.Count;
			if (queueCount < SQueueMaxCount)
				MQueue.TryAdd(annotationInfo, 100);

			UnsyncedItems = true;
		}

		private AnnotationInfo PrepareCalculationsForUpload(IProject project, string partitionCalculationFile = null)
		{
			var projectCreationTime = project.CreationTime;
			var day = projectCreationTime.Day;
			var month = projectCreationTime.Month;
			var year = projectCreationTime.Year;
			var hour = projectCreationTime.Hour;
			var minute = projectCreationTime.Minute;
			var second = projectCreationTime.Second;

			var folder = GetFolderForUnAttachedAnnotations(year, month, day, hour, minute, second);
			var dateTimeFolder = Path.Combine("UnAttached", folder);
			dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);

			// An empty or whitespace partition name falls back to project.CalculationsFile. The
			// destination keeps the source file's name inside the dated folder, while the local
			// copy is named GUID.json.
			var projCalcFile = string.IsNullOrWhiteSpace(partitionCalculationFile) ? project.CalculationsFile : partitionCalculationFile;
			var annotationName = $"{Guid.NewGuid()}.json";
			var destinationFolder = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, Path.GetFileName(projCalcFile)));
			var annotDayFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolder);
			var folderPath = WebXi.Master.HandlePathForDeviceType(Path.Combine(annotDayFolder, annotationName));
			// The folder is created before the file check, so a null return can still leave the
			// folder in place.
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			//Copy the annotation to the dayFolder
			if (!File.Exists(projCalcFile)) return null;
			File.Copy(projCalcFile, folderPath);

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Calculations} {annotationName}",
				Id = project.Id,
				Type = AnnotationType.Calculations,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = destinationFolder,
				MadeWhileDisconnected = false,
				Uploaded = false
			};
			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);
			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = destinationFolder,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Sends the setup template list. proj is used only to pick the local annotation folder.
		/// </summary>
		public void UploadSetupTemplatelist(IProject proj, ICollection<ImportMetadata> templatelistItems)
		{
			// Don't do anything if no internet connection
			if (!WebXi.Master.Connected) return;
			EnqueSetupTemplateListForReupload(proj, templatelistItems);
		}

		private void EnqueSetupTemplateListForReupload(IProject proj, ICollection<ImportMetadata> templatelistItems)
		{
			// No blocking, prepare annotation and queu, send if connected.
			var annotationInfo = PrepareSetupTemplateListForUpload(proj, templatelistItems);
			if (!(WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
				|| annotationInfo == null)
			{
				SetSyncStatus();
				return;
			}

			var queueCount = MQueue.Count;
			if (queueCount < SQueueMaxCount)
				MQueue.TryAdd(annotationInfo, 100);

			UnsyncedItems = true;
		}

		/// <summary>
		/// Writes the template entries as JSON and targets SetupTemplates.json in the fixed
		/// DateTime.MaxValue folder, so the list is not tied to any project's dated folder. The
		/// annotation gets a new GUID as its Id.
		/// </summary>
		private AnnotationInfo PrepareSetupTemplateListForUpload(IProject proj, ICollection<ImportMetadata> checklistItems)
		{
			var projectCreationTime = DateTime.MaxValue;
			var day = projectCreationTime.Day;
			var month = projectCreationTime.Month;
			var year = projectCreationTime.Year;
			var hour = projectCreationTime.Hour;
			var minute = projectCreationTime.Minute;
			var second = projectCreationTime.Second;

			var folder = GetFolderForUnAttachedAnnotations(year, month, day, hour, minute, second);
			var dateTimeFolder = Path.Combine("UnAttached", folder);
			dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);

			var annotationName = $"{Guid.NewGuid()}.json";
			var destinationFolder = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, "SetupTemplates.json"));
			var annotDayFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(proj, dateTimeFolder);
			var folderPath = WebXi.Master.HandlePathForDeviceType(Path.Combine(annotDayFolder, annotationName));
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			//Copy the annotation to the dayFolder
			File.WriteAllText(folderPath, JsonConvert.SerializeObject(checklistItems));

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Project} {annotationName}",
				Id = Guid.NewGuid(),
				Type = AnnotationType.TemplateList,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = destinationFolder,
				MadeWhileDisconnected = false,
				Uploaded = false
			};
			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);
			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = destinationFolder,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Sends one project image when connected. On a phone it is consumed and awaited at once;
		/// on other devices it is queued if MQueue has room.
		/// </summary>
		public async Task UploadProjectImageAsync(IProject proj, string image)
		{
			// Don't do anything if no internet connection
			if (!WebXi.Master.Connected) return;
			await EnqueSetupProjectImageForReuploadAsync(proj, image).ConfigureAwait(false);
		}

		private async Task EnqueSetupProjectImageForReuploadAsync(IProject proj, string image)
		{
			// No blocking, prepare annotation and queu, send if connected.
			var annotationInfo = PrepareProjectImageForUpload(proj, image);
			if (!(WebXi.Master.Connected && CurrentQuality != ConnectionQuality.ConnectionTemporarilyLost)
				|| annotationInfo == null)
			{
				SetSyncStatus();
				return;
			}

			// UnsyncedItems is set after both branches, including after a direct send.
			if (_deviceInfo.DeviceType == DeviceType.Phone)
				await ConsumeItemAsync(annotationInfo, new CancellationTokenSource().Token).ConfigureAwait(continueOnCapturedContext: false);
			else
			{
				var queueCount = MQueue.Count;
				if (queueCount < SQueueMaxCount)
					MQueue.TryAdd(annotationInfo, 100);
			}

			UnsyncedItems = true;
		}

		/// <summary>
		/// The image is not copied. The annotation points at the given path, and that path's file
		/// name is also the destination name in the project's dated UnAttached folder.
		/// </summary>
		private AnnotationInfo PrepareProjectImageForUpload(IProject project, string image)
		{
			var projectCreationTime = project.CreationTime;
			var day = projectCreationTime.Day;
			var month = projectCreationTime.Month;
			var year = projectCreationTime.Year;
			var hour = projectCreationTime.Hour;
			var minute = projectCreationTime.Minute;
			var second = projectCreationTime.Second;

			var folder = GetFolderForUnAttachedAnnotations(year, month, day, hour, minute, second);
			var dateTimeFolder = Path.Combine("UnAttached", folder);
			dateTimeFolder = WebXi.Master.HandlePathForDeviceType(dateTimeFolder);

			var annotationName = Path.GetFileName(image);
			var destinationFolder = WebXi.Master.HandlePathForDeviceType(Path.Combine(dateTimeFolder, annotationName));
			var annotDayFolder = SaveAndLoad.GetUnAttachedAnnotationFolder(project, dateTimeFolder);
			var folderPath = WebXi.Master.HandlePathForDeviceType(image);
			// The local annotation folder is created even though the image stays at its own path.
			if (!Directory.Exists(annotDayFolder))
				Directory.CreateDirectory(annotDayFolder);

			var annotation = new Annotation
			{
				Name = $"{AnnotationType.Project} {annotationName}",
				Id = project.Id,
				Type = AnnotationType.ProjectImage,
				Time = DateTime.Now,
				Value = folderPath,
				AnnotationMetaDataFilePath = null,
				LinkState = Annotation.AnnotationState.Pending,
				DestinationOnSLM = destinationFolder,
				MadeWhileDisconnected = false,
				Uploaded = false
			};
			// Keep reference to all projects made when disconnected and not uploaded
			_projectsNotUploaded.Add(annotation);
			SaveAndLoad.SaveAnnotationMetadata(annotation, null);
			return new EnvAnnotationInfo
			{
				FilePathOnDisk = annotation.Value,
				AnnotationMetaDataFilePath = annotation.AnnotationMetaDataFilePath,
				DestinationFolder = destinationFolder,
				ParentId = annotation.ParentId,
				AnnotationId = annotation.Id,
				DestinationPathKnown = true,
				UploadType = UploadDestination.Known
			};
		}

		/// <summary>
		/// Set Sync status to true if any unattached projects remain
		/// </summary>
		protected override void SetSyncStatus()
		{
			// Example: if the base leaves UnsyncedItems false but a checklist is still pending in
			// _projectsNotUploaded, the status becomes unsynced.
			base.SetSyncStatus();
			if (UnsyncedItems) return;

			if (_projectsNotUploaded.Any())
				UnsyncedItems = true;
		}

		/// <summary>
		/// Decides what to do with the group list and upload when nessesary.
		/// </summary>
		public void UpdateProjectGroupList(ProjectGroupChange change, IProject project, string groupName, string newGroupName)
		{
			// Don't do anything if no internet connection
			if (project == null || !WebXi.Master.Connected) return;
			// A null project changes nothing here, even for New, Delete and Edit, which do not use
			// the project.
			UploadProjectGroupListWithChange(change, project, groupName, newGroupName);
		}


		/// <summary>
		/// Prepares the project group list for upload and sends it to the queue
		/// </summary>
		private void UploadProjectGroupListWithChange(ProjectGroupChange change, IProject project, string groupName, string newGroupName)
		{
			// Loads the list, edits it, and then always prepares and queues it, even when the
			// change left the list unchanged and unsaved.
			var groupList = GetProjectGroupList();
			UpdateProjectGroupList(change, groupList, project, groupName, newGroupName);
			var projectListInfo = PrepareProjectListForUpload(true);
			QueuItem(projectListInfo);
		}

		/// <summary>
		/// Updates the project group list based on the change and the settings provided
		/// </summary>
		private void UpdateProjectGroupList(ProjectGroupChange change, List<GroupSettingsParameter> projectGroupList, IProject project, string groupName, string newGroupName)
		{
			// Each case saves the list only when it changed something. Groups are matched on
			// GroupName, and project entries on the creation time's "s" prefix.
			switch (change)
			{
				case ProjectGroupChange.New:
					// New: adds an empty group called newGroupName unless that name already
					// exists; groupName is ignored.
					if (newGroupName != null && !projectGroupList.Any(g => g.GroupName == newGroupName))
					{
						projectGroupList.Add(new GroupSettingsParameter
						{
							GroupName = newGroupName,
							SettingsParameters = new List<SettingsParameter>()
						});
						SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
					}
					break;
				case ProjectGroupChange.Delete:
					// Delete: removes the first group called groupName.
					if (groupName != null && projectGroupList.Any(g => g.GroupName == groupName))
					{
						var groupToRemove = projectGroupList.FirstOrDefault(c => c.GroupName == groupName);
						projectGroupList.Remove(groupToRemove);
						SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
					}
					break;
				case ProjectGroupChange.Edit:
					if (groupName != null && newGroupName != null)
					{
						// Edit: renames groupName to newGroupName only if the old name exists and
						// the new one is free, so this case never creates a duplicate name.
						if (projectGroupList.Any(g => g.GroupName == groupName) && !projectGroupList.Any(g => g.GroupName == newGroupName))
						{
							var grp = projectGroupList.FirstOrDefault(g => g.GroupName == groupName);
							grp.GroupName = newGroupName;
							SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
						}
					}
					break;
				case ProjectGroupChange.AddProject:
					{
						var creationTimeNoTimezone = project.CreationTime.ToString("s");
						// AddProject: adds the project to groupName only if that group does not
						// already hold it. Other groups are not checked, so a project can sit in
						// several groups.
						var group = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && !p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
						if (group != null)
						{
							group.SettingsParameters.Add(new SettingsParameter { Value = project.CreationTime.ToString("s"), Name = project.Name });
							SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
						}
						break;
					}
				case ProjectGroupChange.RemoveProject:
					{
						var creationTimeNoTimezone = project.CreationTime.ToString("s");
						// RemoveProject: removes the first entry with the creation time prefix
						// from the named group, if that group holds one.
						var group = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
						if (group != null)
						{
							var projectToRemove = group.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezone));
							group.SettingsParameters.Remove(projectToRemove);
							SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
						}
						break;
					}
				case ProjectGroupChange.EditProject:
					{
						if (groupName != null && newGroupName != null && newGroupName != groupName)
						{
							var creationTimeNoTimezone = project.CreationTime.ToString("s");
							var groups = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
							// EditProject moves the entry from groupName to newGroupName. Nothing
							// happens unless the old group holds the entry and the new group
							// exists without it.
							var newGroup = projectGroupList.FirstOrDefault(p => p.GroupName == newGroupName && !p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
							if (groups != null && newGroup != null)
							{
								var projectToMove = groups.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezone));
								groups.SettingsParameters.Remove(projectToMove);
								newGroup.SettingsParameters.Add(projectToMove);
								SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
							}
						}
						break;
					}
				case ProjectGroupChange.RenameProject:
					{
						var creationTimeNoTimezone = project.CreationTime.ToString("s");
						// RenameProject: the entry keeps its Value and takes the project's current
						// Name.
						var group = projectGroupList.FirstOrDefault(p => p.GroupName == groupName && p.SettingsParameters.Any(c => c.Value.StartsWith(creationTimeNoTimezone)));
						if (group != null)
						{
							var projectToEdit = group.SettingsParameters.FirstOrDefault(c => c.Value.StartsWith(creationTimeNoTimezone));
							projectToEdit.Name = project.Name;
							SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
						}
						break;
					}
			}
		}

		/// <summary>
		/// Synchronizes a grouplist with the project that exists on the environment
		/// </summary>
		private async Task<List<GroupSettingsParameter>> SyncProjectGroupListWithDORRIBEXProjectsAsync()
		{
			// Walks groups and entries from the end, so RemoveAt does not skip the next item. An
			// entry is checked against the instrument only while it is connected with a usable
			// quality; while offline, entries are kept.
			var projectGroupList = GetProjectGroupList();
			if (projectGroupList != null && (projectGroupList.Count() != 0))
			{
				for (int a = projectGroupList.Count() - 1; a >= 0; a--)
				{
					var groupParameter = projectGroupList[a];
					if ((groupParameter != null) && (groupParameter.SettingsParameters.Count() != 0))
					{
						for (int b = projectGroupList[a].SettingsParameters.Count() - 1; b >= 0; b--)
						{
							// Make shure were are online
							if (WebXi.Master.Connected && WebXi.Master.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost
							&& WebXi.Master.ConnectionQuality != ConnectionQuality.Unconnected)
							{
								// Value is split at '$' and its first part is read as the creation
								// time. Split always returns at least one element.
								var project = projectGroupList[a]?.SettingsParameters[b]?.Value.Split('$');
								if (project.Any())
								{
									var creationtime = Project.GetCreationTime(project[0]);
									var projectFolder = Path.Combine(WebXi.Master.GetAppDataPath(), Project.GetSlmPath(creationtime));
									var projectExistsOnEnv = await WebXi.Master.ProjectExist(projectFolder).ConfigureAwait(false);
									// Only entries whose project folder the instrument reports
									// missing are removed; groups left empty are kept.
									if (!projectExistsOnEnv)
										projectGroupList[a].SettingsParameters.RemoveAt(b);
								}
							}
						}
					}
				}
			}
			return projectGroupList;
		}

		/// <summary>
		/// Gets the synced projectlist and uploads the info
		/// </summary>
		public async Task RebuildProjectGroupListAsync()
		{
			// Downloads the instrument's group list over the local file, prunes entries for
			// projects no longer on the instrument, saves the result and queues it for upload.
			var projectGroupList = new List<GroupSettingsParameter>();
			// if changed environment, update
			if (_localGroupListPath != Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml"))
			{
				_localGroupListPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
			}
			// The download writes to the same file that GetProjectGroupList reads after the path
			// refresh above, so the sync starts from the instrument's copy when one exists.
			await DownloadProjectGroupListAsync().ConfigureAwait(false);
			projectGroupList = await SyncProjectGroupListWithDORRIBEXProjectsAsync().ConfigureAwait(false);
			SaveAndLoad.SaveXML(null, _localGroupListPath, projectGroupList);
			var projectListInfo = PrepareProjectListForUpload(true);
			QueuItem(projectListInfo);
		}

		/// <summary>
		/// Downloads the most recent version of the Project Group List
		/// </summary>
		private async Task DownloadProjectGroupListAsync()
		{
			var localPath = Path.Combine(SaveAndLoad.AppDataBaseFolder, "ProjectGroupMapping.xml");
			// DateTime.MaxValue in this format gives 9999_12_31_23_59_59, so the file is read from
			// Ba/9999_12_31_23_59_59/ProjectGroupMapping.xml in the instrument's app data.
			var projectGroupListPath = Path.Combine(WebXi.Master.GetAppDataPath(), "Ba", DateTime.MaxValue.ToString("yyyy_MM_dd_HH_mm_ss"), "ProjectGroupMapping.xml");
			using Stream stream = await WebXi.Master.GetFileStreamAsync(projectGroupListPath).ConfigureAwait(false);
			// With no stream, the local file is left as it was.
			if (stream != null)
			{
				// Copies in 1024-byte chunks until Read returns 0. FileMode.Create truncates any
				// older local file first.
				byte[] buffer = new byte[1024];
				using (FileStream fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
				{
					using (BinaryWriter writer = new BinaryWriter(fileStream))
					{
						int count;
						do
						{
							count = stream.Read(buffer, 0, buffer.Length);
							if (count > 0)
								writer.Write(buffer, 0, count);
						}
						while (count > 0);
					}
				}
			}
		}

		/// <summary>
		/// Gets the locally saved project group list
		/// </summary>
		private List<GroupSettingsParameter> GetProjectGroupList()
		{
			// A missing or unreadable file gives an empty list, so later edits start from no
			// groups.
			var projectList = new List<GroupSettingsParameter>();
			try
			{
				if (SaveAndLoad.FileExists(_localGroupListPath))
					projectList = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<GroupSettingsParameter>>(_localGroupListPath);
			}
			catch
			{
				// Ignored
			}

			return projectList;
		}
	}
}
