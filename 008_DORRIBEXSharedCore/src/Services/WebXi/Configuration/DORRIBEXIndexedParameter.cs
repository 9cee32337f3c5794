/*
 * Gives a long-valued parameter a table from values to display names, built from parallel arrays,
 * and turns a value back into its name.
 */
using System;
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.Services.WebXi.Configuration
{
    public class DORRIBEXIndexedParameter : DORRIBEXBaseParameter<long>
    {
        /// <summary>
        /// Both arrays must be non-null and the same length. Pairs are taken by index: values {0,1}
        /// with names {"Off","On"} map 1 to "On". A repeated value throws from Add before
        /// ValueDomain is replaced, so the old domain survives.
        /// </summary>
        public virtual void PopulateValueDomain(long[] values, string[] names)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            if (names == null) throw new ArgumentNullException(nameof(names));
            if (values.Length != names.Length) throw new ArgumentOutOfRangeException("values must be the same length as names");

            var result = new Dictionary<long, string>();
            for (var i = 0; i < values.Length; ++i)
            {
                var value = values[i];
                var name = names[i];
                result.Add(value, name);
            }

            ValueDomain = result;
        }

        /// <summary>
        /// A name stored as null is treated the same as a missing entry.
        /// </summary>
        public override string GetValueDomainName(long value)
        {
            // A value missing from a filled domain, or no domain at all, falls back to the
            // numeric text.
            if (ValueDomain != null && ValueDomain.TryGetValue(value, out var name) && name != null)
                return name;
            return value.ToString();
        }
    }
}
