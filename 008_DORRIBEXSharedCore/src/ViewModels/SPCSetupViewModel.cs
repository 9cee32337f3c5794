/*
 * Builds and edits the list of SPC measurement settings for the current project, held in
 * TextValues. InitializeList turns the project's AppSetup into one TextValue row per setting. Each
 * row has a GetValue that opens an editor or a selector through the navigation service, and a
 * SetValue that checks ranges and locks before writing. EditValueCommand runs a row's GetValue,
 * then its SetValue, then rebuilds the whole list. A change passes through UpdateAppSetup, then
 * UploadProjectToSlm, and for some rows ApplyBASetupAsync. Several setters find their own row
 * again by its localized Name and map the chosen text to an enum by its index in that row's Values
 * list.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.Services.WebXi.Measurements;

using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;

namespace DORRIBEX.Shared.Core.ViewModels;

/// <summary>
/// A view model that lists the SPC settings. Every read and write goes through
/// _projectService.CurrentProject, so the list shows only what the project held when InitializeList
/// last ran.
/// </summary>
public class SPCSetupViewModel : BaseViewModel
{
    private readonly IBaProjectService _projectService;
    /// <summary>
    /// The `as` cast in the constructor leaves this null if the injected navigation service is of
    /// another type. Every GetValue navigates through this field.
    /// </summary>
    private readonly BKNavigationService _navigationService;
    private readonly IWebXiService _webXiService;
    /// <summary>
    /// Resolved from the IoC container rather than injected, so it stays null when no
    /// implementation is registered. Most alert calls below use `?.` for that reason.
    /// </summary>
    private readonly IBKUserDialogs? _userDialogs;
    /// <summary>
    /// Backing field for EditValueCommand. It is created on first access and reused afterwards.
    /// </summary>
    private IMvxAsyncCommand<TextValue>? _EditValueCommand;
    /// <summary>
    /// The setter is private and does not notify, so InitializeList raises PropertyChanged itself
    /// after it replaces the collection.
    /// </summary>
    public MvxObservableCollection<TextValue> TextValues { get; private set; } = new();

    public SPCSetupViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IWebXiService webXiService)
        : base(textProvider)
    {
        _projectService = projectService;
        _navigationService = navigationService as BKNavigationService;
        _webXiService = webXiService;

        // TryResolve returns false and leaves _userDialogs null when IBKUserDialogs is not
        // registered, instead of throwing.
        Mvx.IoCProvider.TryResolve(out _userDialogs);

        // The rows are built here, so CurrentProject and its AppSetup must already be available
        // when this view model is constructed.
        InitializeList();

        Name = this["SPCSetup"];
    }

    /// <summary>
    /// Creates a new list on each access with the names of five SPCSingleValue members, in the
    /// order Ls, Lr, Lb, LD, SPC.
    /// </summary>
    public static List<string> ResultParameters => new List<string>() { SPCSingleValue.Ls.ToString(), SPCSingleValue.Lr.ToString(), SPCSingleValue.Lb.ToString(), SPCSingleValue.LD.ToString(), SPCSingleValue.SPC.ToString() };

    /// <summary>
    /// Built lazily with `??` and cached, so every binding gets the same command instance.
    /// </summary>
    public IMvxAsyncCommand<TextValue> EditValueCommand => _EditValueCommand
                                                           ?? (_EditValueCommand =
                                                               new MvxAsyncCommand<TextValue>(EditValueAsync));

    /// <summary>
    /// Runs one edit cycle for a row. GetValue shows the editor and returns the chosen value,
    /// SetValue applies it, and InitializeList rebuilds every row so that values and Disabled flags
    /// match the project again.
    /// </summary>
    private async Task EditValueAsync(TextValue value)
    {
        // Each GetValue lambda takes its row as a parameter, so the row is passed to its own
        // delegate here. After ConfigureAwait(false) the rest of this method may run off the
        // original context.
        var result = await value.GetValue(value).ConfigureAwait(false);

        // A null result ends the edit with nothing stored and the list left as it is.
        if (result is null)
        {
            return;
        }

        // SetValue returns nothing, so an async SetValue lambda runs only up to its first await
        // before control returns here. Its UpdateAppSetup and upload calls therefore finish before
        // the rebuild, while ApplyBASetupAsync may still be running.
        value.SetValue(result);
        // The list is rebuilt even when SetValue refused the value or showed an alert. The rebuild
        // also restores the displayed text from the project.
        InitializeList();
    }


    /// <summary>
    /// Creates every row anew from the current AppSetup each time it is called. The order of the
    /// array is the order of the rows.
    /// </summary>
    public void InitializeList()
    {
        // A fresh collection is filled and then swapped in, rather than the existing one being
        // cleared in place.
        var lTextValues = new MvxObservableCollection<TextValue>();

        // SPC TAB 
        TextValue[] spcTextValues =
        [
                new TextValue { Name = this["IndoorMethod"], ValueType = typeof(string),
                     Values = new List<string>{ this["DiscretePoints"] , this["Scanning"]},
                     Value = _projectService.CurrentProject.AppSetup.SpcIndoorMethod == IndoorMethod.DiscretePoints ? this["DiscretePoints"] : this["Scanning"], Description = this["IndoorMethodDescription"],
                    SetValue = value =>
                    {
                        // Maps the text back to an enum. Only the exact DiscretePoints text gives
                        // DiscretePoints, and any other string gives Scanning.
                        if (value is string lstring)
                        {
                            IndoorMethod lNewMethod = (lstring==this["DiscretePoints"]) ? IndoorMethod.DiscretePoints : IndoorMethod.Scanning;
                            if (lNewMethod != _projectService.CurrentProject.AppSetup.SpcIndoorMethod)
                            {
                                // Checks every measurement in the project, of any test type. If
                                // any Ls, Lr or Lb measurement exists, the method cannot be
                                // changed.
                                if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == SuppFunc.Ls || m.Function == SuppFunc.Lr || m.Function == SuppFunc.Lb))
                                {
                                    var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurements"], OkText = this["OK"] };
                                    // Unlike most alerts here, this call uses `!`, so it expects
                                    // _userDialogs to have been resolved.
                                    _userDialogs!.Alert(lConfig);
                                    return;
                                }

                                // The new method is stored first.
                                // UpdateAppSetupSPCIndoorMethod then overwrites the source count,
                                // microphone counts and timing with that method's defaults in the
                                // project, and the project is uploaded with them.
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SpcIndoorMethod), lNewMethod);
                                // Runs after the new method is stored. Because it overwrites the
                                // counts and times, a source count of 7, for example, is reset to
                                // 2 here.
                                UpdateAppSetupSPCIndoorMethod(lNewMethod, _projectService);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        // Opens the string selector with this row's two choices, the current one
                        // preselected. It returns the chosen string, or null if none is chosen,
                        // which EditValueAsync treats as "no change".
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString=value.Value, Title = value.Name, Description = value.Description } )
                            .ConfigureAwait(false);
                    },},

                  new TextValue { Name = this["MeasurementControlL1L2Increment"], ValueType = typeof(string),
                     Values = new List<string>{ this[MeasurementIncrement.MicPositionFirst.ToString()] , this[MeasurementIncrement.SourcePositionFirst.ToString()]},
                     Value = this[_projectService.CurrentProject.AppSetup.SPCIncrement.ToString()], Description = this["SPCIncrementDescription"],

                    SetValue = value =>
                    {
                        if (value is string lValue)
                        {
                            // Finds this row in the currently shown list by its localized Name and
                            // uses the position of the chosen text in its Values. Index 0
                            // (MicPositionFirst) and index 1 (SourcePositionFirst) become the enum
                            // value with that number.
                            var newValueIndex = TextValues.First(t => t.Name == this["MeasurementControlL1L2Increment"]).Values.IndexOf(lValue);
                            // The cast depends on the MeasurementIncrement member values matching
                            // the order of Values. A string not found in Values gives index -1,
                            // which is cast as well.
                            MeasurementIncrement newValueMeasurementIncrement = (MeasurementIncrement)newValueIndex;

                            if (newValueMeasurementIncrement != _projectService.CurrentProject.AppSetup.SPCIncrement)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCIncrement), newValueMeasurementIncrement);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString=value.Value, Title = value.Name, Description= value.Description  } )
                            .ConfigureAwait(false);
                    },},

                   new TextValue { Name = this["MeasurementControlL1L2NoOfSources"], Value = _projectService.CurrentProject.AppSetup.SPCNoOfSources.ToString(), ValueType=typeof(int), Description = this["SPCNoOfSourcesDescription"],
                    SetValue = value =>
                    {
                        // Accepts any value whose ToString parses as an int. A null value or
                        // non-numeric text is ignored without an alert.
                        if (int.TryParse(value?.ToString(), out var newValue))
                        {
                            // Values outside 2 to 10 are dropped silently here. The editor's
                            // validator below rejects them with a message before they reach this
                            // point.
                            if (newValue >= 2 && newValue <= 10)
                            {
                                if (newValue != _projectService.CurrentProject.AppSetup.SPCNoOfSources)
                                {
                                    // Only SPC measurements of a source numbered above the new
                                    // count block the change. With measurements made at source 3,
                                    // lowering the count from 4 to 2 is refused, while raising it
                                    // to 5 is allowed.
                                    if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => (m.Function == SuppFunc.Ls || m.Function == SuppFunc.Lr || m.Function == SuppFunc.Lb) && m.SourceNumber > newValue && m.TestType == SuppTask.SPC))
                                    {
                                        var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatSource"], OkText = this["OK"] };
                                        _userDialogs?.Alert(lConfig);
                                        return;
                                    }

                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSources), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        string originalValue = value.Value;

                        // The validator returns an empty string for valid input and a localized
                        // message otherwise.
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input=> {
                            if (!int.TryParse(input, out int lValue))
                            {
                                return this["NotAValidNumber"];
                            }
                            else if (lValue < 2 || lValue > 10)
                            {
                                // Formats the localized range message with the bounds 2 and 10,
                                // the same bounds SetValue enforces.
                                return string.Format(this["NumberShouldBeInRange"], 2, 10);
                            }
                            return "";
                        }))
                            .ConfigureAwait(false);
                    },},
                    new TextValue { Name = this["SPCNoOfSRMicPerSource"], Value = _projectService.CurrentProject.AppSetup.SPCNoOfSRMic.ToString(), ValueType=typeof(int), Description = this["SPCNoOfSRMicPerSourceDescription"],
                    SetValue = value =>
                    {
                        // In Scanning mode this count is locked before any parsing takes place.
                        // UpdateAppSetupSPCIndoorMethod sets it to 1 for that method.
                        if (_projectService.CurrentProject.AppSetup.SpcIndoorMethod == IndoorMethod.Scanning)
                        {
                                var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedSPCScanning"], OkText = this["OK"] };
                                _userDialogs?.Alert(lConfig);
                                return;
                        }

                        if (int.TryParse(value?.ToString(), out var newValue))
                        {
                            // SetValue accepts 5 to 10 microphone positions. Anything else is
                            // ignored without an alert.
                            if (newValue >= 5 && newValue <= 10)
                            {
                                if (newValue != _projectService.CurrentProject.AppSetup.SPCNoOfSRMic)
                                {
                                    // Only SPC Ls measurements at a position above the new count
                                    // block the change. With an Ls measurement at position 8, a
                                    // change to 6 is refused.
                                    if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == SuppFunc.Ls && m.Position > newValue && m.TestType == SuppTask.SPC))
                                    {
                                        var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                                        _userDialogs?.Alert(lConfig);
                                        return;
                                    }

                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSRMic), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                          string originalValue = value.Value;

                          return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input=> {
                              if (!int.TryParse(input, out int lValue))
                              {
                                  return this["NotAValidNumber"];
                              }
                              else if (_projectService.CurrentProject.AppSetup.SpcIndoorMethod == IndoorMethod.DiscretePoints && lValue < 5 || lValue > 10)
                              {
                                  // The message names 5 to 10, the range that SetValue accepts.
                                  return string.Format(this["NumberShouldBeInRange"], 5, 10);
                              }
                              return "";
                          }))
                              .ConfigureAwait(false);
                    },},

                    new TextValue { Name = this["SPCNoOfRPMicPerSource"], Value = _projectService.CurrentProject.AppSetup.SPCNoOfRPMic.ToString(), ValueType=typeof(int), Description = this["SPCNoOfRPMicPerSourceDescription"],
                    SetValue = value =>
                    {
                        if (int.TryParse(value?.ToString(), out var newValue))
                        {
                            // Accepts 1 to 10 positions and silently ignores values outside that
                            // range.
                            if (newValue >= 1 && newValue <= 10)
                            {
                                if (newValue != _projectService.CurrentProject.AppSetup.SPCNoOfRPMic)
                                {
                                    // Unlike the row above, this lock looks at SPC Lr and Lb
                                    // measurements, not Ls. For example, an Lb measurement at
                                    // position 4 prevents lowering the count to 3.
                                    if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => (m.Function == SuppFunc.Lr || m.Function == SuppFunc.Lb) && m.Position > newValue && m.TestType == SuppTask.SPC))
                                    {
                                        var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                                        _userDialogs?.Alert(lConfig);
                                        return;
                                    }

                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfRPMic), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                          string originalValue = value.Value;

                          return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input=> {
                              if (!int.TryParse(input, out int lValue))
                              {
                                  return this["NotAValidNumber"];
                              }
                              else if (lValue < 1 || lValue > 10)
                              {
                                  return string.Format(this["NumberShouldBeInRange"], 1, 10);
                              }
                              return "";
                          }))
                              .ConfigureAwait(false);
                    },},
                   new TextValue { Name = this["SPCSRMeasurementTime"], Value = _projectService.CurrentProject.AppSetup.SPCSRMeasurementTime == MeasurementTime.Preset ? this["Preset"] : this["Free"],
                     Values = new List<string>{ this["Preset"] , this["Free"]}, ValueType = typeof(string),
                     Description = this["MeasurementControlMeasurementTimeDescription"],
                    SetValue = async (value) =>
                    {
                        // Because SetValue returns nothing, this async lambda is not awaited by
                        // EditValueAsync.
                        if (value is string lstring)
                        {
                            var index = TextValues.First(t => t.Name == this["SPCSRMeasurementTime"]).Values.IndexOf(lstring);
                            // Index 0 ("Preset") gives Preset. Every other index, including -1 for
                            // a string not in Values, gives Free.
                            var newValue = (index == 0) ? MeasurementTime.Preset : MeasurementTime.Free;

                            if (newValue != _projectService.CurrentProject.AppSetup.SPCSRMeasurementTime)
                            {
                                // After the rebuild, the SR preset time row is disabled whenever
                                // this is Free.
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCSRMeasurementTime), newValue);

                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // The project is stored and uploaded first. The setup is then
                                // reapplied with force:true, whatever function is current.
                                await _webXiService.ApplyBASetupAsync(force:true).ConfigureAwait(false);
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString=value.Value , Title=value.Name, Description = value.Description })
                            .ConfigureAwait(false);
                    },},

                   new TextValue { Name = this["SPCRPMeasurementTime"], Value = _projectService.CurrentProject.AppSetup.SPCRPMeasurementTime == MeasurementTime.Preset ? this["Preset"] : this["Free"],
                     Values = new List<string>{ this["Preset"] , this["Free"]}, ValueType = typeof(string),
                     Description = this["MeasurementControlMeasurementTimeDescription"],
                    SetValue = async (value) =>
                    {
                        if (value is string lstring)
                        {
                            var index = TextValues.First(t => t.Name == this["SPCRPMeasurementTime"]).Values.IndexOf(lstring);
                            // Same mapping as the SR row: only index 0 gives Preset.
                            var newValue = (index == 0) ? MeasurementTime.Preset : MeasurementTime.Free;

                            if (newValue != _projectService.CurrentProject.AppSetup.SPCRPMeasurementTime)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCRPMeasurementTime), newValue);

                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                // Reapplied with force:true regardless of the current function,
                                // unlike the preset time rows further down, which check it.
                                await _webXiService.ApplyBASetupAsync(force:true).ConfigureAwait(false);
                            }
                        }
                    },
                    GetValue = async value =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString=value.Value , Title = value.Name, Description = value.Description })
                            .ConfigureAwait(false);
                    },},


                    new TextValue { Name = this["SPCSRPresetTime"], Disabled = _projectService.CurrentProject.AppSetup.SPCSRMeasurementTime == MeasurementTime.Free, Value = _projectService.CurrentProject.AppSetup.SPCSRPresetTime.ToString(), ValueType=typeof(string), Description = this["SPCSRPresetTimeDescription"],
                        SetValue = async (value) =>
                        {
                            if (_projectService.CurrentProject.AppSetup.SPCSRMeasurementTime == MeasurementTime.Free)
                            {
                                var config = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedPresetTimeNotPermitted"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(config);
                                return;
                            }

                            // The value is taken as whole seconds, so the string 30 becomes
                            // TimeSpan.FromSeconds(30). This row sets no upper or lower bound in
                            // SetValue.
                            if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out int newPresetTimeInSeconds))
                            {
                                TimeSpan newTimeSpan = TimeSpan.FromSeconds(newPresetTimeInSeconds);

                                // TimeSpan equality compares ticks, so only a different number of
                                // seconds triggers an update.
                                if (newTimeSpan != _projectService.CurrentProject.AppSetup.SPCSRPresetTime)
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCSRPresetTime), newTimeSpan);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                    // The new time is stored in every case, but the setup is
                                    // reapplied at once only while the project's current function
                                    // is Ls.
                                    if (_projectService.CurrentProject.CurrentFunction == SuppFunc.Ls)
                                        await _webXiService.ApplyBASetupAsync(force: true).ConfigureAwait(false);
                                }

                            }
                        },
                        GetValue = async value =>
                        {
                            // The first argument is 3600, the number of seconds in one hour. The
                            // start value falls back to 15 seconds when no project setup is
                            // available.
                            return await _navigationService.Navigate<RelativeTimePickerEditorViewModel, RelativeTimePickerEditorViewModelParameter, string>
                                (new RelativeTimePickerEditorViewModelParameter((int)new TimeSpan(1,0,0).TotalSeconds, 1, ValueUnit.Time, _projectService?.CurrentProject?.AppSetup?.SPCSRPresetTime ?? TimeSpan.FromSeconds(15), value.ValueType , value.Name, value.Description, input =>
                                {
                                    // Input that does not parse as an int passes this validator,
                                    // which returns null and not an empty string. Only a parsed
                                    // value of zero or less is rejected.
                                    if (int.TryParse(input, out var time))
                                    {
                                        if (TimeSpan.FromSeconds(time).TotalSeconds <= 0)
                                            return this["ValueHasToBeGreaterThanZero"];
                                    }
                                    return null;
                                })).ConfigureAwait(false);
                        },},


                    new TextValue { Name = this["SPCRPPresetTime"], Disabled = _projectService.CurrentProject.AppSetup.SPCRPMeasurementTime == MeasurementTime.Free, Value = _projectService.CurrentProject.AppSetup.SPCRPPresetTime.ToString(), ValueType=typeof(string), Description = this["SPCRPPresetTimeDescription"],
                        SetValue = async (value) =>
                        {
                            // Same guard as the SR preset time: a Free RP measurement time refuses
                            // any preset time with an alert.
                            if (_projectService.CurrentProject.AppSetup.SPCRPMeasurementTime == MeasurementTime.Free)
                            {
                                var config = new AlertConfig
                                {
                                    Title = this["Error"],
                                    Message = this["SettingLockedPresetTimeNotPermitted"],
                                    OkText = this["OK"]
                                };
                                _userDialogs?.Alert(config);
                                return;
                            }

                            if (int.TryParse(value?.ToString(), out int seconds))
                            {
                                // Unlike the SR row, times below 1 or above 300 seconds are
                                // dropped here without an alert. The picker's validator only
                                // rejects values of zero or less.
                                if (seconds < 1 || seconds > 300)
                                {
                                    return;
                                }

                                TimeSpan newTimeSpan = TimeSpan.FromSeconds(seconds);

                                if (newTimeSpan != _projectService.CurrentProject.AppSetup.SPCRPPresetTime)
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCRPPresetTime), newTimeSpan);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                                    // The RP time is reapplied at once only while Lr or Lb is the
                                    // current function. With Ls current, the time is only stored
                                    // and uploaded.
                                    if (_projectService.CurrentProject.CurrentFunction == SuppFunc.Lr || _projectService.CurrentProject.CurrentFunction == SuppFunc.Lb)
                                        await _webXiService.ApplyBASetupAsync(force: true).ConfigureAwait(false);
                                }

                            }
                        },
                        GetValue = async value =>
                        {
                            // The picker gets the same one-hour figure and 15-second fallback as
                            // the SR row, here starting from SPCRPPresetTime.
                            return await _navigationService.Navigate<RelativeTimePickerEditorViewModel, RelativeTimePickerEditorViewModelParameter, string>
                                (new RelativeTimePickerEditorViewModelParameter((int)new TimeSpan(1, 0, 0).TotalSeconds, 1, ValueUnit.Time, _projectService?.CurrentProject?.AppSetup?.SPCRPPresetTime ?? TimeSpan.FromSeconds(15), value.ValueType, value.Name, value.Description, input =>
                                {
                                    // Accepts unparsable input, as the SR picker validator does.
                                    // Only a parsed value of zero or less returns the "greater
                                    // than zero" message.
                                    if (int.TryParse(input, out var time))
                                    {
                                        if (TimeSpan.FromSeconds(time).TotalSeconds <= 0)
                                            return this["ValueHasToBeGreaterThanZero"];
                                    }
                                    return null;
                                })).ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SPCTriggerLevel"] ?? "", Value = _projectService.CurrentProject.AppSetup.TriggerLevelSPC.ToString() + " dB", ValueType = typeof(float),
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC != SourceControlEnumeration.Manual, Description = this["MeasurementControlL1L2TriggerLevelDescription"],
                        SetValue = value =>
                        {
                            // The trigger level can be changed only while source control is
                            // Manual. This is the opposite of the rows below that call
                            // IxvolioSettingLocked.
                            if (_projectService.CurrentProject.AppSetup.SourceControlSPC != SourceControlEnumeration.Manual)
                            {
                                var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedIxvolio"], OkText = this["OK"] };
                                _userDialogs?.Alert(lConfig);
                                return;
                            }

                            // A null value makes `value?.ToString()` null, and the `?.` then skips
                            // Replace, so TryParse fails and nothing is stored.
                            if (float.TryParse(value?.ToString().Replace(" dB", ""), out var newValue))
                            {
                                // Accepts 0 to 120 dB inclusive. A parsed value outside that range
                                // is ignored without a message.
                                if (newValue >= 0 && newValue <= 120)
                                {
                                    if (newValue != _projectService.CurrentProject.AppSetup.TriggerLevelSPC)
                                    {
                                        _projectService.UpdateAppSetup(nameof(ProjectAppSetup.TriggerLevelSPC), newValue);
                                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    }
                                }
                            }
                        },
                        GetValue = async value =>
                        {
                            // The editor opens on the bare number, so "85 dB" is edited as "85".
                            string originalValue = value.Value.Replace(" dB", "");

                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, input => {
                                if (!float.TryParse(input, out float lValue))
                                {
                                    return this["NotAValidNumber"];
                                }
                                else if (lValue < 0 || lValue > 120)
                                {
                                    return string.Format(this["NumberShouldBeInRange"], 0, 120);
                                }
                                return "";
                            }))
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2SourceType"], Description = this["SourceControlSourceTypeDescription"],
                        Values = new List<string>{ this["Manual"], this["Ixvolio"] },
                        Value = SourceControlEnumerationhelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlSPC, TextProvider), ValueType = typeof(string),
                        SetValue = value =>
                        {
                            if (_projectService?.CurrentProject?.AppSetup == null || value is not string lstring)
                                return;

                            // The chosen text's index in Values is cast straight to the enum.
                            // Index 0 ("Manual") and index 1 ("Ixvolio") depend on
                            // SourceControlEnumeration listing its members in that order.
                            var newSourceControl = (SourceControlEnumeration)TextValues.First(t => t.Name == this["SourceControlL1L2SourceType"]).Values.IndexOf(lstring);

                            // After a change and rebuild, the Disabled flags of the trigger level,
                            // noise type, escape time, output level, output mode and power
                            // compensation rows all follow the new value.
                            if (newSourceControl != _projectService.CurrentProject.AppSetup.SourceControlSPC)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SourceControlSPC), newSourceControl);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description })
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2NoiseType"], Description = this["SourceControlT2NoiseTypeDescription"],
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual,
                        Values = new List<string>{ SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.Pink, TextProvider), SourceControlNoiseTypeHelper.ToString(SourceControlNoiseType.White, TextProvider) },
                        Value = SourceControlNoiseTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlSPCNoiseType, TextProvider), ValueType = typeof(string),
                        SetValue = value =>
                        {
                            // IxvolioSettingLocked shows its own alert when source control is
                            // Manual, so returning here needs no further message.
                            if (IxvolioSettingLocked())
                                return;

                            // The measurement lock here is checked for SPC-type Lr or Ls
                            // measurements only, not for measurements of any test type.
                            if (_projectService?.CurrentProject?.AppSetup == null || value is not string lstring || AlreadyMeasurementLocked(SuppTask.SPC))
                                return;

                            // Index 0 becomes the first noise type and index 1 the second, in the
                            // order Pink then White. This depends on the enum values following
                            // that order.
                            var newNoiseType = (SourceControlNoiseType)TextValues.First(t => t.Name == this["SourceControlL1L2NoiseType"]).Values.IndexOf(lstring);

                            if (newNoiseType != _projectService.CurrentProject.AppSetup.SourceControlSPCNoiseType)
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SourceControlSPCNoiseType), newNoiseType);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description })
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2EscapeTime"],
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual,
                        Description = this["SourceControlL1L2EscapeTimeDescription"],
                        Value = (_projectService?.CurrentProject?.AppSetup?.EscapeTimeSPC ?? 1).ToString() + "s", ValueType = typeof(int),
                        SetValue = value =>
                        {
                            if (IxvolioSettingLocked())
                                return;

                            // No range check and no comparison with the stored value: any parsed
                            // int is written and uploaded, even if it is unchanged.
                            if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var newValue))
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.EscapeTimeSPC), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            // Here the editor receives the stored int itself, not the displayed
                            // "5s" string.
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(_projectService?.CurrentProject?.AppSetup?.EscapeTimeSPC ?? 1, value.ValueType, value.Name, value.Description, input => {
                                if (!int.TryParse(input, out int lValue))
                                {
                                    return this["NotAValidNumber"];
                                }
                                else if (lValue < 0 || lValue > 60)
                                {
                                    return this["EscapeTimeTimeRange"];
                                }
                                return "";
                            }))
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2BuildUpTime"], Description = this["SourceControlL1L2BuildUpTimeDescription"],
                        Value = (_projectService?.CurrentProject?.AppSetup?.BuildUpTimeSPC ?? 1).ToString() + "s", ValueType = typeof(int),
                        SetValue = value =>
                        {
                            // As with the escape time, any parsed int is stored and uploaded
                            // without comparing it to the current value.
                            if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var newValue))
                            {
                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.BuildUpTimeSPC), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(_projectService?.CurrentProject?.AppSetup?.BuildUpTimeSPC ?? 1, value.ValueType, value.Name, value.Description, input => {
                                if (!int.TryParse(input, out int lValue))
                                {
                                    return this["NotAValidNumber"];
                                }
                                else if (lValue <= 0 || lValue > 10)
                                {
                                    return this["BuildUpTimeRange"];
                                }
                                return "";
                            }))
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2OutputLevel"], Description = this["SourceControlT2OutputLevelDescription"],
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual,
                        Value = (_projectService?.CurrentProject?.AppSetup?.SourceControlSPCOutputGain ?? 1).ToString() + " dB", ValueType = typeof(string),
                        SetValue = value =>
                        {
                            // AlreadyMeasurementLocked is called with no argument, so it checks Lr
                            // and Ls measurements of every test type, not only SPC.
                            if (IxvolioSettingLocked() || AlreadyMeasurementLocked())
                                return;

                            if (_projectService?.CurrentProject?.AppSetup != null && int.TryParse(value?.ToString(), out var newValue))
                            {
                                // The gain is always stored as zero or below. An entry of 6
                                // becomes -6, while -6 and 0 are kept as they are.
                                if (newValue > 0)
                                    newValue = -newValue;

                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SourceControlSPCOutputGain), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            // The editor receives the stored gain as an int, with 1 as the
                            // fallback when no setup is available.
                            return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(_projectService?.CurrentProject?.AppSetup?.SourceControlSPCOutputGain ?? 1, value.ValueType, value.Name, value.Description, input => {
                                bool lParsed = int.TryParse(input, out int lValue);
                                // Negated before the range check, so typing 95 is tested as -95
                                // and rejected by the -90 limit below.
                                if (lParsed && lValue > 0)
                                    lValue = -lValue;

                                if (!lParsed)
                                {
                                    return this["NotAValidNumber"];
                                }
                                else if (lValue < -90)
                                {
                                    return this["OutputGainRange"];
                                }
                                return "";
                            }, true))
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlL1L2OutputMode"], Description = this["SourceControlOutputModeDescription"],
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual,
                        Values = new List<string>{ SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.Bridge, TextProvider), SourceControlOutputModeTypeHelper.ToString(SourceControlOutputMode.DualChannel, TextProvider) },
                        Value = SourceControlOutputModeTypeHelper.ToString(_projectService.CurrentProject.AppSetup.SourceControlSPCOutputMode, TextProvider), ValueType = typeof(string),
                        SetValue = value =>
                        {
                            // Both locks run in order. In Manual mode only the first alert
                            // appears, because `||` stops the evaluation there.
                            if (IxvolioSettingLocked() || AlreadyMeasurementLocked())
                                return;

                            if (_projectService?.CurrentProject?.AppSetup == null || value is not string lstring)
                                return;

                            // Values holds Bridge at index 0 and DualChannel at index 1. The cast
                            // depends on SourceControlOutputMode numbering them the same way.
                            var newOutputMode = (SourceControlOutputMode)TextValues.First(t => t.Name == this["SourceControlL1L2OutputMode"]).Values.IndexOf(lstring);

                            if (newOutputMode != _projectService.CurrentProject.AppSetup.SourceControlSPCOutputMode)
                            {
                                if (newOutputMode == SourceControlOutputMode.DualChannel)
                                {
                                    // The source count is set to 1 before the mode is stored. Both
                                    // changes go out in the single upload that follows.
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSources), 1);
                                }

                                _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SourceControlSPCOutputMode), newOutputMode);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description })
                                .ConfigureAwait(false);
                        },},

                    new TextValue { Name = this["SourceControlPowerCompensation"], Description = this["SourceControlPowerCompressionDescription"], ValueType = typeof(string),
                        Values = new List<string>{ this["On"], this["Off"] },
                        Value = _projectService.CurrentProject.AppSetup.SourceControlSPCPowerCompensation ? this["On"] : this["Off"],
                        Disabled = _projectService.CurrentProject.AppSetup.SourceControlSPC == SourceControlEnumeration.Manual,
                        SetValue = value =>
                        {
                            if (IxvolioSettingLocked() || AlreadyMeasurementLocked())
                                return;

                            if (value is string lstring)
                            {
                                // Only index 0 ("On") gives true. "Off", or any string not in
                                // Values, gives false.
                                bool newValue = TextValues.First(t => t.Name == this["SourceControlPowerCompensation"]).Values.IndexOf(lstring) == 0;

                                if (newValue != _projectService.CurrentProject.AppSetup.SourceControlSPCPowerCompensation)
                                {
                                    _projectService.UpdateAppSetup(nameof(ProjectAppSetup.SourceControlSPCPowerCompensation), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                }
                            }
                        },
                        GetValue = async value =>
                        {
                            return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description })
                                .ConfigureAwait(false);
                        },},
            ];


            // The finished array is copied into the new collection in one AddRange call, before it
            // replaces TextValues.
            lTextValues.AddRange(spcTextValues);
            TextValues = lTextValues;

            // Needed because the auto-property setter raises no change notification of its own.
            // Without it, bound views would keep showing the old collection.
            RaisePropertyChanged(nameof(TextValues));
        }

        /// <summary>
        /// Ixvolio setting locked check
        /// </summary>
        /// <returns></returns>
        private Boolean IxvolioSettingLocked()
        {
            // Shows the alert and returns true only when source control is Manual. For any other
            // value it returns false and shows nothing, so the caller may continue.
            if (_projectService.CurrentProject.AppSetup.SourceControlSPC==SourceControlEnumeration.Manual)
            {
                var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedManual"], OkText = this["OK"] };
                _userDialogs?.Alert(lConfig);
                return true;
            }
            else
                return false;
        }

    /// <summary>
    /// Resets the SPC counts and times to the defaults of the given method. Only project settings
    /// are written here. The caller uploads them afterwards.
    /// </summary>
    public static void UpdateAppSetupSPCIndoorMethod(IndoorMethod indoorMethod, IProjectService project)
    {
        // Every method starts from two sources, including values other than DiscretePoints and
        // Scanning, which get only this one change.
        project.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSources), 2);
        if (indoorMethod == IndoorMethod.DiscretePoints)
        {
            // DiscretePoints uses 5 SR positions, 5 RP positions, and preset times of 15 seconds
            // for both measurement sets.
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSRMic), 5);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfRPMic), 5);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCRPMeasurementTime), MeasurementTime.Preset);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCSRMeasurementTime), MeasurementTime.Preset);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCSRPresetTime), TimeSpan.FromSeconds(15));
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCRPPresetTime), TimeSpan.FromSeconds(15));
        }
        else if (indoorMethod == IndoorMethod.Scanning)
        {
            // Scanning uses 1 SR and 5 RP positions with free timing. The preset times are not
            // written, so they keep their earlier values.
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfSRMic), 1);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCNoOfRPMic), 5);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCRPMeasurementTime), MeasurementTime.Free);
            project.UpdateAppSetup(nameof(ProjectAppSetup.SPCSRMeasurementTime), MeasurementTime.Free);
        }
    }

    /// <summary>
    /// Returns true, and alerts, when any Lr or Ls measurement exists. Lb measurements never count
    /// here. The default NoOfTasks means "any test type", and any other SuppTask limits the check
    /// to that type.
    /// </summary>
    private Boolean AlreadyMeasurementLocked(SuppTask partition = SuppTask.NoOfTasks)
    {
        List<SuppFunc> lMeasurementfunctions = new List<SuppFunc>() { SuppFunc.Lr, SuppFunc.Ls };
        Boolean lMeasurementsExisting;
        // NoOfTasks is the parameter's default, so calls without an argument take this branch.
        if (partition == SuppTask.NoOfTasks)
            lMeasurementsExisting = _projectService.CurrentProject.MeasurementsMetadata.Any(x => lMeasurementfunctions.Contains(x.Function));
        else
            lMeasurementsExisting = _projectService.CurrentProject.MeasurementsMetadata.Any(x => lMeasurementfunctions.Contains(x.Function) && x.TestType == partition);

        // One alert is shown for both branches, with the same message whichever test type was
        // checked.
        if (lMeasurementsExisting)
        {
            var lConfig = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyL1L2"], OkText = this["OK"] };
            _userDialogs?.Alert(lConfig);
            return true;
        }
        else
            return false;
    }


}
