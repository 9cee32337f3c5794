/*
 * Single or dual speakers; Single is zero, the default.
 */
namespace DORRIBEX.Shared.Core.Enums
{
    public enum SourceControlSpeakersEnumeration
    {
        Single,
        Dual
    }
}
