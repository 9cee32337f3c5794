/*
 * Converts between integer band indexes and display labels for octave and third-octave
 * frequencies. The constructor builds both lookup tables from the unit suffixes and decimal
 * separator it is given. The Get overloads turn an index into a label. GetIndexFromFrequency does
 * the reverse lookup and can snap a third-octave label to an octave index. FrequencyToInt turns a
 * label into a number in Hz, and GetMinIndex returns the lowest index. Reverse lookups compare
 * exact strings, so they only match labels built with the same suffixes and separator as this
 * instance.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DORRIBEX.Shared.Core.Models;
using DORRIBEX.Shared.Core.Models.PostProcessing;

#endregion


namespace DORRIBEX.Shared.Core.Models
{
    public class FrequencyIndexConverter
    {
        /// <summary>
        /// Third-octave labels for indexes -10 to 52, ten per decade. Index 0 is 1 with the Hz
        /// suffix, 30 is 1 with the kHz suffix, and 52 is 160 with the kHz suffix.
        /// </summary>
        private readonly Dictionary<int, string> _thirdOctaveFrequencyFromIndex;
        /// <summary>
        /// Octave labels for indexes -3 to 17. Index 0 is 1 with the Hz suffix and index 10 is 1
        /// with the kHz suffix.
        /// </summary>
        private readonly Dictionary<int, string> _octaveFrequencyFromIndex;
        private readonly string _kHz;
        private readonly string _hz;
        private readonly string _separator;


        /// <summary>
        /// The separator replaces the "." in each number and the suffix is appended unchanged. With
        /// hz " Hz" and separator ",", third-octave index 5 becomes "3,15 Hz".
        /// </summary>
        public FrequencyIndexConverter(string hz, string kHz, string separator)
        {
            _thirdOctaveFrequencyFromIndex = new Dictionary<int, string>()
            {
                { -10, "0.1".Replace(".", separator) + hz },
                { -9, "0.125".Replace(".", separator) + hz },
                { -8, "0.16".Replace(".", separator) + hz },
                { -7, "0.2".Replace(".", separator) + hz },
                { -6, "0.25".Replace(".", separator) + hz },
                { -5, "0.315".Replace(".", separator) + hz },
                { -4, "0.4".Replace(".", separator) + hz },
                { -3, "0.5".Replace(".", separator) + hz },
                { -2, "0.63".Replace(".", separator) + hz },
                { -1, "0.8".Replace(".", separator) + hz },
                { 0, "1".Replace(".", separator) + hz },
                { 1, "1.25".Replace(".", separator) + hz },
                { 2, "1.6".Replace(".", separator) + hz },
                { 3, "2".Replace(".", separator) + hz },
                { 4, "2.5".Replace(".", separator) + hz },
                { 5, "3.15".Replace(".", separator) + hz },
                { 6, "4".Replace(".", separator) + hz },
                { 7, "5".Replace(".", separator) + hz },
                { 8, "6.3".Replace(".", separator) + hz },
                { 9, "8".Replace(".", separator) + hz },
                { 10, "10".Replace(".", separator) + hz },
                { 11, "12.5".Replace(".", separator) + hz },
                { 12, "16".Replace(".", separator) + hz },
                { 13, "20".Replace(".", separator) + hz },
                { 14, "25".Replace(".", separator) + hz },
                { 15, "31.5".Replace(".", separator) + hz },
                { 16, "40".Replace(".", separator) + hz },
                { 17, "50".Replace(".", separator) + hz },
                { 18, "63".Replace(".", separator) + hz },
                { 19, "80".Replace(".", separator) + hz },
                { 20, "100".Replace(".", separator) + hz },
                { 21, "125".Replace(".", separator) + hz },
                { 22, "160".Replace(".", separator) + hz },
                { 23, "200".Replace(".", separator) + hz },
                { 24, "250".Replace(".", separator) + hz },
                { 25, "315".Replace(".", separator) + hz },
                { 26, "400".Replace(".", separator) + hz },
                { 27, "500".Replace(".", separator) + hz },
                { 28, "630".Replace(".", separator) + hz },
                { 29, "800".Replace(".", separator) + hz },
                { 30, "1".Replace(".", separator) + kHz },
                { 31, "1.25".Replace(".", separator) + kHz },
                { 32, "1.6".Replace(".", separator) + kHz },
                { 33, "2".Replace(".", separator) + kHz },
                { 34, "2.5".Replace(".", separator) + kHz },
                { 35, "3.15".Replace(".", separator) + kHz },
                { 36, "4".Replace(".", separator) + kHz },
                { 37, "5".Replace(".", separator) + kHz },
                { 38, "6.3".Replace(".", separator) + kHz },
                { 39, "8".Replace(".", separator) + kHz },
                { 40, "10".Replace(".", separator) + kHz },
                { 41, "12.5".Replace(".", separator) + kHz },
                { 42, "16".Replace(".", separator) + kHz },
                { 43, "20".Replace(".", separator) + kHz },
                { 44, "25".Replace(".", separator) + kHz },
                { 45, "31.5".Replace(".", separator) + kHz },
                { 46, "40".Replace(".", separator) + kHz },
                { 47, "50".Replace(".", separator) + kHz },
                { 48, "63".Replace(".", separator) + kHz },
                { 49, "80".Replace(".", separator) + kHz },
                { 50, "100".Replace(".", separator) + kHz },
                { 51, "125".Replace(".", separator) + kHz },
                { 52, "160".Replace(".", separator) + kHz }
            };
            _octaveFrequencyFromIndex = new Dictionary<int, string>()
            {
                { -3, "0.125".Replace(".", separator) + hz },
                { -2, "0.25".Replace(".", separator) + hz },
                { -1, "0.5".Replace(".", separator) + hz },
                { 0, "1".Replace(".", separator) + hz },
                { 1, "2".Replace(".", separator) + hz },
                { 2, "4".Replace(".", separator) + hz },
                { 3, "8".Replace(".", separator) + hz },
                { 4, "16".Replace(".", separator) + hz },
                { 5, "31.5".Replace(".", separator) + hz },
                { 6, "63".Replace(".", separator) + hz },
                { 7, "125".Replace(".", separator) + hz },
                { 8, "250".Replace(".", separator) + hz },
                { 9, "500".Replace(".", separator) + hz },
                { 10, "1".Replace(".", separator) + kHz },
                { 11, "2".Replace(".", separator) + kHz },
                { 12, "4".Replace(".", separator) + kHz },
                { 13, "8".Replace(".", separator) + kHz },
                { 14, "16".Replace(".", separator) + kHz },
                { 15, "31.5".Replace(".", separator) + kHz },
                { 16, "63".Replace(".", separator) + kHz },
                { 17, "125".Replace(".", separator) + kHz }
            };
            _kHz = kHz;
            _hz = hz;
            _separator = separator;
        }

        /// <summary>
        /// An index missing from the table gives an empty string. Any delta other than 1 or 3
        /// throws.
        /// </summary>
        public string Get(int delta, int index)
        {
            switch (delta)
            {
            case 1:
                return _octaveFrequencyFromIndex.ContainsKey(index) ? _octaveFrequencyFromIndex[index] : string.Empty;
            case 3:
                return _thirdOctaveFrequencyFromIndex.ContainsKey(index)
                           ? _thirdOctaveFrequencyFromIndex[index]
                           : string.Empty;
            default:
                throw new ArgumentOutOfRangeException("delta", "Only values of 1 or 3 supported for delta argument");
            }
        }


        /// <summary>
        /// Marks a fixed subset of bands, rebuilding the table on each call. For third octaves this
        /// is 6, 12, 18, 24, 30, 36 and 43; for octaves it is the even indexes from 2 to 14. For
        /// example, (3, 30) returns true and (1, 3) returns false.
        /// </summary>
        public bool IsDisplayFrequencyIndex(int bandwidth, int index)
        {
            var displayIndex = new Dictionary<int, int[]>()
            {
                { 3, new[] { 6, 12, 18, 24, 30, 36, 43 } },
                { 1, new[] { 2, 4, 6, 8, 10, 12, 14 } }
            };

            if (!displayIndex.ContainsKey(bandwidth))
            {
                throw new ArgumentException("Bandwith should be 1 or 3");
            }

            return displayIndex[bandwidth].Any(x => x == index);
        }


        /// <summary>
        /// Unlike the int overload, this uses the indexer, so an unknown index throws
        /// KeyNotFoundException instead of returning an empty string.
        /// </summary>
        public string Get(BandwidthCpb bw, int index)
        {
            switch (bw)
            {
            case BandwidthCpb.Octaves:
                return _octaveFrequencyFromIndex[index];
            case BandwidthCpb.ThirdOctaves:
                return _thirdOctaveFrequencyFromIndex[index];
            default:
                throw new ArgumentOutOfRangeException("bw", "Only values of 1 or 3 supported for delta argument");
            }
        }


        /// <summary>
        /// Returns int.MinValue for null or empty text, for text without a unit, and when no band
        /// matches.
        /// </summary>
        public int GetIndexFromFrequency(string frequency, int delta, bool findOctaveFromThirdOctave, int firstValue)
        {
            if (string.IsNullOrEmpty(frequency))
            {
                return int.MinValue;
            }

            string freq = frequency;

            // Text without a space gets one inserted before its unit, with spaces stripped from
            // the suffix for the search. The kHz suffix is searched first because it contains
            // "Hz": "1kHz" becomes "1 kHz", whereas searching for Hz first would give "1k Hz".
            if (!frequency.Contains(' '))
            {
                int idx = frequency.Contains(_kHz.Replace(" ", "")) ? frequency.IndexOf(_kHz.Replace(" ", "")) : frequency.IndexOf(_hz.Replace(" ", ""));
                if (idx < 0)
                {
                    return int.MinValue;
                }

                freq = frequency.Insert(idx, " ");
            }

            switch (delta)
            {
            case 1:
                // An exact label match always takes priority over the snapping below.
                foreach (var keyValuePair in _octaveFrequencyFromIndex)
                {
                    if (keyValuePair.Value.Equals(freq))
                    {
                        return keyValuePair.Key;
                    }
                }

                // Scans octaves upward from firstValue for the first one whose frequency exceeds
                // the input. It returns the octave just below when the third-octave band under the
                // input has the same label as that lower octave. For example, with "." as
                // separator and firstValue 0, "2.5 kHz" first exceeds at octave 12 (4 kHz);
                // third-octave 33 and octave 11 are both "2 kHz", so the result is 11. For "3.15
                // kHz", third-octave 34 ("2.5 kHz") differs from octave 11, so the result is 12.
                if (findOctaveFromThirdOctave)
                {
                    for (int i = firstValue;
                         i <= _octaveFrequencyFromIndex.Keys.Max(); i++)
                    {
                        if (GetDoubleFromFrquency(
                                _octaveFrequencyFromIndex.FirstOrDefault(x => x.Key == i).Value) >
                            GetDoubleFromFrquency(freq))
                        {
                            int thirdOctaveKey =
                                _thirdOctaveFrequencyFromIndex.FirstOrDefault(x => x.Value == freq).Key;
                            // The i != firstValue guard keeps the result from dropping below the
                            // starting octave.
                            if (i != firstValue && _thirdOctaveFrequencyFromIndex
                                                   .FirstOrDefault(x => x.Key == thirdOctaveKey - 1)
                                                   .Value ==
                                _octaveFrequencyFromIndex.FirstOrDefault(x => x.Key == i - 1).Value)
                            {
                                return _octaveFrequencyFromIndex.FirstOrDefault(x => x.Key == i - 1).Key;
                            }

                            return _octaveFrequencyFromIndex.FirstOrDefault(x => x.Key == i).Key;
                        }
                    }
                }

                // If no octave exceeds the input, control falls through to int.MinValue.
                break;
            case 3:
                foreach (var keyValuePair in _thirdOctaveFrequencyFromIndex)
                {
                    if (keyValuePair.Value.Equals(freq))
                    {
                        return keyValuePair.Key;
                    }
                }

                break;
            }

            return Int32.MinValue;
        }

        /// <summary>
        /// Matches the unit without regard to case and multiplies kHz values by 1000. The number is
        /// parsed with the current culture, and text with neither unit gives NaN.
        /// </summary>
        private double GetDoubleFromFrquency(string freq)
        {
            if (freq.ToLower().Contains("khz"))
            {
                var value = freq.ToLower().Replace("khz", "");
                value.Trim();
                return Convert.ToDouble(value) * 1000;
            }

            if (freq.ToLower().Contains("hz"))
            {
                var value = freq.ToLower().Replace("hz", "");
                value.Trim();
                return Convert.ToDouble(value);
            }

            return Double.NaN;
        }


        /// <summary>
        /// Swaps this instance's separator for the invariant ".", parses the text up to its last
        /// digit, and multiplies by 1000 when the kHz suffix is present. For example, with
        /// separator ",", "3,15 kHz" gives 3150. Returns -1 when parsing fails.
        /// </summary>
        public float FrequencyToInt(string frequency)
        {
            string value = frequency.Replace(_separator, CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator);
            bool success = float.TryParse(value.Substring(0, frequency.LastIndexOfAny("0123456789".ToCharArray()) + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float freq);
            if (!success)
            {
                return -1;
            }
            
            if (frequency.Contains(_kHz))
            {
                return freq * 1000;
            }

            return freq;
        }


        /// <summary>
        /// Returns -3 for octaves and -10 for third octaves, scanning the table keys on each call.
        /// </summary>
        public int GetMinIndex(int delta)
        {
            switch (delta)
            {
            case 1:
                return _octaveFrequencyFromIndex.Min(i => i.Key);
            case 3:
                return _thirdOctaveFrequencyFromIndex.Min(i => i.Key);
            default:
                throw new ArgumentOutOfRangeException("delta", "Only values of 1 or 3 supported for delta argument");
            }
        }
    }
}
