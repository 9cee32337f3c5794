/*
 * Drives the dialog that adds a calculation to the current project: picks its name and marker, and
 * optionally attaches it to an existing compatible calculation. Assigning `Calculation` does the
 * setup. It sets the residual/background mode flags, gives the calculation a unique name and fills
 * the dropdowns. Filling branches on those flags: residual correction offers ambient and residual
 * marker lists, background sound offers a background list, and every other case offers all markers
 * plus a new-marker entry. Each mode also gets the list of compatible existing calculations.
 * `ClickActionCommand` then writes the user's choices back into the same `Calculation` instance,
 * possibly registering a new marker, and sets `DialogResult` to true.
 */
using PRIROLOR.Platform.Presentation.WPFStyles;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public sealed class AddCalculationViewModel : BaseViewModel
    {
        private IProjectService _projectService;
        private readonly IHelpService _helpService;
        private readonly IPlotService _plotService;
        private readonly IMarkerService _markerService;
        private string _localizableString;
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private bool? _dialogResult;
        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        private string _nameText;
        public string NameText
        {
            get => _nameText;
            set
            {
                // Updating the field first and then the calculation keeps the calculation's name
                // in step with the text shown.
                SetProperty(ref _nameText, value);
                Calculation.Name = value;
            }
        }

        private ObservableCollection<MarkerCell> _dropdownMarkerItems;
        public ObservableCollection<MarkerCell> DropdownMarkerItems
        {
            get => _dropdownMarkerItems;
            set => SetProperty(ref _dropdownMarkerItems, value);
        }
        private MarkerCell _selectedMarkerItem;
        public MarkerCell SelectedMarkerItem
        {
            get => _selectedMarkerItem;
            set
            {
                SetProperty(ref _selectedMarkerItem, value);
                // The new-marker entry is always the last item that PopulateDropdownMenu adds, so
                // selecting it means a marker must be created on confirm.
                CreateNewMarker = DropdownMarkerItems.Last() == SelectedMarkerItem;
                ClearMarkerText = string.Format(this["ClearMarkerFirst"], SelectedMarkerItem?.Name ?? "");
            }
        }

        private Calculation _calculation;
        public Calculation Calculation
        {
            get => _calculation;
            set
            {
                // The mode flags are set before SetUniqueName and PopulateDropdownMenu run,
                // because both read them. Swapping the order would name and fill the lists for the
                // previous mode. A background calculation that is a time-block profile search gets
                // neither flag and uses the general marker dropdown.
                SetProperty(ref _calculation, value);
                ResidualCalculationSelected = _calculation.CalculationType == CalculationType.ResidualCorrection;
                BackgroundCalculationSelected = _calculation.CalculationType == CalculationType.BackgroundSound && _calculation.IsTimeBlockProfileSearch == false;
                // Assigning NameText also writes Calculation.Name through its setter, so both end
                // up holding the unique name.
                _calculation.Name = NameText = SetUniqueName(value.Name);
                PopulateDropdownMenu();
            }
        }

        /// <summary>
        /// Suffixes always build on the original name, never on the last attempt. For example, with
        /// "Calc" and "Calc (1)" taken, the loop tries "Calc (1)" and then returns "Calc (2)".
        /// Outside residual/background mode the name must also avoid marker names, since the
        /// command can create a marker carrying this same name.
        /// </summary>
        private string SetUniqueName(string name)
        {
            int i = 1;
            string uniqueName = name;
            if (ResidualOrBackgroundCalculationSelected)
            {
                while (_projectService.CurrentProject.Calculations.Any(c => c.Name == uniqueName))
                    uniqueName = $"{name} ({i++})";
            }
            else
            {
                while (_projectService.CurrentProject.Calculations.Any(c => c.Name == uniqueName) || _markerService.Markers.Any(m => m.Name == uniqueName))
                    uniqueName = $"{name} ({i++})";
            }
            return uniqueName;
        }
        /// <summary>
        /// Resolves the selected dropdown entry to the service's marker by name. First throws if no
        /// marker has that name, so the command registers a new marker before it reads this.
        /// </summary>
        public Marker Marker => _markerService.Markers.First(x => x.Name == SelectedMarkerItem.Name);

        private bool _createNewCalculation = true;
        private bool _createNewMarker = true;
        public AddCalculationViewModel(
            IMvxTextProvider textProvider,
            IProjectService projectService,
            IHelpService helpService,
            IPlotService plotService,
            IMarkerService markerService) : base(textProvider)
        {
            _helpService = helpService;
            _projectService = projectService;
            _plotService = plotService;
            _markerService = markerService;

            DropdownMarkerItems = new ObservableCollection<MarkerCell>();
            AmbientList = new ObservableCollection<MarkerCell>();
            ResidualList = new ObservableCollection<MarkerCell>();
            BackgroundList = new ObservableCollection<MarkerCell>();
            DropdownExistingCalculationItems = new ObservableCollection<MarkerCell>();
            Title = this["AddCalculation"];
        }
        /// <summary>
        /// Parses an HTML-style colour string into a System.Drawing colour, keeping alpha.
        /// </summary>
        private Color ToColor(string color)
        {
            return Color.FromArgb(
                System.Drawing.ColorTranslator.FromHtml(color).A,
                System.Drawing.ColorTranslator.FromHtml(color).R,
                System.Drawing.ColorTranslator.FromHtml(color).G,
                System.Drawing.ColorTranslator.FromHtml(color).B);
        }
        private void PopulateDropdownMenu()
        {
            // The colours of all calculations in the project go to the marker service, which
            // returns the colour shown on the new-marker entry.
            Color newMarker = _markerService.GetNewMarkerBrush(_projectService.CurrentProject.Calculations.Select(c => ToColor(c.Color)));

            // Index is each cell's position within its own list, counted from zero for every list.
            int i = 0;
            if (ResidualCalculationSelected)
            {
                AmbientList.Clear();
                // Only source-or-loss markers whose name equals the calculation's marker name are
                // offered, so this list holds that marker or nothing.
                foreach (var m in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.SourceOrLoss && m.Name == _calculation.MarkerName))
                {
                    AmbientList.Add(new MarkerCell
                    {
                        Name = m.Name,
                        Id = m.Id,
                        Index = i,
                        Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(m.MarkerBrush.A, m.MarkerBrush.R, m.MarkerBrush.G, m.MarkerBrush.B)),
                    });
                    i++;
                }
                // The collection instance does not change, so the property is raised explicitly
                // after refilling.
                RaisePropertyChanged("AmbientList");
                // Falls back to the last entry. If no marker matched, nothing is selected.
                SelectedAmbientMarker = AmbientList.FirstOrDefault(m => m.Name == _calculation.MarkerName) ?? AmbientList.LastOrDefault();

                i = 0;
                ResidualList.Clear();
                foreach (var m in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.ResidualNoise))
                {
                    ResidualList.Add(new MarkerCell
                    {
                        Name = m.Name,
                        Id = m.Id,
                        Index = i,
                        Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(m.MarkerBrush.A, m.MarkerBrush.R, m.MarkerBrush.G, m.MarkerBrush.B)),
                    });
                    i++;
                }
                // This catch-all entry carries no marker Id. The command reads a Guid.Empty Id as
                // "no specific residual marker" and stores null.
                ResidualList.Add(new MarkerCell
                {
                    Name = this["AllResidualMarkers"],
                    Index = i,
                    Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
                });
                RaisePropertyChanged("ResidualList");
                // Prefers the calculation's current residual marker and otherwise falls back to
                // the catch-all entry, which always exists.
                SelectedResidualMarker = ResidualList.FirstOrDefault(m => m.Name == _calculation.ResidualMarkerName) ?? ResidualList.Last();

            }
            else if (BackgroundCalculationSelected)
            {
                BackgroundList.Clear();
                // Filtered like the ambient list: only background-noise markers with the
                // calculation's marker name.
                foreach (var m in _markerService.Markers.Where(m => m.MarkerType == BKMarkerType.BackgroundNoise && m.Name == _calculation.MarkerName))
                {
                    BackgroundList.Add(new MarkerCell
                    {
                        Name = m.Name,
                        Id = m.Id,
                        Index = i,
                        Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(m.MarkerBrush.A, m.MarkerBrush.R, m.MarkerBrush.G, m.MarkerBrush.B)),
                    });
                    i++;
                }
                RaisePropertyChanged("BackgroundList");
                // As with the ambient list, nothing is selected when no background marker has the
                // calculation's name.
                SelectedBackgroundMarker = BackgroundList.FirstOrDefault(m => m.Name == _calculation.MarkerName) ?? BackgroundList.LastOrDefault();
            }
            else
            {
                i = 0;
                DropdownMarkerItems.Clear();
                foreach (Marker marker in _markerService.Markers)
                {
                    DropdownMarkerItems.Add(new MarkerCell
                    {
                        Name = marker.Name,
                        Id = marker.Id,
                        Index = i,
                        Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(marker.MarkerBrush.A, marker.MarkerBrush.R, marker.MarkerBrush.G, marker.MarkerBrush.B)),
                    });
                    i++;
                }
                // Appended last and selected below, so the dialog opens with "create a new marker"
                // chosen. It has no Id, which is how the command recognises it.
                DropdownMarkerItems.Add(new MarkerCell
                {
                    Name = this["NewMarker"],
                    Index = i,
                    Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(newMarker.A, newMarker.R, newMarker.G, newMarker.B)),
                });

                RaisePropertyChanged("DropdownMarkerItems");
                SelectedMarkerItem = DropdownMarkerItems.Last();
            }

            i = 0;
            DropdownExistingCalculationItems.Clear();
            // Candidates are calculations that are not already part of another calculation and
            // that the model reports as compatible with this one.
            foreach (Calculation calculation in _projectService.CurrentProject.Calculations.Where(c => !c.IsPartOfAnotherCalculation && Calculation.AreCalculationsCompatible(_calculation, c, _projectService.CurrentProject.Calculations)))
            {
                // The calculation being added may already be in the project's list, so it is
                // skipped to avoid offering it as its own parent.
                if (calculation == _calculation) continue;
                // Calculation marker colours are parsed as comma-separated components. A missing
                // marker or colour shows as transparent.
                var markerColor = !string.IsNullOrEmpty(calculation.Marker?.Color) ? GeneralHelper.ToColor(calculation.Marker.Color, ',') : Color.Transparent;
                var item = new MarkerCell
                {
                    Name = calculation.Name,
                    Index = i,
                    Color = new SolidColorBrush(System.Windows.Media.Color.FromArgb(markerColor.A, markerColor.R, markerColor.G, markerColor.B)),
                };

                DropdownExistingCalculationItems.Add(item);
                i++;
            }

            DropdownExistingCalculationItems.Add(new MarkerCell
            {
                Name = this["CreateNew"],
                Index = i,
                Color = new SolidColorBrush(System.Windows.Media.Colors.Transparent),
            });

            RaisePropertyChanged("DropdownExistingCalculationItems");
            // Defaults to "create new", which sets CreateNewCalculation to true through the
            // selection setter.
            SelectedCalculationItem = DropdownExistingCalculationItems.Last();
            // The "create new" entry is always present, so a count above one means at least one
            // real calculation can be chosen.
            AnyCompatibleCalculations = DropdownExistingCalculationItems.Count > 1;
        }

        /// <summary>
        /// Plain auto-property with no change notification. The command reads it on confirm to
        /// override the generated name.
        /// </summary>
        public string TextBoxContent { get; set; }

        private ICommand _clickActionCommand;
        public ICommand ClickActionCommand
        {
            get
            {
                // Created once on first access and reused after that.
                return _clickActionCommand ?? (_clickActionCommand = new MvxCommand(() =>
                {
                    if (ResidualCalculationSelected)
                    {
                        // Edited text replaces the name only when it is non-empty and differs from
                        // the current name.
                        if (!string.IsNullOrEmpty(TextBoxContent) && TextBoxContent != NameText)
                        {
                            NameText = TextBoxContent;
                        }
                        var residualAmbient = _markerService.Markers.FirstOrDefault(m => m.Name == SelectedAmbientMarker.Name);
                        // The chosen ambient entry is turned back into a marker by name. If
                        // FromMarker yields nothing, a definition holding just the name is stored.
                        Calculation.Marker = MarkerDefinition.FromMarker(residualAmbient) ?? new MarkerDefinition { Name = SelectedAmbientMarker.Name };

                        if (SelectedResidualMarker.Id == Guid.Empty)
                        {
                            Calculation.ResidualMarker = null;
                        }
                        else
                        {
                            var residualMarker = _markerService.Markers.FirstOrDefault(m => m.Name == SelectedResidualMarker.Name);
                            Calculation.ResidualMarker = MarkerDefinition.FromMarker(residualMarker) ?? new MarkerDefinition { Name = SelectedResidualMarker.Name };
                        }
                    }
                    else if (BackgroundCalculationSelected)
                    {
                        if (!string.IsNullOrEmpty(TextBoxContent) && TextBoxContent != NameText)
                        {
                            NameText = TextBoxContent;
                        }
                        var backgroundMarker = _markerService.Markers.FirstOrDefault(m => m.Name == SelectedBackgroundMarker.Name);
                        Calculation.Marker = MarkerDefinition.FromMarker(backgroundMarker) ?? new MarkerDefinition { Name = SelectedBackgroundMarker.Name };
                    }
                    else
                    {
                        // An empty Id identifies the new-marker entry, so a marker is registered
                        // under the calculation's name before the Marker property looks it up.
                        if (_selectedMarkerItem.Id == Guid.Empty)
                        {
                            if (!string.IsNullOrEmpty(TextBoxContent) && TextBoxContent != NameText)
                            {
                                NameText = TextBoxContent;
                            }
                            // The name is made unique again because the user may have typed one
                            // that clashes with a calculation or marker. The cell is renamed too,
                            // so the Marker lookup below finds the marker just added.
                            _selectedMarkerItem.Name = NameText = SetUniqueName(NameText);
                            _markerService.AddMarkerType(NameText, _selectedMarkerItem.Color.ToDrawingColor());
                        }
                        Calculation.Marker = MarkerDefinition.FromMarker(Marker) ?? new MarkerDefinition { Name = Marker.Name };
                    }
                    // Clearing uses the marker name just written to the calculation.
                    // ClearMarkerWarning may have reset the flag earlier.
                    if (ClearMarker) _markerService.ClearMarker(Calculation.MarkerName);
                    // A calculation is part of another one exactly when the user picked an
                    // existing calculation rather than "create new".
                    Calculation.IsPartOfAnotherCalculation = !CreateNewCalculation;
                    // Set last, after every change to the calculation has been made.
                    DialogResult = true;
                }));
            }
        }

        private bool _residualCalculationSelected = false;
        public bool ResidualCalculationSelected
        {
            get => _residualCalculationSelected;
            set
            {
                SetProperty(ref _residualCalculationSelected, value);
                // Recomputed in both flag setters, so the combined flag is correct whichever flag
                // is set first.
                ResidualOrBackgroundCalculationSelected = BackgroundCalculationSelected || ResidualCalculationSelected;
            }
        }

        private ObservableCollection<MarkerCell> _ambientList;
        public ObservableCollection<MarkerCell> AmbientList
        {
            get => _ambientList;
            set => SetProperty(ref _ambientList, value);
        }

        private MarkerCell _selectedAmbientMarker;
        public MarkerCell SelectedAmbientMarker
        {
            get => _selectedAmbientMarker;
            set => SetProperty(ref _selectedAmbientMarker, value);
        }


        private ObservableCollection<MarkerCell> _residualList;
        public ObservableCollection<MarkerCell> ResidualList
        {
            get => _residualList;
            set => SetProperty(ref _residualList, value);
        }
        private MarkerCell _selectedResidualMarker;
        public MarkerCell SelectedResidualMarker
        {
            get => _selectedResidualMarker;
            set => SetProperty(ref _selectedResidualMarker, value);
        }

        private bool _backgroundCalculationSelected = false;
        public bool BackgroundCalculationSelected
        {
            get => _backgroundCalculationSelected;
            set
            {
                SetProperty(ref _backgroundCalculationSelected, value);
                ResidualOrBackgroundCalculationSelected = BackgroundCalculationSelected || ResidualCalculationSelected;
            }
        }

        private bool _residualOrBackgroundCalculationSelected = false;
        public bool ResidualOrBackgroundCalculationSelected
        {
            get => _residualOrBackgroundCalculationSelected;
            set => SetProperty(ref _residualOrBackgroundCalculationSelected, value);
        }


        private ObservableCollection<MarkerCell> _backgroundList;
        public ObservableCollection<MarkerCell> BackgroundList
        {
            get => _backgroundList;
            set => SetProperty(ref _backgroundList, value);
        }

        private MarkerCell _selectedBackgroundMarker;
        public MarkerCell SelectedBackgroundMarker
        {
            get => _selectedBackgroundMarker;
            set => SetProperty(ref _selectedBackgroundMarker, value);
        }

        private bool _anyCompatibleCalculations = false;
        public bool AnyCompatibleCalculations
        {
            get => _anyCompatibleCalculations;
            set => SetProperty(ref _anyCompatibleCalculations, value);
        }

        private ObservableCollection<MarkerCell> _dropdownExistingCalculationItems;
        public ObservableCollection<MarkerCell> DropdownExistingCalculationItems
        {
            get => _dropdownExistingCalculationItems;
            set => SetProperty(ref _dropdownExistingCalculationItems, value);
        }

        private MarkerCell _selectedCalculationItem;
        public MarkerCell SelectedCalculationItem
        {
            get => _selectedCalculationItem;
            set
            {
                SetProperty(ref _selectedCalculationItem, value);
                // The "create new" entry is always last in this list, so choosing any other entry
                // means attaching to an existing calculation.
                CreateNewCalculation = DropdownExistingCalculationItems.Last() == SelectedCalculationItem;
            }
        }

        /// <summary>
        /// Null when creating new. Otherwise it looks up the chosen calculation by name, so it
        /// relies on calculation names being unique.
        /// </summary>
        public Calculation SelectedParentCalculation => CreateNewCalculation ? null : _projectService.CurrentProject.Calculations.FirstOrDefault(c => c.Name == SelectedCalculationItem.Name);

        public bool CreateNewCalculation
        {
            get => _createNewCalculation;
            set => SetProperty(ref _createNewCalculation, value);
        }

        private bool _clearMarker;
        public bool ClearMarker
        {
            get => _clearMarker;
            set => SetProperty(ref _clearMarker, value);
        }

        public bool CreateNewMarker
        {
            get => _createNewMarker;
            set => SetProperty(ref _createNewMarker, value);
        }
        private string _clearMarkerText;
        public string ClearMarkerText
        {
            get => _clearMarkerText;
            set => SetProperty(ref _clearMarkerText, value);
        }

        /// <summary>
        /// Only checks the general-mode marker selection. If that marker is in use and the user
        /// answers anything but Yes, the clear option is switched back off.
        /// </summary>
        public void ClearMarkerWarning()
        {
            if (ClearMarker && (SelectedMarkerItem?.Name != null && _markerService.IsMarkerInUse(SelectedMarkerItem.Name)))
            {
                var mb = EnvMessageBox.Show(string.Format(this["ClearMarkerInUseCalculation"], SelectedMarkerItem.Name ?? ""), this["Warning"], MessageBoxButton.YesNo, BKMessageBoxIcons.Warning);
                if (mb != MessageBoxResult.Yes) ClearMarker = false;
            }
        }
    }
}
