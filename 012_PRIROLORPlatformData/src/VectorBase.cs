/*
 * Provides the non-generic half of a vector: it holds Count, ArrayOffset and Stride, and forwards
 * its public indexers and copy methods to protected abstract hooks that a typed subclass
 * implements. Routing through these hooks lets the subclass hide the public members with typed
 * versions, while callers using IVector or IList still reach the same implementation. The IList
 * and ICollection members treat the vector as fixed in size but writable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PRIROLOR.Platform.Data
{
    public abstract class VectorBase : IVector, IVectorSupport, IList
    {
        /// <summary>
        /// Created lazily by the SyncRoot getter.
        /// </summary>
        private object m_syncRoot;

        public abstract System.Type ElementType { get; }

        protected abstract IVector GetSliceProtected(Slice slice);
        protected abstract void SetSliceProtected(Slice slice, IVector value);
        protected abstract IVector ShallowCopyProtected();
        protected abstract IVector DeepCopyProtected(IList<int> indices);
        protected abstract IVector DeepenThisCopyProtected();
        protected abstract Array ArrayProtected { get; }
        protected abstract IEnumerator GetEnumeratorProtected();
        protected abstract object GetValue(int index);
        protected abstract void SetValue(int index, object value);
        protected abstract void CopyTo(Array array, int index);

        #region IVector Members

        /// <summary>
        /// Boxes on read and, on write, passes the value to the subclass's SetValue, which decides
        /// whether its type is accepted.
        /// </summary>
        public object this[int index]
        {
            get { return GetValue(index); }
            set { SetValue(index, value); }
        }

        public IVector this[Slice slice]
        {
            get
            {
                return GetSliceProtected(slice);
            }
            set
            {
                SetSliceProtected(slice, value);
            }
        }

        public IVector ShallowCopy()
        {
            return ShallowCopyProtected();
        }

        public IVector DeepCopy()
        {
            return DeepCopyProtected();
        }

        public IVector DeepCopy(IList<int> indices)
        {
            return DeepCopyProtected(indices);
        }

        public IVector DeepenThisCopy()
        {
            return DeepenThisCopyProtected();
        }

        public int Count
        {
            get; protected set;
        }

        /// <summary>
        /// Copies copyCount elements from sourceOffset in this vector to destinationOffset in the
        /// destination. When both vectors have stride 1, the backing arrays are copied in one
        /// Array.Copy with each side's ArrayOffset added; otherwise elements move one at a time
        /// through the boxed indexers. Example: source ArrayOffset 3 and sourceOffset 2 start
        /// reading at array index 5.
        /// </summary>
        public virtual void CopyTo(IVector destinationVector, int copyCount, int sourceOffset, int destinationOffset)
        {
            if (sourceOffset + copyCount > this.Count)
                throw new ArgumentException("Source vector does not contain that much data", "count");
            if (destinationOffset + copyCount > destinationVector.Count)
                throw new ArgumentException("Destination vector does not contain that much data", "destinationVector");

            // if the internal vectors are vectors using simple arrays
            Array srcArray = this.Array;
            int srcOffset = this.ArrayOffset;
            // The destination is reached through IVectorSupport to get its backing array, offset
            // and stride.
            Array destArray = (destinationVector as IVectorSupport).Array;
            int destOffset = (destinationVector as IVectorSupport).ArrayOffset;
            if ((this as IVectorSupport).Stride == 1 && (destinationVector as IVectorSupport).Stride == 1)
            {
                Array.Copy(srcArray, srcOffset + sourceOffset, destArray, destOffset + destinationOffset, copyCount);    
            }
            else
            {
                for (int i = 0; i < copyCount; i++)
                    destinationVector[destinationOffset + i] = this[sourceOffset + i];
            }
        }

        public virtual void CopyTo(IVector destinationVector)
        {
            CopyTo(destinationVector, this.Count, 0, 0);
        }

        #endregion

        #region IVectorSupport Members

        public Array Array
        {
            get { return ArrayProtected; }
        }

        public int ArrayOffset
        {
            get; protected set;
        }

        public int Stride
        {
            get ; protected set;
        }

        #endregion

        /// <summary>
        /// The shallow copy shares the array, and deepening it gives that copy its own contiguous
        /// array, so this vector is left unchanged.
        /// </summary>
        protected virtual IVector DeepCopyProtected()
        {
            return ShallowCopyProtected().DeepenThisCopy();
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumeratorProtected();
        }

        #endregion

        #region IList Members

        /// <summary>
        /// Reports a fixed size because Add, Insert, Remove, RemoveAt and Clear throw, while
        /// element writes are still allowed.
        /// </summary>
        bool IList.IsFixedSize
        {
            get { return true; }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        void IList.Clear()
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            return (this as IList).IndexOf(value) >= 0;
        }

        int IList.IndexOf(object value)
        {
            for (int i = 0; i < this.Count; i++)
            {
                // Uses the static object.Equals, so a null element compares without
                // calling a method on it.
                if (object.Equals(GetValue(i), value))
                    return i;                
            }

            return -1;
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void IList.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        bool IList.IsReadOnly
        {
            get { return false; }
        }

        #endregion

        #region ICollection Members

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            CopyTo(array, index);
        }

        /// <summary>
        /// If two threads race on first access, CompareExchange keeps only the first stored object,
        /// so both get the same lock object.
        /// </summary>
        object ICollection.SyncRoot
        {
            get
            {
                // from msdn
                if (m_syncRoot == null)
                    System.Threading.Interlocked.CompareExchange(ref m_syncRoot, new object(), null);
                return m_syncRoot;
            }
        }

        #endregion
    }
}
