/*
 * Lists setup templates from ISetupTemplateService and lets the user apply or delete one on the
 * master device. Both actions first require the master to be connected and not in a temporary
 * connection loss; otherwise an alert is shown instead. Applying while a measurement runs or is
 * paused asks twice, first to continue and then to overwrite settings. If the first dialog is
 * cancelled, the view stays open. The template list is cleared and reloaded when the view appears,
 * and cleared again when it disappears.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Microsoft.Extensions.Logging;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class LoadFromTemplateViewModel : BaseViewModel
    {
        string _localizableString;

        /// <summary>
        /// Null when there is no current project.
        /// </summary>
        public string AppliedTemplate => _projectService?.CurrentProject?.AppliedTemplate;

        public ISetupTemplateService SetupTemplateService { get; }
        
        readonly IMultiWebXiService _webXiService;
        readonly IBKUserDialogs _userDialogs;
        readonly IMvxNavigationService _navigationService;
        private readonly IProjectService _projectService;

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public LoadFromTemplateViewModel(ISetupTemplateService setupTemplateService, IMultiWebXiService webXiService, IBKUserDialogs userDialogs, IMvxTextProvider textProvider, IMvxNavigationService navigationService, IProjectService projectService)
            : base(textProvider)
        {
            SetupTemplateService = setupTemplateService;
            _webXiService = webXiService;
            _userDialogs = userDialogs;
            _navigationService = navigationService;
            _projectService = projectService;
            Name = this["SetupTemplates"];
        }

        MvxAsyncCommand<ImportMetadata> _loadTemplateCommand;
        public MvxAsyncCommand<ImportMetadata> LoadTemplateCommand
        {
            get
            {
                return _loadTemplateCommand ?? (_loadTemplateCommand = new MvxAsyncCommand<ImportMetadata>(LoadSetupTemplateAsync));
            }
        }

        /// <summary>
        /// A lost or temporarily lost connection stops here, before any dialog is shown.
        /// </summary>
        private async Task LoadSetupTemplateAsync(ImportMetadata setupItem)
        {
            if (!_webXiService.Master.Connected || _webXiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) 
            {
                ShowLostConnectionWhenDeleting();
                return;
            }

            // Starts true, so with no running or paused measurement the flow goes straight to the
            // overwrite confirmation.
            bool doLoad = true;

            if (_webXiService.Master.State == MeasurementState.Running || _webXiService.Master.State == MeasurementState.Paused)
            {
                // Show continue dialog if current measurement is running
                var confirmConfig = new ConfirmConfig
                {
                    CancelText = this["Cancel"],
                    OkText = this["Continue"],
                    Title = this["LoadFromTemplate"],
                    Message = this["CurrentlyRunningMeasMessage"],
                };
                // Cancelling here skips both the overwrite dialog and closing the view.
                doLoad = await _userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false);
            }

            if (doLoad)
            {
                var confirmConfig = new ConfirmConfig
                {
                    CancelText = this["Cancel"],
                    OkText = this["Continue"],
                    Title = this["LoadFromTemplate"],
                    Message = this["OverwriteSettings"],
                };
                // Cancelling the overwrite dialog skips applying the template, but the view still
                // closes below.
                if(await _userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false))
                    await SetupTemplateService.ApplySetupTemplateAsync(setupItem).ConfigureAwait(false);

                await _navigationService.Close(this).ConfigureAwait(false);
            }
        }

        MvxCommand<ImportMetadata> _deleteTemplateCommand;
        public MvxCommand<ImportMetadata> DeleteTemplateCommand
        {
            get
            {
                return _deleteTemplateCommand ?? (_deleteTemplateCommand = new MvxCommand<ImportMetadata>(DeleteDialog));
            }
        }

        private void DeleteDialog(ImportMetadata template)
        {
            // Uses the same connection check as loading a template.
            if (!_webXiService.Master.Connected || _webXiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost) {
                ShowLostConnectionWhenDeleting();
            } else {
                var config = new ConfirmConfig
                {
                    CancelText = this["Cancel"],
                    OkText = this["Delete"],
                    Title = this["DeleteSetupTemplateTitle"],
                    Message = this["DeleteSetupTemplateMessage"],
                    OnAction = shouldDelete =>
                    {
                        // Runs in the dialog callback after the user answers.
                        if (shouldDelete)
                            SetupTemplateService.DeleteTemplate(template);
                    },
                };

                // Not awaited, so DeleteDialog returns as soon as the dialog opens.
                _userDialogs.Confirm(config);
            }
        }

        /// <summary>
        /// Shared by both load and delete, despite the name.
        /// </summary>
        void ShowLostConnectionWhenDeleting()
        {
            var config = new AlertConfig
            {
                Title = this["NoConnection"],
                Message = this["CannotContinueNoConnection"],
                OkText = this["OK"],
            };
            _userDialogs.Alert(config);
        }

        /// <summary>
        /// Clearing on disappearance means the next appearance starts from an empty list.
        /// </summary>
        public override void ViewDisappeared()
        {
            SetupTemplateService.ClearList();
            base.ViewDisappeared();
        }

        /// <summary>
        /// Async void override: the list is emptied first so stale entries are not shown while the
        /// refresh runs, and base.ViewAppeared runs only after the refresh finishes.
        /// </summary>
        public override async void ViewAppeared()
        {
            SetupTemplateService.ClearList();
            await SetupTemplateService.RefreshListAsync().ConfigureAwait(false);
            base.ViewAppeared();
        }
    }
}
