using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Tone assessment on an FFT spectrum by the objective method of ISO 1996-2 Annex C: a critical
    /// band around each tone, the masking noise from a regression line over the noise lines of that
    /// band, the tonal audibility and the adjustment. Levels in and out are in hundredths of a dB,
    /// frequencies in Hz; the tones found are FFTToneData entries in ToneObject.ToneResultData.
    /// </summary>
    public abstract class FFTTone
    {
        /// <summary>
        /// Tones with an audibility below this (hundredths of a dB) are not listed.
        /// </summary>
        public double ToneSeekCriterion { get; set; }
        public double FrequencySpan { get; set; }
        public bool IsWindowHanning { get; set; }
        public double LowestFrequency { get; set; }
        public int NumberOfFFTLines { get; set; }
        public ToneObject ToneObject { get; private set; } = new ToneObject();
        public StatusCodeIndicators StatusCode { get; private set; }

        /// <summary>
        /// Searches and rates the tones of the spectrum.
        /// </summary>
        /// <param name="spectrum">line levels in hundredths of a dB, line i at LowestFrequency + i * FrequencySpan / NumberOfFFTLines</param>
        /// <param name="mostProminentOnly">keep only the most audible tone</param>
        public void DoToneAssessment(double[] spectrum, bool mostProminentOnly)
        {
            ToneObject = new ToneObject();
            StatusCode = StatusCodeIndicators.Undefined;
            double df = FrequencySpan / NumberOfFFTLines;
            double[] level = spectrum.Select(v => v / 100).ToArray();

            // Every local maximum with the lines of its peak: the lines falling from it on both
            // sides down to 10 dB below it (the main lobe of the window).
            var peaks = new List<(int p, int lo, int hi)>();
            for (int i = 1; i < level.Length - 1; i++)
            {
                if (level[i] < level[i - 1] || level[i] <= level[i + 1])
                    continue;
                int lo = i, hi = i;
                while (lo > 0 && level[lo - 1] < level[lo] && level[lo - 1] > level[i] - 10) lo--;
                while (hi < level.Length - 1 && level[hi + 1] < level[hi] && level[hi + 1] > level[i] - 10) hi++;
                peaks.Add((i, lo, hi));
            }

            // Each peak is first rated alone; the tones found are rated again with all tones of
            // their critical band summed and left out of the masking noise.
            var tones = peaks.Where(t => Assess(level, df, t, new[] { t }, false) != null).ToList();
            List<FFTToneData> result = tones.Select(t => Assess(level, df, t, tones, true)).Where(t => t != null).ToList();
            if (result.Count == 0)
                return;

            List<FFTToneData> byAudibility = result.OrderByDescending(t => t.Audibility).ToList();
            if (byAudibility.Count > 1 && Math.Abs(byAudibility[0].ToneFrequency - byAudibility[1].ToneFrequency) < 10)
                StatusCode |= StatusCodeIndicators.TwinPeaks;
            FFTToneData dominant = byAudibility[0];
            if (mostProminentOnly)
                result = new List<FFTToneData> { dominant };
            result.ForEach(Rate);

            ToneObject.ToneResultData = new ArrayList(result);
            ToneObject.ToneCount = result.Count;
            ToneObject.ToneAdjustment = result.Max(t => t.Adjustment);
            ToneObject.DominantCriticalBandStartFrequency = dominant.CriticalBandStartFrequency;
            ToneObject.DominantCriticalBandEndFrequency = dominant.CriticalBandEndFrequency;
            ToneObject.DominantCriticalBandCentreFrequency = dominant.CriticalBandCentreFrequency;
            ToneObject.DominantCriticalBandWidth = dominant.CriticalBandWidth;
            ToneObject.RegressionLineStartIndex = dominant.RegressionLineStartIndex;
            ToneObject.RegressionLineEndIndex = dominant.RegressionLineEndIndex;
            ToneObject.RegressionLineSlope = dominant.RegressionLineSlope;
            ToneObject.RegressionLineConstant = dominant.RegressionLineConstant;
            ToneObject.DominantDeltaLtn = dominant.DeltaLtn;
            ToneObject.DominantDeltaLtnCriteria = dominant.DeltaLtnCriteria;
        }

        /// <summary>
        /// Adds what a method reports beyond the common result.
        /// </summary>
        protected virtual void Rate(FFTToneData tone)
        {
        }

        /// <summary>
        /// The level by which the tone must exceed the masking noise to be audible, in dB.
        /// </summary>
        protected static double AudibilityThreshold(double frequency)
            => -2 - Math.Log10(1 + Math.Pow(frequency / 502, 2.5));

        /// <summary>
        /// Rates peak t, with the tone lines of all tones in its critical band; null when it is
        /// below the seek criterion or its band holds too few noise lines.
        /// </summary>
        private FFTToneData Assess(double[] level, double df, (int p, int lo, int hi) t, IList<(int p, int lo, int hi)> tones, bool final)
        {
            // Noise bandwidth of the window, in lines; the Hanning main lobe holds 1.5 lines of energy.
            double enbw = IsWindowHanning ? 1.5 : 1;
            double ft = LowestFrequency + t.p * df;
            // Critical band: 100 Hz centred on the tone up to 500 Hz, above 20 % of the tone
            // frequency with the tone at its geometric centre.
            double cb = ft <= 500 ? 100 : 0.2 * ft;
            double f1 = ft <= 500 ? ft - 50 : (-cb + Math.Sqrt(cb * cb + 4 * ft * ft)) / 2;
            int s = (int)Math.Ceiling((f1 - LowestFrequency) / df), e = (int)Math.Floor((f1 + cb - LowestFrequency) / df);
            var status = StatusCodeIndicators.Undefined;
            if (s < 0 || e > level.Length - 1)
                status |= StatusCodeIndicators.ToneTooCloseToBorder;
            s = Math.Max(s, 0);
            e = Math.Min(e, level.Length - 1);
            if (enbw * df > 0.05 * cb)
                status |= StatusCodeIndicators.ZoomInNeeded;

            var inBand = tones.Where(o => o.p >= s && o.p <= e).ToList();
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            int m = 0;
            for (int i = s; i <= e; i++)
            {
                if (inBand.Any(o => i >= o.lo && i <= o.hi))
                    continue;
                m++;
                sx += i;
                sy += level[i];
                sxx += (double)i * i;
                sxy += i * level[i];
            }
            // The tone lines (noise pause) leave less than half the band for the noise.
            if (m < (e - s + 1) / 2)
                status |= StatusCodeIndicators.NoisePauseWiderThanCriticalBand;
            if (final)
                StatusCode |= status;
            if (m < 2)
                return null;

            double slope = (m * sxy - sx * sy) / (m * sxx - sx * sx);
            double constant = (sy - slope * sx) / m;
            // Masking noise: the noise line level at the tone, over the whole critical band.
            double lpn = constant + slope * t.p + 10 * Math.Log10(cb / (enbw * df));
            double lpt = 10 * Math.Log10(inBand.Sum(o => Enumerable.Range(o.lo, o.hi - o.lo + 1).Sum(i => Math.Pow(10, level[i] / 10))) / enbw);
            double audibility = lpt - lpn - AudibilityThreshold(ft);
            if (audibility * 100 < ToneSeekCriterion)
                return null;
            double adjustment = audibility > 10 ? 6 : audibility >= 4 ? audibility - 4 : 0;

            return new FFTToneData
            {
                ToneLineIndex = t.p,
                ToneFrequency = ft,
                TotalToneLevel = level[t.p] * 100,
                PureToneLevel = lpt * 100,
                MaskingNoiseLevel = lpn * 100,
                Audibility = audibility * 100,
                Adjustment = adjustment * 100,
                IsMultitone = inBand.Count > 1,
                CriticalBandWidth = cb,
                CriticalBandCentreFrequency = ft,
                CriticalBandStartFrequency = f1,
                CriticalBandEndFrequency = f1 + cb,
                CriticalBandStartIndex = s,
                CriticalBandEndIndex = e,
                RegressionLineStartIndex = s,
                RegressionLineEndIndex = e,
                RegressionLineSlope = slope * 100,
                RegressionLineConstant = constant * 100,
            };
        }
    }
}
