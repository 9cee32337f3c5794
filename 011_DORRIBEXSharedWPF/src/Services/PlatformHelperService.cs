using System.Threading.Tasks;
using DORRIBEX.Shared.Core.Services;

namespace DORRIBEX.Shared.WPF.Services;

/// <summary>
/// On the desktop this is never a small device, and sharing does nothing.
/// </summary>
public class PlatformHelperService : IPlatformHelperService
{
    public bool IsSmallDevice()
    {
        return false;
    }

    public Task ShareRequestAsync(string mailBody, string subject)
    {
        return Task.CompletedTask;
    }
}
