/*
 * Keeps the residual-correction settings in step between the UI, the saved program settings, the
 * current project and the ResidualCorrection values. These are a chosen standard, three numeric
 * limits exposed as strings, a correct-for-residual flag and, while a residual-correction
 * calculation is selected, the ambient and residual marker choices. Setters clamp input, save to
 * the program settings when allowed, and end in UpdateResidualCorrection, which copies the values
 * into ResidualCorrection and publishes MarkersReloadedMessage. This class also subscribes to that
 * message, so MarkersReloaded rebuilds both marker lists and restores their selection. Project
 * changes arrive through the project service's PropertyChanged and either reload the flag or
 * rebuild the dropdowns; _settingDefaults holds UpdateResidualCorrection back while SetDefaults
 * assigns several limits in a row.
 */
using MvvmCross;
using MvvmCross.Base;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ResidualSettingsViewModel: SettingsViewModel
    {
        private readonly IProgramSettings _programSettings;
        private readonly IProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IMvxMessenger? _messenger;
        private readonly IMarkerService _markerService;
        /// <summary>
        /// Only replaced through LocalizableString's setter; LanguageChanged raises its change
        /// notification so bindings read it again.
        /// </summary>
        private string _localizableString;
        private bool _correctForResidual;
        private bool _calculationSelected;
        /// <summary>
        /// Pair of localized display text and standard; its Value picks the presets in SetDefaults
        /// and is half of the AreSettingsConfigurable test.
        /// </summary>
        private KeyValuePair<string, ResidualCorrectionStandards> _selectedStandard;
        /// <summary>
        /// True only while SetDefaults runs; UpdateResidualCorrection returns early while it is
        /// set, so the preset assignments do not each publish a message.
        /// </summary>
        private bool _settingDefaults;
        /// <summary>
        /// The limits are kept as doubles here; the public string properties format them with "0.#"
        /// and parse and clamp whatever the view sends back.
        /// </summary>
        private double _minimumLevelDifference;
        private double _maximumLevelDifference;
        	private double _maximumCorrection;
        /// <summary>
        /// Refilled in place by PopulateDropdownLists and MarkersReloaded; each cell's Index is its
        /// position in the list, starting at 0.
        /// </summary>
        private ObservableCollection<MarkerCell> _ambientList;
        private MarkerCell _selectedAmbientMarker;
        private ObservableCollection<MarkerCell> _residualList;
        private MarkerCell _selectedResidualMarker;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// Standard constructor
        /// </summary>
        public ResidualSettingsViewModel(
            IProjectService projectService,
            IMvxTextProvider textProvider,
            IMvxMessenger? messenger, IMarkerService markerService
        )
        {
            _textProvider = textProvider;
            _messenger = messenger;
            _markerService = markerService;
            // Resolved from the MvvmCross IoC container rather than injected, and needed first
            // because the flag, standard and limits are all read from it.
            _programSettings = Mvx.IoCProvider.Resolve<IProgramSettings>();
            _programSettings.LanguageChanged += (sender, args) => LanguageChanged();

            // Written to the field, not the property, so loading the saved flag does not save it
            // again, write it into the project or raise PropertyManuallyModified.
            _correctForResidual = _programSettings.ResidualSettingsCorrectForResidual;
            RaisePropertyChanged(nameof(CorrectForResidual));
            LanguageChanged();

            _projectService = projectService;
            _projectService.PropertyChanged += _projectService_PropertyChanged;

            // Both lists must exist before PopulateDropdownLists, which clears and refills them.
            AmbientList = new ObservableCollection<MarkerCell>();
            ResidualList = new ObservableCollection<MarkerCell>();

            // Also assigns SelectedStandard, whose setter applies the standard's presets through
            // SetDefaults. ResidualCalculationSelected is still false here, so only the standards
            // list is filled.
            PopulateDropdownLists();

            // Pushes the loaded values into ResidualCorrection and publishes
            // MarkersReloadedMessage once more after construction.
            UpdateResidualCorrection();

            // A strong subscription, so the messenger holds a strong reference to this handler.
            messenger?.Subscribe<MarkersReloadedMessage>(MarkersReloaded, MvxReference.Strong);
        }


        /// <summary>
        /// Handles MarkersReloadedMessage, including the one this class publishes. It re-evaluates
        /// whether a residual-correction calculation is selected and, if so, rebuilds both lists
        /// from the marker service: background markers form the ambient list, residual markers the
        /// residual list plus a trailing "all residual markers" entry.
        /// </summary>
        private void MarkersReloaded(object sender)
        {
            ResidualCalculationSelected = _projectService?.CurrentProject?.SelectedCalculation is Calculation calc
              && calc.CalculationType == CalculationType.ResidualCorrection;

            if (ResidualCalculationSelected == true)
            {
                Calculation? calculation = _projectService?.CurrentProject?.SelectedCalculation;

                if (calculation == null)
                    return;

                int index = 0;

                // Read before Clear so the same marker can be picked again by Id when the
                // calculation's marker name matches no entry.
                var previouslySelected = SelectedAmbientMarker?.Id;

                AmbientList.Clear();
                foreach (var marker in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.Background))
                {
                    var markerCell = new MarkerCell()
                    {
                        Name = marker.Name,
                        Id = marker.Id,
                        Index = index,
                        Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B))
                    };
                    AmbientList.Add(markerCell);
                    index++;
                }
                RaisePropertyChanged(nameof(AmbientList));

                // Selection order is the calculation's marker by name, then the previously
                // selected Id, then the last entry, which is null when there are no background
                // markers. The assignment may also write a MarkerOverride through the
                // SelectedAmbientMarker setter.
                SelectedAmbientMarker = AmbientList.FirstOrDefault(m => m.Name == calculation.MarkerName)
                                        ?? AmbientList.FirstOrDefault(m => m.Id == previouslySelected)
                                        ?? AmbientList.LastOrDefault();


                index = 0;

                previouslySelected = SelectedResidualMarker?.Id;

                ResidualList.Clear();
                foreach (var marker in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.Residual))
                {
                    var markerCell = new MarkerCell()
                    {
                        Name = marker.Name,
                        Id = marker.Id,
                        Index = index,
                        Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B))
                    };
                    ResidualList.Add(markerCell);
                    index++;
                }
                var newBrush = _markerService.GetNewMarkerBrush();
                // Id is left unset; SelectedResidualMarker compares it with Guid.Empty to treat
                // this entry as no single residual marker. Its name comes from the text provider,
                // so it follows the UI language.
                ResidualList.Add(new MarkerCell()
                {
                    Name = _textProvider.GetText("", "", "AllResidualMarkers"),
                    Index = index,
                    Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
                });
                RaisePropertyChanged(nameof(ResidualList));

                // Last() cannot throw because the trailing entry is always present; with neither a
                // name nor an Id match that entry is chosen.
                SelectedResidualMarker = ResidualList.FirstOrDefault(m => m.Name == calculation.ResidualMarkerName)
                                         ?? ResidualList.FirstOrDefault(m => m.Id == previouslySelected)
                                         ?? ResidualList.Last();

            }
        }

        /// <summary>
        /// Flag that defines whether the residual block should be corrected or not
        /// </summary>
        public bool CorrectForResidual
        {
            get => _correctForResidual;
            set
            {
                // The side effects below run only when the value actually changes.
                if (SetProperty(ref _correctForResidual, value))
                {
                    _programSettings.ResidualSettingsCorrectForResidual = value;
                    _programSettings.Save();

                    // Mirrored into the open project as well; with no project open only the
                    // program settings hold it.
                    if (_projectService?.CurrentProject is not null)
                        _projectService.CurrentProject.ResidualSettingsCorrectForResidual = value;

                    // Raised only on this path; reloading the flag from the project in
                    // _projectService_PropertyChanged writes the field directly and does not raise
                    // it.
                    OnPropertyManuallyModified(new PropertyChangedEventArgs(nameof(CorrectForResidual)));

                    // AreSettingsConfigurable depends on this flag as well as on the standard.
                    RaisePropertyChanged(nameof(AreSettingsConfigurable));
                }
            }
        }

        /// <summary>
        /// A new current project or a change of its flag reloads CorrectForResidual and
        /// republishes; a change of the selected calculation rebuilds the dropdowns.
        /// </summary>
        private void _projectService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields only the last identifier, so the second test matches
            // "ResidualSettingsCorrectForResidual".
            if (e.PropertyName == nameof(IProjectService.CurrentProject) ||
                e.PropertyName == nameof(IProjectService.CurrentProject.ResidualSettingsCorrectForResidual))
            {

                ResidualCalculationSelected = _projectService?.CurrentProject?.SelectedCalculation is Calculation calc
              && calc.CalculationType == CalculationType.ResidualCorrection;

                if (_projectService.CurrentProject is not null)
                {
                    // Field assignment skips the setter, which would save the program settings and
                    // write the value back into the project it came from.
                    _correctForResidual = _projectService.CurrentProject.ResidualSettingsCorrectForResidual;
                    RaisePropertyChanged(nameof(CorrectForResidual));

                    UpdateResidualCorrection();
                }
            }
            else if (e.PropertyName == nameof(IProject.SelectedCalculation))
            {
                ResidualCalculationSelected = _projectService?.CurrentProject?.SelectedCalculation is Calculation calc
                    && calc.CalculationType == CalculationType.ResidualCorrection;

                // Rebuilding also reassigns SelectedStandard, so the standard's presets and
                // UpdateResidualCorrection run again.
                PopulateDropdownLists();
            }
        }

        /// <summary>
        /// CorrectForResidual is not enabled when Residual tab selected, but this is different
        /// </summary>
        public bool ResidualCalculationSelected
        {
            // Set only from the selected calculation's type; it decides whether the marker lists
            // are filled, whether marker choices are written to the calculation, and it forces
            // CorrectionActive on.
            get => _calculationSelected;
            set => SetProperty(ref _calculationSelected, value);
        }

        /// <summary>
        /// Function that is called when the language is changed in the view.
        /// </summary>
        private void LanguageChanged()
        {
            RaisePropertyChanged(nameof(LocalizableString));
        }

        /// <summary>
        /// Available residual correction standards.
        /// </summary>
        public MvxObservableCollection<KeyValuePair<string, ResidualCorrectionStandards>>? StandardsList { get; private set; }

        /// <summary>
        /// Selected standard
        /// </summary>
        public KeyValuePair<string, ResidualCorrectionStandards> SelectedStandard
        {
            get => _selectedStandard;
            set
            {
                // The steps below run even when the same pair is assigned again, so reselecting a
                // standard resets its limits to the presets.
                SetProperty(ref _selectedStandard, value);//need setproperty to get the rebind
                // Saved at once so the next PopulateDropdownLists reselects this standard.
                _programSettings.ResidualCorrectionStandard = _selectedStandard.Value;
                _programSettings.Save();

                // Must run before UpdateResidualCorrection so the published limits belong to the
                // new standard.
                SetDefaults();

                RaisePropertyChanged((nameof(AreSettingsConfigurable)));
                UpdateResidualCorrection();
            }

        }

        /// <summary>
        /// Recreates the standards list with localized names on each call, refills the marker lists
        /// when a residual-correction calculation is selected, then reselects the saved standard.
        /// </summary>
        private void PopulateDropdownLists()
        {
            StandardsList = new MvxObservableCollection<KeyValuePair<string, ResidualCorrectionStandards>>
            {
                new(_textProvider.GetText("", "", "ResidualCorrectionStandardISO1996"), ResidualCorrectionStandards.ISO1996_2),
                new(_textProvider.GetText("", "", "ResidualCorrectionStandardISO140"), ResidualCorrectionStandards.ISO140_4),
                new(_textProvider.GetText("", "", "ResidualCorrectionStandardBS4142"), ResidualCorrectionStandards.BS4142),
                new(_textProvider.GetText("", "", "ResidualCorrectionStandardUserDefined"), ResidualCorrectionStandards.UserDefined),
            };

            if (ResidualCalculationSelected == true)
            {
                // The member accesses below rely on this being non-null, as it was when
                // ResidualCalculationSelected was last computed from SelectedCalculation.
                Calculation? calculation = _projectService?.CurrentProject?.SelectedCalculation;

                int index = 0;
                AmbientList.Clear();
                foreach (var marker in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.Background))
                {
                    var markerCell = new MarkerCell()
                    {
                        Name = marker.Name,
                        Id = marker.Id,
                        Index = index,
                        Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B))
                    };
                    AmbientList.Add(markerCell);
                    index++;
                }
                RaisePropertyChanged(nameof(AmbientList));

                // Unlike MarkersReloaded there is no fallback to the previous selection: the
                // calculation's marker, or else the last background marker, is taken.
                SelectedAmbientMarker = AmbientList.FirstOrDefault(m => m.Name == calculation.MarkerName)
                                        ?? AmbientList.LastOrDefault();


                index = 0;
                ResidualList.Clear();
                foreach (var marker in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.Residual))
                {
                    var markerCell = new MarkerCell()
                    {
                        Name = marker.Name,
                        Id = marker.Id,
                        Index = index,
                        Color = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B))
                    };
                    ResidualList.Add(markerCell);
                    index++;
                }
                var newBrush = _markerService.GetNewMarkerBrush();
                ResidualList.Add(new MarkerCell
                {
                    Name = _textProvider.GetText("", "", "AllResidualMarkers"),
                    Index = index,
                    Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
                });
                RaisePropertyChanged(nameof(ResidualList));

                // Falls back to the trailing "all residual markers" entry when the calculation
                // names no listed residual marker.
                SelectedResidualMarker = ResidualList.FirstOrDefault(m => m.Name == calculation.ResidualMarkerName)
                                         ?? ResidualList.Last();


                // The calculation's stored JSON setup receives the program settings and the
                // calculation before the lookup below, so that lookup reads the program settings
                // after UpdateSettings has run.
                var calcSetup = JsonConvert.DeserializeObject<CalculationSetup>(calculation.CalculationSetup);
                calcSetup.UpdateSettings(_programSettings, calculation);
            }
            
            // If no entry matches the saved standard, FirstOrDefault returns the default pair with
            // a null key.
            SelectedStandard = StandardsList.FirstOrDefault(kv => kv.Value == _programSettings.ResidualCorrectionStandard);

        }


        /// <summary>
        /// Skipped while SetDefaults runs; otherwise copies the standard, the three limits and the
        /// active flag into ResidualCorrection and publishes MarkersReloadedMessage for the current
        /// project, which this class also receives in MarkersReloaded.
        /// </summary>
        private void UpdateResidualCorrection()
        {
            if (_settingDefaults)
                return;

            ResidualCorrection.Standard = SelectedStandard.Value;
            ResidualCorrection.MinLevelDifference = _minimumLevelDifference;
            ResidualCorrection.MaxLevelDifference = _maximumLevelDifference;
            ResidualCorrection.MaxCorrection = _maximumCorrection;
            // Active when a residual-correction calculation is selected even with
            // CorrectForResidual off, and the other way round.
            ResidualCorrection.CorrectionActive = ResidualCalculationSelected == true || CorrectForResidual == true;

            _messenger?.Publish(new MarkersReloadedMessage(_projectService.CurrentProject));

        }

        /// <summary>
        /// Loads the limits for SelectedStandard. The fixed standards assign through the string
        /// setters, so values are clamped; AreSettingsConfigurable is false for them, so nothing is
        /// saved and the user-defined values stay in the program settings. UserDefined restores
        /// those saved values.
        /// </summary>
        private void SetDefaults()
        {
            _settingDefaults = true;
            switch (SelectedStandard.Value)
            {
                case ResidualCorrectionStandards.ISO1996_2:
                    MinimumLevelDifference = "3";
                    MaximumLevelDifference = "10";
                    MaximumCorrection = "0";
                    break;
                case ResidualCorrectionStandards.ISO140_4:
                    MinimumLevelDifference = "6";
                    MaximumLevelDifference = "10";
                    // Formatted and later parsed with the current culture, so it comes back as
                    // 1.3, under the 3 cap.
                    MaximumCorrection = (1.3f).ToString();
                    break;
                case ResidualCorrectionStandards.BS4142:
                    MinimumLevelDifference = "3";
                    MaximumLevelDifference = "100";
                    MaximumCorrection = "0";
                    break;
                case ResidualCorrectionStandards.UserDefined:
                    // Backing fields are set directly so the loaded values are not parsed, clamped
                    // or saved again; the notifications let the bound text boxes refresh.
                    _minimumLevelDifference = _programSettings.MinimumLevelDifference;
                    RaisePropertyChanged(nameof(MinimumLevelDifference));
                    _maximumLevelDifference = _programSettings.MaximumLevelDifference;
                    RaisePropertyChanged(nameof(MaximumLevelDifference));
                    _maximumCorrection = _programSettings.ResidualMaximumCorrection;
                    RaisePropertyChanged(nameof(MaximumCorrection));
                    break;
                default:
                    break;
            }
            // Cleared so the caller's following UpdateResidualCorrection takes effect.
            _settingDefaults = false;
        }

        /// <summary>
        /// Decides whether the limit setters save to the program settings; true only for
        /// UserDefined with correction turned on.
        /// </summary>
        public bool AreSettingsConfigurable => this.SelectedStandard.Value == ResidualCorrectionStandards.UserDefined && this.CorrectForResidual;

        public string MinimumLevelDifference
        {
            // "0.#" shows at most one decimal, e.g. 3.14 shows as "3.1" and 3 as "3", while the
            // field keeps full precision.
            get => _minimumLevelDifference.ToString("0.#");
            set
            {
                // Unparseable text leaves the stored value unchanged; the notification below still
                // fires so the box shows the stored value again.
                if (double.TryParse(value, out double output))
                {
                    // Clamped to 0..100, e.g. "150" is stored as 100 and "-2" as 0.
                    if (output < 0)
                        output = 0;
                    if (output > 100)
                        output = 100;
                    _minimumLevelDifference = output;
                    // Saved only while user-defined values are being edited, so presets from
                    // SetDefaults never overwrite them.
                    if (AreSettingsConfigurable)
                    {
                        _programSettings.MinimumLevelDifference = output;
                        _programSettings.Save();
                    }
                }
                RaisePropertyChanged(nameof(MinimumLevelDifference));
                // Called on every assignment, valid or not, and returns at once while SetDefaults
                // runs.
                UpdateResidualCorrection();
            }
        }


        public string MaximumLevelDifference
        {
            get => _maximumLevelDifference.ToString("0.#");
            set
            {
                // Same parse, clamp to 0..100 and save rules as MinimumLevelDifference, stored
                // under the maximum setting.
                if (double.TryParse(value, out double output))
                {
                    if (output < 0)
                        output = 0;
                    if (output > 100)
                        output = 100;
                    _maximumLevelDifference = output;
                    if (AreSettingsConfigurable)
                    {
                        _programSettings.MaximumLevelDifference = output;
                        _programSettings.Save();
                    }
                }
                RaisePropertyChanged(nameof(MaximumLevelDifference));
                UpdateResidualCorrection();
            }
        }

        public string MaximumCorrection
        {
            get => _maximumCorrection.ToString("0.#");
            set
            {
                if (double.TryParse(value, out double output))
                {
                    if (output < 0)
                        output = 0;
                    // Capped at 3 rather than 100, e.g. "4.5" is stored as 3.
                    if (output > 3)
                        output = 3;
                    _maximumCorrection = output;
                    if (AreSettingsConfigurable)
                    {
                        _programSettings.ResidualMaximumCorrection = output;
                        _programSettings.Save();
                    }
                }
                RaisePropertyChanged(nameof(MaximumCorrection));
                UpdateResidualCorrection();
            }
        }

        /// <summary>
        /// Wheel handler for the three limit text boxes, matched by TextBox Name. Each notch steps
        /// by 0.1, up for a positive Delta and down otherwise, then goes through the string setter
        /// so clamping, saving and publishing apply; e.g. MaximumCorrection at 3 wheeled up becomes
        /// 3.1 and is clamped back to 3.
        /// </summary>
        public void DirMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox textbox)
                return;

            switch (textbox.Name )
            {
                case "MinimumLevelDifference":
                    // The field is stepped first, then turned into text and parsed again by the
                    // setter; ToString and TryParse both use the current culture.
                    _minimumLevelDifference += e.Delta > 0 ? 0.1 : -0.1;
                    MinimumLevelDifference = _minimumLevelDifference.ToString();
                    break;
                case "MaximumLevelDifference":
                    _maximumLevelDifference += e.Delta > 0 ? 0.1 : -0.1;
                    MaximumLevelDifference = _maximumLevelDifference.ToString();
                    break;
                case "MaximumCorrection":
                    _maximumCorrection += e.Delta > 0 ? 0.1 : -0.1;
                    MaximumCorrection = _maximumCorrection.ToString();
                    break;
            }

            // Marked handled for any TextBox, even one whose name matches no case, so the routed
            // event does not bubble on to parent elements.
            e.Handled = true;

        }


        public ObservableCollection<MarkerCell> AmbientList
        {
            get => _ambientList;
            set => SetProperty(ref _ambientList, value);
        }

        /// <summary>
        /// Assigned by the view and by the list rebuilds. When it changes to a non-null cell while
        /// a residual-correction calculation is selected, a name other than calculation.MarkerName
        /// becomes the calculation's MarkerOverride and is republished.
        /// </summary>
        public MarkerCell SelectedAmbientMarker
        {
            get => _selectedAmbientMarker;
            set
            {
                if (SetProperty(ref _selectedAmbientMarker, value))
                {
                    if (value is not null)
                    {
                        if (ResidualCalculationSelected == true)
                        {
                            // Needs an open project with a selected calculation, as
                            // ResidualCalculationSelected implied when it was last computed.
                            var calculation = _projectService.CurrentProject.SelectedCalculation;

                            var newMarker = SelectedAmbientMarker.Name;
                            // Choosing the calculation's own marker writes no override.
                            if (newMarker != calculation.MarkerName)
                            {
                                var markerDef = _markerService.Markers.FirstOrDefault(m => m.Name == newMarker);

                                // Falls back to a definition holding only the name when FromMarker
                                // yields null.
                                calculation.MarkerOverride = MarkerDefinition.FromMarker(markerDef)
                                    ?? new MarkerDefinition { Name = newMarker };//ok to save in the project, because this also sets the marker for postprocessing

                                UpdateResidualCorrection();
                            }
                        }
                    }
                }
            }
        }

        public ObservableCollection<MarkerCell> ResidualList
        {
            get => _residualList;
            set => SetProperty(ref _residualList, value);
        }

        public MarkerCell SelectedResidualMarker
        {
            get => _selectedResidualMarker;
            set
            {
                if (SetProperty(ref _selectedResidualMarker, value))
                {
                    if (value is not null)
                    {
                        if (ResidualCalculationSelected == true)
                        {
                            var calculation = _projectService.CurrentProject.SelectedCalculation;
                            // The trailing entry's Guid.Empty Id maps to null, meaning no single
                            // residual marker.
                            var newMarker = SelectedResidualMarker.Id == Guid.Empty
                                ? null
                                : SelectedResidualMarker.Name;
                            // e.g. with ResidualMarkerName "R1", picking the trailing entry gives
                            // null, so the override is cleared and flagged; with no residual
                            // marker name, picking it writes nothing.
                            if (newMarker != calculation.ResidualMarkerName)
                            {
                                if (newMarker == null)
                                {
                                    calculation.ResidualMarkerOverride = null;
                                    calculation.IsResidualMarkerOverriden = true;//even if null, this so it can be saved
                                }
                                else
                                {
                                    var markerDef = _markerService.Markers.FirstOrDefault(m => m.Name == newMarker);

                                    calculation.ResidualMarkerOverride = MarkerDefinition.FromMarker(markerDef)
                                        ?? new MarkerDefinition { Name = newMarker };

                                    calculation.IsResidualMarkerOverriden = true;
                                }
                                // Republishes so listeners, including MarkersReloaded in this
                                // class, see the new residual marker.
                                UpdateResidualCorrection();
                            }
                        }
                    }
                }
            }
        }

    }
}
