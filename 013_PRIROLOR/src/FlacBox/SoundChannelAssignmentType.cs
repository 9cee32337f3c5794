namespace FlacBox
{
  /// <summary>
  /// The channel assignment of a FLAC frame as coded in its header: values 0 to 7 are that many
  /// independent channels minus one, the rest code a stereo pair as one real and one side channel.
  /// </summary>
  public enum SoundChannelAssignmentType
  {
    LeftSide = 8,
    RightSide = 9,
    MidSide = 10
  }
}
