namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// FreeField1987 is zero and is the default contour.
	/// </summary>
	public enum ToneAssesmentContours
	{
		FreeField1987,
        DiffuseField1987,
        FreeField2003,
        // Names the WPF settings and views use.
        BandpassFiltered
	}
}
