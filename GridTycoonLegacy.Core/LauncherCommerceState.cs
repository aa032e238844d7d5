using System;
using System.Collections.Generic;

namespace GridTycoonLegacy.Core {
    /// <summary>
    /// What the hub says of the account's purchase: the launch policy (full game or trial), the
    /// purchase and demo links, and the tester reward list shown before the game is sold.
    /// </summary>
    public sealed class LauncherCommerceState {
        public bool PolicyKnown { get; private set; }
        public bool FullLaunchAllowed { get; private set; }
        public string PurchaseUrl { get; private set; }
        public string SteamDemoUrl { get; private set; }
        public bool TesterRewardsEnabled { get; private set; }
        public bool TesterEligible { get; private set; }
        public bool TesterLocked { get; private set; }
        public string TesterBadge { get; private set; }
        public string TesterRewardDescription { get; private set; }
        public List<string> Testers { get; private set; }

        /// <summary>
        /// Without a launch policy the ownership stays unknown, so the launcher only offers to
        /// verify it. A locked tester keeps the reward badge even after the programme ends.
        /// </summary>
        public static LauncherCommerceState Parse(Dictionary<string, object> data) {
            var policy = Json.Object(Json.Value(data, "launchPolicy"));
            var reward = Json.Object(Json.Value(data, "reward"));
            var state = new LauncherCommerceState {
                PolicyKnown = policy != null,
                FullLaunchAllowed = Json.Bool(policy, "fullLaunchAllowed"),
                PurchaseUrl = SafePurchaseUrl(Json.String(policy, "purchaseUrl")),
                SteamDemoUrl = SafeSteamDemoUrl(Json.String(policy, "steamDemoUrl")),
                TesterRewardsEnabled = Json.Bool(reward, "enabled"),
                TesterLocked = Json.Bool(reward, "locked"),
                Testers = new List<string>()
            };
            state.TesterEligible = Json.Bool(reward, "eligible") && (state.TesterRewardsEnabled || state.TesterLocked);
            state.TesterBadge = state.TesterEligible ? "测试玩家奖励 · 第 " + Json.Int(reward, "rank") + " 名" + (state.TesterLocked ? " · 已锁定" : string.Empty) : string.Empty;
            state.TesterRewardDescription = "正式收费前玩家测试名单前 " + Json.Int(reward, "topN") + " 名" +
                (Json.String(reward, "mode") == "free" ? "可免费获得完整版" : "购买完整版时享受测试奖励");
            foreach (object item in Json.Array(Json.Value(data, "items"))) {
                var row = Json.Object(item);
                if (row != null) state.Testers.Add("#" + Json.Int(row, "rank") + "  " + Json.String(row, "name") + " · " + Json.NumberText(row, "score") + " 分");
            }
            return state;
        }

        public void MarkFullPolicyKnown() {
            PolicyKnown = true;
            FullLaunchAllowed = true;
        }

        public void MarkPurchaseRequired(string url) {
            PolicyKnown = true;
            FullLaunchAllowed = false;
            PurchaseUrl = SafePurchaseUrl(url);
        }

        public void MarkPolicyUnknown() {
            PolicyKnown = false;
            FullLaunchAllowed = false;
        }

        public string PrimaryActionText(bool installed, bool needsUpdate, bool gameRunning) {
            if (gameRunning) return "游戏运行中";
            if (!installed) return "下载安装游戏";
            if (needsUpdate) return "更新游戏";
            if (!PolicyKnown) return "验证游戏授权";
            return FullLaunchAllowed ? "启动游戏" : "启动试玩";
        }

        /// <summary>
        /// Only an HTTPS page on the official site is opened; anything else gives the official
        /// purchase page.
        /// </summary>
        public static string SafePurchaseUrl(string url) {
            Uri official = new Uri(ProductConstants.GamePurchaseUrl);
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
                string.IsNullOrEmpty(uri.UserInfo) && uri.IsDefaultPort &&
                string.Equals(uri.Host, official.Host, StringComparison.OrdinalIgnoreCase) ? url : ProductConstants.GamePurchaseUrl;
        }

        /// <summary>
        /// An HTTPS link on the Steam store is kept as given; anything else gives "".
        /// </summary>
        public static string SafeSteamDemoUrl(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps &&
                string.IsNullOrEmpty(uri.UserInfo) && uri.IsDefaultPort &&
                string.Equals(uri.Host, "store.steampowered.com", StringComparison.OrdinalIgnoreCase) ? url : string.Empty;
        }

        /// <summary>
        /// A refusal that says the full game has not been bought, as opposed to one that cannot
        /// confirm the account's ownership at all.
        /// </summary>
        public static bool IsPurchaseDenial(int statusCode, string reasonCode) {
            return (statusCode == 402 || statusCode == 403) && string.Equals(reasonCode, "purchase_required", StringComparison.Ordinal);
        }
    }
}
