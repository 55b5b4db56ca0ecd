/*
 * Keeps the process-wide log as one static instance, whose ObservableCollection is handed out
 * through Logentries and guarded by a ReaderWriterLockSlim on every change and snapshot. The
 * static entry points check the instance for disposal and forward to instance methods. Entries
 * from Logger wait at most 200 ms for the write lock and then raise Logger's event. Loaded entries
 * wait without limit and raise no event. Saving works on an array snapshot, and failures in file
 * access, parsing or deserializing come back as false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace XTRemote.Log
{
	internal sealed class LogInternal : IDisposable
	{
		private static LogInternal instance;
		private ObservableCollection<Logentry> entries;
		/// <summary>
		/// SupportsRecursion lets a thread that already holds the lock enter it again instead of
		/// getting LockRecursionException; Dispose sets this field to null.
		/// </summary>
		private ReaderWriterLockSlim syncLock;
		private static XmlSerializer xml;
		private bool isDisposed;
		internal static ObservableCollection<Logentry> Logentries => instance.entries;
		internal static Encoding Encoding { get; set; }
		/// <summary>
		/// Encoding is assigned before the instance exists; the XML writer uses it to write bytes,
		/// and the XML loaders use it to turn text back into bytes.
		/// </summary>
		static LogInternal()
		{
			Encoding = Encoding.UTF32;
			instance = new LogInternal();
			xml = new XmlSerializer(typeof(XmlLogfile));
		}
		private LogInternal()
		{
			entries = new ObservableCollection<Logentry>();
			syncLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
		}
		#region Methods
		internal static void Add(Logentry logentry)
		{
			// Throws after Destroy or Dispose; an entry that misses the 200 ms write-lock wait is
			// dropped without any error.
			if (instance == null || instance.isDisposed)
				throw new ObjectDisposedException("Logger");
			instance.AddInternal(logentry);
		}
		internal static void Clear()
		{
			if (instance == null || instance.isDisposed)
				throw new ObjectDisposedException("Logger");
			instance.ClearInternal();
		}
		internal static bool SaveAsText(string filename, bool overwrite)
		{
			if (instance == null || instance.isDisposed)
				throw new ObjectDisposedException("Logger");
			return instance.SaveAsTextInternal(filename, overwrite);
		}
		internal static bool SaveAsXml(string filename, bool overwrite)
		{
			if (instance == null || instance.isDisposed)
				throw new ObjectDisposedException("Logger");
			return instance.SaveAsXmlInternal(filename, overwrite);
		}
		internal static bool SaveAsBinary(string filename, bool overwrite)
		{
			if (instance == null || instance.isDisposed)
				throw new ObjectDisposedException("Logger");
			return instance.SaveAsBinaryInternal(filename, overwrite);
		}
		/// <summary>
		/// Blank lines, lines without a parsable date and times without three parts are skipped; an
		/// unknown type name or a non-numeric time field throws, and the catch returns false while
		/// the entries already added stay.
		/// </summary>
		internal static bool LoadAsText(string filename)
		{
			try
			{
				foreach (string line in File.ReadAllLines(filename))
				{
					if (!string.IsNullOrWhiteSpace(line))
					{
						string message = line.AfterFirst(") ", false);
						string type = line.Intermediate("(", " - ", true).Trim();
						string dateAndTime = line.Intermediate(" - ", ") ", true);
						DateTime result;
						if (DateTime.TryParse(dateAndTime.BeforeFirst(", ", false), out result))
						{
							// The time is added separately: "13:05:09" splits into three fields
							// and adds 13 hours, 5 minutes and 9 seconds to the parsed date.
							string[] time = dateAndTime.AfterFirst(", ", false).Split(':');
							if (time.Length == 3)
							{
								result = result.AddHours(int.Parse(time[0], CultureInfo.InvariantCulture.NumberFormat));
								result = result.AddMinutes(int.Parse(time[1], CultureInfo.InvariantCulture.NumberFormat));
								result = result.AddSeconds(int.Parse(time[2], CultureInfo.InvariantCulture.NumberFormat));
								// Added directly rather than through AddInternal, so no NewLogentry
								// event is raised for loaded entries; the write lock is still taken.
								instance.AddLocked(new Logentry((LogentryType)Enum.Parse(typeof(LogentryType), type), result, message));
							}
						}
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		internal static bool LoadAsXml(string filename)
		{
			try
			{
				object obj;
				string text = File.ReadAllText(filename);
				// Re-encoding with Encoding makes the byte stream match the encoding that
				// SaveAsXmlInternal's writer declared.
				using (MemoryStream memoryStream = new MemoryStream(Encoding.GetBytes(text)))
					obj = xml.Deserialize(memoryStream);
				XmlLogfile xmlLogfile = obj as XmlLogfile;
				if (xmlLogfile == null)
					return false;
				// Dates are parsed with the invariant culture, as XmlLogfile formats them; one bad
				// entry fails the load, with earlier entries already added.
				foreach (XmlLogfile.XmlLogentry logEntry in xmlLogfile.LogEntries)
					instance.AddLocked(new Logentry((LogentryType)Enum.Parse(typeof(LogentryType), logEntry.Type), DateTime.Parse(logEntry.Date, CultureInfo.InvariantCulture), logEntry.Message));
			}
			catch
			{
				return false;
			}
			return true;
		}
		internal static bool LoadAsBinary(string filename)
		{
			try
			{
				object obj;
				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					BinaryFormatter binaryFormatter = new BinaryFormatter();
					// The binder limits which types the formatter may create; a rejected type
					// throws SerializationException, which becomes false.
					binaryFormatter.Binder = new LogentryBinder();
					obj = binaryFormatter.Deserialize(fileStream);
				}
				// Only a Logentry[] root is accepted; any other root returns false with nothing
				// added.
				Logentry[] logentryArray = obj as Logentry[];
				if (logentryArray == null)
					return false;
				foreach (Logentry logentry in logentryArray)
					instance.AddLocked(logentry);
			}
			catch
			{
				return false;
			}
			return true;
		}
		#endregion
		/// <summary>
		/// Later Add, Clear and Save calls throw ObjectDisposedException; a second call returns at
		/// the null check.
		/// </summary>
		internal static void Destroy()
		{
			if (instance == null)
				return;
			instance.Dispose();
			instance = null;
		}
		private void AddInternal(Logentry logentry)
		{
			if (isDisposed)
				return;
			// If another holder keeps the lock past 200 ms, the entry is not stored and no event
			// is raised.
			bool lockTaken = syncLock.TryEnterWriteLock(TimeSpan.FromMilliseconds(200));
			try
			{
				if (lockTaken)
					entries.Add(logentry);
			}
			finally
			{
				if (lockTaken)
					syncLock.ExitWriteLock();
			}
			// InvokeNewLogentry runs only for a stored entry, and only after the write lock is
			// released.
			if (!lockTaken)
				return;
			Logger.InvokeNewLogentry(logentry);
		}
		private void ClearInternal()
		{
			syncLock.EnterWriteLock();
			try
			{
				entries.Clear();
			}
			finally
			{
				syncLock.ExitWriteLock();
			}
		}
		/// <summary>
		/// Unlike AddInternal, this waits without limit and raises no NewLogentry; the load methods
		/// use it.
		/// </summary>
		private void AddLocked(Logentry logentry)
		{
			syncLock.EnterWriteLock();
			try
			{
				// The collection's own change notification fires here, while the write lock is
				// still held.
				entries.Add(logentry);
			}
			finally
			{
				syncLock.ExitWriteLock();
			}
		}
		/// <summary>
		/// The entries as they are now, or null when the read lock is not had within 200 ms.
		/// </summary>
		private Logentry[] TakeSnapshot()
		{
			bool lockTaken = syncLock.TryEnterReadLock(TimeSpan.FromMilliseconds(200));
			try
			{
				// The copy is taken under the read lock, so adds made during the file write do not
				// change what is saved.
				return lockTaken ? entries.ToArray() : null;
			}
			finally
			{
				if (lockTaken)
					syncLock.ExitReadLock();
			}
		}
		private bool SaveAsTextInternal(string filename, bool overwrite)
		{
			// Without the lock there is nothing to save, and the file stays as it is.
			Logentry[] logentryArray = TakeSnapshot();
			if (logentryArray == null)
				return false;
			try
			{
				// Appending only happens when overwrite is false and the file exists; otherwise
				// the file is created or replaced.
				if (overwrite || !File.Exists(filename))
					File.WriteAllLines(filename, logentryArray.Select(n => n.ToString()).ToArray());
				else
					File.AppendAllLines(filename, logentryArray.Select(n => n.ToString()).ToArray());
			}
			catch
			{
				return false;
			}
			return true;
		}
		private bool SaveAsXmlInternal(string filename, bool overwrite)
		{
			// Without the lock there is nothing to save, and the file stays as it is.
			Logentry[] logentryArray = TakeSnapshot();
			if (logentryArray == null)
				return false;
			// Appending merges: the file's entries come first, then the snapshot, and the whole
			// file is rewritten below. An unreadable file stops the save with false and stays
			// unchanged. A root that is not XmlLogfile is ignored, so only the snapshot is
			// written.
			if (!overwrite && File.Exists(filename))
			{
				try
				{
					object obj;
					string text = File.ReadAllText(filename);
					using (MemoryStream memoryStream = new MemoryStream(Encoding.GetBytes(text)))
						obj = xml.Deserialize(memoryStream);
					XmlLogfile xmlLogfile = obj as XmlLogfile;
					if (xmlLogfile != null)
						logentryArray = xmlLogfile.LogEntries.Select(n => new Logentry((LogentryType)Enum.Parse(typeof(LogentryType), n.Type), DateTime.Parse(n.Date, CultureInfo.InvariantCulture), n.Message)).Concat(logentryArray).ToArray();
				}
				catch
				{
					return false;
				}
			}
			// Example: 2 entries in the file and 3 in the log give a file of 5 entries, with the
			// old ones first.
			XmlLogfile o = new XmlLogfile(logentryArray);
			try
			{
				using (MemoryStream memoryStream = new MemoryStream())
				{
					XmlWriterSettings settings = new XmlWriterSettings();
					settings.Encoding = Encoding;
					settings.Indent = true;
					settings.IndentChars = "\t";
					settings.NewLineChars = Environment.NewLine;
					settings.ConformanceLevel = ConformanceLevel.Document;
					using (XmlWriter xmlWriter = XmlWriter.Create(memoryStream, settings))
						xml.Serialize(xmlWriter, o);
					// Decoding with the same Encoding gives text whose bytes LoadAsXml can rebuild
					// with Encoding.GetBytes.
					File.WriteAllText(filename, Encoding.GetString(memoryStream.ToArray()));
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		private bool SaveAsBinaryInternal(string filename, bool overwrite)
		{
			// Without the lock there is nothing to save, and the file stays as it is.
			Logentry[] logentryArray = TakeSnapshot();
			if (logentryArray == null)
				return false;
			if (!overwrite && File.Exists(filename))
			{
				try
				{
					object obj;
					using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None))
					{
						BinaryFormatter binaryFormatter = new BinaryFormatter();
						binaryFormatter.Binder = new LogentryBinder();
						obj = binaryFormatter.Deserialize(fileStream);
					}
					// An existing file whose root is not a Logentry[] stops the save with false
					// and is not replaced.
					if (!(obj is Logentry[] existing))
						return false;
					logentryArray = existing.Concat(logentryArray).ToArray();
				}
				catch
				{
					return false;
				}
			}
			try
			{
				// FileMode.Create truncates the file, so the merged array replaces it; Flush(true)
				// pushes the data to disk before the stream closes.
				using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					BinaryFormatter binaryFormatter = new BinaryFormatter();
					binaryFormatter.Serialize(fileStream, logentryArray);
					fileStream.Flush(true);
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		public void Dispose()
		{
			if (syncLock == null)
				return;
			// isDisposed is set before the lock goes away, so the static guards throw rather than
			// reach a disposed lock.
			isDisposed = true;
			syncLock.Dispose();
			syncLock = null;
		}

		private sealed class LogentryBinder : SerializationBinder
		{
			/// <summary>
			/// Array types are unwrapped to their element type first, so "Logentry[]" is checked as
			/// Logentry. Primitives, enums, string, DateTime and types from Logentry's own assembly
			/// and namespace pass. An unresolvable name gives null and is rejected like any other
			/// type.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				Type type = Type.GetType(typeName + ", " + assemblyName, false);
				Type elementType = type;
				while (elementType != null && elementType.IsArray)
					elementType = elementType.GetElementType();
				if (elementType != null && (elementType.IsPrimitive || elementType.IsEnum || elementType == typeof(string) || elementType == typeof(DateTime)
					|| (elementType.Assembly == typeof(Logentry).Assembly && elementType.Namespace == typeof(Logentry).Namespace)))
					return type;
				throw new SerializationException("Unexpected type in logfile: " + typeName);
			}
		}
	}
}
