/*
 * Extends the shared open-source license view model for WPF with a help command and an
 * OpenUrlCommand override that opens the passed URL through BrowserHelper.
 */
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.Core.Services.WebXi;
using DORRIBEX.Shared.Core.ViewModels;
using DORRIBEX.Shared.WPF.Models;

namespace DORRIBEX.Shared.WPF.ViewModels;

using System.Windows.Input;
using Cheesebaron.MvxPlugins.DeviceInfo;
using Enums;
using Helpers;
using MvvmCross.Commands;
using MvvmCross.Localization;
using MvvmCross.Plugin.WebBrowser;
using Services;

public class OpenSourceLicenseViewModelWpf : OpenSourceLicenseViewModel
{
    private readonly IHelpService _helpService;
    private ICommand _clickHelpCommand;
    /// <summary>
    /// Created on first read and reused; shows the ENP_help topic through the help service.
    /// </summary>
    public ICommand ClickHelpCommand => _clickHelpCommand ??= new CommandHandler(() => { _helpService.ShowHelp(HelpIdEnums.ENP_help); }, true);

    private MvxCommand<string> _openUrlCommand;

    /// <summary>
    /// Cached on first read; the command parameter is the URL string passed to OpenUrl.
    /// </summary>
    public override IMvxCommand OpenUrlCommand => _openUrlCommand ??= new MvxCommand<string>(u => OpenUrl(u));

    public OpenSourceLicenseViewModelWpf(IOpenSourceRepository openSourceRepository,
                                         IDeviceInfo deviceInfo,
                                         IMvxTextProvider textProvider,
                                         IMvxWebBrowserTask webBrowserTask,
                                         IHelpService helpService,
                                         IMultiWebXiService webXIService) : base(openSourceRepository, deviceInfo, textProvider, webBrowserTask, webXIService)
    {
        _helpService = helpService;
    }

    private void OpenUrl(string url)
    {
        BrowserHelper.OpenUrl(url);
    }
}
