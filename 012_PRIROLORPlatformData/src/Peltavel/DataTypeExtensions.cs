/*
 * Converts between the platform's value types and their text and type-name forms, and does the
 * arithmetic that sequences with implicit linear or logarithmic indexes need. Each generic method
 * tests typeof(T) against a fixed list and unboxes through object to reach the concrete type, so
 * an unsupported type fails at run time, not at compile time. ToDescriptionString and ToDataType
 * map types to short names and back, and ConvertToString and ConvertToType<T>(string) form a text
 * round trip in invariant culture. The object overload of ConvertToType coerces a value already in
 * memory, and StructSize reports per-element byte sizes.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public static class DataTypeExtensions
    {
        /// <summary>
        /// Implements the explicit extrapolation formula used by explicitly linear index sequences
        /// </summary>
        /// <typeparam name="T">Data type of the values in the sequence</typeparam>
        /// <param name="valueAtIndex">Known value from a specific index</param>
        /// <param name="index">Known index corresponding to the provided value</param>
        /// <param name="extrapolateValue">Value for which to extrapolate the index</param>
        /// <param name="delta">Difference between known value and value for which to extrapolate index</param>
        /// <returns>Extrapolated index corresponding to the provided value</returns>
        public static long ExtrapolateIndex<T>(this T valueAtIndex, long index, T extrapolateValue, T delta) where T : struct 
        {
            // Each branch reads the three values as one concrete type and computes index + (target
            // - known) / delta. For example, known value 10 at index 2, target 25 and delta 5 give
            // 2 + 15 / 5 = 5.
            if (typeof(T) == typeof(BKTimeSpan))
            {
                // BKTimeSpan works in whole ticks, so the division truncates toward zero. With the
                // numbers above, a target of 27 ticks still yields index 5.
                long valueAtIndexTicks = ((BKTimeSpan)(object)valueAtIndex).Ticks;
                long extrapolateValueTicks = ((BKTimeSpan)(object)extrapolateValue).Ticks;
				long deltaTicks = ((BKTimeSpan)(object)delta).Ticks;

				// A zero step would divide by zero, so -1 is returned instead of dividing.
				if(deltaTicks == 0)
					return -1;
				
				long extrapolatedIndex = index + (extrapolateValueTicks - valueAtIndexTicks) / deltaTicks;
				
                return extrapolatedIndex;
            }
            else if (typeof(T) == typeof(float))
            {
                float valueAtIndexFloat = (float)(object)valueAtIndex;
                float extrapolateValueFloat = (float)(object)extrapolateValue;
                float deltaFloat = (float)(object)delta;

				if(deltaFloat == 0f)
					return -1;

				// The cast truncates the quotient toward zero, so 2.9 steps past index 4 gives 6.
				// A target below the known value gives an index below the known one, which can be
				// negative.
				var extrapolatedIndex = index + (long)((extrapolateValueFloat - valueAtIndexFloat) / deltaFloat);
                return extrapolatedIndex;
            }
            else if (typeof(T) == typeof(double))
            {
                double valueAtIndexFloat = (double)(object)valueAtIndex;
                double extrapolateValueFloat = (double)(object)extrapolateValue;
                double deltaFloat = (double)(object)delta;

				if(deltaFloat == 0d)
					return -1;

				// Same formula as the float branch, carried out in double precision.
				var extrapolatedIndex = index + (long)((extrapolateValueFloat - valueAtIndexFloat) / deltaFloat);
                return extrapolatedIndex;
            }
            else if (typeof(T) == typeof(int))
            {
                int valueAtIndexInt = (int)(object)valueAtIndex;
                int extrapolateValueInt = (int)(object)extrapolateValue;
                int deltaInt = (int)(object)delta;

				if(deltaInt == 0)
					return -1;

				// The subtraction and division happen in int, and the result is widened to long
				// only when it is added to index.
				var extrapolatedIndex = index + (extrapolateValueInt - valueAtIndexInt) / deltaInt;
                return extrapolatedIndex;
            }
            else if (typeof(T) == typeof(short))
            {
                short valueAtIndexShort = (short)(object)valueAtIndex;
                short extrapolateValueShort = (short)(object)extrapolateValue;
                short deltaShort = (short)(object)delta;

				if(deltaShort == 0)
					return -1;

				// The short operands are promoted to int for the subtraction and division, so the
				// difference itself cannot wrap at 16 bits.
				var extrapolatedIndex = index + (extrapolateValueShort - valueAtIndexShort) / deltaShort;
                return extrapolatedIndex;
            }
			else if (typeof(T) == typeof(long))
			{
				// Any type other than the six handled here, including both complex types, falls
				// through to the ArgumentException below.
				long valueAtIndexLong = (long)(object)valueAtIndex;
				long extrapolateValueLong = (long)(object)extrapolateValue;
				long deltaLong = (long)(object)delta;

				if(deltaLong == 0)
					return -1;

				var extrapolatedIndex = index + (extrapolateValueLong - valueAtIndexLong) / deltaLong;
                return extrapolatedIndex;
			}
			else
				throw new ArgumentException(string.Format("Datatype {0} cannot be used in sequence with implicit linear index mapping", typeof(T)));
        }

        /// <summary>
        /// Calculate a number of increments.
        /// </summary>
        /// <typeparam name="T">Data type of the values in the sequence</typeparam>
        /// <param name="sum">Initial value</param>
        /// <param name="number">Number of increments</param>
        /// <param name="increment">Value of a single increment</param>
        /// <returns>The resulting value</returns>
        public static T MultiplyAndAdd<T>(this T sum, long number, T increment) where T : struct
        {
            // Returns sum + increment × number for the concrete type, which is the value number
            // steps along a linear sequence. For example, 1.5f with number 4 and increment 0.25f
            // gives 2.5f.
            if (typeof(T) == typeof(float))
            {
                float sumFloat = (float)(object)sum;
                float incrementFloat = (float)(object)increment;
                // number is converted to float for the product, so very large counts lose
                // precision.
                float result = sumFloat + incrementFloat * number;

                return (T)(object)result;
            }

            if (typeof(T) == typeof(double))
            {
                double sumFloat = (double)(object)sum;
                double incrementFloat = (double)(object)increment;
                double result = sumFloat + incrementFloat * number;

                return (T)(object)result;
            }

            if (typeof(T) == typeof(short))
            {
                short sumShort = (short)(object)sum;
                short incrementShort = (short)(object)increment;
                // The product is computed in int with number cast to int, and the cast back to
                // short keeps only the low 16 bits. So 30000 + 10000 × 1 wraps to -25536.
                short result = (short)(sumShort + incrementShort * (int)number);

                return (T)(object)result;
            }

            if (typeof(T) == typeof(int))
            {
                int sumInt = (int)(object)sum;
                int incrementInt = (int)(object)increment;
                // number is cast to int before multiplying, so both the count and the product use
                // 32-bit int arithmetic.
                int result = sumInt + incrementInt * (int)number;

                return (T)(object)result;
            }

			if (typeof(T) == typeof(long))
			{
				long sumLong = (long)(object)sum;
				long incrementLong = (long)(object)increment;
				long result = sumLong + incrementLong * number;
				
				return (T)(object)result;
			}

			if (typeof(T) == typeof(BKTimeSpan))
			{
				long sumTicks = ((BKTimeSpan)(object)sum).Ticks;
				long incrementTicks = ((BKTimeSpan)(object)increment).Ticks;
				// Works in ticks: 10 ticks plus 3 increments of 5 ticks gives a BKTimeSpan of 25
				// ticks.
				long totalIncrementTicks = sumTicks + incrementTicks * number;
				
				return (T)(object)new BKTimeSpan(totalIncrementTicks);
			}

			if (typeof (T) == typeof (ComplexSingle))
			{
				ComplexSingle startComplex = (ComplexSingle) (object) sum;
				ComplexSingle incrementComplex = (ComplexSingle) (object) increment;
				// number is cast to float to scale the complex increment, and the scaled increment
				// is added to the start.
				ComplexSingle resultComplex = startComplex + incrementComplex*(float) number;

				return (T) (object) resultComplex;
			}

			if (typeof (T) == typeof (Complex))
			{
				Complex startComplex = (Complex) (object) sum;
				Complex incrementComplex = (Complex) (object) increment;
				Complex resultComplex = startComplex + incrementComplex*(double) number;

				return (T) (object) resultComplex;
			}

			// Any type not listed above, such as byte or uint, throws instead of returning a
			// value.
			throw new ArgumentException(string.Format("Datatype {0} cannot be used in sequence with implicit linear index mapping", typeof (T)));
        }

        /// <summary>
        /// Calculate a number of products.
        /// </summary>
        /// <typeparam name="T">Data type of the values in the sequence</typeparam>
        /// <param name="product">Initial value</param>
        /// <param name="number">Number of products</param>
        /// <param name="factor">Value of a single factor</param>
        /// <returns>The resulting value</returns>
        public static T RaiseToPower<T>(this T product, long number, T factor) where T : struct
        {
            // Multiplies product by factor number times in a loop, so the cost grows linearly with
            // number, and a number of zero or less returns product unchanged. For example, 2.0
            // with number 3 and factor 10 gives 2000.
            if (typeof(T) == typeof(float))
            {
                float sumFloat = (float)(object)product;
                float incrementFloat = (float)(object)factor;

                for (int i = 0; i < number; i++)
                    sumFloat *= incrementFloat;

                return (T)(object)sumFloat;
            }

            if (typeof(T) == typeof(double))
            {
                double productDouble = (double)(object)product;
                double factorDouble = (double)(object)factor;

                for (int i = 0; i < number; i++)
                    productDouble *= factorDouble;

                return (T)(object)productDouble;
            }

            if (typeof(T) == typeof(short))
            {
                short sumShort = (short)(object)product;
                short incrementShort = (short)(object)factor;

                // Compound *= on short truncates each step to 16 bits. So 2 multiplied by 200
                // twice gives 80000, which wraps to 14464.
                for (int i = 0; i < number; i++)
                    sumShort *= incrementShort;

                return (T)(object)sumShort;
            }

            if (typeof(T) == typeof(int))
            {
                int productInt = (int)(object)product;
                int factorInt = (int)(object)factor;

                for (int i = 0; i < number; i++)
                    productInt *= factorInt;

                return (T)(object)productInt;
            }

			if (typeof(T) == typeof(long))
			{
				long productLong = (long)(object)product;
				long factorLong = (long)(object)factor;
				
				for (int i = 0; i < number; i++)
                    productLong *= factorLong;

                return (T)(object)productLong;
			}

			if (typeof(T) == typeof(BKTimeSpan))
			{
				// Both operands are reduced to raw tick counts and multiplied as longs, and the
				// result is wrapped back as ticks.
				long productTicks = ((BKTimeSpan)(object)product).Ticks;
				long factorTicks = ((BKTimeSpan)(object)factor).Ticks;

				for (int i = 0; i < number; i++)
					productTicks *= factorTicks;
				
				return (T)(object)new BKTimeSpan(productTicks);
			}

			if (typeof (T) == typeof (ComplexSingle))
			{
				ComplexSingle productComplex = (ComplexSingle) (object) product;
				ComplexSingle factorComplex = (ComplexSingle) (object) factor;

				for (int i = 0; i < number; i++)
					productComplex *= factorComplex;

				return (T) (object) productComplex;
			}

			if (typeof (T) == typeof (Complex))
			{
				Complex productComplex = (Complex) (object) product;
				Complex factorComplex = (Complex) (object) factor;

				for (int i = 0; i < number; i++)
					productComplex *= factorComplex;
				
				return (T) (object) productComplex;
			}

			// The message names logarithmic mapping here, whereas the other two arithmetic methods
			// name linear mapping.
			throw new ArgumentException(string.Format("Datatype {0} cannot be used in sequence with implicit logarithmic index mapping", typeof (T)));
        }

        /// <summary>
        /// Convert datatype to description string.
        /// </summary>
        /// <param name="dataType">Datatype to convert</param>
        /// <returns>Datatype description string</returns>
        public static string ToDescriptionString(this Type dataType)
        {
            // Each listed type maps to a fixed name that ToDataType maps back. Any type not listed
            // yields null.
            if (dataType == typeof(char))
                return "Char";

            if (dataType == typeof(string))
                return "String";

            if (dataType == typeof(float))
                return "Single";

            if (dataType == typeof(double))
                return "Double";

            if (dataType == typeof(ComplexSingle))
                return "ComplexSingle";

            if (dataType == typeof(Complex))
                return "Complex";

            if (dataType == typeof(byte))
                return "Byte";

            if (dataType == typeof(sbyte))
                return "SByte";

            if (dataType == typeof(short))
                return "Int16";

            if (dataType == typeof(ushort))
                return "UInt16";

            if (dataType == typeof(Int24))
                return "Int24";

            if (dataType == typeof(int))
                return "Int32";

            if (dataType == typeof(uint))
                return "UInt32";

            if (dataType == typeof(long))
                return "Int64";

            if (dataType == typeof(BKTimeSpan))
                return "BKTimeSpan";

            if (dataType == typeof(DataQuality))
                return "DataQuality";

            if (dataType == typeof(Rotation))
                return "Rotation";

            if (dataType == typeof(bool))
                return "Boolean";

            if (dataType == typeof(dB100))
                return "dB100";

            if (dataType == typeof(MarkerValueRecordBoolean))
                return "MarkerValueRecordBoolean";

            if (dataType == typeof(GlobalPosition))
                return "GlobalPosition";

			if (dataType == typeof(RawCanMessage))
				return "RawCanMessage";

			if (dataType == typeof(DateTime))
				return "DateTime";

            if (dataType == typeof(MinMax))
                return "MinMax";

            if (dataType == typeof(ToleranceCurveCheckResult))
                return "ToleranceCurveCheckResult";


            // This null is what ConvertToString writes when it formats an unlisted Type value.
            return null;
        }

        /// <summary>
        /// Convert description string to datatype.
        /// </summary>
        /// <param name="typeName">Datatype description string</param>
        /// <returns>Datatype</returns>
        public static Type ToDataType(this string typeName)
        {
            // Inverse of ToDescriptionString. A C# string switch compares ordinally, so the names
            // are matched case-sensitively.
            switch (typeName)
            {
                case "Char":
                    return typeof(char);
                case "String":
                    return typeof(string);
                case "Single":
                    return typeof(float);
                case "Double":
                    return typeof(double);
                case "ComplexSingle":
                    return typeof(ComplexSingle);
                case "Complex":
                    return typeof(Complex);
                case "Byte":
                    return typeof(byte);
                case "SByte":
                    return typeof(sbyte);
                case "Int16":
                    return typeof(short);
                case "UInt16":
                    return typeof(ushort);
                case "Int24":
                    return typeof(Int24);
                case "Int32":
                    return typeof(int);
                case "UInt32":
                    return typeof(uint);
                case "Int64":
                    return typeof(long);
                case "BKTimeSpan":
                    return typeof(BKTimeSpan);
                case "DataQuality":
                    return typeof(DataQuality);
                case "Rotation":
                    return typeof(Rotation);
                case "Boolean":
                    return typeof(bool);
                case "dB100":
                    return typeof(dB100);
                case "MarkerValueRecordBoolean":
                    return typeof(MarkerValueRecordBoolean);
                case "GlobalPosition":
                    return typeof(GlobalPosition);
				case "RawCanMessage":
					return typeof(RawCanMessage);
				case "DateTime":
					return typeof(DateTime);
                case "MinMax":
                    return typeof(MinMax);
                case "ToleranceCurveCheckResult":
                // This extra name is accepted as an alias for the same type, although
                // ToDescriptionString never produces it.
                case "ToleranceCurveCheckResultContainer":
                    return typeof(ToleranceCurveCheckResult);
                default:
                    // Names outside the table go to Type.GetType with throwOnError false, so a
                    // name that cannot be resolved returns null instead of throwing.
                    var typeFromTypeName = Type.GetType(typeName, false);
                    return typeFromTypeName;
            }
        }

        /// <summary>
        /// Convert value object to string.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>String representation</returns>
        public static string ConvertToString(this object value)
        {
            // Null becomes the literal text null, which ConvertToType<T>(string) turns back into
            // default(T).
            if (value == null)
                return "null";

            if (value is string)
                return value as string;

            // A Type is written by its short description name, or as null for an unlisted type.
            var type = value as Type;

            if (type != null)
                return type.ToDescriptionString();

            var arr = value as Array;

            // Elements are converted recursively and joined with single spaces, and an empty array
            // gives an empty string. ConvertToType reads them back by splitting on spaces and
            // tabs.
            if (arr != null)
            {
                string result = string.Empty;
                for (int i = 0; i < arr.Length; i++)
                {
                    var obj = arr.GetValue(i);
                    if (i == 0)
                        result += obj.ConvertToString();
                    else
                        result += " " + obj.ConvertToString();
                }
                return result;
            }

            // The next four checks replace the value with a raw number so the numeric formatting
            // below writes it. BKTimeSpan and Rotation become tick counts, dB100 becomes its Value
            // and Int24 becomes an Int32.
            if (value is BKTimeSpan)
                value = ((BKTimeSpan)value).Ticks;

            if (value is Rotation)
                value = ((Rotation)value).Ticks;

            if (value is dB100)
                value = ((dB100)value).Value;

            if (value is Int24)
                value = ((Int24)value).Int32Value;

            // G17 for double and G9 for float keep enough digits for the text to parse back to the
            // same value.
            if (value is double)
                return ((double)value).ToString("G17", CultureInfo.InvariantCulture);

            if (value is float)
                return ((float)value).ToString("G9", CultureInfo.InvariantCulture);

            // Convert.ToString with invariant culture writes bool as True or False, which
            // Convert.ToBoolean reads back.
            if (value is char || value is byte || value is sbyte || value is int || value is short || value is long || 
                value is uint || value is ushort || value is ulong || value is bool)
                return Convert.ToString(value, CultureInfo.InvariantCulture);

            if (value is ComplexSingle)
                return ((ComplexSingle)value).ToString("G9", CultureInfo.InvariantCulture);

            if (value is Complex)
                return ((Complex)value).ToString("G17", CultureInfo.InvariantCulture);

            if (value is Fraction)
                return ((Fraction)value).ToString(CultureInfo.InvariantCulture);

            // DateTime and DataQuality are replaced, not returned, so they reach the final
            // ToString. The DateTime text uses invariant culture.
            if (value is DateTime)
                value = ((DateTime)value).ToString(CultureInfo.InvariantCulture);

            if (value is DataQuality)
                value = ((DataQuality)value).Validity;

            if (value is MinMax)
                return ((MinMax)value).ToString("G9", CultureInfo.InvariantCulture);

            // Any type not matched above falls back to its own ToString.
            return value.ToString();
        }

        /// <summary>
        /// Convert string to value object.
        /// </summary>
        /// <param name="value">String representation</param>
        /// <returns>Value object</returns>
        public static T ConvertToType<T>(this string value)
        {
            // Both null and the text null give default(T), which matches what ConvertToString
            // writes for null.
            if (value == null || value == "null")
                return default(T);

            Type baseType = typeof (T);


            if (baseType == typeof (string))
                return (T) (object) value;

            if (baseType == typeof (Type))
                return (T) (object) value.ToDataType();

            // The text is split on spaces and tabs with empty pieces dropped, and each piece goes
            // through Convert.ChangeType. For example, "1 2  3" read as int[] gives three
            // elements.
            if (baseType.GetTypeInfo().IsArray)
            {
                var stringArr = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var elementBaseType = baseType.GetTypeInfo().GetElementType();
                var result = Array.CreateInstance(elementBaseType,stringArr.Length);
                for(int i=0;i<stringArr.Length;i++)
                {
                    var element = Convert.ChangeType(stringArr[i],elementBaseType, CultureInfo.InvariantCulture);
                    result.SetValue(element,i);
                }
                return (T)(object)result;
            }

            // Nullable targets are unwrapped here, after the array check, so int? parses like int.
            // The null text case was already handled at the top.
            Type nullableUnderlyingType = Nullable.GetUnderlyingType(baseType);
            if (nullableUnderlyingType != null)
                baseType = nullableUnderlyingType;

            // Enum.Parse matches names case-sensitively and also accepts numeric text.
            if (baseType.GetTypeInfo().IsEnum)
                return (T)Enum.Parse(baseType, value);

            if (baseType == typeof(char))
                return (T)(object)Convert.ToChar(value);

            if (baseType == typeof (bool))
                return (T) (object) Convert.ToBoolean(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (float))
                return (T) (object) Convert.ToSingle(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (double))
                return (T) (object) Convert.ToDouble(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (byte))
                return (T) (object) Convert.ToByte(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (sbyte))
                return (T) (object) Convert.ToSByte(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (short))
                return (T) (object) Convert.ToInt16(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (ushort))
                return (T) (object) Convert.ToUInt16(value, CultureInfo.InvariantCulture);

            // Int24 is parsed as int first and then passed to the Int24 constructor.
            if (baseType == typeof (Int24))
                return (T) (object) new Int24(Convert.ToInt32(value, CultureInfo.InvariantCulture));

            if (baseType == typeof (int))
                return (T) (object) Convert.ToInt32(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (uint))
                return (T) (object) Convert.ToUInt32(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (long))
                return (T) (object) Convert.ToInt64(value, CultureInfo.InvariantCulture);

			if (baseType == typeof (DateTime))
				return (T) (object) Convert.ToDateTime(value, CultureInfo.InvariantCulture);

            if (baseType == typeof(ComplexSingle))
                return (T)(object)ComplexSingle.Parse(value, CultureInfo.InvariantCulture);

            if (baseType == typeof(Complex))
                return (T)(object)Complex.Parse(value, CultureInfo.InvariantCulture);
            
            if (baseType == typeof(MinMax))
                return (T)(object)MinMax.Parse(value, CultureInfo.InvariantCulture);

            // BKTimeSpan and Rotation text is read as a tick count, matching what ConvertToString
            // writes.
            if (baseType == typeof (BKTimeSpan))
                return (T) (object) new BKTimeSpan(Convert.ToInt64(value, CultureInfo.InvariantCulture));

            if (baseType == typeof (Rotation))
                return (T) (object) new Rotation(Convert.ToInt64(value, CultureInfo.InvariantCulture));

            // dB100 text is read as a double and passed through dB100.FromDouble.
            if (baseType == typeof (dB100))
                return (T) (object) dB100.FromDouble(Convert.ToDouble(value, CultureInfo.InvariantCulture));

            if (baseType == typeof(Fraction))
            {
                // Accepts 3 or 3/4. Text with two or more slashes returns default(T), and a
                // non-integer part throws FormatException from int.Parse.
                var ratioValues = value.Split(new[] { '/' });
                int numerator = int.Parse(ratioValues[0],CultureInfo.InvariantCulture);

                if (ratioValues.Length == 1)
                    return (T)(object)new Fraction(numerator);
                if (ratioValues.Length == 2)
                {
                    int denominator = int.Parse(ratioValues[1], CultureInfo.InvariantCulture);
                    return (T)(object)new Fraction(numerator, denominator);
                }
                return default(T);
            }

            // DataQuality text must be a DataValidity name or number that Enum.Parse accepts.
            if (baseType == typeof(DataQuality))
                return (T)(object)new DataQuality((DataValidity)Enum.Parse(typeof(DataValidity), value));

            // An unsupported target type returns default(T) without error, unlike the object
            // overload, which throws.
            return default(T);
        }

        /// <summary>
        /// Convert to value type.
        /// </summary>
        /// <typeparam name="T">Type to convert to</typeparam>
        /// <param name="value">Value</param>
        /// <returns>Value of specified type</returns>
        public static T ConvertToType<T>(this object value)
        {
            // A value that is already of type T is returned as is, so only real conversions reach
            // the checks below.
            if (value == null)
                return default(T);

            if (value is T)
                return (T)value;

            Type baseType = typeof(T);

            // Enums accept either a name string or an integral value for Enum.ToObject.
            if (baseType.GetTypeInfo().IsEnum)
            {
                if (value is string)
                    return (T)Enum.Parse(baseType, value as string);
                else
                    return (T)Enum.ToObject(baseType, value);
            }

            if (baseType == typeof(char))
				return (T)(object)Convert.ToChar(value);

            if (baseType == typeof (string))
                return (T) (object) Convert.ToString(value, CultureInfo.InvariantCulture);

            if (baseType == typeof(float))
                return (T)(object)Convert.ToSingle(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (double))
                return (T) (object) Convert.ToDouble(value, CultureInfo.InvariantCulture);

            // A scalar becomes a complex value through the single-argument constructor. MinMax is
            // built the same way from one float.
            if (baseType == typeof(ComplexSingle))
                return (T)(object)new ComplexSingle(Convert.ToSingle(value, CultureInfo.InvariantCulture));

            if (baseType == typeof(Complex))
                return (T)(object)new Complex(Convert.ToDouble(value, CultureInfo.InvariantCulture));

            if (baseType == typeof(MinMax))
                return (T)(object)new MinMax(Convert.ToSingle(value, CultureInfo.InvariantCulture));
            
            if (baseType == typeof (byte))
                return (T) (object) Convert.ToByte(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (sbyte))
                return (T) (object) Convert.ToSByte(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (short))
                return (T) (object) Convert.ToInt16(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (ushort))
                return (T) (object) Convert.ToUInt16(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (Int24))
                return (T) (object) new Int24(Convert.ToInt32(value, CultureInfo.InvariantCulture));

            if (baseType == typeof (int))
                return (T) (object) Convert.ToInt32(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (uint))
                return (T) (object) Convert.ToUInt32(value, CultureInfo.InvariantCulture);

            if (baseType == typeof (long))
                return (T) (object) Convert.ToInt64(value, CultureInfo.InvariantCulture);

			if (baseType == typeof(DateTime))
				return (T)(object) Convert.ToDateTime(value, CultureInfo.InvariantCulture);

            // A long is taken as ticks and any other value as seconds. So 5L gives 5 ticks, while
            // int 5 or 5.0 gives BKTimeSpan.FromSeconds(5).
            if (baseType == typeof(BKTimeSpan))
            {
                if(value is long)
                    return (T)(object)new BKTimeSpan(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                else
                    return (T)(object)BKTimeSpan.FromSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }

			if (baseType == typeof (DataQuality))
			{
                // Enum.ToObject needs an integral or enum value, so a string here throws
                // ArgumentException.
                DataValidity validity = (DataValidity)Enum.ToObject(typeof(DataValidity), value);
                object dataQuality = new DataQuality(validity);
                return (T)dataQuality;
			}

			if (baseType == typeof (Rotation))
				return (T) (object) new Rotation(Convert.ToInt64(value, CultureInfo.InvariantCulture));

			if (baseType == typeof (dB100))
				return (T) (object) dB100.FromDouble(Convert.ToDouble(value, CultureInfo.InvariantCulture));

			if (baseType == typeof (bool))
				return (T) (object) Convert.ToBoolean(value, CultureInfo.InvariantCulture);

			if (baseType == typeof (Fraction))
			{
				// Only whole numbers are accepted, and the result is a Fraction built from that
				// single integer.
				var fraction = Convert.ToInt32(value);
				object fractionObject = new Fraction(fraction);
				return (T) fractionObject;
			}
				
			// Any target not covered above throws, naming both the source type and the target
			// type.
			throw new ArgumentException(string.Format("Cannot convert from {0} to {1}",value.GetType(),baseType));
        }

        /// <summary>
        /// Size of struct holding this particular data type.
        /// </summary>
        /// <param name="dataType">Datatype to check</param>
        /// <returns>Size in bytes</returns>
        public static int StructSize(this Type dataType)
        {
            // bool and char are fixed at their managed sizes of 1 and 2 bytes, because
            // Marshal.SizeOf reports their default marshaled sizes of 4 and 1.
            if (dataType == typeof(bool))
                return 1;

			if (dataType == typeof(char))
				return 2;

            // MarkerValueRecordBoolean is reported as zero bytes.
            if (dataType == typeof(MarkerValueRecordBoolean))
                return 0;

			// Enums are measured through their underlying integral type, so an enum over byte
			// reports 1.
			if (dataType.GetTypeInfo().IsEnum)
				return Marshal.SizeOf(Enum.GetUnderlyingType(dataType));

			// All other types are sized by Marshal.SizeOf, which throws ArgumentException for
			// types it cannot marshal.
			return Marshal.SizeOf(dataType);
        }
    }
}
