/*
 * Holds the STREAMINFO fields and converts them to and from the 34-byte block body. ToBytes and
 * Parse use the same big-endian bit layout, so a value round-trips as long as it fits its field.
 */
namespace FlacBox
{
  /// <summary>
  /// The fields of the STREAMINFO metadata block.
  /// </summary>
  public class FlacStreaminfo
  {
    public int MinBlockSize { get; set; }
    public int MaxBlockSize { get; set; }
    public int MinFrameSize { get; set; }
    public int MaxFrameSize { get; set; }
    public int SampleRate { get; set; }
    public int ChannelsCount { get; set; }
    public int BitsPerSample { get; set; }
    public long TotalSampleCount { get; set; }
    /// <summary>MD5 of the unencoded samples; all zeros when unknown.</summary>
    public byte[] MD5 { get; set; } = new byte[16];

    /// <summary>The 34 bytes of the block body.</summary>
    internal byte[] ToBytes()
    {
      var b = new byte[34];
      b[0] = (byte)(MinBlockSize >> 8); b[1] = (byte)MinBlockSize;
      b[2] = (byte)(MaxBlockSize >> 8); b[3] = (byte)MaxBlockSize;
      b[4] = (byte)(MinFrameSize >> 16); b[5] = (byte)(MinFrameSize >> 8); b[6] = (byte)MinFrameSize;
      b[7] = (byte)(MaxFrameSize >> 16); b[8] = (byte)(MaxFrameSize >> 8); b[9] = (byte)MaxFrameSize;
      // A 20-bit rate is split over b[10], b[11] and the high nibble of b[12]. For 44100 (0x0AC44)
      // the bytes are 0x0A, 0xC4 and 0x4 in that high nibble.
      b[10] = (byte)(SampleRate >> 12); b[11] = (byte)(SampleRate >> 4);
      // The channel count minus one takes 3 bits, and the top bit of the sample size minus one
      // goes to bit 0; for 16 bits that top bit is 0.
      b[12] = (byte)((SampleRate << 4) | ((ChannelsCount - 1) << 1) | ((BitsPerSample - 1) >> 4));
      // The low four bits of the sample size minus one fill the high nibble, and the top 4 of the
      // 36-bit total sample count fill the low nibble.
      b[13] = (byte)(((BitsPerSample - 1) << 4) | (int)((TotalSampleCount >> 32) & 15));
      for (int i = 0; i < 4; i++)
        b[14 + i] = (byte)(TotalSampleCount >> (24 - 8 * i));
      // Needs an MD5 of at least 16 bytes; only the first 16 are written.
      System.Array.Copy(MD5, 0, b, 18, 16);
      return b;
    }

    internal static FlacStreaminfo Parse(byte[] b)
    {
      var md5 = new byte[16];
      // Expects at least the 34-byte body; bytes after it are ignored.
      System.Array.Copy(b, 18, md5, 0, 16);
      return new FlacStreaminfo
      {
        MinBlockSize = (b[0] << 8) | b[1],
        MaxBlockSize = (b[2] << 8) | b[3],
        MinFrameSize = (b[4] << 16) | (b[5] << 8) | b[6],
        MaxFrameSize = (b[7] << 16) | (b[8] << 8) | b[9],
        SampleRate = (b[10] << 12) | (b[11] << 4) | (b[12] >> 4),
        ChannelsCount = ((b[12] >> 1) & 7) + 1,
        BitsPerSample = (((b[12] & 1) << 4) | (b[13] >> 4)) + 1,
        TotalSampleCount = ((long)(b[13] & 15) << 32) | ((long)b[14] << 24) | ((long)b[15] << 16) | ((long)b[16] << 8) | b[17],
        MD5 = md5
      };
    }
  }
}
