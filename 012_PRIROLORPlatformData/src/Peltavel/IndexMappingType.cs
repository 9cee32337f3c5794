namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// How an index is mapped to axis values.
	/// </summary>
	public enum IndexMappingType
	{
		None,
		Explicit,
		Linear,
		Logarithmic,
		Constant,
		/// <summary>Background sequence of scattered deviations, not generated per index.</summary>
		Background
	}
}
