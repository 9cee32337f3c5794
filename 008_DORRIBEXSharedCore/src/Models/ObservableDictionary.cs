/*
 * Wraps a Dictionary and raises DictionaryCollectionChanged after each change to its entries. Add
 * and Remove carry the key, the indexer setter sends Replace with the old and new pairs, and Clear
 * sends Reset. Reads, enumeration and the Keys and Values views go straight to the inner
 * dictionary and raise nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models
{
    public class ObservableDictionary<TKey, T> : IDictionary<TKey, T>
    {
        private readonly Dictionary<TKey, T> _dictionary;
        public event NotifyCollectionChangedEventHandler DictionaryCollectionChanged;

        public bool IsReadOnly { get; } = false;

        public ObservableDictionary()
        {
            _dictionary = new Dictionary<TKey, T>();
        }

        public IEnumerator<KeyValuePair<TKey, T>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public void Add(KeyValuePair<TKey, T> item)
        {
            Add(item.Key, item.Value);
        }


        public void Clear()
        {
            _dictionary.Clear();
            // Reset is raised even when the dictionary was already empty.
            DictionaryCollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }


        public bool Contains(KeyValuePair<TKey, T> item)
        {
            // Dictionary implements the pair Contains only explicitly, so this call resolves to
            // LINQ's Contains, which hands over to that lookup. The key must exist and its stored
            // value must equal the given one.
            return _dictionary.Contains(item);
        }


        public void CopyTo(KeyValuePair<TKey, T>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, T>>)_dictionary).CopyTo(array, arrayIndex);
        }


        /// <summary>
        /// Removes the pair only when the stored value matches, and raises Remove.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, T> item)
        {
            if (!Contains(item))
                return false;
            return Remove(item.Key);
        }


        public int Count
        {
            get { return _dictionary.Count; }
        }


        public void Add(TKey key, T value)
        {
            // A duplicate key throws from the inner Add before the event, so a failed add raises
            // nothing.
            _dictionary.Add(key, value);
            DictionaryCollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, key));
        }


        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }


        public bool Remove(TKey key)
        {
            var removed = _dictionary.Remove(key);
            // The Remove event is raised whether or not the key existed; only the return value
            // tells the two cases apart.
            DictionaryCollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, key));
            return removed;
        }


        public bool TryGetValue(TKey key, out T value)
        {
            return _dictionary.TryGetValue(key, out value);
        }


        public T this[TKey key]
        {
            get
            {
                // A missing key throws KeyNotFoundException from the inner dictionary.
                return _dictionary[key];
            }
            set
            {
                // Reads the old value first; a missing key is added and raises Add.
                T oldKeyValuePair;
                if (!_dictionary.TryGetValue(key, out oldKeyValuePair))
                {
                    Add(key, value);
                    return;
                }
                _dictionary[key] = value;
                // Replace is sent only when the value changes by Equals, so storing the same value
                // again, or null over null, raises nothing.
                if (!Equals(oldKeyValuePair, value))
                {
                    var oldValue = new KeyValuePair<TKey, T>(key, oldKeyValuePair);
                    var newValue = new KeyValuePair<TKey, T>(key, value);
                    DictionaryCollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newValue, oldValue));
                }
            }
        }


        public ICollection<TKey> Keys
        {
            // Keys and Values are live views of the inner dictionary and reflect later changes.
            get { return _dictionary.Keys; }
        }


        public ICollection<T> Values
        {
            get { return _dictionary.Values; }
        }
    }
}
