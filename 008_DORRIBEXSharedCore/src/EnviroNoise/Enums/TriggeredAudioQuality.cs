namespace DORRIBEX.Shared.Core.EnviroNoise.Enums
{
    /// <summary>
    /// Value of the instrument's AudioRecordingListenQuality / AudioRecordingAnalysisQuality
    /// nodes, compared as integers; None (zero) means no triggered audio recording.
    /// </summary>
    public enum TriggeredAudioQuality
    {
        None,
        Standard
    }
}
