/*
 * Checks how LauncherCommerceState turns a commerce reply into launch decisions and labels, how it
 * classifies purchase denials, and how it filters purchase and Steam demo links. It also checks
 * that ApiClient maps a server refusal, a silent server and a closed port to three distinct
 * exception types. Preview builds one reply per mode and round-trips it through Json.Serialize and
 * Json.Deserialize, so Parse reads parsed JSON values rather than C# literals. The theory derives
 * each expected outcome from the mode string. The network test changes the IXMEREN_API_ROOT
 * environment variable, so it restores the earlier value in finally.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using GridTycoonLegacy.Core;
using Xunit;

namespace IxmeRen.Tests
{
    /// <summary>LauncherCommerceState's rules as the feature preview states them, and ApiClient's refusals.</summary>
    public class CommerceRuleTests
    {
        private const string Demo = "https://store.steampowered.com/app/5228130/Demo/";

        /// <summary>The commerce answer that TryRunFeaturePreview builds for a mode.</summary>
        private static LauncherCommerceState Preview(string mode)
        {
            // "lockedoff" disables the reward and locks it, while "locked" only locks it. Every
            // other mode leaves the reward enabled and unlocked, at rank 2 of a top 10.
            var reward = new Dictionary<string, object> { { "enabled", mode != "lockedoff" }, { "eligible", true }, { "locked", mode == "lockedoff" || mode == "locked" }, { "rank", 2 }, { "topN", 10 }, { "mode", "free" } };
            // Only "owned" allows a full launch, and "nodemo" sends an empty demo link, which
            // Parse must keep empty.
            var policy = new Dictionary<string, object> { { "enforcementEnabled", true }, { "fullLaunchAllowed", mode == "owned" }, { "purchaseUrl", "https://launcher.example/simsubstation-account/?tab=purchase" }, { "steamDemoUrl", mode == "nodemo" ? "" : Demo } };
            var items = new[] { new Dictionary<string, object> { { "rank", 2 }, { "name", "测试玩家" }, { "score", 85.5 } } };
            // For "unknown" the launchPolicy key is present but null, and the theory expects Parse
            // to report that as PolicyKnown false.
            return LauncherCommerceState.Parse(Json.Object(Json.Deserialize(Json.Serialize(new Dictionary<string, object> { { "reward", reward }, { "launchPolicy", mode == "unknown" ? null : policy }, { "items", items } }))));
        }

        [Theory]
        [InlineData("trial")]
        [InlineData("locked")]
        [InlineData("lockedoff")]
        [InlineData("owned")]
        [InlineData("nodemo")]
        [InlineData("unknown")]
        public void EachPreviewModeShowsWhatThePreviewExpects(string mode)
        {
            LauncherCommerceState state = Preview(mode);
            // An unknown policy asks for verification before any launch; a known policy picks a
            // full or a trial launch from FullLaunchAllowed.
            string action = !state.PolicyKnown ? "verify" : state.FullLaunchAllowed ? "full-launch" : "trial-launch";
            Assert.Equal(mode == "unknown" ? "verify" : mode == "owned" ? "full-launch" : "trial-launch", action);
            // The refresh control appears only when the policy is known and denies a full launch,
            // so it shows for "trial", "locked", "lockedoff" and "nodemo" but not for "owned" or
            // "unknown".
            bool refreshShown = state.PolicyKnown && !state.FullLaunchAllowed;
            Assert.Equal(mode != "unknown" && mode != "owned", refreshShown);
            if (refreshShown)
            {
                // After MarkFullPolicyKnown, the same state that offered a trial must give the
                // full-launch label for an installed, current, idle game.
                state.MarkFullPolicyKnown();
                Assert.Equal("启动游戏", state.PrimaryActionText(true, false, false));
            }
            Assert.Equal(mode != "lockedoff", state.TesterRewardsEnabled);
            Assert.True(state.TesterEligible);
            Assert.Contains("测试玩家", state.Testers[0]);
            // Parse keeps the demo link only when one was sent, and SafeSteamDemoUrl must return
            // the accepted value unchanged, including the empty one.
            Assert.Equal(mode == "nodemo" || mode == "unknown" ? "" : Demo, state.SteamDemoUrl);
            Assert.Equal(state.SteamDemoUrl, LauncherCommerceState.SafeSteamDemoUrl(state.SteamDemoUrl));
        }

        [Fact]
        public void PurchaseDenialsAndSafeLinks()
        {
            // Only status 402 or 403 together with the purchase_required code counts as a purchase
            // denial; status 0, another code or status 500 does not.
            Assert.True(LauncherCommerceState.IsPurchaseDenial(403, "purchase_required"));
            Assert.True(LauncherCommerceState.IsPurchaseDenial(402, "purchase_required"));
            Assert.False(LauncherCommerceState.IsPurchaseDenial(0, "grant_expired"));
            Assert.False(LauncherCommerceState.IsPurchaseDenial(403, "invalid_session"));
            Assert.False(LauncherCommerceState.IsPurchaseDenial(500, "purchase_required"));

            string page = "https://launcher-hub.example/simsubstation-account/?tab=purchase&sku=full";
            Assert.Equal(page, LauncherCommerceState.SafePurchaseUrl(page));
            // Plain http, a foreign host, a host with user info, a script scheme and null all fall
            // back to ProductConstants.GamePurchaseUrl instead of being passed through.
            foreach (string unsafeUrl in new[] { "http://launcher-hub.example/buy", "https://evil.example/buy", "https://user@launcher-hub.example/buy", "javascript:alert(1)", null })
                Assert.Equal(ProductConstants.GamePurchaseUrl, LauncherCommerceState.SafePurchaseUrl(unsafeUrl));
            Assert.Equal("", LauncherCommerceState.SafeSteamDemoUrl("http://store.steampowered.com/app/1/"));
            // A host that only begins with the Steam store host name gives an empty string, the
            // same result as a plain-http link.
            Assert.Equal("", LauncherCommerceState.SafeSteamDemoUrl("https://store.steampowered.com.evil.example/app/1/"));

            // A state parsed from null has no known policy. Its label for an installed game asks
            // for authorisation checking, and its label for a missing game asks for download and
            // install.
            var state = LauncherCommerceState.Parse(null);
            Assert.Equal("验证游戏授权", state.PrimaryActionText(true, false, false));
            Assert.Equal("下载安装游戏", state.PrimaryActionText(false, false, false));
            // MarkPurchaseRequired filters its link the same way SafePurchaseUrl does and switches
            // the installed-game label to the trial launch. Setting the second or the third flag
            // of PrimaryActionText gives the update label or the running label instead.
            state.MarkPurchaseRequired("https://evil.example/buy");
            Assert.Equal(ProductConstants.GamePurchaseUrl, state.PurchaseUrl);
            Assert.Equal("启动试玩", state.PrimaryActionText(true, false, false));
            Assert.Equal("更新游戏", state.PrimaryActionText(true, true, false));
            Assert.Equal("游戏运行中", state.PrimaryActionText(true, false, true));
            state.MarkPolicyUnknown();
            Assert.False(state.PolicyKnown);
        }

        [Fact]
        public async Task RefusalsTimeOutsAndFailedConnectionsMapToTheirExceptions()
        {
            // The API root read after Prepare is saved here so that finally can put it back for
            // later tests.
            TestSupport.Prepare();
            string root = Environment.GetEnvironmentVariable("IXMEREN_API_ROOT");
            // Port 0 lets the operating system pick a free port. The listener accepts connections
            // but never answers, so a request to it hangs until the client timeout.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using (var api = new ApiClient())
                {
                    // A forged session token must come back as an ApiException that carries both
                    // the HTTP status and the server's error code.
                    var refused = await Assert.ThrowsAsync<ApiException>(() => api.GetPlayerDataAsync(new UserSession { SessionToken = "forged" }, CancellationToken.None));
                    Assert.Equal(401, refused.StatusCode);
                    Assert.Equal("invalid_session", refused.ApiCode);
                }
                Environment.SetEnvironmentVariable("IXMEREN_API_ROOT", "https://localhost:" + ((IPEndPoint)silent.LocalEndpoint).Port);
                using (var api = new ApiClient())
                {
                    // Shortening Http.Timeout to half a second keeps the hang brief, and the
                    // client must report it as ApiTimeoutException.
                    api.Http.Timeout = TimeSpan.FromMilliseconds(500);
                    await Assert.ThrowsAsync<ApiTimeoutException>(() => api.GetComplaintRankingsAsync(CancellationToken.None));
                }
                // Once the listener stops, nothing listens on that port, so the connection itself
                // fails and maps to ApiConnectionException.
                silent.Stop();
                using (var api = new ApiClient())
                    await Assert.ThrowsAsync<ApiConnectionException>(() => api.GetComplaintRankingsAsync(CancellationToken.None));
            }
            finally
            {
                // Stop is called again here so the port is released even when an assertion above
                // throws first.
                silent.Stop();
                Environment.SetEnvironmentVariable("IXMEREN_API_ROOT", root);
            }
        }
    }
}
