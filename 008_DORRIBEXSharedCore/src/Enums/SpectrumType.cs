namespace DORRIBEX.Shared.Core.Enums;

/// <summary>
/// Unknown is zero and is the default spectrum type.
/// </summary>
public enum SpectrumType
{
    Unknown,
    Column,
    Peak,
    Linear,
    Area,
    Dashed,
    // Names the WPF settings and views use.
    BackgroundFan,
    Calculated,
    Calculation,
    OverviewAverage,
    Spectrum
}
