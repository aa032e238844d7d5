/*
 * Drives DlcClient's store calls against the test hub: listing pages with an owned filter, placing
 * free, paid and gold orders, polling an order, and downloading and installing a DLC into the game
 * folder. The constructor signs in a fresh session, wipes the game container and seeds a mod file,
 * so each test can check that installs leave mods alone. Order wraps the order endpoint and sends
 * the payment method, the expected amount, the manifest hash and a per-order key. Dispose releases
 * the ApiClient only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>The DLC store as DlcStorePage drives DlcClient, against the hub stand-in.</summary>
    public class DlcStoreTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DlcClient _client = new DlcClient();
        private readonly ApiClient _api = new ApiClient();
        private readonly UserSession _session;

        public DlcStoreTests()
        {
            TestSupport.Prepare();
            _session = TestSupport.FreshSession(_api, "shopper", "shop-pass");
            // Deleting the whole container means every test starts with no DLC folder, which the
            // guard test relies on when it checks that nothing was written.
            if (Directory.Exists(Paths.GameContainer)) Directory.Delete(Paths.GameContainer, true);
            Directory.CreateDirectory(Paths.ModsRoot);
            File.WriteAllText(Path.Combine(Paths.ModsRoot, "mine.mod"), "mine");
        }

        public void Dispose() { _api.Dispose(); }

        private Task<Dictionary<string, object>> Order(int id, string method, long price, string hash, string key)
        {
            // expectedAmount lets the server refuse an order whose price differs from the amount
            // sent, which the price_changed case checks.
            return _client.Request(_session, "dlc/" + id + "/orders", new Dictionary<string, object> { { "method", method }, { "expectedAmount", price }, { "manifestHash", hash } }, key, None);
        }

        [Fact]
        public async Task StoreListsClaimsAFreeDlcThenDownloadsAndInstallsIt()
        {
            // Page 1 of unowned DLC holds two items and reports two pages in total, and the owned
            // filter lists nothing before any order.
            Dictionary<string, object> first = await _client.Request(_session, "dlc?page=1&owned=0", null, null, None);
            Assert.Equal(2, Json.Int(first, "totalPages"));
            Assert.Equal(2, Json.Array(Json.Value(first, "items")).Count);
            Assert.Equal("核电专家包", Json.String(Json.Object(Json.Array(Json.Value(await _client.Request(_session, "dlc?page=2&owned=0", null, null, None), "items"))[0]), "title"));
            Assert.Empty(Json.Array(Json.Value(await _client.Request(_session, "dlc?page=1&owned=1", null, null, None), "items")));

            // A free order comes back paid at once, after which the owned filter lists exactly
            // that one DLC, marked owned.
            Assert.Equal("paid", Json.String(await Order(1, "free", 0, "a1", Guid.NewGuid().ToString("N")), "status"));
            var owned = Json.Array(Json.Value(await _client.Request(_session, "dlc?page=1&owned=1", null, null, None), "items"));
            Assert.True(Json.Bool(Json.Object(Assert.Single(owned)), "owned"));

            // The download info from this request is passed unchanged to Download.
            Dictionary<string, object> info = await _client.Request(_session, "dlc/1/download", new Dictionary<string, object>(), null, None);
            int guards = 0;
            // The guard callback runs exactly once. The pak lands in the game's DLC folder under
            // the DLC id, and the seeded mod file keeps its content.
            await _client.Download(_session, info, null, None, () => guards++);
            Assert.Equal(1, guards);
            Assert.Equal("新能源示范区 1.0.0", File.ReadAllText(Path.Combine(Paths.GameContainer, "PowerGridTycoon", "PowerGridTycoonData", "DLC", "1", "content.pak")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(Paths.ModsRoot, "mine.mod")));
        }

        [Fact]
        public async Task APaidOrderStaysPendingUntilPaidAndAKeyGivesOneOrder()
        {
            string key = Guid.NewGuid().ToString("N");
            // A paid method leaves the order pending with a checkout link. Polling by order number
            // also reads pending, and the download request is refused while the order is pending.
            Dictionary<string, object> order = await Order(2, "alipay", 1999, "b2", key);
            string number = Json.String(order, "orderNo");
            Assert.Equal("pending", Json.String(order, "status"));
            Assert.StartsWith("https://checkout.example/", Json.String(order, "checkoutUrl"));
            Assert.Equal("pending", Json.String(await _client.Request(_session, "dlc/orders/" + Uri.EscapeDataString(number), null, null, None), "status"));
            await Assert.ThrowsAsync<ApiException>(() => _client.Request(_session, "dlc/2/download", new Dictionary<string, object>(), null, None));

            // The hub's pay route marks the order paid, the way a completed checkout would.
            TestSupport.HubPost("/stand-in/orders/" + number + "/pay", "{}");
            Assert.Equal("paid", Json.String(await _client.Request(_session, "dlc/orders/" + Uri.EscapeDataString(number), null, null, None), "status"));
            // Repeating the order with the same key returns the same order number instead of a new
            // order. A new key for the now-owned DLC reports owned, even with a different payment
            // method.
            Assert.Equal(number, Json.String(await Order(2, "alipay", 1999, "b2", key), "orderNo"));
            Assert.Equal("owned", Json.String(await Order(2, "wechat", 1999, "b2", Guid.NewGuid().ToString("N")), "status"));

            // Gold pays immediately when the balance covers the price. A larger gold price fails
            // with insufficient_gold, and a wrong expected amount fails with price_changed.
            Assert.Equal("paid", Json.String(await Order(3, "gold", 400, "c3", Guid.NewGuid().ToString("N")), "status"));
            var poor = await Assert.ThrowsAsync<ApiException>(() => Order(4, "gold", 900, "d4", Guid.NewGuid().ToString("N")));
            Assert.Equal("insufficient_gold", poor.ApiCode);
            Assert.Equal("price_changed", (await Assert.ThrowsAsync<ApiException>(() => Order(4, "alipay", 1, "d4", Guid.NewGuid().ToString("N")))).ApiCode);
        }

        [Fact]
        public async Task AGuardThatRefusesStopsTheInstallBeforeAnythingIsWritten()
        {
            await Order(1, "free", 0, "a1", Guid.NewGuid().ToString("N"));
            Dictionary<string, object> info = await _client.Request(_session, "dlc/1/download", new Dictionary<string, object>(), null, None);
            // The guard's exception escapes Download unchanged, and afterwards no DLC folder
            // exists, so the guard runs before anything is written.
            await Assert.ThrowsAsync<InvalidOperationException>(() => _client.Download(_session, info, null, None, () => { throw new InvalidOperationException("请先退出游戏"); }));
            Assert.False(Directory.Exists(Path.Combine(Paths.GameContainer, "PowerGridTycoon", "PowerGridTycoonData", "DLC")));
        }
    }
}
