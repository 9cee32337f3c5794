namespace FlacBox
{
  /// <summary>
  /// Controls wether the stream should be open as a decoder or encoder
  /// </summary>
  public enum WaveOverFlacStreamMode
  {
    /// <summary>
    /// Open for decoding
    /// </summary>
    Decode,

    /// <summary>
    /// Open for encoding
    /// </summary>
    Encode
  }
}
