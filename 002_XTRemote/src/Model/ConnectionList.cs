/*
 * Keeps the set of saved connections keyed by MAC and exposes it read-only, while internal code
 * adds, merges, removes and looks up entries by MAC. The real storage is a private
 * ObservableCollection subclass. Its change events are forwarded through this wrapper, and
 * handlers owned by a DispatcherObject on another thread are marshalled to that dispatcher. The
 * nested Wrapper type is a flat serializable snapshot: FromConnectionList produces an array of
 * them and AddRange rebuilds connections from one. Lookups are a linear scan comparing MACs, so
 * each operation costs time proportional to the list size.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace XTRemote.Model
{
    public partial class ConnectionList : ReadOnlyObservableCollection<IConnection>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Same instance that is passed to the base ReadOnlyObservableCollection, so mutations made
        /// through it show up in the read-only view.
        /// </summary>
        private readonly InternalConnectionList list;
        /// <summary>
        /// The interface accessors attach subscribers to the events below, which this class
        /// raises.
        /// </summary>
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged {
            add { CollectionChanged += value; }
            remove { CollectionChanged -= value; }
        }

        /// <summary>
        /// Like the collection event, interface subscribers are stored in this class's own
        /// overriding event.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged {
            add { PropertyChanged += value; }
            remove { PropertyChanged -= value; }
        }
        protected override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns null, not an exception, when no entry has the given MAC.
        /// </summary>
        internal IConnection this[Core.MAC index] => list[index];

        #region ctor
        internal ConnectionList() : this(new InternalConnectionList()) { }

        /// <summary>
        /// The constructor subscribes to the inner list's class-level CollectionChanged, which
        /// InternalConnectionList.OnCollectionChanged raises. Every inner change is then re-raised
        /// to this collection's subscribers through OnListCollectionChanged.
        /// </summary>
        private ConnectionList(InternalConnectionList list) : base(list)
        {
            this.list = list;
            this.list.CollectionChanged += OnListCollectionChanged;
        }
        #endregion ctor

        #region OnPropertyChanged
        /// <summary>
        /// Replaces the base behaviour so property notifications reach this class's own event and
        /// use the same dispatcher marshalling as collection changes.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var handler = PropertyChanged;
            if (handler is {})
            {
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                    if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                        _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, e);
                    else
                        item(this, e);
            }
        }

        private void InvokeCollectionChanged(NotifyCollectionChangedEventArgs value)
        {
            // Fails before any handler runs, so subscribers never receive null event arguments.
            if (value is null)
                throw new ArgumentNullException(nameof(value));
            var handler = CollectionChanged;
            if (handler is {})
            {
                foreach (NotifyCollectionChangedEventHandler item in handler.GetInvocationList())
                    if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                        _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, value);
                    else
                        item(this, value);
            }
        }

        private void InvokePropertyChanged([CallerMemberName]string name = null)
        {
            var handler = PropertyChanged;
            if (handler is {})
            {
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                    if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                        _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, new PropertyChangedEventArgs(name));
                    else
                        item(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion OnPropertyChanged

        #region Contains
        /// <summary>
        /// An empty MAC is treated as a caller error and throws, rather than returning false.
        /// </summary>
        internal bool Contains(Core.MAC value) => Core.MAC.IsEmpty(value) ? throw new ArgumentException("Mac is empty", nameof(value)) : !(list[value] is null);
        #endregion Contains

        #region Remove
        /// <summary>
        /// Returns false when no entry has the MAC. When one exists, the result is whatever the
        /// inner list's Remove reports.
        /// </summary>
        internal bool Remove(Core.MAC value) => Core.MAC.IsEmpty(value) ?
            throw new ArgumentException("Mac is empty", nameof(value)) :
            (list[value] is IConnection c && list.Remove(c));
        #endregion Remove

        #region Add
        /// <summary>
        /// Adding a connection whose MAC already exists merges instead of duplicating. The existing
        /// entry keeps its identity, name and state and takes the new credentials. For example,
        /// re-adding a known MAC with a new password updates that password in place and raises no
        /// CollectionChanged.
        /// </summary>
        internal void Add(IConnection connection)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            if (Core.MAC.IsEmpty(connection.MAC))
                throw new ArgumentException("Mac is empty", nameof(connection));
            IConnection con = list[connection.MAC];
            if (!(con is null))
            {
                // An existing entry that is connecting or connected must not have its credentials
                // changed, so this case throws.
                if (con.IsConnecting || con.IsConnected)
                    throw new Exception("Die Verbindung wurde bereits gestartet.");
                else
                {
                    con.Username = connection.Username;
                    con.Password = connection.Password;
                    con.XmppPassword = connection.XmppPassword;
                }
                return;
            }
            list.Add(connection);
        }

        /// <summary>
        /// Unlike Add(IConnection), this overload refuses nulls and any existing MAC with an
        /// exception instead of merging.
        /// </summary>
        internal void Add(string name, Core.MAC mac, string username, string password, string xmppPassword)
        {
            if (Core.MAC.IsEmpty(mac))
                throw new ArgumentException("Mac is empty", nameof(mac));
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (username == null)
                throw new ArgumentNullException(nameof(username));
            if (password == null)
                throw new ArgumentNullException(nameof(password));
            if (xmppPassword == null)
                throw new ArgumentNullException(nameof(xmppPassword));
            if (!(list[mac] is null))
                throw new ArgumentException("Key already exists", nameof(mac));
            list.Add(new Connection(name, mac, username, password, xmppPassword));
        }

        /// <summary>
        /// Rebuilds entries from a serialized snapshot. A null array adds nothing.
        /// </summary>
        internal void AddRange(Wrapper[] items)
        {
            if (items is {})
            {
                for (int i = 0; i < items.Length; i++)
                {
                    // A null MAC string is replaced by the empty MAC's text before parsing.
                    // Entries whose text fails to parse are skipped silently, and null string
                    // fields become empty. Entries are appended directly, without the empty-MAC
                    // and duplicate checks that Add performs.
                    if ((items[i].mac ?? Core.MAC.Empty.ToString()) is var text && Core.MAC.TryParse(text, out var mac))
                        list.Add(new Connection(items[i].name ?? string.Empty, mac, items[i].username ?? string.Empty, items[i].password ?? string.Empty, items[i].xmppPassword ?? string.Empty));
                }
            }
        }
        #endregion Add

        #region Wrapper
        /// <summary>
        /// Holds the MAC as text and the other values as plain strings, so the whole list can be
        /// serialized without the observable types.
        /// </summary>
        [Serializable]
        internal sealed class Wrapper
        {
            internal string name;
            internal string mac;
            internal string username;
            internal string password;
            internal string xmppPassword;

            /// <summary>
            /// Snapshots the collection in its current order. Null credentials become empty
            /// strings, while the name is copied as-is.
            /// </summary>
            internal static Wrapper[] FromConnectionList(ConnectionList collection)
            {
                var list = new System.Collections.Generic.List<Wrapper>();
                foreach (IConnection item in collection)
                {
                    Wrapper wrap = new Wrapper
                    {
                        name = item.Name,
                        mac = item.MAC.ToString(),
                        username = (item.Username ?? string.Empty),
                        password = (item.Password ?? string.Empty),
                        xmppPassword = (item.XmppPassword ?? string.Empty)
                    };
                    list.Add(wrap);
                }
                return list.ToArray();
            }
        }
        #endregion Wrapper

        #region InternalConnectionList
        /// <summary>
        /// Holds the actual items. Its MAC indexer and its reimplemented events let ConnectionList
        /// look entries up and receive change notifications with dispatcher marshalling.
        /// </summary>
        private class InternalConnectionList : ObservableCollection<IConnection>, INotifyCollectionChanged
        {
            internal IConnection this[Core.MAC index] {
                get {
                    // BlockReentrancy marks the collection busy during the scan. A handler that
                    // tries to modify the collection meanwhile fails instead of changing it
                    // mid-iteration.
                    using (BlockReentrancy())
                    {
                        return Items.FirstOrDefault(n => n.MAC == index);
                    }
                }
            }

            /// <summary>
            /// Interface subscribers are attached to the base event rather than to the overriding
            /// event declared below, which OnCollectionChanged raises.
            /// </summary>
            event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged {
                add { base.CollectionChanged += value; }
                remove { base.CollectionChanged -= value; }
            }

            #region CollectionChanged
            public override event NotifyCollectionChangedEventHandler CollectionChanged;

            /// <summary>
            /// Raises only the overriding CollectionChanged declared above, calling each handler in
            /// turn, on its dispatcher if it belongs to another thread. It does so inside
            /// BlockReentrancy, so handlers cannot modify the list while it is raising.
            /// </summary>
            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                using (BlockReentrancy())
                {
                    NotifyCollectionChangedEventHandler collectionChanged = CollectionChanged;
                    if (collectionChanged is {})
                        foreach (NotifyCollectionChangedEventHandler item in collectionChanged.GetInvocationList())
                            if (item.Target is System.Windows.Threading.DispatcherObject _dispatcher && !_dispatcher.CheckAccess())
                                _dispatcher.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.DataBind, item, this, e);
                            else
                                item(this, e);
                }
            }
            #endregion CollectionChanged

            #region InsertItem
            protected override void InsertItem(int index, IConnection item)
            {
                using (BlockReentrancy())
                {
                    base.InsertItem(index, item);
                }
            }

            /// <summary>
            /// Rejects an index outside 0 to Count - 1 with ArgumentOutOfRangeException before
            /// SetItem runs, so no replace notification is raised for a bad index.
            /// </summary>
            protected internal virtual void Replace(int index, Connection newValue)
            {
                using (BlockReentrancy())
                {
                    if (index < 0 || index >= Items.Count)
                        throw new ArgumentOutOfRangeException(nameof(index));
                    SetItem(index, newValue);
                }
            }
            #endregion InsertItem
        }
        #endregion InternalConnectionList

        #region OnListCollectionChanged
        /// <summary>
        /// Forwards the inner list's event arguments unchanged, so subscribers see the same action,
        /// items and indices.
        /// </summary>
        private void OnListCollectionChanged(object s, NotifyCollectionChangedEventArgs e) => InvokeCollectionChanged(e);
        #endregion OnListCollectionChanged
    }
}
