/*
 * Holds the state of a project-transfer password dialog and reports how it was closed through the
 * nullable DialogResult. The action command sets the result to true, and CloseIt sets it from the
 * cancel flag and then closes the view model through the navigation service. The help command
 * chooses its help topic from the running application.
 */
using System.Windows.Input;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Services;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public sealed class ProjectTransferViewModel : BaseViewModel
    {
        #region Private fields

        private readonly IMvxNavigationService _navigationService;
        private readonly IHelpService _helpService;
        private readonly IAppDetails _appDetails;
        private string _localizableString;
        /// <summary>
        /// Null until the action command or CloseIt assigns it; true means accepted and false means
        /// canceled.
        /// </summary>
        private bool? _dialogResult;
        private string _newPassword;
        private ICommand _clickActionCommand;
        private ICommand _clickHelpCommand;

        #endregion

        #region Public properties

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        public bool? DialogResult
        {
            get => _dialogResult;
            set => SetProperty(ref _dialogResult, value);
        }

        public string NewPassword
        {
            get => _newPassword;
            set => SetProperty(ref _newPassword, value);
        }

        #endregion

        #region Ctor

        public ProjectTransferViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService,
            IHelpService helpService, IAppDetails appDetails)
            : base(textProvider)
        {
            _appDetails = appDetails;
            _helpService = helpService;
            _navigationService = navigationService;
            // The title comes from the base class's indexer using the key "Password".
            Name = this["Password"];
        }

        #endregion

        #region Commands

        public ICommand ClickActionCommand
        {
            get
            {
                // The command is built on first access and cached, so every binding gets the same
                // instance.
                return _clickActionCommand ?? (_clickActionCommand = new MvxCommand(() =>
                {
                    DialogResult = true;
                }));
            }
        }

        public ICommand ClickHelpCommand => _clickHelpCommand ?? (_clickHelpCommand = new MvxCommand(() =>
        {
            // Open specific help topic for project transfer
            _helpService.ShowHelp(_appDetails.BkApplication == BkApplication.Enviro
                ? HelpIdEnums.ENP_share_dialog
                : HelpIdEnums.NP_share_dialog);
        }));

        #endregion

        public void CloseIt(bool canceled)
        {
            // The result is set before the close so that anything watching DialogResult sees the
            // outcome before the view model is closed.
            DialogResult = !canceled;
            _navigationService.Close(this);
        }
    }
}
