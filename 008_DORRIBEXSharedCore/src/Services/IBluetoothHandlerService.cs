/*
 * Declares the contract for a Bluetooth handler: scanning for devices, connecting and
 * disconnecting, pairing, switching the connected device between airplane, hotspot and network
 * modes, and reading or setting Wi-Fi details. Several operations return void, which leaves events
 * such as NewDevices, Done and PairingResult as the declared channels for their results.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PRIROLOR.Platform.Communication.WebXi;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Models;
using Plugin.BLE.Abstractions.EventArgs;

namespace DORRIBEX.Shared.Core.Services
{
    public interface IBluetoothHandlerService
    {
        event EventHandler<DeviceEventArgs> Disconnected;

        BluetoothStates CurrentBluetoothState { get; }
        NetworkParameters CurrentNetworkParameters { get; }

        bool IsInCommand { get; }

        event EventHandler<NewDevicesEventArgs> NewDevices;
        event EventHandler<DoneEventArgs> Done;
        event EventHandler<PairingResultEventArgs> PairingResult;

        void StartScan(CancellationToken token);
        void StopScan();
        void RefreshScan();
        void ConnectToBluetooth(string deviceName);
        Task DisConnectAsync();
        Task StopNotificationsAsync();
        void DoPairing(string id, string name);
        Task ChangeToAirplaneModeAsync();
        void ChangeToHotspot();
        void ChangeToNetwork();
        /// <summary>
        /// Connect to the provided network, ssid and PW must be provided
        /// </summary>
        /// <param name="ssid"></param>
        /// <param name="pw"></param>
        void ConnectToNetwork(string ssid = "", string pw = "");


        /// <summary>
        /// The current list of available wifis
        /// </summary>
        /// <returns></returns>
        Task<string[]> GetSsidListAsync();

        void CurrentGetNetworks();

        Task<bool> IsDeviceFoundAsync(string deviceID, CancellationToken token);
        Task ReconnectInstrumentAsync(string deviceID, int delay, CancellationToken token);
        Task<string> GetWiFiPasswordAsync(string ssid);
        void RemoveUserDialog();
        Task<bool> SetHotspotPasswordAsync(string newPassword);

        /// <summary>
        /// Default interface implementation: an implementer that does not override it returns an
        /// already completed task holding an empty string, so an empty result may only mean the
        /// member is not implemented.
        /// </summary>
        async Task<string> GetCurrentWiFiAsync()
        {
            return await Task.FromResult(string.Empty);
        }
    }
}
