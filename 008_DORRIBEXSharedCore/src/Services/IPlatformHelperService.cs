/*
 * Reports whether the device is small and shares a mail body with a subject.
 */
using System.Threading.Tasks;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IPlatformHelperService
    {
        bool IsSmallDevice();
        Task ShareRequestAsync(string mailBody, string subject);
    }
}
