/*
 * Describes a tick rate built from powers of 2, 3, 5 and 7, and converts tick counts between that
 * rate and BKTimeSpan values by the ratio of 2^22·3^2·5^3·7^2 to TicksPerSecond. The constructor
 * works out an integer factor and divisor once. ConvertFromTicks and ConvertToTicks use them, and
 * the byte and array converters wrap those two conversions around raw BKTimeSpan reads and writes.
 * Xml and Create store and rebuild the powers.
 */
using System;
using System.Xml.Linq;
using PRIROLOR.Platform.Data.Peltavel;
using System.Globalization;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class TimeFamily : IByteConverter<BKTimeSpan>
    {
        private long m_factor = 1;
        private long m_divisor = 1;

        public TimeFamily(int power2, int power3 = 0, int power5 = 0, int power7 = 0)
        {
            Power2 = power2;
            Power3 = power3;
            Power5 = power5;
            Power7 = power7;
            // For example, TimeFamily(10) gives 2^10 = 1024 ticks per second, and TimeFamily(10,
            // 1, 3) gives 1024·3·125 = 384000.
            TicksPerSecond = (long)(
                    Math.Pow(2, power2) *
                    Math.Pow(3, power3) *
                    Math.Pow(5, power5) *
                    Math.Pow(7, power7)
                    );
            // Each factorPower is the gap between these fixed maxima and this family's power.
            // Positive gaps multiply into m_factor and negative ones into m_divisor, so m_factor /
            // m_divisor equals 2^22·3^2·5^3·7^2 over TicksPerSecond.
            var maxPowerOfTwo = 22;
            var maxPowerOfThree = 2;
            var maxPowerOfFive = 3;
            var maxPowerOfSeven = 2;
            var factorPowerOfTwo = maxPowerOfTwo - power2;
            var factorPowerOfThree = maxPowerOfThree - power3;
            var factorPowerOfFive = maxPowerOfFive - power5;
            var factorPowerOfSeven = maxPowerOfSeven - power7;
            m_factor = 1;
            m_divisor = 1;
            // With power2 = 10 and all other powers 0, the gaps are 12, 2, 3 and 2, so m_factor =
            // 4096·9·125·49 = 225792000 and m_divisor stays 1.
            if (factorPowerOfTwo > 0)
                m_factor = 1 << factorPowerOfTwo;
            else if (factorPowerOfTwo < 0)
                m_divisor = 1 << -factorPowerOfTwo;

            if (factorPowerOfThree > 0)
                m_factor *= (long)Math.Pow(3, factorPowerOfThree);
            else if (factorPowerOfThree < 0)
                m_divisor *= (long)Math.Pow(3, -factorPowerOfThree);

            if (factorPowerOfFive > 0)
                m_factor *= (long)Math.Pow(5, factorPowerOfFive);
            else if (factorPowerOfFive < 0)
                m_divisor *= (long)Math.Pow(5, -factorPowerOfFive);

            if (factorPowerOfSeven > 0)
                m_factor *= (long)Math.Pow(7, factorPowerOfSeven);
            else if (factorPowerOfSeven < 0)
                m_divisor *= (long)Math.Pow(7, -factorPowerOfSeven);
        }

        public int Power2 { get; }

        public int Power3 { get; }

        public int Power5 { get; }

        public int Power7 { get; }

        public long TicksPerSecond { get; }

        /// <summary>
        /// This is seconds per tick, for example 1/1024 ≈ 0.000977 when power2 = 10.
        /// </summary>
        public double TickLength
        {
            get { return 1.0 / TicksPerSecond; }
        }

        public XElement Xml
        {
            get
            {
                var rv = new XElement("Family");
                // Only positive powers are written, and Create reads any absent power as 0.
                if (Power2 > 0) rv.Add(new XElement("Power2", Power2));
                if (Power3 > 0) rv.Add(new XElement("Power3", Power3));
                if (Power5 > 0) rv.Add(new XElement("Power5", Power5));
                if (Power7 > 0) rv.Add(new XElement("Power7", Power7));
                return rv;
            }
        }

        public static TimeFamily Create(XElement family)
        {
            var power2 = CreatePower(2, family);
            var power3 = CreatePower(3, family);
            var power5 = CreatePower(5, family);
            var power7 = CreatePower(7, family);
            return new TimeFamily(power2, power3, power5, power7);
        }

        private static int CreatePower(int prime, XElement xml)
        {
            var powerName = $"Power{prime}";
            var power = xml.Element(powerName);
            var powerValue = 0;
            var powerText = power?.Value;
            // Empty or unparsable text leaves the power at 0.
            if (!string.IsNullOrEmpty(powerText))
                int.TryParse(powerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out powerValue);
            return powerValue;
        }

        public BKTimeSpan ConvertFromTicks(long ticksToConvert)
        {
            // Multiplying before dividing, in decimal, keeps the exact product. decimal.ToInt64
            // then truncates toward zero and throws OverflowException outside the long range. In
            // the power2 = 10 family, 3 ticks become 677376000.
            decimal convertedTicks = new decimal(ticksToConvert) * m_factor / m_divisor;
            BKTimeSpan value = (BKTimeSpan)decimal.ToInt64(convertedTicks);
            return value;
        }

        public long ConvertToTicks(BKTimeSpan timeSpan)
        {
            // This is the inverse of ConvertFromTicks: 677376000 maps back to 3. Any remainder
            // from a value that is not a whole multiple is lost by truncation.
            decimal convertedTimeSpan = new decimal(timeSpan.Ticks) * m_divisor / m_factor;
            long ticksToConvert = decimal.ToInt64(convertedTimeSpan);
            return ticksToConvert;
        }

        public int ToBytes(BKTimeSpan value, byte[] bytes, int offset, int count)
        {
            // The value is rescaled to this family's ticks before its bytes are written.
            value = new BKTimeSpan(ConvertToTicks(value));
            return value.ToByteArray(bytes, offset);
        }

        public BKTimeSpan CreateFromBytes(byte[] bytes, int offset, int count)
        {
            // The stored count is in this family's ticks, and the struct read only carries that
            // count to ConvertFromTicks.
            var bkTimeSpan = bytes.ToStruct<BKTimeSpan>(offset);
            return this.ConvertFromTicks(bkTimeSpan.Ticks);
        }

        public int ConvertToStructArray(int structSize, byte[] source, int sourceOffset, int byteCount, BKTimeSpan[] destination, int destinationOffset = 0)
        {
            var count = source.ToStructArray<BKTimeSpan>(sourceOffset, byteCount, destination, destinationOffset);
            // The raw structs are copied in first, then each element actually read is rescaled in
            // place.
            for (int i = 0; i < count; i++)
                destination[destinationOffset + i] = this.ConvertFromTicks(destination[destinationOffset + i].Ticks);
            return count;
        }

        public int ConvertToByteArray(int structSize, BKTimeSpan[] source, int sourceOffset, int count, byte[] destination, int destinationOffset = 0)
        {
            // The converted counts are staged in a temporary long array, so the source array is
            // left unchanged.
            var ticks = new long[count];
            for (int i = 0; i < count; i++)
                ticks[i] = this.ConvertToTicks(source[sourceOffset + i]);
            return ticks.ToByteArray(0, count, destination, destinationOffset);
        }

    }
}
