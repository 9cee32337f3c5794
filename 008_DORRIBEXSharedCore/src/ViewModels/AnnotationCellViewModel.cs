/*
 * Backs one annotation row in a list. IsEnabled decides whether the row can be used, from UI
 * accessibility and the annotation's status, and is re-announced whenever the accessibility
 * service reports a change. The accessory button attaches an unattached annotation to the current
 * project's current measurement: it marks the model IsAttaching, then moves it on a background
 * task through IUploadService. If that task throws, the previous status is put back. The
 * accessibility event is subscribed in the constructor and unsubscribed in ViewDisappeared.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AnnotationCellViewModel : BaseViewModel
    {
        #region Backing Fields
        private readonly IMultiWebXiService _webXiService;

        private readonly IUiAccessibilityService _uiAccessibilityService;

        public Annotation Model { get; }

        /// <summary>
        /// For example, when the UI is not accessible, a CanAttachSLM row is disabled, while None,
        /// CanAttachLocally and SLMLocally rows stay enabled.
        /// </summary>
        public bool IsEnabled => (_uiAccessibilityService.IsDorribexUiAccessible
            || Model.Status is AnnotationStatus.CanAttachLocally or AnnotationStatus.None)
            || Model.Status is AnnotationStatus.SLMLocally;

        private MvxCommand _accessoryButtonCommand;
        #endregion

        public AnnotationCellViewModel(
            Annotation model,
            IMultiWebXiService webxiService,
            IUiAccessibilityService uiAccessibilityService,
            IMvxTextProvider textProvider) : base(textProvider)
        {
            Model = model;
            _webXiService = webxiService;
            _uiAccessibilityService = uiAccessibilityService;
            // This subscription keeps the view model referenced from the service until
            // ViewDisappeared removes it.
            _uiAccessibilityService.OnAccessibilityChanged += _uiAccessibilityService_OnAccessibilityChanged;
        }

        private void _uiAccessibilityService_OnAccessibilityChanged(object sender, bool e)
        {
            // Only asks bindings to re-read IsEnabled; the value itself is recomputed on every
            // read.
            RaisePropertyChanged(() => IsEnabled);
        }

        public ICommand AccessoryButtonCommand 
            => _accessoryButtonCommand
               ?? (_accessoryButtonCommand = new MvxCommand(OnAccessoryButtonCommand));

        public void OnAccessoryButtonCommand()
        {
            // All returns true on an empty collection; this early return needs the annotation not
            // to be UnAttached and both All checks to hold.
            if (Model.LinkState != Annotation.AnnotationState.UnAttached &&
                _webXiService.All(p => p.State == MeasurementState.Undefined) &&
                _webXiService.All(p => p.State == MeasurementState.Reset))
                return;

            if (Model.Status is AnnotationStatus.Downloading or AnnotationStatus.Uploading)
                return;

            // An IsAttaching status set by an earlier tap stops repeated taps from starting a
            // second upload.
            if (Model.Status is AnnotationStatus.IsAttaching)
                return;

            // Only the two CanAttach statuses act; any other status falls through with no effect.
            switch (Model.Status)
            {
                case AnnotationStatus.CanAttachSLM:
                case AnnotationStatus.CanAttachLocally:
                {
                    var previousStatus = Model.Status;
                    // Set before the task starts, so the guard above blocks further taps while the
                    // move runs.
                    Model.Status = AnnotationStatus.IsAttaching;

                    // Not awaited: the command returns at once, and every exception is caught
                    // inside the task. On success this code sets no status itself.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var uploadService = Mvx.IoCProvider.Resolve<IUploadService>();
                            var projectService = Mvx.IoCProvider.Resolve<IProjectService>();
                            // Reads the current measurement when the task runs, not when tapped; a
                            // null project or measurement restores the previous status.
                            Model.ParentId = projectService.CurrentProject.CurrentMeasurement.Id;
                            await uploadService.MoveUnAttachedToCurrentMeasurement(Model).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // Restoring the saved status makes the row tappable again after a
                            // failure.
                            Model.Status = previousStatus;
                        }
                    });

                    break;
                }
            }
        }

        public override void ViewDisappeared()
        {
            // Must match the subscription made in the constructor so the service drops its
            // reference to this view model.
            _uiAccessibilityService.OnAccessibilityChanged -= _uiAccessibilityService_OnAccessibilityChanged;
            base.ViewDisappeared();
        }
    }
}
