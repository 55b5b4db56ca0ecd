using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;

namespace System.Collections.Concurrent
{
    /// <summary>
    /// A thread-safe dictionary that raises collection and property change notices. Subscribers
    /// owned by a DispatcherObject on another thread are run on that dispatcher at DataBind
    /// priority, all others on the calling thread.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly ConcurrentDictionary<TKey, TValue> dictionary = new ConcurrentDictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get => dictionary[key];
            set
            {
                if (dictionary.TryGetValue(key, out TValue old))
                {
                    dictionary[key] = value;
                    Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                        new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old)), false);
                }
                else
                    Add(key, value);
            }
        }

        public ICollection<TKey> Keys => dictionary.Keys;

        public ICollection<TValue> Values => dictionary.Values;

        public int Count => dictionary.Count;

        public bool IsReadOnly => false;

        /// <summary>
        /// A key that is already there throws ArgumentException.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (!dictionary.TryAdd(key, value))
                throw new ArgumentException("An item with the same key has already been added.", nameof(key));
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)), true);
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!dictionary.TryRemove(key, out TValue old))
                return false;
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)), true);
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            dictionary.Clear();
            Notify(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
        }

        public bool ContainsKey(TKey key) => dictionary.ContainsKey(key);

        public bool Contains(KeyValuePair<TKey, TValue> item) =>
            dictionary.TryGetValue(item.Key, out TValue value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);

        public bool TryGetValue(TKey key, out TValue value) => dictionary.TryGetValue(key, out value);

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => dictionary.ToArray().CopyTo(array, arrayIndex);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The collection notice goes out first, then Count (when it changed), Item[], Keys and
        /// Values.
        /// </summary>
        private void Notify(NotifyCollectionChangedEventArgs e, bool countChanged)
        {
            foreach (NotifyCollectionChangedEventHandler item in CollectionChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                if (item.Target is DispatcherObject dispatcher && !dispatcher.CheckAccess())
                    dispatcher.Dispatcher.Invoke(DispatcherPriority.DataBind, item, this, e);
                else
                    item(this, e);
            foreach (string name in countChanged ? new[] { nameof(Count), "Item[]", nameof(Keys), nameof(Values) } : new[] { "Item[]", nameof(Values) })
                foreach (PropertyChangedEventHandler item in PropertyChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                    if (item.Target is DispatcherObject dispatcher && !dispatcher.CheckAccess())
                        dispatcher.Dispatcher.Invoke(DispatcherPriority.DataBind, item, this, new PropertyChangedEventArgs(name));
                    else
                        item(this, new PropertyChangedEventArgs(name));
        }
    }
}
