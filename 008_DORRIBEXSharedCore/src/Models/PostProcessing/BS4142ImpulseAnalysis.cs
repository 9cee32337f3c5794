/*
 * Detects impulsive onsets in a broadband level time series and rates each one with a penalty
 * value KI, computed from how fast and how far the level rises. FindImpulses walks the samples,
 * optionally decimated, keeping the current and previous level in a two-slot buffer. It drives a
 * small state machine: a steep rise starts an impulse, a short pause may be followed by a second
 * rise, and FinishImpulses decides whether two rises form one onset or two. Each finished set of
 * points goes to Regression, which fits a least-squares slope and builds an Onset. Only onsets
 * with KI above zero that overlap the requested time range are returned.
 */
using Microsoft.Extensions.Logging;
using PRIROLOR.Platform.Data;
using DORRIBEX.Shared.Core.Enums;
using DORRIBEX.Shared.Core.Helpers;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Describes one rise: Slope in dB per second from the regression, LevelDiff as the dB rise
    /// from first to last point, and Start/End as offsets from the first time axis sample; Slope
    /// and LevelDiff start as NaN, so an unfilled Onset yields no prominence.
    /// </summary>
    public class Onset
    {
        public double Slope = double.NaN;
        public double LevelDiff = double.NaN;

        public TimeSpan Start;
        public TimeSpan End;

        /// <summary>
        /// Prominence is 3·log10(slope) + 2·log10(level rise), so a slope of 100 dB/s and a rise of
        /// 10 dB give 3·2 + 2·1 = 8; any NaN input or a zero End gives NaN, and a zero or negative
        /// slope or rise makes the logarithm negative infinity or NaN.
        /// </summary>
        public double PredictedProminence => double.IsNaN(Slope) || double.IsNaN(LevelDiff) || End.TotalSeconds == 0 ? double.NaN : 3 * Math.Log10(Slope) + 2 * Math.Log10(LevelDiff);

        /// <summary>
        /// Maps prominence to a value from 0 to 9: 1.8 per unit above 5, capped at 9 from
        /// prominence 10 on, so the example above gives 1.8·3 = 5.4; NaN prominence fails the &gt;
        /// 5 test and yields 0, which callers use to drop the onset.
        /// </summary>
        public float KI
        {
            get
            {
                double ki = 0;
                var pp = PredictedProminence;
                if (pp > 5)
                {
                    ki = Math.Min(1.8 * (pp - 5), 9);
                }

                return (float)ki;
            }
        }
    }

    public class BS4142ImpulseAnalysis
    {
        /// <summary>
        /// One sample used in a fit: its time since the first time axis entry and its level in dB.
        /// </summary>
        public struct ImpulsePoint
        {
            public BKTimeSpan ElapsedTime;
            public float DBValue;
            public ImpulsePoint(BKTimeSpan elapsedTime, float dbValue)
            {
                this.ElapsedTime = elapsedTime;
                this.DBValue = dbValue;
            }
        }

        /// <summary>
        /// Scan states in FindImpulses: no rise, inside a rise, in a pause after a rise, and inside
        /// a second rise that follows that pause.
        /// </summary>
        private enum ImpulseState
        {
            None,
            Started,
            ShortlyEnded,
            SecondImpulse
        }
        /// <summary>
        /// Slot of the two-sample sliding buffer; index 0 holds the current sample and index 1 the
        /// previous one.
        /// </summary>
        private class ImpulseValues
        {
            public float value;
            public BKTimeSpan elapsedTime;
        }

        /// <summary>
        /// Returns an empty list when the parameter, the request or its first measurement is
        /// missing, or when the time axis or level buffer for the parameter is absent or empty;
        /// only the first data entry of the request is scanned.
        /// </summary>
        public List<Onset> FindImpulses(ParameterConfiguration parameter, DataRequest dataRequest, bool decimate, DecimationMethod decimationMethod, int decimationFactor = -1)
        {
            var result = new List<Onset>();

            if (parameter == null || dataRequest?.Data?.FirstOrDefault()?.Measurement == null)
            {
                return result;
            }

            var partStartTime = dataRequest.RangeStart;
            var partEndTime = dataRequest.RangeEnd;
            // Without an explicit range start, the filter range falls back to the whole
            // measurement, with its end moved back by one period.
            if (partStartTime == DateTime.MinValue)
            {
                partStartTime = dataRequest.Data.First().Measurement.StartDateTimeOffset.DateTime;
                partEndTime = dataRequest.Data.First().Measurement.EndDateTimeOffset.DateTime - parameter.PeriodTime.TimeSpan;
            }

            // leftPeak collects the first rise, rightPeak a second rise after a pause, and
            // pauseSec the samples between them.
            var leftPeak = new List<ImpulsePoint>();
            var rightPeak = new List<ImpulsePoint>();
            var pauseSec = new List<ImpulsePoint>();
            var state = ImpulseState.None;
            var bufferSize = 2;
            // Slots start as NaN, so the first sample has no previous value and cannot start a
            // rise.
            var buffer = new ImpulseValues[bufferSize];
            for(var i = 0; i < buffer.Length; i++)
                buffer[i] = new ImpulseValues() { value = float.NaN };

            var timeAxis = dataRequest.Data.First()?.TimeAxisBuffer.First().Value;
            var impulseValues = dataRequest.Data.First()?.BroadbandBuffer[parameter];
            if (timeAxis == null || timeAxis.Count == 0 || impulseValues == null)
            {
                return result;
            }

            var factor = 1;

            // UseFactor takes decimationFactor as given; otherwise periods under 8 ms are thinned
            // so each step spans at least 8 ms, e.g. a 0.5 ms period gives factor 16 (8 ms) and a
            // 3 ms period gives factor 4 (12 ms), while periods of 8 ms or more keep factor 1.
            if (decimate)
            {
                if (decimationMethod == DecimationMethod.UseFactor)
                {
                    factor = decimationFactor;
                }
                else if (parameter.PeriodTime.TimeSpan.TotalSeconds < 0.008)
                {
                    if (parameter.PeriodTime.TimeSpan.TotalSeconds < 0.001)
                        factor = 16;
                    else if (parameter.PeriodTime.TimeSpan.TotalSeconds < 0.002)
                        factor = 8;
                    else if (parameter.PeriodTime.TimeSpan.TotalSeconds < 0.004)
                        factor = 4;
                    else
                        factor = 2;
                }
            }

            // 10dB rise in below two consecutive time samples
            var ts = 10 * parameter.PeriodTime.TimeSpan.TotalSeconds * factor;

            // The start offset picks which sample of each block of factor samples is used: with
            // factor 4, Middle starts at index 2 and Last at index 3, any other method at index 0;
            // without decimation the offset is 0 for every method.
            var stepSize = 0;
            var end = timeAxis.Count - 1;
            if (decimationMethod == DecimationMethod.Middle)
                stepSize += factor / 2;
            else if (decimationMethod == DecimationMethod.Last)
                stepSize += factor - 1;

            for (var i = stepSize; i <= end; i = i + factor)
            {
                var time = timeAxis[i];
                // Shifts the buffer so the previous sample moves to slot 1 before the current one
                // is written to slot 0.
                for (var b = bufferSize - 1; b > 0; b--)
                {
                    buffer[b].elapsedTime = buffer[b - 1].elapsedTime;
                    buffer[b].value = buffer[b - 1].value;
                }
                buffer[0].value = impulseValues[i];
                // Times are kept relative to the first time axis entry, not to the first sample
                // actually used.
                buffer[0].elapsedTime = new BKTimeSpan(time - timeAxis[0]);

                if (state == ImpulseState.None)
                {
                    if (!float.IsNaN(buffer[0].value) &&
                        !float.IsNaN(buffer[1].value))
                    {
                        // The threshold ts is 10 dB per second times the spacing between the
                        // samples used, so with a 125 ms period and factor 1 a step must rise by
                        // at least 1.25 dB.
                        if (buffer[0].value - buffer[1].value >= ts)
                        {
                            // Both the sample before the rise and the first risen sample are
                            // stored, so a rise always has at least two points for the regression.
                            leftPeak.Add(new ImpulsePoint(buffer[1].elapsedTime, buffer[1].value));
                            leftPeak.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                            state = ImpulseState.Started;
                        }
                    }
                }
                else if (state == ImpulseState.Started)
                {
                    // A gap in the data closes the rise at once and fits it without waiting for a
                    // pause.
                    if ((float.IsNaN(buffer[0].value) ||
                        float.IsNaN(buffer[1].value)))
                    {
                        var onset = Regression(leftPeak, parameter.PeriodTime);
                        if (onset.KI > 0)
                            result.Add(onset);
                        leftPeak.Clear();
                        state = ImpulseState.None;
                    }
                    else if (buffer[0].value - buffer[1].value >= ts)
                    {
                        leftPeak.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                    }
                    else if (buffer[0].value - buffer[1].value < ts)
                    {
                        // The first flatter step opens a pause; its sample is kept so it can be
                        // joined into a merged onset.
                        state = ImpulseState.ShortlyEnded;
                        pauseSec.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                    }
                }
                else if (state == ImpulseState.ShortlyEnded)
                {
                    // Only the current sample is tested for NaN here, because the previous one is
                    // the last stored pause sample.
                    if (float.IsNaN(buffer[0].value))
                    {
                        FinishImpulses(ref result, ref leftPeak, ref rightPeak, ref pauseSec, parameter.PeriodTime);
                        leftPeak.Clear();
                        pauseSec.Clear();
                        state = ImpulseState.None;
                    }
                    else if (buffer[0].value - buffer[1].value >= ts)
                    {
                        // A steep step after the pause starts a second rise, again stored together
                        // with its preceding sample.
                        rightPeak.Add(new ImpulsePoint(buffer[1].elapsedTime, buffer[1].value));
                        rightPeak.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                        state = ImpulseState.SecondImpulse;
                    }
                    else
                    {
                        pauseSec.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                        // More than five pause samples end the wait for a second rise, so the
                        // first rise is fitted on its own.
                        if (pauseSec.Count > 5)
                        {
                            FinishImpulses(ref result, ref leftPeak, ref rightPeak, ref pauseSec, parameter.PeriodTime);
                            state = ImpulseState.None;
                        }
                    }
                }
                else if (state == ImpulseState.SecondImpulse)
                {
                    if (float.IsNaN(buffer[0].value))
                    {
                        // A gap during the second rise finalises both rises; addBoth makes
                        // FinishImpulses fit whatever remains instead of carrying it over.
                        FinishImpulses(ref result, ref leftPeak, ref rightPeak, ref pauseSec, parameter.PeriodTime, true);
                        state = ImpulseState.None;
                    }
                    else if (buffer[0].value - buffer[1].value >= ts)
                    {
                        rightPeak.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                    }
                    else
                    {
                        // When the second rise flattens, FinishImpulses either merges it into
                        // leftPeak or moves it there as the new first rise; if leftPeak then holds
                        // points, the scan waits in a pause again for a further rise.
                        FinishImpulses(ref result, ref leftPeak, ref rightPeak, ref pauseSec, parameter.PeriodTime);
                        if (leftPeak.Count > 0)
                        {
                            state = ImpulseState.ShortlyEnded;
                            pauseSec.Add(new ImpulsePoint(buffer[0].elapsedTime, buffer[0].value));
                        }
                        else
                            state = ImpulseState.None;
                    }
                }
            }

            // return onsets only inside filter range
            return result.Where(o => timeAxis[0] + o.End > partStartTime && timeAxis[0] + o.Start < partEndTime).ToList();
        }

        /// <summary>
        /// Closes the current rise or rises, adding fitted onsets with KI above zero to onsets and
        /// clearing the caller's lists it has used up. With no second rise, the first rise is
        /// fitted alone. Otherwise the rates between the two rises' last points and between their
        /// first points decide the outcome: if both are at least 10 dB/s, the pause and second rise
        /// are merged into impulsePoints as one onset; if not, the first rise is fitted alone.
        /// </summary>
        private void FinishImpulses(ref List<Onset> onsets, ref List<ImpulsePoint> impulsePoints, ref List<ImpulsePoint> secondImpulsePoints, ref List<ImpulsePoint> pausePoints, BKTimeSpan periodTime, bool addBoth = false)
        {
            if (secondImpulsePoints.Count == 0)
            {
                var onset = Regression(impulsePoints, periodTime);
                if (onset.KI > 0)
                    onsets.Add(onset);
                impulsePoints.Clear();
                pausePoints.Clear();
            }
            else
            {
                // third condition is too small impulse
                var leftDB = secondImpulsePoints.Last().DBValue - impulsePoints.Last().DBValue;
                // For example, a second rise ending 6 dB above the first rise's end and 0.4 s
                // later gives 15 dB/s; the first points must also differ by at least 10 dB/s for a
                // merge.
                var leftTime = secondImpulsePoints.Last().ElapsedTime - impulsePoints.Last().ElapsedTime;
                var rightDB = secondImpulsePoints.First().DBValue - impulsePoints.First().DBValue;
                var rightTime = secondImpulsePoints.First().ElapsedTime - impulsePoints.First().ElapsedTime;
                if (leftDB / leftTime.TotalSeconds >= 10 && rightDB / rightTime.TotalSeconds >= 10)
                {
                    impulsePoints.AddRange(pausePoints);
                    impulsePoints.AddRange(secondImpulsePoints);
                    // addBoth fits the merged rise now; without it, the merged points stay in
                    // impulsePoints so the scan can extend them with a further rise.
                    if (addBoth)
                    {
                        var onset = Regression(impulsePoints, periodTime);
                        if (onset.KI > 0)
                            onsets.Add(onset);
                        impulsePoints.Clear();
                    }
                    pausePoints.Clear();
                    secondImpulsePoints.Clear();
                }
                else
                {
                    var onset = Regression(impulsePoints, periodTime);
                    if (onset.KI > 0)
                        onsets.Add(onset);
                    impulsePoints.Clear();
                    pausePoints.Clear();
                    // With addBoth the second rise is fitted as its own onset; without it, it
                    // becomes the first rise of the next pairing.
                    if (addBoth)
                    {
                        onset = Regression(secondImpulsePoints, periodTime);
                        if (onset.KI > 0)
                            onsets.Add(onset);
                    }
                    else
                        impulsePoints.AddRange(secondImpulsePoints);
                    secondImpulsePoints.Clear();
                }
            }
        }

        /// <summary>
        /// Fits a least-squares line of level against time in seconds, where slope b is the
        /// covariance of times and levels over the variance of the times. Points must be non-empty,
        /// since Average throws on an empty list, and a finite slope needs two points at different
        /// times. Start is the first point's time, End is the last point's time plus one period,
        /// and LevelDiff is the last level minus the first. For example, (0 s, 40 dB) and (0.125 s,
        /// 45 dB) give b = 40 dB/s and LevelDiff 5.
        /// </summary>
        public Onset Regression(List<ImpulsePoint> points, BKTimeSpan periodTime)
        {
            var result = new Onset();

            var averageX = points.Average(d => d.ElapsedTime.TotalSeconds);
            double averageY = points.Average(d => d.DBValue);

            var b = points.Sum(d => (d.ElapsedTime.TotalSeconds - averageX) * (d.DBValue - averageY)) / points.Sum(d => Math.Pow(d.ElapsedTime.TotalSeconds - averageX, 2));

            result.Start = points.First().ElapsedTime.TimeSpan;
            result.End = (points.Last().ElapsedTime + periodTime).TimeSpan;
            result.Slope = b;
            result.LevelDiff = points.Last().DBValue - points.First().DBValue;

            return result;
        }
    }
}
