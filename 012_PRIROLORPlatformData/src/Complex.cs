using System;
using System.Globalization;

namespace PRIROLOR.Platform.Data;

/// <summary>
/// Represents a complex numbers.
/// In contrast to System.Numerics.Complex, this type is a struct and provides direct access to its real and imaginary fields.
/// </summary>
[Serializable]
public struct Complex : IComparable, IFormattable, IEquatable<Complex>, IComparable<Complex>
{
    /// <summary>
    /// The imaginary unit is (0, 1).
    /// </summary>
    public static readonly Complex I = new(0, 1);
		
    public static readonly Complex Zero = default;
    /// <summary>
    /// Both parts are NaN. Because NaN never compares equal, == with this value is always false, so
    /// use IsNaN to test for it.
    /// </summary>
    public static readonly Complex NaN = new(double.NaN, double.NaN);

    private const string version = "1";

    private double m_real;
    private double m_imaginary;

    /// <summary>
    /// Constructs a complex number with given real and imaginary parts
    /// </summary>
    /// <param name="real"></param>
    /// <param name="imaginary"></param>
    public Complex(double real, double imaginary)
    {
        m_real = real;
        m_imaginary = imaginary;
    }

    /// <summary>
    /// Constructs a complex number with given real part
    /// </summary>
    /// <param name="real"></param>
    public Complex(double real)
    {
        m_real = real;
        m_imaginary = 0;
    }


    /// <summary>
    /// Creates a complex number from a given modulus and phase
    /// </summary>
    /// <param name="magnitude"></param>
    /// <param name="phase"></param>
    /// <returns></returns>
    public static Complex FromPolar(double magnitude, double phase)
    {
        return new Complex(magnitude * Math.Cos(phase), magnitude * Math.Sin(phase));
    }

    /// <summary>
    /// Creates a unit vector from a given phase
    /// </summary>
    /// <param name="phase"></param>
    /// <returns></returns>
    public static Complex UnitVector(double phase)
    {
        return new Complex(Math.Cos(phase), Math.Sin(phase));
    }

    /// <summary>
    /// Converts a double to a Complex number
    /// </summary>
    /// <param name="real"></param>
    /// <returns></returns>
    public static implicit operator Complex(double real)
    {
        return new Complex(real);
    }
    /// <summary>
    /// Returns the real part
    /// </summary>
    public double Real
    {
        get => m_real;
        set => m_real = value;
    }

    /// <summary>
    /// Returns the imaginary part
    /// </summary>
    public double Imag
    {
        get => m_imaginary;
        set => m_imaginary = value;
    }

    /// <summary>
    /// Returns the modulus (= absolute value = magnitude)
    /// </summary>
    public double Magnitude => Math.Sqrt(m_real * m_real + m_imaginary * m_imaginary);

    /// <summary>
    /// Returns the phase in radians
    /// </summary>
    public double Phase => Math.Atan2(m_imaginary, m_real);

    /// <summary>
    /// Returns the phase in degrees
    /// </summary>
    public double PhaseDegrees => 180.0 * (Phase / Math.PI);

    /// <summary>
    /// Returns the instant power, that is, the square of the magnitude
    /// </summary>
    public double Power => m_real * m_real + m_imaginary * m_imaginary;

    /// <summary>
    /// Returns the square of this complex number
    /// </summary>
    public Complex Square => new(m_real * m_real - m_imaginary * m_imaginary, 2 * m_real * m_imaginary);

    /// <summary>
    /// Returns the square root of this complex number
    /// </summary>
    public Complex SquareRoot
    {
        get
        {
            // This is the principal root. Its phase is half of Atan2, so it lies in (-pi/2, pi/2].
            // For example, -4 + 0i has phase pi and gives about 0 + 2i.
            var radius = Math.Sqrt(Magnitude);
            var phase_half = Phase / 2;
            return FromPolar(radius, phase_half);
        }
    }

