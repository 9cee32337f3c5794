/*
 * Orders spectrum entries through a cascade of tie-breaking rules. Each entry is a tuple of
 * function type, acoustical weighting and two strings, of which only the third (the name) is read.
 * A rule returns as soon as the two entries differ on it, and later rules run only when all
 * earlier ones tie. Names containing "Mov" go last, and THD names with "I" or "SPL" sit just ahead
 * of the octave-band entries. "AllParameters" goes first and time-stamped names follow the others.
 * The remaining ties are settled by a fixed rank per function type, a band rule, a rating rule,
 * the weighting enum and finally the name.
 */
using System;
using System.Collections.Generic;
using PRIROLOR.Platform.Data.Peltavel;

namespace DORRIBEX.Shared.Core.Comparers
{
    public class SpectrumSortingComparer : IComparer<(FunctionType, AcousticalWeightingType, string, string)>
    {
        public int Compare((FunctionType, AcousticalWeightingType, string, string) x, (FunctionType, AcousticalWeightingType, string, string) y)
        {
            // The "Mov" test is case-sensitive and outranks every later rule, so a moving entry
            // sorts after any non-moving one regardless of type.
            if (x.Item3.Contains("Mov") && !y.Item3.Contains("Mov"))
                return 1;
            if (!x.Item3.Contains("Mov") && y.Item3.Contains("Mov"))
                return -1;

            // A THD entry whose name holds a capital "I" sorts before N-octave and octave entries
            // but after every other kind of entry; the next block mirrors it with the signs
            // swapped.
            var xIsThdI = x.Item1 == FunctionType.RealTimeTHD && x.Item3.Contains("I");
            var yIsThdI = y.Item1 == FunctionType.RealTimeTHD && y.Item3.Contains("I");
            if (xIsThdI && !yIsThdI)
                return y.Item1 == FunctionType.RealTimeNoctaveFrequencyLevel || y.Item1 == FunctionType.RealTimeOctaveFrequencyLevel
                    ? -1
                    : 1;

            if (yIsThdI && !xIsThdI)
                return x.Item1 == FunctionType.RealTimeNoctaveFrequencyLevel || x.Item1 == FunctionType.RealTimeOctaveFrequencyLevel
                    ? 1
                    : -1;

            // The SPL variant jumps ahead of octave entries only, not N-octave ones: a THD "SPL"
            // entry against an N-octave entry returns 1.
            var xIsThdSpl = x.Item1 == FunctionType.RealTimeTHD && x.Item3.Contains("SPL");
            var yIsThdSpl = y.Item1 == FunctionType.RealTimeTHD && y.Item3.Contains("SPL");
            if (xIsThdSpl && !yIsThdSpl)
                return y.Item1 == FunctionType.RealTimeOctaveFrequencyLevel
                    ? -1
                    : 1;
            if (yIsThdSpl && !xIsThdSpl)
                return x.Item1 == FunctionType.RealTimeOctaveFrequencyLevel
                    ? 1
                    : -1;

            if (x.Item3 == "AllParameters" && y.Item3 != "AllParameters") return -1;
            if (y.Item3 == "AllParameters" && x.Item3 != "AllParameters") return 1;

            // A name counts as time-stamped when it is longer than 10 characters and the 8
            // characters ending one before its last character parse as a TimeSpan, e.g. "Spectrum
            // 12:30:45)" yields "12:30:45"; the length check keeps Substring in range.
            var isProperTime = x.Item3.Length > 10 && TimeSpan.TryParse(x.Item3.Substring(x.Item3.Length - 9, 8), out _);
            var isProperTime2 = y.Item3.Length > 10 && TimeSpan.TryParse(y.Item3.Substring(y.Item3.Length - 9, 8), out _);
            if (isProperTime && !isProperTime2) return 1;
            if (isProperTime2 && !isProperTime) return -1;

            // Lower rank from GetParameterWeighting comes first, e.g. RT60 (0) precedes
            // RealTimeTHD (3).
            if (GetParameterWeighting(x.Item1) < GetParameterWeighting(y.Item1)) return -1;
            if (GetParameterWeighting(x.Item1) > GetParameterWeighting(y.Item1)) return 1;

            // Ranks 1 and 2 each belong to a single type, so reaching here means y has x's type;
            // within these bands names with a capital "F" come first.
            if (x.Item1 == FunctionType.RealTimeNoctaveFrequencyLevel || x.Item1 == FunctionType.RealTimeOctaveFrequencyLevel)
            {
                if (x.Item3.Contains("F") && !y.Item3.Contains("F"))
                    return -1;
                if (!x.Item3.Contains("F") && y.Item3.Contains("F"))
                    return 1;
            }

            // Only x's type is tested; for these rating types the name alone decides and the
            // acoustical weighting is never compared.
            if (x.Item1 == FunctionType.RCRating || x.Item1 == FunctionType.NoiseClassification || x.Item1 == FunctionType.NCB || x.Item1 == FunctionType.NRCC || x.Item1 == FunctionType.SoundTransmissionClass)
                return string.Compare(x.Item3, y.Item3);

            if (x.Item2 < y.Item2) return -1;
            if (x.Item2 > y.Item2) return 1;

            return x.Item3.CompareTo(y.Item3);
        }

        /// <summary>
        /// Maps function types to fixed ranks; every type not listed shares rank 12 and is then
        /// told apart by the later rules.
        /// </summary>
        int GetParameterWeighting(FunctionType type)
        {
            switch (type)
            {
                case FunctionType.RT60:
                    return 0;
                case FunctionType.RealTimeNoctaveFrequencyLevel:
                    return 1;
                case FunctionType.RealTimeOctaveFrequencyLevel:
                    return 2;
                case FunctionType.RealTimeTHD:
                    return 3;
                case FunctionType.RealTimeFFTLive:
                    return 4;
                case FunctionType.RealTimeFFTHold:
                    return 5;
                case FunctionType.RealTimeFFTAutoStore:
                    return 6;
                case FunctionType.RealTimeFFTAutoStoreTHD:
                    return 7;
                case FunctionType.RealTimeVibration:
                    return 8;
                case FunctionType.Echogram:
                    return 9;
                case FunctionType.NoiseClassification:
                    return 10;
                case FunctionType.RCRating:
                    return 11;
                default:
                    return 12;
            }
        }
    }
}
