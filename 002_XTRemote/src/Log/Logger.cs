using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace XTRemote.Log
{
	/// <summary>
	/// Provides centralized logging functionality for various events in the application.
	/// </summary>
	/// <see cref="LogentryEventArgs"/>
	/// <see cref="LogentryEventHandler"/>
	/// <see cref="LogentryType"/>
	/// <see cref="LogfileFormat"/>
	public sealed class Logger
	{
		/// <summary>
		/// Built once in the static constructor over LogInternal's entry collection; Filter reads
		/// and writes its level.
		/// </summary>
		private static volatile LogentryCollection history;
		/// <summary>
		/// Occurs when a new log entry was added using one of the Add method overloads.
		/// </summary>
		public static event LogentryEventHandler NewLogentry;
		/// <summary>
		/// Gets all <see cref="Logentry"/> objects tracked by the <see cref="Logger"/> instance.
		/// </summary>
		public static LogentryCollection Entries => history;
		/// <summary>
		/// Gets or sets the filter for the <see cref="Entries"/> property as <see cref="Logentry"/> objects of a higher <see cref="LogentryType"/> won't be filtered out.
		/// </summary>
		public static LogentryType Filter
		{
			get
			{
				return history.MaximumFilterLevel;
			}
			set
			{
				history.MaximumFilterLevel = value;
			}
		}
		/// <summary>
		/// The first use of any Logger member logs "Logging started." at debug level.
		/// </summary>
		static Logger()
		{
			history = new LogentryCollection(LogInternal.Logentries);
			Debug("Logging started.");
		}
		/// <summary>
		/// All members are static, so no instance is created, and the finalizer below, which
		/// would release the shared LogInternal, does not run.
		/// </summary>
		private Logger()
		{
		}
		/// <summary>
		/// Releases the shared LogInternal, after which Add throws ObjectDisposedException.
		/// </summary>
		~Logger()
		{
			LogInternal.Destroy();
		}
		#region Methods
		/// <summary>
		/// Adds a new information log entry to the collection.
		/// </summary>
		public static void Add(string formatText, params object[] args)
		{
			// Formatting uses the invariant culture, and stray braces in formatText throw
			// FormatException before anything is logged.
			LogInternal.Add(new Logentry(string.Format(CultureInfo.InvariantCulture, formatText, args), LogentryType.Information));
		}
		/// <summary>
		/// Adds a new log entry to the collection
		/// </summary>
		/// <param name="type">The type of the log entry.</param>
		public static void Add(LogentryType type, string formatText, params object[] args)
		{
			LogInternal.Add(new Logentry(string.Format(CultureInfo.InvariantCulture, formatText, args), type));
		}
		/// <summary>
		/// Adds the text representation of the specified <see cref="Exception"/> object to the log.
		/// </summary>
		public static void Add(Exception exception)
		{
			if (exception == null)
				throw new ArgumentNullException("exception");
			LogInternal.Add(new Logentry(exception.ToString(), LogentryType.Error));
		}
		/// <summary>
		/// Adds a debug entry to the log.
		/// </summary>
		public static void Debug(string formatText, params object[] args)
		{
			LogInternal.Add(new Logentry(string.Format(CultureInfo.InvariantCulture, formatText, args), LogentryType.Debug));
		}
		/// <summary>
		/// Clears the log.
		/// </summary>
		public static void Clear()
		{
			LogInternal.Clear();
		}
		/// <summary>
		/// Saves the logfile to a specified location using the specified <see cref="LogfileFormat"/> and overwrite switch.
		/// </summary>
		/// <param name="filename">The physical path of the logfile.</param>
		/// <param name="format">The format to save the logfile.</param>
		/// <param name="overwrite">true to overwrite an existing logfile (if any), false to append log entries. Xml based logfiles always append log entries.</param>
		/// <returns>true, if the save operation was successfully, otherwise false.</returns>
		/// <see cref="LogfileFormat"/>
		public static bool Save(string filename, LogfileFormat format = LogfileFormat.Text, bool overwrite = false)
		{
			if (filename == null)
				throw new ArgumentNullException("filename");
			// Any format other than Text or Xml is saved as binary.
			switch (format)
			{
				case LogfileFormat.Text:
					return LogInternal.SaveAsText(filename, overwrite);
				case LogfileFormat.Xml:
					return LogInternal.SaveAsXml(filename, overwrite);
				default:
					return LogInternal.SaveAsBinary(filename, overwrite);
			}
		}
		/// <summary>
		/// Loads a specified logfile using the specified <see cref="LogfileFormat"/>. If no format is specified, it'll use text loading.
		/// </summary>
		/// <param name="filename">The path of the logfile.</param>
		/// <param name="format">The format of the logfile to load.</param>
		/// <returns>true, if the load operation was successfully, otherwise false.</returns>
		/// <see cref="LogfileFormat"/>
		public static bool Load(string filename, LogfileFormat format = LogfileFormat.Text)
		{
			if (filename == null)
				throw new ArgumentNullException("filename");
			// A missing file throws, while every other load failure returns false.
			if (!File.Exists(filename))
				throw new FileNotFoundException();
			switch (format)
			{
				case LogfileFormat.Text:
					return LogInternal.LoadAsText(filename);
				case LogfileFormat.Xml:
					return LogInternal.LoadAsXml(filename);
				default:
					return LogInternal.LoadAsBinary(filename);
			}
		}
		#endregion
		internal static void InvokeNewLogentry(Logentry entry)
		{
			// Listeners are notified on a thread-pool task, so Add returns without waiting for
			// them.
			Task.Factory.StartNew(() =>
			{
				Logger.InvokeNewLogentry(new LogentryEventArgs(entry));
			}, CancellationToken.None, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent, TaskScheduler.Default);
		}
		private static void InvokeNewLogentry(LogentryEventArgs args)
		{
			if (args == null)
				throw new ArgumentNullException("args");
			// An exception from a handler is swallowed, and the remaining handlers still run.
			try
			{
				LogentryEventHandler newLogentry = NewLogentry;
				if (newLogentry == null)
					return;
				// Handlers are called one by one. A handler whose target is a WPF object owned by
				// another thread runs synchronously on that object's dispatcher at DataBind
				// priority. It is skipped if that dispatcher is shutting down.
				foreach (LogentryEventHandler eventHandler in newLogentry.GetInvocationList())
				{
					try
					{
						if (eventHandler.Target is DispatcherObject target && !target.CheckAccess())
						{
							Dispatcher dispatcher = target.Dispatcher;
							if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
								dispatcher.Invoke(DispatcherPriority.DataBind, eventHandler, args);
						}
						else
							eventHandler(args);
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
