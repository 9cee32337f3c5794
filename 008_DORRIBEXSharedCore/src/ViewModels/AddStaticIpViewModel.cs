/*
 * Turns a user-entered host or IP address into an https URI and publishes it as a
 * StaticHostMessage through the messenger, then closes the page. Bad input does not throw; it
 * raises InvalidUriInteraction and leaves the page open so the view can warn the user. After a
 * successful publish the view model closes itself through navigation and then raises OnClosing.
 */
using System;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class AddStaticIpViewModel : BaseViewModel
    {
        #region Backing Fields
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;

        private string _localizableString;
        /// <summary>
        /// Raised only after a successful add, never when the user cancels through CloseCommand.
        /// </summary>
        public event EventHandler OnClosing;

        private string _hostOrIp;
        public string HostOrIp
        {
            get => _hostOrIp;
            set => SetProperty(ref _hostOrIp, value);
        }

        public string LocalizableString
        {
            get => _localizableString;
            set => SetProperty(ref _localizableString, value);
        }

        private IMvxCommand _addCommand;
        public IMvxCommand AddCommand => _addCommand ?? (_addCommand = new MvxCommand(AddStaticDevice));

        private IMvxCommand _closeCommand;
        public IMvxCommand CloseCommand => _closeCommand ?? (_closeCommand = new MvxCommand(() => _navigationService.Close(this)));

        /// <summary>
        /// The view subscribes to this to show an error; each rejection path raises it once and
        /// returns.
        /// </summary>
        private readonly MvxInteraction _invalidUriInteraction = new MvxInteraction();
        public IMvxInteraction InvalidUriInteraction => _invalidUriInteraction;
        #endregion

        public AddStaticIpViewModel(IMvxTextProvider textProvider,
            IMvxMessenger messenger,
            IMvxNavigationService navigationService) : base(textProvider)
        {
            _messenger = messenger;
            _navigationService = navigationService;
        }

        private void AddStaticDevice()
        {
            // Empty, null or whitespace-only input is rejected before any parsing.
            if (string.IsNullOrWhiteSpace(HostOrIp))
            {
                _invalidUriInteraction.Raise();
                return;
            }

            // A failed parse leaves uri null, which the next check treats as not https.
            Uri.TryCreate(HostOrIp, UriKind.Absolute, out var uri);
            if (uri?.Scheme != Uri.UriSchemeHttps)
                Uri.TryCreate("https://" + HostOrIp, UriKind.Absolute, out uri);

            // Input with another scheme ends up here unless the prefixed retry yields an https
            // URI.
            if (uri?.Scheme != Uri.UriSchemeHttps)
            {
                _invalidUriInteraction.Raise();
                return;
            }

            if (uri.AbsoluteUri == "https://0.0.0.0/" || uri.AbsoluteUri == "https://1.1.1.1/")
            {
                _invalidUriInteraction.Raise();
                return;
            }

            // Subscribers receive the normalized Uri, not the raw text.
            _messenger.Publish(new StaticHostMessage(this) { IpHostName = uri });

            _navigationService.Close(this);
            // Raised after Close is called, so listeners run once closing has been requested.
            OnClosing?.Invoke(this, EventArgs.Empty);
        }
    }
}
