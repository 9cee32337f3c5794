/*
 * Models a measurement unit as an ordered list of UnitPart entries, each holding a text, a
 * physical quantity and an exponent, plus an optional reference part, and reads and writes it as
 * XML. Unit.Create walks the child elements and passes each Part or reference element to the
 * UnitPart XML constructor. The Xml property does the reverse through UnitPart.GetXml. Parts keep
 * the order in which they were added or read.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class Unit
    {
        /// <summary>
        /// This is set only by the part-and-reference constructor and by Create; null means the
        /// unit has no reference.
        /// </summary>
        public UnitPart Reference { get; private set; } = null;
        private List<UnitPart> m_parts = new List<UnitPart>();

        /// <summary>
        /// Create uses this constructor and fills in the parts and reference afterwards.
        /// </summary>
        private Unit()
        {
            // for the static call
        }

        /// <summary>
        /// Constructs a Unit instance, given Text and PhysicalQuantity strings
        /// </summary>
        /// <param name="unitText">The unit text (e.g. m/s/s)</param>
        /// <param name="physicalQuantity">The physical quantity (e.g. Accel)</param>
        public Unit(string unitText, string physicalQuantity)
        {
            // The exponent is 1, so the whole unit text stands as one part.
            m_parts.Add(new UnitPart(unitText, physicalQuantity, 1));
        }

        /// <summary>
        /// Constructs a Unit instance, given multiple UnitParts (e.g. m/s^2)
        /// </summary>
        /// <param name="unitParts"></param>
        public Unit(params UnitPart[] unitParts)
        {
            // An empty array gives a unit with no parts, and a null array makes AddRange throw
            // ArgumentNullException.
            m_parts.AddRange(unitParts);
        }

        /// <summary>
        /// Constructs a Unit instance, given a UnitPart and its reference (e.g. dB rel 1g)
        /// </summary>
        /// <param name="unitPart"></param>
        /// <param name="reference"></param>
        public Unit(UnitPart unitPart, UnitPart reference)
        {
            this.m_parts.Add(unitPart);
            this.Reference = reference;
        }

        public void AddPart(UnitPart unitPart)
        {
            m_parts.Add(unitPart);
        }

        /// <summary>
        /// The 1.0f default converts exactly to 1.0.
        /// </summary>
        public void AddPart(string unitText, string physicalQuantity, double exponent = 1.0f)
        {
            m_parts.Add(new UnitPart(unitText, physicalQuantity, exponent));
        }

        public static Unit Create(XElement element)
        {
            var rv = new Unit();
            foreach (var node in element.Elements())
            {
                // Child elements are matched on their local name only, so any XML namespace is
                // ignored.
                if (node.Name.LocalName == "Part")
                {
                    var unitPart = new UnitPart(node);
                    rv.AddPart(unitPart);
                }
                else if (node.Name.LocalName == "Reference" ||
                    node.Name.LocalName == "DecibelReference")
                {
                    // Reference and DecibelReference fill the same slot, so a second element of
                    // either kind throws.
                    if (rv.Reference != null)
                        throw new ArgumentException("A Unit can only have one 'Reference' XML element");
                    rv.Reference = new UnitPart(node);
                }
                else throw new ArgumentException("Unknown element with name: " + node.Name.LocalName + " found in XML");
            }
            return rv;
        }

        public XElement Xml
        {
            get
            {
                var rv = new XElement("Unit");
                foreach (var part in m_parts)
                {
                    var p = new XElement("Part");
                    part.GetXml(p);
                    rv.Add(p);
                }
                if (Reference != null)
                {
                    // Either source element name is written back as Reference.
                    var r = new XElement("Reference");
                    Reference.GetXml(r);
                    rv.Add(r);
                }
                return rv;
            }
        }

        public IReadOnlyList<UnitPart> Parts
        {
            // Returns the live internal list typed as read-only, so later AddPart calls show
            // through it.
            get { return m_parts; }
        }

    }

    public class UnitPart
    {
        public double Exponent { get; } = 1.0;

        /// <summary>
        /// Constructs a UnitPart instance, given Text and PhysicalQuantity strings
        /// </summary>
        /// <param name="text">The unit text (e.g. m/s/s)</param>
        /// <param name="physicalQuantity">The physical quantity (e.g. Accel)</param>
        /// <param name="exponent">The exponent (defaults to 1)</param>
        public UnitPart(string text, string physicalQuantity, double exponent = 1.0f)
        {
            Text = text;
            PhysicalQuantity = physicalQuantity;
            Exponent = exponent;
        }

        /// <summary>
        /// Text, PhysicalQuantity and Exponent may each appear once. A repeat, an unknown child or
        /// a non-numeric exponent throws ArgumentException. Missing children fall back to empty
        /// strings and an exponent of 1.
        /// </summary>
        internal UnitPart(XElement part)
        {
            string text = null;
            string physicalQuantity = null;
            double? exponent = null;
            foreach (var node in part.Elements())
            {
                if (node.Name.LocalName == "Text")
                {
                    if (text != null)
                        throw new ArgumentException("The unit element: " + part.Name.LocalName + " can only have one 'Text' subelement");
                    var temp = node.Value;
                    // Whitespace-only text becomes an empty string, and any other text is trimmed.
                    if (string.IsNullOrWhiteSpace(temp))
                        text = string.Empty;
                    else
                        text = temp.Trim();
                }
                else if (node.Name.LocalName == "PhysicalQuantity")
                {
                    if (physicalQuantity != null)
                        throw new ArgumentException("The unit element: " + part.Name.LocalName + " can only have one 'PhysicalQuantity' subelement");
                    var temp = node.Value;
                    if (string.IsNullOrWhiteSpace(temp))
                        physicalQuantity = string.Empty;
                    else
                        physicalQuantity = temp.Trim();
                }
                else if (node.Name.LocalName == "Exponent")
                {
                    if (exponent.HasValue)
                        throw new ArgumentException("The unit element: " + part.Name.LocalName + " can only have one 'Exponent' subelement");
                    double temp;
                    // Invariant culture makes '.' the decimal separator, so "-2" and "0.5" both
                    // parse. NumberStyles.Float also accepts forms such as "1e0".
                    if (double.TryParse(node.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                        exponent = temp;
                    else throw new ArgumentException("The unit element: " + part.Name.LocalName + " does not have a valid 'Exponent' number");
                }
                else throw new ArgumentException("Unknown element with name: " + node.Name.LocalName + " found in Unit XML");
            }
            Text = text ?? string.Empty;
            PhysicalQuantity = physicalQuantity ?? string.Empty;
            Exponent = exponent ?? 1.0;
        }

        internal void GetXml(XElement part)
        {
            // Text and PhysicalQuantity have public setters and can be null. In that case the
            // child is skipped, and it reads back as empty.
            if (Text != null)
                part.Add(new XElement("Text", Text));
            if (PhysicalQuantity != null)
                part.Add(new XElement("PhysicalQuantity", PhysicalQuantity));
            // An exponent of 1 is omitted, which matches the default the XML constructor uses when
            // the element is absent.
            if (Exponent != 1)
                part.Add(new XElement("Exponent", Exponent.ToString(CultureInfo.InvariantCulture)));
        }

        public string Text { get; set; }

        public string PhysicalQuantity { get; set; }

    }
}
