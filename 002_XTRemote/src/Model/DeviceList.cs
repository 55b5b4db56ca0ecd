/*
 * Presents an inner mutable device list as a read-only observable collection and keeps a
 * MAC-to-device dictionary in step with it. Each change event from the inner list is applied to
 * that dictionary under a lock and then raised again to this collection's own subscribers. MAC
 * lookups, the Keys view and the MAC indexer all read that dictionary, while writes go through the
 * inner list so the dictionary is only ever updated by the change handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;

using XTRemote.Core;

using DebuggerBrowsableState = System.Diagnostics.DebuggerBrowsableState;

namespace XTRemote.Model;

public partial class DeviceList : ReadOnlyObservableCollection<DeviceModel>, INotifyPropertyChanged, INotifyCollectionChanged {
	/// <summary>
	/// The getter returns null for an unknown MAC. The setter therefore passes null to Replace for
	/// a missing key, and when Replace reports false the setter throws KeyNotFoundException.
	/// </summary>
	public virtual DeviceModel? this[MAC index] {
		[DebuggerStepThrough] get {
			lock (sync) return mappings.TryGetValue(index, out DeviceModel? item) ? item : null;
		}
		[DebuggerStepThrough] set {
			if (value == null) throw new ArgumentNullException(nameof(value));
			if (!Replace(this[index], value)) throw new KeyNotFoundException("The key \"index\" was not found in DeviceList.");
		}
	}

	[Browsable(false)]
	[DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly InternalDeviceList devices     = new InternalDeviceList();
	/// <summary>
	/// This dictionary is filled only by OnDevicesChanged and guarded by sync. Dictionary.Add
	/// throws on a duplicate key, so two devices in the list must not share a MAC.
	/// </summary>
	private                                                          readonly Dictionary<MAC, DeviceModel> mappings = [];

	[Browsable(true)]
	public  KeyCollection         Keys      { [DebuggerStepThrough] get { lock (sync) return keys; } }
	/// <summary>
	/// This wraps the same dictionary instance, so it reflects later additions and removals without
	/// being rebuilt.
	/// </summary>
	private readonly KeyCollection keys;

	[Browsable(true)]
	[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
	internal InternalDeviceList InternalList { [DebuggerStepThrough] get => devices; }

	/// <summary>
	/// Interface subscribers are routed into the same delegate that InvokeCollectionChanged walks,
	/// so they are marshalled like every other subscriber.
	/// </summary>
	event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged {
		add    => CollectionChanged += value;
		remove => CollectionChanged -= value;
	}

	[SuppressMessage("Design", "CA1070", Justification = "OnCollectionChanged is protected by this interface on this class. Add/Remove/etc. are only transient collections.")]
	protected override event NotifyCollectionChangedEventHandler? CollectionChanged;



	public DeviceList()
	: this(new InternalDeviceList()) { }

	/// <summary>
	/// The base view and the devices field hold the same list instance, so the read-only view and
	/// the dictionary describe the same data. The subscription made here is what keeps the
	/// dictionary current.
	/// </summary>
	private DeviceList(InternalDeviceList list)
	: base(list) {
		devices = list;
		keys    = new KeyCollection(mappings);
		devices.CollectionChanged += OnDevicesChanged;
	}



	private readonly object sync = new object();

	/// <summary>
	/// Only the dictionary update is locked; the event is raised after the lock is released. This
	/// matters because Dispatcher.Invoke blocks until another thread runs the handler, and that
	/// handler may itself need sync.
	/// </summary>
	[DebuggerStepThrough] private void OnDevicesChanged(object sender, NotifyCollectionChangedEventArgs e) {
		lock (sync)
			switch (e.Action) {
				case NotifyCollectionChangedAction.Add:
					foreach (DeviceModel item in e.NewItems ?? Array.Empty<DeviceModel>()) mappings.Add(item.MAC, item);
					break;
				case NotifyCollectionChangedAction.Remove:
					foreach (DeviceModel item in e.OldItems ?? Array.Empty<DeviceModel>()) mappings.Remove(item.MAC);
					break;
				case NotifyCollectionChangedAction.Replace: {
						// When OldItems is null the comparison is false and the loop is skipped.
						// If the MAC is unchanged the value is overwritten in place; if it
						// differs, the old key is removed before the new one is added.
						for (int i = 0; i < e.OldItems?.Count; i++) {
							DeviceModel? oldItem = e.OldItems[i] as DeviceModel;
							DeviceModel? newItem = e.NewItems?[i] as DeviceModel;
							if (newItem != null && oldItem != null) {
								if (oldItem.MAC == newItem.MAC) mappings[oldItem.MAC] = newItem;
								else {
									_ = mappings.Remove(oldItem.MAC);
									mappings.Add(newItem.MAC, newItem);
								}
							}
						}
						break;
					}
				case NotifyCollectionChangedAction.Reset: {
						mappings.Clear();
						// On a reset the dictionary is rebuilt from the current contents of this
						// view. For example, three devices left after a clear-and-refill give
						// exactly three keys.
						foreach (DeviceModel item in this) mappings.Add(item.MAC, item);
						break;
					}
				case NotifyCollectionChangedAction.Move: break;
			}

		InvokeCollectionChanged(e);
	}

	[DebuggerStepThrough] protected virtual void    Add(DeviceModel item)                        => InternalList.Add(item);
	[DebuggerStepThrough] protected virtual bool    Remove(DeviceModel item)                     => InternalList.Remove(item);
	/// <summary>
	/// Returns false, without changing anything, when oldValue is not found in the inner list.
	/// </summary>
	[DebuggerStepThrough] protected internal bool   Replace(DeviceModel oldValue, DeviceModel newValue) {
		var index = InternalList.IndexOf(oldValue);
		if (index < 0) return false;
		InternalList.Replace(index, newValue);
		return true;
	}
	/// <summary>
	/// The key sequence is copied into a list on every call, so the cost grows with the list size.
	/// The result is -1 when the MAC is absent.
	/// </summary>
	[DebuggerStepThrough] protected internal int    IndexOf(MAC value)                           => devices.Keys.ToList().IndexOf(value);

	[DebuggerStepThrough] protected virtual void InvokePropertyChanged(string value) {
		if (value == null) throw new ArgumentNullException(nameof(value));
		OnPropertyChanged(new PropertyChangedEventArgs(value));
	}

	[SuppressMessage("Reliability", "CA2002")]
	[DebuggerStepThrough] protected virtual void InvokeCollectionChanged(NotifyCollectionChangedEventArgs value) {
		if (value == null) throw new ArgumentNullException(nameof(value));

		foreach (NotifyCollectionChangedEventHandler? h in CollectionChanged?.GetInvocationList() ?? Array.Empty<NotifyCollectionChangedEventHandler>())
			if (h.Target is DispatcherObject context && !context.CheckAccess())
				 context.Dispatcher.Invoke(DispatcherPriority.DataBind, h, this, value);
			else h(this, value);
	}

	[DebuggerStepThrough] protected virtual bool TryGetByMAC(MAC key, [NotNullWhen(true)] out DeviceModel? result) {
		lock (sync) return mappings.TryGetValue(key, out result);
	}

	[DebuggerStepThrough] public DeviceModel[] ToArray() => this.devices.ToArray();

	[Serializable]
	[DebuggerTypeProxy(typeof(KeyCollectionDebugView))]
	[DebuggerDisplay("Count = {Count}")]
	public sealed class KeyCollection : IReadOnlyCollection<MAC> {
		/// <summary>
		/// Positions follow the dictionary's enumeration order, which need not match the order of
		/// the device list.
		/// </summary>
		public MAC this[int index] { [DebuggerStepThrough] get => dictionary.Keys.ElementAt(index); }

		[Browsable(false)]
		[DebuggerBrowsable(DebuggerBrowsableState.Never)] private IDictionary<MAC, DeviceModel> dictionary;

		internal KeyCollection(IDictionary<MAC, DeviceModel> dictionary) {
			if (dictionary == null) throw new ArgumentNullException(nameof(dictionary));
			this.dictionary = dictionary;
		}

		public IEnumerator GetEnumerator() => dictionary.Keys.GetEnumerator();

		public void CopyTo(MAC[] array, int index) {
			if (array == null) throw new ArgumentNullException(nameof(array));
			if (array.Rank != 1) throw new ArgumentException("Multirank arrays are not supported.", nameof(array));
			// For example, a destination of length 5 with index 2 accepts up to 3 keys; with 4
			// keys the next check throws.
			if (index < 0 || index > array.Length) throw new IndexOutOfRangeException(nameof(index));
			if (array.Length - index < dictionary.Count) throw new ArgumentException("The size of the destination-array is too small.", nameof(array));

			MAC[] keys = dictionary.Keys.ToArray();
			for (int i = 0; i < keys.Length; i++) array[index++] = keys[i];
		}

		public int Count => dictionary.Count;

		/// <summary>
		/// The generic enumerator walks a snapshot copy of the keys, while the non-generic one
		/// enumerates the live dictionary keys.
		/// </summary>
		IEnumerator<MAC> IEnumerable<MAC>.GetEnumerator() => dictionary.Keys.ToList().AsReadOnly().GetEnumerator();
	}

	/// <summary>
	/// Gives the debugger a flat array of MACs in place of the wrapped dictionary.
	/// </summary>
	internal sealed class KeyCollectionDebugView {
		public KeyCollectionDebugView(IReadOnlyCollection<MAC> collection) {
			if (collection == null) throw new ArgumentNullException(nameof(collection));
			this.collection = collection;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
		public MAC[] Items => collection.ToArray();

		private IReadOnlyCollection<MAC> collection;
	}
}
