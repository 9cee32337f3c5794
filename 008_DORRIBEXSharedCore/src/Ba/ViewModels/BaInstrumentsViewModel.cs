/*
 * Instrument selection page that moves on to project selection once the master instrument
 * connects. It subscribes to the master's OnConnected only while the view is visible.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Ba.ViewModels
{
    public class BaInstrumentsViewModel(
        IMvxTextProvider textProvider,
        IMultiWebXiService webXiService,
        IMvxMessenger messenger,
        ISettings settings,
        IDeviceInfo deviceInfo,
        IAppDetails appDetails,
        INASService nasService,
        IPingService pingService,
        IBluetoothHandlerService bluetoothHandlerService,
        Microsoft.Extensions.Logging.ILogger log,
        IMvxNavigationService navigationService,
        IDiscoveryService discoveryService,
        IProjectService projectService)
        : SelectInstrumentViewModel(textProvider, webXiService, messenger, settings, projectService, deviceInfo, appDetails, nasService,
            pingService, bluetoothHandlerService, log, navigationService, discoveryService)
    {
        public override void ViewAppeared()
        {
            base.ViewAppeared();
            // Removing the handler before adding it keeps a single subscription when ViewAppeared
            // runs more than once.
            WebXiService.Master.OnConnected -= WebXiService_OnConnected;
            WebXiService.Master.OnConnected += WebXiService_OnConnected;
        }

        public override void ViewDisappeared()
        {
            base.ViewDisappeared();
            // Unsubscribing here means a connection made while this page is hidden does not
            // trigger navigation.
            WebXiService.Master.OnConnected -= WebXiService_OnConnected;
        }

        /// <summary>
        /// Each OnConnected raised while the page is visible opens SelectProjectViewModel.
        /// </summary>
        private async void WebXiService_OnConnected(object sender, System.EventArgs e)
        {
            await NavigationService.Navigate<SelectProjectViewModel>().ConfigureAwait(false);
        }
    }
}
