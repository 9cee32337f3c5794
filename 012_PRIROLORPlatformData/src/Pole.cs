/*
 * Wraps one complex number as a pole of a damped oscillation: the real part is read as damping and
 * the imaginary part as an angular frequency in rad/s. Constructors build that value either from
 * raw parts or from a damping percentage and a frequency in Hz. The properties convert it back
 * into Hz, angular frequency and damping percent. Equality, ordering, parsing and formatting all
 * go to the wrapped Complex, so a Pole compares, sorts and prints exactly as its complex value
 * does.
 */
using System;
using PRIROLOR.Platform.Data.Peltavel;
using System.Globalization;

namespace PRIROLOR.Platform.Data
{
    [Serializable]
    public struct Pole : IComparable, IFormattable, IEquatable<Pole>, IComparable<Pole>
    {
        private const string version = "1";

        #region Constructors

        public Pole(Complex complex)
        {
            m_complex = complex;
        }

        /// <summary>
        /// The real part is set to damping and the imaginary part to omegaD, with no unit
        /// conversion.
        /// </summary>
        public Pole(double damping, double omegaD)
        {
            m_complex = new Complex(damping, omegaD);

        }

        /// <summary>
        /// Multiplying by sign makes OmegaN non-negative, and sign is applied again to the
        /// imaginary part, so a negative frequency gives the pole below the real axis. Example: 10
        /// percent and 1 Hz give OmegaN 6.2832, a real part of -0.6283 and an imaginary part of
        /// sqrt(39.478 - 0.395) = 6.2517.
        /// </summary>
        public Pole(double dampingPercent, double undampedFrequency, PoleCreationOption createOption)
        {
            double sign;
            if (undampedFrequency < 0)
                sign = -1;
            else
                sign = +1;
            double OmegaN = undampedFrequency * sign * 2 * Math.PI;
            double damping = 0;
            // omegaD holds the real part, -zeta times OmegaN, and damping holds the imaginary
            // part, in the order passed to Complex at the end.
            double omegaD = OmegaN * dampingPercent / -100;
            switch (createOption)
            {
                case PoleCreationOption.DampingPercentAndUndampedNaturalFrequency:
                    //(-omegaN * zeta) +/- i * omegaN * sqrt (zeta*zeta-1)
                    if (dampingPercent < 100)
                    {
                        // This only runs below 100 percent. At 100 percent or more, damping stays
                        // 0, which leaves a pole on the real axis at -zeta times OmegaN.
                        damping = Math.Sqrt(OmegaN * OmegaN - omegaD * omegaD) * sign;
                    }
                    break;
                // Any other creation option gives the zero pole and skips everything after the
                // switch.
                default:
                    m_complex = new Complex(0, 0);
                    return;
            }
            // A zero frequency makes OmegaN 0, so the real part above would be 0 whatever the
            // damping. Instead it becomes -dampingPercent/100; for example, 50 percent gives -0.5.
            if (Math.Abs(undampedFrequency) < double.Epsilon)
            {
                omegaD = dampingPercent / -100;
            }
            m_complex = new Complex(omegaD, damping);
        }

        /// <summary>
        /// Only the imaginary part is set, so the result is an undamped pole.
        /// </summary>
        public Pole(double omegaD)
        {
            m_complex = new Complex(0, omegaD);
        }

        #endregion Constructors

        #region Implicit operators

        public static implicit operator Pole(Complex complex)
        {
            return new Pole(complex);
        }

        /// <summary>
        /// A plain number converts to an undamped pole with that imaginary part.
        /// </summary>
        public static implicit operator Pole(double omegaD)
        {
            return new Pole(omegaD);
        }

        #endregion Implicit operators

        #region Equals, GetHash, etc.

        public override bool Equals(object obj)
        {
            if (obj is Pole)
            {
                return ((Pole)obj).m_complex == m_complex;
            }
            else
                return false;
        }

        /// <summary>
        /// XOR is symmetric, so two poles with their real and imaginary values swapped get the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
        {
            return m_complex.Real.GetHashCode() ^ m_complex.Imag.GetHashCode();
        }

        public string ToString(string format)
        {
            return this.ToString(format, CultureInfo.CurrentCulture);
        }

        public string ToString(IFormatProvider provider)
        {
            return this.ToString("G", provider);
        }

        public override string ToString()
        {
            return this.ToString("G", CultureInfo.CurrentCulture);
        }
        #endregion Equals, GetHash, etc.

        #region Properties

        public Complex Complex
        {
            get { return m_complex; }
            set { m_complex = value; }
        }

        /// <summary>
        /// The conjugate flips the sign of the imaginary part, so the pole built from -1 Hz is the
        /// conjugate of the one built from 1 Hz.
        /// </summary>
        public Pole Conjugate
        {
            get { return new Pole(m_complex.Conjugate); }
        }

