/*
 * Builds the map's pin list from the project's selected measurements and their geolocated
 * annotations, serializes it to JSON and publishes it through the messenger for the map view to
 * draw. The parameter list is the union of broadband parameters across the selected measurements,
 * sorted, with a "None" entry at the end; changing the selected parameter's name rebuilds the
 * pins, which show that parameter's value. When the selection changes, the per-measurement
 * annotation subscriptions are replaced and the parameters rebuilt while _skipUpdate is set, so
 * only one pin list is published at the end. Hidden annotation types live in a set that is copied
 * into the current project's metadata. Pin clicks become messenger messages or plot-range changes.
 */
using DevExpress.Mvvm.Native;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Converters;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Comparers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Windows.Input;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class MapsViewModel : BaseViewModel
    {
        private readonly IHelpService _helpService;
        /// <summary>
        /// While true, UpdateMapData still builds the JSON but does not publish it. It is set only
        /// around UpdateParameters in ProjectService_SelectedMeasurementsChanged, because that call
        /// reassigns SelectedParameter, and the new name could otherwise publish a pin list before
        /// the hidden types are reloaded.
        /// </summary>
        private bool _skipUpdate;
        private string _localizableString;
        private Guid _selectedAnnotationId;
        private MvxCommand<AnnotationPushPin> _locationClickCommand;
        private MvxCommand<AnnotationPushPin> _locationDoubleClickCommand;
        private MvxCommand<MeasurementMapPin> _measurementDoubleClickCommand;
        private MvxCommand<MeasurementMapPin> _measurementSingleClickCommand;
        private MvxCommand<(AnnotationType, bool)> _handleLayerVisibilityCommand;
        private ParameterConfiguration _selectedParameter;
        private readonly IProjectService _projectService;
        private readonly IPlotService _plotService;
        private readonly IMvxMessenger _messenger;
        private readonly IProgramSettings _programSettings;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private bool _isExpanded = false;
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetProperty(ref _isExpanded, value);
        }

        private bool _isBigMapSelected = false;
        public bool IsBigMapSelected
        {
            get => _isBigMapSelected;
            set => SetProperty(ref _isBigMapSelected, value);
        }

        #region Context Menu
        private MvxObservableCollection<RightClickItemViewModel> MapTypeParameters { get; set; } = new MvxObservableCollection<RightClickItemViewModel>();
        public MvxObservableCollection<RightClickItemViewModel> MapsParameters { get; } = new MvxObservableCollection<RightClickItemViewModel>();

        /// <summary>
        /// Republishes the pins before the base handling, because GetTotalValueWithUnit reads
        /// UseEngineeringUnit to format the values of vibration measurements.
        /// </summary>
        protected override void UpdateEngineeringUnit()
        {
            UpdateMapData();
            base.UpdateEngineeringUnit();
        }
        #endregion

        public Guid SelectedAnnotationId
        {
            get => _selectedAnnotationId;
            set => SetProperty(ref _selectedAnnotationId, value);
        }

        /// <summary>
        /// Each command is created on first access and then cached in its backing field, so
        /// bindings always receive the same instance.
        /// </summary>
        public IMvxCommand LocationClickCommand => _locationClickCommand ??= new MvxCommand<AnnotationPushPin>(LocationClick);
        public IMvxCommand LocationDoubleClickCommand => _locationDoubleClickCommand ??= new MvxCommand<AnnotationPushPin>(LocationDoubleClick);
        public IMvxCommand MeasurementDoubleClickCommand => _measurementDoubleClickCommand ??= new MvxCommand<MeasurementMapPin>(TriggerDoubleClick);
        public IMvxCommand MeasurementSingleClickCommand => _measurementSingleClickCommand ??= new MvxCommand<MeasurementMapPin>(TriggerSingleClick);
        public IMvxCommand HandleLayerVisibilityCommand => _handleLayerVisibilityCommand ??= new MvxCommand<(AnnotationType, bool)>(HandleLayerVisibilityChanged);

        /// <summary>
        /// Pins of these types are still sent to the map, but with IsAHiddenType set. The set is
        /// filled from the project's stored list and from layer toggles in
        /// HandleLayerVisibilityChanged.
        /// </summary>
        private readonly HashSet<AnnotationType> HiddenAnnotationTypes = new HashSet<AnnotationType>();

        #region Main Map
        public MvxObservableCollection<RightClickItemViewModel> ContextMenuParameters { get; set; } = new MvxObservableCollection<RightClickItemViewModel>();

        private MvxObservableCollection<ParameterConfiguration> _parameters = new MvxObservableCollection<ParameterConfiguration>();
        public MvxObservableCollection<ParameterConfiguration> Parameters
        {
            get => _parameters;
            set => SetProperty(ref _parameters, value);
        }

        public ParameterConfiguration SelectedParameter
        {
            get => _selectedParameter;
            set
            {
                var oldValue = _selectedParameter;
                SetProperty(ref _selectedParameter, value);

                // Compared by Name rather than by reference because UpdateParameters builds new
                // ParameterConfiguration objects. Reselecting the same name after a rebuild
                // therefore does not republish, and going from null to null does nothing.
                if (value?.Name != oldValue?.Name)
                    UpdateMapData();
            }
        }

        /// <summary>
        /// Builds a new list on every read, mixing AnnotationPushPin and MeasurementMapPin objects.
        /// Because the element type is object, System.Text.Json serializes each element by its
        /// runtime type, so both pin shapes reach the JSON.
        /// </summary>
        public ICollection<object> MeasurementsAndAnnotations
        {
            get
            {
                List<object> measurementsAndAnnotations = new List<object>();

                if (_projectService?.SelectedMeasurements == null || !_projectService.SelectedMeasurements.Any())
                    return measurementsAndAnnotations;

                {
                    foreach (Measurement measurement in (Collection<Measurement>)_projectService.SelectedMeasurements)
                    {
                        // Loaded CIC measurements add nothing to the list: no annotation pins and
                        // no measurement pin.
                        if (measurement.IsloadedCICMeasurement)
                            continue;

                        foreach (Annotation annotation in measurement.AnnotationsMetadata)
                        {
                            // A coordinate of exactly 0 on either axis is treated as no location,
                            // so the annotation gets no pin.
                            if (annotation.Location == null || annotation.Location.Longitude == 0 || annotation.Location.Latitude == 0)
                                continue;

                            measurementsAndAnnotations.Add(new AnnotationPushPin(annotation) { ToolTip = measurement.MeasurementName, IsAHiddenType = HiddenAnnotationTypes.Contains(annotation.Type) });
                        }

                        // The measurement pin needs both coordinates to be non-zero. Annotation
                        // pins for this measurement were added above whether or not the
                        // measurement itself is placed.
                        if (measurement.Latitude != 0 && measurement.Longitude != 0)
                        {
                            // When no key has the selected name, for example when "None" is
                            // selected or SelectedParameter is null, FirstOrDefault returns a
                            // default pair whose Key is null. The pin is then added with an empty
                            // TotalValue and no color.
                            KeyValuePair<ParameterConfiguration, float> value = measurement.BroadbandBufferTotal.FirstOrDefault(p => p.Key.Name.Equals(SelectedParameter?.Name));
                            if (value.Key == null)
                            {
                                measurementsAndAnnotations.Add(new MeasurementMapPin(measurement) { TotalValue = "", IsAHiddenType = false });
                                continue;
                            }

                            // The pin color depends only on the parameter name and is sent as an
                            // HTML color string.
                            Color bandColor = BKColors.GetBandColor(value.Key.Name);
                            var valueWithUnit = GetTotalValueWithUnit(value, measurement.IsVibration);
                            measurementsAndAnnotations.Add(new MeasurementMapPin(measurement) { TotalValue = valueWithUnit, Color = ColorTranslator.ToHtml(bandColor), IsAHiddenType = false });
                        }
                    }

                    return measurementsAndAnnotations;
                }
            }
        }

        /// <summary>
        /// Holds one subscription per selected measurement to changes in its annotation collection.
        /// All of them are disposed and recreated on each selection change.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// The tokens are kept in fields because an MvvmCross messenger subscription lasts only
        /// while its token is referenced. MvxReference.Strong makes the messenger hold the handler
        /// strongly.
        /// </summary>
        private readonly MvxSubscriptionToken? _annotationSelectedToken;
        private readonly MvxSubscriptionToken? _measurementRangeSelectedToken;
        #endregion

        public bool IsEnviro
        {
            get; set;
        }

        #region Constructors and Destructors
