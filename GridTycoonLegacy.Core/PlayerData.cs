/*
 * Holds the player's account and progress figures as returned by GetPlayerDataAsync, with
 * balances, dates and hours kept as server-formatted strings. Loaded stays false on a new instance
 * and is set true by GetPlayerDataAsync.
 */
using GridTycoonLegacy.Core;

namespace GridTycoonLegacy.Core {
    public sealed class PlayerData {
        public bool Loaded { get; set; }
        public string HubVoucherBalance { get; set; }
        public string GridVoucherBalance { get; set; }
        public string PendingGridVoucherBalance { get; set; }
        public string GoldBalance { get; set; }
        public string GameBalance { get; set; }
        public RevenueWalletSnapshot RevenueWallet { get; set; }
        public string LifetimeRevenue { get; set; }
        public int PlayerLevel { get; set; }
        public bool HasCloudSave { get; set; }
        public string GameDate { get; set; }
        public string PlayHours { get; set; }
        public int CompletedCampaigns { get; set; }
    }
}
