/*
 * Converts between doubles and 16-bit dB100 codes, where each step of log10_2 (301) in the code
 * stands for one power of two in the value. TodB100 reads a double's IEEE 754 exponent and top 14
 * fraction bits, binary-searches Tm for the nearest mantissa step, and returns 301·exponent +
 * step. FromdB100 splits a code back into exponent and step and builds the double from Tm with
 * pack. Both share Tm and bias, so FromdB100(0) is 1.0 and TodB100(1.0) is 0.
 */
namespace DORRIBEX.Shared.Core.Models.PostProcessing
{
    /// <summary>
    /// Implements the decibel 100 conversions.
    /// </summary>    
    public class DB100
    {
        /// <summary>
        /// decibel-100 value for a factor of 10
        /// </summary>
        private const short log10_2 = 301;
        /// <summary>
        /// Bias for exponent (10 bits on the left)
        /// </summary>
        private const short bias = 1023;

        /// <summary>
        /// Pack mantissa and exponent into One Word
        /// </summary>
        /// <param name="xrin">Mantissa as a short</param>
        /// <param name="xein">Exponent as a short</param>
        /// <returns>result as double</returns>
        private unsafe static double pack(short xrin, short xein)
        {
            long temp;
            double dVal;

            // The short's top bit becomes the sign. The 0x4000 bit is dropped by the 0x3fff mask
            // because IEEE 754 doubles keep the leading 1 implicit. Tm entries are all below
            // 0x8000, so FromdB100 always produces a positive double.
            long signBit = (xrin & 0x8000);
            long a = xein & 0x07ff; //to not be signed extended
            long b = xrin & 0x3fff;

            // The exponent goes to bits 52-62 and the 14 mantissa bits to bits 38-51, the top of
            // the 52-bit fraction; the lower 38 fraction bits stay zero.
            temp = (signBit << 48) | (a << 52) | (b << 38);
            // The pointer cast reinterprets the 64 bits as a double without numeric conversion,
            // which is why the method is unsafe.
            double* pDouble = (double*)&temp;
            double* pDval = &dVal;
            *pDval = *pDouble;

            return dVal;
        }

        /// <summary>
        /// dB100 to format float value.
        /// Binary integer redundancy code.
        /// </summary>
        /// <param name="x">A value in dB100 format</param>
        /// <returns>floating point value</returns>
        public static double FromdB100(short x)
        {
            short aux;
            // Integer division truncates toward zero, so for negative codes the remainder can be
            // negative and is corrected below to floor division. For x = -100 this gives xe = 0
            // and xm = -100, corrected to xm = 201 and xe = -1; for x = 1000 it gives xe = 3 and
            // xm = 97.
            short xe = (short)(x / log10_2);
            short xm = (short)(x - xe * log10_2);

            if (xm < 0)
            {
                xm += log10_2;
                xe--;
            }
            aux = DB100.Tm[xm];
            // Adds the IEEE 754 double exponent bias; short codes give xe from -109 to 108, well
            // inside the 11-bit field.
            xe += bias;
            return pack(aux, xe); //16 bit implementation
        }

        /// <summary>
        /// Mantissa (14 bits on the right) of a multi-byte word.
        /// </summary>
        /// <param name="x">the number</param>
        /// <returns>A mantissa</returns>
        private unsafe static short mantissa(double x)
        {
            long l;
            short mant;

            // The sign bit is ignored, so a negative input gives the same mantissa as its absolute
            // value.
            long* lp = (long*)&x;
            l = *lp;

            // Keeps the top 14 fraction bits and restores the implicit leading 1 as 0x4000, giving
            // 0x4000 to 0x7fff on Tm's scale; lower bits are truncated.
            mant = (short)(0x4000L | ((l >> 38) & 0x3fffL));

            return mant;
        }

        /// <summary>
        /// Exponent (10 bits on the left) of a multi-byte word
        /// </summary>
        /// <param name="x">the number</param>
        /// <returns>An exponent</returns>
        private unsafe static short exponent(double x)
        {
            long l;
            short exp;

            long* lp = (long*)&x;
            l = *lp;

            // Zero and subnormal inputs have field 0 and return -1023, while infinities and NaN
            // have 0x7ff and return 1024; TodB100 saturates both.
            exp = (short)((l >> 52) & 0x07ffL);

            return (short)(exp - bias);
        }