    /// <summary>
    /// Returns the complex number with the square of this complex number's magnitude, with the same phase as this complex number
    /// </summary>
    public Complex SquareMagnitudeKeepPhase
    {
        get
        {
            // in the case of a phase of 180/-180 or 90/-90 degree cos/sin returns
            // a tiny value (not zero) because of rounding error -> correct it manually

            if (m_real == 0)
            {
                // The result stays on the imaginary axis. For example, 0 - 3i gives 0 - 9i.
                if (m_imaginary >= 0)
                {
                    return new Complex(0, m_imaginary * m_imaginary);
                }
                return new Complex(0, -m_imaginary * m_imaginary);
            }
            // The result stays on the real axis. For example, -3 + 0i gives -9 + 0i, not the
            // positive 9 that Square would give.
            if (m_imaginary == 0)
            {
                if (m_real >= 0)
                {
                    return new Complex(m_real * m_real, 0);
                }
                return new Complex(-m_real * m_real, 0);
            }
            var phase = Math.Atan2(m_imaginary, m_real);
            // Power is the squared magnitude, and it is applied along the original phase.
            return new Complex(Power * Math.Cos(phase), Power * Math.Sin(phase));
        }
    }

    /// <summary>
    /// Returns the complex number with the square root of this complex number's magnitude, with the same phase as this complex number
    /// </summary>
    public Complex SquareRootMagnitudeKeepPhase
    {
        get
        {
            // in the case of a phase of 180/-180 or 90/-90 degree cos/sin returns
            // a tiny value (not zero) because of rounding error -> correct it manually

            if (m_real == 0)
            {
                if(m_imaginary >= 0)
                {
                    // The sign of the part is kept. For example, 0 - 4i gives 0 - 2i.
                    return new Complex(0, Math.Sqrt(Math.Abs(m_imaginary)));
                }
                return new Complex(0, -Math.Sqrt(Math.Abs(m_imaginary)));
            }
            if(m_imaginary == 0)
            {
                if(m_real >= 0)
                {
                    // For example, -9 + 0i gives -3 + 0i. This keeps the phase, unlike SquareRoot,
                    // which would give 0 + 3i.
                    return new Complex(Math.Sqrt(Math.Abs(m_real)), 0);
                }
                return new Complex(-Math.Sqrt(Math.Abs(m_real)), 0);
            }
            var phase = Math.Atan2(m_imaginary, m_real);
            // The radius is the square root of the magnitude, applied along the original phase.
            var radius = Math.Sqrt(Magnitude);
            return new Complex(radius * Math.Cos(phase), radius * Math.Sin(phase));
        }
    }

    /// <summary>
    /// Returns the conjugate of this complex number
    /// </summary>
    public Complex Conjugate => new(m_real, -m_imaginary);

    /// <summary>
    /// Determines whether the specified complex number is not a number (is NaN)
    /// </summary>
    /// <param name="number"></param>
    /// <returns></returns>
    public static bool IsNaN(Complex number)
    {
        // The value counts as NaN if either part is NaN.
        return double.IsNaN(number.Real) || double.IsNaN(number.Imag);
    }

    /// <summary>
    /// Unary plus operator
    /// </summary>
    /// <param name="operand"></param>
    /// <returns></returns>
    public static Complex operator + (Complex operand)
    {
        return operand;
    }

    /// <summary>
    /// Unary negation operator
    /// </summary>
    /// <param name="operand"></param>
    /// <returns></returns>
    public static Complex operator - (Complex operand)
    {
        return new Complex(-operand.m_real, - operand.m_imaginary);
    }

    /// <summary>
    /// Binary addition operator of two complex numbers
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator + (Complex operand1, Complex operand2)
    {
        return new Complex(operand1.m_real + operand2.m_real, operand1.m_imaginary + operand2.m_imaginary);
    }

    /// <summary>
    /// Binary addition operator of a complex number added to a double (= operand2 + (0,0))
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator + (Complex operand1, double operand2)
    {
        return new Complex(operand1.m_real + operand2, operand1.m_imaginary);
    }

