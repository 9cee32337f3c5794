/*
 * Event data carrying one BluetoothResult, set at construction and read-only afterwards.
 */
using System;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public class DoneEventArgs : EventArgs
    {
        public BluetoothResult BluetoothResult { get; }

        public DoneEventArgs(BluetoothResult bluetoothResult)
        {
            this.BluetoothResult = bluetoothResult;
        }
    }
}
