/*
 * Parses a FLAC stream as a pull reader, one record per call to Read, with a small state machine
 * that decides what the next bytes must be. The order is the marker, the metadata blocks, and then
 * for each frame its header, one record per channel's subframe, and the footer. Every byte goes
 * through NextByte, which updates the running CRC-8 and CRC-16 that ReadTop and the footer check.
 * ReadBits and ReadUnary share one partly used byte buffer. The footer discards that buffer
 * because the frame ends on a byte boundary.
 */
using System;
using System.IO;
using System.Numerics;

namespace FlacBox
{
  /// <summary>
  /// Reads a FLAC stream one record per Read: the "fLaC" marker, each metadata block, and for each
  /// frame its header, one record per subframe (its samples then come from ReadSubframeValues) and
  /// the footer. Frame header CRC-8 and frame CRC-16 are checked. When the base stream is moved
  /// from outside between records, reading goes on at a frame (or stream marker) at the new position.
  /// </summary>
  public class FlacReader
  {
    /// <summary>
    /// Top expects the stream marker, a frame header or the end of the stream; Metadata repeats
    /// until the block flagged as last; Subframe repeats m_channels times; Footer then returns to
    /// Top.
    /// </summary>
    enum State { Top, Metadata, Subframe, Footer }

    /// <summary>
    /// Indexed by the 3-bit sample size code of the frame header: 0 means the size comes from
    /// STREAMINFO, and -1 marks the reserved code that ReadTop rejects.
    /// </summary>
    static readonly int[] SampleSizes = { 0, 8, 12, -1, 16, 20, 24, 32 };

    private readonly bool m_leaveOpen;
    private State m_state = State.Top;
    /// <summary>
    /// Stream position after the last record, or -1 before the first record or on a non-seekable
    /// stream, which turns off the check for outside seeks.
    /// </summary>
    private long m_expectedPosition = -1;
    /// <summary>
    /// Low m_bitCount bits of m_bitBuffer are the bits of the current byte not yet consumed, most
    /// significant first.
    /// </summary>
    private int m_bitBuffer, m_bitCount;
    private byte m_crc8;
    private ushort m_crc16;
    private int m_subframe, m_channels, m_bitsPerSample;
    /// <summary>
    /// Replaced by a new array on each subframe, so ReadSubframeValues returns the same array until
    /// the next subframe is read.
    /// </summary>
    private int[] m_values;

    /// <param name="leaveOpen">True leaves the base stream open on Close.</param>
    public FlacReader(Stream baseStream, bool leaveOpen)
    {
      BaseStream = baseStream;
      m_leaveOpen = leaveOpen;
    }

    public Stream BaseStream { get; }
    public FlacRecordType RecordType { get; private set; }
    public FlacMetadataBlockType MetadataBlockType { get; private set; }
    public bool IsLastMetadataBlock { get; private set; }
    public FlacStreaminfo Streaminfo { get; private set; }
    /// <summary>The number coded in the current frame header (the frame number with fixed block size).</summary>
    public long FrameNumber { get; private set; } = -1;
    /// <summary>Samples per channel in the current frame.</summary>
    public int BlockSize { get; private set; }
    public SoundChannelAssignmentType ChannelAssignmentType { get; private set; }

    public bool Read()
    {
      // The position moved since the last record, so resume expecting a marker or frame header and
      // drop any leftover bits.
      if (BaseStream.CanSeek && m_expectedPosition >= 0 && BaseStream.Position != m_expectedPosition)
      {
        m_state = State.Top;
        m_bitCount = 0;
      }
      bool result = true;
      switch (m_state)
      {
        case State.Top: result = ReadTop(); break;
        // Metadata and subframe records always report true; only reaching the end of the stream at
        // Top gives false.
        case State.Metadata: ReadMetadataBlock(); break;
        case State.Subframe: ReadSubframe(); break;
        case State.Footer:
          m_bitCount = 0;
          // Captured before reading the two CRC bytes, because NextByte folds them into m_crc16.
          ushort crc = m_crc16;
          if (((NextByte() << 8) | NextByte()) != crc)
            throw new InvalidDataException("FLAC frame CRC-16 mismatch");
          RecordType = FlacRecordType.FrameFooter;
          m_state = State.Top;
          break;
      }
      m_expectedPosition = BaseStream.CanSeek ? BaseStream.Position : -1;
      return result;
    }

