/*
 * Event data carrying one BtNotificationType for a pairing result, fixed at construction.
 */
using System;
using DORRIBEX.Shared.Core.Enums;

namespace DORRIBEX.Shared.Core.Services
{
    public class PairingResultEventArgs : EventArgs
    {
        public BtNotificationType Notification { get; }

        public PairingResultEventArgs(BtNotificationType notification)
        {
            Notification = notification;
        }
    }
}
