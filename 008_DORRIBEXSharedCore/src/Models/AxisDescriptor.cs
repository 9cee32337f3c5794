/*
 * Describes a frequency axis by type, first band value, step and band count, computing band centre
 * values and converting between band indices and frequency labels through one shared converter.
 */
using System;
using System.Globalization;

namespace DORRIBEX.Shared.Core.Models
{
    public class AxisDescriptor
    {
        protected const short Version = 1;

        /// <summary>
        /// Equals 10^(3/10), the octave ratio used whenever IsBaseTwo is false.
        /// </summary>
        private const double BaseTenOctaveFrequencyRatio = 1.99526231496888;

        /// <summary>
        /// Static and created lazily by whichever method runs first, capturing the current
        /// culture's decimal separator at that moment and reusing it for every later call.
        /// </summary>
        private static FrequencyIndexConverter _frequencyFromIndex;

        public AxisDescriptor()
        {
        }

        public AxisDescriptor(AxisType axisType, int firstValue, int delta, int noOfBands, bool isBaseTwo = false)
        {
            AxisType = axisType;
            FirstValue = firstValue;
            Delta = delta;
            NoOfBands = noOfBands;
            IsBaseTwo = isBaseTwo;
            
        }

        public AxisType AxisType { get; private set; }

        public int NoOfBands { get; set; }

        public int Delta { get; private set; }

        public int FirstValue { get; set; }
        public bool IsBaseTwo { get; private set; }

        public double GetCenterValue(int index)
        {
            var factor = BaseTenOctaveFrequencyRatio;
            if (IsBaseTwo)
                factor = 2;
            double centerValue;
            // Odd band counts place index 0 exactly at 1000; even counts shift by half a band.
            // With NoOfBands 3, index 3 gives 1000 × 1.99526 ≈ 1995; with NoOfBands 2, index 0
            // gives 1000 × 1.99526^(1/4) ≈ 1188.
            if (NoOfBands % 2 == 1)
                centerValue = 1000 * Math.Pow(factor, (double) index / NoOfBands);
            else
                centerValue = 1000 * Math.Pow(factor, (double) (2 * index + 1) / (2 * NoOfBands));

            return centerValue;
        }

        public static string FrequencyFromDescriptors(int index, int firstValue, int delta)
        {
            if (_frequencyFromIndex == null) _frequencyFromIndex = new FrequencyIndexConverter(" Hz", " kHz", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            return _frequencyFromIndex.Get(delta, index + firstValue);
        }

        public int IndexFromFrequency(string frequency, bool findOctaveFromThirdOctave = false)
        {
            if (_frequencyFromIndex == null) _frequencyFromIndex = new FrequencyIndexConverter(" Hz", " kHz", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            return _frequencyFromIndex.GetIndexFromFrequency(frequency, Delta, findOctaveFromThirdOctave, FirstValue);
        }

        public string FrequencyFrom(int index)
        {
            if (_frequencyFromIndex == null) _frequencyFromIndex = new FrequencyIndexConverter(" Hz", " kHz", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            // Passes the index unchanged to the converter, whereas FrequencyFromDescriptors adds
            // firstValue before converting.
            return _frequencyFromIndex.Get(Delta, index);
        }

        public float FrequencyAsInt(int index)
        {
            // Calling FrequencyFrom first ensures the shared converter exists before it is used
            // directly here.
            var frString = FrequencyFrom(index);
            return _frequencyFromIndex.FrequencyToInt(frString);
        }

        public int GetMinBandIndex()
        {
            if (_frequencyFromIndex == null) _frequencyFromIndex = new FrequencyIndexConverter(" Hz", " kHz", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
            return _frequencyFromIndex.GetMinIndex(Delta);
        }
    }
}
