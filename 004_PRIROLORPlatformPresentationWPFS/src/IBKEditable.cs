/*
 * Exposes one read-only flag, IsEditableTestTarget, for implementers to report.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    public interface IBKEditable
    {
        bool IsEditableTestTarget { get; }
    }
}
