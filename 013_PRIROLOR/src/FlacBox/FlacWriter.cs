using System;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;

namespace FlacBox
{
  /// <summary>
  /// Writes a FLAC stream: the marker and STREAMINFO block, then one frame per WriteFrame, each
  /// channel coded as the smallest of a constant, a verbatim or a fixed-predictor subframe with
  /// Rice coded residual. Sample rate and sample size are taken from STREAMINFO in every frame.
  /// </summary>
  public class FlacWriter
  {
    private readonly bool m_leaveOpen;
    private readonly IncrementalHash m_md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    private long m_frameNumber;
    private MemoryStream m_frame;
    private ulong m_bits;
    private int m_bitCount;

    /// <param name="leaveOpen">True leaves the base stream open on Close.</param>
    public FlacWriter(Stream baseStream, bool leaveOpen)
    {
      BaseStream = baseStream;
      m_leaveOpen = leaveOpen;
    }

    public Stream BaseStream { get; }
    public FlacStreaminfo Streaminfo { get; private set; }

    public void StartStream(FlacStreaminfo streaminfo)
    {
      Streaminfo = streaminfo;
      BaseStream.Write("fLaC"u8);
      WriteStreamInfo(streaminfo);
    }

    /// <summary>Writes the STREAMINFO block, the only and so the last metadata block.</summary>
    public void WriteStreamInfo(FlacStreaminfo streaminfo)
    {
      BaseStream.Write([0x80, 0, 0, 34]);
      BaseStream.Write(streaminfo.ToBytes());
    }

    /// <summary>Sets the MD5 of all samples written into Streaminfo.</summary>
    public void EndStream()
    {
      Streaminfo.MD5 = m_md5.GetHashAndReset();
      BaseStream.Flush();
    }

    public void Close()
    {
      if (!m_leaveOpen)
        BaseStream.Dispose();
    }

    /// <summary>
    /// Writes one frame of the channels' samples (values[channel][sample]); a side assignment
    /// codes a stereo pair as one real and one side channel.
    /// </summary>
    public void WriteFrame(int[][] values, SoundChannelAssignmentType channelAssignment)
    {
      int n = values[0].Length, bps = Streaminfo.BitsPerSample, bytes = (bps + 7) / 8;
      var md5 = new byte[n * values.Length * bytes];
      var x = new long[values.Length][];
      for (int c = 0; c < values.Length; c++)
        x[c] = Array.ConvertAll(values[c], v => (long)v);
      for (int i = 0, k = 0; i < n; i++)
        for (int c = 0; c < values.Length; c++)
          for (int b = 0; b < bytes; b++)
            md5[k++] = (byte)(values[c][i] >> (8 * b));
      m_md5.AppendData(md5);
      int side = -1;
      if (channelAssignment >= SoundChannelAssignmentType.LeftSide)
      {
        long[] l = x[0], r = x[1];
        x[0] = new long[n];
        x[1] = new long[n];
        for (int i = 0; i < n; i++)
        {
          x[0][i] = channelAssignment == SoundChannelAssignmentType.LeftSide ? l[i]
            : channelAssignment == SoundChannelAssignmentType.RightSide ? l[i] - r[i] : (l[i] + r[i]) >> 1;
          x[1][i] = channelAssignment == SoundChannelAssignmentType.RightSide ? r[i] : l[i] - r[i];
        }
        side = channelAssignment == SoundChannelAssignmentType.RightSide ? 0 : 1;
      }

      m_frame = new MemoryStream();
      int bsCode = BitOperations.IsPow2(n) && n >= 256 ? BitOperations.Log2((uint)n) : n <= 256 ? 6 : 7;
      Write(0xFFF8, 16);
      Write((ulong)(bsCode << 4), 8);
      Write((ulong)((int)channelAssignment << 4), 8);
      int extra = m_frameNumber < 0x80 ? 0 : m_frameNumber < 0x800 ? 1 : m_frameNumber < 0x10000 ? 2
        : m_frameNumber < 0x200000 ? 3 : m_frameNumber < 0x4000000 ? 4 : m_frameNumber < 0x80000000 ? 5 : 6;
      Write((ulong)(extra == 0 ? m_frameNumber : ((0xFF00 >> (extra + 1)) & 0xFF) | (m_frameNumber >> (6 * extra))), 8);
      for (int i = extra - 1; i >= 0; i--)
        Write((ulong)(0x80 | ((m_frameNumber >> (6 * i)) & 0x3F)), 8);
      if (bsCode == 6) Write((ulong)(n - 1), 8);
      else if (bsCode == 7) Write((ulong)(n - 1), 16);
      byte crc8 = 0;
      foreach (byte b in m_frame.ToArray()) crc8 = FlacCrc.Crc8(crc8, b);
      Write(crc8, 8);

      for (int c = 0; c < x.Length; c++)
        WriteSubframe(x[c], c == side ? bps + 1 : bps);
      if (m_bitCount > 0)
        Write(0, 8 - m_bitCount);
      ushort crc16 = 0;
      foreach (byte b in m_frame.ToArray()) crc16 = FlacCrc.Crc16(crc16, b);
      Write(crc16, 16);
      m_frame.WriteTo(BaseStream);
      m_frameNumber++;
    }

