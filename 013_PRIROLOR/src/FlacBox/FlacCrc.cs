namespace FlacBox
{
  /// <summary>
  /// The CRC-8 (polynomial 0x07) of frame headers and the CRC-16 (polynomial 0x8005) of whole frames.
  /// </summary>
  internal static class FlacCrc
  {
    static readonly byte[] Crc8Table = new byte[256];
    static readonly ushort[] Crc16Table = new ushort[256];

    static FlacCrc()
    {
      for (int i = 0; i < 256; i++)
      {
        int c8 = i, c16 = i << 8;
        for (int j = 0; j < 8; j++)
        {
          c8 = (c8 & 0x80) != 0 ? (c8 << 1) ^ 0x07 : c8 << 1;
          c16 = (c16 & 0x8000) != 0 ? (c16 << 1) ^ 0x8005 : c16 << 1;
        }
        Crc8Table[i] = (byte)c8;
        Crc16Table[i] = (ushort)c16;
      }
    }

    public static byte Crc8(byte crc, int b) { return Crc8Table[crc ^ b]; }

    public static ushort Crc16(ushort crc, int b) { return (ushort)((crc << 8) ^ Crc16Table[(crc >> 8) ^ b]); }
  }
}