    /// <summary>
    /// Binary addition operator of a double added to a complex number (= operand1 + (0,0))
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator + (double operand1, Complex operand2)
    {
        return new Complex(operand1 + operand2.m_real, operand2.m_imaginary);
    }

    /// <summary>
    /// Binary subtract operator of two complex numbers
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator - (Complex operand1, Complex operand2)
    {
        return new Complex(operand1.m_real - operand2.m_real, operand1.m_imaginary - operand2.m_imaginary);
    }

    /// <summary>
    /// Binary subtract operator of a complex number subtracted by a double (= operand1 - (0,0))
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator - (Complex operand1, double operand2)
    {
        return new Complex(operand1.m_real - operand2, operand1.m_imaginary);
    }

    /// <summary>
    /// Binary subtract operator of a double subtracted by a complex number (= (x,0) - operand2)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator - (double operand1, Complex operand2)
    {
        return new Complex(operand1 - operand2.m_real, - operand2.m_imaginary);
    }

    /// <summary>
    /// Binary multiply operator of two complex numbers
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator * (Complex operand1, Complex operand2)
    {
        return new Complex(operand1.m_real * operand2.m_real - operand1.m_imaginary * operand2.m_imaginary, operand1.m_real * operand2.m_imaginary + operand1.m_imaginary * operand2.m_real);
    }

    /// <summary>
    /// Binary multiply operator of a complex number by a double (= operand1 * (operand2,0))
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator * (Complex operand1, double operand2)
    {
        return new Complex(operand1.m_real * operand2, operand1.m_imaginary * operand2);
    }

    /// <summary>
    /// Binary multiply operator of a complex number by a double (= (operand1,0) * operand2)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator * (double operand1, Complex operand2)
    {
        return new Complex(operand1 * operand2.m_real, operand1 * operand2.m_imaginary);
    }

    /// <summary>
    /// Binary division operator of a complex number by a complex one
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator / (Complex operand1, Complex operand2)
    {
        // div is the squared magnitude of the divisor. When the divisor is zero, IEEE division
        // yields NaN or infinity parts rather than an exception.
        var div = operand2.m_real * operand2.m_real + operand2.m_imaginary * operand2.m_imaginary;
        return new Complex((operand1.m_real * operand2.m_real + operand1.m_imaginary * operand2.m_imaginary) / div,
              (operand1.m_imaginary * operand2.m_real - operand1.m_real * operand2.m_imaginary) / div);
    }

    /// <summary>
    /// Binary division operator of a complex number by a double (=operand1 / (operand2,0))
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator / (Complex operand1, double operand2)
    {
        // Division by 0.0 follows IEEE rules, so the parts become infinity or NaN.
        return new Complex(operand1.m_real / operand2, operand1.m_imaginary / operand2);
    }

    /// <summary>
    /// Binary division operator of a double by a complex number (= (operand1,0) / operand2)
    /// <para> In contrast to System.Numerics.Complex this operator works as expected</para>
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex operator / (double operand1, Complex operand2)
    {
        // The double is widened to a complex number with a zero imaginary part, so the full
        // complex quotient is used. For example, 1 / (0 + 1i) = 0 - 1i.
        var operand = new Complex(operand1);
        return operand / operand2;
    }

    /// <summary>
    /// Unary plus operator
    /// </summary>
    /// <param name="operand"></param>
    /// <returns></returns>
    public static Complex Plus(Complex operand)
    {
        return operand;
    }

    /// <summary>
    /// Unary negation operator
    /// </summary>
    /// <param name="operand"></param>
    /// <returns></returns>
    public static Complex Negate(Complex operand)
    {
        return -operand;
    }

    /// <summary>
    /// Binary addition operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Add(Complex operand1, Complex operand2)
    {
        return operand1 + operand2;
    }

