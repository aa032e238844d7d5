/*
 * Exercises three pieces of core logic without the network: RevenueWalletPage.Read with
 * RevenueWalletState.ApplyPage for the paged wallet ledger, UsageEventQueue's bounded event list,
 * and VersionUtil.Compare. Page builds one ledger response in dictionary form, giving every entry
 * the same amount and balance. It sets a next cursor of "c-" plus the last id only when more pages
 * follow. The wallet test first shows Read refusing malformed pages, then feeds pages to ApplyPage
 * with a captured generation to show which follow-ups it accepts.
 */
using System;
using System.Collections.Generic;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>The revenue wallet's ledger pages, the usage queue and version comparison.</summary>
    public class CoreRuleTests
    {
        /// <summary>
        /// Ids are listed in the order given. Read accepts falling ids such as 9, 8 and refuses
        /// rising ones, as the checks below show.
        /// </summary>
        private static Dictionary<string, object> Page(long revision, bool hasMore, params long[] ids)
        {
            var items = new List<object>();
            foreach (long id in ids)
                items.Add(new Dictionary<string, object> { { "id", id }, { "amount", 5m }, { "balanceAfter", 10m }, { "direction", "income" }, { "occurredAtUtc", "2026-12-01T00:00:00Z" } });
            return new Dictionary<string, object>
            {
                { "currency", "earned_grid_vouchers" }, { "earnedVoucherBalance", 10.5m }, { "ledgerEpoch", 1 }, { "walletRevision", revision },
                { "retentionHours", 72 }, { "windowEndUnixSeconds", 1796083200L }, { "summary", new Dictionary<string, object> { { "income", 15m }, { "expense", 0 } } },
                { "items", items }, { "hasMore", hasMore }, { "nextCursor", hasMore ? "c-" + ids[ids.Length - 1] : "" },
                { "windowStartUtc", "2026-11-28T00:00:00Z" }, { "windowEndUtc", "2026-12-01T00:00:00Z" }
            };
        }

        [Fact]
        public void WalletPagesAreReadStrictlyAndStaleOrOutOfOrderPagesRefused()
        {
            RevenueWalletPage first = RevenueWalletPage.Read(Page(3, true, 9, 8));
            Assert.Equal(10.5m, first.Snapshot.Balance);
            Assert.Equal("c-8", first.NextCursor);

            // hasMore is true here while the cursor is empty, and Read treats that mismatch as a
            // FormatException.
            var noCursor = Page(3, true, 9);
            noCursor["nextCursor"] = "";
            Assert.Throws<FormatException>(() => RevenueWalletPage.Read(noCursor));
            // Ids 8 then 9 rise instead of falling, so Read refuses the page. Changing the only
            // entry's direction to expense also makes Read throw.
            Assert.Throws<FormatException>(() => RevenueWalletPage.Read(Page(3, false, 8, 9)));
            var expense = Page(3, false, 9);
            ((Dictionary<string, object>)Json.Array(expense["items"])[0])["direction"] = "expense";
            Assert.Throws<FormatException>(() => RevenueWalletPage.Read(expense));

            var state = new RevenueWalletState();
            int generation = state.Generation;
            // The first page is applied as a fresh load (append false) under the generation
            // captured before any load.
            Assert.True(state.ApplyPage(first, false, generation));
            // Appending a page that repeats id 9 is refused, and so is a page from an older wallet
            // revision (2 against 3). The page continuing below 8 at revision 3 is accepted,
            // leaving ids 9, 8, 7, 6.
            Assert.False(state.ApplyPage(RevenueWalletPage.Read(Page(3, false, 9, 7)), true, generation));
            Assert.False(state.ApplyPage(RevenueWalletPage.Read(Page(2, false, 7)), true, generation));
            Assert.True(state.ApplyPage(RevenueWalletPage.Read(Page(3, false, 7, 6)), true, generation));
            Assert.Equal(new long[] { 9, 8, 7, 6 }, state.Items.ConvertAll(i => i.Id).ToArray());

            // After Reset the captured generation is stale, so a page tagged with it is dropped,
            // the item list stays empty and the balance shows a dash.
            state.Reset();
            Assert.False(state.ApplyPage(RevenueWalletPage.Read(Page(4, false, 10)), false, generation));
            Assert.Empty(state.Items);
            Assert.Equal("—", state.BalanceText);
        }

        private static UsageEvent Event(string type)
        {
            return new UsageEvent { UserId = 1001, AppKind = "game", UsageSessionId = Guid.NewGuid().ToString(), EventType = type };
        }

        [Fact]
        public void UsageQueueEvictsHeartbeatsFirstThenTheOldest()
        {
            var events = new List<UsageEvent>();
            // Capacity is 3 here. The fourth enqueue evicts the heartbeat rather than the older
            // start, leaving start, end and the new start.
            UsageEvent start = UsageEventQueue.Enqueue(events, Event("start"), 3);
            UsageEventQueue.Enqueue(events, Event("heartbeat"), 3);
            UsageEvent end = UsageEventQueue.Enqueue(events, Event("end"), 3);
            UsageEvent next = UsageEventQueue.Enqueue(events, Event("start"), 3);
            Assert.Equal(new[] { start, end, next }, events);

            // With no heartbeat left, the oldest event, the first start, is evicted. Enqueue
            // returns null for the pause event, and the three remaining entries survive a
            // Serialize and Parse round trip.
            UsageEventQueue.Enqueue(events, Event("end"), 3);
            Assert.DoesNotContain(start, events);
            Assert.Null(UsageEventQueue.Enqueue(events, Event("pause"), 3));
            Assert.Equal(3, UsageEventQueue.Parse(UsageEventQueue.Serialize(events)).Count);
        }

        [Fact]
        public void VersionCompareTreatsMissingPartsAsZeroAndReadsLeadingDigits()
        {
            // Missing parts count as zero, so 1.2 equals 1.2.0. "v1.10rc" reads as 1.10, which
            // beats 1.9 because parts compare as numbers. Text with no digits reads as 0.
            Assert.Equal(0, VersionUtil.Compare("1.2", "1.2.0"));
            Assert.True(VersionUtil.Compare("v1.10rc", "1.9") > 0);
            Assert.True(VersionUtil.Compare("1.2.0", "1.2.1") < 0);
            Assert.Equal(0, VersionUtil.Compare("未安装", "0"));
        }
    }
}
