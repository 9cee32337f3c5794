/*
 * Provides a base Bluetooth and Wi-Fi handler whose operations are virtual defaults: the void
 * members do nothing, and the task members either complete with an empty or false result or return
 * a faulted task. Subclasses override the operations and report back through the protected
 * raisers, which forward to the public events. OnDone is the one raiser that also changes state.
 * It builds the result from the current state, then leaves command mode and resets the state to
 * None before it notifies listeners.
 */
using MvvmCross;
using MvvmCross.Localization;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services;

public class BluetoothHandlerService : IBluetoothHandlerService
{
    protected string ErrorMessage;
    /// <summary>
    /// Starts at AirplaneMode, and no member in this class writes it, so only subclasses can change
    /// it.
    /// </summary>
    protected WiFiConnectionType CurrentConnectionType = WiFiConnectionType.AirplaneMode;
    protected Dictionary<string, Guid> DeviceNameToGuidCollection = new Dictionary<string, Guid>();
    /// <summary>
    /// Within this class only the constructor and OnDone write this flag, both setting it to false.
    /// IsInCommand exposes it read-only.
    /// </summary>
    protected bool IsInComandMode;

    public BluetoothHandlerService(IMvxTextProvider textProvider)
    {
        TextProvider = textProvider;
        IsInComandMode = false;
    }

    private IMvxTextProvider TextProvider { get; }
    public BluetoothStates CurrentBluetoothState { get; protected set; }
    public NetworkParameters? CurrentNetworkParameters { get; protected set; } = null;
    public event EventHandler<DeviceEventArgs> Disconnected;
    public event EventHandler<NewDevicesEventArgs> NewDevices;
    public event EventHandler<DoneEventArgs> Done;
    public event EventHandler<PairingResultEventArgs> PairingResult;

    /// <summary>
    /// Looks the key up with empty namespace and type names. With no text provider the result is
    /// null.
    /// </summary>
    public string GetText(string text) => TextProvider?.GetText("", "", text);

    public string this[string key] => GetText(key);

    public bool IsInCommand => IsInComandMode;

    public virtual void StartScan(CancellationToken token)
    {
    }

    public virtual void StopScan()
    {
    }

    public virtual void RefreshScan()
    {
    }

    protected void OnNewDevices(IList<DorribexInstrumentInformation> devices)
    {
        NewDevices?.Invoke(this, new NewDevicesEventArgs(devices));
    }

    protected void OnDone(string value)
    {
        // The result is built before the reset below, so listeners receive the state the operation
        // ran in. CurrentBluetoothState already reads None when they are called.
        BluetoothResult eventArgs = new(CurrentBluetoothState, value);

        IsInComandMode = false;
        CurrentBluetoothState = BluetoothStates.None;

        Done?.Invoke(this, new DoneEventArgs(eventArgs));
    }

    protected void OnPairingResult(BtNotificationType notification)
    {
        PairingResult?.Invoke(this, new PairingResultEventArgs(notification));
    }

    protected void OnDisconnected(DeviceEventArgs e)
    {
        Disconnected?.Invoke(this, e);
    }

    public virtual void ConnectToBluetooth(string deviceName)
    {
    }

    /// <summary>
    /// This method and the other Task-returning defaults that use Task.FromException make a call
    /// that is not overridden throw when it is awaited.
    /// </summary>
    public virtual Task DisConnectAsync() => Task.FromException(new Exception("Do nothing in WPF"));

    public virtual Task StopNotificationsAsync()
    {
        return Task.FromException(new Exception());
    }

    public virtual void DoPairing(string id, string name)
    {
    }

    public virtual Task ChangeToAirplaneModeAsync()
    {
        return Task.FromException(new Exception());
    }

    public virtual void ChangeToHotspot()
    {
    }

    public virtual void ChangeToNetwork()
    {
    }

    public virtual void ConnectToNetwork(string ssid = "", string pw = "")
    {
    }

    /// <summary>
    /// Returns a completed task with an empty list when not overridden.
    /// </summary>
    public virtual Task<string[]> GetSsidListAsync()
    {
        return Task.FromResult(Array.Empty<string>());
    }

    public virtual void CurrentGetNetworks()
    {
    }

    /// <summary>
    /// Returns a completed task with false when not overridden.
    /// </summary>
    public virtual Task<bool> IsDeviceFoundAsync(string deviceID, CancellationToken token)
    {
        return Task.FromResult(false);
    }

    public virtual Task ReconnectInstrumentAsync(string deviceID, int delay, CancellationToken token)
    {
        return Task.FromException(new NotImplementedException());
    }

    /// <summary>
    /// Returns a completed task with an empty string when not overridden.
    /// </summary>
    public virtual Task<string> GetWiFiPasswordAsync(string ssid)
    {
        return Task.FromResult(string.Empty);
    }

    public virtual void RemoveUserDialog()
    {
    }

    public virtual Task<bool> SetHotspotPasswordAsync(string newPassword)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// Returns an already completed empty string, so awaiting it adds no delay.
    /// </summary>
    public virtual async Task<string> GetCurrentWiFiAsync()
    {
        return await Task.FromResult(string.Empty);
    }
}
