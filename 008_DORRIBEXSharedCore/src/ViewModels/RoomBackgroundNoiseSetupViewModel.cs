/*
 * Shows the room background noise settings as a list of editable entries and writes changes into
 * the open project's app setup. InitializeList builds every entry from the current setup. Each
 * entry has a GetValue that opens a string selector, number editor or relative time picker, and a
 * SetValue that checks locks and ranges before calling UpdateAppSetup and UploadProjectToSlm.
 * EditValueAsync runs GetValue, passes a non-null result to SetValue, then rebuilds the whole
 * list, as Prepare and ViewAppeared also do.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross;
using MvvmCross.ViewModels;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Ba.Services;
using System.Linq;
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class RoomBackgroundNoiseSetupViewModel : BaseViewModel
    {
        /// <summary>
        /// These lists are static and refilled by every constructor call, so all instances and the
        /// static helpers share the most recently built localized lists.
        /// </summary>
        public static List<string> BottomFrequencies;
        public static List<string> TopFrequencies;
        public static List<string> Results;

        private readonly IBaProjectService _projectService;
        private readonly BKNavigationService _navigationService;
        private readonly IWebXiService _webXiService;
        private readonly IBKUserDialogs _userDialogs;

        private IMvxAsyncCommand<TextValue> _EditValueCommand;
        public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand ??= new MvxAsyncCommand<TextValue>(EditValueAsync);

        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new MvxObservableCollection<TextValue>();

        private bool _isEditing;
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }

        public RoomBackgroundNoiseSetupViewModel(
            IMvxTextProvider textProvider,
            IBaProjectService projectService,
            IMvxNavigationService navigationService,
            IWebXiService webXiService
            ) : base(textProvider)
        {
            _projectService = projectService;
            _navigationService = navigationService as BKNavigationService;
            _webXiService = webXiService;
            // TryResolve leaves _userDialogs null when no dialog service is registered; every
            // alert below is called through ?. and is then skipped.
            Mvx.IoCProvider.TryResolve(out _userDialogs);

            Name = this["RoomBackgroundNoiseSetup"];

            // The order must follow RoomBackgroundResult's numeric values, because the Result
            // entry indexes this list with the stored enum and saves the selected position back.
            Results = new List<string> { this[RoomBackgroundResult.CalculateHighestLevel.ToString()], this[RoomBackgroundResult.CalculationArithmeticAverage.ToString()], this[RoomBackgroundResult.CalculationEnergeticAverage.ToString()] };

            BottomFrequencies = new List<string>();
            // Bottom band labels come from descriptors 0 to 3 and top band labels from descriptors
            // 7 to 9, both built with the same two further arguments.
            for (var frequencyDescriptor = 0; frequencyDescriptor < 4; frequencyDescriptor++)
                BottomFrequencies.Add(AxisDescriptor.FrequencyFromDescriptors(frequencyDescriptor, 4, 1));
            TopFrequencies = new List<string>();
            for (var frequencyDescriptor = 7; frequencyDescriptor <= 9; frequencyDescriptor++)
                TopFrequencies.Add(AxisDescriptor.FrequencyFromDescriptors(frequencyDescriptor, 4, 1));
        }

        public override void Prepare()
        {
            var ixvolio = Mvx.IoCProvider.Resolve<IIxvolioService>();

            // Stop reconnecting
            ixvolio.StopReconnect();
            InitializeList();
        }

        #region FrequencyBands

        /// <summary>
        /// Bottom labels start at descriptor 0, so the stored setting and the list index are the
        /// same number.
        /// </summary>
        public static int CurrentBottomFrequencyIndex(IProject project) => project.AppSetup.RoomBckBottomFrequency;      
        public static int NewBottomFrequencyIndex(int valueIndex) => valueIndex;
    
        /// <summary>
        /// Top labels start at descriptor 7, so a stored 8 is list index 1. NewTopFrequencyIndex
        /// adds the 7 back when a selection is saved.
        /// </summary>
        public static int CurrentTopFrequencyIndex(IProject project) => project.AppSetup.RoomBckTopFrequency - 7;
        public static int NewTopFrequencyIndex(int valueIndex) => valueIndex + 7;

        #endregion FrequencyBands

        #region ResultOptions

        /// <summary>
        /// Builds a new list of enum names, not localized text, on each access. Its order must
        /// match RoomBackgroundResultParameter's numeric values, because the entry below indexes it
        /// with the stored value and saves the selection's position.
        /// </summary>
        public static List<string> ResultParameters => new List<string> {
                    RoomBackgroundResultParameter.NC.ToString(),
                    RoomBackgroundResultParameter.NR.ToString(),
                    RoomBackgroundResultParameter.RC.ToString(),
                    RoomBackgroundResultParameter.NCB.ToString(),
                    RoomBackgroundResultParameter.LAeq.ToString(),
                };

        #endregion ResultOptions


        /// <summary>
        /// Replaces TextValues with a new collection rather than updating items. The change
        /// notification at the end is what lets a bound view pick up the rebuilt entries.
        /// </summary>
        private void InitializeList()
        {
            // appSetup falls back to the default setup when no project is open. The entries below
            // read their initial values from it.
            var appSetup = _projectService.CurrentProject?.AppSetup ?? _projectService.DefaultProjectAppSetup;

            TextValues = new MvxObservableCollection<TextValue>()
            {
                new TextValue()
                {
                    Name = this["MeasurementPlanPlannedMeasurement"],
                    ValueType = typeof(string),
                    Values = new List<string>()
                    {
                        this["On"],
                        this["Off"],
                    },
                    Value = appSetup.RoomBckplannedMeasurements
                    ? this["On"]
                    : this["Off"],
                    Description = this["MeasurementPlanPlannedMeasurementDescription"],
                    Disabled = false,
                    SetValue = value =>
                    {
                        if (value is string s)
                        {
                            // The setting is on when the chosen string's position in this entry's
                            // list equals ToggleState.On; any other position, including −1 for a
                            // string not in the list, means off. The entry is found by its
                            // localized name in the live collection.
                            var newBoolValue = TextValues.First(t => t.Name == this["MeasurementPlanPlannedMeasurement"]).Values.IndexOf(s) == (int)ToggleState.On;

                            // A choice equal to the stored value does nothing.
                            if (newBoolValue != _projectService.CurrentProject.AppSetup.RoomBckplannedMeasurements)
                            {
                                // Once any room background measurement exists, this switch is
                                // locked: the user gets an alert and the setup stays unchanged.
                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(x => x.Function == SuppFunc.RoomBackground))
                                {
                                    AlertConfig alertConfig = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedAlreadyMeasurements"],
                                        OkText = this["OK"]
                                    };
                                    _userDialogs?.Alert(alertConfig);
                                }
                                else
                                {
                                    // Stores the value, uploads the project, then reloads its
                                    // calculated averages, so the averages are read after the new
                                    // setting is in place.
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomBckplannedMeasurements), newBoolValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                }

                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens a selector over this entry's strings with the current one
                        // preselected. The chosen string goes back to EditValueAsync, which
                        // ignores null.
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description,
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue()
                {
                    Name = this["MeasurementControlBckNoOfMicPositions"],
                    Disabled = !appSetup.RoomBckplannedMeasurements,
                    Value = appSetup.RoomBckb2NoOfMic.ToString(),
                    ValueType = typeof(int),
                    Description = this["MeasurementControlB2NoOfMicPositionsDescription"],
                    SetValue = value =>
                    {
                        // While planned measurements are off, changing the microphone count is
                        // refused with an alert, matching the Disabled flag set from the setup.
                        if (_projectService.CurrentProject.AppSetup.RoomBckplannedMeasurements == false)
                        {
                            AlertConfig alertConfig = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedNotPlanned"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(alertConfig);
                        }
                        else if (int.TryParse(value?.ToString(), out var number) && number >= 1 && number <= 10)
                        {
                            // Only whole numbers from 1 to 10 get here; other input is dropped
                            // without a message. An unchanged count returns before the lock check.
                            if (number == _projectService.CurrentProject.AppSetup.RoomBckb2NoOfMic) return; 

                            // The count may not drop below a position already measured. With room
                            // background measurements at position 5, lowering the count to 4 is
                            // refused, while 5 or more is allowed.
                            if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == SuppFunc.RoomBackground && m.Position > number))
                            {
                                AlertConfig alertConfig = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(alertConfig);
                                return;
                            }

                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomBckb2NoOfMic), number);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            // After storing and uploading, the project is flagged as having a
                            // changed plan and gets a new MeasurementPlan built from the updated
                            // setup.
                            _projectService.CurrentProject.MeasurementPlanChanged = true;
                            _projectService.CurrentProject.AppSetup.MeasurementPlan = new MeasurementPlan(_projectService.CurrentProject, _projectService.CurrentProject.AppSetup);
                        }
                    },
                    GetValue = async (value) => 
                    {
                        // The entry's current text is the editor's starting value.
                        var originalValue = value.Value;
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                                new TextEditorViewModelParameter(
                                    originalValue,
                                    value.ValueType,
                                    value.Name,
                                    value.Description,
                                   input =>
                                    {
                                       // This feedback function gives a message for non-numbers
                                       // and for numbers outside 1 to 10, and an empty string for
                                       // valid input.
                                       if (!int.TryParse(input, out var inputAsInt))
                                           return this["NotAValidNumber"];
                                       else if (inputAsInt < 1 || inputAsInt > 10)
                                           return $"{string.Format(this["NumberShouldBeInRange"], 1, 10)}";
                                       else
                                           return "";
                                    })
                            ).ConfigureAwait(false);
                    }
                },
                new TextValue()
                {
                    Name = this["MeasurementControlB2MeasurementTime"],
                    Value = appSetup.RoomBckB2MeasurementTime == MeasurementTime.Preset ? this["Preset"] : this["Free"],
                    Values = new List<string>
                    {
                        this["Preset"],
                        this["Free"]
                    },
                    ValueType = typeof (string),
                    Description = this["MeasurementControlMeasurementTimeDescription"],
                    SetValue = async value =>
                    {
                        if (value is string SelectedString)
                        {
                            // Position 0 means Preset; any other position, including −1 for an
                            // unknown string, means Free.
                            int index = TextValues.First(t => t.Name == this["MeasurementControlB2MeasurementTime"]).Values.IndexOf(SelectedString);
                            var newValue = index == 0 ? MeasurementTime.Preset : MeasurementTime.Free;

                            if (newValue != _projectService.CurrentProject.AppSetup.RoomBckB2MeasurementTime)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomBckB2MeasurementTime), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // When a room background measurement is the current test, the BA
                                // setup is applied again through the WebXi service so the new time
                                // takes effect for it.
                                if (_projectService.CurrentProject.CurrentTestType == SuppTask.RoomBckMeasurement)
                                    await _webXiService.ApplyBASetupAsync(default, true).ConfigureAwait(false);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                       return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description,
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue()
                {
                    Name = this["MeasurementControlB2PresetTime"],
                    Description = this["SourceControlB2PresetTimeDescription"],
                    Disabled = appSetup.RoomBckB2MeasurementTime == MeasurementTime.Free,
                    Value = (_projectService?.CurrentProject?.AppSetup?.RoomBckB2PresetTime ?? TimeSpan.FromSeconds(30)).ToString(),
                    ValueType = typeof(string),
                    SetValue = async value =>
                    {
                        // While measurement time is Free, a preset time can't be set: the user
                        // gets an alert and the method returns.
                        if (_projectService.CurrentProject.AppSetup.RoomBckB2MeasurementTime == MeasurementTime.Free)
                        {
                            AlertConfig alertConfig = new AlertConfig
                            {
                                Title = this["Error"],
                                Message = this["SettingLockedPresetTimeNotPermitted"],
                                OkText = this["OK"]
                            };
                            _userDialogs?.Alert(alertConfig);
                            return;
                        }
                        // The picker returns whole seconds as a string, so 2 minutes 5 seconds
                        // arrives as "125" and is stored as TimeSpan.FromSeconds(125). Text that
                        // doesn't parse changes nothing.
                        if (_projectService?.CurrentProject?.AppSetup is not null && int.TryParse(value?.ToString(), out var newPresetTimeInSeconds))
                        {
                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomBckB2PresetTime), TimeSpan.FromSeconds(newPresetTimeInSeconds));
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            if (_projectService.CurrentProject.CurrentTestType == SuppTask.RoomBckMeasurement)
                                await _webXiService.ApplyBASetupAsync(default, true).ConfigureAwait(false);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens the relative time picker with an upper bound of 3600 seconds (one
                        // hour), a step of 1, and the stored preset time, or 30 seconds, as the
                        // starting span. The picker reads the bound as seconds because the unit is
                        // ValueUnit.Time, not Days.
                        return await _navigationService.Navigate<RelativeTimePickerEditorViewModel, RelativeTimePickerEditorViewModelParameter, string>(
                            new RelativeTimePickerEditorViewModelParameter(
                                 (int)TimeSpan.FromHours(1).TotalSeconds,
                                 1,
                                 ValueUnit.Time,
                                 _projectService?.CurrentProject?.AppSetup?.RoomBckB2PresetTime ?? TimeSpan.FromSeconds(30),
                                 value.ValueType,
                                 value.Name,
                                 value.Description,
                                 input =>
                                 {
                                     if (int.TryParse(input, out var inputAsInt))
                                     {
                                         // Zero or negative seconds give an error text that keeps
                                         // the picker from closing.
                                         if (TimeSpan.FromSeconds(inputAsInt).TotalSeconds <= 0) return this["ValueHasToBeGreaterThanZero"];
                                     }
                                     // Null feedback counts as valid, because the picker can close
                                     // whenever its feedback is null or empty. Text that doesn't
                                     // parse also ends here.
                                     return null;
                                 })
                            ).ConfigureAwait(false);
                    }
                },
                new TextValue()
                {
                    Name = this["ResultParameter"],
                    ValueType = typeof(string),
                    Values = ResultParameters,
                    Value = ResultParameters[(int)(appSetup.RoomsBckResultParameter)],
                    Description = this["RoomsBckCalculationsResultParameterDescription"],
                    Disabled = false,
                    SetValue = value =>
                    {
                        if (value is string s)
                        {
                            // The stored value is the selection's position in ResultParameters,
                            // written as an int; an unchanged position does nothing.
                            var newValue = TextValues.First(t => t.Name == this["ResultParameter"]).Values.IndexOf(s);

                            if (newValue != (int)_projectService.CurrentProject.AppSetup.RoomsBckResultParameter)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomsBckResultParameter), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // A changed result parameter is followed by a reload of the
                                // project's calculated averages after the upload.
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description,
                            }).ConfigureAwait(false);
                    }
                },
                new TextValue()
                {
                    Name = this["Result"],
                    ValueType = typeof(string),
                    Values = Results,
                    Value = Results[(int)(appSetup.RoomsBckResult)],
                    Description = this["RoomsBckCalculationsResultDescription"],
                    Disabled = false,
                    SetValue = value =>
                    {
                        if (value is string s)
                        {
                            // Works like the result parameter entry, using the position in the
                            // localized Results list.
                            var newValue = TextValues.First(t => t.Name == this["Result"]).Values.IndexOf(s);

                            if (newValue != (int)_projectService.CurrentProject.AppSetup.RoomsBckResult)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.RoomsBckResult), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description,
                            }).ConfigureAwait(false);
                    }
                },
            };

            RaisePropertyChanged(nameof(TextValues));
        }

        private async Task EditValueAsync(TextValue value)
        {
            // An entry named "SegmentControl" is not edited here.
            if (value.Name == "SegmentControl") return; // Ignore segment control

            // GetValue waits for the editor to close. A null result leaves the setup unchanged.
            var result = await value.GetValue(value).ConfigureAwait(false);
            if (result == null) return;

            value.SetValue(result);
            // The list is rebuilt after every accepted edit, so values, choices and Disabled flags
            // match the setup as SetValue left it.
            InitializeList();
        }

        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // Rebuilding each time the view appears reads the app setup again, so values changed
            // elsewhere are shown when the view returns.
            InitializeList();
        }

    }
}
