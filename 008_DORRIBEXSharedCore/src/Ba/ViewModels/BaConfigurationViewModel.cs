/*
 * Configuration page for this area that reacts to a WebXi disconnect. It clears the current
 * measurement and project, puts the instruments page on the navigation stack, trims the stack and
 * closes itself. Other configuration behaviour comes from ConfigurationViewModel.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MvvmCross.Localization;
using MvvmCross.Navigation;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels.Configuration;

namespace DORRIBEX.Shared.Core.Ba.ViewModels;

public class BaConfigurationViewModel(
    IMvxTextProvider textProvider,
    IMultiWebXiService webXiService,
    IProjectService projectService,
    IMvxNavigationService navigationService)
    : ConfigurationViewModel(textProvider, webXiService, navigationService)
{
    private readonly IProjectService _projectService = projectService;

    protected override async void WebXiService_OnDisconnected(object sender, EventArgs e)
    {
        // The measurement is cleared before the project itself is dropped.
        if (_projectService.CurrentProject?.CurrentMeasurement != null)
            _projectService.CurrentProject.CurrentMeasurement = null;
        _projectService.CurrentProject = null;
        // The order matters: the instruments page is added first, the stack is trimmed from
        // position 1 keeping the last entry, and only then is this page closed.
        await NavigationService.ChangePresentation(new AddToStackHint() { ViewToAdd = typeof(BaInstrumentsViewModel) })
            .ConfigureAwait(false);

        await NavigationService.ChangePresentation(new RemoveRangeStackHint()
            { RemoveFrom = 1, KeepLast = true }).ConfigureAwait(false);
        await NavigationService.Close(this).ConfigureAwait(false);
    }
}
