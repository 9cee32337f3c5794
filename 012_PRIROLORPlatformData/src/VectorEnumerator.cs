using System;
using System.Collections.Generic;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Enumerates a Vector. This is a struct because VectorEnumerableSource and a benchark showed
    /// that it has better performance as struct.
    /// Source for C#-idea design: http://www.codeproject.com/KB/trace/inner_enumerables.aspx
    /// </summary>
    /// <typeparam name="T">The type of enumerator.</typeparam>
    public struct VectorEnumerator<T> : IEnumerator<T>
    {
        #region Constructors / destructors
        /// <summary>
        /// Create a new enumerator.
        /// </summary>
        /// <param name="collection">A generic collection to enumerate.</param>
        internal VectorEnumerator(IList<T> collection)
        {
            m_collection = collection;
            m_index = 0;
            m_current = default(T);
        }
        #endregion Constructors / destructors

        #region Implementation of IEnumerator<T>
        /// <summary>
        /// Nothing to dispose.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Move Vector forward.
        /// </summary>
        /// <returns>True if it is possible to move forward, false otherwise.</returns>
        public bool MoveNext()
        {
            // The list is read live, not copied, so changing it during enumeration is not
            // detected.
            if (m_index < m_collection.Count)
            {
                m_current = m_collection[m_index];
                m_index++;
                return true;
            }
            else
            {
                // The index is parked past the end so further MoveNext calls keep returning false,
                // even if the list grows later.
                m_index = m_collection.Count + 1;
                m_current = default(T);
                return false;
            }
        }

        /// <summary>
        /// Get's current element or default value for T if it can't be accessed.
        /// </summary>
        public T Current
        {
            // Before the first MoveNext and after the end this returns default(T) and does not
            // throw.
            get { return m_current; }
        }
        #endregion Implementation of IEnumerator<T>

        #region Implementation of IEnumerator
        object System.Collections.IEnumerator.Current
        {
            get { return this.Current; }
        }

        /// <summary>
        /// Because this is a struct, resetting through a boxed copy does not affect the caller's
        /// own copy.
        /// </summary>
        void System.Collections.IEnumerator.Reset()
        {
            m_index = 0;
            m_current = default(T);
        }
        #endregion Implementation of IEnumerator

        #region Variables
        private IList<T> m_collection;
        private int m_index;
        private T m_current;
        #endregion Variables
    }
}
