namespace DORRIBEX.Shared.Core.Models;

/// <summary>
/// MainCursor is zero and is the default cursor.
/// </summary>
public enum FFTCursors
{
    MainCursor,
    DeltaCursor,
    SymmetricDeltaCursor,
    HarmonicCursor,
    SidebandCursor,
    AutoPeakCursor,
    ReferenceCursor
}
