/*
 * Keeps one histogram per spectral band in a single array. Each band block is laid out like the
 * base histogram, with its total, under-range and over-range counters at the end, using
 * 100-hundredth classes over a 15000-hundredth range. Add spreads incoming values over the bands
 * in turn, and LNCPBVector and CustomPercentileCPB collect each band's three trailing counters
 * before CalculatePercentiles works through the blocks.
 */
using System;
using PRIROLOR.Platform.Data;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class StatisticsCPB : Statistics
    {
        /// <summary>
        /// 33 is replaced by the band count passed to the constructor.
        /// </summary>
        private short _noOfSpectralBands = 33;
        private short _noOfData;
        protected override short Step => 100;
        protected override short StatisticsRange => 15000;

        public short[][] LNCPBVector
        {
            get
            {
                var totalCounters = new int[_noOfSpectralBands];
                var underRangeCounters = new int[_noOfSpectralBands];
                var overRangeCounters = new int[_noOfSpectralBands];
                int i = 0;
                // Band b's block starts at b times NumberOfCounters, and its last three entries
                // are copied out as that band's total, under-range and over-range counts.
                var noCounters = NoOfCounters - 3;
                for (int b = 0; b < _noOfSpectralBands; b++)
                {
                    totalCounters[b] = _counters[i + noCounters];
                    underRangeCounters[b] = _counters[i + noCounters + 1];
                    overRangeCounters[b] = _counters[i + noCounters + 2];
                    i += noCounters + 3;
                }
                // The result is indexed by percentile, in the caller's order, and then by band.
                return CalculatePercentiles.LnValues(_noOfSpectralBands, Percentiles, _counters, 0,
                     NumberOfCounters - 3, totalCounters, underRangeCounters, overRangeCounters, _underRangeLimit,
                    _overRangeLimit, Step);
            }
        }

        public short[] CustomPercentileCPB(short percentile)
        {
            var totalCounters = new int[_noOfSpectralBands];
            var underRangeCounters = new int[_noOfSpectralBands];
            var overRangeCounters = new int[_noOfSpectralBands];
            int i = 0;
            var noCounters = NoOfCounters - 3;
            for (int b = 0; b < _noOfSpectralBands; b++)
            {
                totalCounters[b] = _counters[i + noCounters];
                underRangeCounters[b] = _counters[i + noCounters + 1];
                overRangeCounters[b] = _counters[i + noCounters + 2];
                i += noCounters + 3;
            }
            // [0] selects the single percentile row, giving one value per band.
            return CalculatePercentiles.LnValues(_noOfSpectralBands, new[]{percentile}, _counters, 0,
                NumberOfCounters - 3, totalCounters, underRangeCounters, overRangeCounters, _underRangeLimit,
                _overRangeLimit, Step)[0];
        }


        /// <summary>
        /// Hides the base LNVector with the per-band matrix; code holding a Statistics reference
        /// still gets the base property.
        /// </summary>
        public short[][] LNVector => LNCPBVector;

        public StatisticsCPB(short[] percentiles, float sensitivity, int noOfSpectralBands)
                    : base(percentiles, sensitivity)
        {
            _noOfSpectralBands = (short)noOfSpectralBands;
            // Example: 15000 / 100 + 3 = 153 counters per band, times 33 bands gives 5049.
            _noOfData = (short)(NumberOfCounters * _noOfSpectralBands);

            // The base constructor's Reset call runs this class's override before _noOfData is set
            // and leaves an empty array, so the counters are allocated here once the size is
            // known.
            _counters = new int[_noOfData];
        }

        public override void Add(IVector<short> data, TimeSpan timeRange, DateTimeOffset lastTime)
        {
            var i = 0;
            var b = 0;
            foreach (var value in data)
            {
                if (value != short.MinValue)
                {
                    // Classification matches the base class but works inside the current band's
                    // block; with limits -3300..11700, a value of 0 goes to class 33 of that
                    // block.
                    if (value >= _overRangeLimit)
                        _counters[i + NumberOfCounters - 1]++;
                    else if (value < _underRangeLimit)
                        _counters[i + NumberOfCounters - 2]++;
                    else
                        _counters[i + (value - _underRangeLimit) / Step]++;

                    _counters[i + NumberOfCounters - 3]++;
                }

                // Values arrive band by band: each successive value moves to the next band block,
                // and after the last band the position wraps to band 0.
                b++;
                if (b == _noOfSpectralBands)
                {
                    b = 0;
                    i = 0;
                }
                else
                    i += NumberOfCounters;
            }

            _avgTime += timeRange;

            DataReady = true;
            LastTime = lastTime;
        }

        public override void Reset()
        {
            // The base Reset clears the time and status but allocates a single-band array, so it
            // is replaced by the full band-sized one.
            base.Reset();
            _counters = new int[_noOfData];
        }
    }
}
