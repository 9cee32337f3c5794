/*
 * Saves the current setup as a named template. The text typed into FileName is trimmed and checked
 * against the template list, which SetupTemplateService refreshes in ViewAppeared and clears in
 * ViewDisappeared. The name is then added as new ImportMetadata before the screen closes. An empty
 * name or a declined overwrite keeps the screen open and sets ShowKeyboard, while a lost
 * connection shows an alert and closes without saving.
 */
using System;
using Acr.UserDialogs;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.EnviroNoise.Services;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using System.Linq;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    public class SaveAsTemplateViewModel : BaseViewModel
    {
        private readonly IBKUserDialogs _userDialogs;
        private readonly IMultiWebXiService _webXiService;
        private readonly IMvxNavigationService _navigationService;
        private string _localizableString;
        private MvxAsyncCommand _cancelCommand;
        public ISetupTemplateService SetupTemplateService { get; }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        /// <summary>
        /// Set to true whenever the screen stays open for another name, so the view can bring the
        /// keyboard back.
        /// </summary>
        bool _showKeyboard = false;

        public SaveAsTemplateViewModel(ISetupTemplateService setupTemplateService, IMultiWebXiService webXiService, IBKUserDialogs userDialogs, IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
        {
            SetupTemplateService = setupTemplateService;
            _webXiService = webXiService;
            _userDialogs = userDialogs;
            _navigationService = navigationService;

            Name = GetText("SaveAsTemplate");
        }

        public override void ViewDisappeared()
        {
            SetupTemplateService.ClearList();
            base.ViewDisappeared();
        }

        public override async void ViewAppeared()
        {
            await SetupTemplateService.RefreshListAsync().ConfigureAwait(false);
            base.ViewAppeared();
        }

        /// <summary>
        /// Cancel closes the screen straight away without saving or checking the connection.
        /// </summary>
        public MvxAsyncCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(async () => await CloseItAsync(true).ConfigureAwait(false)));

        public bool ShowKeyboard
        {
            get => _showKeyboard;
            set => SetProperty(ref _showKeyboard, value);
        }

        /// <summary>
        /// Runs CloseItAsync on the thread pool without awaiting it, so callers cannot see when
        /// closing finishes or whether it failed.
        /// </summary>
        public void CloseIt(bool canceled) => Task.Run(async () => await CloseItAsync(canceled).ConfigureAwait(false));

        public async Task CloseItAsync(bool canceled)
        {
            if (canceled)
            {
                await _navigationService.Close(this).ConfigureAwait(false);
                return;
            }

            // Trimmed, so "  a  " is saved as "a", and a name made only of spaces counts as empty.
            string fileName = FileName?.Trim();

            if (string.IsNullOrEmpty(fileName))
            {
                ShowKeyboard = true;
                return;
            }

            // Checked before the duplicate test, so with no connection the screen closes even when
            // the name already exists.
            if (_webXiService.Master.ConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost || _webXiService.Master.ConnectionQuality == ConnectionQuality.Unconnected)
            {
                ShowLostConnectionWhenAdding();
                await _navigationService.Close(this).ConfigureAwait(false);
                return;
            }


            // Exact, case-sensitive match on the trimmed name; if several match, only the first is
            // deleted after confirmation.
            var existingTemplate = SetupTemplateService.SetupTemplates.Where(x => x.Name == fileName);
            if (existingTemplate.Any())
            {
                var confirmConfig = new ConfirmConfig()
                {
                    CancelText = this["Cancel"],
                    OkText = this["Continue"],
                    Title = this["SavingTemplate"],
                    Message = this["SaveAsTemplateAlreadyExist"]
                };

                if (await _userDialogs.ConfirmAsync(confirmConfig).ConfigureAwait(false))
                    SetupTemplateService.DeleteTemplate(existingTemplate.First());
                else
                {
                    ShowKeyboard = true;
                    return;
                }
            }

            // Local time serves both as CreationTime and, formatted with the shared WebXi date
            // format, as AdditionalInformation.
            var creationTime = DateTime.Now;
            var newItem = new ImportMetadata()
            {
                Name = fileName,
                CreationTime = creationTime,
                AdditionalInformation = creationTime.ToString(WebXiServiceClient.DorribexDateTimeStringFormatCombined)
            };

            // Added only after any duplicate has been deleted, so the list never holds the old and
            // new template under the same name at once.
            SetupTemplateService.AddTemplate(newItem);

            await _navigationService.Close(this).ConfigureAwait(false);
        }

        private void ShowLostConnectionWhenAdding()
        {
            var alert = new AlertConfig()
            {
                Title = this["NoConnection"],
                Message = this["CannotContinueNoConnection"],
                OkText = this["OK"],
            };

            _userDialogs.Alert(alert);
        }


        public string FileName
        {
            get => _filename;
            set => SetProperty(ref _filename, value);
        }
        private string _filename;
    }
}
