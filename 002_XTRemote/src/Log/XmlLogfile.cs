using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace XTRemote.Log
{
	/// <summary>
	/// Defines the <see cref="Logfile"/> xml representation for the behavior of <see cref="XmlSerializer"/>.
	/// </summary>
	[Serializable]
	public sealed class XmlLogfile
	{
		/// <summary>
		/// These element names define the file layout; renaming them stops existing files from
		/// loading.
		/// </summary>
		[XmlArray("Logentries")]
		[XmlArrayItem("Entry")]
		public XmlLogentry[] LogEntries;
		/// <summary>
		/// XmlSerializer needs this constructor. It starts empty so LogEntries is never null.
		/// </summary>
		public XmlLogfile()
		{
			LogEntries = Array.Empty<XmlLogentry>();
		}
		/// <summary>
		/// A null sequence gives an empty file. Dates are written with the invariant culture so
		/// LoadAsXml can parse them back.
		/// </summary>
		public XmlLogfile(IEnumerable<Logentry> entries = null)
		{
			LogEntries = (entries ?? Array.Empty<Logentry>()).Select(e => new XmlLogentry()
			{
				Type = e.Type.ToString(),
				Date = e.Date.ToString(CultureInfo.InvariantCulture),
				Message = e.Message
			}).ToArray();
		}

		/// <summary>
		/// Defines the xml representation of a <see cref="Logentry"/> for the behavior of <see cref="XmlSerializer"/> and the <see cref="XmlLogfile"/>.
		/// </summary>
		/// <see cref="XmlLogfile"/>
		[Serializable]
		public sealed class XmlLogentry
		{
			[XmlElement("Type")]
			public string Type;
			[XmlElement("Date")]
			public string Date;
			[XmlElement("Message")]
			public string Message;
			/// <summary>
			/// Creates a new instance of the <see cref="XmlLogentry"/> class.
			/// </summary>
			public XmlLogentry()
			{
			}
		}
	}
}
