/*
 * Five image choices; None is zero and the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum WaitingViewImage
	{
		None,
		WiFiSearch,
        WaitingInstrument,
        ConnectingPhoneSLM,
        AcceptOnSLM
	}
}
