/*
 * Shows cloud account details: the constructor sets the localized title, Init copies the
 * subscription name, e-mail and user name in, and CloseIt asks the navigation service to close
 * this view model.
 */
using MvvmCross.Localization;
using MvvmCross.Navigation;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AccountPageViewModel : BaseViewModel
    {
        #region Backing Fields

        private readonly IMvxNavigationService _navigationService;

        public string AccountName { get; set; }
        public string EMail { get; set; }
        public string UserName { get; set; }

        #endregion

        public AccountPageViewModel(IMvxTextProvider textProvider,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService;

            Initialise();

        }

        private void Initialise()
        {
            Name = GetText("CloudAccount");
        }

        /// <summary>
        /// These are plain auto-properties that raise no change notification, so a bound view sees
        /// these values only if Init runs before the bindings read them.
        /// </summary>
        public void Init(string subscriptionName, string email, string userName)
        {
            AccountName = subscriptionName;
            EMail = email;
            UserName = userName;
        }
        public void CloseIt()
        {
            _navigationService.Close(this);
        }
    }
}
