/*
 * Lets the user view and change three measurement reuse settings (L1, B2 and T2) of the current
 * project, each stored as a ReUseMode in the project's AppSetup. InitializeList rebuilds one
 * PartitionTextValue per setting: its shown text comes from AppSetup, GetValue opens a string
 * selector, and SetValue maps the chosen text back to a ReUseMode and saves it. EditValueCommand
 * runs GetValue, then SetValue, then rebuilds the list so the rows show what was actually stored.
 * A save updates AppSetup, uploads the project and reloads calculated averages, in that order. The
 * view closes itself when it disappears, except while a selector opened from it is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Models.PostProcessing.Enumerations;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.Measuring;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class MeasurementPlanMeasurementReuseSettingsViewModel : BaseViewModel
    {
        #region Fields

        /// <summary>
        /// Cast with as, so it is null if the injected service is not a BKNavigationService; it
        /// supplies both the result-returning Navigate used by GetValue and Close.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Optional: filled by TryResolve and left null when no implementation is registered, in
        /// which case every ?.Alert call is skipped and the user sees no message.
        /// </summary>
        private readonly IBKUserDialogs? _userDialogs;
        private readonly IWebXiService _webXi;

        private bool _isEditing = false;
        /// <summary>
        /// True while a selector page opened by EditValueAsync is on screen, so that
        /// ViewDisappearing, which also fires on that forward navigation, does not close this view.
        /// </summary>
        private bool _isEditingValue = false;

        #endregion

        #region Properties

        public bool IsEditing
        {
            get => _isEditing;
            set => SetProperty(ref _isEditing, value);
        }

        /// <summary>
        /// InitializeList replaces this collection outright instead of editing it, so bindings
        /// learn of the change only through the explicit RaisePropertyChanged call.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new MvxObservableCollection<PartitionTextValue>();

        #endregion

        #region Commands

        IMvxAsyncCommand<PartitionTextValue> _EditValueCommand;
        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ??= new MvxAsyncCommand<PartitionTextValue>(EditValueAsync);
        #endregion


        #region Ctor

        public MeasurementPlanMeasurementReuseSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IWebXiService webXi)
            : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            Mvx.IoCProvider.TryResolve(out _userDialogs);
            _webXi = webXi;
        }

        #endregion

        #region Overrides of BaseViewModel

        /// <summary>
        /// The list is built before IsEditing and Name are set; InitializeList needs CurrentProject
        /// and its AppSetup to be non-null.
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementPlanMeasurementReuse"];
        }

        private void InitializeList()
        {
            // In each entry, Values must stay in the order Automatic, On, Off because SetValue
            // casts the chosen index straight to ReUseMode; for example, choosing "Off" gives
            // index 2, which is saved as (ReUseMode)2.
            PartitionTextValues = new MvxObservableCollection<PartitionTextValue>
            {
                // L1 Reuse setting
                new PartitionTextValue
                {
                    // Rows are later found by this localized name, so each entry's name must be
                    // unique and must match the name SetValue searches for.
                    Name = this["MeasurementControlL1Reuse"],
                    ValueType = typeof(string),
                    Values = new List<string> {
                        this["Automatic"],
                        this["On"],
                        this["Off"]
                    },
                    Value = _projectService.CurrentProject!.AppSetup!.ReUseL1 == ReUseMode.Automatic ? this["Automatic"] : _projectService.CurrentProject!.AppSetup!.ReUseL1 == ReUseMode.On ? this["On"] : this["Off"],
                    Description = this["L1ReuseDescription"],
                    TestType = BACalculation.SuppTask.Airborne,
                    SetValue = (value) => {
                        // Values that are not strings are ignored, so nothing is saved.
                        if (value is string s)
                        {
                            // The row is looked up again in the current collection by name; a
                            // string that is not one of its Values gives IndexOf -1, which is cast
                            // unchanged.
                            var reuseMode = (ReUseMode)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1Reuse"]).Values!.IndexOf(s);
                            // Choosing the mode that is already stored does nothing: no save, no
                            // upload and no reload.
                            if (reuseMode != _projectService.CurrentProject!.AppSetup!.ReUseL1)
                            {
                                // With PlannedMeasurements set, only On is refused; Automatic and
                                // Off are still saved. The return leaves AppSetup unchanged, so
                                // the list rebuilt after this shows the old value again.
                                if (_projectService.CurrentProject!.AppSetup!.PlannedMeasurements && reuseMode == ReUseMode.On)
                                {
                                    var alertConfig = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedPlannedNotPermitted"],
                                        OkText = this["OK"]
                                    };

                                    _userDialogs?.Alert(alertConfig);
                                    return;
                                }

                                // Saves the property named by nameof, sends the changed project
                                // through UploadProjectToSlm, and then reloads calculated averages
                                // so they match the new reuse mode.
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.ReUseL1), reuseMode);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);

                                // Shown only for L1, and only after the setting has already been
                                // saved: for Automatic or On under any of these four standards, it
                                // is a warning and does not undo the change.
                                if (reuseMode != ReUseMode.Off && (_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019))
                                {
                                    var alertConfig = new AlertConfig
                                    {
                                        Title = this["Warning"],
                                        Message = this["ReuseISOStandardRuleWarning"],
                                        OkText = this["OK"]
                                    };

                                    _userDialogs?.Alert(alertConfig);
                                }
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        // Opens the selector with the row's options, the current choice as the
                        // pre-selected entry, and the row's name and description; the awaited
                        // result is the chosen string.
                        var navResult = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        // A null result from the selector is passed on as null, and EditValueAsync
                        // treats it as "no change".
                        if (navResult is null)
                            return null;

                        return navResult;
                    }
                },

                // B2 Reuse setting
                new PartitionTextValue
                {
                    Name = this["MeasurementControlB2Reuse"],
                    ValueType = typeof(string),
                    Values = new List<string> {
                        this["Automatic"],
                        this["On"],
                        this["Off"]
                    },
                    Value = _projectService.CurrentProject!.AppSetup!.ReUseB2 == ReUseMode.Automatic ? this["Automatic"] : _projectService.CurrentProject!.AppSetup!.ReUseB2 == ReUseMode.On ? this["On"] : this["Off"],
                    Description = this["B2ReuseDescription"],
                    SetValue = (value) => {
                        if (value is string s)
                        {
                            // Same mapping as for L1, but this searches by the B2 row name; a
                            // wrong name makes First throw.
                            var reuseMode = (ReUseMode)PartitionTextValues.First(t => t.Name == this["MeasurementControlB2Reuse"]).Values!.IndexOf(s);
                            if (reuseMode != _projectService.CurrentProject!.AppSetup!.ReUseB2)
                            {
                                // Same rule as for L1: On is refused while PlannedMeasurements is
                                // set.
                                if (_projectService.CurrentProject!.AppSetup!.PlannedMeasurements && reuseMode == ReUseMode.On)
                                {
                                    var alertConfig = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedPlannedNotPermitted"],
                                        OkText = this["OK"]
                                    };

                                    _userDialogs?.Alert(alertConfig);
                                    return;
                                }

                                // Same save, upload and reload order as for L1, but B2 has no
                                // standard-specific warning afterwards.
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.ReUseB2), reuseMode);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var navResult = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        if (navResult is null)
                            return null;

                        return navResult;
                    }
                },

                // T2 Reuse setting
                new PartitionTextValue
                {
                    Name = this["MeasurementControlT2Reuse"],
                    ValueType = typeof(string),
                    Values = new List<string> {
                        this["Automatic"],
                        this["On"],
                        this["Off"]
                    },
                    Value = _projectService.CurrentProject!.AppSetup!.ReUseT2 == ReUseMode.Automatic ? this["Automatic"] : _projectService.CurrentProject!.AppSetup!.ReUseT2 == ReUseMode.On ? this["On"] : this["Off"],
                    Description = this["T2ReuseDescription"],
                    SetValue = (value) => {
                        if (value is string s)
                        {
                            // Same index-to-ReUseMode mapping, found by the T2 row name.
                            var reuseMode = (ReUseMode)PartitionTextValues.First(t => t.Name == this["MeasurementControlT2Reuse"]).Values!.IndexOf(s);
                            if (reuseMode != _projectService.CurrentProject!.AppSetup!.ReUseT2)
                            {
                                if (_projectService.CurrentProject!.AppSetup!.PlannedMeasurements && reuseMode == ReUseMode.On)
                                {
                                    var alertConfig = new AlertConfig
                                    {
                                        Title = this["Error"],
                                        Message = this["SettingLockedPlannedNotPermitted"],
                                        OkText = this["OK"]
                                    };

                                    _userDialogs?.Alert(alertConfig);
                                    return;
                                }

                                // Same save sequence for T2, also without the standard warning.
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.ReUseT2), reuseMode);
                                _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                                PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                            }
                        }
                    },
                    GetValue = async (value) =>
                    {
                        var navResult = await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare
                        {
                            Strings = value.Values,
                            SelectedString = value.Value,
                            Title = value.Name,
                            Description = value.Description
                        }).ConfigureAwait(false);

                        if (navResult is null)
                            return null;

                        return navResult;
                    }
                },
            };

            // Needed because the property setter is private and raises no notification of its own.
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Leaving this page by any route other than opening a selector closes the view model;
        /// Task.Run starts the close without waiting for it.
        /// </summary>
        public override void ViewDisappearing()
        {
            if (!_isEditingValue)
                _ = Task.Run(CloseViewAsync);
        }

        #endregion

        #region Methods

        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one edit: it shows the selector, applies the choice, and refreshes the rows. Both
        /// GetValue and SetValue are assumed to be set on the row.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            // Set before navigating so that the disappearing event raised by the selector page
            // does not close this view.
            _isEditingValue = true;
            var result = await value.GetValue!(value).ConfigureAwait(false);
            // Cleared once the selector has returned, whether or not a value was chosen.
            _isEditingValue = false;
            if (result is null)
                return;

            // SetValue may refuse the choice with an alert and store nothing.
            value.SetValue!(result);

            // Rebuilds every row from the stored AppSetup, so a refused or unchanged choice goes
            // back to the stored text and an accepted one shows the new mode.
            InitializeList();
        }

        #endregion
    }
}
