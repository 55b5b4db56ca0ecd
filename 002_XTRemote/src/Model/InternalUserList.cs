/*
 * Keeps a bindable list of users that can be looked up by their MAC username, and raises its
 * change events on the thread each listener needs. Each event handler whose target is a
 * DispatcherObject without access from the current thread is run through that object's Dispatcher
 * at DataBind priority, and the caller waits for it. Other handlers are called directly. Lookups
 * and Replace run under BlockReentrancy.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Specialized;
using System.Collections;
using System;
using XTRemote.Core;

namespace XTRemote.Model
{
    internal class InternalUserList<T> : ObservableCollection<IUser>, INotifyCollectionChanged, INotifyPropertyChanged where T : IUser
    {
        public T this[MAC index]
        {
            get
            {
                // Items that are not of type T are skipped. If no item matches, the result is
                // default(T), which is null for reference types.
                using (this.BlockReentrancy()) { return this.Items.OfType<T>().FirstOrDefault(n => n.Username == index); }
            }
        }

        public IEnumerable<MAC> Keys
        {
            get
            {
                IUser[] keys;
                using (this.BlockReentrancy()) {
                    keys = this.ToArray(); }
                // The usernames are copied into an array before any value is yielded, so a caller
                // looping over Keys does not walk the live list while it changes. The copy is
                // taken when the loop starts, not when the property is read. It covers every item,
                // including those that are not T.
                foreach (var n in keys.Select(n => n.Username)) { yield return n; }
            }
        }

        /// <summary>
        /// Listeners added through the interface land in the same handler list that
        /// OnCollectionChanged walks.
        /// </summary>
        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged { add { this.CollectionChanged += value; } remove { this.CollectionChanged -= value; } }
        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { this.PropertyChanged += value; } remove { this.PropertyChanged -= value; } }
        protected override event PropertyChangedEventHandler PropertyChanged;

        protected virtual void InvokePropertyChanged([CallerMemberName] string name = null)
        {
            var change = this.PropertyChanged;
            if (change != null)
            {
                // Each handler is checked on its own, because listeners may belong to different
                // dispatchers.
                foreach (PropertyChangedEventHandler r in change.GetInvocationList())
                {
                    if (r.Target is DispatcherObject obj
                        && !obj.CheckAccess())
                    {
                        obj.Dispatcher.Invoke(DispatcherPriority.DataBind, r, this, new PropertyChangedEventArgs(name));
                    }
                    else { r(this, new PropertyChangedEventArgs(name)); }
                }
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (this.BlockReentrancy())
            {
                var change = this.CollectionChanged;
                if (change != null)
                {
                    foreach (NotifyCollectionChangedEventHandler r in change.GetInvocationList())
                    {
                        if (r.Target is DispatcherObject obj
                            && !obj.CheckAccess())
                        {
                            obj.Dispatcher.Invoke(DispatcherPriority.DataBind, r, this, e);
                        }
                        else { r(this, e); }
                    }
                }
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            var change = this.PropertyChanged;
            if (change != null)
            {
                foreach (PropertyChangedEventHandler r in change.GetInvocationList())
                {
                    if (r.Target is DispatcherObject obj
                        && !obj.CheckAccess())
                    {
                        obj.Dispatcher.Invoke(DispatcherPriority.DataBind, r, this, e);
                    }
                    else { r(this, e); }
                }
            }
        }
        protected internal virtual void Replace(int index, T newValue)
        {
            using (this.BlockReentrancy())
            {
                // An index equal to Count is rejected, so Replace can only overwrite an item and
                // never append one.
                if (index < 0 || index >= this.Items.Count) { throw new ArgumentOutOfRangeException("index"); }
                this.SetItem(index, newValue);
            }
        }
    }
}
