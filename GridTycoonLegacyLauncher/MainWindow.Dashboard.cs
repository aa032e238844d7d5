/*
 * Loads and displays the player leaderboards, the account and wallet details and the version that
 * applies to this account, and drives the main game action button. GameAction_Click is the entry
 * point: it validates the session, refreshes commerce state, merges the public catalog with the
 * account's release through ResolveEffectiveGameAsync, and then hands off to UpdateGameAsync or
 * LaunchGameAsync. Each await is followed by EnsureCurrentSession or a generation comparison. A
 * logout or re-login during the wait increments _sessionGeneration, and the stale result must then
 * be dropped. UpdateGameText and ClearResolvedGame are the two places that set the version panel
 * and the button from _game.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        /// <summary>
        /// Lists are cached per metric in _rankings, so only the first view of a metric calls the
        /// API. The cache is refilled after RefreshAllAsync removes the current metric or after a
        /// session change clears it.
        /// </summary>
        private async Task LoadRankingAsync(string metric, bool manageBusy)
        {
            // The session object, the session generation and a new ranking generation are captured
            // here. A later login or logout, or a quicker click on another metric, makes this call
            // stale, and a stale result is dropped instead of replacing the newer list.
            UserSession requestedSession = _session;
            if (requestedSession == null) return;
            int requestedSessionGeneration = _sessionGeneration;
            int rankingGeneration = ++_rankingGeneration;
            _rankingMetric = metric;
            UpdateRankingFilterStyles();
            // The list is emptied first, so the old metric's rows never appear under the new
            // heading while the load runs.
            RankingList.ItemsSource = null;
            // Any metric key that is not recognised falls through to the balance label.
            string metricLabel = metric == "debt" ? "未偿还贷款本金" :
                (metric == "revenue" ? "累计营收" :
                (metric == "hours" ? "游戏时长" : "经营余额"));
            RankingStatusText.Text = "正在读取" + metricLabel + "排行榜…";
            CurrentRankingSummaryText.Text = "正在查找我的排名…";
            RankingMetricText.Text = "按" + metricLabel + "排序 · 前 20 名" +
                                     (metric == "debt" ? " · 前十头衔由后台配置" : "");
            if (manageBusy) SetBusy(true, "正在刷新玩家排行榜…");
            try
            {
                List<LeaderboardEntry> items;
                if (!_rankings.TryGetValue(metric, out items))
                {
                    items = await _api.GetPlayerRankingsAsync(metric, 20, _lifetime.Token);
                    // This check runs before caching, so a superseded request never stores its
                    // list in _rankings.
                    if (!ReferenceEquals(requestedSession, _session) ||
                        requestedSessionGeneration != _sessionGeneration ||
                        rankingGeneration != _rankingGeneration)
                    {
                        return;
                    }
                    _rankings[metric] = items;
                }
                if (!ReferenceEquals(requestedSession, _session) ||
                    requestedSessionGeneration != _sessionGeneration ||
                    rankingGeneration != _rankingGeneration)
                {
                    return;
                }
                // The current player is matched by user id, case-insensitively, against the id in
                // invariant-culture form. Outside the debt board, a match on display name or
                // username also counts; the debt board accepts only an id match.
                string currentUserId = _session == null ? string.Empty :
                    _session.UserId.ToString(CultureInfo.InvariantCulture);
                foreach (LeaderboardEntry entry in items)
                {
                        entry.IsCurrentPlayer = _session != null &&
                            ((!string.IsNullOrWhiteSpace(entry.UserId) &&
                              string.Equals(
                                entry.UserId,
                                currentUserId,
                                StringComparison.OrdinalIgnoreCase)) ||
                             (metric != "debt" &&
                              (string.Equals(
                                 entry.Name,
                                 _session.DisplayName,
                                 StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(
                                 entry.Name,
                                 _session.Username,
                                 StringComparison.OrdinalIgnoreCase))));
                }
                    // ItemsSource is set to null before the list is assigned. The same cached list
                    // instance can be assigned again after its IsCurrentPlayer flags change, and
                    // setting an identical value would not refresh the view.
                    RankingList.ItemsSource = null;
                    RankingList.ItemsSource = items;
                // The summary uses the first flagged row. When no row is flagged, the debt board
                // shows a neutral caption instead of saying the player is outside the top 20.
                LeaderboardEntry mine = items.FirstOrDefault(entry => entry.IsCurrentPlayer);
                CurrentRankingSummaryText.Text = mine == null
                    ? (metric == "debt" ? "公开负债榜 · 前 20 名" :
                       "当前玩家暂未进入本榜前 20 名")
                    : "我的排名  #" + mine.Rank + "   ·   " +
                      mine.MetricValue + " " + mine.MetricUnit;
                // A non-empty result reports the count with the note that sandbox play is not
                // counted; an empty result gets a message specific to the board.
                RankingStatusText.Text = items.Count == 0
                    ? (metric == "debt" ? "暂无未偿还贷款本金排名" : "暂无可展示的真实玩家数据")
                    : "已加载 " + items.Count.ToString(CultureInfo.InvariantCulture) +
                      " 位真实玩家 · 不统计沙盒模式";
            }
            catch (Exception ex)
            {
                // A superseded request fails silently and leaves alone the UI that the newer
                // request now owns.
                if (!ReferenceEquals(requestedSession, _session) ||
                    requestedSessionGeneration != _sessionGeneration ||
                    rankingGeneration != _rankingGeneration)
                {
                    return;
                }
                RankingList.ItemsSource = null;
                CurrentRankingSummaryText.Text = "当前榜单暂不可用";
                ApiException api = ex as ApiException;
                RankingStatusText.Text = metric == "debt" &&
                    api != null && api.StatusCode == 404
                        ? "银行负债榜尚未开放，请更新服务端后刷新"
                        : "排行榜暂不可用：" + Friendly(ex);
                // The error is rethrown after the UI shows it. SelectRankingAsync then puts it in
                // the status bar, and RefreshAllAsync counts it as a partial failure.
                throw;
            }
            finally
            {
                // Only the newest request for the same session may clear busy. An older request
                // that finishes late would otherwise re-enable the buttons in the middle of a
                // newer load.
                if (manageBusy && rankingGeneration == _rankingGeneration &&
                    ReferenceEquals(requestedSession, _session) &&
                    requestedSessionGeneration == _sessionGeneration)
                {
                    SetBusy(false, "排行榜读取完成");
                }
            }
        }

        /// <summary>
        /// Exactly one of the four filter buttons gets the active style, chosen by _rankingMetric;
        /// an unrecognised metric leaves all four inactive.
        /// </summary>
        private void UpdateRankingFilterStyles()
        {
            BalanceRankingButton.Style = (Style)FindResource(
                _rankingMetric == "balance" ? "FilterButtonActive" : "FilterButton");
            RevenueRankingButton.Style = (Style)FindResource(
                _rankingMetric == "revenue" ? "FilterButtonActive" : "FilterButton");
            HoursRankingButton.Style = (Style)FindResource(
                _rankingMetric == "hours" ? "FilterButtonActive" : "FilterButton");
            DebtRankingButton.Style = (Style)FindResource(
                _rankingMetric == "debt" ? "FilterButtonActive" : "FilterButton");
        }

        /// <summary>
        /// Clicking the metric that is already shown with rows does nothing, but clicking it while
        /// its list is empty retries the load.
        /// </summary>
        private async Task SelectRankingAsync(string metric)
        {
            // 全局忙碌时重新加载会把忙标志误设为 false，导致启动/下载等操作解除禁用。
            if (_busy || (string.Equals(_rankingMetric, metric, StringComparison.OrdinalIgnoreCase) &&
                          RankingList.Items.Count > 0))
            {
                return;
            }
            // Passing manageBusy true makes this call own the busy state; an error ends up only in
            // the status bar.
            try { await LoadRankingAsync(metric, true); }
            catch (Exception ex) { SetStatus(Friendly(ex)); }
        }

        private async void BalanceRanking_Click(object sender, RoutedEventArgs e)
        {
            await SelectRankingAsync("balance");
        }

        private async void RevenueRanking_Click(object sender, RoutedEventArgs e)
        {
            await SelectRankingAsync("revenue");
        }

        private async void DebtRanking_Click(object sender, RoutedEventArgs e)
        {
            await SelectRankingAsync("debt");
        }

        private async void HoursRanking_Click(object sender, RoutedEventArgs e)
        {
            await SelectRankingAsync("hours");
        }

        /// <summary>
        /// The session lines are filled even without player data. The wallet and game figures wait
        /// for _player, which RefreshAllAsync or RetryQuizIncomeAsync supplies.
        /// </summary>
        private void UpdatePlayerText()
        {
            if (_session == null) return;
            PlayerIdentityText.Text = "昵称：" + _session.DisplayName +
                "\n登录名：" + _session.Username +
                "\n邮箱：" + _session.Email;
            PlayerDeviceText.Text = "已绑定设备：" + _session.BoundDeviceCount +
                " / " + _session.DeviceLimit +
                "\n启动器使用次数：" + _session.UsageCount;
            if (_player == null) return;
            // The wallet takes the player's server snapshot first, so the button, the quiz summary
            // and the details block all show the same BalanceText.
            _revenueWallet.Accept(_player.RevenueWallet);
            RevenueWalletButton.Content =
                "收益电网券 " + _revenueWallet.BalanceText +
                " · 查询最近72小时收支";
            QuizIncomeSummaryText.Text = "云端收益电网券：" +
                _revenueWallet.BalanceText + "  ·  答题待入账：" +
                _player.PendingGridVoucherBalance;
            PlayerGameDataText.Text = "云存档：" + (_player.HasCloudSave ? "已同步" : "暂无") +
                "\n当前经营余额：" + _player.GameBalance +
                "\n云端收益电网券：" + _revenueWallet.BalanceText +
                "\n答题待入账收益电网券：" + _player.PendingGridVoucherBalance +
                "\n金币：" + _player.GoldBalance +
                "\n累计营收：" + _player.LifetimeRevenue +
                "\n核电等级：" + _player.PlayerLevel +
                "\n游戏日期：" + _player.GameDate +
                "\n累计时长：" + _player.PlayHours + " 小时" +
                "\n完成剧本：" + _player.CompletedCampaigns;
        }

        private async void GameAction_Click(object sender, RoutedEventArgs e)
        {
            // In preview mode the button only records which action the commerce state would
            // choose, for the scripted check in TryRunFeaturePreview.
            if (IsFeaturePreview)
            {
                RecordPreviewPrimaryAction();
                return;
            }
            // The click does nothing while any other operation is busy, while commerce state is
            // refreshing, without a session, or while the DLC page is busy.
            if (_busy || _commerceBusy || _session == null || DlcPage.IsBusy) return;
            UserSession expectedSession = _session;
            int expectedGeneration = _sessionGeneration;
            try
            {
                // _game is cleared first, so a failure at any step makes RestoreGameAction offer a
                // re-check instead of acting on an old release.
                _game = null;
                SetGameActionStage("正在验证登录…", "正在验证登录状态…");
                if (!await _api.ValidateSessionAsync(expectedSession, false,
                        CurrentLauncherVersion, _lifetime.Token))
                {
                    throw new InvalidOperationException("登录会话已失效，请退出后重新登录");
                }
                EnsureCurrentSession(expectedSession, expectedGeneration);
                // Commerce state is refreshed before the version lookup, so PrimaryActionText and
                // the purchase panel reflect current ownership when UpdateGameText runs.
                await RefreshCommerceFeaturesAsync(expectedSession, expectedGeneration);
                EnsureCurrentSession(expectedSession, expectedGeneration);
                SetGameActionStage("正在检查游戏…", "正在确认当前账号的游戏版本资格…");
                GameCatalogEntry game =
                    await ResolveEffectiveGameAsync(expectedSession, _lifetime.Token);
                EnsureCurrentSession(expectedSession, expectedGeneration);
                _game = game;
                UpdateGameText();
                // A missing executable, or a local version older than the release, leads to
                // install or update. Example: local 1.1.27 against release 1.1.28 compares below
                // zero, so the game is updated. The click does not launch the game afterwards; the
                // user clicks again to start it.
                if (!File.Exists(Paths.GameExe) ||
                    VersionUtil.Compare(VersionUtil.ReadLocalGameVersion(), game.Version) < 0)
                {
                    await UpdateGameAsync(game, expectedSession, expectedGeneration);
                }
                else
                {
                    await LaunchGameAsync(game, expectedSession, expectedGeneration);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancellation caused by closing the window is ignored. Any other cancellation
                // resets the action and asks the user to retry.
                if (!_lifetime.IsCancellationRequested)
                {
                    _game = null;
                    ShowProgress(false);
                    RestoreGameAction("操作已取消，请重试");
                    MessageBox.Show("操作已取消，请重试", "操作失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (GameLaunchAuthorizationException authorizationError)
            {
                string message = Friendly(authorizationError);
                _game = null;
                ShowProgress(false);
                RestoreGameAction(message);
                // Only a denial that the commerce state classifies as needing a purchase switches
                // the UI to purchase mode and offers the purchase page. The URL supplied by the
                // server goes through SafePurchaseUrl before it is opened.
                if (LauncherCommerceState.IsPurchaseDenial(
                        authorizationError.StatusCode,
                        authorizationError.ReasonCode))
                {
                    _commerce.MarkPurchaseRequired(authorizationError.PurchaseUrl);
                    GameActionButton.Content = "购买 / 领取完整版";
                    ApplyCommerceFeatures();
                    if (MessageBox.Show(
                            message + "\n\n是否打开购买或领取页面？",
                            "游戏购买授权",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        OpenWebsite(LauncherCommerceState.SafePurchaseUrl(
                            authorizationError.PurchaseUrl));
                        // The hint asks the user to come back and press refresh, because nothing
                        // in this flow checks whether the purchase has completed.
                        _gamePurchaseRefreshMessage =
                            "官网购买或领取完成后，返回启动器点击“刷新授权”。";
                        ApplyCommerceFeatures();
                    }
                }
                else
                {
                    // 授权状态无法确认时不能转换为购买提示或启动游戏。
                    _commerce.MarkPolicyUnknown();
                    GameActionButton.Content = "验证游戏授权";
                    MessageBox.Show(message + "\n请重试验证；如会话失效，请重新登录。",
                        "启动授权验证", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Every other failure, including a session change detected by
                // EnsureCurrentSession, ends with the button reset and an error box.
                string message = Friendly(ex);
                _game = null;
                ShowProgress(false);
                RestoreGameAction(message);
                MessageBox.Show(message, "操作失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>公开动态目录只提供电网大亨配置；版本、下载地址和校验值由账户 API 按账号计算。</summary>
        private async Task<GameCatalogEntry> ResolveEffectiveGameAsync(
            UserSession expectedSession,
            CancellationToken cancellationToken)
        {
            // Both requests start before either is awaited, so they run concurrently. WhenAll
            // rethrows the first failure, and the two awaits after it only read results that are
            // already complete.
            Task<GameCatalogEntry> catalogTask =
                _api.GetGridTycoonCatalogAsync(cancellationToken);
            Task<GameReleaseInfo> releaseTask =
                _api.ResolveGameReleaseAsync(expectedSession, cancellationToken);
            await Task.WhenAll(catalogTask, releaseTask);
            GameCatalogEntry catalog = await catalogTask;
            GameReleaseInfo release = await releaseTask;
            // AppId, description and Enabled come from the public catalog. Release id, channel,
            // version, notes and the package URL, hash and size come from the release resolved for
            // this account.
            return new GameCatalogEntry
            {
                AppId = catalog.AppId,
                ReleaseId = release.ReleaseId,
                ReleaseChannel = release.Channel,
                Version = release.Version,
                Description = catalog.Description,
                UpdateNotes = release.UpdateNotes,
                Enabled = catalog.Enabled,
                PackageUrl = release.PackageUrl,
                PackageSha256 = release.PackageSha256,
                PackageSize = release.PackageSize
            };
        }

        /// <summary>
        /// Used whenever this account's version cannot be determined. _game is dropped so no
        /// download can start, and the button stays enabled (when idle and logged in) so the user
        /// can check again.
        /// </summary>
        private void ClearResolvedGame(string latestVersionText)
        {
            _game = null;
            LatestGameVersionText.Text = latestVersionText;
            GameUpdateVersionText.Text = "等待版本资格验证";
            GameUpdateNotesMarkdown.Markdown =
                "无法确认当前账号应使用的游戏版本；重新检查前不会下载安装包。";
            GameActionButton.Content = "重新检查游戏";
            GameActionButton.IsEnabled = !_busy && _session != null;
        }

        private void UpdateGameText()
        {
            LocalGameVersionText.Text = VersionUtil.ReadLocalGameVersion();
            // Without a resolved game, only the local version label is refreshed.
            if (_game == null) return;
            // Only the exact ordinal string "early" is labelled as early access; any other value,
            // including an empty one, is labelled as a regular release.
            string channelLabel = string.Equals(
                _game.ReleaseChannel,
                "early",
                StringComparison.Ordinal)
                    ? "  ·  提前体验"
                    : "  ·  正式版";
            LatestGameVersionText.Text = string.IsNullOrWhiteSpace(_game.Version)
                ? "未知"
                : _game.Version + channelLabel;
            GameDescriptionText.Text = string.IsNullOrWhiteSpace(_game.Description)
                ? "电力经营模拟游戏"
                : _game.Description;
            // The notes and heading prefer the version history entry for this release. When that
            // entry is missing or its description is blank, the release's own UpdateNotes are
            // used.
            VersionRecord latestRecord = LatestGameVersionRecord();
            string notes = latestRecord != null &&
                           !string.IsNullOrWhiteSpace(latestRecord.Description)
                ? latestRecord.Description
                : _game.UpdateNotes;
            GameUpdateNotesMarkdown.Markdown = string.IsNullOrWhiteSpace(notes)
                ? "暂无更新说明"
                : notes;
            GameUpdateVersionText.Text = latestRecord == null
                ? (string.IsNullOrWhiteSpace(_game.Version)
                    ? "最新版本"
                    : "v" + _game.Version + channelLabel)
                : "v" + latestRecord.Version + channelLabel +
                  (string.IsNullOrWhiteSpace(latestRecord.Time) ? string.Empty
                    : "  ·  " + latestRecord.Time);
            GameUpdateNotesScroll.ScrollToTop();
            // Preview mode counts the game as installed, so the button text matches what an
            // installed client would show.
            bool installed = IsFeaturePreview || File.Exists(Paths.GameExe);
            bool needsUpdate = installed &&
                               VersionUtil.Compare(VersionUtil.ReadLocalGameVersion(), _game.Version) < 0;
            bool gameRunning = GameProcessRunning();
            // The button text comes from the commerce state, given the installed, update-needed
            // and running flags. The button stays disabled while the game runs, while busy and
            // during maintenance.
            GameActionButton.Content = _commerce.PrimaryActionText(
                installed, needsUpdate, gameRunning);
            GameActionButton.IsEnabled = _game.Enabled && !_busy && !gameRunning;
            if (!_game.Enabled) SetStatus("电网大亨当前处于维护状态");
        }

        /// <summary>
        /// Picks the history entry that describes the current release: an exact version match if
        /// there is one; otherwise, for channels other than early, the highest listed version that
        /// is not above the release. Example: history 1.1.26, 1.1.27 and 1.1.30 with release 1.1.28
        /// returns 1.1.27. An early-channel 1.1.29 with no exact entry returns null.
        /// </summary>
        private VersionRecord LatestGameVersionRecord()
        {
            if (_versions == null || _versions.Count == 0) return null;
            VersionRecord exact = _versions.FirstOrDefault(item =>
                _game != null && VersionUtil.Compare(item.Version, _game.Version) == 0);
            if (exact != null) return exact;
            if (_game != null && string.Equals(
                    _game.ReleaseChannel,
                    "early",
                    StringComparison.Ordinal))
            {
                return null;
            }
            VersionRecord latest = null;
            foreach (VersionRecord item in _versions)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Version)) continue;
                // Entries newer than the release are skipped. With no resolved game, every entry
                // is skipped and the result is null.
                if (_game == null ||
                    VersionUtil.Compare(item.Version, _game.Version) > 0)
                {
                    continue;
                }
                if (latest == null ||
                    VersionUtil.Compare(item.Version, latest.Version) > 0)
                {
                    latest = item;
                }
            }
            return latest;
        }

        /// <summary>
        /// Without release info the button is disabled. Otherwise its label offers the installer
        /// when one is enabled and has a URL, or the ZIP when not, and it is enabled only when idle
        /// and a preferred download URL exists.
        /// </summary>
        private void UpdateFullLauncherText()
        {
            if (_fullLauncherRelease == null)
            {
                FullLauncherText.Text = "官网完整版本暂不可用";
                FullLauncherButton.IsEnabled = false;
                return;
            }
            FullLauncherText.Text = "官网最新版 v" + _fullLauncherRelease.Version +
                                    " · 适用于 Windows 10 / 11";
            FullLauncherButton.Content = _fullLauncherRelease.InstallerEnabled &&
                !string.IsNullOrWhiteSpace(_fullLauncherRelease.InstallerUrl)
                    ? "下载安装版" : "下载完整 ZIP";
            FullLauncherButton.IsEnabled = !_busy &&
                !string.IsNullOrWhiteSpace(_fullLauncherRelease.PreferredDownloadUrl);
        }
    }
}
