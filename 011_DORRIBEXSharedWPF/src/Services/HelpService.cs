/*
 * Opens the locally installed help pages in a browser, optionally at a topic given by its numeric
 * id. Both public ShowHelp overloads funnel into the private one. It picks the current language's
 * Default.htm, falls back to a similar language and then to en-US, and passes the path with
 * forward slashes, plus any fragment argument, to BrowserHelper.
 */
using System.IO;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.WPF.Enums;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Services;

public class HelpService : IHelpService
{
    private readonly IProgramSettings _programSettings;

    public HelpService(IProgramSettings programSettings)
    {
        _programSettings = programSettings;
    }

    public void ShowHelp()
    {
        ShowHelp(string.Empty);
    }

    public void ShowHelp(HelpIdEnums topic)
    {
        AnalyticsHelper.AnalyticsService?.TrackEvent(new AnalyticsModel(EventType.UiEvent, "ShowingHelp"));

        // The topic's integer value becomes the cshid fragment, so a value of 12 gives
        // "#cshid=12".
        ShowHelp($"#cshid={(int)topic}");
    }

    private void ShowHelp(string arguments)
    {
        // Help resources are located next to the assembly rather than in the working directory.
        var resPath = Path.Combine(Path.GetDirectoryName(typeof(HelpService).Assembly.Location)!, "Resources",
            "HelpResources");
        var helpFilePath = Path.Combine(resPath, _programSettings.CurrentLanguage, "Default.htm");
        if (!File.Exists(helpFilePath))
        {
            helpFilePath = GeneralHelper.LookforSimilarLanguage(_programSettings.CurrentLanguage, resPath);
        }

        // Check that we found something, if not show english instead
        if (!File.Exists(helpFilePath))
        {
            helpFilePath = Path.Combine(resPath, "en-US", "Default.htm");
        }

        BrowserHelper.OpenLocalUrl(helpFilePath.Replace('\\', '/'), arguments);
    }
}
