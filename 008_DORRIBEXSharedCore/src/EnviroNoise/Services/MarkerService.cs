/*
 * Keeps the marker setup (named, typed, coloured marker definitions shown in a toolbar) in step
 * with phone settings, per-measurement marker files and, while a calculation is selected or being
 * created, that calculation's own marker setup. Edits such as add, change, rename, delete and
 * clear take one of two paths: in calculation scope they change Markers and go through
 * CalculationMarkerStore, and otherwise they load, change, save and recalculate each project
 * measurement's marker file through PELTAVELStorageService. Pressing a marker while measuring
 * records a time span on the current measurement; presses made before measuring has started are
 * queued in _missingMarkers and replayed when the project reports a new CurrentMeasurement. Marker
 * uploads run on new threads, and _markerUploadSemaphore makes them run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using OxyPlot;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.Services.WebXi.Projects;

namespace DORRIBEX.Shared.Core.EnviroNoise.Services
{
    /// <summary>
    /// Derives from MvxNotifyPropertyChanged for SetProperty and RaisePropertyChanged. Many methods
    /// change the Markers list in place, which the setter cannot see, so they raise the
    /// notification themselves.
    /// </summary>
    public class MarkerService : MvxNotifyPropertyChanged, IMarkerService
    {
        /// <summary>
        /// An initial count of one lets a single upload thread into SubmitMarkersToSlmAsync at a
        /// time. Both SubmitMarkersToSlm and UpdateMarkersOnSlmAfterImport wait on it.
        /// </summary>
        readonly SemaphoreSlim _markerUploadSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Backing list for Markers. Add, Remove and Clear change it in place and raise no
        /// notification, so callers raise "Markers" or publish a reload message after editing it.
        /// </summary>
        List<Marker> _markers = new List<Marker>();

        private readonly IProjectService _projectService;
        private readonly IMeasurementService _measService;
        private readonly IMultiWebXiService _webXi;
        private readonly IEnvUploadService _uploadService;
        private readonly IVisibleParametersService _visibleParametersService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxTextProvider _textProvider;
        private readonly Cheesebaron.MvxPlugins.Settings.ISettings _settings;
        private readonly IEnvImportService _importService;
        private readonly IAppDetails _appDetails;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Resolved lazily from the IoC container by
        /// PublishMarkersReloadedAndMaintainSelectedMarker, so it stays null until that method has
        /// run once.
        /// </summary>
        private IPlotService _plotService;
        /// <summary>
        /// Subscription to the current project's property-change stream. It is disposed and
        /// replaced whenever CurrentProject changes, so only the newest project feeds
        /// CurrentProject_PropertyChanged.
        /// </summary>
        private IDisposable _projectPropertiesChangedSubscription;
        /// <summary>
        /// A special marker kept apart from Markers. It is created only when the audio quality
        /// settings of a "2255" device allow it, and cleared on disconnect.
        /// </summary>
        private Marker _triggerAudioRecordingMarker = null;
        /// <summary>
        /// While a calculation scope is active, holds the project-level setup so it can be put back
        /// into Markers when the scope ends. Outside a scope it may be stale or null.
        /// </summary>
        private List<Marker> _projectMarkers;
        /// <summary>
        /// Non-null means calculation scope. Markers then holds markers built from this
        /// calculation's MarkerSetup, not the project setup.
        /// </summary>
        private Calculation _activeMarkerCalculation;
        private MvxCommand<Marker> _markerPressedCommand;
        private bool _showToolbar;
        private bool _triggeredAudioStateIsUnknown;
        private Marker _lastSelectedMarker;
        /// <summary>
        /// Markers pressed before a measurement object exists. Access is guarded by locking the
        /// list itself. The list is filled in StartMarker, ended in StopMarker and drained in
        /// CurrentProject_PropertyChanged.
        /// </summary>
        private readonly List<Marker> _missingMarkers = new List<Marker>();
        /// <summary>
        /// Filled in the constructor. GetNewMarkerBrush walks it in order, so the order decides
        /// which colour a new marker gets.
        /// </summary>
        private List<Color> DefaultMarkerColors { get; set; } = new List<Color>();
        /// <summary>
        /// Consulted by GetMarkerYValue only when the environment is not App.
        /// </summary>
        public List<string> MarkerNames { get; set; } = new List<string>();

        public List<Marker> Markers
        {
            get => _markers;
            set => SetProperty(ref _markers, value);
        }

        private bool IsCalculationScopeActive => _activeMarkerCalculation != null;
        /// <summary>
        /// True only when the active calculation is the one the project is currently creating. Only
        /// then are edits copied into MarkerSetup and written to the calculation's marker files; a
        /// merely selected calculation changes only in memory.
        /// </summary>
        private bool IsCalculationScopePersistable =>
            IsCalculationScopeActive && _projectService?.CurrentProject?.CalculationBeingCreated == _activeMarkerCalculation;
        /// <summary>
        /// In scope this returns the stashed project list, or a new empty list if none was stashed;
        /// outside a scope it is Markers itself. UpdateMarkers merges into this so files are never
        /// merged into a calculation's setup.
        /// </summary>
        private List<Marker> ProjectMarkers => IsCalculationScopeActive
            ? _projectMarkers ?? new List<Marker>()
            : Markers;

        /// <summary>
        /// Writes to whichever field holds the project setup. A project-level reload during
        /// calculation scope therefore does not replace the calculation markers the user is looking
        /// at.
        /// </summary>
        private void SetProjectMarkers(List<Marker> markers)
        {
            if (IsCalculationScopeActive)
            {
                _projectMarkers = markers;
            }
            else
            {
                Markers = markers;
            }
        }

        /// <summary>
        /// Builds a new list of definitions from the current Markers, dropping any marker for which
        /// MarkerDefinition.FromMarker returns null. In calculation scope this is the calculation's
        /// setup.
        /// </summary>
        public List<MarkerDefinition> GetMarkerSetupSnapshot()
        {
            return Markers.Select(MarkerDefinition.FromMarker)
                .Where(definition => definition != null)
                .ToList();
        }

        /// <summary>
        /// Overwrites the calculation's MarkerSetup with the current Markers and flags the project
        /// dirty so the change gets saved. Does nothing unless the scope is persistable.
        /// </summary>
        private void SyncActiveCalculationSetup()
        {
            if (!IsCalculationScopePersistable)
            {
                return;
            }

            _activeMarkerCalculation.MarkerSetup = Markers
                .Select(MarkerDefinition.FromMarker)
                .Where(definition => definition != null)
                .ToList();

            if (_projectService?.CurrentProject != null)
            {
                _projectService.CurrentProject.IsDirty = true;
            }
        }

        /// <summary>
        /// Updates the calculation's Marker and ResidualMarker definitions that still refer to
        /// oldName. ChangeMarker passes the same name twice, which refreshes type, colour and
        /// pre-trigger without renaming.
        /// </summary>
        private void SyncActiveCalculationMarkerReferences(string oldName, string newName)
        {
            if (!IsCalculationScopePersistable)
            {
                return;
            }

            // Looked up by newName because the rename or merge has already been applied to
            // Markers. After a merge this finds the existing target marker.
            var updatedMarker = Markers.FirstOrDefault(m => m.Name.Equals(newName));
            if (updatedMarker == null)
            {
                return;
            }

            SyncCalculationMarkerReference(_activeMarkerCalculation.Marker, oldName, updatedMarker);
            SyncCalculationMarkerReference(_activeMarkerCalculation.ResidualMarker, oldName, updatedMarker);

            if (_activeMarkerCalculation.MarkerName == updatedMarker.Name)
            {
                // Calculation.Color is stored in the OxyColor string form, while
                // MarkerDefinition.Color uses ToRgbString, so the two fields use different text
                // formats.
                _activeMarkerCalculation.Color = updatedMarker.MarkerBrush.ToOxyColor().ToString();
            }
        }

        /// <summary>
        /// Leaves the definition untouched when it is null or names a different marker. Otherwise
        /// it copies name, type, colour and pre-trigger from the updated marker.
        /// </summary>
        private static void SyncCalculationMarkerReference(MarkerDefinition definition, string oldName, Marker updatedMarker)
        {
            if (definition == null || !string.Equals(definition.Name, oldName))
            {
                return;
            }

            definition.Name = updatedMarker.Name;
            definition.MarkerType = updatedMarker.MarkerType;
            definition.Color = updatedMarker.MarkerBrush.ToRgbString();
            definition.PreTrigger = updatedMarker.PreTrigger;
        }

        /// <summary>
        /// Applies mutate to every measurement taking part in the active calculation. When
        /// persistable, it first makes sure the calculation's marker files exist, then loads the
        /// stored markers into each measurement, applies mutate, saves, and recalculates only if
        /// mutate returned true. When not persistable, mutate changes the in-memory measurement
        /// markers only, and nothing is saved or recalculated.
        /// </summary>
        private void PersistActiveCalculationMarkerEdit(Func<Measurement, bool> mutate)
        {
            if (!IsCalculationScopeActive)
            {
                return;
            }

            var project = _projectService?.CurrentProject;
            if (project == null)
            {
                return;
            }

            var calculation = _activeMarkerCalculation;
            var saveToDisk = IsCalculationScopePersistable;
            if (saveToDisk)
            {
                CalculationMarkerStore.EnsureMarkerFiles(project, calculation);
            }

            foreach (var measurement in CalculationMarkerStore.GetParticipatingMeasurements(project, calculation))
            {
                // Initialising first ensures measurement.Markers is populated before mutate reads
                // or edits it.
                if (!measurement.Initialized)
                {
                    measurement.Initialize();
                }

                // A measurement whose calculation markers fail to load is skipped entirely: it is
                // neither mutated nor saved.
                if (saveToDisk && !CalculationMarkerStore.TryLoadMarkers(project, calculation, measurement))
                {
                    continue;
                }

                var changed = mutate(measurement);
                if (saveToDisk)
                {
                    // Saved even when mutate reported no change, but recalculated only when it
                    // changed something.
                    CalculationMarkerStore.SaveMarkers(project, calculation, measurement, measurement.Markers);
                    if (changed)
                    {
                        MarkerCalculation.LoadAndCalculateMarkers(measurement, calculation: calculation, project: project);
                    }
                }
            }
        }

        /// <summary>
        /// Switches Markers between the project setup and a calculation's setup, and does nothing
        /// if the scope is unchanged. Example: project markers A and B, and calculation C with an
        /// empty MarkerSetup. Selecting C seeds C.MarkerSetup from A and B, stashes the project
        /// list and rebuilds Markers from C's definitions. Selecting null afterwards first syncs C,
        /// then restores the stashed A, B list.
        /// </summary>
        private void ApplyMarkerScope(Calculation calculation)
        {
            if (_activeMarkerCalculation == calculation)
            {
                return;
            }

            // When leaving one calculation for another or for none, the outgoing calculation's
            // edits are copied into its setup first. When leaving project scope, the project list
            // is stashed so it can be restored later.
            if (IsCalculationScopeActive)
            {
                SyncActiveCalculationSetup();
            }
            else
            {
                _projectMarkers = Markers;
            }

            if (calculation == null)
            {
                _activeMarkerCalculation = null;
                Markers = _projectMarkers ?? new List<Marker>();
            }
            else
            {
                // A calculation with no setup of its own starts as a copy of the project setup.
                if (calculation.MarkerSetup == null || calculation.MarkerSetup.Count == 0)
                {
                    calculation.MarkerSetup = (_projectMarkers ?? Markers)
                        .Select(MarkerDefinition.FromMarker)
                        .Where(d => d != null)
                        .ToList();
                }

                _activeMarkerCalculation = calculation;
                Markers = calculation.MarkerSetup.Select(d => d.ToMarker()).ToList();
            }

            // Raised explicitly as well as by the setter so bindings refresh. Views are then told
            // through the reload message while the current plot selection is kept.
            RaisePropertyChanged(() => Markers);
            PublishMarkersReloadedAndMaintainSelectedMarker();
        }

        /// <summary>
        /// Drops the scope without syncing. It is used when the current project changes, so the
        /// previous project's calculation is not written into.
        /// </summary>
        private void ResetMarkerScope()
        {
            _activeMarkerCalculation = null;
            _projectMarkers = null;
        }
        public Marker TriggerAudioRecordingMarker
        {
            get => _triggerAudioRecordingMarker;
            set => SetProperty(ref _triggerAudioRecordingMarker, value);
        }
        /// <summary>
        /// Settings keys are suffixed with a zero-based index by SaveMarkersToPhone and
        /// LoadMarkerSetup, for example "MarkerSetupName0" and "MarkerSetupColor0" for the first
        /// marker.
        /// </summary>
        public static readonly string MarkerSetupNameKey = "MarkerSetupName";
        public static readonly string MarkerSetupTypeKey = "MarkerSetupType";
        public static readonly string MarkerSetupColorKey = "MarkerSetupColor";
        public static readonly string MarkerSetupPreTriggerKey = "MarkerSetupPreTrigger";
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand MarkerPressedCommand => _markerPressedCommand ?? (_markerPressedCommand = new MvxCommand<Marker>(MarkerPressed));

        public bool ShowToolbar
        {
            get => _showToolbar;
            set => SetProperty(ref _showToolbar, value);
        }

        /// <summary>
        /// Set from the master device's TriggeredAudioState being Unknown, so the view can show
        /// that state separately from on or off.
        /// </summary>
        public bool TriggeredAudioStateIsUnknown
        {
            get => _triggeredAudioStateIsUnknown;
            set => SetProperty(ref _triggeredAudioStateIsUnknown, value);
        }

        public Marker LastSelectedMarker
        {
            get => _lastSelectedMarker;
            set => SetProperty(ref _lastSelectedMarker, value);
        }

        /// <summary>
        /// The upload service is resolved from the IoC container for every application except
        /// Noise, where it stays null. Any null dependency, including that one, makes the
        /// constructor return before storing anything, so no field is set, no handler is attached
        /// and DefaultMarkerColors stays empty.
        /// </summary>
        public MarkerService(IProjectService projectService, IMeasurementService measService, IMultiWebXiService webXi, IVisibleParametersService visibleParametersService, IMvxTextProvider textProvider, Cheesebaron.MvxPlugins.Settings.ISettings settings, IAppDetails appDetails, IMvxMessenger messenger, IEnvImportService importService)
        {
            var uploadService = appDetails?.BkApplication != BkApplication.Noise
                ? Mvx.IoCProvider.Resolve<IEnvUploadService>()
                : null;
            if (projectService == null || measService == null || webXi == null || uploadService == null ||
                visibleParametersService == null || textProvider == null || settings == null ||
                importService == null || appDetails == null || messenger == null)
            {
                return;
            }

            // TryResolve leaves _userDialogs null when no dialog service is registered.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _uploadService = uploadService;

            _textProvider = textProvider;
            _messenger = messenger;
            _visibleParametersService = visibleParametersService;
            // Wires the service to its event sources: visible parameters, project changes,
            // measurement state, device events and import. It only reacts through these handlers
            // and its public methods.
            _visibleParametersService.PropertyChanged += VisibleParametersChanged;
            _projectService = projectService;
            _projectService.PropertyChanged += ProjectService_PropertyChanged;
            _measService = measService;
            measService.OnMeasurementState += MeasService_OnMeasurementState;
            _webXi = webXi;
            _webXi.Master.CouldNotStartMeasuringEvent += CouldNotStartMeasuring;
            _webXi.Master.OnTriggeredAudioRecordingChanged += OnTriggeredAudioRecordingChanged;
            _webXi.Master.OnConfigurationChanged += OnConfigurationChanged;
            _webXi.Master.OnDisconnected += OnDisconnected;
            _settings = settings;
            _appDetails = appDetails;
            _importService = importService;
            _importService.UpdateMarkersOnSlm += UpdateMarkersOnSlmAfterImport;

            _appDetails = appDetails;

            // Outside the App environment the CurrentProject handler is run directly. With a
            // current project set, this subscribes to it and clears Markers.
            if (_appDetails.BkEnvironment == BkEnvironment.App) //Only load in app, when loading data, db will be ready
            {
                LoadMarkerSetup();
            }
            else
            {
                ProjectService_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs("CurrentProject"));
            }
            {
                // The first four colours are the same as those of the default setup in
                // GetDefaultMarkerSetup. GetNewMarkerBrush therefore moves past them while the
                // default markers exist.
                DefaultMarkerColors.Add(Color.FromArgb(218, 165, 32));
                DefaultMarkerColors.Add(Color.FromArgb(35, 155, 219));
                DefaultMarkerColors.Add(Color.FromArgb(146, 185, 56));
                DefaultMarkerColors.Add(Color.FromArgb(196, 45, 31));
                DefaultMarkerColors.Add(BKColors.SecondaryPurple);
                DefaultMarkerColors.Add(BKColors.SecondaryBottle);
                DefaultMarkerColors.Add(BKColors.SecondaryCoral);
                DefaultMarkerColors.Add(BKColors.SecondaryIce);
                DefaultMarkerColors.Add(BKColors.SecondaryMarsh);
                DefaultMarkerColors.Add(BKColors.SecondaryNight);
                DefaultMarkerColors.Add(BKColors.SecondarySand);
                DefaultMarkerColors.Add(BKColors.SecondarySky);
                DefaultMarkerColors.Add(BKColors.SecondarySummer);
                DefaultMarkerColors.Add(BKColors.SecondaryTeal);
                DefaultMarkerColors.Add(BKColors.PrimaryLightBlue);
                DefaultMarkerColors.Add(BKColors.PrimaryLogoBlue);
            }
        }

        /// <summary>
        /// Clearing the trigger marker removes it from the toolbar until the configuration allows
        /// it again.
        /// </summary>
        private void OnDisconnected(object sender, System.EventArgs e)
        {
            TriggerAudioRecordingMarker = null;
        }

        /// <summary>
        /// Reacts only in the App environment with the toolbar shown, a non-null node path and a
        /// master device of type "2255". When either audio-quality node changes, its new value is
        /// combined with the current value of the other node to decide whether the trigger-audio
        /// marker should exist.
        /// </summary>
        private void OnConfigurationChanged(object sender, NodeEventArgs e)
        {
            var node = e.Node;
            if (_appDetails.BkEnvironment != BkEnvironment.App || !ShowToolbar || Markers == null || node == null ||
                node?.Path == null)
            {
                return;
            }
            if (_webXi.Master.DORRIBEXDeviceInformation.Type == "2255")
            {
                if (node.Path.Contains("AudioRecordingListenQuality"))
                {
                    var analysisQuality = _webXi.Master.DORRIBEXConfiguration.FindItemFromName("AudioRecordingAnalysisQuality");
                    // The marker should exist when one quality is Standard and the other is not
                    // None. For example, listen Standard with analysis None gives false, so the
                    // marker is cleared; listen Standard with analysis Standard gives true.
                    if ((Convert.ToInt32(node.Value) == (int)TriggeredAudioQuality.Standard && analysisQuality != null && Convert.ToInt32(analysisQuality.Value) != (int)TriggeredAudioQuality.None) ||
                        (Convert.ToInt32(node.Value) != (int)TriggeredAudioQuality.None && analysisQuality != null && Convert.ToInt32(analysisQuality.Value) == (int)TriggeredAudioQuality.Standard))
                    {

                        // An existing marker is kept rather than recreated, so its IsActive state
                        // survives repeated configuration events.
                        if (TriggerAudioRecordingMarker == null)
                        {
                            TriggerAudioRecordingMarker = new Marker()
                            {
                                Name = "TriggerAudioRecording",
                                MarkerBrush = BKColors.BrandDarkGreenDark,
                                MarkerType = BKMarkerType.None
                            };
                            RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));
                        }
                    }
                    else
                    {
                        TriggerAudioRecordingMarker = null;
                        RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));

                    }

                }
                else if (node.Path.Contains("AudioRecordingAnalysisQuality"))
                {
                    // Mirror of the branch above with the two node roles swapped; the rule is the
                    // same.
                    var analysisQuality = _webXi.Master.DORRIBEXConfiguration.FindItemFromName("AudioRecordingListenQuality");
                    if ((Convert.ToInt32(node.Value) == (int)TriggeredAudioQuality.Standard && analysisQuality != null && Convert.ToInt32(analysisQuality.Value) != (int)TriggeredAudioQuality.None) ||
                        (Convert.ToInt32(node.Value) != (int)TriggeredAudioQuality.None && analysisQuality != null && Convert.ToInt32(analysisQuality.Value) == (int)TriggeredAudioQuality.Standard))
                    {

                        if (TriggerAudioRecordingMarker == null)
                        {
                            TriggerAudioRecordingMarker = new Marker()
                            {
                                Name = "TriggerAudioRecording",
                                MarkerBrush = BKColors.BrandDarkGreenDark,
                                MarkerType = BKMarkerType.None
                            };
                            RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));
                        }
                    }
                    else
                    {
                        TriggerAudioRecordingMarker = null;
                        RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));

                    }

                }
            }
        }

        /// <summary>
        /// Copies the device's triggered-audio state into the trigger marker: Started makes it
        /// active, and any other state makes it inactive. Unknown is additionally exposed through
        /// TriggeredAudioStateIsUnknown. Nothing happens while the trigger marker does not exist.
        /// </summary>
        private void OnTriggeredAudioRecordingChanged(object sender, EventArgs e)
        {
            if (_appDetails.BkEnvironment != BkEnvironment.App || !ShowToolbar || _webXi == null || _webXi.Master == null)
            {
                return;
            }

            if (_webXi.Master.DORRIBEXDeviceInformation?.Type == "2255") //See OnConfigurationChanged
            {
                if (TriggerAudioRecordingMarker != null)
                {
                    var value = _webXi.Master.TriggeredAudioState == TriggeredAudioState.Started;
                    TriggeredAudioStateIsUnknown = _webXi.Master.TriggeredAudioState == TriggeredAudioState.Unknown;
                    TriggerAudioRecordingMarker.IsActive = value;
                    RaisePropertyChanged(nameof(TriggeredAudioStateIsUnknown));
                    RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));
                }
            }
        }

        /// <summary>
        /// Reads indexed settings keys starting at 0 and stops at the first missing name key, so
        /// keys 0 to 5 give six markers. When index 0 is missing, the four default markers are used
        /// and written back so the next start finds them.
        /// </summary>
        private void LoadMarkerSetup()
        {

            if (_settings.Contains($"{MarkerSetupNameKey}0", false))
            {
                var i = 0;
                // Cleared in place before refilling, so markers from any earlier load do not
                // remain.
                Markers.Clear();
                while (_settings.Contains($"{MarkerSetupNameKey}{i}", false))
                {
                    var name = _settings.GetValue<string>($"{MarkerSetupNameKey}{i}", null, false);
                    var type = _settings.GetValue<string>($"{MarkerSetupTypeKey}{i}", null, false);
                    var color = _settings.GetValue<string>($"{MarkerSetupColorKey}{i}", null, false);
                    var pretrigger = _settings.GetValue<int>($"{MarkerSetupPreTriggerKey}{i}",0, false);
                    Markers.Add(new Marker(null, name,type,color,"",pretrigger));
                    i++;
                }

                // Writing the defaults back also deletes the leftover indexed keys, because
                // SaveMarkersToPhone removes every index past the new count.
                if (Markers.Count < 4) //corrupted older version
                {
                    Markers = GetDefaultMarkerSetup();
                    SaveMarkersToPhone();
                }



            }
            else
            {
                Markers = GetDefaultMarkerSetup();
                SaveMarkersToPhone();
            }
        }

        /// <summary>
        /// Rebuilds markers from the project's flat MarkerSettings list, where each marker takes
        /// consecutive entries: name, type, colour and, if any entry name contains "PreTrigger", a
        /// pre-trigger. With four fields per marker, entry 9 gives DivRem(9,4) = marker 2, field 1,
        /// so it sets a type. With three fields, entry 9 is marker 3, field 0, so it sets a name.
        /// </summary>
        public List<Marker> GetProjectMarkerSetup()
        {
            var markers = new List<Marker>();
            var projectMarkerSettings = _projectService.CurrentProject.MarkerSettings;

            // A project that has measurements but null settings gets the default markers. The
            // check below then returns them as they are, while a project with neither measurements
            // nor settings gets an empty list.
            if (_projectService.CurrentProject.Measurements.Count != 0 && projectMarkerSettings == null)
            {
                markers = GetDefaultMarkerSetup();
            }

            if (projectMarkerSettings == null || projectMarkerSettings.Count == 0)
            {
                return markers;
            }

            Mvx.IoCProvider.TryResolve(out IMvxTextProvider textProvider);

            var includesPreTriggers = projectMarkerSettings.Any(c => c.Name.Contains("PreTrigger"));
            var iterations = includesPreTriggers ? 4 : 3;
            for (var i = 0; i < projectMarkerSettings.Count; i++)
            {
                var markerIndex = Math.DivRem(i, iterations, out var valueIndex);
                // A new Marker is appended when a group's first entry is reached, so markers
                // appear in the order of the settings list.
                if (markerIndex >= markers.Count)
                {
                    markers.Add(new Marker());
                }
                var marker = markers[markerIndex];
                switch (valueIndex)
                {
                    case 0:
                        marker.Name = projectMarkerSettings[i].Value;
                        break;
                    case 1:
                        // A type or pre-trigger that does not parse leaves the marker's default
                        // value in place; name and colour are taken as stored.
                        if (Enum.TryParse(projectMarkerSettings[i].Value, out BKMarkerType markerType))
                        {
                            marker.MarkerType = markerType;
                        }
                        break;
                    case 2:
                        marker.MarkerBrushStr = projectMarkerSettings[i].Value;
                        break;
                    case 3:
                        if (int.TryParse(projectMarkerSettings[i].Value, out var pretrigger))
                        {
                            marker.PreTrigger = pretrigger;
                        }
                        break;
                }

            }
            return markers;
        }

        /// <summary>
        /// Version 0 gives fixed English names with Ambient, Background, Residual and Exclude
        /// types. Any other version, including the default -1, gives localised names with three
        /// None markers and one Exclude. Both produce exactly four markers with the same four
        /// colours, which is the count LoadMarkerSetup and the Count == 4 checks elsewhere accept.
        /// </summary>
        public static List<Marker> GetDefaultMarkerSetup(int version = -1)
        {
            Mvx.IoCProvider.TryResolve(out IMvxTextProvider textProvider);
            var defaultMarkers = new List<Marker>();
            switch (version)
            {
                case 0:
                    
                    defaultMarkers.Add(new Marker()
                    {
                        Name = "Marker 1",
                        MarkerBrush = Color.FromArgb(218, 165, 32),
                        MarkerType = BKMarkerType.Ambient,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = "Marker 2",
                        MarkerBrush = Color.FromArgb(35, 155, 219),
                        MarkerType = BKMarkerType.Background,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = "Marker 3",
                        MarkerBrush = Color.FromArgb(146, 185, 56),
                        MarkerType = BKMarkerType.Residual,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = "Marker 4",
                        MarkerBrush = Color.FromArgb(196, 45, 31),
                        MarkerType = BKMarkerType.Exclude,
                    });
                    break;

                default:
                    // A missing text provider, or a GetText call that returns null, falls back to
                    // the fixed English name through the null-coalescing operator.
                    defaultMarkers.Add(new Marker()
                    {
                        Name = textProvider?.GetText("", "", "Marker1") ?? "Marker 1",
                        MarkerBrush = Color.FromArgb(218, 165, 32),
                        MarkerType = BKMarkerType.None,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = textProvider?.GetText("", "", "Marker2") ?? "Marker 2",
                        MarkerBrush = Color.FromArgb(35, 155, 219),
                        MarkerType = BKMarkerType.None,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = textProvider?.GetText("", "", "Marker3") ?? "Marker 3",
                        MarkerBrush = Color.FromArgb(146, 185, 56),
                        MarkerType = BKMarkerType.None,
                    });
                    defaultMarkers.Add(new Marker()
                    {
                        Name = textProvider?.GetText("", "", "Exclude") ?? "Exclude",
                        MarkerBrush = Color.FromArgb(196, 45, 31),
                        MarkerType = BKMarkerType.Exclude,
                    });
                    break;

            }
            return defaultMarkers;
        }

        /// <summary>
        /// Write-only. Setting it recomputes toolbar visibility, and landscape hides the toolbar.
        /// </summary>
        private bool _landscape;
        public bool Landscape
        {
            set
            {
                _landscape = value;
                ShowToolbar = ShowMarkerToolbar();
                RaisePropertyChanged(nameof(ShowToolbar));
            }
        }

        /// <summary>
        /// Only EnableProfile changes affect toolbar visibility; other parameter changes are
        /// ignored.
        /// </summary>
        private void VisibleParametersChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {

            if (e.PropertyName != "EnableProfile")
            {
                return;
            }
            ShowToolbar = ShowMarkerToolbar();

        }



        /// <summary>
        /// Hides the toolbar in landscape, in any application other than Enviro, or when a result
        /// is loaded. If the profile is disabled, the toolbar is also hidden, and any active
        /// markers are first stopped and cleared. Callers therefore change measurement state as a
        /// side effect whenever they recompute visibility.
        /// </summary>
        private bool ShowMarkerToolbar()
        {
            if (_landscape || _appDetails.BkApplication != BkApplication.Enviro || _measService.MeasurementState == MeasurementState.ResultLoaded)
            {
                return false;
            }
            if (!_visibleParametersService.EnableProfile)
            {
                if (Markers.Any(m => m.IsActive))
                {
                    StopAndClearMarkersFromMeasurement();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Turns off every setup marker without recording end times, empties the queue of markers
        /// pressed before the measurement existed, and clears the current measurement's markers.
        /// </summary>
        private void StopAndClearMarkersFromMeasurement()
        {
            foreach (var marker in Markers)
            {
                // IsActive is set directly here rather than through StopMarker, so no span is
                // closed and no upload is started.
                marker.IsActive = false; //Stop audio from starting automatically
            }

            lock (_missingMarkers)
            {
                _missingMarkers.Clear();
            }

            _projectService?.CurrentProject?.CurrentMeasurement.ClearMarkers();
        }

        /// <summary>
        /// Reacts only when a non-null CurrentProject is set. It moves the subscription to the new
        /// project and drops any calculation scope. In the App environment it adopts the project's
        /// stored setup only when that setup holds exactly four markers, and otherwise keeps the
        /// current Markers.
        /// </summary>
        private void ProjectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "CurrentProject" || _projectService.CurrentProject == null)
            {
                return;
            }
            _projectPropertiesChangedSubscription?.Dispose();
            _projectPropertiesChangedSubscription =
                _projectService.CurrentProject?.PropertyChangedObservable()
                .Subscribe(CurrentProject_PropertyChanged);

            ResetMarkerScope();

            if (_appDetails.BkEnvironment == BkEnvironment.App) //Only load in app, when loading data, db will be ready
            {
                var markerSetup = _projectService.CurrentProject.ReadMarkerSettings();
                if (markerSetup.Count == 4)
                {
                    Markers = markerSetup;
                }

            }
            else
            {
                // Cleared in place, so no Markers change notification is raised here.
                Markers.Clear();
            }
        }

        /// <summary>
        /// Merges the marker setups stored in measurement files into the project setup and pushes
        /// setup changes back into the files. Example: setup [Marker 1 red] and a new file listing
        /// [Marker 1 blue, Noise]. Noise is appended to the setup, while Marker 1 stays red and
        /// that measurement's Marker 1 spans are recoloured red and recalculated.
        /// </summary>
        public void UpdateMarkers(List<Measurement> newMeasurements = null)
        {
            if (newMeasurements != null && IsCalculationScopeActive && _projectService?.CurrentProject != null)
            {
                // Clears the selected calculation before merging newly added measurements, so the
                // merge below works on the project setup.
                _projectService.CurrentProject.SelectedCalculation = null;
            }

            // Because && binds tighter than ||, the merge starts from an empty list when every
            // project measurement is among the new ones, or when the project has none. Otherwise
            // it starts from a copy of the project setup.
            var measurements = _projectService.CurrentProject.Measurements;
            // Store a copy so the collection does not change while updating
            var markers = newMeasurements != null && measurements.All(m => newMeasurements.Contains(m)) || !measurements.Any()
                ? new List<Marker>()
                : new List<Marker>(ProjectMarkers);

            var markersChanged = false;
            foreach (var meas in measurements)
            {
                // When specific measurements are given, only their files are merged; the others
                // are left out of this loop.
                if (newMeasurements != null && !newMeasurements.Contains(meas))
                {
                    //If new measurements were added, we only need to update these measurements
                    continue;
                }
                var measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                foreach (var marker in measMarkers)
                {
                    var markerSetupMarker = markers.FirstOrDefault(m => m.Name == marker.Name);
                    if (markerSetupMarker == null)
                    {
                        markers.Add(marker); //this is a new marker that needs to be added to the setup
                    }
                    else //an update to the marker setup has been made, apply the same changes to all measurements
                    {
                        // Colours are compared through ToArgb, so two Color values with the same
                        // channels count as equal even if they were created differently.
                        if (markerSetupMarker.MarkerBrush.ToArgb() != marker.MarkerBrush.ToArgb() || markerSetupMarker.MarkerType != marker.MarkerType)
                        {
                            marker.MarkerBrush = markerSetupMarker.MarkerBrush;
                            marker.MarkerType = markerSetupMarker.MarkerType;

                            // Initialising ensures meas.Markers holds the recorded spans before
                            // they are recoloured.
                            if (!meas.Initialized)
                            {
                                meas.Initialize();
                            }
                            var markerList = meas.Markers.Where(m => m.Name == marker.Name);
                            foreach (var markerInMeas in markerList)
                            {
                                markerInMeas.MarkerBrush = markerSetupMarker.MarkerBrush; ;
                                markerInMeas.MarkerType = markerSetupMarker.MarkerType;
                            }
                            markersChanged = true;
                        }

                    }
                }
            }

            //In case the marker settings is empty, add default project marker setup, which should exist
            if (markers.Count == 0 && _projectService.CurrentProject != null)
            {
                // Falls back to the setup stored in the project when no file contributed any
                // marker.
                markers = GetProjectMarkerSetup();
            }

            SetProjectMarkers(markers);

            // Files are rewritten only for new measurements, or for all measurements when the
            // merge changed a colour or type. Untouched measurements keep their files.
            foreach (var meas in measurements)
            {
                bool isNewMeasurement = newMeasurements != null && newMeasurements.Contains(meas);
                if (markersChanged || isNewMeasurement)
                {
                    //for new measurement save marker file
                    if (isNewMeasurement)
                    {
                        MarkerCalculation.LoadAndCalculateMarkers(meas);
                    }

                    PELTAVELStorageService.SaveMarkers(meas, markers);

                    if (!isNewMeasurement) //For new measurement we need to save marker file first, to be able to calculate (as MarkerCalculation needs marker file to read marker settings)
                    {
                        MarkerCalculation.LoadAndCalculateMarkers(meas);
                    }

                }
            }

            PublishMarkersReloadedAndMaintainSelectedMarker();
        }

        /// <summary>
        /// Remembers the plot's selected marker unless it is being edited, publishes the reload
        /// message, then assigns the remembered value back. The selection therefore ends as it was
        /// before publishing, or null if the marker was in edit mode.
        /// </summary>
        private void PublishMarkersReloadedAndMaintainSelectedMarker()
        {
            if (_plotService == null)
            {
                Mvx.IoCProvider.TryResolve(out _plotService);
            }

            var selectedMarker = _plotService?.SelectedMarker != null && !_plotService.SelectedMarker.Edit
                ? _plotService.SelectedMarker
                : null;
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));

            if (_plotService != null)
            {
                _plotService.SelectedMarker = selectedMarker;
            }
        }

        /// <summary>
        /// Example: with the four default markers present, the first four colours are taken, so the
        /// fifth colour in the list is returned. When no colour qualifies, FirstOrDefault yields an
        /// empty Color, which IsEmpty detects.
        /// </summary>
        public Color GetNewMarkerBrush(IEnumerable<Color> usedCalculationColors = null)
        {
            // Picks the first default colour that no marker uses and that is not in
            // usedCalculationColors. If every colour is taken, the last one is used.
            var brush = DefaultMarkerColors.FirstOrDefault(c => Markers.All(m => m.MarkerBrush.ToArgb() != c.ToArgb()) && (usedCalculationColors == null || !usedCalculationColors.Contains(c)));
            return brush.IsEmpty ? DefaultMarkerColors.Last() : brush;
        }

        /// <summary>
        /// Tries "&lt;prefix&gt; 1", "&lt;prefix&gt; 2" and so on until a name is unused. For
        /// example, with "Marker 1" and "Marker 3" present it returns "Marker 2". The prefix is the
        /// localised "Marker" text.
        /// </summary>
        private string GetNewMarkerName()
        {
            var markerName = _textProvider?.GetText("", "", "Marker");
            var index = 1;
            string name = $"{markerName} {index}";
            while (true)
            {
                if (Markers.All(m => !m.Name.Equals(name)))
                {
                    return name;
                }
                name = $"{markerName} {++index}";
            }
        }

        /// <summary>
        /// A default Color argument means no colour was chosen, and GetNewMarkerBrush picks one. In
        /// calculation scope only Markers and the calculation setup change. In project scope the
        /// same Marker object is also appended to the marker file of every initialised measurement,
        /// and the project is flagged dirty.
        /// </summary>
        public void AddMarkerType(string name = null, Color color = new Color())
        {
            var markerToAdd = new Marker
            {
                Name = name ?? GetNewMarkerName(),
                MarkerType = BKMarkerType.None,
                MarkerBrush = color == new Color()? GetNewMarkerBrush(): color
            };
            if (IsCalculationScopeActive)
            {
                Markers.Add(markerToAdd);
                SyncActiveCalculationSetup();
            RaisePropertyChanged(nameof(Markers));
                PublishMarkersReloadedAndMaintainSelectedMarker();
                return;
            }

            Markers.Add(markerToAdd);
            // The reload message goes out before the measurement files are written.
            PublishMarkersReloadedAndMaintainSelectedMarker();

            //Add marker to all project measurements
            var measurements = _projectService.CurrentProject.Measurements;
            // Uninitialised measurements are skipped, as the existing comment notes, so their
            // files receive the new marker later.
            foreach (var meas in measurements.Where(m => m.Initialized)) //No need to introduce scheme for non-initialized meas (LoadMarkerSetup() will be called when initializing)
            {
                var markers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                markers.Add(markerToAdd);
                PELTAVELStorageService.SaveMarkers(meas, markers);
            }
            RaisePropertyChanged(nameof(Markers));
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Returns without changes when the name is unknown, or when the type is unchanged and the
        /// colour is either empty or the same. An empty colour means keep the current colour, so
        /// only the type changes.
        /// </summary>
        public void ChangeMarker(string name, Color color, BKMarkerType markerType)
        {
            var marker = Markers.FirstOrDefault(m => m.Name.Equals(name));
            if (marker == null || (color.IsEmpty || marker.MarkerBrush == color) && marker.MarkerType == markerType)
            {
                return;
            }

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ChangingMarker", new
            {
                Property = marker.Id.ToString(),
                Type = marker.MarkerType.ToString(),
                NewType = markerType.ToString(),
                CurrentColour = marker.MarkerBrush.ToRgbString(),
                NewColour = color.ToRgbString(),
                UsageTime = marker.ElapsedTime
            }));
            // Captured before the type is overwritten, because recalculation below depends on
            // whether the marker was Exclude before the change.
            var wasExludeMarker = marker.MarkerType == BKMarkerType.Exclude;

            marker.MarkerBrush = color.IsEmpty ? marker.MarkerBrush : color;
            marker.MarkerType = markerType;

            if (IsCalculationScopeActive)
            {
                SyncActiveCalculationSetup();
                // The same name is passed twice, so the calculation's definitions get the new type
                // and colour without being renamed.
                SyncActiveCalculationMarkerReferences(name, name);
                PersistActiveCalculationMarkerEdit(measurement =>
                {
                    var markerList = measurement.Markers.Where(m => m.Name == name).ToList();
                    foreach (var markerInMeas in markerList)
                    {
                        markerInMeas.MarkerBrush = marker.MarkerBrush;
                        markerInMeas.MarkerType = markerType;
                    }

                    return markerList.Any();
                });
                RaisePropertyChanged(nameof(Markers));
                PublishMarkersReloadedAndMaintainSelectedMarker();
                return;
            }

            // For each measurement whose file lists this marker, the file copy and the loaded
            // spans are updated and the file is saved. Recalculation happens only when spans exist
            // and the change moves the marker into or out of Exclude.
            var measurements = _projectService.CurrentProject.Measurements;
            foreach (var meas in measurements)
            {
                var markers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                var markerInMeasurment = markers.FirstOrDefault(m => m.Name.Equals(name));
                if (markerInMeasurment != null)
                {
                    markerInMeasurment.MarkerBrush = marker.MarkerBrush;
                    markerInMeasurment.MarkerType = markerType;

                    if (!meas.Initialized)
                    {
                        meas.Initialize();
                    }
                    var markerList = meas.Markers.Where(m => m.Name == marker.Name);
                    foreach (var markerInMeas in markerList)
                    {
                        markerInMeas.MarkerBrush = marker.MarkerBrush;
                        markerInMeas.MarkerType = markerType;
                    }
                    PELTAVELStorageService.SaveMarkers(meas, markers);

                    if (markerList.Any())
                    {
                        //If the marker is changed from exclude to another type the measurment needs to be recalculated
                        if (wasExludeMarker && markerType != BKMarkerType.Exclude)
                        {
                            MarkerCalculation.LoadAndCalculateMarkers(meas);
                        }

                        //If the marker is changed to exclude the measurment needs to be recalculated
                        else if (!wasExludeMarker && markerType == BKMarkerType.Exclude)
                        {
                            // When a marker becomes Exclude, the changed marker is passed so the
                            // calculation can use it.
                            MarkerCalculation.LoadAndCalculateMarkers(meas, markerInMeasurment);
                        }
                    }

                }
            }

            RaisePropertyChanged(nameof(Markers));
            PublishMarkersReloadedAndMaintainSelectedMarker();
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Removes a marker from the setup and from every measurement. In calculation scope only
        /// the calculation's setup and files change. In project scope each file that lists the
        /// marker drops it, its spans are removed, and the measurement is recalculated when the
        /// deleted marker was Exclude. The setup entry is removed only after the files are updated.
        /// </summary>
        public void DeleteMarker(string markerName)
        {
            var markerToDelete = Markers.FirstOrDefault(m => m.Name.Equals(markerName));
            if (markerToDelete == null)
            {
                return;
            }

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingMarker", new
            {
                Property = markerToDelete.Id.ToString(),
                Type = markerToDelete.MarkerType.ToString(),
                UsageTime = markerToDelete.ElapsedTime
            }));

            if (IsCalculationScopeActive)
            {
                Markers.Remove(markerToDelete);
                SyncActiveCalculationSetup();
                PersistActiveCalculationMarkerEdit(measurement =>
                {
                    if (!measurement.Markers.Any(m => m.Name == markerName))
                    {
                        return false;
                    }

                    measurement.RemoveMarkers(m => m.Name == markerName);
                    return true;
                });
                RaisePropertyChanged(nameof(Markers));
                if (_plotService != null && _plotService.SelectedMarker == markerToDelete)
                {
                    _plotService.SelectedMarker = null;
                }
                PublishMarkersReloadedAndMaintainSelectedMarker();
                return;
            }

            var measurements = _projectService.CurrentProject.Measurements;
            //Delete from all measurements (including already initialized)
            foreach (var meas in measurements)
            {
                var markers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                var markerInMeasurment = markers.FirstOrDefault(m => m.Name.Equals(markerName));
                if (markerInMeasurment != null)
                {
                    markers.Remove(markerInMeasurment);

                    if (!meas.Initialized)
                    {
                        meas.Initialize();
                    }
                    if (meas.Markers.Any(m => m.Name == markerName))
                    {
                        meas.RemoveMarkers(m => m.Name == markerName);
                        PELTAVELStorageService.SaveMarkers(meas, markers);
                        // Exclude spans affect the calculated results, so removing one triggers a
                        // recalculation; removing other types only rewrites the file.
                        if (markerToDelete.MarkerType == BKMarkerType.Exclude)
                        {
                            MarkerCalculation.LoadAndCalculateMarkers(meas);
                        }
                    }
                    else //Measurment has no markers with this name, just save the new marker setup in the file
                    {
                        PELTAVELStorageService.SaveMarkers(meas, markers);
                    }
                }
            }
            Markers.Remove(markerToDelete);
            RaisePropertyChanged(nameof(Markers));
            if (_plotService.SelectedMarker == markerToDelete)
            {
                _plotService.SelectedMarker = null;
            }
            PublishMarkersReloadedAndMaintainSelectedMarker();
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Like DeleteMarker, but the marker stays in Markers, so the toolbar keeps the button
        /// while all recorded spans and measurement-file entries with that name are removed. In
        /// calculation scope the setup is not synced, because it does not change.
        /// </summary>
        public void ClearMarker(string markerName)
        {
            var markerToDelete = Markers.FirstOrDefault(m => m.Name.Equals(markerName));
            if (markerToDelete == null)
            {
                return;
            }

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ClearingMarker", new
            {
                Property = markerToDelete.Id.ToString(),
                Type = markerToDelete.MarkerType.ToString(),
                UsageTime = markerToDelete.ElapsedTime
            }));

            if (IsCalculationScopeActive)
            {
                PersistActiveCalculationMarkerEdit(measurement =>
                {
                    if (!measurement.Markers.Any(m => m.Name == markerName))
                    {
                        return false;
                    }

                    measurement.RemoveMarkers(m => m.Name == markerName);
                    return true;
                });
                if (_plotService != null && _plotService.SelectedMarker == markerToDelete)
                {
                    _plotService.SelectedMarker = null;
                }
                PublishMarkersReloadedAndMaintainSelectedMarker();
                return;
            }

            var measurements = _projectService.CurrentProject.Measurements;
            //Delete from all measurements (including already initialized)
            foreach (var meas in measurements)
            {
                var markers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                var markerInMeasurment = markers.FirstOrDefault(m => m.Name.Equals(markerName));
                if (markerInMeasurment != null)
                {
                    markers.Remove(markerInMeasurment);
                    if (!meas.Initialized)
                    {
                        meas.Initialize();
                    }

                    if (meas.Markers.Any(m => m.Name == markerName))
                    {
                        meas.RemoveMarkers(m => m.Name == markerName);
                        PELTAVELStorageService.SaveMarkers(meas, markers);
                        // As in DeleteMarker, only clearing Exclude spans requires recalculation.
                        if (markerToDelete.MarkerType == BKMarkerType.Exclude)
                        {
                            MarkerCalculation.LoadAndCalculateMarkers(meas);
                        }
                    }
                    else //Measurment has no markers with this name, just save the new marker setup in the file
                    {
                        PELTAVELStorageService.SaveMarkers(meas, markers);
                    }
                }
            }
            if (_plotService.SelectedMarker == markerToDelete)
            {
                _plotService.SelectedMarker = null;
            }
            PublishMarkersReloadedAndMaintainSelectedMarker();
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// If newName is unused, the marker is renamed in place. If another marker already has
        /// newName, the renamed marker is removed and its spans are merged into the existing one,
        /// which the analytics record as ChangeCategory. Returns early when oldName is unknown or
        /// equals newName.
        /// </summary>
        public void RenameMarker(string oldName, string newName)
        {
            var markerToRename = Markers.FirstOrDefault(m => m.Name.Equals(oldName));
            if (markerToRename == null || oldName.Equals(newName))
            {
                return;
            }

            var existingMarker = Markers.FirstOrDefault(m => m.Name.Equals(newName));
            if (existingMarker == null)
            {
                markerToRename.Name = newName;
            }
            else
            {
                Markers.Remove(markerToRename);
            }

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "RenamingMarker", new
            {
                Property = markerToRename.Id.ToString(),
                Type = markerToRename.MarkerType.ToString(),
                ChangeCategory = existingMarker != null,
                UsageTime = markerToRename.ElapsedTime
            }));

            if (IsCalculationScopeActive)
            {
                SyncActiveCalculationSetup();
                SyncActiveCalculationMarkerReferences(oldName, newName);
                PersistActiveCalculationMarkerEdit(measurement =>
                    ChangeMarkerToExisting(oldName, newName, existingMarker, measurement));
                RaisePropertyChanged(nameof(Markers));
                PublishMarkersReloadedAndMaintainSelectedMarker();
                return;
            }

            var measurements = _projectService.CurrentProject.Measurements;
            //Rename in all measurements (including already initialized)
            var updatedMarker = false;
            // For each file that lists oldName, the entry is renamed, or on a merge replaced by
            // the existing marker unless that marker is already listed. Spans are converted, the
            // file is saved, and the measurement is recalculated only after a merge.
            foreach (var meas in measurements)
            {
                var markers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                var markerInMeasurment = markers.FirstOrDefault(m => m.Name.Equals(oldName));
                if (markerInMeasurment != null)
                {
                    updatedMarker = true;
                    if (existingMarker == null) //just rename
                    {
                        markerInMeasurment.Name = newName;
                    }
                    else
                    {
                        markers.Remove(markerInMeasurment);
                        var alreadyAddedMarker = markers.FirstOrDefault(m => m.Name.Equals(newName));
                        if (alreadyAddedMarker == null)
                        {
                            markers.Add(existingMarker);
                        }
                    }

                    if (!meas.Initialized)
                    {
                        meas.Initialize();
                    }

                    var recalculate = ChangeMarkerToExisting(oldName, newName, existingMarker, meas);

                    PELTAVELStorageService.SaveMarkers(meas, markers);
                    if (recalculate)
                    {
                        MarkerCalculation.LoadAndCalculateMarkers(meas);
                    }

                }
            }
            RaisePropertyChanged(nameof(Markers));
            // The reload message is published only when at least one measurement file held the old
            // name, but the project is flagged dirty either way.
            if (updatedMarker)
            {
                PublishMarkersReloadedAndMaintainSelectedMarker();
            }

            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// In a plain rename, each span with oldName gets newName, and the method returns false. In
        /// a merge, each old span is removed and combined with every overlapping span of the target
        /// into one span with the target's name, type and colour. Example: old span 10–20 and
        /// existing spans 5–12 and 18–25 give a single span 5–25.
        /// </summary>
        private bool ChangeMarkerToExisting(string oldName, string newName, Marker existingMarker, Measurement measurement)
        {
            var markersWithOldName = measurement.Markers.Where(m => m.Name == oldName).ToList();
            if (existingMarker == null)
            {
                foreach (var oldMarker in markersWithOldName)
                {
                    oldMarker.Name = newName;
                }
            }
            else
            {
                foreach (var oldMarker in markersWithOldName)
                {
                    var overlapStart = oldMarker.StartTime;
                    var overlapEnd = oldMarker.EndTime;
                    measurement.RemoveMarker(oldMarker, false); //Remove marker with old "wrong" name
                    var overlappedMarkers = measurement.Markers.Where(m => m.Name == existingMarker.Name
                        && MarkerCalculation.Overlaps(overlapStart, overlapEnd, m.StartTime, m.EndTime))
                        .ToList();
                    if (overlappedMarkers.Count > 0)
                    {
                        // Expand to overlap with the focused marker and all already existing overlapping markers with the same (new) name
                        var startMin = overlappedMarkers.Min(m => m.StartTime);
                        var endMax = overlappedMarkers.Max(m => m.EndTime);
                        // Keeps the earlier start and the later end, so the combined span covers
                        // the removed old span and all the overlapped target spans.
                        overlapStart = overlapStart < startMin ? overlapStart : startMin;
                        overlapEnd = overlapEnd > endMax ? overlapEnd : endMax;

                        //Remove all overlapped markers with the exisiting name
                        measurement.RemoveMarkers(m => overlappedMarkers.Contains(m));
                    }

                    // The span's DateTime ticks are reused with the measurement's TimeOffset, so
                    // the clock reading stays the same while the offset comes from the
                    // measurement.
                    measurement.AddMarker(new Marker
                    {
                        Name = existingMarker.Name,
                        MarkerType = existingMarker.MarkerType,
                        StartDateTimeOffset = new DateTimeOffset(overlapStart.Ticks, measurement.TimeOffset),
                        StartDateTimeOffsetHighRes = new DateTimeOffset(overlapStart.Ticks, measurement.TimeOffset),
                        EndDateTimeOffset = new DateTimeOffset(overlapEnd.Ticks, measurement.TimeOffset),
                        EndDateTimeOffsetHighRes = new DateTimeOffset(overlapEnd.Ticks, measurement.TimeOffset),
                        MarkerBrush = existingMarker.MarkerBrush
                    },
                        false); //recalculate all afterwards
                }

            }
            var recalculate = markersWithOldName.Any() && existingMarker != null; // only recalculate when the name actual changes
            return recalculate;
        }


        /// <summary>
        /// Returns false for a name that is not in the setup. Otherwise it checks every project
        /// measurement's loaded spans and continues through the whole list even after a match.
        /// </summary>
        public bool IsMarkerInUse(string markerName)
        {
            var marker = Markers.FirstOrDefault(m => m.Name.Equals(markerName));
            if (marker != null)
            {
                var measurements = _projectService.CurrentProject.Measurements;
                var isInUse = false;
                foreach (var meas in measurements) //Cannot just look att the list of markers in the setup, may not be initalized
                {
                    isInUse |= meas.Markers.Any(m => m.Name == markerName);
                }
                return isInUse;
            }
            return false;
        }

        /// <summary>
        /// For App with Enviro, it runs a full merge on measurement-list changes, merges only the
        /// changed measurements when loading finishes, and switches marker scope when the selected
        /// or in-progress calculation changes. In every other case it handles CurrentMeasurement
        /// instead. It replays queued presses into the new measurement, uploads if any already
        /// ended, and creates the trigger-audio marker for a "2255" device when the quality
        /// settings allow.
        /// </summary>
        private void CurrentProject_PropertyChanged(EventPattern<System.ComponentModel.PropertyChangedEventArgs> args)
        {
            if (_appDetails.BkEnvironment == BkEnvironment.App && _appDetails.BkApplication == BkApplication.Enviro)
            {
                switch (args.EventArgs.PropertyName)
                {
                    case "MeasurementsCollectionChanged":
                        if (_projectService?.CurrentProject != null && !_projectService.CurrentProject.Loading)
                        {
                            UpdateMarkers();
                        }
                        break;

                    case "Loading":
                        if (_projectService?.CurrentProject != null && !_projectService.CurrentProject.Loading)
                        {
                            UpdateMarkers(_projectService.CurrentProject.ChangedMeasurements);
                        }
                        break;

                    case "SelectedCalculation":
                        ApplyMarkerScope(_projectService?.CurrentProject?.SelectedCalculation);
                        break;
                    case "CalculationBeingCreated":
                        // A calculation being created takes precedence over the selected one, and
                        // the scope falls back to the selected calculation once creation ends.
                        ApplyMarkerScope(_projectService?.CurrentProject?.CalculationBeingCreated
                            ?? _projectService?.CurrentProject?.SelectedCalculation);
                        break;
                }
            }
            else if (args.EventArgs.PropertyName == "CurrentMeasurement")
            {
                var currentMeasurment = _projectService?.CurrentProject?.CurrentMeasurement;
                if (currentMeasurment == null)
                {
                    return;
                }

                lock (_missingMarkers)
                {
                    // Both locks are held so no press is queued, and no span is changed, while the
                    // queue is replayed.
                    lock (currentMeasurment.Markers)
                    {
                        var updateMarkersOnSlm = false;
                        foreach (var marker in _missingMarkers)
                        {
                            currentMeasurment.AddMarker(marker, true);
                            if (marker.IsActive)
                            {
                                // mark as active in the marker setup
                                var mark = Markers.FirstOrDefault(m => m.Name.Equals(marker.Name));
                                // Reactivates the setup marker with the same name, so the toolbar
                                // shows a queued marker that is still running as pressed.
                                if (mark != null)
                                {
                                    mark.IsActive = true;
                                }
                            }

                            // An EndTime of DateTime.MaxValue means the span is still open. A
                            // queued marker that was already stopped needs its finished span
                            // uploaded.
                            if (marker.EndTime != DateTime.MaxValue)
                            {
                                updateMarkersOnSlm = true;
                            }
                        }
                        if (updateMarkersOnSlm)
                        {
                            SubmitMarkersToSlm(currentMeasurment);
                        }

                        _missingMarkers.Clear();
                    }
                }

                if (_webXi?.Master?.DORRIBEXDeviceInformation.Type == "2255")
                {
                    var listenQuality = _webXi?.Master?.DORRIBEXConfiguration?.FindItemFromName("AudioRecordingListenQuality")?.Value;
                    var analysisQuality = _webXi?.Master?.DORRIBEXConfiguration?.FindItemFromName("AudioRecordingAnalysisQuality")?.Value;
                    // The same rule as in OnConfigurationChanged, with null checks because either
                    // quality node may be absent.
                    if (((listenQuality != null && Convert.ToInt32(listenQuality) == (int)TriggeredAudioQuality.Standard && analysisQuality != null && Convert.ToInt32(analysisQuality) != (int)TriggeredAudioQuality.None)) ||
                        ((analysisQuality != null && Convert.ToInt32(analysisQuality) == (int)TriggeredAudioQuality.Standard && listenQuality != null && Convert.ToInt32(listenQuality) != (int)TriggeredAudioQuality.None)))
                    {
                        if (TriggerAudioRecordingMarker == null)
                        {
                            TriggeredAudioStateIsUnknown = _webXi?.Master?.TriggeredAudioState == TriggeredAudioState.Unknown;
                            TriggerAudioRecordingMarker = new Marker()
                            {
                                Name = "TriggerAudioRecording",
                                MarkerBrush = BKColors.BrandDarkGreenDark,
                                MarkerType = BKMarkerType.None
                            };
                            RaisePropertyChanged(nameof(TriggeredAudioStateIsUnknown));
                            RaisePropertyChanged(nameof(TriggerAudioRecordingMarker));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops every active marker when a result is measured or a running measurement is reset.
        /// Toolbar visibility is recomputed on every state change.
        /// </summary>
        private void MeasService_OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            if (e.MeasurementState == MeasurementState.ResultMeasured || (e.MeasurementState == MeasurementState.Reset && e.OldMeasurementState == MeasurementState.Running))
            {
                StopAllActiveMarkers();
            }
            ShowToolbar = ShowMarkerToolbar();
        }

        /// <summary>
        /// An ordinary marker's IsActive is toggled first, and the new state decides start or stop.
        /// The trigger-audio marker is not toggled here; its IsActive follows the device through
        /// OnTriggeredAudioRecordingChanged. The press time is UTC minus the device's PhoneOffset.
        /// </summary>
        private void MarkerPressed(Marker marker)
        {
            if (marker.Name != "TriggerAudioRecording")
            {
                var time = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
                marker.IsActive = !marker.IsActive;

                if (marker.IsActive)
                {
                    StartMarker(marker, time);
                }
                else
                {
                    StopMarker(marker, time, true);
                }
            }
            else
            {
                var time = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;

                if (marker.IsActive) //Stop
                {
                    StopMarker(marker, time, false);
                }
                else
                {
                    StartMarker(marker, time);
                }
            }
        }

        /// <summary>
        /// When not measuring or paused: if disconnected, show an alert and undo the press.
        /// Otherwise the trigger marker starts measuring and triggered recording, and an ordinary
        /// marker is queued, with the first queued press also starting measuring. When measuring or
        /// paused, the trigger marker is ignored while paused, and an ordinary marker adds an open
        /// span to the current measurement.
        /// </summary>
        private void StartMarker(Marker marker, DateTime startTime)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StartingMarker", new
            {
                Type = marker.MarkerType.ToString(),
            }));
            if (_measService.MeasurementState != MeasurementState.Paused && _measService.MeasurementState != MeasurementState.Running)
            {
                if (!_webXi.Master.Connected || _webXi.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
                {
                    var alertConfig = new AlertConfig()
                    {
                        Message = _textProvider.GetText("", "", "CannotMeasureMarker"),
                        OkText = _textProvider.GetText("", "", "OK"),
                        Title = _textProvider.GetText("", "", "CannotStartMeasurement")
                    };
                    _userDialogs.Alert(alertConfig);
                    marker.IsActive = false;
                    RaisePropertyChanged(nameof(Markers));
                }
                else
                {

                    if (marker.Name == "TriggerAudioRecording")
                    {
                        _measService.StartMeasurement();
                        Task.Run(() =>
                        {
                            // Parallel.ForEach does not await the async lambdas, so the task
                            // completes once each StartStopTriggeredAudioRecording call on a
                            // connected "2255" device has started.
                            Parallel.ForEach(_webXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && i.DORRIBEXDeviceInformation.Type == "2255"), async p => await p.StartStopTriggeredAudioRecording(true).ConfigureAwait(false));
                        });
                    }
                    else
                    {
                        lock (_missingMarkers)
                        {
                            // Only the first queued press starts the measurement; later presses
                            // made before it exists are just queued.
                            if (_missingMarkers.Count == 0)
                            {
                                AnalyticsHelper.AnalyticsService?.TrackEvent(
                                   new AnalyticsModel(EventType.Action,
                                       "StartingMeasurementFromMarker",
                                       new {
                                           State = _measService.MeasurementState.ToString(),
                                           Type = marker.MarkerType.ToString()
                                       }));


                                _measService.StartMeasurement();
                            }

                            // A copy is queued so the setup marker object is never placed into a
                            // measurement. Its start time is shifted by PhoneTimeZoneOffset and
                            // stored with that same offset.
                            _missingMarkers.Add(new Marker()
                            {
                                IsActive = marker.IsActive,
                                MarkerType = marker.MarkerType,
                                RangeFunctions = marker.RangeFunctions,
                                Name = marker.Name,
                                MarkerBrush = marker.MarkerBrush,
                                StartDateTimeOffset =
                                    new DateTimeOffset((startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                                        _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset),
                                StartDateTimeOffsetHighRes = new DateTimeOffset((startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                                        _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                            });
                        }
                    }
                }
            }
            else
            {

                if (marker.Name == "TriggerAudioRecording")
                {
                    if (_measService.MeasurementState == MeasurementState.Paused)
                    {
                        RaisePropertyChanged(nameof(Markers));
                        return;
                    }
                    Task.Run(() =>
                    {
                        Parallel.ForEach(_webXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && i.DORRIBEXDeviceInformation.Type == "2255"), async p => await p.StartStopTriggeredAudioRecording(true).ConfigureAwait(false));
                    });
                }
                else
                {
                    var measurement = _projectService?.CurrentProject?.CurrentMeasurement;
                    if (measurement == null)
                    {
                        return;
                    }

                    //Check if startTime must be moved to include
                    startTime = startTime.AddSeconds(-marker.PreTrigger);
                    // Example: a press at 12:00:10 with PreTrigger 5 gives a start of 12:00:05. If
                    // the measurement began at 12:00:07, the start becomes 12:00:06.5, half a
                    // second before the measurement start.
                    var measurementStartDate =
                        measurement.CreationTime.ToUniversalTime().DateTime;
                    if (startTime < measurementStartDate)
                    {
                        startTime = measurementStartDate.AddSeconds(-0.5); //always include some pre data
                    }

                    // The span is open, with IsActive true, until StopMarker closes it through
                    // StopActiveMarker.
                    var newMarker = new Marker()
                    {
                        IsActive = true,
                        MarkerType = marker.MarkerType,
                        RangeFunctions = marker.RangeFunctions,
                        Name = marker.Name,
                        MarkerBrush = marker.MarkerBrush,
                        StartDateTimeOffset = new DateTimeOffset((startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks, _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset),
                        StartDateTimeOffsetHighRes = new DateTimeOffset((startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks, _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                    };


                    measurement.AddMarker(newMarker, true);
                }

            }

        }
        /// <summary>
        /// Returns silently when there is no current measurement. When disconnected, it alerts and
        /// sets IsActive back to true to undo the toggle. The trigger marker stops device recording
        /// only while running. An ordinary marker closes its span and may upload, unless presses
        /// are still queued; then the queued copies are ended instead.
        /// </summary>
        private void StopMarker(Marker marker, DateTime stopTime, bool upload)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StoppingMarker", new
            {
                Type = marker?.MarkerType.ToString(),
            }));

            var measurement = _projectService?.CurrentProject?.CurrentMeasurement;
            if (measurement == null)
            {
                return;
            }

            if (!_webXi.Master.Connected || _webXi.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                var alertConfig = new AlertConfig()
                {
                    Message = _textProvider.GetText("", "", "CannotStopMarker"),
                    OkText = _textProvider.GetText("", "", "OK"),
                    Title = _textProvider.GetText("", "", "YouAreNotConnected")
                };
                _userDialogs.Alert(alertConfig);
                marker.IsActive = true;
                RaisePropertyChanged(nameof(Markers));
            }
            else
            {
                if (marker?.Name == "TriggerAudioRecording")
                {
                    if (_measService.MeasurementState == MeasurementState.Running)
                    {
                        Task.Run(() =>
                        {
                            Parallel.ForEach(_webXi.Where(i => i.ConnectionQuality != ConnectionQuality.ConnectionTemporarilyLost && i.DORRIBEXDeviceInformation.Type == "2255"), async p => await p.StartStopTriggeredAudioRecording(false).ConfigureAwait(false));
                        });
                    }
                }
                else
                {
                    lock (_missingMarkers)
                    {
                        // An empty queue means the measurement already holds the spans, so the
                        // open span is closed on it directly.
                        if (_missingMarkers.Count == 0)
                        {
                            measurement.StopActiveMarker(marker, stopTime);
                            if (upload)
                            {
                                SubmitMarkersToSlm(measurement);
                            }
                        }
                        else
                        {
                            var time = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
                            foreach (var missedMarker in _missingMarkers)
                            {
                                if (missedMarker.MarkerType == marker.MarkerType) //if this name was the marker that requested start, it may be more than one of these in list
                                {
                                    missedMarker.IsActive = false;
                                    // Queued copies get the current time as their end rather than
                                    // stopTime. CurrentProject_PropertyChanged treats a
                                    // non-MaxValue end as finished and uploads it.
                                    missedMarker.EndDateTimeOffsetHighRes = missedMarker.EndDateTimeOffset =
                                        new DateTimeOffset(
                                            (time + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                                                .Ticks,
                                            _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset);
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops every active setup marker with one shared time. Example: two active spans give
        /// activeCount 2, so the first StopMarker call gets upload false (0 == 1) and the second
        /// gets upload true (1 == 1).
        /// </summary>
        private void StopAllActiveMarkers()
        {
            var time = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
            var activeMarkers = _projectService.CurrentProject?.CurrentMeasurement?.Markers?.Where(m => m.IsActive).Distinct();
            var activeCount = activeMarkers?.Count() ?? 0;
            var i = 0;
            foreach (var marker in Markers)
            {
                if (marker.IsActive)
                {
                    marker.IsActive = false;
                    StopMarker(marker, time, i++ == activeCount - 1); //We want to upload the markers once (for the last one)
                }
            }
            RaisePropertyChanged(nameof(Markers));
        }


        /// <summary>
        /// Runs on a dedicated thread that blocks on the semaphore until any earlier upload
        /// finishes, and releases it even if the upload throws.
        /// </summary>
        public void SubmitMarkersToSlm(Measurement meas)
        {
            new Thread(async () =>
            {
                _markerUploadSemaphore.Wait();
                try
                {
                    // An empty MarkerFileName on the measurement is passed as firstMarker, marking
                    // the first marker upload for it.
                    await SubmitMarkersToSlmAsync(meas, string.IsNullOrEmpty(meas.MarkerFileName)).ConfigureAwait(false);
                }
                finally
                {
                    _markerUploadSemaphore.Release();
                }

            }).Start();
        }
        /// <summary>
        /// Skips measurements that have no start time yet. If the project stores exactly four
        /// markers, they replace Markers and are written to phone settings before Markers is
        /// uploaded.
        /// </summary>
        private async Task SubmitMarkersToSlmAsync(Measurement meas, bool firstMarker)
        {
            if (meas.StartDateTimeOffset.DateTime != DateTime.MinValue)
            {
                var markers = _projectService.CurrentProject.ReadMarkerSettings();
                if (markers.Count == 4)
                {
                    //Keep active states of current markers
                    if (Markers != null && Markers.Count == markers.Count)
                    {
                        // Active states are copied by position, which assumes both lists hold the
                        // same markers in the same order.
                        for (var i = 0; i < markers.Count; i++)
                        {
                            markers[i].IsActive = Markers[i].IsActive;
                        }
                    }

                    Markers = markers;

                    SaveMarkersToPhone();
                }

                //Send the markers to SLM
                await _uploadService.UploadMarkersAsync(meas,Markers,firstMarker).ConfigureAwait(false);

            }
        }

        /// <summary>
        /// Turns off every pressed marker and discards the queued presses, so nothing is replayed
        /// when a measurement later appears.
        /// </summary>
        private void CouldNotStartMeasuring(object sender, EventArgs e)
        {
            foreach (var marker in Markers)
            {
                marker.IsActive = false;
            }

            RaisePropertyChanged(nameof(Markers));
            lock (_missingMarkers)
            {
                _missingMarkers.Clear();
            }
        }
        private void UpdateMarkersOnSlmAfterImport(object sender, Measurement e)
        {
            new Thread(async () =>
            {
                _markerUploadSemaphore.Wait();
                // Import uploads always pass firstMarker true.
                await SubmitMarkersToSlmAsync(e, true).ConfigureAwait(false);
                _markerUploadSemaphore.Release();

            }).Start();
        }

        /// <summary>
        /// Replaces the setup and persists it to settings and, through EnvProjectService, to the
        /// project.
        /// </summary>
        public void UpdateMarkerSetupOnPhone(List<Marker> newMarkers)
        {
            Markers = newMarkers;
            SaveMarkersToPhone();
        }

        /// <summary>
        /// Falls back to the default setup when the measurement is null or has no marker setup file
        /// contents. Unlike the parameterless overload, it does not write to phone settings.
        /// </summary>
        public void LoadMarkerSetup(Measurement meas)
        {
            if (meas == null)
            {
                Markers = GetDefaultMarkerSetup();
                return;
            }

            var projectMarkerSetup = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
            if (projectMarkerSetup == null || projectMarkerSetup.Count == 0) //From old export, no markerSetup file
            {
                Markers = GetDefaultMarkerSetup();
            }
            else
            {
                Markers = projectMarkerSetup; // defered to after measurement import is completed, otherwise duplicate default markers will be created
            }
        }

        /// <summary>
        /// Returns the plot row for a marker. In the App environment this is its index in Markers,
        /// or else in the current measurement's loaded setup, or else 0. Elsewhere it is its index
        /// in MarkerNames, or 0. For example, Markers [A, B, C] puts marker C on row 2.
        /// </summary>
        public int GetMarkerYValue(Marker marker)
        {
            if (_appDetails.BkEnvironment == BkEnvironment.App)
            {
                var markerInSetup = Markers.FirstOrDefault(m => m.Name.Equals(marker.Name));
                if (markerInSetup == null)
                {
                    var measurement = _projectService?.CurrentProject?.CurrentMeasurement;
                    var markerMeasSetup = measurement?.LoadedMarkerSetup.FirstOrDefault(m => m.Name.Equals(marker.Name));
                    if (markerMeasSetup != null)
                    {
                        return measurement.LoadedMarkerSetup.IndexOf(markerMeasSetup);
                    }
                    return 0;
                }
                return Markers.IndexOf(markerInSetup);
            }
            if (MarkerNames != null && MarkerNames.Contains(marker.Name))
            {
                return MarkerNames.IndexOf(marker.Name);
            }
            return 0;

        }

        public void SaveMarkersToPhone()
        {
            var i = 0;
            // Writes the indexed keys that LoadMarkerSetup reads, starting from index 0.
            foreach (var marker in Markers)
            {
                // Writes with the same indexed keys that LoadMarkerSetup reads. Keys past the new
                // count are removed after the loop.
                _settings.AddOrUpdateValue($"{MarkerSetupNameKey}{i}", marker.Name, false);
                _settings.AddOrUpdateValue($"{MarkerSetupTypeKey}{i}", marker.MarkerType.ToString(), false);
                _settings.AddOrUpdateValue($"{MarkerSetupColorKey}{i}", marker.MarkerBrush.ToRgbString(), false);
                _settings.AddOrUpdateValue($"{MarkerSetupPreTriggerKey}{i}", marker.PreTrigger, false);
                i++;
            }

            // Example: with six stored markers and four current ones, indexes 4 and 5 are deleted,
            // and the loop stops at index 6, where no name key exists.
            while (_settings.Contains($"{MarkerSetupNameKey}{i}", false))
            {
                _settings.DeleteValue($"{MarkerSetupNameKey}{i}", false);
                _settings.DeleteValue($"{MarkerSetupTypeKey}{i}", false);
                _settings.DeleteValue($"{MarkerSetupColorKey}{i}", false);
                _settings.DeleteValue($"{MarkerSetupPreTriggerKey}{i}", false);
                i++;
            }

            // Only the EnvProjectService implementation also stores the markers on the current
            // project and uploads them.
            if (_projectService is EnvProjectService enviroProjectService)
            {
                enviroProjectService.SetAndUploadCurrentProjectMarkers(Markers);
            }
        }

        /// <summary>
        /// Does nothing when no measurement is current; otherwise it goes through the same
        /// setup-matching path as AddMarkerToMeasurement.
        /// </summary>
        public void AddMarkerToCurrentMeasurement(Marker markerToAdd)
        {
            var measurement = _projectService?.CurrentProject?.CurrentMeasurement;
            if (measurement == null)
            {
                return;
            }
            AddMarkerToMeasurement(measurement, markerToAdd);
        }

        /// <summary>
        /// Clamps the span to the measurement: the start goes no earlier than the measurement
        /// start, and the end is the earlier of the marker end and the measurement end, with open
        /// ends read as the current time. Same-name spans that overlap, or also touch when
        /// ShowFastData is set, are removed and merged into this marker, which is then added.
        /// </summary>
        public void AddMarkerHandleConflictsFor(Measurement meas, Marker marker)
        {
            //Limit timestamps to measurement duration
            var startTime = marker.StartTime < meas.StartDateTimeOffset.DateTime
                ? meas.StartDateTimeOffset.DateTime
                : marker.StartTime;
            // A MinValue end means the measurement is still running, so the current device time
            // stands in for its end.
            var endDateTimeOffset = meas.EndDateTimeOffset.DateTime == DateTime.MinValue
                ? new DateTimeOffset((DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks, _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                : meas.EndDateTimeOffset;
            var markerEndDateTimeOffset = marker.EndDateTimeOffset == DateTimeOffset.MaxValue
                ? new DateTimeOffset((DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks, _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                : marker.EndDateTimeOffset;
            var endTime = markerEndDateTimeOffset.DateTime < endDateTimeOffset.DateTime ? markerEndDateTimeOffset.DateTime : endDateTimeOffset.DateTime;

            //Check if there's already a marker with the same name, which starttime overlaps the new marker. If so we combine them into one
            List<Marker> markers;
            if (meas.Project.ShowFastData)
            {
                // Overlap is tested against the marker's own times before clamping. ShowFastData
                // also joins spans that only touch.
                markers = meas.Markers.Where(m => m.Name == marker.Name
                             && MarkerCalculation.OverlapsOrTouches(marker.StartTime, marker.EndTime, m.StartTime,
                                 m.EndTime == DateTime.MaxValue ? DateTime.MaxValue : m.EndTime)).ToList();
            }
            else
            {
                markers = meas.Markers.Where(m => m.Name == marker.Name
                             && MarkerCalculation.Overlaps(marker.StartTime, marker.EndTime, m.StartTime,
                                 m.EndTime == DateTime.MaxValue ? DateTime.MaxValue : m.EndTime)).ToList();
            }

            // Expand to overlap with the focused marker and all already existing overlapping markers with the same (new) name
            if (markers.Count > 0)
            {
                var startMin = markers.Min(m => m.StartTime);
                // If any overlapped span is still open, endMax is MinValue, so it cannot win the
                // comparison, and the merged marker is made open-ended below.
                var endMax = markers.Any(m => m.EndDateTimeOffset == DateTimeOffset.MaxValue) ? DateTime.MinValue : markers.Max(m => m.EndTime);
                startTime = startTime < startMin ? startTime : startMin;
                endTime = endTime > endMax ? endTime : endMax;

                //Remove all overlapped markers
                foreach (var m in markers)
                {
                    meas.RemoveMarker(m, true);
                }
            }

            // Create combined marker (if no overlapps exist, it will just be a copy of the focused marker)
            if (markers.Any(m => m.EndDateTimeOffset == DateTimeOffset.MaxValue)) // if any overlapped marker was not yet finalized, the expanded one must also be marked as "not finalized"
            {
                // The merged marker inherits the open state, so an active span that was absorbed
                // keeps running.
                marker.IsActive = true;
            }

            marker.StartDateTimeOffsetHighRes = marker.StartDateTimeOffset = new DateTimeOffset(startTime.Ticks, meas.TimeOffset);
            // Active markers get an open end of DateTimeOffset.MaxValue; finished ones get the
            // clamped end with the measurement's offset.
            marker.EndDateTimeOffsetHighRes = marker.EndDateTimeOffset =
                marker.IsActive
                    ? DateTimeOffset.MaxValue
                    : new DateTimeOffset(endTime.Ticks, meas.TimeOffset);
            meas.AddMarker(marker, true);
        }

        /// <summary>
        /// Ignores markers whose name is not in the setup. Otherwise it copies the setup's type and
        /// colour onto the marker, marks the setup entry active if the incoming span is active,
        /// merges the span into the measurement, and in the App environment uploads.
        /// </summary>
        public void AddMarkerToMeasurement(Measurement measurement, Marker markerToAdd)
        {
            var markerInMeasurementSetup = Markers.FirstOrDefault(m => m.Name == markerToAdd.Name);
            if (markerInMeasurementSetup == null)
            {
                return;
            }

            markerToAdd.MarkerType = markerInMeasurementSetup.MarkerType;
            markerToAdd.MarkerBrush = markerInMeasurementSetup.MarkerBrush;
            if (markerToAdd.IsActive && !markerInMeasurementSetup.IsActive)
            {
                markerInMeasurementSetup.IsActive = true; //Activate marker in setup to enable end temporal dynamic range calculations
                RaisePropertyChanged(nameof(Markers));
            }

            AddMarkerHandleConflictsFor(measurement, markerToAdd);

            if (_appDetails.BkEnvironment == BkEnvironment.App) //Do not send marker settings when importing a saved measurement
            {
                SubmitMarkersToSlm(measurement);
            }

        }
    }

}
