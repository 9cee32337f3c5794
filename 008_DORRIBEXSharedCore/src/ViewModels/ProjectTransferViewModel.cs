/*
 * Backs a password dialog that holds a new password and a nullable result. The click command sets
 * the result to true without closing. CloseIt sets the result from its canceled flag and then asks
 * the navigation service to close this view model. Name is taken from the base indexer's
 * "Password" entry at construction.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public sealed class ProjectTransferViewModel : BaseViewModel
        {
        #region Attributes

        private readonly IMvxNavigationService _navigationService;
        private string _localizableString = null;
        /// <summary>
        /// Stays null until the command or CloseIt sets it, so null means no choice was made yet.
        /// </summary>
        private bool? _dialogResult = null;
        private string _newPassword;
        private ICommand _clickActionCommand;

        #endregion

        #region Properties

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
        public ProjectTransferViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService;
            Name = this["Password"];
        }
        public ICommand ClickActionCommand
        {
            // Built on first read and reused afterwards through ??=.
            get => _clickActionCommand ??= new MvxCommand(() =>
            {
                DialogResult = true;
            });
        }
        public void CloseIt(bool canceled)
        {
            // CloseIt(true) gives false and CloseIt(false) gives true.
            DialogResult = !canceled;
            // The returned task is discarded, so CloseIt may return before the close finishes.
            _ = _navigationService.Close(this);
        }
    }
}
