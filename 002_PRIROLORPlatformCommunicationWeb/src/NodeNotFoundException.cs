using System;
using System.Net.Http;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Exception is thrown when a wanted node is not found in the tree
    /// </summary>
    [Serializable]
    public class NodeNotFoundException : Exception
    {
        /// <summary>
        /// The path is embedded in the message as given, for example "No node found at '/a/b'".
        /// </summary>
        public NodeNotFoundException(string path)
            : base("No node found at '" + path + "'")
        {

        }
    }

}
