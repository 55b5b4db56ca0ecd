using System;
using System.Collections;
using System.Linq;
using System.Text;

namespace XTRemote.Network.Udp
{
	/// <summary>
	/// Typed text message sent over UDP.
	/// </summary>
	public class BroadcastMessage
	{
		/// <summary>
		/// Gets the type.
		/// </summary>
		/// <value>
		/// The type.
		/// </value>
		public MessageType Type { get; private set; }

		/// <summary>
		/// Gets or sets the message.
		/// </summary>
		/// <value>
		/// The message.
		/// </value>
		public string Message { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="BroadcastMessage"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="message">The message.</param>
		public BroadcastMessage(MessageType type, string message = null)
		{
			Type = type;
			// A null message becomes an empty string, so the text encodes to zero bytes rather
			// than failing.
			Message = message ?? "";
		}

		/// <summary>
		/// Converts to bytearray.
		/// </summary>
		/// <returns></returns>
		public byte[] ToByteArray()
		{
			// FromByteArray reads this back as one type byte followed by the UTF-8 text.
			return ((byte)Type).ArrayWith(Encoding.UTF8.GetBytes(Message ?? ""));
		}

		/// <summary>
		/// Converts from bytearray.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <returns></returns>
		/// <exception cref="ArgumentNullException">bytes</exception>
		public static BroadcastMessage FromByteArray(byte[] bytes)
		{
			if (bytes == null)
				throw new ArgumentNullException(nameof(bytes));

			// The first byte is the type and the rest is UTF-8 text, so {2, 0x68, 0x69} gives type
			// 2 with "hi". An empty array throws IndexOutOfRangeException here, and a single byte
			// gives an empty Message.
			var type = bytes[0];
			var str = Encoding.UTF8.GetString(bytes, 1, bytes.Length - 1);
			return new BroadcastMessage((MessageType)type, str);
		}
	}
}
