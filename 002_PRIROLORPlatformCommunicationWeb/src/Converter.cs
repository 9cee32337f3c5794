using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// A static extension class
    /// </summary>
    public static class Converter
    {
        #region Methods

        /// <summary>
        /// Removes every trailing copy of the character, not just one, and changes the builder in
        /// place. For example "1,2,," becomes "1,2". A null or empty builder is returned as it is.
        /// </summary>
        public static StringBuilder TrimEnd(this StringBuilder sb, char character)
        {
            if (sb == null || sb.Length == 0) return sb;
            int i = sb.Length - 1;
            for (; i >= 0; i--) if (character != sb[i]) break;
            if (i < sb.Length - 1) sb.Length = i + 1;
            return sb;
        }

        /// <summary>
        /// Tries to convert a passed object to a specified value type
        /// </summary>
        /// <typeparam name="T">type to convert to </typeparam>
        /// <param name="value">the source value</param>
        /// <returns>the converted type object</returns>
        public static T ToType<T>(this object value)
        {
            try
            {
                // Null input, or input whose text form is empty, gives default(T), such as 0 for
                // int.
                if (value == null) return default(T);
                if (value.ToString() == string.Empty) return default(T);
                // Arrays are parsed as JSON text, so value.ToString() must yield JSON such as
                // "[1,2]".
                if (typeof(T).IsArray) return (T)JsonConvert.DeserializeObject(value.ToString(), typeof(T));
                // Invariant culture and Trim let " 1.5 " convert to 1.5 whatever the thread
                // culture.
                string strVal = String.Format(CultureInfo.InvariantCulture, "{0}", value).Trim();
                var val = Convert.ChangeType(strVal, typeof(T), CultureInfo.InvariantCulture);
                return (T)val;
            }
            catch
            {
                // Any conversion failure also gives default(T), so "abc" as int reads as 0, the
                // same as a real 0.
                return default(T);
            }
        }

        /// <summary>
        /// Converts a passed array object to an array of enum type T
        /// </summary>
        public static TEnum[] ToEnumArray<TEnum>(this object arrayObject) where TEnum : struct
        {
            // Input that is not an array gives an empty array, never null.
            var array = arrayObject as Array;
            if (array == null) return new TEnum[0];

            var resultArray = new TEnum[array.Length];
            var i = 0;
            foreach (var item in array)
            {
                resultArray[i] = item.ToEnum<TEnum>();
                i++;
            }

            return resultArray;
        }

        public static TEnum ToEnum<TEnum>(this object value) where TEnum : struct
        {
            // Names match case-insensitively; text that does not parse gives the enum's zero
            // value.
            if (Enum.TryParse(value.ToString(), true, out TEnum result))
                return result;

            return default(TEnum);
        }

        /// <summary>
        /// Converts each element through ToType, so elements that do not convert become default
        /// instead of throwing.
        /// </summary>
        public static T[] ConvertArrayType<T>(this Array array)
        {
            var i = 0;
            var returnArray = new T[array.Length];
            foreach (var item in array)
            {
                returnArray[i] = item.ToType<T>();
                i++;
            }
            return returnArray;
        }

        public static T[] ToArray<T>(this JArray orgArray)
        {
            var len = orgArray.Count;
            var array = new T[len];
            var i = 0;
            foreach (var item in orgArray)
            {
                array[i] = item.ToType<T>();
                i++;
            }
            return array;
        }

        /// <summary>
        /// Brings a JArray of JValue objects to an array of enum type TEnum
        /// </summary>
        public static TEnum[] ToEnumArray<TEnum>(this JArray orgArray) where TEnum : struct
        {
            var len = orgArray.Count;
            var array = new TEnum[len];
            var i = 0;
            foreach (var item in orgArray)
            {
                array[i] = item.ToEnum<TEnum>();
                i++;
            }
            return array;
        }

        /// <summary>
        /// Converts the Array object to a JSON array string
        /// </summary>
        public static string ToJsonString(this Array array)
        {
            StringBuilder jsonArrayStrg = new StringBuilder();
            jsonArrayStrg.AppendFormat(CultureInfo.InvariantCulture, string.Empty, true);

            // Build json array
            jsonArrayStrg.Append("[");

            // Nested arrays recurse through the object overload. An empty array gives "[]" because
            // trimming a bare "[" leaves it unchanged.
            foreach (var item in array)
                jsonArrayStrg.Append(item.ToJsonString() + ",");

            return jsonArrayStrg?.TrimEnd(',').ToString() + "]";
        }

        /// <summary>
        /// Converts the string value to a JSON string containing a value type and the value or array
        /// </summary>
        /// <param name="value">the value to convert</param>
        public static string ToJsonString(this object value)
        {
            StringBuilder strg = new StringBuilder();
            strg.AppendFormat(CultureInfo.InvariantCulture, string.Empty, true);
            // Quotes, backslashes and control characters are escaped as JSON requires.
            if (value is string || value is Enum)
            {
                strg.Append(JsonConvert.ToString(value.ToString()));
            }
            else if (value is bool)
            {
                // bool.ToString gives "True"; lowering it yields JSON true.
                strg.Append(value.ToString().ToLowerInvariant());
            }
            else if (value is Array)
            {
                var arrayStrg = ((Array)value).ToJsonString();
                strg.Append(arrayStrg);
            }
            else if (value is List<int>)
            {
                var arrayList = (List<int>)value;
                var arrayStrg = arrayList.ToArray().ToJsonString();
                strg.Append(arrayStrg);
            }
            else
            {
                // Numbers use the invariant culture, so 1.5 is written with a dot. A null value
                // yields an empty string here.
                strg.Append(string.Format(CultureInfo.InvariantCulture, "{0}", value));
            }

            return strg.ToString();
        }

        /// <summary>
        /// Tries to determine whether an array of JTokens is an array of float. 
        /// </summary>
        /// <remarks>This is determined by checking if at least one element within the array is a float</remarks>
        public static bool IsFloatArray(this JToken[] tokens)
        {
            if (tokens.Length <= 0) return false;

            // One float element is enough, so [1, 2.5] counts as a float array.
            return tokens.Any(value => value.Type == JTokenType.Float);
        }

        /// <summary>
        /// Tries to determine whether an array of JTokens is an array of int. 
        /// </summary>
        /// <remarks>This is determined by checking if the type of the first element of the array is an int</remarks>
        public static bool IsIntArray(this JToken[] tokens)
        {
            if (tokens.Length <= 0) return false;

            // Only the first element is checked, so [1, 2.5] also passes. ToArray therefore tests
            // for float first.
            return (tokens[0] as JValue)?.Type == JTokenType.Integer;
        }

        /// <summary>
        /// T must be an array type and value an actual array; anything else gives default(T).
        /// </summary>
        internal static T ToArray<T>(this object value)
        {
            if (value == null) return default(T);
            if (!typeof(T).IsArray) return default(T);
            if (!value.GetType().IsArray) return default(T);
            if (value.ToString() == string.Empty) return default(T);

            try
            {
                // Return float array if it is
                var floatArray = value as float[];
                // A float[] passes through unconverted. If T is not float[], the cast throws and
                // the catch returns default.
                if (floatArray != null) return (T)(object)floatArray;

                var tokenArray = value as JToken[];
                // Among other array types, only JToken[] is handled; int[] for example gives
                // default(T).
                if (tokenArray == null) return default(T);

                if (tokenArray.IsFloatArray()) return (T)(object)tokenArray.ConvertArrayType<float>();
                if (tokenArray.IsIntArray()) return (T)(object)tokenArray.ConvertArrayType<int>();
                // Arrays that are neither float nor int fall back to strings.
                return (T)(object)tokenArray.ConvertArrayType<string>();
            }
            catch
            {
                return default(T);
            }
        }

        #endregion
    }
}
