using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace PRIROLOR.Platform.Data;

[Serializable]
public struct BKTimeSpan : IComparable, IComparable<BKTimeSpan>, IEquatable<BKTimeSpan>, ISerializable
{
	/// <summary>
	/// Chosen so that one second is a whole number of ticks for each common audio sample rate. 1000
	/// * 231_211_008 = 231_211_008_000 ticks per second.
	/// </summary>
	public const long TicksPerMillisecond = 231_211_008;
	public const long TicksPerSecond = TicksPerMillisecond * 1000;

	/// <summary>
	/// Range is long.MaxValue / TicksPerSecond, which is about 3.99e7 seconds. That is far shorter
	/// than System.TimeSpan, so conversions from TimeSpan must be range-checked.
	/// </summary>
	public static readonly BKTimeSpan MinValue = new(long.MinValue);
	public static readonly BKTimeSpan MaxValue = new(long.MaxValue);
	public static readonly BKTimeSpan Zero = default;

	/// <summary>
	/// These are exact sample periods: 231_211_008_000 / 44100 = 5_242_880, with no remainder.
	/// </summary>
	public const long T44100HzAsTicks = 5_242_880;
	/// <summary>
	/// 231_211_008_000 / 48000 = 4_816_896, with no remainder.
	/// </summary>
	public const long T48000HzAsTicks = 4_816_896;
	/// <summary>
	/// 231_211_008_000 / 51200 = 4_515_840, with no remainder.
	/// </summary>
	public const long T51200HzAsTicks = 4_515_840;
	/// <summary>
	/// 231_211_008_000 / 65536 = 3_528_000, with no remainder.
	/// </summary>
	public const long T65536HzAsTicks = 3_528_000;


	private const string version = "1";

	private long m_ticks;

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	/// <param name="ticks"></param>
	public BKTimeSpan(long ticks)
	{
		m_ticks = ticks;
	}

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	/// <param name="timeSpan"></param>
	public BKTimeSpan(TimeSpan timeSpan)
	{
		// The check compares in seconds because converting an out-of-range TimeSpan to ticks would
		// overflow the long.
		if (timeSpan.TotalSeconds > MaxValue.TotalSeconds ||
		    timeSpan.TotalSeconds < MinValue.TotalSeconds)
		{
			throw new ArgumentOutOfRangeException(nameof(timeSpan), "Exceeds the value domain of BKTimeSpan");
		}

		m_ticks = GetTicks(timeSpan);
	}

	/// <summary>
	/// Initializes a new instance.
	/// </summary>
	public BKTimeSpan(SerializationInfo info, StreamingContext context)
	{
		m_ticks = info.GetInt64("Ticks");
	}

	/// <summary>
	/// The period is 1 / frequency, rounded to the nearest tick. The range check in the
	/// TotalSeconds setter throws if the period does not fit.
	/// </summary>
	public static BKTimeSpan PeriodTime(double frequency)
	{
		return new BKTimeSpan
		{
			TotalSeconds = 1 / frequency
		};
	}

	/// <summary>
	/// Computes the period length from the period time and refines the value in range up to 5 digits
	/// </summary>
	/// <param name="periodTimeInSeconds"></param>
	/// <returns></returns>
	public static BKTimeSpan PeriodTimeRoundedFromSeconds(double periodTimeInSeconds)
	{
		// The frequency is rounded to about five significant digits before it is turned back into
		// a period. For example, a period of 1/44099.7 s gives 44100 Hz, which is exactly
		// 5_242_880 ticks.
		var frequency = 1 / periodTimeInSeconds;

		if (frequency >= 10000)
			frequency = Math.Round(frequency, 0);
		else if (frequency >= 1000)
			frequency = Math.Round(frequency, 1);
		else if (frequency >= 100)
			frequency = Math.Round(frequency, 2);
		else if (frequency >= 10)
			frequency = Math.Round(frequency, 3);
		else if (frequency >= 1)
			frequency = Math.Round(frequency, 4);
		else
			frequency = Math.Round(frequency, 5);

		return PeriodTime(frequency);
	}

	public static BKTimeSpan FromSeconds(double seconds)
	{
		return new BKTimeSpan
		{
			TotalSeconds = seconds
		};
	}

	/// <summary>
	/// Converts the given frequency to a sample rate (= ticks)
	/// </summary>
	/// <param name="frequency"></param>
	/// <returns></returns>
	public static long FromFrequency(double frequency)
	{
		// Adding .5 before truncation rounds to the nearest tick for positive frequencies.
		return new BKTimeSpan((long)(TicksPerSecond / frequency + .5));
	}

