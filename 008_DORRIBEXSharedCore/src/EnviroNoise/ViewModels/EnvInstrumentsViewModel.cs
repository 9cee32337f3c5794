using Cheesebaron.MvxPlugins.DeviceInfo;
using Cheesebaron.MvxPlugins.Settings;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;
using DORRIBEX.Shared.Core.Messages;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EnvInstrumentsViewModel class.
    /// </summary>
    public class EnvInstrumentsViewModel : SelectInstrumentViewModel
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EnvInstrumentsViewModel"/> class.
        /// </summary>
        /// <param name="textProvider">The service for localized text</param>
        /// <param name="webXiService">The service for media server communication</param>
        /// <param name="messenger">The messenger service for mvvmcross</param>
        /// <param name="settings">The service to persist settings on the device</param>
        /// <param name="projectService">The service to manage the current project</param>
        /// <param name="deviceInfo">The service to get device Infos</param>
        /// <param name="appDetails">The service that provides details on the application baseline</param>
        /// <param name="nasService">The NAS service</param>
        /// <param name="pingService">The ping Service</param>
        /// <param name="bluetoothHandlerService">The bluetooth service to connect to the router</param>
        /// <param name="log">App logging</param>
        /// <param name="navigationService">The navigation service</param>
        /// <param name="discoveryService">The service to discover WebXi master instruments</param>
        public EnvInstrumentsViewModel(
            IMvxTextProvider textProvider,
            IMultiWebXiService webXiService,
            IMvxMessenger messenger,
            ISettings settings,
            IProjectService projectService,
            IDeviceInfo deviceInfo,
            IAppDetails appDetails,
            INASService nasService,
            IPingService pingService,
            IBluetoothHandlerService bluetoothHandlerService,
            ILogger log,
            IMvxNavigationService navigationService,
            IDiscoveryService discoveryService)
            : base(
                textProvider,
                webXiService,
                messenger,
                settings,
                projectService,
                deviceInfo,
                appDetails,
                nasService,
                pingService,
                bluetoothHandlerService,
                log,
                navigationService,
                discoveryService)
        {
        }

        /// <summary>
        /// Navigation to project selection is awaited before InstrumentsConnected is published, so
        /// subscribers get the message after that navigation call completes.
        /// </summary>
        protected override async Task ConnectionFinished()
        {
            await NavigationService
                .Navigate<SelectProjectViewModel>()
                .ConfigureAwait(false);
            Messenger.Publish(new AppMessages(this, AppMessageTypes.InstrumentsConnected));
        }
    }
}