    /// <summary>The samples of the subframe just read (a side channel as coded).</summary>
    public int[] ReadSubframeValues()
    {
      return m_values;
    }

    public void Close()
    {
      if (!m_leaveOpen)
        BaseStream.Dispose();
    }

    private bool ReadTop()
    {
      // Read directly instead of through NextByte so that the end of the stream becomes an Eof
      // record rather than an exception.
      int b = BaseStream.ReadByte();
      if (b < 0)
      {
        RecordType = FlacRecordType.Eof;
        return false;
      }
      if (b == 'f')
      {
        if (NextByte() != 'L' || NextByte() != 'a' || NextByte() != 'C')
          throw new InvalidDataException("Not a FLAC stream");
        RecordType = FlacRecordType.Stream;
        m_state = State.Metadata;
        return true;
      }
      // Restarts both CRCs from this first byte, since m_crc16 still holds the previous frame's
      // value.
      m_crc8 = FlacCrc.Crc8(0, b);
      m_crc16 = FlacCrc.Crc16(0, b);
      int b1 = NextByte();
      if (b != 0xFF || (b1 & 0xFE) != 0xF8)
        throw new InvalidDataException("FLAC frame sync not found");
      int b2 = NextByte(), b3 = NextByte();
      int x = NextByte();
      long number = x;
      if (x >= 0x80)
      {
        // Counts the leading one bits of x minus one, which is the number of continuation bytes.
        // For x = 0xC2, ~x & 0xFF is 0x3D, which has 26 leading zeros as a uint, so extra is 1.
        int extra = BitOperations.LeadingZeroCount((uint)(~x & 0xFF)) - 25;
        // Keeps the value bits after the length prefix. For example, 0xC2 then 0x80 gives 2, and
        // then (2 << 6) | 0 = 128.
        number = x & (0x7F >> (extra + 1));
        for (int i = 0; i < extra; i++)
          number = (number << 6) | (NextByte() & 0x3F);
      }
      int bsCode = b2 >> 4;
      // Codes 2 to 5 give 576, 1152, 2304 and 4608, codes 8 to 15 give 256 up to 32768, and codes
      // 6 and 7 read the size minus one as 8 or 16 bits.
      BlockSize = bsCode == 1 ? 192 : bsCode <= 5 ? 576 << (bsCode - 2) : bsCode == 6 ? NextByte() + 1
        : bsCode == 7 ? ((NextByte() << 8) | NextByte()) + 1 : 256 << (bsCode - 8);
      int srCode = b2 & 15;
      // The sample rate is not exposed, so the extra rate bytes are only consumed, which keeps
      // them in the CRC.
      if (srCode == 12) NextByte();
      else if (srCode == 13 || srCode == 14) { NextByte(); NextByte(); }
      // Taken before reading the CRC byte itself, which NextByte would otherwise fold in.
      byte crc8 = m_crc8;
      if (NextByte() != crc8)
        throw new InvalidDataException("FLAC frame header CRC-8 mismatch");
      int assignment = b3 >> 4;
      m_bitsPerSample = SampleSizes[(b3 >> 1) & 7];
      if (m_bitsPerSample == 0) m_bitsPerSample = Streaminfo.BitsPerSample;
      // Checked after the CRC, so a corrupted header reports a CRC mismatch before a reserved
      // value.
      if (bsCode == 0 || srCode == 15 || assignment > 10 || m_bitsPerSample < 0)
        throw new InvalidDataException("Reserved value in FLAC frame header");
      m_channels = assignment < 8 ? assignment + 1 : 2;
      ChannelAssignmentType = (SoundChannelAssignmentType)assignment;
      FrameNumber = number;
      RecordType = FlacRecordType.Frame;
      m_subframe = 0;
      m_state = State.Subframe;
      return true;
    }

