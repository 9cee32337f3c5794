using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// This class represents the signature for a PELTAVEL file
    /// </summary>
    public class Signature
    {
        /// <summary>
        /// The signature item for the whole signature
        /// </summary>
        private SignatureItem m_signatureItem;

        /// <summary>
        /// The signature item for the description (XML text)
        /// </summary>
        private SignatureItem m_descriptionItem;

        /// <summary>
        /// Gets the storage this signature belongs to
        /// </summary>
        public Storage Storage { get; }

        /// <summary>
        /// Gets the method of signature generation
        /// </summary>
        public string Type { get { return m_signatureItem?.Type; } }

        /// <summary>
        /// Get the secret used for signature generation
        /// </summary>
        public string Secret { get { return m_signatureItem?.Secret; } }

        /// <summary>
        /// Sets the contents of the secret
        /// </summary>
        public byte[] SecretContent { set { m_signatureItem.SecretContent = value; } }

        /// <summary>
        /// Verifies data and descriptions of the storage against the signature hashes
        /// </summary>
        /// <param name="data">True to compare data, false to ignore it</param>
        /// <param name="description">True to compare description and signature, false to ignore it</param>
        /// <returns>True if it verifies, false otherwise</returns>
        public bool Verify(bool data, bool description)
        {
            // Verify all data items
            if (data)
            {
                foreach (var item in FileItems)
                {
                    // Skip the description item because it will be verified separately
                    if (item == m_descriptionItem) continue;

                    // Get the file that we can verify data from
                    var file = Storage.MainFile.FileParts.Where(p => p.PartName == item.FilePart).FirstOrDefault();
                    // A listed part absent from the storage fails verification rather than
                    // throwing.
                    if (file == null) return false;

                    // Create the hash for this data
                    byte[] hash = CalculatePartHash(item, file);

                    // Verify the item
                    if (!item.Verify(hash)) return false;
                }
            }

            if (description)
            {
                // Get the description in text
                var xmlText = Storage.MainFile.XmlText;

                // Verify the description
                if (m_descriptionItem != null)
                {
                    byte[] hash = CalculateXml(m_descriptionItem, xmlText);
                    if (!m_descriptionItem.Verify(hash)) return false;
                }

                // Verify the signature
                byte[] hash2 = CalculateSignature(m_signatureItem, xmlText);
                // The overall signature is always checked here; the description hash is checked
                // only when a description item exists.
                if (!m_signatureItem.Verify(hash2)) return false;
            }

            // With both flags false nothing is checked and the result is true.
            return true;
        }

        /// <summary>
        /// Adds a data item to be included in the signing
        /// Equivalent to the File element in the signature
        /// </summary>
        /// <param name="filePart">The file part this is a hash of</param>
        /// <param name="type">The type of hash</param>
        /// <param name="secret">The secret association with this signature</param>
        /// <param name="secretContent">The content of the secret</param>
        public void AddDataFile(string filePart, string type, string secret, byte[] secretContent = null)
        {
            var item = SignatureItem.Create(filePart, type, secret, secretContent);
            m_fileItems.Add(item);
        }

        /// <summary>
        /// Sets the secret content of an existing item
        /// </summary>
        /// <param name="filePart">The file part that the content applies to</param>
        /// <param name="secretContent">The content of the secret</param>
        public void SetDataFileSecretContent(string filePart, byte[] secretContent)
        {
            // Only the first item with that part name is changed; an unknown name is ignored.
            var item = FileItems.Where(i => i.FilePart == filePart).FirstOrDefault();
            if (item != null) item.SecretContent = secretContent;
        }

        /// <summary>
        /// Causes all data files to be included during signature generation
        /// </summary>
        public void AddDefaultDataFiles()
        {
            // Parts are not listed here but at Generate time, so parts created later are still
            // covered.
            m_includeAllData = true;
        }

        /// <summary>
        /// Returns true if this is a default signature, allowing signature generation to always be performed
        /// </summary>
        internal bool DefaultDataFileCheck {  get { return m_isDefault && m_includeAllData; } }

        /// <summary>
        /// Generates an XElement object to represent this signature
        /// </summary>
        internal XElement Xml
        {
            get
            {
                var element = m_signatureItem.Xml;
                // File items are written in list order after the Signature attributes; a
                // constructed signature has the description item first.
                foreach (var item in m_fileItems) element.Add(item.Xml);
                return element;
            }
        }

        /// <summary>
        /// Constructs a Signature object from an XML element
        /// </summary>
        /// <param name="element">The XML element that represents the signature</param>
        internal static Signature Create(Storage storage, XElement element)
        {
            // Create the signature object
            var signatureItem = SignatureItem.Create(element);
            // This constructor adds no description item, so m_descriptionItem stays null unless
            // the XML holds a blank File element, and Verify then checks only the overall
            // signature.
            var signature = new Signature(storage, signatureItem);

            // Add all data file elements
            foreach (var item in element.Elements("File"))
            {
                // Add the file element
                var fileItem = SignatureItem.Create(item);
                if (fileItem != null)
                {
                    signature.m_fileItems.Add(fileItem);
                    // A File element with blank text is the description item; it also stays in the
                    // file list, where Verify skips it by identity and Generate by its empty part
                    // name.
                    if (string.IsNullOrWhiteSpace(fileItem.FilePart)) signature.m_descriptionItem = fileItem;
                }
            }

            return signature;
        }

        /// <summary>
        /// Creates the default signature items
        /// </summary>
        internal static Signature CreateDefault(Storage storage, bool includeData)
        {
            // The "Default" secret makes the key derive from the type and secret strings, as set
            // up in the SignatureItem constructor.
            Signature signature = new Signature(storage, "HMACSHA256", "Default");
            signature.m_isDefault = true;
            signature.m_includeAllData = true;
            return signature;
        }

        /// <summary>
        /// The list of file item signatures
        /// </summary>
        private List<SignatureItem> m_fileItems = new List<SignatureItem>();

        /// <summary>
        /// True if we include all data files in the signature generation
        /// </summary>
        private bool m_includeAllData = false;

        /// <summary>
        /// Identifies that this is a default signature
        /// A default signature allows signature generation to be performed by default
        /// </summary>
        private bool m_isDefault = false;

        /// <summary>
        /// Constructor
        /// </summary>
        internal Signature(Storage storage, string type, string secret, byte[] secretContent = null)
        {
            Storage = storage;
            // A null part name makes this item serialise as the Signature element.
            m_signatureItem = SignatureItem.Create(null, type, secret, secretContent);
            // The description item has an empty, not null, part name, so it is written as an empty
            // File element that Create recognises again on load.
            m_descriptionItem = SignatureItem.Create("", "SHA256", "None");
            m_fileItems.Add(m_descriptionItem);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private Signature(Storage storage, SignatureItem signatureItem)
        {
            Storage = storage;
            m_signatureItem = signatureItem;
        }
        
        /// <summary>
        /// Calculates all signatures for this storage
        /// </summary>
        internal void Generate()
        {
            if (m_includeAllData)
            {
                foreach (var fileInfo in Storage.MainFile.FileParts.Where(p => !string.IsNullOrEmpty(p.PartName)))
                {
                    // Parts already listed keep their own type and secret; only unlisted parts get
                    // SHA256 with no secret.
                    if (!FileItems.Where(f => f.FilePart == fileInfo.PartName).Any()) AddDataFile(fileInfo.PartName, "SHA256", "None");
                }
            }

            // The description item has an empty part name and is skipped here; it is hashed below
            // against the XML text.
            foreach (var item in FileItems.Where(i => !string.IsNullOrEmpty(i.FilePart)))
            {
                // Create the hash for this part file
                var file = Storage.MainFile.FileParts.Where(p => p.PartName == item.FilePart).FirstOrDefault();
                // Unlike Verify, which returns false, a missing part is an error when generating.
                if (file == null) throw new PeltavelStructureException("Could not generate signature for part file " + item.FilePart + " because the part file does not exist in this storage");

                // Calculate the signature
                byte[] hash = CalculatePartHash(item, file);

                // Set the value
                item.Value = hash;
            }

            // Calculate the description signature
            var xmlText = Storage.MainFile.XmlText;
            // The description hash must be stored before the signature hash is computed, because
            // the signature covers the File elements and the description's Value sits in one of
            // them.
            byte[] hashOfDescription = CalculateXml(m_descriptionItem, xmlText);
            m_descriptionItem.Value = hashOfDescription;

            // Get the description in text again as the next signature will add text
            xmlText = Storage.MainFile.XmlText;
            byte[] hash2 = CalculateSignature(m_signatureItem, xmlText);
            m_signatureItem.Value = hash2;
        }

        /// <summary>
        /// Calculates the hash of a part file's data: an associated file is read from its own
        /// stream, a part without a file hashes as empty data.
        /// </summary>
        private byte[] CalculatePartHash(SignatureItem item, PeltavelFile.FileInfo file)
        {
            // An associated file whose File is null is hashed from its own stream, from position 0
            // to its end.
            if (file.File == null && file.IsAssociatedFile)
            {
                using (var stream = Storage.CreateStream(file.PartName, StreamMode.SequentialRead))
                {
                    return item.Calculate(stream, 0, stream.Length);
                }
            }
            // A part with no data hashes as empty input, through CalculateFinal alone.
            if (file.File == null) return item.CalculateFinal(new byte[] { }, 0, 0);
            return item.Calculate(file.File.Stream, file.File.StartPosition, file.File.Size);
        }

        /// <summary>
        /// Calculates the XML portion of the signature
        /// This is done in a custom way in order to preserve white space of the original XML as read from the file
        /// </summary>
        private byte[] CalculateXml(SignatureItem item, string xmlText)
        {
            // The Xml text to contains quote characters within text included in the calcuation
            // This allows this function to work if double or single quotes are required (but currently not used)
            string quote = "\"";

            // Get the index in the Xml text to start calculations
            int start = 0;

            // Skip to the <?xml tag
            if (SkipUntil(xmlText, "<?xml", ref start) == false) return null;

            // Include the <Signature> tag
            if (CheckUntil(item, xmlText, "<Signature", ref start) == false) return null;

            // Include the Value attribute and quote up to the value
            if (CheckUntil(item, xmlText, "Value", ref start) == false) return null;
            // The hash covers three spans. The first runs from "<?xml" up to and including the
            // opening quote of the Signature Value. The second is the rest of that tag line. The
            // third runs from the start of the "</Signature" line through "</Storage>". The Value
            // digits and all File lines are left out, so storing either hash does not change this
            // one.
            if (CheckUntil(item, xmlText, quote, ref start) == false) return null;

            // Skip to the end of the value
            item.CalculateNext(Encoding.UTF8.GetBytes(quote), 0, 1);
            // Step past the opening quote so the search finds the closing quote, leaving the Value
            // digits out of the hash.
            start++;
            if (SkipUntil(xmlText, quote, ref start) == false) return null;

            // Include up to the end of line
            if (CheckUntil(item, xmlText, "\n", ref start) == false) return null;
            // CheckUntil stops before the match, so the line feed is added here and stepped over.
            item.CalculateNext(Encoding.UTF8.GetBytes("\n"), 0, 1);
            start++;
            // A carriage return right after the line feed is included too; a "\r\n" ending already
            // had its "\r" hashed by CheckUntil.
            if (xmlText[start] == '\r')
            {
                item.CalculateNext(Encoding.UTF8.GetBytes("\r"), 0, 1);
                start++;
            }

            // Skip to the end of the signature
            if (SkipUntil(xmlText, "</Signature", ref start) == false) return null;

            // Back up a line so that the whitespace in front of the Signature tag is included
            while (xmlText[start] != '\n' && xmlText[start] != '\r') start--;
            // Start at the first character of the "</Signature" line so that line's indentation is
            // hashed.
            start++;

            // Include up to the closing storage tag
            if (CheckUntil(item, xmlText, "</Storage", ref start) == false) return null;
            if (CheckUntil(item, xmlText, ">", ref start) == false) return null;
            // The final ">" goes through CalculateFinal so the hash is closed exactly once.
            var lastBytes = item.CalculateFinal(Encoding.UTF8.GetBytes(">"), 0, 1);

            // Return the calculated hash
            return lastBytes;
        }

        /// <summary>
        /// Calculates the signature portion of the signature
        /// This is done in a custom way in order to preserve white space of the original XML as read from the file
        /// </summary>
        private byte[] CalculateSignature(SignatureItem item, string xmlText)
        {
            // Get the index in the Xml text to start calculations
            int start = 0;

            // Skip to the <Signature> tag
            if (SkipUntil(xmlText, "<Signature", ref start) == false) return null;

            // Skip to the file element
            if (SkipUntil(xmlText, "<File", ref start) == false) return null;

            // Go backup to the end of the previous line so that all whitespace will be included
            while (xmlText[start] != '\n' && xmlText[start] != '\r') start--;
            // Both markers now sit on the first character of the line holding the first "<File",
            // so its indentation is part of the hashed span.
            int end = start = start + 1;

            // Skip to the signature end
            if (SkipUntil(xmlText, "</Signature", ref start) == false) return null;

            // Go backup to the end of the previous line so that all whitespace will be included
            while (xmlText[start] != '\n' && xmlText[start] != '\r') start--;
            start++;

            // Calculate the hash
            string hashText = xmlText.Substring(end, start - end);
            // The span is every File line up to but not including the "</Signature" line; the
            // Signature tag, whose Value stores this hash, lies outside it.
            var hash = item.CalculateFinal(Encoding.UTF8.GetBytes(hashText), 0, start-end);

            // Return the calculated hash
            return hash;
        }

        /// <summary>
        /// Searches for a string of text and adds the text in-between to the calculation
        /// </summary>
        private bool CheckUntil(SignatureItem item, string xmlText, string searchText, ref int index)
        {
            // Search for a string of text
            int end = xmlText.IndexOf(searchText, index);
            if (end < 0) return false;

            // Calculate all text in between
            string text = xmlText.Substring(index, end - index);
            // The index stops at the match, so the matched text is not yet hashed and the next
            // call starts on it.
            index = end;
            var bytes = Encoding.UTF8.GetBytes(text);
            item.CalculateNext(bytes, 0, bytes.Length);
            return true;
        }

        /// <summary>
        /// Skips a string of text and does not calculate it
        /// </summary>
        private bool SkipUntil(string xmlText, string searchText, ref int index)
        {
            // Search for a string of text
            int end = xmlText.IndexOf(searchText, index);
            // When there is no match, the index is left unchanged.
            if (end < 0) return false;

            // Skip to it
            index = end;
            return true;
        }

        /// <summary>
        /// Gets the list of all file signatures, including the description (XML text) item when present
        /// </summary>
        internal IReadOnlyList<SignatureItem> FileItems { get { return m_fileItems; } }
    }

    /// <summary>
    /// This class represents an item in the digital signature
    /// </summary>
    abstract class SignatureItem
    {
        /// <summary>
        /// Gets the hashing value of this item
        /// </summary>
        public byte[] Value { get; set; }

        /// <summary>
        /// Gets the method of generating the hash
        /// </summary>
        public string Type { get; }

        /// <summary>
        /// Helper to create a signature based on the type string
        /// </summary>
        internal static SignatureItem Create(XElement element)
        {
            // Get the properties
            string value = element.Attribute("Value")?.Value;
            // These defaults mirror the Xml property, which omits Type when it is SHA256 and
            // Secret when it is None, so such items round-trip.
            string type = element.Attribute("Type")?.Value ?? "SHA256";
            string secret = element.Attribute("Secret")?.Value ?? "None";
            string filePart = element.Name == "File" ? element.Value : null;

            // Get the value as a byte array
            if (value.Length % 2 != 0) throw new PeltavelFormatException("Value string must have an even number of characters");
            var item = Create(filePart, type, secret);
            // An unrecognised Type yields null, and Signature.Create then drops that File element.
            if (item == null) return null;
            var bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                string digit = value.Substring(i * 2, 2);
                byte result;
                if (!byte.TryParse(digit, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result)) throw new PeltavelFormatException("Value must contain hex characters");
                bytes[i] = result;
            }
            item.Value = bytes;

            return item;
        }

        /// <summary>
        /// Constructs a signature item
        /// </summary>
        /// <param name="filePart">The file part or null to sign the description of the storage</param>
        /// <param name="type">The signature type</param>
        /// <param name="secret">The secret type</param>
        /// <param name="secretContent">The custom secret content</param>
        /// <returns></returns>
        internal static SignatureItem Create(string filePart, string type, string secret, byte[] secretContent = null)
        {
            // Handle no content
            if (secretContent == null) secretContent = new byte[] { };

            // Create the signature handler object
            if (type.ToUpperInvariant() == "SHA256") return new SHA256Signature(filePart, secret, secretContent);
            else if (type.ToUpperInvariant() == "HMACSHA256") return new HMACSHA256Signature(filePart, secret, secretContent);
            else if (type.ToUpperInvariant() == "CRC32") return new CRC32Signature(filePart, secret, secretContent);
            else if (type.ToUpperInvariant() == "CERTIFICATE") return new CertificateSignature(filePart, secret, secretContent);
            return null;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal SignatureItem(string filePart, string type, string secret, byte[] secretContent = null)
        {
            // Setup values
            FilePart = filePart;
            Type = type;
            Secret = secret;

            // Handle implicit keys by setting the secret content to the reverse of the type/secret strings
            if (secret.ToLowerInvariant() == "none") SecretContent = new byte[0];
            else if (secret.ToLowerInvariant() == "default")
            {
                // Example: type "HMACSHA256" with secret "Default" gives the 17 UTF-8 bytes of
                // "hmacsha256default" in reverse order, derived from the two strings alone.
                SecretContent = Encoding.UTF8.GetBytes((type + secret).ToLowerInvariant());
                Array.Reverse(SecretContent);
            }
            else SecretContent = secretContent;
        }

        /// <summary>
        /// Runs the algorthm against the given starting parts of the file
        /// byteCount is used to specify the number of bytes to calculate as we are not
        /// calculating hashes against the entire file
        /// </summary>
        /// <param name="stream">File to calculate hash for</param>
        /// <param name="byteCount">Number of bytes to calculate</param>
        /// <param name="startPosition">Starting position to calculate from</param>
        /// <returns></returns>
        internal byte[] Calculate(Stream stream, long startPosition, long byteCount)
        {
            // Validate - make sure we don't read beyond the stream
            if (stream.Length < startPosition + byteCount) throw new ArgumentException(string.Format("Stream length is {0} - cannot read {1} bytes starting at position {2}", stream.Length, byteCount, startPosition));

            // Set the position in the stream
            var savePosition = stream.Position;
            // Seeking happens only when needed, so a non-seekable stream already at the start
            // position still works.
            if (savePosition != startPosition)
            {
                if (!stream.CanSeek) throw new ArgumentException("Stream is not seekable - cannot set start position in stream when calculating signature", "stream");
                stream.Position = startPosition;
            }

            // Calculate the signature of the file buffer
            const int BufferSize = 65536;
            var buffer = new byte[BufferSize];
                // Full 64 KiB blocks go through CalculateNext while more than one block remains,
                // and the remainder always goes through CalculateFinal, even when it is zero.
                // Example: 150000 bytes give two blocks of 65536 and a final 18928; exactly 65536
                // gives a single final call.
                while (byteCount > BufferSize)
                {
                    stream.Read(buffer, 0, BufferSize);
                    CalculateNext(buffer, 0, BufferSize);
                    byteCount -= BufferSize;
                }
                stream.Read(buffer, 0, (int)byteCount);
            var hash = CalculateFinal(buffer, 0, (int)byteCount);

            // Set the position back if it changed because it was at the preferred position to begin with
            if (stream.CanSeek) stream.Position = savePosition;

            // Return the value
            return hash;
        }
        
        /// <summary>
        /// Calculates a portion of the hash
        /// </summary>
        internal abstract void CalculateNext(byte[] buffer, int offset, int count);

        /// <summary>
        /// Calculates the last portion of the hash
        /// </summary>
        internal abstract byte[] CalculateFinal(byte[] buffer, int offset, int count);

        /// <summary>
        /// Verifies the hash against the known value
        /// </summary>
        internal virtual bool Verify(byte[] hash)
        {
            // Do not even check if the hash is null
            if (hash == null || Value == null || hash.Length != Value.Length) return false;

            // For now just compare the bytes
            for (int i = 0; i < hash.Length; i++) if (hash[i] != Value[i]) return false;
            return true;
        }

        /// <summary>
        /// Returns the secret used in this signature
        /// </summary>
        public string Secret { get; }

        /// <summary>
        /// Gets or sets the content of the secret used in this signature
        /// </summary>
        public byte[] SecretContent { protected get; set; }

        /// <summary>
        /// Gets the file part name that this signature applies to
        /// This is null when the signature is the description signature
        /// </summary>
        public string FilePart { get; }

        /// <summary>
        /// Gets the XML Element name based on the type of this item
        /// </summary>
        string ElementName
        {
            get
            {
                // Only null maps to Signature; an empty part name still gives a File element.
                if (FilePart == null) return "Signature";
                return "File";
            }
        }

        /// <summary>
        /// Gets a text version of the signature item to be added to XML output
        /// </summary>
        public XElement Xml
        {
            get
            {
                // Build a string of the encoded value
                var builder = new StringBuilder(Value.Length * 2);
                // Two uppercase hex digits per byte, the form read back by Create.
                foreach (byte b in Value) builder.Append(string.Format("{0:X2}", b));
                string value = builder.ToString();

                // Create the element with the attributes
                var element = new XElement(ElementName, new XAttribute("Value", value));

                // Add the file part name in the case of a File element
                if (!string.IsNullOrEmpty(Type) && Type.ToLowerInvariant() != "sha256") element.SetAttributeValue("Type", Type);
                if (!string.IsNullOrEmpty(Secret) && Secret.ToLowerInvariant() != "none") element.SetAttributeValue("Secret", Secret);
                // An empty part name adds empty text, giving the empty File element that marks the
                // description item.
                if (FilePart != null) element.Add(FilePart);

                return element;
            }
        }
    }
}
