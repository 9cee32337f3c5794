namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// An On/Off choice as listed in the settings pickers (On first, so its index is 0).
	/// </summary>
	public enum ToggleState
	{
		On,
		Off
	}
}
