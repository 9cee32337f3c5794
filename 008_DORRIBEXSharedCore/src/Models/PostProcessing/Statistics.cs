/*
 * Accumulates levels given in hundredths into a histogram of fixed-width classes, followed by
 * three counters for total, under-range and over-range counts. Percentiles and a standard
 * deviation are derived from it through CalculatePercentiles. The range comes from the sensitivity
 * at construction. Add fills the histogram from raw values, the array forms of Add and Subtract
 * merge or remove whole histograms, and Reset clears everything.
 */
using System;
using PRIROLOR.Platform.Data;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    public class Statistics
    {
        #region Fields

        protected readonly short _overRangeLimit;
        protected readonly short _underRangeLimit;
        protected short NumberOfCounters;
        protected int[] _counters;
        protected TimeSpan _avgTime;

        #endregion Fields

        #region Constructors

        public Statistics(short[] percentiles, float sensitivity)
        {
            // 13000 / 20 gives 650 classes plus the three trailing counters, 653 in all. Step and
            // StatisticsRange are virtual, so a derived class's values apply here as well.
            NumberOfCounters = (short)(StatisticsRange / Step + 3);
            _counters = new int[NumberOfCounters];

            // Example: sensitivity 1 gives 117.9, stored as 11790; with Step 20 that rounds down
            // to an over-range limit of 11780 and an under-range limit of -1220.
            double marginal = 117.9 - 20 * Math.Log10(sensitivity);
            var tmpMaxValue = (short)((100 * marginal) + 0.5);

            _overRangeLimit = (short)((tmpMaxValue / Step) * Step);
            _underRangeLimit = (short)(_overRangeLimit - StatisticsRange);
            Percentiles = percentiles;

            Reset();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Name of the user defined statistics
        /// </summary>
        public string StatBase { get; set; }

        public bool DataReady { get; protected set; }

        public DateTimeOffset LastTime { get; protected set; }

        public double ClassWidth => Step / 100.0;

        public int NoOfCounters => NumberOfCounters;

        public double MinCounterValue => _underRangeLimit / 100.0;

        public int[] Counters => _counters;

        /// <summary>
        /// Only the class counters enter the deviation, each weighted by its lower bound starting
        /// at the under-range limit. The result is in hundredths, or short.MinValue when fewer than
        /// two values were counted.
        /// </summary>
        public short StdDev => CalculatePercentiles.StdDev(_counters, 0, NoOfCounters - 3, _underRangeLimit, Step);

        /// <summary>
        /// Results follow the order of Percentiles. The last three counters are passed as total,
        /// under-range and over-range counts.
        /// </summary>
        public short[] LNVector =>
            CalculatePercentiles.LnValues(Percentiles,
                _counters, 0, NumberOfCounters - 3,
                _counters[NumberOfCounters - 3],
                _counters[NumberOfCounters - 2],
                _counters[NumberOfCounters - 1],
                _underRangeLimit, _overRangeLimit, Step);

        public short[] Percentiles { get; set; }

        protected virtual short Step { get; } = 20;
        protected virtual short StatisticsRange { get; } = 13000;

        #endregion Properties

        #region Methods

        /// <summary>
        /// Add data
        /// </summary>
        public virtual void Add(IVector<short> data, TimeSpan timeRange, DateTimeOffset lastTime)
        {
            foreach (var value in data) {

                // short.MinValue marks a missing value, which is neither classified nor counted in
                // the total.
                if (value != short.MinValue) {
                    // Example with the limits above: 11780 or more is over-range, below -1220 is
                    // under-range, and 0 lands in class (0 + 1220) / 20 = 61.
                    if (value >= _overRangeLimit)
                        _counters[NumberOfCounters - 1]++;
                    else if (value < _underRangeLimit)
                        _counters[NumberOfCounters - 2]++;
                    else
                        _counters[(value - _underRangeLimit) / Step]++;

                    // The total includes under- and over-range values, so percentiles are taken
                    // over every valid value.
                    _counters[NumberOfCounters - 3]++;
                }
            }
            _avgTime += timeRange;

            DataReady = true;
            LastTime = lastTime;
        }

        /// <summary>
        /// Adds another histogram element by element; it must not be longer than the counters, and
        /// a shorter one updates only the leading counters. DataReady and time are left unchanged.
        /// </summary>
        public void Add(int[] data)
        {
            if (data == null)
                return;
            for (int successors = 0; successors < data.Length; successors++)
                _counters[successors] += data[successors];
        }

        public void Subtract(int[] data)
        {
            if (data == null)
                return;
            for (int successors = 0; successors < data.Length; successors++)
                _counters[successors] -= data[successors];
        }

        /// <summary>
        /// Reset of statistics data.
        /// </summary>
        public virtual void Reset()
        {
            // A new array replaces the old one, so any earlier reference from Counters keeps the
            // old counts.
            _counters = new int[NumberOfCounters];
            _avgTime = new TimeSpan();
            DataReady = false;
            LastTime = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Takes the percentile in hundredths of a percent, e.g. 9500 for 95 %, because the
        /// calculation compares it with 10000 times the counted fraction.
        /// </summary>
        public short CustomPercentile(short percentile)
         {
             return CalculatePercentiles.LnValues(new []{percentile}, _counters, 0,
                    NumberOfCounters - 3, _counters[NumberOfCounters - 3],
                    _counters[NumberOfCounters - 2], _counters[NumberOfCounters - 1],
                    _underRangeLimit, _overRangeLimit, Step)[0];
         }
        #endregion Methods
    }
}
