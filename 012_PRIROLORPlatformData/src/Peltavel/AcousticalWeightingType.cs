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
		Z,
		// Weightings of the sound level meters and of the building acoustics spectrum terms, appended so that the values above stay as they are.
		AF,
		CF,
		AFCF,
		AS,
		Single,
		NA,
		Ct,
		Ctat,
		Ci,
		NoLf,
		NoHf
	}
}
