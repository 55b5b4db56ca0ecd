/*
 * Sorts keys and reorders items to match, by pairing each key with its item in a dictionary,
 * sorting only the keys, then reading the items back.
 */
using System.Collections;
using System.Collections.Generic;

namespace XTRemote;

internal static class ArrayHelper {
	public static void Sort(System.Array keys, System.Array items, IComparer comparer) {
		if (keys == null)
			throw new System.ArgumentNullException(nameof(keys));

		if (items == null)
			throw new System.ArgumentNullException(nameof(items));

		int length = keys.Length;

		if (length > 1) {
			IComparer keyComparer = comparer ?? Comparer.Default;
			// Keys must be distinct and non-null because Dictionary.Add throws on a repeated or
			// null key; arrays of length 0 or 1 are left unchanged.
			Dictionary<object, object> dictionary = new(length);

			for (int index = 0; index < length; ++index)
				dictionary.Add(keys.GetValue(index), items.GetValue(index));

			System.Array.Sort(keys, keyComparer);

			for (int index = 0; index < length; ++index)
				items.SetValue(dictionary[keys.GetValue(index)], index);
		}
	}
}
