using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// PELTAVEL storage container class.
    /// Used for reading or writing a PELTAVEL storage container.
    /// </summary>
    public class Storage: TableCollection, IDisposable
    {
        /// <summary>
        /// Delegate creating any Stream
        /// </summary>
        /// <param name="storage">Storage called crating the stream</param>
        /// <param name="path">Path argument used to create the stream</param>
        /// <param name="mode">Stream mode used to create the stream</param>
        /// <returns>Created Stream</returns>
        public delegate Stream StreamCreator(Storage storage, string path, StreamMode mode);
        private StreamCreator m_streamCreator;
        internal Stream CreateStream(string name, StreamMode accessMode)
        {
            Stream stream;
            try
            {
                // The built-in FileSystem decides for itself between creating and opening a file.
                // Other IFileSystem implementations are asked to Create only for the two pure
                // write modes and to Open for every other mode, including RandomModify.
                var fileSystem = m_fileSystem as FileSystem;
                if (fileSystem != null)
                {
                    stream = fileSystem.Create(this, name, accessMode);
                }
                else if (accessMode == StreamMode.RandomWrite || accessMode == StreamMode.SequentialWrite)
                {
                    stream = m_fileSystem.Create(this, name, accessMode);
                }
                else
                {
                    stream = m_fileSystem.Open(this, name, accessMode);
                }
                
            }
            catch (Exception e)
            {
                throw new PeltavelException("Exception while creating stream " + name, e);
            }

            // A null stream is passed to the caller as null. Open then wraps it in PeltavelFile without
            // any check here.
            if (stream == null) return null;

            // The three checks can overlap. RandomModify must be writable, readable and seekable,
            // and a failure in any one of them throws.
            switch (accessMode)
            {
                case StreamMode.SequentialWrite:
                case StreamMode.RandomWrite:
                case StreamMode.RandomModify:
                    if (!stream.CanWrite)
                        throw new PeltavelStructureException(string.Format("Created stream {0} with access mode {1} cannot perform write operations", name, accessMode));
                    break;
            }
            switch (accessMode)
            {
                case StreamMode.SequentialRead:
                case StreamMode.RandomRead:
                case StreamMode.RandomModify:
                    if (!stream.CanRead)
                        throw new PeltavelStructureException(string.Format("Created stream {0} with access mode {1} cannot perform read operations", name, accessMode));
                    break;
            }
            switch (accessMode)
            {
                case StreamMode.RandomRead:
                case StreamMode.RandomWrite:
                case StreamMode.RandomModify:
                    if (!stream.CanSeek)
                        throw new PeltavelStructureException(string.Format("Created stream {0} with access mode {1} cannot perform seek operations", name, accessMode));
                    break;
            }
            return stream;
        }

        /// <summary>
        /// Constructor for a Storage container using the given file system.
        /// </summary>
        /// <param name="path">Path for PELTAVEL structure file on disk</param>
        /// <param name="accessMode">Mode for accessing the structure - readin and/or writing</param>
        /// <param name="fileSystem">File system used to create streams</param>
        public Storage(string path, StreamMode accessMode, IFileSystem fileSystem) : this(path, accessMode, null, fileSystem)
        {
        }

        /// <summary>
        /// Version number of the Storage XML to be generated when saving the Storage.
        /// Default is "1".
        /// </summary>
        public string Version { get; private set; } = "1";

        /// <summary>
        /// Description of this PELTAVEL structure.
        /// If not null or white space this value is saved in the PELTAVEL XML file.
        /// Default value is empty string.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int? m_measurementNumber = null;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int? m_runNumber = null;

        /// <summary>
        /// Whether or not to write default values of descriptor settings to XML when saving the Storage.
        /// Setting this to true is mainly for backwards compatibility.
        /// </summary>
        public bool IncludeDefaultDescriptorValuesWhenSaving { get; set; } = false;

        /// <summary>
        /// Setup name for this Storage container.
        /// If not null or white space this value is saved in the PELTAVEL XML file.
        /// Default value is empty string.
        /// </summary>
        public string SetupName { get; set; } = string.Empty;

        /// <summary>
        /// Application name for this Storage container.
        /// If not null or white space this value is saved in the PELTAVEL XML file.
        /// Default value is empty string.
        /// </summary>
        public string ApplicationName { get; set; } = string.Empty;

        /// <summary>
        /// Test name for this Storage container.
        /// If not null or white space this value is saved in the PELTAVEL XML file.
        /// Default value is empty string.
        /// </summary>
        public string TestName { get; set; } = string.Empty;




        List<ClockSource> m_clockSources = new List<ClockSource>();

        /// <summary>
        /// Constructor for a Storage container.
        /// </summary>
        /// <param name="path">Path for PELTAVEL structure file on disk</param>
        /// <param name="accessMode">Mode for accessing the structure - readin and/or writing</param>
        public Storage(string path, StreamMode accessMode, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            Path = path;
            AccessMode = accessMode;
            if (streamCreator == null) streamCreator = DefaultCreator;
            m_streamCreator = streamCreator;
            // If no file system is given, the default one uses the stream creator passed in, or
            // the global DefaultCreator.
            m_fileSystem = fileSystem ?? new FileSystem(streamCreator);
        }

        public static Storage Open(string path, StreamMode accessMode, bool loadAllData, IFileSystem fileSystem)
        {
            return Open(path, accessMode, loadAllData, null, fileSystem);
        }

        public static Storage Open(string path, StreamMode accessMode = StreamMode.RandomRead, bool loadAllData = false, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            // Open only accepts a read-type mode. Create only accepts the two write modes. Other
            // modes are rejected before any stream is made.
            if (!accessMode.ForReading()) throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - requires a read type access mode", nameof(Open), accessMode));
            var retVal = new Storage(path, accessMode, streamCreator, fileSystem);
            try
            {
                retVal.Open(loadAllData);
            }
            catch (PeltavelException)
            {
                // On a library error, a failure while disposing is swallowed so that the first
                // exception reaches the caller unchanged.
                try
                {
                    retVal.Dispose();
                }
                catch
                { 
                    /* Ignore */ 
                }
                throw;
            }
            catch (Exception e)
            {
                // Here Dispose is not guarded, so if it throws, its exception replaces the wrapped
                // one.
                retVal.Dispose();
                throw new PeltavelException(string.Format("Exception thrown when opening storage with path {0} and access mode {1} - see InnerException", path, accessMode), e);
            }
            return retVal;
        }

        public static Storage Create(string path, StreamMode accessMode, IFileSystem fileSystem)
        {
            return Create(path, accessMode, null, fileSystem);
        }

        public static Storage Create(string path, StreamMode accessMode, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            if (accessMode != StreamMode.SequentialWrite && accessMode != StreamMode.RandomWrite)
                throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - access mode must be {2} or {3}",
                    nameof(Create), accessMode, StreamMode.SequentialWrite, StreamMode.RandomWrite));
            var retVal = new Storage(path, accessMode, streamCreator, fileSystem);
            try
            {
                // The empty name selects the main container stream. The Path given to the
                // constructor decides its location.
                retVal.m_mainFile = new PeltavelFile(retVal, retVal.CreateStream(string.Empty, accessMode));
            }
            catch (PeltavelException)
            {
                retVal.Dispose();
                throw;
            }
            catch (Exception e)
            {
                retVal.Dispose();
                throw new PeltavelException(
                    string.Format("Exception thrown when creating storage with path {0} and access mode {1} - see InnerException", path, accessMode),
                    e);
            }
            return retVal;
        }


        /// <summary>
        /// If storage is open write any unsaved changes to disk
        /// </summary>
        public void Flush()
        {
            if (m_mainFile == null) throw new PeltavelStructureException(string.Format("The Storage has not been opened or saved - or it has already been closed again"));
            m_mainFile.Flush();
        }

        /// <summary>
        /// If storage is open this will call Close - Close the storage - saving any unsaved changes to disk
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once. Close runs only while a main file exists, and
            // clearing it afterwards makes Flush, CopyTo and the part methods fail until the
            // storage is opened or saved again.
            if (m_mainFile != null) m_mainFile.Close();
            m_mainFile = null;
        }

        /// <summary>
        /// Close the storage - saving any unsaved changes to disk
        /// </summary>
        public void Close()
        {
            Dispose();
        }
        
        /// <summary>
        /// Open an existing PELTAVEL container on disk.
        /// After calling this method to the object the PELTAVEL data structures can then be read or written.
        /// </summary>
        public void Open()
        {
            if (!(AccessMode.ForReading())) throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - requires a read type accessmode", nameof(Open), AccessMode));
            Open(false);
        }

        /// <summary>
        /// Open an existing PELTAVEL container on disk and load all traces.
        /// After calling this method to the object the PELTAVEL data structures can then be read or written.
        /// </summary>
        public void OpenWithData()
        {
            if (!(AccessMode.ForReading())) throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - requires a read type accessmode", nameof(OpenWithData), AccessMode));
            Open(true);
        }

        private void Open(bool loadData)
        {
            // A repeated Open reuses the existing main file and loads it again instead of creating
            // a new stream.
            if (m_mainFile == null)
            {
                m_mainFile = new PeltavelFile(this, CreateStream(string.Empty, AccessMode));
                // This check only catches a null main file. A null stream from CreateStream is not
                // caught here.
                if (m_mainFile == null) throw new FileNotFoundException("Could not create stream with path '" + Path + "'");
            }
            m_mainFile.Load(loadData);
        }


        /// <summary>
        /// Save the object as a stream-based container on disk.
        /// </summary>
        /// <param name="inArchive">Whether or not to save the data in archive format</param>
        public void Save(bool inArchive = false)
        {            
            if (!(AccessMode.ForWriting())) throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - requires a write type accessmode", nameof(Save), AccessMode));
            Save(inArchive, false);
        }

        /// <summary>
        /// Save the object as a stream-based container on disk.
        /// </summary>
        /// <param name="inArchive">Whether or not to save the data in archive format</param>
        public void SaveWithData(bool inArchive)
        {
            if (!(AccessMode.ForWriting())) throw new PeltavelStructureException(string.Format("{0} cannot be called with AccessMode = {1} - requires a write type accessmode", nameof(Save), AccessMode));
            Save(inArchive, true);
        }

        private void Save(bool inArchive, bool withData)
        {
            // If there is no main file yet, Save creates its stream lazily. A storage built with
            // the constructor in a write mode can therefore be saved without calling Create.
            if (m_mainFile == null) m_mainFile = new PeltavelFile(this, CreateStream(string.Empty, AccessMode));
            m_mainFile.Save(inArchive, withData);
        }


        /// <summary>
        /// Create a copy of current Storage in the given path with the given structure (archive or stream based)
        /// </summary>
        /// <param name="name">Location at which to save the copy</param>
        /// <param name="inArchive">Structure the copy should be saved with</param>
        public void CopyTo(string name, bool inArchive)
        {
            if (m_mainFile == null) throw new PeltavelStructureException(string.Format("The Storage has not been opened or saved - or it has already been closed again"));
            // The copy uses only the stream creator, not this storage's IFileSystem, so it is
            // always written through the default FileSystem.
            using (var copy = new Storage(name, StreamMode.SequentialWrite, m_streamCreator))
            {
                // The order matters. The description XML and part capacities are set first, then
                // Save creates the copy's main file, and only then can the part data be copied
                // into it.
                copy.Xml = Xml;
                m_mainFile.CopyCapacities(copy);
                copy.Save(inArchive);
                m_mainFile.CopyTo(copy.m_mainFile, inArchive);
            }
        }

        public static void Copy(string source, string destination, bool inArchive, IFileSystem fileSystem)
        {
            Copy(source, destination, inArchive, null, fileSystem);
        }

        public static void Copy(string source, string destination, bool inArchive, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            // Only exact string equality is checked. Different spellings of the same path are not
            // caught.
            if (source == destination) throw new PeltavelStructureException("Source path source and destination path destination cannot be the same");
            using (var original = new Storage(source, StreamMode.RandomRead, streamCreator, fileSystem))
            {
                original.Open();
                original.CopyTo(destination, inArchive);
            }
        }

        public static void Delete(string path, IFileSystem fileSystem)
        {
            Delete(path, null, fileSystem);
        }

        public static void Delete(string path, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            // A read mode is used only so the constructor succeeds. No stream is opened, and
            // deletion is left entirely to the file system.
            var retVal = new Storage(path, StreamMode.SequentialRead, streamCreator, fileSystem);
            retVal.FileSystem.Delete(retVal);
        }

        /// <summary>
        /// Returns the structure (Archive / stream based) of a loaded PELTAVEL file container - or null if it has not been loaded
        /// </summary>
        public bool? IsSavedInArchive => m_mainFile?.IsAnArchive;

        internal PeltavelFile MainFile => m_mainFile;

       
        /// <summary>
        /// Returns an XElement class that describes the Storage container
        /// </summary>
        public XElement Xml
        {
            get
            {
                // Save format depends on content: the version is recomputed from what is set now,
                // not from the version read when the file was loaded. For example, a storage that
                // was read as "2.20190101" but now holds only version-1 features is written back
                // as "1".
                GetVersion();
                // Version 1 files are always written with default descriptor values included, so
                // reading the Xml getter changes IncludeDefaultDescriptorValuesWhenSaving as a
                // side effect and it stays true afterwards.
                if (VersionMajor == 1)
                {
                    Version = "1";
                    IncludeDefaultDescriptorValuesWhenSaving = true;
                }
                else
                {
                    // For version 2 the minor part carries the highest feature version found. For
                    // example, a non-empty ConditionSet gives major 20191101, so the written value
                    // is "2.20191101".
                    Version = string.Format("{0}.{1}", VersionMajor, VersionMinor);
                }
                var xml = new XElement("Storage", new XAttribute("Version", Version));
                if (!string.IsNullOrWhiteSpace(Name)) xml.Add(new XElement("Name", Name));
                if (!string.IsNullOrWhiteSpace(Description)) xml.Add(new XElement("Description", Description));
                if (MeasurementNumber != null) xml.Add(new XElement("MeasurementNumber", MeasurementNumber.Value.ToString(CultureInfo.InvariantCulture)));
                if (RunNumber != null) xml.Add(new XElement("RunNumber", RunNumber.Value.ToString(CultureInfo.InvariantCulture)));
                if (!string.IsNullOrWhiteSpace(SetupName)) xml.Add(new XElement("SetupName", SetupName));
                if (!string.IsNullOrWhiteSpace(ApplicationName)) xml.Add(new XElement("ApplicationName", ApplicationName));
                if (!string.IsNullOrWhiteSpace(TestName)) xml.Add(new XElement("TestName", TestName));
                // Metadata groups are written in a fixed order: Storage, Project, Test, Setup,
                // DeviceUnderTest, ConditionSet. The setter accepts these groups in any order.
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.Storage);
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.Project);
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.Test);
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.Setup);
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.DeviceUnderTest);
                MetadataDictionary.AddMetadataToXml(xml, AllMetadata, MetadataCollectionType.ConditionSet);

                foreach (var clockSource in ClockSources)
                {
                    xml.Add(clockSource.Xml);
                }

                var mc = GetMeasurementChainElement();
                if (mc != null) xml.Add(mc);

                // Licenses are written only if at least one exists, so an empty list makes no
                // element. The setter also creates the list only when it finds a License child, so
                // a bare "Licenses" element round-trips to nothing.
                if (m_licenses != null && m_licenses.Count > 0)
                {
                    var licenses = new XElement("Licenses");
                    foreach (var license in m_licenses)
                    {
                        licenses.Add(license.Xml);
                    }
                    xml.Add(licenses);
                }
                if (Signature != null)
                {
                    var signature = Signature.Xml;
                    xml.Add(signature);
                }
                return xml;
            }
            set
            {
                if (value.Name != "Storage") throw new PeltavelFormatException("Root element in description XML should be 'Storage' - this is probably not a valid PELTAVEL description XML");
                // The setter adds to the current state and does not reset it. Clock sources,
                // tables, licences and metadata from earlier calls are kept, and string fields
                // that already hold a value are not overwritten. Read duplicates are reported as
                // parsing information instead.
                Version = value.Attribute("Version")?.Value;
                if (string.IsNullOrWhiteSpace(Version)) throw new PeltavelFormatException("Version attribute is missing in Storage XML element");
                int major = 1;
                int minor = 1;
                var version = Version.Split('.');
                // Only majors 1 and 2 are accepted, with at most one dot. For example, "3",
                // "1.2.3" and "x" are rejected, while "2" and "2.5" are accepted.
                if (version.Length > 2 || !int.TryParse(version[0], out major) || major < 1 || major > 2)
                {
                    throw new PeltavelFormatException("Version attribute contains non-supported version: " + Version);
                }
                if (version.Length == 2)
                {
                    if (!int.TryParse(version[1], out minor) || minor <= 0)
                    {
                        throw new PeltavelFormatException("Version attribute contains non-supported version: " + Version);
                    }
                }
                else
                {
                    // With no minor part, a version-1 file gets minor 1 and a version-2 file gets
                    // 20190101, the lowest feature version that makes GetVersion report major 2.
                    minor = major == 1 ? 1 : 20190101;
                }
                VersionMajor = major;
                VersionMinor = minor;

                foreach (var element in value.Elements())
                {
                    if (element.Name == "Name")
                    {
                        if (string.IsNullOrEmpty(Name)) Name = element.Value;
                        else AddParsingInformation(element, element.Name.LocalName, "Name can only be defined once", ParsingProblem.OnlyOneAllowed);
                    }
                    else if (element.Name == "Description")
                    {
                        if (string.IsNullOrEmpty(Description)) Description = element.Value;
                        else AddParsingInformation(element, element.Name.LocalName, "Description can only be defined once", ParsingProblem.OnlyOneAllowed);
                    }
                    else if (element.Name == "MeasurementNumber")
                    {
                        // A second MeasurementNumber is reported, but it still overwrites the
                        // first one if it parses. This differs from the string fields, where the
                        // first value wins.
                        if (MeasurementNumber != null) AddParsingInformation(element, element.Name.LocalName, "MeasurementNumber can only be defined once", ParsingProblem.OnlyOneAllowed);
                        int measurementNumber;
                        // This parses with the current culture, while the getter writes with
                        // InvariantCulture.
                        if (int.TryParse(element.Value, out measurementNumber)) MeasurementNumber = measurementNumber;
                        else AddParsingInformation(element, element.Name.LocalName, "MeasurementNumber does not contain a valid integer number", ParsingProblem.IllegalValue);
                    }
                    else if (element.Name == "RunNumber")
                    {
                        // A duplicate RunNumber is reported, and a valid duplicate still replaces
                        // the earlier value.
                        if (RunNumber != null) AddParsingInformation(element, element.Name.LocalName, "RunNumber can only be defined once", ParsingProblem.OnlyOneAllowed);
                        int runNumber;
                        if (int.TryParse(element.Value, out runNumber)) RunNumber = runNumber;
                        else AddParsingInformation(element, element.Name.LocalName, "RunNumber does not contain a valid integer number", ParsingProblem.IllegalValue);
                    }
                    else if (element.Name == "SetupName")
                    {
                        if (string.IsNullOrEmpty(SetupName)) SetupName = element.Value;
                        else AddParsingInformation(element, element.Name.LocalName, "SetupName can only be defined once", ParsingProblem.OnlyOneAllowed);
                    }
                    else if (element.Name == "ApplicationName")
                    {
                        if (string.IsNullOrEmpty(ApplicationName)) ApplicationName = element.Value;
                        else AddParsingInformation(element, element.Name.LocalName, "ApplicationName can only be defined once", ParsingProblem.OnlyOneAllowed);
                    }
                    else if (element.Name == "TestName")
                    {
                        if (string.IsNullOrEmpty(TestName)) TestName = element.Value;
                        else AddParsingInformation(element, element.Name.LocalName, "TestName can only be defined once", ParsingProblem.OnlyOneAllowed);
                    }
                    else if (element.Name == "Domaindata")
                    {
                        var info = MetadataDictionary.AddFromXml(this, element, AllMetadata, MetadataCollectionType.Storage, MetadataCategory.Domaindata);
                        AddParsingInformation(info);
                    }
                    else if (element.Name == "Metadata")
                    {
                        var info = MetadataDictionary.AddFromXml(this, element, AllMetadata, MetadataCollectionType.Storage, MetadataCategory.Metadata);
                        AddParsingInformation(info);
                    }
                    else if (element.Name == "Project")
                    {
                        // Read project metadata
                        foreach (var metaElement in element.Elements("Metadata"))
                        {
                            var info = MetadataDictionary.AddFromXml(this, metaElement, AllMetadata, MetadataCollectionType.Project, MetadataCategory.Metadata);
                            AddParsingInformation(info);
                        }
                    }
                    else if (element.Name == "Test")
                    {
                        // Read test metadata
                        foreach (var metaElement in element.Elements("Metadata"))
                        {
                            var info = MetadataDictionary.AddFromXml(this, metaElement, AllMetadata, MetadataCollectionType.Test, MetadataCategory.Metadata);
                            AddParsingInformation(info);
                        }
                    }
                    else if (element.Name == "Setup")
                    {
                        // Read metadata for setup
                        foreach (var metaElement in element.Elements("Metadata"))
                        {
                            var info = MetadataDictionary.AddFromXml(this, metaElement, AllMetadata, MetadataCollectionType.Setup, MetadataCategory.Metadata);
                            AddParsingInformation(info);
                        }
                    }
                    else if (element.Name == "DeviceUnderTest")
                    {
                        // Read device under test metadata
                        foreach (var metaElement in element.Elements("Metadata"))
                        {
                            var info = MetadataDictionary.AddFromXml(this, metaElement, AllMetadata, MetadataCollectionType.DeviceUnderTest, MetadataCategory.Metadata);
                            AddParsingInformation(info);
                        }
                    }else if (element.Name == "ConditionSet")
                    {
                        // Read DUT condition metadata
                        foreach (var metaElement in element.Elements("Metadata"))
                        {
                            var info = MetadataDictionary.AddFromXml(this, metaElement, AllMetadata, MetadataCollectionType.ConditionSet, MetadataCategory.Metadata);
                            AddParsingInformation(info);
                        }
                    }
                    else if (element.Name == "ClockSource")
                    {
                        // A clock source that fails to parse is recorded as a major problem, and
                        // the rest of the XML is still read. The exception is not passed on.
                        try
                        {
                            var cs = ClockSource.Create(this, element);
                            if (cs != null)
                            {
                                m_clockSources.Add(cs);
                                if (cs.ParsingProblemsCount > 0) AddParsingInformation(cs.ParsingProblems);
                                // Tables are also added to the flat m_tables list. The Sequences
                                // property and the relation step after this loop depend on that
                                // list being filled.
                                foreach (var table in cs.Tables) m_tables.Add(table);
                            }
                        }
                        catch (Exception e)
                        {
                            AddParsingInformation(element, element.Name.LocalName,
                                "Couldn't create ClockSource, exception thrown: " + e.GetType().Name + ", message: " + e.Message, ParsingProblem.ParsingError);
                        }
                    }
                    else if (element.Name == "MeasurementChain") m_measurementChainElement = element;
                    else if (element.Name == "Licenses")
                    {
                        foreach (var licenseElem in element.Elements("License"))
                        {
                            if (m_licenses == null) m_licenses = new List<License>();
                            m_licenses.Add(License.Create(licenseElem));
                        }
                    }
                    else if (element.Name == "Signature")
                    {
                        // Only the first Signature is used. Any later Signature is reported and
                        // ignored.
                        if (m_signature == null) m_signature = Signature.Create(this, element);
                        else AddParsingInformation(element, element.Name.LocalName, "Only one Signature element is allowed in the Storage XML", ParsingProblem.OnlyOneAllowed);
                    }
                    else AddParsingInformation(element, "Storage", string.Format("Unknown XML element found with name: {0}", element.Name), ParsingProblem.UnknownElement);
                }

                // Set relations between sequences
                foreach (var sequence in Sequences)
                {
                    sequence.SetRelations();
                }
            }
        }

        /// <summary> Path to stream based container on disk </summary>
        public string Path { get; }

        /// <summary> Storage access mode - Read / Write </summary>
        public StreamMode AccessMode { get; }

        public IFileSystem FileSystem => m_fileSystem;

        /// <summary>
        /// PELTAVEL file major version as implied by contents of PELTAVEL XML file
        /// </summary>
        public int VersionMajor { get; private set; }

        /// <summary>
        /// PELTAVEL file minor version as implied by contents of PELTAVEL XML file
        /// </summary>
        public int VersionMinor { get; private set; }

        /// <summary>
        /// PELTAVEL file major and minor version as implied by contents of PELTAVEL XML file
        /// </summary>
        private int GetVersion()
        {
            // The baseline is 1. A property version or metadata version at or above 20190000
            // switches the file to major 2.
            int major = 1;
            // Get version for Storage
            foreach (var prop in this.GetType().GetProperties())
            {
                var versionAttribute = prop.GetCustomAttributes<VersionAttribute>().FirstOrDefault();
                // Properties marked with the Version attribute only count when they are non-null.
                // Licenses and Signature stay null until they are added or read, so they only
                // raise the version when they are present.
                if (versionAttribute != null && prop.GetValue(this) != null)
                {
                    // ConditionSet is never null because its getter creates it on first access, so
                    // emptiness is checked instead. Without this check, every file would be raised
                    // to 20191101.
                    if (prop.Name == "ConditionSet" && ConditionSet.Count == 0) continue;
                    if (versionAttribute.Version > major) major = versionAttribute.Version;
                }
            }
            // Get version for ClockSources
            foreach (var cs in ClockSources)
            {
                var csVersion = cs.Version;
                if(csVersion > major) major = csVersion;
            }
            // Get version for metadata
            if (m_allMetadata != null) major = Math.Max(major, MetadataDictionary.GetVersion(AllMetadata)); 
            
            // The returned value and VersionMinor are the raw highest feature number, not the
            // minor part of the saved version string.
            VersionMajor = major < 20190000 ? 1 : 2;
            VersionMinor = major;
            return major;
        }

        /// <summary>
        /// Get array of part file strings opened container.
        /// Use this array to extract parts with the 'ExportPartFile' method.
        /// </summary>
        public string[] PartFileExtensions => m_mainFile.GetPartsStrings();

        /// <summary>
        /// Quickly open the file on disk to get the part file strings contained in it.
        /// </summary>
        /// <param name="path">Path to file on disk</param>
        /// <param name="fileSystem">Object used to create streams with container file parts</param>
        public static string[] GetPartFileExtensions(string path, IFileSystem fileSystem) => GetPartFileExtensions(path, null, fileSystem);
        public static string[] GetPartFileExtensions(string path, StreamCreator streamCreator = null, IFileSystem fileSystem = null)
        {
            // The storage is opened without loading trace data, and it is disposed after the part
            // list is read.
            using (var data = Open(path, StreamMode.SequentialRead, false, streamCreator, fileSystem))
            {
                return data.PartFileExtensions;
            }
        }

        /// <summary>
        /// Optional identification number.
        /// Can be any valid integer number (positive or negative) and saved on disk together with the
        /// rest of the containter.
        /// </summary>
        public int? MeasurementNumber
        {
            get => m_measurementNumber;
            set => m_measurementNumber = value;
        }

        /// <summary>
        /// Optional identification number.
        /// Can be any valid integer number (positive or negative) and saved on disk together with the
        /// rest of the containter.
        /// </summary>
        public int? RunNumber
        {
            get => m_runNumber;
            set => m_runNumber = value;
        }

        private Dictionary<MetadataKey, MetadataItem> AllMetadata
        {
            get
            {
                // All metadata groups share one dictionary. MetadataKey keeps the groups apart,
                // and GetVersion only checks metadata once this dictionary exists.
                if (m_allMetadata == null) m_allMetadata = new Dictionary<MetadataKey, MetadataItem>();
                return m_allMetadata;
            }
        }

        /// <summary>
        /// Dictionary of arbitrary key-value containing domain-specific information about PELTAVEL storage
        /// container. 
        /// Domain metadata may be saved in parts of an archive if the container is saved in this format.
        /// </summary>
        public IMetadataCollection Domaindata
        {
            get
            {
                if (m_domaindata == null) m_domaindata = new MetadataDictionary(AllMetadata, MetadataCollectionType.Storage, MetadataCategory.Domaindata);
                return m_domaindata;
            }
        }

        public IMetadataCollection GetMetadata(MetadataCollectionType collectionType, MetadataCategory category)
        {
            // Sequence metadata does not belong on the storage. Every other group gets a new view
            // on the shared dictionary on each call.
            if (collectionType == MetadataCollectionType.Sequence) throw new ArgumentException("Metadata with collectionType = 'Sequence' can only be attached to sequences", nameof(collectionType));
            return new MetadataDictionary(AllMetadata, collectionType, category);
        }

        /// <summary>
        /// Dictionary of arbitrary key-value pair containing custom information about PELTAVEL storage
        /// container.
        /// Metadata is always saved in PELTAVEL XML metadata file.
        /// </summary>
        public IMetadataCollection Metadata
        {
            get
            {
                if (m_metadata == null) m_metadata = new MetadataDictionary(AllMetadata, MetadataCollectionType.Storage, MetadataCategory.Metadata);
                return m_metadata;
            }
        }

        /// <summary>
        /// Metadata for Project related information.
        /// It is suggested that ISVs specify a prefix string for project metadata to avoid
        /// name conflicts in metadata keys.
        /// </summary>
        public IMetadataCollection Project
        {
            get
            {
                if (m_project == null) m_project = new MetadataDictionary(AllMetadata, MetadataCollectionType.Project, MetadataCategory.Metadata);
                return m_project;
            }
        }

        /// <summary>
        /// Metadata for Test related information.
        /// It is suggested that ISVs specify a prefix string for test metadata to avoid
        /// name conflicts in metadata keys.
        /// </summary>
        public IMetadataCollection Test
        {
            get
            {
                if (m_test == null) m_test = new MetadataDictionary(AllMetadata, MetadataCollectionType.Test, MetadataCategory.Metadata);
                return m_test;
            }
        }

        /// <summary>
        /// Metadata for Setup related information.
        /// It is suggested that ISVs specify a prefix string for setup metadata to avoid
        /// name conflicts in metadata keys.
        /// </summary>
        public IMetadataCollection Setup
        {
            get
            {
                if (m_setup == null) m_setup = new MetadataDictionary(AllMetadata, MetadataCollectionType.Setup, MetadataCategory.Metadata);
                return m_setup;
            }
        }

        /// <summary>
        /// Metadata for Device Under Test information.
        /// It is suggested that ISVs specify a prefix string for device under test metadata to avoid
        /// name conflicts in metadata keys.
        /// </summary>
        public IMetadataCollection DeviceUnderTest
        {
            get
            {
                if (m_deviceUnderTest == null) m_deviceUnderTest = new MetadataDictionary(AllMetadata, MetadataCollectionType.DeviceUnderTest, MetadataCategory.Metadata);
                return m_deviceUnderTest;
            }
        }

        [Version(20191101)]
        public IMetadataCollection ConditionSet
        {
            get
            {
                if(m_conditionSet == null) m_conditionSet = new MetadataDictionary(AllMetadata, MetadataCollectionType.ConditionSet, MetadataCategory.Metadata);
                return m_conditionSet;
            }
        }


        /// <summary>
        /// Get strongly typed access to Measurement chain XML information
        /// </summary>
        public MeasurementChain GetMeasurementChain()
        {
            if (m_measurementChain == null)
            {
                if (m_measurementChainElement == null) return null;
                m_measurementChain = PRIROLOR.Platform.Data.Peltavel.MeasurementChain.Create(this, m_measurementChainElement);
            }
            return m_measurementChain;
        }

        /// <summary>
        /// Get or set the measurement chain PELTAVEL XML element.
        /// The element must be <MeasurementChain Version='1'>...</MeasurementChain>
        /// If the element does not have Version = '1' an exception is thrown.
        /// </summary>
        public XElement MeasurementChain
        {
            get
            {
                // Check if already specified as xml
                var mc = GetMeasurementChainElement();
                // Reading MeasurementChain creates an empty Version 1 element when none exists.
                // That element is then written on the next save.
                if (mc != null) return mc;
                m_measurementChainElement = new XElement("MeasurementChain", new XAttribute("Version", "1"));
                return m_measurementChainElement;
            }
            set
            {
                XElement chain = value;
                // A bare Configuration element is wrapped in a Version 1 MeasurementChain element.
                // Any other root must already be MeasurementChain with Version "1".
                if (chain.Name == "Configuration")
                {
                    // Wrap in MeasurementChain
                    chain = new XElement("MeasurementChain", new XAttribute("Version", "1"));
                    chain.Add(value);
                }else if (chain.Name != "MeasurementChain" || chain.Attribute("Version")?.Value != "1")
                {
                    throw new ArgumentException("Top element must be 'MeasurementChain' with 'Version' attribute = '1' or 'Configuration'");
                }
                m_measurementChainElement = chain;
                // This drops the typed object so that GetMeasurementChain parses the new element
                // again.
                m_measurementChain = null;
            }
        }

        /// <summary>
        /// Add a measurement chain to the object and get an object that represents it back.
        /// This method returns an object so that setup style information may be contained in the PELTAVEL XML file.
        /// The method replaces the current MeasurementChain information - it is not additive.
        /// </summary>
        public MeasurementChain AddMeasurementChain()
        {
            // The typed chain replaces any raw element. GetMeasurementChainElement then builds its
            // XML from the object each time.
            m_measurementChain = new MeasurementChain(this, "1");
            m_measurementChainElement = null;
            return m_measurementChain;
        }
        private XElement GetMeasurementChainElement()
        {
            if (m_measurementChainElement != null) return m_measurementChainElement;
            if (m_measurementChain != null) return m_measurementChain.Xml;
            return null;
        }

        [Version(20190101)]
        public IReadOnlyList<License> Licenses => m_licenses;

        public License AddLicense(string key, string version, string expireDate)
        {
            var license = new License(key, version, expireDate);
            if (m_licenses == null) m_licenses = new List<License>();
            m_licenses.Add(license);
            return license;
        }

        [Version(20190101)]
        public Signature Signature => m_signature;

        /// <summary>
        /// Verify certificate based signature in storage file.
        /// Checks both data and signature using the provided certificate.
        /// Signature is certificate based, if Signature.Type is "certificate".
        /// (case insensitive)
        /// If signature does not exist, or is not certificate based, method returns false. 
        /// </summary>
        /// <returns>true if Signature exists, is certificate based and data / signature validation is successful - false otherwise</returns>
        public bool VerifySignatureWithCertificate() => this.Signature != null && this.Signature.Type.ToLowerInvariant() == "certificate" && this.Signature.Verify(false, true);

        /// <summary>
        /// Sets the signature in the storage file, replacing previous signature.
        /// Note that you can call this method multiple times, replacing content, but awl vendorKey data from previous calls will be lost.
        /// </summary>
        /// <param name="type">Type of the signature</param>
        /// <param name="secret">Meaning depends on Signature.Type - e.g. the name of the vendor key for a vendor key based signature</param>
        /// <param name="secretContent">Meaning depends on Signature.Type - e.g. the content of a vendor key for a vendor key based signature</param>
        /// <param name="includeData">If true, default selection of files (all part files) will be included in the signature calculation.
        /// If false, you need to call signature.AddDataFile to insure that any file that is important for you is signed.
        /// Remember to save the file if you use this method</param>
        public Signature SetSignature(string type, string secret, byte[] secretContent, bool includeData)
        {
            // Any earlier signature, with all its data file selections, is discarded.
            m_signature = new Signature(this, type, secret, secretContent);
            if (includeData) m_signature.AddDefaultDataFiles();
            return m_signature;
        }

        /// <summary>
        /// Sets a default signature in the storage file, replacing previous signature.
        /// </summary>
        /// <param name="includeData">Whether the default selection of files is included in the signature calculation</param>
        public Signature SetDefaultSignature(bool includeData)
        {
            m_signature = Signature.CreateDefault(this, includeData);
            return m_signature;
        }

        /// <summary>
        /// Get access to the clock sources inside the container.
        /// ClockSources are readonly from this reference - but if you save the XML and re-open it, you will get copies of the internally created collections
        /// so that you can modify the id's, clock id's, name etc. as needed.
        /// </summary>
        public IReadOnlyList<ClockSource> ClockSources => m_clockSources;

        public ClockSource FirstClockSource => m_clockSources.FirstOrDefault();


        public ClockSource AddClockSource() => AddClockSource(Guid.NewGuid());

        public ClockSource AddClockSource(Guid clockId)
        {
            var clockSource = new ClockSource(this, clockId);
            m_clockSources.Add(clockSource);
            return clockSource;
        }

        public new Table AddTable(Guid clockId, int id = -1) => base.AddTable(clockId, id) as Table;
        public new Table AddTable(int id = -1) => base.AddTable(id) as Table;

        public override void AddTable(TableDescription tableDescription)
        {
            // Only Table instances can be added here. Other TableDescription types and null are
            // rejected.
            if (!(tableDescription is Table t)) throw new ArgumentException("Must be of type Table and not null", nameof(tableDescription));
            AddTable(t);
        }

        public void AddTable(Table table)
        {
            // The id is resolved before the table joins a clock source. This keeps table ids
            // unique across all clock sources.
            var id = ResolveTableId(table.Id);
            table.SetId(id);

            var clockSource = ClockSources.Where(c => c.ClockId == table.ClockId).FirstOrDefault();
            // A clock source is created on demand for an unknown clock id, so adding a table never
            // fails because its clock is missing.
            if (clockSource == null) clockSource = AddClockSource(table.ClockId);

            // Sequence ids are resolved storage-wide before the table is attached to its clock
            // source.
            foreach (var s in table.Sequences) ResolveSequenceId(s);
            clockSource.AddTable(table);
            table.ClockSource = clockSource;
        }
        
        protected override TableDescription AddTableImplementation(Guid clockId, int id = -1)
        {
            id = ResolveTableId(id);

            var clockSource = ClockSources.Where(c => c.ClockId == clockId).FirstOrDefault();
            if (clockSource == null) clockSource = AddClockSource(clockId);

            var table = clockSource.AddTable(id);

            return table;
        }

        internal void AddToTables(Table table) => m_tables.Add(table);

        List<Table> m_tables = new List<Table>();

        public IReadOnlyList<Table> Tables => m_tables;

        public Table FirstTable => FirstClockSource?.Tables.FirstOrDefault();

        protected override IReadOnlyList<TableDescription> GetTables() => m_tables;

        public new Table GetTable(int id) => base.GetTable(id) as Table;

        /// <summary>
        /// Get all sequences in Storage - flat list of all sequences in all clock sources and tables
        /// </summary>
        public IReadOnlyList<Sequence> Sequences
        {
            get
            {
                // This builds a new list on every call, so changes to it do not affect the
                // storage, and repeated calls cost a full walk over all tables.
                IEnumerable<Sequence> sequences = Enumerable.Empty<Sequence>();
                foreach (var table in Tables)
                {
                    sequences = sequences.Concat(table.Sequences);
                }
                return sequences.ToList();
            }
        }

        public new Sequence GetSequence(int id) => base.GetSequence(id) as Sequence;

        /// <summary>
        /// Extract a file that has been previously added to a container as a part file.
        /// The string describing the part comes from the PartFileExtensions array
        /// from a previous Save or Open (with data) operation.
        /// </summary>
        /// <param name="partString">Part identifier string</param>
        /// <param name="destinationDirectory">Directory into which the part is to be extracted</param>
        /// <param name="filename">Name of file to create - if null several parts may be extracted into the same object</param>
        /// <returns>Path string for part written on disk</returns>
        public string ExportAssociatedFile(string partString, string destinationDirectory, string filename = null) => m_mainFile.ExportPartFile(partString, destinationDirectory, filename);

        /// <summary>
        /// Extract a part from a container object.
        /// The string describing the part comes from the PartFileExtensions array
        /// from a previous Save or Open (with data) operation.
        /// </summary>
        /// <param name="partString">Part identifier string</param>
        /// <param name="destinationStream">Stream to write partfile content to</param>
        public void ExportAssociatedFile(string partString, Stream destinationStream) => m_mainFile.ExportPartFile(partString, destinationStream);

        /// <summary>
        /// Store a file as a part in the storage container.
        /// </summary>
        /// <param name="sourcePath">path to file to be stored in the container object (as a part)</param>
        /// <returns>The identification string related to the part</returns>
        public string ImportAssociatedFile(string sourcePath) => m_mainFile.ImportAssociatedFile(sourcePath);

        /// <summary>
        /// Store a stream as a part in the storage container.
        /// </summary>
        /// <param name="sourceStream">The content of this stream is to be stored in the container object (as a part)</param>
        /// <param name="filename">Optional filename argument - used to determine the part id string</param>
        /// <returns>The identification string related to the part</returns>
        public string ImportAssociatedFile(Stream sourceStream, string filename = null) => m_mainFile.ImportAssociatedFile(sourceStream, filename);

        internal string GetPartString(int partNumber) => m_mainFile.GetPartString(partNumber);
        internal int GetPartNumber(string partString) => m_mainFile.GetPartNumber(partString);


        /// <summary>
        /// Stream for storing domainData.
        /// </summary>
        public static readonly string DomainGuid = "ECB1F1CD-6128-461E-ACCD-8061140995BE";

        /// <summary>
        /// Stream for storing propertyData.
        /// </summary>
        public static readonly string PropertyGuid = "496F81D5-8185-499D-9EEB-89657A60BCCA";


        /// <summary>
        /// Delegate creating a stream for any required purpose in any required mode.
        /// </summary>
        public static StreamCreator DefaultCreator { get; set; } = StorageCreator.FileStreamCreate;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private PeltavelFile m_mainFile;
        private IFileSystem m_fileSystem;
        private MetadataDictionary m_metadata;
        private MetadataDictionary m_domaindata;
        private MetadataDictionary m_project;
        private MetadataDictionary m_test;
        private MetadataDictionary m_setup;
        private MetadataDictionary m_conditionSet;
        private MetadataDictionary m_deviceUnderTest;
        private Dictionary<MetadataKey, MetadataItem> m_allMetadata;

        private MeasurementChain m_measurementChain;
        private XElement m_measurementChainElement;

        private List<License> m_licenses;
        private Signature m_signature;
    }
}
