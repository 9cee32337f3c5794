/*
 * Shows the network SSIDs reported by the Bluetooth handler service and refreshes them on a timer
 * while the view is visible. Appearing subscribes to the service's disconnect event, makes sure a
 * timer exists and starts a first refresh on the thread pool; each refresh then schedules the next
 * single tick. Disappearing, choosing an SSID or disposing stops and drops the timer. A choice, a
 * cancel or a disconnect publishes a matching message and closes the screen.
 */
using System;
using System.Threading;
using System.Windows.Input;
using System.Threading.Tasks;

using MvvmCross.ViewModels;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.Messenger;
using Plugin.BLE.Abstractions.EventArgs;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using MvvmCross.Navigation;

namespace DORRIBEX.Shared.Core.ViewModels.Bluetooth
{
    public class SelectNetworkViewModel : BaseViewModel, IDisposable
    {
        private readonly IBluetoothHandlerService _bluetoothHandlerService;
        private readonly IMvxMessenger _messenger;
        private readonly IMvxNavigationService _navigationService;

        /// <summary>
        /// Created stopped; StopTimer sets it to null, so later Change calls through the
        /// null-conditional are skipped and refreshing ends.
        /// </summary>
        private Timer _refreshTimer;
        private bool _firstTime;

        public SelectNetworkViewModel(IMvxTextProvider textProvider, IMvxMessenger messenger, IBluetoothHandlerService bluetoothHandlerService, IMvxNavigationService navigationService) : 
            base(textProvider)
        {
            _messenger = messenger;
            _bluetoothHandlerService = bluetoothHandlerService;
            _navigationService = navigationService;
            _refreshTimer = new Timer(async s => await RefreshDetectedSsidsAsync().ConfigureAwait(false), null, Timeout.Infinite, Timeout.Infinite);
            Name = this["btSelectNetwork"];
            _firstTime = true;
        }

        /// <summary>
        /// A lost connection takes the same path as Cancel; the returned task is not awaited.
        /// </summary>
        private void BluetoothHandlerServiceDisconnected(object sender, DeviceEventArgs e) => CancelAsync();

        public sealed override string Name { get => base.Name; set => base.Name = value; }

        private void StopTimer()
        {
            _refreshTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }

        public override void ViewAppeared()
        {
            if (_bluetoothHandlerService != null)
            {
                // Removing before adding keeps a single subscription even when the view appears
                // several times.
                _bluetoothHandlerService.Disconnected -= BluetoothHandlerServiceDisconnected;
                _bluetoothHandlerService.Disconnected += BluetoothHandlerServiceDisconnected;
            }
            // ViewDisappeared disposes the timer, so coming back builds a new stopped one before
            // the refresh re-arms it.
            if (_refreshTimer == null)
                _refreshTimer = new Timer(async s => await RefreshDetectedSsidsAsync().ConfigureAwait(false), null, Timeout.Infinite, Timeout.Infinite);
            Task.Run(RefreshDetectedSsidsAsync);
            
            base.ViewAppeared();
        }

        public override void ViewDisappeared()
        {
            if (_bluetoothHandlerService != null)  _bluetoothHandlerService.Disconnected -= BluetoothHandlerServiceDisconnected;
            StopTimer();
            base.ViewDisappeared();
        }

        private MvxAsyncCommand _cancelCommand;
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxAsyncCommand(CancelAsync));

        private async Task CancelAsync()
        {
            _messenger.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.Cancel));
            // Uses a stack hint of 2, where a chosen SSID uses 1, before closing this view model.
            await _navigationService.ChangePresentation(new RemoveFromStackHint(2)).ConfigureAwait(false);
            await _navigationService.Close(this).ConfigureAwait(false);

        }

        private string[] _ssids;
        public string[] Ssids
        {
            get => _ssids;
            set => SetProperty(ref _ssids, value);
        }

        private MvxAsyncCommand<string> _selectedItemCommand;
        public ICommand SelectedItemCommand => _selectedItemCommand ?? (_selectedItemCommand = new MvxAsyncCommand<string>(SelectedItem));

        private async Task SelectedItem(string selection)
        {
            // Null or empty selections are ignored and leave the timer running.
            if (string.IsNullOrEmpty(selection)) return;
            // Stopping first nulls the timer, so a refresh still in flight cannot schedule another
            // tick while the screen closes.
            StopTimer();
            _messenger?.Publish(new BluetoothHandlerMessage(this, BluetoothHandlerMessage.CommandType.SelectedSsid, selection));
            await _navigationService.ChangePresentation(new RemoveFromStackHint(1)).ConfigureAwait(false);
            await _navigationService.Close(this).ConfigureAwait(false);
        }

        private MvxAsyncCommand _refreshDetectedSsidsCommand;
        public ICommand RefreshDetectedSsidsCommand => _refreshDetectedSsidsCommand ?? (_refreshDetectedSsidsCommand = new MvxAsyncCommand(RefreshDetectedSsidsAsync));
       
        private async Task RefreshDetectedSsidsAsync()
        {
            var ssids = await _bluetoothHandlerService.GetSsidListAsync().ConfigureAwait(false);
            // The list is replaced only when none exists yet or the count changed; a new list of
            // the same length keeps the old array, so the bound property does not change.
            if (Ssids == null || ssids.Length != Ssids.Length)
            {
                Ssids = ssids;
            }

            // The period is Infinite, so each refresh arms exactly one next tick after its fetch
            // completes: 2000 ms after the first call, 5000 ms after every later one.
            _refreshTimer?.Change(_firstTime ? 2000 : 5000, Timeout.Infinite);
            _firstTime = false;
        }

        #region Dispose
        protected virtual void Dispose(bool disposing)
        {
            // The timer is released only on an explicit Dispose; the finalizer path does nothing.
            if (disposing)
            {
                StopTimer();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Finalizes an instance of the <see cref="SelectNetworkViewModel"/> class.
        /// </summary>
        ~SelectNetworkViewModel()
        {
            Dispose(false);
        }
        #endregion    
    }
}
