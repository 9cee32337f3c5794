/*
 * Keeps the marker setup (name, type and colour of each marker the toolbar shows) in step with the
 * phone settings, each measurement's marker file, the intervals placed on measurements and the
 * upload service. The constructor subscribes to project, measurement-state, device and import
 * events. A current-project change rebinds to that project's property stream, and a
 * current-measurement change flushes markers queued by StartMarker and then rebinds to the
 * measurement's property stream. Pressing a marker toggles it: with a measurement running or
 * paused it is placed at once; otherwise the first press starts a measurement and the marker waits
 * in _missingMarkers, under a lock, until the new measurement appears. Uploads run on new threads,
 * one at a time through a single-count semaphore, and SubmitMarkersToSlmAsync defers them while
 * the measurement start is MinValue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Cheesebaron.MvxPlugins.Settings;
using MvvmCross;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using MvvmCross.Commands;
using MvvmCross.Plugin.Messenger;

namespace DORRIBEX.Shared.Core.Ba.Services
{
    public class MarkerService : MvxNotifyPropertyChanged, IMarkerService
    {
        private readonly IProjectService _projectService;
        private readonly IMeasurementService _measService;
        private readonly IMultiWebXiService _webXi;
        private readonly IBaUploadService _uploadService;
        private readonly IVisibleParametersService _visibleParametersService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxTextProvider _textProvider;
        private readonly ISettings _settings;
        private readonly IBaImportService _importService;
        private readonly IAppDetails _appDetails;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Settings keys are formed by appending the marker's index in Markers, so the first marker
        /// is stored under MarkerSetupName0, MarkerSetupType0 and MarkerSetupColor0; loading reads
        /// indices upward from 0 and stops at the first missing name key.
        /// </summary>
        public static readonly string MarkerSetupNameKey = "MarkerSetupName";
        public static readonly string MarkerSetupTypeKey = "MarkerSetupType";
        public static readonly string MarkerSetupColorKey = "MarkerSetupColor";

        /// <summary>
        /// Filled with the default setup by the initialiser, so Markers is not null even when the
        /// constructor returns early or before any setup is loaded.
        /// </summary>
        private List<Marker> _markers = GetDefaultMarkerSetup();
        /// <summary>
        /// SetProperty raises a change only when the list is replaced; in-place Add, Remove or
        /// Clear need an explicit RaisePropertyChanged, as AddMarkerType and DeleteMarker do.
        /// </summary>
        public List<Marker> Markers
        {
            get => _markers;
            set => SetProperty(ref _markers, value);
        }

        private MvxCommand<Marker> _markerPressedCommand;
        /// <summary>
        /// Created on first access and cached; it passes the pressed toolbar marker to
        /// MarkerPressed, which toggles it.
        /// </summary>
        public ICommand MarkerPressedCommand => _markerPressedCommand ?? (_markerPressedCommand = new MvxCommand<Marker>(MarkerPressed));

        private bool _showToolbar;
        /// <summary>
        /// Recomputed by ShowMarkerToolbar when EnableProfile changes and on every measurement
        /// state event.
        /// </summary>
        public bool ShowToolbar
        {
            get => _showToolbar;
            set => SetProperty(ref _showToolbar, value);
        }

        /// <summary>
        /// Rx subscriptions to the current project's and current measurement's property changes;
        /// each is disposed before it is replaced, so only the latest project or measurement is
        /// observed.
        /// </summary>
        private IDisposable _projectPropertiesChangedSubscription;
        private IDisposable _measurementPropertiesChangedSubscription;

        /// <summary>
        /// Palette for new markers, filled in the constructor; its order decides which colour
        /// GetNewMarkerBrush picks first.
        /// </summary>
        private List<Color> DefaultMarkerColors { get; set; } = new List<Color>();

        public MarkerService(IProjectService projectService, IMeasurementService measService,
                            IMultiWebXiService webXi,
                            IBaUploadService uploadService,
                            IVisibleParametersService visibleParametersService,
                            IMvxTextProvider textProvider,
                            ISettings settings,
                            IBaImportService importService,
                            IAppDetails appDetails,
                            IMvxMessenger messenger)
        {
            // When any dependency is missing the constructor returns before storing services or
            // subscribing to events, leaving only the default setup from the field initialiser.
            if (projectService == null || measService == null || webXi == null || uploadService == null || visibleParametersService == null
                || textProvider == null || settings == null || importService == null || appDetails == null || messenger == null)
            {
                return;
            }

            // Dialogs are resolved from the IoC container rather than passed in; when nothing is
            // registered _userDialogs stays null.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _uploadService = uploadService;
            _textProvider = textProvider;
            _messenger = messenger;

            _visibleParametersService = visibleParametersService;
            _visibleParametersService.PropertyChanged += VisibleParametersChanged;

            _projectService = projectService;
            _projectService.PropertyChanged += ProjectService_PropertyChanged;

            _measService = measService;
            // Measurement state events stop active markers at the end of a run and refresh
            // ShowToolbar.
            measService.OnMeasurementState += MeasService_OnMeasurementState;

            _webXi = webXi;
            // Raised when a measurement cannot be started; the handler undoes toolbar activation
            // and drops queued markers.
            _webXi.Master.CouldNotStartMeasuringEvent += CouldNotStartMeasuring;

            _settings = settings;
            _appDetails = appDetails;
            _importService = importService;
            // After an import, the markers of the imported measurement are uploaded with
            // firstMarker set to true.
            _importService.UpdateMarkserOnSlm += UpdateMarkersOnSlmAfterImport;
			
            // In the App environment the setup comes from the phone settings. Otherwise it follows
            // the project. The colour palette used for new markers is filled in both.
            _appDetails = appDetails;
            if (_appDetails.BkEnvironment == BkEnvironment.App)
            {
                LoadMarkerSetup();
            }
            else
            {
                // Calling the handler directly with a CurrentProject change subscribes to the
                // project already open and loads its markers, as a real change event would; it
                // returns at once when no project is open.
                ProjectService_PropertyChanged(this, new PropertyChangedEventArgs("CurrentProject"));
            }
            {
                // The first four palette colours have the same ARGB values as the four version 0
                // markers in GetDefaultMarkerSetup, so new markers get those before the named
                // colours that follow.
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

        private void ProjectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a switch to a non-null project is handled here; changes inside the project
            // arrive through CurrentProject_PropertyChanged.
            if(e.PropertyName != "CurrentProject" || _projectService.CurrentProject == null)
                return;

            _projectPropertiesChangedSubscription?.Dispose();
            _projectPropertiesChangedSubscription = _projectService.CurrentProject?.PropertyChangedObservable()
                .Subscribe(CurrentProject_PropertyChanged);

            // Office rebuilds the setup from all measurement marker files. Other environments take
            // the markers stored in the project, but only when there are exactly four; otherwise
            // the current Markers stay.
            if (_appDetails.BkEnvironment == BkEnvironment.Office)
            {
                UpdateMarkers();
            }
            else
            {
                var projectMarkers = _projectService.CurrentProject.ReadMarkerSettings();
                if (projectMarkers.Count == 4)
                    Markers = projectMarkers;
            }
        }

        /// <summary>
        /// Builds the project-wide setup from the marker file of every measurement, in measurement
        /// order, and makes every measurement agree with it. The first definition seen for a name
        /// wins. Example: A's file holds Exclude with type Exclude and B's holds Exclude with type
        /// None; B's placed Exclude intervals become type Exclude. The merged list is then written
        /// to every measurement file and each measurement's markers are recalculated.
        /// </summary>
        public void UpdateMarkers()
        {
            var updatedMarkers = new List<Marker>();
            var measurements = _projectService.CurrentProject.Measurements;
            foreach(var meas in measurements)
            {
                var measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                foreach(var marker in measMarkers)
                {
                    var existingMarker = updatedMarkers.FirstOrDefault(m => m.Name == marker.Name);
                    if (existingMarker == null)
                    {
                        updatedMarkers.Add(marker);
                    }
                    else // Check if some properties have changed
                    {
                        // Colours are compared by ARGB value because Color equality also compares
                        // the colour's name, so a named and an unnamed colour with equal
                        // components would otherwise differ.
                        if ((existingMarker.MarkerBrush.ToArgb() != marker.MarkerBrush.ToArgb())
                        || (existingMarker.MarkerType != marker.MarkerType))
                        {
                            marker.MarkerBrush = existingMarker.MarkerBrush;
                            marker.MarkerType = existingMarker.MarkerType;

                            // Intervals placed on this measurement under the conflicting name take
                            // the colour and type seen first.
                            var wrongMarkers = meas.Markers.Where(m => m.Name == marker.Name);
                            foreach (var w in wrongMarkers)
                            {
                                w.MarkerBrush = existingMarker.MarkerBrush;
                                w.MarkerType = existingMarker.MarkerType;
                            }
                        }
                    }
                }
            }

            // With no definitions found but at least one measurement, the default setup is used;
            // with no measurements Markers becomes an empty list.
            if (updatedMarkers.Count == 0 && measurements.Any())
                updatedMarkers = GetDefaultMarkerSetup();

            Markers = updatedMarkers;
            foreach (var meas in measurements)
            {
                // Each measurement is initialised without forcing a load before its marker file is
                // rewritten and its marker results recalculated.
                if (!meas.Initialized)
                    meas.Initialize(forceLoad: false);
                PELTAVELStorageService.SaveMarkers(meas, Markers);
                MarkerCalculation.LoadAndCalculateMarkers(meas);
            }

            // Listeners are notified once, after every measurement has been updated.
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
        }

        /// <summary>
        /// Reads the setup that SaveMarkersToPhone stored. The existing list is cleared and
        /// refilled in place, so no change notification is raised by that step. No stored entries,
        /// or fewer than four, cause the default setup to be used and written back.
        /// </summary>
        private void LoadMarkerSetup()
        {
            if (_settings.Contains(MarkerSetupNameKey + "0"))
            {
                int i = 0;
                Markers.Clear();
                while (_settings.Contains(MarkerSetupNameKey + i))
                {
                    string name = _settings.GetValue<string>(MarkerSetupNameKey + i, null);
                    string type = _settings.GetValue<string>(MarkerSetupTypeKey + i, null);
                    string color = _settings.GetValue<string>(MarkerSetupColorKey + i, null);

                    // Type and colour are passed as the strings SaveMarkersToPhone wrote: the type
                    // from ToString and the colour from ToRgbString.
                    Markers.Add(new Marker(null, name, type, color));

                    i++;
                }

                if (Markers.Count < 4)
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
        /// Version 0 gives four markers named Marker 1 to Marker 4 with types Ambient, Background,
        /// Residual and Exclude. Any other version, including the default -1, gives one Exclude
        /// marker whose name is localised when a text provider is registered and returns text,
        /// otherwise the literal Exclude. Each call builds a new list of new Marker objects, so
        /// callers may change them.
        /// </summary>
        public static List<Marker> GetDefaultMarkerSetup(int version = -1)
        {
            Mvx.IoCProvider.TryResolve(out IMvxTextProvider textProvider);
            var markers = new List<Marker>();

            switch (version)
            {
                case 0:
                    markers.Add(new Marker { Name = $"Marker 1", MarkerBrush = Color.FromArgb(218, 165, 32), MarkerType = BKMarkerType.Ambient });
                    markers.Add(new Marker { Name = $"Marker 2", MarkerBrush = Color.FromArgb(35, 155, 219), MarkerType = BKMarkerType.Background });
                    markers.Add(new Marker { Name = $"Marker 3", MarkerBrush = Color.FromArgb(146, 185, 56), MarkerType = BKMarkerType.Residual });
                    markers.Add(new Marker { Name = $"Marker 4", MarkerBrush = Color.FromArgb(196, 45, 31), MarkerType = BKMarkerType.Exclude });
                    break;

                default:
                    markers.Add(new Marker { Name = textProvider?.GetText("", "", "Exclude") ?? "Exclude",
                            MarkerBrush = Color.FromArgb(196, 45, 31),
                            MarkerType = BKMarkerType.Exclude});
                    break;
            }
            
            return markers;
        }

        private void VisibleParametersChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only EnableProfile affects toolbar visibility; other visible-parameter changes are
            // ignored.
            if (e.PropertyName != nameof(_visibleParametersService.EnableProfile)) return;

            ShowToolbar = ShowMarkerToolbar();
        }

        /// <summary>
        /// Order matters: with a loaded result the toolbar is hidden and nothing is cleared. Active
        /// markers are stopped and removed from the current measurement, as a side effect, only
        /// when profiles are disabled outside that state.
        /// </summary>
        private bool ShowMarkerToolbar()
        {
            if (_measService.MeasurementState == MeasurementState.ResultLoaded)
                return false;

            if (!_visibleParametersService.EnableProfile)
            {
                if (Markers.Any(m => m.IsActive))
                    StopAndClearMarkersFromMeasurement();

                return false;
            }

            return true;
        }

        private void StopAndClearMarkersFromMeasurement()
        {
            foreach (var m in Markers)
                m.IsActive = false;

            // Every use of _missingMarkers in this class takes this lock, because the list is also
            // changed from event handlers.
            lock (_missingMarkers)
            {
                _missingMarkers.Clear();
            }

            _projectService?.CurrentProject?.CurrentMeasurement.ClearMarkers();
        }

        /// <summary>
        /// Example: with Markers using the first and third palette colours, the second palette
        /// colour is returned.
        /// </summary>
        public Color GetNewMarkerBrush()
        {
            // The first palette colour that no marker uses is chosen by ARGB value. When all are
            // taken, FirstOrDefault returns an empty Color and the last palette colour is reused.
            var unusedColor = DefaultMarkerColors.FirstOrDefault(c => Markers.All(m => m.MarkerBrush.ToArgb() != c.ToArgb()));
            return unusedColor.IsEmpty ? DefaultMarkerColors.Last() : unusedColor;
        }

        /// <summary>
        /// Tries the localised base text with suffixes 1, 2, 3 and so on, and returns the first
        /// name no marker has, using exact, case-sensitive comparison. Example: with Marker 1 and
        /// Marker 3 present, Marker 1 is taken, so Marker 2 is returned. The loop ends because
        /// Markers is finite.
        /// </summary>
        private string GetNewMarkerName()
        {
            string baseText = _textProvider?.GetText("", "", "Marker");
            int i = 1;
            string name = $"{baseText} {i}";
            while (true)
            {
                if (Markers.All(m => !m.Name.Equals(name)))
                {
                    return name;
                }
                name = $"{baseText} {++i}";
            }
        }

        /// <summary>
        /// Adds a marker of type None with the next free name and colour. The same Marker instance
        /// is appended to the in-memory setup and to every measurement's marker file, and the
        /// project is marked dirty.
        /// </summary>
        public void AddMarkerType()
        {
            Marker newMarker = new Marker() { Name = GetNewMarkerName(), MarkerType = BKMarkerType.None, MarkerBrush = GetNewMarkerBrush() };
            Markers.Add(newMarker);
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));

            var measurements = _projectService.CurrentProject.Measurements;
            foreach (var meas in measurements)
            {
                List<Marker> measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                measMarkers.Add(newMarker);
                PELTAVELStorageService.SaveMarkers(meas, measMarkers);
            }

            RaisePropertyChanged(nameof(Markers));
            _projectService.CurrentProject.IsDirty = true;
        }

        public void ChangeMarker(string name, System.Drawing.Color color, BKMarkerType markerType)
        {
            Marker marker = Markers.FirstOrDefault(m => m.Name.Equals(name));
            // Returns without effect when the name is unknown or when neither colour nor type
            // would change, since && binds tighter than ||. Example: an empty colour with a new
            // type passes and only the type changes, while an empty colour with the same type
            // returns.
            if (marker == null || (color.IsEmpty || marker.MarkerBrush == color) && marker.MarkerType == markerType)
                return;
            // Logged before the assignments below, so the old type and colour are recorded next to
            // the new ones.
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "ChangingMarker",
                    new { Id = marker.Id.ToString(), MarkerType = marker.MarkerType.ToString(), 
                        NewMarkerType = markerType.ToString(), 
                        OldColor = marker.MarkerBrush.ToRgbString(), NewColor = color.ToRgbString(), 
                        MarkerElapsedTime = marker.ElapsedTime }));
            marker.MarkerBrush = color.IsEmpty ? marker.MarkerBrush : color;
            marker.MarkerType = markerType;

            var measurements = _projectService.CurrentProject.Measurements;
            // Measurements whose marker file lacks the name are skipped entirely, including their
            // placed intervals.
            foreach (var meas in measurements)
            {
                List<Marker> measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                Marker changedMarker = measMarkers.FirstOrDefault(m => m.Name.Equals(name));
                if (changedMarker != null)
                {

                    changedMarker.MarkerBrush = marker.MarkerBrush;
                    changedMarker.MarkerType = markerType;
                    var samedNameMarkers = meas.Markers.Where(m => m.Name == marker.Name);
                    foreach (var w in samedNameMarkers)
                    {
                        w.MarkerBrush = marker.MarkerBrush;
                        w.MarkerType = markerType;
                    }
                    PELTAVELStorageService.SaveMarkers(meas, measMarkers);
                    MarkerCalculation.LoadAndCalculateMarkers(meas);
                }
            }

            RaisePropertyChanged(nameof(Markers));
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Removes the marker from each measurement file that lists it, together with the intervals
        /// placed under that name, and recalculates each such measurement; only then is it dropped
        /// from the setup. Unknown names return without changes.
        /// </summary>
        public void DeleteMarker(string markerName)
        {
            Marker marker = Markers.FirstOrDefault(m => m.Name.Equals(markerName));
            if (marker == null)
                return;
            
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "DeletingMarker",
                    new { Id = marker.Id.ToString(), MarkerType = marker.MarkerType.ToString(), MarkerElapsedTime = marker.ElapsedTime }));

            var measurements = _projectService.CurrentProject.Measurements;
            foreach (var meas in measurements)
            {
                List<Marker> measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                Marker changedMarker = measMarkers.FirstOrDefault(m => m.Name.Equals(markerName));
                if (changedMarker != null)
                {
                    measMarkers.Remove(changedMarker);
                    meas.RemoveMarkers(m => m.Name == markerName);
                    PELTAVELStorageService.SaveMarkers(meas, measMarkers);
                    MarkerCalculation.LoadAndCalculateMarkers(meas);
                }
            }
   
            Markers.Remove(marker);
            RaisePropertyChanged(nameof(Markers));
            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Renaming to a name not yet in the setup renames in place. Renaming to an existing name
        /// merges: the old marker leaves the setup and ChangeMarkerToExisting folds its placed
        /// intervals into the existing marker's intervals. Example: renaming Marker 2 to Exclude
        /// when Exclude exists removes Marker 2 and turns its intervals into Exclude intervals.
        /// </summary>
        public void RenameMarker(string oldName, string newName)
        {
            Marker marker = Markers.FirstOrDefault(m => m.Name.Equals(oldName));
            if (marker == null)
                return;

            if (oldName.Equals(newName))
                return;

            Marker existingMarker = Markers.FirstOrDefault(m => m.Name.Equals(newName));

            if (existingMarker == null)
                marker.Name = newName;
            else
                Markers.Remove(marker);

            // The event uses the marker object even when it was just removed from Markers, so its
            // Id and type are still available.
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "RenamingMarker",
                    new { Id = marker.Id.ToString(), MarkerType = marker.MarkerType.ToString(), 
                        IsRenamingToExisting = (existingMarker != null), MarkerElapsedTime = marker.ElapsedTime }));

            var measurements = _projectService.CurrentProject.Measurements;
            bool changedSomething = false;
            foreach (var meas in measurements)
            {
                List<Marker> measMarkers = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
                // Only measurements whose file lists the old name are touched. The entry is
                // renamed, or it is removed and the existing marker is added unless the file
                // already has the new name.
                Marker changedMarker = measMarkers.FirstOrDefault(m => m.Name.Equals(oldName));
                if (changedMarker != null)
                {
                    changedSomething = true;
                    if (existingMarker == null)
                    {
                        changedMarker.Name = newName;
                    }
                    else
                    {
                        measMarkers.Remove(changedMarker);
                        Marker alreadyExists = measMarkers.FirstOrDefault(m => m.Name.Equals(newName));
                        if (alreadyExists == null)
                            measMarkers.Add(existingMarker);
                    }
                    // Placed intervals are converted before the file is saved and the results
                    // recalculated.
                    ChangeMarkerToExisting(oldName, newName, existingMarker, meas);

                    PELTAVELStorageService.SaveMarkers(meas, measMarkers);
                    MarkerCalculation.LoadAndCalculateMarkers(meas);
                }
            }
 
            RaisePropertyChanged(nameof(Markers));
            // The reload message is sent only if some measurement file changed, but the project is
            // marked dirty in either case.
            if (changedSomething)
            {
                _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));
            }
            _projectService.CurrentProject.IsDirty = true;
        }

        /// <summary>
        /// Without an existing marker only the names change. Otherwise each old-name interval is
        /// removed and merged with every existing-name interval it overlaps into one interval
        /// spanning all of them, with the existing marker's name, type and colour. Example: old
        /// 10:00–10:05 with existing-name intervals 10:03–10:08 and 10:20–10:25 gives one new
        /// interval 10:00–10:08, and 10:20–10:25 stays.
        /// </summary>
        private void ChangeMarkerToExisting(string oldName, string newName, Marker existingMarker, Measurement measurement)
        {
            // ToList takes a snapshot, because the loop removes and adds markers on the same
            // measurement.
            var wrongMarkers = measurement.Markers.Where(m => m.Name == oldName).ToList();

            if (existingMarker == null)
            {
                // Just change markers with the oldName to newName
                foreach (Marker m in wrongMarkers)
                    m.Name = newName;
                return;
            }

            // Replace markers with the oldName with existing marker with the newName
            foreach (Marker m in wrongMarkers)
            {
                DateTime overlapStart = m.StartTime;
                DateTime overlapEnd = m.EndTime;

                measurement.RemoveMarker(m);

                // Find and remove all markers that overlap with the added marker (including oldName and newName)
                // NOTE: StartTime etc are ordered lists
                var overlappedMarkers = measurement.Markers.Where(mark => mark.Name == existingMarker.Name &&
                    MarkerCalculation.Overlaps(overlapStart, overlapEnd, mark.StartTime, mark.EndTime)).ToList();
                if (overlappedMarkers.Count > 0)
                {
                    DateTime minStart = overlappedMarkers.Min(o => o.StartTime);
                    DateTime maxEnd = overlappedMarkers.Max(o => o.EndTime);
                    overlapStart = overlapStart < minStart ? overlapStart : minStart;
                    overlapEnd = overlapEnd > maxEnd ? overlapEnd : maxEnd;
                    measurement.RemoveMarkers(mark => overlappedMarkers.Contains(mark));
                }

                // The merged wall-clock ticks are paired with the measurement's TimeOffset.
                measurement.AddMarker(new Marker
                {
                    Name = existingMarker.Name,
                    MarkerType = existingMarker.MarkerType,
                    StartDateTimeOffset = new DateTimeOffset(overlapStart.Ticks, measurement.TimeOffset),
                    EndDateTimeOffset = new DateTimeOffset(overlapEnd.Ticks, measurement.TimeOffset),
                    MarkerBrush = existingMarker.MarkerBrush
                });
            }
        }

        /// <summary>
        /// True only when the name is in the setup and at least one measurement has an interval
        /// placed under it; the loop still visits every measurement after a match.
        /// </summary>
        public bool IsMarkerInUse(string markerName)
        {
            Marker marker = Markers.FirstOrDefault(m => m.Name.Equals(markerName));
            if (marker == null)
                return false;
            var measurements = _projectService.CurrentProject.Measurements;
            var markerInUse = false;
            foreach (var meas in measurements)
            {
                markerInUse |= meas.Markers.Any(m => m.Name == markerName);
            }

            return markerInUse;
        }

        /// <summary>
        /// Holds copies of markers pressed while no measurement was running or paused, after
        /// StartMarker asked for a measurement to start. They wait here until the current
        /// measurement changes, when CurrentProject_PropertyChanged adds them to it.
        /// </summary>
        private readonly List<Marker> _missingMarkers = new List<Marker>();

        private void CurrentProject_PropertyChanged(System.Reactive.EventPattern<PropertyChangedEventArgs> args)
        {
            // Reacts only when the project's current measurement changes, which is when a started
            // measurement becomes available.
            if (args.EventArgs.PropertyName != nameof(IProject.CurrentMeasurement)) return;

            var meas = _projectService?.CurrentProject?.CurrentMeasurement;
            if (meas == null) return;

            lock (_missingMarkers)
            {
                var uploadMarkers = false;
                foreach (var marker in _missingMarkers)
                {
                    meas.AddMarker(marker, true);

                    // There can be at most 1 marker active of each type, don't look for name, names can now be changed
                    if (marker.IsActive)
                    {
                        Marker activeMarker = Markers.FirstOrDefault(m => m.MarkerType == marker.MarkerType);
                        if (activeMarker != null)
                            activeMarker.IsActive = true;
                    }

                    // A queued marker whose end is not MaxValue was stopped while it waited, so
                    // the finished interval is uploaded.
                    if (marker.EndTime != DateTime.MaxValue)
                        uploadMarkers = true;
                }
                if (uploadMarkers)
                    SubmitMarkersToSlm(meas);

                _missingMarkers.Clear();
            }

            // The measurement subscription is renewed even when nothing was queued, so start-time
            // changes of the new measurement reach Measaurement_PropertyChanged.
            _measurementPropertiesChangedSubscription?.Dispose();
            _measurementPropertiesChangedSubscription = meas.PropertyChangedObservable()
               .Subscribe(Measaurement_PropertyChanged);
        }

        /// <summary>
        /// Handles only StartDateTimeOffset changes of initialised measurements. A start year after
        /// 1970 triggers UpdateMarkerSetup. Separately, an upload that SubmitMarkersToSlmAsync
        /// deferred because the start was MinValue is sent now, once.
        /// </summary>
        private void Measaurement_PropertyChanged(System.Reactive.EventPattern<PropertyChangedEventArgs> args)
        {
            if (args.EventArgs.PropertyName != nameof(Measurement.StartDateTimeOffset) ) return;
            var meas = (Measurement)args.Sender;
            if (!meas.Initialized)
                return;
            if (meas.StartDateTimeOffset.Year > 1970)
                UpdateMarkerSetup(meas);

            if (!_markersUploadedForCurrentMeasurement)
            {
                SubmitMarkersToSlm(meas);
                _markersUploadedForCurrentMeasurement = true;
            }
        }

        private void MeasService_OnMeasurementState(object sender, MeasurementStateEventArgs e)
        {
            // && binds tighter than ||, so markers stop on ResultMeasured or on Reset coming from
            // Running; a Reset from another state leaves them active.
            if (e.MeasurementState == MeasurementState.ResultMeasured ||
                e.MeasurementState == MeasurementState.Reset && e.OldMeasurementState == MeasurementState.Running)
            {
                StopAllActiveMarkers();
            }
            ShowToolbar = ShowMarkerToolbar();
        }

        /// <summary>
        /// Tries to download the setup for the measurement. On success it becomes the setup and is
        /// saved to the phone. Otherwise the current setup is uploaded under the upload semaphore,
        /// with firstMarker set when the measurement has no marker file name. Because of
        /// ConfigureAwait(false), the code after each await may run on a thread-pool thread.
        /// </summary>
        private async void UpdateMarkerSetup(Measurement meas)
        {
            if (meas == null) return;

            (bool couldImport, List<Marker> markerSetup) = await _importService.DownloadMarkerSetupAsync(meas).ConfigureAwait(false);
            if (!couldImport)
            {
                _markerUploadSemaphore.Wait();
                await _uploadService.UploadMarkersAsync(meas, Markers, string.IsNullOrEmpty(meas?.MarkerFileName)).ConfigureAwait(false);
                _markerUploadSemaphore.Release();
                return;
            }

            Markers = markerSetup;
            SaveMarkersToPhone();
        }

        /// <summary>
        /// Toggles the marker and uses the current UTC time minus the device's PhoneOffset as its
        /// start or stop time.
        /// </summary>
        private void MarkerPressed(Marker marker)
        {
            marker.IsActive = !marker.IsActive;
            DateTime timestamp = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
            if (marker.IsActive)
                StartMarker(marker, timestamp);
            else
                StopMarker(marker, timestamp, true);
        }

        /// <summary>
        /// With a measurement running or paused, a copy is added to the current measurement
        /// directly. Otherwise, when the device is disconnected or its connection is temporarily
        /// lost, an alert is shown and the toggle undone. When connected, the first queued marker
        /// starts a measurement. Later presses while the queue is non-empty only add to it, so one
        /// run is not started twice.
        /// </summary>
        private void StartMarker(Marker marker, DateTime startTime)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StartingMarker",
                           new { MarkerType = marker.MarkerType.ToString() }));

            if (_measService.MeasurementState != MeasurementState.Paused && _measService.MeasurementState != MeasurementState.Running)
            {
                if (!_webXi.Master.Connected || _webXi.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
                {
                    var alert = new AlertConfig
                    {
                        Message = _textProvider.GetText("", "", "CannotMeasureMarker"),
                        OkText = _textProvider.GetText("", "", "OK"),
                        Title = _textProvider.GetText("", "", "CannotStartMeasurement")
                    };

                    _userDialogs.Alert(alert);
                    marker.IsActive = false;
                    RaisePropertyChanged(nameof(Markers));
                }
                else
                {
                    lock (_missingMarkers)
                    {
                        if (_missingMarkers.Count == 0)
                        {
                            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StartingMeasurementFromMarker",
                                    new { MeasurementState = _measService.MeasurementState.ToString(), MarkerType = marker.MarkerType.ToString() }));
                            _measService.StartMeasurement();
                        }
                        // The queued copy keeps the toolbar marker's settings. Its start is the
                        // UTC time plus PhoneTimeZoneOffset, stored with that offset, so it is the
                        // same instant. Example: 12:00 UTC with +02:00 becomes 14:00 +02:00.
                        _missingMarkers.Add(new Marker
                        {
                            IsActive = marker.IsActive,
                            MarkerType = marker.MarkerType,
                            RangeFunctions = marker.RangeFunctions,
                            Name = marker.Name,
                            MarkerBrush = marker.MarkerBrush,
                            StartDateTimeOffset = new DateTimeOffset(
                                            (startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                                             _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                        });
                    }
                }
            }
            else
            {
                var meas = _projectService?.CurrentProject?.CurrentMeasurement;
                if (meas == null) return;
                // The start time is built as for queued markers.
                var newMarker = new Marker
                {
                    IsActive = true,
                    MarkerType = marker.MarkerType,
                    RangeFunctions = marker.RangeFunctions,
                    Name = marker.Name,
                    MarkerBrush = marker.MarkerBrush,
                    StartDateTimeOffset = new DateTimeOffset(
                            (startTime + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                            _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset)
                };
                meas.AddMarker(newMarker, true);

            }
        }

        /// <summary>
        /// With nothing queued, the active marker of the current measurement is ended at stopTime
        /// and optionally uploaded. With markers queued, each queued marker of the same type is
        /// ended at the current time rather than stopTime and nothing is uploaded; the flush in
        /// CurrentProject_PropertyChanged uploads them. Without a current measurement the call does
        /// nothing, queued markers included.
        /// </summary>
        private void StopMarker(Marker marker, DateTime stopTime, bool upload)
        {
            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "StoppingMarker",
                           new { MarkerType = marker?.MarkerType.ToString() }));

            var meas = _projectService?.CurrentProject?.CurrentMeasurement;
            if (meas == null) return;

            lock (_missingMarkers)
            {
                if (_missingMarkers.Count == 0)
                {
                    // stop marker in measurement since no markers are waiting to be added
                    meas.StopActiveMarker(marker, stopTime);
                    if (upload)
                        SubmitMarkersToSlm(meas);

                    return;
                }
                DateTime timestamp = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
                foreach (var missingMarker in _missingMarkers)
                {
                    if (missingMarker.MarkerType == marker.MarkerType)
                    {
                        missingMarker.IsActive = false;
                        missingMarker.EndDateTimeOffset =
                            new DateTimeOffset((timestamp + _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset).Ticks,
                                _webXi.Master.DORRIBEXDeviceInformation.PhoneTimeZoneOffset);
                    }
                }
            }
        }

        /// <summary>
        /// Stops every active toolbar marker with one shared timestamp. n counts the active markers
        /// on the current measurement, and only the stop whose running index equals n - 1 uploads.
        /// Example: with two active, the first call gets upload false and the second true; with n =
        /// 0 no call uploads.
        /// </summary>
        private void StopAllActiveMarkers()
        {
            DateTime timestamp = DateTime.UtcNow - _webXi.Master.DORRIBEXDeviceInformation.PhoneOffset;
            var activeMarkers = _projectService.CurrentProject?.CurrentMeasurement?.Markers?.Where(m => m.IsActive).Distinct();
            int n = activeMarkers?.Count() ?? 0;
            int i = 0;
            foreach (var marker in Markers)
            {
                if (marker.IsActive)
                {
                    marker.IsActive = false;
                    StopMarker(marker, timestamp, i++ == n - 1);
                }
            }

            RaisePropertyChanged(nameof(Markers));
        }

        /// <summary>
        /// Runs the upload on a new thread, which waits on the semaphore for any upload in
        /// progress. firstMarker is true when the measurement has no marker file name yet.
        /// </summary>
        public void SubmitMarkersToSlm(Measurement meas)
        {
            new Thread(new ThreadStart(async () =>
            {
                _markerUploadSemaphore.Wait();
                await SubmitMarkersToSlmAsync(meas, string.IsNullOrEmpty(meas.MarkerFileName)).ConfigureAwait(false);
                _markerUploadSemaphore.Release();
            })).Start();
        }

        // In case of render result from SD card, the measurement start time may be min value (do not set permanently, it needs UTC time)
        // Also, we only upload markers for SD card measurements once markers have been updated
        private bool _markersUploadedForCurrentMeasurement = true;
        
        /// <summary>
        /// A count of one lets only one marker upload run at a time across SubmitMarkersToSlm,
        /// UpdateMarkersOnSlmAfterImport and UpdateMarkerSetup.
        /// </summary>
        private readonly SemaphoreSlim _markerUploadSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// A start of DateTime.MinValue skips the upload and clears
        /// _markersUploadedForCurrentMeasurement, so the next StartDateTimeOffset change on the
        /// initialised measurement uploads instead.
        /// </summary>
        private async Task SubmitMarkersToSlmAsync(Measurement meas, bool firstMarker)
        {
            if (meas.StartDateTimeOffset.DateTime == DateTime.MinValue)
                _markersUploadedForCurrentMeasurement = false;
            else
                await _uploadService.UploadMarkersAsync(meas, Markers, firstMarker).ConfigureAwait(false);
        }

        /// <summary>
        /// Undoes toggled markers and discards queued ones, so the queue is empty and the next
        /// press tries to start a measurement again.
        /// </summary>
        private void CouldNotStartMeasuring(object sender, EventArgs e)
        {
            foreach (var marker in Markers)
                marker.IsActive = false;
            RaisePropertyChanged(nameof(Markers));

            lock (_missingMarkers)
            {
                _missingMarkers.Clear();
            }
        }

        /// <summary>
        /// Same thread and semaphore use as SubmitMarkersToSlm, but firstMarker is always true.
        /// </summary>
        private void UpdateMarkersOnSlmAfterImport(object sender, Measurement e)
        {
            new Thread(new ThreadStart(async () =>
            {
                _markerUploadSemaphore.Wait();
                await SubmitMarkersToSlmAsync(e, true).ConfigureAwait(false);
                _markerUploadSemaphore.Release();
            })).Start();
        }

        /// <summary>
        /// Replaces the setup and stores it in the phone settings; with a BaProjectService this
        /// also updates the project's markers.
        /// </summary>
        public void UpdateMarkerSetupOnPhone(List<Marker> newMarkers)
        {
            Markers = newMarkers;
            SaveMarkersToPhone();
        }
        /// <summary>
        /// Takes the setup from the measurement's marker file, or the default setup when the
        /// measurement is null or the file yields no markers; nothing is written to the phone.
        /// </summary>
        public void LoadMarkerSetup(Measurement meas)
        {
            if (meas == null)
            {
                Markers = GetDefaultMarkerSetup();
                return;
            }

            List<Marker> markerSetup = PELTAVELStorageService.LoadMarkerSetup(Path.Combine(meas.MeasurementFolder, PELTAVELStorageService.MarkerFileName));
            if (markerSetup == null || markerSetup.Count == 0)
            {
                Markers = GetDefaultMarkerSetup();
                return;
            }

            Markers = markerSetup;
        }

        /// <summary>
        /// Returns the setup index of the marker with the same name; an unknown name also yields 0,
        /// the same value as the first marker.
        /// </summary>
        public int GetMarkerYValue(Marker marker)
        {
            var modelMarker = Markers.FirstOrDefault(m => m.Name.Equals(marker.Name));
            if (modelMarker == null) return 0;

            return Markers.IndexOf(modelMarker);
        }

        /// <summary>
        /// Writes each marker as three indexed keys. Example: saving three markers over five stored
        /// ones writes indices 0 to 2 and deletes 3 and 4. After that, a BaProjectService also
        /// receives the list for the current project.
        /// </summary>
        public void SaveMarkersToPhone()
        {
            int i = 0;
            foreach (var marker in Markers)
            {
                // Keys are overwritten here; entries left from a longer earlier list are removed
                // after the loop so LoadMarkerSetup does not read them back.
                _settings.AddOrUpdateValue(MarkerSetupNameKey + i, marker.Name);
                _settings.AddOrUpdateValue(MarkerSetupTypeKey + i, marker.MarkerType.ToString());
                _settings.AddOrUpdateValue(MarkerSetupColorKey + i, marker.MarkerBrush.ToRgbString());
                i++;
            }

            while (_settings.Contains(MarkerSetupNameKey + i))
            {
                _settings.DeleteValue(MarkerSetupNameKey + i);
                _settings.DeleteValue(MarkerSetupTypeKey + i);
                _settings.DeleteValue(MarkerSetupColorKey + i);
                i++;
            }

            if (_projectService is BaProjectService baProjectService)
                baProjectService.SetAndUploadCurrentProjectMarkers(Markers);
        }

        /// <summary>
        /// Adds an incoming marker to the current measurement only if the setup has a marker of
        /// that name. An active incoming marker also activates the toolbar marker. Overlaps are
        /// merged before the markers are uploaded.
        /// </summary>
        public void AddMarkerToCurrentMeasurement(Marker markerToAdd)
        {
            var meas = _projectService?.CurrentProject?.CurrentMeasurement;
            if (meas == null) return;

            var newMarker = Markers.FirstOrDefault(m => m.Name == markerToAdd.Name);
            if (newMarker == null) return;

            // Take type and brush from the stored marker with the same name
            markerToAdd.MarkerType = newMarker.MarkerType;
            markerToAdd.MarkerBrush = newMarker.MarkerBrush;
            if (markerToAdd.IsActive && !newMarker.IsActive)
            {
                newMarker.IsActive = true;
                RaisePropertyChanged(nameof(Markers));
            }

            AddMarkerHandleConflictsFor(meas, markerToAdd);
            SubmitMarkersToSlm(meas);
        }

        /// <summary>
        /// Merges the new marker with overlapping intervals of the same name. Closed overlaps widen
        /// the range: adding 10:02–10:04 over 10:00–10:03 gives 10:00–10:04. If any overlapped
        /// interval is still open, maxEnd is MinValue so the end is not widened, and the marker
        /// becomes active with an open end from the earliest start.
        /// </summary>
        public void AddMarkerHandleConflictsFor(Measurement meas, Marker marker)
        {
            // Find and remove all markers that overlap with the added marker
            // NOTE: StartTime etc are ordered lists
            DateTime startTime = marker.StartTime, stopTime = marker.EndDateTimeOffset.DateTime;
            var overlappedMarkers = meas.Markers.Where(m => m.Name == marker.Name &&
                MarkerCalculation.Overlaps(marker.StartTime, marker.EndTime, m.StartTime,
                                            (m.EndTime == DateTime.MaxValue ? DateTime.MaxValue : m.EndTime))).ToList();
            if (overlappedMarkers.Count > 0)
            {
                DateTime minStart = overlappedMarkers.Min(o => o.StartTime);
                DateTime maxEnd = overlappedMarkers.Any(o => o.EndDateTimeOffset == DateTimeOffset.MaxValue) ? DateTime.MinValue : overlappedMarkers.Max(o => o.EndTime);
                startTime = startTime < minStart ? startTime : minStart;
                stopTime = stopTime > maxEnd ? stopTime : maxEnd;
                foreach (Marker overlappedMarker in overlappedMarkers)
                    meas.RemoveMarker(overlappedMarker, true);
            }

            // If the added marker was found to be in conflict with an active marker, make the
            // created marker active (ugly to have this mixed in, but need to have the IsActive
            // set on the created marker, rather than have the caller check for active marker 
            // existence)
            if (overlappedMarkers.Any(om => om.EndDateTimeOffset == DateTimeOffset.MaxValue))
                marker.IsActive = true;

            // Merged times are stored as wall-clock ticks with the measurement's TimeOffset; an
            // active marker keeps MaxValue as its end.
            marker.StartDateTimeOffset = new DateTimeOffset(startTime.Ticks, meas.TimeOffset);
            marker.EndDateTimeOffset = marker.IsActive ? DateTimeOffset.MaxValue :
                                        new DateTimeOffset(stopTime.Ticks, meas.TimeOffset);

            meas.AddMarker(marker, true);
        }
    }
}
