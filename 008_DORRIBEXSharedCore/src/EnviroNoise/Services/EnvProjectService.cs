/*
 * Keeps the current project's measurement list, name, marker setup and post-processing settings up
 * to date by editing the project held by the base ProjectService and then raising UploadProject.
 * Every change goes through InvokeUploadProject, which raises the event only when the device info
 * reports an EnviroNoise device; on any other device type the project is changed locally and no
 * upload event fires. Deleting a project only forwards its creation time through
 * DeleteProjectEvent. Nothing is queued, so subscribers must be attached before these methods are
 * called.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Cheesebaron.MvxPlugins.Settings;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services;

public class EnvProjectService : ProjectService, IEnvProjectService, IProjectService, INotifyPropertyChanged
{
    /// <summary>
    /// Read on every upload to decide whether UploadProject is raised.
    /// </summary>
    private readonly IDeviceInfo _deviceInfoService;
    #region Events
    public event EventHandler<ProjectUploadEventArgs>? UploadProject;
    public event EventHandler<DateTime>? DeleteProjectEvent;
    public event EventHandler<RenameMeasurementEventArgs>? RenameMeasurement;
    #endregion Events

    #region CONSTRUCTOR

    public EnvProjectService(ISaveAndLoad saveAndLoad, IDeviceInfo deviceInfoService, ISettings settings) : base(saveAndLoad, settings)
    {
        // Points the base class at an XML index file under the app data folder; both constructors
        // set it the same way.
        ProjectListPath = Path.Combine(saveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
        _deviceInfoService = deviceInfoService;
    }
    public EnvProjectService(ISaveAndLoad saveAndLoad, IMvxTextProvider textProvider, ISettings settings, IDeviceInfo deviceInfoService) : base(saveAndLoad, textProvider, settings)
    {
        ProjectListPath = Path.Combine(saveAndLoad.AppDataBaseFolder, "ProjectIndexMapping.xml");
        _deviceInfoService = deviceInfoService;
    }

    #endregion CONSTRUCTOR
    #region Methods Env
    public override void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, string setupModePath = "")
    {
        // Creation times before 1975 are ignored, so a default DateTime (year 1) returns here
        // without any change or upload.
        if (creationTime.Year < 1975)
            return;
        // Only a number and creation-time pair not already listed is added, so repeated calls for
        // the same measurement do not upload again. Exceptions from the update or from upload
        // handlers are swallowed, so no error reaches the caller.
        if (!CurrentProject.MeasurementsMetadata.Any(m => m.MeasurementNumber == measNumber && m.CreationTime == creationTime))
        {
            try
            {
                CurrentProject.UpdateMeasurementsMetadata(measNumber, creationTime, setupModePath);
                InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MeasurementsMetadata));
            }
            catch (Exception)
            {
            }
        }
    }

    public void RemoveMeasurementFromProject(int measNumber, DateTime creationTime)
    {
        if (creationTime.Year < 1975)
            return;
        MeasurementMetadata? measurement = CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.MeasurementNumber == measNumber && m.CreationTime == creationTime);
        if (measurement != null)
        {
            CurrentProject.MeasurementsMetadata.Remove(measurement);
            InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MeasurementsMetadata));
        }
        // Raised even when no matching measurement was found, so listeners are notified whether or
        // not anything was removed.
        RaisePropertyChanged("RemoveMeasurementFromProject");
    }
    public void RenameMeasurementFromProject(int measNumber, DateTime creationTime, string newName)
    {
        if (creationTime.Year < 1975)
            return;
        MeasurementMetadata? measurement = CurrentProject.MeasurementsMetadata.FirstOrDefault(m => m.MeasurementNumber == measNumber && m.CreationTime == creationTime);
        if (measurement != null)
        {
            // Removing and re-adding the entry moves it to the end of the list. A blank name is
            // stored as an empty string, while RenameMeasurement still receives newName as given.
            CurrentProject.MeasurementsMetadata.Remove(measurement);
            measurement.MeasurementName = string.IsNullOrWhiteSpace(newName) ? "" : newName;
            CurrentProject.MeasurementsMetadata.Add(measurement);
            InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MeasurementsMetadata));
            // This is invoked only when there is a subscriber, after the upload has already been
            // signalled.
            RenameMeasurement?.Invoke(this, new RenameMeasurementEventArgs(measurement, newName));
        }

    }
    public void SetAndUploadCurrentProjectName(string newName)
    {
        // Dummy projects are never renamed or uploaded.
        if (CurrentProject.IsDummy)
            return;
        CurrentProject.Name = newName;
        InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.Name));
    }

    public void UploadProjectToSlm(IProject project)
    {
        // Null and dummy projects are skipped; any other project is sent as ProjectChange.New,
        // whether or not it is the current one.
        if (project == null || project.IsDummy)
            return;
        InvokeUploadProject(this, new ProjectUploadEventArgs(project, ProjectChange.New));
    }

    public void DeleteProject(DateTime projectCreationTime)
    {
        DeleteProjectEvent?.Invoke(this, projectCreationTime);
    }

    public void SetAndUploadCurrentProjectMarkers(List<Marker> markers)
    {
        if (CurrentProject.IsDummy)
            return;
        CurrentProject.AddMarkerSettings(markers);
        InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MarkerSetup));
    }

    public void SetAndUploadCurrentProjectPostProcessingParameters(List<PostProcessingParameter> postProcessingSetup)
    {
        if (CurrentProject.IsDummy)
            return;
        CurrentProject.AddPostProcessingParametersSettings(postProcessingSetup);
        // Post-processing changes are reported with the MeasurementsMetadata change kind.
        InvokeUploadProject(this, new ProjectUploadEventArgs(CurrentProject, ProjectChange.MeasurementsMetadata));
    }

    private void InvokeUploadProject(object sender, ProjectUploadEventArgs args)
    {
        // On non-EnviroNoise devices every caller's upload request is dropped here.
        if (_deviceInfoService.DeviceType == DeviceType.EnviroNoise)
            UploadProject?.Invoke(sender, args);
    }
    #endregion Methods Env
}
