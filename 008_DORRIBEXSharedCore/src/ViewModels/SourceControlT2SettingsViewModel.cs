/*
 * Builds and runs a settings page for T2 source control, shown as a list of editable rows covering
 * source type, noise type, escape time, build-up time, output level and power compensation. Each
 * row carries a GetValue delegate, which opens a selector or text editor page, and a SetValue
 * delegate, which writes the result into the current project's AppSetup and uploads the project.
 * EditValueAsync chains the two and then rebuilds the whole list, so each row's Value and Disabled
 * state are read again from the stored setup. Changing the source type while the current function
 * is T2 also re-applies the BA setup on one or two instruments. Leaving the page closes it, unless
 * a value editor is open.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;
using DORRIBEX.Shared.Core.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The page reads and writes only _projectService.CurrentProject.AppSetup, so that project and
    /// its AppSetup must be set before Prepare runs.
    /// </summary>
    public class SourceControlT2SettingsViewModel : BaseViewModel
    {
        #region Member Variables
        /// <summary>
        /// We need access to some custom functions in BKNavigationService
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs _userDialogs;

        /// <summary>
        /// Receives the BA setup on its own when there is only one instrument, and alongside the
        /// first non-master instrument otherwise.
        /// </summary>
        private readonly IWebXiService _webXi;

        /// <summary>
        /// This is true while editing the list
        /// </summary>
        private bool _isEditing;

        /// <summary>
        /// Tells if we are currently editing a value 
        /// </summary>
        private bool _isEditingValue;

        #endregion Member Variables

        #region Public Properties

        /// <summary>
        /// True while the list is being edited
        /// </summary>
        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        /// <summary>
        /// The list that is showed in the view
        /// </summary>
        public MvxObservableCollection<TextValue> TextValues { get; private set; } = new MvxObservableCollection<TextValue>();

        #endregion Public Properties

        #region Commands

        /// <summary>
        /// Created on first access and then reused, so bindings always see the same command
        /// instance.
        /// </summary>
        private IMvxAsyncCommand<TextValue> _EditValueCommand;

        public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<TextValue>(EditValueAsync));

        #endregion Commands

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="textProvider"></param>
        /// <param name="projectService"></param>
        /// <param name="navigationService"></param>
        /// <param name="userDialogs"></param>
        /// <param name="webXi"></param>
        public SourceControlT2SettingsViewModel(
            IMvxTextProvider textProvider,
            IBaProjectService projectService,
            IMvxNavigationService navigationService,
            IBKUserDialogs userDialogs,
            IWebXiService webXi) : base(textProvider)
        {
            // The `as` cast leaves the field null if the injected service is some other
            // IMvxNavigationService.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _userDialogs = userDialogs;
            _webXi = webXi;
        }

        /// <summary>
        /// The list is built before the title is set, and it reads AppSetup directly, so Prepare
        /// needs a loaded project.
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            // The page opens straight into editing mode.
            IsEditing = true;
            Name = this["SourceControlT2"];
        }

        /// <summary>
        /// Builds a new collection on every call, rather than editing rows in place. The setter
        /// lambdas capture this instance and find their own row again by its localized Name, so
        /// each Name must be unique in the list.
        /// </summary>
        private void InitializeList()
        {
            // Create new list
            var newList = new MvxObservableCollection<TextValue>();

            newList.AddRange(new[]
            {
                // Source type
                new TextValue
                {
                    // This localized name also serves as the lookup key in SetValue below, so the
                    // two must use the same text key.
                    Name = this["SourceControlT2SourceType"],
                    Description = this["SourceControlSourceTypeDescription"],
                    Values = new List<string> {
                        SourceControlEnumerationhelper.ToString(SourceControlEnumeration.Manual, TextProvider),
                        SourceControlEnumerationhelper.ToString(SourceControlEnumeration.Ixvolio, TextProvider)
                    },
                    Value = SourceControlEnumerationhelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlT2, TextProvider),
                    ValueType = typeof(string),
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive,
                    SetValue = async value =>
                    {
                        // The null guard comes before the lock checks here, so a missing setup
                        // returns silently with no alert.
                        if (_projectService?.CurrentProject?.AppSetup is null)
                            return;

                        // A cancelled or non-string result leaves the setting unchanged.
                        if (value is not string selectedString)
                            return;
                        // With impulsive excitation, the user gets an alert and the source type
                        // stays as it is.
                        if (ExcitationLocked()) return;

                        // The enum value is taken from the position of the selected string in
                        // Values, so the order of Values must match the order of
                        // SourceControlEnumeration (Manual first, then Ixvolio). An unknown string
                        // gives index -1, which is cast without a check.
                        var newValue = (SourceControlEnumeration)TextValues.First(t => t.Name == this["SourceControlT2SourceType"])
                                                .Values
                                                .IndexOf(selectedString);
                        // The store is written and uploaded only on a real change, so picking the
                        // current value again costs nothing.
                        if (newValue != _projectService.CurrentProject.AppSetup.SourceControlT2)
                        {
                            // The setup is updated before the upload, so the uploaded project
                            // already holds the new source type.
                            _projectService.UpdateAppSetup("SourceControlT2", newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            // Only the T2 function makes the instruments re-apply the BA setup;
                            // for any other function the new value is just stored.
                            if (_projectService.CurrentProject.CurrentFunction == SuppFunc.T2)
                            {
                                try
                                {
                                    await ApplyMultipleInstrumentBASetupAsync().ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {
                                    // A failed setup apply shows its exception message instead of
                                    // ending the command. Only failures that reach this await can
                                    // be caught here.
                                    _userDialogs?.Alert(new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = ex.Message,
                                        OkText = this["OK"],
                                    });
                                }
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        // The selector returns the chosen string. EditValueAsync treats a null
                        // result as no selection.
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare()
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description
                            }).ConfigureAwait(false);
                    }
                },

                // Noise type
                new TextValue
                {
                    Name = this["SourceControlT2NoiseType"],
                    Description = this["SourceControlT2NoiseTypeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive || _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual,
                    Values = new List<string>
                    {
                        SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.Pink, TextProvider),
                        SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.White, TextProvider)
                    },
                    Value = SourceControlNoiseTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlT2NoiseType, TextProvider),
                    ValueType = typeof(string),
                    SetValue = value =>
                    {
                        // Unlike the source-type row, the lock checks run first here, so a locked
                        // row shows its alert even if no value was chosen.
                        if (ExcitationLocked() || IxvolioSettingLocked()) return;

                        if (_projectService?.CurrentProject?.AppSetup is null)
                            return;

                        if (value is not string selectedString)
                            return;

                        // The index maps onto SourceControlNoiseType by position: Pink is at index
                        // 0 and White at index 1.
                        var newValue = (SourceControlNoiseType)TextValues.First(t => t.Name == this["SourceControlT2NoiseType"])
                                                .Values
                                                .IndexOf(selectedString);
                        // An unchanged selection skips both the store update and the upload.
                        if (newValue != _projectService.CurrentProject.AppSetup.SourceControlT2NoiseType)
                        {
                            _projectService.UpdateAppSetup("SourceControlT2NoiseType", newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare()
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
                    Name = this["SourceControlT2EscapeTime"],
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive || _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual,
                    Description = this["SourceControlT2EscapeTimeDescription"],
                    Value = (_projectService?.CurrentProject?.AppSetup?.EscapeTimeT2 ?? 1) + "s",
                    ValueType = typeof(int),
                    SetValue = value =>
                    {
                        // Escape time is locked both under impulsive excitation and under manual
                        // source control. Which alert appears depends on which check fails first.
                        if (ExcitationLocked() || IxvolioSettingLocked()) return;

                        // The editor returns text, so the value is parsed again here. Text that
                        // does not parse is ignored, and the range is enforced only by the
                        // validator in GetValue.
                        if (_projectService?.CurrentProject?.AppSetup is not null && int.TryParse(value?.ToString(), out var newValue))
                        {
                            _projectService.UpdateAppSetup("EscapeTimeT2", newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value =>
                    {
                        // The editor starts from the stored escape time, or 1 if there is none.
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(
                                _projectService?.CurrentProject?.AppSetup?.EscapeTimeT2 ?? 1,
                                value.ValueType,
                                value.Name,
                                value.Description,
                                input =>
                                {
                                    // The validator returns a localized message to reject input
                                    // and an empty string to accept it. For example, "abc" fails
                                    // the parse, "75" parses but is outside 0 to 60, and "30" is
                                    // accepted.
                                    if (!int.TryParse(input, out int newEscapeTime))
                                        return this["NotAValidNumber"];
                                    if (newEscapeTime < 0 || newEscapeTime > 60)
                                        return this["EscapeTimeTimeRange"];
                                    return "";
                                })).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["SourceControlT2BuildUpTime"],
                    Description = this["SourceControlT2BuildUpTimeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive || _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual,
                    Value = (_projectService?.CurrentProject?.AppSetup?.BuildUpTimeT2 ?? 1) + "s",
                    ValueType = typeof(int),
                    SetValue = value =>
                    {
                        // Build-up time has the same two locks as escape time.
                        if (ExcitationLocked() || IxvolioSettingLocked()) return;

                        if (_projectService?.CurrentProject?.AppSetup is not null && int.TryParse(value?.ToString(), out var newValue))
                        {
                            // The parsed seconds are stored without a range check of their own,
                            // since the editor validator limits them.
                            _projectService.UpdateAppSetup("BuildUpTimeT2", newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(
                                _projectService?.CurrentProject?.AppSetup?.BuildUpTimeT2 ?? 2,
                                value.ValueType,
                                value.Name,
                                value.Description,
                                input =>
                                {
                                    if (!int.TryParse(input, out int newbuildUpTime))
                                        return this["NotAValidNumber"];
                                    // Both bounds are inclusive, so 2 and 10 are accepted while 1
                                    // and 11 are rejected.
                                    if (newbuildUpTime < 2 || newbuildUpTime > 10)
                                        return this["BuildUpTimeRange"];
                                    return "";
                                })).ConfigureAwait(false);
                    }
                },
                new TextValue
                {
                    Name = this["SourceControlT2OutputLevel"],
                    Description = this["SourceControlT2OutputLevelDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive || _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual,
                    Value = (_projectService?.CurrentProject?.AppSetup?.SourceControlT2OutputGain ?? 1) + " dB",
                    ValueType = typeof(int),
                    SetValue = value =>
                    {
                        // Output level follows the same lock rules as the other automatic-source
                        // settings.
                        if (ExcitationLocked() || IxvolioSettingLocked()) return;

                        if (_projectService?.CurrentProject?.AppSetup is not null && int.TryParse(value?.ToString(), out var newValue))
                        {
                            // The level is always stored as zero or below, because a positive
                            // entry is negated. For example, typing 6 stores -6, -6 stays -6 and 0
                            // stays 0.
                            if (newValue > 0) newValue = -newValue;
                            _projectService.UpdateAppSetup("SourceControlT2OutputGain", newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(
                            new TextEditorViewModelParameter(
                                _projectService?.CurrentProject?.AppSetup?.SourceControlT2OutputGain ?? 1,
                                value.ValueType,
                                value.Name,
                                value.Description,
                                input =>
                                {
                                    // The validator negates the input the same way the setter
                                    // does, so it checks the value that will actually be stored.
                                    // For example, "95" becomes -95 and is rejected below -90,
                                    // while "90" becomes -90 and is accepted.
                                    bool tryparse = int.TryParse(input, out int newOutputGain);
                                    if (tryparse && newOutputGain > 0) newOutputGain = -newOutputGain;
                                    if (!tryparse)
                                        return this["NotAValidNumber"];
                                    if (newOutputGain < -90)
                                        return this["OutputGainRange"];
                                    return "";
                                }, true)).ConfigureAwait(false);
                    }
                },

                // PowerCompensationModelT2
                new TextValue
                {
                    Name = this["SourceControlPowerCompensation"],
                    Description = this["SourceControlPowerCompressionDescription"],
                    ValueType = typeof(string),
                    Values = new List<string> { this["On"], this["Off"] },
                    Value = _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationT2 ? this["On"] : this["Off"],
                    Disabled = _projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive || _projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual,
                    SetValue = value =>
                    {
                        // Power compensation follows the same lock rules as the other
                        // automatic-source settings.
                        if (ExcitationLocked() || IxvolioSettingLocked()) return;

                        if (value is string selectedString)
                        {
                            // "On" sits at index 0 and maps to true. "Off", or any string not in
                            // Values, maps to false.
                            var newValue = TextValues.First(t => t.Name == this["SourceControlPowerCompensation"])
                                                .Values
                                                .IndexOf(selectedString) == 0;
                            // We only want to update if we have made a valid selection
                            if (newValue != _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationT2)
                            {
                                _projectService.UpdateAppSetup("SourceControlPowerCompensationT2", newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(
                            new StringSelectorViewModelPrepare()
                            {
                                Strings = value.Values,
                                SelectedString = value.Value,
                                Title = value.Name,
                                Description = value.Description
                            }).ConfigureAwait(false);
                    }
                }
            });

            // The property has a plain private setter, so replacing the collection needs the
            // explicit notification below before the view rebinds to the new list.
            TextValues = newList;
            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// True when any measurement's metadata has function T2 or LF_t2. A new two-item list is
        /// built for each measurement checked.
        /// </summary>
        private bool AnyT2Measurements =>
            _projectService.CurrentProject.MeasurementsMetadata.Any(x =>
            new List<SuppFunc>()
            {
                  SuppFunc.T2,
                  SuppFunc.LF_t2
            }
                .Contains(x.Function));

        /// <summary>
        /// Re-applies the BA setup with warm-up, on two instruments when a non-master one is
        /// registered and on this page's instrument alone otherwise.
        /// </summary>
        private async Task ApplyMultipleInstrumentBASetupAsync()
        {
            // The multi-instrument service is resolved from the container at call time, not
            // injected through the constructor.
            IMultiWebXiService multiwebxi = Mvx.IoCProvider.Resolve<IMultiWebXiService>();
            IProject project = _projectService.CurrentProject;
            // The first instrument that is not the master is chosen. With no such instrument, the
            // single-instrument path below runs.
            IWebXiService slaveWebXi = (IWebXiService)multiwebxi.FirstOrDefault(w => !w.IsMaster);
            if (project != null && slaveWebXi != null)
            {
                // Both ApplyBASetupAsync calls start as the array is built, so the two instruments
                // are set up at the same time.
                Task[] tasks = new[]
                {
                    _webXi.ApplyBASetupAsync(applyWarmup: true),
                    slaveWebXi.ApplyBASetupAsync(applyWarmup: true)
                };
                // The combined task is discarded, so the method returns without waiting for either
                // instrument. Errors from these two calls do not reach the caller's try/catch.
                _ = Task.Run(() => Task.WhenAll(tasks));
            }
            else
                await _webXi.ApplyBASetupAsync(applyWarmup: true).ConfigureAwait(false);
        }

        #region Helpers

        /// <summary>
        /// Guards every setter except source type. It returns true, after showing an alert, while
        /// source control is manual, and these rows are also shown disabled in that state.
        /// </summary>
        private bool IxvolioSettingLocked()
        {
            if (_projectService.CurrentProject.AppSetup.SourceControlT2 == SourceControlEnumeration.Manual)
            {
                var message = new AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedManual"],
                    OkText = this["OK"],
                };
                _userDialogs?.Alert(message);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true, after showing an alert, under impulsive excitation. It guards every row's
        /// setter, and the rows it guards are shown disabled in that state.
        /// </summary>
        private bool ExcitationLocked()
        {
            if (_projectService.CurrentProject.AppSetup.Excitation == Excitation.Impulsive)
            {
                var message = new AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedNotInterrupted"],
                    OkText = this["OK"],
                };
                _userDialogs?.Alert(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// When we dissapear we close the view (list is only supported to be open while this view is open)
        /// We do not want to close the view when navigating to ListEditor
        /// </summary>
        public override void ViewDisappearing()
        {
            // The flag is true while a selector or editor page opened from this list is showing.
            // Opening it hides this page, which must stay open so the edit can come back.
            if (!_isEditingValue)
                Task.Run(CloseViewAsync);
        }

        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        #endregion Helpers

        #region Handle value

        /// <summary>
        /// Runs the row's picker, hands a non-null result to the row's setter and then rebuilds the
        /// list, so the displayed values and disabled states match the stored setup.
        /// </summary>
        private async Task EditValueAsync(TextValue value)
        {
            // The flag must be set before the picker opens, because opening it triggers
            // ViewDisappearing on this page.
            _isEditingValue = true;

            object result = await value.GetValue(value).ConfigureAwait(false);

            // The flag is cleared once the picker returns, so leaving this page later closes it
            // again.
            _isEditingValue = false;

            //No value was choosen
            if (result is null)
                return;

            // The setter is not awaited. For the source type, the store update and upload happen
            // before its first await, so the rebuild below already sees the new value, while the
            // BA setup may still be running.
            value.SetValue(result);

            // When we are done updating the value we will reinitalize the list
            InitializeList();
        }

        #endregion Handle value
    }
}
