/*
 * Enumeration helpers for a recursive filtered search over a tree and for finding a position by
 * predicate.
 */
using System.Collections.Generic;
using System.Linq;

namespace DORRIBEX.Shared.Core.Helpers
{
    public static class LinqExtensions
    {
        public static IEnumerable<TSource> Flatten<TSource>(this IEnumerable<TSource> source,
                                                            System.Func<TSource, bool> selectorFunction,
                                                            System.Func<TSource, IEnumerable<TSource>>
                                                                getChildrenFunction)
        {
            // Matches at this level come first, then each item's matching descendants in turn;
            // children of every item are searched, matching or not, so roots A (match) and B (no
            // match) with B's child C (match) yield A, C.
            IEnumerable<TSource> result = source.Where(selectorFunction);
            foreach (TSource item in source)
            {
                // getChildrenFunction runs over the whole tree when Flatten is called; only the
                // filtering is deferred.
                result = result.Concat(getChildrenFunction(item)
                                           .Flatten(selectorFunction,
                                                    getChildrenFunction));
            }

            return result;
        }

        /// <summary>
        /// Index of the first element that matches, or -1.
        /// </summary>
        public static int IndexOf<TSource>(this IEnumerable<TSource> source, System.Func<TSource, bool> predicate)
        {
            var index = 0;
            foreach (var item in source)
            {
                if (predicate(item))
                    return index;
                index++;
            }

            return -1;
        }
    }
}
