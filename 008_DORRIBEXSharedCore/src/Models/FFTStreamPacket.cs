/*
 * One streamed FFT packet: raw bytes with their scale, time stamp, logging interval and a
 * vibration flag.
 */
using System;

namespace DORRIBEX.Shared.Core.Models
{
    public class FFTStreamPacket
    {
        public double Scale { get; set; }

        public int LoggingInterval { get; set; }

        public DateTime Time { get; set; }

        public byte[] Data { get; set; }

        public bool IsVibration { get; set; } = false;
    }
}
