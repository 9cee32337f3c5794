/*
 * Holds one project's persisted settings, display flags, marker and post-processing setups, and
 * its measurement, calculation and assessment collections. It reads and writes all of these as a
 * flat list of named SettingsParameter entries in the project's XML settings file. Load reads that
 * list, fills the properties and, once for an active project, builds Measurement objects from the
 * measurement folders. GetMetaData builds the same list back and SaveMetaData writes it. Many
 * setters call SaveMetaData, so the Loading flag, which is held for the whole of Load, keeps them
 * from writing a half-filled file. Measurement collection events are also muted until Loading
 * ends.
 */
using DORRIBEX.Shared.Core.Models.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using DevExpress.Mvvm.Native;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.EnviroNoise.Models;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;

namespace DORRIBEX.Shared.Core.Models
{
    public partial class Project : MvxNotifyPropertyChanged, IProject, IHasAnnotations
    {
        /// <summary>
        /// Supplies the measurement folders, the unique file name and the XML and annotation writes
        /// used here. It stays null after the parameterless constructor, so members that reach it
        /// need one of the other constructors.
        /// </summary>
        protected readonly ISaveAndLoad SaveAndLoad;
        protected readonly IAnnotationService AnnotationService;
        #region Properties

        public ObservableCollection<Annotation> Annotations { get; } = new();
        /// <summary>
        /// Load adds the stored names and then replaces this collection with a distinct copy, which
        /// is why the setter is private.
        /// </summary>
        public ObservableCollection<string> HiddenTableParameters { get; private set; } = new();
        public ObservableCollection<AnnotationType> HiddenMapAnnotations { get; } = new();

        private bool _showTotalMinusExcludeEvolutions = false;

        /// <summary>
        /// Set to the exception that made Load fail, and cleared after a successful first load of
        /// measurements. It keeps its value when Load returns early.
        /// </summary>
        public Exception UnexpectedException { get; private set; }
        
        /// <summary>
        /// Defaults to the construction time. Load overwrites it, with default(DateTime) when the
        /// file has no CreationTime entry.
        /// </summary>
        public DateTime CreationTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Holds one entry per measurement listed in the settings file and is rebuilt on every
        /// Load. GetMetaData writes it to both the Measurements and the IOSMeasurementNames
        /// entries.
        /// </summary>
        public ObservableCollection<MeasurementMetadata> MeasurementsMetadata { get; } = new();

        private bool _showMarkerEvolutions = true;

        /// <summary>
        /// Gates only the IsDirty change notification; other properties raise their changes
        /// regardless.
        /// </summary>
        public bool DoRaiseProperties { get; set; }

        /// <summary>
        /// These persisted flags raise a change on every set but write the settings file only when
        /// the value really changes, so setting the same value again costs no disk write.
        /// </summary>
        public bool ShowTotalMinusExcludeEvolutions
        {
            get => _showTotalMinusExcludeEvolutions;
            set
            {
                var previousValue = _showTotalMinusExcludeEvolutions;
                _showTotalMinusExcludeEvolutions = value;
                RaisePropertyChanged(nameof(ShowTotalMinusExcludeEvolutions));
                if (previousValue != value) SaveMetaData();
            }
        }

        public bool ShowMarkerEvolutions
        {
            get => _showMarkerEvolutions;
            set
            {
                var previousValue = _showMarkerEvolutions;
                _showMarkerEvolutions = value;
                RaisePropertyChanged(nameof(ShowMarkerEvolutions));
                if (previousValue != value) SaveMetaData();
            }
        }

        private bool _showCompressedArea;
        public bool ShowCompressedArea
        {
            get => _showCompressedArea;
            set
            {
                var previousValue = _showCompressedArea;
                _showCompressedArea = value;
                RaisePropertyChanged(nameof(ShowCompressedArea));
                if (previousValue != value) SaveMetaData();
            }
        }

        private bool _residualSettingsCorrectForResidual;
        public bool ResidualSettingsCorrectForResidual
        {
            get => _residualSettingsCorrectForResidual;
            set
            {
                var previousValue = _residualSettingsCorrectForResidual;
                _residualSettingsCorrectForResidual = value;
                RaisePropertyChanged(nameof(ResidualSettingsCorrectForResidual));
                if (previousValue != value) SaveMetaData();
            }
        }

        private bool _calculateBackgroundSound;
        public bool CalculateBackgroundSound
        {
            get => _calculateBackgroundSound;
            set
            {
                var previousValue = _calculateBackgroundSound;
                _calculateBackgroundSound = value;
                RaisePropertyChanged(nameof(CalculateBackgroundSound));
                if (previousValue != value) SaveMetaData();
            }
        }

        /// <summary>
        /// Unlike the flags above, ShowFastData, Cancelling and Compressing never trigger
        /// SaveMetaData and are not written by GetMetaData.
        /// </summary>
        private bool _showFastData;
        public bool ShowFastData
        {
            get => _showFastData;
            set => SetProperty(ref _showFastData, value);
        }

        private bool _cancelling;
        public bool Cancelling
        {
            get => _cancelling;
            set => SetProperty(ref _cancelling, value);
        }

        private bool _compressing;

        public bool Compressing
        {
            get => _compressing;
            set => SetProperty(ref _compressing, value);
        }

        /// <summary>
        /// Set when the file's Version entry is higher than Version. Load then stops before reading
        /// any other setting.
        /// </summary>
        public bool ProjectVersionIsUnknown { get; protected set; }

