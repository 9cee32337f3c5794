/*
 * Holds Wi-Fi connection settings: SSID, password, IP address, phone network and network mode.
 * Only IpAddress can change after construction. When omitted, the IP address and phone network are
 * empty strings and the mode is HotSpot.
 */
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Models
{
    public class NetworkParameters
    {
        public string Ssid { get; }
        public string Password { get; }
        public string IpAddress { get; set; }
        public string PhoneNetwork { get; }
        public WiFiConnectionType DorribexNetworkMode { get; }

        public NetworkParameters(string ssidp, string password,string ipAddress = "",string phoneNetwork = "", WiFiConnectionType dorribexNetworkMode = WiFiConnectionType.HotSpot)
        {
            Ssid = ssidp;
            Password = password;
            IpAddress = ipAddress;
            PhoneNetwork = phoneNetwork;
            DorribexNetworkMode = dorribexNetworkMode;
        }
    }
}
