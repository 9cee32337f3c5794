/*
 * Reads a device's sequence tree through an IWebXiClient and groups the resulting sequences into
 * tables keyed by table id. Create first reads the time family, then walks either every
 * application node under the sequences path or only the named one. Nodes whose names parse as
 * integers become sequences, and other nodes are searched as folders. Each sequence goes into the
 * table with its TableId, and a missing table is created with the shared time family and with a
 * clock id that is new for each Create call. A lock guards the table list for adds, removals and
 * lookups.
 */
using PRIROLOR.Platform.Data.Peltavel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiTableCollection : TableCollection
    {
        /// <summary>
        /// Tables and GetTables return this list itself without taking m_tablesLock; the other
        /// members lock it.
        /// </summary>
        private List<WebXiTable> m_tables = new List<WebXiTable>();
        private object m_tablesLock = new object();

        protected WebXiTableCollection(IWebXiClient client)
        {
            Client = client;
        }

        public static WebXiTableCollection Create(IWebXiClient client, string applicationName = null)
        {
            // One clock id is shared by all tables created in this call.
            Guid clockId = Guid.NewGuid();
            
            var coll = new WebXiTableCollection(client);
            
            // setup collection
            var timeFamily = GetTimeFamily(client);

            var sequencesNode = client.FindNode(Paths.Sequences);
            // With no sequences node, the collection is returned empty rather than null.
            if (sequencesNode == null) return coll;

            if (applicationName == null)
            {
                foreach (var node in sequencesNode.Children) // applicationNode
                {
                    coll.AddApplication(node, clockId, timeFamily);
                }
            }
            else
            {
                // The named application is looked up from the client's top node, and an unknown
                // name also yields an empty collection.
                var application = client.TopNode.FindNode(Paths.Sequences + "/" + applicationName);
                if (application == null) return coll;

                coll.AddApplication(application, clockId, timeFamily);
            }

            return coll;
        }

        public new WebXiTable AddTable(Guid clockId, int tableId) => base.AddTable(clockId, tableId) as WebXiTable;

        public override void AddTable(TableDescription table)
        {
            // Always throws; tables must come from AddTable(clockId, tableId) or from the internal
            // overload.
            throw new NotImplementedException("You cannot add an already existing table - use another AddTable overload");
        }

        internal void AddTable(WebXiTable table)
        {
            lock (m_tablesLock)
            {
                m_tables.Add(table);
            }
        }

        internal void RemoveTables(string applicationName)
        {
            lock (m_tablesLock)
            {
                // Iterates over a copy so that tables can be removed from m_tables during the
                // loop.
                var oldTables = m_tables.ToList();
                
                foreach (var table in oldTables)
                {
                    // A table's ApplicationName comes from its first sequence, and an empty table
                    // reports String.Empty, so an empty table only matches an empty
                    // applicationName.
                    if (table.ApplicationName == applicationName)
                    {
                        m_tables.Remove(table);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the sequences in this table collection.
        /// Sequences are grouped by tables. This list combines the sequences for all tables.
        /// </summary>
        /// <value>
        /// The sequences.
        /// </value>
        public IReadOnlyList<WebXiSequence> Sequences
        {
            get
            {
                lock (m_tablesLock)
                {
                    var sequences = Enumerable.Empty<WebXiSequence>();
                    foreach (var t in m_tables) sequences = sequences.Concat(t.Sequences);

                    // ToList runs inside the lock, so callers get a snapshot that later changes to
                    // the tables don't touch.
                    return sequences.ToList();
                }
            }
        }

        public IReadOnlyList<WebXiTable> Tables => m_tables;

        public IReadOnlyList<WebXiSequence> GetSequences(string applicationName)
        {
            lock (m_tablesLock)
            {
                var retVal = new List<WebXiSequence>();
                foreach (var t in m_tables)
                {
                    foreach (var s in t.Sequences)
                    {
                        if (s.ApplicationName == applicationName) retVal.Add(s);
                    }
                }

                return retVal;
            }
        }

        /// <summary>
        /// Each id takes the lock separately. Unknown ids are skipped, and repeated ids give
        /// repeated entries.
        /// </summary>
        public IReadOnlyList<WebXiSequence> GetSequences(IEnumerable<int> sequenceIds)
        {
            var retVal = new List<WebXiSequence>();
            if (sequenceIds == null) return retVal;

            foreach(var id in sequenceIds)
            {
                var seq = GetSequence(id);
                if (seq != null) retVal.Add(seq);
            }

            return retVal;
        }

        public WebXiSequence GetSequence(int sequenceId)
        {
            lock (m_tablesLock)
            {
                // Tables are searched in insertion order, and the first match wins.
                foreach (var t in m_tables)
                {
                    var seq = t.GetSequence(sequenceId);
                    if (seq != null) return seq;
                }
                return null;
            }
        }

        public WebXiTable GetTable(int tableId)
        {
            lock (m_tablesLock)
            {
                return m_tables.Where(t => t.Id == tableId).FirstOrDefault();
            }
        }

        public IWebXiClient Client { get; internal set; }

        protected override IReadOnlyList<TableDescription> GetTables() => m_tables;

        protected override TableDescription AddTableImplementation(Guid clockId, int tableId)
        {
            tableId = ResolveTableId(tableId);
            var table = new WebXiTable(this, clockId, tableId);

            lock (m_tablesLock)
            {
                m_tables.Add(table);
            }

            return table;
        }

        private void AddApplication(IWebXiNode applicationNode, Guid clockId, TimeFamily timeFamily)
        {
            string applicationName = applicationNode.Name;

            // The application name is the node's own name, and the device id comes from the
            // client.
            AddChildSequences(applicationNode, clockId, timeFamily, Client.DeviceId, applicationName);
        }

        private void AddChildSequences(IWebXiNode parentNode, Guid clockId, TimeFamily timeFamily, Guid deviceId, string applicationName)
        {
            foreach (var node in parentNode.Children)
            {
                int seqId;
                // For example, a child named 12 becomes sequence 12, while a child named Group is
                // searched for sequences one level down, recursively.
                if (Int32.TryParse(node.Name, out seqId)) AddSequence(node, clockId, timeFamily, deviceId, applicationName, seqId);
                else AddChildSequences(node, clockId, timeFamily, deviceId, applicationName);
            }
        }

        private WebXiSequence AddSequence(IWebXiNode sequenceNode, Guid clockId, TimeFamily timeFamily, Guid deviceId, string applicationName, int sequenceId)
        {
            WebXiSequence sequence;
            WebXiTable table;

            try
            {
                sequence = WebXiSequence.Create(sequenceNode, clockId, deviceId, applicationName, sequenceId);
            }
            catch (FormatException e)
            {
                // The failure is logged and the node skipped, so one bad sequence does not stop
                // the walk.
                Trace.WriteLine(String.Format("Could not create sequence '{0}': Conversion error: {1}", sequenceId, e.Message));
                return null;
            }

            if (sequence == null) return null;

            // find correct table, and add it.
            table = GetTable(sequence.TableId);
            if (table == null)
            {
                // Only a newly created table gets the time family; an existing table keeps its
                // own.
                table = AddTable(clockId, sequence.TableId);
                table.TimeFamily = timeFamily;
            }

            table.AddSequence(sequence);
            return sequence;
        }

        private static TimeFamily GetTimeFamily(IWebXiClient client)
        {
            var timeNode = client.FindNode(Paths.TimeFamily);
            // With no time family node, null is passed on and set on every new table.
            if (timeNode == null) return null;

            var value = timeNode.ValueAsType<UInt64>();
            // Four 8-bit fields are packed into the low 32 bits; for example, 0x01020304 gives
            // time factor 1, period length 2, phase numerator 3 and phase denominator 4. Higher
            // bits are ignored.
            int xTimeFactor = (int)(value >> 24) & 0xFF;
            int xPeriodLength = (int)(value >> 16) & 0xFF;
            int xPeriodPhaseNumerator = (int)(value >> 8) & 0xFF;
            int xPeriodPhaseDenominator = (int)value & 0xFF;

            return new TimeFamily(xTimeFactor, xPeriodLength, xPeriodPhaseNumerator, xPeriodPhaseDenominator);
        }
    }
}