        /// <summary>
        /// A dummy project never writes: Save and SaveMetaData return at once.
        /// </summary>
        public bool IsDummy { get; set; }

        private bool _isMultiInstrumentProject;
        public bool IsMultiInstrumentProject
        {
            get => _isMultiInstrumentProject;
            set
            {
                var previousValue = _isMultiInstrumentProject;
                // SetProperty raises only on a change. The previous value is captured first so
                // that the save runs only for a real change.
                SetProperty(ref _isMultiInstrumentProject, value);
                if(previousValue != value) SaveMetaData();
            }
        }
        
        private bool _loading;
        public bool Loading
        {
            get => _loading;
            set
            {
                // When Loading goes back to false, one MeasurementsCollectionChanged notification
                // stands in for all collection changes muted during the load, so listeners refresh
                // once with the full list.
                if (SetProperty(ref _loading, value))
                {
                    if (value == false)
                        RaisePropertyChanged("MeasurementsCollectionChanged");
                }
            }
        }

        private string _nodeOnSlm;

        public string NodeOnSlm
        {
            get => _nodeOnSlm;
            set => SetProperty(ref _nodeOnSlm, value);
        }

        /// <summary>
        /// Written into every saved file; Load refuses a file that carries a higher version.
        /// </summary>
        public int Version { get; } = 21;

        public List<Measurement> ChangedMeasurements { get; set; }

        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Resolved at construction, so the IoC container must have a messenger registered before
        /// any Project is created, including through the parameterless constructor.
        /// </summary>
        private readonly IMvxMessenger _messenger = Mvx.IoCProvider.Resolve<IMvxMessenger>();

        public MvxObservableCollection<Measurement> Measurements { get; } = new();
        public MvxObservableCollection<Calculation> Calculations { get; } = new();
        public MvxObservableCollection<Assessment> Assessments { get; } = new();

        #endregion

        #region Constructors

        /// <summary>
        /// Leaves SaveAndLoad null and hooks no collection events, so changes to Calculations and
        /// Assessments are not saved.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public Project()
        {
        }

        /// <summary>
        /// The collection handlers are hooked before Load so that measurements added during Load go
        /// through them, muted while Loading. The file path is set before Load reads it.
        /// </summary>
        public Project(ISaveAndLoad saveAndLoad, string settingsFile)
        {
            SaveAndLoad = saveAndLoad;
            Measurements.CollectionChanged += MeasurementsCollectionChanged;
            Calculations.CollectionChanged += Calculations_CollectionChanged;
            Assessments.CollectionChanged += Assessments_CollectionChanged;
            SettingsFile = settingsFile;
            Load();
        }

        /// <summary>
        /// Creates a project without reading a file. SettingsFile gets a unique name from
        /// SaveAndLoad the first time it is read.
        /// </summary>
        public Project(ISaveAndLoad saveAndLoad)
        {
            SaveAndLoad = saveAndLoad;
            Measurements.CollectionChanged += MeasurementsCollectionChanged;
            Calculations.CollectionChanged += Calculations_CollectionChanged;
            Assessments.CollectionChanged += Assessments_CollectionChanged;
        }
        
        #endregion

