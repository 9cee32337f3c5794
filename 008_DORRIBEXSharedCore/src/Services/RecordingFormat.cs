/*
 * Three recording formats with fixed numbers 0 to 2; Mpeg4Aac is 0 and so the default value.
 */
namespace DORRIBEX.Shared.Core.Services
{
    public enum RecordingFormat
    {
        Mpeg4Aac = 0,
        Mpeg3 = 1,
        Wav = 2
    }
}
