using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Status bits of the building-acoustics calculations. Every band value and every position
    /// carries a long whose bits tell whether data is present and which warnings apply; the
    /// calculations OR them into their results, and the tables and plots show them.
    /// </summary>
    public static class CalculationSupport
    {
        public const long DATAPRESENT = 1L << 0;
        public const long EXCLUDED = 1L << 1;
        public const long MANUAL = 1L << 2;
        public const long MANUALAFF = 1L << 3;
        public const long COPIED = 1L << 4;
        public const long COPIEDAFF = 1L << 5;
        public const long UNDERRANGE = 1L << 6;
        public const long OVERLOADED = 1L << 7;
        public const long BACKGRCORR = 1L << 8;
        public const long BACKGRUNACC = 1L << 9;
        public const long MISSINGB2 = 1L << 10;
        public const long SERIALMEAS = 1L << 11;
        public const long TASKDIFFSER = 1L << 12;
        public const long L1L2DIFFSER = 1L << 13;
        public const long ALLUNDER = 1L << 14;
        public const long NONOISEFL = 1L << 15;
        public const long Y1LTNOISEFL = 1L << 16;
        public const long LEVELY1TL = 1L << 17;
        public const long Y2LTNOISEFL = 1L << 18;
        public const long LEVELY2TL = 1L << 19;
        public const long Y2LTMIN = 1L << 20;
        public const long SLOPEPOINTS = 1L << 21;
        public const long POSSLOPE = 1L << 22;
        public const long REGRESPOINTS = 1L << 23;
        public const long BTLT16 = 1L << 24;
        public const long DIFFGT10PCT = 1L << 25;
        public const long CORRCOEFTS = 1L << 26;
        public const long T30REPBYT20 = 1L << 27;
        public const long VIOLATED6dBRULE = 1L << 28;
        public const long STANDARDDEVIATIONEXCEEDED = 1L << 29;
        public const long NOLFCORRECTION = 1L << 30;
        public const long CORRECTEDVOL = 1L << 31;
        public const long REFCURVEINCREMENTTENTHDB = 1L << 32;

        /// <summary>Flags that make a value unusable: shown red.</summary>
        private const long RedFlags = OVERLOADED | UNDERRANGE | ALLUNDER | POSSLOPE | NONOISEFL | MISSINGB2 | BACKGRUNACC;

        /// <summary>Flags that carry no warning.</summary>
        private const long NoWarningFlags = DATAPRESENT | EXCLUDED | SERIALMEAS | BACKGRCORR | REFCURVEINCREMENTTENTHDB;

        /// <summary>
        /// The code letter of each flag, in the order the messages are listed. The letter picks the
        /// text "BaStatus" + letter ('^' is the adjacent-band rule, whose text takes the dB limit).
        /// </summary>
        private static readonly (long Flag, char Code)[] Codes =
        {
            (OVERLOADED, 'O'), (UNDERRANGE, 'U'), (ALLUNDER, 'A'), (NONOISEFL, 'N'), (POSSLOPE, 'P'),
            (MISSINGB2, 'B'), (BACKGRUNACC, 'b'), (BACKGRCORR, 'c'), (MANUAL, 'M'), (MANUALAFF, 'm'),
            (COPIED, 'C'), (COPIEDAFF, 'k'), (EXCLUDED, 'X'), (SERIALMEAS, 'S'), (TASKDIFFSER, 's'),
            (L1L2DIFFSER, 'L'), (Y1LTNOISEFL, 'y'), (LEVELY1TL, 'Y'), (Y2LTNOISEFL, 'z'), (LEVELY2TL, 'Z'),
            (Y2LTMIN, 'w'), (SLOPEPOINTS, 'e'), (REGRESPOINTS, 'R'), (BTLT16, 'T'), (DIFFGT10PCT, 'D'),
            (CORRCOEFTS, 'r'), (T30REPBYT20, 't'), (VIOLATED6dBRULE, '^'), (STANDARDDEVIATIONEXCEEDED, 'd'),
            (NOLFCORRECTION, 'F'), (CORRECTEDVOL, 'V'), (REFCURVEINCREMENTTENTHDB, 'i'),
        };

        /// <summary>Returns the bits of mask that are set in status (0 when none is).</summary>
        public static long Get(long status, long mask) => status & mask;

        public static void Set(ref long status, long mask) => status |= mask;

        public static void Clr(ref long status, long mask) => status &= ~mask;

        /// <summary>
        /// Rates a status: red when a flag makes the value unusable, yellow when any other
        /// warning flag is set, else Ok.
        /// </summary>
        public static Status EvaluateRTStatus(long status)
        {
            if ((status & RedFlags) != 0)
                return Status.Red;
            if ((status & ~(RedFlags | NoWarningFlags)) != 0)
                return Status.Yellow;
            return Status.Ok;
        }

        /// <summary>Lists the code letter and flag of every flag set in status.</summary>
        public static List<KeyValuePair<char, long>> statusCodes(long status)
        {
            var result = new List<KeyValuePair<char, long>>();
            foreach (var (flag, code) in Codes)
                if ((status & flag) != 0)
                    result.Add(new KeyValuePair<char, long>(code, flag));
            return result;
        }
    }
}
