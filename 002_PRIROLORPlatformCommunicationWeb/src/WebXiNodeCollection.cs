/*
 * List of child nodes with name lookup, removal by name, disposal and JSON object output; Contains
 * and Remove(string) ignore case, while the string indexer matches names exactly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PRIROLOR.Platform.Communication.WebXi
{
    public class WebXiNodeCollection : List<IWebXiNode>, IWebXiNodeCollection
    {
        #region Fields
        bool m_disposed;
        #endregion

        #region Properties

        public bool IsEmpty => this.Count == 0;

        public IWebXiNode this[string name]
        {
            get
            {
                foreach (var item in this)
                {
                    if (item.Name == name)
                        return item;
                }

                return null;
            }
        }

        #endregion

        public bool Contains(string name)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Name.ToLowerInvariant().Equals(name.ToLowerInvariant())) return true;

            return false;
        }

        public void Clear()
        {
            // Removes every item without disposing it, unlike Remove(string), which disposes the
            // node it takes out.
            RemoveRange(0, Count);
        }

        public void Remove(string name)
        {
            // Returning early on an unknown name keeps GetIndexOfName from reaching its
            // IndexOutOfRangeException.
            if (!Contains(name)) return;

            var index = GetIndexOfName(name);
            this[index].Dispose();
            RemoveAt(index);
        }

        private int GetIndexOfName(string name)
        {
            for (int i = 0; i < Count; i++)
                if (this[i].Name.ToLowerInvariant().Equals(name.ToLowerInvariant())) return i;

            throw new IndexOutOfRangeException();
        }

        public string ToJson()
        {
            var strg = new StringBuilder("{");
            strg.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, string.Empty, true);

            foreach (var item in this)
            {
                // Each child becomes a property keyed by its name; children a=1 and b=true give
                // {"a": 1,"b": true} once the trailing comma is trimmed, and an empty collection
                // gives {}.
                strg.Append("\"" + item.Name + "\": " + item.ToJson() + ",");
            }

            return strg.TrimEnd(',').Append("}").ToString();
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            if (disposing)
            {
                // For WebXiNodeBase children, each Dispose releases that child's own Children
                // collection in turn, so disposal cascades down the tree.
                foreach (var item in this)
                    item.Dispose();
            }

            m_disposed = true;
        }

        #endregion
    }

}
