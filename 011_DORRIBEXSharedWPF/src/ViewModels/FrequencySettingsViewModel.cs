/*
 * Lets the user pick the displayed frequency range and the bandwidth (full or third octaves) for
 * the partition selected in a tree view, and toggle an extended frequency range. Selecting a node
 * loads the partition only if it allows frequency display and is not an impact ball drop test,
 * then fills the lists through static helpers on FrequencyRangeSettingsViewModel. Each setter
 * writes the choice into the partition's FrequencyRange and then calls UpdateAppSetup.
 * UpdateAppSetup shifts the plot's selected band, publishes a FrequencyMessage and copies the
 * changed values into the project's AppSetup.
 */
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using DORRIBEX.Shared.WPF.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    public class FrequencySettingsViewModel : SettingsViewModel
    {
        private readonly IBaProjectService _projectService;
        private readonly IMvxTextProvider _textProvider;
        private readonly IPlotService _plotService;
        private readonly IMvxMessenger _messenger;

        private string _localizableString;

        /// <summary>
        /// The partition being edited, shared by all setters. It is null when no node is selected,
        /// when the node is not a partition, or when the partition has no displayable frequency
        /// range or is an impact ball drop test.
        /// </summary>
        private Partition _partition;

        private TreeViewNode _selectedNode;
        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public TreeViewNode SelectedNode
        {
            get => _selectedNode;
            set
            {
                // Assigned without SetProperty, so no change notification is raised for
                // SelectedNode itself.
                _selectedNode = value;

                if (_selectedNode != null && _selectedNode.Type == NodeType.Partition)
                {
                    _partition = _selectedNode.NodeObject as Partition;

                    if (_partition?.FrequencyRange == null || !_partition.FrequencyRange.AllowDisplayFrequencies ||
                        _partition.TestType == SuppTask.ImpactBallDrop)
                    {
                        _partition = null;
                    }
                    else
                    {
                        // The selections below run their own setters. They are taken from the
                        // current-index helpers, so each setter compares against that same index
                        // and normally writes nothing back.
                        BottomFrequencies = FrequencyRangeSettingsViewModel.BottomFrequencies(_projectService.CurrentProject, _partition);

                        SelectedBottomFrequency = BottomFrequencies[FrequencyRangeSettingsViewModel.CurrentBottomFrequencyIndex(_projectService.CurrentProject, _partition)];

                        TopFrequencies = FrequencyRangeSettingsViewModel.TopFrequencies(_projectService.CurrentProject, _partition);

                        SelectedTopFrequency = TopFrequencies[FrequencyRangeSettingsViewModel.CurrentTopFrequencyIndex(_projectService.CurrentProject, _partition)];

                        // A BandwidthDelta of 1 maps to index 0 (full octaves); any other delta
                        // maps to index 1.
                        SelectedBandwithIndex = _partition.FrequencyRange.BandwidthDelta == 1 ? 0 : 1;

                        ExtendFrequencyRange = _partition.FrequencyRange.ExtendFrequencyRange;
                    }
                }
                else
                {
                    _partition = null;
                }

                // These properties depend on _partition, which may just have changed or been
                // cleared.
                RaisePropertyChanged(nameof(CanBandwidthBeToggled));
                RaisePropertyChanged(nameof(CanFrequencyBeExtended));
                RaisePropertyChanged(nameof(ExtendFrequencyRange));
            }
        }

        /// <summary>
        /// A new list is built on each read, so a language change is picked up when the property is
        /// raised again. Its order must match the index mapping used by SelectedBandwithIndex.
        /// </summary>
        public List<string> BandwidthValues => new List<string>()
        {
            _textProvider.GetText("Editor", "Configuration", "FullOctavesContextMenu"),
            _textProvider.GetText("Editor", "Configuration", "ThirdOctavesContextMenu")
        };

        private int _selectedBandwithIndex;
        public int SelectedBandwithIndex
        {
            get => _selectedBandwithIndex;
            set
            {
                SetProperty(ref _selectedBandwithIndex, value);

                // Index 0 gives a bandwidth delta of 1; any other index gives 3.
                int bandwidth = value == 0 ? 1 : 3;

                if (_partition != null &&
                    bandwidth != _partition.FrequencyRange.BandwidthDelta)
                {
                    // Looks for existing measurements of this partition's room pair and test type
                    // with a nonzero SerialBand. A missing room ID is compared as -1 on both
                    // sides.
                    var alreadyExists = _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                        (c?.SourceRoomID ?? -1) == (_partition.SourceRoom?.RoomID ?? -1) &&
                        c.ReceiverRoomID == (_partition?.ReceiverRoom?.RoomID ?? -1) &&
                        c.TestType == _partition.TestType &&
                        c.SerialBand != 0);

                    if (alreadyExists)
                    {
                        var message = _textProvider.GetText("Editor", "Configuration", "NotPossibleSerialMeasurements");
                        EnvMessageBox.Show(Application.Current.MainWindow, message, _textProvider.GetText("", "", "Error"), MessageBoxButton.OK, PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning);
                        // SetProperty has already stored the rejected index, so it is reset from
                        // the partition's unchanged BandwidthDelta. The reset is posted to the
                        // main thread after a short delay, so the binding sees it after the
                        // current change finishes.
                        Task.Run(async () =>
                            InvokeOnMainThreadAsync(async () =>
                            {
                                // to avoid crash
                                await Task.Delay(1);
                                SetProperty(ref _selectedBandwithIndex, _partition.FrequencyRange.BandwidthDelta == 1 ? 0 : 1, nameof(SelectedBandwithIndex));
                            }));
                    }
                    else
                    {
                        // This flag is flipped rather than set, so it alternates with every
                        // accepted bandwidth change.
                        _partition.FrequencyRange.Display2ndBandwidth = !_partition.FrequencyRange.Display2ndBandwidth;

                        _partition.FrequencyRange.BandwidthDelta = bandwidth;
                        // Enforcing the standard's required settings may change the partition.
                        // Reassigning SelectedNode then rebuilds both lists and selections from
                        // the updated partition.
                        _projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard, _partition);
                        SelectedNode = _selectedNode;

                        _projectService.SignalCurrentProjectUpdated();
                        // Called with delta 0, so the plot's band index is only clamped if it now
                        // lies past the last band.
                        UpdateAppSetup();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the project's CurrentPartition rather than _partition, and uses Undefined when
        /// there is none.
        /// </summary>
        public bool CanBandwidthBeToggled =>
            FrequencyRangeSettingsViewModel.CanBandwidthBeToggled(_projectService.CurrentProject.AppSetup.Standard,
                _projectService.CurrentProject.CurrentPartition == null ? SuppTask.Undefined : _projectService.CurrentProject.CurrentPartition.TestType);

        /// <summary>
        /// True only for the three listed standards, for reverberation time partitions, and when
        /// the bottom display value is at most 6, the threshold above which the bottom setter
        /// clears the extension.
        /// </summary>
        public bool CanFrequencyBeExtended => 
            (_projectService.CurrentProject.AppSetup.Standard == SuppStd.OneToOneThirdOctave_FS2000_2011 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.LeqT_ISO16283_2_2020_EqualLoudness_2min || _projectService.CurrentProject.AppSetup.Standard == SuppStd.BNR_EN16772_EqualLoudness_2min) &&
            _partition?.FrequencyRange != null && _partition.TestType == SuppTask.ReverberationTime && _partition.FrequencyRange.BottomFrequencyDisplay <= 6;

        private List<string> _bottomFrequencies;
        public List<string> BottomFrequencies
        {
            get => _bottomFrequencies;
            set => SetProperty(ref _bottomFrequencies, value);
        }

        private string _selectedBottomFrequency;
        public string SelectedBottomFrequency
        {
            get => _selectedBottomFrequency;
            set
            {
                SetProperty(ref _selectedBottomFrequency, value);
                if (value == null)
                    return;

                int newIndex = _bottomFrequencies.IndexOf(value);

                // The number of positions the lower bound moved. For example, moving from index 2
                // to index 5 gives a delta of 3.
                int delta = newIndex - FrequencyRangeSettingsViewModel.CurrentBottomFrequencyIndex(_projectService.CurrentProject, _partition);

                if (newIndex != FrequencyRangeSettingsViewModel.CurrentBottomFrequencyIndex(_projectService.CurrentProject, _partition))
                {
                    // Converts the list position into the value stored as BottomFrequencyDisplay.
                    var newValue = FrequencyRangeSettingsViewModel.NewBottomFrequencyIndex(newIndex, _projectService.CurrentProject, _partition);

                    _partition.FrequencyRange.BottomFrequencyDisplay = newValue;

                    // reset ExtendFrequency when the min updates to > 80Hz
                    if (_partition.FrequencyRange.ExtendFrequencyRange && newValue > 6)
                    {
                        // Writes the backing field directly so the ExtendFrequencyRange setter
                        // does not run a second UpdateAppSetup. The extra 4 matches the shift that
                        // setter applies when extension is turned off, so a delta of 3 becomes 7.
                        _extendFrequencyRange = _partition.FrequencyRange.ExtendFrequencyRange = false;
                        delta += 4;
                    }

                    UpdateAppSetup(delta);

                    RaisePropertyChanged(nameof(CanFrequencyBeExtended));
                    RaisePropertyChanged(nameof(ExtendFrequencyRange));
                }
            }
        }
        /// <summary>
        /// The selected band index is moved down by delta to follow the lower bound, with a floor
        /// of 0. For example, index 10 with delta 3 becomes 7, and index 2 with delta 3 becomes 0.
        /// A negative delta moves it up. An index at or past LengthDisplay is set to the last band
        /// instead.
        /// </summary>
        private void UpdateAppSetup(int delta = 0)
        {
            if (_partition != null)
            {
                if (delta != 0 ||
                    _plotService.SelectedBandIndex >= _partition.FrequencyRange.LengthDisplay)
                {
                    _plotService.SelectedBandIndex = _plotService.SelectedBandIndex >= _partition.FrequencyRange.LengthDisplay ?
                        _partition.FrequencyRange.LengthDisplay - 1 :
                        Math.Max(0, _plotService.SelectedBandIndex - delta);

                    // Published only when the band index may have changed.
                    _messenger.Publish(new FrequencyMessage(this));
                }

                // Only values that differ from AppSetup are written, one key at a time.
                if (_partition.FrequencyRange.BandwidthDelta != _projectService.CurrentProject.AppSetup.BandwidthDelta)
                    _projectService.CurrentProject.UpdateAppSetup("BandwidthDelta", _partition.FrequencyRange.BandwidthDelta);

                if (_partition.FrequencyRange.BottomFrequencyDisplay != _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay)
                    _projectService.CurrentProject.UpdateAppSetup("BottomFrequencyDisplay", _partition.FrequencyRange.BottomFrequencyDisplay);

                if (_partition.FrequencyRange.TopFrequencyDisplay != _projectService.CurrentProject.AppSetup.TopFrequencyDisplay)
                    _projectService.CurrentProject.UpdateAppSetup("TopFrequencyDisplay", _partition.FrequencyRange.TopFrequencyDisplay);

                // Compared through the view model's field rather than the partition, which the
                // bottom setter keeps in step.
                if (_extendFrequencyRange != _projectService.CurrentProject.AppSetup.ExtendFrequencyRange)
                    _projectService.UpdateAppSetup("ExtendFrequencyRange", _extendFrequencyRange);

                // Lets the settings base class know that the frequency settings were changed by
                // the user.
                OnPropertyManuallyModified(new PropertyChangedEventArgs("FrequencySettings"));
            }
        }

        private List<string> _topFrequencies;
        public List<string> TopFrequencies
        {
            get => _topFrequencies;
            set => SetProperty(ref _topFrequencies, value);
        }

        private string _selectedTopFrequency;
        public string SelectedTopFrequency
        {
            get => _selectedTopFrequency;
            set
            {
                SetProperty(ref _selectedTopFrequency, value);

                if (value == null)
                    return;

                int newIndex = _topFrequencies.IndexOf(value);
                if (newIndex != FrequencyRangeSettingsViewModel.CurrentTopFrequencyIndex(_projectService.CurrentProject, _partition))
                {
                    // Only the upper bound moves here, so UpdateAppSetup is called without a
                    // delta. It clamps the selected band only if the shorter range no longer
                    // contains it.
                    _partition.FrequencyRange.TopFrequencyDisplay = FrequencyRangeSettingsViewModel.NewTopFrequencyIndex(newIndex, _projectService.CurrentProject, _partition, true);

                    UpdateAppSetup();
                }
            }
        }

        private bool _extendFrequencyRange;
        public bool ExtendFrequencyRange
        {
            get => _extendFrequencyRange;
            set
            {
                SetProperty(ref _extendFrequencyRange, value);

                // Applies only to reverberation time partitions and only on a real change.
                // Extending moves the plot's selected band index up by four positions, and
                // clearing it moves the index down by four.
                if (_partition.TestType == SuppTask.ReverberationTime && _partition.FrequencyRange.ExtendFrequencyRange != value)
                {
                    _partition.FrequencyRange.ExtendFrequencyRange = value;

                    UpdateAppSetup(value ? -4 : 4);
                }
            }
        }

        public FrequencySettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService,
            IPlotService plotService, IMvxMessenger messenger)
        {
            _projectService = projectService;
            _textProvider = textProvider;
            _plotService = plotService;
            _messenger = messenger;

            // The settings service is resolved from the IoC container, not injected, and is used
            // only to follow language changes.
            var settingsService = Mvx.IoCProvider.Resolve<IProgramSettings>();
            settingsService.LanguageChanged += (sender, args) =>
            {
                RaisePropertyChanged(nameof(LocalizableString));

                // also update the options composition
                var tmp = SelectedBandwithIndex;
                RaisePropertyChanged(nameof(BandwidthValues));
                SelectedBandwithIndex = tmp;
            };
        }
    }
}
