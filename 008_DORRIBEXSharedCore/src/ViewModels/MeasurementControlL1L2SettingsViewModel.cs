/*
 * Presents the L1/L2 measurement-control settings of the current project as a list of
 * PartitionTextValue rows. Each row pairs a GetValue, which opens an editor view, with a SetValue,
 * which checks locks and ranges, writes the choice through UpdateAppSetup and uploads the project
 * with UploadProjectToSlm. EditValueAsync drives every edit: it flags that an editor is open,
 * awaits GetValue, passes a non-null result to SetValue and then rebuilds all rows from the
 * project. Some changes also reapply the BA setup on one or two instruments. ViewDisappearing
 * closes the view model unless an editor is open.
 */
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Holds no setting values of its own. Every displayed value and every lock is read from
    /// _projectService.CurrentProject, its AppSetup and its CurrentPartition when the rows are
    /// built. A current project with a current partition must therefore exist before Prepare runs,
    /// or building the list throws on the first dereference.
    /// </summary>
    public class MeasurementControlL1L2SettingsViewModel : BaseViewModel
    {
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IWebXiService _webXiService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxMessenger _messenger;

        /// <summary>
        /// Set to true in Prepare and not changed anywhere else in this class. SetProperty raises
        /// the change notification, so a bound view is told when it flips.
        /// </summary>
        private bool _isEditing;
        public bool IsEditing
        {
            get { return _isEditing; }
            set
            {
                SetProperty(ref _isEditing, value);
            }
        }

        /// <summary>
        /// True while an editor opened by EditValueAsync is on screen. Navigating to that editor
        /// makes this view disappear, and ViewDisappearing reads this flag so the settings view is
        /// not closed in that case.
        /// </summary>
        private bool _isEditingValue;

        /// <summary>
        /// Replaced as a whole by InitializeList after every edit rather than updated row by row.
        /// SetValue handlers look rows up here by their localized Name, so they always read
        /// whichever list is current when they run.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new MvxObservableCollection<PartitionTextValue>();


        private MvxAsyncCommand<PartitionTextValue>? _EditValueCommand;
        /// <summary>
        /// Created on first access and then reused. Executing it runs EditValueAsync for the tapped
        /// row.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<PartitionTextValue>(EditValueAsync));


        /// <summary>
        /// Only stores the injected services. The row list is built later in Prepare, not here, so
        /// no project access happens during construction.
        /// </summary>
        public MeasurementControlL1L2SettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IWebXiService webXiService, IBKUserDialogs userDialogs, IMvxMessenger mvxMessenger)
            : base(textProvider)
        {
            // The as cast yields null when the registered navigation service is not a
            // BKNavigationService. Every GetValue navigates through this field, and so does
            // CloseViewAsync, so they all rely on that registration.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _webXiService = webXiService;
            _userDialogs = userDialogs;
            _messenger = mvxMessenger;
        }

        #region Overrides
        /// <summary>
        /// Builds the rows before setting IsEditing and Name, so the list exists by the time the
        /// view binds. The title is the localized text for the MeasurementControlL1L2 key.
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementControlL1L2"];
        }

        /// <summary>
        /// Sends the BA setup to the instruments with force set. When a project is open and
        /// IMultiWebXiService holds an entry whose IsMaster is false, that entry and the injected
        /// _webXiService are updated in parallel. The method then ends only after both have
        /// finished, and Task.WhenAll rethrows a failure from either call. With no project, or with
        /// no such secondary entry, only the injected service is updated.
        /// </summary>
        private async Task ApplyMultipleInstrumentBASetupAsync()
        {
            // Resolved from the IoC container on each call rather than injected, so the instrument
            // set is read as it stands at that moment.
            var multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            var project = _projectService.CurrentProject;
            // FirstOrDefault yields null when the set is empty or every entry is master, which
            // sends control to the single-instrument branch below.
            var slaveWebXi = (IWebXiService)multiwebxi.FirstOrDefault(w => !w.IsMaster);
            if (project != null && slaveWebXi != null)
            {
                await Task.WhenAll(
                    _webXiService.ApplyBASetupAsync(force: true),
                    slaveWebXi.ApplyBASetupAsync(force: true)
                ).ConfigureAwait(false);
            }
            else
            {
                await _webXiService.ApplyBASetupAsync(force: true).ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Reads every value, choice list and lock from the project, builds a fresh collection of
        /// rows and swaps it in. Each row's GetValue returns the chosen text, or null when there is
        /// none, and its SetValue decides whether to store that text. The method runs from Prepare
        /// and again after every edit, so no row keeps state that must survive an edit.
        /// </summary>
        private void InitializeList()
        {
            // The returned pair feeds the serial bands row further down: the first element becomes
            // that row's displayed Value and the list becomes its choices.
            var (sbs, sbslist) = _projectService.CurrentProject.CreateFrequencyList(_projectService.CurrentProject.CurrentPartition.SerialBands);          //Create List as string from SerialBand List

            MvxObservableCollection<PartitionTextValue> Values = new MvxObservableCollection<PartitionTextValue>()
            {
                new PartitionTextValue()
                {
                    // Maps the stored MeasurementTime by its number: 0 shows Preset and anything
                    // else shows Free. The Values order, Preset then Free, is what SetValue later
                    // turns back into the enum by index.
                    Name= this["MeasurementControlL1L2MeasurementTime"], Value=(int)_projectService.CurrentProject.AppSetup.L1L2MeasurementTime==0?this["Preset"]:this["Free"],Values=new List<string> {this["Preset"],this["Free"] }, ValueType = typeof(string), Description=this["MeasurementControlMeasurementTimeDescription"],
                    SetValue = async(value) =>
                    {
                        if (value is string SelectedString)
                        {
                            // Finds this row in the list that is current when SetValue runs, using
                            // its localized Name. IndexOf then gives 0 for Preset, 1 for Free and
                            // -1 for a string not in the list.
                            int index = PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2MeasurementTime"]).Values.IndexOf(SelectedString);
                            // Index 0 maps to enum value 0, and every other index, -1 included,
                            // maps to value 1. For example, selecting Free gives index 1, so the
                            // project switches to Free, and the preset time row is disabled after
                            // the rebuild.
                            var newValue = (MeasurementTime)(index==0?0:1);
                            // Nothing is written or uploaded when the choice equals the stored
                            // mode.
                            if (newValue != _projectService.CurrentProject.AppSetup.L1L2MeasurementTime)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2MeasurementTime), newValue);
                                // The setup is updated before the upload, so the uploaded project
                                // already carries the new mode. Only after that is the BA setup
                                // reapplied.
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                // Apply BA setup
                                await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens the string selector with this row's choices, current text, title
                        // and description, and returns its result. EditValueAsync treats a null
                        // result as no change. Every other StringSelectorViewModel GetValue in
                        // this list does the same.
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value , Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    },
                },
                new PartitionTextValue() { Name= this["MeasurementControlL1L2PresetTime"], Description=this["SourceControlL1L2PresetTimeDescription"], Disabled= _projectService.CurrentProject.AppSetup.L1L2MeasurementTime == MeasurementTime.Free, Value = (_projectService?.CurrentProject?.AppSetup?.L1L2PresetTime ?? TimeSpan.FromSeconds(15)).ToString(), ValueType = typeof(string),
                    SetValue = async (value) =>
                    {
                        // The preset time counts only in Preset mode. In Free mode the row is
                        // shown disabled, and an attempt to set it only shows an error alert. The
                        // row displays the stored TimeSpan's ToString, falling back to 15 seconds
                        // when no preset time is reachable, so the fallback shows as 00:00:15.
                        if (_projectService.CurrentProject.AppSetup.L1L2MeasurementTime == MeasurementTime.Free)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedPresetTimeNotPermitted"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            // The editor result is read as a whole number of seconds, and text
                            // that does not parse is dropped without an alert. For example, "45"
                            // is stored as TimeSpan.FromSeconds(45), and then the project is
                            // uploaded.
                            if (_projectService?.CurrentProject?.AppSetup != null && (int.TryParse(value?.ToString(), out var newPresetTimeInSeconds)))
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2PresetTime), TimeSpan.FromSeconds(newPresetTimeInSeconds));
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // Apply BA setup
                                if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1andL2)
                                {
                                    // Reached only when the project's current function is L1, L2
                                    // or L1andL2. For any other function the new preset time is
                                    // saved and uploaded without reapplying the BA setup.
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                            }
                        }


                    },
                    GetValue = async (value) =>
                    {
                        // Opens the relative time picker starting at the stored preset time, or at
                        // 15 seconds when none is set. The first argument is one hour in seconds,
                        // new TimeSpan(1, 0, 0).TotalSeconds, which is 3600. The trailing lambda
                        // is the picker's input check.
                        return await _navigationService.Navigate<RelativeTimePickerEditorViewModel, RelativeTimePickerEditorViewModelParameter , string>(new RelativeTimePickerEditorViewModelParameter((long)new TimeSpan(1, 0, 0).TotalSeconds, 1,ValueUnit.Time,_projectService?.CurrentProject?.AppSetup?.L1L2PresetTime ?? TimeSpan.FromSeconds(15), value.ValueType, value.Name, value.Description,(input)=>
                        {
                            // Input that parses to zero or fewer seconds gets the localized error
                            // text, so "0" and "-10" are refused. Every other input, including
                            // text that does not parse as an integer, returns null.
                            if (int.TryParse(input,out var pretimeinseconds))
                            {
                            if(TimeSpan.FromSeconds(pretimeinseconds).TotalSeconds <= 0) return this["ValueHasToBeGreaterThanZero"];
                            }
                            return null;
                        })).ConfigureAwait(false);
                    }
                },
                new PartitionTextValue(){ Name = this["MeasurementControlL1L2LevelMeasurementMode"], Values = new List<string> { this["Parallel"] ,this["Serial"]}, Value=(int)_projectService.CurrentProject.AppSetup.MeasurementMode==0?this["Parallel"]:this["Serial"], ValueType = typeof(string),
                    Description=this["L1L2LevelMeasurementModeDescription"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = async(value) =>
                    {
                        // Lists the values in the order Parallel then Serial. This matches the
                        // display mapping above, where a stored value of 0 shows Parallel.
                        if (value is string SelectedString)
                        {
                            int index = PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2LevelMeasurementMode"]).Values.IndexOf(SelectedString);
                            // Index 0 becomes enum value 0 (Parallel). Any other index, -1 for an
                            // unknown string included, becomes 1.
                            var newValue = (MeasurementMode)(index==0?0:1);
                            if (newValue != _projectService.CurrentProject.AppSetup.MeasurementMode)
                            {
                                // Collects every measurement in the project, across all
                                // partitions, whose function is LEV_DynRange, L2, LF_l1 or LF_l2
                                // and whose SerialBand is not 0. ToList fixes this set now, so the
                                // Delete action later detaches exactly these measurements.
                                var measurements = _projectService.CurrentProject.MeasurementsMetadata.Where(m => (m.Function == BACalculation.SuppFunc.LEV_DynRange || m.Function == BACalculation.SuppFunc.L2 || m.Function == BACalculation.SuppFunc.LF_l1 || m.Function == BACalculation.SuppFunc.LF_l2) && m.SerialBand != 0).ToList();
                                // Confirmation is needed only when switching to value 0 with such
                                // measurements present. Switching to Serial, or to Parallel with
                                // none present, goes to the else branch and applies at once.
                                if (newValue == 0 && measurements.Count > 0)
                                {
                                    var bands = measurements.Select(m => m.SerialBand).Distinct();
                                    string bandName = "";
                                    foreach (var band in bands)
                                    {
                                        // Joins the distinct band names with a comma and a space
                                        // for the prompt title. For two bands named A and B the
                                        // inserted text becomes "A, B".
                                        bandName += (string.IsNullOrEmpty(bandName) ? "" : ", ") + _projectService.CurrentProject.AppSetup.GetSerialBandName(band);
                                    }
                                    // ActionSheet returns without waiting for a choice, so
                                    // SetValue ends and EditValueAsync rebuilds the list while the
                                    // sheet is still open. Cancel carries no action, which leaves
                                    // the mode and the measurements as they were. Only the Delete
                                    // option changes anything.
                                    var actionSheet = new ActionSheetConfig
                                    {
                                        Title = String.Format(GetText("RequiresDeleteOfMeasurements"), bandName),
                                        Cancel = new ActionSheetOption(GetText("Cancel") , null, null),
                                        Destructive = new ActionSheetOption(GetText("Delete"), () =>
                                        {
                                            foreach (var dt in measurements)
                                            {
                                                // Every collected measurement is detached before the
                                                // mode changes, so no serial-band measurement of
                                                // these functions remains once the project is in
                                                // Parallel mode.
                                                _projectService.CurrentProject.DetachMeasurementFromProject(dt, false);
                                            }
                                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.MeasurementMode), newValue);
                                            if (newValue == MeasurementMode.Parallel)
                                            {
                                                // Switching to Parallel clears the serial bands in
                                                // both the app setup and the current partition and
                                                // resets the current serial band to 0, keeping all
                                                // three in step. The serial bands row is then
                                                // disabled on the next rebuild.
                                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SerialBands), "");
                                                _projectService.CurrentProject.CurrentPartition.SerialBands = "";
                                                _projectService.CurrentProject.CurrentSerialBand = 0;
                                            }
                                            // The list was already rebuilt, still showing the old
                                            // mode, when the sheet appeared. So the row found by
                                            // name in the current list gets the new text directly,
                                            // before the upload.
                                            PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2LevelMeasurementMode"]).Value = SelectedString;
                                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                        })
                                    };
                                    _userDialogs.ActionSheet(actionSheet);
                                }
                                else
                                {
                                    // No measurements stand in the way here, so the mode is stored
                                    // at once, with the same Parallel cleanup as in the Delete
                                    // action.
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.MeasurementMode), newValue);
                                    if (newValue == MeasurementMode.Parallel)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SerialBands), "");
                                        _projectService.CurrentProject.CurrentPartition.SerialBands = "";
                                        _projectService.CurrentProject.CurrentSerialBand = 0;
                                    }
                                    PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2LevelMeasurementMode"]).Value = SelectedString;
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },
                new PartitionTextValue()
                {
                    Name= this["MeasurementControlSerialBands"], ValueType = typeof(string), Values= sbslist, Value=sbs, Description=this["MeasurementControlSerialBandsDescription"],Disabled = _projectService.CurrentProject.AppSetup.MeasurementMode == MeasurementMode.Parallel,
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        // The selector returns bands as text separated by a comma and a space, and
                        // they are stored separated by spaces with a dot as the decimal mark. In a
                        // culture whose decimal separator is a comma, "31,5, 63" first becomes
                        // "31,5 63" and then "31.5 63". The ", " replacement must come first, or
                        // the band separator would be turned into a decimal point.
                        if (value is string hz)
                        {
                            //value is string " " is the decimal symbol depending on culture differnet
                            var newValue = hz.Replace(", ", " ").Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                            // Compared as plain text with the partition's current serial bands. An
                            // unchanged string does nothing, not even the Parallel-mode alert.
                            var id = _projectService.CurrentProject.CurrentPartition.SerialBands;
                            if (newValue != id)
                            {
                                // Serial bands count only in Serial mode. In Parallel mode the row
                                // is disabled, and a change only shows an alert.
                                if (_projectService.CurrentProject.AppSetup.MeasurementMode == MeasurementMode.Parallel)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotSerial"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    // Both strings are split on spaces, each piece is mapped to a
                                    // band number with GetSerialBand, and pieces that map to 0 are
                                    // dropped. removedBands holds the old bands that are missing
                                    // from the new list, so for old "a b c" and new "a c" only b's
                                    // band counts as removed. These queries are deferred, but they
                                    // always read the same two local strings.
                                    var oldBands = id.Split(' ').Select(f => _projectService.CurrentProject.AppSetup.GetSerialBand(f)).Where(m => m != 0);
                                    var newBands = newValue.Split(' ').Select(f => _projectService.CurrentProject.AppSetup.GetSerialBand(f)).Where(m => m != 0);
                                    var removedBands = oldBands.Where(o => !newBands.Contains(o));
                                    // Collects only the measurements that would lose their band.
                                    // Each must have function LEV_DynRange, L2, LF_l1 or LF_l2, a
                                    // band among the removed ones, and the same receiver room,
                                    // source room and test type as the current partition. A
                                    // missing room on either side compares as -1, so a partition
                                    // without a source room matches measurements without one. Only
                                    // adding bands never collects anything.
                                    var measurements = _projectService.CurrentProject.MeasurementsMetadata.Where(m => (m.Function == BACalculation.SuppFunc.LEV_DynRange || m.Function == BACalculation.SuppFunc.L2 || m.Function == BACalculation.SuppFunc.LF_l1 || m.Function == BACalculation.SuppFunc.LF_l2) && removedBands.Contains(m.SerialBand) && m.ReceiverRoomID == (_projectService.CurrentProject.CurrentPartition.ReceiverRoom?.RoomID ?? -1) && (m?.SourceRoomID ?? -1) == (_projectService.CurrentProject.CurrentPartition.SourceRoom?.RoomID ?? -1) && m.TestType == _projectService.CurrentProject.CurrentPartition.TestType).ToList();
                                    if (measurements.Count > 0)
                                    {
                                        string bandNameString = "";
                                        // Names only those removed bands that actually have a
                                        // collected measurement, joined with a comma and a space
                                        // for the prompt title.
                                        foreach (var band in removedBands)
                                        {
                                            if (measurements.Any(m => m.SerialBand == band)) bandNameString += (string.IsNullOrEmpty(bandNameString) ? "" : ", ") + _projectService.CurrentProject.AppSetup.GetSerialBandName(band);
                                        }
                                        // As with the mode change, the sheet does not block, and
                                        // the list is rebuilt still showing the old bands. The
                                        // Delete action alone detaches the measurements, stores
                                        // the new bands in the setup and in the partition, and
                                        // uploads. It does not set the row's Value, so the row
                                        // shows the new bands only at the next rebuild.
                                        var actionSheet = new ActionSheetConfig
                                        {
                                            Title = String.Format(GetText("RequiresDeleteOfMeasurements"), bandNameString),
                                            Cancel = new ActionSheetOption(GetText("Cancel"), null, null),
                                            Destructive = new ActionSheetOption(GetText("Delete"), () =>
                                            {
                                                foreach (var dt in measurements)
                                                {
                                                    _projectService.CurrentProject.DetachMeasurementFromProject(dt, false);
                                                }
                                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SerialBands), newValue);
                                                _projectService.CurrentProject.CurrentPartition.SerialBands = newValue;
                                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                            })
                                        };
                                        _userDialogs.ActionSheet(actionSheet);
                                    }
                                    else
                                    {
                                        // The setup and the partition are both written before the
                                        // upload, so they agree.
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SerialBands), newValue);
                                        _projectService.CurrentProject.CurrentPartition.SerialBands = newValue;
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens the serial bands selector in Setup mode with the current band list
                        // and text. Its string result comes back to the SetValue above.
                        return await _navigationService.Navigate<SerialBandsSelectorViewModel, SerialBandsSelectorViewModelPrepare, string>(new SerialBandsSelectorViewModelPrepare() { Strings = value.Values, SelectedString = value.Value, Title = value.Name,Description = value.Description, SerialBandsMode = SerialBandsModes.Setup }).ConfigureAwait(false);
                    }
                },
                new PartitionTextValue() { Name = this["MeasurementControlL1L2TriggerType"] , Value=(int)_projectService.CurrentProject.AppSetup.L1L2TriggerType==0?this["TriggerLevel"]:this["TriggerLevelAboveB2"], Disabled=_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None, Values= new List<string> { this["TriggerLevel"] ,this["TriggerLevelAboveB2"] }, ValueType = typeof(string), Description=this["MeasurementControlL1L2TriggerTypeDescription"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = async (value) =>
                    {
                        if (value is string SelectedString)
                        {
                            // The trigger type is locked when both SourceControlL1L2Airborne and
                            // SourceControlL1L2Facade are set to something other than None. The
                            // row is disabled under the same condition, and a change only shows an
                            // alert.
                            if(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None)
                            {
                                var config = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedIxvolio"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(config);
                            }
                            else
                            {
                                // The index becomes a TriggerType directly: 0 is Level and 1 is
                                // LevelAboveB2, matching the display mapping. The old value is
                                // kept for the refused case below.
                                int index = PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2TriggerType"]).Values.IndexOf(SelectedString);
                                var oldValue = _projectService.CurrentProject.AppSetup.L1L2TriggerType;
                                var newValue = (TriggerType)index;
                                if (newValue != _projectService.CurrentProject.AppSetup.L1L2TriggerType)
                                {
                                    if (newValue == TriggerType.LevelAboveB2)
                                    {
                                        // Reads MeasurementOrder as comma-separated step names
                                        // with spaces removed. With "B2, L1, L2" the indexes are
                                        // 0, 1 and 2, so neither L1 nor L2 comes before B2, and
                                        // the change is stored. With "L1, B2, L2", L1 is at 0 and
                                        // B2 at 1, so the warning shows instead. IndexOf gives -1
                                        // for a missing step: without B2 the check passes, while a
                                        // missing L1 or L2 with B2 present triggers the warning.
                                        var listofSteps = _projectService.CurrentProject.AppSetup.MeasurementOrder.Replace(" ", "").Split(",").ToList();
                                        var b2Index = listofSteps.IndexOf("B2");
                                        var l1Index = listofSteps.IndexOf("L1");
                                        var l2Index = listofSteps.IndexOf("L2");
                                        if (l1Index < b2Index || l2Index < b2Index)
                                        {
                                            var config = new AlertConfig
                                            {
                                                Title = this["Warning"],
                                                Message = this["SettingsWarningLevelAboveB2"],
                                                OkText = this["OK"]
                                            };
                                            _userDialogs?.Alert(config);
                                            // Writes the previous value back and skips the upload,
                                            // so the stored trigger type stays as it was after the
                                            // warning.
                                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2TriggerType), oldValue);
                                        }
                                        else
                                        {
                                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2TriggerType), newValue);
                                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                        }
                                    }
                                    else
                                    {
                                        // Switching to Level has no ordering rule, so it is stored
                                        // and uploaded directly.
                                        try
                                        {
                                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2TriggerType), newValue);
                                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                        }
                                        catch(Exception)
                                        {

                                        }
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L1 {this["MeasurementControlL1L2TriggerLevel"]}" , Value=_projectService.CurrentProject.AppSetup.L1TriggerLevel.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.Level ||_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None, Description=this["MeasurementControlL1L2TriggerLevelDescription"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        // The row is disabled when the trigger type is not Level, or when both
                        // source controls are not None; in that Disabled expression && binds
                        // tighter than ||. SetValue checks the source controls first and then the
                        // trigger type, and only shows an alert when either check fails.
                        if(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedIxvolio"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.Level)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevel"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            // " dB" is stripped before parsing, so both "85 dB" and "85" give 85.
                            // Unparsable text and values outside 0 to 120 are dropped without an
                            // alert, and a value equal to the stored one causes no upload.
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                if(parsedValue>=0&&parsedValue<=120)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L1TriggerLevel!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1TriggerLevel), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // The editor starts from the bare number, without the " dB" unit that
                        // Value carries for display. The same holds for every trigger level row
                        // below.
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            // Returns the localized error text for a non-number or for a value
                            // below 0 or above 120. It returns an empty string when the value is
                            // acceptable.
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return String.Format(this["NumberShouldBeInRange"],0,120);
                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L1 {this["MeasurementControlL1L2TriggerLevelAboveB2"]}" , Value=_projectService.CurrentProject.AppSetup.L1TriggerLevelAboveB2.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2TriggerType != TriggerType.LevelAboveB2 ||_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None, Description=this["MeasurementControlL1L2TriggerLevelAboveB2Description"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        if(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.L1L2TriggerType != TriggerType.LevelAboveB2)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedIxvolio"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.LevelAboveB2)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevelAboveB2"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                // Above-B2 levels are stored only when they lie between 0 and 80
                                // inclusive. Anything else is dropped without an alert, and an
                                // unchanged value causes no upload.
                                if(parsedValue>=0&&parsedValue<=80)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L1TriggerLevelAboveB2!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1TriggerLevelAboveB2), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return String.Format(this["NumberShouldBeInRange"],0,120);
                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L2 {this["MeasurementControlL1L2TriggerLevel"]}" , Value=_projectService.CurrentProject.AppSetup.L2TriggerLevel.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.Level ||_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None, Description=this["MeasurementControlL1L2TriggerLevelDescription"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        if(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.L1L2TriggerType != TriggerType.Level)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedIxvolio"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.Level)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevel"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            // Uses the same parsing and the same 0 to 120 range as the L1 trigger
                            // level, stored into L2TriggerLevel.
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                if(parsedValue>=0&&parsedValue<=120)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L2TriggerLevel!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2TriggerLevel), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return String.Format(this["NumberShouldBeInRange"],0,120);

                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L2 {this["MeasurementControlL1L2TriggerLevelAboveB2"]}" , Value=_projectService.CurrentProject.AppSetup.L2TriggerLevelAboveB2.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.LevelAboveB2 ||_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None&&_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None, Description=this["MeasurementControlL1L2TriggerLevelAboveB2Description"],
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        if(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade != SourceControlEnumeration.None && _projectService.CurrentProject.AppSetup.L1L2TriggerType != TriggerType.LevelAboveB2)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedIxvolio"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(_projectService.CurrentProject.AppSetup.L1L2TriggerType!=TriggerType.LevelAboveB2)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevelAboveB2"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                // Uses the same 0 to 80 range as the L1 above-B2 row, stored into
                                // L2TriggerLevelAboveB2.
                                if(parsedValue>=0&&parsedValue<=80)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L2TriggerLevelAboveB2!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2TriggerLevelAboveB2), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return  String.Format(this["NumberShouldBeInRange"],0,120);
                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue(){Name = this["MeasurementControlL1PositionMeasureType"], Values = new List<string>{ this["OneInstrument"] ,this["TwoInstruments"]},Value=(int)_projectService.CurrentProject.AppSetup.L1PositionMeasureType==0?this["OneInstrument"]:this["TwoInstruments"],
                    Description= String.Format(this["MeasurementControlL1l2PositionMeasureTypeDescription"],BACalculation.SuppFunc.L1), Disabled = _projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously,
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = async (value) =>
                    {
                        // With MeasureL1L2 set to Simultaneously the position type is fixed and
                        // the row disabled, so a change only shows an alert. The else branch also
                        // requires Separately, so any other MeasureL1L2 value makes SetValue do
                        // nothing.
                        if(_projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Simultaneously)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedL1L2Simultaneously"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(value is string selectedString && _projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Separately ){
                            // Index 0 is OneInstrument and index 1 is TwoInstruments, the same
                            // order as Values and as the display mapping.
                            PositionMeasureType newValue = (PositionMeasureType)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1PositionMeasureType"]).Values.IndexOf(selectedString);
                            if (newValue != _projectService.CurrentProject.AppSetup.L1PositionMeasureType)
                            {
                                // Choosing two instruments while IMultiWebXiService does not hold
                                // exactly two entries shows a warning, but the value is still
                                // saved below.
                                if(Mvx.IoCProvider.Resolve<IMultiWebXiService>().Count()!=2&&newValue==PositionMeasureType.TwoInstruments)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Warning"],
                                        Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }

                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1PositionMeasureType), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);


                                // Published after the upload, carrying function L1 and whether it
                                // now uses two instruments. The BA setup is then reapplied when
                                // the current function is L1, L2 or L1andL2.
                                _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L1, newValue == PositionMeasureType.TwoInstruments));

                                // Apply BA setup
                                if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1andL2)
                                {
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    },
                },

                new PartitionTextValue(){ Name=this["MeasurementControlL1L2MeasureL1L2"] ?? "", Values= new List<string> {this["Simultaneously"], this["Separately"] }, Value=_projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Separately?this["Separately"]:this["Simultaneously"],Description=this["MeasurementControlL1L2MeasureL1L2Description"],
                    Disabled = _projectService.CurrentProject.AppSetup.L2PositionMeasureType == PositionMeasureType.TwoInstruments || _projectService.CurrentProject.AppSetup.L1PositionMeasureType == PositionMeasureType.TwoInstruments,
                    MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = async (value) =>
                    {
                        if(value is string selectedString)
                        {
                            // Values lists Simultaneously then Separately, so index 0 and index 1
                            // are cast straight to MeasureL1L2.
                            MeasureL1L2 newValue = (MeasureL1L2)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2MeasureL1L2"]).Values.IndexOf(selectedString);
                            if (newValue != _projectService.CurrentProject.AppSetup.MeasureL1L2)
                            {
                                // The checks run in order. First, a two-instrument position on L1
                                // or L2 locks the setting, as the row's Disabled flag does. Next,
                                // any existing LEV_DynRange or L2 measurement locks it. Only when
                                // both checks pass is the value saved.
                                if(_projectService.CurrentProject.AppSetup.L2PositionMeasureType==PositionMeasureType.TwoInstruments||_projectService.CurrentProject.AppSetup.L1PositionMeasureType==PositionMeasureType.TwoInstruments)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedL1L2TwoInstruments"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else if(_projectService.CurrentProject.MeasurementsMetadata.Where(m => m.Function == BACalculation.SuppFunc.LEV_DynRange || m.Function == BACalculation.SuppFunc.L2).Any())
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyL1L2"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    // Only a warning: choosing Simultaneously without exactly two
                                    // registered instruments still goes ahead.
                                    if(Mvx.IoCProvider.Resolve<IMultiWebXiService>().Count()!=2&&newValue==MeasureL1L2.Simultaneously)
                                    {
                                        var config = new AlertConfig
                                        {
                                            Title = this["Warning"],
                                            Message = this["SettingWarningOnlyMultiInstrument"],
                                            OkText = this["OK"]
                                        };
                                        _userDialogs?.Alert(config);
                                    }
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.MeasureL1L2), newValue);
                                    // Simultaneous mode makes the L2 microphone counts for
                                    // airborne and facade equal to the L1 counts. It also forces
                                    // both position types back to OneInstrument, so Simultaneously
                                    // and TwoInstruments are never stored together. Each update
                                    // runs only when the value differs.
                                    if(newValue==MeasureL1L2.Simultaneously)
                                    {
                                        if(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne!=_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)_projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2L2NoOfMicAirborne), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne);
                                        if(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade!=_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)_projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2L2NoOfMicFacade), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade);
                                        if(_projectService.CurrentProject.AppSetup.L1PositionMeasureType!=PositionMeasureType.OneInstrument) _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1PositionMeasureType), PositionMeasureType.OneInstrument);
                                        if(_projectService.CurrentProject.AppSetup.L2PositionMeasureType!=PositionMeasureType.OneInstrument) _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2PositionMeasureType), PositionMeasureType.OneInstrument);

                                    }

                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                    // Apply BA setup
                                    if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1andL2)
                                    {
                                        await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                    }
                                    // The calculated averages are reloaded last, after the upload
                                    // and after any BA setup has been applied.
                                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    },
                },

                new PartitionTextValue(){Name=this["MeasurementControlL1L2MeasureL1L2L1Instrument"] ?? "", Values = new List<string>{ this["Primary"] ,this["Secondary"]},Value=_projectService.CurrentProject.AppSetup.MeasureL1L2L1Instrument==MeasureL1L2L1Instrument.Primary?this["Primary"]:this["Secondary"]
                    ,Disabled = _projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Separately,Description=this["MeasurementControlL1L2MeasureL1L2L2InstrumentDescription"],MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                    SetValue = (value) =>
                    {
                        if(value is string selectedString)
                        {
                            // Primary is index 0 and Secondary is index 1, in Values and in the
                            // display mapping.
                            MeasureL1L2L1Instrument newValue = (MeasureL1L2L1Instrument)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2MeasureL1L2L1Instrument"]).Values.IndexOf(selectedString);
                            if (newValue != _projectService.CurrentProject.AppSetup.MeasureL1L2L1Instrument)
                            {
                                // The L1 instrument can be chosen only in Simultaneously mode; in
                                // Separately mode the row is disabled, and a change shows an
                                // alert. Existing LEV_DynRange or L2 measurements also lock it. An
                                // accepted change is uploaded, but the BA setup is not reapplied.
                                if(_projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Separately)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedL1L2Separately"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else if(_projectService.CurrentProject.MeasurementsMetadata.Where(m => m.Function == BACalculation.SuppFunc.LEV_DynRange || m.Function == BACalculation.SuppFunc.L2 ).Any())
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyL1L2"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.MeasureL1L2L1Instrument), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    },
                },

                new PartitionTextValue(){Name=this["MeasurementControlL1Reuse"], ValueType = typeof(string), Values= new List<string>{ this["Automatic"] ,this["On"],this["Off"]}, Value=(int)_projectService.CurrentProject.AppSetup.ReUseL1==0?this["Automatic"]:_projectService.CurrentProject.AppSetup.ReUseL1==Models.PostProcessing.Enumerations.ReUseMode.On? this["On"]:this["Off"],Description=this["L1ReuseDescription"],TestType= SuppTask.Airborne,
                    SetValue = (value) =>
                    {
                        if(value is string newvalue)
                        {
                            // Values runs Automatic, On, Off, so indexes 0, 1 and 2 are cast to
                            // ReUseMode. The display mapping shows stored 0 as Automatic, the On
                            // member as On, and anything else as Off.
                            Models.PostProcessing.Enumerations.ReUseMode rvalue = (Models.PostProcessing.Enumerations.ReUseMode)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1Reuse"]).Values.IndexOf(newvalue);
                            if (rvalue != _projectService.CurrentProject.AppSetup.ReUseL1)
                            {
                                // Turning reuse On is refused while L1L2PlannedMeasurement is set.
                                // Automatic and Off are still allowed then.
                                if(_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement&&rvalue==Models.PostProcessing.Enumerations.ReUseMode.On)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedPlannedNotPermitted"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.ReUseL1), rvalue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    // After saving, the calculated averages are reloaded for the
                                    // project, as is also done after a MeasureL1L2 change.
                                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = this["MeasurementControlAutoAcceptMeasurements"] , Value=_projectService.CurrentProject.AppSetup.AutoAcceptMeasurement?this["On"]:this["Off"], Values= new List<string> { this["On"] ,this["Off"] }, ValueType = typeof(System.Boolean), Description=this["MeasurementControlAutoAcceptMeasurementsDescription"],
                    SetValue = async(value) =>
                    {
                        // The result is compared with the localized On text, so every other
                        // string, Off included, becomes false.
                        bool boolean = value.ToString() == this["On"];
                        if (boolean != _projectService.CurrentProject.AppSetup.AutoAcceptMeasurement)
                        {
                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.AutoAcceptMeasurement), boolean);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = this["MeasurementControlL1L2TriggerType"] ,Value=(int)_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType==0?this["TriggerLevel"]:this["TriggerLevelAboveB2"], Values= new List<string> { this["TriggerLevel"] ,this["TriggerLevelAboveB2"] }, ValueType = typeof(string), Description=this["MeasurementControlL1L2TriggerTypeDescription"],TestType= SuppTask.Impact,
                    SetValue = async(value) =>
                    {
                        if(value is string SelectedString)
                        {
                            // First returns the earlier Airborne/Facade trigger type row, because
                            // it has the same Name. Both rows hold the same two strings in the
                            // same order, so the index comes out the same.
                            int index = PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2TriggerType"]).Values.IndexOf(SelectedString);
                            var oldValue = _projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType;
                            var newValue = (TriggerType)index;
                            if(newValue!=_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType)
                            {
                                // Applies the same MeasurementOrder rule as the Airborne/Facade
                                // trigger type, here to L1L2ImpactTriggerType. This row has no
                                // source control lock.
                                if(newValue==TriggerType.LevelAboveB2)
                                {
                                    var listofSteps = _projectService.CurrentProject.AppSetup.MeasurementOrder.Replace(" ","").Split(",").ToList();
                                    var b2Index = listofSteps.IndexOf("B2");
                                    var l1Index = listofSteps.IndexOf("L1");
                                    var l2Index = listofSteps.IndexOf("L2");
                                    if(l1Index<b2Index||l2Index<b2Index)
                                    {
                                        var config = new AlertConfig()
                                        {
                                            Title =this["Warning"],
                                            Message = this["SettingsWarningLevelAboveB2"],
                                            OkText=this["OK"]
                                        };
                                        _userDialogs?.Alert(config);
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2ImpactTriggerType), oldValue);
                                    }
                                    else
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2ImpactTriggerType), newValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L1L2ImpactTriggerType), newValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                    catch(Exception)
                                    {

                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L2 {this["MeasurementControlL1L2TriggerLevel"]}" , Value=_projectService.CurrentProject.AppSetup.L2ImpactTriggerLevel.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType!=TriggerType.Level , Description=this["MeasurementControlL1L2TriggerLevelDescription"],TestType= SuppTask.Impact,
                    SetValue = (value) =>
                    {
                        // Impact levels have no source control lock; only the impact trigger type
                        // decides whether the level can be changed, which matches the row's
                        // Disabled flag.
                        if(_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType!=TriggerType.Level)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevel"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                // Impact trigger levels between 0 and 120 are stored. Others are
                                // dropped without an alert.
                                if(parsedValue>=0&&parsedValue<=120)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L2ImpactTriggerLevel!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2ImpactTriggerLevel), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }

                    },
                    GetValue = async (value) =>
                    {
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return String.Format(this["NumberShouldBeInRange"],0,120);
                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = $"L2 {this["MeasurementControlL1L2TriggerLevelAboveB2"]}" , Value=_projectService.CurrentProject.AppSetup.L2ImpactTriggerLevelAboveB2.ToString()+ " dB", ValueType = typeof(System.Single) ,Disabled=_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType!=TriggerType.LevelAboveB2 , Description=this["MeasurementControlL1L2TriggerLevelAboveB2Description"],TestType= SuppTask.Impact,
                    SetValue = (value) =>
                    {
                        if(_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType!=TriggerType.LevelAboveB2)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = String.Format(this["SettingLockedTriggerType"], this["MeasurementControlL1L2TriggerLevelAboveB2"]),
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else
                        {
                            if(float.TryParse(value?.ToString().Replace(" dB", ""),out var parsedValue))
                            {
                                // Impact above-B2 levels are stored only between 0 and 80
                                // inclusive.
                                if(parsedValue>=0&&parsedValue<=80)
                                {
                                    if(_projectService.CurrentProject.AppSetup.L2ImpactTriggerLevelAboveB2!=parsedValue)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2ImpactTriggerLevelAboveB2), parsedValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel,TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description,(input)=>
                        {
                            if(!float.TryParse(input,out var triggerLevel)) return this["NotAValidNumber"];
                            else if(triggerLevel<0||triggerLevel>120) return String.Format(this["NumberShouldBeInRange"],0,120);
                            else return "";
                        })).ConfigureAwait(false);
                    }
                },

                new PartitionTextValue() { Name = this["L2AudioStreaming"] , ValueType = typeof(string), Values= new List<string> { this["On"] ,this["Off"]}, Value=_projectService.CurrentProject.AppSetup.L2AudioStream?this["On"]:this["Off"],Description=this["L2AudioStreamingDescription"]
                    ,Disabled=!_projectService.CurrentProject.AppSetup.ListenQuality,
                    SetValue = (value) =>
                    {
                        if(value is string newvalue)
                        {
                            // On is index 0, so selecting On gives true and Off gives false.
                            bool rvalue = PartitionTextValues.First(t => t.Name == this["L2AudioStreaming"]).Values.IndexOf(newvalue)==0;
                            if (rvalue != _projectService.CurrentProject.AppSetup.L2AudioStream)
                            {
                                // Audio streaming can be changed only while ListenQuality is on,
                                // the same condition that enables the row.
                                if(!_projectService.CurrentProject.AppSetup.ListenQuality)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedListenQualityRequired"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2AudioStream), rvalue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }

                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                },


                new PartitionTextValue(){Name = this["MeasurementControlL2PositionMeasureType"] ?? "",Values = new List<string>{ this["OneInstrument"] ,this["TwoInstruments"]},Value=(int)_projectService.CurrentProject.AppSetup.L2PositionMeasureType==0?this["OneInstrument"]:this["TwoInstruments"]
                    ,Description= String.Format(this["MeasurementControlL1l2PositionMeasureTypeDescription"],BACalculation.SuppFunc.L2), Disabled = _projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously,
                    SetValue = async (value) =>
                    {
                        // Works like the L1 position row, for L2. It is locked in Simultaneously
                        // mode and acts only in Separately mode. It warns without blocking when
                        // there are not exactly two instruments. It then saves, uploads, publishes
                        // the change for function L2 and reapplies the BA setup for L1, L2 or
                        // L1andL2.
                        if(_projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Simultaneously)
                        {
                            var config = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedL1L2Simultaneously"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(config);
                        }
                        else if(value is string selectedString && _projectService.CurrentProject.AppSetup.MeasureL1L2==MeasureL1L2.Separately){
                            PositionMeasureType newValue = (PositionMeasureType)PartitionTextValues.First(t => t.Name == this["MeasurementControlL2PositionMeasureType"]).Values.IndexOf(selectedString);
                            if (newValue != _projectService.CurrentProject.AppSetup.L2PositionMeasureType)
                            {
                                if(Mvx.IoCProvider.Resolve<IMultiWebXiService>().Count()!=2&&newValue==PositionMeasureType.TwoInstruments)
                                {
                                    var config = new AlertConfig
                                    {
                                        Title = this["Warning"],
                                        Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.L2PositionMeasureType), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L2, newValue == PositionMeasureType.TwoInstruments));

                                // Apply BA setup
                                if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1andL2)
                                {
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare(){ Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    },
                },

            };
            // The new collection replaces the old instance, so the notification is raised by
            // property name to make bindings read the property again.
            PartitionTextValues = Values;
            RaisePropertyChanged("PartitionTextValues");
        }




        /// <summary>
        /// When the view leaves normally, the view model is closed through the navigation service
        /// on a thread-pool task. When it disappears because EditValueAsync opened an editor, the
        /// flag keeps it alive so the edit can come back here.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (!_isEditingValue) Task.Run(CloseViewAsync);
        }

        /// <summary>
        /// Closes this view model itself. It is started from ViewDisappearing without being
        /// awaited.
        /// </summary>
        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }
        #endregion
        /// <summary>
        /// Runs one edit. It sets the flag before navigating so ViewDisappearing does not close
        /// this view, awaits the row's editor, and clears the flag when the editor returns.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            _isEditingValue = true;
            var result = await value.GetValue(value).ConfigureAwait(false);
            _isEditingValue = false;
            // A null result leaves both the setup and the list as they are.
            if (result == null) return;
            // SetValue is not awaited. When it returns, its synchronous part has run, including
            // UpdateAppSetup and any alert or action sheet, while an awaited BA setup may still be
            // in progress. InitializeList then rebuilds every row from the updated setup, so the
            // Disabled flags of dependent rows, such as the trigger levels after a trigger type
            // change, are recomputed.
            value.SetValue(result);
            InitializeList();
        }

    }
}
