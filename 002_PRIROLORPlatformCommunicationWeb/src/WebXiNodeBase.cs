/*
 * Abstract tree node with a name, a slash-separated path built from its parent, a value stamped
 * with its last write time, and a child collection. Lookup walks the tree by path segments through
 * the case-insensitive name indexer, and ToJson renders a node as a JSON object of its children
 * or, for a leaf, as its value. Disposing a node disposes its children collection, which disposes
 * each child, so a subtree is released from its root.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PRIROLOR.Platform.Communication.WebXi
{
    /// <summary>
    /// Basic WebXi node superclass
    /// </summary>
    public abstract class WebXiNodeBase : IWebXiNode
    {
        bool m_disposed;
        object m_value;
        protected DateTime m_time;

        public string Name { get; }

        public object Value
        {
            get { return m_value; }
            // Each assignment resets the timestamp, so Age measures time since the last write, or
            // since construction if Value was never set.
            set
            {
                m_value = value;
                m_time = DateTime.Now;
            }
        }

        public string Path { get; }

        public TimeSpan Age => DateTime.Now - m_time;

        public bool IsLeafNode => this.Children.IsEmpty;

        public IWebXiNode Parent { get; set; }

        public IWebXiNodeCollection Children { get; internal set; }

        public WebXiNodeBase(IWebXiNode parent, string name)
        {
            Name = name;
            m_time = DateTime.Now;
            Parent = parent;
            Children = new WebXiNodeCollection();
            // The path is fixed at construction: a root named dev gets /dev and its child temp
            // gets /dev/temp; assigning Parent later does not update it.
            Path = Parent == null ? "/" + Name : Parent.Path + "/" + Name;
        }

        public bool HasChild(string name)
        {
            return Children.Contains(name);
        }

        public IWebXiNode FindNode(string path)
        {
            if (path.ToLowerInvariant().Equals(this.Path.ToLowerInvariant()))
                return this;

            // For /dev/temp/x the segments are dev, temp, x; the first is dropped without checking
            // it against this node's name, leaving temp then x to be resolved from this node.
            var pathItems = GetPathItems(path);
            if (pathItems == null) return null;

            IWebXiNode node = this;
            foreach (var item in pathItems)
            {
                node = node[item];
                if (node == null)
                {
                    return null;
                }
            }

            return node;
        }

        private string[] GetPathItems(string path)
        {
            // Empty entries are removed, so leading, trailing or doubled slashes add no segments;
            // fewer than two segments yields null and FindNode then returns null.
            var splitItems = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Minimum 2 items needed
            if (splitItems.Length < 2) return null;

            // Copy items one index higher
            var items = new string[splitItems.Length - 1];
            Array.Copy(splitItems, 1, items, 0, splitItems.Length - 1);

            return items;
        }

        /// <summary>
        /// Returns a child node with the specified name from Children if found, null othwerwise
        /// </summary>
        public IWebXiNode this[string name]
        {
            get
            {
                if (Children == null) return null;
                if (name == null) return null;
                foreach (IWebXiNode child in Children)
                {
                    if (child == null) continue;
                    if (child.Name == null) continue;
                    if (child.Name.ToLowerInvariant().Equals(name.ToLowerInvariant())) return child;
                }

                return null;
            }
        }

        public string ToJson()
        {
            StringBuilder strg = new StringBuilder();
            strg.AppendFormat(CultureInfo.InvariantCulture, string.Empty, true);
            // A node with children serializes as a JSON object of them and ignores its own Value;
            // a leaf emits its value via Converter.ToJsonString, or the literal null.
            if (Children != null && Children.Count > 0)
            {
                return Children.ToJson();
            }
            else
            {
                if (Value != null)
                {
                    strg.Append(Converter.ToJsonString(Value));
                }
                else
                {
                    strg.Append("null");
                }
                return strg.ToString();
            }
        }

        #region IDisposable implementation
        /// <summary>
        /// Dispose this instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Implementation of Dispose pattern.  
        private void Dispose(bool disposing)
        {
            if (m_disposed)
                return;
            if (disposing)
            {
                // Dispose managed resources as required here
                Children?.Dispose();
            }

            m_disposed = true;
        }
        #endregion
    }
}