	/// <summary>
	/// Converts the given frequency to a sample rate (= ticks)
	/// </summary>
	/// <param name="frequency"></param>
	/// <returns></returns>
	public static long FromFrequency(int frequency)
	{
		// Integer division truncates, but it is exact for any rate that divides 231_211_008_000,
		// such as 44100 or 48000.
		return new BKTimeSpan(TicksPerSecond / frequency);
	}

	/// <summary>
	/// Number of ticks that represents the value of this instance
	/// </summary>
	public long Ticks
	{
		get => m_ticks;
		set => m_ticks = value;
	}

	/// <summary>
	/// Gets or sets the value of this instance in seconds as a floating-point number
	/// </summary>
	public double TotalSeconds
	{
		get => (double)m_ticks / TicksPerSecond;
		set
		{
			if (value > MaxValue.TotalSeconds || value < MinValue.TotalSeconds)
			{
				throw new ArgumentOutOfRangeException(nameof(value),
					value.ToString(CultureInfo.InvariantCulture) +
					" seconds exceeds the value domain of BKTimeSpan");
			}

			// Ticks for MaxValue cannot be recomputed this way. The product, as a double, rounds
			// up to 2^63, which is outside long, so the exact maximum is assigned instead.
			if (value == MaxValue.TotalSeconds)
			{
				m_ticks = MaxValue.Ticks;
			}
			else
			{
				// Rounds to the nearest tick. For example, 0.5 s gives 115_605_504_000 ticks.
				m_ticks = (long)Math.Round(value * TicksPerSecond);
			}
		}
	}

	/// <summary>
	/// Gets or sets the time interval represented by this instance
	/// <para> 100-nanosecond resolution apply, i.e. conversions are rounded to multiples of .1µs =100ns </para>
	/// </summary>
	public TimeSpan TimeSpan
	{
		get => GetTimeSpan(m_ticks);
		set => m_ticks = GetTicks(value);
	}

	/// <summary>
	/// Implicit conversion to long
	/// </summary>
	/// <param name="timeSpan"></param>
	/// <returns></returns>
	public static implicit operator long(BKTimeSpan timeSpan)
	{
		return timeSpan.m_ticks;
	}

	/// <summary>
	/// Implicit conversion to BKTimeSpan
	/// </summary>
	/// <param name="ticks"></param>
	/// <returns></returns>
	public static implicit operator BKTimeSpan(long ticks)
	{
		return new BKTimeSpan(ticks);
	}

	/// <summary>
	/// Binary add operator
	/// </summary>
	/// <param name="operand1"></param>
	/// <param name="operand2"></param>
	/// <returns></returns>
	public static BKTimeSpan operator +(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return new BKTimeSpan(operand1.Ticks + operand2.Ticks);
	}

	/// <summary>
	/// Binary subtract operator
	/// </summary>
	/// <param name="operand1"></param>
	/// <param name="operand2"></param>
	/// <returns></returns>
	public static BKTimeSpan operator -(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return new BKTimeSpan(operand1.Ticks - operand2.Ticks);
	}

	/// <summary>
	/// Unary negation operator
	/// </summary>
	/// <param name="operand"></param>
	/// <returns></returns>
	public static BKTimeSpan operator -(BKTimeSpan operand)
	{
		return new BKTimeSpan(-operand.Ticks);
	}

	/// <summary>
	/// Multiply operator
	/// </summary>
	/// <param name="timeSpan"></param>
	/// <param name="constant"></param>
	/// <returns></returns>
	public static BKTimeSpan operator *(BKTimeSpan timeSpan, int constant)
	{
		return new BKTimeSpan(timeSpan.Ticks * constant);
	}

	/// <summary>
	/// Multiply operator
	/// </summary>
	/// <param name="constant"></param>
	/// <param name="timeSpan"></param>
	/// <returns></returns>
	public static BKTimeSpan operator *(int constant, BKTimeSpan timeSpan)
	{
		return new BKTimeSpan(timeSpan.Ticks * constant);
	}

	/// <summary>
	/// Adds two BKTimeSpan
	/// </summary>
	/// <param name="operand1"></param>
	/// <param name="operand2"></param>
	/// <returns></returns>
	public static BKTimeSpan Add(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1 + operand2;
	}

	/// <summary>
	/// Subtracts two BKTimeSpan
	/// </summary>
	/// <param name="operand1"></param>
	/// <param name="operand2"></param>
	/// <returns></returns>
	public static BKTimeSpan Subtract(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1 - operand2;
	}

