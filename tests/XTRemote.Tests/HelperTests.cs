using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using XTRemote.Collections;
using XTRemote.Server.Kcp;
using Xunit;

namespace XTRemote.Tests
{
    public class HelperTests
    {
        [Fact]
        public void IntermediateCutsBetweenMarkers()
        {
            Assert.Equal("b", "a[b]c".Intermediate("[", "]"));
            // Without an end marker, everything after the start marker is taken.
            Assert.Equal("b]c", "a[b]c".Intermediate("["));
            // When the end marker is missing, true gives the rest of the text and false gives
            // null.
            Assert.Equal("bc", "a[bc".Intermediate("[", "]", true));
            Assert.Null("a[bc".Intermediate("[", "]", false));
            Assert.Null("abc".Intermediate("[", "]"));
            Assert.Equal("0.1.2", "HPGW-MAX 0.1.2".AfterFirst(" "));
            // Matches do not overlap: "aa" in "aaaa" is found at 0 and 2, not at 1.
            Assert.Equal(new[] { 0, 2 }, "aaaa".Indices("aa"));
            // An empty needle matches at every position, the end included: for length 2 that is 0,
            // 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, "ab".Indices(""));
        }

        [Fact]
        public void RegexHelperPlaceholderGivesTheGroups()
        {
            // § marks one captured group; one result array per match, one string per §.
            Assert.Equal(new[] { "15" }, RegexHelper.GetMatches("Price: 15 Euro", "Price: § Euro").Single());
            Assert.Equal(new[] { "1", "2" }, "abc 1x2-s".GetMatches("abc §x§-s").Single());
            Assert.Empty(RegexHelper.GetMatches("Cost: 15 Euro", "Price: § Euro"));
            // Regex syntax in the pattern stands for itself.
            Assert.Equal(new[] { "2" }, RegexHelper.GetMatches("1+2=3", "1+§=").Single());
            Assert.Equal(new[] { "x" }, RegexHelper.GetMatches(@"C:\a\x.txt", @"\a\§.").Single());
            // A placeholder at the end takes the rest of the input.
            Assert.Equal(new[] { "15 Euro" }, new RegexHelper("Price: §").GetResults("Price: 15 Euro").Single());
            Assert.Equal(new[] { "15" }, RegexHelper.GetMatches("Price: 15", "Price: §").Single());
            Assert.Equal(new[] { "15" }, RegexHelper.EnumerateMatches("Price: 15", "Price: §").Single());
        }

        [Fact]
        public void ArrayWithFlattensSequencesAndRefusesOtherTypes()
        {
            // Single items and sequences are flattened in the order given. An item of another
            // element type throws.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ((byte)1).ArrayWith(new byte[] { 2, 3 }, (byte)4));
            Assert.Equal(new[] { "a", "b", "c" }, new[] { "a" }.ArrayWith("b", new[] { "c" }));
            Assert.Throws<ArgumentException>(() => new[] { "a" }.ArrayWith(1));
        }

        [Fact]
        public void CombinedCollectionsKeepTheOrderOfTheirParts()
        {
            var first = new ObservableCollection<string> { "a", "b" };
            var second = new ObservableCollection<string> { "c", "d" };
            // The combined view follows later changes in either part. Positions in the second part
            // come after all of the first.
            ReadOnlyObservableCollection<string> all = first.CombineObservables(second);
            Assert.Equal(new[] { "a", "b", "c", "d" }, all);
            second.Insert(0, "x");
            first.Insert(1, "y");
            second.Add("z");
            second.Remove("c");
            Assert.Equal(new[] { "a", "y", "b", "x", "d", "z" }, all);
        }

        [Fact]
        public void HashCodeCombineDependsOnOrder()
        {
            Assert.Equal(HashCode.Combine(1, "a", null), HashCode.Combine(1, "a", null));
            // Order counts, so swapping two values gives another hash.
            Assert.NotEqual(HashCode.Combine(1, 2), HashCode.Combine(2, 1));
        }

        [Fact]
        public void ArrayHelperSortMovesItemsWithTheirKeys()
        {
            int[] keys = { 3, 1, 2 };
            string[] items = { "c", "a", "b" };
            ArrayHelper.Sort(keys, items, null);
            Assert.Equal(new[] { 1, 2, 3 }, keys);
            Assert.Equal(new[] { "a", "b", "c" }, items);
            // Equal keys are refused with an exception.
            Assert.Throws<ArgumentException>(() => ArrayHelper.Sort(new[] { 1, 1 }, new[] { "x", "y" }, null));
        }

        private sealed class Collector : ProducerConsumerQueue<string>
        {
            internal readonly List<string> Items = new List<string>();

            protected override void OnDequeue(string item)
            {
                // The delay keeps items queued when Dispose is called. Dispose still hands over
                // all four before it returns.
                Thread.Sleep(10);
                lock (Items) Items.Add(item);
            }
        }

        [Fact]
        public void QueueHandsItemsOverInOrderAndEndsOnDispose()
        {
            var queue = new Collector();
            foreach (string item in new[] { "1", "2", "3", "4" })
                queue.Enqueue(item);
            // Run on a task with a 5 s limit, so a hanging Dispose fails the test instead of
            // blocking it.
            Assert.True(Task.Run(queue.Dispose).Wait(5000), "Dispose did not end");
            Assert.Equal(new[] { "1", "2", "3", "4" }, queue.Items);
        }

        [Fact]
        public async Task AsyncAutoResetEventKeepsASetAndRefusesASecondWaiter()
        {
            var signal = new AsyncAutoResetEvent<int>();
            // A Set with no waiter is kept, and the next wait completes with that value at once.
            signal.Set(5);
            Assert.Equal(5, await signal.WaitAsync());
            ValueTask<int> waiting = signal.WaitAsync();
            Assert.False(waiting.IsCompleted);
            // Only one waiter at a time: a second wait while one is pending throws.
            await Assert.ThrowsAsync<InvalidOperationException>(async () => await signal.WaitAsync());
            signal.Set(7);
            Assert.Equal(7, await waiting);
        }

        [Fact]
        public void KcpRentOptionsCompareByValueAndThePoolRentsTheSizeAsked()
        {
            var options = new KcpBufferPoolRentOptions(100, true);
            // Equality goes by size and flag together.
            Assert.True(options == new KcpBufferPoolRentOptions(100, true));
            Assert.False(options == new KcpBufferPoolRentOptions(100, false));
            Assert.False(options.Equals(new KcpBufferPoolRentOptions(101, true)));
            using (KcpRentedBuffer buffer = DefaultArrayPoolBufferAllocator.Default.Rent(options))
                Assert.Equal(100, buffer.Memory.Length);
        }
    }
}
