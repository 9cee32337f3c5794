/*
 * Modes numbered from zero with SLM as the default; Unknown is 14 and MultichannelRecording 15, so
 * inserting an earlier member shifts them.
 */
namespace DORRIBEX.Shared.Core.Models
{
	public enum SetupMode
	{
        SLM,
        Infrasound,
        BuildingAcoustics,
        Ultrasound,
        UnUsed,
        BuildingAcousticsRT,
        SLMCIC,
        Vibration,
        FFT,
        NoMode,
        Debug,
        LimitViolationThresholds,
        PlanCalibration,
        SelfTest,
        // Names the WPF settings and views use.
        Unknown,
        MultichannelRecording
	}
}
