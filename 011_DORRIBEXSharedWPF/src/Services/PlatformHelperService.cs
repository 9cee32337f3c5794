using System;
using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Services;
using DORRIBEX.Shared.WPF.Helpers;

namespace DORRIBEX.Shared.WPF.Services;

/// <summary>
/// On the desktop this is never a small device, and sharing hands the mail to the default mail program.
/// </summary>
public class PlatformHelperService : IPlatformHelperService
{
    public bool IsSmallDevice()
    {
        return false;
    }

    public Task ShareRequestAsync(string mailBody, string subject)
    {
        // A mailto link, as the web build sends it, so the download link reaches the user in a new mail.
        BrowserHelper.OpenUrl("mailto:?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(mailBody));
        return Task.CompletedTask;
    }
}
