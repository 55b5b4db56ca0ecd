using System;
using System.Collections.Generic;
using System.Linq;

namespace XTRemote;

/// <summary>
///     Provides helper methods for calculating hash codes.
/// </summary>
/// <remarks>
///     How to get a good hashcode function
///     see:  https://stackoverflow.com/a/263416
///     see:  https://stackoverflow.com/a/1646913
/// </remarks>
public static class HashCode {
	public static int Combine(params Object[] values) {
		return CombineHashCodes(values.Select(v => GetHashCode(v)));
	}

	static int GetHashCode(object? obj) {
		if (obj == null) {
			return 0;
		}
		return obj.GetHashCode();
	}

	/// <summary>
	///     Combines multiple hash codes in a single hash code.
	/// </summary>
	/// <param name="hashCodes">The collection of hash codes to combine.</param>
	static int CombineHashCodes(IEnumerable<int> hashCodes) {
		// Large prime numbers, semi random bits
		int hash1 = 352654597;
		int hash2 = hash1;

		int counter = 0;
		// Even positions feed hash1 and odd positions feed hash2, so the order of values matters:
		// swapping two neighbours changes the result.
		foreach (int hashCode in hashCodes) {
			if (counter % 2 == 0) {
				// Each step is hash * 33 + (hash >> 27), XORed with the code; overflow wraps.
				hash1 = ((hash1 << 5) + hash1 + (hash1 >> 27)) ^ hashCode;
			} else {
				hash2 = ((hash2 << 5) + hash2 + (hash2 >> 27)) ^ hashCode;
			}
			++counter;
		}

		return hash1 + (hash2 * 1566083941);
	}
}
