/*
 * Exercises ApiClient's dashboard, rankings, game install, launch grant, commerce state and wallet
 * ledger calls against the test hub. Each test uses the gridplayer session that the constructor
 * signs in fresh. The install test deletes the game folder and seeds a mod file. It then downloads
 * and checks the package by size and SHA-256 and overlays it while excluding the Mods folder. The
 * ledger test follows the cursor and window end from each reply until HasMore is false, applying
 * the first page fresh and the rest as appends under one generation.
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
    /// <summary>The launcher's dashboard, game and wallet jobs, through ApiClient against the hub stand-in.</summary>
    public class GameJobTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly ApiClient _api = new ApiClient();
        private readonly UserSession _session;

        public GameJobTests()
        {
            TestSupport.Prepare();
            _session = TestSupport.FreshSession(_api, "gridplayer", "correct-horse");
        }

        public void Dispose() { _api.Dispose(); }

        [Fact]
        public async Task DashboardRefreshReadsPlayerVersionsAndFullLauncher()
        {
            PlayerData player = await _api.GetPlayerDataAsync(_session, None);
            // A brand-new RevenueWalletState accepts the wallet snapshot from the player data,
            // which shows the response's snapshot fields are complete enough for Accept.
            Assert.True(new RevenueWalletState().Accept(player.RevenueWallet));
            Assert.Equal(32.5m, player.RevenueWallet.Balance);
            Assert.Equal("7.5", player.PendingGridVoucherBalance);
            Assert.Equal(3, player.PlayerLevel);
            Assert.Equal("1.2.0", (await _api.GetVersionHistoryAsync(None))[0].Version);
            FullLauncherRelease release = await _api.GetFullLauncherReleaseAsync(None);
            // Here the preferred download link is the full zip link.
            Assert.Equal(release.FullZipUrl, release.PreferredDownloadUrl);
        }

        [Fact]
        public async Task RankingsAreSortedByTheMetricAndCut()
        {
            // The second argument caps the list, so sorting by revenue and cutting to 2 gives two
            // names, the first with a debt title. Sorting by balance gives a different leader.
            List<LeaderboardEntry> revenue = await _api.GetPlayerRankingsAsync("revenue", 2, None);
            Assert.Equal(new[] { "王工", "Ann Lee" }, revenue.ConvertAll(e => e.Name).ToArray());
            Assert.Equal("负债先锋", revenue[0].DebtTitle);
            Assert.Equal("Li", (await _api.GetPlayerRankingsAsync("balance", 20, None))[0].Name);
            List<ComplaintRankingEntry> complaints = await _api.GetComplaintRankingsAsync(None);
            // Summary joins rank, company, complaint count and cause into one display line.
            Assert.Equal("1. 东城电网公司 · 被投诉 12 次 · 停电", complaints[0].Summary);
        }

        [Fact]
        public async Task GameCheckDownloadsVerifiesAndInstallsKeepingMods()
        {
            if (Directory.Exists(Paths.GameContainer)) Directory.Delete(Paths.GameContainer, true);
            Directory.CreateDirectory(Paths.ModsRoot);
            File.WriteAllText(Path.Combine(Paths.ModsRoot, "mine.mod"), "mine");
            GameCatalogEntry catalog = await _api.GetGridTycoonCatalogAsync(None);
            GameReleaseInfo release = await _api.ResolveGameReleaseAsync(_session, None);
            // The entry combines the catalog's app id and enabled flag with the version, package
            // link, hash and size of the release resolved for this session.
            var game = new GameCatalogEntry { AppId = catalog.AppId, Enabled = catalog.Enabled, Version = release.Version, PackageUrl = release.PackageUrl, PackageSha256 = release.PackageSha256, PackageSize = release.PackageSize };
            Assert.Equal("7", game.AppId);
            // The local version must be older than the release, so the install is an update.
            Assert.True(VersionUtil.Compare(VersionUtil.ReadLocalGameVersion(), game.Version) < 0);

            string archive = Path.Combine(Paths.DownloadsRoot, "PowerGridTycoon-" + game.Version + ".zip");
            // DownloadAsync gets the expected size and SHA-256 so that it can check the archive it
            // writes.
            await PackageService.DownloadAsync(_api.Http, game.PackageUrl, archive, game.PackageSize, game.PackageSha256, null, None);
            Assert.True(PackageService.HasRequiredGameArchiveLayout(archive));
            // The version file inside the archive is read with a cap of 64 and must equal the
            // release version, and the same text becomes the local version after extraction.
            Assert.Equal(game.Version, PackageService.ReadArchiveText(archive, "PowerGridTycoon/versions/PowerGridTycoon_versions.dll", 64));
            // The Mods path is passed as an exclusion, so the overlay leaves the player's mod
            // files as they are, which the last assertion checks.
            PackageService.ExtractOverlay(archive, Paths.GameContainer, new[] { "PowerGridTycoon/PowerGridTycoonData/Mods" }, null);

            Assert.True(File.Exists(Paths.GameExe));
            Assert.Equal(game.Version, VersionUtil.ReadLocalGameVersion());
            Assert.Equal("mine", File.ReadAllText(Path.Combine(Paths.ModsRoot, "mine.mod")));
        }

        [Fact]
        public async Task LaunchGrantIsRefusedAsAPurchaseDenial()
        {
            // The account has not bought the game, so the grant call throws
            // GameLaunchAuthorizationException. IsPurchaseDenial accepts its status and reason,
            // and it carries the default purchase link.
            var refusal = await Assert.ThrowsAsync<GameLaunchAuthorizationException>(() => _api.RequestGameLaunchGrantAsync(_session, "1.0.0", "1.2.0", None));
            Assert.True(LauncherCommerceState.IsPurchaseDenial(refusal.StatusCode, refusal.ReasonCode));
            Assert.Equal(ProductConstants.GamePurchaseUrl, refusal.PurchaseUrl);
        }

        [Fact]
        public async Task CommerceStateTurnsToFullOnceTheAccountIsBought()
        {
            LauncherCommerceState commerce = await _api.GetCommerceStateAsync(_session, None);
            Assert.True(commerce.PolicyKnown);
            Assert.False(commerce.FullLaunchAllowed);
            Assert.Equal("启动试玩", commerce.PrimaryActionText(true, false, false));
            Assert.True(commerce.TesterRewardsEnabled);
            Assert.True(commerce.TesterEligible);
            // The badge carries the tester rank. Each tester line joins rank, name and score, and
            // a fractional score keeps its decimal.
            Assert.Equal("测试玩家奖励 · 第 2 名", commerce.TesterBadge);
            Assert.Equal(new[] { "#1  王工 · 96 分", "#2  Ann Lee · 88.5 分" }, commerce.Testers.ToArray());
            UserSession shopper = await _api.LoginAsync("shopper", "shop-pass", false, true, "1.0.0", None);
            // The shopper account is not eligible for tester rewards, unlike gridplayer.
            Assert.False((await _api.GetCommerceStateAsync(shopper, None)).TesterEligible);

            // Marking the account purchased on the hub makes the next commerce fetch allow a full
            // launch and switch the label.
            TestSupport.HubPost("/stand-in/accounts/gridplayer/purchase", "{}");
            commerce = await _api.GetCommerceStateAsync(_session, None);
            Assert.True(commerce.FullLaunchAllowed);
            Assert.Equal("启动游戏", commerce.PrimaryActionText(true, false, false));
        }

        [Fact]
        public async Task QuizIncomeIsClaimedIntoTheWalletAndItsLedgerPagedToTheEnd()
        {
            // The quiz claim completes at once rather than being deferred, and the second call
            // then claims the pending vouchers.
            Dictionary<string, object> claim = Json.Object(Json.Value(await _api.ClaimQuizIncomeAsync(_session, None), "claim"));
            Assert.False(Json.Bool(claim, "deferred"));
            await _api.ClaimPendingGridVouchersAsync(_session, None);
            PlayerData player = await _api.GetPlayerDataAsync(_session, None);
            Assert.Equal("0", player.PendingGridVoucherBalance);
            Assert.Equal(40m, player.RevenueWallet.Balance);

            var wallet = new RevenueWalletState();
            // An empty cursor and a window end of 0 ask for the first page.
            RevenueWalletPage page = await _api.GetRevenueWalletLedgerAsync(_session, "", 0, None);
            Assert.True(wallet.ApplyPage(page, false, wallet.Generation));
            while (page.HasMore)
            {
                // Each follow-up passes the previous page's cursor and window end, so every page
                // is read within the same window.
                page = await _api.GetRevenueWalletLedgerAsync(_session, page.NextCursor, page.WindowEndSeconds, None);
                Assert.True(wallet.ApplyPage(page, true, wallet.Generation));
            }
            // Ids fall from 5 to 2 across the pages. The newest entry's amount is 7.5, and
            // BalanceText shows 40 with no decimals.
            Assert.Equal(new long[] { 5, 4, 3, 2 }, wallet.Items.ConvertAll(i => i.Id).ToArray());
            Assert.Equal(7.5m, wallet.Items[0].Amount);
            Assert.Equal("40", wallet.BalanceText);
        }
    }
}
