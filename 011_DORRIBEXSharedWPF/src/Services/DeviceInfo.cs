/*
 * Supplies device information for the desktop build: DeviceType always reports Desktop, while the
 * other properties are read-only auto-properties that this class never assigns, so they keep their
 * default values.
 */
using Cheesebaron.MvxPlugins.DeviceInfo;
namespace DORRIBEX.Shared.WPF.Services
{
    public class DeviceInfo : IDeviceInfo
    {
        public string DeviceId { get; }

        public string Name { get; }

        public string FirmwareVersion { get; }

        public string HardwareVersion { get; }

        public string Manufacturer { get; }

        public string LanguageCode { get; }

        public double TimeZoneOffset { get; }
        public string TimeZone { get; }

		public Orientation Orientation { get; }

        public long TotalMemory { get; }

        public bool IsTablet { get; }

        /// <summary>
        /// The apps run on the desktop.
        /// </summary>
        public DeviceType DeviceType => DeviceType.Desktop;
    }
}
