using PRIROLOR.Platform.Data.Peltavel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Represents the collection table concept from PELTAVEL.
    /// </summary>
    public class WebXiTable : TableDescription
    {
        /// <summary>
        /// Sequences are kept in insertion order; ApplicationName reads the first one.
        /// </summary>
        List<WebXiSequence> m_sequences = new List<WebXiSequence>();
        
        internal WebXiTable(TableCollection tables, Guid clockId, int tableId)
            : base(tables, clockId, tableId)
        {
        }

        /// <summary>
        /// Gets the time family for this table as a non-generic base class. <see cref="TimeFamily"/>.
        /// </summary>
        /// <value>
        /// The time family.
        /// </value>
        public override TimeFamily TimeFamily
        {
            get;
            set;
        }

        #region Sequences
        /// <summary>
        /// Gets the <see cref="WebXiSequence"/>s in this table collection.
        /// </summary>
        /// <value>
        /// The sequences.
        /// </value>
        public IReadOnlyList<WebXiSequence> Sequences => m_sequences;

        /// <summary>
        /// Gets the application name.
        /// Gets the application name of the first sequence in this collection table.
        /// </summary>
        /// <value>
        /// The name of the application.
        /// </value>
        public string ApplicationName
        {
            get
            {
                // A table takes its application from its first sequence and has an empty name
                // while it has none; RemoveTables relies on this.
                if (Sequences.Any()) return Sequences.First().ApplicationName;

                return String.Empty;
            }
        }

        /// <summary>
        /// Gets the primary sequence of this table collection.
        /// </summary>
        /// <value>
        /// The primary sequence.
        /// </value>
        public new WebXiSequence PrimarySequence
        {
            get
            {
                return base.PrimarySequence as WebXiSequence;
            }
            private set
            {
                base.PrimarySequence = value;
            }
        }

        /// <summary>
        /// Gets the sequence identified by Id in the current device.
        /// </summary>
        /// <param name="id">The identity of the sequence.</param>
        /// <returns>The matching sequence, or null if no sequence was found.</returns>
        public new WebXiSequence GetSequence(int id) => base.GetSequence(id) as WebXiSequence;

        #endregion Sequences

        #region Sequence manipulation

        public WebXiSequence<T> AddSequence<T>(FunctionType functionType, string name, IndexMappingType indexMappingType = IndexMappingType.Linear, bool isPrimarySequence = false, int id = -1) where T : struct
        {
            var sequence = new WebXiSequence<T>(this, functionType, name, id);

            ResolveSequenceId(sequence);
            SetSequenceProperties(sequence, indexMappingType, isPrimarySequence);

            m_sequences.Add(sequence);
            
            return sequence;
        }

        public new WebXiSequence AddSequence(FunctionType functionType, string name, Type datatype, IndexMappingType indexMappingType = IndexMappingType.Linear, bool isPrimarySequence = false, int id = -1)
        {
            return base.AddSequence(functionType, name, datatype, indexMappingType, isPrimarySequence, id) as WebXiSequence;
        }

        /// <summary>
        /// Adds the sequence to the end of the in-memory device description. NB: id and parentsequence must be set already; furthermore, this method should not be called externally.
        /// </summary>
        public override void AddSequence(SequenceDescription sequence, bool isPrimarySequence = false)
        {
            var webXiSequence = sequence as WebXiSequence;
            if (webXiSequence == null) throw new ArgumentException("Must be a sequence of type WebXiSequence");

            AddSequence(webXiSequence, isPrimarySequence);
        }

        /// <summary>
        /// Adds the sequence to the end of the in-memory device description. NB: id and parentsequence must be set already; furthermore, this method should not be called externally.
        /// </summary>
        public void AddSequence(WebXiSequence sequence, bool isPrimarySequence = false)
        {
            // Unlike the other add paths, SetSequenceProperties is not called here, so index
            // mapping and primary flags from the parsed node remain as they were.
            ResolveSequenceId(sequence);

            m_sequences.Add(sequence);
            // The sequence reaches this table only here; sequences built from a node start with no
            // table.
            sequence.SetTable(this);

            if (isPrimarySequence) PrimarySequence = sequence;
        }

        internal void SetId(int tableId)
        {
            base.Id = tableId;
        }

        protected override IReadOnlyList<SequenceDescription> GetSequences() => m_sequences;

        /// <summary>
        /// Called by the base AddSequence overload; the sequence is created with this table already
        /// attached.
        /// </summary>
        protected override SequenceDescription AddSequenceImplementation(FunctionType functionType, string name, Type datatype, IndexMappingType indexMappingType, bool isPrimarySequence, int id)
        {
            var sequence = WebXiSequence.Create(this, functionType, name, datatype, id);

            ResolveSequenceId(sequence);

            SetSequenceProperties(sequence, indexMappingType, isPrimarySequence);

            m_sequences.Add(sequence);
            
            return sequence;
        }

        #endregion Sequence manipulation
    }
}