        /// <summary>
        /// Magnitude is divided by 2π and given the sign of the imaginary part. For the 10 percent,
        /// 1 Hz pole, Magnitude is 2π, so this returns 1. A pole whose imaginary part is within
        /// double.Epsilon of 0 returns that imaginary value, even when its real part is large.
        /// </summary>
        public double UndampedFrequency
        {
            get
            {
                if (Math.Abs(m_complex.Imag) > double.Epsilon)
                {
                    if (m_complex.Imag < 0)
                        return m_complex.Magnitude / (-2 * Math.PI);
                    else
                        return m_complex.Magnitude / (2 * Math.PI);
                }
                else
                {
                    return m_complex.Imag;
                }
            }
        }

        /// <summary>
        /// Converts between Hz and rad/s on the imaginary part only; setting 1 stores 6.2832 and
        /// leaves damping unchanged.
        /// </summary>
        public double DampedFrequency
        {
            get
            {
                return m_complex.Imag / (2 * Math.PI);
            }
            set
            {
                m_complex.Imag = (value * 2 * Math.PI);
            }
        }

        /// <summary>
        /// Unlike UndampedFrequency, this carries no sign: it returns Magnitude even when the
        /// imaginary part is negative.
        /// </summary>
        public double OmegaN
        {
            get
            {
                if (Math.Abs(m_complex.Imag) > double.Epsilon)
                    return m_complex.Magnitude;
                else
                    return m_complex.Imag;
            }
        }

        public double OmegaD
        {
            get
            {
                return m_complex.Imag;
            }
            set
            {
                m_complex.Imag = value;
            }
        }

        /// <summary>
        /// Damping and the setters of OmegaD and DampedFrequency change the wrapped value in place.
        /// </summary>
        public double Damping
        {
            get { return m_complex.Real; }
            set { m_complex.Real = value; }
        }

        /// <summary>
        /// Inverts the constructor. For the pole above, -100 * -0.6283 / 6.2832 gives 10. Poles
        /// without an imaginary part read as 0 when the real part is near zero and as 100
        /// otherwise, so a pole built with 150 percent reads back as 100.
        /// </summary>
        public double DampingPercent
        {
            get
            {
                if (OmegaN > double.Epsilon)
                    return -100 * m_complex.Real / OmegaN;
                else if (Math.Abs(m_complex.Real) < 1e-10)
                    return 0;
                else
                    return +100;
            }
        }
        #endregion Properties

        #region Operators

        public static bool operator ==(Pole operand1, Pole operand2)
        {
            return operand1.m_complex == operand2.m_complex;
        }

        public static bool operator !=(Pole operand1, Pole operand2)
        {
            return operand1.m_complex != operand2.m_complex;
        }

        #endregion Operators

        #region Parse and to string

        public static Pole Parse(string text)
        {
            return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite |
                               NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite,
                         CultureInfo.CurrentCulture.NumberFormat);
        }
        public static Pole Parse(string text, IFormatProvider provider)
        {
            return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite |
                               NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite,
                         provider);
        }

        public static Pole Parse(string text, NumberStyles style)
        {
            return Parse(text, style, CultureInfo.CurrentCulture.NumberFormat);
        }
        /// <summary>
        /// Accepts whatever text Complex.Parse accepts; the other overloads fill in the default
        /// styles and the current culture.
        /// </summary>
        public static Pole Parse(string text, NumberStyles style, IFormatProvider provider)
        {
            return new Pole(Complex.Parse(text, style, provider));
        }
        #endregion Parse and to string

        #region IComparable Members

        /// <summary>
        /// Compares two Pole instances.
        /// </summary>
        /// <param name="obj">A object of type Pole.</param>
        /// <returns>
        /// Less than zero means that this instance is earlier than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is later than value.</returns>
        public int CompareTo(object obj)
        {
            // Anything that is not a Pole ends in an ArgumentException.
            if (obj is Pole)
                return CompareTo((Pole)obj);

            throw new ArgumentException(string.Format("Is not of type Pole, but {0}", obj.GetType()), "obj");
        }

        /// <summary>
        /// All the ToString overloads end here, defaulting to "G" and the current culture.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return m_complex.ToString(format, formatProvider);
        }

        #endregion IComparable Members

        #region IEquatable<Pole> Members

        public bool Equals(Pole other)
        {
            return m_complex.Equals(other.m_complex);
        }

        #endregion IEquatable<Pole> Members

        #region IComparable<Pole> Members

        /// <summary>
        /// Compares two Pole instances.
        /// </summary>
        /// <param name="other">Object to compare with.</param>
        /// <returns>
        /// Less than zero means that this instance is earlier than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is later than value.</returns>
        public int CompareTo(Pole other)
        {
            // The order is the one Complex defines, not an order by frequency or damping.
            return m_complex.CompareTo(other.m_complex);
        }

        #endregion IComparable<Pole> Members

        #region Preserve it's a struct

        private Complex m_complex;

        #endregion
    }
}
