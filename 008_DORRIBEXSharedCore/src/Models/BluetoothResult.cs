/*
 * Immutable result of a Bluetooth operation: a state together with either a message or the current
 * Wi-Fi name, Wi-Fi password and Bluetooth name.
 */
using System;

namespace DORRIBEX.Shared.Core.Models;

public class BluetoothResult
{
    public Shared.Core.Enums.BluetoothStates BluetoothState { get; }
    public string Message { get; }
    public (string wifiName, string wifiPassword, string bluetoothName) CurrentNetworkParameters { get; }

    public BluetoothResult(Shared.Core.Enums.BluetoothStates bluetoothState, string message)
    {
        BluetoothState = bluetoothState;
        Message = message;
    }

    /// <summary>
    /// Message becomes empty here. The other constructor leaves CurrentNetworkParameters as a tuple
    /// of nulls.
    /// </summary>
    public BluetoothResult(Shared.Core.Enums.BluetoothStates bluetoothState, (string wifiName, string wifiPassword, string bluetoothName) currentNetworkParameters) : this(bluetoothState, String.Empty)
    {
        CurrentNetworkParameters = currentNetworkParameters;
    }
}
