namespace DORRIBEX.Shared.Core.Models.PostProcessing;

/// <summary>
/// None is zero, so an unset calculation has no type.
/// </summary>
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
    BackgroundSound,
    // Names the WPF settings and views use.
    CPBToneSearch,
    FFT,
    FFTTone,
    FastImpulsivity,
    ImpulsivitySearch,
    Narrowband2D,
    Narrowband3D,
    Overall,
    ThirdOctave2D,
    ThirdOctave3D,
    ToneSearch,
    ToneSearchFFT,
    ToneSearchFFTWAV,
    ToneSearchWAV,
    WelchPSD
}
