/*
 * Lets the user pick how the device connects and reports the choice to the rest of the app over
 * the messenger. A selection equal to the localized direct-connection text publishes a hotspot
 * command and closes this screen. Any other text publishes a network command and opens the
 * wait-for-network screen. Cancel publishes a cancel command, applies a stack hint and then closes
 * this view model.
 */
using System;
using System.Windows.Input;

using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;

using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Helpers;
using System.Threading.Tasks;
using MvvmCross.Navigation;

namespace DORRIBEX.Shared.Core.ViewModels.Bluetooth
{
    public class SelectNetworkModeViewModel : BaseViewModel
    {
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;

        public SelectNetworkModeViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IMvxNavigationService navigationService) :
            base(textProvider)
        {
            _messenger = messenger;
            _navigationService = navigationService;
            // The title comes from the text provider, so it follows the current localization.
            Name = this["btSelectConnectionMethod"];
        }

        public sealed override string Name { get; set; }

        private MvxCommand<string> _selectedItemCommand;
        public ICommand SelectedItemCommand
        {
            get { return _selectedItemCommand ?? (_selectedItemCommand = new MvxCommand<string>(SelectedItem)); }
        }

        private void SelectedItem(string selection)
        {
            // The choice is found by comparing display text with the localized string, so the view
            // must pass exactly the text the provider returns; any other value, including null,
            // takes the network branch.
            if (selection == this["btDirectConnection"])
            {
                _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.SelectHotspot, selection, string.Empty));
                // The messenger call is guarded for null but the navigation service is used
                // directly, so it must be supplied.
                _navigationService.Close(this);
            }
            else
            {
                _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.SelectNetwork, selection, string.Empty));
                _navigationService.Navigate<WaitForNetworkViewModel>();
            }

        }

        private MvxAsyncCommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(CancelAsync));

        private async Task CancelAsync()
        {
            _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.Cancel));
            // The hint is awaited before Close, so the stack change finishes before this view
            // model is closed.
            await _navigationService.ChangePresentation(new RemoveFromStackHint(1)).ConfigureAwait(false);
            await _navigationService.Close(this).ConfigureAwait(false);
        }
    }
}
