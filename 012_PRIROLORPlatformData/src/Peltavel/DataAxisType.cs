/*
 * Axis kinds with None as zero; Bins and BinsCPB carry Version attributes.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum DataAxisType
	{
		None,
		Explicit,
		Linear,
		Logarithmic,
		Cpb,
		LogIso,
		[Version(20190101)]
		Bins,
		[Version(20200812)]
		BinsCPB
	}
}
