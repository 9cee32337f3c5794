/*
 * Compares ParameterConfiguration items by name alone, using case-sensitive ordinal string
 * equality.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.WPF.Comparers
{
    public class ParameterNameComparer : IEqualityComparer<ParameterConfiguration>
    {
        public bool Equals(ParameterConfiguration x, ParameterConfiguration y)
        {
            // A null item or a null or empty name is never equal to anything, not even to itself.
            if (string.IsNullOrEmpty(x?.Name) || string.IsNullOrEmpty(y?.Name)) return false;
            return x.Name.Equals(y.Name);
        }

        public int GetHashCode(ParameterConfiguration obj)
        {
            return obj?.Name?.GetHashCode() ?? 0;
        }
    }
}
