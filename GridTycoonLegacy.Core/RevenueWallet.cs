/*
 * Parses wallet JSON dictionaries into validated voucher snapshots and ledger pages, and keeps
 * client state that only moves forward. RevenueWalletSnapshot.Read checks the currency marker, the
 * balance and an optional epoch/revision pair. RevenueWalletPage.Read builds on it, validating the
 * summary, time window, paging fields and every item, and throws FormatException on any mismatch.
 * RevenueWalletState holds the newest accepted snapshot and the loaded items, and its Generation
 * counter lets callers drop page results that arrive after a Reset or an epoch change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GridTycoonLegacy.Core {
    public sealed class RevenueWalletSnapshot {
        public decimal Balance { get; private set; }
        public long Epoch { get; private set; }
        public long Revision { get; private set; }

        /// <summary>
        /// Accepts only plain decimal text: up to 28 digits before the point and up to 6 after,
        /// with a minus sign only when signed is true. Null and booleans are refused outright. For
        /// example, "12.5" yields 12.5, while "1e3", "+4", or "-2" with signed false all fail.
        /// </summary>
        internal static bool Number(object value, bool signed, out decimal result) {
            result = 0m;
            if (value == null || value is bool) {
                return false;
            }
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            bool valid = signed
                ? Regex.IsMatch(text, "^-?[0-9]{1,28}(\\.[0-9]{1,6})?$")
                : Regex.IsMatch(text, "^[0-9]{1,28}(\\.[0-9]{1,6})?$");
            if (!valid) {
                return false;
            }
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Accepts 1 to 19 unsigned digits. The regex still lets through 9999999999999999999, which
        /// long.TryParse then rejects as above long.MaxValue. On failure, result is -1 if the regex
        /// failed and 0 if TryParse failed, so callers rely on the return value.
        /// </summary>
        internal static bool Integer(object value, out long result) {
            result = -1;
            string text = value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
            return Regex.IsMatch(text, "^[0-9]{1,19}$") &&
                long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out result);
        }

        public static RevenueWalletSnapshot Read(IDictionary<string, object> data) {
            string currency = Json.String(data, "currency");
            string target = Json.String(data, "target");
            // Either field naming the voucher currency is enough; otherwise the payload is not for
            // this wallet and null is returned.
            if (currency != "earned_grid_vouchers" && target != "earned_grid_vouchers") {
                return null;
            }
            decimal balance;
            long epoch;
            long revision;
            if (!Number(Json.Value(data, "earnedVoucherBalance"), false, out balance)) {
                return null;
            }
            epoch = -1;
            revision = -1;
            // Epoch must be at least 1 while revision may be 0; short-circuiting means revision is
            // parsed only once epoch is valid.
            bool valid = Integer(Json.Value(data, "ledgerEpoch"), out epoch) && epoch >= 1 &&
                Integer(Json.Value(data, "walletRevision"), out revision);
            if (!valid) {
                // If both keys are absent, the snapshot is kept with epoch and revision -1. If
                // either key is present but malformed, the whole snapshot is rejected.
                if (data.ContainsKey("ledgerEpoch") || data.ContainsKey("walletRevision")) {
                    return null;
                }
                epoch = -1;
                revision = -1;
            }
            return new RevenueWalletSnapshot { Balance = balance, Epoch = epoch, Revision = revision };
        }
    }

    public sealed class RevenueWalletEntry {
        public long Id { get; internal set; }
        public decimal Amount { get; internal set; }
        public decimal BalanceAfter { get; internal set; }
        public string Direction { get; internal set; }
        public string OccurredAtUtc { get; internal set; }
        public string Description { get; internal set; }
        public string Source { get; internal set; }
    }

    public sealed class RevenueWalletPage {
        public RevenueWalletSnapshot Snapshot { get; private set; }
        public decimal Income { get; private set; }
        public decimal Expense { get; private set; }
        public long WindowEndSeconds { get; private set; }
        public string WindowStartUtc { get; private set; }
        public string WindowEndUtc { get; private set; }
        public string CoverageStartedAtUtc { get; private set; }
        public string NextCursor { get; private set; }
        public bool HasMore { get; private set; }
        public List<RevenueWalletEntry> Items { get; private set; }

        /// <summary>
        /// A value counts as UTC only if it ends in Z and parses in round-trip form.
        /// </summary>
        private static bool Utc(string value) {
            DateTimeOffset moment;
            return value.EndsWith("Z", StringComparison.Ordinal) &&
                DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out moment);
        }

        public static RevenueWalletPage Read(IDictionary<string, object> data) {
            RevenueWalletSnapshot snapshot = RevenueWalletSnapshot.Read(data);
            Dictionary<string, object> summary = Json.Object(Json.Value(data, "summary"));
            decimal income;
            decimal expense;
            long windowEnd;
            object itemsValue = Json.Value(data, "items");
            IEnumerable items = itemsValue as IEnumerable;
            // Pages need a versioned snapshot, so the -1 epoch/revision that
            // RevenueWalletSnapshot.Read allows is rejected here. retentionHours must be exactly
            // 72, and items must be a list rather than a string or object, since both of those are
            // also IEnumerable.
            if (snapshot == null || snapshot.Epoch < 1 || snapshot.Revision < 0 ||
                Json.Int(data, "retentionHours") != 72 ||
                !RevenueWalletSnapshot.Integer(Json.Value(data, "windowEndUnixSeconds"), out windowEnd) ||
                windowEnd <= 0 || !RevenueWalletSnapshot.Number(Json.Value(summary, "income"), false, out income) ||
                !RevenueWalletSnapshot.Number(Json.Value(summary, "expense"), false, out expense) ||
                items == null || items is string || itemsValue is IDictionary ||
                !(Json.Value(data, "hasMore") is bool) ||
                !Utc(Json.String(data, "windowStartUtc")) || !Utc(Json.String(data, "windowEndUtc"))) {
                throw new FormatException("云端收益券流水格式无效");
            }
            var page = new RevenueWalletPage {
                Snapshot = snapshot, Income = income, Expense = expense, WindowEndSeconds = windowEnd,
                WindowStartUtc = Json.String(data, "windowStartUtc"),
                WindowEndUtc = Json.String(data, "windowEndUtc"),
                CoverageStartedAtUtc = Json.String(data, "ledgerCoverageStartedAtUtc"),
                HasMore = Json.Bool(data, "hasMore"),
                NextCursor = Json.String(data, "nextCursor"),
                Items = new List<RevenueWalletEntry>()
            };
            // A page claiming more results must carry a cursor to fetch them.
            if (page.HasMore && page.NextCursor.Length == 0) {
                throw new FormatException("云端收益券分页无效");
            }
            // Item ids must strictly descend across the page: ids 9, 7, 4 pass, but 9, 9 or 4, 7
            // throw.
            long upperId = long.MaxValue;
            foreach (object value in items) {
                Dictionary<string, object> item = Json.Object(value);
                long id;
                decimal amount;
                decimal balance;
                string direction = Json.String(item, "direction");
                // Income amounts must be zero or positive and expense amounts negative, while
                // adjustment may have either sign. balanceAfter can never be negative.
                if (item == null || !RevenueWalletSnapshot.Integer(Json.Value(item, "id"), out id) || id <= 0 || id >= upperId ||
                    !RevenueWalletSnapshot.Number(Json.Value(item, "amount"), true, out amount) ||
                    !RevenueWalletSnapshot.Number(Json.Value(item, "balanceAfter"), false, out balance) ||
                    !Utc(Json.String(item, "occurredAtUtc")) ||
                    direction != "income" && direction != "expense" && direction != "adjustment" ||
                    (direction == "income" && amount < 0m || direction == "expense" && amount >= 0m)) {
                    throw new FormatException("云端收益券记录无效");
                }
                page.Items.Add(new RevenueWalletEntry {
                    Id = id, Amount = amount, BalanceAfter = balance, Direction = direction,
                    OccurredAtUtc = Json.String(item, "occurredAtUtc"),
                    Description = Json.String(item, "description"),
                    Source = Json.String(item, "source")
                });
                upperId = id;
            }
            return page;
        }
    }

    public sealed class RevenueWalletState {
        public RevenueWalletSnapshot Snapshot { get; private set; }
        public RevenueWalletPage Page { get; private set; }
        public List<RevenueWalletEntry> Items { get; private set; } = new List<RevenueWalletEntry>();
        public int Generation { get; private set; }
        /// <summary>
        /// Formats with grouping and up to six decimals, so 1234567.5 becomes "1,234,567.5".
        /// </summary>
        public string BalanceText { get {
            if (Snapshot != null) {
                return Snapshot.Balance.ToString("#,0.######", CultureInfo.InvariantCulture);
            }
            return "—";
        } }
        /// <summary>
        /// Bumping Generation makes any page request started before the reset fail in ApplyPage.
        /// </summary>
        public void Reset() {
            Generation++;
            Snapshot = null;
            Page = null;
            Items.Clear();
        }

        public bool Accept(RevenueWalletSnapshot snapshot) {
            if (snapshot == null) {
                return false;
            }
            // Rejects older epochs, older revisions in the same epoch, and a same-revision
            // snapshot with a different balance. With the current snapshot at epoch 2 revision 5,
            // epoch 2 revision 4 is refused, but epoch 2 revision 5 with the same balance is
            // accepted. A snapshot with epoch -1 is refused once a versioned one is held.
            if (Snapshot != null && (snapshot.Epoch < Snapshot.Epoch ||
                snapshot.Epoch == Snapshot.Epoch && snapshot.Revision < Snapshot.Revision ||
                snapshot.Revision >= 0 && snapshot.Epoch == Snapshot.Epoch && snapshot.Revision == Snapshot.Revision &&
                snapshot.Balance != Snapshot.Balance)) {
                return false;
            }
            // Items from the older epoch are discarded, and Generation moves on so that page
            // requests started under the old epoch fail in ApplyPage.
            if (Snapshot != null && snapshot.Epoch > Snapshot.Epoch) {
                Generation++;
                Page = null;
                Items.Clear();
            }
            Snapshot = snapshot;
            return true;
        }

        /// <summary>
        /// generation is the value the caller read from Generation when it started the request; a
        /// mismatch means a Reset or an epoch change happened in between. Appending needs an
        /// existing page with the same window end and epoch, and the new first id must be below the
        /// last loaded id so the descending order continues.
        /// </summary>
        public bool ApplyPage(RevenueWalletPage page, bool append, int generation) {
            if (generation != Generation || page == null || append && (Page == null ||
                Page.WindowEndSeconds != page.WindowEndSeconds || Page.Snapshot.Epoch != page.Snapshot.Epoch ||
                Items.Count > 0 && page.Items.Count > 0 && Items[Items.Count - 1].Id <= page.Items[0].Id)) {
                return false;
            }
            // Accept runs before Items is touched, so a stale snapshot leaves the loaded list
            // unchanged.
            if (!Accept(page.Snapshot)) {
                return false;
            }
            if (!append) {
                Items.Clear();
            }
            Items.AddRange(page.Items);
            // The stored page supplies the window end and epoch that the next append is checked
            // against.
            Page = page;
            return true;
        }
    }
}
