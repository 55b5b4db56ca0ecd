using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using System.Globalization;

namespace XTRemote
{
    /// <summary>
    /// Easier regular expressions.<para/>
    /// A '§' placeholder marks a result group that ends at the character following it.
    /// <para>"Price: § Euro" matches e.g. "Price: 15 Euro" with the result "15".</para>
    /// </summary>
    public sealed class RegexHelper
    {
        #region Replacement Vars

        /// <summary>
        /// A space in the pattern becomes \s, so it matches any single whitespace character,
        /// including tab and newline.
        /// </summary>
        private const string SpaceChar = @"\s";
        private const string Dot = @"\.";
        private const string BracketsOpen = @"\(";
        private const string BracketsClose = @"\)";
        private const string BracketsOpenBox = @"\[";
        private const string BracketsCloseBox = @"\]";
        private const string Dollar = @"\$";
        private const string Akzent = @"\^";
        /// <summary>
        /// Wraps the whole built pattern on both sides. A match therefore also takes in word
        /// characters directly before and after the literal text.
        /// </summary>
        private const string AnyString = @"\w*";
        private const string DoubleQuotes = "\\\"";
        private const string SingleQuotes = @"\'";
        /// <summary>
        /// Holds the characters ReplaceChars escapes but +, | and {, plus tab, CR and LF. A
        /// placeholder must be none of these.
        /// </summary>
        public const string PlaceholderInvalidChars = @" *?\'"".$^()[]" + "\t\r\n"; //Characters that can noot be a placeholder.

        #endregion Replacement Vars

        /// <summary>
        /// Built once with RegexOptions.Compiled and reused by GetResults and EnumerateResults on
        /// this instance.
        /// </summary>
        readonly Regex rx;

        /// <summary>
        /// Number of matching groups.
        /// </summary>
        public int GroupCount { get; private set; }

        /// <summary>
        /// The pattern used.
        /// </summary>
        public string Pattern { get; private set; }

        /// <summary>
        /// The base pattern, with all "§" placeholders.
        /// </summary>
        public string OriginalPattern { get; private set; }

        /// <summary>
        /// Max allowed result count. (> 0)
        /// </summary>
        public int MaxMatchCount { get; set; }

        /// <summary>
        /// Placeholder.
        /// </summary>
        public char Placeholder { get; private set; }