    /// <summary>
    /// Adds a Complex number to a double (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Add(Complex operand1, double operand2)
    {
        return operand1 + operand2;
    }

    /// <summary>
    /// Adds a double to a Complex number (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Add(double operand1, Complex operand2)
    {
        return operand1 + operand2;
    }

    /// <summary>
    /// Binary subtract operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Subtract(Complex operand1, Complex operand2)
    {
        return operand1 - operand2;
    }

    /// <summary>
    /// Subtracts a double from a Complex number (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Subtract(Complex operand1, double operand2)
    {
        return operand1 - operand2;
    }

    /// <summary>
    /// Subtracts a Complex number from a double (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Subtract(double operand1, Complex operand2)
    {
        return operand1 - operand2;
    }

    /// <summary>
    /// Binary multiply operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Multiply(Complex operand1, Complex operand2)
    {
        return operand1 * operand2;
    }

    /// <summary>
    /// Multiply a Complex number with a double (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Multiply(Complex operand1, double operand2)
    {
        return operand1 * operand2;
    }

    /// <summary>
    /// Multiply a Complex number with a double (assuming the imaginary part is zero)
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Multiply(double operand1, Complex operand2)
    {
        return operand1 * operand2;
    }

    /// <summary>
    /// Binary divide operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Divide(Complex operand1, Complex operand2)
    {
        return operand1 / operand2;
    }

    /// <summary>
    /// Divides a complex number by a double
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Divide(Complex operand1, double operand2)
    {
        return operand1 / operand2;
    }

    /// <summary>
    /// Divides a double by a complex number
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static Complex Divide(double operand1, Complex operand2)
    {
        return operand1 / operand2;
    }

    /// <summary>
    /// Computes the {base e exponential of complex number
    /// </summary>
    /// <param name="operand"></param>
    /// <returns></returns>
    public static Complex Exp(Complex operand)
    {
        // Both parts are computed in double precision.
        return new Complex(Math.Exp(operand.m_real) * Math.Cos(operand.m_imaginary), Math.Exp(operand.m_real) * Math.Sin(operand.m_imaginary));
    }

    /// <summary>
    /// Binary equality comparison operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static bool operator == (Complex operand1, Complex operand2)
    {
        // The comparison is exact on both parts with no tolerance. Any NaN part makes the values
        // unequal.
        return (operand1.m_real == operand2.m_real && operand1.m_imaginary == operand2.m_imaginary);
    }

    /// <summary>
    /// Binary inequality comparison operator
    /// </summary>
    /// <param name="operand1"></param>
    /// <param name="operand2"></param>
    /// <returns></returns>
    public static bool operator != (Complex operand1, Complex operand2)
    {
        return (operand1.m_real != operand2.m_real || operand1.m_imaginary != operand2.m_imaginary);
    }

    /// <summary>
    /// Determines whether two complex numbers are equal
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(Object obj)
    {
        if (obj is Complex complex)
            return complex.m_real == m_real && complex.m_imaginary == m_imaginary;

        return false;
    }

    public override int GetHashCode()
    {
        // Swapping the real and imaginary parts gives the same hash. That only causes collisions,
        // not wrong equality.
        return m_real.GetHashCode() ^ m_imaginary.GetHashCode();
    }

