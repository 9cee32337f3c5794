/*
 * Five connection kinds; AirplaneMode is zero and so the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum WiFiConnectionType
	{
        AirplaneMode,
        Pairing,
        HotSpot,
        AccessPoint,
		Reconnect
	}
}
