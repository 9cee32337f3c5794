using System;
namespace DORRIBEX.Shared.Core.Models
{
    /// <summary>
    /// Both equals 3, which is Bluetooth 1 OR WiFi 2.
    /// </summary>
    [Flags]
    public enum MethodOfDetection
    {
        None = 0,
        Bluetooth = 1,
        WiFi = 2,
        Both = 3,
        // Names the WPF settings and views use; an instrument announced on the network is found over WiFi.
        Announcement = WiFi,
        Http = 5
    }
}
