namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Frequency weighting applied to acoustic data; None, Linear and Z are separate members and
	/// are not treated as equal here.
	/// </summary>
	public enum AcousticalWeightingType
	{
		None,
		A,
		B,
		C,
		D,
		G,
		Linear,
		Z
	}
}
