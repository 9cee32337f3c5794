/*
 * Two comparers order ranges by start and end alone; the double version ignores its inverse
 * fields.
 */
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.WPF.Models
{
    public class TimeInSegmentComparer : IComparer<(DateTime from, DateTime to)>
    {
        /// <summary>
        /// With x = (10, 20): y = (15, 15) gives 0, y = (5, 5) gives 1, and y = (25, 25) gives -1.
        /// </summary>
        public int Compare((DateTime from, DateTime to) x, (DateTime from, DateTime to) y)
        {
            if (y.from < x.from)
                return 1;
            if (y.to > x.to)
                return -1;
            return 0;
        }
    }

    public class DoubleInSegmentComparer : IComparer<(double from, double to, double fromInverse, double toInverse)>
    {
        public int Compare((double from, double to, double fromInverse, double toInverse) x, (double from, double to, double fromInverse, double toInverse) y)
        {
            if (y.from < x.from)
                return 1;
            if (y.to > x.to)
                return -1;
            return 0;
        }
    }
}
