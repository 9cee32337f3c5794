/*
 * Collects parsing problems for derived classes through three protected add overloads. The backing
 * list is created only on the first real add, so an object with no problems keeps it null. Readers
 * see a null list as empty through both the read-only list and the count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ParsingProblemsBase
    {
        protected List<ParsingInformation> m_parsingProblems;
        public IReadOnlyList<ParsingInformation> ParsingProblems
        {
            get
            {
                // With no problems recorded, each call returns a new empty list and leaves the
                // backing field null.
                return m_parsingProblems ?? new List<ParsingInformation>();
            }
        }
        public int ParsingProblemsCount
        {
            get
            {
                return m_parsingProblems != null ? m_parsingProblems.Count : 0;
            }
        }
        protected void AddParsingInformation(XElement xml, string name, string message, ParsingProblem problem)
        {
            if(m_parsingProblems == null)
                m_parsingProblems = new List<ParsingInformation>();

            // The object itself is recorded as the owner of the new entry.
            m_parsingProblems.Add(new ParsingInformation(this, xml, name, message, problem));
            // xml must not be null, since its Name is read for this debug trace.
            System.Diagnostics.Debug.WriteLine(string.Format("ParsingInfo for descriptor group element {0}, Name: {1}, Message: {2}, Problem type: {3}", xml.Name, name, message, problem));
        }
        protected void AddParsingInformation(ParsingInformation info)
        {
            if(info == null)
                return;
            if(m_parsingProblems == null)
                m_parsingProblems = new List<ParsingInformation>();

            m_parsingProblems.Add(info);
            // info.XmlElement must not be null either, for the same trace.
            System.Diagnostics.Debug.WriteLine(string.Format("ParsingInfo for descriptor group element {0}, Name: {1}, Message: {2}, Problem type: {3}", info.XmlElement.Name, info.ElementName, info.Message, info.Problem));
        }
        protected void AddParsingInformation(IEnumerable<ParsingInformation> problems)
        {
            // A null or empty sequence is ignored and the list stays null. Batch adds write no
            // debug trace.
            if(problems == null || !problems.Any())
                return;
            if(m_parsingProblems == null)
                m_parsingProblems = new List<ParsingInformation>();
            m_parsingProblems.AddRange(problems);
        }
    }
}
