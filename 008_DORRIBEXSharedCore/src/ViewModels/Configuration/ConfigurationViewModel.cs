/*
 * Backs the setup screen for the connected instruments. It shows device information for each
 * connected service, the master's grouped configuration, and three section titles. ViewAppeared
 * attaches to the master's disconnect, connection-quality and configuration events and starts a
 * periodic battery and disk poll; ViewDisappeared detaches them and cancels the poll. Selecting a
 * configuration group navigates into it, while selecting an instrument opens an action sheet whose
 * destructive option disconnects every service. When the master disconnects, the app navigates to
 * instrument selection and this view is removed from the stack.
 */
using Acr.UserDialogs;
using PRIROLOR.Platform.Communication.WebXi;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.ViewModels;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.Services.WebXi.Configuration;
using DORRIBEX.Shared.Core.SharedEventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using PeriodicTimer = DORRIBEX.Shared.Core.Models.PeriodicTimer;

namespace DORRIBEX.Shared.Core.ViewModels.Configuration
{
    public class ConfigurationViewModel : BaseViewModel
    {
        #region Data..

        public readonly IMultiWebXiService WebXiService;

        protected readonly IMvxNavigationService NavigationService;

        private IBKUserDialogs _userDialogs;

        /// <summary>
        /// Holds the open action sheet so a disconnect can dismiss it first.
        /// </summary>
        private IDisposable _dialog;

        private PeriodicTimer _batteryAndMemoryTimer;

        private DORRIBEXGroupedConfiguration _currentConfiguration;

        private MvxCommand _disconnectFromInstrumentCommand;

        private MvxCommand<object> _selectionChangedCommand;

        private string[] _sectionTitles;

        #endregion

        #region Properties

        public string Title => this["Setup"];

        /// <summary>
        /// A new list is built on each read and includes only connected services, so raising this
        /// property makes bindings pick up current data.
        /// </summary>
        public List<DorribexInstrumentInformation> DeviceInformation => WebXiService.Where((p) => p.Connected).Select((p) => p.DORRIBEXDeviceInformation).ToList();

        public DorribexInstrumentInformation MasterDeviceInformation => WebXiService.Master.DORRIBEXDeviceInformation;

        public DORRIBEXGroupedConfiguration CurrentConfiguration { get => _currentConfiguration; set => SetProperty(ref _currentConfiguration, value); }

        public string[] SectionTitles
        {
            get => _sectionTitles;
            set => SetProperty(ref _sectionTitles, value);
        }

        public ICommand DisconnectFromInstrumentCommand => _disconnectFromInstrumentCommand ?? (_disconnectFromInstrumentCommand = new MvxCommand(DisconnectFromDevice));

        private void DisconnectFromDevice()
        {
            Task.Run(DisconnectFromDeviceAsync);
        }

