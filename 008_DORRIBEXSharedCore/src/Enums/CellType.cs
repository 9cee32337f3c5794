/*
 * Six cell kinds; BroadbandCell is zero and therefore the default value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
	public enum CellType
	{
		BroadbandCell,
        BroadbandColorCell,
        SpectrumCell,
        SpectrumImageCell,
        FFTSpectrumCell,
        FFTLiveSpectrumCell
	}
}
