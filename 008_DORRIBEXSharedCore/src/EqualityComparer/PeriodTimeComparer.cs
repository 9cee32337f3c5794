/*
 * Treats two key-value pairs as equal when their ParameterConfiguration keys have the same
 * PeriodTime. The value and every other key property are ignored, so pairs with equal periods
 * count as duplicates.
 */
using System.Collections.Generic;
using DORRIBEX.Shared.Core.Models;

namespace DORRIBEX.Shared.Core.EqualityComparer;

public class PeriodTimeComparer<T> : EqualityComparer<KeyValuePair<ParameterConfiguration, T>>
{
    public override bool Equals(KeyValuePair<ParameterConfiguration, T> x, KeyValuePair<ParameterConfiguration, T> y)
    {
        if (x.Key.PeriodTime == y.Key.PeriodTime)
            return true;
        else
            return false;
    }

    public override int GetHashCode(KeyValuePair<ParameterConfiguration, T> obj)
    {
        // This hashes the same field that Equals compares, so equal pairs always share a hash
        // code.
        return obj.Key.PeriodTime.GetHashCode();
    }
}
