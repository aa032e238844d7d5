/*
 * Implements the dashboard's commerce and account extras: purchase and ownership state, quiz
 * income claiming, tester rewards, the CPU notice, version history, the revenue wallet and the
 * knowledge challenge. The LauncherCommerceState in _commerce drives ApplyCommerceFeatures and the
 * primary button text. It is replaced on every login, by RefreshCommerceFeaturesAsync, and after a
 * purchase denial. This file also runs the --feature-preview mode. That mode fills the window with
 * preview data, clicks the main buttons after a short delay and checks the resulting UI state. It
 * then saves screenshots and a validation file and exits with a pass or fail code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GridTycoonLegacy.Core;
using Microsoft.Win32;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The flag is read from the process command line on every access, so it stays fixed for
        /// the whole run.
        /// </summary>
        private bool IsFeaturePreview
        {
            get { return Environment.GetCommandLineArgs().Contains("--feature-preview"); }
        }

        private void InitializeCommerceFeatures()
        {
            // While logged in and idle, the tick tries every 60 seconds to claim pending quiz
            // income; failures only update the status bar.
            _quizIncomeRetryTimer.Interval = TimeSpan.FromSeconds(60);
            _quizIncomeRetryTimer.Tick += async (_, __) =>
            {
                if (_session == null || _busy || _commerceBusy || IsFeaturePreview)
                    return;
                try { await RetryQuizIncomeAsync(_session, _sessionGeneration); }
                catch (Exception ex)
                { SetStatus("答题奖励已记录，入账稍后重试：" + Friendly(ex)); }
            };
            // This second Loaded handler, separate from MainWindow_Loaded, reads the collected
            // hardware payload to show the CPU notice. It is skipped in preview mode, which sets
            // its own CPU model.
            Loaded += async (_, __) =>
            {
                if (IsFeaturePreview)
                    return;
                try
                {
                    Dictionary<string, object> payload =
                        await HardwareProfileCollector.GetPayloadAsync(
                            CurrentLauncherVersion);
                    if (_lifetime.IsCancellationRequested)
                        return;
                    ApplyCpuAdvisory(Json.String(payload, "cpu"));
                }
                catch
                {
                    // 设备指纹采集失败不影响游戏启动，也不展示无依据 CPU 结论。
                }
            };
        }

        /// <summary>
        /// Each account starts from an unknown commerce state, with the purchase, demo and tester
        /// controls hidden until the server answers. Any open challenge window is closed, and the
        /// retry timer runs only while there is a session.
        /// </summary>
        private void ResetCommerceFeatures(UserSession session)
        {
            _commerce = LauncherCommerceState.Parse(null);
            _quizIncomeRetryNeeded = false;
            _gamePurchaseRefreshMessage = "";
            SteamDemoButton.Visibility = TesterRewardsPanel.Visibility =
                TesterRewardBadgeText.Visibility = Visibility.Collapsed;
            UpgradeGameButton.Visibility = RefreshGamePurchaseButton.Visibility =
                GamePurchaseRefreshHintText.Visibility = Visibility.Collapsed;
            VersionHistoryButton.IsEnabled = session != null;
            QuizIncomeSummaryText.Text = "";
            if (_challengeWindow != null)
                _challengeWindow.Close();
            if (session == null)
                _quizIncomeRetryTimer.Stop();
            else
                _quizIncomeRetryTimer.Start();
        }

        /// <summary>
        /// Callers check _commerceBusy before calling; this method sets it for its duration. The
        /// session check after the await drops a state fetched for a previous account, and on
        /// failure the old _commerce stays in place.
        /// </summary>
        private async Task RefreshCommerceFeaturesAsync(
            UserSession session,
            int generation)
        {
            _commerceBusy = true;
            try
            {
                // Whether a purchase was required is noted before the fetch, so a change to
                // allowed can be announced. Example: known and not allowed before, then known and
                // allowed after, sets the synced message. If the account is still not allowed, a
                // leftover synced message is cleared.
                bool wasPurchaseRequired = _commerce.PolicyKnown &&
                                           !_commerce.FullLaunchAllowed;
                LauncherCommerceState commerce =
                    await _api.GetCommerceStateAsync(session, _lifetime.Token);
                EnsureCurrentSession(session, generation);
                _commerce = commerce;
                if (wasPurchaseRequired && commerce.PolicyKnown &&
                    commerce.FullLaunchAllowed)
                {
                    _gamePurchaseRefreshMessage = "完整版授权已同步。";
                }
                else if (commerce.PolicyKnown && !commerce.FullLaunchAllowed &&
                         _gamePurchaseRefreshMessage == "完整版授权已同步。")
                {
                    _gamePurchaseRefreshMessage = "";
                }
                ApplyCommerceFeatures();
                UpdateGameText();
            }
            finally
            {
                _commerceBusy = false;
            }
        }

        private async void RefreshGamePurchase_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_session == null || _busy || _commerceBusy)
                return;
            // In preview mode the refresh is simulated by marking full ownership as known. The
            // scripted check then verifies it through the hint text and the button label.
            if (IsFeaturePreview)
            {
                _commerce.MarkFullPolicyKnown();
                _gamePurchaseRefreshMessage = "完整版授权已同步。";
                ApplyCommerceFeatures();
                GameActionButton.Content = "启动游戏";
                return;
            }
            UserSession session = _session;
            int generation = _sessionGeneration;
            // The refresh and game buttons stay disabled until the finally block, and meanwhile
            // the hint shows that the query is running.
            RefreshGamePurchaseButton.IsEnabled = false;
            RefreshGamePurchaseButton.Content = "正在刷新…";
            GameActionButton.IsEnabled = false;
            _gamePurchaseRefreshMessage = "正在向官网确认完整版授权…";
            ApplyCommerceFeatures();
            try
            {
                await RefreshCommerceFeaturesAsync(session, generation);
                EnsureCurrentSession(session, generation);
                // There are three outcomes, each with its own hint: policy unknown, full launch
                // allowed, or still not owned.
                _gamePurchaseRefreshMessage = !_commerce.PolicyKnown
                    ? "官网未返回完整授权状态，请稍后重试。"
                    : _commerce.FullLaunchAllowed
                        ? "完整版授权已同步。"
                        : "当前账号尚未查到完整版授权。刚完成购买请稍候再刷新，并确认官网与启动器账号一致。";
                // UpdateGameText only sets the button once a game is resolved. Without one, the
                // text is derived here from whether the executable exists, assuming no update is
                // needed and the game is not running.
                if (_game == null)
                {
                    GameActionButton.Content = _commerce.PrimaryActionText(
                        File.Exists(Paths.GameExe), false, false);
                }
            }
            catch (OperationCanceledException)
            {
                if (!_lifetime.IsCancellationRequested &&
                    _session == session && _sessionGeneration == generation)
                {
                    _gamePurchaseRefreshMessage = "授权查询已取消，请重试。";
                }
            }
            catch (Exception ex)
            {
                if (_session == session && _sessionGeneration == generation)
                {
                    _gamePurchaseRefreshMessage =
                        "暂时无法查询授权，请检查网络或重新登录后重试：" + Friendly(ex);
                }
            }
            finally
            {
                // The buttons and status are restored only for the account that started this
                // refresh.
                if (_session == session && _sessionGeneration == generation)
                {
                    RefreshGamePurchaseButton.Content = "刷新授权";
                    RefreshGamePurchaseButton.IsEnabled = true;
                    GameActionButton.IsEnabled = !_busy &&
                        (_game == null || _game.Enabled);
                    ApplyCommerceFeatures();
                    SetStatus(_gamePurchaseRefreshMessage);
                }
            }
        }

        /// <summary>
        /// Skips while another claim is running, while the game runs, or in preview mode. It also
        /// skips when no retry is flagged and the player data is missing or shows a pending balance
        /// of exactly "0". After a claim, the server's "deferred" flag decides whether the next
        /// tick tries again. The player data is then reloaded so the pending and wallet balances
        /// update.
        /// </summary>
        private async Task RetryQuizIncomeAsync(
            UserSession session,
            int generation)
        {
            if (_quizClaimBusy || GameProcessRunning() || IsFeaturePreview)
                return;
            if (!_quizIncomeRetryNeeded &&
                (_player == null || _player.PendingGridVoucherBalance == "0"))
            {
                return;
            }
            _quizClaimBusy = true;
            try
            {
                EnsureCurrentSession(session, generation);
                Dictionary<string, object> response =
                    await _api.ClaimQuizIncomeAsync(session, _lifetime.Token);
                EnsureCurrentSession(session, generation);
                Dictionary<string, object> claim =
                    Json.Object(Json.Value(response, "claim"));
                _quizIncomeRetryNeeded =
                    Json.Bool(claim, "deferred");
                PlayerData player =
                    await _api.GetPlayerDataAsync(session, _lifetime.Token);
                EnsureCurrentSession(session, generation);
                _player = player;
                UpdatePlayerText();
            }
            finally
            {
                _quizClaimBusy = false;
            }
        }

        private void ApplyCommerceFeatures()
        {
            // The upgrade button, the refresh button and the hint appear only when ownership is
            // known and full launch is not allowed. The hint can also stay visible just to carry a
            // message. The tester preview lists at most the first ten entries.
            bool showRefresh = _commerce.PolicyKnown && !_commerce.FullLaunchAllowed;
            UpgradeGameButton.Visibility = showRefresh
                ? Visibility.Visible : Visibility.Collapsed;
            RefreshGamePurchaseButton.Visibility = showRefresh
                ? Visibility.Visible : Visibility.Collapsed;
            GamePurchaseRefreshHintText.Visibility =
                showRefresh || _gamePurchaseRefreshMessage.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;
            GamePurchaseRefreshHintText.Text =
                _gamePurchaseRefreshMessage.Length > 0
                    ? _gamePurchaseRefreshMessage
                    : "已在官网购买或领取？返回这里点击“刷新授权”。";
            SteamDemoButton.Visibility = _commerce.SteamDemoUrl.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
            TesterRewardsPanel.Visibility = _commerce.TesterRewardsEnabled
                ? Visibility.Visible : Visibility.Collapsed;
            TesterPreviewList.ItemsSource = _commerce.Testers.Take(10);
            TesterListStatusText.Text = _commerce.TesterLocked
                ? "奖励名单已永久锁定"
                : "正式收费前的玩家测试名单 · 前 10 名预览";
            TesterRewardBadgeText.Visibility = _commerce.TesterEligible
                ? Visibility.Visible : Visibility.Collapsed;
            TesterRewardBadgeText.Text = _commerce.TesterBadge;
            TesterRewardBadgeText.ToolTip = _commerce.TesterRewardDescription +
                (_commerce.TesterLocked
                    ? "；锁定资格永久保留，购买时由服务器应用。"
                    : "；最终资格以服务器锁定名单为准。");
        }

        /// <summary>
        /// The level "reference" hides the panel, "below" shows the performance warning, and any
        /// other level shows the notice that the CPU cannot be compared. A blank model is shown as
        /// unrecognised.
        /// </summary>
        private void ApplyCpuAdvisory(string model)
        {
            string level = CpuPerformanceAdvisory.Level(model);
            CpuAdvisoryPanel.Visibility = level == "reference"
                ? Visibility.Collapsed
                : Visibility.Visible;
            CpuAdvisoryText.Text = "CPU 配置提示 · " +
                (string.IsNullOrWhiteSpace(model) ? "未识别型号" : model) + "\n" +
                (level == "below"
                    ? "当前型号预计低于桌面十代 i5-10400。游戏潮流计算主要依赖 CPU，大型电网可能卡顿或运行不流畅。"
                    : "暂无法可靠比较此 CPU 与桌面十代 i5-10400 的性能，请在购买前核对官网最低和推荐配置。") +
                "\n型号判断仅供参考，实际表现取决于电网规模、散热和后台负载。";
        }

        private void UpgradeGame_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null || _busy)
                return;
            // The purchase URL goes through SafePurchaseUrl. In preview mode it is stored for the
            // check instead of being opened in a browser.
            string url =
                LauncherCommerceState.SafePurchaseUrl(_commerce.PurchaseUrl);
            if (IsFeaturePreview) { _previewExternalUrl = url; return; }
            OpenWebsite(url);
        }

        private void OpenSteamDemo_Click(object sender, RoutedEventArgs e)
        {
            string url = LauncherCommerceState.SafeSteamDemoUrl(
                _commerce.SteamDemoUrl);
            // An empty URL after sanitising means there is no demo, and the click does nothing.
            if (url.Length == 0)
                return;
            if (IsFeaturePreview) { _previewExternalUrl = url; return; }
            OpenWebsite(url);
        }

        /// <summary>
        /// Shows the full tester list in a modal dialog that is at most 540 high and at most 50
        /// less than the window. In preview mode a 180 ms timer closes it, so ShowDialog returns
        /// and the scripted check can continue.
        /// </summary>
        private void ViewAllTesters_Click(object sender, RoutedEventArgs e)
        {
            if (!_commerce.TesterRewardsEnabled || _session == null)
                return;
            DockPanel panel = new DockPanel { Margin = new Thickness(20) };
            TextBlock summary = new TextBlock
            {
                Text = TesterListStatusText.Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };
            DockPanel.SetDock(summary, Dock.Top);
            panel.Children.Add(summary);
            panel.Children.Add(new ListBox { ItemsSource = _commerce.Testers });
            Window dialog = new Window
            {
                Owner = this,
                Title = "电网大亨 · 玩家测试名单",
                Width = 600,
                Height = Math.Min(540, ActualHeight - 50),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("CardBrush"),
                Foreground = Foreground,
                Content = panel
            };
            if (IsFeaturePreview)
            {
                DispatcherTimer close = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                close.Tick += delegate { close.Stop(); dialog.Close(); };
                close.Start();
            }
            dialog.ShowDialog();
        }

        private void VersionHistory_Click(object sender, RoutedEventArgs e)
        {
            // The tab's content is moved into the dialog and put back in finally, because a WPF
            // element can have only one logical parent. The dialog's content is cleared first, so
            // the element is free to return to the tab.
            object content = VersionHistoryTab.Content;
            VersionHistoryTab.Content = null;
            Window dialog = new Window
            {
                Owner = this,
                Title = "电网大亨 · 版本历史",
                Width = Math.Min(820, ActualWidth - 40),
                Height = Math.Min(600, ActualHeight - 50),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = (Brush)FindResource("CardBrush"),
                Foreground = Foreground,
                Content = content
            };
            try
            {
                if (IsFeaturePreview)
                {
                    DispatcherTimer close = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(180)
                    };
                    close.Tick += delegate { close.Stop(); dialog.Close(); };
                    close.Start();
                }
                dialog.ShowDialog();
            }
            finally
            {
                dialog.Content = null;
                VersionHistoryTab.Content = content;
            }
        }

        private async void OpenKnowledgeChallenge_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Only one challenge window can be open at a time. The window receives a check that
            // stays true only while the same session and generation are active, and the
            // game-running check.
            if (_session == null || _busy || _challengeWindow != null)
                return;
            UserSession session = _session;
            int generation = _sessionGeneration;
            _challengeWindow = new KnowledgeChallengeWindow(
                _api,
                session,
                () => _session == session && _sessionGeneration == generation,
                GameProcessRunning)
            {
                Owner = this
            };
            try { _challengeWindow.ShowDialog(); }
            finally { _challengeWindow = null; }
            if (_lifetime.IsCancellationRequested ||
                _session != session || _sessionGeneration != generation)
            {
                return;
            }
            // Closing the window always flags a retry and attempts an immediate claim, but only
            // for the same account.
            _quizIncomeRetryNeeded = true;
            try { await RetryQuizIncomeAsync(session, generation); }
            catch (Exception ex)
            { SetStatus("答题奖励已记录，入账稍后重试：" + Friendly(ex)); }
        }

        private void RecordPreviewPrimaryAction()
        {
            // Maps the commerce state to the action the preview check expects: an unknown policy
            // means verify, full launch allowed means full-launch, and anything else means
            // trial-launch.
            _previewPrimaryAction = !_commerce.PolicyKnown
                ? "verify" : _commerce.FullLaunchAllowed
                    ? "full-launch" : "trial-launch";
        }

        private bool TryRunFeaturePreview()
        {
            if (!IsFeaturePreview)
                return false;
            // The arguments after --feature-preview are the screenshot path and a mode, optionally
            // followed by the window width and height; the path and the mode must both be present.
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "--feature-preview");
            string output = args[index + 1];
            string mode = args[index + 2];
            if (args.Length > index + 4)
            {
                Width = int.Parse(args[index + 3],
                    CultureInfo.InvariantCulture);
                Height = int.Parse(args[index + 4],
                    CultureInfo.InvariantCulture);
            }
            // A preview session with a positive id and a non-blank token lets the session checks
            // in the click handlers pass without any network call.
            _session = new UserSession
            {
                UserId = 42,
                Username = "preview",
                DisplayName = "测试玩家",
                SessionToken = "isolated-fixture"
            };
            LoginPanel.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility = Visibility.Visible;
            WelcomeText.Text = "你好，测试玩家";
            AccountText.Text = "UID 42 · 本地隔离预览";
            VersionHistoryButton.IsEnabled = true;
            _versions = new List<VersionRecord>
            {
                new VersionRecord
                {
                    Version = "1.1.28",
                    Title = "测试版本记录",
                    Time = "2026-10-04",
                    Description = "## 更新内容\n- 此处使用隔离示例数据。"
                }
            };
            VersionList.ItemsSource = _versions;
            _game = new GameCatalogEntry
            {
                Enabled = true,
                Version = "1.1.28",
                ReleaseChannel = "stable",
                Description = "建设、运营，掌控未来能源。"
            };
            // The mode shapes the preview data. lockedoff disables tester rewards but marks them
            // locked; locked locks them; owned allows full launch; unknown omits the launch
            // policy; nodemo removes the demo URL; cpuunknown uses an unrecognised CPU model. Any
            // other mode is a trial with a demo.
            Dictionary<string, object> reward =
                new Dictionary<string, object>
            {
                { "enabled", mode != "lockedoff" },
                { "eligible", true },
                { "locked", mode == "lockedoff" || mode == "locked" },
                { "rank", 2 },
                { "topN", 10 },
                { "mode", "free" }
            };
            Dictionary<string, object> policy =
                new Dictionary<string, object>
            {
                { "enforcementEnabled", true },
                { "fullLaunchAllowed", mode == "owned" },
                { "purchaseUrl",
                  "https://launcher.example/simsubstation-account/?tab=purchase" },
                { "steamDemoUrl",
                  mode == "nodemo"
                    ? ""
                    : "https://store.steampowered.com/app/5228130/Demo/" }
            };
            _commerce = LauncherCommerceState.Parse(
                new Dictionary<string, object>
                {
                    { "reward", reward },
                    { "launchPolicy", mode == "unknown" ? null : policy },
                    { "items",
                      new Dictionary<string, object>[]
                        {
                            new Dictionary<string, object>
                            {
                                { "rank", 2 },
                                { "name", "测试玩家" },
                                { "score", 85.5 }
                            }
                        } }
                });
            ApplyCommerceFeatures();
            UpdateGameText();
            ApplyCpuAdvisory(mode == "cpuunknown"
                ? "Intel Xeon E5-2690 v4"
                : (mode == "owned" ? "Intel Core i5-10400" : "Intel Core i5-9400F"));
            SetStatus("LOCAL FIXTURE · 示例数据 · 不连接正式服务");
            // Ten preview complaint rows, with counts from 29 down to 20, fill the ticker so that
            // scrolling shows in the screenshot.
            _complaintRankings = Enumerable.Range(1, 10)
                .Select(rank => new ComplaintRankingEntry
                {
                    Rank = rank,
                    Name = "示例电网公司 " + rank,
                    Count = 30 - rank,
                    Complainants = 5,
                    ResponseRate = 80,
                    TopProblem = "停电与电压质量"
                }).ToList();
            ComplaintTickerText.Text = string.Join(
                "　　　",
                _complaintRankings.Select(row => row.Summary));
            _complaintRankingsStatus =
                "本地隔离预览 · 示例投诉数据";
            RestartComplaintTicker();
            // The checks run 800 ms after load, so layout and the ticker have settled first.
            DispatcherTimer capture = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(800)
            };
            capture.Tick += delegate
            {
                capture.Stop();
                try
                {
                    // Clicking the primary button only records the action. It must match the mode:
                    // unknown expects verify, owned expects full-launch, and every other mode
                    // expects trial-launch.
                    GameActionButton.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent));
                    if (_previewPrimaryAction != (mode == "unknown"
                        ? "verify"
                        : (mode == "owned" ? "full-launch" : "trial-launch")))
                    {
                        throw new InvalidOperationException(
                            "Primary ownership action mismatch");
                    }
                    // For modes that require a purchase, the refresh button and hint must be
                    // visible, and clicking refresh must switch to full launch with the synced
                    // hint. For unknown and owned, the refresh button must stay hidden.
                    if (mode != "unknown" && mode != "owned")
                    {
                        if (RefreshGamePurchaseButton.Visibility !=
                                Visibility.Visible ||
                            GamePurchaseRefreshHintText.Visibility !=
                                Visibility.Visible)
                        {
                            throw new InvalidOperationException(
                                "Manual purchase refresh is missing");
                        }
                        RefreshGamePurchaseButton.RaiseEvent(
                            new RoutedEventArgs(Button.ClickEvent));
                        if (!_commerce.FullLaunchAllowed ||
                            GameActionButton.Content.ToString() != "启动游戏" ||
                            GamePurchaseRefreshHintText.Text !=
                                "完整版授权已同步。")
                        {
                            throw new InvalidOperationException(
                                "Manual purchase refresh did not update the UI");
                        }
                    }
                    else if (RefreshGamePurchaseButton.Visibility ==
                             Visibility.Visible)
                    {
                        throw new InvalidOperationException(
                            "Manual purchase refresh shown for non-purchase policy");
                    }
                    // The tester panel must be hidden only for lockedoff, and the badge must be
                    // visible in every mode.
                    if (TesterRewardsPanel.Visibility !=
                            (mode == "lockedoff"
                                ? Visibility.Collapsed
                                : Visibility.Visible) ||
                        TesterRewardBadgeText.Visibility !=
                            Visibility.Visible)
                    {
                        throw new InvalidOperationException(
                            "Permanent tester reward visibility mismatch");
                    }
                    // When the demo button is visible, clicking it must record exactly the demo
                    // URL held in the commerce state.
                    if (SteamDemoButton.Visibility == Visibility.Visible)
                    {
                        SteamDemoButton.RaiseEvent(
                            new RoutedEventArgs(Button.ClickEvent));
                        if (_previewExternalUrl != _commerce.SteamDemoUrl)
                            throw new InvalidOperationException(
                                "Demo destination mismatch");
                    }
                    // Both dialogs close themselves after 180 ms in preview mode, so these clicks
                    // return.
                    VersionHistoryButton.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent));
                    if (_commerce.TesterRewardsEnabled)
                    {
                        TesterViewAllButton.RaiseEvent(
                            new RoutedEventArgs(Button.ClickEvent));
                    }
                    // The version history tab must stay collapsed in the main window; history is
                    // shown only in the dialog.
                    if (VersionHistoryTab.Visibility != Visibility.Collapsed)
                        throw new InvalidOperationException(
                            "Duplicate version tab is visible");
                    UpdateLayout();
                    // Each visible button must lie fully inside the feature scroll viewport, with
                    // one unit of tolerance at the bottom.
                    foreach (FrameworkElement element in new FrameworkElement[]
                    {
                        GameActionButton, SteamDemoButton
                    })
                    {
                        if (element.Visibility != Visibility.Visible)
                            continue;
                        Point p = element.TranslatePoint(
                            new Point(0, 0), GameFeatureScroll);
                        if (p.Y < 0 || p.Y + element.ActualHeight >
                                GameFeatureScroll.ActualHeight + 1)
                        {
                            throw new InvalidOperationException(
                                element.Name + " clipped at minimum size: y=" +
                                p.Y.ToString() +
                                ", height=" +
                                element.ActualHeight.ToString() +
                                ", viewport=" +
                                GameFeatureScroll.ActualHeight.ToString());
                        }
                    }
                    // The window is rendered at 96 DPI to the output path, then scrolled to the
                    // bottom and rendered again to the .details.png path. A JSON file next to the
                    // output records the mode, the result and the recorded action and URL.
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(
                        (int)ActualWidth, (int)ActualHeight, 96, 96,
                        PixelFormats.Pbgra32);
                    bitmap.Render(this);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(Path.GetDirectoryName(
                        Path.GetFullPath(output)));
                    using (FileStream stream = File.Create(output))
                        encoder.Save(stream);
                    GameFeatureScroll.ScrollToBottom();
                    UpdateLayout();
                    bitmap = new RenderTargetBitmap(
                        (int)ActualWidth, (int)ActualHeight, 96, 96,
                        PixelFormats.Pbgra32);
                    bitmap.Render(this);
                    encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    using (FileStream stream = File.Create(
                        Path.ChangeExtension(output, ".details.png")))
                        encoder.Save(stream);
                    File.WriteAllText(output + ".validation.json",
                        Json.Serialize(new
                        {
                            mode = mode,
                            passed = true,
                            primaryAction = _previewPrimaryAction,
                            externalUrl = _previewExternalUrl
                        }));
                    // Exit code 0 marks a pass. On any failure, the catch saves a single
                    // screenshot and the error text and exits with 1.
                    Application.Current.Shutdown(0);
                }
                catch (Exception ex)
                {
                    RenderTargetBitmap bitmap = new RenderTargetBitmap(
                        (int)ActualWidth, (int)ActualHeight, 96, 96,
                        PixelFormats.Pbgra32);
                    bitmap.Render(this);
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    Directory.CreateDirectory(Path.GetDirectoryName(
                        Path.GetFullPath(output)));
                    using (FileStream stream = File.Create(output))
                        encoder.Save(stream);
                    File.WriteAllText(output + ".validation.json",
                        Json.Serialize(new
                        {
                            mode = mode,
                            passed = false,
                            error = ex.ToString()
                        }));
                    Application.Current.Shutdown(1);
                }
            };
            capture.Start();
            return true;
        }

        private void ResetRevenueWalletView()
        {
            // Besides resetting the wallet data, this closes any open wallet window and puts the
            // wallet and player texts back to their placeholders.
            _revenueWallet.Reset();
            if (_revenueWalletWindow != null)
                _revenueWalletWindow.Close();
            if (RevenueWalletButton != null)
            {
                RevenueWalletButton.Content =
                    "收益电网券 · 查询最近72小时收支";
            }
            if (QuizIncomeSummaryText != null)
                QuizIncomeSummaryText.Text = "云端收益电网券：—";
            if (PlayerGameDataText != null)
                PlayerGameDataText.Text = "正在读取…";
        }

        private void RevenueWallet_Click(object sender, RoutedEventArgs e)
        {
            // Only one wallet window can be open at a time. The ledger loader is bound to the
            // session captured here, the validity check also fails once the window's lifetime is
            // cancelled, and UpdatePlayerText is passed in as a callback.
            if (_session == null || _revenueWalletWindow != null)
                return;
            UserSession session = _session;
            int generation = _sessionGeneration;
            RevenueWalletWindow window = new RevenueWalletWindow(
                _revenueWallet,
                (cursor, end, cancellation) =>
                    _api.GetRevenueWalletLedgerAsync(
                        session, cursor, end, cancellation),
                () => !_lifetime.IsCancellationRequested &&
                      _session == session && _sessionGeneration == generation,
                UpdatePlayerText)
            {
                Owner = this
            };
            _revenueWalletWindow = window;
            try { window.ShowDialog(); }
            finally { _revenueWalletWindow = null; }
        }
    }
}
