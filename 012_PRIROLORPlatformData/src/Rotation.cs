using System;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Rotation
    /// </summary>
    [Serializable]
    public struct Rotation : IComparable, IComparable<Rotation>, IEquatable<Rotation>
    {
        private const string version = "1";

        #region Constructors

        public Rotation(long ticks)
        {
            m_ticks = ticks;
        }

        /// <summary>
        /// Angle is a fraction of one turn. Fractions of 1 or more carry into further revolutions,
        /// for example (2, 1.5) gives 3.5 revolutions of ticks.
        /// </summary>
        public static Rotation RevolutionAndPhase(int revolution, double angle)
        {
            if (revolution < 0)
                throw new ArgumentOutOfRangeException(nameof(revolution), "Constructor only defined for positive or zero revolution.");
            if (angle < 0.0)
                throw new ArgumentOutOfRangeException(nameof(angle), "Angle must be higher than zero.");
            long t = revolution;
            t *= TicksPerRevolution;
            // The fraction is truncated toward zero to whole ticks.
            t += (long)(TicksPerRevolution * angle);
            return new Rotation(t);
        }

        /// <summary>
        /// Creates a new rotation from <paramref name="revolution"/> and <paramref name="angle"/>.
        /// </summary>
        /// <param name="revolution">Revolution to use.</param>
        /// <param name="angle">Angle in fractions of 2pi. </param>
        /// <returns></returns>
        public static Rotation RevolutionAndPhaseBaseTwoPI(int revolution, double angle)
        {
            // Divides by 2*pi, so the stored value stays a fraction of a turn.
            angle = angle / TwoPI;
            return RevolutionAndPhase(revolution, angle);
        }

        public static Rotation RevolutionAndPhaseBaseDegree(int revolution, double angle)
        {
            angle = angle / 360.0;
            return RevolutionAndPhase(revolution, angle);
        }
        #endregion Constructors

        #region Properties

        public long Ticks
        {
            get { return m_ticks; }
            set { m_ticks = value; }
        }

        /// <summary>
        /// Angle is returned as a fraction of 2pi radians.
        /// </summary>
        public double Angle
        {
            get
            {
                // SubRevolution keeps the sign of the tick count, since long division truncates
                // toward zero; adding one turn maps negatives into [0, 1).
                double subRev = SubRevolution;
                // Only use positive angles.
                if (subRev < 0)
                {
                    subRev += TicksPerRevolution;
                }
                return (subRev / TicksPerRevolution);
            }
        }

        public double AngleRadian
        {
            get { return TwoPI * Angle; }
        }

        public double AngleDegree
        {
            get { return 360.0 * Angle; }
        }

        /// <summary>
        /// True for every exact multiple of TicksPerRevolution, including negative ones, not only
        /// for zero ticks.
        /// </summary>
        public bool IsHeadingNorth
        {
            get { return SubRevolution == 0; }
        }

        public long RevolutionCount
        {
            // The int cast limits this to about 2.1 billion turns, after which the count wraps;
            // that is reached at about 3.96e18 ticks, within the long range.
            get { return (int)(m_ticks / TicksPerRevolution); }
        }

        private int SubRevolution
        {
            get
            {
                long rev = RevolutionCount;
                // This is always within plus or minus TicksPerRevolution, so the int cast holds
                // for any revolution count that fits the cast above.
                long tr = m_ticks - (rev * TicksPerRevolution);
                return (int)tr;
            }
        }

        #endregion Properties

        /// <summary>
        /// Positive revolution higher than 0.
        /// </summary>
        /// <param name="revolutionNormalization">The revolution normalization. Revolution will be normalized
        /// to be modulo this argument.
        /// 0 means no normalization. 
        /// 5 means 5 revolution then start over.
        /// </param>
        /// <returns>Revolution.</returns>
        public double AbsoluteRotation(int revolutionNormalization)
        {
            if (revolutionNormalization < 0)
                throw new ArgumentOutOfRangeException(nameof(revolutionNormalization), "Must be positive of zero.");

            long ticks = m_ticks;
            long rev = RevolutionCount;
            if (revolutionNormalization > 0)
            {
                // Normalize
                long frac = rev % revolutionNormalization;
                int normalizedRev = (int)(rev - frac);
                // normalizedRev is an int but is widened to long before the multiplication, so the
                // product does not overflow int.
                ticks -= (normalizedRev * TicksPerRevolution);
            }
            return (ticks) / (double)TicksPerRevolution;
        }

        /// <summary>
        /// The angle as quantised value according to the quantised factor given.
        /// </summary>
        public int AngleQuantised(int quantiseFactor)
        {
            return (int)(this.Angle * quantiseFactor);
        }

        /// <summary>
        /// ticks/rev or what ever this measures...
        /// </summary>
        public const long TicksPerRevolution = 1843200000L;
        /// <summary>
        /// Arithmetic near these ends wraps silently, because the operators use unchecked long
        /// math.
        /// </summary>
        public readonly static Rotation MinValue = new Rotation(long.MinValue);
        public readonly static Rotation MaxValue = new Rotation(long.MaxValue);
        /// <summary>
        /// North, 0 degrees is not in 2Pi or 360 degrees.
        /// </summary>
        public readonly static Rotation Zero; //Do not use a default constructor in a struct.
        public readonly static double TwoPI = 2 * Math.PI;

        #region Operators
        #region Implicit
        public static implicit operator long(Rotation rotation)
        {
            return rotation.m_ticks;
        }

        public static implicit operator Rotation(long ticks)
        {
            return new Rotation(ticks);
        }
        #endregion Implicit

        #region Arithmetic operators
        public static Rotation operator +(Rotation operand1, Rotation operand2)
        {
            return new Rotation(operand1.Ticks + operand2.Ticks);
        }

        public static Rotation operator -(Rotation operand1, Rotation operand2)
        {
            return new Rotation(operand1.Ticks - operand2.Ticks);
        }

        public static Rotation operator -(Rotation operand)
        {
            return new Rotation(-operand.Ticks);
        }

        public static Rotation operator *(Rotation rotation, int constant)
        {
            return new Rotation(rotation.Ticks * constant);
        }

        public static Rotation operator *(int constant, Rotation rotation)
        {
            return new Rotation(rotation.Ticks * constant);
        }

        public static Rotation Add(Rotation operand1, Rotation operand2)
        {
            return operand1 + operand2;
        }

        public static Rotation Subtract(Rotation operand1, Rotation operand2)
        {
            return operand1 - operand2;
        }

        public static Rotation Negate(Rotation operand)
        {
            return -operand;
        }

        public static Rotation Multiply(Rotation rotation, int constant)
        {
            return rotation * constant;
        }

        public static Rotation Multiply(int constant, Rotation rotation)
        {
            return constant * rotation;
        }
        #endregion Arithmetic operators

        #region Compare
        public bool Equals(Rotation other)
        {
            return m_ticks == other.m_ticks;
        }

        public override int GetHashCode()
        {
            // Only the low 32 bits are used, so tick counts that differ by a multiple of 2^32
            // collide.
            return (int)(m_ticks & uint.MaxValue);
        }

        public static bool operator ==(Rotation operand1, Rotation operand2)
        {
            return operand1.Equals(operand2);
        }


        public static bool operator !=(Rotation operand1, Rotation operand2)
        {
            return !operand1.Equals(operand2);
        }

        public static bool operator >(Rotation operand1, Rotation operand2)
        {
            return operand1.Ticks > operand2.Ticks;
        }

        public static bool operator >=(Rotation operand1, Rotation operand2)
        {
            return operand1.Ticks >= operand2.Ticks;
        }

        public static bool operator <(Rotation operand1, Rotation operand2)
        {
            return operand1.Ticks < operand2.Ticks;
        }

        public static bool operator <=(Rotation operand1, Rotation operand2)
        {
            return operand1.Ticks <= operand2.Ticks;
        }

        public override bool Equals(object obj)
        {
            if (obj is Rotation)
                return Equals((Rotation)obj);
            return false;

        }
        #endregion Compare
        #endregion Operators

        #region To string
        public override string ToString()
        {

            return string.Format("Revolution: {0}. Angle: {1:N6}", RevolutionCount, this.Angle);

        }
        #endregion To string

        #region IComparable Members

        /// <summary>
        /// Compares this with other Rotation.
        /// </summary>
        /// <param name="obj">A object of type Rotation.</param>
        /// <returns>
        /// Less than zero means that this instance is earlier than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is later than value.</returns>
        public int CompareTo(object obj)
        {
            if (obj == null)
                return 1;

            if (!(obj is Rotation))
            {
                // The message names another type but applies to any non-Rotation argument; null is
                // ranked lowest before this point.
                throw new ArgumentException("Must be BKTimeSpan");
            }

            return this.CompareTo((Rotation)obj);
        }

        #endregion IComparable Members

        #region IComparable<Rotation> Members

        /// <summary>
        /// Compares Rotation instances.
        /// </summary>
        /// <param name="other">Object to compare with.</param>
        /// <returns>
        /// Less than zero means that this instance is earlier than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is later than value.</returns>
        public int CompareTo(Rotation other)
        {
            if (m_ticks > other.m_ticks)
                return 1;
            if (m_ticks < other.m_ticks)
                return -1;
            return 0;
        }

        #endregion IComparable<Rotation> Members

        #region Preserve it's a struct
        private long m_ticks;
        #endregion

    }
}
