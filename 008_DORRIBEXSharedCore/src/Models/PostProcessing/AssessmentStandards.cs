/*
 * Single member BS4142 at zero, which is also the default.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public enum AssessmentStandards
    {
        BS4142
    }
}
