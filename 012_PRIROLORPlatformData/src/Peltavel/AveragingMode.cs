namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// How successive measurements are averaged; members marked with Version are recognised only
	/// from that version of the data format.
	/// </summary>
	public enum AveragingMode
	{
		None,
		Linear,
		Exponential,
		Peak,
		Fast,
		Slow,
		Impulse,
		Confidence,
		Unknown,
		[Version(20190101)]
		Ten,
		[Version(20190101)]
		avS3,
		[Version(20190101)]
		avS4,
		[Version(20190101)]
		avS5,
		// Averaging modes of the sound level meters, appended so that the values above stay as they are.
		ImpulseRootMeanSquared,
		LevelSlowMax,
		LinearMath,
		RootMeanSquared,
		SlowNegative,
		SlowNegativeFast,
		SlowRootMeanSquared
	}
}
