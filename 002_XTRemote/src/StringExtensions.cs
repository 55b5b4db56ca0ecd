using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace XTRemote;
/// <summary>
///     Extensions for a RegEx based search.
/// </summary>
public static class StringExtensions {
	public static ReadOnlyCollection<string[]> GetMatches(this string str, string pattern, int startIndex = 0, int maxMatches = int.MaxValue) {
		return RegexHelper.GetMatches(str, pattern, startIndex, maxMatches, '§');
	}

	/// <summary>
	///     Gets the string between to other strings.
	/// </summary>
	/// <param name="str">The string to search.</param>
	/// <param name="startString">The starting string.</param>
	/// <param name="endString">The end string.</param>
	/// <param name="looseEnded">Controls if <paramref name="str" /> must end with <paramref name="endString"/>.</param>
	public static string? Intermediate(this string str, string startString, string? endString = null,
			bool looseEnded = true) {
		if (str == null) {
			throw new ArgumentNullException(nameof(str));
		}

		if (startString == null) {
			throw new ArgumentNullException(nameof(startString));
		}

		if (startString.Length == 0) {
			throw new ArgumentException("The startstring can't be empty.", nameof(startString));
		}

		// Both markers are matched ordinally, and only the first startString counts.
		int startIndex = str.IndexOf(startString, StringComparison.Ordinal);

		if (startIndex < 0) {
			return null;
		}

		startIndex += startString.Length;
		// Without endString, everything after the start marker is returned.
		if (endString == null) {
			return str[startIndex..];
		}

		// The end is searched only after the start marker, so it may not overlap it. For "a[b]c"
		// with "[" and "]" the result is "b". An empty endString yields an empty string.
		int endIndex = str.IndexOf(endString, startIndex, StringComparison.Ordinal);

		if (endIndex >= 0) {
			return str.Substring(startIndex, endIndex - startIndex);
		}

		// When the end marker is missing, looseEnded returns the rest of the string instead of
		// null.
		if (!looseEnded) {
			return null;
		}

		return str[startIndex..];
	}

	/// <summary>
	///     Returns a substring after first occurence of <paramref name="startString"/>.
	/// </summary>
	/// <param name="str">The string to search in.</param>
	/// <param name="startString">The searched pattern.</param>
	/// <param name="include"><see langword="true"/>: <paramref name="startString"/> is included.</param>
	public static string? AfterFirst(this string str, string startString, bool include = false) {
		if (str == null) {
			throw new ArgumentNullException(nameof(str));
		}

		if (startString == null) {
			throw new ArgumentNullException(nameof(startString));
		}

		int startIndex = str.IndexOf(startString, StringComparison.Ordinal);

		// For "key=value" and "=" this gives "value", or "=value" with include. An empty
		// startString returns the whole string.
		if (startIndex >= 0) {
			return str[(include ? startIndex : startIndex + startString.Length)..];
		}

		return null;
	}

	/// <summary>
	///     Returns a substring after last occurence of <paramref name="startString"/>.
	/// </summary>
	/// <param name="value">The string to search in.</param>
	/// <param name="startString">The searched pattern.</param>
	/// <param name="include"><see langword="true"/>: <paramref name="startString"/> is included.</param>
	public static string? AfterLast(this string value, string startString, bool include = false) {
		if (value == null) {
			throw new ArgumentNullException(nameof(value));
		}

		if (startString == null) {
			throw new ArgumentNullException(nameof(startString));
		}

		int startIndex = value.LastIndexOf(startString, StringComparison.Ordinal);

		if (startIndex < 0) {
			return null;
		}

		return value[(include ? startIndex : startIndex + startString.Length)..];
	}

	/// <summary>
	///     Returns a substring before first occurence of <paramref name="endString"/>.
	/// </summary>
	/// <param name="value">The string to search in.</param>
	/// <param name="endString">The searched pattern.</param>
	/// <param name="include"><see langword="true"/>: <paramref name="endString"/> is included.</param>
	public static string? BeforeFirst(this string value, string endString, bool include = false) {
		if (value == null) {
			throw new ArgumentNullException(nameof(value));
		}

		if (endString == null) {
			throw new ArgumentNullException(nameof(endString));
		}

		int endIndex = value.IndexOf(endString, StringComparison.Ordinal);

		if (endIndex < 0) {
			return null;
		}

		// For "a.b.c" and "." this gives "a", or "a." with include.
		return value[..(include ? endIndex + endString.Length : endIndex)];
	}

	/// <summary>
	///     Returns a substring before last occurence of <paramref name="endString"/>.
	/// </summary>
	/// <param name="value">The string to search in.</param>
	/// <param name="endString">The searched pattern.</param>
	/// <param name="include"><see langword="true"/>: <paramref name="endString"/> is included.</param>
	public static string? BeforeLast(this string value, string endString, bool include = false) {
		if (value == null) {
			throw new ArgumentNullException(nameof(value));
		}

		if (endString == null) {
			throw new ArgumentNullException(nameof(endString));
		}

		int endIndex = value.LastIndexOf(endString, StringComparison.Ordinal);

		if (endIndex < 0) {
			return null;
		}

		// For "a.b.c" and "." this gives "a.b", or "a.b." with include.
		return value[..(include ? endIndex + endString.Length : endIndex)];
	}

	/// <summary>
	///     Returns the indices matching the pattern.
	/// </summary>
	/// <param name="str">String to search in.</param>
	/// <param name="pattern">The search pattern.</param>
	/// <param name="start">The starting position.</param>
	public static int[] Indices(this string str, string pattern, int start = 0) {
		if (str == null) {
			throw new ArgumentNullException(nameof(str));
		}

		if (pattern == null) {
			throw new ArgumentNullException(nameof(pattern));
		}

		// An empty str always throws here, since no start index is valid.
		if (start < 0 || start >= str.Length) {
			throw new ArgumentOutOfRangeException(nameof(start));
		}

		// no overlap check!
		if (start + pattern.Length > str.Length) {
			return Array.Empty<int>();
		}

		List<int> indices = new();

		if (start > 0) {
			// Searching a cut copy makes indices relative to start; they are shifted back when
			// stored.
			str = str[start..];
		}

		int max = str.Length - pattern.Length;
		// After a hit the search resumes one pattern length later, so matches never overlap:
		// "aaaa" with "aa" gives 0 and 2. An empty pattern matches at every position.
		for (int index = 0; index <= max; index += Math.Max(pattern.Length, 1)) {
			index = str.IndexOf(pattern, index, StringComparison.Ordinal);
			if (index < 0) {
				return indices.ToArray();
			}
			indices.Add(index + start);
		}

		return indices.ToArray();
	}
}
