namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Broad grouping of function types, used for classifying results.
	/// </summary>
	public enum FunctionCategory
	{
		Broadband,
		BuildingAcoustics,
		Comparison,
		Descriptor,
		Intensity,
		Marker,
		Metric,
		None,
		OccupationalHealth,
		Octave,
		ReverberationTime,
		Scalar,
		Shape,
		ShockResponse,
		Slice,
		Spectrum,
		SQMetric,
		Statistic,
		Streamed,
		Telecom,
		TimeBlock,
		Binary
	}
}
