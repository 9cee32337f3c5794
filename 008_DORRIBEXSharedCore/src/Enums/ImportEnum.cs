namespace DORRIBEX.Shared.Core.Enums
{
	/// <summary>
	/// Project is zero, so an unset import kind means a project import.
	/// </summary>
	public enum ImportEnum
	{
		Project,
		Measurements,
		// Names the WPF settings and views use.
		// Names the WPF settings and views use.
		CurrentProject
	}
}
