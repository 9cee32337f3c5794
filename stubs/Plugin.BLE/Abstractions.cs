// Stand-in for the Plugin.BLE package (not served on the registry): the device contract and the event
// arguments the shared core's Bluetooth handler raises when an instrument disconnects. The Bluetooth
// adapter itself is the host's; this carries only what the callers name.
namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>A Bluetooth device as the host reports it.</summary>
    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }
}
