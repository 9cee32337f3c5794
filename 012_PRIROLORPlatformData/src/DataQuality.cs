/*
 * Wraps a single DataValidity value so qualities can be tested for equality and put in order;
 * equality and ordering both look only at that value, and the ==, !=, < and > operators all route
 * through Equals and CompareTo.
 */
using System;
using System.Runtime.InteropServices;

namespace PRIROLOR.Platform.Data
{
    /// <summary>
    /// Sequential layout with Size=4 fixes the struct's unmanaged size at four bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size=4)]
    public struct DataQuality : IEquatable<DataQuality>, IComparable<DataQuality>, IComparable
    {
        private DataValidity m_validity;

        public DataValidity Validity
        {
            get
            {
                return m_validity;
            }
        }

        #region IEquatable<DataQuality> Members

        public bool Equals(DataQuality other)
        {
            if (m_validity == other.Validity)
                return true;
            else
                return false;

        }

        #endregion

        #region IComparable<DataQuality> Members

        public int CompareTo(DataQuality other)
        {
            // Returns the difference of the underlying validity values, so only its sign matters:
            // underlying values of 3 and 1 give 2, which makes this quality greater under >.
            return ((int)m_validity) - ((int)other.m_validity);
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object other)
        {
            // A null or non-DataQuality argument yields -1 rather than an exception, so such
            // objects order after this instance.
            if (!(other is DataQuality))
                return -1;
            else
                return CompareTo((DataQuality)other);
        }

        #endregion

        public override bool Equals(object obj)
        {
            if (!(obj is DataQuality))
                return false;
            else
                return this.Equals((DataQuality)obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static bool operator ==(DataQuality quality1, DataQuality quality2)
        {
            return quality1.Equals(quality2);
        }

        public static bool operator !=(DataQuality quality1, DataQuality quality2)
        {
            return !quality1.Equals(quality2);
        }

        public static bool operator <(DataQuality quality1, DataQuality quality2)
        {
            return quality1.CompareTo(quality2) < 0;
        }

        public static bool operator >(DataQuality quality1, DataQuality quality2)
        {
            return quality1.CompareTo(quality2) > 0;
        }

        public DataQuality(DataValidity validity)
        {
            m_validity = validity;
        }
    }
}
