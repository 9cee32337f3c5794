/*
 * Holds license key, version and expiry texts and converts them to and from a License element with
 * three attributes.
 */
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel {
    public class License {

        public License(string key, string version, string expireDate) {
            Key = key;
            Version = version;
            ExpireDate = expireDate;
        }

        public string Key { get; set; }

        public string Version { get; set; }

        public string ExpireDate { get; set; }

        /// <summary>
        /// Each property must be non-null here, since LINQ to XML rejects an XAttribute with a null
        /// value.
        /// </summary>
        public XElement Xml {
            get {
                var licenseXml = new XElement("License", 
                    new XAttribute("Key", Key),
                    new XAttribute("Version", Version),
                    new XAttribute("ExpireDate", ExpireDate));
                return licenseXml;
            }
        }

        /// <summary>
        /// All three attributes are required; a missing or whitespace-only one raises
        /// PeltavelFormatException instead of yielding a partial license.
        /// </summary>
        internal static License Create(XElement xml) {
            string key = xml.Attribute("Key")?.Value;
            string version = xml.Attribute("Version")?.Value;
            string expireDate = xml.Attribute("ExpireDate")?.Value;

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(expireDate))
                throw new PeltavelFormatException("License elements must contain 'Key', 'Version' and 'ExpireDate' attributes");

            var license = new License(key, version, expireDate);
            return license;
        }
    }
}
