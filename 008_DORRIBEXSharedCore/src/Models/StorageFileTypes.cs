/*
 * Five storage file kinds; DORRIBEXSettingsFile is zero and the default.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public enum StorageFileTypes
    {
        DORRIBEXSettingsFile,
        DORRIBEXMarkerFile,
        DORRIBEXProfileFile,
        DORRIBEXAnnotation,
        DORRIBEXSoundRecording
    }
}
