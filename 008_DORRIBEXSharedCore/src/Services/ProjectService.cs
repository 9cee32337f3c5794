/*
 * Holds the application's current project, its selected measurements and two recent-project lists,
 * and keeps user preferences in an ISettings store. A constructor picks the starting project. One
 * loads the first stored project file or falls back to a dummy. The other builds an untitled
 * project and reads the recent-name list from settings. Assigning CurrentProject goes through
 * SwitchProject, which moves the Active flag, clears the selection and re-raises the new project's
 * property notifications as the service's own. Rebuilding project lists is handed to an
 * IEnvUploadService resolved from the IoC container, and does nothing when none is registered.
 */
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.Services
{
    public partial class ProjectService : MvxNotifyPropertyChanged, IProjectService
    {
        /// <summary>
        /// Path of the stored project list that RemoveProjectList deletes; neither constructor here
        /// assigns it.
        /// </summary>
        protected string ProjectListPath;
        protected ISaveAndLoad SaveAndLoad;
        private readonly ISettings _settings;
        private bool _isBusy;
        private IProject _currentProject;
        private MvxObservableCollection<Measurement> _selectedMeasurements;
        public MvxObservableCollection<string> RecentProjects { get; private set; }
        public LinkedList<ImportMetadata> RecentlyOpenedProjects { get; private set; }

        /// <summary>
        /// SetProperty raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set => SetProperty(ref _isBusy, value);
        }

        /// <summary>
        /// The getter returns the backing field, but every assignment, including ones made in the
        /// constructors, goes through SwitchProject.
        /// </summary>
        public IProject CurrentProject
        {
            get => _currentProject;
            set => SwitchProject(value);
        }
        

        public ObservableCollection<IProject> Projects { get; } = new ObservableCollection<IProject>();

        public MvxObservableCollection<Measurement> SelectedMeasurements
        {
            set
            {
                // Assigning an empty collection while the current one is also empty returns early,
                // leaving handlers and listeners untouched. A null value detaches the old handler,
                // stores null and raises nothing.
                if (_selectedMeasurements != null && _selectedMeasurements.Count == 0 && value!=null && value.Count == 0) return;
                if (_selectedMeasurements != null) _selectedMeasurements.CollectionChanged -= _selectedMeasurements_CollectionChanged;

                _selectedMeasurements = value;

                // workaround to make sure SelectedMeasurement is initialized
                if (_selectedMeasurements != null)
                {
                    // Each measurement not yet initialized is initialized with down-sampling and a
                    // default cancellation token, then has its markers and profile loaded, before
                    // the change handler is attached.
                    foreach (var j in _selectedMeasurements.Where(m => !m.Initialized))
                    {
                        j.Initialize(null, default(CancellationToken), false, null, downSample: true, false);
                        j.LoadMarkersAndProfile("");
                    }
                    _selectedMeasurements.CollectionChanged += _selectedMeasurements_CollectionChanged;
                    RaiseSelectedMeasurementsChanged();
                }
            }
            // When the field is null, the getter assigns a new empty collection through the
            // setter. The setter subscribes to it and raises SelectedMeasurementsChanged once, so
            // the getter never returns null.
            get => _selectedMeasurements ?? (SelectedMeasurements = new MvxObservableCollection<Measurement>());
        }

        /// <summary>
        /// Raised only by SignalMeasurementAnnotationRemoved, carrying the removed annotation.
        /// </summary>
        public event EventHandler<Annotation> DeletedMeasurementAnnotation;

        private void _selectedMeasurements_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaiseSelectedMeasurementsChanged();
        }

        public event EventHandler SelectedMeasurementsChanged;

        /// <summary>
        /// Empty here; a derived class may override it to record metadata.
        /// </summary>
        public virtual void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, string setupModePath = "")
        {
            
        }

        public virtual void UpdateCurrentProjectMeasurementMetadata(int measNumber, DateTime creationTime, BACalculation.SuppFunc function, int sourceRoomID,
            int receiverRoomID, BACalculation.SuppTask testType, bool excluded, int sourceNumber, int position, List<int> reUsedInPartitionIDs, string originalProject,
            Excitation excitation, float TriggerLevel, float TriggerLevelInterrupted, MeasurementMode measurementMode, int decayNumber, int serialBand, string powerAmpID, string serialNo)
        {
        }

        public virtual void UploadCurrentProjectMetadata()
        {
        }

        public void RemoveProjectList()
        {
            if (SaveAndLoad.FileExists(ProjectListPath)) SaveAndLoad.DeleteFile(ProjectListPath);
        }

        /// <summary>
        /// Returns false when no upload service is registered; otherwise it returns the service's
        /// result. Because of ConfigureAwait(false), the caller may resume off the UI thread.
        /// </summary>
        public async Task<bool> RebuildProjectListAsync(DateTime startDate = default(DateTime), int count = 10)
        {
            Mvx.IoCProvider.TryResolve(out IEnvUploadService uploadService);
            if (uploadService != null)
                return await uploadService.RebuildProjectListAsync(startDate, count).ConfigureAwait(false);

            return false;
        }

        public async Task RebuildProjectGroupListAsync()
        {
            Mvx.IoCProvider.TryResolve(out IEnvUploadService uploadService);
            if (uploadService != null)
                await uploadService.RebuildProjectGroupListAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Set by InitializeRecentlyOpenedList to a key for one instrument; Add and Remove persist
        /// under whatever key is current.
        /// </summary>
        private string RecentlyOpenedProjectKey { get; set; } = string.Empty; 
        
        private string AppThemeKey = "AppThemeKey";

        private string AutoTransferModeKey = "AutoTransferModeKey";

        /// <summary>
        /// Uses the first entry from GetProjectFiles. If there is none, or that project reports an
        /// unknown version, a dummy project is used instead, and in the second case the file is
        /// deleted first. RecentlyOpenedProjects stays null here.
        /// </summary>
        public ProjectService(ISaveAndLoad saveAndLoad, ISettings settings)
        {
            SaveAndLoad = saveAndLoad;
            _settings = settings;
            

            RecentProjects = new MvxObservableCollection<string>();
            var fileList = saveAndLoad.GetProjectFiles();
            if (fileList.Count == 0)
            {
                CurrentProject = new Project(saveAndLoad)
                {
                    Name = "Dummy",
                    IsDummy = true
                };
            } else
            {
                CurrentProject = new Project(saveAndLoad, fileList[0]);

                // if the project is from a different version, we delete it and create a dummy project
                if (CurrentProject.ProjectVersionIsUnknown)
                {
                    // Replacing the project passes through SwitchProject, which clears the
                    // rejected project's annotations, detaches its handler and marks it inactive.
                    saveAndLoad.DeleteEntity(fileList[0]);
                    CurrentProject = new Project(saveAndLoad)
                    {
                        Name = "Dummy",
                        IsDummy = true
                    };
                }
            }

            // SwitchProject has already set Active; the project is then saved so the chosen start
            // project exists in storage.
            CurrentProject.Active = true;
            CurrentProject.Save();
        }

        public ProjectService(ISaveAndLoad saveAndLoad, IMvxTextProvider textProvider, ISettings settings)
        {
            SaveAndLoad = saveAndLoad;
            var untitledText = textProvider.GetText(string.Empty, string.Empty, "Untitled");
            _settings = settings;
            var recentProjects = new List<string>();
            // The recent names are stored as a StringCollection under "RecentProjects"; a missing
            // entry yields null and an empty list.
            var projects = _settings.GetValue("RecentProjects", defaultValue:(StringCollection)null);
            if (projects != null)
                foreach (string s in projects)
                    recentProjects.Add(s);
            
            
            RecentProjects = new MvxObservableCollection<string>(recentProjects);
            CurrentProject = new Project(saveAndLoad)
            {
                Name = untitledText,
                Active = true,
            };

            // Property notifications are suppressed while the untitled project is saved. It is
            // then marked clean, so the empty start project does not count as unsaved.
            CurrentProject.DoRaiseProperties = false;
            CurrentProject.Save();
            CurrentProject.IsDirty = false;
            CurrentProject.DoRaiseProperties = true;
        }

        /// <summary>
        /// Persists the emptied RecentProjects collection itself, whereas AddToRecentList stores a
        /// StringCollection copy. Settings failures are swallowed.
        /// </summary>
        public void ClearRecentList()
        {
            RecentProjects.Clear();
            try
            {
                _settings?.AddOrUpdateValue("RecentProjects", RecentProjects);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// The most recent name sits at the end. A known name is moved there, not duplicated: for
        /// [A,B,C], adding A gives [B,C,A].
        /// </summary>
        public void AddToRecentList(string projectName)
        {
            
            var index = RecentProjects.IndexOf(projectName);
            if (index < 0)
                RecentProjects.Add(projectName);
            else 
                RecentProjects.Move(index, RecentProjects.Count-1);

            // Trims from the front, where the oldest names are. For example, 11 names lose the one
            // at index 0.
            if (RecentProjects.Count>10)
            {
                for (var i = 0; i < RecentProjects.Count - 10; i++)
                    RecentProjects.RemoveAt(0);
            }
            // Settings store a StringCollection, so the names are copied into one. PropertyChanged
            // is raised even if saving failed.
            var pList = new StringCollection();
            pList.AddRange(RecentProjects.ToArray());
            try
            {
                _settings?.AddOrUpdateValue("RecentProjects", pList);
            }
            catch (Exception)
            {
                // ignored
            }
            RaisePropertyChanged(nameof(RecentProjects));
        }

        /// <summary>
        /// Newest entry first. Entries match by CreationTime, so reopening a known project moves it
        /// to the front instead of adding a copy.
        /// </summary>
        public void AddToRecentlyOpenedList(ImportMetadata importMetadata)
        {
            if (RecentlyOpenedProjects == null) RecentlyOpenedProjects = new LinkedList<ImportMetadata>();

            if (RecentlyOpenedProjects.Any(c => c.CreationTime == importMetadata.CreationTime))
            {
                RecentlyOpenedProjects.Remove(RecentlyOpenedProjects.FirstOrDefault(c => c.CreationTime == importMetadata.CreationTime));
            }    
            
            RecentlyOpenedProjects.AddFirst(importMetadata);

            // At most four entries are kept: a fifth pushes out the oldest at the tail.
            if (RecentlyOpenedProjects.Count > 4) RecentlyOpenedProjects.RemoveLast();
            
            try
            {
                // The whole list is saved as JSON under the current key, and any failure is
                // ignored.
                var jsonString = JsonConvert.SerializeObject(RecentlyOpenedProjects);
                _settings?.AddOrUpdateValue(RecentlyOpenedProjectKey, jsonString);
            }
            catch (Exception)
            {
                // ignored
            }

            RaisePropertyChanged(nameof(RecentlyOpenedProjects));

        }

        public void InitializeRecentlyOpenedList(DorribexInstrumentInformation instrumentInformation)
        {
            // Each instrument type and serial number gets its own list in settings.
            var key = $"RecentlyOpenedProjects{instrumentInformation.Type}{instrumentInformation.SerialNumber}";

            // The list reloads only when the instrument changes, so repeated calls for the same
            // instrument keep the in-memory list.
            if (RecentlyOpenedProjectKey != key)
            {
                RecentlyOpenedProjectKey = key;
                // Assigned before the try, so a failed read leaves an empty list rather than the
                // previous instrument's. A null deserialization result is also replaced by an
                // empty list.
                RecentlyOpenedProjects = new LinkedList<ImportMetadata>();
                try
                {
                    RecentlyOpenedProjects = JsonConvert.DeserializeObject<LinkedList<ImportMetadata>>(
                        _settings.GetValue(RecentlyOpenedProjectKey, defaultValue: (string)null)) ?? new LinkedList<ImportMetadata>();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public void RemoveFromRecentlyOpenedList(ImportMetadata importMetadata)
        {
            // Nothing is saved or raised when the list was never created or has no entry with that
            // CreationTime.
            if (RecentlyOpenedProjects == null) return;
            
            if (RecentlyOpenedProjects.Any(c => c.CreationTime == importMetadata.CreationTime))
            {
                RecentlyOpenedProjects.Remove(RecentlyOpenedProjects.FirstOrDefault(c => c.CreationTime == importMetadata.CreationTime));
                try
                {
                    var jsonString = JsonConvert.SerializeObject(RecentlyOpenedProjects);
                    _settings?.AddOrUpdateValue(RecentlyOpenedProjectKey, jsonString);
                }
                catch (Exception)
                {
                    // ignored
                }

                RaisePropertyChanged(nameof(RecentlyOpenedProjects));
            }
        }

        public ThemeMode GetAppTheme()
        {
            try
            {
                // Reads the stored value as an int with default 0 and casts it to ThemeMode. Any
                // exception yields Auto.
                return (ThemeMode)_settings.GetValue(AppThemeKey, defaultValue: 0);
            }
            catch
            {
                return ThemeMode.Auto;
            }

        }

        public void SetAppTheme(ThemeMode appTheme)
        {
            
            try
            {
                _settings?.AddOrUpdateValue(AppThemeKey, appTheme);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        
        public AutoTransferMode GetAutoTransferMode() 
        {
            try
            {
                // Checking Contains first separates a missing key, which gives Prompt, from a
                // stored value of 0.
                if (_settings.Contains(AutoTransferModeKey))
                    return (AutoTransferMode)_settings.GetValue(AutoTransferModeKey, defaultValue: 0);

                return AutoTransferMode.Prompt;
            }
            catch
            {
                return AutoTransferMode.Prompt;
            }

        }

        public void SetAutoTransferMode(AutoTransferMode autoTransferMode)
        {

            try
            {
                // Stored as an int, matching the int read in GetAutoTransferMode.
                _settings?.AddOrUpdateValue(AutoTransferModeKey, (int)autoTransferMode);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void SignalMeasurementAnnotationRemoved(Annotation annot)
        {
            DeletedMeasurementAnnotation?.Invoke(this, annot);
        }

        public void SignalCurrentMeasurementUpdated()
        {
            // Notifies listeners by name only; nothing is changed here.
            RaisePropertyChanged("CurrentMeasurement");
        }

        public void UpdateCompressionsInCurrentProject()
        {
            // Runs only when a project exists and the resolved application is Enviro.
            if (CurrentProject != null && Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro)
            {
                // The task is not awaited. The progress dialog is shown and the selection
                // reassigned while processing may still be running on the thread pool.
                Task.Run(() => 
                {
                    // Picks measurements that are not single and whose signature checks Ok. The
                    // query is lazy and is enumerated by each Count() call and by the loop.
                    var compressions = CurrentProject.Measurements?.Where(m => !m.IsSingle && m.Signature == SignatureCheck.Ok);

                    if (compressions?.Count() > 0)
                    {
                        Mvx.IoCProvider.Resolve<IProgressService>().NoOfTasks = compressions.Count();

                        foreach (var msm in compressions) 
                        {
                            Mvx.IoCProvider.Resolve<IProgressService>().SetDetailText($" ({msm.MeasurementName})");

                            GenerateDownSampledRecordings generateDownSampledRecordings = new GenerateDownSampledRecordings();
                            // Down-sampled data is generated in fast mode only in the Office
                            // environment. Totals and markers are then recalculated for the same
                            // measurement.
                            generateDownSampledRecordings.GenerateDownSampledData(msm, generateFast: Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.Office);
                            msm.AddPostProcessingTotals();
                            MarkerCalculation.LoadAndCalculateMarkers(msm);
                            Mvx.IoCProvider.Resolve<IProgressService>().NoOfCompletedTasks++;
                        }
                    }
                    // Closes the dialog and clears its detail text even when no measurement
                    // matched.
                    Mvx.IoCProvider.Resolve<IProgressService>().Close();
                    Mvx.IoCProvider.Resolve<IProgressService>().SetDetailText(string.Empty);
                });

                Mvx.IoCProvider.Resolve<IProgressService>().ShowProgressDialog(ProgressDialogType.Calculate);

                // Reassigning the same collection reruns the setter. It re-initializes any
                // uninitialized measurements, re-attaches the handler and raises
                // SelectedMeasurementsChanged, unless the collection is empty, where the setter
                // returns early.
                SelectedMeasurements = SelectedMeasurements;
                RaisePropertyChanged("CompressionsUpdated");
            }
        }

        public void RaiseSelectedMeasurementsChanged()
        {
            SelectedMeasurementsChanged?.Invoke(this, EventArgs.Empty);         
        }

        void SwitchProject(IProject newProject)
        {
            // The outgoing project loses its annotations and stops forwarding notifications before
            // anything else changes.
            if (_currentProject != null && _currentProject != newProject)
            {
                _currentProject.Annotations.Clear();
                _currentProject.PropertyChanged -= _currentProject_PropertyChanged;
            }

            // The same project assigned again keeps its annotations and its property handler.
            if (_currentProject == newProject) return;

            // Only a concrete Project is marked inactive; other IProject implementations keep
            // their Active value.
            if (_currentProject is Project project) project.Active = false;

            // Clearing raises SelectedMeasurementsChanged through the collection handler. Reading
            // the property also creates the collection on the first switch.
            if (SelectedMeasurements.Count > 0) SelectedMeasurements.Clear();
            
            _currentProject = newProject;
            RaisePropertyChanged(nameof(CurrentProject));
            // A null project is allowed and leaves the service with no current project and no
            // forwarding handler.
            if (_currentProject == null) return;
            _currentProject.Active = true;
            _currentProject.PropertyChanged += _currentProject_PropertyChanged;
        }

        /// <summary>
        /// Re-raises each project property change under the same name, so bindings to the service
        /// see the project's changes.
        /// </summary>
        private void _currentProject_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e.PropertyName);
        }
    }
}
