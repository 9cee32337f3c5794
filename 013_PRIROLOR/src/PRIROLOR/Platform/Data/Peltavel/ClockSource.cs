using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Reflection;

namespace PRIROLOR.Platform.Data.Peltavel
{
	/// <summary>
	/// Holds the information on the synchronisation source (clock) used for recording a time family
	/// </summary>
	public class ClockSource: ParsingProblemsBase
	{
		/// <summary>
		/// The file storage object that holds all the description and file information for the binary file recording.
		/// </summary>
		public Storage Storage { get; }

		/// <summary>
		/// Gets the saveable XML representation of this ClockSource object
		/// </summary>
		public XElement Xml
		{
			get
			{
				// Only the id is written as an attribute; an absent TimeFamily adds no Family
				// child, and tables follow in list order.
				var element = new XElement(XName.Get("ClockSource"), 
					new XAttribute(XName.Get("ClockId"), ClockId));
				if(TimeFamily != null)
					element.Add(TimeFamily.Xml);
				foreach(var table in Tables)
					element.Add(table.Xml);
				return element;
			}
		}

		internal static ClockSource Create(Storage storage, XElement value)
		{
			// The current attribute name wins; the older spelling "ClockID" is read only when
			// "ClockId" is missing.
			XAttribute clockIdAttribute = value.Attribute(XName.Get("ClockId"));
			if (clockIdAttribute == null)
			{
#pragma warning disable PES004 // Attribute was called ClockID in 1.13 of schema
				clockIdAttribute = value.Attribute(XName.Get("ClockID"));
#pragma warning restore PES004
			}
				// A missing or non-GUID id is the one fatal error here; every other problem below
				// is recorded as parsing information so the rest still loads.
				if (clockIdAttribute == null || !Guid.TryParse(clockIdAttribute.Value, out Guid id))
				throw new PeltavelFormatException("ClockSource XML element should contain a ClockId attribute that is a valid GUID. Element text: " + value.ToString());

			ClockSource source = new ClockSource(storage, id);
			
			foreach (var element in value.Elements())
			{
				// The first Family element is kept; later ones are reported as extra data and
				// ignored.
				if(element.Name == XName.Get("Family"))
				{
					try
					{
						// TimeFamily is still null when a StartTime element comes before the
						// Family element, so element order in the file affects what
						// CreateStartTime receives.
						if(source.TimeFamily == null)
							source.TimeFamily = TimeFamily.Create(element);
						else
							source.AddParsingInformation(element, element.Name.LocalName, "A ClockSource XML element cannot have more than one Family element", ParsingProblem.OnlyOneAllowed);
					}
					catch (Exception e)
					{
						source.AddParsingInformation(element, element.Name.LocalName, "Could not load Family element, exception thrown: " + e.GetType().Name + " with message: " + e.Message, ParsingProblem.ParsingError);
					}
				}
				else if (element.Name == XName.Get("StartTime"))
				{
					// For compatibility with files written before TimeFamily was added
					if (source.StartTimeForBackwardsCompatibility == null)
						source.StartTimeForBackwardsCompatibility = StartTime.CreateStartTime(element, source.TimeFamily);
					else
						source.AddParsingInformation(element, element.Name.LocalName, "A ClockSource XML element cannot have more than one StartTime element", ParsingProblem.OnlyOneAllowed);
				}
				else if (element.Name == XName.Get("Table"))
				{
					try
					{
						// A null table is skipped without a report; the table's own parsing
						// problems are copied up so callers see them on the clock source.
						Table t = Table.Create(source, element);
						if(t != null)
						{
							// Tables loaded here go only into this clock source's list, not
							// through AddTable, so Storage.AddToTables is not called for them.
							source.m_tables.Add(t);
							if (t.ParsingProblemsCount > 0)
								source.AddParsingInformation(t.ParsingProblems);
						}
					}
					catch (Exception e)
					{
						source.AddParsingInformation(element, element.Name.LocalName, "Could not load Table element, exception thrown: " + e.GetType().Name + " with message: " + e.Message, ParsingProblem.ParsingError);
					}
				}
				else
					source.AddParsingInformation(element, element.Name.LocalName, string.Format("Unknown ClockSource XML element with name: {0} was found", element.Name), ParsingProblem.UnknownElement);
			}
			return source;	
		}

		/// <summary>
		/// Gets the newest version required to store the Xml (special handling of unknown tags will be used)
		/// </summary>
		public int Version
		{
			get
			{
				// The result is the highest Version attribute value among properties that are not
				// null, and among the tables, with 1 as the floor; a set TimeFamily alone gives
				// 20190101.
				int version = 1;
				// Reflection uses the runtime type, so properties added by derived classes are
				// included too.
				PropertyInfo[] properties = GetType().GetProperties();
				foreach (PropertyInfo propertyInfo in properties)
				{
					VersionAttribute versionAttr = propertyInfo.GetCustomAttributes<VersionAttribute>().FirstOrDefault();
					if (versionAttr != null && propertyInfo.GetValue(this) != null)
						if (versionAttr.Version > version)
							version = versionAttr.Version;
				}
				foreach (Table t in Tables)
				{
					var tableVersion = t.Version;
					if (tableVersion > version)
						version = tableVersion;
				}
				return version;
			}
		}
		/// <summary>
		/// The 128-bit GUID for the clock used to make the associated sequences
		/// </summary>
		public Guid ClockId { get; private set; }

		/// <summary>
		/// Gets or sets the TimeFamily object holding the detailed meaning of the sequence used for timing
		/// </summary>
		[Version(20190101)]
		public TimeFamily TimeFamily { get; set; }

		/// <summary>
		/// Gets all tables
		/// </summary>
		public IReadOnlyList<Table> Tables { get { return m_tables; } }

		/// <summary>
		/// Gets the first table (for simplifying code for simple recordings)
		/// </summary>
		public Table FirstTable { get { return m_tables.FirstOrDefault(); } }

		/// <summary>
		/// Add a new table
		/// </summary>
		/// <param name="id">The table identifier</param>
		/// <returns>The added frame type table</returns>
		public Table AddTable(int id = -1)
		{
			Table table = new Table(Storage, this, id);
			// Registers the table with both this clock source and the storage.
			AddTable(table);
			return table;
		}
		/// <summary>
		/// Add a new table
		/// </summary>
		/// <param name="table">The table to add</param>
		public void AddTable(Table table)
		{
			m_tables.Add(table);
			Storage.AddToTables(table);
		}

		internal StartTime StartTimeForBackwardsCompatibility { get; private set; }

		/// <summary>
		/// Gets an array concatenating the sequences of all tables
		/// </summary>
		public Sequence[] Sequences
		{
			get
			{
				// The tables are concatenated in list order; a clock source with no tables gives
				// an empty array.
				IEnumerable<Sequence> frames = Enumerable.Empty<Sequence>();
				foreach (Table table in Tables)
					frames = frames.Concat(table.Sequences);
				return frames.ToArray();
			}
		}

		/// <summary>The list of tables</summary>
		private readonly List<Table> m_tables = new List<Table>();

		/// <summary>
		/// Initializes a new instance of the <see cref="ClockSource"/> class.
		/// </summary>
		/// <param name="storage">The main storage object and the parent of the clock source</param>
		/// <param name="clockId">The new GUID representing the relevant clock</param>
		internal ClockSource(Storage storage, Guid clockId)
		{
			Storage = storage;
			ClockId = clockId;
		}
	}
}
