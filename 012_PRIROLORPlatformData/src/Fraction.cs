using System;
using System.Globalization;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// A ratio of two whole numbers, such as a gearing ratio. Written as "n" or "n/d".
    /// </summary>
    public struct Fraction
    {
        public Fraction(int numerator) : this(numerator, 1)
        {
        }

        public Fraction(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public int Numerator { get; }

        public int Denominator { get; }

        public string ToString(IFormatProvider provider)
        {
            return Denominator == 1
                ? Numerator.ToString(provider)
                : Numerator.ToString(provider) + "/" + Denominator.ToString(provider);
        }

        public override string ToString() => ToString(CultureInfo.CurrentCulture);
    }
}
