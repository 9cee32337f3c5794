namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// UserDefined is zero and is the default correction standard.
	/// </summary>
	public enum ResidualCorrectionStandards
	{
		UserDefined,
		ISO1996_2,
        ISO140_4,
        BS4142,
        // Names the WPF settings and views use.
        BkCorrectChart
	}
}