    public override string ToString()
    {
        return ToString("G", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Converts the complex number to the string equivalent with a format
    /// </summary>
    /// <param name="format"></param>
    /// <param name="provider"></param>
    /// <returns></returns>
    public string ToString(string format, IFormatProvider provider)
    {
        // The sign of the imaginary part is written as a separate " + " or " - " so that Parse can
        // split on it. For example, 1 - 2i is written as "1 - 2i".
        if(m_imaginary >= 0)
            return m_real.ToString(format, provider) + " + " + m_imaginary.ToString(format, provider) + "i";
        return m_real.ToString(format, provider) + " - " + (- m_imaginary).ToString(format, provider) + "i";

    }

    public string ToString(string format)
    {
        return ToString(format, CultureInfo.CurrentCulture);
    }

    public string ToString(IFormatProvider provider)
    {
        return ToString("G", provider);
    }

    /// <summary>
    /// Converts the string representation of a complex number to an equivalent complex
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static Complex Parse(string text)
    {
        return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite, CultureInfo.CurrentCulture.NumberFormat);
    }

    /// <summary>
    /// Converts the string representation of a complex number to an equivalent complex number
    /// </summary>
    /// <param name="text"></param>
    /// <param name="provider"></param>
    /// <returns></returns>
    public static Complex Parse(string text, IFormatProvider provider)
    {
        return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite, provider);
    }

    /// <summary>
    /// Converts the string representation of a complex number to an equivalent complex number
    /// </summary>
    /// <param name="text"></param>
    /// <param name="style"></param>
    /// <returns></returns>
    public static Complex Parse(string text, NumberStyles style)
    {
        return Parse(text, style, CultureInfo.CurrentCulture.NumberFormat);
    }

    public static Complex Parse(string text, NumberStyles style, IFormatProvider provider)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));

        var trimmed = text.Trim();
        if(trimmed.Length == 0) throw new FormatException("text is empty");
        // Without a trailing i, the whole text is parsed as a real number.
        if(trimmed.EndsWith("i"))
        {
            trimmed = trimmed.Substring(0, trimmed.Length - 1);
            var pos = FindImagPosition(trimmed, true);
            // The positive separator is searched for first. If no usable '+' is found (pos is -1),
            // a '-' separator is tried instead.
            var positive = pos > 0;
            if (!positive) pos = FindImagPosition(trimmed, false);
            // Text like "2i" with no sign between the parts has no separator and is rejected.
            if (pos == -1) throw new FormatException("Invalid format for complex number");

            // Spaces around the separator are accepted because the default styles allow leading
            // and trailing white space.
            var real = double.Parse(trimmed.Substring(0, pos), style, provider);
            var imaginary = double.Parse(trimmed.Substring(pos + 1), style, provider);

            return new Complex(real, positive ? imaginary : - imaginary);
        }
        var d = double.Parse(trimmed, style, provider);
        return new Complex(d);
    }

    private static int FindImagPosition(string s, bool lookForPositiveImagPart)
    {
        // The search starts at index 1, so a sign at the start belongs to the real part. Signs
        // directly after 'e' or 'E' are exponent signs and are skipped. For example, in "1.5e-3 -
        // 2" the '-' at index 4 is skipped and index 7 is returned.
        var posChar = lookForPositiveImagPart ? '+' : '-';
        var pos = 0;
        while (pos >= 0)
        {
            pos = s.IndexOf(posChar, pos + 1);
            if (pos > 0 && s[pos-1] != 'e' && s[pos-1] != 'E')
            {
                break;
            }
        }
        // Returns -1 when no separator is found.
        return pos;
    }

    public bool Equals(Complex other)
    {
        return m_real == other.m_real && m_imaginary == other.m_imaginary;
    }

    public int CompareTo(object obj)
    {
        if (obj is Complex complex)
            return CompareTo(complex);

        // A null argument reaches obj.GetType() here, unlike BKTimeSpan.CompareTo(object).
        throw new ArgumentException(string.Format("Is not of type Complex, but {0}", obj.GetType()), nameof(obj));
    }
    public int CompareTo(Complex other)
    {
        // This is an exact match only.
        if (m_real == other.m_real && m_imaginary == other.m_imaginary) return 0;

        // Values are ordered by squared magnitude first, then by phase in (-pi, pi]. For example,
        // 1 + 0i sorts before 0 + 2i, and 0 - 1i sorts before 1 + 0i.
        var phaseComp = Math.Sign(Power - other.Power);
        if (phaseComp != 0) return phaseComp;
        return Math.Sign(Phase - other.Phase);
    }

}