    private void WriteSubframe(long[] x, int bps)
    {
      int n = x.Length;
      if (Array.TrueForAll(x, v => v == x[0]))
      {
        Write(0, 8);
        Write((ulong)x[0], bps);
        return;
      }
      // The smallest fixed predictor order, if any beats verbatim; residuals must fit 32 bits.
      long best = (long)n * bps;
      int bestOrder = -1, bestK = 0;
      long[] bestResidual = null;
      for (int order = 0; order <= 4 && order < n; order++)
      {
        var u = new long[n - order];
        bool fits = true;
        for (int i = order; i < n && fits; i++)
        {
          long r = x[i] - (order == 0 ? 0 : order == 1 ? x[i - 1] : order == 2 ? 2 * x[i - 1] - x[i - 2]
            : order == 3 ? 3 * x[i - 1] - 3 * x[i - 2] + x[i - 3] : 4 * x[i - 1] - 6 * x[i - 2] + 4 * x[i - 3] - x[i - 4]);
          fits = r >= int.MinValue && r <= int.MaxValue;
          u[i - order] = (r << 1) ^ (r >> 63);
        }
        if (!fits) continue;
        for (int k = 0; k < 31; k++)
        {
          long size = 11 + (long)order * bps + (long)u.Length * (k + 1);
          foreach (long v in u) size += v >> k;
          if (size >= best)
          {
            if (k > 0 && bestOrder == order) break;
            continue;
          }
          best = size;
          bestOrder = order;
          bestK = k;
          bestResidual = u;
        }
      }
      if (bestOrder < 0)
      {
        Write(2, 8);
        foreach (long v in x) Write((ulong)v, bps);
        return;
      }
      Write((ulong)(8 + bestOrder) << 1, 8);
      for (int i = 0; i < bestOrder; i++) Write((ulong)x[i], bps);
      Write(1 << 4, 6); // method 1 (5-bit Rice parameters), partition order 0
      Write((ulong)bestK, 5);
      foreach (long v in bestResidual)
      {
        for (long q = v >> bestK; q > 0; q -= 32) Write(0, (int)System.Math.Min(q, 32));
        Write(1, 1);
        Write((ulong)v, bestK);
      }
    }

    /// <summary>Appends the low n bits of v (n at most 56) to the frame, most significant first.</summary>
    private void Write(ulong v, int n)
    {
      if (n == 0) return;
      m_bits = (m_bits << n) | (v & ((1UL << n) - 1));
      m_bitCount += n;
      while (m_bitCount >= 8)
      {
        m_bitCount -= 8;
        m_frame.WriteByte((byte)(m_bits >> m_bitCount));
      }
    }
  }
}
