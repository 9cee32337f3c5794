/*
 * Builds the frequency range settings page as four editable entries (bandwidth, bottom band, top
 * band and extended range), each picked through a string selector and written back to the current
 * project. Static helpers convert between stored display indices and positions in per-standard
 * lists of band labels, so a position chosen on screen becomes a display index and back again.
 * EditValueAsync awaits an entry's GetValue for a choice, then calls its SetValue. That handler
 * updates the app setup and the partitions allowed to change, uploads the project and applies the
 * setup through the WebXi service, after which the list is rebuilt. A flag held during the edit
 * stops ViewDisappearing from closing the view model while the selector covers it.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// View model for the frequency range page; its entries are rebuilt after every completed edit,
    /// so labels, values and disabled states follow the project as it now stands.
    /// </summary>
    public class FrequencyRangeSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept as the concrete BKNavigationService; the as cast in the constructor leaves it null
        /// for any other IMvxNavigationService implementation.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Resolved from the IoC container rather than injected, so it stays null when nothing is
        /// registered; the bandwidth handler calls it through ?.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;
        private readonly IWebXiService _webXi;

        private bool _isEditing;
        /// <summary>
        /// Set by EditValueAsync for the whole time a selector page is open and cleared once the
        /// choice comes back.
        /// </summary>
        private bool _isEditingValue; // do not close the viewmodel if this is true

        public bool IsEditing
        {
            get { return _isEditing; }
            set { SetProperty(ref _isEditing, value); }
        }

        private IMvxAsyncCommand<PartitionTextValue> _EditValueCommand;

        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand
        {
            get
            {
                // Created on first access and reused afterwards; each execution edits one entry of
                // PartitionTextValues.
                return _EditValueCommand ??= new MvxAsyncCommand<PartitionTextValue>(EditValueAsync);
            }
        }

        /// <summary>
        /// InitializeList replaces this collection instead of changing it in place. Each SetValue
        /// handler looks its own entry up here by localized Name to turn the chosen string back
        /// into a list position.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = [];

        public FrequencyRangeSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService,  IWebXiService webXi) : base(textProvider)
        {
            // A failed cast stores null here, and every GetValue navigation and CloseViewAsync go
            // through this field.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _webXi = webXi;
        }

        public override void Prepare()
        {
            // The entries must exist before the page binds to them; Name is taken from the
            // localized text provider.
            InitializeList();
            IsEditing = true;

            Name = this["FrequencyRange"];
        }

        /// <summary>
        /// Gives the list position of the bottom band within the BottomFrequencies list. Without a
        /// partition it reads the app setup; with one it reads that partition's FrequencyRange. In
        /// third octaves the position is display minus 6, so display 9 gives 3 ("100 Hz"); an
        /// extended range at display 2 maps to position 0.
        /// </summary>
        public static int CurrentBottomFrequencyIndex(IProject project, Partition partition = null)
        {
            var p = partition ?? project.CurrentPartition;

            var bottomFrequencyDisplay = partition == null ? project.AppSetup.BottomFrequencyDisplay : p.FrequencyRange.BottomFrequencyDisplay;
            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;
            var extended = partition == null ? project.AppSetup.ExtendFrequencyRange : p.FrequencyRange.ExtendFrequencyRange;

            // Full octaves have two choices only: display 7 is position 0 ("63 Hz"), and any other
            // display is position 1 ("125 Hz").
            if (bandwidthDelta == 1)
                return bottomFrequencyDisplay == 7 ? 0 : 1;
            else
                return extended && bottomFrequencyDisplay == 2 ? 0 : bottomFrequencyDisplay - 6;
        }

        /// <summary>
        /// Inverse of CurrentBottomFrequencyIndex: turns a list position into the display index to
        /// store. The bandwidth comes from the app setup unless a partition is passed, and the test
        /// type comes from the partition or the current partition.
        /// </summary>
        public static int NewBottomFrequencyIndex(int valueIndex, IProject project, Partition partition = null)
        {
            var p = partition ?? project.CurrentPartition;

            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;

            // Octave positions map to displays 7 and 10; any position other than 0 gives 10.
            if (bandwidthDelta == 1)
                return valueIndex == 0 ? 7 : 10;
            else
            {
                // Third octaves add 6 to the position but cap it at the bottom end. Outside ASTM
                // impact or facade the cap is 9, so position 3 gives 9 and position 4 also gives
                // 9; for ASTM impact, position 4 gives 10 ("125 Hz").
                var index = BottomEndFrequencyIndexThirdOctaves(project.AppSetup.Standard, p?.TestType ?? SuppTask.Impact);
                return index <= valueIndex + 6 ? index : valueIndex + 6;
            }
        }

        /// <summary>
        /// Label for a stored bottom display index, with the same offsets as
        /// CurrentBottomFrequencyIndex. Third-octave display 6 gives "50 Hz"; under ASTM display 10
        /// gives "125 Hz".
        /// </summary>
        public static string BottomFrequencyString(int bandwidthDelta, int index, SuppStd standard)
        {
            var ret = bandwidthDelta == 1 ? new List<string>() { "63 Hz", "125 Hz" } : new List<string>() { "50 Hz", "63 Hz", "80 Hz", "100 Hz" };

            switch (standard)
            {
                case SuppStd.ASTM:
                    ret = bandwidthDelta == 1 ? new List<string>() { "63 Hz", "125 Hz" } : new List<string>() { "50 Hz", "63 Hz", "80 Hz", "100 Hz", "125 Hz" };
                    break;
            }

            // Octaves only tell display 7 ("63 Hz") apart from everything else ("125 Hz").
            if (bandwidthDelta == 1)
                return ret[index == 7 ? 0 : 1];

            // Any display below 6, or above the last label, falls outside the list and makes the
            // indexer throw.
            return ret[index - 6];
        }

        /// <summary>
        /// Bottom band labels offered on screen; position i in this list corresponds to
        /// third-octave display i + 6. The partition, or the current partition when none is passed,
        /// must be non-null because its TestType is read.
        /// </summary>
        public static List<string> BottomFrequencies(IProject project, Partition partition = null, bool bestCase = false)
        {
            var p = partition ?? project.CurrentPartition;

            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;

            // ASTM impact and facade, or the best case across test types, add "125 Hz" as a fifth
            // third-octave choice, matching a bottom end of 10.
            if (project.AppSetup.Standard == SuppStd.ASTM && (p.TestType == SuppTask.Impact || p.TestType == SuppTask.Facade || bestCase))
            {
                return bandwidthDelta == 1 ? new List<string>() { "63 Hz", "125 Hz" } : new List<string>() { "50 Hz", "63 Hz", "80 Hz", "100 Hz", "125 Hz" };
            }

            return bandwidthDelta == 1 ? new List<string>() { "63 Hz", "125 Hz" } : new List<string>() { "50 Hz", "63 Hz", "80 Hz", "100 Hz" };
        }

        /// <summary>
        /// Highest display index the bottom band may take in third octaves. It caps
        /// NewBottomFrequencyIndex and serves as the correct value in
        /// CorrectThirdOctaveFrequencyToBeValid.
        /// </summary>
        public static int BottomEndFrequencyIndexThirdOctaves(SuppStd standard, SuppTask testType)
        {
            if (standard == SuppStd.ASTM && (testType == SuppTask.Impact || testType == SuppTask.Facade))
                return 10;

            return 9;
        }

        /// <summary>
        /// Lowest display index the top band may take in third octaves. It is also the offset that
        /// turns a display index into a TopFrequencies list position. For CTE impact, 26 means
        /// display 26 is position 0 ("5 kHz").
        /// </summary>
        public static int TopStartFrequencyIndexThirdOctaves(SuppStd standard, SuppTask testType)
        {
            switch (standard)
            {
                case SuppStd.ASTM:
                    return testType == SuppTask.Airborne ? 25 : 24;
                case SuppStd.CTE:
                case SuppStd.CTEISO16283:
                    return testType == SuppTask.Impact || testType == SuppTask.Facade ? 26 : 24;
                case SuppStd.NF:
                case SuppStd.NBE:
                    return 26;
            }
            // Standards not listed above (ISO among them) start at 24, which is position 0 ("3.15
            // kHz") of the full six-entry third-octave list.
            return 24;
        }

        /// <summary>
        /// Gives the list position of the top band within TopFrequencies, reading the app setup
        /// when no partition is passed and that partition's FrequencyRange otherwise.
        /// </summary>
        public static int CurrentTopFrequencyIndex(IProject project, Partition partition = null)
        {
            var standard = project.AppSetup.Standard;
            var p = partition ?? project.CurrentPartition;

            var topFrequencyDisplay = partition == null ? project.AppSetup.TopFrequencyDisplay : p.FrequencyRange.TopFrequencyDisplay;
            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;

            // Octave lists have two entries (4 and 8 kHz) for UNI, NBE and NF, and three (2, 4 and
            // 8 kHz) for other standards. Display 22, 25 or anything else selects the position.
            if (bandwidthDelta == 1)
            {
                if (standard == SuppStd.UNI || standard == SuppStd.NBE || standard == SuppStd.NF)
                    return topFrequencyDisplay == 25 ? 0 : 1;
                else
                {
                    return topFrequencyDisplay switch
                    {
                        22 => 0,
                        25 => 1,
                        _ => 2
                    };
                }
            }
            else
            {
                // Third-octave position is display minus the start for this standard and test
                // type; ISO with display 27 and start 24 gives 3 ("6.3 kHz").
                var startIndex = TopStartFrequencyIndexThirdOctaves(project.AppSetup.Standard, p?.TestType ?? SuppTask.Impact);
                var returnIndex = topFrequencyDisplay - startIndex;
                // A display below the start is raised to the start in the partition's
                // FrequencyRange (the current partition when none is passed), so this getter can
                // change the project as a side effect.
                if (returnIndex < 0)
                {
                    p.FrequencyRange.TopFrequencyDisplay = startIndex;
                    return 0;
                }
                else
                    return returnIndex;
            }
        }

        /// <summary>
        /// Inverse of CurrentTopFrequencyIndex: turns a list position into the display index to
        /// store, with the bandwidth taken from the app setup unless a partition is passed.
        /// </summary>
        public static int NewTopFrequencyIndex(int valueIndex, IProject project, Partition partition = null, bool force = false)
        {
            var standard = project.AppSetup.Standard;
            var p = partition ?? project.CurrentPartition;

            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;

            // Octaves: UNI, NBE and NF map position 0 to 25 and anything else to 28; other
            // standards map 0, 1 and the rest to 22, 25 and 28.
            if (bandwidthDelta == 1)
            {
                if (standard == SuppStd.UNI || standard == SuppStd.NBE || standard == SuppStd.NF)
                    return valueIndex == 0 ? 25 : 28;
                else
                {
                    return valueIndex switch
                    {
                        0 => 22,
                        1 => 25,
                        _ => 28,
                    };
                }
            }

            var index = TopStartFrequencyIndexThirdOctaves(project.AppSetup.Standard, p?.TestType ?? SuppTask.Impact);
            // force adds the list position straight onto the start. ASTM airborne (start 25) with
            // position 2 gives display 27.
            if (force)
                return valueIndex + index;
            // Without force the position is added to a fixed 24 and raised to at least the start.
            // CTE impact (start 26) with position 1 gives 25, which is lifted to 26.
            return index >= valueIndex + 24 ? index : valueIndex + 24;
        }

        /// <summary>
        /// Label for a stored top display index; the third-octave lists here line up with
        /// TopStartFrequencyIndexThirdOctaves, so position 0 of each list is that start.
        /// </summary>
        public static string TopFrequencyString(int bandwidthDelta, int index, SuppStd standard, SuppTask testType)
        {
            var ret = bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
            switch (standard)
            {
                case SuppStd.ASTM:
                    if (testType == SuppTask.Airborne)
                        ret = bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
                case SuppStd.CTE:
                case SuppStd.CTEISO16283:
                    if (testType == SuppTask.Impact || testType == SuppTask.Facade)
                        ret = bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
                case SuppStd.UNI:
                    ret = bandwidthDelta == 1 ? new List<string>() { "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
                case SuppStd.NBE:
                case SuppStd.NF:
                    ret = ret = bandwidthDelta == 1 ? new List<string>() { "4 kHz", "8 kHz" } : new List<string>() { "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
            }

            // Octave labels are picked from the display index itself rather than a subtraction:
            // UNI, NBE and NF treat 25 as "4 kHz" and anything else as "8 kHz".
            if (bandwidthDelta == 1)
            {
                return standard switch
                {
                    SuppStd.UNI or SuppStd.NBE or SuppStd.NF => ret[index == 25 ? 0 : 1],
                    _ => index switch
                    {
                        22 => ret[0],
                        25 => ret[1],
                        _ => ret[2],
                    },
                };
            }


            // Third octaves subtract the start; a display below the start, or past the last label,
            // makes the indexer throw.
            return ret[index - TopStartFrequencyIndexThirdOctaves(standard, testType)];
        }

        /// <summary>
        /// Top band labels offered on screen for the given or current partition. Each list begins
        /// at the display that TopStartFrequencyIndexThirdOctaves returns for the same standard and
        /// test type, so list position plus start is the display index.
        /// </summary>
        public static List<string> TopFrequencies(IProject project, Partition partition = null, bool bestCase = false)
        {
            var standard = project.AppSetup.Standard;
            var p = partition ?? project.CurrentPartition;

            var bandwidthDelta = partition == null ? project.AppSetup.BandwidthDelta : p.FrequencyRange.BandwidthDelta;

            switch (standard)
            {
                case SuppStd.ASTM:
                    // The best case ignores test type and offers the widest list starting at "3.15
                    // kHz".
                    if (bestCase)
                        return bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    // ASTM airborne starts at "4 kHz" (start 25); other ASTM test types fall
                    // through to the default list.
                    if (p.TestType == SuppTask.Airborne)
                        return bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
                case SuppStd.CTE:
                case SuppStd.CTEISO16283:
                    if (bestCase)
                        return bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    // CTE impact and facade start at "5 kHz" (start 26); other CTE test types fall
                    // through to the default list.
                    if (p.TestType == SuppTask.Impact || p.TestType == SuppTask.Facade)
                        return bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                    break;
                case SuppStd.UNI:
                    return bandwidthDelta == 1 ? new List<string>() { "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
                case SuppStd.NBE:
                case SuppStd.NF:
                    return bandwidthDelta == 1 ? new List<string>() { "4 kHz", "8 kHz" } : new List<string>() { "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
            }
            return bandwidthDelta == 1 ? new List<string>() { "2 kHz", "4 kHz", "8 kHz" } : new List<string>() { "3.15 kHz", "4 kHz", "5 kHz", "6.3 kHz", "8 kHz", "10 kHz" };
        }

        /// <summary>
        /// Pulls a third-octave partition's stored bottom and top displays back into range for the
        /// standard and test type. SPC, room background, octave partitions and partitions without a
        /// FrequencyRange are left unchanged.
        /// </summary>
        public static void CorrectThirdOctaveFrequencyToBeValid(IProject project, Partition partition)
        {
            if (partition?.FrequencyRange == null
                || partition.FrequencyRange.BandwidthDelta != 3
                || partition.TestType == SuppTask.SPC)
                return;

            if (partition.TestType == SuppTask.RoomBckMeasurement)
                return;

            // Reference partition: the first one with the same test type and bandwidth whose
            // source and receiver room IDs both differ from this partition's, with a missing room
            // counted as -1.
            var sourcePartition = project.Partitions.FirstOrDefault(c =>
                c.TestType == partition.TestType &&
                c.FrequencyRange.BandwidthDelta == partition.FrequencyRange.BandwidthDelta &&
                (c.SourceRoom?.RoomID ?? -1) != (partition.SourceRoom?.RoomID ?? -1) &&
                (c.ReceiverRoom?.RoomID ?? -1) != (partition.ReceiverRoom?.RoomID ?? -1)
            );


            var bottomFrequency = partition.FrequencyRange.BottomFrequencyDisplay;
            var bottomFrequencyCorrect = BottomEndFrequencyIndexThirdOctaves(project.AppSetup.Standard, partition.TestType);

            var bottomFrequencyDiff = bottomFrequency - bottomFrequencyCorrect;
            // Only a bottom display above the bottom end is corrected. With ISO and display 10
            // (end 9), it takes the reference partition's bottom display, or 9 when there is no
            // reference.
            if (bottomFrequencyDiff > 0)
            {
                if (sourcePartition != null)
                {
                    // A reference with a null FrequencyRange yields -1 and leaves the value as it
                    // was.
                    var correctIndex = sourcePartition.FrequencyRange?.BottomFrequencyDisplay ?? -1;
                    if (correctIndex != -1)
                        partition.FrequencyRange.BottomFrequencyDisplay = correctIndex;
                }
                else
                    partition.FrequencyRange.BottomFrequencyDisplay = bottomFrequencyCorrect;
            }

            var topFrequency = partition.FrequencyRange.TopFrequencyDisplay;
            var topFrequencyCorrect = TopStartFrequencyIndexThirdOctaves(project.AppSetup.Standard, partition.TestType);

            var topFrequencyDiff = topFrequency - topFrequencyCorrect;
            // Only a top display below the start is corrected, taking the reference partition's
            // top display or else the start itself.
            if (topFrequencyDiff < 0)
            {
                if (sourcePartition != null)
                {
                    var correctIndex = sourcePartition.FrequencyRange?.TopFrequencyDisplay ?? -1;
                    if (correctIndex != -1)
                        partition.FrequencyRange.TopFrequencyDisplay = correctIndex;
                }
                else
                    partition.FrequencyRange.TopFrequencyDisplay = topFrequencyCorrect;
            }
        }

        /// <summary>
        /// True for ISO, SS, UNI, NBE and NF with any test type, and for CTE only with impact.
        /// Every other combination locks the bandwidth, so both bandwidth choices raise an alert in
        /// the handler below.
        /// </summary>
        public static bool CanBandwidthBeToggled(SuppStd standard, SuppTask testType)
        {
            return standard is SuppStd.ISO
                or SuppStd.SS
                or SuppStd.UNI
                or SuppStd.NBE
                or SuppStd.NF
                || (standard == SuppStd.CTE && testType == SuppTask.Impact);
        }

        /// <summary>
        /// Rebuilds all four entries from the current project, so it must run again after any
        /// change that affects lists, values or disabled states.
        /// </summary>
        private void InitializeList()
        {
            var bottomFrequencies =  BottomFrequencies(_projectService.CurrentProject);
            var topFrequencies = TopFrequencies(_projectService.CurrentProject, _projectService.CurrentProject.CurrentPartition);

            // Each entry pairs the current Value with a GetValue that opens the selector and a
            // SetValue that applies the choice. When a stored bottom or top display maps past the
            // end of its list, the Value falls back to the last label.
            PartitionTextValues = new MvxObservableCollection<PartitionTextValue>
            {
                // Bandwidth:

                new PartitionTextValue
                {
                    // Bandwidth entry: list position 0 means full octaves (delta 1) and any other
                    // position means third octaves (delta 3).
                    Name = this["FrequencyRangeBandwidth"],
                    Values = [this["FullOctavesContextMenu"], this["ThirdOctavesContextMenu"]],
                    Value = _projectService.CurrentProject.AppSetup.BandwidthDelta == 1 ? this["FullOctavesContextMenu"] : this["ThirdOctavesContextMenu"],
                    ValueType = typeof(string),
                    Description = this["FrequencyRangeBandwidthDescription"],
                    Disabled = !CanBandwidthBeToggled(_projectService.CurrentProject.AppSetup.Standard, _projectService.CurrentProject.CurrentPartition.TestType),

                    SetValue = async value =>
                    {
                        if (value is string selectedString)
                        {
                            // IndexOf returns -1 for a string not in the list, which is then
                            // treated as third octaves.
                            var newBandwidthIndex = PartitionTextValues.First(t => t.Name == this["FrequencyRangeBandwidth"]).Values.IndexOf(selectedString);
                            var newBandwidth = newBandwidthIndex == 0 ? 1 : 3;

                            // When the bandwidth is locked, picking octaves raises this alert and
                            // picking third octaves raises the next one, so neither choice gets
                            // through.
                            if (newBandwidth != 3 && !CanBandwidthBeToggled(_projectService.CurrentProject.AppSetup.Standard, _projectService.CurrentProject.CurrentPartition.TestType))
                            {
                                var config = new AlertConfig()
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedThirdOctavesRequired"],
                                    OkText = this["OK"]
                                };
                                _ = _userDialogs?.Alert(config);
                                return;
                            }

                            if (newBandwidth != 1 && !CanBandwidthBeToggled(_projectService.CurrentProject.AppSetup.Standard, _projectService.CurrentProject.CurrentPartition.TestType))
                            {
                                var config = new AlertConfig()
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedOctavesRequired"],
                                    OkText = this["OK"]
                                };
                                _ = _userDialogs?.Alert(config);
                                return;
                            }

                            var currentPartition = _projectService.CurrentProject.CurrentPartition;
                            // Room background partitions skip the measured-data lock.
                            if (currentPartition.TestType != SuppTask.RoomBckMeasurement)
                            {
                                // Any measurement record for this partition's source room,
                                // receiver room and test type locks the bandwidth of the current
                                // partition.
                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c?.SourceRoomID ?? -1) == (currentPartition.SourceRoom?.RoomID ?? -1) &&
                                        c.ReceiverRoomID == (currentPartition?.ReceiverRoom?.RoomID ?? -1) &&
                                        c.TestType == currentPartition.TestType))
                                {
                                    var config = new AlertConfig()
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedOnCurrentPartition"],
                                        OkText = this["OK"]
                                    };
                                    _ = _userDialogs?.Alert(config);
                                    return;
                                }

                            }
                            if (currentPartition.TestType != SuppTask.RoomBckMeasurement)
                            {
                                // Under CTE and CTE ISO 16283, switching a partition other than
                                // impact to octaves is refused with a warning.
                                if (newBandwidth != currentPartition.FrequencyRange.BandwidthDelta && newBandwidth != 3
                                 && (_projectService.CurrentProject.AppSetup.Standard == SuppStd.CTE || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283)
                                 && !(currentPartition.TestType == SuppTask.Impact))
                                {

                                    var config = new AlertConfig()
                                    {
                                        Title = this["Warning"],
                                        Message = this["SettingLockedBandWidthPartitions"],
                                        OkText = this["OK"]
                                    };
                                    _ = _userDialogs?.Alert(config);
                                    return;
                                }
                            }


                            var noPartitionChange = true;

                            // Changes every partition except room background ones that are not yet
                            // on the new bandwidth, have no measurement records and allow toggling
                            // for their test type; the rest keep what they have.
                            foreach (var partition in _projectService.CurrentProject.Partitions.Where(p => p.TestType != SuppTask.RoomBckMeasurement))
                            {
                                if (newBandwidth == partition.FrequencyRange.BandwidthDelta)
                                    continue;

                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) &&
                                        c.ReceiverRoomID == (partition?.ReceiverRoom?.RoomID ?? -1) &&
                                        c.TestType == partition.TestType))
                                {
                                    continue;
                                }

                                if (!CanBandwidthBeToggled(_projectService.CurrentProject.AppSetup.Standard, partition.TestType))
                                    continue;

                                noPartitionChange = false;

                                // Serial bands are cleared before the bandwidth changes, both on
                                // the partition and in the app setup.
                                ClearSerialBands(partition);

                                partition.FrequencyRange.BandwidthDelta = newBandwidth;

                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.BandwidthDelta), newBandwidth);
                                // Called only after the partition and the app setup both carry the
                                // new bandwidth.
                                _projectService.EnforceRequiredSettings(_projectService.CurrentProject.AppSetup.Standard, partition);

                                // Extended range is switched off on every bandwidth change, on the
                                // partition and in the app setup alike.
                                partition.FrequencyRange.ExtendFrequencyRange = false;
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.ExtendFrequencyRange), false);
                            }
                            
                            // When no partition was eligible, only the app setup takes the new
                            // bandwidth, with its frequency settings enforced against the
                            // standard.
                            if (noPartitionChange)
                            {
                                _projectService.UpdateAppSetup("SerialBands", "");
                                _projectService.UpdateAppSetup("T2SerialBands", "");

                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.BandwidthDelta), newBandwidth);
                                _projectService.EnforceRequiredAppSetupFrequencySettings(_projectService.CurrentProject.AppSetup.Standard, _projectService.CurrentProject.AppSetup);
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.ExtendFrequencyRange), false);
                            }

                            // Every accepted bandwidth change uploads the project and then applies
                            // the setup through WebXi.
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            await _webXi.ApplyBASetupAsync();
                        }
                    },

                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    }).ConfigureAwait(false)
                },

                // Bottom Frequency:

                new PartitionTextValue
                {
                    Name = this["FrequencyRangeBottomFrequency"],
                    Values = bottomFrequencies,
                    Value = CurrentBottomFrequencyIndex(_projectService.CurrentProject) >= bottomFrequencies.Count() ? bottomFrequencies.Last() : bottomFrequencies[CurrentBottomFrequencyIndex(_projectService.CurrentProject)],
                    ValueType = typeof(string),
                    Description = this["FrequencyRangeBottomFrequencyDescription"],

                    SetValue = async value =>
                    {
                        if (value is string selectedString)
                        {

                            // Converts the chosen label to its list position and then to the
                            // display index through the app setup bandwidth, so for third octaves
                            // picking "63 Hz" (position 1) stores display 7.
                            var newFrequencyIndex = PartitionTextValues.First(t => t.Name == this["FrequencyRangeBottomFrequency"]).Values.IndexOf(selectedString);
                            var newBottomFrequencyIndex = NewBottomFrequencyIndex(newFrequencyIndex, _projectService.CurrentProject);
                            // The app setup is updated before the loop, so the bandwidth check
                            // below compares partitions against this same app setup.
                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.BottomFrequencyDisplay), newBottomFrequencyIndex);

                            // append to all partitions what is needed
                            foreach (var partition in _projectService.CurrentProject.Partitions.Where(p => p.TestType != SuppTask.RoomBckMeasurement && p.TestType != SuppTask.SPC))
                            {
                                // The comparison uses list positions on both sides, read from each
                                // partition's own FrequencyRange.
                                if (newFrequencyIndex == CurrentBottomFrequencyIndex(_projectService.CurrentProject, partition))
                                    continue;

                                // Partitions on a different bandwidth than the app setup keep
                                // their bottom band.
                                if (partition.FrequencyRange.BandwidthDelta != _projectService.CurrentProject.AppSetup.BandwidthDelta)
                                    continue;

                                // The current partition is skipped only when a matching
                                // measurement record has a nonzero SerialBand; records with
                                // SerialBand 0 still let it change.
                                if (partition == _projectService.CurrentProject.CurrentPartition && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType) && c.SerialBand != 0))
                                    continue;

                                // if the measurement had been done previously for the partition, the partition should not be incremental. it will require users to remeasure.
                                if (partition != _projectService.CurrentProject.CurrentPartition && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType)))

                                    continue;

                                // if the AllowDisplayFrequencies of project is not available, the partition should have the low frequency descriptors. it will require users to remeasure.
                                if (!partition.FrequencyRange.AllowDisplayFrequencies && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType)))

                                    continue;

                                // Extension is kept only while the bottom band stays at 50 Hz
                                // (display 6). Picking "63 Hz" stores 7 and so turns it off.
                                if (newBottomFrequencyIndex != 6 && partition.FrequencyRange.ExtendFrequencyRange)
                                    partition.FrequencyRange.ExtendFrequencyRange = false;

                                partition.FrequencyRange.BottomFrequencyDisplay = newBottomFrequencyIndex;

                                ClearSerialBands(partition);

                                // no support for low frequency defintion, apply this setting to current project
                                if (!partition.FrequencyRange.AllowDisplayFrequencies)
                                {
                                    // Partitions that do not allow display frequencies get the
                                    // same value in BottomFrequency, and the app setup gets it
                                    // too.
                                    partition.FrequencyRange.BottomFrequency = partition.FrequencyRange.BottomFrequencyDisplay;
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.BottomFrequency), partition.FrequencyRange.BottomFrequencyDisplay);
                                }
                            }

                            // The app setup's extended flag follows the same 50 Hz rule as the
                            // partitions.
                            if (newBottomFrequencyIndex != 6 && _projectService.CurrentProject.AppSetup.ExtendFrequencyRange)
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.ExtendFrequencyRange), false);

                            // Clears the app setup's serial bands even when no partition changed
                            // in the loop.
                            ClearSerialBands(null);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            await _webXi.ApplyBASetupAsync();
                        }
                    },

                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    }).ConfigureAwait(false)
                },

                // Top Frequency:

                new PartitionTextValue
                {
                    Name = this["FrequencyRangeTopFrequency"],
                    Values = topFrequencies,
                    Value = CurrentTopFrequencyIndex(_projectService.CurrentProject, _projectService.CurrentProject.CurrentPartition) >= topFrequencies.Count() ?                    
                                                     topFrequencies.Last() : 
                                                     topFrequencies[CurrentTopFrequencyIndex(_projectService.CurrentProject, _projectService.CurrentProject.CurrentPartition)],
                    ValueType = typeof(string),
                    Description = this["FrequencyRangeTopFrequencyDescription"],

                    SetValue = async value =>
                    {
                        if (value is string selectedString)
                        {
                            var newFrequencyIndex = PartitionTextValues.First(t => t.Name == this["FrequencyRangeTopFrequency"]).Values.IndexOf(selectedString);
                            // force makes the display equal to position plus start; ISO airborne
                            // with "5 kHz" (position 2, start 24) stores 26.
                            var newTopFrequencyIndex = NewTopFrequencyIndex(newFrequencyIndex, _projectService.CurrentProject, force: true);

                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.TopFrequencyDisplay), newTopFrequencyIndex);

                            // Unlike the bottom band, SPC partitions are included here; only room
                            // background is left out.
                            foreach (var partition in _projectService.CurrentProject.Partitions.Where(p => p.TestType != SuppTask.RoomBckMeasurement))
                            {
                                // CurrentTopFrequencyIndex may raise a partition's stored top
                                // display to its start while being used for this comparison.
                                if (newFrequencyIndex == CurrentTopFrequencyIndex(_projectService.CurrentProject, partition))
                                    continue;

                                // The same display index, worked out from the current partition's
                                // test type, is written to every partition that gets past these
                                // checks.
                                if (partition.FrequencyRange.BandwidthDelta != _projectService.CurrentProject.AppSetup.BandwidthDelta)
                                    continue;

                                if (partition == _projectService.CurrentProject.CurrentPartition && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType) && c.SerialBand != 0))
                                    continue;

                                // if the measurement had been done previously for the partition, the partition should not be incremental. it will require users to remeasure.
                                if (partition != _projectService.CurrentProject.CurrentPartition && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType)))

                                    continue;

                                // if the AllowDisplayFrequencies of project is not available, the partition should have the low frequency descriptors. it will require users to remeasure.
                                if (!partition.FrequencyRange.AllowDisplayFrequencies && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                        (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                        ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType)))

                                    continue;

                               
                                partition.FrequencyRange.TopFrequencyDisplay = newTopFrequencyIndex;

                                ClearSerialBands(partition);

                                // no support for low frequency defintion, apply this setting to current project
                                if (!partition.FrequencyRange.AllowDisplayFrequencies)
                                {
                                    // Partitions that do not allow display frequencies also store
                                    // the display index as TopFrequency and copy it to the app
                                    // setup.
                                    partition.FrequencyRange.TopFrequency = newTopFrequencyIndex;
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.TopFrequency), newTopFrequencyIndex);
                                }
                            }
                            // As with the bottom band, the app setup's serial bands are cleared
                            // whatever the loop did.
                            ClearSerialBands(null);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            await _webXi.ApplyBASetupAsync();
                        }
                    },

                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    }).ConfigureAwait(false)
                },

                // Extend frequency range
                new PartitionTextValue
                {
                    Name = this["ExtendFrequencyRange"],
                    ValueType = typeof(string),
                    Values = [this["Yes"], this["No"]],
                    Value = _projectService.CurrentProject.AppSetup.ExtendFrequencyRange ? this["Yes"] : this["No"],
                    Disabled = _projectService.CurrentProject.AppSetup.Standard is not (SuppStd.ISO16283 or SuppStd.CTEISO16283 or SuppStd.NEN2019)
                        || (_projectService.CurrentProject.AppSetup.BottomFrequencyDisplay > 6),
                    Description = this["ExtendFrequencyRangeDescription"],
                    TestType = SuppTask.Impact,

                    SetValue = async value =>
                    {
                        // Extend entry: disabled unless the standard is ISO 16283, CTE ISO 16283
                        // or NEN 2019 and the app setup's bottom display is 6 or lower; the
                        // handler checks the same two rules again.
                        if (value is string selectedString)
                        {
                            // "Yes" sits at position 0, so any other string means false.
                            var newValue = PartitionTextValues.First(t => t.Name == this["ExtendFrequencyRange"]).Values.IndexOf(selectedString) == 0;

                            var reject = false;
                            // Only turning the extension on can be rejected; turning it off always
                            // goes through.
                            if (newValue && _projectService.CurrentProject.AppSetup.Standard is not (SuppStd.ISO16283 or SuppStd.CTEISO16283 or SuppStd.NEN2019))
                            {
                                _userDialogs.Alert(this["SettingLockedNotISO16283"], this["Error"], this["OK"]);
                                reject = true;
                            }
                            else if (newValue && _projectService.CurrentProject.AppSetup.BottomFrequencyDisplay > 6)
                            {
                                _userDialogs.Alert(this["SettingLockedNot50Hz"], this["Error"], this["OK"]);
                                reject = true;
                            }

                            if (!reject)
                            {
                                foreach (var partition in _projectService.CurrentProject.Partitions.Where(p => p.TestType != SuppTask.RoomBckMeasurement))
                                {
                                    // Partitions already holding the chosen value are skipped.
                                    if (newValue == partition.FrequencyRange.ExtendFrequencyRange)
                                        continue;


                                    // Partitions other than the current one keep their setting
                                    // once they have measurement records.
                                    if (partition != _projectService.CurrentProject.CurrentPartition && _projectService.CurrentProject.MeasurementsMetadata.Any(c =>
                                            (c.ReceiverRoomID == (partition.ReceiverRoom?.RoomID ?? -1)) &&
                                            ((c?.SourceRoomID ?? -1) == (partition.SourceRoom?.RoomID ?? -1) && c.TestType == partition.TestType)))
                                        continue;

                                    // Octave partitions and those without display frequencies are
                                    // never extended.
                                    if (partition.FrequencyRange.BandwidthDelta != 3 || !partition.FrequencyRange.AllowDisplayFrequencies)
                                        continue;

                                    // Only impact partitions whose bottom display is 50 Hz (6) or
                                    // lower take the new value.
                                    if (partition.TestType == SuppTask.Impact && partition.FrequencyRange.BottomFrequencyDisplay <= 6)
                                        partition.FrequencyRange.ExtendFrequencyRange = newValue;
                                }

                                // The app setup flag is written whenever the choice is accepted,
                                // even if no partition changed.
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.ExtendFrequencyRange), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                await _webXi.ApplyBASetupAsync();
                            }
                        }
                    },

                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                    {
                        Strings = value.Values,
                        SelectedString = value.Value,
                        Title = value.Name,
                        Description = value.Description
                    }).ConfigureAwait(false)
                }
            };

            // The property has a private auto-setter with no notification, so the binding only
            // sees the new collection through this call.
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Always empties the app setup's SerialBands and T2SerialBands; the partition's own copies
        /// are emptied too when one is passed.
        /// </summary>
        private void ClearSerialBands(Partition partition)
        {
            _projectService.UpdateAppSetup("SerialBands", "");
            _projectService.UpdateAppSetup("T2SerialBands", "");
            if (partition != null)
            {
                partition.SerialBands = "";
                partition.T2SerialBands = "";
            }
        }


        public override void ViewDisappearing()
        {
            // Opening a selector from EditValueAsync also makes this view disappear; the flag
            // keeps that from closing the view model in the middle of an edit.
            if (!_isEditingValue)
                _ = Task.Run(CloseViewAsync);
        }

        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one edit: open the selector, wait for a choice, apply it and rebuild the entries.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            _isEditingValue = true;
            // The flag stays set for the whole time the selector is open.
            var result = await value.GetValue(value).ConfigureAwait(false);
            _isEditingValue = false;

            // A null result means no string came back, so nothing is applied and the list is left
            // as is.
            if(result == null)
                return; 
            
            // SetValue is not awaited; each handler makes its project changes synchronously up to
            // its first await, so those changes are already in place when InitializeList rebuilds
            // the entries.
            value.SetValue(result);
            InitializeList();
        }
    }
}
