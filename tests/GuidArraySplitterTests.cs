/*
 * Checks that SplitIfGT2000 returns an array of up to 2000 ids as its only group, as the same
 * instance, and cuts 4001 ids into groups of 2000, 2000 and 1 that keep their order.
 */
using System;
using System.Linq;
using Xunit;

namespace Dravidor.DalLinq.Tests
{
    public class GuidArraySplitterTests
    {
        [Fact]
        public void SplitIfGT2000_KeepsUpTo2000TogetherAndSplitsMoreInOrder()
        {
            Guid[] twoThousand = Enumerable.Range(0, 2000).Select(i => Guid.NewGuid()).ToArray();
            Assert.Same(twoThousand, Assert.Single(GuidArraySplitter.SplitIfGT2000(twoThousand)));

            Guid[] more = Enumerable.Range(0, 4001).Select(i => Guid.NewGuid()).ToArray();
            var groups = GuidArraySplitter.SplitIfGT2000(more);
            Assert.Equal(new[] { 2000, 2000, 1 }, groups.Select(g => g.Length));
            Assert.Equal(more, groups.SelectMany(g => g));
        }
    }
}
