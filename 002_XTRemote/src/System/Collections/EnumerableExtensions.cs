/*
 * Extension methods over sequences: null filtering, minimum and maximum by a selected key,
 * containment and intersection tests, multiset equality, building arrays or sequences from a head
 * item plus mixed single items and sub-sequences, subsequence search, permutations, and wrappers
 * that turn sequences, observable collections and dictionaries into observable or read-only views.
 * ToObservableCollection and AsReadOnly(ObservableCollection) return private subclasses of the
 * framework types. Through EventHelper, these read the base class's non-public event delegate
 * field with a compiled expression and call each handler from a snapshot array, passing the
 * wrapper as sender. CombineObservables wraps every source in an ObservableEnumerable, which
 * re-raises changes with itself as sender. It feeds those wrappers into a
 * CompositeObservableCollection that mirrors adds, removes, replaces, moves and resets into one
 * merged list, and exposes that list read-only.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace System.Collections
{
    /// <summary>
    /// Methods written with yield return run no code until the result is first enumerated, so their
    /// argument checks throw only then, not at the call; the others check eagerly.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Keeps only the non-null items of the enumerable.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> NonNull<T>(this IEnumerable<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Order is kept; when T is a non-nullable value type the test is always true and every
            // item passes.
            foreach (var item in value)
                if (item != null)
                    yield return item;
        }

        /// <summary>
        /// Determines whether the enumeration contains no elements that satisfy a condition.
        /// </summary>
        /// <remarks>
        /// Result for predicate == null is the negation of Enumerable.Any().
        /// </remarks>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static bool None<T>(this IEnumerable<T> value, Func<T, bool> predicate = null)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A null predicate reduces to an emptiness test; otherwise Any stops at the first
            // match, so [1,2,3] with x > 2 returns false once 3 is reached.
            return predicate == null ? !value.Any() : !value.Any(predicate);
        }

        /// <summary>
        /// Returns the minimum element according to the given selector.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static TSource MinItem<TSource, TResult>(this IEnumerable<TSource> value, Func<TSource, TResult> selector) where TResult : IComparable
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (selector == null)
                throw new ArgumentNullException(nameof(selector));

            // The hasItem flag, not a comparison with default, decides the first baseline, since a
            // default such as 0 could be smaller than every real key.
            var minResult = default(TResult);
            var minItem = default(TSource);
            var hasItem = false;

            foreach (var item in value)
            {
                var result = selector(item);

                // Strict less-than keeps the earliest of equal keys: keys 3, 1, 1 return the
                // second item.
                if (!hasItem || result.CompareTo(minResult) < 0)
                {
                    hasItem = true;
                    minResult = result;
                    minItem = item;
                }
            }

            // An empty input throws instead of returning default, so a default item is never
            // mistaken for a real minimum.
            if (!hasItem)
                throw new ArgumentException("The enumeration is empty.", nameof(value));

            return minItem;
        }

        /// <summary>
        /// Returns the minimum element according to the given comparer and selector.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static TSource MinItem<TSource, TResult>(this IEnumerable<TSource> value, Func<TSource, TResult> selector, IComparer<TResult> comparer)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (selector == null)
                throw new ArgumentNullException(nameof(selector));

            if (comparer == null)
                throw new ArgumentNullException(nameof(comparer));

            // Same scan as the IComparable overload, with the ordering taken from comparer instead
            // of the keys themselves.
            var minResult = default(TResult);
            var minItem = default(TSource);
            var hasItem = false;

            foreach (var item in value)
            {
                var result = selector(item);
                // Ties keep the earliest item here too, because only a negative comparer result
                // replaces the current minimum.
                if (!hasItem || comparer.Compare(result, minResult) < 0)
                {
                    hasItem = true;
                    minResult = result;
                    minItem = item;
                }
            }

            if (!hasItem)
                throw new ArgumentException("The enumeration is empty.", nameof(value));

            return minItem;
        }

        /// <summary>
        /// Returns the maximum element according to the given selector.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static TSource MaxItem<TSource, TResult>(this IEnumerable<TSource> value, Func<TSource, TResult> selector) where TResult : IComparable
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (selector == null)
                throw new ArgumentNullException(nameof(selector));

            // hasItem makes the first item the baseline whatever its key, so negative keys still
            // work.
            var maxResult = default(TResult);
            var maxItem = default(TSource);
            var hasItem = false;

            foreach (var item in value)
            {
                var result = selector(item);

                // Strict greater-than keeps the earliest of equal keys: keys 2, 5, 5 return the
                // second item.
                if (!hasItem || result.CompareTo(maxResult) > 0)
                {
                    hasItem = true;
                    maxResult = result;
                    maxItem = item;
                }
            }

            // Empty input throws ArgumentException naming value.
            if (!hasItem)
                throw new ArgumentException("The enumeration is empty.", nameof(value));

            return maxItem;
        }

        /// <summary>
        /// Returns the maximum element according to the given comparer and selector.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static TSource MaxItem<TSource, TResult>(this IEnumerable<TSource> value, Func<TSource, TResult> selector, IComparer<TResult> comparer)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (selector == null)
                throw new ArgumentNullException(nameof(selector));

            if (comparer == null)
                throw new ArgumentNullException(nameof(comparer));

            // Maximum counterpart of the comparer overload of MinItem.
            var maxResult = default(TResult);
            var maxItem = default(TSource);
            var hasItem = false;

            foreach (var item in value)
            {
                var result = selector(item);
                // Only a positive comparer result replaces the current maximum, so the first of
                // equal keys wins.
                if (!hasItem || comparer.Compare(result, maxResult) > 0)
                {
                    hasItem = true;
                    maxResult = result;
                    maxItem = item;
                }
            }

            if (!hasItem)
                throw new ArgumentException("The enumeration is empty.", nameof(value));

            return maxItem;
        }

        /// <summary>
        /// Determines whether the enumeration contains any of the specified elements.
        /// </summary>
        /// <remarks>
        /// Returns false if enumeration is null or empty.
        /// </remarks>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static bool ContainsAny<TSource>(this IEnumerable<TSource> value, IEnumerable<TSource> enumeration)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A null or empty enumeration gives false without touching value; each candidate
            // triggers a fresh Contains scan of value, and the loop stops at the first hit.
            if (enumeration != null && enumeration.Any())
                foreach (var item in enumeration)
                    if (value.Contains(item))
                        return true;
            return false;
        }

        /// <summary>
        /// Determines whether the enumeration contains any of the specified elements.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static bool ContainsAny<TSource>(this IEnumerable<TSource> value, params TSource[] elements)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (elements == null)
                throw new ArgumentNullException(nameof(elements));

            // Calling with no extra arguments passes an empty array, which gives false.
            if (elements.Any())
                foreach (var element in elements)
                    if (value.Contains(element))
                        return true;
            return false;
        }

        /// <summary>
        /// Returns the first element contained within the specified enumeration, or a default value if no element matching the criteria is found.
        /// </summary>
        [DebuggerStepThrough]
        public static TSource FirstOf<TSource>(this IEnumerable<TSource> value, IEnumerable<TSource> enumeration)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // The result follows value's order, not enumeration's: value [3,1,2] with enumeration
            // [2,1] returns 1. No match also returns default, which cannot be told apart from a
            // matching default element.
            return enumeration != null && enumeration.Any() ? value.FirstOrDefault(n => enumeration.Contains(n)) : default;
        }

        /// <summary>
        /// Produces the set intersection of all items of two enumerations by using Contains, returning all present reference items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> Join<T>(this IEnumerable<T> value, IEnumerable<T> enumeration)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (enumeration == null)
                throw new ArgumentNullException(nameof(enumeration));

            // Lazy and order-keeping; duplicates in value survive, so [1,1,2] joined with [1]
            // yields 1, 1. enumeration is scanned again for every item.
            foreach (var item in value)
                if (enumeration.Contains(item))
                    yield return item;
        }

        /// <summary>
        /// Produces the set intersection of all items of two enumerations by using Contains, returning all present reference items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> Join<T>(this IEnumerable<T> value, IEnumerable<T> enumeration, EqualityComparer<T> comparer)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (enumeration == null)
                throw new ArgumentNullException(nameof(enumeration));

            if (comparer == null)
                throw new ArgumentNullException(nameof(comparer));

            // Same as the overload above, with equality decided by comparer.
            foreach (var item in value)
                if (enumeration.Contains(item, comparer))
                    yield return item;
        }

        /// <summary>
        /// Produces the set intersection of all items with those of a collection of keys using the target enumeration's elements as keys, returning items with present keys.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<TSource> JoinBy<TSource, TKey>(this IEnumerable<TSource> value, IEnumerable<TKey> enumeration, Func<TSource, TKey> keySelector)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (enumeration == null)
                throw new ArgumentNullException(nameof(enumeration));

            if (keySelector == null)
                throw new ArgumentNullException(nameof(keySelector));

            // keySelector runs once per item and its key is looked up in enumeration with default
            // equality: items with ids 1, 2, 3 and keys [2,3] yield the last two.
            foreach (var item in value)
                if (enumeration.Contains(keySelector(item)))
                    yield return item;
        }

        /// <summary>
        /// Returns all items from all enumerations or sub-enumerations of the input enumeration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> SelectAll<T>(this IEnumerable<IEnumerable<T>> values)
        {
            if (values == null)
                throw new ArgumentNullException(nameof(values));

            // Flattens exactly one level in order; a null inner sequence throws
            // NullReferenceException when it is reached.
            foreach (var value in values)
                foreach (var item in value)
                    yield return item;
        }

        /// <summary>
        /// Determines whether two collections contain the exact same items (unsorted).
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static bool CollectionsEquals<T>(this IEnumerable<T> value, IEnumerable<T> enumeration)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (enumeration == null)
                throw new ArgumentNullException(nameof(enumeration));

            // Works on a copy so value is untouched; each item of enumeration must remove one
            // equal item. For [1,1,2] against [1,2,2], removing 1 and 2 leaves [1], the second 2
            // finds nothing, and the result is false.
            var list = new List<T>(value);
            foreach (var item in enumeration)
                if (!list.Remove(item))
                    return false;

            // Leftover items mean value held more, e.g. [1,2] against [1] is false.
            return list.Count == 0;
        }

        /// <summary>
        /// Creates a new array that contains the item, as well as the additional items or sub-enumerations.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static T[] ArrayWith<T>(this T value, params object[] more)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (more == null)
                throw new ArgumentNullException(nameof(more));

            // The head item always comes first in the result.
            var newArray = new List<T> { value };
            // Each entry is tested in order: null adds default, an entry of type T is added whole,
            // a sequence of T is expanded, and anything else throws with the position of its first
            // equal entry in more. Because T is tested first, with T as object every entry is
            // added whole; 1.ArrayWith(2, new[] {3, 4}) gives [1,2,3,4].
            foreach (var elem in more)
                if (elem == null)
                    newArray.Add(default);
                else if (elem is T @object)
                    newArray.Add(@object);
                else if (elem is IEnumerable<T> enumerable)
                    newArray.AddRange(enumerable);
                else
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0}: type-mismatch.", more.ToList().IndexOf(elem)));

            return newArray.ToArray();
        }

        /// <summary>
        /// Creates a new array that contains all items of the array, as well as the additional items or sub-arrays.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static T[] ArrayWith<T>(this T[] value, params object[] more)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (more == null)
                throw new ArgumentNullException(nameof(more));

            // Starts from a copy of the array, so value itself is not changed.
            var newArray = new List<T>(value);
            // Here a null entry matches neither pattern and throws, and only arrays of T are
            // expanded, not other sequences: new[] {1}.ArrayWith(2, new[] {3}) gives [1,2,3].
            foreach (var elem in more)
                if (elem is T t)
                    newArray.Add(t);
                else if (elem is T[] ts)
                    newArray.AddRange(ts);
                else
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0}: type-mismatch.", more.ToList().IndexOf(elem)));

            return newArray.ToArray();
        }

        /// <summary>
        /// Returns a new enumeration with leaving out all parameter items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> Except<T>(this IEnumerable<T> value, params T[] exceptions)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (exceptions == null)
                throw new ArgumentNullException(nameof(exceptions));

            // Lazy and order-keeping with default equality: [1,2,3,2] without 2 yields 1, 3.
            foreach (var item in value)
                if (!exceptions.Contains(item))
                    yield return item;
        }

        /// <summary>
        /// Returns a new enumeration with leaving out all items of the parameter enumerations.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> Except<T>(this IEnumerable<T> value, params IEnumerable<T>[] exceptions)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (exceptions == null)
                throw new ArgumentNullException(nameof(exceptions));

            // SelectAll flattens the exception sequences and Distinct drops repeats, but the query
            // stays deferred and is run again for each item of value.
            IEnumerable<T> combinedExceptions = exceptions.SelectAll().Distinct();
            foreach (var item in value)
                if (!combinedExceptions.Contains(item))
                    yield return item;
        }

        /// <summary>
        /// Returns a single item followed by a variable set of items or sub-enumerations.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> EnumerateWith<T>(this T value, params object[] more)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (more == null)
                throw new ArgumentNullException(nameof(more));

            // value is produced before more is examined.
            yield return value;
            // A null entry throws only when it is reached, after the earlier items have been
            // yielded; an entry that is a T is yielded whole even if it is also a sequence.
            foreach (var elem in more)
                if (elem == null)
                    throw new ArgumentException("One of the additional elements is null.", nameof(more));
                else if (elem is T ts)
                    yield return ts;
                else if (elem is IEnumerable<T> enumerable)
                    foreach (var item in enumerable)
                        yield return item;
                else
                    throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0}: type-mismatch.", more.ToList().IndexOf(elem)));
        }

        /// <summary>
        /// Returns an enumeration followed by a variable set of single items or sub-enumerations.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T> EnumerateWith<T>(this IEnumerable<T> value, params object[] more)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (more == null)
                throw new ArgumentNullException(nameof(more));

            foreach (var item in value)
                yield return item;
            // Unlike the single-item overload, null entries are skipped here: [1,2] with 3 and
            // [4,5] yields 1, 2, 3, 4, 5.
            foreach (var elem in more)
                if (elem != null)
                    if (elem is T ts)
                        yield return ts;
                    else if (elem is IEnumerable<T> enumerable)
                        foreach (var item in enumerable)
                            yield return item;
                    else
                        throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Argument {0}: type-mismatch.", more.ToList().IndexOf(elem)));
        }

        /// <summary>
        /// Filters the elements of the enumeration by the type specified by the parameter.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<object> OfType<T>(this IEnumerable<T> value, Type type)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Binds Enumerable.OfType to the runtime type and invokes it, so the filter is picked
            // at run time. The result is cast to IEnumerable of object, which holds for reference
            // types; for a value type such as int the cast yields null.
            return typeof(Enumerable).GetMethod(@"OfType")?.MakeGenericMethod(type).Invoke(null, new object[] { value }) as IEnumerable<object>;
        }

        /// <summary>
        /// Returns a task that awaits the completion of all tasks produced by a selector function from each enumerable item.
        /// </summary>
        [DebuggerStepThrough]
        public static Task ForEachAsync<T>(this IEnumerable<T> value, Func<T, Task> action)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (action == null)
                throw new ArgumentNullException(nameof(action));

            // Select is lazy, but WhenAll enumerates it at once, so action is called for every
            // item before anything is awaited and the tasks run concurrently. The returned task
            // completes when all of them do and carries every failure.
            return Task.WhenAll(value.Select(action));
        }

        /// <summary>
        /// Returns a randomly selected item of the input enumeration, or default if it's empty.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static T Random<T>(this IEnumerable<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Count and ElementAt each walk value, so it is enumerated twice and must yield the
            // same items both times.
            var count = value.Count();
            // Next(count) picks an index from 0 to count - 1 with a new Random per call; one item
            // returns First directly and none returns default.
            return count > 0 ? count == 1 ? value.First() : value.ElementAt(new Random().Next(count)) : default;
        }

        /// <summary>
        /// Returns the starting index of the first occurrence of the input sequence within the input enumeration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        [DebuggerStepThrough]
        public static int IndexOfSequence<T>(this IEnumerable<T> value, IEnumerable<T> sequence, int startIndex = 0)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (sequence == null)
                throw new ArgumentNullException(nameof(sequence));

            if (startIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(startIndex), "Index < 0");

            // Both inputs are counted first. For value [1,2,3,1,2], sequence [1,2] and startIndex
            // 1, maxIndex is 3; positions 1 and 2 fail and 3 matches.
            var sequenceLength = sequence.Count();
            var maxIndex = value.Count() - sequenceLength;

            // Also covers a sequence longer than value, where maxIndex is negative.
            if (startIndex > maxIndex)
                return -1;

            // Each candidate position re-enumerates value from the start through Skip. An empty
            // sequence matches at startIndex itself.
            for (var i = startIndex; i <= maxIndex; i++)
                if (value.Skip(i).Take(sequenceLength).SequenceEqual(sequence))
                    return i;

            return -1;
        }

        /// <summary>
        /// Returns the starting index of the first occurrence of the input sequence within the input enumeration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static int IndexOfSequence<T>(this IEnumerable<T> value, params T[] sequence)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            if (sequence == null)
                throw new ArgumentNullException(nameof(sequence));

            // Same search from index 0. A longer sequence makes maxIndex negative so the loop
            // never runs; with no extra arguments sequence is empty and the result is 0.
            for (int i = 0, maxIndex = value.Count() - sequence.Length; i <= maxIndex; i++)
                if (value.Skip(i).Take(sequence.Length).SequenceEqual(sequence))
                    return i;

            return -1;
        }

        /// <summary>
        /// Creates an enumeration of all permutations from the source string.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<string> Permutate(this string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A string is a char sequence, so each permutation arrives as a char array and becomes
            // a new string: "ab" gives "ab" then "ba".
            return value.AsEnumerable().Permutate().Select(a => new string(a));
        }

        /// <summary>
        /// Creates an enumeration of all permutations from the source enumeration.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IEnumerable<T[]> Permutate<T>(this IEnumerable<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Starts the recursion with an empty prefix; results are produced lazily as the outer
            // SelectMany is enumerated.
            return Permutate(value, Enumerable.Empty<T>());
        }

        /// <summary>
        /// Merges value and every entry of collections into one read-only observable list that
        /// follows their later changes. Items appear in argument order, value first, and every
        /// source must implement INotifyCollectionChanged.
        /// </summary>
        [DebuggerStepThrough]
        public static ReadOnlyObservableCollection<T> CombineObservables<T>(this IEnumerable<T> value, params IEnumerable<T>[] collections)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Only value is checked here; the remaining sources are checked while the loop below
            // wraps them.
            if (!(value is INotifyCollectionChanged))
                throw new ArgumentException(@"The collection isn't observable (INotifyCollectionChanged).", nameof(value));

            if (collections == null)
                throw new ArgumentNullException(nameof(collections));

            IList<ObservableEnumerable<T>> collectionsList = new List<ObservableEnumerable<T>>();
            // The typed EnumerateWith call yields value and then each array entry as its own item;
            // a null entry makes EnumerateWith throw ArgumentException.
            foreach (var collection in EnumerateWith<IEnumerable<T>>(value, collections))
                if (collection != null)
                    if (collection is INotifyCollectionChanged notifyCollectionChanged)
                        collectionsList.Add(new ObservableEnumerable<T>(collection, notifyCollectionChanged));
                    else
                        throw new ArgumentException(@"At least one of the colection items isn't observable (INotifyCollectionChanged).", nameof(collections));

            // AsReadOnly resolves to the ObservableCollection overload, so the result is a live
            // read-only wrapper around the merged list.
            return new CompositeObservableCollection<T>(collectionsList).AsReadOnly();
        }

        /// <summary>
        /// Creates a new ObservableCollection that contains an enumeration of items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Copies the items once; later changes to value are not seen, but edits to the
            // returned collection raise notifications through snapshot dispatch.
            return new ThreadSafeObservableCollection<T>(value);
        }

        /// <summary>
        /// Creates a new ReadOnlyCollection that contains an enumeration of items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static ReadOnlyCollection<T> AsReadOnly<T>(this IEnumerable<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // ToImmutableList copies the items, so this is a fixed snapshot: a list [1,2] that
            // later gains 3 still shows only 1 and 2 here.
            return new ReadOnlyCollection<T>(value.ToImmutableList());
        }

        /// <summary>
        /// Creates a new ReadOnlyObservableCollection that contains an enumeration of items.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static ReadOnlyObservableCollection<T> AsReadOnly<T>(this ObservableCollection<T> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // Wraps the collection live, unlike the IEnumerable overload, which copies.
            return new ThreadSafeReadOnlyObservableCollection<T>(value);
        }

        /// <summary>
        /// Creates a new IReadOnlyCollection that wraps a given ICollection.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static IReadOnlyCollection<T> AsReadOnly<TCollection, T>(this TCollection value) where TCollection : class, ICollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // T cannot be inferred from TCollection, so callers must name both type arguments,
            // e.g. AsReadOnly<TList, int>(list).
            return new ThreadSafeGenericReadOnlyObservableCollection<TCollection, T>(value);
        }

        /// <summary>
        /// Creates a new ReadOnlyDictionary that wraps the given dictionary.
        /// </summary>
        /// <exception cref="ArgumentNullException"></exception>
        [DebuggerStepThrough]
        public static ReadOnlyDictionary<T1, T2> AsReadOnly<T1, T2>(this IDictionary<T1, T2> value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            // A live view: later changes to value show through it.
            return new ReadOnlyDictionary<T1, T2>(value);
        }

        /// <summary>
        /// Each item of remainder is moved in turn onto the end of prefix and the rest is permuted,
        /// so n items give n! arrays; for [a,b,c] the first results are abc, acb, then bac.
        /// </summary>
        private static IEnumerable<T[]> Permutate<T>(IEnumerable<T> remainder, IEnumerable<T> prefix)
        {
            // An empty remainder means prefix is a complete permutation; for empty input this
            // yields one empty array.
            if (remainder.None())
                return new[] { prefix.ToArray() };

            // ToArray materializes the shortened remainder so deeper levels work on a fixed array.
            // Equal items are not merged, so "aa" gives two identical strings.
            return remainder.SelectMany((item, index) => Permutate(remainder.Take(index).Concat(remainder.Skip(index + 1)).ToArray(), prefix.Append(item)));
        }

        #region private class "ThreadSafeObservableCollection"

        /// <summary>
        /// An ObservableCollection whose notifications are dispatched from a snapshot of the base
        /// class's own handler field; interface subscriptions pass through the explicit accessors
        /// below to the inherited events.
        /// </summary>
        private sealed class ThreadSafeObservableCollection<T> : ObservableCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
        {
            /// <summary>
            /// Static, so the field lookup and expression compilation in EventHelper run once per
            /// closed type and are shared by all instances of that type.
            /// </summary>
            private static readonly EventHelper<ObservableCollection<T>, NotifyCollectionChangedEventHandler> CollectionChangedHelper;
            private static readonly EventHelper<ObservableCollection<T>, PropertyChangedEventHandler> PropertyChangedHelper;

            /// <summary>
            /// Adjusted atomically with Interlocked on each interface add and remove.
            /// </summary>
            private int collectionChangedCallbackCount;
            private int propertyChangedCallbackCount;

            /// <summary>
            /// If either field lookup fails, this static constructor's exception surfaces as a
            /// TypeInitializationException on first use of the type.
            /// </summary>
            static ThreadSafeObservableCollection()
            {
                // The field is searched on ObservableCollection of T, the TOwnerClass, not on this
                // subclass.
                CollectionChangedHelper = new EventHelper<ObservableCollection<T>, NotifyCollectionChangedEventHandler>("CollectionChanged");
                PropertyChangedHelper = new EventHelper<ObservableCollection<T>, PropertyChangedEventHandler>(nameof(PropertyChanged));
            }

            event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
            {
                // Handlers added through the interface land on the inherited event, so they are
                // stored in the base field that OnCollectionChanged reads.
                add { CollectionChanged += value; _ = Interlocked.Increment(ref collectionChangedCallbackCount); }
                remove { CollectionChanged -= value; _ = Interlocked.Decrement(ref collectionChangedCallbackCount); }
            }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { PropertyChanged += value; _ = Interlocked.Increment(ref propertyChangedCallbackCount); }
                remove { PropertyChanged -= value; _ = Interlocked.Decrement(ref propertyChangedCallbackCount); }
            }

            /// <summary>
            /// The base constructor copies the initial items.
            /// </summary>
            internal ThreadSafeObservableCollection(IEnumerable<T> initial) : base(initial)
            {
            }

            /// <summary>
            /// Replaces the base raising logic. The handler list is copied to an array before any
            /// call, so a handler that subscribes or unsubscribes during dispatch only affects
            /// later raises. Every handler receives this collection as sender.
            /// </summary>
            protected sealed override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                foreach (var handler in CollectionChangedHelper.GetInvocationList(this).ToArray())
                    handler(this, e);
            }

            /// <summary>
            /// Property notifications use the same snapshot dispatch.
            /// </summary>
            protected sealed override void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                foreach (var handler in PropertyChangedHelper.GetInvocationList(this).ToArray())
                    handler(this, e);
            }
        }

        #endregion

        #region private class "ThreadSafeReadOnlyObservableCollection"

        /// <summary>
        /// Read-only counterpart of ThreadSafeObservableCollection; its base class forwards the
        /// wrapped list's changes through the overrides below.
        /// </summary>
        private sealed class ThreadSafeReadOnlyObservableCollection<T> : ReadOnlyObservableCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
        {
            /// <summary>
            /// Looked up on ReadOnlyObservableCollection of T, once per closed type.
            /// </summary>
            private static readonly EventHelper<ReadOnlyObservableCollection<T>, NotifyCollectionChangedEventHandler> CollectionChangedHelper;
            private static readonly EventHelper<ReadOnlyObservableCollection<T>, PropertyChangedEventHandler> PropertyChangedHelper;

            private int collectionChangedCallbackCount;
            private int propertyChangedCallbackCount;

            static ThreadSafeReadOnlyObservableCollection()
            {
                // A failed lookup here also surfaces as a TypeInitializationException on first
                // use.
                CollectionChangedHelper = new EventHelper<ReadOnlyObservableCollection<T>, NotifyCollectionChangedEventHandler>("CollectionChanged");
                PropertyChangedHelper = new EventHelper<ReadOnlyObservableCollection<T>, PropertyChangedEventHandler>(nameof(PropertyChanged));
            }

            event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
            {
                // Forwards interface subscriptions to the inherited event so OnCollectionChanged
                // can find them in the base field.
                add { CollectionChanged += value; _ = Interlocked.Increment(ref collectionChangedCallbackCount); }
                remove { CollectionChanged -= value; _ = Interlocked.Decrement(ref collectionChangedCallbackCount); }
            }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { PropertyChanged += value; _ = Interlocked.Increment(ref propertyChangedCallbackCount); }
                remove { PropertyChanged -= value; _ = Interlocked.Decrement(ref propertyChangedCallbackCount); }
            }

            /// <summary>
            /// No copy is made; the view reflects the list as it changes.
            /// </summary>
            internal ThreadSafeReadOnlyObservableCollection(ObservableCollection<T> list) : base(list)
            {
            }

            /// <summary>
            /// Snapshot dispatch with the read-only wrapper as sender.
            /// </summary>
            protected sealed override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                foreach (var handler in CollectionChangedHelper.GetInvocationList(this).ToArray())
                    handler(this, e);
            }

            /// <summary>
            /// Same snapshot dispatch for property notifications.
            /// </summary>
            protected sealed override void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                foreach (var handler in PropertyChangedHelper.GetInvocationList(this).ToArray())
                    handler(this, e);
            }
        }

        #endregion

        #region private class "ThreadSafeGenericReadOnlyObservableCollection<C, T>"

        /// <summary>
        /// Read-only view over any collection that raises both kinds of notification. It exposes
        /// only Count and enumeration, and forwards each change event of the wrapped collection
        /// with itself as sender.
        /// </summary>
        private sealed class ThreadSafeGenericReadOnlyObservableCollection<C, T> : IReadOnlyCollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
                                                                                         where C : class, ICollection<T>, INotifyCollectionChanged, INotifyPropertyChanged
        {
            /// <summary>
            /// Live reference: Count and enumeration always read the current state of this
            /// collection.
            /// </summary>
            private readonly C instance;

            private event NotifyCollectionChangedEventHandler CollectionChanged;
            private event PropertyChangedEventHandler PropertyChanged;

            event NotifyCollectionChangedEventHandler INotifyCollectionChanged.CollectionChanged
            {
                add { CollectionChanged += value; }
                remove { CollectionChanged -= value; }
            }

            event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
            {
                add { PropertyChanged += value; }
                remove { PropertyChanged -= value; }
            }

            public int Count => instance.Count;

            /// <summary>
            /// After these subscriptions the wrapped collection's handler lists reference this
            /// wrapper, so the wrapper stays reachable as long as the collection is; it never
            /// unsubscribes.
            /// </summary>
            internal ThreadSafeGenericReadOnlyObservableCollection(C collection)
            {
                instance = collection;
                collection.CollectionChanged += OnCollectionChanged;
                collection.PropertyChanged   += OnPropertyChanged;
            }

            private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Reading the event into a local first means a handler removed between the null
                // test and the loop cannot leave the loop acting on null.
                var handler = CollectionChanged;
                if (handler != null)
                    foreach (var singlecastHandler in handler.GetInvocationList().OfType<NotifyCollectionChangedEventHandler>())
                        singlecastHandler(this, e);
            }

            private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Same local copy pattern for property notifications.
                var handler = PropertyChanged;
                if (handler != null)
                    foreach (var singlecastHandler in handler.GetInvocationList().OfType<PropertyChangedEventHandler>())
                        singlecastHandler(this, e);
            }

            /// <summary>
            /// Enumerates the wrapped collection live, so changing it during enumeration follows
            /// that collection's own rules.
            /// </summary>
            public IEnumerator<T> GetEnumerator() => instance.AsEnumerable().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        #endregion

        #region private class "CompositeObservableCollection"

        /// <summary>
        /// Flat ObservableCollection holding the items of several sub-collections back to back in
        /// their given order. Each sub-collection's change is translated into the matching edit
        /// here, which then raises this collection's own notifications.
        /// </summary>
        private sealed class CompositeObservableCollection<T> : ObservableCollection<T>
        {
            /// <summary>
            /// Fixed order of the sub-collections; FindStartIndex relies on it to find where each
            /// one's range begins.
            /// </summary>
            private readonly ReadOnlyCollection<ObservableEnumerable<T>> collections;

            internal CompositeObservableCollection(IEnumerable<ObservableEnumerable<T>> subCollections)
            {
                // AsReadOnly copies the wrappers into an immutable list, so later changes to the
                // passed sequence do not change which sub-collections are tracked.
                collections = subCollections.AsReadOnly();
                foreach (var collection in collections)
                {
                    // Items are appended before the handler is attached, so the initial fill
                    // raises only this collection's own Add notifications: A [1,2] and B [3] give
                    // 1, 2, 3.
                    AddItems(collection);
                    collection.CollectionChanged += OnSubCollectionChanged;
                }
            }

            private void OnSubCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
            {
                switch (args.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        // New items go to their position inside the sender, counted from the start
                        // of the sender's range in the merged list. A sender that is not one of
                        // the wrapped ObservableEnumerable instances yields -1, and then the items
                        // are appended at the end. Cast keeps null items, which OfType would drop.
                        AddItems(args.NewItems?.Cast<T>() ?? Enumerable.Empty<T>(), FindStartIndex(sender as ObservableEnumerable<T>, args.NewStartingIndex, args.NewItems?.Count ?? 0));
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        // Each old item removes the first equal item anywhere in the merged list;
                        // equal values are not told apart by the sub-collection they came from.
                        RemoveItems(args.OldItems?.Cast<T>() ?? Enumerable.Empty<T>());
                        break;

                    case NotifyCollectionChangedAction.Reset:
                        // A reset carries no item lists, so the whole merged list is cleared and
                        // rebuilt from the current contents of every sub-collection in order, not
                        // only the one that reset.
                        Clear();
                        foreach (var collection in collections)
                            AddItems(collection ?? Enumerable.Empty<T>());
                        break;

                    case NotifyCollectionChangedAction.Replace:
                        if (args.OldItems != null && args.NewItems != null)
                        {
                            // Pairs the i-th old item with the i-th new one and overwrites the
                            // first equal item in the merged list. With A [1] and B [3,2], merged
                            // [1,3,2], replacing 2 by 9 gives [1,3,9].
                            var oldItems = args.OldItems.Cast<T>().ToArray();
                            var newItems = args.NewItems.Cast<T>().ToArray();
                            for (var i = 0; i < args.OldItems.Count; i++)
                            {
                                var index = IndexOf(oldItems[i]);
                                SetItem(index, newItems[i]);
                            }
                        }

                        break;
                    case NotifyCollectionChangedAction.Move:
                        if (sender is ObservableEnumerable<T> enumerable)
                        {
                            // The sender has already moved the item, so it is read at its new
                            // position, and the offset is applied to wherever the first equal item
                            // sits here. Moving from 0 to 2 in B gives offset 2; an item at 5 here
                            // moves to 7.
                            var offset = args.NewStartingIndex - args.OldStartingIndex;
                            var item = enumerable.ElementAt(args.NewStartingIndex);
                            var currentIndex = IndexOf(item);

                            MoveItem(currentIndex, currentIndex + offset);
                        }
                        else
                            throw new ArgumentOutOfRangeException(nameof(args), "Invalid collection type.");

                        break;
                    default:
                        // Any action outside the five handled above is rejected.
                        throw new InvalidOperationException("Invalid action.");
                }
            }

            /// <summary>
            /// Sums the current counts of the sub-collections before the given one and adds the
            /// position of the new items inside it: with A holding 2 and an item inserted at 1 in
            /// B, the result is 2 + 1 = 3. Without a position, the added items are taken to be
            /// the last ones of the given collection, whose count already includes them. The sender
            /// is matched by reference, which works because each ObservableEnumerable raises with
            /// itself as sender.
            /// </summary>
            private int FindStartIndex(ObservableEnumerable<T> collection, int position, int added)
            {
                if (collection != null)
                {
                    var index = 0;
                    foreach (var currentCollection in collections)
                    {
                        if (currentCollection == collection)
                            return index + (position < 0 ? currentCollection.Count() - added : position);
                        index += currentCollection.Count();
                    }
                }

                // -1 tells AddItems to append at the end.
                return -1;
            }

            /// <summary>
            /// A negative startIndex appends. Otherwise items are inserted at consecutive positions
            /// so their order is kept: start 3 with x, y puts x at 3 and y at 4.
            /// </summary>
            private void AddItems(IEnumerable<T> items, int startIndex = -1)
            {
                if (startIndex < 0)
                    foreach (var item in items)
                        Add(item);
                else
                    foreach (var item in items)
                        InsertItem(startIndex++, item);
            }

            private void RemoveItems(IEnumerable<T> items)
            {
                // Each Remove takes out the first equal item and raises its own notification;
                // items that are not found are ignored.
                foreach (var item in items)
                    Remove(item);
            }
        }

        #endregion

        #region private class "ObservableEnumerable"

        /// <summary>
        /// Pairs a sequence with the object that reports its changes, and re-raises those changes
        /// with this wrapper as sender. That lets CompositeObservableCollection find the sender
        /// among its wrappers by reference.
        /// </summary>
        private sealed class ObservableEnumerable<T1> : IEnumerable<T1>, INotifyCollectionChanged
        {
            /// <summary>
            /// Enumerated live each time; no items are copied.
            /// </summary>
            private readonly IEnumerable<T1> items;

            public event NotifyCollectionChangedEventHandler CollectionChanged;

            public IEnumerator<T1> GetEnumerator() => items.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            internal ObservableEnumerable(IEnumerable<T1> enumerable, INotifyCollectionChanged notifyCollectionChanged)
            {
                if (enumerable == null)
                    throw new ArgumentNullException(nameof(enumerable));

                if (notifyCollectionChanged == null)
                    throw new ArgumentNullException(nameof(notifyCollectionChanged));

                items = enumerable;
                // This subscription keeps the wrapper reachable as long as the source is; it is
                // never removed.
                notifyCollectionChanged.CollectionChanged += OnCollectionChanged;
            }

            private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
            {
                // Copying to a local guards the null test against a concurrent unsubscribe; each
                // single-cast handler gets this wrapper as sender.
                var handler = CollectionChanged;
                if (handler != null)
                    foreach (var singlecastHandler in handler.GetInvocationList().OfType<NotifyCollectionChangedEventHandler>())
                        singlecastHandler(this, e);
            }
        }

        #endregion

        #region private class EventHelper<TOwnerClass, TDelegate>

        /// <summary>
        /// Reads a delegate-typed field of TOwnerClass by name through a compiled expression, so a
        /// subclass can list the handlers stored in a non-public field of its base class.
        /// </summary>
        private sealed class EventHelper<TOwnerClass, TDelegate> where TDelegate : Delegate
        {
            /// <summary>
            /// Compiled once in the constructor as owner =&gt; (TDelegate)owner.field.
            /// </summary>
            private readonly Func<TOwnerClass, TDelegate> getter;

            /// <summary>
            /// Hidden from debugger views and designers; it only hands back the compiled getter.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never), Browsable(false), DebuggerHidden]
            private Func<TOwnerClass, TDelegate> Get { [DebuggerStepThrough] get => getter; }

            internal EventHelper(string eventName)
            {
                if (eventName == null)
                    throw new ArgumentNullException(nameof(eventName));

                // Empty names and names with anything but letters and digits, such as underscores
                // or dots, are rejected before any lookup.
                if (eventName.Length == 0 || !eventName.AsEnumerable().All(char.IsLetterOrDigit))
                    throw new ArgumentException("Invalid event name.", nameof(eventName));

                // The field must be found on TOwnerClass; with no match the constructor throws
                // ArgumentException.
                var fi = typeof(TOwnerClass).GetField(eventName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (fi == null)
                    throw new ArgumentException("Event was not found.", nameof(eventName));

                // Builds the field read as an expression tree and compiles it, so each later read
                // is a plain delegate call rather than a reflection lookup.
                var p = Expression.Parameter(typeof(TOwnerClass));
                var convert = Expression.Convert(Expression.Field(p, fi), typeof(TDelegate));
                getter = Expression.Lambda<Func<TOwnerClass, TDelegate>>(convert, p).Compile();
            }

            /// <summary>
            /// Deferred: the field is read on the first MoveNext, so callers wanting a stable
            /// snapshot must materialize the result, as the overrides do with ToArray.
            /// </summary>
            internal IEnumerable<TDelegate> GetInvocationList(TOwnerClass forInstance)
            {
                // A null field means no subscribers and yields nothing; otherwise each single-cast
                // delegate is cast back to TDelegate.
                if (Get(forInstance) is { } handler)
                    foreach (var del in handler.GetInvocationList())
                        yield return (TDelegate)del;
            }
        }
        #endregion
    }
}
