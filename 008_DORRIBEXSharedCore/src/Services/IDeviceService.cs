/*
 * Exposes the device's ratio between pixels and points as an integer.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IDeviceService
    {
        int PixelToPointRatio { get; }
    }
}
