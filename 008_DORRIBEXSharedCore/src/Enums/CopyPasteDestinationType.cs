namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// Values are implicit, so Measurement is the zero default destination.
	/// </summary>
	public enum CopyPasteDestinationType
	{
        Measurement,
		Unattached,
		// Names the WPF settings and views use.
		Project
	}
}
