/*
 * Presents the L1/L2 source-control settings of the current project as one list of editable rows
 * for the Airborne, Facade and Impact test types. Each row carries its display text, its choices
 * and two delegates: GetValue opens a string selector or a validated text editor and awaits the
 * entered string, and SetValue turns that string back into an AppSetup value, stores it through
 * UpdateAppSetup and uploads the project with UploadProjectToSlm. EditValueCommand runs GetValue,
 * then SetValue, then rebuilds the whole list from AppSetup so the shown values and disabled
 * states follow the stored settings. Before some changes, IxvolioSettingLocked and
 * AlreadyMeasurementLocked can show an error alert and veto the write. The private _isEditingValue
 * flag is set while an editor is open, which keeps the view's disappearance from closing this
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Each row in PartitionTextValues captures this instance in its delegates, so the rows read
    /// and write the project that is current when an edit runs, not the one seen when the list was
    /// built.
    /// </summary>
    public class SourceControlL1L2SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the injected navigation service only when it is a BKNavigationService; the `as`
        /// cast in the constructor leaves it null otherwise, and every editor navigation and the
        /// close in CloseViewAsync go through this field.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IBKUserDialogs _userDialogs;
        /// <summary>
        /// _isEditing backs the public IsEditing property, while _isEditingValue is private and is
        /// true only while EditValueAsync is waiting on a row's GetValue.
        /// </summary>
        private bool _isEditing, _isEditingValue;
        public bool IsEditing
        {
            get => _isEditing;
            // SetProperty stores the value and raises a change notification for IsEditing.
            set => SetProperty(ref _isEditing, value);
        }

        /// <summary>
        /// The setter is private and the auto-property raises no notification, so InitializeList
        /// swaps in a new collection and then raises PropertyChanged itself.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new();

        public SourceControlL1L2SettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IBKUserDialogs userDialogs) : base(textProvider)
        {
            // The `as` cast gives null rather than throwing when the runtime type differs, so a
            // plain IMvxNavigationService passed in here ends up as a null field.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _userDialogs = userDialogs;
        }

        /// <summary>
        /// Runs before the view appears: it builds the rows from the current project's AppSetup,
        /// turns on IsEditing and sets the page title from the text looked up under
        /// "SourceControlL1L2".
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["SourceControlL1L2"];
        }

        /// <summary>
        /// Builds fifteen rows: seven Airborne, seven Facade and a single Impact build-up-time row.
        /// Airborne and Facade reuse the same Name texts, so the SetValue lookups into
        /// PartitionTextValues match on Name and TestType together; each pair is unique in this
        /// list, which lets First find exactly one row. Disabled flags are taken from AppSetup when
        /// the list is built, so they only change when the list is rebuilt.
        /// </summary>
        private void InitializeList()
        {
            var items = new MvxObservableCollection<PartitionTextValue>();
            var values = new[]
            {
                new PartitionTextValue
                {
                    // Airborne source type. The other Airborne rows apart from build-up time are
                    // disabled while this is Manual, and rebuilding the list after an edit is what
                    // refreshes those flags.
                    Name = this["SourceControlL1L2SourceType"],
                    Description = this["SourceControlSourceTypeDescription"],
                    Values = [this["Manual"], this["Ixvolio"]],
                    Value = SourceControlEnumerationhelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne, TextProvider),
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Leaves the setting untouched when there is no AppSetup or the editor
                        // returned something other than a string.
                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup)
                        {
                            return;
                        }

                        // The chosen label's position in Values is cast straight to the enum, so
                        // Values must stay in enum order: "Manual" at index 0 maps to
                        // SourceControlEnumeration value 0 and "Ixvolio" at index 1 to value 1.
                        // Reordering or inserting labels changes what gets stored.
                        var type = (SourceControlEnumeration)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2SourceType"] && t.TestType == SuppTask.Airborne).Values.IndexOf(applicationSetup);

                        // Writes and uploads only when the mapped value differs, so choosing the
                        // label already selected causes no upload.
                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne)
                        {
                            // UpdateAppSetup receives the property name as text from nameof, so
                            // renaming the AppSetup property keeps this call in step at compile
                            // time.
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne), type);
                            // Every accepted change uploads the whole current project right away;
                            // nothing is batched until the page closes.
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2NoiseType"],
                    Description = this["SourceControlT2NoiseTypeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual,
                    Values = [SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.Pink, TextProvider), SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.White, TextProvider)],
                    Value = SourceControlNoiseTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeAirborne, TextProvider),
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Asked before any other check here; a true result has already shown its
                        // own alert, so the setter just returns.
                        if (IxvolioSettingLocked())
                            return;

                        // The measurement check comes last in this condition, so its alert only
                        // appears once AppSetup exists and the value is a string; the `||` stops
                        // at the first true test.
                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup || AlreadyMeasurementLocked(SuppTask.Airborne))
                        {
                            return;
                        }

                        // The selected label's position in Values becomes the enum value, so the
                        // Pink and White labels must stay in the order of SourceControlNoiseType's
                        // numeric values.
                        var type = (SourceControlNoiseType)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2NoiseType"] && t.TestType == SuppTask.Airborne).Values.IndexOf(applicationSetup);

                        // Skips the write and upload when the noise type is unchanged.
                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeAirborne)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeAirborne), type);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2EscapeTime"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual,
                    Description = this["SourceControlL1L2EscapeTimeDescription"],
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Airborne ?? 1}s",
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // Same veto as the other dependent rows; the measurement lock is not
                        // consulted for the escape time.
                        if (IxvolioSettingLocked())
                            return;

                        // Any string that parses as an int is stored, with no range check here;
                        // the range is enforced only by the editor's validator. Unlike the choice
                        // rows, the value is written and uploaded even when it equals the stored
                        // one.
                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.EscapeTimeL1L2Airborne), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Airborne ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Validator handed to the text editor: an empty string means valid, any
                        // other text is the error to show. For example "abc" gives
                        // NotAValidNumber, "61" gives EscapeTimeTimeRange, while "0" and "60"
                        // pass, so escape times run from 0 to 60 inclusive.
                        var ok = int.TryParse(input, out int appSetup);

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup < 0 || appSetup > 60) return this["EscapeTimeTimeRange"];
                        else return "";
                    })).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2BuildUpTime"],
                    Description = this["SourceControlL1L2BuildUpTimeDescription"],
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Airborne ?? 1}s",
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // The build-up time rows have no lock checks and are never disabled, so
                        // they stay editable whatever the source type or existing measurements.
                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.BuildUpTimeL1L2Airborne), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Airborne ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Accepts 1 to 10 inclusive: "0" and "11" give BuildUpTimeRange, "10"
                        // passes.
                        var ok = int.TryParse(input, out int appSetup);

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup <= 0 || appSetup > 10) return this["BuildUpTimeRange"];
                        else return "";
                    })).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2OutputLevel"],
                    Description = this["SourceControlT2OutputLevelDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual,
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.SourceControlL1L2OutputGainAirborne ?? 1} dB",
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Both vetoes are asked in turn; each shows its own alert, so at most one
                        // appears because the first true result stops the check.
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Airborne))
                            return;

                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            // The output gain is stored as zero or a negative number: an entry of
                            // 12 is saved as -12, and -12 is saved unchanged.
                            if (appSetup > 0)
                                appSetup = -appSetup;

                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputGainAirborne), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.SourceControlL1L2OutputGainAirborne ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // The validator applies the same sign flip before the range test, so what
                        // it checks is the value that will be stored.
                        var ok = int.TryParse(input, out int appSetup);

                        // Worked cases: "90" becomes -90 and passes, "91" becomes -91 and fails
                        // with OutputGainRange, "-95" fails as well, and "0" passes; stored gains
                        // therefore stay between -90 and 0.
                        if (ok && appSetup > 0)
                            appSetup = -appSetup;

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup < -90) return this["OutputGainRange"];
                        else return "";
                    }, true)).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2OutputMode"],
                    Description = this["SourceControlOutputModeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual,
                    Values = [SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.Bridge, TextProvider), SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.DualChannel, TextProvider)],
                    Value = SourceControlOutputModeTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne, TextProvider),
                    TestType = SuppTask.Airborne,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Unlike the noise-type row, the locks are asked before the null and type
                        // checks, so their alerts can appear even when the value would then be
                        // ignored.
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Airborne))
                            return;

                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup)
                        {
                            return;
                        }

                        // The label's index is cast to SourceControlOutputMode, so the Bridge and
                        // DualChannel labels must keep the enum's numeric order.
                        var type = (SourceControlOutputMode)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2OutputMode"] && t.TestType == SuppTask.Airborne).Values.IndexOf(applicationSetup);

                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne)
                        {
                            // Switching to DualChannel also forces the Airborne source count to 1;
                            // it is written before the mode so that the single upload below
                            // carries both changes.
                            if (type == SourceControlOutputMode.DualChannel)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2NoOfSourcesAirborne), 1);
                            }

                            // Switching back to Bridge leaves the source count as it is.
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne), type);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlPowerCompensation"],
                    Description = this["SourceControlPowerCompressionDescription"],
                    ValueType = typeof(string),
                    Values = [this["On"], this["Off"]],
                    Value = _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Airborne ? this["On"] : this["Off"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual,
                    TestType = SuppTask.Airborne,
                    SetValue = (value) =>
                    {
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Airborne))
                            return;

                        // Only a string result is mapped; anything else leaves the setting as it
                        // was without an alert.
                        if (value is string applicationSetup)
                        {
                            // The label's position decides the flag: index 0 ("On") means true,
                            // and any other index, including -1 for text not in Values, means
                            // false.
                            var type = PartitionTextValues.First(t => t.Name == this["SourceControlPowerCompensation"] && t.TestType == SuppTask.Airborne).Values.IndexOf(applicationSetup) == 0;

                            // Writes and uploads only when the flag actually changes.
                            if (type != _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Airborne)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Airborne), type);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2SourceType"],
                    Description = this["SourceControlSourceTypeDescription"],
                    Values = [this["Manual"], this["Ixvolio"]],
                    Value = SourceControlEnumerationhelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade, TextProvider),
                    TestType = SuppTask.Facade,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Facade counterpart of the Airborne source-type row; the TestType filter
                        // in the lookup below is what keeps it from reading the Airborne row with
                        // the same Name.
                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup)
                        {
                            return;
                        }

                        // Same index-to-enum mapping as the Airborne source type, so the two
                        // Values lists must keep one order.
                        var type = (SourceControlEnumeration)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2SourceType"] && t.TestType == SuppTask.Facade).Values.IndexOf(applicationSetup);

                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade)
                        {
                            // Changing this to or from Manual changes which Facade rows are
                            // disabled once the list is rebuilt.
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2Facade), type);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2NoiseType"],
                    Description = this["SourceControlT2NoiseTypeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual,
                    Values = [SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.Pink, TextProvider), SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.White, TextProvider)],
                    Value = SourceControlNoiseTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeFacade, TextProvider),
                    TestType = SuppTask.Facade,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Facade noise type follows the same veto order as the Airborne row:
                        // setting lock first, measurement lock only after the null and type
                        // checks.
                        if (IxvolioSettingLocked())
                            return;
                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup || AlreadyMeasurementLocked(SuppTask.Facade))
                        {
                            return;
                        }

                        // Maps the label's index to SourceControlNoiseType just as the Airborne
                        // row does.
                        var type = (SourceControlNoiseType)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2NoiseType"] && t.TestType == SuppTask.Facade).Values.IndexOf(applicationSetup);

                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeFacade)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2NoiseTypeFacade), type);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2EscapeTime"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual,
                    Description = this["SourceControlL1L2EscapeTimeDescription"],
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Facade ?? 1}s",
                    TestType = SuppTask.Facade,
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // Facade escape time: same veto as the Airborne row, no measurement lock.
                        if (IxvolioSettingLocked())
                            return;
                        // Writes and uploads any parsed int, even an unchanged one; the 0 to 60
                        // range is left to the editor validator.
                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.EscapeTimeL1L2Facade), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.EscapeTimeL1L2Facade ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Same limits as the Airborne escape time: 0 to 60 inclusive.
                        var ok = int.TryParse(input, out int appSetup);

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup < 0 || appSetup > 60) return this["EscapeTimeTimeRange"];
                        else return "";
                    })).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2BuildUpTime"],
                    Description = this["SourceControlL1L2BuildUpTimeDescription"],
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Facade ?? 1}s",
                    TestType = SuppTask.Facade,
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // Facade build-up time has no lock checks, like the Airborne one.
                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.BuildUpTimeL1L2Facade), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL1L2Facade ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Same limits as the Airborne build-up time: 1 to 10 inclusive.
                        var ok = int.TryParse(input, out int appSetup);

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup <= 0 || appSetup > 10) return this["BuildUpTimeRange"];
                        else return "";
                    })).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2OutputLevel"],
                    Description = this["SourceControlT2OutputLevelDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual,
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.SourceControlL1L2OutputGainFacade ?? 1} dB",
                    TestType = SuppTask.Facade,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Facade output level checks the setting lock and then the Facade
                        // measurement lock.
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Facade))
                            return;

                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            // Positive entries are negated, so 20 is stored as -20.
                            if (appSetup > 0)
                                appSetup = -appSetup;

                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputGainFacade), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.SourceControlL1L2OutputGainFacade ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Flips the sign before the range test, so "95" and "-95" both fail and
                        // "90" is accepted as -90.
                        var ok = int.TryParse(input, out int appSetup);

                        if (ok && appSetup > 0)
                            appSetup = -appSetup;

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup < -90) return this["OutputGainRange"];
                        else return "";
                    }, true)).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlL1L2OutputMode"],
                    Description = this["SourceControlOutputModeDescription"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual,
                    Values = [SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.Bridge, TextProvider), SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.DualChannel, TextProvider)],
                    Value = SourceControlOutputModeTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade, TextProvider),
                    TestType = SuppTask.Facade,
                    ValueType = typeof(string),
                    SetValue = (value) =>
                    {
                        // Locks are asked before the null and type checks, as in the Airborne
                        // output mode row.
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Facade))
                            return;
                        if (_projectService?.CurrentProject?.AppSetup == null || value is not string applicationSetup)
                        {
                            return;
                        }

                        // Label index cast to SourceControlOutputMode; order of Values must match
                        // the enum.
                        var type = (SourceControlOutputMode)PartitionTextValues.First(t => t.Name == this["SourceControlL1L2OutputMode"] && t.TestType == SuppTask.Facade).Values.IndexOf(applicationSetup);

                        if (type != _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade)
                        {
                            // DualChannel forces the Facade source count to 1, written before the
                            // mode so the following upload holds both.
                            if (type == SourceControlOutputMode.DualChannel)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2NoOfSourcesFacade), 1);
                            }

                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade), type);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                    Name = this["SourceControlPowerCompensation"],
                    Description = this["SourceControlPowerCompressionDescription"],
                    ValueType = typeof(string),
                    Values = [this["On"], this["Off"]],
                    Value = _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Facade ? this["On"] : this["Off"],
                    Disabled = _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual,
                    TestType = SuppTask.Facade,
                    SetValue = (value) =>
                    {
                        // Facade power compensation uses the same vetoes as the Airborne one,
                        // scoped to Facade measurements.
                        if (IxvolioSettingLocked() || AlreadyMeasurementLocked(SuppTask.Facade))
                            return;
                        if (value is string applicationSetup)
                        {
                            // Index 0 ("On") maps to true; every other index, -1 included, maps to
                            // false.
                            var type = PartitionTextValues.First(t => t.Name == this["SourceControlPowerCompensation"] && t.TestType == SuppTask.Facade).Values.IndexOf(applicationSetup) == 0;

                            if (type != _projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Facade)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.SourceControlPowerCompensationL1L2Facade), type);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new() { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false)
                },
                new PartitionTextValue 
                {
                    Name = this["SourceControlL1L2BuildUpTime"],
                    Description = this["SourceControlL1L2BuildUpTimeDescription"],
                    Value = $"{_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL2Impact ?? 1}s",
                    TestType = SuppTask.Impact,
                    ValueType = typeof(int),
                    SetValue = (value) =>
                    {
                        // The only Impact row: it stores BuildUpTimeL2Impact with no lock checks
                        // and no change check.
                        if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var appSetup))
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.BuildUpTimeL2Impact), appSetup);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async value => await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new(_projectService?.CurrentProject?.AppSetup?.BuildUpTimeL2Impact ?? 1, value.ValueType, value.Name, value.Description, input =>
                    {
                        // Same 1 to 10 inclusive range as the other build-up times; "0" is
                        // rejected.
                        var ok = int.TryParse(input, out int appSetup);

                        if (!ok) return this["NotAValidNumber"];
                        else if (appSetup <= 0 || appSetup > 10) return this["BuildUpTimeRange"];
                        else return "";
                    })).ConfigureAwait(false)
                }
        };
            // Rows are added in declaration order, which is the order the list shows them.
            items.AddRange(values);

            // A fresh collection replaces the old one instead of being cleared and refilled.
            PartitionTextValues = items;
            // Needed because the property's own setter does not notify; without it a bound view
            // would keep showing the old collection.
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Returns true after an error alert when a setting may not be changed for the given test
        /// type. Impact is always locked; Airborne or Facade are locked only while their own source
        /// type is Manual. Any other value, including the default NoOfTasks, meets neither
        /// condition and returns false with no alert.
        /// </summary>
        bool IxvolioSettingLocked(SuppTask partition = SuppTask.NoOfTasks)
        {
            // The Impact branch does not look at AppSetup at all, so it locks whatever the source
            // type is.
            if (partition == SuppTask.Impact)
            {
                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedUsingImpact"],
                    OkText = this["OK"]
                };

                // The alert is skipped when no dialog service was injected, but true is still
                // returned, so the change is refused either way.
                _userDialogs?.Alert(alertConfig);
                return true;
            }
            else if (partition == SuppTask.Airborne && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == SourceControlEnumeration.Manual
                || partition == SuppTask.Facade && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == SourceControlEnumeration.Manual)
            {
                // `&&` binds tighter than `||`, so the condition above reads as (Airborne and
                // Airborne source Manual) or (Facade and Facade source Manual); each test type is
                // judged only by its own source type.
                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedManual"],
                    OkText = this["OK"]
                };

                // Shown through the same optional dialog service; the lock holds even if no alert
                // can be shown.
                _userDialogs?.Alert(alertConfig);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refuses a change once the project already holds measurements made with any L1 or L2
        /// function. For Airborne, for instance, a single stored L2 measurement whose TestType is
        /// Airborne makes this return true, while Facade measurements do not count.
        /// </summary>
        bool AlreadyMeasurementLocked(SuppTask partition = SuppTask.NoOfTasks)
        {
            // The measurement functions that lock these settings; a measurement whose Function is
            // not in this list never locks them.
            var lMeasurementfunctions = new List<SuppFunc> { SuppFunc.L1, SuppFunc.LF_l1, SuppFunc.L2, SuppFunc.LF_l2, SuppFunc.L1andL2 };

            // NoOfTasks means no test type was given, and then a matching measurement of any test
            // type locks; otherwise only measurements with the same TestType count.
            var ofLocked = partition == SuppTask.NoOfTasks
                ? _projectService.CurrentProject.MeasurementsMetadata.Any(x => lMeasurementfunctions.Contains(x.Function))
                : _projectService.CurrentProject.MeasurementsMetadata.Any(x => lMeasurementfunctions.Contains(x.Function) && x.TestType == partition);

            // The caller returns right away on true, so the alert is the only feedback and nothing
            // is written.
            if (ofLocked)
            {
                var alertConfig = new Acr.UserDialogs.AlertConfig
                {
                    Title = this["Error"],
                    Message = this["SettingLockedAlreadyL1L2"],
                    OkText = this["OK"]
                };
                _userDialogs?.Alert(alertConfig);
                return true;
            }

            return false;
        }

        /// <summary>
        /// EditValueAsync raises _isEditingValue while the selector or editor is open, so the
        /// disappearance caused by that navigation does not close this page underneath the editor.
        /// </summary>
        public override void ViewDisappearing()
        {
            // Don't run if editing a value
            if (!_isEditingValue)
                _ = Task.Run(CloseViewAsync);
        }

        /// <summary>
        /// Closes this view model through the navigation service; ViewDisappearing starts it with
        /// Task.Run and discards the task, so nothing waits on it or sees its exceptions.
        /// </summary>
        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        private IMvxAsyncCommand<PartitionTextValue> _editValueCommand;
        /// <summary>
        /// Created on first access and then reused, so bindings always get the same command
        /// instance.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _editValueCommand ??= new MvxAsyncCommand<PartitionTextValue>(EditValueAsync);

        /// <summary>
        /// Full edit cycle for one row: open its editor through GetValue, store the result through
        /// SetValue, then rebuild the list. The row passed in also serves as the argument to its
        /// own delegates.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            _isEditingValue = true;
            // Waits until the selector or editor page returns; ConfigureAwait(false) means the
            // rest of this method may resume off the calling thread.
            var result = await value.GetValue(value).ConfigureAwait(false);
            // Reached only when GetValue completes; if it throws, the flag stays set.
            _isEditingValue = false;

            // A null result leaves the setting and the list untouched.
            if (result == null) return;

            // SetValue may still refuse the value through its null checks or lock alerts, and in
            // that case nothing is stored.
            value.SetValue(result);
            // Rebuilt even when SetValue changed nothing, so the rows always show what AppSetup
            // now holds; after the source type changes to Manual, for example, the dependent rows
            // come back disabled.
            InitializeList();
        }
    }
}
