/*
 * Maps a container's named parts (the XML description, sequence data files and associated files)
 * onto either one archive stream or separate storage streams, and loads and saves that layout.
 * Load reads an archive header if present, gathers part names, parses the XML into the storage,
 * assigns each sequence to a part and then opens a data-file object per part. Save repeats the
 * sequence-to-part assignment and, for archives, lays parts out back to back after a header sized
 * from the part list. It then writes the XML, data-file headers and pending imports. All methods
 * share the m_FileParts list, whose Offset, Length and Capacity values drive both the header and
 * the data-file objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.Globalization;

namespace PRIROLOR.Platform.Data.Peltavel
{
    internal class PeltavelFile : FilePart
    {
        /// <summary>
        /// Describes one named part. In an archive it is a byte region of the shared stream;
        /// outside an archive it is a separate stream. The empty PartName marks the main XML part.
        /// </summary>
        internal class FileInfo
        {
            public string PartName { get; set; }
            /// <summary>
            /// Zero means the part has not been placed in the archive yet; Save treats every part
            /// with Offset 0 as unplaced and assigns it a position.
            /// </summary>
            public long Offset { get; set; }= 0;
            public long Length { get; set; } = 0;
            /// <summary>
            /// Byte room reserved for the part; the default long.MaxValue leaves it unbounded until
            /// LoadArchiveHeader or Save computes a gap.
            /// </summary>
            public long Capacity { get; set; } = long.MaxValue;
            public DataFileBase File { get; set; } = null;
            /// <summary>
            /// Content waiting to be imported into an associated part; Save or ImportAssociatedFile
            /// copies it, then disposes it and sets this to null.
            /// </summary>
            public Stream SourceStream { get; set; } = null;
            public List<Sequence> Sequences { get; set; } = new List<Sequence>();
            public bool IsInArchive { get; set; } = false;
            /// <summary>
            /// New parts default to associated; AddFilePart and UpdateFileMap reset this to false
            /// for parts that hold sequence data.
            /// </summary>
            public bool IsAssociatedFile { get; set; } = true;
        }

        private class Segment
        {
            public long Start;
            public long Size;
        
            public Segment(long start, long size)
            {
                Start = start;
                Size = size;
            }
        }

        /// <summary>
        /// Compared against the first four bytes of the stream to tell an archive from a plain XML
        /// file.
        /// </summary>
        private const int ArchiveSignature = 1927378683;

        /// <summary>
        /// Null until Load or Save runs. After that it fixes the layout, because Save refuses to
        /// switch between archive and multi-file form.
        /// </summary>
        public bool? IsAnArchive { get; private set; }

        Storage m_storage;
        FileInfo m_mainPart;
        /// <summary>
        /// Every known part, including the main part. Order matters: LoadArchiveHeader sorts it by
        /// offset, and WriteArchiveHeader writes entries in list order.
        /// </summary>
        List<FileInfo> m_FileParts = new List< FileInfo >();
        /// <summary>
        /// Highest ".PartN" number seen or issued; starting at -1 makes the first generated name
        /// ".Part0".
        /// </summary>
        int m_lastPartNumber = -1;

        public PeltavelFile(Storage storage, Stream stream)
            : base(stream, 0, 0, long.MaxValue)
        {
            m_storage = storage;
        }

        /// <summary>
        /// The steps depend on each other in this order. The main part must exist before its XML is
        /// read, and the XML must be in the storage before UpdateFileMap can see its sequences.
        /// Offsets and names must be known before CreateDataFiles opens the data-file objects.
        /// </summary>
        public void Load(bool includeData)
        {
            // LoadArchiveHeader returns a bool, so after Load the nullable is always true or
            // false. For an archive it has already filled m_FileParts with offsets and lengths.
            IsAnArchive = LoadArchiveHeader();

            // If not an archive, then add main part since archive will or has defined parts already.
            if (IsAnArchive == false)
                m_FileParts.Add(new FileInfo { PartName = string.Empty, IsAssociatedFile = false });

            // Adds a part entry, flagged as associated, for each non-empty name the storage's file
            // system reports; UpdateFileMap later clears that flag on the parts that sequences
            // refer to.
            LoadExternalPartFiles();

            // An exact match on the empty name; a missing main part stops the load with a format
            // error.
            m_mainPart = m_FileParts.Find(f => f.PartName == string.Empty);
            if (m_mainPart == null) throw new PeltavelFormatException("The required main file with an empty name was not found in the archive");

            // Without a stream there is no XML to read, so the storage keeps whatever Xml it
            // already has.
            if (Stream != null)
            {
                XElement main = LoadXml(m_mainPart.Offset);
                m_storage.Xml = main;
            }

            // The map must be updated after the XML is in place, so that sequences read from it
            // get parts. Validation then rejects parts whose sequences cannot share one file.
            UpdateFileMap();
            ValidateFileMap();

            // Passing true opens existing data and reads each data file's header.
            CreateDataFiles(true);

            if (includeData)
                ReadInitialData();
        }

        /// <summary>
        /// Also creates the storage for the first time. With inArchive true the XML and every data
        /// part go into one stream behind a header; otherwise each part gets its own stream.
        /// withData also writes every table's buffered entries.
        /// </summary>
        public void Save(bool inArchive, bool withData)
        {
            // Only a storage that was loaded or saved before has a value here, so a new storage
            // may choose either form once.
            if (IsAnArchive.HasValue == true && inArchive != IsAnArchive.Value)
            {
                if (IsAnArchive.Value == true) throw new PeltavelStructureException("This storage has already been saved as a multi-file storage. It cannot be changed to an archive.");
                else throw new PeltavelStructureException("This storage has already been saved as in an archive. It cannot be changed to a multi-file storage.");
            }

            IsAnArchive = inArchive;

            UpdateFileMap();

            // A storage that was never loaded has no main part yet. It is created here so the XML
            // has a part and an entry in the header.
            if (m_mainPart == null)
            {
                m_mainPart = new FileInfo { PartName = string.Empty, IsAssociatedFile = false };
                m_FileParts.Add(m_mainPart);
            }
            
            // The XML is serialized before layout so that its byte length can decide whether the
            // main part still fits in its old slot.
            byte[] xmlBuffer = GetXmlBuffer();
            m_mainPart.Length = xmlBuffer.Length;

            // Archive layout, for example with the main part and one part named ".Part0": the
            // header is 12 + 18 + 30 = 60 bytes. A fresh save puts the XML at 60 and the data part
            // right after the XML's length. The last part then gets all remaining room.
            if (inArchive == true)
            {
                // The first free byte after the header. This value must be computed while
                // m_FileParts already holds every part, because each entry adds to the size.
                long offset = ArchiveHeaderSize;

                // Find data file with highest offset value
                FileInfo highestOffset = m_FileParts.Where(f => f.Offset > 0).OrderBy(f => f.Offset).LastOrDefault();
                // The furthest-placed part may grow, so it gets at least its computed capacity,
                // and new parts start after it.
                if (highestOffset != null)
                {
                    highestOffset.Capacity = Math.Max(highestOffset.Length, CalculateCapacity(highestOffset));
                    offset = highestOffset.Offset + highestOffset.Capacity;
                }

                // If the main part is the last placed part it may simply grow in place. Otherwise
                // it is moved to the end when it was never placed or when the new XML no longer
                // fits its old capacity.
                if (highestOffset != m_mainPart)
                {
                    if (m_mainPart.Offset == 0
                        || m_mainPart.Length > m_mainPart.Capacity)
                    {
                        m_mainPart.Offset = offset;
                        m_mainPart.Capacity = m_mainPart.Length;
                        offset += m_mainPart.Length;
                    }
                }

                // OrderBy on this bool places implicit parts (false) before explicit ones (true)
                // in the new layout.
                bool hasExplicitSequence(FileInfo f)
                {
                    return f.Sequences.Any() && f.Sequences.First().IsExplicit;
                }
                List<FileInfo> dataFiles = m_FileParts.Where(f => f.Offset == 0).OrderBy(f=> hasExplicitSequence(f))  
                    .ToList();

                // Parts are packed one after another, each reserving its computed capacity, so
                // later growth stays inside its own region.
                for (int i = 0; i < dataFiles.Count; i++)
                {
                    FileInfo info = dataFiles[i];
                    info.IsInArchive = true;
                    info.Offset = offset;
                    info.Capacity = CalculateCapacity(info);
                    offset += info.Capacity;
                }

                // The final part by offset is given everything up to the FilePart capacity, so it
                // can grow without moving any other part.
                highestOffset = m_FileParts.OrderBy(f => f.Offset).LastOrDefault();
                if (highestOffset != null)
                    highestOffset.Capacity = Capacity - highestOffset.Offset;

                // The header is written only after all offsets are known, since it records each
                // part's offset and length.
                WriteArchiveHeader();
            }

            // For a multi-file storage the main part's offset stays 0, so the XML starts at the
            // beginning of this stream.
            Write(xmlBuffer, 0, xmlBuffer.Length, m_mainPart.Offset);

            // Passing false opens the parts for writing instead of reading headers; parts that
            // already have a data-file object are skipped.
            CreateDataFiles(false);

            foreach (FileInfo info in m_FileParts)
            {
                if (info.File != null)
                {
                    if (info.File.IsExplicit == true)
                        info.File.WriteHeader();

                    // A pending import exists only for parts added with ImportAssociatedFile
                    // before the first save. The source stream is disposed here once it has been
                    // copied.
                    if (info.IsAssociatedFile == true && info.SourceStream != null)
                    {
                        ((AssociatedFile)info.File).Import(info.SourceStream);
                        info.SourceStream.Dispose();
                        info.SourceStream = null;
                    }
                }
            }

            // Every table writes all of its buffered entries, starting from index 0.
            if (withData == true)
            {
                foreach (Table t in m_storage.Tables)
                    t.DataBuffers.Write(0, t.DataBuffers.Entries, 0);
            }
        }

        /// <summary>
        /// Returns the byte room a part needs. A part without sequences needs the size of its
        /// pending source, or else its current length. An explicit part is sized from the larger of
        /// the table's maximum length and its buffered entry count. For an implicit part, for
        /// example, capacities 100 and 50 with 3 and 0 deviations give 150, and version-1 storages
        /// add one per sequence, which gives 152.
        /// </summary>
        static long CalculateCapacity(FileInfo info)
        {
            // Only the first sequence is inspected for table and mapping, which relies on
            // ValidateFileMap keeping all of a part's sequences on one table and one mapping kind.
            Sequence s = info.Sequences.FirstOrDefault();
            if (s == null)
                return info.SourceStream == null ? info.Length : info.SourceStream.Length;

            DataBufferSet buffers = s.Table.DataBuffers;
            if (s.IsExplicit == true)
            {
                int entries = buffers?.Entries ?? 0;
                long size = s.Table.MaximumLength;
                if (size < entries) size = entries;
                return ExplicitFile.CalculateSize(info.Sequences, size);
            }
            else
            {
                // The sum of deviation counts sets a floor, so the capacity is never below the
                // number of elements already recorded.
                int maxElements = info.Sequences.Sum(s2 => s2.Deviations?.Count ?? 0);
                long totalCapacity = info.Sequences.Sum(s2 => s2.Capacity);
                if (totalCapacity < maxElements) totalCapacity = maxElements;
                if (s.Storage.VersionMajor == 1) totalCapacity += info.Sequences.Count;
                return ImplicitFile.CalculateSize(info.Sequences, totalCapacity);
            }
        }

        /// <summary>
        /// Carries sizing from this storage's data files over to a destination storage whose
        /// sequences use the same part names, matched without regard to case. Explicit sequences
        /// copy the table length as the new maximum; implicit ones copy the element count that fits
        /// in the source file.
        /// </summary>
        public void CopyCapacities(Storage destination)
        {
            foreach (FileInfo info in m_FileParts.Where(f => f.File != null && f.PartName != string.Empty))
            {
                Sequence sourceSequence = info.Sequences.FirstOrDefault();
                // Only the first sequence on each side is matched, so each part's sizing is
                // applied once.
                Sequence destinationSequence = destination.Sequences.Where(s => s.File.ToLower() == info.PartName.ToLower()).FirstOrDefault();
                if (sourceSequence != null && destinationSequence != null)
                {
                    if (sourceSequence.IsExplicit)
                        destinationSequence.Table.MaximumLength = sourceSequence.Table.Length;
                    else
                        destinationSequence.Capacity = ((ImplicitFile)info.File).CalculateElements(info.File.Size);
                }
            }
        }

        /// <summary>
        /// Copies each data part byte for byte into the same-named part of another file, matched
        /// without regard to case. It skips parts that the destination does not know or has not
        /// opened. The destination's part entries and data files then take the source sizes.
        /// </summary>
        public void CopyTo(PeltavelFile destinationFile, bool inArchive)
        {
            // Content is moved in 64 KiB chunks, so large parts never have to be held in memory at
            // once.
            byte[] buffer = new byte[65536];

            foreach (FileInfo info in m_FileParts.Where(f=> f.File != null))
            {
                FileInfo destinationInfo = destinationFile.m_FileParts.Where(f => f.PartName.ToLower() == info.PartName.ToLower() && f.File != null).FirstOrDefault();
                if (destinationInfo != null)
                {
                    long length = info.File.Size;

                    destinationInfo.Length = length;
                    destinationInfo.Capacity = length;

                    // The source is read from its data file's start position. The destination is
                    // written at the part's offset, which is 0 for a part in its own stream.
                    info.File.Stream.Position = info.File.StartPosition;
                    destinationInfo.File.Stream.Position = destinationInfo.Offset;

                    while (length > 0)
                    {
                        int read = info.File.Stream.Read(buffer, 0, (int)Math.Min(length, buffer.Length));
                        destinationInfo.File.Stream.Write(buffer, 0, read);
                        length -= read;
                    }

                    // The header and data sizes are copied, so the destination data file can treat
                    // the copied bytes as already holding data.
                    destinationInfo.File.Capacity = info.File.Size;
                    destinationInfo.File.HeaderSize = info.File.HeaderSize;
                    destinationInfo.File.DataSize = info.File.Size - info.File.HeaderSize;
                }
            }
        }

        /// <summary>
        /// Builds the storage XML with a UTF-8 declaration.
        /// </summary>
        public string GetXmlText()
        {
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", null), m_storage.Xml);
            // XDocument.ToString leaves out the declaration, so it is prepended here together with
            // a CRLF.
            string xmlText = doc.Declaration.ToString() + "\r\n" + doc.ToString();
            return xmlText;
        }

        public byte[] GetXmlBuffer()
        {
            return Encoding.UTF8.GetBytes(GetXmlText());
        }

        /// <summary>
        /// Reads the XML text from the main stream. At offset 0 it reads the whole stream; at any
        /// other offset it reads exactly the main part's recorded length.
        /// </summary>
        public string LoadXmlText(long xmlOffset)
        {
            Stream.Position = xmlOffset;

            // Offset 0 means a plain XML file with no recorded length, so the end is found by
            // searching for the closing tag.
            if (xmlOffset == 0)
            {
                // The reader detects a BOM from the bytes and leaves the underlying stream open,
                // so the FilePart can keep using it.
                using (StreamReader sr = new StreamReader(Stream, Encoding.UTF8, true, 65536, true))
                {
                    string endTag = "</Storage>";
                    string all = sr.ReadToEnd();
                    // Truncate any data after end of xml just to be safe. Data does not belong there anyway, so not serious location to correct.
                    int endOfXml = all.IndexOf(endTag);
                    // Text is cut just after the first closing tag, so trailing bytes never reach
                    // the parser.
                    if (endOfXml < 0)
                        throw new PeltavelFormatException("Could not find end tag for Storage xml element (</Storage>)");
                    
                    all = all.Substring(0, endOfXml + endTag.Length);
                    return all;
                }
            }
            else
            {
                // An archive records the XML's length in its header, so the buffer is sized
                // exactly to that length.
                byte[] buffer = new byte[m_mainPart.Length];
                int bytesRead = Read(buffer, 0, buffer.Length, xmlOffset);
                if (bytesRead >= buffer.Length)
                {
                    int start = 0;
                    int length = buffer.Length;
                    // Encoding.UTF8.GetString does not strip a BOM, so the three bytes are skipped
                    // here, before decoding.
                    if (length >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF) // BOM Bytes. (Can appear when xml is decoded as UTF-8 byte array)
                    {
                        start += 3;
                        length -= 3;
                    }

                    string xmlText = Encoding.UTF8.GetString(buffer, start, length);
                    return xmlText;
                }
                else throw new PeltavelFormatException(string.Format("Could not load all xml content. Expected length: {0}, actual bytes read: {1}", buffer.Length, bytesRead));
            }
        }
    
        /// <summary>
        /// Both a parse failure and a missing Storage root are reported as the same format error. A
        /// parse failure keeps the parser exception as the inner exception.
        /// </summary>
        public XElement LoadXml(long xmlOffset)
        {
            XDocument doc = null;

            string xmlText = LoadXmlText(xmlOffset);

            try
            {
                doc = XDocument.Parse(xmlText);
            }
            catch (Exception ex)
            {
                throw new PeltavelFormatException("The main file did not contain a valid XML description of the Storage content", ex);
            }

            // Only a root element named Storage is accepted; any other root leaves result null.
            XElement result = doc?.Element("Storage");
            if (result == null)
                throw new PeltavelFormatException("The main file did not contain a valid XML description of the Storage content");

            return result;
        }

        /// <summary>
        /// A writable stream may hold XML older than the storage in memory, so the in-memory XML is
        /// serialized then. A read-only stream is read back from the main part.
        /// </summary>
        public string XmlText { get => Stream.CanWrite ? GetXmlText() : LoadXmlText(m_mainPart.Offset); }

        /// <summary>
        /// Creates data buffers for each table that has sequence data, then reads every table in
        /// full. It skips the main part and any part without an opened file or without sequences.
        /// </summary>
        void ReadInitialData()
        {
            foreach (FileInfo info in m_FileParts)
            {
                if (info.File == null || info.PartName == string.Empty || info.Sequences.Any() == false)
                    continue;

                Table t = info.Sequences.First().Table;

                // Explicit tables get buffers sized from the data file's Length. Implicit tables
                // get a single-entry buffer set only if they have none yet.
                if (info.File.IsExplicit == true)
                {
                    t.CreateDataBuffers((int)info.File.Length, true, 10 * 1024 * 1024);
                }
                else if (info.File.IsImplicit == true)
                {
                    if (t.DataBuffers == null) t.CreateDataBuffers(1, true, 10 * 1024 * 1024);
                }
            }

            // Each table is read from index 0 across its whole Length.
            foreach (Table t in m_storage.Tables)
                t.Read(0, (int)t.Length, -1);
        }

        /// <summary>
        /// Creates the data-file object for each part that lacks one. Parts outside an archive get
        /// their own stream from the storage; archive parts share this FilePart's stream at their
        /// offset.
        /// </summary>
        void CreateDataFiles(bool loadHeaders)
        {
            foreach (FileInfo info in m_FileParts)
            {
                if (info.PartName == string.Empty || info.File != null)
                    continue;

                // Archive parts keep the shared stream and the length read from the header.
                Stream dataStream = Stream;
                if (info.IsInArchive == false)
                {
                    // When saving to a storage opened for RandomModify, the part stream is opened
                    // as RandomWrite; loading always uses the storage's own access mode.
                    var mode = loadHeaders == false && m_storage.AccessMode == StreamMode.RandomModify ? StreamMode.RandomWrite : m_storage.AccessMode;
                    dataStream = m_storage.CreateStream(info.PartName, mode);

                    // If null, that means file was deleted because it is empty
                    if (dataStream == null)
                    { info.Length = 0; info.File = null; }
                    else info.Length = dataStream.Length;
                }

                // The first sequence picks the data-file class. Parts without sequences become
                // associated files, FLAC parts get FlacFile, MP3 parts are handled as associated
                // files, and other explicit or implicit parts get ExplicitFile or ImplicitFile.
                Sequence first = info.Sequences?.FirstOrDefault();
                if (first == null && info.IsAssociatedFile == true && dataStream != null)
                    info.File = new AssociatedFile(info.PartName, dataStream, info.Offset, info.Length, info.Capacity);
                else if (first != null && first.IsExplicit)
                {
                    if (first.IsFlacFormat)
                        info.File = new FlacFile(info.Sequences, dataStream, m_storage.AccessMode, info.Offset, info.Length, info.Capacity, 0);
                    else if (first.IsMp3Format)
                        info.File = new AssociatedFile(info.PartName, dataStream, info.Offset, info.Length, info.Capacity);
                    else
                        info.File = new ExplicitFile(info.Sequences, dataStream, info.Offset, info.Length, info.Capacity, 0);
                }
                else if (first != null && dataStream != null)
                    info.File = new ImplicitFile(info.Sequences, dataStream, info.Offset, info.Length, info.Capacity, 0);

                // Every sequence of the part is pointed at the same data-file object. Headers are
                // read only when loading.
                if (dataStream != null)
                {
                    info.Sequences.ForEach(s => s.DataFile = info.File);
                    if (loadHeaders == true)
                        info.File.LoadHeader();
                }
            }
        }

        /// <summary>
        /// Registers every non-empty part name the storage's file system reports. The main part is
        /// skipped because Load adds it separately.
        /// </summary>
        void LoadExternalPartFiles()
        {
            string[] partNames = m_storage.FileSystem.PartNames(m_storage);
            
            foreach (var partName in partNames)
            {
                if (partName == string.Empty)
                    continue;

                // Marked associated by default; UpdateFileMap clears the flag on the parts that
                // sequences refer to.
                FileInfo info = new FileInfo { PartName = partName, IsAssociatedFile = true };
                m_FileParts.Add(info);
            }
        }

        /// <summary>
        /// Adds a new ".PartN.filename" part holding the given stream's content and returns the
        /// generated name. Before the storage has a main part, the stream is kept for Save to
        /// import. After that it is copied into a new part stream at once and disposed.
        /// </summary>
        internal string ImportAssociatedFile(Stream sourceStream, string filename)
        {
            string partString = NewPartNumberString(filename);

            FileInfo info = new FileInfo
            {
                PartName = partString,
                IsAssociatedFile = true,
                SourceStream = sourceStream
            };

            m_FileParts.Add(info);

            // Once loaded or saved, an archive has no room reserved for new parts, so importing
            // into one is refused. A multi-file storage just gets another stream.
            if (m_mainPart != null)
            {
                if (IsAnArchive.HasValue == true && IsAnArchive.Value == true)
                    throw new PeltavelStructureException("An associated file cannot be added to an archive after the archive has been saved first time");

                // The new part stream is written sequentially from position 0 and closed straight
                // away, since no data-file object in m_FileParts refers to it.
                Stream stream = m_storage.CreateStream(partString, StreamMode.SequentialWrite);
                AssociatedFile file = new AssociatedFile(partString, stream, 0, 0, long.MaxValue);
                file.Import(sourceStream);
                file.Close();
                info.SourceStream.Dispose();
                info.SourceStream = null;
            }

            return partString;
        }

        /// <summary>
        /// Opens the file at the given path and passes that stream on; the bare file name becomes
        /// the suffix of the part name.
        /// </summary>
        internal string ImportAssociatedFile(string fullPath)
        {
            string filename = Path.GetFileName(fullPath);
            Stream sourceStream = File.Open(fullPath, FileMode.Open);
            return ImportAssociatedFile(sourceStream, filename);
        }

        /// <summary>
        /// Writes one part's content to the destination stream. Part names are matched without
        /// regard to case, and an unknown name throws.
        /// </summary>
        internal void ExportPartFile(string partString, Stream destinationStream)
        {
            FileInfo p = m_FileParts.Where(p2 => p2.PartName.ToLower() == partString.ToLower()).FirstOrDefault();
            if (p == null)
                throw new PeltavelStructureException("Could not find part name " + partString + " in storage");

            AssociatedFile file = p.File as AssociatedFile;
            // If the part has no opened AssociatedFile, a temporary one is opened for sequential
            // reading and then closed after the export.
            if (file == null) // If data file has not been initialized yet
            {
                var stream = m_storage.CreateStream(partString, StreamMode.SequentialRead);
                file = new AssociatedFile(partString, stream, 0, 0, long.MaxValue);
            }

            file.Export(destinationStream);

            if (p.File == null) // Close file that was temporarily initialized
                file.Close();
        }

        /// <summary>
        /// Writes a part to a new file in the given directory and returns its full path. Without a
        /// filename, the ".PartN." prefix is removed: ".Part3.data.csv" becomes "data.csv", while a
        /// bare ".Part3" becomes "Part3". An existing file is never overwritten.
        /// </summary>
        internal string ExportPartFile(string partString, string destinationDirectory, string filename = null)
        {
            FileInfo p = m_FileParts.Where(p2 => p2.PartName.ToLower() == partString.ToLower()).FirstOrDefault();
            if (p == null)
                throw new PeltavelStructureException("Could not find part name " + partString + " in storage");

            if (filename == null)
            {
                filename = partString;
                if (filename.StartsWith(".")) filename = filename.Substring(1);
                int index = filename.IndexOf('.');
                if (index > 0) filename = filename.Substring(index + 1);
            }

            string destinationFile = Path.Combine(destinationDirectory, filename);
            if (File.Exists(destinationFile))
                throw new PeltavelStructureException("Cannot write to destination file '" + filename + "' in the directory '" + destinationDirectory + "' because it already exists");

            using (Stream stream = File.Create(destinationFile))
            {
                ExportPartFile(partString, stream);
            }
            return destinationFile;
        }

        /// <summary>
        /// Increments the counter before formatting, so from a fresh state the first call yields
        /// ".Part0", or ".Part0.x.wav" for the filename "x.wav".
        /// </summary>
        internal string NewPartNumberString(string filename = "")
        {
            if (string.IsNullOrWhiteSpace(filename) == true)
                return string.Format(".Part{0}", ++m_lastPartNumber);
            else
                return string.Format(".Part{0}.{1}", ++m_lastPartNumber, filename);
        }

        /// <summary>
        /// Raises the part counter to the number in a ".PartN" name, so later generated names do
        /// not collide with it. The prefix check here is case-sensitive.
        /// </summary>
        internal int AddPartNumberString(string partNumberString)
        {
            if (string.IsNullOrWhiteSpace(partNumberString) == true || partNumberString.StartsWith(".Part") == false)
                return -1;

            // ".Part12.flac" becomes "12.flac" after the five-character prefix and is then cut at
            // the next dot to "12".
            string partNumber = partNumberString.Substring(5);
            int index = partNumber.IndexOf('.');
            if (index > 0)
                partNumber = partNumber.Substring(0, index);

            int partInt = -1;
            // TryParse leaves 0 when parsing fails, so a name with no number still raises the
            // counter to at least 0.
            int.TryParse(partNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out partInt);

            m_lastPartNumber = Math.Max(m_lastPartNumber, partInt);

            return -1;
        }

        /// <summary>
        /// Returns the names of generated parts, with the prefix matched without regard to case;
        /// user-named parts and the main part are left out.
        /// </summary>
        internal string[] GetPartsStrings()
        {
            return m_FileParts.Where(p => p.PartName.ToLower().StartsWith(".part")).Select(p => p.PartName).ToArray();
        }

        /// <summary>
        /// Returns the first part whose number matches, or null when none does.
        /// </summary>
        internal string GetPartString(int partNumber)
        {
            return m_FileParts.Where(p => GetPartNumber(p.PartName) == partNumber).Select(p => p.PartName).FirstOrDefault();
        }

        /// <summary>
        /// Returns the N of ".PartN…" (for example ".part7.mp3" gives 7), or -1 for other names. A
        /// bare ".Part" gives 0, because TryParse yields 0 on an empty string.
        /// </summary>
        internal int GetPartNumber(string partName)
        {
            if (partName.ToLower().StartsWith(".part") == false)
                return -1;

            // The search for a dot starts after the five-character prefix, so only the digits
            // before any suffix are parsed.
            int index = partName.IndexOf('.', 5);
            if (index < 0)
                index = partName.Length;

            partName = partName.Substring(5, index - 5);

            int partNumber = -1;
            int.TryParse(partName, NumberStyles.Integer, CultureInfo.InvariantCulture, out partNumber);
            return partNumber;
        }

        /// <summary>
        /// Brings m_FileParts in line with the storage's sequences. It is called both on load and
        /// before each save, so sequences added since then also get a part.
        /// </summary>
        private void UpdateFileMap()
        {
            // If sequence does not have a file, add it to the first unused one or a new one. Physical save will not occur until later.
            foreach (Sequence s in m_storage.Sequences)
            {
                AddFilePart(s.File, s, false);
                // CAN interpretation files are registered as associated parts with no sequences,
                // so they are loaded, saved and listed in the header like other parts.
                if (s.CanInterpretation != null)
                {
                    AddFilePart(s.CanInterpretation.File, null, true);
                    AddFilePart(s.CanInterpretation.J1939File, null, true);
                    AddFilePart(s.CanInterpretation.Obd2File, null, true);
                }
            }

            // Each sequence without a file joins the first compatible part, or else a new ".PartN"
            // part with an extension for FLAC or MP3. Its name is stored on the sequence, so the
            // next save serializes the same mapping.
            foreach (Sequence sequence in m_storage.Sequences)
            {
                if (sequence.File == null)
                {
                    // Find the first file that the sequence does not conflict with
                    sequence.File = m_FileParts.Where(a => CanUseSameFile(a.Sequences.FirstOrDefault(), a.Sequences.Count, sequence)).Select(a => a.PartName).FirstOrDefault();
                    if (sequence.File == null)
                    {
                        sequence.File = NewPartNumberString(); // If no exiting file can be used, then create a new one.
                        if (sequence.IsFlacFormat)
                            sequence.File += ".flac";
                        else if (sequence.IsMp3Format)
                            sequence.File += ".mp3";
                    }

                    // The part may not exist yet when the name was just generated, so it is
                    // created here as a data part.
                    FileInfo info = m_FileParts.Where(a => a.PartName.ToLower() == sequence.File.ToLower()).FirstOrDefault();
                    if (info == null)
                    {
                        info = new FileInfo { PartName = sequence.File, IsAssociatedFile = false };
                        m_FileParts.Add(info);
                    }
                    info.Sequences.Add(sequence);
                }
            }
        }

        /// <summary>
        /// Rejects a mapping whose parts mix tables, mix explicit and implicit sequences, or hold
        /// implicit sequences with different positive data sizes. CanUseSameFile keeps to these
        /// rules, but names read from the XML may break them.
        /// </summary>
        private void ValidateFileMap()
        {
            // Verify that all sequences using the same part use one single data type
            foreach (FileInfo info in m_FileParts)
            {
                if (info.Sequences.Select(s => s.Table).Distinct().Count() > 1)
                    throw new PeltavelFormatException("All sequences using file '" + info.PartName + "' must belong to the same table");

                if (info.Sequences.Where(s => s.IsExplicit == true).Any() == true && info.Sequences.Where(s => s.IsExplicit == false).Any() == true)
                    throw new PeltavelFormatException("All sequences using file '" + info.PartName + "' must have same index mapping. Explicit and implicit mappings cannot be mixed");

                // Sequences with DataSize 0 are left out, so only the positive sizes must agree.
                if (info.Sequences.Where(s => s.IsExplicit == false && s.DataSize > 0).Select(s => s.DataSize).Distinct().Count() > 1)
                    throw new PeltavelFormatException("Implicit sequences using file '" + info.PartName + "' must have the same data size");
            }
        }

        /// <summary>
        /// Decides whether a new sequence may share the part whose first sequence is given. A part
        /// without sequences never qualifies, so the main part and associated parts are never
        /// chosen.
        /// </summary>
        private static bool CanUseSameFile(Sequence filePartSequence, int filePartSequenceCount, Sequence newSequence)
        {
            if (filePartSequence == null || newSequence == null)
                return false;

            // Parts that already have an opened data file are closed to new sequences.
            if (filePartSequence.DataFile != null) // Data file already exists. It may not be large enough to hold another sequence or inconsistent with the new sequence format
                return false;

            if (filePartSequence.Table != newSequence.Table)
                return false; // If sequence is using a different table, it has to use its own file.

            // Mp3 files have their own file format and cannot work in backwards-compatable mode with other files. In this mode they have to allocate their own data files to avoid conflict with other explicit files.
            if (filePartSequence.IsMp3Format && newSequence.IsMp3Format)
                return filePartSequenceCount < 2;
            else if (filePartSequence.IsMp3Format || newSequence.IsMp3Format)
                return false;

            // A FLAC part accepts new sequences while it holds fewer than six, so at most six FLAC
            // sequences share one file; an MP3 part, by the same count check above, takes at most
            // two.
            if (filePartSequence.IsFlacFormat && newSequence.IsFlacFormat)
                return filePartSequenceCount < 6;
            else if (filePartSequence.IsFlacFormat || newSequence.IsFlacFormat)
                return false;

            // Explicit sequences of the same table can always share a file.
            if (filePartSequence.IsExplicit == true && newSequence.IsExplicit == true)
                return true; // Can have as many explicit sequences as necessary.

            if (filePartSequence.IsExplicit == true || newSequence.IsExplicit == true)
                return false; // Since both can't be explicit, this is enough to indicate two mixed sequences indicating they should not use the same file.

            // If either sequence is associated with a named file that is not a generic part file, choose a different file. This is a safty measure to keep different data arrays properly indexed.
            if ((filePartSequence.File != null && filePartSequence.File.StartsWith(".Part") == false)
                || (newSequence.File != null && newSequence.File.StartsWith(".Part") == false))
                return false;

            // Implicit sequences on generic parts share a file only when their data types are
            // equal.
            return filePartSequence.DataType == newSequence.DataType;
        }

        // Archive

        private int ArchiveHeaderSize
        {
            get
            {
                // Fixed 12 bytes (signature, version, entry count) plus, per part, a 2-byte name
                // length, two bytes per name character, an 8-byte offset and an 8-byte length. For
                // example, the main part (empty name) takes 18 bytes and ".Part0" takes 30.
                int size = 4 + 4 + 4;
                foreach (var p in m_FileParts)
                    size += 2 + p.PartName.ToCharArray().Length * 2 + 8 + 8;
                return size;
            }
        }

        /// <summary>
        /// Writes the header at stream offset 0 in list order, in the layout ArchiveHeaderSize
        /// counts. Returns false as soon as any write fails.
        /// </summary>
        public bool WriteArchiveHeader()
        {
            byte[] buffer = new byte[1024];

            int magic = ArchiveSignature;
            int v = 0;
            int entries = m_FileParts.Count;

            // The version is always written as 0, the only value LoadArchiveHeader accepts.
            magic.ToByteArray(buffer, 0);
            v.ToByteArray(buffer, 4);
            entries.ToByteArray(buffer, 8);

            if (Write(buffer, 0, 12, 0) == false)
                return false;

            // Each entry is built at the start of the reused buffer and written at its running
            // offset, right after the previous one.
            long offset = 12;
            foreach (FileInfo p in m_FileParts)
            {
                int o = 0;
                char[] name = p.PartName.ToCharArray();
                short nameLength = (short)name.Length;
                int bytes = nameLength * 2;

                // The name is stored as a count of UTF-16 code units followed by two bytes per
                // unit.
                nameLength.ToByteArray(buffer, o); o += 2;
                name.ToByteArray(buffer, o); o += bytes;
                p.Offset.ToByteArray(buffer, o); o += 8;
                p.Length.ToByteArray(buffer, o); o += 8;
                if (Write(buffer, 0, o, offset) == false)
                    return false;
                offset += o;
            }

            return true;
        }

        private void UpdateArchiveHeaderLengths()
        {
            foreach (var p in m_FileParts.Where(f => f.File != null))
                p.Length = p.File.Size;
        }

        /// <summary>
        /// Returns true only for a complete archive header with the expected signature and version
        /// 0. It then adds one part entry per header record. Any short read or negative name length
        /// returns false, and Load then treats the stream as plain XML.
        /// </summary>
        public bool LoadArchiveHeader()
        {
            int bufferSize = 1024;
            byte[] buffer = new byte[bufferSize];

            int read = Read(buffer, 0, 12, 0);
            if (read < 12)
                return false;

            int magic = buffer.ToStruct<int>(0);
            if (magic != ArchiveSignature)
                return false;

            int v = buffer.ToStruct<int>(4);
            if (v != 0)
                return false;

            int entries = buffer.ToStruct<int>(8);

            long offset = 12;
            for (int i = 0; i < entries; i++)
            {
                read = Read(buffer, 0, 2, offset);
                offset += read;
                if (read < 2) return false;
                // The stored count is in characters and is doubled to get bytes; a negative value
                // means the bytes are not a valid header.
                int bytes = buffer.ToStruct<short>(0) * 2;
                if (bytes < 0) return false;
                // The buffer grows only when a name is longer than it, and never below 1024 bytes.
                if (bytes > buffer.Length)
                    buffer = new byte[Math.Max(bytes, bufferSize)];

                read = Read(buffer, 0, bytes, offset);
                offset += read;
                if (read < bytes) return false;

                FileInfo info = new FileInfo { IsInArchive = true };
                // The first `bytes` bytes of the buffer are decoded as characters for the part
                // name.
                char[] name = buffer.ToStructArray<char>(bytes);
                info.PartName = new string(name);

                read = Read(buffer, 0, 8 + 8, offset);
                offset += read;
                if (read < 8 + 8) return false;

                info.Offset = buffer.ToStruct<long>(0);
                info.Length = buffer.ToStruct<long>(8);
                m_FileParts.Add(info);
            }

            // Capacities come from the gaps between sorted offsets. For example, parts at 60, 2060
            // and 5000 get 2000 and 2940. The last part is given everything up to the FilePart
            // capacity.
            m_FileParts = m_FileParts.OrderBy(p => p.Offset).ToList();
            for (int i = 0; i < m_FileParts.Count - 1; i++)
                m_FileParts[i].Capacity = m_FileParts[i + 1].Offset - m_FileParts[i].Offset;
            FileInfo last = m_FileParts.Last();
            last.Capacity = Capacity - last.Offset;
            return true;
        }

        #region Overrides of FilePart

        /// <summary>
        /// Flushes the data files first so their sizes are current. Then, for a writable archive,
        /// it rewrites the header with those sizes before flushing the base stream.
        /// </summary>
        public override void Flush()
        {
            // Flush data files
            foreach (var p in m_FileParts.Where(f=> f.File != null))
                p.File.Flush();

            // The header is rewritten only when the stream can seek, because the write goes back
            // to position 0.
            if (Stream != null && Stream.CanSeek && m_storage.AccessMode.ForWriting() && IsAnArchive == true)
            {
                Stream.Position = 0;
                UpdateArchiveHeaderLengths();
                WriteArchiveHeader();
            }

            base.Flush();
        }
        /// <summary>
        /// Flushes everything, re-signs and saves the XML if a signature is set, and then closes
        /// every data file. External parts that ended up empty are deleted from the file system, so
        /// they do not appear there.
        /// </summary>
        public override void Close()
        {
            Flush();

            // If signing is required, then calculate checksum and update storage before closing streams
            if (Stream != null && Stream.CanWrite && m_storage.Signature != null)
            {
                m_storage.Signature.Generate();
                // After the signature is generated the XML is saved again, without table data and
                // in the same form as before.
                Save(IsAnArchive.Value, false);
            }

            // Close data files
            foreach (var p in m_FileParts.Where(f => f.File != null))
            {
                // The size is read before Close, because it decides whether an empty external part
                // gets deleted.
                long length = p.File.Size;
                p.File.Close();

                // Clean up any empty data stream that should not show in the file system.
                if (p.IsInArchive == false && length == 0)
                    m_storage.FileSystem.Delete(m_storage, p.PartName);
            }

            base.Close();
        }
        #endregion

        /// <summary>
        /// Gives other code the live list, so changes made through it affect later header writes
        /// and layouts.
        /// </summary>
        internal List<FileInfo> FileParts { get => m_FileParts; }
    
        /// <summary>
        /// Registers a part under a name, ignoring case, and adds the sequence to it if it is not
        /// already there. For an existing part the associated flag is overwritten, so the last
        /// registration of a name decides it.
        /// </summary>
        private void AddFilePart(string file, Sequence sequence, bool isAssociated)
        {
            if (string.IsNullOrEmpty(file)) return;

            FileInfo found = m_FileParts.Where(a => a.PartName.ToLower() == file.ToLower()).FirstOrDefault();
            if (found == null)
            {
                found = new FileInfo { PartName = file, IsAssociatedFile = isAssociated };
                m_FileParts.Add(found);
            }
            else
            {
                found.IsAssociatedFile = isAssociated;
            }

            if (sequence != null)
            {
                if (found.Sequences.Contains(sequence) == false)
                    found.Sequences.Add(sequence);
            }

            // Each registered name also advances the part counter, so generated names stay above
            // any ".PartN" already in use.
            AddPartNumberString(file);
        }
    }
}