        /// <summary>
        /// Initializes a new instance of the RegexHelper class.
        /// </summary>
        /// <param name="searchPattern">'§' as placeholder. e.g. "abc §x§-s" would match for "abc 1x2-s".</param>
        /// <param name="maxMatchCount">Max allowed result count. (>= 1)</param>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public RegexHelper(string searchPattern, int maxMatchCount = int.MaxValue, char placeholder = '§')
        {
            if (string.IsNullOrEmpty(searchPattern)) { throw new ArgumentNullException(nameof(searchPattern)); }
            if (maxMatchCount < 1) { throw new ArgumentOutOfRangeException(nameof(maxMatchCount)); }
            // The first pattern character is always literal. The built regex therefore can never
            // produce an empty match.
            if (searchPattern.StartsWith($"{placeholder}", StringComparison.Ordinal)) { throw new Exception("The pattern may nat start with a placeholder."); }
            if (new List<char>(PlaceholderInvalidChars.ToCharArray()).Contains(placeholder)) { throw new ArgumentException("The placeholder is a invalid char."); }

            Placeholder = placeholder;

            // Each placeholder turns into the named group "1", "2", ... in order of appearance, and
            // their count becomes GroupCount.
            string pattern = BuildPattern(searchPattern, placeholder, out int groupCount);
            OriginalPattern = searchPattern;
            MaxMatchCount = maxMatchCount;
            GroupCount = groupCount;
            Pattern = pattern;
            // With ExplicitCapture only the named groups capture. Groups[i + 1] is then the value
            // of the (i + 1)-th placeholder. IgnoreCase makes the literal text match regardless of
            // case.
            rx = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// Checks the regular expression for a match with the input string.<para/>
        /// Beginning with 'startIndex' all placeholders are matched against the substring.
        /// The matches are put into a new string[].
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="startIndex"></param>
        /// <param name="maximumResults">Max allowed result count. (>= 1)</param>
        /// <returns>A collection of results. The results are ordered from the first to the last match.</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public ReadOnlyCollection<string[]> GetResults(string inputString, int startIndex = 0, int maximumResults = int.MaxValue)
        {
            if (string.IsNullOrEmpty(inputString)) { throw new ArgumentNullException(nameof(inputString)); }
            if (maximumResults < 1) { throw new ArgumentOutOfRangeException(nameof(maximumResults)); }
            if (startIndex < 0) { throw new ArgumentOutOfRangeException(nameof(startIndex)); }
            // An empty inputString is rejected above as well, so input is never empty.
            if (startIndex >= inputString.Length) { throw new ArgumentOutOfRangeException(nameof(startIndex), "Index is greater than length of 'inputString'."); }

            string input = inputString.Substring(startIndex);
            // int.MaxValue means "not given", so the instance MaxMatchCount applies. A caller
            // cannot pass int.MaxValue to lift a lower MaxMatchCount.
            int maxResults = maximumResults == int.MaxValue ? MaxMatchCount : maximumResults;
            List<string[]> list = new List<string[]>();
            // int.MaxValue on both sides means no limit, so every match is collected.
            if (maxResults == int.MaxValue)
            {
                Match match = rx.Match(input);
                while (match.Success)
                {
                    // With no placeholders GroupCount is 0, and each match yields an empty array.
                    // The list count is still the number of matches.
                    string[] array = new string[GroupCount];
                    for (int i = 0; i < GroupCount; i++) { array[i] = match.Groups[i + 1].Value; }
                    list.Add(array);
                    // NextMatch resumes after the previous match, including its trailing \w*.
                    // Matches never overlap.
                    match = match.NextMatch();
                }
                return list.AsReadOnly();
            }
            else
            {
                Match match = rx.Match(input);
                // Stops at maxResults results or when no further match exists, whichever comes
                // first.
                for (int j = 0; match.Success && j < maxResults; match = match.NextMatch(), j++)
                {
                    string[] array = new string[GroupCount];
                    for (int i = 0; i < GroupCount; i++) { array[i] = match.Groups[i + 1].Value; }
                    list.Add(array);
                }
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// Enumerate the results.
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="startIndex"></param>
        /// <param name="maximumResults"></param>
        /// <returns>A collection of results. The results are ordered from the first to the last match.</returns>
        /// <exception cref="ArgumentException"/>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public IEnumerable<string[]> EnumerateResults(string inputString, int startIndex = 0, int maximumResults = int.MaxValue)
        {
            // EnumerateResults is an iterator, so these checks only run on the first MoveNext, not
            // when the method is called.
            if (string.IsNullOrEmpty(inputString)) { throw new ArgumentNullException(nameof(inputString)); }
            if (maximumResults < 1) { throw new ArgumentOutOfRangeException(nameof(maximumResults)); }
            if (startIndex < 0) { throw new ArgumentOutOfRangeException(nameof(startIndex)); }
            if (startIndex >= inputString.Length) { throw new ArgumentOutOfRangeException(nameof(startIndex), "Index is greater than length of 'inputString'."); }

            string input = inputString.Substring(startIndex);
            // Same fallback to MaxMatchCount as in GetResults.
            int maxResults = maximumResults == int.MaxValue ? MaxMatchCount : maximumResults;
            if (maxResults == int.MaxValue)
            {
                Match m = rx.Match(input);
                while (m.Success)
                {
                    string[] arrResult = new string[GroupCount];
                    for (int i = 0; i < GroupCount; i++) { arrResult[i] = m.Groups[i + 1].Value; }
                    // A fresh array per match, so callers may keep each result after the
                    // enumeration moves on.
                    yield return arrResult;
                    m = m.NextMatch();
                }
            }
            else
            {
                Match m = rx.Match(input);
                for (int j = 0; m.Success && j < maxResults; j++)
                {
                    string[] arrResult = new string[GroupCount];
                    for (int i = 0; i < GroupCount; i++) { arrResult[i] = m.Groups[i + 1].Value; }
                    yield return arrResult;
                    m = m.NextMatch();
                }
            }
        }

        //---------------------------------------------------//

        /// <summary>
        /// Checks the regular expression for a match with the input string.<para/>
        /// Beginning with 'startIndex' all placeholders are matched against the substring.
        /// The matches are put into a new string[].
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="searchPattern">'§' as placeholder. e.g. "abc §x§-s" would match for "abc 1x2-s".</param>
        /// <param name="startIndex"></param>
        /// <param name="maximumResults">Max allowed result count. (>= 1)</param>
        /// <returns>A collection of results. The results are ordered from the first to the last match.</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public static ReadOnlyCollection<string[]> GetMatches(string inputString, string searchPattern, int startIndex = 0, int maximumResults = int.MaxValue, char placeholder = '§')
        {
            if (string.IsNullOrEmpty(inputString)) { throw new ArgumentNullException(nameof(inputString)); }
            if (string.IsNullOrEmpty(searchPattern)) { throw new ArgumentNullException(nameof(searchPattern)); }
            if (maximumResults < 1) { throw new ArgumentOutOfRangeException(nameof(maximumResults)); }
            if (startIndex < 0) { throw new ArgumentOutOfRangeException(nameof(startIndex)); }
            if (startIndex >= inputString.Length) { throw new ArgumentOutOfRangeException(nameof(startIndex), "Index is greater than length of 'inputString'."); }

            // Applies the same placeholder rules as the constructor, since the pattern is built
            // the same way below.
            if (searchPattern.StartsWith($"{placeholder}", StringComparison.Ordinal)) { throw new Exception("The pattern may nat start with a placeholder."); }
            if (new List<char>(PlaceholderInvalidChars.ToCharArray()).Contains(placeholder)) { throw new ArgumentException("The placeholder is a invalid char."); }

            // Captured values come from the substring. Text before startIndex cannot take part in
            // any match.
            string input = inputString.Substring(startIndex);
            List<string[]> list = new List<string[]>();
            string pattern = BuildPattern(searchPattern, placeholder, out int groupCount);
            // Built per call without RegexOptions.Compiled, because this regex is not reused after
            // the call.
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline);
            // Unlike the instance methods, there is no MaxMatchCount here. int.MaxValue simply
            // means no limit.
            if (maximumResults == int.MaxValue)
            {
                Match match = regex.Match(input);
                while (match.Success)
                {
                    string[] array = new string[groupCount];
                    for (int i = 0; i < groupCount; i++) { array[i] = match.Groups[i + 1].Value; }

                    list.Add(array);
                    match = match.NextMatch();
                }
                return list.AsReadOnly();
            }
            else
            {
                Match match = regex.Match(input);
                for (int j = 0; match.Success && j < maximumResults; match = match.NextMatch(), j++)
                {
                    string[] array = new string[groupCount];
                    for (int i = 0; i < groupCount; i++) { array[i] = match.Groups[i + 1].Value; }
                    list.Add(array);
                }                  
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// Enumerate the matches.
        /// </summary>
        /// <param name="inputString"></param>
        /// <param name="searchPattern">'§' as placeholder. e.g. "abc §x§-s" would match for "abc 1x2-s".</param>
        /// <param name="startIndex"></param>
        /// <param name="maximumResults"></param>
        /// <returns>A collection of results. The results are ordered from the first to the last match.</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        /// <exception cref="Exception"/>
        public static IEnumerable<string[]> EnumerateMatches(string inputString, string searchPattern, int startIndex = 0, int maximumResults = int.MaxValue, char placeholder = '§')
        {
            // EnumerateMatches is an iterator, so argument checks and pattern building are
            // deferred until the first MoveNext.
            if (string.IsNullOrEmpty(inputString)) { throw new ArgumentNullException(nameof(inputString)); }
            if (string.IsNullOrEmpty(searchPattern)) { throw new ArgumentNullException(nameof(searchPattern)); }
            if (maximumResults < 1) { throw new ArgumentOutOfRangeException(nameof(maximumResults)); }
            if (startIndex < 0) { throw new ArgumentOutOfRangeException(nameof(startIndex)); }
            if (startIndex >= inputString.Length) { throw new ArgumentOutOfRangeException(nameof(startIndex), "Index is greater than length of 'inputString'."); }

            if (searchPattern.StartsWith($"{placeholder}", StringComparison.Ordinal)) { throw new Exception("The pattern may not start with a placeholder."); }
            if (new List<char>(PlaceholderInvalidChars.ToCharArray()).Contains(placeholder)) { throw new ArgumentException("The placeholder is a invalid char."); }

            string input = inputString.Substring(startIndex);
            string pattern = BuildPattern(searchPattern, placeholder, out int groupCount);
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline);
            if (maximumResults == int.MaxValue)
            {
                Match m = regex.Match(input);
                while (m.Success)
                {
                    string[] arrResult = new string[groupCount];
                    for (int i = 0; i < groupCount; i++) { arrResult[i] = m.Groups[i + 1].Value; }
                    yield return arrResult;
                    m = m.NextMatch();
                }
            }
            else
            {
                Match m = regex.Match(input);
                for (int i = 0; m.Success && i < maximumResults; i++)
                {
                    string[] arrResult = new string[groupCount];
                    for (int j = 0; j < groupCount; j++) { arrResult[j] = m.Groups[j + 1].Value; }
                    yield return arrResult;
                    m = m.NextMatch();
                }
            }
        }

        /// <summary>
        /// The regular expression for a search pattern, with the number of its placeholders.
        /// </summary>
        private static string BuildPattern(string searchPattern, char placeholder, out int groupCount)
        {
            groupCount = 0;
            int startIndex = 0;
            int placeholderIndex;
            string pattern = "";
            // Example "abc §x§-s": "abc " is escaped to "abc\s", then "§x" gives (?<1>[^x]*), then
            // "x§-" gives "x" and (?<2>[^-]*), and "-s" is the remainder.
            while ((placeholderIndex = searchPattern.IndexOf(placeholder, startIndex)) > -1)
            {
                pattern += ReplaceChars(searchPattern.Substring(startIndex, placeholderIndex - startIndex));
                // The character after the placeholder bounds the group, which captures everything
                // up to it.
                ++placeholderIndex;
                // A placeholder at the end of the pattern has no bounding character and captures
                // the rest of the input.
                pattern += placeholderIndex < searchPattern.Length ? string.Format(CultureInfo.InvariantCulture, "(?<{0}>[^{1}]*)", (++groupCount).ToString(), ReplaceChars(new string(new char[1] { searchPattern[placeholderIndex] }))) : string.Format(CultureInfo.InvariantCulture, "(?<{0}>.*)", (++groupCount).ToString());
                // startIndex points at the bounding character, not past it. That character is
                // therefore also emitted as a literal on the next pass, and the match must contain
                // it.
                startIndex = placeholderIndex;
            }
            if (startIndex < searchPattern.Length) { pattern += ReplaceChars(searchPattern.Substring(startIndex)); }
            // Result for "Price: § Euro": \w*Price:\s(?<1>[^\s]*)\sEuro\w*
            return string.Format(CultureInfo.InvariantCulture, "{1}{0}{1}", pattern, AnyString);
        }

        //Clear chars from the pattern.
        private static string ReplaceChars(string patternString)
        {
            string text = "";
            // Escapes the characters that are regex metacharacters, and turns a space into \s. The
            // result is also used inside the [^...] class for the bounding character.
            foreach (char c in patternString.ToCharArray())
            {
                switch (c)
                {
                    case '?':
                        text += @"\?";
                        continue;
                    case '*':
                        text += @"\*";
                        continue;
                    case '"':
                        text += DoubleQuotes;
                        continue;
                    case '\'':
                        text += SingleQuotes;
                        continue;
                    case '.':
                        text += Dot;
                        continue;
                    case ' ':
                        text += SpaceChar;
                        continue;
                    case '^':
                        text += Akzent;
                        continue;
                    case '$':
                        text += Dollar;
                        continue;
                    case '[':
                        text += BracketsOpenBox;
                        continue;
                    case ']':
                        text += BracketsCloseBox;
                        continue;
                    case '(':
                        text += BracketsOpen;
                        continue;
                    case ')':
                        text += BracketsClose;
                        continue;
                    case '+':
                    case '|':
                    case '{':
                    case '\\':
                        text += @"\" + c;
                        continue;
                    // These characters pass through unchanged, exactly like the default case.
                    case '!':
                    case '#':
                    case '%':
                    case '&':
                    case ',':
                    case '-':
                        break;
                    default:
                        break;
                }
                // Only reached through break. Escaped characters leave the loop iteration with
                // continue.
                text += c.ToString();
            }
            return text;
        }
    }
}
