using System;
namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// Each value is a single bit, so qualities can be combined; no value is zero.
	/// </summary>
	[Flags]
	public enum ConnectionQuality
	{
        Unconnected = 1,
        Stable = 2,
        HighLatency = 4,
        ConnectionTemporarilyLostFirstTime = 8,
		ConnectionTemporarilyLost = 16,
		// Names the WPF settings and views use.
		UsbAttached = 32
	}
}
