namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Status events of the sound level meter application on the instrument, as carried in the
    /// low byte of a status event's Value1 (GeneralHelper.ToSlmStatusType): key presses on the
    /// instrument, project and measurement changes, and triggered audio recording.
    /// </summary>
    public enum WebXiSLMStatusType
    {
        None = 0,
        Start = 1,
        Continue = 2,
        User2 = 3,
        SLMCreateProject = 4,
        SLMOpenProject = 5,
        SLMTriggeredAudioRecordingStart = 6,
        SLMTriggeredAudioRecordingStopped = 7,
        ProjectMeasurementAdded = 8,
        ProjectMeasurementDeleted = 9,
    }
}
