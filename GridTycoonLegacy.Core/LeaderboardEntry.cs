/*
 * Holds one leaderboard row as read from the server, with its figures kept as the server's
 * formatted text.
 */
using GridTycoonLegacy.Core;

namespace GridTycoonLegacy.Core {
    public sealed class LeaderboardEntry {
        public int Rank { get; set; }
        public string UserId { get; set; }
        public string Name { get; set; }
        public int Level { get; set; }
        public string Balance { get; set; }
        public string Revenue { get; set; }
        public string Hours { get; set; }
        public string Debt { get; set; }
        public string DebtTitleZh { get; set; }
        public string DebtTitleEn { get; set; }
        /// <summary>
        /// Prefers the Chinese title and falls back to the English one when the Chinese title is
        /// blank. The English title may itself be null or blank, which HasDebtTitle reports.
        /// </summary>
        public string DebtTitle {
            get {
                if (string.IsNullOrWhiteSpace(DebtTitleZh)) return DebtTitleEn;
                return DebtTitleZh;
            }
        }
        public bool HasDebtTitle { get { return !string.IsNullOrWhiteSpace(DebtTitle); } }
        public string MetricValue { get; set; }
        public string MetricUnit { get; set; }
        public string UpdatedAt { get; set; }
        /// <summary>
        /// GetPlayerRankingsAsync never sets this, so it stays false unless other code marks the
        /// signed-in player's row.
        /// </summary>
        public bool IsCurrentPlayer { get; set; }
    }
}
