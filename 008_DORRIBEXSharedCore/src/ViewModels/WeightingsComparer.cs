/*
 * Orders weighting tabs with nulls first, any weather tab last, and the rest by string.CompareTo
 * on Value.
 */
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.ViewModels
{
    public class WeightingsComparer : IComparer<WeightingValue>
    {
        public int Compare(WeightingValue x, WeightingValue y)
        {
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            // When both tabs are weather tabs, x still ranks after y.
            if (x.IsWeather)
                return 1;

            if (y.IsWeather)
                return -1;

            return x.Value.CompareTo(y.Value);
        }
    }
}