#pragma warning disable CS8618
        /// <summary>
        /// Wires project, messenger and settings events. On a language change it raises
        /// LocalizableString, rebuilds the parameters so the "None" entry gets its new local name,
        /// reloads the hidden types and sends the overlay labels.
        /// </summary>
        public MapsViewModel(IProjectService projectService, IPlotService plotService, IMvxMessenger messenger, IMvxTextProvider textProvider, IAppDetails appDetails, IProgramSettings programSettings, IHelpService helpService) : base(textProvider)
        {
            _helpService = helpService;
            _plotService = plotService;
            _projectService = projectService;
            _projectService.SelectedMeasurementsChanged += ProjectService_SelectedMeasurementsChanged;
            _projectService!.PropertyChanged += _projectService_PropertyChanged;
            _messenger = messenger;
            _annotationSelectedToken = _messenger?.Subscribe<AnnotationSelectedMessage>(AnnotationSelected, MvxReference.Strong);
            _measurementRangeSelectedToken = _messenger?.Subscribe<SelectedMeasurementRangeMessage>(MeasurementRangeSelected, MvxReference.Strong);

            _programSettings = programSettings;
            // False when appDetails is null.
            IsEnviro = appDetails != null && appDetails.BkApplication == BkApplication.Enviro;

            AddHiddenAnnotationTypes();

            if (_programSettings != null)
            {
                _programSettings.LanguageChanged += (sender, args) =>
                {
                    RaisePropertyChanged(nameof(LocalizableString));
                    UpdateParameters();
                    AddHiddenAnnotationTypes();
                    UpdateLanguage();
                };

                // Copies the initial setting. Both the engineering-unit and vibration-unit change
                // events re-read it from the settings.
                UseEngineeringUnit = _programSettings.UseEngineeringUnit;
                _programSettings.EngineeringUnitChanged += (sender, args) => UseEngineeringUnit = _programSettings.UseEngineeringUnit;
                _programSettings.VibrationUnitChanged += (sender, args) => UseEngineeringUnit = _programSettings.UseEngineeringUnit;

                // A change to any weather unit's properties rebuilds the pins, since
                // GetTotalValueWithUnit converts values through these units.
                _programSettings.WeatherUnits.ForEach(w => w.PropertyChanged += this.WeatherUnitChanged);
            }
        }
