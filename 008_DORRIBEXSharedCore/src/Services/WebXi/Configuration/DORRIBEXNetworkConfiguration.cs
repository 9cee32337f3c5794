/*
 * Holds the Wi-Fi address, MAC and name as string parameters and the mode as an integer parameter.
 */
using MvvmCross.ViewModels;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXNetworkConfiguration
    {
        public DORRIBEXStringParameter WifiIPAddress { get; set; }
        public DORRIBEXStringParameter WifiMAC { get; set; }
        public DORRIBEXIntParameter WifiMode { get; set; }
        public DORRIBEXStringParameter WifiName { get; set; }
    }
}
