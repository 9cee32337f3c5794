/*
 * Pairs a parameter name with one band of a frequency list and keeps that band's label, formatted
 * with Hz/kHz and the current culture's decimal separator.
 */
using System;
using System.Globalization;

using MvvmCross;

using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.Services
{
    public class CPBFrequencyItem
    {
        private readonly int _firstIndex;
        private readonly FrequencyIndexConverter _frequencyIndexConverter = new FrequencyIndexConverter("Hz", "kHz",
            CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);

        private int _index;

        public CPBFrequencyItem(string parameter, int index, int bandwidth, int firstIndex)
        {
            _firstIndex = firstIndex;
            Parameter = parameter;
            Bandwidth = bandwidth;
            // A negative index selects the 1kHz band, stored relative to firstIndex. Bandwidth
            // must be assigned first because the Index setter reads it.
            Index = index < 0 ? _frequencyIndexConverter.GetIndexFromFrequency("1kHz", Bandwidth, false, 0) - _firstIndex : index;
        }

        public int Bandwidth { get; set; }

        /// <summary>
        /// Setting Index recomputes Frequency from the absolute index (Index + firstIndex).
        /// Changing Bandwidth alone leaves Frequency as it was until Index is set again.
        /// </summary>
        public int Index
        {
            get => _index;
            set
            {
                _index = value;
                Frequency = _frequencyIndexConverter.Get(Bandwidth, Index + _firstIndex);
            }
        }

        public string Parameter { get; set; }

        public string Frequency { get; set; }
    }
}
