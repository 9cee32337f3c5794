/*
 * Event data carrying one OxyPlot key, fixed at construction.
 */
using System;

using OxyPlot;

namespace DORRIBEX.Shared.Core.Services
{
    public class KeyPressedEventArgs : EventArgs
    {
        public KeyPressedEventArgs(OxyKey key)
        {
            Key = key;
        }

        public OxyKey Key { get; }
    }
}
