/*
 * Declares the shared project state: the current project, the loaded, recent and recently opened
 * project lists, the selected measurements, measurement metadata of the current project,
 * building-acoustics setup, and the app theme and auto-transfer mode. It extends
 * INotifyPropertyChanged, so bindings can follow its properties. Selection and annotation deletion
 * are also announced through SelectedMeasurementsChanged and DeletedMeasurementAnnotation, which
 * sit beside RaiseSelectedMeasurementsChanged and SignalMeasurementAnnotationRemoved.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IProjectService : INotifyPropertyChanged
    {
        IProject CurrentProject { get; set; }
        
        bool IsBusy { get; set; }
        ObservableCollection<IProject> Projects { get; }
        MvxObservableCollection<string> RecentProjects { get; }

        /// <summary>
        /// Unlike the two observable collections above, a LinkedList raises no collection-change
        /// notifications of its own; it keeps ImportMetadata entries in order and is changed here
        /// through AddToRecentlyOpenedList, RemoveFromRecentlyOpenedList and
        /// InitializeRecentlyOpenedList.
        /// </summary>
        LinkedList<ImportMetadata> RecentlyOpenedProjects { get; }

        void AddToRecentList(string projectName);
        void ClearRecentList();

        MvxObservableCollection<Measurement> SelectedMeasurements { get; set; }
        event EventHandler SelectedMeasurementsChanged;
        /// <summary>
        /// Both overloads identify the measurement by its int number and creation time; this
        /// shorter one adds only an optional setup mode path.
        /// </summary>
        void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, string setupModePath = "");
        /// <summary>
        /// Building-acoustics form: also stores the function, rooms, task and excitation the measurement was made with.
        /// </summary>
        void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, BACalculation.SuppFunc function, int sourceRoomID,
            int receiverRoomID, BACalculation.SuppTask testType, bool excluded, int sourceNumber, int position, List<int> reUsedInPartitionIDs, string originalProject,
            Excitation excitation, float TriggerLevel, float TriggerLevelInterrupted, MeasurementMode measurementMode, int decayNumber, int serialBand, string powerAmpID, string serialNo);
        /// <summary>
        /// Sends the current project's metadata to the instrument where the application keeps it there.
        /// </summary>
        void UploadCurrentProjectMetadata();
        /// <summary>
        /// Building acoustics: the setup new projects start from, whether a measurement is being
        /// imported (no upload to the instrument meanwhile), and setting one value of the current
        /// project's setup by name.
        /// </summary>
        ProjectAppSetup DefaultProjectAppSetup { get; set; }
        bool MeasurementBeingImported { get; set; }
        void UpdateAppSetup(string propertyName, object value);
        /// <summary>
        /// Each Enforce method takes a building-acoustics standard. EnforceRequiredSettings can
        /// also be given a Partition, null unless passed, and includeAppSetup, false unless passed,
        /// while the frequency variant takes the ProjectAppSetup to act on.
        /// </summary>
        void EnforceRequiredSettings(DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppStd standard, Partition partition = null, bool includeAppSetup = false);
        void EnforceRequiredAppSetupFrequencySettings(DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppStd standard, ProjectAppSetup setup);
        void EnforceISOImpactSettings(DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation.SuppStd standard);

        bool IsRoomModified { get; set; }

        void SignalCurrentProjectUpdated(bool recalculate = false);

        void RemoveProjectList();

        /// <summary>
        /// startDate defaults to default(DateTime), the smallest DateTime value, and count defaults
        /// to 10; the result is a bool delivered through the Task.
        /// </summary>
        Task<bool> RebuildProjectListAsync(DateTime startDate = default(DateTime), int count = 10);

        Task RebuildProjectGroupListAsync();
        void SignalMeasurementAnnotationRemoved(Annotation annot);
        event EventHandler<Annotation> DeletedMeasurementAnnotation;

        void SignalCurrentMeasurementUpdated();
        void UpdateCompressionsInCurrentProject();
        void AddToRecentlyOpenedList(ImportMetadata importMetadata);
        void RemoveFromRecentlyOpenedList(ImportMetadata importMetadata);

        void InitializeRecentlyOpenedList(DorribexInstrumentInformation instrumentInformation);

        /// <summary>
        /// Theme and auto-transfer mode are read and written by Get/Set method pairs rather than
        /// properties.
        /// </summary>
        ThemeMode GetAppTheme();
        void SetAppTheme(ThemeMode appTheme);

        AutoTransferMode GetAutoTransferMode();
        void SetAutoTransferMode(AutoTransferMode autoTransferMode);

        void RaiseSelectedMeasurementsChanged();
    }

}