        /// <summary>
        /// The dialog is disposed and cleared before disconnecting, so a later disconnect does not
        /// dispose it twice.
        /// </summary>
        private async Task DisconnectFromDeviceAsync()
        {
            if (_dialog != null)
            {
                _dialog.Dispose();
                _dialog = null;
            }

            AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.Action, "UserDisconnecting"));
            // The master's stored instrument is set to null first. Then all services disconnect
            // concurrently, and the task completes when every one has finished.
            await WebXiService.Master.StoreConnectedInstrumentAsync(null).ConfigureAwait(false);
            await Task.WhenAll(WebXiService.Select(async (p) => await p.DisconnectAsync().ConfigureAwait(false))).ConfigureAwait(false);
        }

        public ICommand SelectionChangedCommand
        {
            get
            {
                return _selectionChangedCommand ?? (_selectionChangedCommand = new MvxCommand<object>(DoShowGroupCommand));
            }
        }

        #endregion

        #region Constructor / Destructor
        /// <inheritdoc />
        public ConfigurationViewModel(IMvxTextProvider textProvider, IMultiWebXiService webXiService, IMvxNavigationService navigationService) : base(textProvider)
        {
            WebXiService = webXiService;
            NavigationService = navigationService;
            CurrentConfiguration = WebXiService.Master.DORRIBEXConfiguration;
            // Index 0 is an empty title, followed by the localized Status and Settings titles.
            SectionTitles = new string[] { "", GetText("Status"), GetText("Settings") };

            // TryResolve leaves _userDialogs null when no implementation is registered.
            Mvx.IoCProvider.TryResolve(out _userDialogs);
        }
        #endregion

        #region Overrides

        public override void ViewAppeared()
        {
            WebXiService.Master.OnDisconnected += WebXiService_OnDisconnected;
            WebXiService.Master.ConnectionQualityChanged += _webXiService_ConnectionQualityChanged;
            WebXiService.Master.OnConfigurationChanged += WebXiServiceOnConfigurationChanged;
            foreach (DorribexInstrumentInformation device in DeviceInformation)
            {
                // The localized labels are written into each connected device's battery object on
                // every appearance.
                device.Battery.HourAbbreviation = GetText("HourAbbreviation");
                device.Battery.BatteryText = GetText("Battery");
            }
            // Polling starts on each appearance; ViewDisappeared cancels this timer.
            _batteryAndMemoryTimer = new PeriodicTimer(PollBatteryAndMemoryAsync, 0, 60000);
            base.ViewAppeared();
        }

        private async void _webXiService_ConnectionQualityChanged(object sender, QualityChangedEventArgs e)
        {
            // Entering Unconnected or ConnectionTemporarilyLost sets battery and disk figures to
            // -1. Leaving either state polls fresh data. For example, going from
            // ConnectionTemporarilyLost to any other quality triggers a poll, while changes
            // between other qualities do nothing.
            if (e.CurrentConnectionQuality == ConnectionQuality.Unconnected || e.CurrentConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                foreach (DorribexInstrumentInformation device in DeviceInformation)
                {
                    device.Battery.Charged = -1;
                    device.Disks.DataTotal = -1;
                    device.Disks.DataAvailable = -1;

                }
                await RaisePropertyChanged(nameof(DeviceInformation)).ConfigureAwait(false);
                await RaisePropertyChanged(nameof(MasterDeviceInformation)).ConfigureAwait(false);
            }
            else if (e.PreviousConnectionQuality == ConnectionQuality.Unconnected || e.PreviousConnectionQuality == ConnectionQuality.ConnectionTemporarilyLost)
            {
                await PollBatteryAndMemoryAsync().ConfigureAwait(false);
                await RaisePropertyChanged(nameof(DeviceInformation)).ConfigureAwait(false);
                await RaisePropertyChanged(nameof(MasterDeviceInformation)).ConfigureAwait(false);
            }
        }

        public override void ViewDisappeared()
        {
            WebXiService.Master.OnDisconnected -= WebXiService_OnDisconnected;
            WebXiService.Master.OnConfigurationChanged -= WebXiServiceOnConfigurationChanged;
            WebXiService.Master.ConnectionQualityChanged -= _webXiService_ConnectionQualityChanged;
            _batteryAndMemoryTimer.Cancel();
            base.ViewDisappeared();
        }


        private async Task PollBatteryAndMemoryAsync()
        {
            // Only the master's battery and disk data are refreshed here, but both device
            // properties are raised afterwards.
            await WebXiService.Master.UpdateBatteryInformationAsync().ConfigureAwait(false);
            await WebXiService.Master.UpdateDiskInformationAsync().ConfigureAwait(false);
            await RaisePropertyChanged(nameof(DeviceInformation)).ConfigureAwait(false);
            await RaisePropertyChanged(nameof(MasterDeviceInformation)).ConfigureAwait(false);
        }

        #endregion
        #region Methods..

        private void DoShowGroupCommand(object item)
        {
            // A configuration group opens its own view by name. An instrument opens the disconnect
            // action sheet, and any other item is ignored.
            if (item is DORRIBEXConfigurationGroup group)
                NavigationService.Navigate<DORRIBEXConfigurationGroup, DORRIBEXConfigurationGroupPrepareData>(new DORRIBEXConfigurationGroupPrepareData() { Name = group.GroupName });
            else if (item is DorribexInstrumentInformation)
            {
                ActionSheetConfig dialogParams = new ActionSheetConfig()
                {
                    Title = GetText("OptionsForInstrument"),
                
                    Cancel = new ActionSheetOption(GetText("Cancel")),
                    Destructive = new ActionSheetOption(GetText("Disconnect"), () => { DisconnectFromInstrumentCommand?.Execute(null); }),
                };
                _dialog = _userDialogs.ActionSheet(dialogParams);
            }
        }



        protected virtual async void WebXiService_OnDisconnected(object sender, EventArgs e)
        {
            await NavigationService.Navigate<SelectInstrumentViewModel>().ConfigureAwait(false);
            // Navigation runs first; then this view is removed from the stack, so instrument
            // selection replaces the setup screen.
            await NavigationService.ChangePresentation(new RemoveFromStackHint(MyView)).ConfigureAwait(false);
        }


        private void WebXiServiceOnConfigurationChanged(object sender, NodeEventArgs e)
        {
            // Only the NetworkNickname node refreshes device information. The name comparison uses
            // the invariant culture and is case-sensitive.
            if (e.Node.Name.Equals("NetworkNickname", StringComparison.InvariantCulture))
            {
                RaisePropertyChanged(nameof(DeviceInformation));
                RaisePropertyChanged(nameof(MasterDeviceInformation));
            }
        }
        #endregion
    }
}
