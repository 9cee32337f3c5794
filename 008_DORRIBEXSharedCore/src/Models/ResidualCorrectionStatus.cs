/*
 * NoCorrection is zero and so the default; three states in all.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public enum ResidualCorrectionStatus
    {
        NoCorrection,
        Correction,
        BelowMinLevel
    }
}
