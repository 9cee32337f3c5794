namespace DORRIBEX.Shared.Core.Models
{
	/// <summary>
	/// Moving is zero and is the default type.
	/// </summary>
	public enum PostProcessingTypes
	{
		Moving,
		Difference,
		ReportPeriod,
		Percentile,
		Lden,
		Ldn,
		None,
		Profile,
		// Names the WPF settings and views use.
		Instanteneous,
		LdenCNossosParameter
	}
}
