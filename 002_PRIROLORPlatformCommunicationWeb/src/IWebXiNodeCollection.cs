using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// The children of a node (see <see cref="WebXiNodeCollection"/>).
    /// </summary>
    public interface IWebXiNodeCollection : IList<IWebXiNode>, IDisposable
    {
        bool IsEmpty { get; }
        IWebXiNode this[string name] { get; }
        bool Contains(string name);
        void Remove(string name);
        string ToJson();
    }
}
