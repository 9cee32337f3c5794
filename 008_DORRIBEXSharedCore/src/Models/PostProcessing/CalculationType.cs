/*
 * Calculation kinds numbered 0 to 9 in order; None is zero, so an unset value reads as None.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing;

public enum CalculationType
{
    None,
    TonalityFFT,
    TonalityCPB,
    ProfileSearchTonalityFFT,
    ProfileSearchTonalityCPB,
    Impulsivity,
    ProfileSearchImpulsivitySimple,
    ProfileSearchImpulsivityFast,
    ResidualCorrection,
    BackgroundSound
}
