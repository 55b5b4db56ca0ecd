/*
 * Log entries are stored as immutable values compared by date, type and message, and are shown
 * through a read-only collection that keeps a second, filtered view. The collection follows
 * changes to the wrapped ObservableCollection through the OnCollectionChanged override. Each
 * change updates the filtered list and is then forwarded to this class's own events. Each
 * forwarded event is sent to subscribers that belong to a WPF dispatcher on that dispatcher's
 * thread, and to all other subscribers directly.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace XTRemote.Log
{
    /// <summary>
    /// Properties have private setters, so an entry can be changed only in its constructors. Copies
    /// are therefore independent snapshots.
    /// </summary>
    [System.Serializable]
    public struct Logentry : System.IEquatable<Logentry>
    {
        public LogentryType Type { get; private set; }
        public System.DateTime Date { get; private set; }
        public string Message { get; private set; }

        internal Logentry(string text, LogentryType type = LogentryType.Debug)
        {
            Date = System.DateTime.Now;
            Type = type;
            Message = text ?? string.Empty;
        }
        /// <summary>
        /// The whole exception text, including its stack trace, becomes the message; a null
        /// exception throws when ToString is called on it.
        /// </summary>
        internal Logentry(System.Exception ex, LogentryType type = LogentryType.Error)
        {
            Date = System.DateTime.Now;
            Type = type;
            Message = ex.ToString();
        }
        /// <summary>
        /// The message is stored exactly as given and may be null. ToString then shows it as an
        /// empty string.
        /// </summary>
        internal Logentry(LogentryType type, System.DateTime date, string message)
        {
            Type = type;
            Date = date;
            Message = message;
        }

        public static bool operator ==(Logentry a, Logentry b)
        {
            return a.Equals(b);
        }
        public static bool operator !=(Logentry a, Logentry b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// All three fields must match. Two entries with the same text and type but created at
        /// different moments are therefore different.
        /// </summary>
        public System.Boolean Equals(Logentry other)
        {
            return this.Date == other.Date && this.Type == other.Type && this.Message == other.Message;
        }
        public override System.Boolean Equals(System.Object obj)
        {
            return obj is Logentry other && this.Equals(other);
        }
        public static System.Boolean Equals(Logentry x, Logentry y)
        {
            return x.Equals(y);
        }

        public override System.Int32 GetHashCode()
        {
            unchecked
            {
                return base.GetHashCode();
            }
        }
        public static System.Int32 GetHashCode(Logentry obj)
        {
            unchecked
            {
                return obj.GetHashCode();
            }
        }

        public override System.String ToString()
        {
            // Null characters and spaces are trimmed from both ends of the message, so padding
            // from fixed-size buffers does not reach the output.
            string s = this.Message?.Trim('\0', ' ') ?? string.Empty;
            // The type is padded to 11 characters so messages line up. For a Warning entry at
            // 9:05:03 this gives "(Warning     - <date>, 09:05:03) text". The date uses the
            // current culture's short format, and each time part is forced to two digits.
            return $"({this.Type.ToString().PadRight(11)} - {this.Date.ToShortDateString()}, " +
                   $"{this.Date.Hour.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0')}:" +
                   $"{this.Date.Minute.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0')}:" +
                   $"{this.Date.Second.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0')}) {s}";
        }
    }
    /// <summary>
    /// The interfaces are listed again so that their events map to the public events declared
    /// below, not to the protected ones inherited from the base class.
    /// </summary>
    public sealed class LogentryCollection
        : ReadOnlyObservableCollection<Logentry>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private LogentryType maximumFilterLevel;
        private readonly ObservableCollection<Logentry> baseCollection;
        private readonly ObservableCollection<Logentry> filtered;
        private readonly ReadOnlyObservableCollection<Logentry> filteredReadonly;


        /// <summary>
        /// This view holds only entries whose Type compares greater than or equal to
        /// MaximumFilterLevel, in the same order as the wrapped collection.
        /// </summary>
        public ReadOnlyObservableCollection<Logentry> Filtered { get { return this.filteredReadonly; } }
        public LogentryType MaximumFilterLevel
        {
            get { return maximumFilterLevel; }
            set
            {
                // Setting the level to the value it already has does nothing. This avoids
                // rebuilding the filtered list and raising an event when nothing changed.
                if (maximumFilterLevel != value)
                {
                    maximumFilterLevel = value;
                    UpdateFilterLevel();
                    InvokePropertyChanged(nameof(MaximumFilterLevel));
                }
            }
        }


        /// <summary>
        /// These events hide the base class's events. Subscribers receive changes only after the
        /// filtered list has been updated, and through the dispatcher handling below.
        /// </summary>
        public new event NotifyCollectionChangedEventHandler CollectionChanged;
        public new event PropertyChangedEventHandler PropertyChanged;


        public LogentryCollection(ObservableCollection<Logentry> baseCollection)
            : base(baseCollection)
        {
            // The default level is Warning, so Debug entries are hidden until the level is
            // lowered.
            this.maximumFilterLevel = LogentryType.Warning;
            this.baseCollection = baseCollection;
            // The wrapped collection is copied to an array first, so filtering works on a fixed
            // snapshot.
            Logentry[] filteredSource = baseCollection.ToArray().Where(i => i.Type >= maximumFilterLevel).ToArray();
            this.filtered = new ObservableCollection<Logentry>(filteredSource);
            this.filteredReadonly = new ReadOnlyObservableCollection<Logentry>(this.filtered);
        }


        /// <summary>
        /// The filtered list is rebuilt by clearing it and adding each item back. Its own
        /// subscribers see one Reset followed by one Add per entry.
        /// </summary>
        private void UpdateFilterLevel()
        {
            Logentry[] filteredSource = baseCollection.ToArray()
                .Where(i => i.Type >= maximumFilterLevel).ToArray();
            this.filtered.Clear();
            foreach (var item in filteredSource) this.filtered.Add(item);
        }


        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs args)
        {
            if (args == null) throw new System.ArgumentNullException(nameof(args));
            // The base call raises the hidden base event first. Only then does this method update
            // the filtered list.
            base.OnCollectionChanged(args);
            try
            {
                switch (args.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // NewLogentry is raised by LogInternal.AddInternal for every new entry.
                        foreach (Logentry item in args.NewItems)
                            if (item.Type >= this.maximumFilterLevel)
                                this.filtered.Add(item);
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Remove deletes the first equal entry in the filtered list. Because
                        // equality is by value, an identical duplicate may be removed in place of
                        // the original.
                        foreach (Logentry item in args.OldItems)
                            if (item.Type >= this.maximumFilterLevel)
                                this.filtered.Remove(item);
                        break;


                    // Replace, Move and Reset change positions or content in ways that one-item
                    // updates cannot follow, so the whole filtered list is rebuilt.
                    default: this.UpdateFilterLevel(); break;
                }
                // If a TaskCanceledException occurs, this forwarding step is skipped and the
                // change is not reported on this class's event.
                InvokeCollectionChanged(args);
            }
            catch (TaskCanceledException) { }
        }
        protected override void OnPropertyChanged(PropertyChangedEventArgs args)
        {
            // Property changes on the base, such as Count, are passed on to the public
            // PropertyChanged event.
            base.OnPropertyChanged(args);
            InvokePropertyChanged(args);
        }


        private void InvokeCollectionChanged(NotifyCollectionChangedEventArgs value)
        {
            if (value == null) throw new System.ArgumentNullException(nameof(value));
            NotifyCollectionChangedEventHandler handler = this.CollectionChanged;
            if (handler != null)
            {
                foreach (NotifyCollectionChangedEventHandler item in handler.GetInvocationList())
                {
                    try
                    {
                        // Dispatcher.Invoke runs synchronously at DataBind priority, so the caller
                        // waits until a subscriber on another thread has handled the change. Each
                        // subscriber's exceptions are caught, so one failing handler does not stop
                        // the rest.
                        if (item.Target is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess())
                            dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, item, this, value);
                        else item(this, value);
                    }
                    catch (System.Exception) { }
                }
            }
        }
        private void InvokePropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                {
                    try
                    {
                        if (item.Target is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess())
                        {
                            // A subscriber whose dispatcher is shutting down or has shut down is
                            // skipped instead of being invoked.
                            if (!dispatcherObject.Dispatcher.HasShutdownStarted && !dispatcherObject.Dispatcher.HasShutdownFinished)
                                dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, item, this, new PropertyChangedEventArgs(name));
                        }
                        else item(this, new PropertyChangedEventArgs(name));
                    }
                    catch (System.Exception) { }
                }
            }
        }
        /// <summary>
        /// This does the same as the overload above, but passes on an event argument that already
        /// exists instead of building one from a name.
        /// </summary>
        private void InvokePropertyChanged(PropertyChangedEventArgs args)
        {
            if (args == null) throw new System.ArgumentNullException(nameof(args));
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                foreach (PropertyChangedEventHandler item in handler.GetInvocationList())
                {
                    try
                    {
                        if (item.Target is DispatcherObject dispatcherObject && !dispatcherObject.CheckAccess())
                        {
                            if (!dispatcherObject.Dispatcher.HasShutdownStarted && !dispatcherObject.Dispatcher.HasShutdownFinished)
                                dispatcherObject.Dispatcher.Invoke(DispatcherPriority.DataBind, item, this, args);
                        }
                        else item(this, args);
                    }
                    catch (System.Exception) { }
                }
            }
        }
    }
}
