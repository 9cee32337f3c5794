/*
 * Weighting choices: None is 0, and Linear, declared last, is 10.
 */
namespace PRIROLOR.Platform.Data.Peltavel
{
	public enum HumanVibrationWeightingType
	{
		None,
		Wb,
		Wc,
		Wd,
		We,
		Wf,
		Wh,
		Wj,
		Wk,
		Wm,
		Linear
	}
}
