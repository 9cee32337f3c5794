using System;
using System.Globalization;
namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Single-precision complex value with mutable real and imaginary parts. Arithmetic stays in
    /// float, while the polar and transcendental helpers compute in double and narrow the result
    /// back to float.
    /// </summary>
    [Serializable()]
    public struct ComplexSingle : IComparable, IFormattable, IEquatable<ComplexSingle>, IComparable<ComplexSingle>
    {
        private const string version = "1";
        private float m_real;
        private float m_imaginary;


        #region Constructors
        public ComplexSingle(float real, float imaginary)
        {
            m_real = real;
            m_imaginary = imaginary;
        }
        public ComplexSingle(float real)
        {
            this.m_real = real;
            this.m_imaginary = 0.0F;
        }

        /// <summary>
        /// Phase is in radians. Example: magnitude 2 and phase π/2 give roughly (0, 2), with a tiny
        /// real residue from float rounding of cos(π/2).
        /// </summary>
        public static ComplexSingle FromPolar(double magnitude, double phase)
        {
            return new ComplexSingle((float)(magnitude * Math.Cos(phase)), (float)(magnitude * Math.Sin(phase)));
        }

        /// <summary>
        /// Same as FromPolar with magnitude 1, so the result lies on the unit circle.
        /// </summary>
        public static ComplexSingle UnitVector(double phase)
        {
            return new ComplexSingle((float)(Math.Cos(phase)), (float)(Math.Sin(phase)));
        }

        #endregion

        #region Properties
        public float Real
        {
            get
            {
                return m_real;
            }
            set
            {
                m_real = value;
            }
        }

        public float Imag
        {
            get
            {
                return m_imaginary;
            }
            set
            {
                m_imaginary = value;
            }
        }
        /// <summary>
        /// Calculates the magnitude.
        /// </summary>
        public float Magnitude
        {
            get
            {
                // The squares are summed in float before the widening to double, so parts above
                // about 1.8e19 overflow to infinity even though the true magnitude fits.
                return (float)(Math.Sqrt(m_real * m_real + m_imaginary * m_imaginary));
            }
        }

        public float Phase
        {
            get
            {
                // Atan2 gives radians in [-π, π]. Zero gives 0, and the signs of both parts choose
                // the quadrant.
                return (float)Math.Atan2(m_imaginary, m_real);
            }
        }

        /// <summary>
        /// Calculates the phase in degrees.
        /// </summary>
        public float PhaseDegrees
        {
            get
            {
                // Example: a phase of π/2 gives 90 degrees. The range is [-180, 180].
                return (float)(180.0 * (Phase / Math.PI));
            }
        }

        /// <summary>
        /// Calculates the power (squared magnitude).
        /// </summary>
        public float Power
        {
            get
            {
                // Same sum as Magnitude without the square root, so comparisons that use it need
                // no Sqrt.
                return m_real * m_real + m_imaginary * m_imaginary;
            }
        }

        public ComplexSingle Square
        {
            get
            {
                // (a+bi)² = (a²-b²) + 2abi. Example: (1+2i)² = -3+4i.
                return new ComplexSingle(m_real * m_real - (m_imaginary * m_imaginary), 2.0F * m_real * m_imaginary);
            }
        }

        /// <summary>
        /// Principal root: half the phase and the root of the magnitude. Example: -4 has phase π
        /// and magnitude 4, giving about 0+2i. The result's phase lies in [-π/2, π/2].
        /// </summary>
        public ComplexSingle SquareRoot
        {
            get
            {
                double r = Math.Sqrt(Magnitude);
                double theta = Phase / 2.0F;
                return FromPolar(r, theta);
            }
        }

        /// <summary>
        /// Gives a value whose magnitude is squared and whose phase is unchanged. Example: 3+4i
        /// (magnitude 5) becomes 15+20i (magnitude 25).
        /// </summary>
        public ComplexSingle SquareMagnitudeKeepPhase
        {
            get
            {
                // Pure imaginary and pure real inputs are handled exactly, without trigonometry,
                // so no rounding residue shows up in the zero part.
                if (this.m_real == 0.0F)
                {
                    if (this.m_imaginary >= 0.0F)
                    {
                        return new ComplexSingle(0.0F, this.m_imaginary * this.m_imaginary);
                    }
                    else
                    {
                        return new ComplexSingle(0.0F, -this.m_imaginary * this.m_imaginary);
                    }
                }
                else if (this.m_imaginary == 0.0F)
                {
                    if (this.m_real >= 0.0F)
                    {
                        return new ComplexSingle(this.m_real * this.m_real, 0.0F);
                    }
                    else
                    {
                        return new ComplexSingle(-this.m_real * this.m_real, 0.0F);
                    }
                }

                else
                {
                    // General case: it rebuilds the value from Power along the original direction.
                    double theta = Math.Atan2(this.m_imaginary, this.m_real);

                    return new ComplexSingle((float)(this.Power * Math.Cos(theta)),
                        (float)(this.Power * Math.Sin(theta)));
                }
            }
        }

        /// <summary>
        /// Gives a value whose magnitude is the square root and whose phase is unchanged. Unlike
        /// SquareRoot, the phase is not halved. Example: -4 becomes -2, not 2i.
        /// </summary>
        public ComplexSingle SquareRootMagnitudeKeepPhase
        {
            get
            {
                // The axis cases keep the sign and return an exact zero for the other part.
                if (this.m_real == 0.0F)
                {
                    if (this.m_imaginary >= 0.0F)
                    {
                        return new ComplexSingle(0, (float)(Math.Sqrt(Math.Abs(this.m_imaginary))));
                    }
                    else
                    {
                        return new ComplexSingle(0, -(float)(Math.Sqrt(Math.Abs(this.m_imaginary))));
                    }
                }
                else if (this.m_imaginary == 0.0F)
                {
                    if (this.m_real >= 0.0F)
                    {
                        return new ComplexSingle((float)(Math.Sqrt(Math.Abs(this.m_real))), 0);
                    }
                    else
                    {
                        return new ComplexSingle(-(float)(Math.Sqrt(Math.Abs(this.m_real))), 0);
                    }
                }

                else
                {
                    double theta = Math.Atan2(this.m_imaginary, this.m_real);
                    // Square root of Magnitude, so the new magnitude is |z|^0.5.
                    double r = Math.Sqrt(this.Magnitude);

                    return new ComplexSingle((float)(r * Math.Cos(theta)),
                        (float)(r * Math.Sin(theta)));
                }
            }
        }

        public ComplexSingle Conjugate
        {
            get
            {
                return new ComplexSingle(m_real, -m_imaginary);
            }

        }

        #endregion

        #region Static Properties
        /// <summary>
        /// These static readonly fields are copies. Mutating Real or Imag on a copied value leaves
        /// these instances unchanged.
        /// </summary>
        public static readonly ComplexSingle I = new ComplexSingle(0.0F, 1.0F);
        public static readonly ComplexSingle Zero = new ComplexSingle(0.0F, 0.0F);
        public static readonly ComplexSingle NaN = new ComplexSingle(Single.NaN, Single.NaN);
        #endregion

        #region Methods
        /// <summary>
        /// True if either part is NaN. Use this test, because == against NaN is always false.
        /// </summary>
        public static bool IsNaN(ComplexSingle number)
        {
            return (Single.IsNaN(number.Real) || Single.IsNaN(number.Imag));
        }

        #endregion
        #region Operators

        /// <summary>
        /// Converts a real number to a ComplexSingle with a zero imaginary part.
        /// </summary>
        /// <param name="real">A real number.</param>
        /// <returns>A ComplexSingle.</returns>
        public static implicit operator ComplexSingle(float real)
        {
            return new ComplexSingle(real);
        }

        /// <summary>
        /// Converts a ComplexSingle to a Complex.
        /// </summary>
        /// <param name="complex">A ComplexSingle.</param>
        /// <returns>A Complex.</returns>
        public static implicit operator Complex(ComplexSingle complex)
        {
            // Widening conversion. Every float is exactly representable in double, so nothing is
            // lost.
            return new Complex(complex.m_real, complex.m_imaginary);
        }

        /// <summary>
        /// Converts a Complex object to a ComplexSingle.
        /// </summary>
        /// <param name="complex">A Complex.</param>
        /// <returns>A ComplexSingle.</returns>
        public static explicit operator ComplexSingle(Complex complex)
        {
            // Narrowing conversion. Precision is lost, and parts beyond the float range become
            // infinity.
            return new ComplexSingle((float)complex.Real, (float)complex.Imag);
        }

        /// <summary>
        /// Unary plus returns a widened Complex rather than a ComplexSingle. Plus further down
        /// returns the value unchanged.
        /// </summary>
        public static Complex operator +(ComplexSingle operand)
        {
            return (Complex)(operand);
        }

        public static ComplexSingle operator -(ComplexSingle operand)
        {
            return new ComplexSingle(-operand.m_real, -operand.m_imaginary);
        }

        public static ComplexSingle operator +(ComplexSingle operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1.m_real + operand2.m_real, operand1.m_imaginary + operand2.m_imaginary);
        }

        public static ComplexSingle operator +(ComplexSingle operand1, float operand2)
        {
            return new ComplexSingle(operand1.m_real + operand2, operand1.m_imaginary);
        }

        public static ComplexSingle operator +(float operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1 + operand2.m_real, operand2.m_imaginary);
        }

        public static ComplexSingle operator -(ComplexSingle operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1.m_real - operand2.m_real, operand1.m_imaginary - operand2.m_imaginary);
        }

        public static ComplexSingle operator -(ComplexSingle operand1, float operand2)
        {
            return new ComplexSingle(operand1.m_real - operand2, operand1.m_imaginary);
        }

        public static ComplexSingle operator -(float operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1 - operand2.m_real, -operand2.m_imaginary);
        }

        public static ComplexSingle operator *(ComplexSingle operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1.m_real * operand2.m_real - operand1.m_imaginary * operand2.m_imaginary,
                                       operand1.m_real * operand2.m_imaginary + operand1.m_imaginary * operand2.m_real);
        }

        public static ComplexSingle operator *(ComplexSingle operand1, float operand2)
        {
            return new ComplexSingle(operand1.m_real * operand2, operand1.m_imaginary * operand2);
        }

        public static ComplexSingle operator *(float operand1, ComplexSingle operand2)
        {
            return new ComplexSingle(operand1 * operand2.m_real, operand1 * operand2.m_imaginary);
        }

        /// <summary>
        /// Multiplies by the conjugate and divides by |b|². A zero divisor makes den 0, which
        /// yields NaN or infinity instead of throwing.
        /// </summary>
        public static ComplexSingle operator /(ComplexSingle operand1, ComplexSingle operand2)
        {

            // Summed in float, so a divisor with parts above about 1.8e19 makes den infinite and
            // the quotient collapses to zero or NaN.
            float den = operand2.m_real * operand2.m_real + operand2.m_imaginary * operand2.m_imaginary;

            return new ComplexSingle((operand1.m_real * operand2.m_real + operand1.m_imaginary * operand2.m_imaginary) / den,
                                       (operand1.m_imaginary * operand2.m_real - operand1.m_real * operand2.m_imaginary) / den);
        }

        public static ComplexSingle operator /(ComplexSingle operand1, float operand2)
        {
            return new ComplexSingle(operand1.m_real / operand2, operand1.m_imaginary / operand2);
        }

        /// <summary>
        /// The real operand is promoted to a complex with zero imaginary part, and the complex
        /// division is reused.
        /// </summary>
        public static ComplexSingle operator /(float operand1, ComplexSingle operand2)
        {
            ComplexSingle complex1 = new ComplexSingle(operand1);
            return complex1 / operand2;
        }

        // unary plus
        public static ComplexSingle Plus(ComplexSingle operand)
        {
            return operand;
        }
        // unary negation operator
        public static ComplexSingle Negate(ComplexSingle operand)
        {
            return -operand;
        }

        public static ComplexSingle Add(ComplexSingle operand1, ComplexSingle operand2)
        {
            return operand1 + operand2;
        }

        public static ComplexSingle Add(ComplexSingle operand1, float operand2)
        {
            return operand1 + operand2;
        }

        public static ComplexSingle Add(float operand1, ComplexSingle operand2)
        {
            return operand1 + operand2;
        }

        public static ComplexSingle Subtract(ComplexSingle operand1, ComplexSingle operand2)
        {
            return operand1 - operand2;
        }

        public static ComplexSingle Subtract(ComplexSingle operand1, float operand2)
        {
            return operand1 - operand2;
        }

        public static ComplexSingle Subtract(float operand1, ComplexSingle operand2)
        {
            return operand1 - operand2;
        }

        public static ComplexSingle Multiply(ComplexSingle operand1, ComplexSingle operand2)
        {
            return operand1 * operand2;
        }

        public static ComplexSingle Multiply(ComplexSingle operand1, float operand2)
        {
            return operand1 * operand2;
        }

        public static ComplexSingle Multiply(float operand1, ComplexSingle operand2)
        {
            return operand1 * operand2;
        }

        public static ComplexSingle Divide(ComplexSingle operand1, ComplexSingle operand2)
        {
            return operand1 / operand2;
        }

        public static ComplexSingle Divide(ComplexSingle operand1, float operand2)
        {
            return operand1 / operand2;
        }

        public static ComplexSingle Divide(float operand1, ComplexSingle operand2)
        {
            return operand1 / operand2;
        }

        /// <summary>
        /// e^(a+bi) = e^a(cos b + i sin b). Example: Exp(iπ) is about -1.
        /// </summary>
        public static ComplexSingle Exp(ComplexSingle operand)
        {
            return new ComplexSingle((float)(Math.Exp(operand.m_real) * Math.Cos(operand.m_imaginary)),
                                     (float)(Math.Exp(operand.m_real) * Math.Sin(operand.m_imaginary)));
        }

        /// <summary>
        /// IEEE comparison: NaN parts are never equal, and +0 equals -0. Equals(ComplexSingle)
        /// differs here, because float.Equals treats NaN as equal to NaN.
        /// </summary>
        public static bool operator ==(ComplexSingle operand1, ComplexSingle operand2)
        {
            return (operand1.m_real == operand2.m_real && operand1.m_imaginary == operand2.m_imaginary);
        }

        public static bool operator !=(ComplexSingle operand1, ComplexSingle operand2)
        {
            return (operand1.m_real != operand2.m_real || operand1.m_imaginary != operand2.m_imaginary);
        }
        #endregion
        #region Overrides

        public override bool Equals(object obj)
        {
            if (obj is ComplexSingle)
            {
                ComplexSingle c = (ComplexSingle)obj;
                // Same IEEE semantics as ==, so a boxed NaN is not equal to itself. The typed
                // Equals overload behaves differently.
                return c.m_real == m_real && c.m_imaginary == m_imaginary;

            }
            return false;
        }

        public override int GetHashCode()
        {
            // With XOR, swapping the real and imaginary parts gives the same hash, so a+bi and
            // b+ai collide.
            return m_real.GetHashCode() ^ m_imaginary.GetHashCode();
        }

        public override string ToString()
        {
            return ToString("G", CultureInfo.CurrentCulture);
        }


        /// <summary>
        /// Output is "a + bi" or "a - bi", with the sign taken out of the imaginary part so Parse
        /// can split it. A NaN imaginary part fails the &gt;= test and goes to the minus branch.
        /// </summary>
        public string ToString(string format, IFormatProvider provider)
        {
            if (m_imaginary >= 0.0F)
                return m_real.ToString(format, provider) + " + " + m_imaginary.ToString(format, provider) + "i";
            else
                return m_real.ToString(format, provider) + " - " + (-m_imaginary).ToString(format, provider) + "i";
        }

        public string ToString(string format)
        {
            return ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        }

        public string ToString(IFormatProvider provider)
        {
            return ToString("G", provider);
        }
        #endregion
        #region Parsing

        public static ComplexSingle Parse(string text)
        {
            // Float plus AllowThousands lets the group separator of the current culture appear
            // inside either part.
            return Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo);
        }

        /// <summary>
        /// Parses a string with a specific format provider to obtain a Complex object. 
        /// </summary>
        /// <param name="text">Represents the Complex data to be parsed.</param>
        /// <param name="provider">An object that supplies culture-specific formatting information on text.</param>
        /// <returns>A Complex instance equalavalent to the value indicated in the text parameter.</returns>
        public static ComplexSingle Parse(string text, IFormatProvider provider)
        {
            return ComplexSingle.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, provider);
        }

        /// <summary>
        /// Parses text with a combination of style to obtain a Complex object. 
        /// </summary>
        /// <param name="text">Represents the Complex data to be parsed.</param>
        /// <param name="style">a combination of bit flags that characterize the permitted format of text.</param>
        /// <returns>A Complex instance equalavalent to the value indicated in the text parameter.</returns>
        public static ComplexSingle Parse(string text, NumberStyles style)
        {
            return Parse(text, style, NumberFormatInfo.CurrentInfo);
        }

        /// <summary>
        /// Converts an indicated string value to an equivalent Complex value, 
        /// using provided style and culture-specific formatting information.
        /// </summary>
        /// <param name="text">a string that contains a complex number</param>
        /// <param name="style">a combination of bit flags that characterize the permitted format of text.</param>
        /// <param name="provider">an object that supplies culture-specific formatting information about text.</param>
        /// <returns>a ComplexSingle value that is equivalent to the complex number represented by text.</returns>
        /// <exception cref="FormatException">text does not contain a valid string representation of a complex number.</exception>
        public static ComplexSingle Parse(string text, NumberStyles style, IFormatProvider provider)
        {
            if (text == null)
                throw new ArgumentNullException("text");


            // A single trailing 'i' marks the imaginary form. Without it, the whole text is parsed
            // as a real number.
            string textTrimmed = text.Trim();

            if (textTrimmed.Length == 0)
                throw new FormatException("text is empty");


            // The check is case-sensitive, so "3+4I" is parsed as a real number and fails.
            if (!textTrimmed.EndsWith("i"))
            {
                // must be only the real part
                float real = Single.Parse(textTrimmed, style, provider);
                return new ComplexSingle(real);
            }
            else
            {

                // cut off i
                textTrimmed = textTrimmed.Substring(0, textTrimmed.Length - 1);

                // The search starts after index 0, so a leading sign on the real part is never
                // taken as the separator. A '+' takes priority over a '-'.
                int imagPos = FindImagPosition(textTrimmed, true);
                // FindImagPosition returns -1 when nothing is found, so any positive index means a
                // '+' separator.
                bool positiveImagPart = imagPos > 0;

                if (!positiveImagPart)
                    imagPos = FindImagPosition(textTrimmed, false);

                if (imagPos == -1)
                    throw new FormatException("Invalid format for complex number");

                // The separator and any spaces around it are dropped. The style must allow white
                // space, as Float does, for "1 + 2" to parse. The form "4i" with no real part has
                // no separator and throws.
                float rpart = Single.Parse(textTrimmed.Substring(0, imagPos), style, provider);
                float ipart = Single.Parse(textTrimmed.Substring(imagPos + 1), style, provider);

                // The sign was consumed as the separator, so a '-' separator is reapplied here.
                return new ComplexSingle(rpart, positiveImagPart ? ipart : -ipart);
            }

        }

        /// <summary>
        /// Find the position of either the positive or the negative part of the imaginary number.
        /// </summary>
        /// <param name="s">the string of the imaginary number</param>
        /// <param name="lookForPositiveImagPart">true to look for the positive imaginary part of the string, false to look for the negative part.</param>
        /// <returns>The position of the positive or negative imaginary sign.</returns>
        private static int FindImagPosition(string s, bool lookForPositiveImagPart)
        {
            // The search starts at index 1 and skips signs that follow 'e' or 'E', so exponents
            // such as "1e-5" are not split. Returns -1 when no other sign exists.
            char signToLookFor = lookForPositiveImagPart ? '+' : '-';

            int imagPosition = 0;
            while (imagPosition >= 0)
            {
                imagPosition = s.IndexOf(signToLookFor, imagPosition + 1);

                if (imagPosition > 0)
                {
                    // now access char before the found position
                    // (-1 because of index that starts with zero
                    //  -1 because now accessing char before), and check that it isnt equal to "E" or "e" 
                    if (s[imagPosition - 1] != 'e')
                        if (s[imagPosition - 1] != 'E')
                            break;
                }
            }

            return imagPosition;
        }

        #endregion

        #region IEquatable<Complex> Members
        /// <summary>
        /// Returns a value indicating whether this instance is equal to another ComplexSingle.
        /// </summary>
        /// <param name="other">A ComplexSingle to compare with this instance.</param>
        /// <returns>true if other equals the value of this instance; otherwise, false.</returns>
        public bool Equals(ComplexSingle other)
        {
            return (m_real.Equals(other.m_real) && m_imaginary.Equals(other.m_imaginary));
        }
        #endregion

        #region IComparable Members
        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>A signed number indicating the relative values of this instance and the obj parameter.</returns>
        public int CompareTo(object obj)
        {
            // A null obj fails the type test, and obj.GetType() then throws NullReferenceException
            // instead of ArgumentException.
            if (obj is ComplexSingle)
                return CompareTo((ComplexSingle)obj);
            else
                throw new ArgumentException(string.Format("Is not of type ComplexSingle, but {0}", obj.GetType()),
                    "obj");
        }
        #endregion
        #region IComparable<Complex> Members
        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="other">A ComplexSingle to compare with this instance.</param>
        /// <returns>A signed number indicating the relative values of this instance and the other parameter.</returns>
        public int CompareTo(ComplexSingle other)
        {
            // The order is by Power first and then by Phase in radians. Equal values return 0
            // before any arithmetic.
            if (m_real == other.m_real && m_imaginary == other.m_imaginary)
                return 0;

            // The subtraction is done in float. Two different values can round to the same Power,
            // and NaN makes Math.Sign throw ArithmeticException.
            int powResult = Math.Sign(this.Power - other.Power);

            if (powResult != 0)
                return powResult;

            return Math.Sign(this.Phase - other.Phase);
        }
        #endregion
    }
}
