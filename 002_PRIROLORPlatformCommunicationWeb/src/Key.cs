/*
 * Holds the string keys used to address WebXi description nodes, and the lower-case data-type
 * names that are matched when a sequence's DataType node is parsed.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public static class Key {
        public const string Type = "Type";
        public const string Name = "Name";
        public const string WebXi = "WebXi";
        public const string Files = "Files";
        public const string IsOutput = "IsOutput";
        public const string Metadata = "Metadata";
        public const string MessageTypes = "MessageTypes";
        public const string Streams = "Streams";
        public const string ConnectionType = "ConnectionType";
        public const string Sequences = "Sequences";
        public const string Version = "Version";

        /// <summary>
        /// These spellings are matched against incoming text after it is lower-cased, so they must
        /// stay lower case for the parser's switch to match them.
        /// </summary>
        public const string Int16 = "int16";
        public const string Int32 = "int32";
        public const string Int64 = "int64";
        public const string Bool = "bool";
        public const string String = "string";
        public const string Single = "float32";
        public const string Complex32 = "complex32";
        public const string Complex64 = "complex64";
        public const string BKTimeSpan = "bktimespan";

        public const string Port = "Port";
        public const string State = "State";
        public const string Error = "Error";
        public const string Uri = "URI";

        /// <summary>
        /// SequenceKeys repeats the text of the ConnectionType, Name, IsOutput, Sequences and
        /// MessageTypes constants as literals, so a rename must be made in both places.
        /// </summary>
        public static readonly string[] SequenceKeys = { "ConnectionType", "Name", "IsOutput", "Sequences", "MessageTypes" };
    }
}