    private void ReadMetadataBlock()
    {
      int b = NextByte();
      int length = (NextByte() << 16) | (NextByte() << 8) | NextByte();
      IsLastMetadataBlock = (b & 0x80) != 0;
      MetadataBlockType = (FlacMetadataBlockType)(b & 0x7F);
      var data = new byte[length];
      BaseStream.ReadExactly(data, 0, length);
      if (MetadataBlockType == FlacMetadataBlockType.Streaminfo)
        Streaminfo = FlacStreaminfo.Parse(data);
      RecordType = FlacRecordType.MetadataBlock;
      if (IsLastMetadataBlock)
        m_state = State.Top;
    }

    private void ReadSubframe()
    {
      var assignment = ChannelAssignmentType;
      // The side channel needs one bit more than the sample size: it is the second subframe for
      // left/side and mid/side, and the first for right/side.
      bool side = (assignment == SoundChannelAssignmentType.LeftSide && m_subframe == 1) ||
        (assignment == SoundChannelAssignmentType.RightSide && m_subframe == 0) ||
        (assignment == SoundChannelAssignmentType.MidSide && m_subframe == 1);
      int bps = m_bitsPerSample + (side ? 1 : 0);
      int n = BlockSize;
      if (ReadBits(1) != 0)
        throw new InvalidDataException("FLAC subframe padding bit set");
      int type = (int)ReadBits(6);
      // A set flag is followed by a unary count k, meaning k + 1 low zero bits were removed from
      // every sample; they are shifted back in at the end.
      int wasted = ReadBits(1) != 0 ? ReadUnary() + 1 : 0;
      bps -= wasted;
      var x = new long[n];
      if (type == 0)
      {
        long v = ReadSigned(bps);
        for (int i = 0; i < n; i++) x[i] = v;
      }
      else if (type == 1)
      {
        for (int i = 0; i < n; i++) x[i] = ReadSigned(bps);
      }
      else if (type >= 8 && type <= 12)
      {
        int order = type - 8;
        for (int i = 0; i < order; i++) x[i] = ReadSigned(bps);
        ReadResidual(x, order);
        // Adds the fixed polynomial prediction to each residual. At order 2 with x[0] = 10, x[1] =
        // 12 and a residual of 1, x[2] becomes 1 + 24 - 10 = 15.
        for (int i = order; i < n; i++)
          x[i] += order == 0 ? 0 : order == 1 ? x[i - 1] : order == 2 ? 2 * x[i - 1] - x[i - 2]
            : order == 3 ? 3 * x[i - 1] - 3 * x[i - 2] + x[i - 3] : 4 * x[i - 1] - 6 * x[i - 2] + 4 * x[i - 3] - x[i - 4];
      }
      else if (type >= 32)
      {
        int order = type - 31;
        for (int i = 0; i < order; i++) x[i] = ReadSigned(bps);
        int precision = (int)ReadBits(4) + 1;
        int shift = (int)ReadSigned(5);
        // A precision code of all ones is reserved, and a negative shift is rejected because it
        // would make the shift below meaningless.
        if (precision == 16 || shift < 0)
          throw new InvalidDataException("Invalid FLAC LPC coefficient precision or shift");
        var coefs = new long[order];
        for (int i = 0; i < order; i++) coefs[i] = ReadSigned(precision);
        ReadResidual(x, order);
        for (int i = order; i < n; i++)
        {
          long sum = 0;
          for (int j = 0; j < order; j++) sum += coefs[j] * x[i - 1 - j];
          x[i] += sum >> shift;
        }
      }
      else
        throw new InvalidDataException("Reserved FLAC subframe type " + type);
      m_values = new int[n];
      // Samples are kept as long during prediction and narrowed only after the wasted bits are
      // restored.
      for (int i = 0; i < n; i++) m_values[i] = (int)(x[i] << wasted);
      RecordType = FlacRecordType.Subframe;
      if (++m_subframe == m_channels)
        m_state = State.Footer;
    }

