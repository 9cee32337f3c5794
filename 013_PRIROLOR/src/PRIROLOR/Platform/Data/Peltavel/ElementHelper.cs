using System;
using System.Globalization;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    /// <summary>
    /// Offers methods to conveniently retrieve and parse values from an XELement.
    /// </summary>
    public static class ElementHelper {

        /// <summary>
        /// Retrieves the value from an XML element containing a unit. For example 
        /// the element could be &lt;element Unit="m"&gt;100&lt;/element&gt;. In this case the 
        /// value passed in the "number"-parameter would be set to 100 and "m" would
        /// be passed back in the "unit"-parameter.
        /// </summary>
        /// <param name="xml">The XElement containing the desired value</param>
        /// <param name="parameter">The name of the required element</param>
        /// <param name="number">The number parsed from the value of the element</param>
        /// <param name="unit">The unit that could be retrieved from the Unit attribute of the element</param>
        /// <returns>True if the element exists and has a numeric value, false otherwise</returns>
        public static bool ElementWithUnit(this XElement xml, string parameter, out double number, out string unit) {
            // When the text does not parse the method returns false with a null unit.
            number = 1;
            unit = null;
            var e = xml.Element(parameter);
            if (e != null) {
                var valueString = e.Value;
                if (!string.IsNullOrWhiteSpace(valueString))
                {
                    if (double.TryParse(valueString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number))
                    {
                        unit = e.Attribute("Unit")?.Value;
                        return true;
                    }
                }
            }
            return false;

        }

        /// <summary>
        /// All numeric readers use the invariant culture, so "1.5" is read the same on any machine;
        /// AllowThousands also accepts "1,000" as 1000.
        /// </summary>
        public static bool DoubleElement(this XElement xml, string parameter, out double number) {
            number = 0;
            string valueString = xml.Element(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            // Int, bool and date readers behave alike: false for missing, blank or unparsable
            // text, with the out value at its default.
            return double.TryParse(valueString, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number);
        }

        public static bool IntElement(this XElement xml, string parameter, out int number) {
            number = 0;
            string valueString = xml.Element(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            return int.TryParse(valueString, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number);
        }

        public static bool IntAttribute(this XElement xml, string parameter, out int number) {
            number = 0;
            string valueString = xml.Attribute(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            return int.TryParse(valueString, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out number);
        }

        public static bool BoolElement(this XElement xml, string parameter, out bool boolean) {
            boolean = false;
            string valueString = xml.Element(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            // bool.TryParse accepts "True" and "false" in any case but not "1" or "0".
            return bool.TryParse(valueString, out boolean);
        }

        public static bool DateTimeElement(this XElement xml, string parameter, out DateTime dateTime) {
            dateTime = DateTime.MinValue;
            string valueString = xml.Element(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            return DateTime.TryParse(valueString, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
        }

        /// <summary>
        /// Parsing is case sensitive and also accepts numeric text such as "7", even when no member
        /// has that value.
        /// </summary>
        public static bool EnumElement<T>(this XElement xml, string parameter, out T enumValue) where T : struct {
            enumValue = default(T);
            string valueString = xml.Element(parameter)?.Value;
            if (string.IsNullOrWhiteSpace(valueString)) return false;
            return Enum.TryParse(valueString, out enumValue);
        }
    }
}
