// Stand-in for the Cheesebaron.MvxPlugins.DeviceInfo package (not served on the registry): the contract
// the shared core asks about the machine it runs on. The host supplies the implementation
// (DORRIBEX.Shared.WPF.Services.DeviceInfo).
namespace Cheesebaron.MvxPlugins.DeviceInfo
{
    public interface IDeviceInfo
    {
        string DeviceId { get; }
        string Name { get; }
        DeviceType DeviceType { get; }
    }

    /// <summary>The kinds of device the callers compare against, each under the name they use.</summary>
    public enum DeviceType
    {
        Phone, Tablet, Handheld, Mobile, Android, Ios,
        Desktop, Computer, Windows, Device, Web, UnknownSimulator,
        EnviroNoise, Slm // the app running on the instrument itself
    }

    /// <summary>The type of the host implementation's Orientation property.</summary>
    public enum Orientation { Portrait, Landscape }
}
