/*
 * Declares a disposable tree node with a name, path, value and age, parent and children links,
 * lookup by child name or path, and JSON output.
 */
using System;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// A node in the WebXi tree (see <see cref="WebXiNodeBase"/>).
    /// </summary>
    public interface IWebXiNode : IDisposable
    {
        string Name { get; }
        object Value { get; set; }
        string Path { get; }
        TimeSpan Age { get; }
        bool IsLeafNode { get; }
        IWebXiNode Parent { get; set; }
        IWebXiNodeCollection Children { get; }
        bool HasChild(string name);
        IWebXiNode FindNode(string path);
        /// <summary>
        /// WebXiClientNode hides this indexer and FindNode with versions that cast the result using
        /// as, so a node that is not a client node comes back as null.
        /// </summary>
        IWebXiNode this[string name] { get; }
        string ToJson();
    }
}
