using System;
using System.Collections.Generic;
using System.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using System.Globalization;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// A range containing data of a certain type.
    /// </summary>
    [Serializable]
    public struct MinMax : IComparable, IFormattable, IEquatable<MinMax>, IComparable<MinMax>
    {
        private const string version = "1";

        #region Constructors

        /// <summary>
        /// The only public constructor that checks ordering; an inverted pair is rejected here
        /// rather than swapped.
        /// </summary>
        public MinMax(float min, float max)
        {
            if (min > max)
                throw new ArgumentException("Max must be larger than or equal to min");

            m_min = min;
            m_max = max;
        }

        /// <summary>
        /// Min and Max set to the same value.
        /// </summary>
        /// <param name="value">Value of min and max.</param>
        public MinMax(float value)
        {
            m_min = value;
            m_max = value;
        }

        /// <summary>
        /// Create min and max from a IList-collection.
        /// </summary>
        /// <param name="values">Collection with values.</param>
        /// <param name="firstIndex">Index of first element in list to use.</param>
        /// <param name="count">Number of elements to examine.</param>
        public MinMax(IList<float> values, int firstIndex, int count)
        {
            if (values == null)
                throw new ArgumentNullException("values");
            if (firstIndex < 0)
                throw new ArgumentOutOfRangeException("firstIndex", "Must not be negative");
            // With count zero or negative this still passes and the first element is read anyway,
            // so the result is never an empty range.
            if (values.Count < firstIndex + count)
                throw new ArgumentException("List is too small", "values");

            // Seeding with the first element instead of float extremes keeps the result inside the
            // data; 3, -1, 7 gives [-1; 7].
            m_min = values[firstIndex];
            m_max = m_min;

            // Comparisons with NaN are false, so a NaN after the first element is skipped, while a
            // NaN first element stays in min and max.
            for (int i = firstIndex + 1; i < firstIndex + count; i++)
            {
                float current = values[i];

                if (current < m_min)
                {
                    m_min = current;
                }
                if (current > m_max)
                {
                    m_max = current;
                }
            }
        }

        /// <summary>
        /// Create min and max from a IList-collection.
        /// </summary>
        /// <param name="values">Collection with ranges.</param>
        /// <param name="firstIndex">Index of the first element in list to use.</param>
        /// <param name="count">Number of elements to examine.</param>
        public MinMax(IList<MinMax> values, int firstIndex, int count)
        {
            if (values == null)
                throw new ArgumentNullException("values");
            if (firstIndex < 0)
                throw new ArgumentOutOfRangeException("firstIndex", "Must not be negative");
            // The same bounds rule as the float overload applies here, including the read of the
            // first range when count is zero.
            if (values.Count < firstIndex + count)
                throw new ArgumentException("List is too small", "values");

            m_min = values[firstIndex].m_min;
            m_max = values[firstIndex].m_max;

            for (int i = firstIndex + 1; i < firstIndex + count; i++)
            {
                MinMax current = values[i];

                // Min and max are tracked separately, so [0; 2] and [5; 9] merge into [0; 9],
                // spanning any gap between them.
                if (current.m_min < m_min)
                {
                    m_min = current.m_min;
                }
                if (current.m_max > m_max)
                {
                    m_max = current.m_max;
                }
            }
        }

        #endregion Constructors

        #region Properties

        public float Min
        {
            get { return m_min; }
        }

        public float Max
        {
            get { return m_max; }
        }

        public float Range
        {
            get { return m_max - m_min; }
        }

        public float Mean
        {
            // Halving the sum can overflow to infinity when both ends are near float.MaxValue,
            // even though the true mean fits.
            get { return (m_max + m_min) / 2; }
        }

        #endregion Properties

        #region Compress

        /// <summary>
        /// Compresses/aggregates a collection of floats into a MinMax struct.
        /// </summary>
        /// <param name="values">List of floats to aggregate.</param>
        /// <returns>An aggregated MinMax struct.</returns>
        public static MinMax Compress(IList<float> values)
        {
            // Throws on an empty list, because the constructor reads index 0.
            return new MinMax(values, 0, values.Count);
        }

        /// <summary>
        /// Compresses/aggregates a collection of floats into a MinMax struct.
        /// </summary>
        /// <param name="values">List of floats to aggregate.</param>
        /// <param name="firstIndex">Index of first element in list to aggregate.</param>
        /// <param name="count">Number of elements to aggregate.</param>
        /// <returns>An aggregated MinMax struct.</returns>
        public static MinMax Compress(IList<float> values, int firstIndex, int count)
        {
            return new MinMax(values, firstIndex, count);
        }

        /// <summary>
        /// Compresses/aggregates a collection of MinMax structs into a MinMax struct.
        /// </summary>
        /// <param name="values">List of MinMax to aggregate.</param>
        /// <returns>An aggregated MinMax struct.</returns>
        public static MinMax Compress(IList<MinMax> values)
        {
            return new MinMax(values, 0, values.Count);
        }

        /// <summary>
        /// Compresses/aggregates a collection of MinMax structs into a MinMax struct.
        /// </summary>
        /// <param name="values">List of MinMax to aggregate.</param>
        /// <param name="firstIndex">Index of first element in list to aggregate.</param>
        /// <param name="count">Number of elements to aggregate.</param>
        /// <returns>An aggregated MinMax struct.</returns>
        public static MinMax Compress(IList<MinMax> values, int firstIndex, int count)
        {
            return new MinMax(values, firstIndex, count);
        }

        #endregion Compress

        #region Operators

        public static bool operator ==(MinMax operand1, MinMax operand2)
        {
            return operand1.m_min == operand2.m_min && operand1.m_max == operand2.m_max;
        }

        public static bool operator !=(MinMax operand1, MinMax operand2)
        {
            // Same result as the negated equality operator; both compare the two fields with float
            // equality.
            return (operand1.m_min != operand2.m_min) || !(operand1.m_max == operand2.m_max);
        }

        public override bool Equals(object obj)
        {
            if (obj is MinMax)
            {
                MinMax other = (MinMax) obj;
                return (other.m_min == this.m_min) && (other.m_max == this.m_max);
            }
            return false;
        }

        /// <summary>
        /// XOR makes [a; b] and [b; a] hash alike and every degenerate range [v; v] hash to zero,
        /// but equal ranges still share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return m_min.GetHashCode() ^ m_max.GetHashCode();
        }

        #endregion Operators

        #region To string

        public override string ToString()
        {
            return this.ToString("G", CultureInfo.CurrentCulture);
        }

        public string ToString(string format, IFormatProvider provider)
        {
            // Parse reads this bracket-and-semicolon layout back. With a culture whose number
            // format uses ';' the round trip would split at the wrong place.
            return (("[" + m_min.ToString(format, provider) + "; ") + m_max.ToString(format, provider)) + "]";
        }

        public string ToString(string format)
        {
            return this.ToString(format, CultureInfo.CurrentCulture);
        }

        public string ToString(IFormatProvider provider)
        {
            return this.ToString("G", provider);
        }

        #endregion To string

        #region Parse

        /// <summary>
        /// Converts the specified string representation of a number or a range to an equivalent MinMax.
        /// </summary>
        /// <param name="text">A string representation of a number or a range.</param>
        /// <returns>
        /// A MinMax equivalent to the value contained in text.
        /// </returns>
        public static MinMax Parse(string text)
        {
            return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite |
                               NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite,
                         CultureInfo.CurrentCulture.NumberFormat);
        }

        /// <summary>
        /// Converts the specified string representation of a number or a range to an equivalent MinMax.
        /// </summary>
        /// <param name="text">A string representation of a number or a range.</param>
        /// <param name="provider">
        /// An IFormatProvider that supplies culture-specific parsing information about text.
        /// </param>
        /// <returns>
        /// A MinMax equivalent to the value contained in text.
        /// </returns>
        public static MinMax Parse(string text, IFormatProvider provider)
        {
            return Parse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent |
                               NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite |
                               NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite,
                         provider);
        }

        /// <summary>
        /// Converts the specified string representation of a number or a range with a specified style
        /// to an equivalent MinMax.
        /// </summary>
        /// <param name="text">A string representation of a number or a range.</param>
        /// <param name="style">
        /// A bitwise combination of enumeration values that indicates the style elements that can be
        /// present in text.
        /// </param>
        /// <returns>
        /// A MinMax equivalent to the value contained in text.
        /// </returns>
        public static MinMax Parse(string text, NumberStyles style)
        {
            return Parse(text, style, CultureInfo.CurrentCulture.NumberFormat);
        }

        /// <summary>
        /// Converts the specified string representation of a number or a range with a specified style and
        /// format to an equivalent MinMax.
        /// </summary>
        /// <param name="text">A string representation of a number or a range.</param>
        /// <param name="style">
        /// A bitwise combination of enumeration values that indicates the style elements that can be
        /// present in text.
        /// </param>
        /// <param name="provider">
        /// An IFormatProvider that supplies culture-specific parsing information about text.
        /// </param>
        /// <returns>A MinMax equivalent to the value contained in text.</returns>
        public static MinMax Parse(string text, NumberStyles style, IFormatProvider provider)
        {
            // Text without both brackets is read as one number and gives a degenerate range; "5"
            // becomes [5; 5].
            if (text == null)
                throw new ArgumentNullException("text");

            string nakedText = text.Trim();
            if (nakedText.Length == 0)
                throw new FormatException("text is empty");
            if (!nakedText.StartsWith("[") || !nakedText.EndsWith("]"))
            {
                float value = float.Parse(nakedText, style, provider);
                return new MinMax(value);
            }
            // Only the outer brackets are removed and the split is at the first ';'. Each part
            // then goes to float.Parse, whose styles here permit surrounding white space.
            nakedText = nakedText.Substring(1, nakedText.Length - 2);
            int separatorPos = nakedText.IndexOf(';');
            if (separatorPos == -1)
                throw new FormatException("text does not contain a ';'");
            string minString = nakedText.Substring(0, separatorPos);
            string maxString = nakedText.Substring(separatorPos + 1);
            float min = float.Parse(minString, style, provider);
            float max = float.Parse(maxString, style, provider);
            // A reversed pair such as "[5; 1]" reaches the checking constructor and throws
            // ArgumentException, not FormatException.
            return new MinMax(min, max);
        }

        #endregion Parse

        #region IEquatable<MinMax> Members

        public bool Equals(MinMax other)
        {
            return (m_min == other.m_min && m_max == other.m_max);
        }

        #endregion IEquatable<MinMax> Members

        #region IComparable Members

        /// <summary>
        /// Compares two MinMax instances.
        /// </summary>
        /// <param name="obj">A object of type MinMax.</param>
        /// <returns>
        /// Less than zero means that this instance is smaller than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is larger than value.</returns>
        public int CompareTo(object obj)
        {
            if (obj is MinMax)
                return CompareTo((MinMax) obj);

            // A null argument fails here with NullReferenceException from obj.GetType(), not with
            // the ArgumentException.
            throw new ArgumentException($"Is not of type MinMax, but {obj.GetType()}", nameof(obj));
        }

        /// <summary>
        /// Compares two MinMax instances.
        /// </summary>
        /// <param name="other">Object to compare with.</param>
        /// <returns>
        /// Less than zero means that this instance is smaller than value. <para />
        /// Zero means that this instance has same value as value. <para />
        /// Greater than zero means that this instance is larger than value.</returns>
        public int CompareTo(MinMax other)
        {
            // The order is by midpoint first, so [0; 10] sorts after [4; 4] even though it starts
            // lower.
            float thisMean = Mean;
            float otherMean = other.Mean;

            if (thisMean > otherMean) // This is larger than other.
                return 1;
            if (thisMean < otherMean) // This is smaller than other.
                return -1;

            // Means are equal, so the max values decide.
            if (m_max > other.m_max)
                return 1;
            if (m_max < other.m_max)
                return -1;
            return 0;
        }

        #endregion IComparable Members

        #region Preserve it's a struct

        private float m_min;
        private float m_max;

        #endregion
    }
}
