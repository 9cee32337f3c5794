/*
 * Screen model shown while waiting for a network. Once the view appears, a one-shot timer fires
 * after ten seconds and moves on to network selection. When Prepare supplied a network name,
 * network-mode selection is also added to the navigation stack first. The timer is stopped when
 * the view disappears, when it fires and on dispose, and Cancel just closes this screen.
 */
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using Newtonsoft.Json;
using DORRIBEX.Shared.Core.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DORRIBEX.Shared.Core.ViewModels.Bluetooth
{
    public class WaitForNetworkViewModelPrepareData 
    {
        public string NetworkToConnectTo { get; set; }
    }

    public class WaitForNetworkViewModel : BaseViewModel<WaitForNetworkViewModelPrepareData>, IDisposable
    {

        private readonly IMvxNavigationService _navigationService;
        private System.Threading.Timer _endTimer;
        private string _networkToConnectTo;
        private ICommand _cancelCommand;
        
        public override void Prepare(WaitForNetworkViewModelPrepareData parameter)
        {
           // A null parameter leaves the network name null, which skips the extra stack entry
           // later.
           if (parameter != null) this._networkToConnectTo = parameter.NetworkToConnectTo;

        }
        
        public WaitForNetworkViewModel(IMvxTextProvider textProvider, IMvxNavigationService navigationService) : base(textProvider)
        {
            _navigationService = navigationService;
            Name = this["btSelectConnectionMethod"];
            HeaderText = this["btSearchingForNetwork"];
        }

        public sealed override string Name { get => base.Name; set => base.Name = value; }

        public override async void ViewAppeared()
        {
            // A due time of 10000 ms with an Infinite period makes the callback run once, on a
            // thread-pool thread.
            _endTimer = new System.Threading.Timer(RefreshTimerCallback, null, 10000, Timeout.Infinite);
            base.ViewAppeared();
        }

        public override void ViewDisappeared()      
        {
            StopTimer();
            base.ViewDisappeared();
        }

        private void StopTimer()
        {
            // Setting the field to null makes later calls, including Dispose, do nothing.
            _endTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _endTimer?.Dispose();
            _endTimer = null;
        }

        private void RefreshTimerCallback(object stateInfo) => EndTimeReached();

        private async void EndTimeReached()
        {
            StopTimer();

            // The steps run in order: the optional stack hint, then navigation to
            // SelectNetworkViewModel, then removal of this view by its MyView.
            if (!string.IsNullOrEmpty(_networkToConnectTo))
            {
                await _navigationService.ChangePresentation(new AddToStackHint() { ViewToAdd = typeof(SelectNetworkModeViewModel), JustBelowTop = true }).ConfigureAwait(false);
            }
            
            await _navigationService.Navigate<SelectNetworkViewModel>().ConfigureAwait(false);
            await _navigationService.ChangePresentation(new RemoveFromStackHint(this.MyView)).ConfigureAwait(false);
        }

        /// <summary>
        /// The command is created on first access and reused after that.
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new MvxCommand(Cancel));

        private async void Cancel() => await _navigationService.Close(this).ConfigureAwait(false);

        private string _headerText;
        public string HeaderText
        {
            get => this._headerText; set => this.SetProperty(ref this._headerText, value);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dispose logic
                _endTimer?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~WaitForNetworkViewModel()
        {
            Dispose(false);
        }
    }
}
