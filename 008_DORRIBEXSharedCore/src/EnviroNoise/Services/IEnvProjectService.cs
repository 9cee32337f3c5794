/*
 * Project service contract that adds property-change notification, three events, and operations to
 * rename, upload or delete the project, its measurements and its markers. Measurements are
 * addressed by number together with creation time, while a whole project is addressed by its
 * creation time alone, which is also what DeleteProjectEvent carries.
 */
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    public interface IEnvProjectService: IProjectService, INotifyPropertyChanged
    {
        event EventHandler<ProjectUploadEventArgs> UploadProject;
        event EventHandler<DateTime> DeleteProjectEvent;
        event EventHandler<RenameMeasurementEventArgs> RenameMeasurement;

        void SetAndUploadCurrentProjectName(string newName);

		void UploadProjectToSlm(IProject project);

		void RemoveMeasurementFromProject(int measNumber, DateTime creationTime);

		void RenameMeasurementFromProject(int measNumber, DateTime creationTime, string newName);

        void DeleteProject(DateTime projectCreationTime);

        void SetAndUploadCurrentProjectMarkers(List<Marker> markers);
    }
}
