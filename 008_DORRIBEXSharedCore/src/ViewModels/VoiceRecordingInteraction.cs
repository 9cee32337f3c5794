/*
 * Holds a voice recording's duration and whether recording is in progress.
 */
using System;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class VoiceRecordingInteraction
    {
        public TimeSpan Duration { get; set; }
        public bool IsRecording { get; set; }
    }
}