	/// <summary>
	/// Unary negation of BKTimeSpan
	/// </summary>
	/// <param name="operand"></param>
	/// <returns></returns>
	public static BKTimeSpan Negate(BKTimeSpan operand)
	{
		return -operand;
	}

	/// <summary>
	/// Multiplies a BKTimeSpan by a constant
	/// </summary>
	/// <param name="timeSpan"></param>
	/// <param name="constant"></param>
	/// <returns></returns>
	public static BKTimeSpan Multiply(BKTimeSpan timeSpan, int constant)
	{
		return timeSpan * constant;
	}

	/// <summary>
	/// Multiplies a BKTimeSpan by a constant
	/// </summary>
	/// <param name="constant"></param>
	/// <param name="timeSpan"></param>
	/// <returns></returns>
	public static BKTimeSpan Multiply(int constant, BKTimeSpan timeSpan)
	{
		return constant * timeSpan;
	}

	public static bool operator ==(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1.Ticks == operand2.Ticks;
	}

	public static bool operator !=(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return !(operand1.Ticks == operand2.Ticks);
	}

	public static bool operator >(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1.Ticks > operand2.Ticks;
	}

	public static bool operator >=(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1.Ticks >= operand2.Ticks;
	}

	public static bool operator <(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1.Ticks < operand2.Ticks;
	}

	public static bool operator <=(BKTimeSpan operand1, BKTimeSpan operand2)
	{
		return operand1.Ticks <= operand2.Ticks;
	}

	public override bool Equals(object obj)
	{
		if (obj is BKTimeSpan q)
			return m_ticks == q.m_ticks;

		return false;
	}

	public override int GetHashCode()
	{
		// Only the low 32 bits of the ticks are used. Equal ticks always give equal hashes.
		return unchecked((int)m_ticks);
	}

	public override string ToString()
	{
		return TotalSeconds.ToString(CultureInfo.CurrentCulture);
	}

	public int CompareTo(object obj)
	{
		// A null argument sorts before every value.
		if (obj == null)
			return 1;
		if (obj is not BKTimeSpan)
			throw new ArgumentException("Must be BKTimeSpan");

		return CompareTo((BKTimeSpan)obj);
	}

	public int CompareTo(BKTimeSpan other)
	{
		if (m_ticks > other.m_ticks) return 1;
		if (m_ticks < other.m_ticks) return -1;

		return 0;
	}

	public bool Equals(BKTimeSpan other)
	{
		return m_ticks == other.m_ticks;
	}

	public void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		info.AddValue("Ticks", Ticks);
	}

	/// <summary>
	/// Converts a TimeSpan to ticks
	/// <para> 100-nanosecond are respected, i.e. conversion are rounded to multiples of .1µs=100ns </para>
	/// </summary>
	/// <param name="timeSpan"></param>
	/// <returns></returns>
	static long GetTicks(TimeSpan timeSpan)
	{
		// compute number of seconds&ticks in TimeSpan with 100ns accuracy
		long t_seconds = timeSpan.Ticks / TimeSpan.TicksPerSecond;
		long t_ticks = timeSpan.Ticks % TimeSpan.TicksPerSecond;

		// Seconds and the sub-second remainder are scaled separately, so the product stays within
		// long. The remainder is below 1e7, and 1e7 * 2.31e11 is about 2.3e18. Adding half the
		// divisor rounds a non-negative remainder to the nearest tick.
		return t_seconds * TicksPerSecond + (t_ticks * TicksPerSecond + TimeSpan.TicksPerSecond / 2) / TimeSpan.TicksPerSecond;
	}

	/// <summary>
	/// Converts ticks to TimeSpan
	/// <para> 100-nanosecond are respected, i.e. conversion are rounded to multiples of .1µs=100ns </para>
	/// </summary>
	/// <param name="ticks"></param>
	/// <returns></returns>
	static TimeSpan GetTimeSpan(long ticks)
	{
		// compute number of seconds&ticks in TimeSpan with 100ns accuracy
		long t_seconds = ticks / TicksPerSecond;
		// The remainder is below 2.31e11, and times 1e7 it is about 2.3e18, which still fits in
		// long. The result is rounded to whole 100 ns TimeSpan ticks.
		long t_ticks = ticks % TicksPerSecond;

		return new TimeSpan(t_seconds * TimeSpan.TicksPerSecond + (t_ticks * TimeSpan.TicksPerSecond + TicksPerSecond / 2) / TicksPerSecond);
	}
}
