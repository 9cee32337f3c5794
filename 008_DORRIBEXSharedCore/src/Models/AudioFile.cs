/*
 * Describes recorded audio files by name, start time and duration; the FFT variant adds logging
 * interval, measurement id, correction factor, weighting and a vibration flag, and defines value
 * equality so instances can be compared or used as hash keys.
 */
using System;
using DORRIBEX.Shared.Core.Models.PostProcessing;

namespace DORRIBEX.Shared.Core.Models
{
    public class AudioFile
    {
        public string FileName { get; }

        public DateTime StartTime { get; set; }

        public TimeSpan Duration { get; }

        public AudioFile(string fileName, DateTime startTime, TimeSpan duration)
        {
            FileName = fileName;
            StartTime = startTime;
            Duration = duration;
        }
    }

    public class FFTAudioFile : AudioFile, IEquatable<FFTAudioFile>
    {
        public int LoggingInterval { get; set; }

        public Guid MeasGuid { get; set; }

        public double CorrectionFactor { get; set; }

        /// <summary>
        /// Computed on each read, so it follows later changes to StartTime; a 10 s file starting at
        /// 12:00:00 ends at 12:00:10.
        /// </summary>
        public DateTime EndTime => StartTime.Add(Duration);

        public bool IsVibration { get; set; }

        public FreqWeight SoundFreqWeight = FreqWeight.Z;

        public FFTAudioFile(string fileName, DateTime startTime, TimeSpan duration, int loggingInterval, Guid measGuid, double correctionFactor, FreqWeight freqWeight, bool isVibration) : base(fileName, startTime, duration)
        {
            LoggingInterval = loggingInterval;
            MeasGuid = measGuid;
            CorrectionFactor = correctionFactor;
            SoundFreqWeight = freqWeight;
            IsVibration = isVibration;
        }

        /// <summary>
        /// Identity covers file name, start time, duration, logging interval and measurement id
        /// only; two files that differ just in correction factor, weighting or vibration flag
        /// compare equal.
        /// </summary>
        public bool Equals(FFTAudioFile other)
        {
            if (other == null)
                return false;

            return this.FileName == other.FileName &&
                   this.StartTime == other.StartTime &&
                   this.Duration == other.Duration &&
                   this.LoggingInterval == other.LoggingInterval &&
                   this.MeasGuid == other.MeasGuid;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FFTAudioFile);
        }

        public override int GetHashCode()
        {
            // Combines the same five fields as Equals so equal objects hash alike; unchecked lets
            // the multiply-by-31 steps wrap on overflow instead of throwing, and a null FileName
            // contributes 0.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (FileName?.GetHashCode() ?? 0);
                hash = hash * 31 + StartTime.GetHashCode();
                hash = hash * 31 + Duration.GetHashCode();
                hash = hash * 31 + LoggingInterval.GetHashCode();
                hash = hash * 31 + MeasGuid.GetHashCode();
                return hash;
            }
        }
    }
}
