/*
 * Reasons audio playback stopped, from pause to file or selection end.
 */
namespace DORRIBEX.Shared.WPF.Enums;

public enum AudioStoppedReason
{
    None,
    Pause,
    EndOfAudioFile,
    Loop,
    EndOfSelection
}
