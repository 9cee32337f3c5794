/*
 * Presents one editable row, the low-frequency correction switch, shown as localized On and Off
 * and locked unless measurements are planned. Editing opens a string selector through
 * BKNavigationService. The chosen string is written to the project setup, the project is uploaded
 * to the instrument and the averages are recalculated. The row is then rebuilt from the stored
 * setup. Leaving the page closes it unless the selector is open.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services.Measuring;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The low-frequency (ISO 16283 corner position) settings of the measurement plan, opened from
    /// the levels settings page: whether the low-frequency bands are corrected.
    /// </summary>
    public class MeasurementPlanMeasurementControlLFSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Null unless the registered navigation service is a BKNavigationService; both the
        /// selector and the close calls go through it.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private bool _isEditing;
        /// <summary>
        /// True while the selector is open, so the page disappearing behind it does not close this
        /// view model.
        /// </summary>
        private bool _isEditingValue;
        private IMvxAsyncCommand<PartitionTextValue> _EditValueCommand;

        public bool IsEditing
        {
            get { return _isEditing; }
            set { SetProperty(ref _isEditing, value); }
        }

        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<PartitionTextValue>(EditValueAsync));

        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new MvxObservableCollection<PartitionTextValue>();

        public MeasurementPlanMeasurementControlLFSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService)
            : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
        }

        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementPlanMeasurementControlLFSettings"];
        }

        private void InitializeList()
        {
            // Each call replaces the collection, and the RaisePropertyChanged below tells the view
            // to bind to the new one.
            PartitionTextValues = new MvxObservableCollection<PartitionTextValue>
            {
                new PartitionTextValue
                {
                    Name = this["CorrectLowFrequency"],
                    ValueType = typeof(string),
                    Values = new List<string> { this["On"], this["Off"] },
                    Value = _projectService.CurrentProject.AppSetup.CorrectLowFrequency ? this["On"] : this["Off"],
                    Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    SetValue = (value) =>
                    {
                        if (value is string s)
                        {
                            // Any string other than the localized On counts as off.
                            bool correct = s == this["On"];
                            // An unchanged choice returns here, so no upload or recalculation
                            // runs.
                            if (correct == _projectService.CurrentProject.AppSetup.CorrectLowFrequency)
                                return;
                            // The setup is updated first, so the upload and the recalculated
                            // averages both see the new setting.
                            _projectService.UpdateAppSetup(nameof(ProjectAppSetup.CorrectLowFrequency), correct);
                            _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                            PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                        }
                    },
                    GetValue = async (value) =>
                    {
                        return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                    }
                }
            };
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        public override void ViewDisappearing()
        {
            if (!_isEditingValue) Task.Run(CloseViewAsync);
        }

        private async Task CloseViewAsync()
        {
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        private async Task EditValueAsync(PartitionTextValue value)
        {
            _isEditingValue = true;
            // Waits for the selector's result; a null result leaves the setup as it is.
            var result = await value.GetValue(value).ConfigureAwait(false);
            _isEditingValue = false;
            if (result == null)
                return;
            value.SetValue(result);
            // Rebuilding reads the stored setup again, so the row shows the value that was
            // actually kept.
            InitializeList();
        }
    }
}
