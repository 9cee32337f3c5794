using System.Collections.Generic;
using System;
using System.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class TableDescription : ParsingProblemsBase
    {
        /// <summary>
        /// Standalone table with no collection. Sequence ids are left as given, and GetSequence
        /// searches this table only.
        /// </summary>
        public TableDescription(Guid clockId, int id = -1) : this(null, clockId, id) { }

        protected internal TableDescription(TableCollection tableCollection, Guid clockId, int id = -1)
        {
            // An empty clock id is replaced with a new one. ClockId has a private setter used only
            // here, so it is never Guid.Empty.
            if (clockId == Guid.Empty)
                clockId = Guid.NewGuid();
            Id = id;
            ClockId = clockId;
            // The default name follows the id. With id -1 this is "Table-1", which the Id setter
            // renames once a real id arrives.
            Name = $"Table{id}";
            this.TableCollection = tableCollection;
        }

        public TableCollection TableCollection { get; protected internal set; }

        private SequenceDescription m_primarySequence;

        public virtual TimeFamily TimeFamily { get; set; } = null;

        /// <summary>
        /// The table Id. This is not the same as a module result Id. This is an 
        /// id that can be used to address the table within the host app that it is defined within
        /// </summary>
        private int m_id;
        public virtual int Id
        {
            get
            {
                return m_id;
            }
            protected internal set
            {
                // Renames only while the id is still -1 and the name is still the default
                // "Table-1", so a name the caller set is kept. Once the id leaves -1, later
                // changes leave the name alone.
                if (m_id == -1 && Name == $"Table{m_id}")
                    Name = $"Table{value}"; //keep the unnamed table name in synch with ids
                m_id = value;
            }
        }

        /// <summary>
        /// The name of the table
        /// </summary>
        public string Name { get; set; }

        public Guid ClockId { get; private set; }

        public StartTime StartTime { get; set; }

        /// <summary>
        /// Brings back all the sequences in the table regardless of scaling
        /// Note: there may be multiple sequences with the same scale factor
        /// </summary>
        public IReadOnlyList<SequenceDescription> Sequences { get => GetSequences(); }

        private List<SequenceDescription> m_sequenceDescriptions = new List<SequenceDescription>();

        /// <summary>
        /// Defines the primary sequence, the one with the smallest scale that other sequences are derived from.
        /// The smallest factor is its denominator, hence the smallest scale factor is really the largest number 
        /// i.e. 1000
        /// Note: not all tables will have a primary sequence, so the value will bee null.
        /// </summary>
        public SequenceDescription PrimarySequence
        {
            get
            {
                return m_primarySequence;
            }
            protected set
            {
                // The primary sequence must already be in Sequences; null clears it.
                if (value != null && !Sequences.Contains(value))
                    throw new ArgumentException("PrimarySequence must be part of the table where it is being set");
                m_primarySequence = value;
            }
        }

        /// <summary>
        /// Finds a sequence anywhere in the table using the sequence id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public SequenceDescription GetSequence(int id)
        {
            // Without a collection this is a linear scan of this table. With one, ids are
            // collection-wide, so the answer may be a sequence held by another table.
            if (this.TableCollection == null)
                return Sequences.Where(s => s.Id == id).FirstOrDefault();
            return this.TableCollection.GetSequence(id);
        }

        /// <summary>
        /// the AddSequenceImplementation is virtual, so descendant classes can define and return a descendent sequence type.
        /// This method creates a sequence shell around the given data type using the id internally. Then configures it before
        /// returning the sequence
        /// </summary>
        /// <param name="functionType"></param>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="indexMappingType"></param>
        /// <param name="isPrimarySequence"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public SequenceDescription AddSequence(FunctionType functionType, string name, Type dataType, IndexMappingType indexMappingType = IndexMappingType.Explicit, bool isPrimarySequence = false, int id = -1) =>
            AddSequenceImplementation(functionType, name, dataType, indexMappingType, isPrimarySequence, id);

        /// <summary>
        /// allows client code to add a pre-existing SequenceDescription (presumably with data) into the table. 
        /// Note: most times the AddSequence methods should be used
        /// Note: this is done so a conversion from an old file structure to new and vice-versa can be made without
        /// having to recreate the sequence data
        /// </summary>
        /// <param name="sequence"></param>
        public virtual void AddSequence(SequenceDescription sequence, bool isPrimarySequence = false)
        {
            // A sequence belongs to one table only. Its id is resolved before it is attached, so a
            // duplicate id throws with nothing changed.
            if (sequence.Table != null)
                throw new InvalidOperationException(string.Format("Sequence {0} (Id {1}) is already part of a Table. Cannot be reassigned", sequence.Name, sequence.Id));
            ResolveSequenceId(sequence);
            sequence.Table = this;
            m_sequenceDescriptions.Add(sequence);
            // Uses the checked setter, which passes only because the sequence was added to the
            // list just above; keep this order.
            if (isPrimarySequence)
                this.PrimarySequence = sequence;
        }

        protected void ResolveSequenceId(SequenceDescription sequence)
        {
            // Outside a collection the sequence keeps whatever id it carries, including -1.
            if (this.TableCollection != null)
                this.TableCollection.ResolveSequenceId(sequence);
        }

        protected void SetSequenceProperties(SequenceDescription sequence, IndexMappingType indexMappingType, bool isPrimarySequence)
        {
            sequence.IndexMapping.Type = indexMappingType;
            if (isPrimarySequence)
                m_primarySequence = sequence;
        }

        /// <summary>
        /// This actually creates the sequence description and registers it with this table. Does not run validation.
        /// Returns the added SequenceDescription
        /// </summary>
        /// <param name="functionType"></param>
        /// <param name="name"></param>
        /// <param name="dataType"></param>
        /// <param name="indexMappingType"></param>
        /// <param name="isPrimarySequence"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        protected virtual SequenceDescription AddSequenceImplementation(FunctionType functionType, string name, Type dataType, IndexMappingType indexMappingType, bool isPrimarySequence, int id)
        {
            var rv = new SequenceDescription(this, functionType, name, dataType, id);
            // A duplicate explicit id throws here, before the sequence joins the list.
            ResolveSequenceId(rv);
            SetSequenceProperties(rv, indexMappingType, isPrimarySequence);
            m_sequenceDescriptions.Add(rv);
            return rv;
        }

        /// <summary>
        /// Brings back all the sequences in the table regardless of scaling. This one however is rigged to allow easy customization.
        /// </summary>
        protected virtual IReadOnlyList<SequenceDescription> GetSequences() => m_sequenceDescriptions;
    }
}
