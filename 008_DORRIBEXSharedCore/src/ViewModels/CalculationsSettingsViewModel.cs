/*
 * Shows the current project's calculation settings as a list of PartitionTextValue entries and
 * applies the user's edits to that project's AppSetup. InitializeList builds the entries from
 * AppSetup and adds some of them only for certain standards. Each entry has a GetValue delegate
 * that opens a string selector or a text editor, and a SetValue delegate that checks the returned
 * string. When the value changes, SetValue updates AppSetup, uploads the project and reloads the
 * calculated averages. EditValueAsync runs GetValue and then SetValue, and rebuilds the list so
 * the displayed values follow the new setup. A flag set during editing stops ViewDisappearing from
 * closing this view while a child view is open.
 */
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using static DORRIBEX.Shared.Core.Models.PostProcessing.BACalculation;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// Prepare must run before the list is shown, because PartitionTextValues starts as an empty
    /// collection.
    /// </summary>
    public class CalculationsSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Held as the concrete BKNavigationService because every GetValue delegate calls its
        /// three-type-argument Navigate, which returns the string chosen or typed in the child
        /// view.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Set by TryResolve in the constructor rather than injected, so it can stay null.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;
        /// <summary>
        /// InitializeList replaces this collection as a whole rather than editing it in place. The
        /// private auto setter raises no change notice, so InitializeList raises it explicitly
        /// after each assignment.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = [];

        private bool _isEditing;
        /// <summary>
        /// True only while EditValueAsync awaits a GetValue navigation. ViewDisappearing reads it
        /// to tell a child view opening from the user leaving this screen.
        /// </summary>
        private bool _isEditingValue;

        /// <summary>
        /// SetProperty stores the value and raises change notification only when it differs from
        /// the current one.
        /// </summary>
        public bool IsEditing { get => _isEditing; set => SetProperty(ref _isEditing, value); }
        private IMvxAsyncCommand<PartitionTextValue>? _EditValueCommand;
        /// <summary>
        /// Created on first access and then reused. Each execution passes the tapped entry to
        /// EditValueAsync.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ??= new MvxAsyncCommand<PartitionTextValue>((Func<PartitionTextValue, Task>)EditValueAsync);

        public CalculationsSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService) : base(textProvider)
        {
            // The as-cast gives null when the injected navigation service is of any other type.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            // TryResolve leaves _userDialogs null when no IBKUserDialogs is registered, which is
            // why the floor type alert is invoked with the null-conditional operator.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }

        /// <summary>
        /// Builds the list before the view appears and sets the localized title through the base
        /// indexer.
        /// </summary>
        public override void Prepare()
        {
            // Reads CurrentProject.AppSetup, so a current project must be loaded by this point.
            InitializeList();
            IsEditing = true;
            Name = this["Calculations"];
        }

        /// <summary>
        /// Reads CurrentProject.AppSetup to set each entry's displayed Value. It runs again after
        /// every edit, so values, Disabled flags and the formatted L1 check label all reflect the
        /// latest setup. Each SetValue finds its own entry again by localized Name in
        /// PartitionTextValues, so every Name must be unique and identical to the string used in
        /// its lookup.
        /// </summary>
        private void InitializeList()
        {
            // It is also possible to group the partition text values to make certain values only visible or correct for a certain standard or task.
            var newPartitionTextValues = new MvxObservableCollection<PartitionTextValue>
            {
                new PartitionTextValue
                {
                  // Order matters in Values: SetValue turns the chosen string's position in Values
                  // into the stored Precision.
                  Name = this["CalculationsReferenceCurveIncrement"],
                  ValueType = typeof(string),
                  Values = ["1 dB", "0.1 dB"],
                  Value = _projectService.CurrentProject.AppSetup.RefCurveIncrement == Models.PostProcessing.BACalculation.Precision.onedB ? "1 dB" : "0.1 dB",
                  Description = this["CalculationsReferenceCurveIncrementDescription"],
                  SetValue = (value) =>
                  {
                      // Input that is not a string is ignored, and nothing is stored.
                      if (value is string refCurveIncrementString)
                      {
                          // Searches PartitionTextValues, which at call time holds the list this
                          // entry belongs to. First throws if no entry has this name, and IndexOf
                          // gives -1 for a string that is not in Values.
                          var index = PartitionTextValues.First(t => t.Name == this["CalculationsReferenceCurveIncrement"]).Values.IndexOf(refCurveIncrementString);
                          // Position 0 ("1 dB") gives Precision value 1. Any other position,
                          // including -1, gives 2; for example, "0.1 dB" at position 1 becomes 2.
                          var newValue = (Precision)(index == 0 ? 1 : 2);
                          // An unchanged selection skips the update, upload and reload below.
                          if (newValue != _projectService.CurrentProject.AppSetup.RefCurveIncrement)
                          {
                              // AppSetup is updated by property name before the upload, so the
                              // uploaded project carries the new value.
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.RefCurveIncrement), newValue);
                              // Sends the whole current project, not only the changed setting.
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              // Runs last so the averages are reloaded with the setup just stored.
                              // Every SetValue in this list ends with the same three calls in this
                              // order.
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description!} ).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                  Name = this["CalculationsEnsembleAveraging"],
                  ValueType = typeof(string),
                  Values = [this["Yes"], this["No"]],
                  Value = _projectService.CurrentProject.AppSetup.EnsembleAveraging ? this["Yes"] : this["No"],
                  Description = this["CalculationsEnsembleAveragingDescription"],
                  SetValue = (value) =>
                  {
                      // Only string selections from the selector are handled.
                      if (value is string ensembleAveragingString)
                      {
                          // Position 0, the localized Yes, gives true. No, or a string not in
                          // Values, gives false.
                          var newValue = PartitionTextValues.First(t => t.Name == this["CalculationsEnsembleAveraging"]).Values.IndexOf(ensembleAveragingString) == 0;
                          // Skips the upload and reload when the flag already has this value.
                          if (newValue != _projectService.CurrentProject.AppSetup.EnsembleAveraging)
                          {
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.EnsembleAveraging), newValue);
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                  Name = this["CalculationsT0"],
                  Value = _projectService.CurrentProject.AppSetup.T0 + " s",
                  ValueType = typeof(float),
                  SetValue = (value) =>
                  {
                      // Accepts 0.1 to 10 inclusive. A parse failure or an out-of-range number is
                      // dropped silently and T0 stays as it was. Unlike the choice entries, T0 is
                      // stored and uploaded even when it equals the current value. For example,
                      // "2.5" is stored as 2.5 and then shown as "2.5 s".
                      if (float.TryParse(value?.ToString(), out var newValue) && newValue >= 0.1 && newValue <= 10)
                      {
                          _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.T0), newValue);
                          _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                          PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                      }
                  },
                  GetValue = async (value) =>
                  {
                      // Strips the " s" suffix added for display so the editor opens with a bare
                      // number; "2.5 s" becomes "2.5".
                      var string_value = value.Value.Replace(" s", "");
                      // The validator passed to the editor uses the same 0.1–10 limits as
                      // SetValue, so text the editor accepts is also accepted when stored.
                      return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                          value.ValueType, value.Name, this["CalculationsT0Description"], (input) =>
                              {
                                  // Returns a localized message for text that is not a float or
                                  // lies outside the range, and "" when both checks pass. For
                                  // example, "12" yields the range message filled with 0.1 and 10.
                                  if (!float.TryParse(input, out var t0))
                                      return this["NotAValidNumber"];
                                  else if (t0 < 0.1 || t0 > 10)
                                      return string.Format(this["NumberShouldBeInRange"], 0.1, 10);
                                  else
                                      return "";
                              }, false)).ConfigureAwait(false);
                  }
                },
                new PartitionTextValue
                {
                  Name = this["CalculationsCalculateUsing"],
                  ValueType = typeof(string),
                  Values = ["T20", "T30"],
                  Value = _projectService.CurrentProject.AppSetup.CalculateUsing == 0 ? "T20" : "T30",
                  Description = this["CalculationsCalculateUsingDescription"],
                  SetValue = (value) =>
                  {
                      // Only string selections are handled; anything else leaves CalculateUsing
                      // unchanged.
                      if (value is string calculateUsingString)
                      {
                          // The stored enum value is the position in Values: "T20" gives 0 and
                          // "T30" gives 1. This matches the test against 0 that picks the
                          // displayed value.
                          var newValue = (CalculateUsing)PartitionTextValues.First(t => t.Name == this["CalculationsCalculateUsing"]).Values.IndexOf(calculateUsingString);
                          // The comparison is on the enum value, so reselecting the current option
                          // stores nothing.
                          if (newValue != _projectService.CurrentProject.AppSetup.CalculateUsing)
                          {
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.CalculateUsing), newValue);
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare {Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                  Name = this["CalculationsCorrectForBackgroundNoise"],
                  ValueType = typeof(string),
                  Values = [this["Yes"], this["No"]],
                  Value = _projectService.CurrentProject.AppSetup.CorrectForBackgroundNoise ? this["Yes"] : this["No"],
                  Description = this["CalculationsCorrectForBackgroundNoiseDescription"],
                  SetValue = (value) =>
                  {
                      // Only string selections are handled.
                      if (value is string correctForBackgroundNoiseString)
                      {
                          // Position 0 (Yes) gives true; any other string gives false.
                          var newValue = PartitionTextValues.First(t => t.Name == this["CalculationsCorrectForBackgroundNoise"]).Values.IndexOf(correctForBackgroundNoiseString) == 0;
                          if (newValue != _projectService.CurrentProject.AppSetup.CorrectForBackgroundNoise)
                          {
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.CorrectForBackgroundNoise), newValue);
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                  Name = string.Format(this["CalculationsL1Check6dBRule"], _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2019 ? 8 : 6),
                  ValueType = typeof(string),
                  Values = [this["Yes"], this["No"]],
                  Value = _projectService.CurrentProject.AppSetup.L1Check6dBRule ? this["Yes"] : this["No"],
                  MultiTestTypes = (SuppTask.Airborne, SuppTask.Facade),
                  Description = this["CalculationsL1Check6dBRuleDescription"],
                  SetValue = (value) =>
                  {
                      // Only string selections are handled.
                      if (value is string l1Check6dBRuleString)
                      {
                          // Rebuilds the same formatted label to find the entry. Both expressions
                          // must stay identical, or First finds no match and throws.
                          var newValue =  PartitionTextValues.First(t => t.Name == string.Format(this["CalculationsL1Check6dBRule"], _projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2019 ? 8 : 6)).Values.IndexOf(l1Check6dBRuleString) == 0;
                          // Only a changed flag is stored and uploaded.
                          if (newValue != _projectService.CurrentProject.AppSetup.L1Check6dBRule)
                          {
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1Check6dBRule), newValue);
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description!}).ConfigureAwait(false)
                },
                new PartitionTextValue
                {
                  Name = this["CalculationsL1L2CheckStdDeviation"],
                  ValueType = typeof(string),
                  Values = [this["Yes"], this["No"]],
                  Value = _projectService.CurrentProject.AppSetup.L1L2CheckStdDeviation ? this["Yes"] : this["No"],
                  Description = this["CalculationsL1L2CheckStdDeviationDescription"],
                  SetValue = (value) =>
                  {
                      // Only string selections are handled.
                      if (value is string l1L2CheckStdDeviationString)
                      {
                          // Position 0 (Yes) gives true; any other string gives false.
                          var newValue = PartitionTextValues.First(t => t.Name == this["CalculationsL1L2CheckStdDeviation"]).Values.IndexOf(l1L2CheckStdDeviationString) == 0;
                          if (newValue != _projectService.CurrentProject.AppSetup.L1L2CheckStdDeviation)
                          {
                              _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2CheckStdDeviation), newValue);
                              _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                              PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                          }
                      }
                  },
                  GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                },

            };
            // The rubber hammer and floor type entries exist only for NEN and NEN2006 projects.
            // For other standards these settings cannot be edited on this screen.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2006)
            {
                // Added before the floor type entry, so the controlling option is listed first.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationsRubberHammer"],
                    ValueType = typeof(string),
                    Values = [this["Yes"], this["No"]],
                    Value = _projectService.CurrentProject.AppSetup.RubberHammer ? this["Yes"] : this["No"],
                    Description = this["CalculationsRubberHammerDescription"],
                    TestType = SuppTask.Impact,
                    SetValue = (value) =>
                    {
                        // Only string selections are handled.
                        if (value is string rubberHammerString)
                        {
                            // Position 0 (Yes) gives true. A change here also flips the floor type
                            // entry's Disabled flag once EditValueAsync rebuilds the list.
                            var newValue = PartitionTextValues.First(t => t.Name == this["CalculationsRubberHammer"]).Values.IndexOf(rubberHammerString) == 0;
                            if (newValue != _projectService.CurrentProject.AppSetup.RubberHammer)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.RubberHammer), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                });
                // Marked Disabled while RubberHammer is off. SetValue enforces the same rule
                // itself, in case a value reaches it anyway.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationsFloorType"],
                    ValueType = typeof(string),
                    Values = [this["Wood"], this["Stone"]],
                    Value = _projectService.CurrentProject.AppSetup.FloorType == 0 ? this["Wood"] : this["Stone"],
                    Description = this["CalculationsFloorTypeDescription"],
                    TestType = SuppTask.Impact,
                    Disabled = !_projectService.CurrentProject.AppSetup.RubberHammer,
                    SetValue = (value) =>
                    {
                        // Only string selections are handled.
                        if (value is string floorTypeString)
                        {
                            // Wood is position 0 and Stone is position 1, matching the test
                            // against 0 that picks the displayed value.
                            var newValue = (FloorType)PartitionTextValues.First(t => t.Name == this["CalculationsFloorType"]).Values.IndexOf(floorTypeString);
                            if (newValue != _projectService.CurrentProject.AppSetup.FloorType)
                            {
                                // A changed floor type with the rubber hammer off is refused with
                                // an alert and not stored.
                                if (!_projectService.CurrentProject.AppSetup.RubberHammer)
                                {
                                    // Built with localized title, message and button text.
                                    AlertConfig errorAlert = new ()
                                    {
                                        Title = this["Error"],
                                        Message = this["FloorTypeOnlyRelevantForRubberHammer"],
                                        OkText = this["OK"],
                                    };
                                    // No alert is shown when no dialog service was resolved; the
                                    // value is still not stored.
                                    _userDialogs?.Alert(errorAlert);
                                }
                                else
                                {
                                    // Reached only when the rubber hammer is on and the floor type
                                    // actually changed.
                                    _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.FloorType), newValue);
                                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                    PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                                }
                            }
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                });
            }
            // NEN, NEN2006 and NEN2019 projects get Cr. The next block, under the same condition,
            // adds CL, so Cr is always listed before CL.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2006 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2019)
            {
                // Shown with a " dB" suffix, which GetValue removes before editing.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationSettingsCr"],
                    Value = _projectService.CurrentProject.AppSetup.Cr + " dB",
                    ValueType = typeof(float),
                    TestType = SuppTask.Facade,
                    SetValue = (value) =>
                    {
                        // ToString on a null value gives null, which float.TryParse rejects.
                        var string_value = value?.ToString();
                        // Accepts -10 to 10 dB inclusive; other input is ignored. A valid value is
                        // stored even if it equals the current one.
                        if (float.TryParse(string_value, out var newValue) && newValue >= -10 && newValue <= 10)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.Cr), newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Strips " dB" so "3 dB" opens in the editor as "3".
                        var string_value = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                            value.ValueType, value.Name, this["CalculationSettingsCrDescription"], (input) =>
                                {
                                    // Uses the same limits as SetValue. For example, "-12" yields
                                    // the range message filled with -10 and 10.
                                    if (!float.TryParse(input, out var cr))
                                        return this["NotAValidNumber"];
                                    else if (cr < -10 || cr > 10)
                                        return string.Format(this["NumberShouldBeInRange"], -10, 10);
                                    else
                                        return "";
                                }, false)).ConfigureAwait(false);
                    }
                });
            }
            // Same standards as the Cr block above.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2006 || _projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN2019)
            {
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationSettingsCL"],
                    Value = _projectService.CurrentProject.AppSetup.CL + " dB",
                    ValueType = typeof(float),
                    TestType = SuppTask.Facade,
                    SetValue = (value) =>
                    {
                        var string_value = value?.ToString();
                        // CL accepts -3 to 20 dB inclusive, a different range from Cr. For
                        // example, 15 is stored and -4 is ignored.
                        if (float.TryParse(string_value, out var newValue) && newValue >= -3 && newValue <= 20)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.CL), newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Strips the display suffix before editing.
                        var string_value = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                            value.ValueType, value.Name, this["CalculationSettingsCLDescription"], (input) =>
                                {
                                    // Uses the same -3 to 20 limits as SetValue, so the two checks
                                    // agree.
                                    if (!float.TryParse(input, out var cl))
                                        return this["NotAValidNumber"];
                                    else if (cl < -3 || cl > 20)
                                        return string.Format(this["NumberShouldBeInRange"], -3, 20);
                                    else
                                        return "";
                                }, false)).ConfigureAwait(false);
                    }
                });
            }
            // Only plain NEN, not NEN2006 or NEN2019, gets the traffic type entry.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.NEN)
            {
                // The Values order Road, Rail, Air, Other must match TrafficType positions 0 to 3.
                // Both the Value chain and SetValue's cast rely on that order.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationsTrafficType"],
                    ValueType = typeof(string),
                    Values = [this["Road"], this["Rail"], this["Air"], this["Other"]],
                    Value = _projectService.CurrentProject.AppSetup.TrafficType == 0 ? this["Road"] : _projectService.CurrentProject.AppSetup.TrafficType == TrafficType.rail ? this["Rail"] : _projectService.CurrentProject.AppSetup.TrafficType == TrafficType.air ? this["Air"] : this["Other"],
                    TestType = SuppTask.Facade,
                    Description = this["CalculationsTrafficTypeDescription"],
                    SetValue = (value) =>
                    {
                        // Only string selections are handled.
                        if (value is string trafficTypeString)
                        {
                            // The position becomes the enum value; for example, "Air" at position
                            // 2 becomes TrafficType 2.
                            var newValue = (TrafficType)PartitionTextValues.First(t => t.Name == this["CalculationsTrafficType"]).Values.IndexOf(trafficTypeString);
                            if (newValue != _projectService.CurrentProject.AppSetup.TrafficType)
                            {
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.TrafficType), newValue);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (TextValue value) => await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description! }).ConfigureAwait(false)
                });

            }
            // ASTM projects get two correction entries. Both are limited to -10 to 10 dB, and each
            // is stored under its own AppSetup property.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.ASTM)
            {
                // Shows COILR_Correction with a " dB" suffix that GetValue removes before editing.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationSettingsOILR"],
                    Value = _projectService.CurrentProject.AppSetup.COILR_Correction + " dB",
                    ValueType = typeof(float),
                    TestType = SuppTask.Facade,
                    SetValue = (value) =>
                    {
                        var string_value = value?.ToString();
                        // Accepts -10 to 10 inclusive; other input leaves the correction
                        // unchanged.
                        if (float.TryParse(string_value, out var newValue) && newValue >= -10 && newValue <= 10)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.COILR_Correction), newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var string_value = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                            value.ValueType, value.Name, this["CalculationSettingsOILRDescription"], (input) =>
                                {
                                    // Matches the SetValue limits; "11" yields the range message
                                    // filled with -10 and 10.
                                    if (!float.TryParse(input, out var COILR))
                                        return this["NotAValidNumber"];
                                    else if (COILR < -10 || COILR > 10)
                                        return string.Format(this["NumberShouldBeInRange"], -10, 10);
                                    else
                                        return "";
                                }, false)).ConfigureAwait(false);
                    }
                });
                // Same shape and limits as the entry above, but reads and writes OITL_Correction.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["CalculationSettingsOITL"],
                    Value = _projectService.CurrentProject.AppSetup.OITL_Correction + " dB",
                    ValueType = typeof(float),
                    TestType = SuppTask.Facade,
                    SetValue = (value) =>
                    {
                        var string_value = value?.ToString();
                        // Accepts -10 to 10 inclusive; a valid value is stored even when
                        // unchanged.
                        if (float.TryParse(string_value, out var newValue) && newValue >= -10 && newValue <= 10)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.OITL_Correction), newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var string_value = value.Value.Replace(" dB", "");
                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                            value.ValueType, value.Name, this["CalculationSettingsOITLDescription"], (input) =>
                                {
                                    if (!float.TryParse(input, out var OITL))
                                        return this["NotAValidNumber"];
                                    else if (OITL < -10 || OITL > 10)
                                        return string.Format(this["NumberShouldBeInRange"], -10, 10);
                                    else
                                        return "";
                                }, false)).ConfigureAwait(false);
                    }
                });
            }
            // Only ISO10140 projects get the element count, an integer entry.
            if (_projectService.CurrentProject.AppSetup.Standard == SuppStd.ISO10140)
            {
                // Displayed with no unit suffix.
                newPartitionTextValues.Add(new PartitionTextValue
                {
                    Name = this["NumberOfElements"],
                    Value = _projectService.CurrentProject.AppSetup.NumberOfElements.ToString(),
                    ValueType = typeof(int),
                    TestType = SuppTask.Airborne,
                    SetValue = (value) =>
                    {
                        var string_value = value?.ToString();
                        // Accepts whole numbers 1 to 100. "2.5" fails int.TryParse and is ignored,
                        // and so is "0".
                        if (int.TryParse(string_value, out var newValue) && newValue >= 1 && newValue <= 100)
                        {
                            _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.NumberOfElements), newValue);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    }, GetValue = async (value) =>
                    {
                        // There is no unit suffix to strip, so the displayed value goes to the
                        // editor unchanged.
                        var string_value = value.Value;

                        return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(string_value,
                            value.ValueType, value.Name, this["CalculationSettingsNumberOfElementsDescription"], (input) =>
                            {
                                // "0" yields the range message filled with 1 and 100, and text
                                // that is not an integer yields the not-a-number message.
                                if (!int.TryParse(input, out var numberOfElements))
                                    return this["NotAValidNumber"];
                                else if (numberOfElements < 1 || numberOfElements > 100)
                                    return string.Format(this["NumberShouldBeInRange"], 1, 100);
                                else
                                    return "";
                            }, false)).ConfigureAwait(false);
                    }
                });
            }
            // The list is built aside and assigned whole, so the bound view sees a complete list.
            PartitionTextValues = newPartitionTextValues;
            // Needed because the private setter raises no change notice.
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Close view when users returns to navigation bar
        /// </summary>
        public override void ViewDisappearing()
        {
            // Opening a selector or editor from EditValueAsync also makes this view disappear, and
            // the flag keeps it open then. Any other disappearance closes it on a worker thread
            // without waiting, so ViewDisappearing returns at once.
            if (!_isEditingValue)
                _ = Task.Run(() => CloseViewAsync());
        }

        /// <summary>
        /// The part of 'ViewDisappearing' that is asynchronous. This is not done in 'ViewDisappearing' to not 'lock' the MvvmCross framework.
        /// </summary>
        private async Task CloseViewAsync() => await _navigationService.Close(this).ConfigureAwait(false);
        /// <summary>
        /// Runs the entry's GetValue to open the child view, waits for its string, passes it to
        /// SetValue, then rebuilds the list. The order matters: the flag must be set before
        /// navigating and cleared after the child returns.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            // Set before navigating, because the navigation itself makes this view disappear.
            _isEditingValue = true;
            // GetValue takes a TextValue, so the entry is passed as one. The await lasts until the
            // child view closes and returns its string.
            var result = await value.GetValue((TextValue)value).ConfigureAwait(false);
            // Cleared as soon as the child returns, so a later disappearance closes this view as
            // usual.
            _isEditingValue = false;
            // A null result leaves the setup and the list as they are.
            if (result == null)
                return;
            // SetValue does its own parsing, range and change checks, so a returned string may
            // still be dropped here.
            value.SetValue(result);
            // Rebuilds even when SetValue stored nothing. This refreshes displayed values and the
            // entries that depend on other settings, such as the floor type's Disabled flag.
            InitializeList();
        }
    }
}
