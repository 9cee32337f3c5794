namespace DORRIBEX.Shared.WPF.Helpers;

/// <summary>
/// Icon identifiers; names are matched as they stand, so renaming one breaks the lookup.
/// </summary>
public enum IconsTypes
{
    None,
    Spectrum,
    Peak,
    Midnight,
    MidnightLight,
    FFT,
    RedSmiley,
    YellowSmiley,
    TheFactoryDark,
    TheFactoryLight,
    NordhavnDark,
    NordhavnLight,
    NordhavnNPDark,
    NordhavnNPLight
}
