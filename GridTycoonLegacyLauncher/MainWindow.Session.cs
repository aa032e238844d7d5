/*
 * Handles login, restoring a saved session, and switching accounts. Both login paths end in
 * SetActiveSession, which increments _sessionGeneration and resets every per-account view. They
 * then queue the hardware report, start launcher usage tracking, show the dashboard and call
 * RefreshAllAsync. RefreshAllAsync loads each remote area in its own try block, in a fixed order,
 * and reports only the first error. EnsureCurrentSession lets any step drop results that arrive
 * after the account has changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Preview mode replaces the whole startup with preview data and never loads settings
            // or contacts the services.
            if (TryRunFeaturePreview())
                return;
            // The complaint list loads in the background without being awaited; its own busy flag
            // guards it.
            _ = RefreshComplaintRankingsAsync();
            Paths.EnsureDataDirectories();
            _saved = SettingsStore.Load();
            UsernameBox.Text = _saved.Username ?? string.Empty;
            PasswordBox.Password = _saved.Password ?? string.Empty;
            RememberCheck.IsChecked = _saved.RememberLogin;

            // Automatic login needs the remember option and a saved session token. Otherwise the
            // form is only pre-filled and the user logs in by hand.
            if (_saved.RememberLogin && _saved.Session != null &&
                !string.IsNullOrWhiteSpace(_saved.Session.SessionToken))
            {
                bool sessionValid = false;
                string completionStatus = "等待登录";
                SetLoginOperation(true, "正在恢复登录…", "正在恢复登录会话…");
                LoginErrorText.Text = string.Empty;
                try
                {
                    // The flag is reset before validation, so QueueDeferredHardwareReport queues a
                    // new report unless this validation marks the report complete.
                    _saved.Session.HardwareReportComplete = false;
                    if (await _api.ValidateSessionAsync(_saved.Session, true,
                            CurrentLauncherVersion, _lifetime.Token))
                    {
                        sessionValid = true;
                        SetActiveSession(_saved.Session);
                        QueueDeferredHardwareReport(_session);
                        StartLauncherUsageSession();
                        EnterDashboard();
                        await RefreshAllAsync();
                    }
                    else
                    {
                        completionStatus = "登录会话已过期，请重新登录";
                        LoginErrorText.Text = completionStatus;
                    }
                }
                catch (OperationCanceledException)
                {
                    if (!_lifetime.IsCancellationRequested)
                    {
                        completionStatus = "自动登录已取消，请重新登录";
                        LoginErrorText.Text = completionStatus;
                    }
                }
                catch (Exception ex)
                {
                    completionStatus = "自动登录失败：" + Friendly(ex);
                    LoginErrorText.Text = Friendly(ex);
                }
                finally
                {
                    LoginButton.Content = "安全登录";
                    // After a failed restore, busy is cleared with the reason. After a successful
                    // one, RefreshAllAsync has normally cleared busy already, so the second branch
                    // runs only if busy is still set, and it keeps the current status text.
                    if (!sessionValid)
                        SetBusy(false, completionStatus);
                    else if (_busy)
                        SetBusy(false, string.IsNullOrWhiteSpace(StatusText.Text)
                            ? "登录成功" : StatusText.Text);
                }
            }
            // The silent update check runs after the restore attempt, whether or not a session was
            // restored.
            await CheckLauncherUpdateAsync(false);
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            await LoginAsync(false);
        }

        private async Task LoginAsync(bool forceTakeover)
        {
            if (_busy) return;
            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password;
            // The username is trimmed, the password is taken exactly as typed, and if either is
            // empty the method stops before any request.
            if (username.Length == 0 || password.Length == 0)
            {
                LoginErrorText.Text = "请输入用户名（或邮箱）和密码。";
                return;
            }
            string completionStatus = "等待登录";
            SetLoginOperation(true, forceTakeover ? "正在接管会话…" : "登录中…",
                forceTakeover ? "正在接管启动器登录会话…" : "正在连接账户服务…");
            LoginErrorText.Text = string.Empty;
            try
            {
                UserSession session = await _api.LoginAsync(
                    username, password, RememberCheck.IsChecked == true,
                    forceTakeover, CurrentLauncherVersion, _lifetime.Token);
                SetActiveSession(session);
                QueueDeferredHardwareReport(_session);
                StartLauncherUsageSession();
                // The settings are rebuilt from this login. The password is stored only when
                // remember is checked; the session is stored either way.
                _saved = new SavedSettings
                {
                    RememberLogin = RememberCheck.IsChecked == true,
                    Username = username,
                    Password = RememberCheck.IsChecked == true ? password : string.Empty,
                    Session = _session
                };
                SettingsStore.Save(_saved);
                EnterDashboard();
                await RefreshAllAsync();
                completionStatus = "登录成功";
            }
            catch (LoginConflictException conflict)
            {
                // Busy is cleared before the question is asked, because LoginAsync returns at once
                // while _busy is set, and the takeover retry would otherwise do nothing.
                completionStatus = conflict.Message;
                SetLoginOperation(false, "安全登录", completionStatus);
                if (MessageBox.Show(
                        conflict.Message + "\n\n是否下线其他设备并在本机登录？",
                        "账号已在其他设备登录",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    await LoginAsync(true);
                    // The outer finally still runs after the retry returns. It shows "登录成功" if the
                    // retry left a session, and otherwise the status the retry ended with.
                    completionStatus = StatusText.Text;
                }
                return;
            }
            catch (OperationCanceledException)
            {
                if (!_lifetime.IsCancellationRequested)
                {
                    completionStatus = "登录已取消，请重试";
                    LoginErrorText.Text = completionStatus;
                }
            }
            catch (Exception ex)
            {
                completionStatus = Friendly(ex);
                LoginErrorText.Text = completionStatus;
            }
            finally
            {
                SetLoginOperation(false, "安全登录",
                    _session == null ? completionStatus : "登录成功");
            }
        }

        private void EnterDashboard()
        {
            LoginPanel.Visibility = Visibility.Collapsed;
            DashboardPanel.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Visible;
            WelcomeText.Text = "你好，" + (string.IsNullOrWhiteSpace(_session.DisplayName)
                ? _session.Username : _session.DisplayName);
            AccountText.Text = _session.Username + "  ·  ID " +
                               _session.UserId.ToString(CultureInfo.InvariantCulture);
            UpdatePlayerText();
        }

        /// <summary>
        /// The order matters. Per-account views and the node editor are cleared first. Then
        /// _sessionGeneration is incremented, so every operation still running for the previous
        /// account fails EnsureCurrentSession. Only then is the new session stored and all cached
        /// account data dropped. Passing null logs out.
        /// </summary>
        private void SetActiveSession(UserSession session)
        {
            ResetRevenueWalletView();
            ClearNodeEditorAccess();
            _sessionGeneration++;
            ResetCommerceFeatures(session);
            _session = session;
            // The DLC page receives a function that returns the reason its actions are blocked, or
            // an empty string when they may proceed.
            DlcPage.SetSession(session, () =>
                _busy || GameProcessRunning()
                    ? "请先退出游戏并等待其他操作完成"
                    : !File.Exists(Paths.GameExe)
                        ? "请先安装电网大亨"
                        : string.Empty);
            RecruitmentPage.SetSession(session, _api);
            CertificatePage.SetSession(session, _api);
            _game = null;
            _player = null;
            _versions = new List<VersionRecord>();
            _fullLauncherRelease = null;
            _rankings.Clear();
            VersionList.ItemsSource = null;
            RankingList.ItemsSource = null;
            ClearResolvedGame(session == null ? "登录后检查" : "正在验证");
        }

        private void EnsureCurrentSession(
            UserSession expectedSession,
            int expectedGeneration)
        {
            // Both the reference and the generation are compared, so even setting the same session
            // object again invalidates older operations.
            if (!ReferenceEquals(_session, expectedSession) ||
                _sessionGeneration != expectedGeneration)
            {
                throw new InvalidOperationException("登录账号已变化，请重新检查游戏版本");
            }
        }

        /// <summary>每类远程数据独立降级；排行榜失败不会清空账户或游戏数据。</summary>
        private async Task RefreshAllAsync()
        {
            _ = RefreshComplaintRankingsAsync();
            if (_session == null) return;
            UserSession expectedSession = _session;
            int expectedGeneration = _sessionGeneration;
            SetBusy(true, "正在刷新游戏与玩家数据…");
            Exception firstError = null;

            // _game is cleared first, so a failed resolution leaves no previous release on screen
            // or in the button logic.
            _game = null;
            try
            {
                GameCatalogEntry game = await ResolveEffectiveGameAsync(
                    expectedSession, _lifetime.Token);
                EnsureCurrentSession(expectedSession, expectedGeneration);
                _game = game;
                UpdateGameText();
            }
            catch (Exception ex)
            {
                firstError = ex;
                ClearResolvedGame("版本资格暂不可用");
            }

            try
            {
                PlayerData player = await _api.GetPlayerDataAsync(
                    expectedSession, _lifetime.Token);
                EnsureCurrentSession(expectedSession, expectedGeneration);
                _player = player;
                UpdatePlayerText();
                // The session is saved again once player data has arrived, but only if the login
                // is remembered.
                SaveCurrentSession();
            }
            catch (Exception ex)
            {
                if (firstError == null) firstError = ex;
                PlayerGameDataText.Text = "玩家数据暂不可用：" + Friendly(ex);
            }

            try
            {
                _versions = await _api.GetVersionHistoryAsync(_lifetime.Token);
                VersionList.ItemsSource = _versions;
                UpdateGameText();
            }
            catch (Exception ex) { if (firstError == null) firstError = ex; }

            try
            {
                _fullLauncherRelease =
                    await _api.GetFullLauncherReleaseAsync(_lifetime.Token);
                UpdateFullLauncherText();
            }
            catch (Exception ex)
            {
                _fullLauncherRelease = null;
                FullLauncherText.Text = "官网完整版本暂不可用";
                FullLauncherButton.IsEnabled = false;
                if (firstError == null) firstError = ex;
            }

            try
            {
                // The cached list for the current metric is removed to force a reload, and busy is
                // left to this method (manageBusy false).
                _rankings.Remove(_rankingMetric);
                await LoadRankingAsync(_rankingMetric, false);
            }
            catch (Exception ex) { if (firstError == null) firstError = ex; }

            try
            {
                await RefreshNodeEditorAccessAsync(
                    expectedSession, expectedGeneration, false);
            }
            catch (Exception ex) { if (firstError == null) firstError = ex; }

            try
            {
                await RefreshCommerceFeaturesAsync(
                    expectedSession, expectedGeneration);
            }
            catch (Exception ex) { if (firstError == null) firstError = ex; }

            // Busy is cleared once, at the end, and the status names only the first error.
            SetBusy(false, firstError == null
                ? "数据已刷新"
                : "部分数据读取失败：" + Friendly(firstError));
        }
    }
}
