/*
 * Exposes project-wide setup choices (standard, octave bandwidth, frequency range bounds, extended
 * range, indoor and outdoor method) for binding, reading from the current project and writing
 * through the project service. AppSetup values go through UpdateAppSetup, and setters then copy
 * the same value onto each matching partition's FrequencyRange so project and partitions stay
 * aligned. The frequency list getters rebuild the cached lists that the selected-frequency getters
 * index into, so a list must be read before its selection. Several setters queue their change
 * notifications onto the main thread via Task.Run, so they are raised after the setter returns
 * rather than inside it.
 */
using System;
using MvvmCross.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PRIROLOR.Platform.Presentation.WPFStyles;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.ViewModels;
using System.Windows;
using System.Windows.Media;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Models;


namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class ProjectSetupProjectViewModel : BaseViewModel
    {
        /// <summary>
        /// AppSetup changes are written through this service; partition FrequencyRange fields are
        /// set directly on the partition objects.
        /// </summary>
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Project taken from the service once at construction and used for reads and partition
        /// updates.
        /// </summary>
        private readonly IProject _project;
        private string _localizableString;
        private Window _parentWindow;
        /// <summary>
        /// Filled only by the BottomFrequencies getter; SelectedBottomFrequency indexes into it, so
        /// it is null until that getter has run.
        /// </summary>
        private List<string> _bottomFrequencies;
        /// <summary>
        /// Filled only by the TopFrequencies getter and indexed by SelectedTopFrequency, with the
        /// same ordering rule as the bottom list.
        /// </summary>
        private List<string> _topFrequencies;
        /// <summary>
        /// Raised by FieldSelected with the name of the field the view reports as focused.
        /// </summary>
        public event EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;

        public ProjectSetupProjectViewModel(MvvmCross.Localization.IMvxTextProvider textProvider, IBaProjectService projectService) : base(textProvider)
        {
            _projectService = projectService;
            _project = _projectService.CurrentProject;
            
            StandardList = DORRIBEX.Shared.Core.Models.PostProcessing.ResultCalculations.StandardList;

            // When the extended range is on, partition 0 keeps it only if it is ImpactK2, since the
            // extended range only applies to K2 partitions.
            if (_project.AppSetup.ExtendFrequencyRange)
            {
                // The assignment also clears the flag when the bottom display index is above 6,
                // the same limit CanFrequencyBeExtended applies.
                _project.Partitions[0].FrequencyRange.ExtendFrequencyRange = _project.Partitions[0].TestType == SuppTask.ImpactK2 && _project.Partitions[0].FrequencyRange.BottomFrequencyDisplay <= 6; // As the extended options has more items in the bottom frequency list
            }

            RaiseAllPropertiesChanged();
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public Window ParentWindow
        {
            get => _parentWindow;
            set => _parentWindow = value;
        }

        public ImageSource AirborneIcon
        {
            get => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);
        }

        public ImageSource ImpactIcon
        {
            get => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);
        }

        public ImageSource FacadeIcon
        {
            get => Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);
        }

        public MvxObservableCollection<KeyValuePair<string, SuppStd>> StandardList { get; }

        public KeyValuePair<string, SuppStd> SelectedStandard
        {
            // If no list entry matches the stored standard, FirstOrDefault yields a default pair
            // with a null key.
            get => StandardList.FirstOrDefault(p => p.Value == _project.AppSetup.Standard);
            set
            {
                // ENISO717_2 is refused while any partition is ImpactK1: the stored standard is
                // left unchanged and SelectedStandard is re-raised later so the bound control
                // falls back to it.
                if (value.Value == SuppStd.ENISO717_2 && _project.Partitions.Any(x => x.TestType == SuppTask.ImpactK1))
                {
                    EnvMessageBox.Show(ParentWindow, GetText("NotPossibleAnyPartitionsNotFacade"),
                        GetText("Error"), MessageBoxButton.OK, BKMessageBoxIcons.Warning);
                    Task.Run(() => InvokeOnMainThreadAsync(() => RaisePropertyChanged("SelectedStandard"), true));
                    return;
                }

                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.Standard), value.Value);
                // Every accepted standard change turns the extended range off; the standard is
                // stored first so the enforcement calls below read the new value.
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.ExtendFrequencyRange), false);
                _projectService.EnforceISOImpactSettings(_project.AppSetup.Standard);
                // SelectedStandard re-reads the project, so this passes the standard just stored.
                _projectService.EnforceRequiredSettings(SelectedStandard.Value);
                RaisePropertyChanged(nameof(SelectedBandwithIndex));
                RaisePropertyChanged(nameof(CanBandwidthBeToggled));
                RaisePropertyChanged(nameof(BottomFrequencies));
                RaisePropertyChanged(nameof(TopFrequencies));
                RaisePropertyChanged(nameof(CanFrequencyBeExtended));
                RaisePropertyChanged(nameof(ExtendFrequencyRange));
            }
        }

        public List<string> BandwidthValues
        {
            // Index 0 is full octaves and index 1 third octaves, matching the mapping in
            // SelectedBandwithIndex.
            get => new() { this["FullOctavesContextMenu"], this["ThirdOctavesContextMenu"] };
        }

        public int SelectedBandwithIndex
        {
            // BandwidthDelta 1 maps to index 0; any other delta maps to 1.
            get => _project.AppSetup.BandwidthDelta == 1 ? 0 : 1;
            set
            {
                // Index 0 stores delta 1, any other index stores delta 3.
                var bandwidth = value == 0 ? 1 : 3;
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.BandwidthDelta), bandwidth);
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.ExtendFrequencyRange), false);
                foreach (var partition in _project.Partitions)
                {
                    // For full octaves under AirborneIso or AirborneASTM only ImpactK2 partitions
                    // are switched; e.g. delta 1 with AirborneIso leaves every non-K2 partition at
                    // its current bandwidth. Third octaves are applied to every partition.
                    if (bandwidth != 3 && (_projectService.CurrentProject.AppSetup.Standard == SuppStd.AirborneIso || _projectService.CurrentProject.AppSetup.Standard == SuppStd.AirborneASTM) && partition.TestType != SuppTask.ImpactK2)
                        continue;

                    partition.FrequencyRange.BandwidthDelta = bandwidth;
                    // Required settings are reapplied to each partition whose bandwidth was just
                    // changed.
                    _projectService.EnforceRequiredSettings(_project.AppSetup.Standard, partition);
                }

                RaisePropertyChanged(nameof(SelectedBandwithIndex));
                // Re-raising the lists makes their getters rebuild them for the new bandwidth and
                // resync the selections.
                RaisePropertyChanged(nameof(BottomFrequencies));
                RaisePropertyChanged(nameof(TopFrequencies));
            }
        }

        public bool CanBandwidthBeToggled
        {
            // With no current partition the test type falls back to the enum's default value.
            get => FrequencyRangeSettingsViewModel.CanBandwidthBeToggled(_project.AppSetup.Standard, _project.CurrentPartition?.TestType ?? default);
        }

        public bool CanFrequencyBeExtended
        {
            // Offered only for these three standards and a bottom display index of at most 6; e.g.
            // ENISO717_1 with index 7 gives false.
            get => (_project.AppSetup.Standard == SuppStd.ENISO717_1 || _project.AppSetup.Standard == SuppStd.AirborneASTM || _project.AppSetup.Standard == SuppStd.DIN52210) &&
                   _project.AppSetup.BottomFrequencyDisplay <= 6;
        }

        public List<string> BottomFrequencies
        {
            get
            {
                _bottomFrequencies = FrequencyRangeSettingsViewModel.BottomFrequencies(_project, null, true);
                // Self-assignment runs the setter with the currently shown entry: the first time
                // it always writes, and later it writes only if the stored index no longer
                // matches; e.g. stored index 20 in an 18-entry list shows entry 17, whose position
                // differs, so 17 is written back.
                SelectedBottomFrequency = SelectedBottomFrequency;
                RaisePropertyChanged(nameof(SelectedBottomFrequency));
                return _bottomFrequencies;
            }
        }

        /// <summary>
        /// True until the first accepted set, which is then written even when the index is
        /// unchanged.
        /// </summary>
        private bool FirstBottomFrequencyUpdate = true;
        public string SelectedBottomFrequency
        {
            get
            {
                var index = FrequencyRangeSettingsViewModel.CurrentBottomFrequencyIndex(_project);
                // A stored index past the end clamps to the last entry.
                return index >= _bottomFrequencies.Count() ? _bottomFrequencies.Last() : _bottomFrequencies[index];
            }

            set
            {
                // Null or empty values, such as a cleared selection, are ignored.
                if (string.IsNullOrEmpty(value))
                    return;

                var index = _bottomFrequencies.IndexOf(value);
                if (index != FrequencyRangeSettingsViewModel.CurrentBottomFrequencyIndex(_project) || FirstBottomFrequencyUpdate)
                {
                    FirstBottomFrequencyUpdate = false;
                    // The list position is converted to the stored display index by
                    // NewBottomFrequencyIndex, using the project.
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.BottomFrequencyDisplay),
                        FrequencyRangeSettingsViewModel.NewBottomFrequencyIndex(index, _project));
                    // Above index 6 the extended range is not offered, so the project-level flag
                    // is cleared.
                    if (_project.AppSetup.BottomFrequencyDisplay > 6)
                        _projectService.UpdateAppSetup(nameof(IProject.AppSetup.ExtendFrequencyRange), false);

                    foreach (var partition in _project.Partitions)
                    {
                        // Only partitions whose bandwidth equals the project-level bandwidth take
                        // the new bottom index; a partition kept at another bandwidth keeps its
                        // own.
                        if (partition.FrequencyRange.BandwidthDelta != _projectService.CurrentProject.AppSetup.BandwidthDelta)
                            continue;
                        partition.FrequencyRange.BottomFrequencyDisplay = FrequencyRangeSettingsViewModel.NewBottomFrequencyIndex(index, _project);
                        if (partition.FrequencyRange.BottomFrequencyDisplay > 6)
                            partition.FrequencyRange.ExtendFrequencyRange = false;
                    }

                    Task.Run(() => InvokeOnMainThreadAsync(() =>
                    {
                        RaisePropertyChanged(nameof(SelectedBottomFrequency));
                        RaisePropertyChanged(nameof(CanFrequencyBeExtended));
                        RaisePropertyChanged(nameof(ExtendFrequencyRange));
                    }, true));
                }
            }
        }


        public List<string> TopFrequencies
        {
            get
            {
                _topFrequencies = FrequencyRangeSettingsViewModel.TopFrequencies(_project, null, true);
                // Same resync as in BottomFrequencies, against the rebuilt top list.
                SelectedTopFrequency = SelectedTopFrequency;
                RaisePropertyChanged(nameof(SelectedTopFrequency));
                return _topFrequencies;
            }
        }

        private bool FirstTopFrequencyUpdate = true;
        public string SelectedTopFrequency
        {
            get
            {
                var index = FrequencyRangeSettingsViewModel.CurrentTopFrequencyIndex(_project);
                return index >= _topFrequencies.Count() ? _topFrequencies.Last() : _topFrequencies[index];
            }

            set
            {
                if (string.IsNullOrEmpty(value))
                    return;

                var index = _topFrequencies.IndexOf(value);
                if (index != FrequencyRangeSettingsViewModel.CurrentTopFrequencyIndex(_project) || FirstTopFrequencyUpdate)
                {
                    FirstTopFrequencyUpdate = false;
                    _projectService.UpdateAppSetup(nameof(IProject.AppSetup.TopFrequencyDisplay),
                        FrequencyRangeSettingsViewModel.NewTopFrequencyIndex(index, _project));

                    foreach (var partition in _project.Partitions)
                    {
                        if (partition.FrequencyRange.BandwidthDelta != _projectService.CurrentProject.AppSetup.BandwidthDelta)
                            continue;
                        // Unlike the bottom setter, each partition is passed in, so its top index
                        // is computed per partition.
                        partition.FrequencyRange.TopFrequencyDisplay = FrequencyRangeSettingsViewModel.NewTopFrequencyIndex(index, _project, partition);
                    }

                    Task.Run(() => InvokeOnMainThreadAsync(() => RaisePropertyChanged(nameof(SelectedTopFrequency)), true));
                }
            }
        }

        public bool ExtendFrequencyRange
        {
            get => _project.AppSetup.ExtendFrequencyRange;
            set
            {
                // The project-level flag takes the value as given; partitions are set below.
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.ExtendFrequencyRange), value);
                foreach (var partition in _project.Partitions)
                {
                    if (partition.TestType == SuppTask.ImpactK2) //Extend frequency range only applies to K2
                        partition.FrequencyRange.ExtendFrequencyRange = value;
                    else 
                        partition.FrequencyRange.ExtendFrequencyRange = false; //Extended range not available for Impact K1, set to false for safety.
                }
                    
                RaisePropertyChanged(nameof(ExtendFrequencyRange));
            }
        }

        public List<string> IndoorMethodValues
        {
            // SelectedIndoorMethod casts the enum to and from int, so positions in this list are
            // used as the enum's numeric values.
            get => new() { this[IndoorMethod.ENISO3741.ToString()], this[IndoorMethod.ENISO3744.ToString()] };
        }

        public int SelectedIndoorMethod
        {
            get => (int)_project.AppSetup.IndoorMethod;
            set
            {
                // Stored as the raw int; the method is then read back as the enum and passed on
                // for the related AppSetup updates.
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.IndoorMethod), value);
                MeasurementTypesViewModel.UpdateAppSetupIndoorMethod((IndoorMethod)SelectedIndoorMethod, _projectService);
                RaisePropertyChanged(nameof(SelectedIndoorMethod));
            }
        }

        public List<string> OutdoorMethodValues
        {
            // Positions in this list are used as OutDoorMethod numeric values by
            // SelectedOutdoorMethod.
            get => new() { this[OutDoorMethod.Axisymetrisk.ToString()], this[OutDoorMethod.Prismatisk.ToString()] };
        }

        public int SelectedOutdoorMethod
        {
            get => (int)_project.AppSetup.OutDoorMethod;
            set
            {
                _projectService.UpdateAppSetup(nameof(IProject.AppSetup.OutDoorMethod), value);
                RaisePropertyChanged(nameof(SelectedOutdoorMethod));
            }
        }

        public void FieldSelected(string name)
        {
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }
    }
}