        private void MeasurementsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Skipped while loading; the Loading setter raises the same name once when loading
            // finishes.
            if(!Loading) RaisePropertyChanged("MeasurementsCollectionChanged");
        }
        private void Calculations_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Every change to calculations saves the settings file at once, since the Calculations
            // entry is serialized into it. SaveMetaData itself does nothing while loading.
            RaisePropertyChanged("Calculations_CollectionChanged");
            SaveMetaData();
        }

        private void Assessments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged("Assessments_CollectionChanged");
            SaveMetaData();
        }

        private Calculation _selectedCalculation;
        public Calculation SelectedCalculation
        {
            get => _selectedCalculation;
            set
            {
                SetProperty(ref _selectedCalculation, value);
            }
        }

        private Assessment _selectedAssessment;
        public Assessment SelectedAssessment
        {
            get => _selectedAssessment;
            set
            {
                SetProperty(ref _selectedAssessment, value);
            }
        }

        private Calculation _calculationBeingCreated;
        public Calculation CalculationBeingCreated
        {
            get => _calculationBeingCreated;
            set
            {
                SetProperty(ref _calculationBeingCreated, value);
                // Clearing the calculation being created recomputes markers for each selected
                // measurement with no calculation arguments. It then tells listeners through the
                // messenger that the markers were reloaded.
                if (value == null)
                {
                    foreach (Measurement meas in Mvx.IoCProvider.Resolve<IProjectService>().SelectedMeasurements)
                        MarkerCalculation.LoadAndCalculateMarkers(meas, null, null, null, null, null, false);

                    Mvx.IoCProvider.Resolve<IMvxMessenger>()?.Publish(new MarkersReloadedMessage(this));
                }
            }
        }

        /// <summary>
        /// Reads the settings file and applies it. It returns the raw parameter list, the empty or
        /// null list as read when there is nothing, or null when the version is too new or any step
        /// throws. Measurements are created only when the project is Active and not yet Loaded, so
        /// a second Load refreshes settings only.
        /// </summary>
        public List<SettingsParameter> Load()
        {
            // Setters called below would each call SaveMetaData. With Loading true those calls
            // return at once, so the file being read is not rewritten mid-load.
            Loading = true;
            try
            {
                var tempProject = DORRIBEX.Shared.Core.Services.SaveAndLoad.LoadXML<List<SettingsParameter>>(SettingsFile);

                // An empty or unreadable file leaves every property untouched and returns what was
                // read. The finally block still resets Loading.
                if (tempProject == null || tempProject.Count <= 0) return tempProject;

                Name = tempProject.FirstOrDefault(s => s.Name == "Name")?.Value;
                var id = tempProject.FirstOrDefault(s => s.Name == "Id");
                if (id != null)
                {
                    // new Guid throws on a malformed value, which sends the whole load to the
                    // catch.
                    Id = new Guid(id.Value);
                }
                var createTime = tempProject.FirstOrDefault(s => s.Name == "CreationTime")?.Value;
                // Drops the last six characters, the UTC offset such as +01:00 that the "o" format
                // appends to local times, so the rest is parsed with AssumeLocal. A value of six
                // characters or fewer is parsed as it is.
                if (createTime != null && createTime.Length > 6 )createTime = createTime.Substring(0, createTime.Length - 6);
                CreationTime = createTime != null ? DateTime.ParseExact(createTime, "o", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal) : default;
                // A missing Version entry gives Convert.ToInt32(null), which is 0, so a file
                // without a version loads as the oldest format.
                var readVersion = Convert.ToInt32(tempProject.FirstOrDefault(s => s.Name == "Version")?.Value);

                if (readVersion > Version)
                {
                    ProjectVersionIsUnknown = true;
                    return null;
                }

                // A missing entry converts to false.
                IsMultiInstrumentProject = Convert.ToBoolean(tempProject.FirstOrDefault(s => s.Name == "IsMultiInstrumentProject")?.Value, CultureInfo.InvariantCulture);
                string measurements = tempProject.FirstOrDefault(s => s.Name == "Measurements")?.Value;
                // Each entry has the form number,time,suffix as GetMetaData writes it, for example
                // "5,<round-trip time>,A". Entries are separated by MeasurementListSeparater, and
                // empty pieces are dropped.
                string[] measurementsFolderList = measurements?.Split(new[] { MeasurementListSeparater }, StringSplitOptions.RemoveEmptyEntries);

                string iosMeasurementString = tempProject.FirstOrDefault(s => s.Name == "IOSMeasurementNames")?.Value;
                Dictionary<string, List<MeasurementMetadata>> iosMeasurementDictionary = null;
                // Deserialized only when the text contains a comma; otherwise the dictionary stays
                // null and the names and BA fields are not restored below.
                if (!string.IsNullOrEmpty(iosMeasurementString) && iosMeasurementString.Contains(","))
                    iosMeasurementDictionary = JsonConvert.DeserializeObject<Dictionary<string, List<MeasurementMetadata>>>(iosMeasurementString);
                // Cleared so that a repeated Load does not append a second copy of each entry.
                MeasurementsMetadata.Clear();
                if (measurementsFolderList != null)
                {
                    foreach (string mf in measurementsFolderList)
                    {
                        // A written entry always yields three parts, because GetMetaData keeps the
                        // trailing comma when there is no suffix. With fewer than two parts kv[1]
                        // throws, and a non-numeric first part throws too; either sends the load
                        // into the catch.
                        string[] kv = mf.Split(',');
                        MeasurementMetadata measMetadata = new MeasurementMetadata()
                        {
                            MeasurementNumber = Convert.ToInt32(kv[0])
                        };
                        // If the time does not parse, CreationTime keeps its default value, and
                        // the path and the match below use that default.
                        if (DateTime.TryParseExact(kv[1], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var creationTime))
                            measMetadata.CreationTime = creationTime;
                        // kv[2] is "" for entries written without a suffix, so GetSlmPath gets an
                        // empty setup-mode part.
                        measMetadata.TopNodePath = Measurement.GetSlmPath(measMetadata.CreationTime, measMetadata.MeasurementNumber, kv.Count() == 3 ? kv[2] : "");
                        // Names and BA fields are taken only from the layout that GetMetaData writes, a
                        // dictionary with a single empty-string key. A matching entry for this
                        // number and time must exist there, because First() throws otherwise and
                        // the whole load falls into the catch.
                        if (iosMeasurementDictionary != null && iosMeasurementDictionary.Count() != 0 && iosMeasurementDictionary.First().Key == "")
                        {
                            var stored = iosMeasurementDictionary.First().Value.Where(x => x.CreationTime == measMetadata.CreationTime && x.MeasurementNumber == measMetadata.MeasurementNumber).First();
                            measMetadata.MeasurementName = stored.MeasurementName;
                            CopyBaFields(stored, measMetadata);
                        }
                        MeasurementsMetadata.Add(measMetadata);
                    }
                }
                // Marker setups are stored as four keyed values (name, type, color and
                // pre-trigger) for each index from 0 to 3. Only the keys present in the file are
                // collected.
                List<SettingsParameter> markerSettings = new List<SettingsParameter>();

                for (int i = 0; i < 4; i++)
                {
                    SettingsParameter temp = tempProject.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupNameKey}{i}");
                    if (temp != null) markerSettings.Add(temp);
                    temp = tempProject.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupTypeKey}{i}");
                    if (temp != null) markerSettings.Add(temp);
                    temp = tempProject.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupColorKey}{i}");
                    if (temp != null) markerSettings.Add(temp);
                    temp = tempProject.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupPreTriggerKey}{i}");
                    if (temp != null) markerSettings.Add(temp);
                }

                // When no marker key is found, MarkerSettings is left untouched and an earlier
                // value survives the Load. Its setter's SaveMetaData does nothing here because
                // Loading is true.
                if (markerSettings.Count > 0) MarkerSettings = markerSettings;

                List<SettingsParameter> postProcessingSettings = new List<SettingsParameter>();

                var index = 0;
                // Indices must be consecutive from 0, because the first missing
                // PostProcessingParameterN ends the scan. For example, with keys 0, 1 and 3 only 0
                // and 1 are read.
                while (true)
                {
                    SettingsParameter temp = tempProject.FirstOrDefault(s => s.Name == $"PostProcessingParameter{index}");
                    if (temp != null) postProcessingSettings.Add(temp);
                    else
                        break;
                    index++;
                }

                if (postProcessingSettings.Count > 0) PostProcessingParametersSettings = postProcessingSettings;

                string hiddenTableParameters = tempProject.FirstOrDefault(s => s.Name == "HiddenTableParameters")?.Value;
                if (hiddenTableParameters != null)
                    HiddenTableParameters.AddRange(JsonConvert.DeserializeObject<List<string>>(hiddenTableParameters));
                // Removes duplicates when Load runs more than once. This replaces the collection
                // instance, and no property change is raised for it.
                HiddenTableParameters = HiddenTableParameters.Distinct().ToObservableCollection();
                string hiddenMapAnnotations = tempProject.FirstOrDefault(s => s.Name == "HiddenMapAnnotations")?.Value;
                if (hiddenMapAnnotations != null)
                    HiddenMapAnnotations.AddRange(JsonConvert.DeserializeObject<List<AnnotationType>>(hiddenMapAnnotations));

                var setupLocation = tempProject.FirstOrDefault(s => s.Name == "SetupLocation");
                // SetupLocation is restored only in the App environment; elsewhere the stored
                // value is not loaded.
                if (setupLocation != null && Mvx.IoCProvider.Resolve<IAppDetails>().BkEnvironment == BkEnvironment.App) SetupLocation = setupLocation.Value;
                var originalProjectImage = tempProject.FirstOrDefault(s => s.Name == "OriginalProjectImage");
                if (originalProjectImage != null) OriginalProjectImage = originalProjectImage.Value;
                var thumbnailProjectImage = tempProject.FirstOrDefault(s => s.Name == "ThumbnailProjectImage");
                if (thumbnailProjectImage != null) ThumbnailProjectImage = thumbnailProjectImage.Value;
                // Missing or unparsable flags fall back to defaults: marker evolutions and
                // compressed area on, the other three off.
                ShowMarkerEvolutions = bool.TryParse(tempProject.FirstOrDefault(s => s.Name == "ShowMarkerEvolutions")?.Value, out var showMarkerEvolutions) ? showMarkerEvolutions : true;
                ShowTotalMinusExcludeEvolutions = bool.TryParse(tempProject.FirstOrDefault(s => s.Name == "ShowTotalMinusExcludeEvolutions")?.Value, out var showTotalMinusExcludeEvolutions) ? showTotalMinusExcludeEvolutions : false;
                ShowCompressedArea = bool.TryParse(tempProject.FirstOrDefault(s => s.Name == "ShowCompressedArea")?.Value, out var showCompressedArea) ? showCompressedArea : true;
                ResidualSettingsCorrectForResidual = bool.TryParse(tempProject.FirstOrDefault(s => s.Name == "ResidualSettingsCorrectForResidual")?.Value, out var residualSetting) ? residualSetting : false;
                CalculateBackgroundSound = bool.TryParse(tempProject.FirstOrDefault(s => s.Name == "CalculateBackgroundSound")?.Value, out var calculateBackgroundSound) ? calculateBackgroundSound : false;
                LoadBaMetaData(tempProject);

                // Measurement objects are built once per project instance and only while it is
                // active. Setting Loaded afterwards blocks rebuilding on later loads.
                if (Active && !Loaded)

                {
                    string measurementNameString = tempProject.FirstOrDefault(s => s.Name == "MeasurementNames")?.Value;
                    var measurementNames = new List<MeasurementListItem>();
                    if (!string.IsNullOrEmpty(measurementNameString))
                    {
                        // Bad JSON here is ignored and leaves the list empty, so names fall back
                        // to the IOSMeasurementNames data below.
                        try
                        {
                            measurementNames = JsonConvert.DeserializeObject<List<MeasurementListItem>>(measurementNameString);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                    // The same IOSMeasurementNames value is read again, this time as
                    // ImportMetadata lists keyed by the dictionary key.
                    string iosNameString = tempProject.FirstOrDefault(x => x.Name == "IOSMeasurementNames")?.Value;
                    Dictionary<string, List<ImportMetadata>> iosNames = new Dictionary<string, List<ImportMetadata>>();
                    if (!string.IsNullOrEmpty(iosNameString))
                    {
                        try
                        {
                            iosNames = JsonConvert.DeserializeObject<Dictionary<string, List<ImportMetadata>>>(iosNameString);
                        }
                        catch (Exception e)
                        {
                        }
                    }

                    // This fallback runs only when MeasurementNames gave nothing. Each imported
                    // entry becomes a list item whose number is parsed from its Name, with the
                    // dictionary key in the serial position and no folder Guid. int.Parse throws
                    // on a non-numeric Name and ends the load in the catch.
                    if(measurementNames.Count() == 0)
                    {
                        foreach(var guid in iosNames)
                        {
                            foreach(var measName in guid.Value)
                            {
                                measurementNames.Add(new MeasurementListItem(int.Parse(measName.Name), measName.CreationTime, guid.Key, measName.MeasurementName, null));
                            }
                        }
                    }
                    // SaveAndLoad supplies the folders for this project. Each folder becomes one
                    // Measurement, named from its matching list item.
                    var measurementFolders = SaveAndLoad.GetMeasurementFolders(this);
                    AddMeasurements(measurementFolders, measurementNames);
                    // Sorting clears and re-adds the collection; its events stay muted because
                    // Loading is still true.
                    SortMeasurements();
                    // Calculations and assessments are kept as raw JSON strings; this method does
                    // not deserialize them.
                    CalculationsString = tempProject.FirstOrDefault(s => s.Name == "Calculations")?.Value;
                    AssessmentsString = tempProject.FirstOrDefault(s => s.Name == "Assessments")?.Value;
                    Loaded = true;
                    // All measurements of the opened project are in (the BA views and the scripting open wait for it).
                    RaisePropertyChanged("EverythingLoaded");

                    UnexpectedException = null;
                }

                return tempProject;
            }
            catch (Exception ex)
            {
                // Any failure, including malformed values above, is logged and stored in
                // UnexpectedException, and Load returns null.
                Mvx.IoCProvider.Resolve<ILogger>().LogError($"Project: Load failed with error: {ex}");
                UnexpectedException = ex;
                return null;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the muted measurement
                // notification is always raised once at the end.
                Loading = false;
            }
        }

        /// <summary>
        /// Filled from the Calculations entry only when Load builds measurements; it stays null
        /// otherwise.
        /// </summary>
        public string CalculationsString { get; private set; }

        public string AssessmentsString { get; private set; }

        /// <summary>
        /// A list item matches a measurement when its number and start time are equal, both serials
        /// are present, the measurement serial contains the item's serial, and the item's Guid is
        /// empty or equals the measurement folder's name. The first match supplies the name and
        /// frequency weighting; unmatched measurements are added unchanged.
        /// </summary>
        private void AddMeasurements(List<string> measurementFolders, List<MeasurementListItem> measurementNamesList)
        {
            foreach (string measFolder in measurementFolders)
            {
                var meas = new Measurement(this, measFolder);

                // A null or empty list skips matching entirely.
                if (measurementNamesList?.Count > 0)
                {
                    var tempItem = measurementNamesList.FirstOrDefault(x => x.Measurement == meas.MeasurementNumber 
                                                                        && x.Start == meas.StartDateTimeOffset.DateTime 
                                                                        && meas.SerialNumber != null 
                                                                        && x.Serial != null 
                                                                        && meas.SerialNumber.Contains(x.Serial)
                                                                        && (string.IsNullOrEmpty(x.Guid) || Path.GetFileName(meas.MeasurementFolder) == x.Guid ));
                    if (tempItem != null)
                    {
                        meas.MeasurementName = tempItem.Name;
                        meas.SoundFreqWeight = tempItem.SoundFreqWeight;
                    }
                }

                Measurements.Add(meas);
            }
        }

        /// <summary>
        /// Writes nothing for an inactive, loading or dummy project; otherwise it does the same as
        /// SaveMetaData.
        /// </summary>
        public virtual void Save()
        {
            if (!Active || Loading)
            {
                return;
            }

            if (IsDummy) return;

            SaveMetaData();
        }

        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                // Saves on every set, even when the name is unchanged. During Load the save
                // returns at once.
                SetProperty(ref _name, value);
                SaveMetaData();
            }
        }

        private string _appliedTemplate;
        public string AppliedTemplate
        {
            get => _appliedTemplate;
            set => SetProperty(ref _appliedTemplate, value);
        }

        private bool _active;
        public virtual bool Active
        {
            get => _active;
            set => SetProperty(ref _active, value);
        }

        private string _settingsFile;

        public string SettingsFile
        {
            get
            {
                // Created lazily through SaveAndLoad the first time it is read while unset, and
                // kept after that. SaveMetaData and SaveMultiProjectData both depend on it.
                if (string.IsNullOrEmpty(_settingsFile))
                    _settingsFile = SaveAndLoad.GetUniqueProjectFileName();
                return _settingsFile;
            }
            set => _settingsFile = value;
        }

        private bool _isDirty;
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                // The value is stored even when notifications are off; only the change event
                // depends on DoRaiseProperties.
                _isDirty = value;
                if (DoRaiseProperties)
                    RaisePropertyChanged(nameof(IsDirty));
            }
        }

        private bool _loaded;

        public virtual bool Loaded
        {
            get => _loaded;
            set
            {
                SetProperty(ref _loaded, value);
            }
        }

        /// <summary>
        /// Each measurement is unloaded before the collection is cleared. Clear raises the
        /// collection handler unless Loading is set.
        /// </summary>
        public void UnloadMeasurements()
        {
            foreach (var meas in Measurements)
            {
                meas.Unload();
            }

            Measurements?.Clear();
        }

        /// <summary>
        /// Orders newest first by CreationTime; OrderByDescending is stable, so equal times keep
        /// their previous order. Rebuilding through Clear and Add raises a Reset and then one Add
        /// event per item.
        /// </summary>
        protected void SortMeasurements()
        {
            var sortedMeasurements = Measurements.OrderByDescending(m => m.CreationTime).ToList();
            Measurements.Clear();
            foreach (var measurement in sortedMeasurements)
                Measurements.Add(measurement);
        }

        private Measurement _currentMeasurement;
        public Measurement CurrentMeasurement
        {
            get => _currentMeasurement;
            set => SetCurrentMeasurement(value);
        }

        /// <summary>
        /// With notify false, the change is raised under "UpdateOnlyMeasurement" instead of
        /// CurrentMeasurement, so only listeners to that name react. A previous measurement that is
        /// a different object is unloaded afterwards. In the Noise application, a non-null current
        /// measurement then announces its buffers through the messenger.
        /// </summary>
        protected virtual void SetCurrentMeasurement(Measurement meas, bool notify = true)
        {
            var previousMeas = _currentMeasurement;
            if (notify)
                SetProperty(ref _currentMeasurement, meas, nameof(CurrentMeasurement));
            else
            {
                SetProperty(ref _currentMeasurement, meas, "UpdateOnlyMeasurement");
            }

            if (ReferenceEquals(previousMeas, meas) == false)
                previousMeas?.Unload();
            var ad = Mvx.IoCProvider.Resolve<IAppDetails>();
            if (_currentMeasurement != null && ad.BkApplication == BkApplication.Noise)
                _messenger.Publish(new MeasurementBuffersChangedMessage(_currentMeasurement));
        }

        /// <summary>
        /// Sets the current measurement (notifying CurrentMeasurement) without unloading the
        /// previous one, whose data the result tables keep using.
        /// </summary>
        public void SetCurrentMeasurementNoClear(Measurement measurement = null) =>
            SetProperty(ref _currentMeasurement, measurement, nameof(CurrentMeasurement));

        /// <summary>
        /// Builds the full parameter list with GetMetaData, writes it to SettingsFile and then
        /// saves each measurement's annotation metadata. It returns without writing while loading
        /// or for a dummy project, which is what lets so many setters call it during Load.
        /// </summary>
        public virtual void SaveMetaData()
        {
            if (Loading) return;
            if (IsDummy) return;

            var p = new List<SettingsParameter>();
            p = GetMetaData(p);
            SaveAndLoad.SaveXML(this, SettingsFile, p);
            SaveAnnotationMetaData();
        }

        public void SaveMultiProjectData(ProjectMetadata multiProject)
        {
            // Writes multiproject.json beside the settings file, replacing any earlier content.
            string projFolder = Path.GetDirectoryName(SettingsFile);
            string multiProjPath = Path.Combine(projFolder, "multiproject.json");
            File.WriteAllText(multiProjPath, JsonConvert.SerializeObject(multiProject));
        }

        private void SaveAnnotationMetaData()
        {
            foreach (Measurement meas in Measurements)
            {
                foreach (Annotation annot in meas.AnnotationsMetadata)
                {
                    SaveAndLoad.SaveAnnotationMetadata(annot);
                }
            }
        }

        private List<SettingsParameter> _postProcessingParametersSettings;
        public List<SettingsParameter> PostProcessingParametersSettings
        {
            get => _postProcessingParametersSettings;
            // The setter is private, so changes go through the AddPostProcessingParametersSettings
            // overloads, and each assignment saves.
            private set
            {
                SetProperty(ref _postProcessingParametersSettings, value);
                SaveMetaData();
            }
        }
        /// <summary>
        /// Reads parameters from the text of a saved settings template. For index 0, 1, 2 and so
        /// on, it finds PostProcessingParameterN and takes the text between the next &lt;Value&gt;
        /// and &lt;/Value&gt; tags; the first missing index stops the scan. An empty or null
        /// template changes nothing.
        /// </summary>
        public void AddPostProcessingParametersSettings(string postProcessingSetupTemplate)
        {
            if (string.IsNullOrEmpty(postProcessingSetupTemplate)) return;

            var index = 0;
            var postProcessingParameters = new List<PostProcessingParameter>();
            while (true)
            {
                var indexInApps = postProcessingSetupTemplate.IndexOf($"PostProcessingParameter{index}");

                if (indexInApps == -1)
                {
                    break;
                }

                // Both tags are searched from the parameter name onward, so each value comes from
                // the entry that follows its own name.
                var startOfValueTag = postProcessingSetupTemplate.IndexOf("<Value>", indexInApps) + "<Value>".Length;
                var endOfValueTag = postProcessingSetupTemplate.IndexOf("</Value>", indexInApps);
                var value = postProcessingSetupTemplate.Substring(startOfValueTag, endOfValueTag - startOfValueTag);

                postProcessingParameters.Add(new PostProcessingParameter(value));

                index++;
            }

            // An empty result still replaces the stored settings with an empty list and saves.
            AddPostProcessingParametersSettings(postProcessingParameters);
        }
        /// <summary>
        /// Stores each parameter's PersistedName under PostProcessingParameter0, 1 and so on in
        /// list order. Load and ReadPostProcessingParametersSettings both require this consecutive
        /// numbering.
        /// </summary>
        public void AddPostProcessingParametersSettings(List<PostProcessingParameter> postProcessingSetup)
        {
            if (postProcessingSetup is null)
                return;

            var index = 0;
            var settingsParameterList = new List<SettingsParameter>();

            foreach (var parameter in postProcessingSetup)
            {
                settingsParameterList.Add(new SettingsParameter() { Name = $"PostProcessingParameter{index}", Value = parameter.PersistedName });
                index++;
            }

            PostProcessingParametersSettings = settingsParameterList;
        }
        public List<PostProcessingParameter> ReadPostProcessingParametersSettings()
        {
            List<PostProcessingParameter> calcSetup = new List<PostProcessingParameter>();

            // Outside the environmental noise application, whose post-processing editor stores
            // these settings, and when nothing is stored, the result is always an empty list.
            if (PostProcessingParametersSettings == null || Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication != BkApplication.Enviro)
                return calcSetup;

            // Stops at the first missing index, so the result holds only the consecutive run from
            // 0.
            for (int i = 0; i < int.MaxValue; i++)
            {
                SettingsParameter settingsToAdd = PostProcessingParametersSettings.FirstOrDefault(s => s.Name == $"PostProcessingParameter{i}");
                if (settingsToAdd != null)
                    calcSetup.Add(new PostProcessingParameter(settingsToAdd.Value));
                else
                {
                    break;
                }
            }

            return calcSetup;
        }

        private List<SettingsParameter> _markerSettings;
        public List<SettingsParameter> MarkerSettings
        {
            get => _markerSettings;
            private set
            {
                SetProperty(ref _markerSettings, value);
                SaveMetaData();
            }
        }
        /// <summary>
        /// Only a full set of exactly four markers is stored, as sixteen entries: name, type, RGB
        /// color and pre-trigger for each index from 0 to 3. Any other count leaves the stored
        /// settings as they were.
        /// </summary>
        public void AddMarkerSettings(List<Marker> markerSetup)
        {
            if (markerSetup is null || markerSetup.Count != 4)
                return;

            var index = 0;
            var settingsParameterList = new List<SettingsParameter>();

            foreach (var marker in markerSetup)
            {
                settingsParameterList.Add(new SettingsParameter() { Name = $"{MarkerService.MarkerSetupNameKey}{index}", Value = marker.Name });
                settingsParameterList.Add(new SettingsParameter() { Name = $"{MarkerService.MarkerSetupTypeKey}{index}", Value = marker.MarkerType.ToString() });
                settingsParameterList.Add(new SettingsParameter() { Name = $"{MarkerService.MarkerSetupColorKey}{index}", Value = marker.MarkerBrush.ToRgbString() });
                settingsParameterList.Add(new SettingsParameter() { Name = $"{MarkerService.MarkerSetupPreTriggerKey}{index}", Value = marker.PreTrigger.ToString() });

                index++;
            }

            MarkerSettings = settingsParameterList;
        }
        /// <summary>
        /// Always returns four markers when settings exist, even if some keys are missing: missing
        /// strings pass null, and a missing or non-numeric pre-trigger becomes 0. With no settings
        /// the list is empty.
        /// </summary>
        public List<Marker> ReadMarkerSettings()
        {
            List<Marker> readMarkers = new List<Marker>();

            if (MarkerSettings == null)
                return readMarkers;

            for (var i = 0; i < 4; i++)
                readMarkers.Add(new Marker(null, MarkerSettings.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupNameKey}{i}")?.Value,
                                                 MarkerSettings.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupTypeKey}{i}")?.Value,
                                                 MarkerSettings.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupColorKey}{i}")?.Value,
                                                 "",
                                                 int.TryParse(MarkerSettings.FirstOrDefault(s => s.Name == $"{MarkerService.MarkerSetupPreTriggerKey}{i}")?.Value, out var result) ? result : 0));

            return readMarkers;
        }

        private string _setupLocation;
        public string SetupLocation
        {
            get => _setupLocation;
            set
            {
                // Saves on every set; Load assigns it only in the App environment.
                SetProperty(ref _setupLocation, value);
                SaveMetaData();
            }
        }
        private string _originalProjectImage;
        public string OriginalProjectImage
        {
            get => _originalProjectImage;
            set
            {
                SetProperty(ref _originalProjectImage, value);
                SaveMetaData();
            }
        }
        private string _thumbnailProjectImage;
        public string ThumbnailProjectImage
        {
            get => _thumbnailProjectImage;
            set
            {
                SetProperty(ref _thumbnailProjectImage, value);
                SaveMetaData();
            }
        }
        /// <summary>
        /// Separates the per-measurement entries inside the Measurements setting. The time part of
        /// an entry contains only single colons, so the triple colon cannot occur inside an entry.
        /// </summary>
        public static readonly string MeasurementListSeparater = ":::";
        /// <summary>
        /// Appends the project's entries to the given list in a fixed order and returns the same
        /// list, or null when the list is null. Optional groups (marker settings, setup location,
        /// images and post-processing) are added only when set, and Load treats their absence as
        /// not set.
        /// </summary>
        protected List<SettingsParameter> GetMetaData(List<SettingsParameter> settings, System.Globalization.CultureInfo formatProvider = null)
        {
            if (settings == null) return null;

            settings.Add(new SettingsParameter() { Name = "Name", Value = Name });
            settings.Add(new SettingsParameter() { Name = "Id", Value = Id.ToString() });
            settings.Add(new SettingsParameter() { Name = "Version", Value = Version.ToString() });
            settings.Add(new SettingsParameter() { Name = "CreationTime", Value = CreationTime.ToString("o") });
            settings.Add(new SettingsParameter() { Name = "HiddenTableParameters", Value = JsonConvert.SerializeObject(HiddenTableParameters) });
            settings.Add(new SettingsParameter() { Name = "HiddenMapAnnotations", Value = JsonConvert.SerializeObject(HiddenMapAnnotations) });
            settings.Add(new SettingsParameter() { Name = "ShowMarkerEvolutions", Value = ShowMarkerEvolutions.ToString() });
            settings.Add(new SettingsParameter() { Name = "ShowTotalMinusExcludeEvolutions", Value = ShowTotalMinusExcludeEvolutions.ToString() });
            settings.Add(new SettingsParameter() { Name = "ShowCompressedArea", Value = ShowCompressedArea.ToString() });
            settings.Add(new SettingsParameter() { Name = "IsMultiInstrumentProject", Value = IsMultiInstrumentProject.ToString(CultureInfo.InvariantCulture) });
            settings.Add(new SettingsParameter() { Name = "ResidualSettingsCorrectForResidual", Value = ResidualSettingsCorrectForResidual.ToString() });
            settings.Add(new SettingsParameter() { Name = "CalculateBackgroundSound", Value = CalculateBackgroundSound.ToString() });

            List<string> measFolders = new List<string>();
            foreach (MeasurementMetadata mm in MeasurementsMetadata)
            {
                // A TopNodePath with exactly three '$' characters carries a setup-mode suffix, and
                // only its last character is saved. Other paths save an empty suffix after the
                // trailing comma, so each entry still has three parts.
                if (mm.TopNodePath.Count(c => c == '$') == 3)
                {
                    string suffix = mm.TopNodePath.Last().ToString();
                    measFolders.Add($"{mm.MeasurementNumber},{mm.CreationTime:o},{suffix}");
                }
                else
                    measFolders.Add($"{mm.MeasurementNumber},{mm.CreationTime:o},");
            }

            settings.Add(new SettingsParameter() { Name = "Measurements", Value = string.Join(MeasurementListSeparater, measFolders.ToArray()) });

            List<MeasurementListItem> measurementNames = new List<MeasurementListItem>();
            foreach (var meas in Measurements)
                measurementNames.Add(new MeasurementListItem(meas.MeasurementNumber, meas.StartDateTimeOffset.DateTime, meas.SerialNumber, meas.MeasurementName, Path.GetFileName(meas.MeasurementFolder)) { SoundFreqWeight = meas.SoundFreqWeight});

            settings.Add(new SettingsParameter() { Name = "MeasurementNames", Value = JsonConvert.SerializeObject(measurementNames) });
            // The metadata is wrapped in a dictionary with one empty-string key. Load requires
            // this layout before it restores names and BA fields from this value.
            Dictionary<string, List<MeasurementMetadata>> imppName = new Dictionary<string, List<MeasurementMetadata>> { { "", MeasurementsMetadata.ToList() } };
            settings.Add(new SettingsParameter() { Name = "IOSMeasurementNames", Value = JsonConvert.SerializeObject(imppName) });
            settings.Add(new SettingsParameter() { Name = "Calculations", Value = JsonConvert.SerializeObject(Calculations.ToList()) });
            settings.Add(new SettingsParameter() { Name = "Assessments", Value = JsonConvert.SerializeObject(Assessments.ToList()) });
            AddBaMetaData(settings);

            if (MarkerSettings != null)
            {
                foreach (SettingsParameter parameter in MarkerSettings)
                    settings.Add(parameter);
            }

            if (SetupLocation != null)
            {
                settings.Add(new SettingsParameter() { Name = "SetupLocation", Value = SetupLocation });
            }
            if (OriginalProjectImage != null)
            {
                settings.Add(new SettingsParameter() { Name = "OriginalProjectImage", Value = OriginalProjectImage });
            }
            if (ThumbnailProjectImage != null)
            {
                settings.Add(new SettingsParameter() { Name = "ThumbnailProjectImage", Value = ThumbnailProjectImage });
            }

            if (PostProcessingParametersSettings != null)
            {
                foreach (SettingsParameter parameter in PostProcessingParametersSettings)
                    settings.Add(parameter);
            }

            return settings;
        }

        /// <summary>
        /// Hands the annotation to the upload service queue; the project itself stores nothing.
        /// </summary>
        public void AddAnnotation(string path, AnnotationType type, TimeSpan? duration = null)
        {
            var uploadService = Mvx.IoCProvider.Resolve<IUploadService>();
            uploadService.EnqueueAnnotation(path, type, duration);
        }

        /// <summary>
        /// Builds a folder name from the project's creation time, to the second, under "Enviro".
        /// Two projects created in the same second get the same path.
        /// </summary>
        public string GetSlmPath()
        {
            return Path.Combine("Enviro", CreationTime.ToString("yyyy_MM_dd_HH_mm_ss"));
        }

        /// <summary>
        /// Uses the same timestamp layout under "UnAttached", for a given time rather than for a
        /// project.
        /// </summary>
        public static string GetSlmPath(DateTime time)
        {
            return Path.Combine("UnAttached", time.ToString("yyyy_MM_dd_HH_mm_ss"));
        }

        /// <summary>
        /// Looks up metadata by measurement number and calendar date, compared as culture-dependent
        /// short date strings, so the time of day is ignored. A match with a non-blank setup path
        /// only has its path rebuilt. With no match, or with a blank path even when a match exists,
        /// a new entry is appended.
        /// </summary>
        public void UpdateMeasurementsMetadata(int measNumber, DateTime creationTime, string setupModePath = "")
        {
            var currMeasMetadata = MeasurementsMetadata.FirstOrDefault(c => c.MeasurementNumber == measNumber && c.CreationTime.ToShortDateString() == creationTime.ToShortDateString());
            if (currMeasMetadata != null && !string.IsNullOrWhiteSpace(setupModePath))
            {
                currMeasMetadata.TopNodePath = Measurement.GetSlmPath(creationTime, measNumber, setupModePath);
            }
            else
            {
                MeasurementsMetadata.Add(new MeasurementMetadata { MeasurementNumber = measNumber, CreationTime = creationTime, TopNodePath = Measurement.GetSlmPath(creationTime, measNumber, setupModePath) });
            }
        }
    }
}
