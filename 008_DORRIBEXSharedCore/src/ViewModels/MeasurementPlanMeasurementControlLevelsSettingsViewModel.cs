/*
 * Presents an editable list of measurement-plan counts and writes accepted edits back to the
 * current project. The counts are source positions and microphone positions per test type and B2
 * microphone positions; the list also holds the measuring increment and a link to LF settings.
 * InitializeList builds one PartitionTextValue per setting. Each carries a GetValue delegate that
 * opens an editor page and a SetValue delegate that validates and stores the result.
 * EditValueCommand runs GetValue, hands a non-null result to SetValue, then rebuilds the whole
 * list so values and disabled flags follow the new setup. Stored changes go through the project
 * service and are uploaded to the SLM, and may also reapply the BA setup or publish a reference
 * message.
 */
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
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
using DORRIBEX.Shared.Core.Services.WebXi;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.ViewModels
{
    /// <summary>
    /// View model behind the measurement-control levels settings page. Everything it edits lives in
    /// _projectService.CurrentProject.AppSetup, so the list items are snapshots that are rebuilt
    /// after every edit, not live bindings.
    /// </summary>
    public class MeasurementPlanMeasurementControlLevelsSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Held as the concrete BKNavigationService; every editor page is opened and this page is
        /// closed through it.
        /// </summary>
        private readonly BKNavigationService _navigationService;
        private readonly IBaProjectService _projectService;
        private readonly IWebXiService _webXiService;
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMvxMessenger _messenger;
        /// <summary>
        /// Bound through IsEditing and set to true in Prepare; nothing in this class sets it back
        /// to false.
        /// </summary>
        private bool _isEditing;
        /// <summary>
        /// True only while EditValueAsync awaits an editor page, so ViewDisappearing can tell a hop
        /// to the editor apart from the user leaving the page.
        /// </summary>
        private bool _isEditingValue;
        /// <summary>
        /// Created lazily by EditValueCommand on first access and reused afterwards.
        /// </summary>
        private IMvxAsyncCommand<PartitionTextValue> _EditValueCommand;

        public bool IsEditing
        {
            get { return _isEditing; }
            set { SetProperty(ref _isEditing, value); }
        }

        /// <summary>
        /// Item command for the list rows: it takes the tapped PartitionTextValue and runs
        /// EditValueAsync with it.
        /// </summary>
        public IMvxAsyncCommand<PartitionTextValue> EditValueCommand => _EditValueCommand ?? (_EditValueCommand = new MvxAsyncCommand<PartitionTextValue>(EditValueAsync));

        /// <summary>
        /// InitializeList replaces this collection wholesale rather than changing it in place. The
        /// private setter does not notify, so InitializeList raises the change itself.
        /// </summary>
        public MvxObservableCollection<PartitionTextValue> PartitionTextValues { get; private set; } = new MvxObservableCollection<PartitionTextValue>();

        public MeasurementPlanMeasurementControlLevelsSettingsViewModel(IMvxTextProvider textProvider, IBaProjectService projectService, IMvxNavigationService navigationService, IWebXiService webXiService, IBKUserDialogs userDialogs, IMvxMessenger mvxMessenger)
            : base(textProvider)
        {
            // The "as" cast yields null if the injected service is not a BKNavigationService, so
            // the container must register that type for edits and closing to work.
            _navigationService = navigationService as BKNavigationService;
            _projectService = projectService;
            _webXiService = webXiService;
            _userDialogs = userDialogs;
            _messenger = mvxMessenger;
        }

        /// <summary>
        /// Builds the list before the page is shown. InitializeList reads CurrentProject directly,
        /// so a current project with an AppSetup must exist by this point.
        /// </summary>
        public override void Prepare()
        {
            InitializeList();
            IsEditing = true;
            // The page title comes from the localized text provider through the base indexer.
            Name = this["MeasurementPlanMeasurementControlLevels"];
        }

        /// <summary>
        /// Builds the rows in a fixed order: source counts for Airborne, Impact and Facade; then
        /// microphone positions for L1/L2 Airborne, L2 Impact and L1/L2 Facade; then B2 microphone
        /// positions, the increment and, for three standards, the LF settings link. Each row's
        /// Value and Disabled are read once here, which is why EditValueAsync calls this again
        /// after every edit.
        /// </summary>
        private void InitializeList()
        {
            // Rows are filled into a new collection that is published at the end, so bound views
            // see one replacement instead of a stream of Add notifications.
            var partitions = new MvxObservableCollection<PartitionTextValue>();

            // Airborne source count. The row is disabled when sources are not planned, or when one
            // of the four standards is combined with Ixvolio source control in dual-channel output
            // mode. That combination pins the count at one, matching the dual-channel check in
            // SetValue.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2NoOfSources"],
                Disabled = !_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement || ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283
                                                                                                     || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140
                                                                                                     || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283
                                                                                                     || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019)
                                                                                               && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == Enums.SourceControlEnumeration.Ixvolio
                                                                                               && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne == Enums.SourceControlOutputMode.DualChannel),
                Value = _projectService.CurrentProject.AppSetup.L1L2NoOfSourcesAirborne.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Airborne,
                Description = this["MeasurementControlL1L2NoOfSourcesDescription"],
                SetValue = async (value) =>
                {
                    // Rechecks the planned flag from the live setup at write time, rather than
                    // relying on the Disabled snapshot taken when the row was built.
                    if (!_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        // Alert calls are null-conditional, so with no dialog service the
                        // rejection is silent, but the method still returns without writing.
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Only whole numbers from 1 to 10 that differ from the stored count go
                    // further. Anything else, including null, "abc", "0", "11" or the unchanged
                    // value, falls through, and nothing is written, uploaded or flagged.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2NoOfSourcesAirborne)
                    {
                        // Lowering the count is refused while any L1 or L2 airborne measurement
                        // uses a higher source number. Example: a stored L2 airborne measurement
                        // with SourceNumber 3 blocks a change to 2 but allows 3 or more.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => (m.Function == BACalculation.SuppFunc.L1 || m.Function == BACalculation.SuppFunc.L2) && m.SourceNumber > number && m.TestType == BACalculation.SuppTask.Airborne))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatSource"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // With one of the four standards, Ixvolio control and dual-channel output,
                        // only one source position is accepted; changing to 2, for example, is
                        // refused here.
                        if ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ) && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == Enums.SourceControlEnumeration.Ixvolio && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne == Enums.SourceControlOutputMode.DualChannel && number != 1)
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedDualRequiresOneSourcePosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // The same standards with Ixvolio but any other output mode need at least
                        // two sources, so 1 is refused here while 2 to 10 pass.
                        if ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ) && _projectService.CurrentProject.AppSetup.SourceControlL1L2Airborne == Enums.SourceControlEnumeration.Ixvolio && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeAirborne != Enums.SourceControlOutputMode.DualChannel && number < 2)
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedSingleRequiresAtLeastTwoSources"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // The new count is stored before uploading, so UploadProjectToSlm sends
                        // the updated setup.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2NoOfSourcesAirborne), number);
                        // The upload happens for every accepted change, whatever the current
                        // function is.
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                        // Apply BA setup at SLM too if we are using L1 or L2
                        if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2) await _webXiService.ApplyBASetupAsync().ConfigureAwait(false);
                        // Runs after the optional await, so it is set only once ApplyBASetupAsync
                        // has completed; the setting itself was already written before that await.
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                    }
                },
                GetValue = async value =>
                {
                    // The current text, shown when the editor opens.
                    var originalValue = value.Value;
                    // Opens the text editor with the current value, type, title, description and a
                    // validator. A non-null string it returns becomes the result that
                    // EditValueAsync passes to SetValue.
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        // The validator returns a localized error or an empty string. "abc" gives
                        // NotAValidNumber, "0" or "11" gives the range message formatted with 1
                        // and 10, and "4" gives an empty string. SetValue repeats the same 1-to-10
                        // check.
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // Impact source count. Unlike the airborne and facade rows, Disabled depends only on
            // L1L2PlannedMeasurement, with no source-control condition.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2NoOfSources"],
                Disabled = !_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement,
                Value = _projectService.CurrentProject.AppSetup.L2NoOfSourcesImpact.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Impact,
                Description = this["MeasurementControlL1L2NoOfSourcesDescription"],
                SetValue = async (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Same filter as the airborne row: integers from 1 to 10 that differ from
                    // L2NoOfSourcesImpact. All other input is ignored without an alert.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L2NoOfSourcesImpact)
                    {
                        // Only L2 impact measurements count here; an L2 impact measurement at
                        // SourceNumber 5 blocks any value below 5.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L2 && m.SourceNumber > number && m.TestType == BACalculation.SuppTask.Impact))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatSource"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Under the four standards, fewer than four impact sources are refused.
                        // For example, 3 is rejected under ISO10140 but accepted under any other
                        // standard.
                        if ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ) && number < 4)
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedImpactRequiresAtLeastFourSources"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // The count is stored and uploaded before the conditional BA setup
                        // reapply.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L2NoOfSourcesImpact), number);
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                        // Apply BA setup at SLM too if we are using L2
                        if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2) await _webXiService.ApplyBASetupAsync().ConfigureAwait(false);
                        // Marks the plan as changed after the optional reapply, as in the airborne
                        // row.
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                    }
                },
                GetValue = async value =>
                {
                    // Opens the same integer editor and 1-to-10 validator as the other count rows.
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // Facade source count. It mirrors the airborne row but reads the facade source-control
            // and output-mode settings, both for the Disabled flag and for the SetValue checks.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2NoOfSources"],
                Disabled = !_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement || ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283
                                                                                                || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140
                                                                                                || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283
                                                                                                || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019)
                                                                                              && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == Enums.SourceControlEnumeration.Ixvolio
                                                                                              && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade == Enums.SourceControlOutputMode.DualChannel),
                Value = _projectService.CurrentProject.AppSetup.L1L2NoOfSourcesFacade.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Facade,
                Description = this["MeasurementControlL1L2NoOfSourcesDescription"],
                SetValue = async (value) =>
                {
                    // Checked from the live setup at write time, independently of Disabled.
                    if (!_projectService.CurrentProject.AppSetup.L1L2PlannedMeasurement)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Input must parse to a number from 1 to 10 and differ from
                    // L1L2NoOfSourcesFacade; otherwise nothing happens.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2NoOfSourcesFacade)
                    {
                        // Refused while any L1 or L2 facade measurement has a source number beyond
                        // the new count.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => (m.Function == BACalculation.SuppFunc.L1 || m.Function == BACalculation.SuppFunc.L2) && m.SourceNumber > number && m.TestType == BACalculation.SuppTask.Facade))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatSource"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Dual-channel Ixvolio facade setups under the four standards accept
                        // exactly one source.
                        if ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ) && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == Enums.SourceControlEnumeration.Ixvolio && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade == Enums.SourceControlOutputMode.DualChannel && number != 1)
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedDualRequiresOneSourcePosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Other Ixvolio facade output modes under those standards need at least
                        // two sources.
                        if ((_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ) && _projectService.CurrentProject.AppSetup.SourceControlL1L2Facade == Enums.SourceControlEnumeration.Ixvolio && _projectService.CurrentProject.AppSetup.SourceControlL1L2OutputModeFacade != Enums.SourceControlOutputMode.DualChannel && number < 2)
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedSingleRequiresAtLeastTwoSources"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Stored before the upload so the SLM receives the new facade count.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2NoOfSourcesFacade), number);
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);

                        // Apply BA setup at SLM too if we are using L1 or L2
                        if (_projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L1 || _projectService.CurrentProject.CurrentFunction == BACalculation.SuppFunc.L2) await _webXiService.ApplyBASetupAsync().ConfigureAwait(false);
                        // Set only after any BA setup reapply completes.
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // Microphone positions per source for L1 airborne. These rows depend on
            // PlannedMeasurements rather than L1L2PlannedMeasurement, and their SetValue delegate
            // is not async.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2L1NoOfMicPosPerSource"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne.ToString(),
                TestType = BACalculation.SuppTask.Airborne,
                ValueType = typeof(int),
                Description = this["MeasurementControlL1L2L1NoOfMicPosPerSourceDescription"],
                SetValue = (value) =>
                {
                    // Rechecks the live PlannedMeasurements flag before anything is written.
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Accepts integers from 1 to 10 that differ from L1L2L1NoOfMicAirborne; other
                    // input is dropped silently.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne)
                    {
                        // Refused while an L1 airborne measurement uses a position above the new
                        // count.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L1 && m.Position > number && m.TestType == BACalculation.SuppTask.Airborne))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Written first, because the Simultaneously check below compares the
                        // stored L1 and L2 values.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne), number);

                        // On level Simultaneously microphone positions has to match
                        if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously)
                        {
                            // In Simultaneously mode the L2 count is overwritten with the new L1
                            // count. Example: with L1 at 3 and L2 at 3, setting L1 to 5 makes L2 5
                            // as well; in other modes L2 stays at 3.
                            if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne);
                        }

                        // The upload follows both writes, so the SLM gets matching L1 and L2
                        // counts.
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        // Notifies subscribers that the L1 reference parameters changed, only
                        // after the setup has been stored and uploaded.
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L1));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // Microphone positions per source for L2 airborne: the counterpart of the L1 row
            // above, with the roles of L1 and L2 swapped.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2L2NoOfMicPosPerSource"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Airborne,
                Description = this["MeasurementControlL1L2L2NoOfMicPosPerSourceDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Input filter against L1L2L2NoOfMicAirborne: the value must be from 1 to 10
                    // and changed, otherwise nothing happens.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                    {
                        // Refused while any L2 airborne measurement sits at a position above the
                        // new count.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L2 && m.Position > number && m.TestType == BACalculation.SuppTask.Airborne))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Stored first, so the comparison below sees the new L2 value.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne), number);

                        // On level Simultaneously microphone positions has to match
                        if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously)
                        {
                            // In Simultaneously mode L1 is set to the new L2 count, keeping both
                            // sides equal.
                            if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne)
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicAirborne), _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicAirborne);
                        }

                        // The upload comes after the possible L1 sync.
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        // Publishes the reference message for L2.
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L2));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // L2 impact microphone positions. Impact has no L1 counterpart in this list, so there
            // is no Simultaneously sync here.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2L2NoOfMicPosPerSource"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.L2L2NoOfMicImpact.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Impact,
                Description = this["MeasurementControlL1L2L2NoOfMicPosPerSourceDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Accepts integers from 1 to 10 that differ from L2L2NoOfMicImpact; anything
                    // else is ignored.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L2L2NoOfMicImpact)
                    {
                        // Only L2 impact measurements with a higher position block the change.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L2 && m.Position > number && m.TestType == BACalculation.SuppTask.Impact))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Stored, uploaded and flagged in that order, with no BA setup reapply.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L2L2NoOfMicImpact), number);
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        // Tells subscribers that the L2 reference parameters changed.
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L2));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // L1 facade microphone positions, mirroring the L1 airborne row but on the facade
            // settings.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2L1NoOfMicPosPerSource"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade.ToString(),
                TestType = BACalculation.SuppTask.Facade,
                ValueType = typeof(int),
                Description = this["MeasurementControlL1L2L1NoOfMicPosPerSourceDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // The value must be from 1 to 10 and differ from L1L2L1NoOfMicFacade,
                    // otherwise nothing is written.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade)
                    {
                        // An L1 facade measurement at a higher position blocks the change.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L1 && m.Position > number && m.TestType == BACalculation.SuppTask.Facade))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Written before the Simultaneously comparison reads it.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade), number);

                        // On level Simultaneously microphone positions has to match
                        if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously)
                        {
                            // Simultaneously mode copies the new L1 facade count into L2. For
                            // example, setting L1 to 2 while L2 is 4 leaves both at 2.
                            if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade), _projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade);
                        }

                        // Uploaded after the sync, so both facade counts reach the SLM together.
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        // Publishes the reference message for L1.
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L1));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // L2 facade microphone positions: the facade twin of the L2 airborne row.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2L2NoOfMicPosPerSource"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade.ToString(),
                ValueType = typeof(int),
                TestType = BACalculation.SuppTask.Facade,
                Description = this["MeasurementControlL1L2L2NoOfMicPosPerSourceDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // The value must be from 1 to 10 and differ from L1L2L2NoOfMicFacade,
                    // otherwise nothing is written.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                    {
                        // Any L2 facade measurement at a higher position refuses the change.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.L2 && m.Position > number && m.TestType == BACalculation.SuppTask.Facade))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Stored before the comparison below reads it.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade), number);

                        // On level Simultaneously microphone positions has to match
                        if (_projectService.CurrentProject.AppSetup.MeasureL1L2 == MeasureL1L2.Simultaneously)
                        {
                            // Simultaneously mode makes the L1 facade count follow the new L2
                            // value.
                            if (_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade != _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade)
                                _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2L1NoOfMicFacade), _projectService.CurrentProject.AppSetup.L1L2L2NoOfMicFacade);
                        }

                        // The upload follows the sync.
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        // Publishes the reference message for L2.
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.L2));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // B2 microphone positions. This row sets no TestType, and its measurement check spans
            // every test type.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlB2NoOfMicPositions"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                Value = _projectService.CurrentProject.AppSetup.B2NoOfMic.ToString(),
                ValueType = typeof(int),
                Description = this["MeasurementControlB2NoOfMicPositionsDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Accepts numbers from 1 to 10 that differ from B2NoOfMic.
                    if (int.TryParse(value?.ToString(), out int number) && number >= 1 && number <= 10 && number != _projectService.CurrentProject.AppSetup.B2NoOfMic)
                    {
                        // Any B2 measurement, of any test type, at a position above the new count
                        // blocks the change. For example, a B2 measurement at position 6 refuses 5
                        // but allows 6.
                        if (_projectService.CurrentProject.MeasurementsMetadata.Any(m => m.Function == BACalculation.SuppFunc.B2 && m.Position > number))
                        {
                            var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedAlreadyMeasurementsOfThatPosition"], OkText = this["OK"] };
                            _userDialogs?.Alert(config);
                            return;
                        }

                        // Stored, uploaded and flagged, and then the B2 reference message is
                        // published.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.B2NoOfMic), number);
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        _projectService.CurrentProject.MeasurementPlanChanged = true;
                        _messenger.Publish(new ReferenceShouldChangeParameterMessage(this, BACalculation.SuppFunc.B2));
                    }
                },
                GetValue = async value =>
                {
                    var originalValue = value.Value;
                    return await _navigationService.Navigate<TextEditorViewModel, TextEditorViewModelParameter, string>(new TextEditorViewModelParameter(originalValue, value.ValueType, value.Name, value.Description, (input) =>
                    {
                        var isInt = int.TryParse(input, out int result);
                        return !isInt ? this["NotAValidNumber"] : result < 1 || result > 10 ? string.Format(this["NumberShouldBeInRange"], 1, 10) : "";
                    })).ConfigureAwait(false);
                }
            });

            // Measurement increment, picked from two localized strings instead of typed. Values
            // holds the localized names of MicPositionFirst and SourcePositionFirst in that order,
            // and Value is the localized name of the stored increment.
            partitions.Add(new PartitionTextValue
            {
                Name = this["MeasurementControlL1L2Increment"],
                Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                ValueType = typeof(string),
                Values = new System.Collections.Generic.List<string>() { this[MeasurementIncrement.MicPositionFirst.ToString()], this[MeasurementIncrement.SourcePositionFirst.ToString()] },
                Value = this[_projectService.CurrentProject.AppSetup.L1L2Increment.ToString()],
                Description = this["MeasurementControlL1L2IncrementDescription"],
                SetValue = (value) =>
                {
                    if (!_projectService.CurrentProject.AppSetup.PlannedMeasurements)
                    {
                        var config = new AlertConfig { Title = this["Error"], Message = this["SettingLockedNotPlanned"], OkText = this["OK"] };
                        _userDialogs?.Alert(config);
                        return;
                    }

                    // Only a string result is handled; results of other types are ignored.
                    if (value is string valueString)
                    {
                        // Maps the localized choice back to the enum by its index in the row's
                        // Values. The cast relies on list positions 0 and 1 matching the enum's
                        // underlying values for MicPositionFirst and SourcePositionFirst, so
                        // reordering either side changes which increment gets stored. The row is
                        // found by its localized name, which appears once in the list.
                        var val = (MeasurementIncrement)PartitionTextValues.First(t => t.Name == this["MeasurementControlL1L2Increment"]).Values.IndexOf(valueString);
                        // Choosing the stored increment again does nothing.
                        if (val == _projectService.CurrentProject.AppSetup.L1L2Increment)
                            return;

                        // Under the four standards, picking SourcePositionFirst shows a warning
                        // naming the standard, but the change still goes ahead after it.
                        if (val == MeasurementIncrement.SourcePositionFirst && (_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO10140 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 ))
                        {
                            var config = new AlertConfig { Title = this["Warning"] };
                            // The standard's localized name is looked up with empty namespace and
                            // type keys and the enum name as the key. When TextProvider is null,
                            // the message is formatted with an empty string instead.
                            config.Message = string.Format(this["MicFirstRecommended"], TextProvider?.GetText("", "", _projectService?.CurrentProject?.AppSetup?.Standard.ToString()) ?? "");
                            config.OkText = this["OK"];
                            _userDialogs?.Alert(config);
                        }

                        // Stored and uploaded before the averages are reloaded below.
                        _projectService.UpdateAppSetup(nameof(_projectService.CurrentProject.AppSetup.L1L2Increment), val);
                        _projectService.UploadProjectToSlm(_projectService.CurrentProject);
                        // Reloads the project's calculated averages through the static
                        // PELTAVELStorageService call, once the new increment is stored.
                        PELTAVELStorageService.LoadCalculatedAverages(_projectService.CurrentProject);
                    }
                },
                GetValue = async (value) =>
                {
                    // Opens the string selector with both options, the current choice, the title
                    // and the description; its result is handed to SetValue above.
                    return await _navigationService.Navigate<StringSelectorViewModel, StringSelectorViewModelPrepare, string>(new StringSelectorViewModelPrepare { Strings = value.Values, SelectedString = value.Value, Title = value.Name, Description = value.Description }).ConfigureAwait(false);
                }
            });

            // The LF settings link is added only for ISO16283, CTEISO16283 and NEN2019; ISO10140,
            // which the other checks group with these, gets no such row. Its SetValue is empty, so
            // the row only opens the LF settings page, but a non-null navigation result still
            // makes EditValueAsync rebuild the list.
            if (_projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.ISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.CTEISO16283 || _projectService.CurrentProject.AppSetup.Standard == BACalculation.SuppStd.NEN2019 )
                partitions.Add(new PartitionTextValue
                {
                    Name = this["MeasurementPlanMeasurementControlLFSettings"],
                    Value = "",
                    ValueType = typeof(string),
                    Disabled = !_projectService.CurrentProject.AppSetup.PlannedMeasurements,
                    SetValue = (value) =>
                    {
                    },
                    GetValue = async value => { return await _navigationService.Navigate<MeasurementPlanMeasurementControlLFSettingsViewModel>().ConfigureAwait(false); }
                });

            // Replaces the bound collection, which drops the previous rows and their delegates.
            PartitionTextValues = partitions;
            // Needed because the property's private setter does not raise change notification
            // itself.
            RaisePropertyChanged(nameof(PartitionTextValues));
        }

        /// <summary>
        /// Closes this page whenever its view disappears, except while an editor opened from
        /// EditValueAsync is covering it.
        /// </summary>
        public override void ViewDisappearing()
        {
            // The close is started on a worker thread and not awaited, so ViewDisappearing returns
            // at once.
            if (!_isEditingValue) Task.Run(CloseViewAsync);
        }

        /// <summary>
        /// Closes this view model through the navigation service.
        /// </summary>
        private async Task CloseViewAsync()
        {
            // Closing the dialog
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one edit: GetValue opens the editor, SetValue stores the result and InitializeList
        /// rebuilds the rows. GetValue and SetValue are the delegates attached to the row in
        /// InitializeList.
        /// </summary>
        private async Task EditValueAsync(PartitionTextValue value)
        {
            // Set before navigating, so the disappearance caused by the editor page does not
            // trigger CloseViewAsync.
            _isEditingValue = true;
            // Because of ConfigureAwait(false), the code after this await may resume off the UI
            // thread, and SetValue and InitializeList then run on that thread.
            var result = await value.GetValue(value).ConfigureAwait(false);
            // Cleared as soon as the editor returns, before the result is checked.
            _isEditingValue = false;
            // A null result leaves both the setting and the list untouched.
            if (result == null)
                return;

            // Not awaited. The async source-count rows store the value through UpdateAppSetup
            // before their first await, so the rebuild below already sees it, while their
            // MeasurementPlanChanged flag may be set later.
            value.SetValue(result);
            // Rebuilds every row from the current setup, so Value, Disabled and any count changed
            // by the Simultaneously sync show their new state.
            InitializeList();
        }
    }
}
