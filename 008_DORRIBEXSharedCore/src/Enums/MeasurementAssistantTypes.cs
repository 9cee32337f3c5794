/*
 * Measurement assistant kinds with implicit values counted from Instrument as zero, so inserting a
 * member shifts every later value.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum MeasurementAssistantTypes
    {
        Instrument,
        Source,
        RoomInstrument,
        RoomSource,
        ManualSource,
        Remeasure,
        GoToApp,
        DefineRoom,
        CompletedMeasurement,
        MeasureNextGoToApp,
        PhoneSwitchedOff,
        BuildUp,
        WaitingForSource,
        ISORuleBreak,
        SerialNeededGoToApp,
        LevelAboveB2Warning
    }
}
