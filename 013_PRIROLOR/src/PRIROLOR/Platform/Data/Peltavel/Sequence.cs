using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using PRIROLOR.Platform.Data;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// Sequences store the content of a Table and has information such as name, id, relations, metadata and an associated data file.
    /// </summary>
    public abstract class Sequence : SequenceDescription
    {
        /// <summary>
        /// Gets the Table that this sequence belongs to
        /// </summary>
        public new Table Table { get { return base.Table as Table; } }

        /// <summary>
        /// Gets the description of this sequence (name, id, function type, data type and descriptor groups)
        /// </summary>
        public SequenceDescription Description => this;

        /// <summary>
        /// Gets the XML element describing this sequence, its relations, metadata and descriptor groups
        /// </summary>
        public XElement Xml
        {
            get
            {
                XElement sequenceElement = new XElement("Sequence", new XAttribute("Name", Name), new XAttribute("DataType", DataType.ToDescriptionString()), new XAttribute("Id", Id));
                if (!string.IsNullOrWhiteSpace(File))
                    sequenceElement.Add(new XElement("File", File));
                // One Relations element is written per relation type that has sources. Types with
                // no sources write nothing, which matches how Create reads Relations back per
                // Type.
                foreach (RelationType relationType in Enum.GetValues(typeof(RelationType)))
                {
                    int[] sourceIds = GetSourceSequences(relationType).Select(s => s.Id).ToArray();
                    if (sourceIds.Length != 0)
                        sequenceElement.Add(new XElement("Relations", DataTypeExtensions.ConvertToString(sourceIds), new XAttribute("Type", relationType.ToString())));
                }
                if (SuperSequence != null)
                    sequenceElement.Add(new XElement("SuperSequence", SuperSequence.Id));
                MetadataDictionary.AddMetadataToXml(sequenceElement, AllMetadata, MetadataCollectionType.Sequence);
                foreach (KeyValuePair<string, DescriptorGroup> descriptorGroup in DescriptorGroups)
                {
                    // Default descriptor values are written only when the owning Storage asks for
                    // them. A sequence without a Storage writes false.
                    XElement groupElement = descriptorGroup.Value.GetXml(descriptorGroup.Key, Storage?.IncludeDefaultDescriptorValuesWhenSaving ?? false);
                    sequenceElement.Add(groupElement);
                }
                return sequenceElement;
            }
        }

        /// <summary>
        /// Parses the element for a sequence an any sub-elements.
        /// </summary>
        /// <param name="table">Table containing the sequence.</param>
        /// <param name="element">Element storing the Sequence information.</param>
        /// <returns></returns>
        internal static Sequence Create(Table table, XElement element)
        {
            string elementName = element.Attribute("Name")?.Value;
            string dataType = element.Attribute("DataType")?.Value;
            string idString = element.Attribute("Id")?.Value;
            int parsedId;
            // Name may be empty but must be present. Id must parse as an invariant-culture integer
            // of zero or more.
            if (elementName == null || string.IsNullOrWhiteSpace(dataType) || idString == null || !int.TryParse(idString, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedId) || parsedId < 0)
                throw new PeltavelFormatException("Sequence XML must contain valid Name, DataType and Id attributes");
            // Create Content Datatype
            Type contentType = dataType.ToDataType();
            // The type must also map to a ContentDatatype member, because Version and the typed
            // sequence rely on that enum.
            if (contentType == null || !Enum.TryParse<ContentDatatype>(contentType.ToDescriptionString(), out _))
                throw new PeltavelFormatException("Cannot create a sequence of content type: " + dataType);
            // Map Function type
            FunctionType functionType = FunctionType.None; // Missing or invalid <General> is ok since FunctionType None has been added
            string genelemContent = element.Element("General")?.Element("FunctionType")?.Value;
            // If the text does not parse, TryParse sets functionType to the enum's default value
            // (0).
            if (genelemContent != null)
                Enum.TryParse<FunctionType>(genelemContent, out functionType);  
            Sequence sequence = Create(table, functionType, elementName, contentType, parsedId);
            Dictionary<string, DescriptorGroup> addedDescriptorNames = new Dictionary<string, DescriptorGroup>();
            foreach (XElement child in element.Elements())
            {
                if (child.Name == "File")
                {
                    // A duplicate File element is only reported. The assignment below still runs,
                    // so the last File element wins.
                    if (sequence.File != null)
                        sequence.AddParsingInformation(child, child.Name.LocalName, "A sequence can only have one file element", ParsingProblem.OnlyOneAllowed);
                    // eg.	.Part4.flac
                    if (string.IsNullOrWhiteSpace(child.Value) || !child.Value.StartsWith(".Part", StringComparison.OrdinalIgnoreCase))
                        throw new PeltavelFormatException("Value of sequence file element: '" + child.Value + "' must start with '.Part'");
                    sequence.File = child.Value;
                }
                else if (child.Name == "Relations")
                {
                    // Store the id of the source and then connect the sequence when the sequence is available
                    string typeString = child.Attribute("Type")?.Value;
                    string content = child.Value;
                    RelationType relationType;
                    if (string.IsNullOrEmpty(typeString) || !Enum.TryParse<RelationType>(typeString, out relationType))
                        sequence.AddParsingInformation(child,child.Name.LocalName, typeString + " is not a valid RelationType", ParsingProblem.IllegalValue);
                    else
                    {
                        if (sequence.m_relationIds == null)
                            sequence.m_relationIds = new Dictionary<RelationType, int[]>();
                        // A later Relations element with the same Type replaces the ids of an
                        // earlier one. It does not merge them.
                        sequence.m_relationIds[relationType] = content.ConvertToType<int[]>();
                    }
                }
                else if (child.Name == "SuperSequence")
                {
                    // Store the id of the super sequence and then connect the sequence when the super sequence is available
                    if (sequence.m_superSequenceId != -1)
                        sequence.AddParsingInformation(child, child.Name.LocalName, "A sequence can only have one SuperSequence", ParsingProblem.OnlyOneAllowed);
                    else
                    {
                        idString = child.Value;
                        if (string.IsNullOrWhiteSpace(idString) || !int.TryParse(idString, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedId))
                            sequence.AddParsingInformation(child, child.Name.LocalName, "SuperSequence Id '" + idString + "' was not valid - must be a non-negative integer", ParsingProblem.IllegalValue);
                        else 
                            sequence.m_superSequenceId = parsedId;
                    }
                }
                else if (child.Name == "Domaindata")
                {
                    ParsingInformation pi = MetadataDictionary.AddFromXml(sequence, child, sequence.AllMetadata, MetadataCollectionType.Sequence, MetadataCategory.Domaindata);
                    if (pi != null)
                        sequence.m_parsingProblems.Add(pi);
                }
                else if (child.Name == "Metadata")
                {
                    ParsingInformation pi = MetadataDictionary.AddFromXml(sequence, child, sequence.AllMetadata, MetadataCollectionType.Sequence, MetadataCategory.Metadata);
                    if (pi != null)
                        sequence.m_parsingProblems.Add(pi);
                }
                else
                {
                    // Any element that is not one of the known names is treated as a descriptor
                    // group named by its element name. Each name is accepted once per sequence.
                    if (addedDescriptorNames.ContainsKey(child.Name.LocalName))
                        sequence.AddParsingInformation(child, child.Name.LocalName, "A sequence can only have one DescriptorGroup element with the name: " + child.Name.LocalName, ParsingProblem.OnlyOneAllowed);
                    else
                    {
                        string dataTypeStr = child.Attribute("DataType")?.Value;
                        Type actualType = null;
                        if (dataTypeStr != null)
                        {
                            actualType = dataTypeStr.ToDataType();
                            if (actualType == null || !Enum.TryParse<ContentDatatype>(dataTypeStr, out _))
                            {
                                sequence.AddParsingInformation(child, child.Name.LocalName, "DescriptorGroup attribute DataType: " + dataTypeStr + " is not valid", ParsingProblem.IllegalValue);
                                // An invalid DataType skips the group without recording its name.
                                // A later element with the same name can still be added.
                                continue;
                            }
                        }
                        var newDescriptorGroup = sequence.AddDescriptorGroup(child.Name.LocalName, actualType);
                        if (newDescriptorGroup != null)
                        {
                            try
                            {
                                // The name is recorded before Load, so a group whose Load throws
                                // still blocks later duplicates. The group stays on the sequence
                                // even if loading fails.
                                addedDescriptorNames.Add(child.Name.LocalName, newDescriptorGroup);
                                newDescriptorGroup.Load(child);
                                if (newDescriptorGroup.ParsingProblemsCount > 0)
                                    sequence.AddParsingInformation(newDescriptorGroup.ParsingProblems);
                            }
                            catch (Exception exp) 
                            {
                                sequence.AddParsingInformation(child, child.Name.LocalName, "Exception: " + exp.GetType().Name + " when loading descriptor group element: " + child.Name.LocalName, ParsingProblem.ParsingError);
                            }
                        }
                        else
                            sequence.AddParsingInformation(child, elementName, "Unknown sequence XML element found with name: " + child.Name.LocalName, ParsingProblem.UnknownElement);
                    }
                }
            }
            // The data format comes from the file extension, compared in lower case. Any extension
            // other than .flac or .mp3 leaves DataFormat unchanged.
            if (string.IsNullOrWhiteSpace(sequence.File))
                sequence.AddParsingInformation(element, elementName, "No file element was found in sequence XML", ParsingProblem.MissingElement);
            else if (sequence.File.ToLower().EndsWith(".flac"))
                sequence.Interpretation.DataFormat = DataFormat.Flac;
            else if (sequence.File.ToLower().EndsWith(".mp3"))
                sequence.Interpretation.DataFormat = DataFormat.Mp3;
            return sequence;
        }

        /// <summary>
        /// Used only by implicit sequences. Explicit ones report the table's MaximumLength.
        /// </summary>
        private long m_capacity = 0;
        /// <summary>
        /// -1 means no SuperSequence id is waiting to be linked.
        /// </summary>
        private int m_superSequenceId = -1;

        protected Sequence(Table table, FunctionType functionType, string name, Type dataType, int id = -1)
            : base(table, functionType, name, dataType, id)
        {
            var contentType = dataType.ToContentDatatype();
            // A marker record has no fixed struct size: 10 bytes of value, part number and text length, then the annotation text.
            if (contentType == ContentDatatype.MarkerValueRecordBoolean)
                DataSize = MarkerValueRecordBoolean.MaxAnnotationTextLength + 10;
        }

        public static Sequence Create(FunctionType functionType, string name, Type dataType, int id = -1)
        {
            return Create(null, functionType, name, dataType, id);
        }

        public static Sequence Create(Table table, FunctionType functionType, string name, Type dataType, int id = -1)
        {
            Type genericSequenceType = typeof(Sequence<>);
            Type[] genericArgs = { dataType };

            Type specificSequenceType = genericSequenceType.MakeGenericType(genericArgs);
            BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            // The generic sequence type is built from dataType at run time, and its non-public
            // constructor is found by reflection. dataType is not in the argument list because it
            // is the generic argument. The arguments must match that constructor's order: table,
            // functionType, name, id. The "as" cast yields null if the created instance is not a
            // Sequence.
            return Activator.CreateInstance(specificSequenceType, instanceFlags, null, new object[] { table, functionType, name, id }, null) as Sequence;
        }

        /// <summary>
        /// True if the data format of the sequence is FLAC
        /// </summary>
        public bool IsFlacFormat { get { return Interpretation.DataFormat == DataFormat.Flac; } }

        /// <summary>
        /// True if the data format of the sequence is MP3
        /// </summary>
        public bool IsMp3Format { get { return Interpretation.DataFormat == DataFormat.Mp3; } }

        internal void SetId(int id) { Id = id; }
        
        /// <summary>
        /// If this sequence is associated with a file, this property gives the file name.
        /// </summary>
        public string File { get; set; }

        public override int Version
        {
            get
            {
                int version = 1; // Default for ordinary sequences, all DataTypes are already implemented
                ContentDatatype contentDataType = DataType.ToContentDatatype();                
                // A ContentDatatype member can carry a VersionAttribute that raises the version
                // above 1. The result is the highest of the type, descriptor and metadata
                // versions. For example, type 2 and descriptors 3 give 3.
                VersionAttribute ad = typeof(ContentDatatype).GetMember(contentDataType.ToString())[0].GetCustomAttributes<VersionAttribute>().FirstOrDefault();           
                if (ad != null)
                    version = ad.Version;
                version = Math.Max(version, base.Version); // Get the Version of the Descriptors
                // Metadata is checked only if it was ever created, so reading Version does not
                // allocate the dictionary.
                if (m_metadata != null)
                    version = Math.Max(version, MetadataDictionary.GetVersion(AllMetadata));
                return version;
            }
        }

        private Dictionary<MetadataKey, MetadataItem> m_metadata;

        /// <summary>
        /// Gets the metadata dictionary for this container. MetadataKeys are unique strings in the dictionary and <seealso cref="MetadataItem"/> has Category (Domaindata or Metadata) and Value.
        /// </summary>
        private Dictionary<MetadataKey, MetadataItem> AllMetadata
        {
            get 
            {
                // Created on first use. Domaindata and Metadata views share this one dictionary,
                // each filtered by its category.
                if (m_metadata == null)
                    m_metadata = new Dictionary<MetadataKey, MetadataItem>();
                return m_metadata; 
            }
        }

        /// <summary>
        /// Returns a metadata collection (<c>IMetadataCollection</c>) for this sequence container of the specified category in the dimension
        /// </summary>
        /// <param name="category"><c>Domaindata</c> or <c>Metadata</c></param>
        /// <returns>Dictionary of metadata. MetadataKeys are unique strings in the dictionary</returns>
        public IMetadataCollection GetMetadata(MetadataCategory category)
        {
            // A new view over the shared dictionary is returned on each call. Changes through it
            // reach AllMetadata.
            return new MetadataDictionary(AllMetadata, MetadataCollectionType.Sequence, category);
        }

        // Workaround to permit Storage to pass a reference to the Table using Internal.
        internal void SetTable(Table table) { base.Table = table; }

        private MetadataDictionary m_domaindataDictionary;

        /// <summary>
        /// Gets metadata for this sequence container associated with the Domaindata category
        /// </summary>
        /// <value>Metadata dictionary with Domaindata category and the associated keys/values</value>
        public IMetadataCollection Domaindata
        {
            get 
            {
                if (m_domaindataDictionary == null)
                    m_domaindataDictionary = new MetadataDictionary(AllMetadata, MetadataCollectionType.Sequence, MetadataCategory.Domaindata); 
                return m_domaindataDictionary;
            }
        }

        private MetadataDictionary m_metadataDictionary;

        /// <summary>
        /// Gets metadata for this sequence container associated with the Metadata category
        /// </summary>
        /// <value>Metadata dictionary with Metadata category and the associated keys/values</value>
        public IMetadataCollection Metadata
        {
            get 
            {
                if (m_metadataDictionary == null)
                    m_metadataDictionary = new MetadataDictionary(AllMetadata, MetadataCollectionType.Sequence, MetadataCategory.Metadata); 
                return m_metadataDictionary;
            }
        }
        /// <summary>
        /// Gets a list of the sequences that are source for this sequence with the type of relation
        /// </summary>
        /// <param name="relationType">Type of relation</param>
        /// <returns>List of sequences</returns>
        public IReadOnlyList<Sequence> GetSourceSequences(RelationType relationType) => base.GetSourceSequences(relationType).Cast<Sequence>().ToList();

        /// <summary>
        /// Gets a list of the sequences that this sequence is a source for by the specified type of relation
        /// </summary>
        /// <param name="relationType">Type of relation</param>
        /// <returns>List of sequences</returns>
        public IReadOnlyList<Sequence> GetDestinationSequences(RelationType relationType) => base.GetDestinationSequences(relationType).Cast<Sequence>().ToList();

        /// <summary>
        /// Holds relation ids from parsing until SetRelations links them and then sets this field
        /// to null.
        /// </summary>
        private Dictionary<RelationType, int[]> m_relationIds;

        /// <summary>
        /// Relations and the super sequence are kept as raw ids during parsing, because a source
        /// sequence may come later in the XML than its destination. Call this only after every
        /// sequence is in Storage. An id with no matching sequence throws instead of being skipped.
        /// </summary>
        internal void SetRelations()
        {
            SetSuperSequence();
            if (m_relationIds != null)
            {
                foreach (RelationType relationType in m_relationIds.Keys)
                    foreach (int sourceSequenceId in m_relationIds[relationType])
                    {
                        var sourceSequence = Storage.GetSequence(sourceSequenceId);
                        if (sourceSequence == null)
                            throw new PeltavelFormatException(string.Format("Could not find source sequence id '{0}' for creating a relation to destination id '{1}'", sourceSequenceId, Id));
                        AddSourceSequence(relationType, sourceSequence);
                    }
            }
            // Clearing the pending ids makes a second call add no relations twice.
            m_relationIds = null;
        }

        /// <summary>
        /// List of the sequences that are sub-sequences of this sequence
        /// </summary>
        public IReadOnlyList<Sequence> SubSequences => base.GetSubSequences().Cast<Sequence>().ToList();

        /// <summary>
        /// SuperSequence of this sequence or NULL if this sequence has no SuperSequence
        /// </summary>
        public Sequence SuperSequence { get { return base.SuperSequence as Sequence; } set { base.SuperSequence = value; } }

        internal void SetSuperSequence()
        {
            // Returns early when a super sequence is already linked or when no id is pending (-1).
            // A negative id read from XML is also ignored here.
            if (SuperSequence != null || m_superSequenceId < 0)
                return;
            var superSequence = Storage.GetSequence(m_superSequenceId);
            if (superSequence == null)
                throw new PeltavelFormatException(string.Format("SuperSequence Id '{0}' is not valid because no other sequence was found with this Id", m_superSequenceId));
            SuperSequence = superSequence;
            // Resetting to -1 marks the pending id as used, so later calls return early.
            m_superSequenceId = -1;
        }

        /// <summary>
        /// Gets the Container that this sequence is a part of
        /// </summary>
        /// <value>Container</value>
        public Storage Storage { get { return Table?.Storage; } }

        /// <summary>
        /// Gets typed data buffer of the sequence. Must be cast to correct IMatrix type or an exception is thrown (e.g. for a TimeStampSequence<Real64> the data buffer must be cast to IMatrix<Real64>).
        /// </summary>
        /// <returns>Data buffer</returns>
        public IMatrix Data 
        {
            get 
            {
                // Returns null when the table has no buffer set or has no buffer for this
                // sequence.
                if (Table.DataBuffers == null || !Table.DataBuffers.Buffers.ContainsKey(this))
                    return null;
                return Table.DataBuffers?.Buffers[this];
            }
        }

        /// <summary>
        /// Gets the typed values of the sequence.
        /// </summary>
        public IVector Values { get { return Data.AsVector; } }

        /// <summary>
        /// Gets byte deviations for implicit sequences (null for explict sequences)
        /// </summary>
        /// <returns></returns>
        public IDeviationList Deviations
        {
            get
            {
                // Returns null when the table has no buffer set or this sequence has no deviation
                // list in it.
                if (Table.DataBuffers == null || !Table.DataBuffers.DeviationLists.ContainsKey(this))
                    return null;
                return Table.DataBuffers?.DeviationLists[this];
            }
        }

        public IMatrix GetBuffer(DataBufferSet buffers = null)
        {
            // Without an explicit set, the table's current buffers are used. Null is returned when
            // neither exists.
            if (buffers == null) buffers = Table.DataBuffers;
            if (buffers == null)
                return null;
            if (buffers.Buffers.ContainsKey(this))
                return buffers.Buffers[this];
            return null;
        }

        public IDeviationList GetDeviationList(DataBufferSet buffers = null)
        {
            if (buffers == null) buffers = Table.DataBuffers;
            if (buffers == null)
                return null;
            if (buffers.DeviationLists.ContainsKey(this))
                return buffers.DeviationLists[this];
            return null;
        }

        public void WriteDirect(IMatrix data, int offset, int count, long index = -1)
        {
            // -1 means continue at the current Index.
            if (index == -1)
                index = Index;
            // The temporary buffer set is sized to the data's row count.
            DataBufferSet explicitBuffer = new DataBufferSet(data.RowCount);

            if (IsExplicit)
                explicitBuffer.AddExplicitSequence(this, data);
            else
            {
                // Implicit sequences store deviations instead of values, so the data is converted
                // to a fresh deviation list before it is written.
                var deviations = CreateDeviationList();
                explicitBuffer.AddImplicitSequence(this, deviations);
                DataToDeviations(data, deviations, offset, count, index);
            }
            explicitBuffer.Write(offset, count, index);
            // Index moves past the written entries and is clamped by the Index setter. For
            // example, Index 100 plus count 50 gives 150, unless MaximumLength is smaller.
            Index = index + count;
        }

        public int ReadDirect(IMatrix data, int offset, int count, long index = -1)
        {
            if (index == -1)
                index = Index;
            int numberOfValuesRead = count;
            DataBufferSet explicitBuffer = new DataBufferSet(data.RowCount);
            if (IsExplicit)
            {
                explicitBuffer.AddExplicitSequence(this, data);
                // The read may return fewer entries than requested.
                numberOfValuesRead = explicitBuffer.Read(offset, count, index);
            }
            else
            {
                var deviations = CreateDeviationList();
                explicitBuffer.AddImplicitSequence(this, deviations);
                numberOfValuesRead = explicitBuffer.Read(offset, count, index);

                DeviationsToData(deviations, data, offset, count, index);
            }
            // Index advances by the entries actually read, not by the count requested.
            Index = index + numberOfValuesRead;
            return numberOfValuesRead;
        }

        public void WriteDirect(IDeviationList deviations, int count, long index = -1)
        {
            if (IsExplicit)
                throw new PeltavelStructureException("Deviations cannot be written to a sequence with explicit index mapping type.");
            if (index == -1)
                index = Index;
            // A single-row buffer set is enough because the deviation list carries its own
            // entries.
            DataBufferSet explicitBuffer = new DataBufferSet(1);
            explicitBuffer.AddImplicitSequence(this, deviations);
            explicitBuffer.Write(0, count, index);
            Index = index + count;
        }

        public int ReadDirect(IDeviationList deviations, int count, long index = -1)
        {
            if (IsExplicit)
                throw new PeltavelStructureException("Deviations cannot be read from a sequence with explicit index mapping type.");
            if (index == -1)
                index = Index;
            DataBufferSet explicitBuffer = new DataBufferSet(1);
            explicitBuffer.AddImplicitSequence(this,deviations);
            int numberOfValuesRead = explicitBuffer.Read(0, count, index);
            
            // Index advances by the deviations actually read.
            Index = index + numberOfValuesRead;
            return numberOfValuesRead;
        }

        public object ReadValue(long index = -1) => ReadValueInternal(index);

        /// <summary>
        /// Allocated length (eg. 10000 entries) for the sequence
        /// </summary>
        public long Capacity 
        { 
            get 
            { 
                // Explicit sequences share the table's MaximumLength as their capacity. Only
                // implicit sequences use m_capacity.
                if (IsExplicit) 
                    return Table.MaximumLength; 
                else 
                    return m_capacity;
            } 
            set
            {
                if (IsExplicit)
                {
                    // For explicit sequences the setter only grows MaximumLength. For example,
                    // setting 500 when it is 1000 leaves it at 1000.
                    if (value > Table.MaximumLength)
                        Table.MaximumLength = value;
                }
                else
                    m_capacity = value;
            } 
        }

        /// <summary>
        /// Gets or sets the index (next entry to be read) for the sequence.
        /// </summary>
        /// <remarks>If the value is larger than Table.MaximumLength when setting this property, Table.MaximumLength and the actual index are limited to Table.MaximumLength</remarks>
        public long Index
        {
            get
            {
                return m_index;
            }
            set
            {
                // A MaximumLength of 0 turns the clamp off. Otherwise an index past the maximum is
                // stored as the maximum.
                if (Table.MaximumLength > 0 && value > Table.MaximumLength)
                    m_index = Table.MaximumLength;
                else
                    m_index = value;
            }
        }
        private long m_index;
        /// <summary>
        /// Gets or sets the data file handler for this sequence container
        /// </summary>
        /// <value>Data file handler</value>
        public DataFileBase DataFile { get; set; }

        /// <summary>
        /// Imports file data to the sequence
        /// </summary>
        /// <param name="path">full file name to binary data file to import sequence content to</param>
        /// <returns></returns>
        public bool ImportDataFile(string path)
        {
            // Returns false instead of throwing when no data file handler is attached.
            if (DataFile == null)
                return false;
            DataFile.ImportFromFile(path);
            return true;
        }

        /// <summary>
        /// Exports file data from the sequence
        /// </summary>
        /// <param name="path">full file name to binary data file to export sequence content from</param>
        /// <returns></returns>
        public bool ExportDataFile(string path)
        {
            if (DataFile == null)
                return false;
            // ExportToFile takes the directory and the file name separately, so the path is split
            // here.
            string directory = System.IO.Path.GetDirectoryName(path);
            string filename = System.IO.Path.GetFileName(path);
            DataFile.ExportToFile(directory, filename);
            return true;
        }

        /// <summary>
        /// Imports can data to the sequence. Sequence must hold a CanInterpretation descriptor group (DataFormat truevalue must be CompressedCan)
        /// Sets CanInterpretation's File descriptor to the newly imported file.
        /// Name of the file is the same as the original CAN file, with a Part Id prefix (".PartNNN")
        /// The File descriptor setting determines which sequence can().AllSequences information the linked CAN file data is 
        /// </summary>
        /// <param name="path">Absolute path to the CAN file to extract data from</param>
        /// <param name="saveSourcePath">Defining if the source path should be saved for later automatic export.</param>
        /// <returns>Filename of the imported file.</returns>
        public string ImportCanFile(string path, bool saveSourcePath = true)
        {
            if (CanInterpretation == null)
                throw new PeltavelStructureException("Cannot import a CAN file to a sequence that has no CanInterpretation descriptor group");
            // File is set to the part-file name chosen by Storage, not to the source path.
            CanInterpretation.File = Storage.ImportAssociatedFile(path);
            // SourcePath is stored only on request, for later automatic export.
            if (saveSourcePath)
                CanInterpretation.SourcePath = path;
            return CanInterpretation.File;
        }

        /// <summary>
        /// Imports can data to the sequence. Sequence must hold a CanInterpretation descriptor group (DataFormat truevalue must be CompressedCan)
        /// Sets CanInterpretation's File descriptor to the newly imported file.
        /// Name of the file is the same as the original CAN file, with a Part Id prefix (".PartNNN")
        /// The File descriptor setting determines which sequence can().AllSequences information the linked CAN file data is 
        /// </summary>
        /// <param name="sourceStream">Stream to import from</param>
        /// <param name="filename">If the stream does not have a filename (FileStream), set this to the wanted filename</param>
        /// <returns>Filename of the imported file.</returns>
        public string ImportCanFile(Stream sourceStream, string filename = null)
        {
            if (CanInterpretation == null)
                throw new PeltavelStructureException("Cannot import a CAN file to a sequence that has no CanInterpretation descriptor group");
            // When filename is null, the name comes from the stream if it has one.
            CanInterpretation.File = Storage.ImportAssociatedFile(sourceStream, filename);
            return CanInterpretation.File;
        }

        /// <summary>
        /// Export the current source CAN file, that the sequence container has, to the specified directory.
        /// </summary>
        /// <param name="directory">Destination directory for the export (with a trailing slash), even if the file is residing in a sub-directory.</param>
        /// <param name="filename">Optional name of export file. Default is the same as the imported file name</param>
        /// <returns>Full path of the exported file</returns>
        public string ExportCanFile(string directory, string filename = null)
        {
            if (CanInterpretation == null)
                throw new PeltavelStructureException("Cannot export a CAN file from a sequence that has no CanInterpretation descriptor group");
            // Export needs both the group and an imported file name, and throws if either is
            // missing.
            if (string.IsNullOrEmpty(CanInterpretation.File))
                throw new PeltavelStructureException("Cannot export a CAN file from a sequence that has no CanInterpretation File element");
            return Storage.ExportAssociatedFile(CanInterpretation.File, directory, filename);
        }

        /// <summary>
        /// Export the current source CAN file, that the sequence container has, to the specified Stream.
        /// </summary>
        /// <param name="destinationStream">Stream to export the file to.</param>
        public void ExportCanFile(Stream destinationStream)
        {
            if (CanInterpretation == null)
                throw new PeltavelStructureException("Cannot export a CAN file from a sequence that has no CanInterpretation descriptor group");
            if (string.IsNullOrEmpty(CanInterpretation.File))
                throw new PeltavelStructureException("Cannot export a CAN file from a sequence that has no CanInterpretation File element");
            Storage.ExportAssociatedFile(CanInterpretation.File, destinationStream);
        }

        /// <summary>
        /// Import an associated file as a part file and update the marker reference to its part number.
        /// </summary>
        /// <param name="marker">The marker record on which to modify the file reference.</param>
        /// <param name="fullPath">Full path name to import</param>
        public void ImportMarkerFile(ref MarkerValueRecordBoolean marker, string fullPath)
        {
            string fileName = Storage.ImportAssociatedFile(fullPath);
            // The marker is passed by ref so the caller's record receives the new part number even
            // if the record is a value type.
            marker.PartNumber = Storage.GetPartNumber(fileName);
        }

        /// <summary>
        /// Import an associated file as a part file and update the marker reference to its part number.
        /// </summary>
        /// <param name="marker">The marker record on which to modify the file reference.</param>
        /// <param name="sourceStream">Stream to import from</param>
        /// <param name="originalName">If the stream does not have a filename (FileStream), set this to the wanted filename</param>
        public void ImportMarkerFile(ref MarkerValueRecordBoolean marker, Stream sourceStream, string originalName = null)
        {
            string fileName = Storage.ImportAssociatedFile(sourceStream, originalName);
            marker.PartNumber = Storage.GetPartNumber(fileName);
        }

        /// <summary>
        /// Export the file associated with a marker to the specified directory.
        /// </summary>
        /// <param name="marker">The marker containing the file reference.</param>
        /// <param name="destinationDirectory">Destination directory for the export (with a trailing slash), even if the file is residing in a sub-directory.</param>
        /// <param name="filename">Optional name of export file. Default is the same as the imported file name</param>
        /// <returns>Full path of the exported file</returns>
        public string ExportMarkerFile(MarkerValueRecordBoolean marker, string destinationDirectory, string filename = null)
        {
            // A PartNumber of -1 means no attached file. Null is returned and nothing is exported.
            if (marker.PartNumber == -1)
                return null;
            var fileName = Storage.GetPartString(marker.PartNumber);
            // A part number with no known part file also exports nothing.
            if (string.IsNullOrEmpty(fileName))
                return null;
            return Storage.ExportAssociatedFile(fileName, destinationDirectory, filename);
        }

        /// <summary>
        /// Export the file associated with a marker to the specified Stream.
        /// </summary>
        /// <param name="marker">The marker containing the file reference.</param>
        /// <param name="destinationStream">Stream to export the file to.</param>
        public void ExportMarkerFile(MarkerValueRecordBoolean marker, Stream destinationStream)
        {
            // With no attached file, the stream is left untouched.
            if (marker.PartNumber == -1)
                return;
            var fileName = Storage.GetPartString(marker.PartNumber);
            if (string.IsNullOrEmpty(fileName))
                return;
            Storage.ExportAssociatedFile(fileName, destinationStream);
        }

        /// <summary>
        /// Gets the number of deviations for the sequence (0 if sequence is explicit type)
        /// </summary>
        /// <value>Number of deviations</value>
        public long NumberOfDeviations 
        { 
            get
            { 
                if (IsExplicit) 
                    return 0; 
                // Deviation counts come only from an implicit data file. Any other handler, or
                // none, gives 0.
                ImplicitFile implicitFile = DataFile as ImplicitFile;
                if (implicitFile == null)
                    return 0;
                return implicitFile.NumberOfDeviations(this);
            }
        }

        internal abstract void CopyToByteBuffer(DataBufferSet data, int offset, int count, byte[] byteBuffer, int byteOffset);

        internal abstract void CopyFromByteBuffer(DataBufferSet data, int offset, int count, byte[] byteBuffer, int byteOffset);

        protected abstract Array CopyToArray(IMatrix data);

        protected abstract void CopyFromArray(IMatrix data, Array array);

        protected abstract object ReadValueInternal(long index);

        public abstract long GetIndex(object value, long startIndex);

        internal abstract Deviation CalculateDeviationFromDeviation(Deviation deviation, long index);

        internal abstract Deviation CreateDeviation(byte[] buffer, int offset, int byteCount, int idSize);

        internal abstract Deviation CreateDefaultDeviation(long index, bool missingVersion1Deviation = false);

        public abstract IMatrix CreateBuffer(int entries);
        public abstract IDeviationList CreateDeviationList();

        protected abstract void DeviationsToData(IDeviationList deviations, IMatrix data, int offset, int count, long index);

        protected abstract void DataToDeviations(IMatrix data, IDeviationList deviations, int offset, int count, long index);
    }
}
