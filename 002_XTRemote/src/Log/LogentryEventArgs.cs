using System;
using System.Globalization;

namespace XTRemote.Log
{
	/// <summary>
	/// Event arguments of the log entry event.
	/// </summary>
	public sealed class LogentryEventArgs : EventArgs
	{
		/// <summary>
		/// The date the log entry occured.
		/// </summary>
		public DateTime Date { get; private set; }

		/// <summary>
		/// The type of the log entry.
		/// </summary>
		/// <see cref="LogentryType"/>
		public LogentryType Type { get; private set; }

		/// <summary>
		/// The log entry information message.
		/// </summary>
		public string Message { get; private set; }
		/// <summary>
		/// Copies the entry's fields so handlers that run later, on another thread, see the values
		/// as they were when the entry was added.
		/// </summary>
		internal LogentryEventArgs(Logentry entry)
		{
			Type = entry.Type;
			Date = entry.Date;
			Message = entry.Message;
		}
		/// <summary>
		/// Returns the <see cref="Logentry"/> object as string.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// This layout is what LogInternal.LoadAsText splits on: "(" type " - " date ", " time
			// ") " message. The type is padded to 11 characters and each time part to two digits,
			// so 9:05:03 becomes "09:05:03".
			return string.Format(CultureInfo.InvariantCulture, "({0} - {1}, {2}:{3}:{4}) {5}", Type.ToString().PadRight(11), Date.ToShortDateString(),
									Date.Hour.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0'),
									Date.Minute.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0'),
									Date.Second.ToString(CultureInfo.InvariantCulture.NumberFormat).PadLeft(2, '0'), Message.Trim('\0', ' '));
		}
	}
}