        /// <summary>
        /// Converts a value to dB100, manipulate exponent and mantissa.
        /// </summary>
        /// <param name="x">A float value</param>
        /// <returns>value on DB100 format</returns>
        public static short TodB100(double x)
        {
            short xe;
            short d100;
            short mant = mantissa(x);
            xe = exponent(x);

            short m1;
            // Binary search over Tm indices 0 to 300, which relies on Tm being in ascending order.
            int mlow = 0, mhigh = 300;
            int mmed = (mhigh >> 1); /* Mid-point */
            while (mlow <= mhigh)
            {
                m1 = Tm[mmed];
                if (mant < m1) mhigh = mmed - 1;
                else if (mant > m1) mlow = mmed + 1;
                else
                {
                    mhigh = mmed - 1;
                    mlow = mmed + 1;
                }
                // On an exact match both bounds step past mmed, so the recomputed mid-point is
                // mmed again. Otherwise the loop ends with mmed = mhigh, the largest index whose
                // entry is below mant; mant is never below Tm[0] = 16384, so that index is at
                // least 0.
                mmed = (mlow + mhigh) >> 1;
            }
            if (mmed < 300)
            {
                // Rounds to the nearer neighbouring entry, with ties going up.
                if (mant - Tm[mmed] >= Tm[mmed + 1] - mant) mmed++;
            }
            else if (mant - Tm[mmed] >= Tm[0] + Tm[0] - mant)
            {
                // Past the top entry the next step is twice Tm[0], the first mantissa of the next
                // power of two, so rounding up carries into the exponent.
                xe += 1;
                mmed = 0;
            }

            // Clamps the exponent to -108..108 with step 0 at the ends, so results stay between
            // -32508 and 32508.
            if (xe < -108)
            {
                xe = -108;  //Saturates
                mmed = 0;
            }
            else if (xe >= 108)
            {
                xe = 108; //Saturates
                mmed = 0;
            }
            // Example: 2.0 has exponent 1 and mantissa 16384, an exact match at index 0, giving
            // 301.
            d100 = (short)(log10_2 * xe + mmed);

            return d100;
        }

        /// <summary>
        /// >= 0x4000 and &lt; 0x8000 mantissa
        /// </summary>
        private static short[] Tm ={
                              16384,  16422,  16460,  16498,  16536,  16574,  16612,  16650,
                              16689,  16727,  16766,  16804,  16843,  16882,  16921,  16960,
                              16999,  17038,  17077,  17117,  17156,  17196,  17235,  17275,
                              17315,  17355,  17395,  17435,  17475,  17515,  17556,  17596,
                              17637,  17677,  17718,  17759,  17800,  17841,  17882,  17923,
                              17965,  18006,  18048,  18089,  18131,  18173,  18215,  18257,
                              18299,  18341,  18383,  18426,  18468,  18511,  18553,  18596,
                              18639,  18682,  18725,  18768,  18811,  18855,  18898,  18942,
                              18985,  19029,  19073,  19117,  19161,  19205,  19250,  19294,
                              19338,  19383,  19428,  19472,  19517,  19562,  19607,  19653,
                              19698,  19743,  19789,  19834,  19880,  19926,  19972,  20018, 
                              20064,  20110,  20157,  20203,  20250,  20296,  20343,  20390, 
                              20437,  20484,  20531,  20579,  20626,  20674,  20721,  20769, 
                              20817,  20865,  20913,  20961,  21010,  21058,  21107,  21155, 
                              21204,  21253,  21302,  21351,  21400,  21450,  21499,  21549, 
                              21598,  21648,  21698,  21748,  21798,  21848,  21899,  21949, 
                              22000,  22051,  22101,  22152,  22203,  22255,  22306,  22357, 
                              22409,  22461,  22512,  22564,  22616,  22668,  22721,  22773, 
                              22825,  22878,  22931,  22984,  23037,  23090,  23143,  23196, 
                              23250,  23303,  23357,  23411,  23465,  23519,  23573,  23628, 
                              23682,  23737,  23791,  23846,  23901,  23956,  24012,  24067, 
                              24122,  24178,  24234,  24290,  24346,  24402,  24458,  24514, 
                              24571,  24627,  24684,  24741,  24798,  24855,  24913,  24970, 
                              25028,  25085,  25143,  25201,  25259,  25317,  25376,  25434,
                              25493,  25552,  25611,  25670,  25729,  25788,  25848,  25907, 
                              25967,  26027,  26087,  26147,  26207,  26268,  26328,  26389,
                              26450,  26511,  26572,  26633,  26694,  26756,  26818,  26879, 
                              26941,  27003,  27066,  27128,  27191,  27253,  27316,  27379, 
                              27442,  27506,  27569,  27632,  27696,  27760,  27824,  27888, 
                              27952,  28017,  28081,  28146,  28211,  28276,  28341,  28407, 
                              28472,  28538,  28604,  28669,  28736,  28802,  28868,  28935, 
                              29001,  29068,  29135,  29202,  29270,  29337,  29405,  29473, 
                              29541,  29609,  29677,  29745,  29814,  29883,  29952,  30021, 
                              30090,  30159,  30229,  30298,  30368,  30438,  30508,  30579, 
                              30649,  30720,  30791,  30862,  30933,  31004,  31076,  31147, 
                              31219,  31291,  31363,  31435,  31508,  31581,  31653,  31726, 
                              31799,  31873,  31946,  32020,  32094,  32168,  32242,  32316, 
                              32391,  32465,  32540,  32615,  32690
                               };
    }
}
