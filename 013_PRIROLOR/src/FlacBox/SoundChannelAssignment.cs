/*
 * Channel roles numbered in order from Left at 0, with Unknown at 8.
 */
namespace FlacBox
{
  public enum SoundChannelAssignment
  {
    Left = 0,
    Right,
    Center,
    LFE,
    BackLeft,
    BackRight,
    Average,
    Difference,
    Unknown
  }
}
