using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Ba.Enums;
using ProjectChange = DORRIBEX.Shared.Core.EnviroNoise.Enums.ProjectChange;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class BaProjectService : ProjectService, IBaProjectService
    {
        private readonly IDeviceInfo _deviceInfoService;

        private IWebXiService _webXiService = null;

        /// <summary>
        /// Triggers if changes are made to the project meta data which needs to be transfered to the Slm
        /// </summary>
        public event EventHandler<ProjectUploadEventArgs> UploadProject;

        /// <summary>
        /// Triggers if the project is deleted on SLM , to be sent to BAC
        /// </summary>
        public event EventHandler<DateTime> DeleteProjectEvent;

        /// <summary>
        /// This flag is set to true when reading the project loaded from SLM, once its true all functions handling measurements changes will be ignored, so to avoid 
        /// if a certain project list entry is selected that measurements wont be added/deleted since raising the events which will in turn change the saved project
        /// </summary>
        public bool IsLoadingProject { get; set; }

        /// <summary>
        /// Contains all the measurements which can't be Imported from the project nad therefore are deleted from the corresponding project 
        /// (which will then be uploaded to the Slm) -> SelectProjectListEntry function!
        /// </summary>
        public Collection<MeasurementMetadata> MeasurementsToLoad { get; set; } = new();

        public BaProjectService(ISaveAndLoad saveAndLoad, ISettings settings, IDeviceInfo deviceInfoService) : base(saveAndLoad, settings)
        {
            ProjectListPath = Path.Combine(saveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
            _deviceInfoService = deviceInfoService;
        }

        public BaProjectService(ISaveAndLoad saveAndLoad, IMvxTextProvider textProvider, ISettings settings, IDeviceInfo deviceInfoService) : base(saveAndLoad, textProvider, settings)
        {
            ProjectListPath = Path.Combine(saveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
            _deviceInfoService = deviceInfoService;
        }

        /// <summary>
        /// Function uploading the current project to the Slm, NOT for FSX handled. The Slm will select the project and push it to the BAC
        /// </summary>
        public override void UploadCurrentProjectMetadata()
        {


            // The SLM is the only one selecting a project and uploading the meta data to the BAC 
            if (!MeasurementBeingImported && _deviceInfoService.DeviceType == DeviceType.Slm)
                UploadProject?.Invoke(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MeasurementsMetadata));
        }

        /// <summary>
        /// Sets the given parameters as measurement metadata of the current project if no measurement metadata with the given UID
        /// (measNumber, creationTime and serialNo) exists yet.
        /// Afterwards upload the new project according the changes
        /// </summary>
        /// <param name="measNumber">UID(1), the measurement number.</param>
        /// <param name="creationTime">UID(2), the measurement creation time.</param>
        /// <param name="function">the support function of the measurement (T2, T3).</param>
        /// <param name="sourceRoomID">the source room ID of the measurement.</param>
        /// <param name="receiverRoomID">the receiving room ID of the measurement.</param>
        /// <param name="testType">the partition test type of the measurement (AirborneSound, ImpactSound, Facade).</param>
        /// <param name="excluded">Excluded (true) or included (false) in single number evaluation.</param>
        /// <param name="sourceNumber">The source number the measurement belongs to.</param>
        /// <param name="position">The position the measurement belongs to.</param>
        /// <param name="reUsedInPartitionIDs">List of partition IDs where the given measurement is used</param>
        /// <param name="originalProject">In case if the given measurement has been redone, original project contains the path to the original project file</param>
        /// <param name="excitation">Type of the excitation (continuous or impulse, until now always continuous)</param>
        /// <param name="TriggerLevel">Trigger level of the measurement if in compliance with the norm (only relevant for continue excitation)</param>
        /// <param name="TriggerLevelInterrupted">Trigger level of the measurement if interrupted by user command (only relevant for continue excitation)</param>
        /// <param name="measurementMode">Measurement mode (BA or SIA) the measurement was performed with</param>
        /// <param name="decayNumber">The decay number (only for iRT30)</param>
        public override void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, SuppFunc function, int sourceRoomID,
            int receiverRoomID, SuppTask testType, bool excluded, int sourceNumber, int position, List<int> reUsedInPartitionIDs, string originalProject,
            Excitation excitation, float TriggerLevel, float TriggerLevelInterrupted, MeasurementMode measurementMode, int decayNumber, int serialBand, string powerAmpID, string serialNo)
        {
            // Creation times before 1975 are treated as unset or invalid, so nothing is added and
            // nothing is uploaded. ChangeSupportFunction and both remove methods apply the same
            // cutoff.
            if (creationTime.Year < 1975)
                return;

            // The identity of a measurement is the combination of measurement number, creation
            // time and serial number. If an entry with the same three values already exists, the
            // call does nothing, so calling it twice with the same values adds no duplicate and
            // triggers no second upload.
            if (!CurrentProject.MeasurementsMetadata.Any(m => m.MeasurementNumber == measNumber && m.CreationTime == creationTime && m.SerialNo == serialNo))
            {
                CurrentProject.UpdateMeasurementsMetadata(measNumber, creationTime, function, sourceRoomID, receiverRoomID, testType, excluded, sourceNumber,
                    position, reUsedInPartitionIDs, originalProject, excitation, TriggerLevel, TriggerLevelInterrupted, measurementMode, decayNumber, serialBand, powerAmpID, serialNo);
                // The upload happens only after the metadata has been changed, so the SLM receives
                // the new entry. On devices other than an SLM, or while a measurement is being
                // imported, this call does nothing.
                UploadCurrentProjectMetadata();

                // Since the MeasurementBeingRedone has been updated, raise the property corresponding event
                if (CurrentProject.MeasurementBeingRedone != null)
                    RaisePropertyChanged(nameof(CurrentProject.MeasurementBeingRedone));



            }
        }

        public void ChangeSupportFunction(MeasurementMetadata metaData, SuppFunc newFunction, int newSourceNumber, int newPosition, Partition partition)
        {
            if (metaData == null || metaData.CreationTime.Year < 1975)
                return;

            // The caller's instance may be a copy, so the matching entry is looked up in the
            // current project by creation time and serial number. Edits therefore land on the
            // stored object. If no entry matches, nothing is changed and nothing is uploaded.
            metaData = CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == metaData.CreationTime && m.SerialNo == metaData.SerialNo);
            if (metaData != null)
            {
                metaData.Function = newFunction;
                metaData.SourceNumber = newSourceNumber;
                metaData.Position = newPosition;

                if (partition != null)
                {
                    // A partition may have no source room. In that case -1 is stored as the source
                    // room ID. The receiver room is dereferenced directly and must be present.
                    metaData.SourceRoomID = (partition.SourceRoom?.RoomID) ?? -1;
                    metaData.ReceiverRoomID = partition.ReceiverRoom.RoomID;
                    metaData.TestType = partition.TestType;
                }
                
                UploadCurrentProjectMetadata();
            }
        }

        public void RemoveMeasurementFromProject(MeasurementMetadata metaData)
        {
            if (metaData == null || metaData.CreationTime.Year < 1975)
                return;

            // This removes by reference, so only the exact instance held in the current project is
            // removed. The upload and the search for a measurement below still run even when
            // nothing was removed.
            CurrentProject.MeasurementsMetadata.Remove(metaData);

                UploadCurrentProjectMetadata();
                // A measurement record is matched to its metadata by the DateTime part of its
                // start offset together with the serial number. This must compare equal to the
                // CreationTime stored in the metadata.
                var measurement = CurrentProject.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == metaData.CreationTime
                    && m.SerialNumber == metaData.SerialNo);

                if (measurement != null)
                    CurrentProject.Measurements.Remove(measurement);
        }

        public void RemoveMeasurementFromProjectAndDeleteFiles(MeasurementMetadata measurementMetaData, IProject project)
        {
            // Unlike RemoveMeasurementFromProject, this method does not check for null, so the
            // metadata argument must not be null. No upload is triggered here.
            if (measurementMetaData.CreationTime.Year < 1975)
                return;

            // The lookup happens in the given project rather than in CurrentProject. This lets a
            // project other than the current one be cleaned up.
            var metaData = project.MeasurementsMetadata.FirstOrDefault(m => m.CreationTime == measurementMetaData.CreationTime && m.SerialNo == measurementMetaData.SerialNo);
            if (metaData != null)
            {
                project.MeasurementsMetadata.Remove(metaData);
                var measurement = project.Measurements.FirstOrDefault(m => m.StartDateTimeOffset.DateTime == metaData.CreationTime && m.SerialNumber == metaData.SerialNo);

                // The entry is removed from the calculation file even when no matching measurement
                // record exists, so the file and the metadata list stay consistent.
                PELTAVELStorageService.RemoveMeasurementFromCalculationFile(project, metaData, true);
                if (measurement != null)
                {
                    // The measurement folder is deleted before the record is dropped, because the
                    // record is the only place the folder path comes from.
                    DORRIBEX.Shared.Core.Services.SaveAndLoad.DeleteDirectory(measurement.MeasurementFolder);
                    project.Measurements.Remove(measurement);
                    // The measurement is also removed from the selection, so that no deleted
                    // measurement stays selected.
                    SelectedMeasurements.Remove(measurement);
                }
            }
        }

        /// <summary>
        /// Sets and uploads the project name to the Slm
        /// </summary>
        public void SetAndUploadCurrentProjectName(string newName)
        {
            // Dummy projects are never renamed and never sent to the SLM.
            if (CurrentProject.IsDummy)
                return;
            CurrentProject.Name = newName;
            UploadProject?.Invoke(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.Name));
        }

        /// <summary>
        /// Uploads the current project to the Slm, used by FSX only to create the QR code!
        /// </summary>
        public void UploadProjectToSlm(IProject project)
        {
            // A null or dummy project is silently ignored.
            if (project == null || project.IsDummy) return;

            UploadProject?.Invoke(this, new ProjectUploadEventArgs(project, ProjectChange.New));
        }

        /// <summary>
        /// Tels the Slm to delete the project according to the creation time 
        /// </summary>
        public void DeleteProject(DateTime projectCreationTime)
        {
            DeleteProjectEvent?.Invoke(this, projectCreationTime);
        }

        /// <summary>
        /// Sets and uploads the Marker Setup to the Slm
        /// </summary>
        public void SetAndUploadCurrentProjectMarkers(List<Marker> markers)
        {
            // Dummy projects keep their marker setup untouched and nothing is sent.
            if (CurrentProject.IsDummy)
                return;
            CurrentProject.AddMarkerSettings(markers);
            UploadProject?.Invoke(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MarkerSetup));
        }

        /// <summary>
        /// Sets and uploads the PostProcessing Parameters to the Slm
        /// </summary>
        public void SetAndUploadCurrentProjectPostProcessingParameters(List<PostProcessingParameter> postProcessingSetup)
        {
            if (CurrentProject.IsDummy)
                return;

                CurrentProject.AddPostProcessingParametersSettings(postProcessingSetup);
               
                // Unlike names and markers, post-processing parameters go through
                // UploadCurrentProjectMetadata. They are therefore only uploaded from an SLM and
                // never during an import.
                UploadCurrentProjectMetadata();
              
        }

        /// <summary>
        /// Only if the fsxUnreachable is different from the value currently set.
        /// </summary>
        /// <param name="unreachable"></param>
        public async Task SetSourceToManualTemporaryAsync(bool unreachable)
        {
            var project = CurrentProject;
            if (project == null) 
                return;

            // The source setup is reapplied only when the flag actually changes. Repeated calls
            // with the same value cost nothing.
            if (project.IxvolioUnreachable != unreachable)
            {
                project.IxvolioUnreachable = unreachable;
                // The service is resolved lazily on first use and then cached in the field.
                _webXiService ??= Mvx.IoCProvider.Resolve<IWebXiService>();
                // The setup is reapplied only while the device runs function T2. For other
                // functions, only the flag is stored.
                if (_webXiService.Function == SuppFunc.T2)
                {
                    var multiMeasure = project!.ShouldMeasureMultiPositionOrFunction(false);
                    if (multiMeasure.multiwebxi)
                    {
                        var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
                        // First throws if no non-master device is registered. The master is
                        // configured before the slave.
                        var slaveWebXi = (IWebXiService)multiwebxi.First(w => !w.IsMaster);
                        await _webXiService.ApplyBASetupAsync(functionSwitched: true).ConfigureAwait(false);
                        await slaveWebXi.ApplyBASetupAsync(functionSwitched: true).ConfigureAwait(false);
                    }
                    else
                    {
                        await _webXiService.ApplyBASetupAsync(functionSwitched: true).ConfigureAwait(false);
                    }
                }
            }
        }

        public async Task<Collection<MeasurementMetadata>> GetProjectMeasurementsAsync(IProject proj)
        {
            Collection<MeasurementMetadata> cannotImportMeasurementsList = [];
            // If the device is connected, measurements come from it. Otherwise they come from
            // network storage.
            _webXiService ??= Mvx.IoCProvider.Resolve<IWebXiService>();

            if (_webXiService.Connected)
            {
                Collection<MeasurementMetadata> measurements = [];

                foreach (var measMetaData in proj.MeasurementsMetadata)
                {
                    // Find only the measurement directory at first
                    string measNodePath = await _webXiService.FindMeasurementNodeAsync(measMetaData.CreationTime, measMetaData.MeasurementNumber).ConfigureAwait(false);
                    // A measurement is importable only if its node exists on the connected device
                    // and was recorded by that same device, as identified by serial number.
                    // Otherwise it is collected as not importable.
                    if (string.IsNullOrEmpty(measNodePath) || measMetaData.SerialNo != _webXiService.DORRIBEXDeviceInformation.SerialNumber)
                    {
                        // If the path is null or empty, it means that this measurement is not present on the device!
                        cannotImportMeasurementsList.Add(measMetaData);
                    }
                    else
                    {
                        // Found, parse the metadata
                        MeasurementMetadata metaData = await _webXiService.ParseMeasurementMetadataAsync(measNodePath).ConfigureAwait(false);
                        // The serial number is set from the connected device, so the parsed
                        // metadata matches the identity used by the other methods.
                        metaData.SerialNo = _webXiService.DORRIBEXDeviceInformation.SerialNumber;
                        measurements.Add(metaData);
                    }
                }

                // MeasurementsToLoad is replaced, not appended to, so it only holds the result of
                // the most recent call.
                MeasurementsToLoad = cannotImportMeasurementsList;
                return measurements;
            }
            else
            {
                var nasService = Mvx.IoCProvider.Resolve<INASService>();
                    
                // If network storage is not configured, an empty collection is returned and
                // MeasurementsToLoad keeps its previous contents.
                if (nasService.NasPath is not null)
                {
                    // The NAS reports the measurements it misses as (number, start time).
                    var (availableMeasurements, notFound) = await nasService.GetProjectMeasurementsAsync((Project)proj);
                    MeasurementsToLoad = new Collection<MeasurementMetadata>(proj.MeasurementsMetadata
                        .Where(m => notFound.Any(t => t.Item1 == m.MeasurementNumber.ToString() && t.Item2 == m.CreationTime)).ToList());

                    return availableMeasurements;
                }
                else
                {
                    // NAS NOT conntected
                    return [];
                }
            }

           
        }

        /// <summary>
        /// A measurement order is valid when it holds each step of the default order once (the
        /// LF order for LF projects), in any sequence; otherwise the default order is returned.
        /// </summary>
        public string ValidMeasurementOrder(string measurementOrder, bool isLF)
        {
            var defaultSetup = new ProjectAppSetup();
            string defaultOrder = isLF ? defaultSetup.MeasurementOrderLF : defaultSetup.MeasurementOrder;
            static IEnumerable<string> Steps(string order) => (order ?? "").Split(',', StringSplitOptions.TrimEntries).OrderBy(x => x, StringComparer.Ordinal);
            return Steps(measurementOrder).SequenceEqual(Steps(defaultOrder)) ? measurementOrder : defaultOrder;
        }

        /// <summary>
        /// Planned measurements do not allow reuse switched On (the plan decides which measurements
        /// are reused): B2, T2 and L1 reuse set to On become Automatic.
        /// </summary>
        public void UpdateReuse(bool plannedMeasurements, ProjectAppSetup setup)
        {
            if (!plannedMeasurements || setup == null)
                return;
            foreach (var (name, mode) in new[] { (nameof(ProjectAppSetup.ReUseB2), setup.ReUseB2), (nameof(ProjectAppSetup.ReUseT2), setup.ReUseT2), (nameof(ProjectAppSetup.ReUseL1), setup.ReUseL1) })
            {
                if (mode != ReUseMode.On)
                    continue;
                if (setup == CurrentProject?.AppSetup)
                    UpdateAppSetup(name, ReUseMode.Automatic);
                else
                    setup.SetSetup(name, ReUseMode.Automatic);
            }
        }

        /// <summary>
        /// Every room flagged for background-noise measurements gets its background partition (with
        /// its calculation file) when it has none yet, as the project tree shows them.
        /// </summary>
        public void EnsureBackgroundNoiseRooms()
        {
            var project = CurrentProject;
            foreach (var room in project?.Rooms.Where(r => r.RoomBckMeasuremet && !project.Partitions.Any(p => p.TestType == SuppTask.RoomBckMeasurement && p.ReceiverRoom?.RoomID == r.RoomID)).ToList() ?? new List<Room>())
            {
                var partition = new BckPartition(room);
                project.Partitions.Add(partition);
                project.UpdatePartitionIDs();
                project.CreatePartitionCalculationsFile(partition);
            }
        }
    }
}
