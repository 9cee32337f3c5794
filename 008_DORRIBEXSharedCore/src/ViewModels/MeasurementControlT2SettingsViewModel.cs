/*
 * Presents the project's T2 measurement-control settings as a list of editable rows and writes
 * each change back to the project and the instrument. Prepare, and every completed edit, call
 * InitializeList, which rebuilds the rows from the current project's AppSetup and partition. Each
 * row pairs a GetValue, which opens a selector or text editor, with a SetValue that checks locks,
 * stores the result through UpdateAppSetup and uploads the project with UploadProjectToSlm.
 * Several settings depend on each other: serial mode requires interrupted noise, impulsive
 * excitation forces parallel mode, and existing T2 or LF_t2 measurements lock the excitation. Some
 * changes also reapply the BA setup, on this instrument alone or on it and a non-master instrument
 * together.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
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
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Holds the settings rows in TextValues; EditValueCommand runs one edit per invocation through
    /// EditValueAsync. The view model closes itself when its view disappears, unless an edit is in
    /// progress.
    /// </summary>
    public class MeasurementControlT2SettingsViewModel : BaseViewModel
    {
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IWebXiService _webXi;
        private readonly IMvxMessenger _messenger;

        private bool _isEditing;
        /// <summary>
        /// True only while EditValueAsync waits for a row's editor to return. This lets
        /// ViewDisappearing tell apart opening an editor and leaving the screen.
        /// </summary>
        private bool _isEditingValue;

        /// <summary>
        /// Set to true in Prepare and not changed anywhere else in this class.
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        private IMvxAsyncCommand<TextValue> _EditValueCommand;

        /// <summary>
        /// The command is created on first access and then cached, so every binding gets the same
        /// instance.
        /// </summary>
        public IMvxAsyncCommand<TextValue> EditValueCommand =>
            _EditValueCommand ??= new MvxAsyncCommand<TextValue>(EditValueAsync);

        /// <summary>
        /// InitializeList replaces this collection as a whole rather than changing its items. The
        /// auto-property does not notify on its own, so InitializeList raises the change itself.
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new();

        public MeasurementControlT2SettingsViewModel(IMvxTextProvider textProvider,
            IBaProjectService projectService,
            IMvxNavigationService navigationService,
            IWebXiService webXi,
            IMvxMessenger mvxMessenger) :
            base(textProvider)
        {
            // The as cast yields null when the injected service is not a BKNavigationService, and
            // every GetValue navigates through this field.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            // TryResolve leaves _userDialogs null when no implementation is registered, which is
            // why the alerts call it with the null-conditional operator.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _webXi = webXi;
            _messenger = mvxMessenger;
        }

        /// <summary>
        /// Builds the rows before the view binds to them and sets Name to the localized text for
        /// this screen.
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementControlT2"];
        }

        /// <summary>
        /// Reads the current project on each call, so calling it after an edit refreshes every
        /// Value, Disabled flag and serial band choice. SetValue handlers find their own row by its
        /// localized Name, so row names must stay distinct.
        /// </summary>
        private void InitializeList()
        {
            (string t2SerialBandsStr, List<string> t2SerialBandsList) = _projectService.CurrentProject.CreateFrequencyList(_projectService.CurrentProject.CurrentPartition.T2SerialBands);

            TextValues = new MvxObservableCollection<TextValue>
            {
                new TextValue
                {
                    // Value maps enum value 0 to Impulsive and any other value to
                    // InterruptedNoise. SetValue relies on Values listing the two texts in that
                    // same order.
                    Name = this["MeasurementControlT2Excitation"],
                    ValueType = typeof(string),
                    Values = new List<string>() { this["Impulsive"], this["InterruptedNoise"] },
                    Value = ((int)_projectService.CurrentProject.AppSetup.Excitation == 0) ? this["Impulsive"] : this["InterruptedNoise"],
                    Description = this["ExcitationDescription"],
                    SetValue = async (value) =>
                    {
                        if (value is string selectedString)
                        {
                            // The selected text's position in Values becomes the enum value:
                            // Impulsive at index 0 gives 0, the value that Value shows as
                            // Impulsive.
                            Excitation newExcitation = (Excitation)TextValues.First(t => t.Name == this["MeasurementControlT2Excitation"]).Values.IndexOf(selectedString);
                            if (newExcitation != _projectService.CurrentProject.AppSetup.Excitation)
                            {
                                // Excitation is locked once the project holds any T2 or LF_t2
                                // measurement. In that case only an alert is shown and nothing is
                                // stored.
                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(c => c.Function == SuppFunc.T2 || c.Function == SuppFunc.LF_t2))
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyT2"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    // Store, then upload the whole project, then reapply the BA
                                    // setup with force. The upload therefore carries the new
                                    // excitation and any forced mode change.
                                    _projectService.UpdateAppSetup("Excitation", newExcitation);
                                    // Serial mode only goes together with interrupted noise,
                                    // because the mode row sets interrupted noise when switching
                                    // to Serial. Choosing Impulsive therefore forces Parallel.
                                    if (newExcitation == Excitation.Impulsive) _projectService.UpdateAppSetup("MeasurementModeT2", MeasurementMode.Parallel);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens a string selector preloaded with the row's choices and current
                        // text. A null result makes EditValueAsync skip SetValue and leave the
                        // settings as they are.
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlT2NumberOfDecays"],
                    Value=_projectService.CurrentProject.AppSetup.NoOfDecays.ToString(),
                    ValueType = typeof(int),
                    Disabled=_projectService.CurrentProject.AppSetup.Excitation != Excitation.InterruptedNoise,
                    Description =  this["MeasurementControlT2NumberOfDecaysDescription"],
                    SetValue = async (value) =>
                    {
                        // Accepts only whole numbers from 1 to 11, the same range the editor's
                        // validator enforces. For example "5" is stored, while "0" or "12" is
                        // ignored, and an unchanged count skips the upload.
                        if (value != null && Int32.TryParse(value.ToString(), out int number) && number>=1 && number<=11)
                        {
                            if (number != _projectService.CurrentProject.AppSetup.NoOfDecays)
                            {
                                // The row is Disabled unless excitation is interrupted noise. This
                                // check repeats that condition and shows an alert instead of
                                // storing.
                                if (_projectService.CurrentProject.AppSetup.Excitation != Excitation.InterruptedNoise)
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotInterrupted"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup("NoOfDecays", number);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        string originalValue = value.Value;
                        // The validator returns a localized error text for bad input, and returns
                        // "" once both the parse and the 1..11 range check pass.
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input =>
                        {
                            if (!int.TryParse(input, out int number))
                                return this["NotAValidNumber"];
                            if (number < 1 || number > 11)
                                return string.Format(this["NumberShouldBeInRange"], 1, 11);
                            return "";
                        })).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlAutoAcceptMeasurements"],
                    Value = _projectService.CurrentProject.AppSetup.AutoAcceptMeasurementT2 ? this["On"] : this["Off"],
                    Values = new List<string>() { this["On"], this["Off"] },
                    ValueType = typeof(bool),
                    Description = this["MeasurementControlAutoAcceptMeasurementsDescription"],
                    SetValue = async (value) =>
                    {
                        // Any result other than the localized On text, including Off, counts as
                        // false.
                        bool boolean = value.ToString() == this["On"];
                        if (boolean != _projectService.CurrentProject.AppSetup.AutoAcceptMeasurementT2)
                        {
                            // Unlike excitation or trigger level, this change is only stored and
                            // uploaded; the BA setup is not reapplied.
                            _projectService.UpdateAppSetup("AutoAcceptMeasurementT2", boolean);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlT2TriggerLevel"],
                    Value=_projectService.CurrentProject.AppSetup.TriggerLevelCurrent.ToString()+" dB",
                    ValueType = typeof(float),
                    Disabled=_projectService.CurrentProject.AppSetup.Excitation == Excitation.InterruptedNoise
                    && _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio,
                    Description =  this["MeasurementControlT2TriggerLevelDescription"],
                    SetValue = async (value) =>
                    {
                        // The row shows the level with a " dB" suffix, so the suffix is stripped
                        // before parsing. For example "85 dB" parses to 85 and is accepted, since
                        // only 50..120 is allowed.
                        if (value != null && float.TryParse(value.ToString().Replace(" dB", ""), out float number) && number>=50 && number <=120)
                        {
                            if (number != _projectService.CurrentProject.AppSetup.TriggerLevelCurrent)
                            {
                                // With interrupted noise and Ixvolio source control, the trigger
                                // level is locked. The same condition sets Disabled on this row.
                                if (_projectService.CurrentProject.AppSetup.Excitation == Excitation.InterruptedNoise
                                    && _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Ixvolio)
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotImpulsiveOrManual"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    // The level goes to the field for the active excitation:
                                    // TriggerLevelInterrupted for interrupted noise, TriggerLevel
                                    // otherwise. The row's Value is read again from
                                    // TriggerLevelCurrent when the list is rebuilt.
                                    if (_projectService.CurrentProject.AppSetup.Excitation == Excitation.InterruptedNoise)
                                        _projectService.UpdateAppSetup("TriggerLevelInterrupted", number);
                                    else
                                        _projectService.UpdateAppSetup("TriggerLevel", number);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Removes the display suffix so the editor starts from a bare number such
                        // as "85", which its float validator can parse.
                        string originalValue = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input =>
                        {
                            if (!float.TryParse(input, out float db))
                                return this["NotAValidNumber"];
                            if (db < 50 || db > 120)
                                return string.Format(this["NumberShouldBeInRange"], 50, 120);
                            return "";
                        })).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlT2MeasurementMode"],
                    Values = new List<string>() { this["Parallel"], this["Serial"] },
                    Value = ((int)_projectService.CurrentProject.AppSetup.MeasurementModeT2 == 0 ? this["Parallel"] : this["Serial"]),
                    ValueType = typeof(string),
                    Description = this["T2MeasurementModeDescription"],
                    SetValue = async (value) =>
                    {
                        if (value is string SelectedString)
                        {
                            // Index 0 in Values is Parallel; any other index maps to Serial.
                            int index = TextValues.First(t => t.Name == this["MeasurementControlT2MeasurementMode"]).Values.IndexOf(SelectedString);
                            MeasurementMode newValue = (index == 0) ? MeasurementMode.Parallel : MeasurementMode.Serial;
                            if (newValue != _projectService.CurrentProject.AppSetup.MeasurementModeT2)
                            {
                                // Going Serial also forces interrupted noise, so it is refused
                                // under the excitation row's rule: excitation is not yet
                                // interrupted noise and T2 or LF_t2 measurements exist. When
                                // excitation is already interrupted noise, the switch is allowed
                                // whatever measurements exist.
                                if (newValue == MeasurementMode.Serial && _projectService.CurrentProject.AppSetup.Excitation != Excitation.InterruptedNoise
                                    && _projectService.CurrentProject.MeasurementsMetadata.Any(c => c.Function == SuppFunc.T2 || c.Function == SuppFunc.LF_t2))
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyT2"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                    // Leaves without storing anything. EditValueAsync still
                                    // rebuilds the list, which then shows the unchanged mode.
                                    return;
                                }
                                _projectService.UpdateAppSetup("MeasurementModeT2", newValue);
                                // Serial sets interrupted noise as well. Parallel uses no serial
                                // bands, so the band string is cleared in both AppSetup and the
                                // current partition, and CurrentSerialBand goes back to 0.
                                if (newValue == MeasurementMode.Serial)
                                    _projectService.UpdateAppSetup("Excitation", Excitation.InterruptedNoise);
                                else if (newValue == MeasurementMode.Parallel)
                                {
                                    _projectService.UpdateAppSetup("T2SerialBands", "");
                                    _projectService.CurrentProject.CurrentPartition.T2SerialBands = "";
                                    _projectService.CurrentProject.CurrentSerialBand = 0;
                                }
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // Only a switch to Serial reapplies the BA setup; a switch to
                                // Parallel is only stored and uploaded.
                                if (newValue == MeasurementMode.Serial)
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlSerialBands"],
                    ValueType = typeof(string),
                    Values=t2SerialBandsList,
                    Value = t2SerialBandsStr,
                    Description = this["MeasurementControlSerialBandsDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.MeasurementModeT2 == MeasurementMode.Parallel,
                    SetValue = value =>
                    {
                        if (value is string hz)
                        {
                            // Normalizes the selector's text to space-separated bands with "." as
                            // the decimal point. The order of the two replacements matters. In a
                            // culture whose decimal separator is ",", "31,5, 63" first becomes
                            // "31,5 63" and then "31.5 63". Swapping them would turn the list
                            // separator into a decimal point.
                            string newValue = hz.Replace(", ", " ").Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                            // A null band string counts as empty, so an empty selection on a
                            // partition without bands is treated as no change.
                            string originalBands = _projectService.CurrentProject.CurrentPartition.T2SerialBands ?? "";
                            if (newValue != originalBands)
                            {
                                // The row is Disabled in Parallel mode; this repeats that lock and
                                // shows an alert instead of storing.
                                if (_projectService.CurrentProject.AppSetup.MeasurementModeT2 == MeasurementMode.Parallel)
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedNotSerial"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    // GetSerialBand maps each space-separated entry to a band
                                    // number, and entries it maps to 0 are dropped from both the
                                    // old and the new set.
                                    IEnumerable<int> bands = originalBands.Split(' ').Select(f => _projectService.CurrentProject.AppSetup.GetSerialBand(f)).Where(m => m != 0);
                                    IEnumerable<int> newBands = newValue.Split(' ').Select(f => _projectService.CurrentProject.AppSetup.GetSerialBand(f)).Where(m => m != 0);
                                    // Bands present before and missing now. These LINQ queries are
                                    // lazy and are evaluated again each time the measurement
                                    // filter and the name loop enumerate them.
                                    IEnumerable<int> removedBands = bands.Where(o => !newBands.Contains(o));
                                    // Only T2 measurements on a removed band are collected here;
                                    // LF_t2 measurements are not checked by this filter.
                                    var measurements = _projectService.CurrentProject.MeasurementsMetadata.Where(m => m.Function == SuppFunc.T2 && removedBands.Contains(m.SerialBand)).ToList();
                                    if (measurements.Count>0)
                                    {
                                        // Joins the display names of the removed bands that hold
                                        // measurements, separated by ", "; removed bands without
                                        // measurements are left out of the text.
                                        string nr = "";
                                        foreach (int band in removedBands)
                                        {
                                            if (measurements.Any(m => m.SerialBand == band))
                                                nr += (string.IsNullOrEmpty(nr) ? "" : ", ") + _projectService.CurrentProject.AppSetup.GetSerialBandName(band);
                                        }
                                        // The change waits for the user's choice. Delete detaches
                                        // every listed measurement and then stores and uploads the
                                        // new bands; Cancel carries no action, so the bands stay
                                        // as they were.
                                        ActionSheetConfig config = new ActionSheetConfig()
                                        {
                                            Title = string.Format(GetText("RequiresDeleteOfMeasurements"), nr),
                                            Cancel = new ActionSheetOption(GetText("Cancel")),
                                            Destructive = new ActionSheetOption(GetText("Delete"), () =>
                                            {
                                                foreach (var m in measurements)
                                                {
                                                    _projectService.CurrentProject.DetachMeasurementFromProject(m, false);
                                                }
                                                _projectService.UpdateAppSetup("T2SerialBands", newValue);
                                                _projectService.CurrentProject.CurrentPartition.T2SerialBands = newValue;
                                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                            })
                                        };
                                        _userDialogs.ActionSheet(config);
                                    }
                                    else
                                    {
                                        // No measurements lie on removed bands, so the bands are
                                        // stored at once. AppSetup and the current partition both
                                        // hold the band string and are set together before the
                                        // upload.
                                        _projectService.UpdateAppSetup("T2SerialBands", newValue);
                                        _projectService.CurrentProject.CurrentPartition.T2SerialBands = newValue;
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                       // Same selector pattern as the other rows, but it uses the serial band
                       // selector in T2Setup mode with the band list built by CreateFrequencyList.
                       return await _navigationService.Navigate<SerialBandsSelectorViewModel, SerialBandsSelectorViewModelPrepare, string>(new SerialBandsSelectorViewModelPrepare
                       {
                           Strings = value.Values,
                           SelectedString = value.Value,
                           Title = value.Name,
                           Description = value.Description,
                           SerialBandsMode = SerialBandsModes.T2Setup
                        }).ConfigureAwait(false);
                    }
                },

                new TextValue
                {
                    Name = this["MeasurementControlT2Reuse"],
                    ValueType = typeof(string),
                    Values=new List<string>() { this["Automatic"],this["On"], this["Off"] },
                    Value = (int)_projectService.CurrentProject.AppSetup.ReUseT2 == 0 ? this["Automatic"] :
                    _projectService.CurrentProject.AppSetup.ReUseT2 == ReUseMode.On ? this["On"] : this["Off"],
                    Description =  this["T2ReuseDescription"],
                    SetValue = value =>
                    {
                        if (value is string s)
                        {
                            // The position in Values becomes the ReUseMode. Automatic at index 0
                            // matches Value's mapping of enum value 0 to Automatic.
                            ReUseMode newValue = (ReUseMode)TextValues.First(t => t.Name == this["MeasurementControlT2Reuse"])
                                .Values.IndexOf(s);

                            if (newValue != _projectService.CurrentProject.AppSetup.ReUseT2)
                            {
                                // With planned measurements only On is refused; switching between
                                // Automatic and Off is still allowed.
                                if (_projectService.CurrentProject.AppSetup.PlannedMeasurements && newValue == ReUseMode.On)
                                {
                                    // You can't turn on reuse if it is a planned measurement
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedPlannedNotPermitted"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                else
                                {
                                    _projectService.UpdateAppSetup("ReUseT2", newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    // LoadCalculatedAverages runs for the project only after the
                                    // new mode has been stored and uploaded.
                                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["MeasurementControlT2PositionMeasureType"] ?? "",
                    Values=new List<string>() { this["OneInstrument"],this["TwoInstruments"] },
                    Value = (int)_projectService.CurrentProject.AppSetup.T2PositionMeasureType == 0 ? this["OneInstrument"] : this["TwoInstruments"],
                    Description = string.Format(this["MeasurementControlPositionMeasureTypeDescription"], SuppFunc.T2),

                    SetValue = async (value) =>
                    {
                        // The "is var" pattern always matches, so only the string test can fail.
                        // The index then becomes the PositionMeasureType, with OneInstrument at 0.
                        if (value is string selectedString && TextValues.First(t => t.Name == this["MeasurementControlT2PositionMeasureType"])
                             .Values.IndexOf(selectedString) is var indexNew)
                        {
                            PositionMeasureType newValue = (PositionMeasureType)indexNew;
                            if (newValue != _projectService.CurrentProject.AppSetup.T2PositionMeasureType)
                            {
                                // The instrument count only triggers a warning. When the resolved
                                // multi-instrument service does not count exactly two, the alert
                                // is shown and the setting is still stored below.
                                if (Mvx.IoCProvider.Resolve<IMultiWebXiService>().Count() != 2 && newValue == PositionMeasureType.TwoInstruments)
                                {
                                    AlertConfig config = new AlertConfig
                                    {
                                        Title = this["Warning"],
                                        Message = this["SettingWarningOnlyMultiInstrumentPositions"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(config);
                                }
                                _projectService.UpdateAppSetup("T2PositionMeasureType", newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                // Published after the BA setup has been applied. It names T2 and
                                // whether two instruments are now used.
                                _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, SuppFunc.T2, (newValue == PositionMeasureType.TwoInstruments), false));
                            }
                        }
                    },

                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);
                    }
                }
        };

            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// Reapplies the BA setup with force. It applies it on both this view model's instrument
        /// and the first non-master instrument when both a project and a non-master exist;
        /// otherwise it applies it only on this view model's instrument, awaiting the result.
        /// </summary>
        private async Task ApplyMultipleInstrumentBASetupAsync()
        {
            // Each registered instrument service is viewed as an IWebXiService so it can be
            // filtered by IsMaster.
            IEnumerable<IWebXiService> multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>().Cast<IWebXiService>();
            IProject project = _projectService.CurrentProject;
            IWebXiService slaveWebXi = multiwebxi.FirstOrDefault(w => !w.IsMaster);

            if (project is not null && slaveWebXi is not null)
            {
                // Both ApplyBASetupAsync calls start as the array is built, so the two instruments
                // are set up at the same time.
                Task[] tasks =
                {
                    _webXi.ApplyBASetupAsync(force: true),
                    slaveWebXi.ApplyBASetupAsync(force: true)
                };

                Task.Run(() => Task.WhenAll(tasks)).ConfigureAwait(false);
            }

            else
                _ = await _webXi.ApplyBASetupAsync(force: true).ConfigureAwait(false);
        }

        /// <summary>
        /// The view also disappears while EditValueAsync shows an editor. It closes only when no
        /// edit is running, which keeps this view model alive to receive the editor's result. The
        /// close runs on a separate task.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (!_isEditingValue)
                _ = Task.Run(CloseViewAsync);
        }

        /// <summary>
        /// Closes this view model through the navigation service; ViewDisappearing starts this
        /// without waiting for it.
        /// </summary>
        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one edit: GetValue shows the row's editor, SetValue checks and stores the result,
        /// and InitializeList rebuilds every row from the project. For example, picking Serial in
        /// the mode row sets interrupted noise, so the rebuilt decay-count row and serial-bands row
        /// are no longer Disabled.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            // Set before the editor opens so the ViewDisappearing it causes does not close this
            // screen, and cleared as soon as the editor returns.
            _isEditingValue = true;
            object? result = await value.GetValue(value).ConfigureAwait(false);
            _isEditingValue = false;
            // A null result leaves settings and rows untouched, with no SetValue call and no
            // rebuild.
            if (result == null) return;
            value.SetValue(result);
            // Rebuilding after every accepted result picks up values that SetValue changed on
            // other rows too, such as a forced measurement mode or cleared serial bands.
            InitializeList();
        }
    }
}
