/*
 * Pairs a standard collection-change notification with an extra value of type T. Both are public
 * fields that can be reassigned, and T takes its default when the value is omitted.
 */
using System.Collections.Specialized;

namespace DORRIBEX.Shared.Core.SharedEventArgs
{
    public class DictionaryCollectionChangedEventArgs<T>
    {
        public NotifyCollectionChangedEventArgs CollectionChanged;
        public T AdditionalParameters;

        public DictionaryCollectionChangedEventArgs(NotifyCollectionChangedEventArgs e, T additionalParameter = default)
        {
            CollectionChanged = e;
            AdditionalParameters = additionalParameter;
        }
    }

}
