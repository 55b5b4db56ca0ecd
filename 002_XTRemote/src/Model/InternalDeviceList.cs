using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Threading;
using XTRemote.Core;

namespace XTRemote.Model
{
    /// <summary>
    /// The changeable list behind DeviceList, with the MACs of its devices and dispatcher-aware
    /// change notices.
    /// </summary>
    internal class InternalDeviceList : ObservableCollection<DeviceModel>, INotifyCollectionChanged
    {
        /// <summary>
        /// A snapshot in list order, so changes made while the caller iterates are not seen.
        /// </summary>
        public IEnumerable<MAC> Keys
        {
            get
            {
                using (this.BlockReentrancy()) { return this.Items.Select(n => n.MAC).ToArray(); }
            }
        }

        event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged { add { this.CollectionChanged += value; } remove { this.CollectionChanged -= value; } }

        public override event NotifyCollectionChangedEventHandler CollectionChanged;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            using (this.BlockReentrancy())
            {
                var change = this.CollectionChanged;
                if (change != null)
                {
                    foreach (NotifyCollectionChangedEventHandler r in change.GetInvocationList())
                    {
                        if (r.Target is DispatcherObject obj && !obj.CheckAccess())
                        {
                            obj.Dispatcher.Invoke(DispatcherPriority.DataBind, r, this, e);
                        }
                        else { r(this, e); }
                    }
                }
            }
        }

        protected internal virtual void Replace(int index, DeviceModel newValue)
        {
            using (this.BlockReentrancy())
            {
                if (index < 0 || index >= this.Items.Count) { throw new ArgumentOutOfRangeException(nameof(index)); }
                this.SetItem(index, newValue);
            }
        }
    }
}
