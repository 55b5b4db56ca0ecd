/*
 * Holds one key and one value, fixed at construction; the debugger shows each instance as a row
 * named "[key]" that displays the value.
 */
using System.Diagnostics;

namespace XTRemote.Collections
{
	[DebuggerDisplay("{value}", Name = "[{key}]", Type = "")]
	internal class KeyValuePairs
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private object key;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private object value;
		public object Value => this.value;
		public object Key => this.key;
		public KeyValuePairs(object key, object value)
		{
			this.value = value;
			this.key = key;
		}
	}
}
