/*
 * Records voice to a path and file name, by default as Mpeg4Aac.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public interface IMicrophoneService
    {
        void StartVoiceRecording(string path, string fileName, RecordingFormat format = RecordingFormat.Mpeg4Aac);
        void StopVoiceRecording();
        bool IsOtherAudioPlaying { get; }
    }
}
