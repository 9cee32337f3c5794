using System.Collections.Generic;
using System;
using System.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    /// <summary>
    /// Defines a group of TableDescriptions. This is only used to convert older bkcs to newer file format revisions.
    /// </summary>
    public class TableCollection : ParsingProblemsBase
    {
        public TableCollection() { }

        /// <summary>
        /// use a private dictionary to ensure no duplicate ids.
        /// </summary>
        Dictionary<int, SequenceDescription> m_SequenceIds = new Dictionary<int, SequenceDescription>();

        List<TableDescription> m_tables = new List<TableDescription>();
        /// <summary>
        /// High-water mark of sequence ids handed out or registered. Starting at -1 makes the first
        /// auto-assigned id 0; -1 as an id means assign one.
        /// </summary>
        private int m_lastSequenceId = -1;
        /// <summary>
        /// Same high-water mark for table ids.
        /// </summary>
        private int m_lastTableId = -1;

        /// <summary>
        /// the AddTableImplementeation is virtual, so descendant classes can define and return a descendent table type. 
        /// </summary>
        /// <returns></returns>
        public TableDescription AddTable(Guid clockId, int id = -1)
        {
            return AddTableImplementation(clockId, id);
        }

        /// <summary>
        /// Adds new table to this TableCollection and returns the added table
        /// </summary>
        /// <param name="id">The id to ascribe to the new table. If -1, the id will be auto-assigned</param>
        /// <returns></returns>
        public TableDescription AddTable(int id = -1) => AddTable(Guid.NewGuid(), id);

        /// <summary>
        /// allows client code to add a pre-existing TableDescription into the collection. 
        /// Note: most times the AddTable methods should be used
        /// Note: this is done so a conversion from an old file structure to new and vice-versa can be made without
        /// having to recreate the table structure
        /// </summary>
        /// <param name="table"></param>
        public virtual void AddTable(TableDescription table)
        {
            // A table belongs to one collection only. The check comes before any id work, so a
            // rejected table leaves this collection untouched.
            if (table.TableCollection != null)
                throw new InvalidOperationException("The table is already part of a TableCollection. Cannot be reassigned");
            table.Id = ResolveTableId(table.Id);
            table.TableCollection = this;
            // Sequences already in the table join this collection's shared sequence registry.
            // Their ids must not clash with sequences of other tables, and -1 ids get fresh
            // numbers.
            foreach (SequenceDescription sequence in table.Sequences)
                ResolveSequenceId(sequence);
            m_tables.Add(table);
        }

        /// <summary>
        /// Creates a table of type TableDescription against the given clock id, registers it and returns it
        /// This is basically a factory method, but virtual, so decendants can return a more specialized class of 
        /// table
        /// </summary>
        /// <param name="id">The id to ascribe to the new table. If -1, the id will be auto-assigned</param>
        /// <returns></returns>
        protected virtual TableDescription AddTableImplementation(Guid clockId, int id)
        {
            // An explicit id is checked against existing tables; -1 takes the next number.
            id = ResolveTableId(id);
            var rv = new TableDescription(this, clockId, id);
            m_tables.Add(rv);
            return rv;
        }

        /// <summary>
        /// Returns all the tables defined in the collection
        /// </summary>
        public IReadOnlyList<TableDescription> Tables { get => GetTables(); }

        /// <summary>
        /// Finds a sequence anywhere in the collection using the sequence id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual SequenceDescription GetSequence(int id)
        {
            SequenceDescription rv = null;
            m_SequenceIds.TryGetValue(id, out rv);
            return rv;
        }

        /// <summary>
        /// Makes sure that the sequence has a valid id within the collection
        /// </summary>
        /// <param name="sequence"></param>
        protected internal virtual void ResolveSequenceId(SequenceDescription sequence)
        {
            // Auto ids continue past the highest id seen and gaps are not reused. For example,
            // after explicit ids 5 and 2 the next auto id is 6.
            if (sequence.Id == -1)
                sequence.Id = ++m_lastSequenceId;
            else
            {
                // A duplicate explicit id throws before the registry or the high-water mark
                // changes.
                if (m_SequenceIds.ContainsKey(sequence.Id))
                    throw new InvalidOperationException(string.Format("Sequence Id {0} is already assigned to another sequence in this TableCollection", sequence.Id));
                if (sequence.Id > m_lastSequenceId)
                    m_lastSequenceId = sequence.Id;
            }
            m_SequenceIds[sequence.Id] = sequence;
        }

        /// <summary>
        /// Finds the table with the given Id and returns it. Returns NULL if not found
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual TableDescription GetTable(int id) => Tables.Where(t => t.Id == id).FirstOrDefault();

        /// <summary>
        /// Creates and returns the next free table Id in the collection
        /// </summary>
        /// <returns></returns>
        public int CreateTableId()
        {
            // Increments first, so the first call returns 0. Each call consumes an id even if the
            // caller never uses it.
            return ++m_lastTableId;
        }

        /// <summary>
        /// Tries to register a table Id within the collection
        /// </summary>
        /// <param name="id"></param>
        public void RegisterTableId(int id)
        {
            // The duplicate check scans Tables, which GetTables may override, so its cost grows
            // with the table count.
            if (GetTable(id) != null)
                throw new InvalidOperationException(string.Format("Table Id {0} is already assigned to another table in this TableCollection", id));
            // Only raises the mark. For example, registering 10 and then 3 leaves the next created
            // id at 11.
            if (id > m_lastTableId)
                m_lastTableId = id;
        }

        /// <summary>
        /// Makes sure that the table has a valid Id for the collection before adding.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        protected int ResolveTableId(int id)
        {
            // -1 is the request for an automatic id and is never registered as such.
            if (id == -1)
                return CreateTableId();
            RegisterTableId(id);
            return id;
        }

        /// <summary>
        /// Provide a list of TableDescriptions defined in the collection
        /// </summary>
        /// <returns></returns>
        protected virtual IReadOnlyList<TableDescription> GetTables() => m_tables;

        /// <summary>
        /// A name that can identity this TableCollection
        /// </summary>
        public virtual string Name { get; set; } = string.Empty;
    }
}
