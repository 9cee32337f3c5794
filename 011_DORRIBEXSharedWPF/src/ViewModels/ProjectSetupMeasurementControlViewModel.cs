/*
 * Backs the measurement-control page of the project setup. Each bindable property reads a value
 * from the project's AppSetup and writes changes back with UpdateAppSetup, naming the setting,
 * then raises change notifications so combo indexes and enabled flags refresh. Most combo boxes
 * map index 0 and 1 to two enum values. The hour, minute and second setters for the L1L2 and B2
 * preset times call one another under a force flag to keep each total within 1 to 3600 seconds.
 * The trigger-type setters check the measurement order and send a CommandMessage through the
 * messenger, and CommandExecuter later restores the previous selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Helpers;
using DORRIBEX.Shared.WPF.Messages;
using DORRIBEX.Shared.WPF.Models;
using MeasurementMode = DORRIBEX.Shared.Core.Enums.MeasurementMode;

namespace DORRIBEX.Shared.WPF.ViewModels
{
    /// <summary>
    /// Each setter routes its change through the project service rather than writing to AppSetup,
    /// except where noted, and many setters re-notify every property because several enabled flags
    /// depend on more than one setting.
    /// </summary>
    public class
        ProjectSetupMeasurementControlViewModel : BaseViewModel
    {
        /// <summary>
        /// Project service
        /// </summary>
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Project which is being edited
        /// </summary>
        private readonly IProject _project;
        /// <summary>
        /// Messenger
        /// </summary>
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Command message subscription token
        /// </summary>
        private readonly MvxSubscriptionToken _commandToken;
        /// <summary>
        /// Text
        /// </summary>
        private string _localizableString;

        #region Events

        /// <summary>
        /// Field got focus
        /// </summary>
        public event EventHandler<FieldGotFocusEvenArgs> FieldGotFocus;

        #endregion

        /// <summary>
        /// Localizable string
        /// </summary>
        public string LocalizableString
        {
            // Reads the backing field only; nothing else in this view model writes or reads it.
            get { return _localizableString; }
            // SetProperty stores the value and raises PropertyChanged for LocalizableString.
            set { SetProperty(ref _localizableString, value); }
        }

        /// <summary>
        /// Owner window for the validation message box shown by WriteMessage.
        /// </summary>
        private System.Windows.Window _parentWindow;

        /// <summary>
        /// Parent window, usually the ProjectSetup-Window
        /// </summary>
        public System.Windows.Window ParentWindow
        {
            get { return _parentWindow; }
            // The setter raises no change notification, so it must be assigned before any binding
            // needs it.
            set { _parentWindow = value; }
        }

        /// <summary>
        /// Airborne icon
        /// </summary>
        public System.Windows.Media.ImageSource AirborneIcon =>
            Helpers.Icons.GetImageSourceFromNodeTypeName(IconsTypes.Airborne);

        /// <summary>
        /// Impact icon
        /// </summary>
        public System.Windows.Media.ImageSource ImpactIcon =>
            Helpers.Icons.GetImageSourceFromNodeTypeName(IconsTypes.Impact);

        /// <summary>
        /// Facade icon
        /// </summary>
        public System.Windows.Media.ImageSource FacadeIcon =>
            Helpers.Icons.GetImageSourceFromNodeTypeName(IconsTypes.Facade);


        /// <summary>
        /// List of the measurement time L1L2 entries.
        /// </summary>
        public IList<string> MeasurementTimeEntries =>
            new List<string>
                { this[nameof(DORRIBEX.Shared.Core.Enums.MeasurementTime.Shortest)], this[nameof(DORRIBEX.Shared.Core.Enums.MeasurementTime.Preset)] };

        /// <summary>
        /// MeasurementTimeL1L2
        /// </summary>
        public int SelectedMeasurementTimeL1L2Index
        {
            // Index 0 stands for Shortest, and every other MeasurementTime value maps to index 1.
            get =>
                _project.AppSetup.L1L2MeasurementTime == Core.Enums.MeasurementTime.Shortest ? 0 : 1;
            set
            {
                // Any value other than 0, such as -1, is stored as Preset, so only an explicit 0
                // selects Shortest.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2MeasurementTime),
                value == 0 ? Core.Enums.MeasurementTime.Shortest : Core.Enums.MeasurementTime.Preset);
                RaisePropertyChanged(nameof(SelectedMeasurementTimeL1L2Index));
                // L1L2PresetEnabled is derived from this index, so it has to be re-raised whenever
                // the index changes.
                RaisePropertyChanged(nameof(L1L2PresetEnabled));
            }
        }

        /// <summary>
        /// L1L2 preset enabled if combobox SelectedMeasurementTimeL1L2Index set to 0
        /// </summary>
        public bool L1L2PresetEnabled => SelectedMeasurementTimeL1L2Index == 0 ? true : false;

        /// <summary>
        /// Forces the L1L2 preset time value change.
        /// </summary>
        private bool _forceL1L2ValueChange = false;

        /// <summary>
        /// Selected hour
        /// </summary>
        public int SelectedHourL1L2
        {
            // The getters read the stored preset TimeSpan, so the hour, minute and second
            // properties always show the last value UpdateAppSetup accepted.
            get => _project.AppSetup.L1L2PresetTime.Hours;
            set
            {
                // One hour is the largest allowed preset (3600 s), so choosing hour 1 forces
                // seconds and then minutes to 0. The force flag makes those nested setters store
                // their value without their own overflow or range checks. Trace: stored 0:30:15,
                // user picks hour 1, so seconds become 0 (0:30:00), minutes become 0 (0:00:00),
                // then 1:00:00 passes validation and is stored.
                if (value == 1 && !_forceL1L2ValueChange)
                {
                    _forceL1L2ValueChange = true;
                    SelectedSecondL1L2 = 0;
                    SelectedMinuteL1L2 = 0;
                    _forceL1L2ValueChange = false;
                    // The minute and second getters now return whatever the nested setters stored,
                    // so the validated time is built from the adjusted parts.
                    if (ValidatePresetTime(value, SelectedMinuteL1L2, SelectedSecondL1L2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                            new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                    RaisePropertyChanged(nameof(SelectedHourL1L2));
                }
                else if (value == 0 && !_forceL1L2ValueChange)
                {
                    // At hour 0 a zero time would fall below the one-second minimum, so seconds
                    // are forced to 1 first. Trace: stored 1:00:00, user picks hour 0, the forced
                    // second setter stores 1:00:01, then 0:00:01 validates as 1 s and is stored.
                    _forceL1L2ValueChange = true;
                    SelectedSecondL1L2 = 1;
                    _forceL1L2ValueChange = false;
                    if (ValidatePresetTime(value, SelectedMinuteL1L2, SelectedSecondL1L2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                            new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                    RaisePropertyChanged(nameof(SelectedHourL1L2));
                }
                else if (_forceL1L2ValueChange)
                {
                    // Reached only from the minute or second setters while they step the hour down
                    // after an overflow. The time is stored without validation because the caller
                    // stores its own final value next.
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                        new TimeSpan(value, SelectedMinuteL1L2, SelectedSecondL1L2));
                }
                // Any other hour, for example 2, stores nothing, and this notification makes the
                // view read back the stored hour.
                RaisePropertyChanged(nameof(SelectedHourL1L2));
            }
        }

        /// <summary>
        /// Selected minute for presettime L1L2
        /// </summary>
        public int SelectedMinuteL1L2
        {
            // Returns only the minutes component of the stored preset time.
            get => _project.AppSetup.L1L2PresetTime.Minutes;
            set
            {
                // Builds the candidate time from the stored hour and seconds plus the new minute,
                // to test for overflow.
                var val = new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2);
                // Above one hour the hour is stepped down rather than rejecting the minute. Trace:
                // stored 1:00:00, user picks minute 15, giving 4500 s. The forced hour setter
                // stores 0:00:00, and 0:15:00 is stored.
                if (!_forceL1L2ValueChange && val.TotalSeconds > 3600)
                {
                    _forceL1L2ValueChange = true;
                    // The -= reads the stored hour and then assigns through the hour setter, which
                    // takes its forced branch because the flag is set.
                    SelectedHourL1L2 -= 1;
                    _forceL1L2ValueChange = false;
                    // SelectedHourL1L2 is read again after the decrement, so the stored time uses
                    // the lowered hour.
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                        new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2));
                }
                else
                {
                    // When called from the hour setter the value is stored unchecked. Otherwise
                    // the 1 to 3600 s rule applies, and a rejected minute (hour 0, minute 0,
                    // second 0 is 0 s) leaves the stored time unchanged.
                    if (_forceL1L2ValueChange || ValidatePresetTime(SelectedHourL1L2, value, SelectedSecondL1L2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                            new TimeSpan(SelectedHourL1L2, value, SelectedSecondL1L2));
                }
                // Raised even when nothing was stored, so the view snaps back to the stored
                // minute.
                RaisePropertyChanged(nameof(SelectedMinuteL1L2));
            }
        }

        /// <summary>
        /// Selected second for presettime L1L2
        /// </summary>
        public int SelectedSecondL1L2
        {
            // Returns only the seconds component of the stored preset time.
            get => _project.AppSetup.L1L2PresetTime.Seconds;
            set
            {
                // Candidate time with the new seconds, used only for the overflow test.
                var val = new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value);
                // An overflow lowers the hour and sets minutes to 59 so the new seconds still fit.
                // Trace: stored 1:00:00, user picks second 30, giving 3630 s. The hour becomes 0
                // (0:00:00 stored), minutes become 59 (0:59:00 stored), then 0:59:30, 3570 s, is
                // stored.
                if (!_forceL1L2ValueChange && val.TotalSeconds > 3600)
                {
                    _forceL1L2ValueChange = true;
                    SelectedHourL1L2 -= 1;
                    SelectedMinuteL1L2 = 59;
                    _forceL1L2ValueChange = false;
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                        new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value));
                }
                else
                {
                    // Same rule as the minute setter: a forced call stores directly, and otherwise
                    // an out-of-range time is dropped without a message.
                    if (_forceL1L2ValueChange || ValidatePresetTime(SelectedHourL1L2, SelectedMinuteL1L2, value))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2PresetTime),
                            new TimeSpan(SelectedHourL1L2, SelectedMinuteL1L2, value));
                }
                // Re-reads the stored seconds into the view whether or not the value was accepted.
                RaisePropertyChanged(nameof(SelectedSecondL1L2));
            }
        }

        /// <summary>
        /// List of PositionMeasureType
        /// </summary>
        public IList<string> PositionTypeValues =>
            new List<string>
                { this[nameof(PositionMeasureType.PostMortem)], this[nameof(PositionMeasureType.RealTime)] };

        /// <summary>
        /// L2 PositionMeasureType
        /// </summary>
        public int SelectedL2PositionMeasureTypeIndex
        {
            // PostMortem is index 0, and any other PositionMeasureType shows as index 1.
            get =>
                _project.AppSetup.L2PositionMeasureType == PositionMeasureType.PostMortem ? 0 : 1;
            set
            {
                // Returning on an unchanged index skips the store and the full refresh below.
                if (value == this.SelectedL2PositionMeasureTypeIndex)
                    return;

                // Index 0 stores PostMortem, and any other index stores RealTime.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L2PositionMeasureType),
                    value == 0 ? PositionMeasureType.PostMortem : PositionMeasureType.RealTime);
                // Re-notifies every property of this view model, so all bindings on the page read
                // their values again.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// L1 PositionMeasureType
        /// </summary>
        public int SelectedL1PositionMeasureTypeIndex
        {
            // The L1, B2 and T2 index properties below follow the same 0/1 mapping as the L2 one,
            // each on its own AppSetup field.
            get =>
                _project.AppSetup.L1PositionMeasureType == PositionMeasureType.PostMortem ? 0 : 1;
            set
            {
                // The same-value guard keeps a re-selection from triggering a store and a full
                // refresh.
                if (value == this.SelectedL1PositionMeasureTypeIndex)
                    return;

                // Any index other than 0 is stored as RealTime.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1PositionMeasureType),
                value == 0 ? PositionMeasureType.PostMortem : PositionMeasureType.RealTime);
                // Full refresh, as with the L2 position type.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// B2 PositionMeasureType
        /// </summary>
        public int SelectedB2PositionMeasureTypeIndex
        {
            // Reads B2PositionMeasureType; index 0 means PostMortem.
            get =>
                _project.AppSetup.B2PositionMeasureType == PositionMeasureType.PostMortem ? 0 : 1;
            set
            {
                // No store and no refresh when the index has not changed.
                if (value == this.SelectedB2PositionMeasureTypeIndex)
                    return;

                // Stores PostMortem for index 0 and RealTime otherwise.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PositionMeasureType),
                    value == 0 ? PositionMeasureType.PostMortem : PositionMeasureType.RealTime);
                // Full refresh of every binding on the page.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// T2 PositionMeasureType
        /// </summary>
        public int SelectedT2PositionMeasureTypeIndex
        {
            // Reads T2PositionMeasureType; index 0 means PostMortem.
            get =>
                _project.AppSetup.T2PositionMeasureType == PositionMeasureType.PostMortem ? 0 : 1;
            set
            {
                // An unchanged selection returns without side effects.
                if (value == this.SelectedT2PositionMeasureTypeIndex)
                    return;

                // Stores PostMortem for index 0 and RealTime otherwise.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.T2PositionMeasureType),
                    value == 0 ? PositionMeasureType.PostMortem : PositionMeasureType.RealTime);
                // Full refresh of every binding on the page.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// List of LevelMeasurementMode
        /// </summary>
        public IList<string> LevelMeasurementModeValues =>
            new List<string>
                { this[nameof(MeasurementMode.Parallel)],this[nameof(MeasurementMode.Serial)]};

        /// <summary>
        /// Selected LevelMeasurementMode
        /// </summary>
        public int SelectedLevelMeasurementModeIndex
        {
            // Parallel is index 0, and every other mode shows as 1.
            get =>
                _project.AppSetup.MeasurementMode == MeasurementMode.Parallel ? 0 : 1;
            set
            {
                // An unchanged selection keeps the stored SerialBands untouched.
                if (value == this.SelectedLevelMeasurementModeIndex)
                    return;

                // Index 0 stores Parallel, and any other index stores Serial.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.MeasurementMode),
                    value == 0 ? MeasurementMode.Parallel :  MeasurementMode.Serial);
                // The mode is read back after the update, and switching to Parallel clears the
                // serial band list to an empty string.
                if (_project.AppSetup.MeasurementMode == MeasurementMode.Parallel)
                {
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.SerialBands),
                        "");
                }
                // Full refresh, so band and mode bindings both pick up the new state.
                RaiseAllPropertiesChanged();
            }
        }

        public bool SerialBandsEnabled => false;

        /// <summary>
        /// Selected bands as string
        /// </summary>
        public string SerialBands
        {
            // Shows the stored band string as normalised by the setter.
            get => _project.AppSetup.SerialBands;
            set
            {
                // Turns ", " into a space and then the current culture's decimal separator into
                // ".". Trace with a comma decimal culture: "63, 125,5" becomes "63 125,5" and then
                // "63 125.5". A null value throws here before anything is stored.
                var prettyvalue = value.Replace(", ", " ").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                // The normalised string is what is persisted, not the raw input.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.SerialBands), prettyvalue);
                // Notifying makes the text box show the normalised form.
                RaisePropertyChanged(nameof(SerialBands));
            }
        }

        /// <summary>
        /// List of MeasurementL1L2 Values
        /// </summary>
        public IList<string> MeasureL1L2Values =>
            new List<string>
                { this["Individually"], this[nameof(MeasureL1L2.Simultaneously)] };

        /// <summary>
        /// Selected MeasurementL1L2 Value
        /// </summary>
        public int SelectedMeasureL1L2ValuesIndex
        {
            // Separately is index 0, shown with the "Individually" label, and any other value is
            // index 1.
            get =>
                _project.AppSetup.MeasureL1L2 == MeasureL1L2.Separately ? 0 : 1;
            set
            {
                // Returning early on the same index avoids re-running the adjustments below.
                if (value == this.SelectedMeasureL1L2ValuesIndex)
                    return;

                // Index 0 stores Separately, and any other index stores Simultaneously.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.MeasureL1L2),
                    value == 0 ? MeasureL1L2.Separately : MeasureL1L2.Simultaneously);
                // Read back after the update; the block runs only when measuring separately.
                if (_project.AppSetup.MeasureL1L2 == MeasureL1L2.Separately)
                {
                    // In separate mode the L2 airborne microphone count is copied from L1 whenever
                    // they differ, so both sides use the L1 count.
                    if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2L2NoOfMicAirborne), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne);
                    // The facade microphone count is aligned the same way, L2 taking the L1 value.
                    if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2L2NoOfMicFacade), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade);
                    // RealTime position measurement is turned back to PostMortem for L1 in
                    // separate mode; PositionMeasureTypeL1L2Enabled is false in that mode.
                    if (_projectService.CurrentProject.AppSetup.L1PositionMeasureType == PositionMeasureType.RealTime)
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1PositionMeasureType), PositionMeasureType.PostMortem);
                    // The same reset is applied to L2.
                    if (_projectService.CurrentProject.AppSetup.L2PositionMeasureType == PositionMeasureType.RealTime)
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.L2PositionMeasureType), PositionMeasureType.PostMortem);
                }

                // Several settings may have changed above, so every binding is refreshed.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// List of MeasureL1L2L1Instrument Values
        /// </summary>
        public IList<string> MeasureL1L2L1InstrumentListValues =>
            new List<string>
                { this["CurrentDevice"], this["Other"] };

        /// <summary>
        /// Selected MeasureL1L2L1Instrument Value
        /// </summary>
        public int SelectedL1L2MeasureL1L2L1InstrumentIndex
        {
            // Primary maps to index 0 ("CurrentDevice" label), and any other instrument value to 1
            // ("Other").
            get =>
                _project.AppSetup.MeasureL1L2L1Instrument == MeasureL1L2L1Instrument.Primary ? 0 : 1;
            set
            {
                // No store when the selection is unchanged.
                if (value == this.SelectedL1L2MeasureL1L2L1InstrumentIndex)
                    return;

                // Index 0 stores Primary, and any other index stores Secondary.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.MeasureL1L2L1Instrument),
                    value == 0 ? MeasureL1L2L1Instrument.Primary : MeasureL1L2L1Instrument.Secondary);
                // Full refresh after the instrument changes.
                RaiseAllPropertiesChanged();
            }
        }


        /// <summary>
        /// Boolean about is MeasureL1L2 enabled.
        /// </summary>
        public bool MeasureL1L2Enabled => _project.AppSetup.MeasureL1L2 == MeasureL1L2.Separately ? true : false;

        /// <summary>
        /// Boolean about is PositionMeasureTypeL1L2 enabled.
        /// </summary>
        public bool PositionMeasureTypeL1L2Enabled =>
            _project.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously ? true : false;

        #region L1L2TriggerSetup
        /// <summary>
        /// Previously selected L1L2 trigger type index.
        /// </summary>
        private int oldvalue;

        /// <summary>
        /// Previously selected L1L2 impact trigger type index.
        /// </summary>
        private int oldImpactvalue;

        /// <summary>
        /// L1L2 trigger label
        /// </summary>
        public string L1L2TriggerType => this["MeasurementControlL1L2TriggerType"];

        /// <summary>
        /// Returns list of  L1L2 trigger types
        /// </summary>
        public IList<string> L1L2TriggerTypes =>
            new List<string>
                { this["TriggerLevel"], this["TriggerLevelAboveB2"] };

        /// <summary>
        /// Currently selected L1L2 trigger type index.
        /// </summary>
        public int SelectedL1L2TriggerTypeIndex
        {
            // Reads the service's CurrentProject rather than the _project captured in the
            // constructor.
            get => _projectService.CurrentProject.AppSetup.L1L2TriggerType == TriggerType.Level ? 0 : 1;
            set
            {
                // The index before this change is kept so CommandExecuter can restore it. It is
                // recorded on every call, including the restoring call itself.
                oldvalue = this.SelectedL1L2TriggerTypeIndex;
                // An unchanged index returns before the order check and the store.
                if (value == SelectedL1L2TriggerTypeIndex)
                    return;

                // Only the LevelAboveB2 choice (index 1) is checked against the measurement order.
                if (value == 1)
                {
                    // The order string has spaces removed and is split on commas; "B2, L1, L2"
                    // becomes the list B2, L1, L2.
                    List<string> measurementOrder = _projectService.CurrentProject.AppSetup.MeasurementOrder.Replace(" ", "").Split(",").ToList();
                    // IndexOf returns -1 for an entry that is missing from the order.
                    var b2 = measurementOrder.IndexOf("B2");
                    var l1 = measurementOrder.IndexOf("L1");
                    var l2 = measurementOrder.IndexOf("L2");

                    // The choice is rejected when L1 or L2 comes before B2. Trace: "L1, B2, L2"
                    // gives l1 = 0 and b2 = 1, so the warning shows. A missing B2 (b2 = -1) never
                    // triggers it, while a missing L1 with B2 present does (-1 < b2).
                    if (l1 < b2 || l2 < b2)
                    {
                        // Tells the user why the choice cannot stand before it is reverted.
                        EnvMessageBox.Show(GetText("SettingsWarningLevelAboveB2"),
                                   GetText("Error"),
                                   System.Windows.MessageBoxButton.OK,
                                   PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning);
                        // The message goes out on the shared messenger with this instance as
                        // sender, so CommandExecuter here can later put back oldvalue.
                        _messenger.Publish(new CommandMessage(this, null, "LevelAboveB2NotValid", null));
                    }
                }

                // The new type is stored even after a warning; the revert comes afterwards from
                // CommandExecuter and passes through this setter again.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2TriggerType),
                    value == 0 ? TriggerType.Level : TriggerType.LevelAboveB2);
                // Both level-enabled flags depend on the trigger type, so they are re-raised with
                // the index.
                RaisePropertyChanged(nameof(SelectedL1L2TriggerTypeIndex));
                RaisePropertyChanged(nameof(L1L2TriggerLevelEnabled));
                RaisePropertyChanged(nameof(L1L2TriggerLevelAboveB2Enabled));
            }
        }

        /// <summary>
        /// Currently selected L1L2 Impact trigger type index.
        /// </summary>
        public int SelectedL1L2ImpactTriggerTypeIndex
        {
            // Same pattern as the airborne trigger type, on L1L2ImpactTriggerType and
            // oldImpactvalue.
            get => _projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType == TriggerType.Level ? 0 : 1;
            set
            {
                // Remembered for CommandExecuter's revert, also on the call that performs the
                // revert.
                oldImpactvalue = this.SelectedL1L2ImpactTriggerTypeIndex;
                // An unchanged impact trigger index stores nothing.
                if (value == SelectedL1L2ImpactTriggerTypeIndex)
                    return;

                // Only LevelAboveB2 needs B2 measured before L1 and L2.
                if (value == 1)
                {
                    // Parses MeasurementOrder the same way as the airborne trigger setter.
                    List<string> measurementOrder = _projectService.CurrentProject.AppSetup.MeasurementOrder.Replace(" ", "").Split(",").ToList();
                    // A missing entry gives -1 and takes part in the comparison below as such.
                    var b2 = measurementOrder.IndexOf("B2");
                    var l1 = measurementOrder.IndexOf("L1");
                    var l2 = measurementOrder.IndexOf("L2");

                    // Rejected when L1 or L2 precedes B2 in the order.
                    if (l1 < b2 || l2 < b2)
                    {
                        // Same warning text as for the airborne trigger type.
                        EnvMessageBox.Show(GetText("SettingsWarningLevelAboveB2"),
                                   GetText("Error"),
                                   System.Windows.MessageBoxButton.OK,
                                   PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Warning);
                        // A distinct text lets CommandExecuter revert the impact index rather than
                        // the airborne one.
                        _messenger.Publish(new CommandMessage(this, null, "ImpactLevelAboveB2NotValid", null));
                    }
                }

                // Stored before any revert, as in the airborne setter.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.L1L2ImpactTriggerType),
                    value == 0 ? TriggerType.Level : TriggerType.LevelAboveB2);
                // The impact level flags depend only on the impact trigger type, so they are
                // re-raised here.
                RaisePropertyChanged(nameof(SelectedL1L2ImpactTriggerTypeIndex));
                RaisePropertyChanged(nameof(L1L2ImpactTriggerLevelEnabled));
                RaisePropertyChanged(nameof(L1L2ImpactTriggerLevelAboveB2Enabled));
            }
        }

        /// <summary>
        /// L1 trigger level label
        /// </summary>
        public string L1TriggerLevelText => "L1 " + this["MeasurementControlL1L2TriggerLevel"];

        /// <summary>
        /// L2 trigger level label
        /// </summary>
        public string L2TriggerLevelText => "L2 " + this["MeasurementControlL1L2TriggerLevel"];

        /// <summary>
        /// L1 trigger level above B2 label
        /// </summary>
        public string L1TriggerLevelAboveB2Text => "L1 " + this["MeasurementControlL1L2TriggerLevelAboveB2"];

        /// <summary>
        /// L2 trigger level aboveB2 label
        /// </summary>
        public string L2TriggerLevelAboveB2Text => "L2 " + this["MeasurementControlL1L2TriggerLevelAboveB2"];

        /// <summary>
        /// L1L2 trigger type enabled flag.
        /// </summary>
        public bool L1L2TriggerTypeEnabled =>
            (_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.HardwareConnection ||
            _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.HardwareConnection) ? true : false;

        /// <summary>
        /// L1L2 trigger level enabled flag.
        /// </summary>
        public bool L1L2TriggerLevelEnabled => (_projectService.CurrentProject.AppSetup.L1L2TriggerType == TriggerType.Level && (
            _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.HardwareConnection ||
            _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.HardwareConnection)) ? true : false;

        /// <summary>
        /// L1L2 trigger level AboveB2 enabled flag.
        /// </summary>
        public bool L1L2TriggerLevelAboveB2Enabled =>
            (_projectService.CurrentProject.AppSetup.L1L2TriggerType == TriggerType.LevelAboveB2 &&
            (_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.HardwareConnection ||
            _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.HardwareConnection)) ? true : false;

        /// <summary>
        /// L1L2 trigger impact level enabled flag.
        /// </summary>
        public bool L1L2ImpactTriggerLevelEnabled =>
            (_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType == TriggerType.Level) ? true : false;

        /// <summary>
        /// L1L2 trigger impact level AboveB2 enabled flag.
        /// </summary>
        public bool L1L2ImpactTriggerLevelAboveB2Enabled =>
            (_projectService.CurrentProject.AppSetup.L1L2ImpactTriggerType == TriggerType.LevelAboveB2) ? true : false;

        /// <summary>
        /// L1 trigger level.
        /// </summary>
        public double L1TriggerLevel
        {
            // Shows the stored float level as a double.
            get => _project.AppSetup.L1TriggerLevel;
            set
            {
                // Levels outside 0 to 120, bounds included, show a message and are not stored; the
                // notification makes the view read back the stored level.
                if (!ValidateNumber(value, 0, 120))
                {
                    RaisePropertyChanged(nameof(L1TriggerLevel));
                    return;
                }
                // The double is narrowed to float for storage.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L1TriggerLevel),
                    (float) value);
                // Re-read so the view shows the value as stored after the float conversion.
                RaisePropertyChanged(nameof(L1TriggerLevel));
            }
        }

        /// <summary>
        /// L2 trigger level.
        /// </summary>
        public double L2TriggerLevel
        {
            // L2 level uses the same 0 to 120 range as L1.
            get => _project.AppSetup.L2TriggerLevel;
            set
            {
                // On rejection the stored L2 level is left unchanged and re-displayed.
                if (!ValidateNumber(value, 0, 120))
                {
                    RaisePropertyChanged(nameof(L2TriggerLevel));
                    return;
                }
                // Stored as float, like every trigger level here.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L2TriggerLevel),
                    (float) value);
                // Notifies after the store so the field shows the persisted value.
                RaisePropertyChanged(nameof(L2TriggerLevel));
            }
        }
        /// <summary>
        /// L1 trigger level AboveB2.
        /// </summary>
        public double L1TriggerLevelAboveB2
        {
            // Above-B2 levels use a narrower range of 0 to 80.
            get => _project.AppSetup.L1TriggerLevelAboveB2;
            set
            {
                // 80 is accepted and 80.1 is rejected with a message.
                if (!ValidateNumber(value, 0, 80))
                {
                    RaisePropertyChanged(nameof(L1TriggerLevelAboveB2));
                    return;
                }
                // Narrowed to float before storage.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L1TriggerLevelAboveB2),
                    (float)value);
                // Notifies after the store.
                RaisePropertyChanged(nameof(L1TriggerLevelAboveB2));
            }
        }
        /// <summary>
        /// L2 trigger level AboveB2.
        /// </summary>
        public double L2TriggerLevelAboveB2
        {
            // L2 above-B2 level, also limited to 0 to 80.
            get => _project.AppSetup.L2TriggerLevelAboveB2;
            set
            {
                // Rejected values are not stored and the view snaps back.
                if (!ValidateNumber(value, 0, 80))
                {
                    RaisePropertyChanged(nameof(L2TriggerLevelAboveB2));
                    return;
                }
                // Narrowed to float before storage.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L2TriggerLevelAboveB2),
                    (float)value);
                // Notifies after the store.
                RaisePropertyChanged(nameof(L2TriggerLevelAboveB2));
            }
        }
        /// <summary>
        /// L2 impact trigger level.
        /// </summary>
        public double L2ImpactTriggerLevel
        {
            // L2 impact level, limited to 0 to 120 like the airborne levels.
            get => _project.AppSetup.L2ImpactTriggerLevel;
            set
            {
                // Out-of-range input shows the message and keeps the stored level.
                if (!ValidateNumber(value, 0, 120))
                {
                    RaisePropertyChanged(nameof(L2ImpactTriggerLevel));
                    return;
                }
                // Narrowed to float before storage.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L2ImpactTriggerLevel),
                    (float)value);
                // Notifies after the store.
                RaisePropertyChanged(nameof(L2ImpactTriggerLevel));
            }
        }
        /// <summary>
        /// L2 impact trigger level AboveB2.
        /// </summary>
        public double L2ImpactTriggerLevelAboveB2
        {
            // Impact above-B2 level, limited to 0 to 80.
            get => _project.AppSetup.L2ImpactTriggerLevelAboveB2;
            set
            {
                // Rejected values are not stored.
                if (!ValidateNumber(value, 0, 80))
                {
                    RaisePropertyChanged(nameof(L2ImpactTriggerLevelAboveB2));
                    return;
                }
                // Narrowed to float before storage.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L2ImpactTriggerLevelAboveB2),
                    (float)value);
                // Notifies after the store.
                RaisePropertyChanged(nameof(L2ImpactTriggerLevelAboveB2));
            }
        }
        #endregion L1L2TriggerSetup

        #region L2AudioSetup
        /// <summary>
        /// L2AudioStreaming.
        /// </summary>
        public bool L2AudioStreaming
        {
            // Reads the stored L2AudioStream flag.
            get => _project.AppSetup.L2AudioStream;
            set
            {
                // Stored unconditionally; no validation applies to the flag.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.L2AudioStream), value);
                // Notifies before the ListenQuality adjustment below.
                RaisePropertyChanged(nameof(L2AudioStreaming));
                // Turning streaming on also turns ListenQuality on if it is off; turning streaming
                // off leaves ListenQuality as it is. No change notification is raised for
                // ListenQuality here.
                if (L2AudioStreaming && _project.AppSetup.ListenQuality == false)
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.ListenQuality), true);
            }
        }
        #endregion L2AudioSetup

        #region B2Setup
        /// <summary>
        /// Selected B2 measurement time index
        /// </summary>
        public int SelectedMeasurementTimeB2Index
        {
            // Index 0 is Shortest and every other MeasurementTime value is 1, as for L1L2.
            get =>
                _project.AppSetup.B2MeasurementTime == Core.Enums.MeasurementTime.Shortest ? 0 : 1;
            set
            {
                // Any value other than 0 is stored as Preset.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2MeasurementTime),
                value == 0 ? Core.Enums.MeasurementTime.Shortest : Core.Enums.MeasurementTime.Preset);
                // B2PresetEnabled follows from the index, so it is re-raised.
                RaisePropertyChanged(nameof(B2PresetEnabled));
                RaisePropertyChanged(nameof(SelectedMeasurementTimeB2Index));
            }
        }

        /// <summary>
        /// B2 preset enabled if combobox SelectedMeasurementTimeB2Index set to 0
        /// </summary>
        public bool B2PresetEnabled => SelectedMeasurementTimeB2Index == 0;

        /// <summary>
        /// Forces the B2 preset time value change.
        /// </summary>
        private bool _forceB2ValueChange = false;

        /// <summary>
        /// Selected hour
        /// </summary>
        public int SelectedHourB2
        {
            // The B2 preset setters repeat the L1L2 logic on B2PresetTime, sharing
            // _forceB2ValueChange.
            get => _project.AppSetup.B2PresetTime.Hours;
            set
            {
                // Hour 1 forces seconds and minutes to 0 so the total stays at the 3600 s maximum.
                if (value == 1 && !_forceB2ValueChange)
                {
                    // The flag lets the nested second and minute setters store without their
                    // overflow and range handling.
                    _forceB2ValueChange = true;
                    SelectedSecondB2 = 0;
                    SelectedMinuteB2 = 0;
                    _forceB2ValueChange = false;
                    // Validates 1:00:00 built from the adjusted parts before storing it.
                    if (ValidatePresetTime(value, SelectedMinuteB2, SelectedSecondB2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                            new TimeSpan(value, SelectedMinuteB2, SelectedSecondB2));
                }
                else if (value == 0 && !_forceB2ValueChange)
                {
                    // Hour 0 gets seconds forced to 1, so 0:00:00 cannot result.
                    _forceB2ValueChange = true;
                    SelectedSecondB2 = 1;
                    _forceB2ValueChange = false;
                    // Trace: stored 1:00:00, user picks hour 0, giving 0:00:01, which is 1 s and
                    // accepted.
                    if (ValidatePresetTime(value, SelectedMinuteB2, SelectedSecondB2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                            new TimeSpan(value, SelectedMinuteB2, SelectedSecondB2));
                }
                else if (_forceB2ValueChange)
                {
                    // Reached only from the minute or second setters while they lower the hour,
                    // and stored without validation.
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                        new TimeSpan(value, SelectedMinuteB2, SelectedSecondB2));
                }

                // Refreshes the displayed hour in every branch, including when an hour above 1 was
                // ignored.
                RaisePropertyChanged(nameof(SelectedHourB2));
            }
        }

        /// <summary>
        /// Selected minute for presettime B2
        /// </summary>
        public int SelectedMinuteB2
        {
            // Returns only the minutes component of the B2 preset time.
            get => _project.AppSetup.B2PresetTime.Minutes;
            set
            {
                // Candidate time with the new minute, used for the overflow test.
                var val = new TimeSpan(SelectedHourB2, value, SelectedSecondB2);
                // Above one hour the hour is lowered. Trace: 1:00:00 with minute 20 gives 4800 s,
                // so 0:20:00 is stored.
                if (!_forceB2ValueChange && val.TotalSeconds > 3600)
                {
                    _forceB2ValueChange = true;
                    // Goes through the hour setter, whose forced branch stores 0 hours with the
                    // current minute and second.
                    SelectedHourB2 -= 1;
                    _forceB2ValueChange = false;
                    // Stores the final time with the lowered hour.
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                        new TimeSpan(SelectedHourB2, value, SelectedSecondB2));
                }
                else
                {
                    // Stored directly when forced, otherwise only if the total is within 1 to 3600
                    // s.
                    if (_forceB2ValueChange || ValidatePresetTime(SelectedHourB2, value, SelectedSecondB2))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                            new TimeSpan(SelectedHourB2, value, SelectedSecondB2));
                }

                // Shows the stored minute, so a rejected choice reverts in the view.
                RaisePropertyChanged(nameof(SelectedMinuteB2));
            }
        }

        /// <summary>
        /// Selected second for presettime B2
        /// </summary>
        public int SelectedSecondB2
        {
            // Returns only the seconds component of the B2 preset time.
            get => _project.AppSetup.B2PresetTime.Seconds;
            set
            {
                // Candidate time with the new seconds.
                var val = new TimeSpan(SelectedHourB2, SelectedMinuteB2, value);
                // On overflow the hour drops by one and minutes become 59. Trace: 1:00:00 with
                // second 45 gives 3645 s, so 0:59:45 is stored.
                if (!_forceB2ValueChange && val.TotalSeconds > 3600)
                {
                    _forceB2ValueChange = true;
                    // Forced hour change stores 0:00:00 first.
                    SelectedHourB2 -= 1;
                    // Forced minute change then stores 0:59:00.
                    SelectedMinuteB2 = 59;
                    _forceB2ValueChange = false;
                    // Final store with the new seconds.
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                        new TimeSpan(SelectedHourB2, SelectedMinuteB2, value));
                }
                else
                {
                    // Forced calls store unchecked; others must give 1 to 3600 s.
                    if (_forceB2ValueChange || ValidatePresetTime(SelectedHourB2, SelectedMinuteB2, value))
                        _projectService.UpdateAppSetup(nameof(_project.AppSetup.B2PresetTime),
                            new TimeSpan(SelectedHourB2, SelectedMinuteB2, value));
                }

                // Displays the stored seconds whether or not the input was accepted.
                RaisePropertyChanged(nameof(SelectedSecondB2));
            }
        }

        #endregion B2Setup

        #region B2AudioSetup
        /// <summary>
        /// B2AudioStreaming.
        /// </summary>
        public bool B2AudioStreaming
        {
            // Reads the stored B2AudioStream flag.
            get => _project.AppSetup.B2AudioStream;
            set
            {
                // Stored unconditionally.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.B2AudioStream), value);
                // Notifies before the ListenQuality adjustment.
                RaisePropertyChanged(nameof(B2AudioStreaming));
                // Enabling B2 streaming turns ListenQuality on if it is off; disabling leaves it
                // unchanged.
                if (B2AudioStreaming && _project.AppSetup.ListenQuality == false)
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.ListenQuality), true);
            }
        }
        #endregion B2AudioSetup

        #region T2Setup
        /// <summary>
        /// List of Exitation Values
        /// </summary>
        public IList<string> ExitationValues =>
            new List<string>
                { this[nameof(Excitation.Continuous)], this[nameof(Excitation.InterruptedNoise)] };

        /// <summary>
        /// Selected ExitationValue
        /// </summary>
        public int SelectedExitationValueIndex
        {
            get
            {
                // Continuous is index 0 and every other excitation is 1.
                return _project.AppSetup.Excitation == Excitation.Continuous ? 0 : 1;
            }
            set
            {
                // Index 0 stores Continuous and any other index stores InterruptedNoise.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.Excitation), value == 0? Excitation.Continuous : Excitation.InterruptedNoise);
                RaisePropertyChanged(nameof(SelectedExitationValueIndex));
                // The T2 trigger level and decay count enabled flags depend on Excitation, so they
                // are re-raised.
                RaisePropertyChanged(nameof(T2TriggerLevelEnabled));
                RaisePropertyChanged(nameof(T2NumberOfDecaysEnabled));
                // Continuous excitation puts the T2 mode back to Parallel; together with the T2
                // mode setter this keeps Serial paired with InterruptedNoise.
                if (_project.AppSetup.Excitation == Excitation.Continuous)
                {
                    // Assigned directly on AppSetup rather than through UpdateAppSetup, and only
                    // the T2 mode index is notified.
                    _project.AppSetup.MeasurementModeT2 = MeasurementMode.Parallel;
                    RaisePropertyChanged(nameof(SelectedT2MeasurementModeIndex));
                }
            }
        }

        /// <summary>
        /// Measurement setup T2 number of decay enabled
        /// flag.
        /// </summary>
        public bool T2NumberOfDecaysEnabled => _project.AppSetup.Excitation == Excitation.InterruptedNoise ? true : false;

        /// <summary>
        /// Number of decays
        /// </summary>
        public int T2NumberOfDecays
        {
            // Reads the stored NoOfDecays.
            get => _project.AppSetup.NoOfDecays;
            set
            {
                // Accepts 1 to 11, bounds included; anything else shows a message and the view
                // reverts.
                if (!ValidateNumber(value, 1, 11))
                {
                    RaisePropertyChanged(nameof(T2NumberOfDecays));
                    return;
                }
                // Stored as int, without conversion.
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.NoOfDecays),
                    value);
                // Notifies after the store.
                RaisePropertyChanged(nameof(T2NumberOfDecays));
            }
        }

        /// <summary>
        /// T2 trigger level enabled
        /// flag.
        /// </summary>
        public bool T2TriggerLevelEnabled => (_project.AppSetup.Excitation == Excitation.Continuous || _project.AppSetup.SourceControlT2 == SourceControlEnumeration.HardwareConnection) ? true : false;

        /// <summary>
        /// T2 trigger level.
        /// </summary>
        public double T2TriggerLevel
        {
            // Reads TriggerLevelCurrent, while the setter writes one of two stored levels chosen
            // by Excitation.
            get => _project.AppSetup.TriggerLevelCurrent;
            set
            {
                // T2 levels must lie within 50 to 120.
                if (!ValidateNumber(value, 50, 120))
                {
                    RaisePropertyChanged(nameof(T2TriggerLevel));
                    return;
                }
                    
                // InterruptedNoise writes TriggerLevelInterrupted; any other excitation writes
                // TriggerLevel.
                if (_project.AppSetup.Excitation == Excitation.InterruptedNoise)
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.TriggerLevelInterrupted), (float) value);
                else  
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.TriggerLevel), (float) value);
                // Notifies so the getter's TriggerLevelCurrent is read again.
                RaisePropertyChanged(nameof(T2TriggerLevel));
            }
        }

        /// <summary>
        /// Selected T2MeasurementMode
        /// </summary>
        public int SelectedT2MeasurementModeIndex
        {
            // Parallel is index 0 and any other mode is 1.
            get =>
                _project.AppSetup.MeasurementModeT2 == MeasurementMode.Parallel ? 0 : 1;
            set
            {
                // An unchanged index avoids the dependent updates below.
                if (value == this.SelectedT2MeasurementModeIndex)
                    return;

                // Index 0 stores Parallel and any other index stores Serial.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.MeasurementModeT2), value == 0? MeasurementMode.Parallel: MeasurementMode.Serial);
                // Serial T2 mode requires interrupted noise, so Excitation is switched over.
                if (_project.AppSetup.MeasurementModeT2 == MeasurementMode.Serial)
                {
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.Excitation), Excitation.InterruptedNoise);
                }
                // Parallel clears the T2 serial band list to an empty string.
                if (_project.AppSetup.MeasurementModeT2 == MeasurementMode.Parallel)
                {
                    _projectService.UpdateAppSetup(nameof(_project.AppSetup.T2SerialBands),
                        "");
                }
                // Excitation and bands may both have changed, so all bindings are refreshed.
                RaiseAllPropertiesChanged();
            }
        }

        /// <summary>
        /// Auto accept measurement status i.e, ticked or unticked
        /// </summary>
        public bool AutoAcceptMeasurement
        {
            // Plain pass-through flag; the setter stores and notifies without validation.
            get => _project.AppSetup.AutoAcceptMeasurement;
            set
            {
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.AutoAcceptMeasurement), value);
                RaisePropertyChanged(nameof(AutoAcceptMeasurement));
            }
        }

        /// <summary>
        /// Auto accept measurement status i.e, ticked or unticked
        /// </summary>
        public bool AutoAcceptMeasurementT2
        {
            // T2 counterpart of AutoAcceptMeasurement, stored separately.
            get => _project.AppSetup.AutoAcceptMeasurementT2;
            set
            {
                _projectService.UpdateAppSetup(
                    nameof(_project.AppSetup.AutoAcceptMeasurementT2), value);
                RaisePropertyChanged(nameof(AutoAcceptMeasurementT2));
            }
        }

        public bool T2SerialBandsEnabled => false;

        /// <summary>
        /// Selected bands as string
        /// </summary>
        public string T2SerialBands
        {
            // Shows the normalised T2 band string.
            get => _project.AppSetup.T2SerialBands;
            set
            {
                // Same normalisation as SerialBands: ", " becomes a space and the culture decimal
                // separator becomes ".". A null value throws before storing.
                var prettyvalue = value.Replace(", ", " ").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                // The normalised text is persisted.
                _projectService.UpdateAppSetup(nameof(_project.AppSetup.T2SerialBands), prettyvalue);
                // Notifies so the field shows the normalised text.
                RaisePropertyChanged(nameof(T2SerialBands));
            }
        }
        #endregion T2Setup

        /// <summary>
        /// CTOR
        /// </summary>
        public ProjectSetupMeasurementControlViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxMessenger messenger)
            : base(textProvider)
        {
            // The service must already hold a CurrentProject, because it is read right away.
            _projectService = projectService;
            // _project is fixed to the project current at construction, while some getters ask the
            // service for CurrentProject each time.
            _project = _projectService.CurrentProject;
            _messenger = messenger;
            // A weak reference with a held token keeps the subscription alive only as long as
            // this view model is alive.
            _commandToken = _messenger.Subscribe<CommandMessage>(CommandExecuter, MvxReference.Weak);
            // Notifies every property so bindings read their initial values from AppSetup.
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Callback which is called when event triggered from controls
        /// </summary>
        private void CommandExecuter(CommandMessage commandMessage)
        {
            // Only messages sent by this instance are handled, so commands from other
            // senders on the shared messenger are ignored.
            if (ReferenceEquals(commandMessage.Sender, this))
            {
                // A non-string parameter becomes null and matches neither branch.
                string sender = commandMessage.Parameter as string;

                if (sender == "LevelAboveB2NotValid")
                {
                    // The handler can run while the trigger setter that published the message is
                    // still executing. Queuing the revert to the main thread with a short delay
                    // lets that setter finish storing LevelAboveB2 first. The revert then assigns
                    // oldvalue through the setter. Trace: 0 to 1 rejected, so 1 is stored, and
                    // later 0 is assigned, which stores Level.
                    Task.Run(async () => InvokeOnMainThreadAsync(async () =>
                    {
                        await Task.Delay(1).ConfigureAwait(true);
                        // Going through the property setter stores the old type and raises its
                        // notifications; index 0 skips the order check.
                        this.SelectedL1L2TriggerTypeIndex = oldvalue;
                    })); 
                }
                else if (sender == "ImpactLevelAboveB2NotValid")
                {
                    // Same deferred revert for the impact trigger type.
                    Task.Run(async () => InvokeOnMainThreadAsync(async () =>
                    {
                        await Task.Delay(1).ConfigureAwait(true);
                        // Restores the impact index captured before the rejected change.
                        this.SelectedL1L2ImpactTriggerTypeIndex = oldImpactvalue;
                    }));
                }
            }
        }
        /// <summary>
        /// Checks that number between lower and upper bound
        /// </summary>
        /// <param name="value"> Value to be checked</param>
        /// <param name="lower">Lower boundary for number</param>
        /// <param name="upper">Upper boundary for number</param>
        /// <returns>Boolean about is value inside boundaries or not.</returns>
        private bool ValidateNumber(double value, double lower, double upper)
        {
            // Both bounds are inclusive; with 0 and 120, 120 passes and 120.5 fails.
            if (value < lower || value > upper)
            {
                // The localized "ValidateNumber" text is formatted with lower and upper as its
                // arguments.
                WriteMessage(string.Format(this["ValidateNumber"], lower, upper));
                // Callers keep the stored value and re-raise their property when this returns
                // false.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that preset time is inside boundaries.
        /// </summary>
        /// <returns>Indicates is selected time valid or not</returns>
        private bool ValidatePresetTime(int hour, int min, int sec)
        {
            // TimeSpan adds the parts, so (0, 59, 61) gives 3601 s and is rejected.
            var val = new TimeSpan(hour, min, sec);
            // Valid range is 1 to 3600 s inclusive: 1:00:00 passes, 0:00:00 fails.
            if (val.TotalSeconds < 1 || val.TotalSeconds > 3600)
                return false;
            return true;
        }

        /// <summary>
        /// Indicates is messageBox open or not.
        /// </summary>
        private bool _messageBoxOpen;

        /// <summary>
        /// Writes message to messagebox.
        /// </summary>
        private void WriteMessage(string msg)
        {
            // The flag is set around Show, so a call that arrives before Show returns shows
            // nothing.
            if (!_messageBoxOpen)
            {
                _messageBoxOpen = true;
                EnvMessageBox.Show(
                    ParentWindow,
                    msg,
                    this["Error"],
                    System.Windows.MessageBoxButton.OK,
                    PRIROLOR.Platform.Presentation.WPFStyles.BKMessageBoxIcons.Exclamation);
                // Cleared after Show returns so later failures can show their message.
                _messageBoxOpen = false;
            }
        }

        /// <summary>
        /// Call back when tbox got focus, and FieldGotFocus event is called.
        /// </summary>
        public void FieldSelected(string name)
        {
            // Passes the field name to subscribers; with none attached nothing happens.
            FieldGotFocus?.Invoke(this, new FieldGotFocusEvenArgs(name));
        }
    }
}
