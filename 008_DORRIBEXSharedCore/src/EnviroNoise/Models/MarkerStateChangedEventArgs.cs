/*
 * Event data pairing a Marker with how its state changed, given as one of three nested ChangeType
 * values.
 */
namespace DORRIBEX.Shared.Core.EnviroNoise.Models
{
	using System;
	using DORRIBEX.Shared.Core.Models;
	public class MarkerStateChangedEventArgs : EventArgs
    {
        public enum ChangeType
        {
            Added,
            Deleted,
            Inactivated
        }

        public Marker Marker { get; set; }

        public ChangeType StateChangeType { get; set; }
    }
}
