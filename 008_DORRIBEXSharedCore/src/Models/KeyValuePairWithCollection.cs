/*
 * Binds a key to an observable collection and re-raises the collection's changes with itself as
 * sender, so a listener can tell which key changed. Unsubscribe detaches from the collection and
 * drops every listener of the wrapper.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DORRIBEX.Shared.Core.Models
{
    public class KeyValuePairWithCollection<TKey,T>
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public KeyValuePairWithCollection(TKey key, ObservableCollection<T> collection)
        {
            Key = key;
            Value = collection;
            // A null collection throws NullReferenceException here.
            Value.CollectionChanged -= Value_CollectionChanged;
            Value.CollectionChanged += Value_CollectionChanged; 
        }

        private void Value_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
        }

        public TKey Key { get; }

        public ObservableCollection<T> Value { get; }

        public void Unsubscribe()
        {
            Value.CollectionChanged -= Value_CollectionChanged;
            CollectionChanged = null;
        }
    }
}
