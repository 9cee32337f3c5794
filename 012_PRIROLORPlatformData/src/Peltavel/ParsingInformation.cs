/*
 * Immutable record of one parsing problem: the reporting object, the XML element involved, a name,
 * a message and a problem kind. The constructor sets each of them once.
 */
using System;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public class ParsingInformation
    {
        /// <summary>
        /// The name argument becomes ElementName, even though it sits third in the argument order.
        /// </summary>
        public ParsingInformation(ParsingProblemsBase parsingObject, XElement xmlElement, string name, string message, ParsingProblem problem)
        {
            ParsingObject = parsingObject;
            XmlElement = xmlElement;
            Message = message;
            Problem = problem;
            ElementName = name;
        }

        /// <summary>
        /// Object where the issue occurred
        /// </summary>
        public ParsingProblemsBase ParsingObject
        {
            get;
        }

        /// <summary>
        /// XML element that was not parsed
        /// </summary>
        public XElement XmlElement
        {
            get;
        }

        public string ElementName
        {
            get;
        }

        public ParsingProblem Problem
        {
            get;
        }

        public string Message
        {
            get;
        }
    }
}