#pragma warning restore CS8618

        private void _projectService_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of CurrentProject clears the map; other property changes are ignored.
            if (e.PropertyName != nameof(_projectService.CurrentProject))
                return;

            ClearMapData();
        }

        private void WeatherUnitChanged(object sender, EventArgs e)
        {
            UpdateMapData();
        }
        #endregion

        #region Update MEAS PINS
        public void ClearMapData()
        {
            // Publishes an empty payload with the flag argument set to true, marshalled to the
            // main thread like the other publishes.
            InvokeOnMainThread(() => { _messenger?.Publish(new UpdateMapDataMessage(this, "", true)); });
        }
        public void UpdateMapData()
        {
            // Serializing a list never gives null, so in practice only _skipUpdate stops the
            // publish. The serialization still runs while skipping.
            string measAnnoPinsJsonList = JsonSerializer.Serialize(MeasurementsAndAnnotations);
            if (measAnnoPinsJsonList != null && !_skipUpdate)
                InvokeOnMainThread(() => { _messenger?.Publish(new UpdateMapDataMessage(this, measAnnoPinsJsonList)); });
        }

        /// <summary>
        /// Formats a pin value. Names containing "Crestfactor" get only the formatted number, with
        /// no unit. Otherwise the first weather unit whose Name appears in the parameter name sets
        /// the target unit, and the value is converted from the parameter's own unit. With no
        /// match, the parameter's own unit is shown unchanged. Vibration measurements in
        /// engineering-unit mode are converted with the program's VibrationUnit, formatted with "0"
        /// and suffixed with UnitHelper.UnitVibration.
        /// </summary>
        private string GetTotalValueWithUnit(KeyValuePair<ParameterConfiguration, float> parameter, bool isVibration)
        {
            if (parameter.Key == null)
                return "";
            if (parameter.Key.Name.Contains("Crestfactor"))
                return GeneralHelper.FormatValue(parameter.Value, 0) ?? "";

            float valueToConvert = parameter.Value;
            ParameterUnit unit = _programSettings?.WeatherUnits?.FirstOrDefault(w => parameter.Key.Name.Contains(w.Name))?.GetParameterUnit() ?? ParameterUnit.UNDEFINED;
            if (unit != ParameterUnit.UNDEFINED)
                valueToConvert = WeatherUnitConverter.GetWeatherValue(parameter.Value, parameter.Key.Name, parameter.Key.Unit, unit);

            if (unit == ParameterUnit.UNDEFINED)
                unit = parameter.Key.Unit.Unit;

            string unitString = WeatherUnitConverter.ToUnitString(unit) ?? "";

            if (isVibration)
                return UseEngineeringUnit ? Conversion.ConvertToString(GeneralHelper.ToEngineeringUnit(valueToConvert, _programSettings.VibrationUnit), "0") + " " + UnitHelper.UnitVibration : GeneralHelper.FormatValue(valueToConvert, 0) + " " + unitString;
            return GeneralHelper.FormatValue(valueToConvert, 0) + " " + unitString;
        }

        public void UpdateLanguage()
        {
            // The labels are sent in this fixed order: Images, Videos, VoiceAnnotations, Notes.
            string[] listofOverlayTexts = [base["Images"], base["Videos"], base["VoiceAnnotations"], base["Notes"]];
            InvokeOnMainThread(() => { _messenger?.Publish(new UpdateMapLanguageMessage(this, listofOverlayTexts)); });
        }

        /// <summary>
        /// Adds to the set only. Duplicates collapse, and types already in the set stay there even
        /// if the project no longer lists them.
        /// </summary>
        private void AddHiddenAnnotationTypes()
        {
            if (_projectService?.CurrentProject?.HiddenMapAnnotations != null)
                HiddenAnnotationTypes.AddRange(_projectService.CurrentProject.HiddenMapAnnotations);
        }

        private void HandleLayerVisibilityChanged((AnnotationType, bool) data)
        {
            // Item2 is the visibility flag: false hides the type and true shows it again.
            if (!data.Item2)
            {
                HiddenAnnotationTypes.Add(data.Item1);
            }
            else
            {
                HiddenAnnotationTypes.Remove(data.Item1);
            }

            // Rewrites the project's list to match the set, saves the metadata and then
            // republishes, so the pins pick up the new IsAHiddenType flags.
            _projectService?.CurrentProject?.HiddenMapAnnotations?.Clear();
            _projectService?.CurrentProject?.HiddenMapAnnotations?.AddRange(HiddenAnnotationTypes);
            _projectService?.CurrentProject?.SaveMetaData();
            UpdateMapData();
        }

        #endregion

        #region Highlight selected measurement on map

        private void AnnotationSelected(AnnotationSelectedMessage annotationMessage)
        {
            // Finds the annotation among the selected measurements by file path. No match leaves
            // null, which becomes Guid.Empty below.
            Guid? currentSelectedAnnotation = _projectService?.SelectedMeasurements?.SelectMany(p => p.AnnotationsMetadata)?.FirstOrDefault(p => p.File == annotationMessage.AnnotationPath)?.Id;
            var selectedAnnotation = SelectedAnnotationId;

            SelectedAnnotationId = !currentSelectedAnnotation.HasValue ? Guid.Empty : currentSelectedAnnotation.Value;
            // Publishes a highlight only when the id actually changes, so selecting the same
            // annotation again, or missing twice in a row, sends nothing.
            if (SelectedAnnotationId != selectedAnnotation)
                InvokeOnMainThread(() => { _messenger?.Publish(new HighlightMapDataMessage(this, SelectedAnnotationId)); });
        }

        private void MeasurementRangeSelected(SelectedMeasurementRangeMessage measurementMessage)
        {
            // TriggerSingleClick publishes this same message type, so this check keeps the map's
            // own clicks from echoing back as a highlight.
            if (measurementMessage.Sender == this)
                return;

            // The id here is a measurement id, and the flag set below tells the receiver to treat
            // it that way rather than as an annotation id.
            var message = new HighlightMapDataMessage(this, measurementMessage.Measurement.Id);
            message.IsMeasurementId = true;

            InvokeOnMainThread(() => { _messenger?.Publish(message); });
        }

        #endregion

        #region Updates

        private void ProjectService_SelectedMeasurementsChanged(object sender, EventArgs e)
        {
            // The old subscriptions are disposed first so that measurements no longer selected
            // stop triggering rebuilds.
            _subscriptions.ForEach(p => p.Dispose());
            _subscriptions.Clear();
            // With no selection, the parameters and hidden types are left as they are and only the
            // now empty pin list is published.
            if (_projectService?.SelectedMeasurements == null || !_projectService.SelectedMeasurements.Any())
            {
                UpdateMapData();
                return;
            }
            _skipUpdate = true;
            UpdateParameters();
            AddHiddenAnnotationTypes();
            _skipUpdate = false;
            UpdateMapData();
        }

        public void UpdateParameters()
        {
            // Equality for the set comes from ParameterNameComparer, so one entry is kept for each
            // group of parameters that the comparer treats as equal across measurements.
            HashSet<ParameterConfiguration> allParameters = new HashSet<ParameterConfiguration>(new ParameterNameComparer());
            foreach (Measurement measurement in (Collection<Measurement>)_projectService.SelectedMeasurements)
            {
                // Any change to a measurement's annotations reruns the whole selection handler,
                // which disposes and recreates every subscription, including this one.
                _subscriptions.Add(measurement.AnnotationsMetadata.CollectionChangedObservable().Subscribe((p) =>
                {
                    ProjectService_SelectedMeasurementsChanged(this, EventArgs.Empty);
                }));
                if (measurement?.BroadbandBufferTotal?.Keys != null)
                    allParameters.AddRange(measurement.BroadbandBufferTotal.Keys.Where((bb) => !bb.Name.Contains("WindDirection") && !bb.Name.Contains("Mov") && !bb.IsCICParameter()));
            }

            // Captured before Parameters is replaced, so the previous choice can be found again by
            // name.
            ParameterConfiguration latestParameter = SelectedParameter;
            List<ParameterConfiguration> sortedList = allParameters.ToList();
            sortedList.Sort(new ParameterConfigurationSorter());

            Parameters = new MvxObservableCollection<ParameterConfiguration>(sortedList);
            var noneParameter = new ParameterConfiguration() { Name = "None", LocalName = GetText("None") };
            // "None" is added after sorting, so it is always last, and Parameters is never empty.
            Parameters.Add(noneParameter);
            // Set initial selectedParameter to same as previous, used when language is changed
            SelectedParameter = Parameters.Any(p => p.Name.Equals(latestParameter?.Name)) ? Parameters.FirstOrDefault(p => p.Name.Equals(latestParameter.Name)) : Parameters[0];
        }

        private void LocationClick(AnnotationPushPin pin)
        {
            // Looks up the annotation again by id among the selected measurements. A missing
            // annotation or one with no file is ignored.
            Annotation? annotation = GetAnnotationFromId(pin.Annotation.Id);

            if (annotation == null || string.IsNullOrEmpty(annotation.File))
                return;

            // false marks a single click; the double-click handler sends true.
            _messenger.Publish(new ShowAnnotationMessage(this, false, (annotation.Type, annotation.File)));
        }
        private void LocationDoubleClick(AnnotationPushPin pin)
        {
            Annotation annotation = GetAnnotationFromId(pin.Annotation.Id);

            if (annotation == null || string.IsNullOrEmpty(annotation.File))
                return;

            _messenger.Publish(new ShowAnnotationMessage(this, true, (annotation.Type, annotation.File)));
        }

        private Annotation? GetAnnotationFromId(Guid id)
        {
            return _projectService?.SelectedMeasurements?.SelectMany(p => p.AnnotationsMetadata)?.FirstOrDefault(p => p.Id.CompareTo(id) == 0);
        }
        #endregion

        /// <summary>
        /// Sets the plot's overview range to the measurement's start and end and broadcasts the
        /// range. MeasurementRangeSelected in this instance ignores the message because it is the
        /// sender.
        /// </summary>
        private void TriggerSingleClick(MeasurementMapPin clickedMeasurement)
        {
            if (_plotService == null || clickedMeasurement == null)
                return;

            var measurement = clickedMeasurement.Measurement;
            _plotService.OverviewRangeStart = measurement.StartDateTimeOffset.DateTime;
            _plotService.OverviewRangeEnd = measurement.EndDateTimeOffset.DateTime;

            _messenger.Publish(new SelectedMeasurementRangeMessage(this, measurement));
        }

        private void TriggerDoubleClick(MeasurementMapPin clickedMeasurement)
        {
            if (_plotService == null || clickedMeasurement == null || _messenger == null)
                return;

            var measurement = clickedMeasurement.Measurement;
            // Replaces the selection with only the clicked measurement before announcing it and
            // resetting the plot range to the measurement's start.
            _projectService.SelectedMeasurements?.Clear();
            _projectService.SelectedMeasurements?.Add(measurement);

            _messenger.Publish(new SelectedMeasurementMessage(this, measurement));
            _plotService.RemoveRangeAndSetStartAndEnd(measurement.StartDateTimeOffset.DateTime, false);
        }

        #region Commands
        private ICommand _clickHelpCommand;
        /// <summary>
        /// Created on first use and cached; it opens the help topic for the map side panel.
        /// </summary>
        public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new MvxCommand(() =>
        {
            _helpService.ShowHelp(Enums.HelpIdEnums.ENP_map_sidepanel);
        }));
        #endregion
    }
}
