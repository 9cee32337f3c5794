/*
 * Cursor kinds numbered 0 to 21 in order; Off is 15, so a default value is MainCursor rather than
 * Off.
 */
namespace DORRIBEX.Shared.Core.Models;

public enum FFTCursors
{
    MainCursor,
    DeltaCursor,
    SymmetricDeltaCursor,
    HarmonicCursor,
    SidebandCursor,
    AutoPeakCursor,
    ReferenceCursor,
    // Names the WPF settings and views use.
    Cross,
    CursRange,
    CursRangeDelta,
    Single,
    Center,
    Bounded,
    Marker,
    Peak,
    Off,
    X,
    XX,
    Automatic,
    Automatic2,
    Tone,
    Band
}
