/*
 * Event data pairing a marker with the state change it went through: added, deleted or
 * inactivated.
 */
namespace DORRIBEX.Shared.Core.Ba.Models
{
    using DORRIBEX.Shared.Core.Models;

    using System;

    public class MarkerStateChangedEventArgs : EventArgs
    {
        public Marker Marker { get; set; }
        public ChangeType StateChangeType { get; set; }
        public enum ChangeType
        {
            Added,
            Deleted,
            Inactivated
        }
    }
}
