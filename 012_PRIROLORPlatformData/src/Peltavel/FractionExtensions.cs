/*
 * Writes a Fraction as an element with Numerator and Denominator children and reads that shape
 * back, parsing in invariant culture.
 */
using System;
using System.Xml.Linq;
using System.Globalization;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public static class FractionExtensions
    {
        /// <summary>
        /// Convert fraction to XML.
        /// </summary>
        /// <param name="fraction">Fraction to convert</param>
        /// <param name="elementName">Name of XML element</param>
        /// <returns>XML element</returns>
        public static XElement ToXml(this Fraction fraction, string elementName)
        {
            var element = new XElement(elementName);
            element.Add(new XElement("Numerator",fraction.Numerator));
            element.Add(new XElement("Denominator",fraction.Denominator));
            return element;
        }

        /// <summary>
        /// Convert XML to fraction.
        /// </summary>
        /// <param name="element">XML element</param>
        /// <returns>Fraction value</returns>
        public static Fraction ToFraction(this XElement element)
        {
            string numerator = element.Element("Numerator")?.Value;
            string denominator = element.Element("Denominator")?.Value;

            // If either child is missing, the result is default(Fraction), not a partial value.
            if (numerator == null || denominator == null)
                return default(Fraction);

            int num = 1;
            int denom = 1;

            // A child whose text does not parse becomes 0, because TryParse sets its output to
            // zero on failure and so overrides the initial 1.
            int.TryParse(numerator, NumberStyles.Integer, CultureInfo.InvariantCulture, out num);
            int.TryParse(denominator, NumberStyles.Integer, CultureInfo.InvariantCulture, out denom);

            return new Fraction(num, denom);
        }
    }
}
