/*
 * Maps keys to observable collections and re-raises any change inside a stored collection through
 * one DictionaryCollectionChanged event. Add wraps each collection in a
 * KeyValuePairWithCollection, keeps the wrapper in a list beside the inner Dictionary and listens
 * to it. Remove, Clear and the indexer setter unsubscribe the wrapper and drop it again, so the
 * list follows the dictionary's keys. Adding or removing keys raises no event of its own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace DORRIBEX.Shared.Core.Models
{
    public class DictionaryWithCollection<TKey, T> : IDictionary<TKey, ObservableCollection<T>>
    {
        private readonly Dictionary<TKey, ObservableCollection<T>> _dictionary;
        public event NotifyCollectionChangedEventHandler DictionaryCollectionChanged;

        public bool IsReadOnly { get; } = false;

        public DictionaryWithCollection()
        {
            _dictionary = new Dictionary<TKey, ObservableCollection<T>>();
        }

        public IEnumerator<KeyValuePair<TKey, ObservableCollection<T>>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


        public void Add(KeyValuePair<TKey, ObservableCollection<T>> item)
        {
            Add(item.Key, item.Value);
        }


        public void Clear()
        {
            _dictionary.Clear();
            // Each wrapper is detached from its collection, so collections handed out earlier stop
            // reporting here after Clear.
            _keyValuePairs.ForEach(p =>
            {
                p.Unsubscribe();
                p.CollectionChanged -= Pair_CollectionChanged;
            });
            _keyValuePairs.Clear();
        }


        public bool Contains(KeyValuePair<TKey, ObservableCollection<T>> item)
        {
            // Only the key is compared: a pair carrying a different collection under a stored key
            // still counts as contained.
            return ContainsKey(item.Key);
        }


        public void CopyTo(KeyValuePair<TKey, ObservableCollection<T>>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<TKey, ObservableCollection<T>>>)_dictionary).CopyTo(array, arrayIndex);
        }


        public bool Remove(KeyValuePair<TKey, ObservableCollection<T>> item)
        {
            // Removes by key alone, whatever collection the pair carries.
            return Remove(item.Key);
        }


        public int Count
        {
            get { return _dictionary.Count; }
        }

        /// <summary>
        /// Holds one wrapper per added key, in insertion order; Remove finds wrappers here by key.
        /// </summary>
        private readonly List<KeyValuePairWithCollection<TKey, T>> _keyValuePairs = new List<KeyValuePairWithCollection<TKey, T>>();
        public void Add(TKey key, ObservableCollection<T> value)
        {
            var ce = new KeyValuePairWithCollection<TKey, T>(key, value);
            ce.CollectionChanged += Pair_CollectionChanged;
            _keyValuePairs.Add(ce);
            _dictionary.Add(key, value);

        }

        private void Pair_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The sender is the wrapper, so handlers can read its Key to learn which entry's
            // collection changed.
            DictionaryCollectionChanged?.Invoke(sender, e);
        }

        public bool ContainsKey(TKey key)
        {
            return _dictionary.ContainsKey(key);
        }


        public bool Remove(TKey key)
        {
            var pair = _keyValuePairs.FirstOrDefault(p => Equals(p.Key, key));
            // The wrapper is unsubscribed before it leaves the list, so later changes to the
            // removed collection are not forwarded. The return value comes from the inner
            // dictionary alone.
            pair?.Unsubscribe();
            if (pair != null)
            {
                pair.CollectionChanged -= Pair_CollectionChanged;
                _keyValuePairs.Remove(pair);
            }
            return _dictionary.Remove(key);
        }


        public bool TryGetValue(TKey key, out ObservableCollection<T> value)
        {
            return _dictionary.TryGetValue(key, out value);
        }


        /// <summary>
        /// The setter unwraps the stored collection and wraps the new one, so only changes to the
        /// new collection are forwarded.
        /// </summary>
        public ObservableCollection<T> this[TKey key]
        {
            get { return _dictionary[key]; }
            set
            {
                // For a missing key, Remove returns false and the setter simply adds, so
                // assignment also inserts.
                Remove(key);
                Add(key, value);
            }
        }


        public ICollection<TKey> Keys
        {
            get { return _dictionary.Keys; }
        }

        public ICollection<ObservableCollection<T>> Values => _dictionary.Values;

        public void AddRange(IEnumerable<KeyValuePair<TKey, ObservableCollection<T>>> items)
        {
            // A null sequence is ignored; otherwise the pairs are added one by one, in order,
            // through Add.
            if (items == null) return;
            foreach (var item in items)
                Add(item);
        }
    }
}