    /// <summary>Reads the Rice coded residual into x from index order on.</summary>
    private void ReadResidual(long[] x, int order)
    {
      int method = (int)ReadBits(2);
      if (method > 1)
        throw new InvalidDataException("Reserved FLAC residual coding method");
      int paramBits = method == 0 ? 4 : 5;
      int partitionOrder = (int)ReadBits(4);
      // The block is split into 2^partitionOrder equal parts; the first part holds fewer residuals
      // because the warm-up samples already fill x[0..order).
      int perPartition = BlockSize >> partitionOrder;
      int i = order;
      for (int p = 0; p < (1 << partitionOrder); p++)
      {
        int count = p == 0 ? perPartition - order : perPartition;
        int k = (int)ReadBits(paramBits);
        // The all-ones parameter (15 or 31) is an escape: that partition's residuals are plain
        // signed numbers of the width given in the next 5 bits.
        if (k == (1 << paramBits) - 1)
        {
          int bits = (int)ReadBits(5);
          for (int j = 0; j < count; j++) x[i++] = ReadSigned(bits);
        }
        else
        {
          for (int j = 0; j < count; j++)
          {
            long u = ((long)ReadUnary() << k) | ReadBits(k);
            // Zigzag decoding maps 0, 1, 2, 3, 4, 5 to 0, -1, 1, -2, 2, -3; for u = 5 it computes
            // 2 ^ -1 = -3.
            x[i++] = (u >> 1) ^ -(u & 1);
          }
        }
      }
    }

    private int NextByte()
    {
      int b = BaseStream.ReadByte();
      if (b < 0)
        throw new EndOfStreamException("FLAC stream ends within a record");
      m_crc8 = FlacCrc.Crc8(m_crc8, b);
      m_crc16 = FlacCrc.Crc16(m_crc16, b);
      return b;
    }

    private long ReadBits(int n)
    {
      long v = 0;
      while (n > 0)
      {
        if (m_bitCount == 0)
        {
          m_bitBuffer = NextByte();
          m_bitCount = 8;
        }
        int take = System.Math.Min(n, m_bitCount);
        m_bitCount -= take;
        v = (v << take) | ((m_bitBuffer >> m_bitCount) & ((1 << take) - 1));
        n -= take;
      }
      return v;
    }

    private long ReadSigned(int n)
    {
      // Sign-extends by shifting the n bits to the top of the long and back. Four bits 1110 give
      // -2, and width 0 gives 0.
      return n == 0 ? 0 : (ReadBits(n) << (64 - n)) >> (64 - n);
    }

    private int ReadUnary()
    {
      int q = 0;
      while (true)
      {
        if (m_bitCount == 0)
        {
          m_bitBuffer = NextByte();
          m_bitCount = 8;
        }
        // The still unread bits of the current byte; zero means every one of them belongs to the
        // run of zeros.
        int rest = m_bitBuffer & ((1 << m_bitCount) - 1);
        if (rest == 0)
        {
          q += m_bitCount;
          m_bitCount = 0;
          continue;
        }
        // Bit length of rest, one more than the position of the first 1. With 8 bits left and byte
        // 00010110, length is 5, so q grows by 3 and 4 bits stay unread after the terminating 1.
        int length = 32 - BitOperations.LeadingZeroCount((uint)rest);
        q += m_bitCount - length;
        m_bitCount = length - 1;
        return q;
      }
    }
  }
}
