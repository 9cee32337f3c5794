/*
 * Presents two editable counts of the T2 plan, sources and microphone positions, built by the same
 * row factory. Each edit opens a text editor that accepts whole numbers from 1 to 10. A valid,
 * changed value is written to the project setup, the project is uploaded to the instrument and the
 * plan is marked changed; the rows are then rebuilt. Alerts explain a refused change when the plan
 * is off or when an existing T2 measurement uses a higher number.
 */
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Ba.Services;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;
using DORRIBEX.Shared.Core.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// The reverberation-time (T2) part of the measurement plan, opened from the plan settings:
    /// the planned number of sources and of microphone positions.
    /// </summary>
    public class MeasurementPlanMeasurementControlT2SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Null unless the registered navigation service is a BKNavigationService; editing and
        /// closing both navigate through it.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        /// <summary>
        /// Used only through null-conditional calls, so without it a refused change shows no alert.
        /// </summary>
        private readonly IBKUserDialogs _userDialogs;
        private bool _isEditing;
        /// <summary>
        /// True while the text editor is open, so ViewDisappearing leaves this page open.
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

        public MeasurementPlanMeasurementControlT2SettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IBKUserDialogs userDialogs)
            : base(textProvider)
        {
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _userDialogs = userDialogs;
        }

        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            Name = this["MeasurementPlanMeasurementControlT2"];
        }

        private void InitializeList()
        {
            var setup = _projectService.CurrentProject.AppSetup;
            // Each row gets the current count and a selector that reads the matching number from a
            // measurement's metadata.
            PartitionTextValues = new MvxObservableCollection<PartitionTextValue>
            {
                CountRow("MeasurementControlT2NoOfSources", setup.T2NoOfSources, nameof(ProjectAppSetup.T2NoOfSources), m => m.SourceNumber),
                CountRow("MeasurementControlT2NoOfMic", setup.T2NoOfMic, nameof(ProjectAppSetup.T2NoOfMic), m => m.Position)
            };
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// A planned count from 1 to 10; it cannot drop below a source or position already measured
        /// for T2, and it is locked when T2 measurements are not planned.
        /// </summary>
        private PartitionTextValue CountRow(string key, int current, string setupName, Func<DORRIBEX.Shared.Core.Services.WebXi.Measurements.MeasurementMetadata, int> numberOf) => new PartitionTextValue
        {
            Name = this[key],
            Disabled = !_projectService.CurrentProject.AppSetup.T2PlannedMeasurement,
            Value = current.ToString(),
            ValueType = typeof(int),
            Description = this[key + "Description"],
            SetValue = (value) =>
            {
                // Checked again when setting, beyond the row's Disabled flag.
                if (!_projectService.CurrentProject.AppSetup.T2PlannedMeasurement)
                {
                    _userDialogs?.Alert(new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] });
                    return;
                }
                // Non-numbers, values outside 1 to 10 and the current value are ignored without a
                // message; current is the count captured when the row was built.
                if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != current)
                {
                    // Blocks lowering below any T2 or LF_t2 measurement already taken; e.g. with
                    // source 3 measured, 2 is refused but 3 is accepted, as 3 > 3 is false.
                    if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => (m.Function == BACalculation.SuppFunc.T2 || m.Function == BACalculation.SuppFunc.LF_t2) && numberOf(m) > number))
                    {
                        _userDialogs?.Alert(new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatSource"], OkText = this["OK"] });
                        return;
                    }
                    // The setup is updated before the upload so the instrument receives the new
                    // count; the plan is flagged as changed afterwards.
                    _projectService.UpdateAppSetup(setupName, number);
                    _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                    _projectService.CurrentProject.MeasurementPlanChanged = true;
                }
            },
            GetValue = async value =>
            {
                return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(value.Value, value.ValueType, value.Name, value.Description, (input) =>
                {
                    var isInt = int.TryParse(input, out int result);
                    // Returns the error text, or an empty string for a valid entry; e.g. "abc"
                    // gives the not-a-number text and "0" gives the range text formatted with 1
                    // and 10.
                    return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                })).ConfigureAwait(false);
            }
        };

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
            var result = await value.GetValue(value).ConfigureAwait(false);
            // Cleared before the null check, so after a null result a later disappearance still
            // closes the page.
            _isEditingValue = false;
            if (result == null)
                return;
            value.SetValue(result);
            // Rebuilding refreshes the captured current counts and the Disabled flags from the
            // stored setup.
            InitializeList();
        }
    }
}
