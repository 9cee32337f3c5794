/*
 * Builds the About screen as a table menu. The constructor fills Actions with four one-row
 * sections: a long description, then privacy, open-source licences and analytics rows bound to
 * commands. Each command is created on first access and reused after that. The privacy row opens a
 * web page in the device browser, and the licence and analytics rows navigate to other view
 * models. The app name in the description depends on which application IAppDetails reports.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Cheesebaron.MvxPlugins.DeviceInfo;
using MvvmCross;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using MvvmCross.Plugin.WebBrowser;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public sealed class AboutViewModel : GenericTableMenuViewModel
    {
        #region Backing Fields

        private readonly IDeviceInfo _deviceInfo;
        private readonly IMvxNavigationService _navigationService;
        private readonly IMvxWebBrowserTask _webBrowserTask;
        private MvxCommand _showInAppStoreCommand;
        private MvxCommand _showPrivacyInformationCommand;
        /// <summary>
        /// Constant, so every application built on this view model opens the same privacy page.
        /// </summary>
        private const string PrivacyUrl = "https://www.vendor-site.example/privacy";
        private MvxCommand _showOpenSourceLicensesCommand;
        private MvxCommand _showAnalyticsCommand;

        #endregion

        public IMultiWebXiService WebXIService { get; }

        public AboutViewModel(IMvxTextProvider textProvider,
            IDeviceInfo deviceInfo,
            IMvxWebBrowserTask webBrowserTask,
            IMvxNavigationService navigationService,
            IMultiWebXiService webXIService)
            : base(textProvider)
        {
            Name = this["About"];
            _deviceInfo = deviceInfo;
            _webBrowserTask = webBrowserTask;
            _navigationService = navigationService;
            WebXIService = webXIService;


            // Resolved from the global IoC container during construction, so IAppDetails must be
            // registered before this view model is created or the constructor fails.
            bool isEnviron = Mvx.IoCProvider.Resolve<IAppDetails>().BkApplication == BkApplication.Enviro;
            // Only the resource key differs between the two applications; the namespace and type
            // arguments are empty.
            string appName = TextProvider.GetText("", "", isEnviron ? "AppNameEnviroNoisePartner" : "AppNameNoisePartner");
           
            // Each row reads a command property, and those getters create the commands, so all
            // three row commands exist once the constructor returns.
            Actions = new List<GenericActionViewModel>
            {
                new() 
                {
                    // AppDescription is a format string whose {0} placeholder takes appName;
                    // IsLong marks this row's text as long.
                    Section = 0, Row = 0, Text = string.Format(this["AppDescription"], appName), IsLong = true
                },
                new()
                {
                    Section = 1, Row = 0, Text = this["PrivacyInformation"], Command = ShowPrivacyInformationCommand
                },
                new()
                {
                    Section = 2, Row = 0, Text = this["OpenSourceLicenses"], Command = ShowOpenSourceLicensesCommand
                },
                new()
                {
                    Section = 3, Row = 0, Text = this["AllowAnalytics"], Command = ShowAnalyticsCommand
                }
            };
        }

        /// <summary>
        /// Not bound to any row in Actions; a view has to bind it directly.
        /// </summary>
        public ICommand ShowInAppStoreCommand => _showInAppStoreCommand 
                                                 ?? (_showInAppStoreCommand = new MvxCommand(DoShowInAppStoreCommand));

        private void DoShowInAppStoreCommand()
        {
            var storeUrl = string.Empty;
            // Only iOS and Android set a URL; any other DeviceType leaves storeUrl empty, and the
            // check below then skips opening a page.
            switch (_deviceInfo.DeviceType)
            {
                case DeviceType.Ios:
                    storeUrl = "https://itunes.apple.com/us/app/nmt-setup/idYOUR_APP_STORE_ID";
                    break;
                case DeviceType.Android:
                    storeUrl = "https://play.google.com/store/apps/details?id=YOUR_PACKAGE_ID";
                    break;
            }

            if (!string.IsNullOrEmpty(storeUrl))
                _webBrowserTask.ShowWebPage(storeUrl);
        }

        public ICommand ShowPrivacyInformationCommand => _showPrivacyInformationCommand 
                                                         ?? (_showPrivacyInformationCommand = new MvxCommand(DoShowPrivacyInformationCommand));

        private void DoShowPrivacyInformationCommand()
        {
            _webBrowserTask.ShowWebPage(PrivacyUrl);
        }

        public ICommand ShowOpenSourceLicensesCommand => _showOpenSourceLicensesCommand 
                                                         ?? (_showOpenSourceLicensesCommand = new MvxCommand(DoShowOpenSourceLicensesCommand));
        
        /// <summary>
        /// Navigation starts inside the lambda each time the command executes; the returned task is
        /// not awaited.
        /// </summary>
        public ICommand ShowAnalyticsCommand => _showAnalyticsCommand 
                                                ?? (_showAnalyticsCommand = new MvxCommand(() => _navigationService.Navigate<AnalyticsSettingViewModel>()));

        private void DoShowOpenSourceLicensesCommand()
        {
            _navigationService.Navigate<OpenSourceLicenseViewModel>();
        }
    }
}
