/*
 * Holds a decibel level as a short counting hundredths of a decibel and converts it to and from
 * pascals against the fixed reference; raw 2000 gives 20 dB and 10 × reference.
 */
using System;
namespace PRIROLOR.Platform.Data
{

    public struct dB100
    {
        private const double reference = 0.00002;
        private short m_value;
        public dB100(short value)
		{
			m_value = value;
		}

		public short RawValue
		{
			get => m_value;
		}

		public float Value
		{
			get => m_value / 100f;
		}

		public static dB100 FromDouble(double value) => new dB100((short)(value * 100.0));

		public double ToPascal() => reference * Math.Pow(10.0, m_value / 2000.0);

		public static dB100 FromPascal(double pascal) => new dB100((short)(2000.0 * Math.Log10(pascal / reference)));
    }
}
