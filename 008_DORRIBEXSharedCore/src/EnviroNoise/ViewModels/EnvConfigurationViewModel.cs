using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels.Configuration;

namespace DORRIBEX.Shared.Core.EnviroNoise.ViewModels
{
    /// <summary>
    /// EnvConfigurationViewModel class.
    /// </summary>
    public class EnvConfigurationViewModel : ConfigurationViewModel
    {
        private readonly IProjectService _projectService;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvConfigurationViewModel"/> class.
        /// </summary>
        /// <param name="textProvider">The service for localized texts</param>
        /// <param name="webXiService">The service for media server communication</param>
        /// <param name="projectService">the service to manage the current project</param>
        /// <param name="navigationService">The navigation service</param>
        public EnvConfigurationViewModel(
            IMvxTextProvider textProvider,
            IMultiWebXiService webXiService,
            IProjectService projectService,
            IMvxNavigationService navigationService)
            : base(textProvider, webXiService, navigationService)
        {
            _projectService = projectService;
        }

        protected override async void WebXiService_OnDisconnected(object sender, System.EventArgs e)
        {
            // The current measurement is cleared before the project itself, so nothing stays
            // attached to a measurement once the project reference is gone.
            if (_projectService.CurrentProject?.CurrentMeasurement != null)
                _projectService.CurrentProject.CurrentMeasurement = null;

            _projectService.CurrentProject = null;
            // The instruments page is pushed first, then everything from index 1 is removed except
            // the last view. That leaves the main page plus instrument selection, and this page is
            // closed last.
            await NavigationService
                .ChangePresentation(new AddToStackHint
                {
                    ViewToAdd = typeof(EnvInstrumentsViewModel)
                })
                .ConfigureAwait(false);
            await NavigationService.ChangePresentation(
                new RemoveRangeStackHint
                {
                    RemoveFrom = 1, //We need to keep the MainViewModel
                    KeepLast = true
                }).ConfigureAwait(false);
            await NavigationService.Close(this).ConfigureAwait(false);
        }
    }
}
